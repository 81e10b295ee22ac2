/*
 * Reacts to customer-message observations from the embedded chat browser. It shows locally matched
 * quick-reply suggestions and, when session auto-reply is on for the bound target, reserves the
 * message in the quick-reply store, takes a reply lease, waits 1.5 seconds and sends the first
 * matched rule's reply. LINE observations take a separate path that only suggests and never sends.
 * Manual sends capture a serialized context snapshot and put the draft back on failure, keyed by
 * user, page, account and bound target. _replyObservationGate serializes observation handling, and
 * _replyControlRevision is the shared counter whose change cancels pending sends.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using SukiUI.Toasts;
using System.Text.Json;
using ZenraTix.Models;
using ZenraTix.Models.Comment;
using ZenraTix.Models.Lead;
using ZenraTix.Models.Notifications;
using ZenraTix.TransControls.Browser;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat
{
    public partial class ChatViewModel : ViewModelBase
    {
        public async Task HandleReplyObservationAsync(Quaretia.Shared.Browser.CustomerMessageObservation observation)
        {
            // Unsupported platforms return before the gate is taken. The suggestion context is
            // reset unless slash suggestions are on screen, so an open slash list is never wiped.
            if (!SupportsRuntimeSmartReplyPlatform(observation.Platform))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!_showingSlashSuggestions)
                    {
                        ResetReplySuggestionContext();
                    }
                });
                return;
            }
            // Synthetic incoming observations are dropped. Synthetic outgoing ones still pass so
            // they can close the current incoming round below.
            if (observation.IsSynthetic && !observation.Direction.Equals("outgoing", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Each return inside the try still reaches the finally at the end, which releases the
            // gate, so only one observation is processed at a time.
            await _replyObservationGate.WaitAsync();
            try
            {
                if (observation.Platform == "LINE")
                {
                    await HandleLineReplySuggestionAsync(observation);
                    return;
                }
                // The target is read from the chat currently shown, not from the observation.
                // Groups and unsupported platforms end the suggestion context here.
                var actual = await GetReplyTargetAsync();
                if (actual is null || actual.IsGroup || !SupportsRuntimeSmartReplyPlatform(actual.Platform))
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (!_showingSlashSuggestions)
                        {
                            ResetReplySuggestionContext();
                        }
                    });
                    return;
                }
                var target = new Quaretia.Shared.QuickReplies.ReplyTarget(actual.Platform, actual.PlatformAccountKey, actual.ContactId);
                if (!target.IsValid)
                {
                    return;
                }
                // The visible chat is bound before the observation is compared with it, so the
                // binding follows the screen even when the message came from another contact.
                await Dispatcher.UIThread.InvokeAsync(() => BindReplyTarget(target));
                if (!actual.Matches(observation.Platform, observation.PlatformAccountKey, observation.ContactId))
                {
                    return;
                }

                // An outgoing message ends the round: the gathered incoming messages and the
                // manual-draft flag are cleared. The reply is taken over only when no fast send
                // from this view model is running.
                if (observation.Direction.Equals("outgoing", StringComparison.OrdinalIgnoreCase))
                {
                    _smartIncomingMessages.Clear();
                    _smartIncomingMessageIds.Clear();
                    _manualReplyDraft = false;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (!_showingSlashSuggestions)
                        {
                            ClearReplyCandidates();
                        }
                    });
                    if (!IsFastReplySending)
                    {
                        await Dispatcher.UIThread.InvokeAsync(TakeOverReply);
                    }
                    return;
                }
                // Only reliable incoming messages with non-blank text go on to matching.
                if (!observation.IsReliableIncoming || string.IsNullOrWhiteSpace(observation.Text))
                {
                    return;
                }
                // userId is captured before matching, so the UI callback can tell if the user
                // switched while matching ran.
                var userId = ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId;
                var store = ZenraTix.Models.QuickReplies.QuickReplyLibrary.Open();
                var replies = store.List(userId);
                // matches come from this one message and drive auto-send. smartMatches come from
                // the gathered round of incoming messages and drive the suggestions shown. An
                // empty scope from AddSmartIncomingMessage skips round matching.
                var matches = Quaretia.Shared.QuickReplies.LocalReplyMatcher.Match(replies, store.Rules(userId), observation.Platform, observation.Text);
                var smartScope = AddSmartIncomingMessage(observation.MessageId, observation.Text);
                var smartMatches = IsSmartReplyEnabled && smartScope.Length > 0
                    ? MatchSmartReplyRound(replies, store.Rules(userId), observation.Platform)
                    : Array.Empty<Quaretia.Shared.QuickReplies.ReplyRuleMatch>();
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The UI thread checks again that user and bound target are unchanged before
                    // it shows anything from this observation.
                    if (userId != ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId || target != _replyBoundTarget || !CanPresentReplySuggestions)
                    {
                        return;
                    }
                    // Long messages are cut for display: a 1500-character text shows its first
                    // 1200 characters followed by an ellipsis.
                    LatestReplyMessage = observation.Text.Length > 1200 ? observation.Text[..1200] + "…" : observation.Text;
                    if (IsSmartReplyEnabled && !_showingSlashSuggestions && !_manualReplyDraft && CanPresentReplySuggestions)
                    {
                        // Several rules can point to the same reply, so candidates are
                        // de-duplicated by reply key.
                        SetReplyCandidates(smartMatches.Select(x => x.Reply).DistinctBy(x => x.Key));
                    }
                    else if (!_showingSlashSuggestions)
                    {
                        ClearReplyCandidates();
                    }
                    if (IsSmartReplyEnabled && ReplyCandidates.Count == 0)
                    {
                        ReplyAssistantStatus = IsSessionAutoReply ? "未命中规则 · 等待下一条新消息" : "未命中关键词 · 等待新的好友消息";
                    }
                });
                // Auto-send needs all of these: a platform that allows session auto-reply,
                // auto-reply switched on for this exact target and user, at least one rule match,
                // and no other fast send running.
                if (!SupportsSessionAutoReplyPlatform(target.Platform) || !IsSessionAutoReply || _autoReplyTarget != target || userId != _replyBoundUser || matches.Count == 0 || IsFastReplySending)
                {
                    return;
                }
                // The message time must not be earlier than when auto-reply was enabled, no more
                // than two minutes old, and no more than one minute ahead of now. A message
                // stamped three minutes ago is never auto-answered.
                if (observation.MessageTimeUtc < _autoReplySince || observation.MessageTimeUtc < DateTimeOffset.UtcNow.AddMinutes(-2) || observation.MessageTimeUtc > DateTimeOffset.UtcNow.AddMinutes(1))
                {
                    return;
                }
                // Only the first rule match is sent.
                var match = matches[0];
                // The revision snapshot lets any later change to _replyControlRevision, such as
                // the increment below, cancel this send after the delay.
                var revision = _replyControlRevision;
                // The store reserves the message id with the rule. When the reservation fails,
                // nothing is sent for this message.
                if (!store.TryReserve(userId, target, observation.MessageId, match.Rule, DateTime.UtcNow))
                {
                    return;
                }
                // Returns before the send leave this value, so Complete records the reservation as
                // cancelled.
                var finalState = "cancelled";
                try
                {
                    // Without the lease this device does not auto-send the message. A status
                    // message explains why.
                    if (!await LeadCounterService.Current.TryAcquireReplyLeaseAsync(target.Platform, target.SelfKey, target.PeerKey))
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => ReplyAssistantStatus = "其他设备正在处理或网络未就绪 · 本条未自动发送");
                        return;
                    }
                    await Dispatcher.UIThread.InvokeAsync(() => ReplyAssistantStatus = "规则已命中 · 1.5 秒后回复，可点击人工接管取消");
                    // The 1.5-second pause gives the operator time to take over. The checks after
                    // it detect a revision change, auto-reply being switched off or a user switch.
                    await Task.Delay(1500);
                    if (revision != _replyControlRevision || !IsSessionAutoReply || userId != ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId)
                    {
                        return;
                    }
                    // The chat on screen must still be the reserved target, or the reply would go
                    // into the wrong conversation.
                    var currentTarget = await GetReplyTargetAsync();
                    if (currentTarget?.Matches(target.Platform, target.SelfKey, target.PeerKey) != true)
                    {
                        return;
                    }

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        IsFastReplySending = true;
                        ReplyAssistantStatus = "正在发送本地规则回复…";
                    });
                    // Set to unknown before sending, so an exception during the send is recorded
                    // as unknown and not as cancelled.
                    finalState = "unknown";
                    ZenraTix.Models.ChatViewUtil.QuickReplySendResult result = await SendPreparedReplyAsync(
                        match.Reply.Text, target.Platform, target.SelfKey, target.PeerKey, revision);
                    // Only a successful result with status "submitted" counts as submitted, and
                    // status "failed" maps to failed. Any other result, even a successful one with
                    // another status, is unknown.
                    finalState = result.Success && result.Status == "submitted" ? "submitted" : result.Status == "failed" ? "failed" : "unknown";

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ReplyAssistantStatus = finalState == "submitted" ? "回复已提交 · 等待好友新消息" : finalState == "unknown" ? "结果待确认 · 已暂停自动回复，请查看聊天记录" : "发送未完成 · 已暂停自动回复";
                        // Any outcome except submitted switches session auto-reply off, unbinds
                        // the auto-reply target and bumps the revision, so no queued send goes
                        // ahead.
                        if (finalState != "submitted")
                        {
                            IsSessionAutoReply = false;
                            _autoReplyTarget = null;
                            Interlocked.Increment(ref _replyControlRevision);
                        }
                    });
                }
                finally
                {
                    // The nested finally resets IsFastReplySending even when Complete throws.
                    try
                    {
                        store.Complete(userId, target, observation.MessageId, finalState, DateTime.UtcNow);
                    }
                    finally
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => IsFastReplySending = false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception switches to manual take-over and sets a paused status, so
                // auto-reply does not carry on after an unknown error.
                QiLog.error(ex, "Local reply assistant failed");
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    TakeOverReply();
                    ReplyAssistantStatus = "回复未完成 · 已暂停，请查看聊天记录后人工处理";
                });
            }
            finally
            {
                _replyObservationGate.Release();
            }
        }

        /// <summary>
        /// Suggestion-only handling for LINE. It never reserves, leases or sends; it only updates
        /// candidates and status for the current LINE contact.
        /// </summary>
        private async Task HandleLineReplySuggestionAsync(Quaretia.Shared.Browser.CustomerMessageObservation observation)
        {
            // Requires LINE comment support, a user-code contact, the current account and a
            // direct, non-baseline, non-synthetic message.
            if (!IsLineCommentPlatform
                    || !getLineCommentSupport()
                    || !Quaretia.Shared.Comments.LineCommentIdentity.IsUserCode(observation.ContactId)
                    || observation.PlatformAccountKey != AccountId
                    || observation.IsGroup
                    || observation.IsBaseline
                    || observation.IsSynthetic)
            {
                return;
            }
            if (_lineSuggestionAccount != observation.PlatformAccountKey
                || _lineSuggestionContact != observation.ContactId)
            {
                // The reset blanks the tracked account and contact, so they are assigned only
                // after it has finished on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(ResetLineReplySuggestionContext);
                _lineSuggestionAccount = observation.PlatformAccountKey;
                _lineSuggestionContact = observation.ContactId;
            }

            // Unlike the main path, an outgoing LINE message only clears the round and candidates.
            // It leaves the manual-draft flag and take-over state alone.
            if (observation.Direction.Equals("outgoing", StringComparison.OrdinalIgnoreCase))
            {
                _smartIncomingMessages.Clear();
                _smartIncomingMessageIds.Clear();
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!_showingSlashSuggestions)
                    {
                        ClearReplyCandidates();
                    }
                });
                return;
            }
            if (!observation.IsReliableIncoming || string.IsNullOrWhiteSpace(observation.Text))
            {
                return;
            }

            var userId = ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId;
            var store = ZenraTix.Models.QuickReplies.QuickReplyLibrary.Open();
            var replies = store.List(userId);
            var rules = store.Rules(userId);
            // The platform is fixed to "LINE" here rather than taken from the observation.
            var matches = Quaretia.Shared.QuickReplies.LocalReplyMatcher.Match(replies, rules, "LINE", observation.Text);
            var smartScope = AddSmartIncomingMessage(observation.MessageId, observation.Text);
            var smartMatches = IsSmartReplyEnabled && smartScope.Length > 0 ? MatchSmartReplyRound(replies, rules, "LINE") : Array.Empty<Quaretia.Shared.QuickReplies.ReplyRuleMatch>();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (userId != ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId || !IsCurrentSmartReplyPlatform || !CanPresentReplySuggestions)
                {
                    return;
                }
                LatestReplyMessage = observation.Text.Length > 1200 ? observation.Text[..1200] + "…" : observation.Text;
                if (IsSmartReplyEnabled && !_manualReplyDraft && !_showingSlashSuggestions)
                {
                    SetReplyCandidates(smartMatches.Select(x => x.Reply).DistinctBy(x => x.Key));
                }
                else if (!_showingSlashSuggestions)
                {
                    ClearReplyCandidates();
                }
                // Even with no candidates, the status tells whether this single message matched a
                // rule or no keyword matched at all.
                if (ReplyCandidates.Count == 0)
                {
                    ReplyAssistantStatus = matches.Count == 0 ? "未命中关键词 · 等待新的 LINE 消息" : "已匹配 LINE 话术 · 等待智能回复建议";
                }
            });
        }

        /// <summary>
        /// If a target is bound, its draft is saved and the reply taken over before the binding is
        /// cleared, so the draft is kept under the old target.
        /// </summary>
        private void ResetLineReplySuggestionContext()
        {
            if (_replyBoundTarget is not null)
            {
                SaveBoundReplyDraft();
                TakeOverReply();
                _replyBoundTarget = null;
                _replyBoundUser = string.Empty;
            }
            _lineSuggestionAccount = string.Empty;
            _lineSuggestionContact = string.Empty;
            _smartIncomingMessages.Clear();
            _smartIncomingMessageIds.Clear();
            if (!_showingSlashSuggestions)
            {
                ClearReplyCandidates();
            }
            ReplyIdentity = "LINE · 本地智能回复建议（不自动发送）";
        }

        /// <summary>
        /// Order matters: the draft and its context are captured, the input is cleared and saved as
        /// empty, and only then is the text sent. On failure the text goes back to the session it
        /// came from.
        /// </summary>
        private async Task SendReplyDraftAsync(bool translate = true)
        {
            if (IsFastReplySending || string.IsNullOrWhiteSpace(OutSendMessage))
            {
                return;
            }
            // Suggestions are dismissed and the reply taken over first, so no suggestion or
            // auto-reply competes with this manual send.
            DismissReplySuggestions();
            TakeOverReply();
            var text = OutSendMessage;
            var language = ReplyDraftLanguage;
            var user = ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId;
            var page = getPageId();
            var account = getAccountId();
            var target = _replyBoundTarget;
            // A stored failed draft for this same key is removed, because this send replaces it.
            _failedReplyDrafts.Remove((user, page, account, target));
            var inputWasFocused = IsReplyInputFocused;
            var revision = _replyControlRevision;
            // The snapshot is compared again after the UI yield; any difference cancels the send.
            var context = CaptureReplySendContext();
            IsFastReplySending = true;
            ReplySendProgress = (translate && IsTransOpen) ? "正在翻译…" : "正在发送…";
            ReplyAssistantStatus = ReplySendProgress;
            // The input is cleared right away and the empty draft saved, so a second click cannot
            // send the same text again.
            SetReplyDraft(string.Empty, "");
            _manualReplyDraft = false;
            SaveBoundReplyDraft();
            var focusInput = false;
            try
            {
                // Yielding at background priority lets the cleared input and progress text render
                // before the send starts.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                var result = (!IsChatSessionCurrent() || context != CaptureReplySendContext())
                    ? ZenraTix.Models.ChatViewUtil.QuickReplySendResult.Failed("context-changed", "会话或发送设置已变化，已取消发送。")
                    : await SendFastMessageResultAsync(text, revision, translate, language, value => ReplySendProgress = value);
                // unknown 表示输入框可能已被清空但发送日志尚未确认；此时必须保留草稿，避免误判为失败后重复发送。
                var shouldRestore = !(result.Success || result.Status == "submitted" || string.Equals(result.Status, "unknown", StringComparison.OrdinalIgnoreCase));
                // Success, submitted or unknown all keep the input empty. Focus returns to the
                // input only when the session is still current.
                if (!shouldRestore)
                {
                    if (IsChatSessionCurrent())
                    {
                        ReplyAssistantStatus = string.Empty;
                        focusInput = true;
                    }
                    return;
                }
                var message = string.IsNullOrWhiteSpace(result.Message) ? "发送未完成，请检查聊天页面。" : result.Message;
                // Same session: the text and language go back into the input, marked as a manual
                // draft.
                if (IsChatSessionCurrent())
                {
                    SetReplyDraft(text, language);
                    _manualReplyDraft = true;
                    SaveBoundReplyDraft();
                    ReplyAssistantStatus = message;
                    focusInput = inputWasFocused;
                }
                else if (user != ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId || page != getPageId() || account != getAccountId() || target != _replyBoundTarget)
                {
                    if (target is not null && string.IsNullOrEmpty(_replyDrafts.GetValueOrDefault((user, target))))
                    {
                        _replyDrafts[(user, target)] = text;
                        _replyDraftLanguages[(user, target)] = (text, language);
                    }
                    _failedReplyDrafts[(user, page, account, target)] = (text, language);
                }
                // A toast shows the failure message for four seconds.
                FluentSukiToastBuilder.After(FluentSukiToastBuilder.Dismiss(FluentSukiToastBuilder.WithContent(FluentSukiToastBuilder.WithTitle(FluentSukiToastBuilder.CreateToast(ToastManager), "快捷回复"), message)), TimeSpan.FromSeconds(4), true).Queue();
            }
            finally
            {
                // Progress text and the sending flag are always reset. Focus is restored only when
                // a branch above asked for it.
                ReplySendProgress = string.Empty;
                IsFastReplySending = false;
                if (focusInput)
                {
                    _currView.FocusReplyInput(false);
                }
            }
        }

        // 恢复发送失败的草稿；会话已变化或输入框已有内容时不覆盖当前输入。
        private void RestoreFailedReplyDraft()
        {
            if (IsFastReplySending)
            {
                return;
            }
            var key = (ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId, getPageId(), getAccountId(), _replyBoundTarget);
            // The failed draft is removed even when a non-empty input then stops it from being
            // restored, so it is offered once only.
            if (!_failedReplyDrafts.Remove(key, out var failed))
            {
                return;
            }
            if (!string.IsNullOrEmpty(OutSendMessage))
            {
                return;
            }
            SetReplyDraft(failed.Item1, failed.Item2);
            _manualReplyDraft = true;
            SaveBoundReplyDraft();
            ReplyAssistantStatus = "发送未完成，已恢复原会话草稿。";
        }

        /// <summary>
        /// A stale revision fails at once. With a full target the work goes to
        /// SendReplyToTargetAsync; otherwise the draft is translated first and typed into the
        /// current chat browser.
        /// </summary>
        public async Task<ZenraTix.Models.ChatViewUtil.QuickReplySendResult> SendPreparedReplyAsync(string draft, string? expectedPlatform = null, string? expectedSelf = null, string? expectedPeer = null, int? expectedReplyRevision = null, bool translate = true)
        {
            if (expectedReplyRevision.HasValue && expectedReplyRevision.Value != _replyControlRevision)
            {
                return ZenraTix.Models.ChatViewUtil.QuickReplySendResult.Failed("draft-stale", "回复内容已变化，请重新发送。");
            }
            if (!string.IsNullOrWhiteSpace(expectedPlatform) && expectedSelf is not null && expectedPeer is not null)
            {
                return await SendReplyToTargetAsync(draft, expectedPlatform, expectedSelf, expectedPeer, expectedReplyRevision, translate).ConfigureAwait(false);
            }

            var prepared = await TranslateOutgoingDraftAsync(draft, expectedReplyRevision, translate).ConfigureAwait(false);
            if (!prepared.Success)
            {
                return ZenraTix.Models.ChatViewUtil.QuickReplySendResult.Failed(prepared.Code, prepared.Message);
            }
            // Translation can finish off the UI thread, so the browser step is marshalled through
            // SendPreparedBrowserTextAsync.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                return await Dispatcher.UIThread.InvokeAsync(() => SendPreparedBrowserTextAsync(prepared));
            }
            if (!prepared.CanDispatch)
            {
                return ZenraTix.Models.ChatViewUtil.QuickReplySendResult.Failed("context-changed", "会话或发送设置已变化，已取消发送。");
            }
            EnsureChatViewLoaded();
            // The chat browser is found as the child of the ChatViewPanel decorator. Any other
            // child, or none, fails as browser-unavailable.
            if (_currView.Find<Decorator>("ChatViewPanel")?.Child is not ChatWebView browser)
            {
                return ZenraTix.Models.ChatViewUtil.QuickReplySendResult.Failed("browser-unavailable", "聊天页面尚未就绪。");
            }
            return await browser.SendMessageTxtAsync(prepared.Text).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on the UI thread and repeats the dispatch check, view loading and browser lookup of
        /// the direct path.
        /// </summary>
        private async Task<ZenraTix.Models.ChatViewUtil.QuickReplySendResult> SendPreparedBrowserTextAsync(PreparedReplyResult prepared)
        {
            if (!prepared.CanDispatch)
            {
                return ZenraTix.Models.ChatViewUtil.QuickReplySendResult.Failed("context-changed", "会话或发送设置已变化，已取消发送。");
            }
            EnsureChatViewLoaded();
            if (_currView.Find<Decorator>("ChatViewPanel")?.Child is not ChatWebView browser)
            {
                return ZenraTix.Models.ChatViewUtil.QuickReplySendResult.Failed("browser-unavailable", "聊天页面尚未就绪。");
            }
            return await browser.SendMessageTxtAsync(prepared.Text).ConfigureAwait(false);
        }

        /// <summary>
        /// All fields go into one JSON string, and the anonymous type keeps their order, so
        /// comparing two snapshots as strings detects a change in any of them, such as switching
        /// translation or a new settings revision.
        /// </summary>
        private string CaptureReplySendContext()
        {
            return JsonSerializer.Serialize(new
            {
                user = ZenraTix.Models.QuickReplies.QuickReplyLibrary.UserId,
                chat = ChatId,
                page = getPageId(),
                account = getAccountId(),
                platform = getPlatform(),
                self = getSelfLang(),
                target = getTargetLang(),
                translate = IsTransOpen,
                settings = _translationSettingsRevision
            });
        }

        /// <summary>
        /// Trims whitespace, then every leading slash, then lower-cases: "  //Hello " becomes
        /// "hello". Spaces after the slashes stay, so " / ab" becomes " ab".
        /// </summary>
        private static string NormalizeShortcut(string? value)
        {
            return (value ?? string.Empty).Trim().TrimStart('/').ToLowerInvariant();
        }

        /// <summary>
        /// Returns an empty string when the language session is no longer current.
        /// </summary>
        public string? getWhatsAppNativeAccountKey()
        {
            return IsLanguageSessionCurrent() ? _whatsAppNativeAccountKey : string.Empty;
        }

        public bool IsWhatsAppCommentPlatform => !IsCustom && _chatType == "whatsapp";

        public bool isWhatsAppCommentContextCurrent(string chatId, string userId)
        {
            return IsWhatsAppCommentPlatform && IsLanguageSessionCurrent() && ChatId == chatId && _languageUserId == userId;
        }

        /// <summary>
        /// The context is checked before and after awaiting the live key, because the chat can
        /// change while the script runs.
        /// </summary>
        public async Task<bool> isWhatsAppCommentContextCurrentAsync(string chatId, string userId, Quaretia.Shared.Comments.WhatsAppCommentContext context)
        {
            if (!isWhatsAppCommentContextCurrent(chatId, userId) || !Quaretia.Shared.Comments.WhatsAppCommentIdentity.HasStableIdentity(context))
            {
                return false;
            }
            return await ReadWhatsAppAccountKeyAsync() == context.AccountKey && isWhatsAppCommentContextCurrent(chatId, userId);
        }

        /// <summary>
        /// Same double check as above, but for a bare account key instead of a full comment
        /// context.
        /// </summary>
        public async Task<bool> isWhatsAppLegacyContextCurrentAsync(string chatId, string userId, string accountKey)
        {
            if (!isWhatsAppCommentContextCurrent(chatId, userId) || !Quaretia.Shared.Comments.WhatsAppCommentIdentity.IsStableKey(accountKey))
            {
                return false;
            }
            return await ReadWhatsAppAccountKeyAsync() == accountKey && isWhatsAppCommentContextCurrent(chatId, userId);
        }

        /// <summary>
        /// Reads the live WhatsApp account key from the page. Returns null if the panel browser was
        /// swapped during the call, or if the script fails or takes longer than three seconds.
        /// </summary>
        private async Task<string?> ReadWhatsAppAccountKeyAsync()
        {
            var browser = _currView.Find<Decorator>("ChatViewPanel")?.Child as ChatWebView;
            if (browser is null) return null;
            try
            {
                // The script returns an empty string when the page identity API is missing.
                var key = await browser.RunJavaScriptAsync<string>("(() => { const api = window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__; return api && typeof api.accountKey === 'function' ? api.accountKey() : ''; })()")
                    .WaitAsync(TimeSpan.FromSeconds(3));
                return browser == _currView.Find<Decorator>("ChatViewPanel")?.Child as ChatWebView ? key : null;
            }
            catch (Exception ex)
            {
                QiLog.warn(ex, "WhatsApp 客户标注保存前的账号核验失败");
                return null;
            }
        }

        /// <summary>
        /// Accepts an empty key or a stable key of at most 256 characters, and needs ChatId to
        /// parse as a numeric window id. The key is stored and passed to the reminder service only
        /// when it equals the live key from the page.
        /// </summary>
        public async Task setWhatsAppAccountContext(string accountKey)
        {
            if (!IsWhatsAppCommentPlatform || !IsLanguageSessionCurrent()
                    || accountKey.Length > 256
                    || (accountKey.Length > 0 && !Quaretia.Shared.Comments.WhatsAppCommentIdentity.IsStableKey(accountKey))
                    || !long.TryParse(ChatId, out var windowId)) return;
            if (await ReadWhatsAppAccountKeyAsync() is not { } liveKey || liveKey != accountKey || !IsLanguageSessionCurrent()) return;
            _whatsAppNativeAccountKey = accountKey;
            CustomerFollowUpReminderService.Current.SetWindowPlatformAccount(windowId, accountKey);
        }

        /// <summary>
        /// Input over 8192 characters is rejected before parsing, and property names match
        /// case-insensitively. The result is kept only with a stable identity and a non-blank
        /// LegacyTitle; malformed JSON gives null.
        /// </summary>
        private Quaretia.Shared.Comments.WhatsAppCommentContext? ReadWhatsAppCommentContext(string json)
        {
            if (!IsWhatsAppCommentPlatform || !IsLanguageSessionCurrent()
                    || string.IsNullOrWhiteSpace(json) || json.Length > 8192) return null;
            try
            {
                var context = JsonSerializer.Deserialize<Quaretia.Shared.Comments.WhatsAppCommentContext>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return Quaretia.Shared.Comments.WhatsAppCommentIdentity.HasStableIdentity(context)
                        && !string.IsNullOrWhiteSpace(context!.LegacyTitle) ? context : null;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Any invalid context or non-numeric ChatId returns the fixed failure JSON instead of
        /// calling CommentHelper.
        /// </summary>
        public string getWhatsAppCommentInfo(string json)
        {
            var context = ReadWhatsAppCommentContext(json);
            if (context is null || !long.TryParse(ChatId, out var windowId)) return "{\"success\":false}";
            return new CommentHelper().getWhatsAppCommentJson(_languageUserId, windowId, context);
        }
    }
}
