/*
 * Exposes a COM-visible callback object through which a browser page or extension calls into one
 * chat window's ChatViewModel. Each call either reads view-model state on a thread-pool thread
 * with Task.Run, or marshals work onto the Avalonia UI thread through Dispatcher.UIThread. The
 * translation calls first wait for a page-language binding revision. They then capture context and
 * build request info, translate off the UI thread, and re-check that revision (and any archive
 * context) afterwards, so a result from a stale binding is replaced by a sentinel string. Comment,
 * lead and WhatsApp calls compare the fixed _chatId with the view model's current ChatId on the UI
 * thread before acting, and fall back to a default when they differ.
 */
using System;
using System.Threading.Tasks;
using ZenraTix.Models.Trans;
using ZenraTix.TransControls.Chat;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Collections.Generic;
using Quaretia.Shared.Comments;
using Quaretia.Shared.Leads;

namespace ZenraTix.Models.ChatViewUtil;
// C#消息处理类 - 用于处理从WebView发送的消息
[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class ChatCallbackFunc
{
    /// <summary>
    /// Created on the first translation call by getTransHelper and reused for every later single or
    /// batch translation from this object.
    /// </summary>
    TransHelper? _transHelper;
    /// <summary>
    /// Window id fixed at construction; the bridge methods compare it with the view model's live
    /// ChatId to detect that the view model now serves a different window.
    /// </summary>
    string _chatId;
    ChatViewModel _chatviewModel;
    /// <summary>
    /// Each native-input delegate receives (text, threadId, operationId) and may be null, which the
    /// supports and replace methods treat as the platform being unavailable.
    /// </summary>
    private readonly Func<string, string, string, Task<string>> _instagramNativeInput;
    private readonly Func<string, string, string, Task<string>> _messengerNativeInput;
    private readonly Func<string, string, string, Task<string>> _facebookNativeInput;
    
    public ChatCallbackFunc(
        string chatId,
        ChatViewModel chatViewModel,
        Func<string, string, string, Task<string>>? instagramNativeInput = null,
        Func<string, string, string, Task<string>>? messengerNativeInput = null,
        Func<string, string, string, Task<string>>? facebookNativeInput = null)
    {
        _chatId = chatId;
        _chatviewModel = chatViewModel;
        _instagramNativeInput = instagramNativeInput;
        _messengerNativeInput = messengerNativeInput;
        _facebookNativeInput = facebookNativeInput;
    }

    public bool supportsInstagramNativeInput()
    {
        return _instagramNativeInput != null;
    }

    /// <summary>
    /// When the delegate is null, or returns a null task, the ?? yields a completed "unsupported"
    /// task; otherwise the delegate's own task is returned without awaiting it.
    /// </summary>
    public Task<string> replaceInstagramInputText(string text, string threadId, string operationId)
    {
        return _instagramNativeInput?.Invoke(text, threadId, operationId)
            ?? Task.FromResult("unsupported");
    }

    public bool supportsMessengerNativeInput()
    {
        return _messengerNativeInput != null;
    }

    public Task<string> replaceMessengerInputText(string text, string threadId, string operationId)
    {
        return _messengerNativeInput?.Invoke(text, threadId, operationId)
            ?? Task.FromResult("unsupported");
    }

    public bool supportsFacebookNativeInput()
    {
        return _facebookNativeInput != null;
    }

    public Task<string> replaceFacebookInputText(string text, string threadId, string operationId)
    {
        return _facebookNativeInput?.Invoke(text, threadId, operationId)
            ?? Task.FromResult("unsupported");
    }

    /// <summary>
    /// Calls setPageId directly when the caller is already on the UI thread, skipping a dispatcher
    /// round trip; otherwise it awaits the queued UI-thread invocation.
    /// </summary>
    public async Task setFacebookPageId(string pageId)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            _chatviewModel.setPageId(pageId);
            return;
        }
        await Dispatcher.UIThread.InvokeAsync(() => _chatviewModel.setPageId(pageId));
    }

    private string getChatId()
    {
        return _chatId;
    }
    private ChatViewModel getChatViewModel()
    {
        return _chatviewModel;
    }
    /// <summary>
    /// Lazy creation means no TransHelper exists until a translation actually runs.
    /// </summary>
    private TransHelper getTransHelper()
    {
        if(_transHelper ==null)
        {
            _transHelper = new TransHelper();
        }
        return _transHelper;
    }

    // 归档 chat 窗口的翻译策略（供扩展在加载归档快照前调用，决定是否走自身的在线翻译）。
    public Task<string> getArchivePolicy()
    {
        // The policy is read on a thread-pool thread, not the UI thread.
        return Task.Run(() => getChatViewModel().getArchivePolicy());
    }

    public Task setArchiveUnreadCount(int count, int revision)
    {
        // GetTask turns the DispatcherOperation into a Task, so the caller can await completion of
        // the UI-thread update.
        return Dispatcher.UIThread.InvokeAsync(() => getChatViewModel().setArchiveUnreadCount(count, revision)).GetTask();
    }

    public Task setArchivedChatState(string peerKey, string state)
    {
        return Dispatcher.UIThread.InvokeAsync(() => getChatViewModel().setArchivedChatState(peerKey, state)).GetTask();
    }

    // 归档 chat 的 pageId。
    public async Task<string> getArchivePageId()
    {
        string? pageId = string.Empty;
        // The lambda assigns the captured local on the UI thread; awaiting the invocation ensures
        // that assignment has happened before the value is returned.
        await Dispatcher.UIThread.InvokeAsync(() => pageId = getChatViewModel().getPageId());
        return pageId;
    }

    // 按页面 pageId 绑定归档会话。返回绑定是否成功。
    public async Task<bool> setArchivePeerContext(string peerKey, string pageId)
    {
        bool bound = false;
        // The binding result is copied out of the UI-thread lambda the same way, so false is
        // returned only if the view model reported false.
        await Dispatcher.UIThread.InvokeAsync(() => { bound = getChatViewModel().setArchivePeerContext(peerKey, pageId); });
        return bound;
    }

    /// <summary>
    /// Archive single-message translation returns "ERR002" when no language revision arrives and
    /// "~" whenever the binding or archive context went stale. It returns "--" when nothing could
    /// be captured, and otherwise the translation.
    /// </summary>
    public async Task<string> getArchiveTransMessage(string sourceTxt, int messageType, string peerKey, int revision)
    {
        var vm = getChatViewModel();
        if (await vm.waitForPageLanguageBindingRevisionAsync().ConfigureAwait(false) is not int languageRevision) return "ERR002";
        ArchiveTranslationContext? context = null; TransSourceInfo? info = null;
        await Dispatcher.UIThread.InvokeAsync(() => {
            // The messageType range check runs after the capture, so a type of 5 can leave context
            // set while info stays null, which later yields "--". Type 2 translates self→target;
            // types 0 and 1 translate target→self.
            if (!isCurrentLanguageBinding() || (context = vm.captureArchiveTranslation(peerKey, revision)) is not { } current || messageType < 0 || messageType > 2) return;
            info = new TransSourceInfo { userid = current.UserId, accountid = vm.getAccountId(), platform = vm.getPlatform(), chatid = current.WindowId, pageid = current.PageId, sourceText = (sourceTxt ?? string.Empty).Trim(), messagetype = messageType, sourceLang = messageType == 2 ? vm.getSelfLang() : vm.getTargetLang(), targetLang = messageType == 2 ? vm.getTargetLang() : vm.getSelfLang() };
        });
        // The binding is checked before the null test, so a binding change during the UI hop
        // reports "~" rather than "--".
        if (!isCurrentLanguageBinding()) return "~";
        if (context == null || info == null) return "--";
        if (!isCurrentLanguageBinding() || !vm.isArchiveTranslationCurrent(context)) return "~";
        // The check is repeated on the pool thread immediately before calling getQuareTiaget, so
        // no request is sent for a context that went stale while queued.
        var translated = await Task.Run(async () => !isCurrentLanguageBinding() || !vm.isArchiveTranslationCurrent(context) ? "~" : await getTransHelper().getQuareTiaget(info).ConfigureAwait(false)).ConfigureAwait(false);
        return isCurrentLanguageBinding() && vm.isArchiveTranslationCurrent(context) ? translated : "~";
        // Compares against the revision captured on entry, so any later rebinding makes every
        // check after it fail.
        bool isCurrentLanguageBinding() => vm.isPageLanguageBindingCurrent(languageRevision);
    }

    public async Task<string> getArchiveBatchTransMessageList(string sourceListJson, string peerKey, int revision)
    {
        var vm = getChatViewModel();
        // Batch archive translation always translates target→self, and reports every failure,
        // staleness or empty input as the JSON text "[]".
        if (await vm.waitForPageLanguageBindingRevisionAsync().ConfigureAwait(false) is not int languageRevision) return "[]";
        ArchiveTranslationContext? context = null; TransBatchSourceInfo? info = null;
        await Dispatcher.UIThread.InvokeAsync(() => { if (!isCurrentLanguageBinding() || (context = vm.captureArchiveTranslation(peerKey, revision)) is not { } current) return; info = new TransBatchSourceInfo { userid = current.UserId, accountid = vm.getAccountId(), platform = vm.getPlatform(), chatid = current.WindowId, pageid = current.PageId, sourceLang = vm.getTargetLang(), targetLang = vm.getSelfLang() }; });
        if (!isCurrentLanguageBinding() || context == null || info == null) return "[]";
        // For example, "   " and "[]" both return "[]"; the first is whitespace and the second
        // deserializes to an empty list. Deserialization or translation exceptions are logged and
        // also return "[]".
        return await Task.Run(async () => { try { if (!isCurrentLanguageBinding() || !vm.isArchiveTranslationCurrent(context) || string.IsNullOrWhiteSpace(sourceListJson)) return "[]"; var items = JsonConvert.DeserializeObject<List<BatchTransMessageRequestItem>>(sourceListJson); if (items == null || items.Count == 0 || !isCurrentLanguageBinding() || !vm.isArchiveTranslationCurrent(context)) return "[]"; info.sourceItems = items; var translated = await getTransHelper().getBatchQuareTiaget(info).ConfigureAwait(false); return isCurrentLanguageBinding() && vm.isArchiveTranslationCurrent(context) ? translated ?? "[]" : "[]"; } catch (Exception e) { QiLog.error("getArchiveBatchTransMessageList error: " + e.Message); return "[]"; } }).ConfigureAwait(false);
        bool isCurrentLanguageBinding() => vm.isPageLanguageBindingCurrent(languageRevision);
    }

    public Task<bool> getIsTransOpen()
    {
        var viewModel = getChatViewModel();
        // The translation-open flag is read on a thread-pool thread.
        return Task.Run(() => viewModel.getIsTranOpen());
    }

    /// <summary>
    /// Live-chat translation returns "ERR002" when the binding is missing or stale, "--" when the
    /// view model disallows this path, and an empty string when the trimmed text is empty. The
    /// archive context may be null, in which case only the binding and allowance checks apply.
    /// </summary>
    public async Task<string> getTransMessage(string sourceTxt, int messageType)
    {
        var archiveViewModel = getChatViewModel();
        if (await archiveViewModel.waitForPageLanguageBindingRevisionAsync().ConfigureAwait(false) is not int languageRevision) return "ERR002";
        if (!isCurrentLanguageBinding()) return "ERR002";
        var archiveContext = archiveViewModel.captureLegacyArchiveTranslation();
        if (!isCurrentLanguageBinding()) return "ERR002";
        if (!archiveViewModel.allowsArchiveLegacyTranslation()) return "--";
        // Timing is traced only for outgoing messages (type 2), and the finally block disposes it
        // whether the method returns or throws.
        var timing = messageType == 2
            ? TranslationPerformanceTrace.Begin(_chatId, messageType, sourceTxt.Length)
            : null;
        try
        {
            var pageId = getChatViewModel().getPageId();
            sourceTxt = sourceTxt.Trim();
            // Incoming text is handed to HandleIncomingEngagement before the emptiness check, so
            // it also receives an empty trimmed string.
            if (messageType == 0) _chatviewModel.HandleIncomingEngagement(sourceTxt);
            if (!string.IsNullOrEmpty(sourceTxt))
            {
                var userId = getChatViewModel().getUserId();
                var accountId = getChatViewModel().getAccountId();
                var platform = getChatViewModel().getPlatform();
                var chatId = getChatId();
                var info = new TransSourceInfo()
                {
                    userid = userId,
                    accountid = accountId,
                    platform = platform,
                    chatid = chatId,
                    pageid = pageId,
                    sourceText = sourceTxt,
                    messagetype = messageType,
                };
                // Types 0 and 1 translate target→self and type 2 self→target; any other value
                // leaves sourceLang and targetLang unset.
                switch (messageType)
                {
                    case 0:
                        info.sourceLang = getChatViewModel().getTargetLang();
                        info.targetLang = getChatViewModel().getSelfLang();
                        break;
                    case 1:
                        info.sourceLang = getChatViewModel().getTargetLang();
                        info.targetLang = getChatViewModel().getSelfLang();
                        break;
                    case 2:
                        info.sourceLang = getChatViewModel().getSelfLang();
                        info.targetLang = getChatViewModel().getTargetLang();
                        break;
                }

                // The request is re-checked before and after the translation; a stale binding or
                // archive context at either point yields "ERR002". Exceptions are recorded in the
                // timing trace and rethrown to the caller.
                return await Task.Run(async () =>
                {
                    if (!isCurrentLanguageBinding() || !archiveViewModel.allowsArchiveLegacyTranslation() ||
                        (archiveContext != null && !archiveViewModel.isArchiveTranslationCurrent(archiveContext)))
                    {
                        return "ERR002";
                    }
                    try
                    {
                        var result = await getTransHelper().getQuareTiaget(info).ConfigureAwait(false);
                        timing?.AddInfo("bridge-result", "returned");
                        return (isCurrentLanguageBinding() && archiveViewModel.allowsArchiveLegacyTranslation() &&
                                (archiveContext == null || archiveViewModel.isArchiveTranslationCurrent(archiveContext)))
                            ? result
                            : "ERR002";
                    }
                    catch { timing?.AddInfo("bridge-result", "exception"); throw; }
                }).ConfigureAwait(false);
            }
            // Reached only when the trimmed source text is empty.
            return string.Empty;
        }
        finally { timing?.Dispose(); }
        bool isCurrentLanguageBinding() => archiveViewModel.isPageLanguageBindingCurrent(languageRevision);
    }
    public async Task<string> getBatchTransMessageList(string sourceListJson)
    {
        var archiveViewModel = getChatViewModel();
        if (await archiveViewModel.waitForPageLanguageBindingRevisionAsync().ConfigureAwait(false) is not int languageRevision)
            return "[]";
        if (!isCurrentLanguageBinding()) return "[]";
        var archiveContext = archiveViewModel.captureLegacyArchiveTranslation();
        if (!isCurrentLanguageBinding() || !archiveViewModel.allowsArchiveLegacyTranslation())
            return "[]";
        // Ids, page and languages are read here on the calling thread, so the batch request uses
        // the values current at call time even if they change while it runs on the pool.
        var batchViewModel = getChatViewModel();
        var userId = batchViewModel.getUserId();
        var accountId = batchViewModel.getAccountId();
        var platform = batchViewModel.getPlatform();
        var pageId = batchViewModel.getPageId();
        var sourceLang = batchViewModel.getTargetLang();
        var targetLang = batchViewModel.getSelfLang();
        var chatId = getChatId();
        return await Task.Run(async () =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceListJson))
                {
                    return "[]";
                }
                if (!isCurrentLanguageBinding() || !archiveViewModel.allowsArchiveLegacyTranslation() ||
                    (archiveContext != null && !archiveViewModel.isArchiveTranslationCurrent(archiveContext)))
                {
                    return "[]";
                }
                // Malformed JSON throws here and is turned into "[]" by the catch below.
                var items = JsonConvert.DeserializeObject<List<BatchTransMessageRequestItem>>(sourceListJson);
                if (items == null || items.Count == 0)
                {
                    return "[]";
                }

                var info = new TransBatchSourceInfo
                {
                    userid = userId,
                    accountid = accountId,
                    platform = platform,
                    chatid = chatId,
                    pageid = pageId,
                    sourceItems = items,
                    sourceLang = sourceLang,
                    targetLang = targetLang
                };
                var result = await getTransHelper().getBatchQuareTiaget(info).ConfigureAwait(false);
                // A null result from the helper and a stale binding or context after translation
                // both become "[]".
                return (isCurrentLanguageBinding() && archiveViewModel.allowsArchiveLegacyTranslation() &&
                        (archiveContext == null || archiveViewModel.isArchiveTranslationCurrent(archiveContext)))
                    ? result ?? "[]"
                    : "[]";
            }
            catch (Exception e)
            {
                QiLog.error("getBatchTransMessageList is error: " + e.Message);
                return "[]";
            }
        }).ConfigureAwait(false);
        bool isCurrentLanguageBinding() => archiveViewModel.isPageLanguageBindingCurrent(languageRevision);
    }

    /// <summary>
    /// 设置页面 ID。
    /// </summary>
    public async Task setPageId(string pageId)
    {
        ZenraTix.TransControls.Chat.ChatViewModel vm = getChatViewModel();
        // WhatsApp page navigation uses its own page-id path; other pages set the id and wait for
        // the view model to finish.
        if (vm.IsWhatsAppPageNavigation)
            await vm.setPageIdForNavigationAsync(pageId);
        else
            await vm.setPageIdAndWaitAsync(pageId);
    }

    /// <summary>
    /// 获取Unix时间（秒）
    /// </summary>
    /// <returns>Unix时间戳</returns>
    public async Task<string> getUnixTime()
    {
        // ToUnixTimeSeconds truncates to whole seconds, so two calls within the same second return
        // the same string.
        return DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
    }

    #region 扩展浏览器相关功能

    /// <summary>
    /// 获取群聊翻译状态（供扩展查询）
    /// </summary>
    public Task<bool> getGroupTransStatus()
    {
        // Like the other getters in this region, the value is read on a thread-pool thread.
        return Task.Run(() => getChatViewModel().getGroupTransStatus());
    }

    //获取评论是否打开
    public Task<bool> getCommentIsOpen()
    {
        return Task.Run(() => getChatViewModel().getCommentIsOpen());
    }

    // 获取我的翻译文本颜色
    public Task<string> getSendTransColor()
    {
        return Task.Run(() => getChatViewModel().getSelfLangColor());
    }

    // 获取对方翻译文本颜色
    public Task<string> getReceiveTransColor()
    {
        return Task.Run(() => getChatViewModel().getTargetLangColor());
    }

    // 设置状态栏提示（由扩展推送提示文本）
    public Task setTabTipsText(string tipsText)
    {
        var vm = getChatViewModel();
        // 直接派发到 UI 线程
        Dispatcher.UIThread.Post(() => vm.setTabTipsText(tipsText));
        return Task.CompletedTask;
    }
    #endregion

    #region 评论接口
    // 设置评论信息
    public async Task setCommentInfo(string userCode)
    {
        // The comment update runs on the UI thread and is awaited until it completes.
        await Dispatcher.UIThread.InvokeAsync(() => getChatViewModel().setCommentInfo(userCode));
    }
    // 获取评论信息
    public Task<string> getCommentInfo(string userCode)
    {
        // When the view model now serves another window, a fixed {"success":false} JSON string is
        // returned instead of that window's comment data.
        return Task.Run(() =>
            _chatId == getChatViewModel().ChatId
            ? getChatViewModel().getCommentInfo(userCode)
            : "{\"success\":false}");
    }

    // 查询当前窗口是否支持 LINE 备注。
    public Task<bool> getLineCommentSupport()
    {
        // False is returned both for a window mismatch and for a window without LINE comment
        // support.
        return Task.Run(() => _chatId == getChatViewModel().ChatId && getChatViewModel().getLineCommentSupport());
    }

    // 当前活动 LINE 窗口保存备注；先二次验证绑定窗口不会在异步边界后切换。
    public async Task setLineCommentInfo(string userCode, string displayName)
    {
        // The identifier is validated before any dispatch, so an invalid code throws
        // ArgumentException to the caller without touching the view model.
        if (!Quaretia.Shared.Comments.LineCommentIdentity.IsUserCode(userCode))
            throw new ArgumentException("Invalid LINE personal-contact identifier.", nameof(userCode));
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var vm = getChatViewModel();
            // The window is checked on the UI thread at the moment of saving; on a mismatch the
            // save is skipped silently.
            if (_chatId == vm.ChatId)
                vm.setLineCommentInfo(userCode, displayName);
        });
    }

    // 保存当前聊天的 Telegram 备注。
    public async Task setTelegramCommentInfo(string userCode, string displayName)
    {
        if (!Quaretia.Shared.Comments.TelegramCommentIdentity.IsUserCode(userCode))
            throw new ArgumentException("Invalid Telegram user identifier.", nameof(userCode));
        // Unlike the LINE variant, this save does not compare _chatId with the view model's
        // ChatId.
        await Dispatcher.UIThread.InvokeAsync(() => getChatViewModel().setTelegramCommentInfo(userCode, displayName));
    }

    /// <summary>
    /// 旧版客户信息投递，已停用。
    /// </summary>
    public async Task<string> trackLead(string leadJson)
    {
        // Always returns the same failure JSON without reading leadJson.
        await Task.CompletedTask;
        return "{\"success\":false,\"message\":\"legacy lead tracker disabled\"}";
    }

    /// <summary>
    /// Reports a customer follow-up event collected by the browser content script.
    /// </summary>
    public Task<bool> reportCustomerFollowUpEvent(string json) =>
        ReportLeadBridgeAsync(json, false);

    public Task<bool> reportCustomerFriendSnapshot(string json) =>
        ReportLeadBridgeAsync(json, true);

    /// <summary>
    /// The size limit depends on the kind: 512*1024 = 524288 characters for friend snapshots and
    /// 16*1024 = 16384 for messages. A 20000-character message is therefore rejected while a
    /// snapshot of the same length passes. Diagnostics record the window through
    /// LeadDiagnostics.Tag rather than the raw id.
    /// </summary>
    private async Task<bool> ReportLeadBridgeAsync(string json, bool friendSnapshot)
    {
        var kind = friendSnapshot ? "friend_snapshot" : "message";
        LeadDiagnostics.Write("bridge.callback.received", new { source = "browser-callback", kind,
            window = LeadDiagnostics.Tag(_chatId), length = json?.Length ?? 0 });
        if (string.IsNullOrWhiteSpace(json) || json.Length > (friendSnapshot ? 512 * 1024 : 16 * 1024))
        {
            LeadDiagnostics.Write("bridge.callback.rejected", new { source = "browser-callback", kind,
                window = LeadDiagnostics.Tag(_chatId), reason = string.IsNullOrWhiteSpace(json) ? "empty_payload" : "payload_limit",
                length = json?.Length ?? 0 });
            return false;
        }
        try
        {
            // Stays false unless the window matches; the view-model call starts on the UI thread
            // but is awaited after the dispatcher returns, so the UI thread does not wait for it.
            var reported = Task.FromResult(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_chatId == _chatviewModel.ChatId)
                {
                    reported = friendSnapshot
                        ? _chatviewModel.reportCustomerFriendSnapshotAsync(json)
                        : _chatviewModel.reportCustomerFollowUpEventAsync(json);
                }
                else
                {
                    LeadDiagnostics.Write("bridge.callback.rejected", new { source = "browser-callback", kind,
                        window = LeadDiagnostics.Tag(_chatId), activeWindow = LeadDiagnostics.Tag(_chatviewModel.ChatId),
                        reason = "window_changed" });
                }
            });
            // A window mismatch skips the report and returns false.
            var accepted = await reported;
            LeadDiagnostics.Write("bridge.callback.result", new { source = "browser-callback", kind,
                window = LeadDiagnostics.Tag(_chatId), accepted });
            return accepted;
        }
        catch (Exception ex)
        {
            LeadDiagnostics.Write("bridge.callback.failed", new { source = "browser-callback", kind,
                window = LeadDiagnostics.Tag(_chatId), error = ex.GetType().Name });
            // Only the exception type name is logged before the exception is rethrown.
            throw;
        }
    }

    // 获取评论信息
    public Task<string> getCommentInfoWithDisplayName(string userCode, string displayName)
    {
        // A window mismatch returns the same {"success":false} string as getCommentInfo.
        return Task.Run(() =>
            _chatId == _chatviewModel.ChatId
                ? _chatviewModel.getCommentInfoWithDisplayName(userCode, displayName)
                : "{\"success\":false}");
    }

    /// <summary>
    /// Returns {"enabled":false} when the bridge's window no longer matches the view model.
    /// </summary>
    public Task<string> getLeadCapturePlan(string json) => WithLeadCaptureWindowAsync(
        () => _chatviewModel.getLeadCapturePlanAsync(json),
        "{\"enabled\":false}");

    public Task<bool> reportCustomerLeadCapture(string json) => WithLeadCaptureWindowAsync(
        () => _chatviewModel.reportCustomerLeadCaptureAsync(json), false);

    public Task<bool> reportLeadCoverage(string json) => WithLeadCaptureWindowAsync(
        () => _chatviewModel.reportLeadCoverageAsync(json), false);

    /// <summary>
    /// The action is started on the UI thread only when _chatId still matches ChatId; otherwise the
    /// pre-built task carrying the unavailable value is awaited instead.
    /// </summary>
    private async Task<T> WithLeadCaptureWindowAsync<T>(Func<Task<T>> action, T unavailable)
    {
        var operation = Task.FromResult(unavailable);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_chatId == _chatviewModel.ChatId) operation = action();
        });
        return await operation;
    }

    /// <summary>
    /// A null accountKey is passed on as an empty string, and the update is skipped entirely when
    /// the window has changed.
    /// </summary>
    public async Task setWhatsAppAccountContext(string accountKey)
    {
        Task update = Task.CompletedTask;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_chatId == _chatviewModel.ChatId)
                update = _chatviewModel.setWhatsAppAccountContext(accountKey ?? string.Empty);
        });
        await update;
    }

    public Task<string> getWhatsAppCommentInfo(string contextJson)
    {
        // The window comparison and lookup run on a thread-pool thread, and a mismatch returns
        // {"success":false}.
        return Task.Run(() => _chatId == _chatviewModel.ChatId
            ? _chatviewModel.getWhatsAppCommentInfo(contextJson)
            : "{\"success\":false}");
    }

    /// <summary>
    /// The view-model task is started on the UI thread and awaited outside it, so the caller waits
    /// for the whole operation to finish.
    /// </summary>
    public async Task setWhatsAppCommentInfo(string contextJson)
    {
        Task opening = Task.CompletedTask;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_chatId == _chatviewModel.ChatId)
                opening = _chatviewModel.setWhatsAppCommentInfo(contextJson);
        });
        await opening;
    }
    #endregion
}
