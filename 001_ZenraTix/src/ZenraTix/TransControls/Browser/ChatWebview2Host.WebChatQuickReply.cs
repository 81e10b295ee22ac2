/*
 * Keeps injected page scripts working inside the WebView2 chat host: a TikTok send guard and main
 * runtime, a web chat script chosen by chat type, and a quick-reply script that sends canned
 * messages. Each flow first evaluates a JavaScript validation expression and injects or reinjects
 * only when it fails, and a failed attempt sets a 30-second retry timestamp. Background monitors
 * are started once through Interlocked flags and repeat the web chat and quick-reply checks every
 * 10 seconds until cancellation or disposal. Non-blocking semaphores stop validations from
 * overlapping. Snapshots of the core instance and the navigation epoch discard results from a page
 * that has since been replaced.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Web.WebView2.Core;

using ZenraTix.Models;
using ZenraTix.Models.Api.Script;
using ZenraTix.Models.ChatViewUtil;

using ZenraTix.ViewModels;
using System.Threading.Tasks;
using ZenraTix.Models.Api;
using ZenraTix.TransControls.Chat;
using SukiUI.Toasts;

using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaRect = Avalonia.Rect;
using AvaloniaSize = Avalonia.Size;
using DrawingRect = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;

namespace ZenraTix.TransControls.Browser
{
    public partial class ChatWebview2Host : NativeControlHost, IDisposable
    {
        /// <summary>
        /// Makes sure the TikTok page has a guard that stops Enter presses and send-button clicks
        /// while the composer holds text and the main runtime's health function does not return
        /// true. It returns true at once if the guard already validates. Otherwise it runs the
        /// helper-provided guard script, waits 50 ms, validates again and logs the result. If the
        /// guard is still not healthy, it installs the inline fallback guard and returns that
        /// script's result.
        /// </summary>
        private async Task<bool> InstallTiktokGuardAsync(string reason)
        {
            if (_coreWebView2 == null) return false;
            // Passes only when the guard runtime has this exact version string, is not disposed,
            // its loaded flag is true and its health function exists. The health function must
            // also return true, unless the page is the https TikTok home path "/" on the default
            // port with no credentials in the URL. So an idle home page with no chat drawer open
            // still counts as healthy. Any exception thrown inside the page yields false.
            const string validate = """(() => { try { const runtime = window["__IQUARETIA_TIKTOK_GUARD_RUNTIME__"]; const health = window["__IQUARETIA_TIKTOK_GUARD_HEALTH__"]; const host = location.hostname.toLowerCase(); const idleHome = location.pathname === '/' && location.protocol === 'https:' && !location.username && !location.password && (!location.port || location.port === '443') && (host === 'tiktok.com' || host.endsWith('.tiktok.com')); return !!runtime && runtime.version === 'source4-tiktok-guard-20261023.2' && runtime.disposed === false && window["__IQUARETIA_TIKTOK_GUARD_LOADED__"] === true && typeof health === 'function' && (health() === true || idleHome); } catch (_) { return false; } })()""";
            bool healthy = await EvaluateJavaScriptAsync<bool>(validate);
            if (healthy) return true;
            string script = ScriptHelper.getTiktokGuardScript();
            if (!string.IsNullOrWhiteSpace(script))
            {
                await _coreWebView2.ExecuteScriptAsync(script);
                await Task.Delay(50);
                healthy = await EvaluateJavaScriptAsync<bool>(validate);
                QiLog.info($"[TikTok] R2 send guard validation={healthy}, engine=WebView2, reason={reason}");
            }
            // Fallback guard. A same-version, undisposed runtime is only rebound. Any other
            // runtime is disposed first. Installation is refused unless the page is https TikTok
            // (or a subdomain) at "/" or under /messages. The keydown and click listeners are
            // registered in the capture phase, so they run before the page's own handlers. Enter
            // with Shift, Ctrl or an active IME composition (isComposing or keyCode 229) is let
            // through. Text is counted after zero-width characters are stripped. For example, with
            // "hi" typed on /messages and main health false, Enter is stopped. The result is
            // rebind(), i.e. whether chat UI is currently found.
            return healthy || await EvaluateJavaScriptAsync<bool>("""
(() => {
    const runtimeKey = "__IQUARETIA_TIKTOK_GUARD_RUNTIME__", loadedKey = "__IQUARETIA_TIKTOK_GUARD_LOADED__", healthKey = "__IQUARETIA_TIKTOK_GUARD_HEALTH__", rebindKey = "__IQUARETIA_TIKTOK_GUARD_REBIND__", disposeKey = "__IQUARETIA_TIKTOK_GUARD_DISPOSE__";
    const version = 'source4-tiktok-guard-20261023.2';
    const existing = window[runtimeKey]; if (existing && existing.version === version && existing.disposed === false && typeof existing.rebind === 'function') return existing.rebind();
    if (existing && typeof existing.dispose === 'function') existing.dispose();
    const routeMatches = () => { const host = location.hostname.toLowerCase(), path = location.pathname.toLowerCase(); return location.protocol === 'https:' && !location.username && !location.password && (!location.port || location.port === '443') && (host === 'tiktok.com' || host.endsWith('.tiktok.com')) && (path === '/' || /^\/messages(?:\/|$)/.test(path)); };
    if (!routeMatches()) return false;
    const visible = node => { for (let current = node; current && current.nodeType === 1; current = current.parentElement) { const style = window.getComputedStyle(current); if (current.hidden || current.getAttribute('aria-hidden') === 'true' || style.display === 'none' || style.visibility === 'hidden') return false; } return !!node && node.isConnected !== false; };
    const chatbox = () => Array.from(document.querySelectorAll(location.pathname === '/' ? "[data-testid='dm-new-drawer'] [data-e2e='dm-new-chatbox']" : "[data-e2e='dm-new-chatbox'], #main-content-messages, [class*='DivChatBox']")).find(visible);
    const composer = () => { const box = chatbox(); return box ? box.querySelector("[data-e2e='dm-new-chat-bottom'], div[class*='DivChatBottom']") : null; };
    const input = () => { const root = composer(); return root ? root.querySelector("[role='textbox'][contenteditable='true'], [role='textbox'][contenteditable='plaintext-only'], [role='textbox']") : null; };
    const pageMatches = () => { if (!routeMatches()) return false; if (location.pathname === '/') { const box = chatbox(); return !!box && !!box.querySelector("[data-e2e='dm-new-message-list']") && !!input(); } return !!document.querySelector("[data-e2e='dm-new-conversation-list'], [data-e2e='dm-new-chatbox'], [data-e2e='dm-new-message-list'], #main-content-messages"); };
    const mainReady = () => { try { const health = window["__IQUARETIA_TIKTOK_HEALTH__"]; return typeof health === 'function' && health() === true; } catch (_) { return false; } };
    const shouldBlock = () => { const element = input(); return pageMatches() && !mainReady() && !!element && (element.innerText || element.textContent || '').replace(/[\u200B-\u200D\uFEFF]/g, '').trim().length > 0; };
    const inInput = event => { const element = input(), path = typeof event.composedPath === 'function' ? event.composedPath() : []; return !!element && (event.target === element || path.indexOf(element) >= 0); };
    const stop = event => { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); };
    const keydown = event => { if ((event.key === 'Enter' || event.keyCode === 13) && !event.shiftKey && !event.ctrlKey && !event.isComposing && event.keyCode !== 229 && inInput(event) && shouldBlock()) stop(event); };
    const click = event => { const target = event.target && typeof event.target.closest === 'function' ? event.target.closest("#new_btn_div, [data-e2e='message-send-new'], [data-e2e='dm-new-send-btn'], [data-e2e='dm-new-message-send'], [data-e2e='dm-new-send-button'], [data-testid='dm-new-send-btn'], [data-e2e='message-send'], [class*='StyledSendButton']") : null, root = composer(); if (target && root && root.contains(target) && shouldBlock()) stop(event); };
    const runtime = { version, disposed: false, rebind: () => !runtime.disposed && pageMatches(), dispose: () => { if (runtime.disposed) return true; runtime.disposed = true; document.removeEventListener('keydown', keydown, true); document.removeEventListener('click', click, true); window[loadedKey] = false; delete window[healthKey]; delete window[rebindKey]; delete window[disposeKey]; delete window[runtimeKey]; return true; } };
    document.addEventListener('keydown', keydown, true); document.addEventListener('click', click, true); window[runtimeKey] = runtime; window[loadedKey] = true; window[healthKey] = () => !runtime.disposed && pageMatches(); window[rebindKey] = runtime.rebind; window[disposeKey] = runtime.dispose; return runtime.rebind();
})()
""");
        }

        /// <summary>
        /// Injects the main TikTok runtime and returns whether it registered. When resetMarkers is
        /// true, it first calls the dispose functions of both the runtime and the guard and deletes
        /// all their window markers. If the script text is empty, it logs an error and returns
        /// false. Health is checked too, but only logged. A runtime that is registered but not yet
        /// active still counts as success.
        /// </summary>
        private async Task<bool> InjectAndValidateTiktokScriptAsync(string reason, bool resetMarkers)
        {
            if (_coreWebView2 == null) return false;
            if (resetMarkers)
            {
                await _coreWebView2.ExecuteScriptAsync("""
(() => {
    try { const dispose = window["__IQUARETIA_TIKTOK_DISPOSE__"]; if (typeof dispose === 'function') dispose(); } catch (_) {}
    try { const dispose = window["__IQUARETIA_TIKTOK_GUARD_DISPOSE__"]; if (typeof dispose === 'function') dispose(); } catch (_) {}
    ["RUNTIME__", "LOADED__", "ACTIVE__", "HEALTH__", "REBIND__", "DISPOSE__"].forEach(suffix => delete window["__IQUARETIA_TIKTOK_" + suffix]);
    ["RUNTIME__", "LOADED__", "HEALTH__", "REBIND__", "DISPOSE__"].forEach(suffix => delete window["__IQUARETIA_TIKTOK_GUARD_" + suffix]);
})()
""");
                // The guard is reinstalled right after the reset, while the main runtime is absent
                // and reports no health. This keeps sends blocked until the new main script is
                // ready.
                await InstallTiktokGuardAsync(reason + "-after-reset");
            }
            string script = await QiUtil.getScriptTxt(31, "");
            if (string.IsNullOrWhiteSpace(script))
            {
                QiLog.error("[TikTok] Script text is empty, engine=WebView2, reason=" + reason + ", url=" + this.getCurrSourceUrl());
                return false;
            }
            await _coreWebView2.ExecuteScriptAsync(script);
            // Waits 350 ms after injection before the registration check runs.
            await Task.Delay(350);
            // Registration means all of the following: the runtime object has the expected
            // version, it is not disposed, it has a rebind function, the loaded flag is true, the
            // health and rebind globals exist, and the three page functions used for sending,
            // status reset and content translation are defined.
            const string mainValidation = """(() => { try { const runtime = window["__IQUARETIA_TIKTOK_RUNTIME__"]; return !!runtime && runtime.version === 'source4-tiktok-runtime-20261023.2' && runtime.disposed === false && typeof runtime.rebind === 'function' && window["__IQUARETIA_TIKTOK_LOADED__"] === true && typeof window["__IQUARETIA_TIKTOK_HEALTH__"] === 'function' && typeof window["__IQUARETIA_TIKTOK_REBIND__"] === 'function' && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()""";
            bool registered = await EvaluateJavaScriptAsync<bool>(mainValidation);
            // Health adds two conditions to registration: the active flag must be true and
            // health() must return true. It is evaluated only when registration already passed.
            bool healthy = registered && await EvaluateJavaScriptAsync<bool>("""(() => { try { const health = window["__IQUARETIA_TIKTOK_HEALTH__"]; return window["__IQUARETIA_TIKTOK_LOADED__"] === true && window["__IQUARETIA_TIKTOK_ACTIVE__"] === true && typeof health === 'function' && health() === true && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()""");
            QiLog.info($"[TikTok] Inject script registered={registered}, healthy={healthy}, engine=WebView2, reason={reason}, resetMarkers={resetMarkers}");
            return registered;
        }

        /// <summary>
        /// Checks the main TikTok runtime in tiers. If registration fails, the result is false. If
        /// the runtime is fully healthy, the result is true. Otherwise it calls the page rebind
        /// function and returns true if health then passes. As a last step it returns the
        /// registration check again. So a runtime that is present but still inactive after the
        /// rebind still yields true.
        /// </summary>
        private async Task<bool> ValidateAndRebindTiktokScriptAsync()
        {
            const string validation = """(() => { try { const runtime = window["__IQUARETIA_TIKTOK_RUNTIME__"]; return !!runtime && runtime.version === 'source4-tiktok-runtime-20261023.2' && runtime.disposed === false && typeof runtime.rebind === 'function' && window["__IQUARETIA_TIKTOK_LOADED__"] === true && typeof window["__IQUARETIA_TIKTOK_HEALTH__"] === 'function' && typeof window["__IQUARETIA_TIKTOK_REBIND__"] === 'function' && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()""";
            if (!await EvaluateJavaScriptAsync<bool>(validation)) return false;
            if (await EvaluateJavaScriptAsync<bool>("""(() => { try { const health = window["__IQUARETIA_TIKTOK_HEALTH__"]; return window["__IQUARETIA_TIKTOK_LOADED__"] === true && window["__IQUARETIA_TIKTOK_ACTIVE__"] === true && typeof health === 'function' && health() === true && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()""")) return true;
            if (await EvaluateJavaScriptAsync<bool>("""(() => { try { const rebind = window["__IQUARETIA_TIKTOK_REBIND__"]; const health = window["__IQUARETIA_TIKTOK_HEALTH__"]; return typeof rebind === 'function' && rebind() === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()""")) return true;
            return await EvaluateJavaScriptAsync<bool>(validation);
        }

        /// <summary>
        /// Shows the result of a TikTok script recovery as a toast. The call is posted to the UI
        /// thread because the toast manager belongs to the view. Nothing is shown after disposal or
        /// when the chat view's DataContext is not a ChatViewModel. A success toast closes after 4
        /// seconds and a warning after 8 seconds; either can be closed by clicking.
        /// </summary>
        private void ShowTiktokScriptNotification(bool success)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed || _chatView.DataContext is not TransControls.Chat.ChatViewModel viewModel) return;
                SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(viewModel.ToastManager)
                    .OfType(success ? Avalonia.Controls.Notifications.NotificationType.Success : Avalonia.Controls.Notifications.NotificationType.Warning)
                    .Dismiss().After(TimeSpan.FromSeconds(success ? 4 : 8), true)
                    .Dismiss().ByClicking()
                    .WithTitle(success ? "TikTok脚本已恢复" : "TikTok脚本加载失败")
                    .WithContent(success ? "检测到翻译脚本异常，已重新加载。" : "请手动重新加载TikTok页面，确认恢复后再发送消息。")
                    .Queue();
            });
        }

        /// <summary>
        /// Starts the 10-second web chat monitor, which does nothing if it is already running, then
        /// runs one immediate check tagged "reload".
        /// </summary>
        public async void reloadBotim()
        {
            StartWebChatScriptHealthCheck();
            await EnsureWebChatScriptReadyAsync("reload");
        }

        private void StartWebChatScriptHealthCheck()
        {
            // Exchange stores 1 and returns the previous value. Only the first caller sees 0 and
            // starts the loop, so repeated calls never create parallel monitors.
            if (Interlocked.Exchange(ref _webChatScriptHealthCheckStarted, 1) != 0) return;
            _webChatScriptHealthCheckCts = new CancellationTokenSource();
            _ = MonitorWebChatScriptAsync(_webChatScriptHealthCheckCts.Token);
        }

        /// <summary>
        /// Waits before each check, so the monitor's first check runs 10 seconds after start.
        /// Cancelling the token during the delay ends the loop quietly. Any other exception is
        /// logged and stops the monitoring for good.
        /// </summary>
        private async Task MonitorWebChatScriptAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && !_disposed)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    await EnsureWebChatScriptReadyAsync("health-check");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exc)
            {
                QiLog.error(exc, "[WebChat] Script health check stopped");
            }
        }

        /// <summary>
        /// Brings the web chat script for the current chat type to a validated state, reinjecting
        /// it when needed. The result is recorded in _isScriptLoading and in the retry timestamp
        /// rather than returned. The steps are: skip checks, a non-blocking lock, a page check,
        /// guard installation, validation, and finally a reset plus injection if validation failed.
        /// </summary>
        private async Task EnsureWebChatScriptReadyAsync(string reason, bool resetAfterNavigation = false)
        {
            if (_disposed || _coreWebView2 == null) return;
            string chatType = this.getChatInfo().chatset_type;
            if (!WebChatScriptInjectionValidator.Supports(chatType)) return;
            if (resetAfterNavigation)
            {
                // A new navigation clears the backoff, so the new page is tried at once instead of
                // waiting out an earlier failure.
                _webChatScriptRetryAfter = DateTimeOffset.MinValue;
            }
            // An unsupported URL or an active backoff window returns early without changing any
            // state.
            if (!WebChatScriptInjectionValidator.IsSupportedUrl(this.getCurrSourceUrl(), chatType)
                || DateTimeOffset.UtcNow < _webChatScriptRetryAfter)
            {
                return;
            }
            // Trying with a timeout of 0 means a second caller, such as a reload during a monitor
            // tick, returns immediately instead of queuing behind the running check.
            if (!await _webChatScriptValidationLock.WaitAsync(0))
            {
                return;
            }

            try
            {
                // If the page is not yet a recognised chat page, the flag is cleared but no
                // backoff is set, so the next 10-second tick checks again.
                if (!await EvaluateJavaScriptAsync<bool>(WebChatScriptInjectionValidator.PageValidation(chatType)))
                {
                    _isScriptLoading = false;
                    return;
                }
                // The guard is installed before validation so that sends stay blocked while a
                // broken script is repaired.
                await InstallWebChatGuardAsync(chatType);
                if (await ValidateWebChatScriptAsync(chatType))
                {
                    _isScriptLoading = true;
                    return;
                }

                // After the reset, guard installation runs again. It returns at once if its own
                // validation still passes.
                await _coreWebView2.ExecuteScriptAsync(WebChatScriptInjectionValidator.ResetMarkers(chatType));
                await InstallWebChatGuardAsync(chatType);
                string script = await QiUtil.getScriptTxt(WebChatScriptInjectionValidator.ScriptType(chatType), "");
                // Fetching the script text awaits, so disposal and the core are checked again
                // before the page is touched.
                if (_disposed || _coreWebView2 == null) return;
                bool injected = false;
                if (!string.IsNullOrWhiteSpace(script))
                {
                    await _coreWebView2.ExecuteScriptAsync(script);
                    // Waits 80 ms after injection before validation.
                    await Task.Delay(80);
                    injected = await ValidateWebChatScriptAsync(chatType);
                }
                _isScriptLoading = injected;
                if (injected)
                {
                    _webChatScriptRetryAfter = DateTimeOffset.MinValue;
                }
                else
                {
                    // Backoff example: a failure at time t sets retryAfter to t+30s. Monitor ticks
                    // at t+10s and t+20s then return early, and the tick at t+30s tries again.
                    _webChatScriptRetryAfter = DateTimeOffset.UtcNow.AddSeconds(30);
                    QiLog.warn("[" + chatType + "] Script validation pending, engine=WebView2, reason=" + reason);
                }
            }
            catch (Exception exc)
            {
                _isScriptLoading = false;
                _webChatScriptRetryAfter = DateTimeOffset.UtcNow.AddSeconds(30);
                QiLog.error(exc, "[" + chatType + "] Script validation failed, engine=WebView2, reason=" + reason);
            }
            finally
            {
                // The lock is released only here. The early return above happens before the try
                // block, so a caller that failed to get the lock never releases it.
                _webChatScriptValidationLock.Release();
            }
        }

        /// <summary>
        /// Both checks must pass. The rebind validation runs only when the injection validation
        /// succeeded.
        /// </summary>
        private async Task<bool> ValidateWebChatScriptAsync(string chatType)
        {
            bool valid = await EvaluateJavaScriptAsync<bool>(WebChatScriptInjectionValidator.InjectionValidation(chatType));
            if (valid)
            {
                valid = await EvaluateJavaScriptAsync<bool>(WebChatScriptInjectionValidator.RebindValidation(chatType));
            }
            return valid;
        }

        /// <summary>
        /// Installs the web chat guard if needed. It tries three steps in order: the current guard
        /// validates, the helper guard script is run and then validates, and finally the
        /// GuardInstallation expression is evaluated, whose result is returned.
        /// </summary>
        private async Task<bool> InstallWebChatGuardAsync(string chatType)
        {
            if (_coreWebView2 == null) return false;
            if (await EvaluateJavaScriptAsync<bool>(WebChatScriptInjectionValidator.GuardValidation(chatType))) return true;
            string guardScript = ScriptHelper.getWebChatGuardScript(chatType);
            if (!string.IsNullOrWhiteSpace(guardScript))
            {
                await _coreWebView2.ExecuteScriptAsync(guardScript);
                if (await EvaluateJavaScriptAsync<bool>(WebChatScriptInjectionValidator.GuardValidation(chatType))) return true;
            }
            return await EvaluateJavaScriptAsync<bool>(WebChatScriptInjectionValidator.GuardInstallation(chatType));
        }

        private void StartQuickReplyHealthCheck()
        {
            // Same one-time start as the web chat monitor, using its own flag and token source.
            if (Interlocked.Exchange(ref _quickReplyHealthCheckStarted, 1) != 0) return;
            _quickReplyHealthCheckCts = new CancellationTokenSource();
            _ = MonitorQuickReplyScriptAsync(_quickReplyHealthCheckCts.Token);
        }

        /// <summary>
        /// Every 10 seconds, after the first delay, it reruns the quick-reply readiness check. It
        /// ends quietly on cancellation and logs and stops on any other exception.
        /// </summary>
        private async Task MonitorQuickReplyScriptAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && !_disposed)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    await EnsureQuickReplyScriptReadyAsync("health-check");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (Exception exc)
            {
                QiLog.error(exc, "[QuickReply] Script health check stopped");
            }
        }

        /// <summary>
        /// Returns whether the quick-reply runtime is registered on the current page, injecting it
        /// when needed. A null chat type is treated as empty. On an unsupported URL, the runtime is
        /// disposed (page errors ignored) and the flag is cleared. That teardown happens before the
        /// backoff and lock checks, so leaving a chat page always removes the runtime.
        /// </summary>
        private async Task<bool> EnsureQuickReplyScriptReadyAsync(string reason, bool resetRetry = false)
        {
            if (_disposed || _coreWebView2 == null) return false;
            string chatType = this.getChatInfo().chatset_type ?? string.Empty;
            if (!QuickReplyScriptInjectionValidator.Supports(chatType)) return false;
            if (!QuickReplyScriptInjectionValidator.IsSupportedUrl(this.getCurrSourceUrl(), chatType))
            {
                try
                {
                    await _coreWebView2.ExecuteScriptAsync("""(() => { const runtime = window.__IQUARETIA_QUICK_RUNTIME__; if (runtime && typeof runtime.dispose === 'function') runtime.dispose(); })()""");
                }
                catch { }
                _isScriptLoading = false;
                return false;
            }
            // Binding and sending pass resetRetry, so a user action is never held back by an
            // earlier failed attempt.
            if (resetRetry) _quickReplyScriptRetryAfter = DateTimeOffset.MinValue;
            if (DateTimeOffset.UtcNow < _quickReplyScriptRetryAfter) return false;
            // If another check holds the lock, this call does not wait. It reports whether
            // registration currently passes.
            if (!await _quickReplyScriptValidationLock.WaitAsync(0))
            {
                return await EvaluateJavaScriptAsync<bool>(QuickReplyScriptInjectionValidator.RegistrationValidation(chatType));
            }

            try
            {
                string validation = QuickReplyScriptInjectionValidator.RegistrationValidation(chatType);
                // An already registered runtime is only rebound to the current page elements, with
                // no reinjection.
                if (await EvaluateJavaScriptAsync<bool>(validation))
                {
                    await _coreWebView2.ExecuteScriptAsync("""(() => { const runtime = window.__IQUARETIA_QUICK_RUNTIME__; if (runtime && typeof runtime.rebind === 'function') runtime.rebind(); })()""");
                    return true;
                }

                // The core and navigation epoch are captured before any awaits, including a
                // possible network cache update, so a page that changed meanwhile can be detected.
                CoreWebView2 originalCore = _coreWebView2;
                int navigationEpoch = _quickReplyNavigationEpoch;
                int scriptType = QuickReplyScriptInjectionValidator.ScriptType(chatType);
                // The marker is the upper-cased chat type between the fixed quick prefix and
                // _LOADED__; for example, "demo" gives ..._QUICK_DEMO_LOADED__. A script lacking
                // it is treated as stale or wrong.
                string marker = "__IQUARETIA_QUICK_" + chatType.ToUpperInvariant() + "_LOADED__";
                string script = string.Empty;
                string scriptPath = ScriptHelper.getScriptPath(scriptType, "");
                if (File.Exists(scriptPath))
                {
                    script = ScriptHelper.getScript(scriptType, "");
                }
                // A missing, empty or markerless script forces a cache update, and then the file
                // is read again. If the file is still missing, the script becomes empty.
                if (string.IsNullOrWhiteSpace(script) || !script.Contains(marker, StringComparison.Ordinal))
                {
                    await R2ScriptCacheService.UpdateCacheAsync(false, default);
                    script = File.Exists(scriptPath) ? ScriptHelper.getScript(scriptType, "") : string.Empty;
                }
                // If the host was disposed, the core was swapped, the page navigated or the URL is
                // no longer supported during the awaits, it returns false without injecting or
                // setting a backoff.
                if (_disposed || _coreWebView2 != originalCore || navigationEpoch != _quickReplyNavigationEpoch
                    || !QuickReplyScriptInjectionValidator.IsSupportedUrl(this.getCurrSourceUrl(), chatType))
                {
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(script) && script.Contains(marker, StringComparison.Ordinal))
                {
                    // The old runtime is disposed before the new script runs, so two runtimes are
                    // not active on the page at once.
                    await originalCore.ExecuteScriptAsync("""(() => { const runtime = window.__IQUARETIA_QUICK_RUNTIME__; if (runtime && typeof runtime.dispose === 'function') runtime.dispose(); })()""");
                    await originalCore.ExecuteScriptAsync(script);
                }
                // Validation runs even when no usable script was injected, because the page may
                // already have registered a runtime on its own.
                bool registered = await EvaluateJavaScriptAsync<bool>(validation);
                _isScriptLoading = registered;
                if (!registered)
                {
                    _quickReplyScriptRetryAfter = DateTimeOffset.UtcNow.AddSeconds(30);
                    QiLog.warn("[QuickReply/" + chatType + "] registration pending, reason=" + reason);
                }
                else
                {
                    _quickReplyScriptRetryAfter = DateTimeOffset.MinValue;
                }
                return registered;
            }
            catch (Exception exc)
            {
                // Exceptions also set the 30-second backoff. The lock is still released in
                // finally.
                _quickReplyScriptRetryAfter = DateTimeOffset.UtcNow.AddSeconds(30);
                QiLog.error(exc, "[QuickReply/" + chatType + "] registration failed, reason=" + reason);
                return false;
            }
            finally
            {
                _quickReplyScriptValidationLock.Release();
            }
        }

        /// <summary>
        /// Depends only on the chat type, not on the URL or on whether the script is loaded.
        /// </summary>
        public bool UsesQuickReplyScript =>
            QuickReplyScriptInjectionValidator.Supports(this.getChatInfo().chatset_type);

        /// <summary>
        /// Starts binding mode in the quick-reply runtime. It refuses while the send lock is taken,
        /// including by a timed-out send whose result is still being watched. It starts the
        /// monitor, checks readiness with the backoff cleared, and then needs beginBinding() to
        /// return exactly true.
        /// </summary>
        public async Task<bool> BeginQuickReplyBindingAsync()
        {
            if (_quickReplySendLock.CurrentCount == 0) return false;
            StartQuickReplyHealthCheck();
            bool ready = await EnsureQuickReplyScriptReadyAsync("bind", resetRetry: true);
            if (ready)
            {
                ready = await EvaluateJavaScriptAsync<bool>("""(() => { const runtime = window.__IQUARETIA_QUICK_RUNTIME__; return !!runtime && typeof runtime.beginBinding === 'function' && runtime.beginBinding() === true; })()""");
            }
            return ready;
        }

        /// <summary>
        /// Sends text through the page runtime. A Failed result is returned only while nothing has
        /// reached the page. Once StartSend has run, every outcome other than a page-reported
        /// result becomes SubmittedWithoutConfirmation, so a message that may already be sent is
        /// never reported as failed.
        /// </summary>
        public async Task<QuickReplySendResult> SendQuickReplyAsync(string text, bool prepared = false)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return QuickReplySendResult.Failed("empty-message", "快捷回复内容为空。");
            }
            if (_disposed || _coreWebView2 == null)
            {
                return QuickReplySendResult.Failed("browser-unavailable", "聊天页面尚未就绪，请稍后重试。");
            }
            // Non-blocking: a second send while the first is in flight or still being watched
            // returns "busy".
            if (!await _quickReplySendLock.WaitAsync(0))
            {
                return QuickReplySendResult.Failed("busy", "上一条快捷回复尚未完成，请稍候并检查聊天页面。");
            }

            // Set to false when ownership of the lock passes to ObserveTimedOutQuickReplyAsync,
            // which then releases it.
            bool releaseGate = true;
            // These are filled in before the send script runs, so the catch block can tell whether
            // the request may have reached the page.
            CoreWebView2 dispatchedCore = null;
            string dispatchedId = null;
            int dispatchedEpoch = 0;
            try
            {
                if (!await EnsureQuickReplyScriptReadyAsync("send", resetRetry: true))
                {
                    return QuickReplySendResult.Failed("not-ready", "快捷回复脚本尚未就绪，请更新脚本并打开聊天页面。");
                }
                if (_disposed || _coreWebView2 == null)
                {
                    return QuickReplySendResult.Failed("browser-unavailable", "聊天页面尚未就绪，请稍后重试。");
                }
                CoreWebView2 originalCore = _coreWebView2;
                int epoch = _quickReplyNavigationEpoch;
                // The "N" format gives 32 hex digits with no hyphens. This id keys the page-side
                // request that ReadSend polls.
                string id = Guid.NewGuid().ToString("N");
                dispatchedCore = originalCore;
                dispatchedId = id;
                dispatchedEpoch = epoch;
                await originalCore.ExecuteScriptAsync(
                    QuickReplyScriptInjectionValidator.StartSend(id, this.getChatInfo().chatset_type ?? string.Empty, text, prepared));
                // With a 45-second deadline and 100 ms pauses, there are at most about 450 polls,
                // fewer when each evaluation takes time.
                DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(45);
                while (!_disposed && _coreWebView2 == originalCore && epoch == _quickReplyNavigationEpoch)
                {
                    QuickReplySendRequest resultRequest = await EvaluateJavaScriptAsync<QuickReplySendRequest>(
                        QuickReplyScriptInjectionValidator.ReadSend(id));
                    if (_disposed || _coreWebView2 != originalCore || epoch != _quickReplyNavigationEpoch)
                    {
                        return QuickReplySendResult.SubmittedWithoutConfirmation();
                    }
                    // A finished request returns the page's result passed through
                    // TreatUnconfirmedAsSubmitted. A missing result becomes
                    // SubmittedWithoutConfirmation.
                    if (resultRequest?.Status == "done")
                    {
                        return QuickReplySendResult.TreatUnconfirmedAsSubmitted(
                            resultRequest.Result ?? QuickReplySendResult.SubmittedWithoutConfirmation());
                    }
                    // On timeout the gate stays closed and a background observer takes over the
                    // lock until the page finishes the request or changes.
                    if (DateTimeOffset.UtcNow >= deadline)
                    {
                        releaseGate = false;
                        _ = ObserveTimedOutQuickReplyAsync(id, originalCore, epoch);
                        return QuickReplySendResult.SubmittedWithoutConfirmation();
                    }
                    await Task.Delay(100);
                }
                return QuickReplySendResult.SubmittedWithoutConfirmation();
            }
            catch (Exception exc)
            {
                QiLog.error(exc, "[QuickReply] send failed");
                // A failure after dispatch on the same page hands the lock to the observer. After
                // dispatch on a changed page, it returns unconfirmed with the lock released.
                // Before dispatch, it is a plain script-error failure.
                if (dispatchedCore != null && dispatchedId != null && !_disposed && _coreWebView2 == dispatchedCore && dispatchedEpoch == _quickReplyNavigationEpoch)
                {
                    releaseGate = false;
                    _ = ObserveTimedOutQuickReplyAsync(dispatchedId, dispatchedCore, dispatchedEpoch);
                    return QuickReplySendResult.SubmittedWithoutConfirmation();
                }
                if (dispatchedCore != null && dispatchedId != null)
                {
                    return QuickReplySendResult.SubmittedWithoutConfirmation();
                }
                return QuickReplySendResult.Failed("script-error", "快捷回复发送失败，请检查聊天页面。");
            }
            finally
            {
                if (releaseGate) _quickReplySendLock.Release();
            }
        }

        /// <summary>
        /// Keeps the send lock for a request that has not finished. It polls every 500 ms until the
        /// page reports "done" or the host is disposed, the core is replaced or the page navigates.
        /// It has no deadline of its own. The finally block releases the lock exactly once for the
        /// handed-off send, whatever the exit path.
        /// </summary>
        private async Task ObserveTimedOutQuickReplyAsync(string id, CoreWebView2 originalCore, int epoch)
        {
            try
            {
                while (!_disposed && _coreWebView2 == originalCore && epoch == _quickReplyNavigationEpoch)
                {
                    QuickReplySendRequest resultRequest = await EvaluateJavaScriptAsync<QuickReplySendRequest>(
                        QuickReplyScriptInjectionValidator.ReadSend(id));
                    if (_disposed || _coreWebView2 != originalCore || epoch != _quickReplyNavigationEpoch) return;
                    if (resultRequest?.Status == "done") return;
                    await Task.Delay(500);
                }
            }
            catch (Exception exc)
            {
                QiLog.error(exc, "[QuickReply] pending result observation stopped");
            }
            finally
            {
                _quickReplySendLock.Release();
            }
        }
    }
}
