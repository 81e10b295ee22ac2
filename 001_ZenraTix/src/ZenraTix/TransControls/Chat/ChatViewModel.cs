/*
 * Connects the chat page's toolbar, translation, quick-reply, marketing-activity and lead-counting
 * features to the embedded chat web view. Each toggle command stores its flag per chat through the
 * chat-set helper, then refreshes the web view and bottom info, and may show a toast. Browser work
 * goes through OperationsBrowser, the web view currently hosted in the "ChatViewPanel" decorator.
 * That work runs on the UI thread, and any result is discarded if IsLanguageSessionCurrent() turns
 * false or the hosted web view changes during an await. Language and independent-translation
 * settings share revision and version counters, so that work started under older settings can be
 * told apart from current work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SukiUI.Toasts;
using ZenraTix.Models;
using ZenraTix.ViewModels;
using Newtonsoft.Json;
using ZenraTix.Models.ChatViewUtil;
using Material.Icons;
using CommunityToolkit.Mvvm.Input;
using Quaretia.Shared.Comments;
using System.Text.Json.Serialization;
using Velopack;
using Quaretia.Shared.Data;
using ZenraTix.Models.Trans;
using ZenraTix.TransControls.Browser;
using Quaretia.Shared.Leads;
using Quaretia.Shared.Browser;

namespace ZenraTix.TransControls.Chat
{
    public partial class ChatViewModel : ViewModelBase
    {

        #region attr
        /// <summary>
        /// Tells the hosted chat web view to reload its status. It does nothing when the
        /// "ChatViewPanel" decorator is missing or its child is not a ChatWebView.
        /// </summary>
        private void ResetChatWebStatus()
        {
            EnsureChatViewLoaded();
            var win_host = this._currView.Find<Decorator>("ChatViewPanel");
            if (win_host != null)
            {
                ChatWebView? webview = win_host.Child as ChatWebView;
                webview?.resetChatWebStatus();
            }
        }

        /**
        * 重新加载备注信息
        */
        public void resetCommentInfo(string userCode)
        {
            // Looks up the web view the same way as ResetChatWebStatus and passes userCode
            // through, so a missing panel or web view is silently ignored.
            EnsureChatViewLoaded();
            var win_host = this._currView.Find<Decorator>("ChatViewPanel");
            if (win_host != null)
            {
                ChatWebView? webview = win_host.Child as ChatWebView;
                webview?.resetCommentInfo(userCode);
            }
        }
        #endregion
        #region Commands
        [RelayCommand]

        //用户点击切换聊天页面翻译群组消息的事件
        private void GroupOpenChangeEvent(bool isShow = false)
        {
            // ChatId must parse as a long, or long.Parse throws before anything is stored. This
            // stores the current value of IsGroupTransOpen for this chat.
            this.getChatsetHelper().setGroupOpen(long.Parse(ChatId), IsGroupTransOpen);
            String msg = "群组翻译关闭";
            if (IsGroupTransOpen)
            {
                msg = "群组翻译打开";
            }
            // Refreshes the web view and bottom info after the flag is stored, so both read the
            // new value.
            this.ResetChatWebStatus();
            this.buildBottomInfo();
            if (isShow)
            {
                // Queues a Success toast titled "提示" that closes after three seconds or when
                // clicked. It is shown only when isShow is true.
                SukiUI.Toasts.FluentSukiToastBuilder.WithContent(SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(SukiUI.Toasts.FluentSukiToastBuilder.After(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(SukiUI.Toasts.FluentSukiToastBuilder.OfType(SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(this.ToastManager), Avalonia.Controls.Notifications.NotificationType.Success)), TimeSpan.FromSeconds(3), true))), "提示"), msg).Queue();
            }
        }

        [RelayCommand]
        /**
        * 备注开关的操作
        */
        private void CommentOpenChangeEvent(bool isShow = false) {
            //设置是否需要备注功能的标识
            this.getChatsetHelper().setCommentOpen(long.Parse(ChatId), IsCommentOpen);
            // Unlike the group and translation toggles, this one does not reset the web view
            // status or rebuild the bottom info.
            String msg = "已隐藏客户备注";
            if (IsCommentOpen)
            {
                msg = "已显示客户备注";
            }
            if (isShow)
            {
                // Same three-second, click-to-dismiss Success toast as the group toggle, again
                // only when isShow is true.
                SukiUI.Toasts.FluentSukiToastBuilder.WithContent(SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(SukiUI.Toasts.FluentSukiToastBuilder.After(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(SukiUI.Toasts.FluentSukiToastBuilder.OfType(SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(this.ToastManager), Avalonia.Controls.Notifications.NotificationType.Success)), TimeSpan.FromSeconds(3), true))), "提示"), msg).Queue();
            }
        }


        [RelayCommand]
        //用户点击切换聊天页面是否翻译的切换事件
        private void TransOpenChangeEvent()
        {
            // Stores IsTransOpen for this chat. ChatId must parse as a long.
            this.getChatsetHelper().setTransOpen(long.Parse(ChatId), IsTransOpen);
            String msg = "翻译关闭，发送消息将原文发出";
            if (IsTransOpen)
            {
                msg = "翻译打开,发送消息正常翻译";

            }
            this.ResetChatWebStatus();
            this.buildBottomInfo();

            // Always queued, because this command has no isShow parameter.
            SukiUI.Toasts.FluentSukiToastBuilder.WithContent(SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(SukiUI.Toasts.FluentSukiToastBuilder.After(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(SukiUI.Toasts.FluentSukiToastBuilder.OfType(SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(this.ToastManager), Avalonia.Controls.Notifications.NotificationType.Success)), TimeSpan.FromSeconds(3), true))), "提示"), msg).Queue();
        }


        /**
        *  设置平台切换操作
        */
        private async Task SetPlatformEvent()
        {
            // Captures the account id before any await, so a later switch can be detected by
            // comparing against this copy.
            var accountId = this._accountId;
            if (!IsLanguageSessionCurrent() || string.IsNullOrEmpty(accountId)) return;
            this.getChatsetHelper().setAccountId(long.Parse(ChatId), accountId);
            this.initLangCombo();
            await this.setAccountInfo(accountId);
            // setAccountInfo may take time. If the session ended or another account was chosen
            // meanwhile, this returns before the refresh so stale data is not loaded.
            if (!IsLanguageSessionCurrent() || this._accountId != accountId)
            {
                return;
            }
            await RefreshLanguageDataAsync(false, false, false);
            this.buildBottomInfo();
        }

        [RelayCommand]
        //保存代理,这个事件是用来手动保存的
        private Task SaveProxyEvent(bool isShow = false)
        {
            // Delegates entirely to CommitProxySettingsAsync. The isShow argument is not used.
            return CommitProxySettingsAsync();
        }


        [RelayCommand]
        //点击快捷回复之前先设置发送按钮的位置
        private async Task BindQuickReplySendPosition()
        {
            // Returns when the platform has no quick reply or a fast reply is already being sent.
            if (!IsQuickReplyPlatform || this.IsFastReplySending)
            {
                return;
            }
            EnsureChatViewLoaded();
            var win_host = this._currView.Find<Decorator>("ChatViewPanel");
            ChatWebView? webview = win_host?.Child as ChatWebView;
            bool canBindSend = webview != null;
            if (canBindSend)
            {
                // The binding counts as started only if a web view exists and
                // BeginQuickReplyBindingAsync reports true.
                canBindSend = await webview!.BeginQuickReplyBindingAsync();
            }
            bool success = canBindSend;
            if (canBindSend)
            {
                // Closes the reply panel only after binding has started, presumably so the user
                // can click the send position in the chat page.
                this.SetReplyPanelOpen(false);
            }
            if (!success)
            {
                // Neutral-type toast shown for four seconds when no web view was found or binding
                // could not start.
                SukiUI.Toasts.FluentSukiToastBuilder.WithContent(SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(SukiUI.Toasts.FluentSukiToastBuilder.After(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(this.ToastManager)), TimeSpan.FromSeconds(4), true))), "快捷回复"), "请先打开聊天页面并更新 V4 脚本，再设置发送位置。").Queue();
            }
        }

        [RelayCommand]
        //发送快捷回复
        private async Task FastSendOutEvent()
        {
            // This command and SendReplyWithoutTranslation differ only in the flag passed to
            // SendReplyDraftAsync.
            await SendReplyDraftAsync(true);
        }

        [RelayCommand]
        private async Task SendReplyWithoutTranslation()
        {
            await SendReplyDraftAsync(false);
        }

        public async Task<String> getTransMessage(String sourceTxt)
        {
            // Waits for the page's language binding revision. "ERR002" is returned when no
            // revision is available or it is no longer current.
            var languageRevision = await waitForPageLanguageBindingRevisionAsync();
            if (!languageRevision.HasValue || !isPageLanguageBindingCurrent(languageRevision.Value))
            {
                return "ERR002";
            }
            String resultTxt = "";
            // Whitespace-only input becomes empty and skips translation, so the result is "" as
            // long as the revision is still current.
            sourceTxt = sourceTxt.Trim();
            if (sourceTxt.Length > 0)
            {
                TransSourceInfo transInfo = new TransSourceInfo();
                //发送未翻译微信消息过来专门用来翻译的通信类
                transInfo.userid = this.getCurruser().getActiveCurrUser().curruser_uid;
                transInfo.accountid = this.getAccountId();
                transInfo.platform = this.getPlatform();
                transInfo.sourceText = sourceTxt;
                transInfo.sourceLang = this.getSelfLang();
                transInfo.targetLang = this.getTargetLang();
                transInfo.sourceText = sourceTxt;
                transInfo.messagetype = 2;
                QiLog.info("trans info:" + JsonConvert.SerializeObject(transInfo));
                // Sends a request with messagetype 2 carrying the current user, account, platform
                // and the self/target languages.
                resultTxt = await this.getTransHelper().getQuareTiaget(transInfo);
                QiLog.info("targetTxt:" + resultTxt);

            }
            // The revision is checked again after the awaited translation, so a result produced
            // under changed language settings is replaced by "ERR002".
            return isPageLanguageBindingCurrent(languageRevision.Value) ? resultTxt : "ERR002";
        }



        //刷新当前账户的一些信息
        [RelayCommand]
        private async Task RefreshPlatEvent()
        {
            // Refreshes with all three flags set, unlike the platform switch, which passes false
            // for each.
            await RefreshLanguageDataAsync(true, true, true);
        }

        #endregion

        /// <summary>
        /// Status text for message capture. It is set from the diagnosis in GetReplyTargetAsync.
        /// </summary>
        public string MessageCaptureStatus
        {
            get => _messageCaptureStatus;
            private set => SetProperty(ref _messageCaptureStatus, value);
        }

        /// <summary>
        /// Evaluated again on every read. Callers compare two reads to detect that the hosted web
        /// view was replaced during an await.
        /// </summary>
        private ZenraTix.TransControls.Browser.ChatWebView? OperationsBrowser
            => _currView.Find<Decorator>("ChatViewPanel")?.Child as ZenraTix.TransControls.Browser.ChatWebView;

        public async Task<ReplyTarget?> GetReplyTargetAsync()
        {
            // Browser scripts must run on the UI thread, so a call from another thread re-invokes
            // this method there and awaits it.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                return await Dispatcher.UIThread.InvokeAsync(GetReplyTargetAsync);
            }
            if (!IsLanguageSessionCurrent())
            {
                return null;
            }
            var browser = OperationsBrowser;
            // Only the WhatsApp and Telegram comment platforms support reply targets, and every
            // other case returns null.
            if (browser == null || (!IsWhatsAppCommentPlatform && !IsTelegramCommentPlatform))
            {
                return null;
            }
            try
            {
                // Injects the operations script contract first, with a three-second limit, so the
                // window objects queried next can exist.
                await browser.RunJavaScriptAsync<object>(CustomerOperationsScriptContract.Load(typeof(CustomerOperationsScriptContract).Assembly))
                    .WaitAsync(TimeSpan.FromSeconds(3));
                var capability = await browser.RunJavaScriptAsync<NativeMessageCapability>(
                        "(() => {const r=window.__IQUARETIA_CUSTOMER_NATIVE_MESSAGES__;return r?r.diagnose():null;})()")
                    .WaitAsync(TimeSpan.FromSeconds(2));
                // Example: mode "native-events" with reason "native_text_unavailable" gives the
                // partial-text message. Any other mode, or a null diagnosis, gives the
                // compatibility message.
                MessageCaptureStatus = capability?.Mode is "native-events" or "all-loaded-chats"
                    ? capability.Reason is "native_text_unavailable"
                        ? "原生消息采集已连接 · 部分正文暂不可读取"
                        : "原生消息采集已连接"
                    : "兼容采集：仅验证当前打开会话的新消息";
                var target = await browser.RunJavaScriptAsync<ReplyTarget?>(
                        "(() => {const r=window.__IQUARETIA_CUSTOMER_OPERATIONS__;return r?r.target():null;})()")
                    .WaitAsync(TimeSpan.FromSeconds(3));
                // The target is returned only if the session is still current and the same web
                // view is still hosted.
                return IsLanguageSessionCurrent() && browser == OperationsBrowser ? target : null;
            }
            catch
            {
                // Timeouts from WaitAsync and script errors both end here and return null.
                return null;
            }
        }
        /// <summary>
        /// Reads the logged-in account identity from the page script. It is used as the expected
        /// account for Telegram snapshots.
        /// </summary>
        private async Task<string> ReadOperationsSelfAsync()
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                return await Dispatcher.UIThread.InvokeAsync(ReadOperationsSelfAsync);
            }
            var browser = OperationsBrowser;
            if (browser == null || !IsLanguageSessionCurrent())
            {
                return string.Empty;
            }
            try
            {
                await browser.RunJavaScriptAsync<object>(CustomerOperationsScriptContract.Load(typeof(CustomerOperationsScriptContract).Assembly))
                    .WaitAsync(TimeSpan.FromSeconds(3));
                var value = await browser.RunJavaScriptAsync<string>(
                        "(() => {const r=window.__IQUARETIA_CUSTOMER_OPERATIONS__;return r?r.self():'';})()")
                    .WaitAsync(TimeSpan.FromSeconds(3));
                // Returns empty when the session ended or the web view changed during the awaits,
                // so callers see an empty identity rather than a stale one.
                return IsLanguageSessionCurrent() && browser == OperationsBrowser
                    ? value ?? string.Empty
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Asks the page whether a message was sent by the current account. A missing browser, a
        /// failure or a timeout after two seconds all give false.
        /// </summary>
        private async Task<bool> IsOperationsOutgoingAsync(string platformMessageId)
        {
            var browser = OperationsBrowser;
            if (browser == null)
            {
                return false;
            }

            // Example: "wa-message:ABC" gives "ABC", and "tg:12:345" gives "345". With no colon,
            // LastIndexOf returns -1, so the whole id is used.
            var nativeId = platformMessageId.StartsWith("wa-message:", StringComparison.Ordinal)
                ? platformMessageId["wa-message:".Length..]
                : platformMessageId[(platformMessageId.LastIndexOf(':') + 1)..];
            // The id is embedded as a JSON string literal, so quotes and backslashes in it stay
            // inside the script argument.
            var action = "(() => {const r=window.__IQUARETIA_CUSTOMER_OPERATIONS__;return !!r&&r.isOwnMessage("
                + System.Text.Json.JsonSerializer.Serialize(nativeId) + ");})()";
            try
            {
                return await browser.RunJavaScriptAsync<bool>(action).WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch
            {
                return false;
            }
        }

        public async System.Threading.Tasks.Task<QuickReplySendResult> SendReplyToTargetAsync(
            string text,
            string expectedPlatform,
            string expectedSelf,
            string expectedPeer,
            int? expectedReplyRevision = null,
            bool translate = true)
        {
            // Marshals the whole send onto the UI thread, keeping every argument.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                return await Dispatcher.UIThread.InvokeAsync(() =>
                    SendReplyToTargetAsync(text, expectedPlatform, expectedSelf, expectedPeer, expectedReplyRevision, translate));
            }
            // Translates or prepares the text first. A preparation failure returns its own code
            // and message without touching the browser.
            var prepared = await TranslateOutgoingDraftAsync(text, expectedReplyRevision, translate);
            if (!prepared.Success)
            {
                return QuickReplySendResult.Failed(prepared.Code, prepared.Message);
            }
            text = prepared.Text;

            var browser = OperationsBrowser;
            var target = await GetReplyTargetAsync();
            // Re-reads the reply target after translation. If preparation forbids dispatch, the
            // browser is gone, or the target no longer matches the expected platform, self and
            // peer, the send is cancelled as "target-changed".
            if (!prepared.CanDispatch || browser == null || target?.Matches(expectedPlatform, expectedSelf, expectedPeer) != true)
            {
                return QuickReplySendResult.Failed("target-changed", "好友或登录账号已变化，已取消发送。");
            }
            // A fresh id in "N" format (32 hex digits, no hyphens) links the start call to the
            // later reads of its result.
            var requestId = Guid.NewGuid().ToString("N");
            var dispatched = false;
            try
            {
                // Marked before the start script runs. Once the start has been attempted, a
                // failure is reported as "unknown" rather than "failed", because the message may
                // already have gone out.
                dispatched = true;
                var started = await browser.RunJavaScriptAsync<bool>(
                        CustomerOperationsScriptContract.Start(requestId, target, text))
                    .WaitAsync(TimeSpan.FromSeconds(3));
                // The page script refuses a new start while an earlier reply is in progress.
                if (!started)
                {
                    return QuickReplySendResult.Failed("busy", "上一条回复尚未完成，请稍候。");
                }
                // Polls up to 40 times with a 250 ms pause, at least ten seconds of waiting. It
                // stops early if the session ends or the web view is replaced.
                for (var attempt = 0; attempt < 40; attempt++)
                {
                    if (!IsLanguageSessionCurrent() || browser != OperationsBrowser)
                    {
                        break;
                    }
                    var envelope = await browser.RunJavaScriptAsync<OperationsEnvelope>(
                            CustomerOperationsScriptContract.Read(requestId))
                        .WaitAsync(TimeSpan.FromSeconds(2));
                    // Only a "done" envelope with a result ends the loop. Any other status keeps
                    // polling.
                    if (envelope?.Status == "done" && envelope.Result != null)
                    {
                        return envelope.Result;
                    }
                    await Task.Delay(250);
                }
            }
            catch
            {
            }
            // Reached after a timeout, an exception or exhausted polling. The caller is told to
            // check the chat instead of resending.
            return new QuickReplySendResult
            {
                Success = false,
                Status = dispatched ? "unknown" : "failed",
                Code = "result-unconfirmed",
                Message = "结果待核实，请查看聊天记录；不会自动重发。"
            };
        }

        #region 营销活动连接层
        /// <summary>
        /// Computed from the collection, so its change is raised by hand after the suggestions are
        /// rebuilt.
        /// </summary>
        public bool HasActivityReplySuggestions => ActivityReplySuggestions.Count > 0;

        public void HandleIncomingEngagement(string incomingText)
        {
            if (string.IsNullOrWhiteSpace(incomingText))
            {
                return;
            }
            // Uses the page id as the conversation key when it has text, and falls back to ChatId
            // otherwise.
            var conversationId = string.IsNullOrWhiteSpace(getPageId()) ? ChatId : getPageId();
            var isGroup = IsGroupConversation();
            // Incoming messages are registered for groups too. Groups then stop before reply
            // suggestions and language detection.
            RegisterIncomingMessage(conversationId, isGroup, ChatTitle, DateTime.UtcNow, TimeSpan.FromMinutes(5));
            if (isGroup)
            {
                return;
            }
            // 进行中活动按来信推荐回复，显示在回复框上方
            var replies = _engagementActivityService.ListActivities(false)
                .Where(activity => activity.activity_status == ActivityStatus.Running)
                .SelectMany(activity => _engagementActivityService.RecommendQuickReplies(activity.activity_id, incomingText))
                .ToList();
            // The replies are built on the calling thread, and the bound collection and lookup are
            // replaced on the UI thread. Both are cleared first, so only suggestions for the
            // latest message remain.
            Dispatcher.UIThread.Post(() =>
            {
                ActivityReplySuggestions.Clear();
                _activityReplyById.Clear();
                foreach (var reply in replies)
                {
                    ActivityReplySuggestions.Add(reply);
                    _activityReplyById[reply.reply_id] = reply;
                }
                OnPropertyChanged(nameof(HasActivityReplySuggestions));
            });
            // Only a non-empty language code updates the friend's language evaluation.
            var detectedLanguage = DetectIncomingLanguage(incomingText);
            if (!string.IsNullOrWhiteSpace(detectedLanguage))
            {
                EvaluateFriendLanguage(conversationId, detectedLanguage, false);
            }
        }

        public async Task<bool> SendActivityReplyAsync(long replyId)
        {
            // Only replies from the latest suggestion set can be sent, and unknown ids return
            // false.
            if (!_activityReplyById.TryGetValue(replyId, out var reply))
            {
                return false;
            }
            // ConfigureAwait(false) means the usage recording and handled marking below may run
            // off the UI thread.
            var sent = await SendActivityTextAsync(reply.reply_text).ConfigureAwait(false);
            if (sent)
            {
                // Usage is recorded and the conversation marked handled only when the send
                // succeeded, keyed the same way as HandleIncomingEngagement.
                var conversationId = string.IsNullOrWhiteSpace(getPageId()) ? ChatId : getPageId();
                _engagementActivityService.RecordQuickReplyUsage(new ActivityQuickReplyUsageInfo
                {
                    activity_id = reply.activity_id,
                    reply_id = reply.reply_id,
                    contact_key = conversationId,
                    matched_keyword = reply.reply_keywords,
                    used_at = DateTime.Now,
                    sent_at = DateTime.Now
                });
                MarkConversationHandled(conversationId);
            }
            return sent;
        }

        private async Task<bool> SendActivityTextAsync(string text)
        {
            // Blank activity text is never sent.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return await SendFastMessageAsync(text, null, true).ConfigureAwait(false);
        }

        /// <summary>
        /// True when the page id contains "g.us" in any letter case. A null page id counts as
        /// empty.
        /// </summary>
        private bool IsGroupConversation()
            => (getPageId() ?? string.Empty).Contains("@g.us", StringComparison.OrdinalIgnoreCase) ||
               (getPageId() ?? string.Empty).Contains("g.us", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Detects a language name and maps it to a code through the language list. A blank
        /// detection or any exception gives an empty string.
        /// </summary>
        private static string DetectIncomingLanguage(string text)
        {
            try
            {
                var detected = new LangIdHelper().detect(text);
                return string.IsNullOrWhiteSpace(detected)
                    ? string.Empty
                    : new LangListHelper().getLangCode(detected);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Checked in the order WhatsApp, Telegram, LINE, so the first matching flag decides the
        /// label.
        /// </summary>
        private string LeadBridgePlatform => IsWhatsAppCommentPlatform ? "WA" : IsTelegramCommentPlatform ? "TG" : IsLineCommentPlatform ? "LINE" : "unsupported";

        /// <summary>
        /// Writes a diagnostic record in which identifiers appear only as LeadDiagnostics.Tag
        /// values and the message text only as presence and length. Directions other than incoming,
        /// outgoing or activity are written as "unknown".
        /// </summary>
        private void WriteLeadBridgeMessage(string stage, string reason, CustomerFollowUpMessageEvent? message = null, string? expectedAccount = null)
            => LeadDiagnostics.Write(stage, new
            {
                source = "chat-host",
                reason,
                platform = LeadBridgePlatform,
                adapter = IsTelegramCommentPlatform ? IsTelegramKCommentPlatform ? "webK" : "webA" : string.Empty,
                chat_tag = LeadDiagnostics.Tag(ChatId),
                current_session = IsLanguageSessionCurrent(),
                account_tag = LeadDiagnostics.Tag(message?.PlatformAccountKey),
                expected_tag = LeadDiagnostics.Tag(expectedAccount),
                has_account = !string.IsNullOrWhiteSpace(message?.PlatformAccountKey),
                contact_tag = LeadDiagnostics.Tag(message?.ContactId),
                has_contact = !string.IsNullOrWhiteSpace(message?.ContactId),
                message_tag = LeadDiagnostics.Tag(message?.MessageId),
                has_message = !string.IsNullOrWhiteSpace(message?.MessageId),
                message_time = message?.MessageTimeUtc,
                direction = message?.Direction is "incoming" or "outgoing" or "activity" ? message.Direction : "unknown",
                has_content = !string.IsNullOrWhiteSpace(message?.Text),
                content_length = message?.Text?.Length ?? 0,
                group = message?.IsGroup,
                baseline = message?.IsBaseline,
                synthetic = message?.IsSynthetic,
                has_self = !string.IsNullOrWhiteSpace(message?.SelfDisplayName)
            });
        /// <summary>
        /// Snapshot counterpart of WriteLeadBridgeMessage. It records tagged ids, capture time,
        /// completeness and item count.
        /// </summary>
        private void WriteLeadBridgeSnapshot(string stage, string reason, CustomerFriendSnapshot? snapshot = null, string? expectedAccount = null) => LeadDiagnostics.Write(stage, new
        {
            source = "chat-host",
            reason,
            platform = LeadBridgePlatform,
            chat_tag = LeadDiagnostics.Tag(ChatId),
            current_session = IsLanguageSessionCurrent(),
            account_tag = LeadDiagnostics.Tag(snapshot?.PlatformAccountKey),
            expected_tag = LeadDiagnostics.Tag(expectedAccount),
            snapshot_tag = LeadDiagnostics.Tag(snapshot?.SnapshotId),
            snapshot_time = snapshot?.CapturedUtc,
            complete = snapshot?.Complete,
            item_count = snapshot?.Items?.Count,
            has_self = !string.IsNullOrWhiteSpace(snapshot?.SelfDisplayName)
        });
        public async System.Threading.Tasks.Task<bool> reportCustomerFriendSnapshotAsync(string json)
        {
            // Snapshots are accepted only in a current session on Telegram or WhatsApp. Every
            // rejection path writes a diagnostic with its reason.
            if (!IsLanguageSessionCurrent() || !(IsTelegramCommentPlatform || IsWhatsAppCommentPlatform))
            {
                WriteLeadBridgeSnapshot("bridge.snapshot.rejected", !IsLanguageSessionCurrent() ? "session_not_current" : "unsupported_platform");
                return false;
            }
            CustomerFriendSnapshot? snapshot;
            try
            {
                // Property names are matched case-insensitively. Malformed JSON is rejected
                // instead of thrown.
                snapshot = System.Text.Json.JsonSerializer.Deserialize<CustomerFriendSnapshot>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (System.Text.Json.JsonException)
            {
                WriteLeadBridgeSnapshot("bridge.snapshot.rejected", "invalid_json");
                return false;
            }
            if (snapshot == null || snapshot.Platform is not ("TG" or "telegram" or "WA" or "whatsapp") || snapshot.Items == null || snapshot.Items.Count > 500)
            {
                // The reason reports the first failing check in order: null, missing items, more
                // than 500 items, then an unknown platform name.
                WriteLeadBridgeSnapshot("bridge.snapshot.rejected", snapshot == null ? "null_snapshot" : snapshot.Items == null ? "items_missing" : snapshot.Items.Count > 500 ? "item_limit" : "snapshot_platform_invalid", snapshot);
                return false;
            }
            WriteLeadBridgeSnapshot("bridge.snapshot.received", "parsed", snapshot);
            // The expected account comes from the page that is actually loaded: the WhatsApp
            // account key, or the operations script's self identity for Telegram.
            var expectedAccount = snapshot.Platform is "WA" or "whatsapp"
                ? await ReadWhatsAppAccountKeyAsync()
                : await ReadOperationsSelfAsync();
            // The snapshot's account key must equal the identity read from the page. An empty
            // identity is rejected as "self_identity_unavailable", and a session change during the
            // reads is rejected as well.
            if (expectedAccount != snapshot.PlatformAccountKey || !IsLanguageSessionCurrent())
            {
                WriteLeadBridgeSnapshot("bridge.snapshot.rejected", !IsLanguageSessionCurrent() ? "session_changed_during_identity_check" : string.IsNullOrWhiteSpace(expectedAccount) ? "self_identity_unavailable" : "self_identity_mismatch", snapshot, expectedAccount);
                return false;
            }
            try
            {
                var accepted = await ZenraTix.Models.Lead.LeadCounterService.Current.ApplyFriendSnapshotAsync(snapshot);
                WriteLeadBridgeSnapshot("bridge.snapshot.result", accepted ? "accepted" : "counter_rejected", snapshot, expectedAccount);
                return accepted;
            }
            catch (Exception error)
            {
                // Only the exception type name is logged, and the method returns false instead of
                // rethrowing.
                LeadDiagnostics.Write("bridge.snapshot.failed", new { source = "chat-host", platform = LeadBridgePlatform, chat_tag = LeadDiagnostics.Tag(ChatId), snapshot_tag = LeadDiagnostics.Tag(snapshot.SnapshotId), error = error.GetType().Name });
                QiLog.warn("Local friend snapshot processing failed (" + error.GetType().Name + ").");
                return false;
            }
        }

        public string getCommentInfoWithDisplayName(string userCode, string displayName)
        {
            // ChatId must parse to a positive long. Otherwise, or outside a current session, a
            // failure JSON is returned.
            if (!IsLanguageSessionCurrent() || !long.TryParse(ChatId, out var chatId) || chatId <= 0)
            {
                return "{\"success\":false}";
            }
            var helper = new ZenraTix.Models.Comment.CommentHelper();
            if (IsWhatsAppCommentPlatform)
            {
                // For WhatsApp the legacy comment JSON is read by native account key, and
                // displayName is not stored.
                return helper.getWhatsAppLegacyCommentJson(_languageUserId, chatId, userCode, getWhatsAppNativeAccountKey());
            }
            // Telegram needs a valid Telegram user code. LINE also needs a valid user code and
            // LINE comment support.
            if ((IsTelegramCommentPlatform && TelegramCommentIdentity.IsUserCode(userCode))
                || (IsLineCommentPlatform && LineCommentIdentity.IsUserCode(userCode) && getLineCommentSupport()))
            {
                // Stores the latest display name before reading, so the returned JSON includes it.
                helper.updateDisplayName(_languageUserId, userCode, chatId, displayName);
                return helper.getCommentJson(_languageUserId, userCode, chatId);
            }
            return "{\"success\":false}";
        }
        #endregion

        #region  Settings
        public bool IsIndependentTranslationEnabled
        {
            get => _isIndependentTranslationEnabled;
            set
            {
                // Setting the same value does nothing, so IndependentTranslationChanged runs only
                // on a real change.
                if (_isIndependentTranslationEnabled == value) return;
                _isIndependentTranslationEnabled = value;
                OnPropertyChanged(nameof(IsIndependentTranslationEnabled));
                IndependentTranslationChanged();
            }
        }

        /// <summary>
        /// Restores the last committed switch value. The version bump means a change task started
        /// with the previous number no longer matches.
        /// </summary>
        private void CancelIndependentTranslationValidationForLanguageRefresh()
        {
            _independentTranslationChangeVersion++;
            // While the loading counter is above zero, IndependentTranslationChanged returns
            // early, so this restore starts no new change.
            _independentTranslationLoading++;
            try
            {
                IsIndependentTranslationEnabled = _committedIndependentTranslationEnabled;
            }
            finally
            {
                _independentTranslationLoading--;
            }
        }

        private void ApplyIndependentTranslationBinding(ChatPageLangInfo info)
        {
            _independentTranslationChangeVersion++;
            _independentTranslationLoading++;
            try
            {
                // Independent translation stays off unless per-chat settings are allowed. The
                // resulting value becomes the committed one.
                IsIndependentTranslationEnabled = IsAllowSingleSet && info.independentEnabled;
                _committedIndependentTranslationEnabled = IsIndependentTranslationEnabled;
                // The draft languages fill the editable selectors, while selflang and targetlang
                // become the effective translation pair.
                SelfLang = info.draftSelfLang;
                TargetLang = info.draftTargetLang;
                SetEffectiveTranslationLanguages(info.selflang, info.targetlang);
            }
            finally
            {
                _independentTranslationLoading--;
            }
        }

        private void SetEffectiveTranslationLanguages(string? self, string? target)
        {
            // Nothing changes when the pair is unchanged, so the revisions and pending translation
            // requests are left alone.
            if (_selfRealLang == self && _targetRealLang == target) return;
            _selfRealLang = self;
            _targetRealLang = target;
            // Bumping the page revision makes translations such as getTransMessage return "ERR002"
            // if they started before this change. The settings revision is incremented atomically.
            _pageLanguageTranslationRevision++;
            Interlocked.Increment(ref _translationSettingsRevision);
            _archivePolicyState?.InvalidateTranslationRequests();
            this.buildBottomInfo();
        }



        //独立翻译开关发生变化
        private void IndependentTranslationChanged()
        {
            // Ignores changes made during binding or a platform switch, when per-chat settings are
            // not allowed, or when the session is stale.
            if (_independentTranslationLoading > 0 || _suppressPlatformChangeEvent || !IsAllowSingleSet || !IsLanguageSessionCurrent())
            {
                return;
            }
            // Each real change gets a new version, and the resulting task is kept in a field.
            var version = ++_independentTranslationChangeVersion;
            _independentTranslationChangeTask = ApplyIndependentTranslationChangeAsync(version);
        }
        #endregion
    }
}
