/*
 * Keeps translation scripts alive inside a WebView2 chat page: for the LINE and LINEBIZ variants
 * it installs a send guard and injects a main script, and for TikTok it runs a recurring check
 * that revalidates or reinjects its script. Each injection step works the same way: run JavaScript
 * through the shared _coreWebView2, then poll validation scripts through EvaluateJavaScriptAsync
 * until the page reports the runtime is bound. The TikTok path shares the
 * _tiktokWaitingForManualReload, _tiktokHasValidatedScript and _isScriptLoading flags between the
 * periodic monitor, reloadTiktok and navigation-triggered calls. A non-blocking semaphore lets
 * only one TikTok check run at a time. Failures are logged and can surface as toasts on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using ZenraTix.Models;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.TransControls.Chat;
using SukiUI.Toasts;
using Newtonsoft.Json;

namespace ZenraTix.TransControls.Browser
{
    public partial class ChatWebview2Host : NativeControlHost, IDisposable
    {
        /// <summary>
        /// Returns true when a send guard for the variant is registered in the page. It tries, in
        /// order: the existing guard, the guard script from ScriptHelper, and an inline fallback
        /// guard. It returns false with no web view, or when the inline fallback finds neither
        /// known page location.
        /// </summary>
        private async Task<bool> InstallLineGuardAsync(string reason, string variant)
        {
            if (_coreWebView2 is null)
            {
                return false;
            }

            // A guard that already validates is left alone, so repeated calls do not stack
            // duplicate listeners.
            var guardValid = await EvaluateJavaScriptAsync<bool>(
                LineScriptInjectionValidator.GetGuardValidationScript(variant));
            if (guardValid)
            {
                return true;
            }

            // The bool argument picks the LINEBIZ guard script; any other variant string gets the
            // LINE one.
            var guardScript = ScriptHelper.getLineGuardScript(variant == "LINEBIZ");
            if (string.IsNullOrWhiteSpace(guardScript))
            {
                // The inline guard works out its variant from window.location, not from the C#
                // argument, and returns false on any other page. An existing guard runtime is
                // reused through rebind, which is true until it is disposed. A new guard adds
                // capture-phase keydown and click listeners on document, so it runs before the
                // page's own send handlers. It stops an event only when the main runtime's health
                // function does not return true and the composer text holds a CJK ideograph in the
                // tested ranges. Events that the main runtime claims through ownsNativeSendEvent
                // pass through first. Shift+Enter, Ctrl+Enter, IME composition (isComposing or
                // keyCode 229) and keys outside the input also pass. Send-button clicks are
                // guarded only for LINEBIZ.
                return await EvaluateJavaScriptAsync<bool>(
                    """
                    (() => {
                        const keySets = {
                            LINE: {
                                runtime: "__IQUARETIA_LINE_GUARD_RUNTIME__",
                                loaded: "__IQUARETIA_LINE_GUARD_LOADED__",
                                health: "__IQUARETIA_LINE_GUARD_HEALTH__",
                                rebind: "__IQUARETIA_LINE_GUARD_REBIND__",
                                dispose: "__IQUARETIA_LINE_GUARD_DISPOSE__"
                            },
                            LINEBIZ: {
                                runtime: "__IQUARETIA_LINEBIZ_GUARD_RUNTIME__",
                                loaded: "__IQUARETIA_LINEBIZ_GUARD_LOADED__",
                                health: "__IQUARETIA_LINEBIZ_GUARD_HEALTH__",
                                rebind: "__IQUARETIA_LINEBIZ_GUARD_REBIND__",
                                dispose: "__IQUARETIA_LINEBIZ_GUARD_DISPOSE__"
                            }
                        };
                        const variant = window.location.protocol === 'chrome-extension:' &&
                            window.location.hostname === 'ophjlpahpchlmihnnnihgmmeilfjmjjc'
                            ? 'LINE'
                            : window.location.hostname === 'chat.line.biz' ? 'LINEBIZ' : '';
                        if (!variant) return false;
                        const keys = keySets[variant];
                        const existing = window[keys.runtime];
                        if (existing && typeof existing.rebind === 'function') return existing.rebind();
                        const input = () => variant === 'LINEBIZ'
                            ? document.getElementById('editor')
                            : document.querySelector("[class*='chatroomEditor-module__editor_area__'] textarea-ex");
                        const bizEditor = element => element && (element.inputEl ||
                            (element.shadowRoot && (element.shadowRoot.querySelector('textarea, input, [contenteditable]') ||
                                Array.from(element.shadowRoot.querySelectorAll('div')).find(inner =>
                                    inner.isContentEditable || inner.getAttribute('role') === 'textbox'))) ||
                            (element.matches('textarea, input, [contenteditable]') ? element :
                                element.querySelector('textarea, input, [contenteditable]')));
                        const text = () => {
                            const element = input();
                            if (variant === 'LINEBIZ') {
                                const inner = bizEditor(element);
                                return inner ? (typeof inner.value === 'string' ? inner.value : inner.innerText || inner.textContent || '') : '';
                            }
                            if (!element || !element.shadowRoot) return '';
                            const inner = element.inputEl || element.shadowRoot.querySelector('textarea, [contenteditable]') ||
                                element.shadowRoot.querySelector('div');
                            return inner ? (typeof inner.value === 'string' ? inner.value : inner.textContent || '') : '';
                        };
                        const isInputEvent = event => {
                            const element = input();
                            const path = typeof event.composedPath === 'function' ? event.composedPath() : [];
                            if (variant === 'LINEBIZ') {
                                const editor = bizEditor(element);
                                const target = event.target;
                                return !!element && (target === element || target === editor || path.indexOf(element) >= 0 ||
                                    path.indexOf(editor) >= 0 || (target && typeof element.contains === 'function' && element.contains(target)));
                            }
                            return !!element && (event.target === element || path.indexOf(element) >= 0);
                        };
                        const mainReady = () => {
                            const health = variant === 'LINEBIZ'
                                ? window["__IQUARETIA_LINEBIZ_HEALTH__"]
                                : window["__IQUARETIA_LINE_HEALTH__"];
                            try { return typeof health === 'function' && health() === true; }
                            catch (_) { return false; }
                        };
                        const shouldBlock = () => !mainReady() &&
                            /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(text());
                        const stop = event => {
                            event.preventDefault();
                            event.stopPropagation();
                            event.stopImmediatePropagation();
                        };
                        const keydown = event => {
                            if (variant === 'LINEBIZ') {
                                const main = window["__IQUARETIA_LINEBIZ_RUNTIME__"];
                                if (main && typeof main.ownsNativeSendEvent === 'function' && main.ownsNativeSendEvent(event)) return;
                            }
                            const main = window["__IQUARETIA_LINE_RUNTIME__"];
                            if (variant === 'LINE' && main && typeof main.ownsNativeSendEvent === 'function' &&
                                main.ownsNativeSendEvent(event)) return;
                            if ((event.key !== 'Enter' && event.keyCode !== 13) ||
                                event.shiftKey || event.isComposing || event.keyCode === 229 || !isInputEvent(event)) return;
                            if (variant === 'LINE' && event.ctrlKey) return;
                            if (variant === 'LINEBIZ' && event.ctrlKey) return;
                            if (shouldBlock()) stop(event);
                        };
                        const click = event => {
                            const main = window["__IQUARETIA_LINEBIZ_RUNTIME__"];
                            if (variant === 'LINEBIZ' && main && typeof main.ownsNativeSendEvent === 'function' &&
                                main.ownsNativeSendEvent(event)) return;
                            if (variant === 'LINEBIZ' && event.ctrlKey) return;
                            if (variant !== 'LINEBIZ' || !shouldBlock()) return;
                            const editable = document.getElementById('editable-unit');
                            if (!editable) return;
                            const path = typeof event.composedPath === 'function' ? event.composedPath() : [];
                            const button = editable.querySelector('#old_btn_div') ||
                                editable.querySelector('input[type="submit"], button[type="submit"]') ||
                                Array.from(editable.querySelectorAll('.send-group button, .send-group input[type="button"], button[aria-label], button[title], [data-role="send"], [data-action="send"]'))
                                    .find(element => {
                                        const label = (element.getAttribute('aria-label') || '') + ' ' + (element.getAttribute('title') || '') +
                                            ' ' + (element.getAttribute('value') || '') + ' ' + (element.textContent || '');
                                        return element.id === 'new_btn_div' || /send|发送|傳送|送信/i.test(label) ||
                                            element.getAttribute('data-role') === 'send' || element.getAttribute('data-action') === 'send';
                                    });
                            if (button && (event.target === button || button.contains(event.target) || path.indexOf(button) >= 0)) stop(event);
                        };
                        const runtime = {
                            disposed: false,
                            rebind: () => !runtime.disposed,
                            dispose: () => {
                                if (runtime.disposed) return true;
                                runtime.disposed = true;
                                document.removeEventListener('keydown', keydown, true);
                                document.removeEventListener('click', click, true);
                                window[keys.loaded] = false;
                                delete window[keys.health];
                                delete window[keys.rebind];
                                delete window[keys.dispose];
                                delete window[keys.runtime];
                                return true;
                            }
                        };
                        document.addEventListener('keydown', keydown, true);
                        document.addEventListener('click', click, true);
                        window[keys.runtime] = runtime;
                        window[keys.loaded] = true;
                        window[keys.health] = () => !runtime.disposed;
                        window[keys.rebind] = runtime.rebind;
                        window[keys.dispose] = runtime.dispose;
                        return true;
                    })()
                    """);
            }
            // The fetched guard script is run without reading its result; success is judged only
            // by the validation script that follows.
            await _coreWebView2.ExecuteScriptAsync(guardScript);
            // A short pause before revalidating, which gives the injected script a moment to
            // register its window keys.
            await Task.Delay(50);
            guardValid = await EvaluateJavaScriptAsync<bool>(
                LineScriptInjectionValidator.GetGuardValidationScript(variant));
            // Logged at warn level on both outcomes, so every guard installation attempt leaves a
            // trace with its reason.
            QiLog.warn(
                $"[{variant}] R2 send guard validation={guardValid}, engine=WebView2, reason={reason}");
            // If the fetched guard did not validate, the result comes from the same inline guard
            // used as the fallback above. Example: validation false, and the page is recognized
            // with no guard runtime, gives fresh listeners and true. If a non-disposed guard
            // runtime is already present, rebind returns true instead.
            return guardValid || await EvaluateJavaScriptAsync<bool>("""
                (() => {
                    const keySets = {
                        LINE: {
                            runtime: "__IQUARETIA_LINE_GUARD_RUNTIME__",
                            loaded: "__IQUARETIA_LINE_GUARD_LOADED__",
                            health: "__IQUARETIA_LINE_GUARD_HEALTH__",
                            rebind: "__IQUARETIA_LINE_GUARD_REBIND__",
                            dispose: "__IQUARETIA_LINE_GUARD_DISPOSE__"
                        },
                        LINEBIZ: {
                            runtime: "__IQUARETIA_LINEBIZ_GUARD_RUNTIME__",
                            loaded: "__IQUARETIA_LINEBIZ_GUARD_LOADED__",
                            health: "__IQUARETIA_LINEBIZ_GUARD_HEALTH__",
                            rebind: "__IQUARETIA_LINEBIZ_GUARD_REBIND__",
                            dispose: "__IQUARETIA_LINEBIZ_GUARD_DISPOSE__"
                        }
                    };
                    const variant = window.location.protocol === 'chrome-extension:' &&
                        window.location.hostname === 'ophjlpahpchlmihnnnihgmmeilfjmjjc'
                        ? 'LINE'
                        : window.location.hostname === 'chat.line.biz' ? 'LINEBIZ' : '';
                    if (!variant) return false;
                    const keys = keySets[variant];
                    const existing = window[keys.runtime];
                    if (existing && typeof existing.rebind === 'function') return existing.rebind();
                    const input = () => variant === 'LINEBIZ'
                        ? document.getElementById('editor')
                        : document.querySelector("[class*='chatroomEditor-module__editor_area__'] textarea-ex");
                    const bizEditor = element => element && (element.inputEl ||
                        (element.shadowRoot && (element.shadowRoot.querySelector('textarea, input, [contenteditable]') ||
                            Array.from(element.shadowRoot.querySelectorAll('div')).find(inner =>
                                inner.isContentEditable || inner.getAttribute('role') === 'textbox'))) ||
                        (element.matches('textarea, input, [contenteditable]') ? element :
                            element.querySelector('textarea, input, [contenteditable]')));
                    const text = () => {
                        const element = input();
                        if (variant === 'LINEBIZ') {
                            const inner = bizEditor(element);
                            return inner ? (typeof inner.value === 'string' ? inner.value : inner.innerText || inner.textContent || '') : '';
                        }
                        if (!element || !element.shadowRoot) return '';
                        const inner = element.inputEl || element.shadowRoot.querySelector('textarea, [contenteditable]') ||
                            element.shadowRoot.querySelector('div');
                        return inner ? (typeof inner.value === 'string' ? inner.value : inner.textContent || '') : '';
                    };
                    const isInputEvent = event => {
                        const element = input();
                        const path = typeof event.composedPath === 'function' ? event.composedPath() : [];
                        if (variant === 'LINEBIZ') {
                            const editor = bizEditor(element);
                            const target = event.target;
                            return !!element && (target === element || target === editor || path.indexOf(element) >= 0 ||
                                path.indexOf(editor) >= 0 || (target && typeof element.contains === 'function' && element.contains(target)));
                        }
                        return !!element && (event.target === element || path.indexOf(element) >= 0);
                    };
                    const mainReady = () => {
                        const health = variant === 'LINEBIZ'
                            ? window["__IQUARETIA_LINEBIZ_HEALTH__"]
                            : window["__IQUARETIA_LINE_HEALTH__"];
                        try { return typeof health === 'function' && health() === true; }
                        catch (_) { return false; }
                    };
                    const shouldBlock = () => !mainReady() &&
                        /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(text());
                    const stop = event => {
                        event.preventDefault();
                        event.stopPropagation();
                        event.stopImmediatePropagation();
                    };
                    const keydown = event => {
                        if (variant === 'LINEBIZ') {
                            const main = window["__IQUARETIA_LINEBIZ_RUNTIME__"];
                            if (main && typeof main.ownsNativeSendEvent === 'function' && main.ownsNativeSendEvent(event)) return;
                        }
                        const main = window["__IQUARETIA_LINE_RUNTIME__"];
                        if (variant === 'LINE' && main && typeof main.ownsNativeSendEvent === 'function' &&
                            main.ownsNativeSendEvent(event)) return;
                        if ((event.key !== 'Enter' && event.keyCode !== 13) ||
                            event.shiftKey || event.isComposing || event.keyCode === 229 || !isInputEvent(event)) return;
                        if (variant === 'LINE' && event.ctrlKey) return;
                        if (variant === 'LINEBIZ' && event.ctrlKey) return;
                        if (shouldBlock()) stop(event);
                    };
                    const click = event => {
                        const main = window["__IQUARETIA_LINEBIZ_RUNTIME__"];
                        if (variant === 'LINEBIZ' && main && typeof main.ownsNativeSendEvent === 'function' &&
                            main.ownsNativeSendEvent(event)) return;
                        if (variant === 'LINEBIZ' && event.ctrlKey) return;
                        if (variant !== 'LINEBIZ' || !shouldBlock()) return;
                        const editable = document.getElementById('editable-unit');
                        if (!editable) return;
                        const path = typeof event.composedPath === 'function' ? event.composedPath() : [];
                        const button = editable.querySelector('#old_btn_div') ||
                            editable.querySelector('input[type="submit"], button[type="submit"]') ||
                            Array.from(editable.querySelectorAll('.send-group button, .send-group input[type="button"], button[aria-label], button[title], [data-role="send"], [data-action="send"]'))
                                .find(element => {
                                    const label = (element.getAttribute('aria-label') || '') + ' ' + (element.getAttribute('title') || '') +
                                        ' ' + (element.getAttribute('value') || '') + ' ' + (element.textContent || '');
                                    return element.id === 'new_btn_div' || /send|发送|傳送|送信/i.test(label) ||
                                        element.getAttribute('data-role') === 'send' || element.getAttribute('data-action') === 'send';
                                });
                        if (button && (event.target === button || button.contains(event.target) || path.indexOf(button) >= 0)) stop(event);
                    };
                    const runtime = {
                        disposed: false,
                        rebind: () => !runtime.disposed,
                        dispose: () => {
                            if (runtime.disposed) return true;
                            runtime.disposed = true;
                            document.removeEventListener('keydown', keydown, true);
                            document.removeEventListener('click', click, true);
                            window[keys.loaded] = false;
                            delete window[keys.health];
                            delete window[keys.rebind];
                            delete window[keys.dispose];
                            delete window[keys.runtime];
                            return true;
                        }
                    };
                    document.addEventListener('keydown', keydown, true);
                    document.addEventListener('click', click, true);
                    window[keys.runtime] = runtime;
                    window[keys.loaded] = true;
                    window[keys.health] = () => !runtime.disposed;
                    window[keys.rebind] = runtime.rebind;
                    window[keys.dispose] = runtime.dispose;
                    return true;
                })()
                """);
        }

        /// <summary>
        /// Injects the main LINE or LINEBIZ script and polls up to six times, 150 ms apart, for it
        /// to bind. It returns true only when ValidateAndRebindLineScriptAsync succeeds. With
        /// resetMarkers, the page's injection markers are cleared first, so the new script does not
        /// treat itself as already loaded.
        /// </summary>
        private async Task<bool> InjectAndValidateLineScriptAsync(
            string reason,
            string variant,
            bool resetMarkers)
        {
            if (_coreWebView2 is null)
            {
                return false;
            }

            if (resetMarkers)
            {
                await _coreWebView2.ExecuteScriptAsync(
                    LineScriptInjectionValidator.GetResetInjectionMarkersScript(variant));
            }

            // The numeric script id depends only on whether the variant is exactly "LINEBIZ": 2201
            // for LINEBIZ, and 22 for "LINE" or any other string.
            var scriptTxt = await QiUtil.getScriptTxt(variant == "LINEBIZ" ? 2201 : 22, "");
            if (string.IsNullOrWhiteSpace(scriptTxt))
            {
                QiLog.error(
                    $"[{variant}] Script text is empty, engine=WebView2, reason={reason}, url={this.getCurrSourceUrl()}");
                return false;
            }

            QiLog.warn(
                $"[{variant}] injecting script, length={scriptTxt.Length}, reason={reason}, resetMarkers={resetMarkers}");
            // Only the exact "LINE" variant has its text passed through
            // LineCommentsScriptContract.AppendEmbeddedScript along with the current source URL.
            // Every other variant runs the fetched text unchanged.
            await _coreWebView2.ExecuteScriptAsync(
                variant == "LINE"
                    ? Quaretia.Shared.Browser.LineCommentsScriptContract.AppendEmbeddedScript(
                        typeof(Quaretia.Shared.Browser.LineCommentsScriptContract).Assembly, scriptTxt, false, this.getCurrSourceUrl())
                    : scriptTxt);

            // Worst case is six 150 ms delays, so about 0.9 s plus the evaluation round-trips.
            bool validated = false;
            for (var attempt = 1; attempt <= 6; attempt++)
            {
                await Task.Delay(150);
                validated = await ValidateAndRebindLineScriptAsync(variant);
                // Polling also stops early when the runtime is registered but no composer exists
                // yet. More waiting would not help in that state, so the method returns false
                // without retrying further.
                if (validated || await IsLineRuntimeWaitingForComposerAsync(variant))
                {
                    break;
                }
            }
            QiLog.warn(
                $"[{variant}] Inject script validation={validated}, engine=WebView2, reason={reason}, resetMarkers={resetMarkers}");
            return validated;
        }

        /// <summary>
        /// Passes only when the runtime is registered, rebind reports success and the injection
        /// check passes. Each failure stage writes its own diagnostic line, so the logs show where
        /// binding stopped.
        /// </summary>
        private async Task<bool> ValidateAndRebindLineScriptAsync(string variant)
        {
            if (!await EvaluateJavaScriptAsync<bool>(
                    LineScriptInjectionValidator.GetLoadedScriptValidationScript(variant)))
            {
                await LogLineDiagnosticAsync(variant, "runtime not registered");
                return false;
            }

            // The && short-circuits, so the injection validation script runs only after a
            // successful rebind.
            var validated = await EvaluateJavaScriptAsync<bool>(
                LineScriptInjectionValidator.GetRebindValidationScript(variant)) &&
                await EvaluateJavaScriptAsync<bool>(
                    LineScriptInjectionValidator.GetInjectionValidationScript(variant));
            if (!validated)
            {
                await LogLineDiagnosticAsync(variant, "send bindings not ready");
            }
            return validated;
        }

        /// <summary>
        /// True when the runtime is registered but the composer check fails.
        /// InjectAndValidateLineScriptAsync uses this to stop polling early.
        /// </summary>
        private async Task<bool> IsLineRuntimeWaitingForComposerAsync(string variant)
        {
            return await EvaluateJavaScriptAsync<bool>(
                    LineScriptInjectionValidator.GetLoadedScriptValidationScript(variant)) &&
                !await EvaluateJavaScriptAsync<bool>(
                    LineScriptInjectionValidator.GetComposerValidationScript(variant));
        }

        /// <summary>
        /// Evaluates the variant's diagnostic script as an arbitrary object and logs it as JSON
        /// with the current _chatId and the given stage text.
        /// </summary>
        private async Task LogLineDiagnosticAsync(string variant, string reason)
        {
            var state = await EvaluateJavaScriptAsync<object>(
                LineScriptInjectionValidator.GetDiagnosticScript(variant));
            QiLog.warn(
                $"[{variant}] {reason}, chat={_chatId}, state={JsonConvert.SerializeObject(state)}");
        }

        /// <summary>
        /// Shows a success or warning toast for the LINE or LINEBIZ script. retryAutomatically
        /// changes only the body of the failure toast: one text promises an automatic retry, the
        /// other asks for a manual page reload.
        /// </summary>
        private void ShowLineScriptNotification(
            string variant,
            bool success,
            bool retryAutomatically = false)
        {
            // The toast is built on the Avalonia UI thread, so this method can be called from any
            // background continuation.
            Dispatcher.UIThread.Post(() =>
            {
                // No toast once the host is disposed, or when the chat view's DataContext is not a
                // ChatViewModel whose ToastManager could queue it.
                if (_disposed ||
                    _chatView.DataContext is not ChatViewModel viewModel)
                {
                    return;
                }

                var provider = variant == "LINEBIZ" ? "LINE Biz" : "LINE";
                // Calls are nested inside-out: create the toast on the view model's manager, then
                // set its type, then dismiss after 4 s on success or 8 s on failure, then allow
                // dismiss by clicking, then set the title and content, then queue it.
                SukiUI.Toasts.FluentSukiToastBuilder
                    .WithContent(
                        SukiUI.Toasts.FluentSukiToastBuilder
                            .WithTitle(
                                SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                SukiUI.Toasts.FluentSukiToastBuilder.After(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                    SukiUI.Toasts.FluentSukiToastBuilder.OfType(
                                        SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(
                                            viewModel.ToastManager),
                                    success ? Avalonia.Controls.Notifications.NotificationType.Success :
                                        Avalonia.Controls.Notifications.NotificationType.Warning)),
                                    TimeSpan.FromSeconds(success ? 4 : 8), true))),
                                success
                                    ? provider + "脚本已恢复"
                                    : provider + "脚本加载失败"),
                            success
                                ? "检测到翻译脚本异常，现已重新加载。"
                                : retryAutomatically
                                    ? "连接暂时异常，将自动重试。请等待恢复后再发送消息。"
                                    : "请手动重新加载" + provider + "页面，确认恢复后再发送消息。")
                    .Queue();
            });
        }
        /// <summary>
        /// Starts the periodic TikTok monitor if it is not running yet, then runs one immediate
        /// check with reason "reload". It is async void, so callers cannot await it or observe
        /// exceptions thrown before the check's own try block.
        /// </summary>
        public async void reloadTiktok()
        {
            StartTiktokHealthCheck();
            await EnsureTiktokScriptReadyAsync("reload");
        }

        /// <summary>
        /// Only the first call per instance starts the monitor. The atomic exchange returns the
        /// previous flag value, so concurrent callers cannot both see 0.
        /// </summary>
        private void StartTiktokHealthCheck()
        {
            if (Interlocked.Exchange(ref _tiktokHealthCheckStarted, 1) != 0)
            {
                return;
            }

            // The monitor task is fire-and-forget; its token source is stored so the loop can be
            // cancelled later.
            _tiktokHealthCheckCts = new CancellationTokenSource();
            _ = MonitorTiktokScriptAsync(_tiktokHealthCheckCts.Token);
        }

        /// <summary>
        /// Every 10 seconds it runs EnsureTiktokScriptReadyAsync with reason "health-check", until
        /// the token is cancelled or the host is disposed. The first check runs only after the
        /// first full delay.
        /// </summary>
        private async Task MonitorTiktokScriptAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && !_disposed)
                {
                    // Cancellation during the delay throws OperationCanceledException. The first
                    // catch swallows it only when this token was cancelled; any other exception is
                    // logged and ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    await EnsureTiktokScriptReadyAsync("health-check");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "[TikTok] Health check stopped unexpectedly, engine=WebView2");
            }
        }

        /// <summary>
        /// One validate-or-recover pass for the TikTok script. It first rebinds an existing
        /// runtime, then tries a plain injection if one has never validated, then tries an
        /// injection with marker reset. If that reset injection fails, it stops all further checks
        /// until a call passes resetAfterNavigation.
        /// </summary>
        private async Task EnsureTiktokScriptReadyAsync(string reason, bool resetAfterNavigation = false)
        {
            if (_disposed || _coreWebView2 is null)
            {
                return;
            }

            // A navigation gives a new page, so the manual-reload pause, the validated history and
            // the loading flag are all cleared. This is the only path here that lifts
            // _tiktokWaitingForManualReload.
            if (resetAfterNavigation)
            {
                _tiktokWaitingForManualReload = false;
                _tiktokHasValidatedScript = false;
                _isScriptLoading = false;
            }

            var currentUrl = this.getCurrSourceUrl();
            // Non-TikTok URLs are skipped. After a failed recovery, periodic checks also stop
            // here, so the failure toast is not repeated every 10 seconds.
            if (!TiktokScriptInjectionValidator.IsTiktokUrl(currentUrl) ||
                _tiktokWaitingForManualReload)
            {
                return;
            }

            // WaitAsync(0) does not wait: if another check holds the lock, this call returns at
            // once instead of queueing behind it.
            if (!await _tiktokScriptValidationLock.WaitAsync(0))
            {
                return;
            }

            try
            {
                // The guard is installed before the route check. Its result is only logged, after
                // the page is confirmed as a messaging route, and never stops the script check.
                var guardInstalled = await InstallTiktokGuardAsync(reason);
                // Checks that the page is an HTTPS TikTok route on the default port, with no
                // credentials in the URL, at "/" or under "/messages". It also requires the
                // document body (for "/") or a known messaging element (otherwise) to exist.
                if (!await EvaluateJavaScriptAsync<bool>(
                    @"(() => {
    const host = location.hostname.toLowerCase();
    const path = location.pathname.toLowerCase();
    const routeMatches = location.protocol === 'https:' && !location.username && !location.password &&
        (!location.port || location.port === '443') && (host === 'tiktok.com' || host.endsWith('.tiktok.com')) &&
        (path === '/' || /^\/messages(?:\/|$)/.test(path));
    // The homepage opens DMs without navigating. Register the observer
    // before the drawer exists; only its chatbox may handle messages.
    if (routeMatches && path === '/') return !!document.body;
    // Modern inboxes mount the conversation and Draft.js composer later.
    return routeMatches && !!document.querySelector(""[data-e2e='dm-new-conversation-list'], [data-e2e='dm-new-chatbox'], [data-e2e='dm-new-message-list'], #main-content-messages"");
})()"))
                {
                    // Route not ready: only _isScriptLoading is cleared. _tiktokHasValidatedScript
                    // is kept, so a later pass still takes the reset path if rebinding fails.
                    _isScriptLoading = false;
                    return;
                }
                if (!guardInstalled)
                {
                    QiLog.warn(
                        "[TikTok] Send guard installation failed, engine=WebView2, reason=" + reason +
                        ", url=" + currentUrl);
                }
                // A live runtime that rebinds needs no injection and shows no toast.
                if (await ValidateAndRebindTiktokScriptAsync())
                {
                    _tiktokHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                // Example: first pass on a new page, where rebind fails and nothing has validated
                // yet. A plain injection without marker reset is tried, and on success both flags
                // become true. Once a script has validated before, this step is skipped and
                // recovery goes straight to the reset injection.
                if (!_tiktokHasValidatedScript &&
                    await InjectAndValidateTiktokScriptAsync(reason, false))
                {
                    _tiktokHasValidatedScript = true;
                    _isScriptLoading = true;
                    return;
                }

                // Both flags take the outcome of the reset injection. A toast appears only here,
                // for a successful recovery or a final failure.
                var recovered = await InjectAndValidateTiktokScriptAsync(reason, true);
                _tiktokHasValidatedScript = recovered;
                _isScriptLoading = recovered;
                if (recovered)
                {
                    QiLog.warn("[TikTok] Script reinjection succeeded, engine=WebView2, reason=" + reason + ", url=" + currentUrl);
                    ShowTiktokScriptNotification(true);
                }
                else
                {
                    // Sets the pause flag that the early return above checks, so later health
                    // checks do nothing until a navigation reset.
                    _tiktokWaitingForManualReload = true;
                    QiLog.warn("[TikTok] Script reinjection failed; waiting for manual reload, engine=WebView2, reason=" + reason + ", url=" + currentUrl);
                    ShowTiktokScriptNotification(false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step inside the try are logged instead of rethrown. This
                // keeps the monitor loop running after a failed pass.
                QiLog.error(ex, "[TikTok] Script validation failed, engine=WebView2, reason=" + reason + ", url=" + currentUrl);
            }
            finally
            {
                // Released only in this finally, after the lock was taken, so every exit path
                // between them frees it for the next check.
                _tiktokScriptValidationLock.Release();
            }
        }
    }
}
