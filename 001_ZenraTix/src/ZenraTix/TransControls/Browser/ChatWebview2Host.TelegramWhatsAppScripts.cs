/*
 * Keeps a chat WebView2 host's page add-ons working. It installs and enables a bundled browser
 * extension, using an on-disk record to detect when the package has changed. It also runs
 * ten-second health loops that keep a translation script and a send guard alive on Telegram Web
 * and WhatsApp Web. Each loop calls its Ensure method, which does nothing while the host is
 * disposed, while another pass holds a non-blocking semaphore, or after a failed recovery has set
 * the waiting-for-manual-reload flag. An Ensure pass first installs the guard, then tries to
 * validate and rebind a loaded script, then injects it, then reinjects it after clearing markers.
 * Each outcome is recorded in per-service flags and in the _isScriptLoading field that both
 * services share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using SukiUI.Toasts;
using ZenraTix.Models;
using ZenraTix.TransControls.Chat;
using ZenraTix.Models.ChatViewUtil;
using Application = Avalonia.Application;

namespace ZenraTix.TransControls.Browser
{
    public partial class ChatWebview2Host : NativeControlHost, IDisposable
    {
        /// <summary>
        /// Requires _coreWebView2 to be created already, since it is dereferenced with the
        /// null-forgiving operator. Exceptions from the extension calls and the file I/O propagate
        /// to the caller. The cookie metadata log at the end is also outside any try, so its
        /// failures propagate too.
        /// </summary>
        private async Task InstallDefaultExtensions()
        {
            // The record file lives in the per-chat user folder, so each chat keeps its own record
            // of which package it last installed.
            var packageRecordPath = Path.Combine(
                QiUtil.getViewUserPath(_chatId),
                "line-extension-package.json");
            const string packageRevision = "3.7.0-quaretia-login-1";
            // The record is the JSON of the revision string plus the extension folder path. A
            // change to either one makes the comparison below fail, and that forces a reinstall.
            var packageRecord = JsonConvert.SerializeObject(
                new { version = packageRevision, path = m_defaultExtensionFolderPath });
            // An ordinal comparison of the whole text means any byte difference, including
            // formatting, counts as a mismatch. A missing file also gives false, so on a first run
            // packageMatches is false.
            var packageMatches = File.Exists(packageRecordPath) &&
                string.Equals(
                    await File.ReadAllTextAsync(packageRecordPath),
                    packageRecord,
                    StringComparison.Ordinal);
            var extensions = await _coreWebView2!.Profile.GetBrowserExtensionsAsync();
            var extension = extensions.FirstOrDefault(item =>
                string.Equals(item.Id, m_defaultExtensionId, StringComparison.OrdinalIgnoreCase));
            // Despite its name, installed is true exactly when no extension with the expected id
            // was found, meaning this call performs a fresh install rather than an update.
            var installed = extension == null;
            // packageUpdated is true only when the extension already existed but the record
            // differs. For example, an existing extension with a missing record file gives
            // installed=false and packageUpdated=true, so the extension is re-added from the
            // folder.
            var packageUpdated = !installed && !packageMatches;
            // A missing extension is added even when the record file matches, so a deleted
            // extension is restored without the record being rewritten.
            if (extension == null || packageUpdated)
            {
                extension = await _coreWebView2.Profile.AddBrowserExtensionAsync(m_defaultExtensionFolderPath);
                // The id produced by adding the folder must equal the expected id, compared
                // case-insensitively. Otherwise the method throws (the message reports an
                // extension id mismatch) before anything is enabled or recorded, so the next call
                // retries the install.
                if (!string.Equals(extension.Id, m_defaultExtensionId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"LINE扩展ID不匹配，expected={m_defaultExtensionId}, actual={extension.Id}");
                }
            }

            // Runs for both fresh and existing extensions, so an extension that was disabled is
            // re-enabled on every call.
            if (!extension.IsEnabled)
            {
                await extension.EnableAsync(true);
            }

            // The record is written only after a successful add and enable, so a failed install
            // leaves the old record and triggers another attempt next time.
            if (!packageMatches)
            {
                await File.WriteAllTextAsync(packageRecordPath, packageRecord);
            }

            QiLog.warn($"[LINE] extension ready, id={extension.Id}, bundledVersion={_lineVer}, packageRevision={packageRevision}, installed={installed}, packageUpdated={packageUpdated}, enabled={extension.IsEnabled}");
            // A failure to persist the session cookie is logged by exception type name only and
            // does not stop extension setup from completing.
            try
            {
                await PersistLineSessionCookieAsync("before-navigation");
            }
            catch (Exception ex)
            {
                QiLog.warn("[LINE/login] session persistence unavailable: " + ex.GetType().Name);
            }
            await LogLineLoginCookieMetadataAsync("before-navigation");
        }

        /// <summary>
        /// 导航到指定 URL
        /// </summary>
        public void Navigate(string url)
        {
            // When the core is ready, navigation happens immediately. Otherwise the URL is only
            // kept in _url, and nothing in this method navigates to it later.
            if (_coreWebView2 != null)
            {
                _coreWebView2.Navigate(url);
                return;
            }

            _url = url;
        }

        private void StartTelegramHealthCheck()
        {
            // Interlocked.Exchange sets the started flag atomically and returns the previous
            // value, so only the first caller gets past this check and a second loop is never
            // started.
            if (Interlocked.Exchange(ref _telegramHealthCheckStarted, 1) != 0)
            {
                return;
            }

            _telegramHealthCheckCts = new CancellationTokenSource();
            // The monitor task is discarded on purpose: its own catch blocks log failures, and the
            // token source is kept in a field so the loop can be cancelled.
            _ = MonitorTelegramScriptAsync(_telegramHealthCheckCts.Token);
        }

        private async Task MonitorTelegramScriptAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The first check happens after a ten-second delay rather than immediately. The
                // loop ends on cancellation or disposal, and disposal is noticed only at the next
                // iteration.
                while (!cancellationToken.IsCancellationRequested && !_disposed)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    // Each tick passes reason "health-check" without a reset, so
                    // waiting-for-manual-reload state set by an earlier pass keeps these ticks
                    // from doing work.
                    await EnsureTelegramScriptReadyAsync("health-check");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                QiLog.error(e, "[Telegram] Health check stopped unexpectedly, engine=WebView2");
            }
        }

        private async Task EnsureTelegramScriptReadyAsync(
            string reason,
            bool resetAfterNavigation = false)
        {
            if (_disposed || _coreWebView2 == null)
            {
                QiLog.warn($"[Telegram] ensure skipped: disposed={_disposed}, coreReady={_coreWebView2 != null}, reason={reason}");
                return;
            }

            var currentUrl = getCurrSourceUrl();
            // Stops when no Telegram web version can be derived from the current URL. Every later
            // script, marker and log is keyed by that version.
            if (!TelegramScriptInjectionValidator.TryGetWebVersion(
                    currentUrl,
                    out var webVersion))
            {
                QiLog.warn($"[Telegram] version detection failed, url={currentUrl}, reason={reason}");
                return;
            }

            // The current core instance is captured before the awaits below. After they finish,
            // the pass is abandoned if the core was replaced, the host was disposed, or the page
            // moved to another URL in the meantime.
            var commentsOwner = _coreWebView2;
            await EnsureArchivePolicyAsync();
            await EnsureTelegramCommentsReadyAsync();
            // This bail-out happens before the validation lock is taken, so returning here needs
            // no release.
            if (_disposed || commentsOwner != _coreWebView2 ||
                !string.Equals(currentUrl, getCurrSourceUrl(), StringComparison.Ordinal))
            {
                return;
            }

            QiLog.warn(
                $"[Telegram-{webVersion}] ensure start, reason={reason}, reset={resetAfterNavigation}, url={currentUrl}, cachedVersion={_telegramValidatedWebVersion}, validated={_telegramHasValidatedScript}, waiting={_telegramWaitingForManualReload}");
            // On the first pass the cached version is null or empty, so versionChanged is true but
            // no markers are reset, because there is no previous version to clean up.
            var versionChanged = !string.Equals(
                _telegramValidatedWebVersion,
                webVersion,
                StringComparison.Ordinal);
            if (versionChanged && !string.IsNullOrEmpty(_telegramValidatedWebVersion))
            {
                // When switching between web versions, the markers of the previously validated
                // version are cleared first, so stale flags from the old variant cannot pass
                // validation for the new one.
                await _coreWebView2.ExecuteScriptAsync(
                    TelegramScriptInjectionValidator.GetResetInjectionMarkersScript(
                        _telegramValidatedWebVersion));
            }

            // A navigation reset or a version change clears all cached Telegram state, including
            // the manual-reload wait. This is the only place that wait is lifted.
            if (resetAfterNavigation || versionChanged)
            {
                _telegramWaitingForManualReload = false;
                _telegramHasValidatedScript = false;
                _telegramValidatedWebVersion = webVersion;
                _teleWebVer = webVersion;
                _isScriptLoading = false;
            }

            // WaitAsync(0) is a non-blocking try-acquire. If another pass holds the lock, or a
            // failed recovery is waiting for a manual reload, this pass returns at once. Because
            // of short-circuiting, the lock is not taken when the wait flag is set, so no release
            // is owed.
            if (_telegramWaitingForManualReload ||
                !await _telegramScriptValidationLock.WaitAsync(0))
            {
                QiLog.warn(
                    $"[Telegram-{webVersion}] ensure skipped by state/lock, waiting={_telegramWaitingForManualReload}, reason={reason}");
                return;
            }

            try
            {
                var pageReady = await this.EvaluateJavaScriptAsync<bool>(
                    TelegramScriptInjectionValidator.GetLoggedInPageValidationScript(
                        webVersion));
                // A '#' in the URL is treated as a Telegram route. It lets the pass continue when
                // the page-readiness selectors are not yet present.
                var hasTelegramRoute = currentUrl.Contains('#', StringComparison.Ordinal);
                if (!pageReady && !hasTelegramRoute)
                {
                    QiLog.warn(
                        $"[Telegram-{webVersion}] page not ready and no Telegram route, reason={reason}, url={currentUrl}");
                    return;
                }

                if (pageReady)
                {
                    QiLog.warn(
                        $"[Telegram-{webVersion}] page ready, reason={reason}, url={currentUrl}");
                }
                else
                {
                    QiLog.warn(
                        $"[Telegram-{webVersion}] page selectors not ready; using URL route fallback like Win2025, reason={reason}, url={currentUrl}");
                    // When only the URL route qualifies, the pass waits one second to give the
                    // page time to render before installing the guard and script.
                    await Task.Delay(1000);
                }

                // A failed guard install is only logged. Script validation and injection still go
                // ahead.
                if (!await InstallTelegramGuardAsync(reason, webVersion))
                {
                    QiLog.warn(
                        $"[Telegram-{webVersion}] Send guard installation failed, engine=WebView2, reason={reason}, url={currentUrl}");
                }

                // The cheapest path: a script that is already registered and rebinds successfully
                // is accepted without reinjecting.
                if (await ValidateAndRebindTelegramScriptAsync(webVersion))
                {
                    QiLog.warn(
                        $"[Telegram-{webVersion}] existing script validated/rebound, reason={reason}");
                    _telegramHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                // True when the script runtime reports as loaded but the composer check fails. The
                // script is then present and only the message composer is missing, so the pass
                // waits for a later tick instead of injecting a duplicate.
                var runtimeRegistered = await this.EvaluateJavaScriptAsync<bool>(
                    TelegramScriptInjectionValidator.GetLoadedScriptValidationScript(
                        webVersion)) &&
                    !await this.EvaluateJavaScriptAsync<bool>(
                        TelegramScriptInjectionValidator.GetComposerValidationScript(
                            webVersion));
                if (runtimeRegistered)
                {
                    _telegramHasValidatedScript = false;
                    _isScriptLoading = false;
                    QiLog.warn(
                        $"[Telegram-{webVersion}] runtime registered; waiting for composer to rebind, chat={_chatId}, reason={reason}");
                    return;
                }

                // The plain first injection is tried only if no script has been validated since
                // the last reset. If a previously validated script has stopped validating, this
                // step is skipped and the pass goes straight to the marker-resetting reinjection
                // below.
                var injected = !_telegramHasValidatedScript &&
                    await InjectAndValidateTelegramScriptAsync(reason, webVersion, false);
                if (injected)
                {
                    QiLog.warn(
                        $"[Telegram-{webVersion}] first injection verified, reason={reason}");
                    _telegramHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                // The same loaded-but-no-composer check is repeated after the injection attempt.
                // An injection that registered the runtime but could not bind the send controls
                // then waits instead of escalating to a forced reinjection.
                runtimeRegistered = await this.EvaluateJavaScriptAsync<bool>(
                    TelegramScriptInjectionValidator.GetLoadedScriptValidationScript(
                        webVersion)) &&
                    !await this.EvaluateJavaScriptAsync<bool>(
                        TelegramScriptInjectionValidator.GetComposerValidationScript(
                            webVersion));
                if (runtimeRegistered)
                {
                    QiLog.warn(
                        $"[Telegram-{webVersion}] injection registered runtime; waiting for composer, chat={_chatId}, reason={reason}");
                    return;
                }

                // The recovery attempt clears this version's injection markers first, so the
                // script can reinitialise rather than treating itself as already injected.
                var recovered = await InjectAndValidateTelegramScriptAsync(
                    reason,
                    webVersion,
                    true);

                // If recovery returned false but the runtime is now registered without a composer,
                // the pass also waits instead of declaring failure.
                runtimeRegistered = !recovered &&
                    await this.EvaluateJavaScriptAsync<bool>(
                        TelegramScriptInjectionValidator.GetLoadedScriptValidationScript(
                            webVersion)) &&
                    !await this.EvaluateJavaScriptAsync<bool>(
                        TelegramScriptInjectionValidator.GetComposerValidationScript(
                            webVersion));
                if (runtimeRegistered)
                {
                    _telegramHasValidatedScript = false;
                    _isScriptLoading = false;
                    QiLog.warn(
                        $"[Telegram-{webVersion}] recovery registered runtime; waiting for composer, chat={_chatId}, reason={reason}");
                    return;
                }

                // Both flags take the recovery result directly. A true result marks the script
                // validated and loading; a false result clears both flags.
                _telegramHasValidatedScript = recovered;
                _isScriptLoading = recovered;
                if (recovered)
                {
                    QiLog.warn(
                        $"[Telegram-{webVersion}] Script reinjection succeeded, engine=WebView2, reason={reason}, url={currentUrl}");
                    ShowTelegramScriptNotification(webVersion, true);
                }
                else
                {
                    // After a failed recovery, this flag makes later Ensure passes skip work until
                    // a navigation reset or a version change clears it, so injection is not
                    // retried every ten seconds.
                    _telegramWaitingForManualReload = true;
                    QiLog.warn(
                        $"[Telegram-{webVersion}] Script reinjection failed; waiting for manual reload, engine=WebView2, reason={reason}, url={currentUrl}");
                    ShowTelegramScriptNotification(webVersion, false);
                }
            }
            catch (Exception e)
            {
                QiLog.error(
                    e,
                    $"[Telegram-{webVersion}] Script validation failed, engine=WebView2, reason={reason}, url={currentUrl}");
            }
            finally
            {
                _telegramScriptValidationLock.Release();
            }
        }

        /// <summary>
        /// Returns whether a send guard is active in the page. The guard blocks sending while the
        /// main script's health check fails. It is installed from the artifact script, or from the
        /// inline copy when the artifact is empty or its install does not validate.
        /// </summary>
        private async Task<bool> InstallTelegramGuardAsync(
            string reason,
            string webVersion)
        {
            if (_coreWebView2 == null)
            {
                return false;
            }

            // The health probe requires the loaded flag to be true and the health function to
            // exist and return true. Any exception thrown while probing counts as not healthy.
            var alreadyHealthy = await this.EvaluateJavaScriptAsync<bool>(
                @"(() => {
    try {
        const health = window[""__IQUARETIA_TELEGRAM_GUARD_HEALTH__""];
        return window[""__IQUARETIA_TELEGRAM_GUARD_LOADED__""] === true &&
            typeof health === 'function' && health() === true;
    } catch (_) {
        return false;
    }
})()");
            if (alreadyHealthy)
            {
                QiLog.warn(
                    $"[Telegram-{webVersion}] guard already healthy, reason={reason}");
                return true;
            }

            var guard = ScriptHelper.getTelegramGuardScript();
            if (string.IsNullOrWhiteSpace(guard))
            {
                // The inline guard first reuses an existing runtime through its rebind function.
                // Otherwise it installs capture-phase keydown and click listeners on the document,
                // so they run before the page's own handlers. It blocks an Enter press (without
                // Shift and not while composing) in the editor, or a click on a send-labelled
                // button inside the composer, but only when the text matches the hasChinese ranges
                // and the version's main health function does not return true. The version is 'A'
                // or 'K' from the web.telegram.org path, and any other path yields no version.
                var fallback = await this.EvaluateJavaScriptAsync<bool>(
                    @"(() => {
    const runtimeKey = ""__IQUARETIA_TELEGRAM_GUARD_RUNTIME__"";
    const loadedKey = ""__IQUARETIA_TELEGRAM_GUARD_LOADED__"";
    const healthKey = ""__IQUARETIA_TELEGRAM_GUARD_HEALTH__"";
    const rebindKey = ""__IQUARETIA_TELEGRAM_GUARD_REBIND__"";
    const disposeKey = ""__IQUARETIA_TELEGRAM_GUARD_DISPOSE__"";
    const existing = window[runtimeKey];
    if (existing && typeof existing.rebind === 'function') return existing.rebind();

    const version = () => {
        const path = window.location.pathname.toLowerCase();
        if (window.location.hostname !== 'web.telegram.org') return '';
        const normalized = path.replace(/\/+$/, '');
        if (normalized === '/a') return 'A';
        if (normalized === '/k') return 'K';
        return '';
    };
    const input = value => value === 'A'
        ? document.getElementById('editable-message-text')
        : document.getElementById('tr_tele_inputmessagediv-editor0') ||
            document.querySelector(""div.input-message-container [contenteditable='true']"");
    const text = value => {
        const element = input(value);
        return element ? (element.innerText || element.textContent || '') : '';
    };
    const hasChinese = value => /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(value);
    const mainReady = value => {
        const check = value === 'A'
            ? window[""__IQUARETIA_TELEGRAM_A_HEALTH__""]
            : window[""__IQUARETIA_TELEGRAM_K_HEALTH__""];
        try { return typeof check === 'function' && check() === true; }
        catch (_) { return false; }
    };
    const stop = event => {
        event.preventDefault();
        event.stopPropagation();
        event.stopImmediatePropagation();
    };
    const onKeyDown = event => {
        if ((event.key !== 'Enter' && event.keyCode !== 13) || event.shiftKey || event.isComposing) return;
        const value = version();
        const editor = input(value);
        const target = event.target instanceof Node ? event.target : null;
        if (editor && target && (target === editor || editor.contains(target)) &&
            !mainReady(value) && hasChinese(text(value))) stop(event);
    };
    const onClick = event => {
        const value = version();
        if (!value || mainReady(value) || !hasChinese(text(value))) return;
        const target = event.target instanceof Element ? event.target : null;
        const button = target && target.closest('button');
        if (!button) return;
        const inComposer = value === 'A' ? !!button.closest('.Composer') : !!button.closest('.chat-input-container');
        const label = ((button.getAttribute('aria-label') || '') + ' ' +
            (button.getAttribute('title') || '')).toLowerCase();
        const classes = typeof button.className === 'string' ? button.className.toLowerCase() : '';
        if (inComposer && (label.includes('send') || label.includes('发送') ||
            classes.includes('btn-send') || classes.split(/\s+/).includes('send'))) stop(event);
    };
    const health = () => window[loadedKey] === true && typeof window[disposeKey] === 'function';
    const rebind = () => health();
    const dispose = () => {
        document.removeEventListener('keydown', onKeyDown, true);
        document.removeEventListener('click', onClick, true);
        delete window[runtimeKey];
        delete window[loadedKey];
        delete window[healthKey];
        delete window[rebindKey];
        delete window[disposeKey];
        return true;
    };
    document.addEventListener('keydown', onKeyDown, true);
    document.addEventListener('click', onClick, true);
    window[runtimeKey] = { health, rebind, dispose };
    window[loadedKey] = true;
    window[healthKey] = health;
    window[rebindKey] = rebind;
    window[disposeKey] = dispose;
    return true;
})()");
                QiLog.warn(
                    $"[Telegram-{webVersion}] guard artifact empty, fallbackInstalled={fallback}, reason={reason}");
                return fallback;
            }

            QiLog.warn(
                $"[Telegram-{webVersion}] injecting guard, length={guard.Length}, reason={reason}");
            // The artifact runs first, and a 50 ms pause gives it time to register its globals
            // before the same health probe checks it.
            await _coreWebView2.ExecuteScriptAsync(guard);
            await Task.Delay(50);
            var guardInstalled = await this.EvaluateJavaScriptAsync<bool>(
                @"(() => {
    try {
        const health = window[""__IQUARETIA_TELEGRAM_GUARD_HEALTH__""];
        return window[""__IQUARETIA_TELEGRAM_GUARD_LOADED__""] === true &&
            typeof health === 'function' && health() === true;
    } catch (_) {
        return false;
    }
})()");
            QiLog.warn(
                $"[Telegram-{webVersion}] R2 send guard validation={guardInstalled}, engine=WebView2, reason={reason}");
            if (!guardInstalled)
            {
                // If the artifact did not leave a healthy guard, the same inline guard used for an
                // empty artifact is installed. The method's result then reflects that fallback.
                guardInstalled = await this.EvaluateJavaScriptAsync<bool>(
                    @"(() => {
    const runtimeKey = ""__IQUARETIA_TELEGRAM_GUARD_RUNTIME__"";
    const loadedKey = ""__IQUARETIA_TELEGRAM_GUARD_LOADED__"";
    const healthKey = ""__IQUARETIA_TELEGRAM_GUARD_HEALTH__"";
    const rebindKey = ""__IQUARETIA_TELEGRAM_GUARD_REBIND__"";
    const disposeKey = ""__IQUARETIA_TELEGRAM_GUARD_DISPOSE__"";
    const existing = window[runtimeKey];
    if (existing && typeof existing.rebind === 'function') return existing.rebind();

    const version = () => {
        const path = window.location.pathname.toLowerCase();
        if (window.location.hostname !== 'web.telegram.org') return '';
        const normalized = path.replace(/\/+$/, '');
        if (normalized === '/a') return 'A';
        if (normalized === '/k') return 'K';
        return '';
    };
    const input = value => value === 'A'
        ? document.getElementById('editable-message-text')
        : document.getElementById('tr_tele_inputmessagediv-editor0') ||
            document.querySelector(""div.input-message-container [contenteditable='true']"");
    const text = value => {
        const element = input(value);
        return element ? (element.innerText || element.textContent || '') : '';
    };
    const hasChinese = value => /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(value);
    const mainReady = value => {
        const check = value === 'A'
            ? window[""__IQUARETIA_TELEGRAM_A_HEALTH__""]
            : window[""__IQUARETIA_TELEGRAM_K_HEALTH__""];
        try { return typeof check === 'function' && check() === true; }
        catch (_) { return false; }
    };
    const stop = event => {
        event.preventDefault();
        event.stopPropagation();
        event.stopImmediatePropagation();
    };
    const onKeyDown = event => {
        if ((event.key !== 'Enter' && event.keyCode !== 13) || event.shiftKey || event.isComposing) return;
        const value = version();
        const editor = input(value);
        const target = event.target instanceof Node ? event.target : null;
        if (editor && target && (target === editor || editor.contains(target)) &&
            !mainReady(value) && hasChinese(text(value))) stop(event);
    };
    const onClick = event => {
        const value = version();
        if (!value || mainReady(value) || !hasChinese(text(value))) return;
        const target = event.target instanceof Element ? event.target : null;
        const button = target && target.closest('button');
        if (!button) return;
        const inComposer = value === 'A' ? !!button.closest('.Composer') : !!button.closest('.chat-input-container');
        const label = ((button.getAttribute('aria-label') || '') + ' ' +
            (button.getAttribute('title') || '')).toLowerCase();
        const classes = typeof button.className === 'string' ? button.className.toLowerCase() : '';
        if (inComposer && (label.includes('send') || label.includes('发送') ||
            classes.includes('btn-send') || classes.split(/\s+/).includes('send'))) stop(event);
    };
    const health = () => window[loadedKey] === true && typeof window[disposeKey] === 'function';
    const rebind = () => health();
    const dispose = () => {
        document.removeEventListener('keydown', onKeyDown, true);
        document.removeEventListener('click', onClick, true);
        delete window[runtimeKey];
        delete window[loadedKey];
        delete window[healthKey];
        delete window[rebindKey];
        delete window[disposeKey];
        return true;
    };
    document.addEventListener('keydown', onKeyDown, true);
    document.addEventListener('click', onClick, true);
    window[runtimeKey] = { health, rebind, dispose };
    window[loadedKey] = true;
    window[healthKey] = health;
    window[rebindKey] = rebind;
    window[disposeKey] = dispose;
    return true;
})()");
            }

            return guardInstalled;
        }

        /// <summary>
        /// Optionally clears this version's markers, then loads the script for this version and
        /// runs it. It then polls ValidateAndRebindTelegramScriptAsync up to six times and returns
        /// whether any poll succeeded.
        /// </summary>
        private async Task<bool> InjectAndValidateTelegramScriptAsync(
            string reason,
            string webVersion,
            bool resetMarkers)
        {
            if (_coreWebView2 == null)
            {
                return false;
            }

            if (resetMarkers)
            {
                await _coreWebView2.ExecuteScriptAsync(
                    TelegramScriptInjectionValidator.GetResetInjectionMarkersScript(
                        webVersion));
            }

            // An empty or whitespace script returns false without executing anything. The caller
            // then moves on to the next recovery step.
            var telegramScript = await QiUtil.getScriptTxt(20, webVersion);
            if (string.IsNullOrWhiteSpace(telegramScript))
            {
                QiLog.warn(
                    $"[Telegram-{webVersion}] Script content is empty, engine=WebView2, reason={reason}");
                return false;
            }

            QiLog.warn(
                $"[Telegram-{webVersion}] injecting main script, length={telegramScript.Length}, reset={resetMarkers}, reason={reason}");
            await _coreWebView2.ExecuteScriptAsync(telegramScript);

            var injected = false;
            // The polls wait 350 ms before the first check and 500 ms before each later one. With
            // no success, that adds up to 350 + 5 × 500 = 2850 ms of waiting before the method
            // gives up.
            for (var attempt = 1; attempt <= 6; attempt++)
            {
                await Task.Delay(attempt == 1 ? 350 : 500);
                injected = await ValidateAndRebindTelegramScriptAsync(webVersion);
                if (injected)
                {
                    break;
                }

                QiLog.warn(
                    $"[Telegram-{webVersion}] injection validation retry {attempt}/6, reason={reason}");
            }

            QiLog.warn(
                $"[Telegram-{webVersion}] Injection verification={injected}, engine=WebView2, reason={reason}, retry={resetMarkers}, url={getCurrSourceUrl()}, length={telegramScript.Length}");
            return injected;
        }

        /// <summary>
        /// Returns true only when three checks pass in order: the loaded-script check, the rebind
        /// check, and the injection check. A failure at any stage logs the page's diagnostic state
        /// as JSON.
        /// </summary>
        private async Task<bool> ValidateAndRebindTelegramScriptAsync(string webVersion)
        {
            var loaded = await this.EvaluateJavaScriptAsync<bool>(
                TelegramScriptInjectionValidator.GetLoadedScriptValidationScript(
                    webVersion));
            if (!loaded)
            {
                var state = await this.EvaluateJavaScriptAsync<object>(
                    TelegramScriptInjectionValidator.GetDiagnosticScript(webVersion));
                QiLog.warn(
                    $"[Telegram-{webVersion}] runtime not registered, chat={_chatId}, state={JsonConvert.SerializeObject(state)}");
                return false;
            }

            var rebound = await this.EvaluateJavaScriptAsync<bool>(
                TelegramScriptInjectionValidator.GetRebindValidationScript(webVersion));
            // The injection check runs only after a successful rebind, so a failed rebind skips it
            // and the method returns false.
            if (rebound)
            {
                rebound = await this.EvaluateJavaScriptAsync<bool>(
                    TelegramScriptInjectionValidator.GetInjectionValidationScript(
                        webVersion));
            }

            if (!rebound)
            {
                var state = await this.EvaluateJavaScriptAsync<object>(
                    TelegramScriptInjectionValidator.GetDiagnosticScript(webVersion));
                QiLog.warn(
                    $"[Telegram-{webVersion}] send bindings not ready, chat={_chatId}, state={JsonConvert.SerializeObject(state)}");
            }

            QiLog.warn(
                $"[Telegram-{webVersion}] injection validation loaded=true, rebound={rebound}");
            return rebound;
        }

        private void ShowTelegramScriptNotification(
            string webVersion,
            bool success)
        {
            // The toast is posted to the UI thread because it touches the view's DataContext and
            // toast manager. It is dropped if the host was disposed or the DataContext is not a
            // ChatViewModel.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed ||
                    _chatView.DataContext is not ChatViewModel viewModel)
                {
                    return;
                }

                // The nested static calls read from the innermost outward: create the toast, set
                // success or warning type, auto-dismiss after 4 s on success or 8 s on failure,
                // allow dismissal by clicking, then set the title and content and queue it. The
                // failure text asks the user to reload the Telegram page manually and confirm
                // recovery before sending.
                SukiUI.Toasts.FluentSukiToastBuilder
                    .WithContent(
                        SukiUI.Toasts.FluentSukiToastBuilder
                            .WithTitle(
                                SukiUI.Toasts.FluentSukiToastBuilder
                                    .ByClicking(
                                        SukiUI.Toasts.FluentSukiToastBuilder
                                            .Dismiss(
                                                SukiUI.Toasts.FluentSukiToastBuilder
                                                    .After(
                                                        SukiUI.Toasts.FluentSukiToastBuilder
                                                            .Dismiss(
                                                                SukiUI.Toasts.FluentSukiToastBuilder
                                                                    .OfType(
                                                                        SukiUI.Toasts.FluentSukiToastBuilder
                                                                            .CreateToast(
                                                                                viewModel.ToastManager),
                                                                        success
                                                                            ? NotificationType.Success
                                                                            : NotificationType.Warning)),
                                                        TimeSpan.FromSeconds(success ? 4 : 8),
                                                        true))),
                                        success
                                            ? $"Telegram Web{webVersion}脚本已恢复"
                                            : $"Telegram Web{webVersion}脚本加载失败"),
                        success
                            ? "检测到翻译脚本异常，已重新加载。"
                            : "请手动重新加载Telegram页面，确认恢复后再发送消息。")
                    .Queue();
            });
        }

        private void StartWhatsAppHealthCheck()
        {
            // Same start-once guard as the Telegram monitor, using its own flag, so the WhatsApp
            // and Telegram loops start independently.
            if (Interlocked.Exchange(
                    ref _whatsAppHealthCheckStarted,
                    1) != 0)
            {
                return;
            }

            _whatsAppHealthCheckCts = new CancellationTokenSource();
            _ = MonitorWhatsAppScriptAsync(_whatsAppHealthCheckCts.Token);
        }

        private async Task MonitorWhatsAppScriptAsync(
            CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested &&
                       !_disposed)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10),
                        cancellationToken);
                    await EnsureWhatsAppScriptReadyAsync("health-check");
                }
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                QiLog.error(e,
                    "[WhatsApp] Health check stopped unexpectedly, engine=WebView2");
            }
        }

        /// <summary>
        /// Follows the same escalation as the Telegram version: validate and rebind, then a first
        /// injection, then a reinjection that resets markers. It has no version tracking and no
        /// loaded-but-no-composer wait, and it only logs the guard failure and the recovery
        /// outcome.
        /// </summary>
        private async Task EnsureWhatsAppScriptReadyAsync(
            string reason,
            bool resetAfterNavigation = false)
        {
            if (_disposed || _coreWebView2 == null)
            {
                return;
            }

            // The archive policy is applied only when the current URL is a WhatsApp page. The URL
            // is read again below, after the reset, for the main gate.
            if (WhatsAppScriptInjectionValidator.IsWhatsAppUrl(getCurrSourceUrl()))
            {
                await EnsureArchivePolicyAsync();
            }

            // Only a navigation reset lifts the manual-reload wait here. _isScriptLoading is
            // shared with the Telegram path, so a reset on either service clears it.
            if (resetAfterNavigation)
            {
                _whatsAppWaitingForManualReload = false;
                _whatsAppHasValidatedScript = false;
                _isScriptLoading = false;
            }

            var currentUrl = getCurrSourceUrl();
            // Short-circuiting takes the lock only when the URL is a WhatsApp URL and no manual
            // reload is pending. A pass that returns here never needs a release.
            if (!WhatsAppScriptInjectionValidator.IsWhatsAppUrl(currentUrl) ||
                _whatsAppWaitingForManualReload ||
                !await _whatsAppScriptValidationLock.WaitAsync(0))
            {
                return;
            }

            try
            {
                // Readiness requires the web.whatsapp.com host and both the app root and side-pane
                // elements. If any is missing, the pass returns and retries on the next tick.
                var pageReady = await this.EvaluateJavaScriptAsync<bool>(
                    @"!!(
    window.location.hostname === 'web.whatsapp.com' &&
    document.getElementById('app') &&
    document.getElementById('pane-side')
)");
                if (!pageReady)
                {
                    return;
                }

                if (!await InstallWhatsAppGuardAsync(reason))
                {
                    QiLog.warn(
                        "[WhatsApp] Send guard installation failed, engine=WebView2, reason=" +
                        reason + ", url=" + currentUrl);
                }

                if (await ValidateAndRebindWhatsAppScriptAsync())
                {
                    _whatsAppHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                // As with Telegram, a script that was validated earlier and has now stopped
                // validating skips the plain injection and goes straight to the marker-resetting
                // recovery.
                var injected = !_whatsAppHasValidatedScript &&
                    await InjectAndValidateWhatsAppScriptAsync(reason, false);
                if (injected)
                {
                    _whatsAppHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                var recovered = await InjectAndValidateWhatsAppScriptAsync(
                    reason,
                    true);
                _whatsAppHasValidatedScript = recovered;
                _isScriptLoading = recovered;
                if (recovered)
                {
                    QiLog.warn(
                        "[WhatsApp] Script reinjection succeeded, engine=WebView2, reason=" +
                        reason + ", url=" + currentUrl);
                    ShowWhatsAppScriptNotification(true);
                }
                else
                {
                    // A failed recovery stops further WhatsApp attempts until a navigation reset,
                    // and the user is shown a failure notification.
                    _whatsAppWaitingForManualReload = true;
                    QiLog.warn(
                        "[WhatsApp] Script reinjection failed; waiting for manual reload, engine=WebView2, reason=" +
                        reason + ", url=" + currentUrl);
                    ShowWhatsAppScriptNotification(false);
                }
            }
            catch (Exception e)
            {
                QiLog.error(e,
                    "[WhatsApp] Script validation failed, engine=WebView2, reason=" +
                    reason + ", url=" + currentUrl);
            }
            finally
            {
                _whatsAppScriptValidationLock.Release();
            }
        }
    }
}
