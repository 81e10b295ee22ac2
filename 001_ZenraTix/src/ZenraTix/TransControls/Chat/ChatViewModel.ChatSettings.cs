/*
 * Runs the chat view's quick-reply sending, loads the stored per-chat settings, fills the
 * translation platform and language pickers, and bridges the archive policy, comment editors and
 * tab badge to the chat page. loadData copies the stored chat record into bindable properties and
 * starts a background account lookup. RefreshLanguageDataAsync fetches lists off the UI thread,
 * then applies them on the UI thread through ApplyLanguageList and PreserveTranslationSelection.
 * Async paths and page-facing calls check IsLanguageSessionCurrent and drop results once the
 * session user or session version has changed. Archive settings are persisted first, then the
 * policy state is updated, then the chat web view is asked to reload its policy.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SukiUI.Toasts;
using Avalonia.Media.Imaging;
using Avalonia;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenraTix.Models;
using System.Threading.Tasks;
using ZenraTix.Models.Api.ChatSet;
using ZenraTix.Models.Api.Platform;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Comment;
using ZenraTix.Models.Trans;
using Material.Icons;
using Quaretia.Shared.Comments;
using System.Collections.Concurrent;
namespace ZenraTix.TransControls.Chat
{
    /// <summary>
    /// 设置聊天翻译弹层
    /// </summary>
    public partial class ChatViewModel : ViewModels.ViewModelBase
    {
        #region 快捷发送  ==============================================

        /// <summary>
        /// Moves the quick-send list forward one page and rebuilds its items. When the current page
        /// is already the last, it shows a dialog instead and the page stays unchanged. For
        /// example, current page 3 of 3 gives nextPage 4, which exceeds 3, so only the dialog
        /// appears.
        /// </summary>
        [RelayCommand]
        private async Task SendListNextEvent()
        {
            int nextPage = _fastsendCurrPage + 1;
            if (nextPage <= _fastsendTotalPage)
            {
                _fastsendCurrPage = nextPage;
                buildFastSendItem();
            }
            else
            {
                // The dialog needs a SukiWindow owner; if the view is not hosted in one, reaching
                // the last page does nothing visible.
                var window = _currView.FindAncestorOfType<SukiUI.Controls.SukiWindow>();
                if (window != null)
                {
                    await ZenraTix.TransControls.Message.TrMessageBoxWindow.ShowDialog(window, "已到最后一页", false);
                }
            }
        }

        /// <summary>
        /// Sends one quick reply at a time and reports plain success or failure to the caller. A
        /// call made while another send is still in flight returns false at once without sending.
        /// </summary>
        private async Task<bool> SendFastMessageAsync(
            string messageTxt,
            int? expectedReplyRevision = null,
            bool translate = true)
        {
            if (IsFastReplySending)
            {
                return false;
            }

            // The flag is raised before the first await, so a second call arriving during the
            // await is rejected. The finally block lowers it again even if the send throws.
            IsFastReplySending = true;
            try
            {
                var result = await SendFastMessageResultAsync(messageTxt, expectedReplyRevision, translate);
                if (!result.Success)
                {
                    // Every failure puts its message in the assistant status. Only the "failed"
                    // status also raises a toast, so other non-success statuses update the status
                    // text silently.
                    ReplyAssistantStatus = result.Message;
                    if (result.Status == "failed")
                    {
                        var popContent = string.IsNullOrWhiteSpace(result.Message)
                            ? "发送未完成，请检查聊天页面。"
                            : result.Message;
                        ToastManager.CreateToast()
                            .WithTitle("快捷回复")
                            .WithContent(popContent)
                            .Dismiss()
                            .After(TimeSpan.FromSeconds(4), true)
                            .Queue();
                    }
                    return false;
                }

                return true;
            }
            finally
            {
                IsFastReplySending = false;
            }
        }

        /// <summary>
        /// Works in two stages. First the draft is prepared, and possibly translated, against the
        /// expected reply revision. A preparation failure returns its own code and message
        /// unchanged. Only a successful preparation reaches the browser send. Any exception in
        /// either stage is logged and turned into a "send-error" result, so callers receive a
        /// result rather than an exception.
        /// </summary>
        private async Task<QuickReplySendResult> SendFastMessageResultAsync(
            string text,
            int? expectedReplyRevision,
            bool translate,
            string? draftLanguage = null,
            Action<string>? reportStage = null)
        {
            try
            {
                var preparedResult = await TranslateOutgoingDraftAsync(
                    text,
                    expectedReplyRevision,
                    translate,
                    draftLanguage);
                if (!preparedResult.Success)
                {
                    return QuickReplySendResult.Failed(preparedResult.Code, preparedResult.Message);
                }

                // The optional stage callback fires only after preparation succeeded, so a draft
                // that failed to prepare never reports the sending stage.
                reportStage?.Invoke("正在发送…");
                return await SendPreparedBrowserTextAsync(preparedResult);
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Quick reply failed");
                var popContent = "发送未完成，请检查聊天页面。";
                return QuickReplySendResult.Failed(
                    "send-error",
                    popContent);
            }
        }

        /// <summary>
        /// Does not send anything. It looks up the saved phrase by id, puts its text and language
        /// into the reply draft, and opens the reply panel so the user can confirm the recipient
        /// first. A phrase with empty text leaves the draft and panel untouched. The method
        /// completes synchronously.
        /// </summary>
        public Task FastSendDoubleTappedAsync(Int64 id)
        {
            var fastHelper = getFastMessageHelper();
            var info = fastHelper.getInfo(id);
            var txtText = info.message_text;
            if (!string.IsNullOrEmpty(txtText))
            {
                TakeOverReply();
                SetReplyDraft(
                    txtText,
                    info.message_language,
                    moveCaretToEnd: false);
                SetReplyPanelOpen(true);
                ReplyAssistantStatus = "已填入本地话术草稿 · 确认好友后发送";
            }
            return Task.CompletedTask;
        }
        #endregion ================



        /// <summary>
        /// Fetches account details for the given account and applies them on the UI thread. The
        /// session and account are checked before the request and again after it returns, so a
        /// reply for an account that is no longer selected, or for a stale session, is dropped.
        /// Failures are only logged, which leaves the previous account info in place.
        /// </summary>
        private async Task setAccountInfo(string accountId)
        {
            if (!IsLanguageSessionCurrent() || _accountId != accountId) return;

            try
            {
                var memberApi = new MemberApi();
                MemberClientAccountInfoResponse res = await memberApi.getMemberAccountInfo(
                    _languageUserId,
                    accountId);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsLanguageSessionCurrent() && _accountId == accountId && res.success)
                    {
                        _accountInfo = res.info;
                        // The platform code from the account record replaces the one loadData
                        // copied from the chat record.
                        PlatformCode = _accountInfo.platcode;
                        // 重新设置下
                        buildBottomInfo();
                    }
                });
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "[ChatView] refresh account info failed");
            }
        }

        // 获取当前用户id
        public string getUserId()
        {
            // Reads the currently active user, not the session user id captured for language data.
            // The two can differ after an account switch.
            var curruser = getCurruser();
            return curruser.getActiveCurrUser().curruser_uid;
        }

        /// <summary>
        /// Re-reads the stored chat record and refreshes only the title, the two colours and the
        /// language-pair label, then reapplies the page language settings for the current page.
        /// Unlike loadData it leaves SelfLang, TargetLang, the account and the proxy fields
        /// untouched. Nothing happens when ChatId is empty or the lookup fails.
        /// </summary>
        public async Task resetPubInfo()
        {
            var id = this.ChatId;
            if (!string.IsNullOrEmpty(id))
            {
                var chatsetHelper = getChatsetHelper();
                var res = chatsetHelper.getChatSetInfo(id);
                if (res.success)
                {
                    ChatTitle = res.info.chatset_title;
                    SelfLangColor = res.info.chatset_selfcolor;
                    TargetLangColor = res.info.chatset_targetcolor;
                    // The label joins the display texts of the self and target language codes with
                    // a hyphen.
                    TransLangInfo = getLangHelper().getLangTxt(res.info.chatset_selflang) + "-" + getLangHelper().getLangTxt(res.info.chatset_targetlang);
                    await resetPageLangSet(_pageId);
                }
            }
        }

        #region 数据初始化部分 load data--------------------  
        /// <summary>
        /// Copies the stored chat settings into the bindable properties for this chat. It does
        /// nothing when ChatId is empty or the record cannot be read.
        /// </summary>
        private void loadData()
        {
            var id = this.ChatId;
            if (!string.IsNullOrEmpty(id))
            {
                var chatsetHelper = getChatsetHelper();
                var res = chatsetHelper.getChatSetInfo(id);
                if (res.success)
                {
                    ChatTitle = res.info.chatset_title;
                    // A missing chat type becomes an empty string so later comparisons and the
                    // archive state never receive null.
                    _chatType = res.info.chatset_type ?? string.Empty;
                    IsCustom = res.info.chatset_iscustom;
                    // _chatType is a plain field whose assignment raises no notification, so the
                    // platform-dependent computed properties are announced by hand here.
                    OnPropertyChanged(nameof(SupportsComments));
                    OnPropertyChanged(nameof(IsTelegramCommentPlatform));
                    OnPropertyChanged(nameof(IsLineCommentPlatform));
                    OnPropertyChanged(nameof(IsQuickReplyPlatform));
                    IsTransOpen = res.info.chatset_isopen;
                    IsGroupTransOpen = res.info.chatset_isgrouptrans;
                    IsCommentOpen = res.info.chatset_iscomment;
                    TranslateArchived = res.info.chatset_archive_trans;
                    NotifyArchived = res.info.chatset_archive_notify;
                    // The archive policy state takes copies of the session user, chat id, type,
                    // support flag and both archive flags. It must be built after
                    // TranslateArchived and NotifyArchived are assigned above.
                    _archivePolicyState = new Quaretia.Shared.Comments.ArchiveChatPolicyState(
                        _languageUserId,
                        ChatId,
                        _chatType,
                        SupportsArchiveSettings,
                        TranslateArchived,
                        NotifyArchived);
                    OnPropertyChanged(nameof(SupportsArchiveSettings));
                    AccountId = res.info.chatset_accountid;

                    // The account lookup runs in the background and is not awaited. The platform
                    // code set on the next line is provisional until setAccountInfo applies the
                    // account record.
                    _ = Task.Run(async () => { await setAccountInfo(AccountId); });
                    PlatformCode = res.info.chatset_platform;
                    // The stored language codes are also kept in separate fields.
                    // ApplyLanguageList may clear SelfLang or TargetLang to empty when a code is
                    // missing from the list, while getSelfLang and getTargetLang keep returning
                    // the stored values.
                    _selfRealLang = res.info.chatset_selflang;
                    _targetRealLang = res.info.chatset_targetlang;
                    SelfLang = res.info.chatset_selflang;
                    SelfLangColor = res.info.chatset_selfcolor;
                    TargetLang = res.info.chatset_targetlang;
                    TargetLangColor = res.info.chatset_targetcolor;
                    TransLangInfo = getLangHelper().getLangTxt(SelfLang) + "-" + getLangHelper().getLangTxt(TargetLang);
                    IsProxy = res.info.chatset_isproxy;
                    // A second copy of the stored proxy flag, kept apart from the bindable
                    // IsProxy.
                    _isRealProxy = res.info.chatset_isproxy;
                    ProxyType = res.info.chatset_proxytype;
                    ProxyHost = res.info.chatset_proxyhost;
                    ProxyPort = res.info.chatset_proxyport;
                    ProxyUsername = res.info.chatset_proxyusername;
                    ProxyPassword = res.info.chatset_proxypassword;

                    // Compares the raw stored type rather than the normalised _chatType. IsWsShow
                    // is only ever set true here, never reset.
                    if(res.info.chatset_type == "whatsapp")
                    {
                        IsWsShow = true;
                    }
                }
            }
        }
        /// <summary>
        /// Builds one platform option per distinct non-blank account id, labelled with the first
        /// matching item's platform. For example, items (A,"X"), (A,"Y"), (B,"Z") give options
        /// A:"X" and B:"Z". An uninitialised platform list yields no options.
        /// </summary>
        private void initPlatformCombo()
        {
            var list = TransPlatformListObj.IsInit == true ? TransPlatformListObj.items : new();
            var options = list
                .Where(item => !string.IsNullOrWhiteSpace(item.accountid))
                .GroupBy(item => item.accountid)
                .Select(group => new ComboOption
                {
                    Value = group.Key,
                    Text = group.First().platform
                })
                .ToList();

            // Keeps the current account selectable even when the list lacks it. The label falls
            // back to the account id when the account info has no platform name.
            if (!string.IsNullOrWhiteSpace(_accountId) && !options.Any(item => item.Value == _accountId))
            {
                options.Add(new ComboOption
                {
                    Value = _accountId,
                    Text = string.IsNullOrWhiteSpace(_accountInfo.platform) ? _accountId : _accountInfo.platform
                });
            }
            
            PreserveTranslationSelection(() => PlatformItems = options);
        }
        /// <summary>
        /// Uses only the cached language list for the current account and makes no request. With a
        /// blank account id the options are left as they are.
        /// </summary>
        private void initLangCombo()
        {
                                          
            if (!string.IsNullOrWhiteSpace(_accountId))
            {
                var memberPlatformHelper = getPlatformHelper();
                ApplyLanguageList(memberPlatformHelper.getCachedMemberPlatformLangList(new GetMemberPlatformLangRequest
                {
                    accountid = _accountId
                }));
            }
        }

        /// <summary>
        /// Replaces the language options for the current account with the codes from a response. A
        /// failed response for an account whose list is already shown is ignored. A failed response
        /// for any other account yields an empty list.
        /// </summary>
        private void ApplyLanguageList(GetMemberPlatformLangResponse response)
        {
            var accountId = _accountId;
            var isSuccessfulList = response.success && response.items != null;

            // A later partial failure must retain the list last confirmed for this account.
            if (!isSuccessfulList && _languageOptionsAccountId == accountId && ComboLangItems.Count > 0)
            {
                return;
            }

            // Drops blank codes and code "1000", then keeps one option per code with the first
            // item's text. For example, codes "en","en","1000" become a single "en" option.
            var options = (isSuccessfulList ? response.items! : new List<MemberPlatformLangInfo>())
                    .Where(item => !string.IsNullOrWhiteSpace(item.code) && item.code != "1000") // Skip Auto
                    .GroupBy(item => item.code)
                    .Select(group => new ComboOption
                    {
                        Value = group.Key,
                        Text = group.First().text
                    })
                    .ToList();

            // Pending independent-translation validation is cancelled when the list now belongs to
            // a different account, or when a successful list no longer contains either selected
            // language.
            if (_languageOptionsAccountId != accountId ||
                (isSuccessfulList && (!options.Any(item => item.Value == SelfLang) ||
                    !options.Any(item => item.Value == TargetLang))))
            {
                CancelIndependentTranslationValidationForLanguageRefresh();
            }

            PreserveTranslationSelection(() => ComboLangItems = options);
            // Only a confirmed list may clear selections it does not offer. The counter is raised
            // around these assignments and lowered in finally, so it returns to its previous value
            // even if a setter throws.
            if (isSuccessfulList)
            {
                _independentTranslationLoading++;
                try
                {
                    if (!options.Any(item => item.Value == SelfLang))
                    {
                        SelfLang = string.Empty;
                    }
                    if (!options.Any(item => item.Value == TargetLang))
                    {
                        TargetLang = string.Empty;
                    }
                }
                finally
                {
                    _independentTranslationLoading--;
                }
            }
            // Records which account the shown list belongs to; both the failure guard and the
            // cancel check compare against it.
            _languageOptionsAccountId = accountId;
        }

        /// <summary>Repopulating item sources must not disable an already-selected value.</summary>
        private void PreserveTranslationSelection(Action update)
        {
            // Snapshots the account and both languages, suppresses platform-change handling, runs
            // the update, then writes the snapshot back. This keeps new item sources from clearing
            // or changing a selection. The account goes back through the field plus a manual
            // notification so the property setter's logic does not run. Restoring the earlier
            // suppress flag, rather than false, leaves suppression on for callers that had already
            // enabled it.
            var accountId = _accountId;
            var selfLanguage = SelfLang;
            var targetLanguage = TargetLang;
            var wasSuppressingPlatformChange = _suppressPlatformChangeEvent;
            _suppressPlatformChangeEvent = true;
            try
            {
                update();
                _accountId = accountId;
                OnPropertyChanged(nameof(AccountId));
                SelfLang = selfLanguage;
                TargetLang = targetLanguage;
            }
            finally
            {
                _suppressPlatformChangeEvent = wasSuppressingPlatformChange;
            }
        }

        private bool IsLanguageSessionCurrent()
        {
            // True only when a session user id is set, the global language session version still
            // matches the one captured here, and the active user is that same user. A missing
            // active user makes it false.
            return !string.IsNullOrWhiteSpace(_languageUserId) &&
                PlatformHelper.LanguageSessionVersion == _languageSessionVersion &&
                getCurruser().getActiveCurrUser()?.curruser_uid == _languageUserId;
        }

        /// <summary>
        /// Reloads language data for the account selected at call time. A background task
        /// optionally refreshes the platform list, then fetches the language list. That fetch is
        /// tagged with the session user and version, so stale data can be recognised. The results
        /// are applied on the UI thread, and optional feedback about the platform refresh is shown
        /// afterwards.
        /// </summary>
        public async Task RefreshLanguageDataAsync(
            bool forceRefresh = false,
            bool refreshPlatforms = false,
            bool showRefreshFeedback = false)
        {
            var accountId = _accountId;
            if (!IsLanguageSessionCurrent()) return;
            var platformsRefreshed = false;
            try
            {
                var result = await Task.Run(async () =>
                {
                    if (!IsLanguageSessionCurrent())
                    {
                        return new GetMemberPlatformLangResponse();
                    }

                    var helper = new PlatformHelper();
                    if (refreshPlatforms)
                    {
                        // This flag is written inside the background task and read after the
                        // await, once the task has completed.
                        platformsRefreshed = await helper.resetPlatformList(forceRefresh);
                    }

                    if (!IsLanguageSessionCurrent() || string.IsNullOrWhiteSpace(accountId))
                    {
                        return new GetMemberPlatformLangResponse();
                    }

                    return helper.getMemberPlatformLangList(new GetMemberPlatformLangRequest
                    {
                        accountid = accountId
                    }, forceRefresh, _languageUserId, _languageSessionVersion);
                });

                // The account or session may have changed during the background fetch; in that
                // case nothing is applied.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!IsLanguageSessionCurrent() || _accountId != accountId) return;
                    if (refreshPlatforms) initPlatformCombo();
                    ApplyLanguageList(result);

                    var chatSetHelper = getChatsetHelper();
                    // The label is rebuilt from the stored chat record, not from the current
                    // SelfLang and TargetLang, which may have just been cleared.
                    var chatSetResponse = chatSetHelper.getChatSetInfo(ChatId);
                    if (chatSetResponse.success)
                    {
                        TransLangInfo = getLangHelper().getLangTxt(chatSetResponse.info.chatset_selflang) + "-" +
                            getLangHelper().getLangTxt(chatSetResponse.info.chatset_targetlang);
                    }
                    buildBottomInfo();
                });
            }
            catch (Exception ex)
            {
                // Any failure in fetching or applying counts as a failed platform refresh for the
                // feedback below.
                platformsRefreshed = false;
                QiLog.error(ex, "[ChatView] refresh language data failed");
            }

            // Feedback appears only when a platform refresh was requested and the same session and
            // account are still showing.
            if (showRefreshFeedback && refreshPlatforms &&
                IsLanguageSessionCurrent() && _accountId == accountId)
            {
                var message = platformsRefreshed
                    ? "翻译接口刷新成功。"
                    : "翻译接口刷新失败，请稍后重试。";
                await _currView.ShowSettingsValidationAsync(message);
            }
        }

        // Compatibility name for older call sites.
        private void RefreshPlatformDataInBackground(bool forceRefresh = false)
        {
            // Starts a full platform and language refresh without awaiting it. Fetch errors are
            // caught and logged inside RefreshLanguageDataAsync.
            _ = RefreshLanguageDataAsync(forceRefresh, refreshPlatforms: true);
        }

        #endregion

        public string getAccountId()
        {
            return _accountId;
        }

        public string getPlatform()
        {
            return PlatformCode;
        }


        [RelayCommand]
        private void ShowPopupSendEvent()
        {
            // Toggles against the shared GlobalState flag rather than a per-chat value.
            SetReplyPanelOpen(!GlobalState.IsChatBottomOpen);
        }

        public bool getIsTranOpen()
        {
            return IsTransOpen;
        }

        public bool getGroupTransStatus()
        {
            return IsGroupTransOpen;
        }

        /// <summary>
        /// Serialises the archive policy for the chat page. The group and read-time flags are true
        /// only when the session is current, archive settings are supported and the snapshot says
        /// so. The revision falls back to 1 when no policy state exists. For example, a stale
        /// session always reports hasGroup, translateWhenRead and notifyWhenRead as false, while
        /// translate still mirrors IsTransOpen.
        /// </summary>
        public string getArchivePolicy()
        {
            var isCurrent = IsLanguageSessionCurrent();
            var snapshot = _archivePolicyState?.Snapshot();
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                hasGroup = isCurrent && SupportsArchiveSettings && snapshot?.IsGroup == true,
                translate = IsTransOpen,
                sequence = Volatile.Read(ref _translationSettingsRevision),
                translateWhenRead = isCurrent && SupportsArchiveSettings && snapshot?.TranslateArchived == true,
                notifyWhenRead = isCurrent && SupportsArchiveSettings && snapshot?.NotifyArchived == true,
                revision = snapshot?.Revision ?? 1
            });
        }

        /// <summary>
        /// Translation must be on. Chats without archive settings always allow legacy translation.
        /// Otherwise the session must be current and the policy state must allow it for this page,
        /// and a missing state allows it.
        /// </summary>
        public bool allowsArchiveLegacyTranslation()
        {
            if (!IsTransOpen) return false;
            return !SupportsArchiveSettings || (IsLanguageSessionCurrent() &&
                (_archivePolicyState?.AllowsLegacyTranslation(_pageId) ?? true));
        }

        /// <summary>
        /// Accepts a count only when archive settings are supported, the session is current, the
        /// count is not negative, and the revision matches the current snapshot. A missing policy
        /// state never matches, so its counts are dropped. The count is stored with the current UTC
        /// time; zero clears the tab text.
        /// </summary>
        public void setArchiveUnreadCount(int count, int revision)
        {
            if (!SupportsArchiveSettings ||
                !IsLanguageSessionCurrent() ||
                count < 0 ||
                _archivePolicyState?.Snapshot().Revision != revision)
            {
                return;
            }
            _archiveUnreadCount.Store(count, DateTimeOffset.UtcNow);
            setTabTipsText(count > 0 ? count.ToString() : string.Empty);
        }

        private void clearArchiveUnreadCount()
        {
            _archiveUnreadCount.Clear();
        }

        /// <summary>
        /// Passes the text through unchanged for chats without archive settings. A stale session
        /// clears the stored count and also passes the text through. Otherwise the stored count
        /// decides the text, given the original and the current UTC time.
        /// </summary>
        private string filterArchiveUnreadCount(string original)
        {
            if (!SupportsArchiveSettings) return original;
            if (!IsLanguageSessionCurrent())
            {
                _archiveUnreadCount.Clear();
                return original;
            }
            return _archiveUnreadCount.GetOrDefault(original, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Peer state is registered only while the session is current; without a policy state
        /// nothing happens.
        /// </summary>
        public void setArchivedChatState(string peerKey, string state)
        {
            if (IsLanguageSessionCurrent()) _archivePolicyState?.RegisterState(peerKey, state);
        }

        public bool setArchivePeerContext(string peerKey, string pageId)
        {
            // Binding fails, returning false, for a stale session or when no policy state exists.
            return IsLanguageSessionCurrent() &&
                (_archivePolicyState?.BindPeer(peerKey, pageId, _pageId) ?? false);
        }

        public ArchiveTranslationContext? captureLegacyArchiveTranslation()
        {
            // No context is captured while translation is off or the session is stale.
            if (!IsTransOpen || !IsLanguageSessionCurrent()) return null;
            return _archivePolicyState?.CaptureLegacy(_languageUserId, _pageId);
        }

        public ArchiveTranslationContext? captureArchiveTranslation(string peerKey, int revision)
        {
            if (!IsTransOpen || !IsLanguageSessionCurrent()) return null;
            return _archivePolicyState?.Capture(_languageUserId, _pageId, peerKey, revision);
        }

        public bool isArchiveTranslationCurrent(ArchiveTranslationContext? context)
        {
            // A context is current only while translation is on, the session is current and the
            // policy state accepts it for this user and page. A missing state rejects it.
            return IsTransOpen && IsLanguageSessionCurrent() && (_archivePolicyState?.IsCurrent(
                context, _languageUserId, _pageId) ?? false);
        }

        [RelayCommand]
        private void ArchiveTranslationChangeEvent() => saveArchiveSetting(true);

        [RelayCommand]
        private void ArchiveNotificationChangeEvent() => saveArchiveSetting(false);

        /// <summary>
        /// Saves one archive flag: true saves the translation flag, false saves the notification
        /// flag. It returns silently for unsupported chats, stale sessions, or a ChatId that is not
        /// a number. If saving throws or reports failure, the bound flag is reverted from the
        /// policy snapshot and a warning toast is shown. The policy state is updated only after a
        /// confirmed save.
        /// </summary>
        private void saveArchiveSetting(bool translation)
        {
            if (!SupportsArchiveSettings ||
                !IsLanguageSessionCurrent() ||
                !long.TryParse(ChatId, out var chatId)) return;
            bool saved;
            try
            {
                // Persist before reloading the browser so the refresh reads the chosen policy.
                saved = translation ?
                    getChatsetHelper().setArchiveTranslation(chatId, _languageUserId, TranslateArchived) :
                    getChatsetHelper().setArchiveNotification(chatId, _languageUserId, NotifyArchived);
            }
            catch (Exception ex)
            {
                // The bound property already holds the user's new choice, so it is set back to the
                // last saved value.
                restoreArchiveSetting(translation);
                QiLog.error(ex, "[Archive] Could not save window policy");
                showArchiveSettingFailure();
                return;
            }
            if (!saved)
            {
                restoreArchiveSetting(translation);
                showArchiveSettingFailure();
                return;
            }
            _archivePolicyState?.UpdateSettings(TranslateArchived, NotifyArchived);
            // Cached unread counts were stored under the previous settings and are dropped once
            // the policy changes.
            clearArchiveUnreadCount();
            try
            {
                // If the panel or its web view is absent, the null-conditional calls skip the page
                // refresh with no toast.
                var viewhost = _currView.Find<Decorator>("ChatViewPanel");
                var webview = (viewhost?.Child as TransControls.Browser.ChatWebView);
                webview?.RefreshArchivePolicy();
            }
            catch (Exception ex)
            {
                // The setting is already persisted at this point, so the warning asks only for a
                // page refresh, not a retry.
                QiLog.error(ex, "[Archive] Policy saved; page refresh will retry");
                ToastManager.CreateToast()
                    .OfType(NotificationType.Warning)
                    .WithTitle("归档设置")
                    .WithContent("设置已保存，请刷新聊天页面使设置生效。")
                    .Dismiss()
                    .After(TimeSpan.FromSeconds(5), true)
                    .Queue();
            }
        }

        private void showArchiveSettingFailure()
        {
            ToastManager.CreateToast()
                .OfType(NotificationType.Warning)
                .WithTitle("归档设置")
                .WithContent("设置保存失败，请重试。")
                .Dismiss()
                .After(TimeSpan.FromSeconds(5), true)
                .Queue();
        }

        private void restoreArchiveSetting(bool translation)
        {
            // With no policy state the flag reverts to false.
            var policy = _archivePolicyState?.Snapshot();
            if (translation) TranslateArchived = policy?.TranslateArchived == true;
            else NotifyArchived = policy?.NotifyArchived == true;
        }

        public bool getCommentIsOpen()
        {
            return IsCommentOpen;
        }

        public string getSelfLang()
        {
            return _selfRealLang;
        }

        public string getSelfLangColor()
        {
            // Colours longer than seven characters, such as "#RRGGBBAA" with nine, are converted
            // with HexToRgba. A seven-character "#RRGGBB" value is returned as stored.
            return SelfLangColor.Length > 7 ? QiUtil.HexToRgba(SelfLangColor) : SelfLangColor;
        }

        public string getTargetLang()
        {
            return _targetRealLang;
        }

        public string getTargetLangColor()
        {
            return TargetLangColor.Length > 7 ? QiUtil.HexToRgba(TargetLangColor) : TargetLangColor;
        }


        /// <summary>
        /// Chooses the comment editor by platform. WhatsApp opens its editor asynchronously without
        /// awaiting it. LINE goes through the LINE path with an empty display name. On other
        /// platforms, codes reserved for LINE are ignored and any remaining code opens the generic
        /// editor. The window is shown only when a SukiWindow owner is found.
        /// </summary>
        public void setCommentInfo(string userCode)
        {
            if (IsWhatsAppCommentPlatform)
            {
                _ = OpenWhatsAppLegacyCommentEditorAsync(userCode);
                return;
            }
            if (IsLineCommentPlatform)
            {
                setLineCommentInfo(userCode, string.Empty);
                return;
            }
            if (LineCommentIdentity.IsReservedCode(userCode)) return;
            var win = new CommentEditWindow(this, ChatId, userCode);
            var parentWindow = _currView.FindAncestorOfType<SukiUI.Controls.SukiWindow>();
            if (parentWindow != null)
            {
                win.Show(parentWindow);
            }
        }

        /// <summary>Open the comment editor for a Telegram user.</summary>
        public void setTelegramCommentInfo(string userCode, string displayName)
        {
            // Both the platform and the user-code format must match; otherwise no editor opens.
            if (!IsTelegramCommentPlatform || !TelegramCommentIdentity.IsUserCode(userCode)) return;
            var win = new CommentEditWindow(this, ChatId, userCode, displayName);
            var parentWindow = _currView.FindAncestorOfType<SukiUI.Controls.SukiWindow>();
            if (parentWindow != null)
            {
                win.Show(parentWindow);
            }
        }

        public bool getLineCommentSupport()
        {
            // LINE comments need the LINE platform, a current session and a chat id that parses to
            // a positive number.
            return IsLineCommentPlatform && IsLanguageSessionCurrent() && long.TryParse(ChatId, out var chatId) && chatId > 0;
        }

        public bool isLineCommentContextCurrent(string userCode, string chatId, string userId)
        {
            // Also rejects a request whose chat id or user id differs from this view model's, so a
            // request tied to another chat or user is refused.
            return getLineCommentSupport() && LineCommentIdentity.IsUserCode(userCode) &&
                ChatId == chatId && _languageUserId == userId;
        }

        public void setLineCommentInfo(string userCode, string displayName)
        {
            if (!getLineCommentSupport() || !LineCommentIdentity.IsUserCode(userCode)) return;
            var win = new CommentEditWindow(this, ChatId, userCode, displayName);
            var parentWindow = _currView.FindAncestorOfType<SukiUI.Controls.SukiWindow>();
            if (parentWindow != null)
            {
                win.Show(parentWindow);
            }
        }

        /// <summary>
        /// Returns comment data as a JSON string. Each rejected case returns a literal
        /// {"success":false}. The WhatsApp path reads legacy comments using the session user, the
        /// numeric chat id and the native account key.
        /// </summary>
        public string getCommentInfo(string userCode)
        {
            if (IsWhatsAppCommentPlatform)
            {
                if (!IsLanguageSessionCurrent() ||
                    !long.TryParse(ChatId, out var chatId))
                {
                    return "{\"success\":false}";
                }
                return new CommentHelper().getWhatsAppLegacyCommentJson(
                    _languageUserId,
                    chatId,
                    userCode,
                    getWhatsAppNativeAccountKey());
            }
            if (IsLineCommentPlatform)
            {
                if (!getLineCommentSupport() || !LineCommentIdentity.IsUserCode(userCode))
                {
                    return "{\"success\":false}";
                }
            }
            else if (LineCommentIdentity.IsReservedCode(userCode))
            {
                return "{\"success\":false}";
            }
            // LINE comments are keyed to the session user; other platforms use the active user's
            // uid.
            var userId = IsLineCommentPlatform
                ? _languageUserId
                : getCurruser().getActiveCurrUser().curruser_uid;

            var commentHelper = new CommentHelper();
            return commentHelper.getCommentJson(userId, userCode, long.Parse(ChatId));
        }

        public string getTipsText()
        {
            return _tipsText;
        }

        public void setTabTipsText(string tipsText)
        {
            // The text is trimmed, passed through the archive unread filter, and emptied when it
            // is a number zero or below. Non-numeric text passes through unchanged.
            var normalized = filterArchiveUnreadCount((tipsText ?? string.Empty).Trim());
            if (int.TryParse(normalized, out var count) && count <= 0) normalized = string.Empty;
            // The badge changes only when the text differs from the stored value. Counts above 99
            // display as "99+" while _tipsText keeps the full value, for example "150". The group
            // tip text is refreshed on every post, even when nothing changed.
            Dispatcher.UIThread.Post(() =>
            {
                if (!normalized.Equals(getTipsText()))
                {
                    _tipsText = normalized;
                    var badgeText = normalized;
                    if (!string.IsNullOrEmpty(badgeText) && int.TryParse(badgeText, out var badgeCount) && badgeCount > 99)
                    {
                        badgeText = "99+";
                    }
                    _currView.OnBadgeTextChanged?.Invoke(badgeText);
                }
                _groupVm.setGroupTipText();
            });
        }

        #region 单聊翻译设置相关--------------        


        [RelayCommand]
        private void SetChatPubLangEvent()
        {
            // Opens the per-chat translation settings window, owned by the hosting SukiWindow;
            // nothing opens without one.
            var win = new ChatsetPubWindow(ChatId, this);
            var parentWindow = _currView.FindAncestorOfType<SukiUI.Controls.SukiWindow>();
            if (parentWindow != null)
            {
                win.Show(parentWindow);
            }
        }
        #endregion------------

        #region 聊天语言设置--------------------    

        [RelayCommand]
        private void SetLangEvent(bool isShow = false)
        {
            // Delegates the language change to the independent translation handling.
            IndependentTranslationChanged();
        }

        #endregion
    }
}
