/*
 * Hosts a WebView2 browser inside an Avalonia native control and keeps per-platform chat scripts
 * working in the pages it loads. Navigation events read chatset_type from getChatInfo and use it
 * to choose which script to inject and which health check to start. A shared TaskCompletionSource
 * is the first-page ready signal. It is completed by a DOMContentLoaded message, by the first
 * NavigationCompleted, or with false on Dispose, and WaitForBrowserReadyAsync waits on it.
 * Mass-sender entry points move onto the UI thread and compare a navigation epoch, bumped in
 * NavigationStarting, so a result from a page that changed mid-call is rejected. Dispose cancels
 * the health-check token sources, closes popups and releases anyone waiting for readiness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Runtime.InteropServices;
using System.Linq;
using System.Reflection;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Platform;
using ZenraTix.Models;
using ZenraTix.Models.ChatViewUtil;
using Avalonia;
using ZenraTix.TransControls.Chat;
using SukiUI.Toasts;
using Avalonia.Input;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;

namespace ZenraTix.TransControls.Browser;

public partial class ChatWebview2Host : NativeControlHost, IDisposable
{
    #region WhatsApp WebView2 JS Safety Guard

    /// <summary>
    /// Returns true once a WhatsApp send guard is active, trying three steps in order. First it
    /// checks for a guard that is already loaded and healthy. Next it runs the guard script from
    /// ScriptHelper and probes it again. Last it installs an inline fallback guard. False comes
    /// back only when there is no core, or when the fallback evaluation yields something other than
    /// true (EvaluateJavaScriptAsync then returns default).
    /// </summary>
    private async Task<bool> InstallWhatsAppGuardAsync(string reason)
    {
        if (_coreWebView2 == null)
        {
            return false;
        }

        // The probe catches page errors inside the IIFE, so a missing or throwing health function
        // reads as false instead of faulting the await.
        var guardReady = await EvaluateJavaScriptAsync<bool>(
            "(() => {\n" +
            "    try {\n" +
            "        const health = window[\"__IQUARETIA_WHATSAPP_GUARD_HEALTH__\"];\n" +
            "        return window[\"__IQUARETIA_WHATSAPP_GUARD_LOADED__\"] === true &&\n" +
            "            typeof health === 'function' && health() === true;\n" +
            "    } catch (_) {\n" +
            "        return false;\n" +
            "    }\n" +
            "})()");
        // Exiting early keeps the guard script from running a second time on a page where it
        // already reports healthy.
        if (guardReady)
        {
            return true;
        }

        // 加载 R2 发送守卫脚本 (WebView2)
        var whatsAppGuardScript = ScriptHelper.getWhatsAppGuardScript();
        // An empty or whitespace guard script skips straight to the inline fallback below.
        if (!string.IsNullOrWhiteSpace(whatsAppGuardScript))
        {
            await _coreWebView2.ExecuteScriptAsync(whatsAppGuardScript);
            // Short pause before probing again, so the injected script has time to set its loaded
            // marker and health function.
            await Task.Delay(50);

            guardReady = await EvaluateJavaScriptAsync<bool>(
                "(() => {\n" +
                "    try {\n" +
                "        const health = window[\"__IQUARETIA_WHATSAPP_GUARD_HEALTH__\"];\n" +
                "        return window[\"__IQUARETIA_WHATSAPP_GUARD_LOADED__\"] === true &&\n" +
                "            typeof health === 'function' && health() === true;\n" +
                "    } catch (_) {\n" +
                "        return false;\n" +
                "    }\n" +
                "})()");
            if (guardReady)
            {
                QiLog.info("[WhatsApp] R2 send guard installed, engine=WebView2, reason=" + reason);
                return true;
            }

            // A failed validation is only logged, not returned; control falls through and the
            // inline fallback is installed as well.
            QiLog.warn("[WhatsApp] R2 send guard validation failed, engine=WebView2, reason=" + reason);
        }

        // 守卫脚本不可用时，安装后备发送守卫
        return await EvaluateJavaScriptAsync<bool>(
            "(() => {\n" +
            "    if (window[\"__IQUARETIA_WHATSAPP_SEND_GUARD__\"] === true) return true;\n" +
            "\n" +
            "    const getFooter = () => document.querySelector('footer');\n" +
            "    const getInputText = () => {\n" +
            "        const footer = getFooter();\n" +
            "        const input = footer && footer.querySelector(\"div[role='textbox'][contenteditable='true']\");\n" +
            "        return input ? (input.textContent || '') : '';\n" +
            "    };\n" +
            "    const hasChinese = text => /[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]/.test(text);\n" +
            "    const mainScriptReady = () => {\n" +
            "        const footer = getFooter();\n" +
            "        return window[\"__IQUARETIA_WHATSAPP_LOADED__\"] === true &&\n" +
            "            typeof window[\"__IQUARETIA_WHATSAPP_REBIND__\"] === 'function' &&\n" +
            "            !!footer && footer.getAttribute('isloadinput') === 'true';\n" +
            "    };\n" +
            "    const stopEvent = event => {\n" +
            "        event.preventDefault();\n" +
            "        event.stopPropagation();\n" +
            "        event.stopImmediatePropagation();\n" +
            "    };\n" +
            "\n" +
            "    document.addEventListener('keydown', event => {\n" +
            "        const isEnter = event.key === 'Enter' || event.keyCode === 13;\n" +
            "        if (!isEnter || event.shiftKey || event.isComposing || mainScriptReady()) return;\n" +
            "        if (hasChinese(getInputText())) stopEvent(event);\n" +
            "    }, true);\n" +
            "\n" +
            "    document.addEventListener('click', event => {\n" +
            "        if (mainScriptReady() || !hasChinese(getInputText())) return;\n" +
            "\n" +
            "        const footer = getFooter();\n" +
            "        const target = event.target instanceof Element ? event.target : null;\n" +
            "        const button = target && target.closest(\"button, [role='button']\");\n" +
            "        if (!footer || !button || !footer.contains(button)) return;\n" +
            "\n" +
            "        const label = (button.getAttribute('aria-label') || '').toLowerCase();\n" +
            "        const sendIcon = button.querySelector(\"[data-icon*='send'], [data-testid*='send']\");\n" +
            "        if (sendIcon || label.includes('发送') || label.includes('send')) stopEvent(event);\n" +
            "    }, true);\n" +
            "\n" +
            "    window[\"__IQUARETIA_WHATSAPP_SEND_GUARD__\"] = true;\n" +
            "    return true;\n" +
            "})()");
    }

    /// <summary>
    /// Injects the WhatsApp main script (QiUtil script 21) and then validates and rebinds it. With
    /// resetMarkers=true the page's injected and loaded flags and the rebind function are deleted
    /// first. This way validation reflects the new injection and not a flag left by an earlier one.
    /// An empty script is logged and returns false without touching the page.
    /// </summary>
    private async Task<bool> InjectAndValidateWhatsAppScriptAsync(string reason, bool resetMarkers)
    {
        if (_coreWebView2 == null)
        {
            return false;
        }

        if (resetMarkers)
        {
            await _coreWebView2.ExecuteScriptAsync(
                "window.__iQuaretia_WS_Injected = false;\n" +
                "delete window[\"__IQUARETIA_WHATSAPP_LOADED__\"];\n" +
                "delete window[\"__IQUARETIA_WHATSAPP_REBIND__\"];");
        }

        var whatsAppScript = await QiUtil.getScriptTxt(21);
        if (string.IsNullOrWhiteSpace(whatsAppScript))
        {
            QiLog.warn("[WhatsApp] Script content is empty, engine=WebView2, reason=" + reason);
            return false;
        }

        // AppendEmbeddedScript combines the main script with a script embedded in the contract
        // type's assembly, so one ExecuteScriptAsync call runs both.
        await _coreWebView2.ExecuteScriptAsync(Quaretia.Shared.Browser.CustomerFollowUpReminderScriptContract.AppendEmbeddedScript(
            typeof(Quaretia.Shared.Browser.CustomerFollowUpReminderScriptContract).Assembly,
            whatsAppScript, false));
        // The 350 ms wait gives the injected code time to register its window functions before
        // they are probed. Probing sooner could report a failure for a script that is still
        // starting.
        await Task.Delay(350);

        var success = await ValidateAndRebindWhatsAppScriptAsync();
        // Both outcomes are logged at warn level, with reason, retry flag, URL and script length,
        // so each attempt leaves a trace.
        QiLog.warn($"[WhatsApp] Injection verification={success}, engine=WebView2, reason={reason}, retry={resetMarkers}, url={getCurrSourceUrl()}, length={whatsAppScript.Length}");
        return success;
    }

    /// <summary>
    /// Two-stage check. First it confirms the loaded marker and all five required window functions.
    /// Then it runs the rebind function. With no footer in the DOM (no chat open), rebinding is
    /// skipped and the result is true. With a footer, success requires the rebind to have set
    /// isloadinput='true' on it.
    /// </summary>
    private async Task<bool> ValidateAndRebindWhatsAppScriptAsync()
    {
        var loaded = await EvaluateJavaScriptAsync<bool>(
            "!!(\n" +
            "    window[\"__IQUARETIA_WHATSAPP_LOADED__\"] === true &&\n" +
            "    typeof window[\"__IQUARETIA_WHATSAPP_REBIND__\"] === 'function' &&\n" +
            "    typeof window.fastSendMessage === 'function' &&\n" +
            "    typeof window.resetQuaretiaCommentInfo === 'function' &&\n" +
            "    typeof window.resetQuaretiaStatus === 'function' &&\n" +
            "    typeof window.iQuaretiaMessageContentTrans === 'function'\n" +
            ")");
        if (!loaded)
        {
            return false;
        }

        return await EvaluateJavaScriptAsync<bool>(
            "(() => {\n" +
            "    const rebind = window[\"__IQUARETIA_WHATSAPP_REBIND__\"];\n" +
            "    if (typeof rebind !== 'function') return false;\n" +
            "\n" +
            "    const footer = document.querySelector('footer');\n" +
            "    if (!footer) return true;\n" +
            "\n" +
            "    rebind();\n" +
            "    return footer.getAttribute('isloadinput') === 'true';\n" +
            "})()");
    }

    /// <summary>
    /// Posted to the UI thread because the toast manager lives on the view model. Nothing happens
    /// if the host is disposed or the view has no ChatViewModel. A success toast closes after 4
    /// seconds and a failure after 8; either one closes on click.
    /// </summary>
    private void ShowWhatsAppScriptNotification(bool success)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || _chatView.DataContext is not ChatViewModel vm)
            {
                return;
            }
            vm.ToastManager.CreateToast()
                .OfType(success ? NotificationType.Success : NotificationType.Warning)
                .Dismiss().After(TimeSpan.FromSeconds(success ? 4 : 8), true)
                .Dismiss().ByClicking()
                .WithTitle(success ? "WhatsApp脚本已恢复" : "WhatsApp脚本加载失败")
                .WithContent(success
                    ? "检测到翻译脚本异常，已重新加载。"
                    : "请手动重新加载WhatsApp页面，确认恢复后再发送消息。")
                .Queue();
        });
    }

    #endregion

    /// <summary>
    /// Runs when the page URL changes. It refreshes the stored URL and the address box, then starts
    /// the script upkeep for the current platform. Quick-reply platforms are handled first: they
    /// bump the quick-reply navigation epoch and return before the platform switch.
    /// </summary>
    void webChatView_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
    {
        if (_coreWebView2 != null)
        {
            _currUrl = _coreWebView2.Source;
            // Only the address box gets the lowercased copy; _currUrl keeps the URL's original
            // casing.
            var currSource = _coreWebView2.Source.ToLower();

            this._viewBrowser.setAddressTextboxUrl(currSource);
        }

        var currChatInfo = getChatInfo();
        var chatSetType = currChatInfo.chatset_type;
        if (QuickReplyScriptInjectionValidator.Supports(chatSetType))
        {
            Interlocked.Increment(ref _quickReplyNavigationEpoch);
            StartQuickReplyHealthCheck();
            _ = EnsureQuickReplyScriptReadyAsync("source-changed", true);
            return;
        }

        // The TikTok return URL is updated only while the page is a TikTok page, so a later URL on
        // another site does not overwrite it.
        if (chatSetType == "tiktok")
        {
            if (TiktokFacebookLoginPolicy.IsTiktokPage(_coreWebView2?.Source))
            {
                _tiktokFacebookReturnUrl = _coreWebView2.Source;
            }
        }

        // Each platform reacts to a URL change differently. Some call their reload method; others
        // start a health check and fire an ensure call without awaiting it. WhatsApp has no case
        // here; in this file it is handled on NavigationCompleted.
        switch (chatSetType)
        {
            case "telegram_k":
            case "telegram_a":
                reloadTeleGram();
                break;
            case "facebook":
                StartMetaHealthCheck();
                _ = EnsureMetaScriptReadyAsync("source-changed");

                break;
            case "messenger":
                StartMetaHealthCheck();
                _ = EnsureMetaScriptReadyAsync("source-changed");
                break;
            case "fbbiz":
                reloadFbbiz();
                break;
            case "instagram":
                reloadInstagram();
                break;
            case "twitter":
                StartTwitterHealthCheck();
                _ = EnsureTwitterScriptReadyAsync("source-changed");
                break;
            case "zalo":
                StartZaloHealthCheck();
                _ = EnsureZaloScriptReadyAsync("source-changed");
                break;
            case "tiktok":
                StartTiktokHealthCheck();
                _ = EnsureTiktokScriptReadyAsync("source-changed");
                break;
            case "botim":
            case "googlevoice":
                StartWebChatScriptHealthCheck();
                _ = EnsureWebChatScriptReadyAsync("source-changed");
                break;
            case "line":
                reloadLine();
                break;
            case "linebiz":
                reloadLineBiz();
                break;
            case "teams":
                StartTeamsHealthCheck();
                _ = EnsureTeamsScriptReadyAsync("source-changed");
                break;
            case "discord":
                StartDiscordHealthCheck();
                _ = EnsureDiscordScriptReadyAsync("source-changed");
                break;
        }
    }

    /// <summary>
    /// Acts only during the first navigation. It registers a one-shot DOMContentLoaded listener
    /// that posts DOM_CONTENT_READY to the host, which CoreWebView2_WebMessageReceived turns into
    /// the ready signal. The empty catch keeps a script failure from escaping this async void
    /// handler.
    /// </summary>
    private async void CoreWebView2_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
    {
        if (!_isFirstNavigation || _coreWebView2 == null)
            return;

        try
        {
            //  在 DOM 就绪前注入信号脚本，监听 DOMContentLoaded 事件
            await _coreWebView2.ExecuteScriptAsync(@"
            // 监听 DOMContentLoaded，DOM 结构准备就绪时触发
            document.addEventListener('DOMContentLoaded', () => {
                // 通过 postMessage 向 C# 宿主发送信号
                window.chrome.webview.postMessage('DOM_CONTENT_READY');
            }, { once: true });
        ");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Web messages arrive JSON-encoded, so the plain string is compared with its quotes. Only the
    /// first ready signal counts: it clears _isFirstNavigation and unsubscribes this handler, so
    /// later messages are ignored.
    /// </summary>
    private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // 检查是否是 DOM 就绪信号 (postMessage 传输时 JSON 会带引号)
        if (e.WebMessageAsJson == "\"DOM_CONTENT_READY\"" && _isFirstNavigation && !_webViewReadyTcs.Task.IsCompleted)
        {
            // Posting a completion for the captured TCS keeps it on the same instance even if the
            // field is reassigned before the post runs.
            var readySignal = _webViewReadyTcs;
            Dispatcher.UIThread.Post(() => readySignal.TrySetResult(true));
            _isFirstNavigation = false;

            // 完成任务后及时解绑事件，避免内存泄漏或重复触发
            if (_coreWebView2 != null)
            {
                _coreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            }
        }
    }

    /// <summary>
    /// This is the last source of the ready signal. If nothing completed the TCS earlier, the first
    /// navigation's IsSuccess completes it. The handler then re-ensures the platform scripts.
    /// Unlike SourceChanged, it awaits each ensure call and passes true as the second argument.
    /// </summary>
    private async void webChatView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_isFirstNavigation
            && !_webViewReadyTcs.Task.IsCompleted)
        {
            //  如果导航或 ContentLoading 阶段由于某种原因没有触发，这里是最后的保底
            var readySignal = _webViewReadyTcs;
            if (e.IsSuccess)
            {
                Dispatcher.UIThread.Post(() => readySignal.TrySetResult(true));
            }
            else
            {
                Dispatcher.UIThread.Post(() => readySignal.TrySetResult(false));
            }

            _isFirstNavigation = false;
        }

        var currChatInfo = getChatInfo();
        var chatSetType = currChatInfo.chatset_type;
        // Quick-reply platforms act only on a successful navigation and then return; a failed one
        // leaves their script and health check untouched.
        if (QuickReplyScriptInjectionValidator.Supports(chatSetType))
        {
            if (e.IsSuccess)
            {
                StartQuickReplyHealthCheck();
                await EnsureQuickReplyScriptReadyAsync("navigation-completed", true);
            }
            return;
        }

        // When RecoverTiktokFacebookCallback returns true, the rest of this handler is skipped,
        // including TikTok script injection.
        if (chatSetType == "tiktok" && e.IsSuccess)
        {
            if (RecoverTiktokFacebookCallback())
            {
                return;
            }
        }

        // A Facebook Business callback URL whose next target passes TryGetSafeFacebookBusinessNext
        // is followed at once. Script injection then runs on the NavigationCompleted of that next
        // navigation.
        if (chatSetType == "fbbiz" &&
            IsFacebookBusinessCallbackUrl(_coreWebView2?.Source) &&
            TryGetSafeFacebookBusinessNext(_coreWebView2?.Source ?? string.Empty, out var callbackNext))
        {
            _coreWebView2.Navigate(callbackNext);
            return;
        }

        switch (chatSetType)
        {
            case "telegram_k":
            case "telegram_a":
                StartTelegramHealthCheck();
                await EnsureTelegramScriptReadyAsync("navigation-completed", true);
                // The page id is read after the script await completes, so it reflects the URL at
                // that moment.
                UpdateTelegramPageId(getCurrSourceUrl());
                break;
            case "whatsapp":
                StartWhatsAppHealthCheck();
                await EnsureWhatsAppScriptReadyAsync("navigation-completed", true);
                break;
            case "facebook":
            case "messenger":
            case "instagram":
            case "fbbiz":
                StartMetaHealthCheck();
                await EnsureMetaScriptReadyAsync("navigation-completed", true);
                break;
            case "twitter":
                StartTwitterHealthCheck();
                await EnsureTwitterScriptReadyAsync("navigation-completed", true);
                break;
            case "tiktok":
                StartTiktokHealthCheck();
                await EnsureTiktokScriptReadyAsync("navigation-completed", true);
                break;
            case "line":

                // Line pages are first checked for a main-frame-error element. If one is present
                // the page is reloaded, at most four times in a row. Example: _lineLoadTimes
                // values 0, 1, 2 and 3 each trigger a reload; at 4 the handler stops until a clean
                // load resets the count to 0.
                if (_coreWebView2 == null)
                    break;

                // 先直接再检测下
                var isErrorMain = await EvaluateJavaScriptAsync<bool>("!!document.getElementById('main-frame-error')");

                if (isErrorMain)
                {

                    if (_lineLoadTimes > 3)
                        break;

                    _lineLoadTimes = _lineLoadTimes + 1;

                    _isScriptLoading = false;
                    _coreWebView2.Reload();
                    reloadLine();
                }
                else
                {
                    _lineLoadTimes = 0;
                    StartLineHealthCheck();
                    await EnsureLineScriptReadyAsync("navigation-completed", true);
                }
                break;
            case "linebiz":
                StartLineHealthCheck();
                await EnsureLineScriptReadyAsync("navigation-completed", true);
                break;
            case "zalo":
                StartZaloHealthCheck();
                await EnsureZaloScriptReadyAsync("navigation-completed", true);
                break;
            case "botim":
            case "googlevoice":
                StartWebChatScriptHealthCheck();
                await EnsureWebChatScriptReadyAsync("navigation-completed", true);
                break;
            case "teams":
                StartTeamsHealthCheck();
                await EnsureTeamsScriptReadyAsync("navigation-completed", true);
                break;
            case "discord":
                StartDiscordHealthCheck();
                await EnsureDiscordScriptReadyAsync("navigation-completed", true);
                break;
        }
    }

    /// <summary>
    /// Each navigation start bumps the mass-sender epoch, so mass-sender calls that captured the
    /// old epoch throw or return false afterwards. The archive policy document is invalidated only
    /// when the event comes from the current core.
    /// </summary>
    private async void webChatView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (sender == _coreWebView2)
        {
            InvalidateArchivePolicyDocument();
        }

        Interlocked.Increment(ref _massSenderNavigationEpoch);

        var chatInfo = getChatInfo();
        var chatSetType = chatInfo.chatset_type;
        // Quick-reply platforms bump their own epoch and call dispose on the page's quick runtime,
        // if it has one, before leaving. Errors from that call are swallowed so the handler still
        // returns normally.
        if (QuickReplyScriptInjectionValidator.Supports(chatSetType))
        {
            Interlocked.Increment(ref _quickReplyNavigationEpoch);
            if (_coreWebView2 != null)
            {
                try
                {
                    await _coreWebView2.ExecuteScriptAsync(
                        "(() => { const runtime = window.__IQUARETIA_QUICK_RUNTIME__; if (runtime && typeof runtime.dispose === 'function') runtime.dispose(); })()");
                }
                catch
                {
                }
            }
            return;
        }

        // On TikTok, a top-level navigation to a URL that IsGoogleIdentityTransformUrl matches is
        // cancelled. On a later UI turn the browser steps back in history when it can; a failure
        // there is only logged.
        if (chatSetType == "tiktok" &&
            IsGoogleIdentityTransformUrl(e.Uri))
        {
            QiLog.warn("[TikTok] blocked top-level Google GSI transform navigation: " + e.Uri);
            e.Cancel = true;
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (_coreWebView2?.CanGoBack == true)
                    {
                        _coreWebView2.GoBack();
                    }
                }
                catch (Exception ex)
                {
                    QiLog.warn("[TikTok] recover from Google GSI transform failed: " + ex.Message);
                }
            });
            return;
        }

        // For Facebook, reloadFacebook runs 3 seconds after the navigation starts, on a fixed
        // delay rather than on load completion.
        if (chatSetType == "facebook")
        {
            await Task.Delay(3000);
            reloadFacebook();
        }
    }

    /// <summary>
    /// DOM 就绪的全局异步挂起点
    /// 返回 true 代表 DOM 已经就绪；返回 false 代表超时或者浏览器析构
    /// </summary>
    public async Task<bool> WaitForBrowserReadyAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Off the UI thread the call re-enters itself through the dispatcher, so the TCS field and
        // the flags are read only on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => WaitForBrowserReadyAsync(timeout, ct));
        }

        if (_disposed)
        {
            return false;
        }

        var readyTask = _webViewReadyTcs.Task;
        try
        {
            // WaitAsync throws TimeoutException on timeout, which becomes false, and
            // OperationCanceledException on cancellation, which propagates. A true result still
            // counts only if the host is alive, has a core, and the TCS was not replaced during
            // the wait.
            var ready = await readyTask.WaitAsync(timeout, ct);
            return ready && !_disposed && _coreWebView2 != null && ReferenceEquals(readyTask, _webViewReadyTcs.Task);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// 群发专用的脚本执行入口；浏览器未就绪、页面切换或脚本异常时抛出异常。
    /// </summary>
    public async Task<T> EvaluateMassSenderJavaScriptAsync<T>(string jsScript, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => EvaluateMassSenderJavaScriptAsync<T>(jsScript, ct));
        }

        if (_disposed || _coreWebView2 == null)
        {
            throw new InvalidOperationException("群发浏览器尚未就绪或已关闭。");
        }
        if (string.IsNullOrWhiteSpace(jsScript))
        {
            throw new ArgumentException("群发脚本为空。", nameof(jsScript));
        }

        // The core and epoch are captured before the script runs. If either changes, or the host
        // is disposed, before the result arrives, the result is discarded with an exception, since
        // it may belong to another page.
        var core = _coreWebView2;
        var navigationEpoch = _massSenderNavigationEpoch;
        var executeTask = core.ExecuteScriptWithResultAsync(jsScript);
        // Cancellation ends only the wait; the script keeps running in the page.
        var result = await executeTask.WaitAsync(ct);
        if (_disposed || !ReferenceEquals(core, _coreWebView2) || navigationEpoch != _massSenderNavigationEpoch)
        {
            throw new InvalidOperationException("群发执行期间浏览器页面已切换。");
        }
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"群发脚本执行失败：{result.Exception?.Name}: {result.Exception?.Message}");
        }

        // A null or empty JSON result yields default(T). Anything else goes through Newtonsoft,
        // and a mismatched type throws here, unlike EvaluateJavaScriptAsync, which swallows it.
        var payload = result.ResultAsJson;
        if (string.IsNullOrWhiteSpace(payload) || payload == "null")
        {
            return default!;
        }

        return JsonConvert.DeserializeObject<T>(payload)!;
    }

    /// <summary>
    /// 群发专用的顶层导航入口，只允许已支持平台的官方 https 地址，返回导航是否成功。
    /// </summary>
    public async Task<bool> NavigateForMassSenderAsync(string url, TimeSpan timeout, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => NavigateForMassSenderAsync(url, timeout, ct));
        }

        // The URL is checked before the disposed check, so a rejected address throws even on a
        // closed host, while a valid one there just returns false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target) ||
            !IsMassSenderUri(target))
        {
            throw new ArgumentException("群发导航只允许已支持聊天平台的官方网页地址。", nameof(url));
        }
        if (_disposed || _coreWebView2 == null)
        {
            return false;
        }

        var core = _coreWebView2;
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside the
        // WebView2 event handler that sets the result.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ulong? navigationId = null;
        // The id recorded in NavigationStarting ties the completion to a specific navigation.
        // Example: a navigation that began before these handlers were attached leaves navigationId
        // null, so its completion id differs and is ignored.
        void OnStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            navigationId = e.NavigationId;
        }
        void OnCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (navigationId != e.NavigationId)
            {
                return;
            }
            completion.TrySetResult(e.IsSuccess);
        }

        // Handlers are attached before Navigate so this navigation's starting event cannot be
        // missed. They are detached in finally on every exit path, including timeout and
        // cancellation.
        core.NavigationStarting += OnStarting;
        core.NavigationCompleted += OnCompleted;
        try
        {
            core.Navigate(target.AbsoluteUri);
            // A timeout becomes false, while cancellation propagates as
            // OperationCanceledException.
            return await completion.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException)
        {
            return false;
        }
        finally
        {
            try
            {
                core.NavigationStarting -= OnStarting;
                core.NavigationCompleted -= OnCompleted;
            }
            catch (Exception ex)
            {
                QiLog.warn("[MassSender/navigation] detach failed, errorType=" + ex.GetType().Name);
            }
        }
    }

    private static bool IsMassSenderUri(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        return host == "web.whatsapp.com" ||
            host == "web.telegram.org" ||
            host is "messenger.com" ||
            host.EndsWith(".messenger.com", StringComparison.Ordinal) ||
            host is "facebook.com" ||
            host.EndsWith(".facebook.com", StringComparison.Ordinal) ||
            host is "instagram.com" or "www.instagram.com" ||
            host.EndsWith(".instagram.com", StringComparison.Ordinal);
    }

    /// <summary>
    /// Dispatches a left click through the DevTools protocol after confirming the point lies
    /// inside the viewport and the host is still current and focused.
    /// </summary>
    public async Task<bool> TryNativeMouseLeftClickAsync(int x, int y, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => TryNativeMouseLeftClickAsync(x, y, ct));
        }
        // Negative coordinates are rejected here. The upper bounds are checked in the page against
        // innerWidth and innerHeight.
        if (_disposed || _coreWebView2 == null || x < 0 || y < 0)
        {
            return false;
        }
        var core = _coreWebView2;
        var navigationEpoch = _massSenderNavigationEpoch;

        // This check runs before and after the input steps. The host must not be disposed, the
        // core and mass-sender epoch must match those captured at entry, and the control must have
        // focus.
        bool IsStillCurrent()
        {
            return !_disposed && ReferenceEquals(core, _coreWebView2) &&
                   navigationEpoch == _massSenderNavigationEpoch && IsFocused;
        }

        try
        {
            // The viewport test uses strict less-than, so x=800 with innerWidth 800 fails. Because
            // it goes through EvaluateMassSenderJavaScriptAsync, a page change during the test
            // throws, and the catch below turns that into false.
            var railIntact = await EvaluateMassSenderJavaScriptAsync<bool>(
                $"({x} < window.innerWidth && {y} < window.innerHeight)", ct);
            if (!railIntact || !IsStillCurrent())
            {
                return false;
            }
            // The pointer is moved to the point first, then pressed and released, the same order
            // as a real click. buttons is 1 only in the pressed event.
            await core.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                JsonConvert.SerializeObject(new
                {
                    type = "mouseMoved",
                    x,
                    y,
                    button = "none",
                    buttons = 0
                })).WaitAsync(ct);
            ct.ThrowIfCancellationRequested();
            if (!IsStillCurrent())
            {
                return false;
            }
            // No cancellation or currency check sits between press and release. Once the press is
            // sent, the release follows unless the press call itself throws.
            await core.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                JsonConvert.SerializeObject(new
                {
                    type = "mousePressed",
                    x,
                    y,
                    button = "left",
                    buttons = 1,
                    clickCount = 1
                }));
            await core.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                JsonConvert.SerializeObject(new
                {
                    type = "mouseReleased",
                    x,
                    y,
                    button = "left",
                    buttons = 0,
                    clickCount = 1
                }));
            ct.ThrowIfCancellationRequested();
            // The result reports whether the same focused page is still current after the click;
            // the click events have been sent either way.
            return IsStillCurrent();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            QiLog.warn("[MassSender/native-click] dispatch failed, errorType=" + ex.GetType().Name);
            return false;
        }
    }
    /// <summary>
    /// Fire-and-forget: the returned task is discarded, so the script's result and errors are never
    /// observed. With no core or an empty script it does nothing.
    /// </summary>
    public void ExecuteJavaScript(string jsScript)
    {
        if (_coreWebView2 != null && !string.IsNullOrWhiteSpace(jsScript))
        {
            _ = _coreWebView2.ExecuteScriptAsync(jsScript);
        }
    }

    /// <summary>
    /// 执行 JavaScript 并序列化结果返回
    /// </summary>
    public async Task<T> EvaluateJavaScriptAsync<T>(string jsScript)
    {
        if (_coreWebView2 == null || string.IsNullOrWhiteSpace(jsScript))
        {
            return default!;
        }

        // ExecuteScriptAsync returns the script's value JSON-encoded, and undefined comes back as
        // the text null, so both map to default(T).
        var jsonResult = await _coreWebView2.ExecuteScriptAsync(jsScript);
        if (string.IsNullOrWhiteSpace(jsonResult) || jsonResult == "null")
        {
            return default!;
        }

        // If deserialization fails, T=string gets the raw JSON text and any other T gets default.
        // Example: a script returning an object, read as string, yields that object's JSON text.
        try
        {
            return JsonConvert.DeserializeObject<T>(jsonResult)!;
        }
        catch (Exception)
        {
            // 如果无法反序列化（如执行只返回了单纯字符串）
            if (typeof(T) == typeof(string))
            {
                return (T)(object)jsonResult;
            }
            return default!;
        }
    }

    /// <summary>
    /// 刷新webview2
    /// </summary>
    public void Reload()
    {
        _coreWebView2?.Reload();
    }
    public void OpenDevTools()
    {
        _coreWebView2?.OpenDevToolsWindow();
    }

    /// <summary>
    /// Win32 form of the click. The client point is converted to screen coordinates, the window
    /// under it is found (or _hwnd if none), the point is converted back into that window's client
    /// space, and move, down and up messages are posted. It returns true once the messages are
    /// posted, not when they are handled.
    /// </summary>
    public bool TryNativeMouseLeftClick(int x, int y)
    {
        // Returns false with no native window, with negative coordinates, or when not running on
        // Windows.
        if (_hwnd == IntPtr.Zero || x < 0 || y < 0 || !OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var point = new WebviewWin32.POINT { X = x, Y = y };
            if (!WebviewWin32.ClientToScreen(_hwnd, ref point))
            {
                return false;
            }

            var target = WebviewWin32.WindowFromPoint(point);
            if (target == IntPtr.Zero)
            {
                target = _hwnd;
            }
            if (!WebviewWin32.ScreenToClient(target, ref point))
            {
                return false;
            }

            // The coordinates are packed into lParam. The down message carries MK_LBUTTON as
            // wParam; move and up carry zero.
            IntPtr lParam = WebviewWin32.MakeLParam(point.X, point.Y);
            WebviewWin32.SetFocus(target);
            WebviewWin32.PostMessage(target, WebviewWin32.WM_MOUSEMOVE, IntPtr.Zero, lParam);
            WebviewWin32.PostMessage(target, WebviewWin32.WM_LBUTTONDOWN, WebviewWin32.MK_LBUTTON, lParam);
            WebviewWin32.PostMessage(target, WebviewWin32.WM_LBUTTONUP, IntPtr.Zero, lParam);
            return true;
        }
        catch (Exception ex)
        {
            QiLog.error(ex, $"[{_chatId}] WebView2 native click failed: {x},{y}");
            return false;
        }
    }

    // ==========================================
    // 资源清理与生命周期
    // ==========================================
    public void Dispose()
    {
        // _disposed is set first, which makes repeat calls no-ops. UI callbacks posted earlier,
        // such as the toast, then see the host as gone.
        if (_disposed) return;
        _disposed = true;

        StopLeadDiagnostics();
        StopBoundsTracking();

        // Each health-check token source is cancelled, then disposed, then its field is cleared,
        // so any loop watching the token is told to stop.
        _whatsAppHealthCheckCts?.Cancel();
        _whatsAppHealthCheckCts?.Dispose();
        _whatsAppHealthCheckCts = null;

        _telegramHealthCheckCts?.Cancel();
        _telegramHealthCheckCts?.Dispose();
        _telegramHealthCheckCts = null;

        _lineHealthCheckCts?.Cancel();
        _lineHealthCheckCts?.Dispose();
        _lineHealthCheckCts = null;

        _metaHealthCheckCts?.Cancel();
        _metaHealthCheckCts?.Dispose();
        _metaHealthCheckCts = null;

        _teamsHealthCheckCts?.Cancel();
        _teamsHealthCheckCts?.Dispose();
        _teamsHealthCheckCts = null;

        _twitterHealthCheckCts?.Cancel();
        _twitterHealthCheckCts?.Dispose();
        _twitterHealthCheckCts = null;

        _zaloHealthCheckCts?.Cancel();
        _zaloHealthCheckCts?.Dispose();
        _zaloHealthCheckCts = null;

        _discordHealthCheckCts?.Cancel();
        _discordHealthCheckCts?.Dispose();
        _discordHealthCheckCts = null;

        _webChatScriptHealthCheckCts?.Cancel();
        _webChatScriptHealthCheckCts?.Dispose();
        _webChatScriptHealthCheckCts = null;

        _quickReplyHealthCheckCts?.Cancel();
        _quickReplyHealthCheckCts?.Dispose();
        _quickReplyHealthCheckCts = null;

        _tiktokHealthCheckCts?.Cancel();
        _tiktokHealthCheckCts?.Dispose();
        _tiktokHealthCheckCts = null;

        // Popups are closed from a copy of the list, so changes to _popupWindows during Close
        // cannot break the loop. A popup that fails to close is logged, and the rest still close.
        foreach (var popup in _popupWindows.ToList())
        {
            try
            {
                popup.Close();
            }
            catch (Exception ex)
            {
                QiLog.warn($"[{_chatId}] Closing WebView2 popup failed: {ex.Message}");
            }
        }
        _popupWindows.Clear();

        CloseController();
        CloseSingBox();

        // Completing the ready TCS with false comes last and releases WaitForBrowserReadyAsync
        // callers, which then return false.
        _webViewReadyTcs.TrySetResult(false);
    }

    /// <summary>
    /// Starts at most one 15-second UI timer that runs LeadDiagnosticsTick, after pointing lead
    /// diagnostics at the database file QiGlobal.SQLITEDBNAME under the app root path. It does
    /// nothing after Dispose.
    /// </summary>
    private void StartLeadDiagnostics()
    {
        if (_disposed || _leadDiagnosticsTimer != null)
        {
            return;
        }

        Quaretia.Shared.Leads.LeadDiagnostics.Configure(
            () => Path.Combine(QiUtil.getAppRootPath(), QiGlobal.SQLITEDBNAME),
            "ZenraTix");
        _leadDiagnosticsTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        _leadDiagnosticsTimer.Tick += LeadDiagnosticsTick;
        _leadDiagnosticsTimer.Start();
    }

    /// <summary>
    /// The field is cleared before stopping, so a repeat call is a no-op. Off the UI thread,
    /// unhooking and stopping are posted at Background priority, because the DispatcherTimer
    /// belongs to the UI dispatcher.
    /// </summary>
    private void StopLeadDiagnostics()
    {
        var timer = _leadDiagnosticsTimer;
        _leadDiagnosticsTimer = null;
        if (timer == null)
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            timer.Tick -= LeadDiagnosticsTick;
            timer.Stop();
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            timer.Tick -= LeadDiagnosticsTick;
            timer.Stop();
        }, DispatcherPriority.Background);
    }
}
