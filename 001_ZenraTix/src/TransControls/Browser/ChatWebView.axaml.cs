/*
 * Hosts one ChatWebview2Host browser for a single group and chat, and exposes script execution,
 * navigation, native clicks, quick replies, dev tools and visibility through it. Most public
 * methods first hop onto the UI thread by re-invoking themselves through the Dispatcher, then
 * check the disposed flag and the current host before touching it. reInitBrowser can swap the host
 * under a semaphore, so the asynchronous methods keep the host in a local and compare it with
 * _webview after each await to detect a swap or disposal. Dispose runs once, guarded by an
 * interlocked flag, and tears down the host and the lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using Newtonsoft.Json;
using Quaretia.Shared.Browser;
using ZenraTix.Models;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.Models.Comment;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Entity;
using ZenraTix.TransControls.Chat;

namespace ZenraTix.TransControls.Browser;

public partial class ChatWebView : UserControl, IDisposable
{
    private readonly long _groupId;
    private readonly string _chatId;
    private readonly ChatView _chatView;
    /// <summary>
    /// 0 while live and 1 after Dispose; it is set with Interlocked.Exchange and read with
    /// Volatile.Read, so callers on other threads see the change.
    /// </summary>
    private int _disposeState;
    private bool IsDisposed => Volatile.Read(ref _disposeState) != 0;

    private ChatWebview2Host? _webview;
    /// <summary>
    /// Allows one reInitBrowser at a time, so two rebuilds cannot interleave their detach, dispose
    /// and attach steps.
    /// </summary>
    private readonly SemaphoreSlim _reinitLock = new(1, 1);
    private Curruser? _currUser;

    /// <summary>
    /// Only loads the XAML and attaches no browser, so _webview stays null and the browser methods
    /// return false or default, or throw.
    /// </summary>
    public ChatWebView() => InitializeComponent();

    public ChatWebView(long groupId, string chatId, ChatView chatView)
    {
        InitializeComponent();
        DataContext = new ChatWebViewModel(this);
        _groupId = groupId;
        _chatId = chatId;
        _chatView = chatView;
        // Runs last because the host constructor receives the group id, chat id and chat view,
        // which must already be assigned.
        AttachBrowser();
    }

    /// <summary>
    /// Gives an already completed false task before a host exists or after disposal.
    /// </summary>
    public Task<bool> WebViewReadyTask => _webview?.WebViewReadyTask ?? Task.FromResult(false);

    public async Task<bool> WaitForBrowserReadyAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // InvokeAsync takes the Task-returning lambda and unwraps it, so the caller gets the
            // inner bool rather than a nested task.
            return await Dispatcher.UIThread.InvokeAsync(() => WaitForBrowserReadyAsync(timeout, ct));
        }
        if (IsDisposed || _webview == null)
        {
            return false;
        }

        // The host is kept before waiting, so the result is true only if that same host is still
        // attached afterwards; a reInitBrowser during the wait yields false.
        var browser = _webview;
        var ready = await browser.WaitForBrowserReadyAsync(timeout, ct);
        return ready && !IsDisposed && ReferenceEquals(browser, _webview);
    }

    public async Task<T?> RunMassSenderScriptAsync<T>(string script, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => RunMassSenderScriptAsync<T>(script, ct));
        }
        if (IsDisposed || _webview == null)
        {
            // Unlike the bool-returning methods, this one throws when there is no browser, so
            // callers must handle the exception.
            throw new InvalidOperationException("群发浏览器已关闭或尚未创建。");
        }

        return await _webview.EvaluateMassSenderJavaScriptAsync<T>(script, ct);
    }

    public async Task<bool> NavigateForMassSenderAsync(string url, TimeSpan timeout, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => NavigateForMassSenderAsync(url, timeout, ct));
        }
        // Short-circuits to false without calling the host when disposed or when no host exists.
        return !IsDisposed && _webview != null && await _webview.NavigateForMassSenderAsync(url, timeout, ct);
    }

    public async Task<bool> TryNativeMouseLeftClickAsync(int x, int y, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => TryNativeMouseLeftClickAsync(x, y, ct));
        }
        return !IsDisposed && _webview != null && await _webview.TryNativeMouseLeftClickAsync(x, y, ct);
    }

    private void AttachBrowser()
    {
        // Keeps a rebuild from creating a new host after Dispose has run.
        if (IsDisposed)
        {
            return;
        }

        _webview = new ChatWebview2Host(_groupId, _chatId, _chatView, this);
        // Setting the wrapper's Child puts the new host into the visual tree.
        browserWrapper.Child = _webview;
    }

    public async Task reInitBrowser()
    {
        if (IsDisposed)
        {
            return;
        }
        await _reinitLock.WaitAsync();
        try
        {
            // Detach, dispose, clear and attach run as one UI-thread step, and Child is cleared
            // first so the disposed host is out of the tree; errors are logged and not rethrown,
            // and finally always frees the lock.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                browserWrapper.Child = null;
                _webview?.Dispose();
                _webview = null;
                AttachBrowser();
            });
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "reInitBrowser error");
        }
        finally
        {
            _reinitLock.Release();
        }
    }

    private void OnAddressTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The property pattern skips a null Text, so only non-null typed text is navigated.
            if (sender is TextBox { Text: { } text })
            {
                _webview?.Navigate(text);
            }
        }
    }

    public void setAddressTextboxUrl(string url)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Posted and not awaited, so the text box changes after this call returns.
            Dispatcher.UIThread.Post(() => setAddressTextboxUrl(url));
            return;
        }
        addressTextBox.Text = url;
    }

    public void resetChatWebStatus()
    {
        RunJavaScript("resetQuaretiaStatus()");
    }

    public void RefreshArchivePolicy()
    {
        // Each page function is called only if it exists, inside try and
        // Promise.resolve(...).catch, so a missing function or a rejected promise cannot surface
        // an error from the script.
        const string script =
            "(() => {\n" +
            "    const policy = window.__IQUARETIA_ARCHIVE_POLICY__;\n" +
            "    try {\n" +
            "        if (policy && typeof policy.refresh === 'function')\n" +
            "            Promise.resolve(policy.refresh()).catch(() => {});\n" +
            "    } catch (_) {}\n" +
            "    try {\n" +
            "        if (typeof window.resetQuaretiaStatus === 'function')\n" +
            "            Promise.resolve(window.resetQuaretiaStatus()).catch(() => {});\n" +
            "    } catch (_) {}\n" +
            "})();";
        RunJavaScript(script);
    }

    public void RunJavaScript(string script)
    {
        // Checked before marshalling, so blank scripts and calls after disposal are dropped
        // silently.
        if (IsDisposed || string.IsNullOrWhiteSpace(script))
        {
            return;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => RunJavaScript(script));
            return;
        }

        _webview?.ExecuteJavaScript(script);
    }

    public async Task<T?> RunJavaScriptAsync<T>(string script)
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(script))
        {
            return default;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Bridges a background caller: an async lambda posted to the UI thread reruns this
            // method and passes either its result or its exception through the completion source.
            var tcs = new TaskCompletionSource<T?>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var result = await RunJavaScriptAsync<T>(script);
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            return await tcs.Task;
        }

        if (_webview == null)
        {
            return default;
        }

        return await _webview.EvaluateJavaScriptAsync<T>(script);
    }

    public bool TryNativeMouseLeftClick(int x, int y)
    {
        return !IsDisposed && _webview != null && _webview.TryNativeMouseLeftClick(x, y);
    }

    public void resetCommentInfo(string userCode)
    {
        var currUser = getCurrUser().getActiveCurrUser();
        // Returns without running any script when there is no active user or when the chat id is
        // not a long, for example "abc".
        if (currUser == null || !long.TryParse(_chatId, out var chatId))
        {
            return;
        }

        var commentJson = new CommentHelper().getCommentJson(currUser.curruser_uid, userCode, chatId);
        // Both values are JSON-serialized so they arrive as JavaScript literals; quotes inside
        // userCode are escaped and do not break the call.
        var userCodeParam = JsonConvert.SerializeObject(userCode);
        var commentParam = JsonConvert.SerializeObject(commentJson);
        RunJavaScript($"resetQuaretiaCommentInfo({userCodeParam},{commentParam})");
    }

    public void SendMessageTxt(string messageTxt)
    {
        // Fire-and-forget: the send result and any exception are discarded.
        _ = SendMessageTxtAsync(messageTxt);
    }

    public async Task<QuickReplySendResult> SendMessageTxtAsync(string messageTxt)
    {
        // These checks run before marshalling, so they are judged on the calling thread.
        if (string.IsNullOrWhiteSpace(messageTxt))
        {
            return QuickReplySendResult.Failed("empty-message", "快捷回复内容为空。");
        }
        if (IsDisposed || _webview == null)
        {
            return QuickReplySendResult.Failed("browser-unavailable", "聊天页面尚未就绪，请稍后重试。");
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            var tcs = new TaskCompletionSource<QuickReplySendResult>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var result = await SendMessageTxtAsync(messageTxt);
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            return await tcs.Task;
        }

        var browser = _webview;
        // A host with its own quick-reply script handles the send itself; otherwise the
        // prepared-reply exchange below is used.
        if (browser.UsesQuickReplyScript)
        {
            return await browser.SendQuickReplyAsync(messageTxt);
        }

        // The "N" format gives 32 hex digits without hyphens; this id labels the request in the
        // page's state for the Read calls.
        var requestId = Guid.NewGuid().ToString("N");
        try
        {
            // WaitAsync throws TimeoutException if Start gives no answer within 3 seconds; the
            // catch below turns that into an unconfirmed submission.
            var accepted = await browser
                .EvaluateJavaScriptAsync<bool>(PreparedReplyScriptContract.Start(requestId, messageTxt))
                .WaitAsync(TimeSpan.FromSeconds(3));
            // After every await, a disposal or a swapped host makes the outcome unknown, so the
            // method stops and reports an unconfirmed submission.
            if (IsDisposed || !ReferenceEquals(browser, _webview))
            {
                return QuickReplySendResult.SubmittedWithoutConfirmation();
            }

            // When Start refused, the request is read back: "done" returns its result, "running"
            // goes on to the polling loop, and any other status inspects whichever request is
            // active.
            if (!accepted)
            {
                var existing = await browser
                    .EvaluateJavaScriptAsync<PreparedReplyRequest>(PreparedReplyScriptContract.Read(requestId))
                    .WaitAsync(TimeSpan.FromSeconds(2));
                if (IsDisposed || !ReferenceEquals(browser, _webview))
                {
                    return QuickReplySendResult.SubmittedWithoutConfirmation();
                }

                if (existing?.Status == "done")
                {
                    return QuickReplySendResult.TreatUnconfirmedAsSubmitted(
                        existing.Result ?? QuickReplySendResult.SubmittedWithoutConfirmation());
                }
                if (existing?.Status != "running")
                {
                    var active = await browser
                        .EvaluateJavaScriptAsync<PreparedReplyRequest>(PreparedReplyScriptContract.Inspect())
                        .WaitAsync(TimeSpan.FromSeconds(2));
                    if (IsDisposed || !ReferenceEquals(browser, _webview))
                    {
                        return QuickReplySendResult.SubmittedWithoutConfirmation();
                    }

                    // Another request id still running means the page is busy; if none is running,
                    // the outcome is reported as unknown.
                    if (active?.Status == "running" &&
                        !string.IsNullOrEmpty(active.Id) &&
                        active.Id != requestId)
                    {
                        return QuickReplySendResult.Failed("busy", "上一条回复尚未完成，请稍候。");
                    }

                    return QuickReplySendResult.SubmittedWithoutConfirmation();
                }
            }

            // Polls every 100 ms for up to 15 seconds, each read capped at 2 seconds; if "done"
            // never appears before the deadline, execution falls through to the unconfirmed
            // result.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
            while (!IsDisposed && ReferenceEquals(browser, _webview) && DateTimeOffset.UtcNow < deadline)
            {
                var current = await browser
                    .EvaluateJavaScriptAsync<PreparedReplyRequest>(PreparedReplyScriptContract.Read(requestId))
                    .WaitAsync(TimeSpan.FromSeconds(2));
                if (IsDisposed || !ReferenceEquals(browser, _webview))
                {
                    return QuickReplySendResult.SubmittedWithoutConfirmation();
                }

                if (current?.Status == "done")
                {
                    return QuickReplySendResult.TreatUnconfirmedAsSubmitted(
                        current.Result ?? QuickReplySendResult.SubmittedWithoutConfirmation());
                }

                await Task.Delay(100);
            }
        }
        catch
        {
            // Treat transport failures as outcome-unknown.
        }

        // Reached on deadline expiry, on leaving the loop because of disposal or a host swap, or
        // after a caught exception.
        return QuickReplySendResult.SubmittedWithoutConfirmation();
    }

    public async Task<bool> BeginQuickReplyBindingAsync()
    {
        if (IsDisposed || _webview == null)
        {
            return false;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            var tcs = new TaskCompletionSource<bool>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var result = await BeginQuickReplyBindingAsync();
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            return await tcs.Task;
        }

        // Returns false without starting a binding when the host does not use the quick-reply
        // script.
        return _webview.UsesQuickReplyScript && await _webview.BeginQuickReplyBindingAsync();
    }

    public void OpenDevTools()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(OpenDevTools);
            return;
        }

        _webview?.OpenDevTools();
    }
    public void SetNativeVisibility(bool isVisible)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetNativeVisibility(isVisible));
            return;
        }

        _webview?.SetNativeVisibility(isVisible);
    }

    /// <summary>
    /// Created on first use and then reused.
    /// </summary>
    private Curruser getCurrUser() => _currUser ??= new Curruser();

    public void Dispose()
    {
        // Exchange returns the previous value, so only the first caller proceeds and later calls
        // return at once.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        // Same teardown order as reInitBrowser: detach from the tree first, then dispose the host.
        browserWrapper.Child = null;
        _webview?.Dispose();
        _webview = null;
        _reinitLock.Dispose();
    }

    /// <summary>
    /// Deserialized from the page's Read and Inspect results; Status is compared with "done" and
    /// "running", and Result carries the page's send outcome.
    /// </summary>
    private sealed class PreparedReplyRequest
    {
        public string Id { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public QuickReplySendResult? Result { get; set; }
    }
}
