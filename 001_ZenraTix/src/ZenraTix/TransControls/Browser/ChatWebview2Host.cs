/*
 * Runs the WebView2 side of a chat tab hosted in Avalonia: it can start a per-chat sing-box
 * process as a local HTTP proxy and route WebView2 through it, attach and detach CoreWebView2
 * event handlers, and react to LINE login and logout responses by persisting a session cookie. It
 * also logs diagnostic messages posted by injected scripts and recovers from browser or renderer
 * process failures. When the browser process exits, it tears down the controller and re-runs
 * initialization. It opens Google, Facebook Business and TikTok-Facebook sign-in pages in managed
 * popup windows. Most methods first check `_disposed` and compare the event sender or captured
 * core with the current `_coreWebView2`, so work started for a replaced controller stops quietly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Threading;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.Models.SingBox;
using Newtonsoft.Json;
using System.Management;
using System.Linq;
using Microsoft.Web.WebView2.Core;

namespace ZenraTix.TransControls.Browser
;

public partial class ChatWebview2Host : NativeControlHost, IDisposable {

    /// <summary>
    /// Returns true only when sing-box is running, its local port accepts connections, and the
    /// proxy flags have been appended to `viewOptions`. Those flags only matter if the same options
    /// object is then used to create the WebView2 environment. On every failure path the process is
    /// closed and false is returned.
    /// </summary>
    private async Task<bool> ConfigureSingBoxProxyAsync(CoreWebView2EnvironmentOptions viewOptions, ChatSetObj chatsetInfo) {
        // A null chat id falls back to "default", so such chats share one config file name and one
        // log prefix.
        string chatId = _chatId ?? "default";
        try {
            // The same port number goes into the config, the readiness wait and the
            // `--proxy-server` flag, so all three must come from this one call.
            int localPort = SingBoxService.GetAvailablePort();
            string configPath = SingBoxService.CreateConfig(
                chatId,
                chatsetInfo.chatset_proxytype,
                chatsetInfo.chatset_proxyhost,
                chatsetInfo.chatset_proxyport,
                chatsetInfo.chatset_proxyusername,
                chatsetInfo.chatset_proxypassword,
                localPort);
            string sbPath = SingBoxService.GetSingBoxPath();

            // This check runs after the config is written, so a missing binary leaves that config
            // file in place.
            if (!File.Exists(sbPath)) {
                QiLog.error($"[SingBox-{chatId}] sing-box.exe not found: {sbPath}");
                return false;
            }

            // 启动前清理同账号残留 sing-box
            await CleanupResidualProcesses(chatId);

            // Standard output and error are redirected so sing-box lines reach the log. The
            // BeginErrorReadLine and BeginOutputReadLine calls after Start keep both pipes
            // drained.
            _sbProcess = new Process {
                StartInfo = new ProcessStartInfo {
                    FileName = sbPath,
                    Arguments = $"run -c \"{configPath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = Path.GetDirectoryName(sbPath)
                        ?? AppContext.BaseDirectory
                },
                EnableRaisingEvents = true
            };

            _sbProcess.ErrorDataReceived += (_, e) => {
                // A null or empty line is skipped; a null Data value is what signals the end of
                // the stream.
                if (string.IsNullOrEmpty(e.Data)) return;
                QiLog.error($"[SingBox-{chatId}] {e.Data}");
            };
            _sbProcess.OutputDataReceived += (_, e) => {
                if (string.IsNullOrEmpty(e.Data)) return;
                QiLog.info($"[SingBox-{chatId}] {e.Data}");
            };

            if (!_sbProcess.Start()) {
                QiLog.error($"[SingBox-{chatId}] process start returned false.");
                return false;
            }
            _sbProcess.BeginErrorReadLine();
            _sbProcess.BeginOutputReadLine();

            // The previous token source is disposed before it is replaced. The new one cancels
            // itself after 5 seconds, which caps the readiness wait below.
            _proxyCts?.Dispose();
            _proxyCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            // WaitPortAsync also returns false as soon as sing-box exits, so a bad remote config
            // fails fast instead of waiting the full 5 seconds.
            if (!await WaitPortAsync(localPort, _proxyCts.Token)) {
                QiLog.error($"账号 {chatId} 代理启动失败：本地端口未就绪，或远端代理配置不可用。");
                CloseSingBox(); // 超时后回收进程，防止远端不可用时遗留残留进程
                return false;
            }

            // The flags are appended with `+=`, so earlier arguments are kept, and the trailing
            // space separates them from anything appended later. Disabling QUIC keeps browser
            // traffic on TCP connections that pass through the HTTP proxy.
            viewOptions.AdditionalBrowserArguments +=
                $"--proxy-server=\"http://127.0.0.1:{localPort}\" " +
                $"--disable-quic --disable-http2-alt-svc --max-connections-per-proxy=32 ";
            QiLog.info($"[SingBox-{chatId}] WebView2 proxy: http://127.0.0.1:{localPort}");

            return true;
        } catch (Exception ex) {
            // Exceptions from config creation, process start or the wait all end here, and any
            // started process is closed.
            CloseSingBox(); // 异常路径同样回收进程，防止残留
            QiLog.error(ex, $"[SingBox-{chatId}] proxy initialization failed.");
            return false;
        }
    }

    /// <summary>
    /// Polls every 200 ms. Example: with the 5-second token this is at most about 25 checks. The
    /// port is tested before the exit check, so a port that is already listening counts even if the
    /// process has just exited.
    /// </summary>
    private async Task<bool> WaitPortAsync(int port, CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            if (QiUtil.IsPortListening(port))
                return true;
            if (_sbProcess == null || _sbProcess.HasExited) return false;
            try
            {
                await Task.Delay(200, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay counts as not ready rather than letting the
                // exception propagate.
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Each handler is removed before it is added, so calling this more than once on the same core
    /// still leaves exactly one subscription per event. Removing a handler that is not attached
    /// does nothing. Does nothing when no core exists.
    /// </summary>
    private void BindWebViewEvents()
    {
        if (_coreWebView2 is not null)
        {
            _coreWebView2.WebMessageReceived -= CoreWebView2_LineScriptDiagnosticReceived;
            _coreWebView2.WebMessageReceived += CoreWebView2_LineScriptDiagnosticReceived;

            _coreWebView2.WebResourceResponseReceived -= CoreWebView2_LineLoginResponseReceived;
            _coreWebView2.WebResourceResponseReceived += CoreWebView2_LineLoginResponseReceived;

            _coreWebView2.SourceChanged -= webChatView_SourceChanged;
            _coreWebView2.SourceChanged += webChatView_SourceChanged;

            _coreWebView2.NavigationStarting -= webChatView_NavigationStarting;
            _coreWebView2.NavigationStarting += webChatView_NavigationStarting;

            _coreWebView2.NavigationCompleted -= webChatView_NavigationCompleted;
            _coreWebView2.NavigationCompleted += webChatView_NavigationCompleted;

            _coreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
            _coreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

            _coreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
            _coreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

            // DevTools are switched off only in production; otherwise the WebView2 default is left
            // unchanged.
            if (QiUtil.getAppIsProd())
            {
                _coreWebView2.Settings.AreDevToolsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Takes the core as a parameter because CloseController clears `_coreWebView2` before calling
    /// this. The handlers detached here are the same seven that BindWebViewEvents attaches.
    /// </summary>
    private void UnbindWebViewEvents(CoreWebView2? coreWebView2)
    {
        if (coreWebView2 is null) return;

        coreWebView2.SourceChanged -= webChatView_SourceChanged;
        coreWebView2.NavigationStarting -= webChatView_NavigationStarting;
        coreWebView2.NavigationCompleted -= webChatView_NavigationCompleted;
        coreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
        coreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
        coreWebView2.WebMessageReceived -= CoreWebView2_LineScriptDiagnosticReceived;
        coreWebView2.WebResourceResponseReceived -= CoreWebView2_LineLoginResponseReceived;
    }

    /// <summary>
    /// Handles only responses from the current core, for LINE chats, from the LINE gateway host and
    /// on one of five auth endpoints. Everything else returns before any state changes.
    /// </summary>
    private async void CoreWebView2_LineLoginResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (_disposed || sender != _coreWebView2
            || getChatInfo().chatset_type != "line"
            || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var requestUri)
            || !string.Equals(requestUri.Host, "line-chrome-gw.line-apps.com", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string endpoint = requestUri.AbsolutePath;
        bool isKnownLoginEndpoint = endpoint.EndsWith("/getProfile", StringComparison.Ordinal)
            || endpoint.EndsWith("/qrCodeLoginV2", StringComparison.Ordinal)
            || endpoint.EndsWith("/loginV2", StringComparison.Ordinal)
            || endpoint.EndsWith("/tokenRefresh", StringComparison.Ordinal)
            || endpoint.EndsWith("/logoutV2", StringComparison.Ordinal);
        if (!isKnownLoginEndpoint)
        {
            return;
        }

        // Once LINE confirms an auth response, the session cookie is persisted only while
        // the logout flag is clear. A logout must never create one.
        if (endpoint.EndsWith("/logoutV2", StringComparison.Ordinal))
        {
            // A logout bumps the epoch and raises the flag. Any cookie write already waiting on
            // GetCookiesAsync then sees the new epoch and drops its result.
            _lineLoginCookieEpoch++;
            _lineLoginCookieLoggingOut = true;
        }
        else if (e.Response.StatusCode is >= 200 and < 300
                 && (endpoint.EndsWith("/qrCodeLoginV2", StringComparison.Ordinal)
                 || endpoint.EndsWith("/loginV2", StringComparison.Ordinal)))
        {
            // Only a 2xx `qrCodeLoginV2` or `loginV2` clears the flag. Example: epoch 4 becomes 5
            // and the flag goes false, so a persist started from this response may write.
            // `getProfile` and `tokenRefresh` never change the epoch or the flag.
            _lineLoginCookieEpoch++;
            _lineLoginCookieLoggingOut = false;
        }

        try
        {
            QiLog.warn($"[LINE/login] chat={_chatId}, endpoint={endpoint}, httpStatus={e.Response.StatusCode}");
            // Persistence is tried for any 2xx non-logout endpoint, including getProfile and
            // tokenRefresh, but it writes only while the flag is clear. Cookie metadata is logged
            // for every known endpoint, failed ones included.
            if (e.Response.StatusCode is >= 200 and < 300 && !endpoint.EndsWith("/logoutV2", StringComparison.Ordinal))
            {
                await PersistLineSessionCookieAsync(endpoint);
            }
            await LogLineLoginCookieMetadataAsync(endpoint);
        }
        catch (Exception ex)
        {
            QiLog.warn($"[LINE/login] response diagnostics failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Reads the gateway cookies and, for each cookie the policy accepts, writes back a copy with a
    /// persistent expiry.
    /// </summary>
    private async Task PersistLineSessionCookieAsync(string reason)
    {
        CoreWebView2? core = _coreWebView2;
        if (_disposed || core is null || _lineLoginCookieLoggingOut)
        {
            return;
        }

        // The epoch and core are captured before the await. Afterwards every guard is checked
        // again, so a logout, a successful new login, a controller replacement or disposal during
        // the fetch cancels all writes.
        int epoch = _lineLoginCookieEpoch;
        CoreWebView2CookieManager cookieManager = core.CookieManager;
        List<CoreWebView2Cookie> cookies = await cookieManager
            .GetCookiesAsync("https://line-chrome-gw.line-apps.com");

        if (_disposed || core != _coreWebView2 || _lineLoginCookieLoggingOut || epoch != _lineLoginCookieEpoch)
        {
            return;
        }

        foreach (CoreWebView2Cookie candidate in cookies)
        {
            // The policy sees the cookie's name, domain, session flag and the current UTC time. A
            // null result means this cookie is left as it is.
            if (LineSessionPersistencePolicy.GetPersistentExpiry(
                    candidate.Name,
                    candidate.Domain,
                    candidate.IsSession,
                    DateTime.UtcNow) is not { } expiresUtc)
            {
                continue;
            }

            // Mutate a copy from the same cookie manager snapshot.
            CoreWebView2Cookie persisted = cookieManager.CopyCookie(candidate);
            // The copy gets the policy's expiry, and AddOrUpdateCookie stores it, replacing the
            // matching cookie in the manager.
            persisted.Expires = expiresUtc;
            cookieManager.AddOrUpdateCookie(persisted);
            QiLog.warn($"[LINE/login] chat={_chatId}, reason={reason}, lctSessionPersisted=True, expires={expiresUtc:O}");
        }
    }

    /// <summary>
    /// Read-only diagnostics: logs whether an `lct` cookie exists, its domain, whether it is a
    /// session cookie, and its expiry. Failures are logged by exception type only.
    /// </summary>
    private async Task LogLineLoginCookieMetadataAsync(string reason)
    {
        if (_disposed || _coreWebView2 is null) return;

        try
        {
            List<CoreWebView2Cookie> cookies = await _coreWebView2.CookieManager
                .GetCookiesAsync("https://line-chrome-gw.line-apps.com");
            CoreWebView2Cookie? lct = cookies.FirstOrDefault(cookie => cookie.Name == "lct");
            // Expiry is written in round-trip ("O") UTC form, and left empty when the cookie is
            // missing or is a session cookie.
            QiLog.warn(
                $"[LINE/login] chat={_chatId}, reason={reason}, lctPresent={lct is not null}, " +
                $"domain={lct?.Domain}, isSession={lct?.IsSession}, " +
                $"expires={(lct is null || lct.IsSession ? "" : lct.Expires.ToUniversalTime().ToString("O"))}");
        }
        catch (Exception ex)
        {
            QiLog.warn($"[LINE/login] cookie diagnostics unavailable: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Accepts a message only when its source matches a LINE script variant, or a Meta variant that
    /// uses the deferred composer. The `out variant` from the Meta check replaces the LINE one when
    /// the LINE check fails.
    /// </summary>
    private void CoreWebView2_LineScriptDiagnosticReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_disposed)
            return;

        var chatType = getChatInfo().chatset_type ?? string.Empty;
        if (!LineScriptInjectionValidator.TryGetVariant(chatType, e.Source, out var variant) &&
            (!MetaScriptInjectionValidator.TryGetVariant(chatType, e.Source, out variant) ||
             !UsesDeferredMetaComposer(variant)))
        {
            return;
        }

        try
        {
            // The message must be a flat JSON object. A posted plain string, or values that cannot
            // be read as strings, throw a JsonException and the message is dropped.
            var message = JsonConvert.DeserializeObject<Dictionary<string, string>>(e.WebMessageAsJson);
            // The expected `type` depends on the variant. Any variant not listed, including the
            // LINE ones, must send `line-script-diagnostic`.
            var expectedType = variant switch
            {
                "LINEBIZ" => "linebiz-script-diagnostic",
                "INSTAGRAM" => "instagram-script-diagnostic",
                "MESSENGER" => "messenger-script-diagnostic",
                "FACEBOOK" => "facebook-script-diagnostic",
                "FACEBOOK_MESSENGER" => "facebook-messenger-script-diagnostic",
                "FBBIZ" => "fbbiz-script-diagnostic",
                _ => "line-script-diagnostic"
            };
            if (message is null || !message.TryGetValue("type", out var type) || type != expectedType)
                return;
            if (!message.TryGetValue("stage", out var stage))
                return;
            message.TryGetValue("detail", out var detail);
            // The four Meta messaging variants also log `requestId` and `elapsedMs`. Missing keys
            // serialize as null, e.g.
            // {"stage":"sent","detail":null,"requestId":null,"elapsedMs":null}.
            if (variant == "MESSENGER" ||
                variant == "FACEBOOK" ||
                variant == "FACEBOOK_MESSENGER" ||
                variant == "FBBIZ")
            {
                message.TryGetValue("requestId", out var requestId);
                message.TryGetValue("elapsedMs", out var elapsedMs);
                QiLog.warn($"[{variant}/send] chat={_chatId}, state={JsonConvert.SerializeObject(new { stage, detail, requestId, elapsedMs })}");
            }
            else
            {
                QiLog.warn($"[{variant}/send] chat={_chatId}, state={JsonConvert.SerializeObject(new { stage, detail })}");
            }
        }
        catch (JsonException)
        {
            return;
        }
    }

    /// <summary>
    /// Events from a core that has already been replaced are ignored. Kinds other than browser or
    /// renderer exit are only logged after the archive policy document is invalidated.
    /// </summary>
    private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (_disposed || sender != _coreWebView2)
            return;

        InvalidateArchivePolicyDocument();
        QiLog.warn($"[{_chatId}] WebView2 ProcessFailed: kind={e.ProcessFailedKind}, reason={e.Reason}, exitCode={e.ExitCode}, description={e.ProcessDescription}");

        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                // When the browser process is gone, the whole controller is unusable. It is closed
                // right away, and rebuilding is queued on the UI thread.
                CloseController();
                Dispatcher.UIThread.Post(() => RecoverBrowserProcessAsync());
                break;

            case CoreWebView2ProcessFailedKind.RenderProcessExited:
                // The sender is checked again inside the posted action, because the core may have
                // been replaced before the action runs.
                Dispatcher.UIThread.Post(() =>
                {
                    if (!_disposed && sender == _coreWebView2)
                        _coreWebView2?.Reload();
                });
                break;
        }
    }

    /// <summary>
    /// Requires an undisposed control with a native window handle. The Interlocked exchange from 0
    /// to 1 makes overlapping calls return at once, and the finally block resets it to 0.
    /// </summary>
    private async Task RecoverBrowserProcessAsync() {
        if (_disposed || _hwnd == IntPtr.Zero) return;

        if (Interlocked.Exchange(ref _processRecoveryState, 1) != 0) return;
        try {
            // The URL is taken from the live Source first, then `_currUrl`, then `_url`. Reading
            // Source on a dead core may throw, which keeps the stored value.
            string? restoreUrl = _currUrl ?? _url;
            try {
                restoreUrl = _coreWebView2?.Source ?? restoreUrl;
            }
            catch {
                // The WebView2 is gone; the URL stored before recreation remains usable.
            }

            // The ProcessFailed path has usually closed the controller already. This covers other
            // callers that still hold a controller, core or environment.
            if (_controller is not null || _coreWebView2 is not null || _env is not null)
                CloseController();
            // A blank restore URL leaves both stored URL fields as they were before
            // InitializeAsync runs.
            if (!string.IsNullOrWhiteSpace(restoreUrl)) {
                _url = restoreUrl;
                _currUrl = restoreUrl;
            }
            await InitializeAsync();
            QiLog.info($"[{_chatId}] WebView2 browser process recovered");
        }
        catch (Exception ex) {
            QiLog.error(ex, $"[{_chatId}] WebView2 browser process recovery failed");
        }
        finally {
            Interlocked.Exchange(ref _processRecoveryState, 0);
        }
    }

    /// <summary>
    /// The fields are cleared before detaching and closing. Handlers that still fire during Close
    /// then see a sender that differs from `_coreWebView2` and return early.
    /// </summary>
    private void CloseController()
    {
        // Bumps the controller generation counter as the first step of teardown.
        Interlocked.Increment(ref _controllerGeneration);
        InvalidateArchivePolicyDocument();
        CoreWebView2? coreWebView2 = _coreWebView2;
        CoreWebView2Controller? controller = _controller;
        _coreWebView2 = null;
        _controller = null;
        // With `_env` null, CreateManagedPopupAsync returns null until a new environment exists.
        _env = null;
        _initialized = false;
        // Invalidate every asynchronous mass-sender callback which belongs to the controller
        // being closed, including ones created while a browser-process recovery is running.
        Interlocked.Increment(ref _massSenderNavigationEpoch);
        // Any caller still waiting for the old controller is completed as abandoned.
        _webViewReadyTcs.TrySetResult(false);
        if (!_disposed)
        {
            // RunContinuationsAsynchronously keeps awaiting callers' continuations from running
            // inline inside this teardown.
            _webViewReadyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A replacement WebView2 receives the normal first-navigation scripts once.
            _isFirstNavigation = true;
        }
        // Detaching and closing each have their own try block, so a failure in one still lets the
        // other run.
        try
        {
            UnbindWebViewEvents(coreWebView2);
        }
        catch (Exception ex)
        {
            QiLog.warn($"[{_chatId}] Detaching events from closed WebView2 failed: {ex.Message}");
        }
        try
        {
            controller?.Close();
        }
        catch (Exception ex)
        {
            QiLog.warn($"[{_chatId}] Closing WebView2 controller failed: {ex.Message}");
        }
    }

    /// <summary>
    /// True for Google auth hosts, Facebook Business login pages, or the TikTok-Facebook case
    /// decided by the policy.
    /// </summary>
    private bool ShouldOpenInManagedPopup(string uri) =>
        IsGoogleAuthUrl(uri) || IsFacebookBusinessAuthUrl(uri) || IsTiktokFacebookPopup(uri);

    private bool IsTiktokFacebookPopup(string uri)
    {
        var chatInfo = getChatInfo();
        // The policy receives whether this chat is a TikTok chat, the main view's current Source
        // and the target URI.
        return TiktokFacebookLoginPolicy.ShouldUsePopup(
            chatInfo.chatset_type == "tiktok",
            _coreWebView2?.Source,
            uri);
    }

    /// <summary>
    /// Returns the popup's core, or null when no environment exists, the core is not ready within 8
    /// seconds, or the core is null. On a timeout or null core the popup is closed first. The popup
    /// is built from this host's environment, so it shares the same user data folder and cookies.
    /// </summary>
    private async Task<CoreWebView2?> CreateManagedPopupAsync(string uri, bool reloadMainOnClose, bool tiktokFacebookLogin = false)
    {
        if (_env is null) return null;
        var popup = new WebView2PopupWindow(_env, "Quaretia Login");
        _popupWindows.Add(popup);
        // Closing removes the popup from tracking. It optionally reloads the main view, provided
        // the host is not disposed.
        popup.Closed += (_, _) =>
        {
            _popupWindows.Remove(popup);
            if (!_disposed && reloadMainOnClose)
                _coreWebView2?.Reload();
        };
        popup.Show();
        var coreTask = popup.WaitForCoreWebView2Async();
        if (await Task.WhenAny(coreTask, Task.Delay(TimeSpan.FromSeconds(8))) != coreTask)
        {
            popup.Close();
            return null;
        }
        var popupCore = await coreTask;
        if (popupCore is null)
        {
            popup.Close();
            return null;
        }
        if (IsFacebookBusinessAuthUrl(uri))
        {
            // Runs on each completed popup navigation. Only a Business callback carrying an
            // allowed `next` makes the main view navigate there and close the popup, both on the
            // UI thread.
            popupCore.NavigationCompleted += (_, _) =>
            {
                var callback = popupCore.Source ?? string.Empty;
                if (!IsFacebookBusinessCallbackUrl(callback)) return;
                if (!TryGetSafeFacebookBusinessNext(callback, out var next)) return;
                Dispatcher.UIThread.Post(() =>
                {
                    if (_disposed) return;
                    _coreWebView2?.Navigate(next);
                    popup.Close();
                });
            };
        }
        if (tiktokFacebookLogin)
        {
            // The flag makes only the first successful landing on the close callback schedule the
            // delayed close, even if more navigations complete.
            bool closingCallback = false;
            popupCore.NavigationCompleted += (popupSender, navigation) =>
            {
                if (!navigation.IsSuccess
                    || closingCallback
                    || !TiktokFacebookLoginPolicy.IsCloseCallback(popupCore.Source))
                {
                    return;
                }
                closingCallback = true;
                _ = CloseTiktokFacebookPopupAsync(popup, popupCore);
            };
        }
        return popupCore;
    }

    /// <summary>
    /// After the delay the popup is closed only if the host is not disposed, the popup is still
    /// tracked (not already closed) and it is still on the close callback. A failure while closing
    /// is logged.
    /// </summary>
    private async Task CloseTiktokFacebookPopupAsync(WebView2PopupWindow popup, CoreWebView2 popupCore)
    {
        // Let the popup finish Facebook's own close-callback navigation before closing it.
        await Task.Delay(700);
        try
        {
            if (_disposed || !_popupWindows.Contains(popup)
                || !TiktokFacebookLoginPolicy.IsCloseCallback(popupCore.Source))
            {
                return;
            }
            QiLog.info("[TikTok/login] Facebook callback completed; close authorization popup");
            popup.Close();
        }
        catch (Exception error)
        {
            QiLog.warn($"[TikTok/login] closing Facebook popup failed: {error.Message}");
        }
    }

    // Navigate the main TikTok WebView back when it lands on Facebook's close callback.
    private bool RecoverTiktokFacebookCallback()
    {
        // Returns false for non-TikTok chats, a missing core, or a Source that is not the close
        // callback. Otherwise it navigates the main view to the URL the policy derives from the
        // saved return URL.
        if (_disposed || _coreWebView2 is null
            || getChatInfo().chatset_type != "tiktok"
            || !TiktokFacebookLoginPolicy.IsCloseCallback(_coreWebView2.Source))
        {
            return false;
        }

        var returnUrl = TiktokFacebookLoginPolicy.GetReturnUrl(_tiktokFacebookReturnUrl);
        QiLog.info("[TikTok/login] return main window from Facebook close callback to TikTok");
        _coreWebView2.Navigate(returnUrl);
        return true;
    }

    private static bool IsFacebookBusinessAuthUrl(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return false;
        var host = parsed.Host;
        if ((host.Equals("facebook.com", StringComparison.OrdinalIgnoreCase) ||
             host.EndsWith(".facebook.com", StringComparison.OrdinalIgnoreCase)) &&
            parsed.AbsolutePath.StartsWith("/login", StringComparison.OrdinalIgnoreCase))
        {
            var query = parsed.Query;
            return query.Contains("business.facebook.com", StringComparison.OrdinalIgnoreCase);
        }
        if (!host.Equals("business.facebook.com", StringComparison.OrdinalIgnoreCase) &&
            !host.Equals("facebook.com", StringComparison.OrdinalIgnoreCase) &&
            !host.Equals("www.facebook.com", StringComparison.OrdinalIgnoreCase))
            return false;

        return parsed.AbsolutePath.StartsWith("/business/unifiedfblogin/", StringComparison.OrdinalIgnoreCase) ||
               parsed.AbsolutePath.StartsWith("/business/login", StringComparison.OrdinalIgnoreCase) ||
               (parsed.AbsolutePath.StartsWith("/login", StringComparison.OrdinalIgnoreCase) &&
                parsed.Query.Contains("business.facebook.com", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the exact business.facebook.com host with a path under
    /// `/business/unifiedfblogin/callback` counts as a callback.
    /// </summary>
    private static bool IsFacebookBusinessCallbackUrl(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return false;
        return parsed.Host.Equals("business.facebook.com", StringComparison.OrdinalIgnoreCase) &&
               parsed.AbsolutePath.StartsWith("/business/unifiedfblogin/callback", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetSafeFacebookBusinessNext(string callbackUrl, out string next)
    {
        next = string.Empty;
        if (!Uri.TryCreate(callbackUrl, UriKind.Absolute, out var callback)) return false;
        var nextValue = GetQueryParameter(callback.Query, "next");
        if (string.IsNullOrWhiteSpace(nextValue) || !Uri.TryCreate(nextValue, UriKind.Absolute, out var parsed)) return false;
        if (!parsed.Host.Equals("business.facebook.com", StringComparison.OrdinalIgnoreCase)) return false;
        if (!parsed.AbsolutePath.StartsWith("/latest/inbox", StringComparison.OrdinalIgnoreCase) &&
            !parsed.AbsolutePath.StartsWith("/latest/home", StringComparison.OrdinalIgnoreCase))
            return false;
        next = parsed.ToString();
        return true;
    }

    /// <summary>
    /// Splits on '&amp;', then on the first '=', and compares unescaped names case-insensitively.
    /// The first match wins, and pairs without '=' are skipped. '+' becomes a space before
    /// unescaping, so "a+b" gives "a b" while "a%2Bb" gives "a+b". Returns null when nothing
    /// matches.
    /// </summary>
    private static string? GetQueryParameter(string query, string name)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && string.Equals(Uri.UnescapeDataString(parts[0]), name, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(parts[1].Replace('+', ' '));
        }
        return null;
    }

    /// <summary>
    /// Host checks are exact except for subdomains of accounts.google.com; the path is not checked.
    /// </summary>
    private static bool IsGoogleAuthUrl(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return false;
        var host = parsed.Host.ToLowerInvariant();
        return host == "accounts.google.com" ||
               host.EndsWith(".accounts.google.com", StringComparison.OrdinalIgnoreCase) ||
               host == "signin.google.com" ||
               host == "oauth2.googleapis.com";
    }

    /// <summary>
    /// Matches only the `/gsi/transform` path prefix on accounts.google.com.
    /// </summary>
    private static bool IsGoogleIdentityTransformUrl(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return false;
        return parsed.Host.Equals("accounts.google.com", StringComparison.OrdinalIgnoreCase) &&
               parsed.AbsolutePath.StartsWith("/gsi/transform", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kills every sing-box.exe process whose command line contains this chat's config path or just
    /// its file name, compared case-insensitively. Matching the file name alone also catches
    /// instances started with a different directory.
    /// </summary>
    private async Task CleanupResidualProcesses(string chatId)
    {
        var configPath = SingBoxService.GetConfigFilePath(chatId);
        var configFileName = Path.GetFileName(configPath);
        // WMI queries and WaitForExit can block; never issue them on
        // the UI thread during WebView2 creation or navigation events.
        await Task.Run(() =>
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'sing-box.exe'");

                foreach (ManagementObject process in searcher.Get().Cast<ManagementObject>())
                {
                    // A process whose command line WMI cannot read yields an empty string and is
                    // never matched.
                    var commandLine = process["CommandLine"]?.ToString() ?? "";
                    var processId = Convert.ToInt32(process["ProcessId"]);

                    // Match the full config path, or else its file name.
                    if (!commandLine.Contains(configPath, StringComparison.OrdinalIgnoreCase) &&
                        !commandLine.Contains(configFileName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        var oldProcess = Process.GetProcessById(processId);
                        // Kill(true) ends the whole process tree. WaitForExit gives it up to one
                        // second before moving on.
                        oldProcess.Kill(true);
                        oldProcess.WaitForExit(1000);
                        oldProcess.Dispose();

                        QiLog.info($"[Cleanup] 已清理账号 {chatId} 的残留进程 (PID: {processId})");
                    }
                    catch (Exception)
                    {
                        // 可能已经退出
                    }
                }
            }
            catch (Exception ex)
            {
                QiLog.warn($"[Cleanup] WMI 扫描失败: {ex.Message}");
            }
        });
    }
}
