using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SukiUI.Toasts;
using Quaretia.Shared.QuickReplies;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Lead;
using ZenraTix.Models.QuickReplies;
using ZenraTix.Models.Trans;
using ZenraTix.ViewModels;
using Quaretia.Shared.Data;

namespace ZenraTix.TransControls.Chat;

public partial class ChatViewModel : ViewModelBase
{
    #region 会话页面与页面语言绑定

    // 当前会话(页面)ID
    public string getPageId()
    {
        return _pageId;
    }

    public void setPageId(string pageId)
    {
        _ = setPageIdAndWaitAsync(pageId);
    }

    /// <summary>WhatsApp 切换会话不等待语言绑定完成，翻译请求会自行等待绑定。</summary>
    public bool IsWhatsAppPageNavigation => _chatType == "whatsapp";

    public async Task setPageIdAndWaitAsync(string pageId)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            await Dispatcher.UIThread.InvokeAsync(() => setPageIdAndWaitAsync(pageId));
            return;
        }
        await bindPageLanguageAsync(pageId ?? string.Empty);
    }

    public Task setPageIdForNavigationAsync(string pageId)
    {
        Dispatcher.UIThread.Post(() => _ = bindPageLanguageAsync(pageId ?? string.Empty));
        return Task.CompletedTask;
    }

    private Task<bool> bindPageLanguageAsync(string pageId)
    {
        if (_pageLanguageBindingStarted && _pageId == pageId &&
            (_pageLanguageBindingReady || !_pageLanguageBindingTask.IsCompleted ||
             DateTimeOffset.UtcNow < _pageLanguageBindingRetryAfterUtc))
        {
            return _pageLanguageBindingTask;
        }
        if (_pageId != pageId)
        {
            _pageId = pageId;
            ResetReplySuggestionContext();
        }
        _pageLanguageBindingStarted = true;
        _pageLanguageBindingReady = false;
        var generation = ++_pageLanguageBindingGeneration;
        _pageLanguageBindingTask = loadPageLanguageBindingAsync(generation, pageId);
        return _pageLanguageBindingTask;
    }

    private async Task<bool> loadPageLanguageBindingAsync(int generation, string pageId)
    {
        try
        {
            await resetPageLangSet(pageId);
            if (generation != _pageLanguageBindingGeneration)
            {
                return false;
            }
            _pageLanguageBindingReady = IsLanguageSessionCurrent();
            return _pageLanguageBindingReady;
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "[ChatView] page language binding failed");
            if (generation == _pageLanguageBindingGeneration)
            {
                _pageLanguageBindingRetryAfterUtc = DateTimeOffset.UtcNow.AddSeconds(5);
            }
            return false;
        }
    }

    /// <summary>
    /// 读取会话(页面)的语言设置：独立翻译开启时使用会话语言，否则使用应用默认语言
    /// </summary>
    private async Task resetPageLangSet(string pageId)
    {
        var generation = _pageLanguageBindingGeneration;
        var userId = _languageUserId;
        var chatId = ChatId;
        var chatSetResponse = getChatsetHelper().getChatSetInfo(chatId);
        var globalSelf = chatSetResponse.success ? chatSetResponse.info.chatset_selflang : _selfRealLang;
        var globalTarget = chatSetResponse.success ? chatSetResponse.info.chatset_targetlang : _targetRealLang;
        var info = await Task.Run(() => getChatPageHelper().getPageLangInfo(userId, chatId, pageId, globalSelf, globalTarget));
        if (!isPageUserBindingCurrent(generation, pageId, userId))
        {
            return;
        }
        ApplyIndependentTranslationBinding(info);
    }

    public async Task<int?> waitForPageLanguageBindingRevisionAsync()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(waitForPageLanguageBindingRevisionAsync);
        }
        if (!IsLanguageSessionCurrent())
        {
            return null;
        }
        var binding = bindPageLanguageAsync(_pageId);
        if (!await binding || !IsLanguageSessionCurrent() || !_pageLanguageBindingReady)
        {
            return null;
        }
        return _pageLanguageTranslationRevision;
    }

    public bool isPageLanguageBindingCurrent(int revision)
    {
        return _pageLanguageBindingReady &&
            revision == Volatile.Read(ref _pageLanguageTranslationRevision) &&
            IsLanguageSessionCurrent();
    }

    private bool IsCurrentRevision(int? revision)
    {
        return revision.HasValue && isPageLanguageBindingCurrent(revision.Value);
    }

    private bool IsLanguageSnapshotCurrent(string context)
    {
        return IsLanguageSessionCurrent() && context == CaptureReplySendContext();
    }

    private bool IsChatSessionCurrent()
    {
        return IsLanguageSessionCurrent();
    }

    /// <summary>
    /// 保存会话独立翻译设置；保存期间设置再次变化时放弃本次结果
    /// </summary>
    private async Task ApplyIndependentTranslationChangeAsync(int version)
    {
        var userId = _languageUserId;
        var chatId = ChatId;
        var pageId = _pageId;
        var enabled = IsIndependentTranslationEnabled;
        var selfLang = SelfLang;
        var targetLang = TargetLang;
        if (string.IsNullOrWhiteSpace(pageId))
        {
            return;
        }
        if (enabled && (string.IsNullOrWhiteSpace(selfLang) || string.IsNullOrWhiteSpace(targetLang) || selfLang == targetLang))
        {
            await _currView.ShowSettingsValidationAsync("请为当前会话选择两种不同的翻译语言。");
            return;
        }
        bool saved;
        try
        {
            saved = await Task.Run(() => getChatPageHelper().savePageLangInfo(userId, chatId, pageId, enabled, selfLang, targetLang));
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "[ChatView] save independent translation failed");
            saved = false;
        }
        if (!isCommittedTranslationChangeCurrent(version, pageId, selfLang, targetLang))
        {
            return;
        }
        if (!saved)
        {
            await _currView.ShowSettingsValidationAsync("会话翻译设置保存失败，请重试。");
            return;
        }
        _committedIndependentTranslationEnabled = enabled;
        await resetPageLangSet(pageId);
    }

    #endregion

    /// <summary>回复框的外发翻译(与 PrepareOutgoingReplyResultAsync 相同，参数顺序不同)</summary>
    private Task<PreparedReplyResult> TranslateOutgoingDraftAsync(string draft, int? expectedReplyRevision, bool translate, string? draftLanguage = null) =>
        PrepareOutgoingReplyResultAsync(draft, expectedReplyRevision, draftLanguage, translate);

    public Task<bool> reportCustomerFollowUpEventAsync(string json) => HandleLeadBridgeMessageAsync(json);

    #region 线索采集(由 LeadCounterService 处理)

    public Task<string> getLeadCapturePlanAsync(string json)
    {
        if (!IsLanguageSessionCurrent() || LeadBridgePlatform == "unsupported" || !long.TryParse(ChatId, out var windowId))
        {
            return Task.FromResult("{\"enabled\":false}");
        }
        return LeadCounterService.Current.GetLeadCapturePlanAsync(windowId, LeadBridgePlatform, json);
    }

    public Task<bool> reportCustomerLeadCaptureAsync(string json)
    {
        if (!IsLanguageSessionCurrent() || LeadBridgePlatform == "unsupported" || !long.TryParse(ChatId, out var windowId))
        {
            return Task.FromResult(false);
        }
        return LeadCounterService.Current.ReportLeadCaptureAsync(windowId, LeadBridgePlatform, json);
    }

    public Task<bool> reportLeadCoverageAsync(string json)
    {
        if (!IsLanguageSessionCurrent() || LeadBridgePlatform == "unsupported" || !long.TryParse(ChatId, out var windowId))
        {
            return Task.FromResult(false);
        }
        return LeadCounterService.Current.ReportLeadCoverageAsync(windowId, LeadBridgePlatform, json);
    }

    #endregion

    #region 独立代理

    private ProxySettingsSnapshot CaptureProxySettings()
    {
        return new ProxySettingsSnapshot(
            IsProxy,
            string.IsNullOrWhiteSpace(ProxyType) ? "http" : ProxyType,
            (ProxyHost ?? string.Empty).Trim(),
            (ProxyPort ?? string.Empty).Trim(),
            (ProxyUsername ?? string.Empty).Trim(),
            ProxyPassword ?? string.Empty);
    }

    private void InitializeProxySettings()
    {
        _savedProxySettings = CaptureProxySettings();
        _proxySettingsReady = true;
    }

    private void RequestProxySettingsCommit()
    {
        if (!_proxySettingsReady || _suppressProxySettings)
        {
            return;
        }
        _ = CommitProxySettingsAsync();
    }

    /// <summary>
    /// 保存独立代理设置(开关、类型即时保存，地址等输入框在失去焦点或回车时保存)，保存后重新加载浏览器
    /// </summary>
    public async Task CommitProxySettingsAsync()
    {
        if (!_proxySettingsReady || _suppressProxySettings)
        {
            return;
        }
        if (_proxyCommitCompletion is not null)
        {
            _proxyCommitRequested = true;
            await _proxyCommitCompletion.Task;
            return;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _proxyCommitCompletion = completion;
        try
        {
            do
            {
                _proxyCommitRequested = false;
                await commitProxySettingsOnceAsync();
            }
            while (_proxyCommitRequested);
        }
        finally
        {
            _proxyCommitCompletion = null;
            completion.TrySetResult();
        }
    }

    private async Task commitProxySettingsOnceAsync()
    {
        var settings = CaptureProxySettings();
        if (settings == _savedProxySettings)
        {
            return;
        }
        if (settings.Enabled)
        {
            if (settings.Host.Length == 0 || settings.Port.Length == 0)
            {
                // 地址或端口尚未填写完整，等待继续输入
                return;
            }
            if (!int.TryParse(settings.Port, out var port) || port <= 0 || port > 65535)
            {
                await _currView.ShowSettingsValidationAsync("代理端口号必须是 1-65535 之间的数字。");
                return;
            }
        }
        var saveInfo = new ChatSetProxyObj
        {
            chatset_id = ChatId,
            chatset_isproxy = settings.Enabled,
            chatset_proxytype = settings.Type,
            chatset_proxyhost = settings.Host,
            chatset_proxyport = settings.Port,
            chatset_proxyusername = settings.Username,
            chatset_proxypassword = settings.Password
        };
        var response = await Task.Run(() => getChatsetHelper().saveChatSetProxyInfo(saveInfo));
        if (!response.success)
        {
            await _currView.ShowSettingsValidationAsync("代理设置保存失败：" + response.message);
            return;
        }
        _savedProxySettings = settings;
        _isRealProxy = settings.Enabled;
        buildBottomInfo();
        if (_hasLoadedChatView)
        {
            await reLoadChatView();
        }
    }

    /// <summary>
    /// 浏览器按代理启动结果更新独立代理是否实际生效
    /// </summary>
    public void setRealProxy(bool isRealProxy)
    {
        _isRealProxy = isRealProxy;
        buildBottomInfo();
    }

    #endregion

    #region 快捷回复面板

    public void SyncReplyPanelState()
    {
        _applyingGlobalReplyPanelState = true;
        try
        {
            IsReplyPanelOpen = GlobalState.IsChatBottomOpen;
        }
        finally
        {
            _applyingGlobalReplyPanelState = false;
        }
        UpdateReplyPanelPresentation();
    }

    /// <summary>草稿对应的话术语种；草稿被修改或会话切换后失效</summary>
    public string ReplyDraftLanguage =>
        _replyDraftLanguageText == OutSendMessage &&
        _replyDraftLanguageUserId == QuickReplyLibrary.UserId &&
        _replyDraftLanguageTarget == _replyBoundTarget
            ? _replyDraftLanguage
            : string.Empty;

    public bool CanPresentReplySuggestions => IsReplyPanelOpen && !IsFastReplySending;

    public bool HasReplyCandidates => CanPresentReplySuggestions && ReplySuggestionItems.Count > 0;

    public ReplySuggestionItem? SelectedReplySuggestion
    {
        get => _selectedReplySuggestion;
        set
        {
            if (ReferenceEquals(_selectedReplySuggestion, value))
            {
                return;
            }
            _selectedReplySuggestion = value;
            OnPropertyChanged(nameof(SelectedReplySuggestion));
            OnPropertyChanged(nameof(ReplySuggestionTitle));
            if (value is not null)
            {
                SelectReplyCandidate(value.Reply);
            }
        }
    }

    public string ReplySuggestionTitle => ReplySuggestionItems.Count == 0
        ? string.Empty
        : (_showingSlashSuggestions ? "快捷话术" : "推荐话术") + " · " + ReplySuggestionItems.Count + " 条";

    public string ReplyPanelButtonText => IsReplyPanelOpen ? "收起快捷回复" : "快捷回复";

    public string ReplySendButtonText => string.IsNullOrWhiteSpace(ReplySendProgress) ? "发送" : ReplySendProgress;

    public string ReplyInputPlaceholder => string.IsNullOrWhiteSpace(ReplySendProgress)
        ? "输入回复内容，Enter 翻译发送，Ctrl+Enter 发送原文，输入 / 调用快捷话术"
        : ReplySendProgress;

    public string ReplyAutoButtonText => IsSessionAutoReply ? "人工接管" : "自动回复";

    public string ReplyModeLabel => IsFastReplySending ? "发送中" : IsSessionAutoReply ? "自动回复" : "人工回复";

    public bool IsReplyInputFocused => _currView.OutSendTextBox?.IsFocused == true;

    public bool IsReplyInputComposing => _currView.IsReplyInputComposing;

    /// <summary>输入法是否正在组字(预编辑文本未上屏)</summary>
    public static bool IsReplyEditorComposing(TextBox? textBox)
    {
        return textBox?.GetVisualDescendants().OfType<TextPresenter>()
            .Any(presenter => !string.IsNullOrEmpty(presenter.GetValue(TextPresenter.PreeditTextProperty))) == true;
    }

    public bool IsCurrentSmartReplyPlatform =>
        !IsCustom && (IsWhatsAppCommentPlatform || IsTelegramCommentPlatform || IsLineCommentPlatform);

    /// <summary>支持智能回复建议的平台(WA、TG、LINE)</summary>
    private static bool SupportsRuntimeSmartReplyPlatform(string platform) =>
        platform is "WA" or "TG" or "LINE";

    /// <summary>支持会话自动回复的平台(仅 WA、TG)</summary>
    private static bool SupportsSessionAutoReplyPlatform(string platform) =>
        platform is "WA" or "TG";

    #endregion

    #region 营销活动

    private readonly Dictionary<string, DateTime> _incomingConversations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _promptedFriendLanguages = new(StringComparer.Ordinal);

    /// <summary>
    /// 记录收到好友消息的会话；同一会话在响应时间窗口内只计一次，私聊计入进行中活动的"incoming"统计
    /// </summary>
    private void RegisterIncomingMessage(string conversationId, bool isGroup, string title, DateTime receivedAtUtc, TimeSpan responseWindow)
    {
        lock (_incomingConversations)
        {
            if (_incomingConversations.TryGetValue(conversationId, out var since) && receivedAtUtc - since < responseWindow)
            {
                return;
            }
            _incomingConversations[conversationId] = receivedAtUtc;
        }
        if (isGroup)
        {
            return;
        }
        try
        {
            foreach (var activity in _engagementActivityService.ListActivities(false)
                         .Where(item => item.activity_status == ActivityStatus.Running))
            {
                _engagementActivityService.RecordEvent(activity.activity_id, "incoming", conversationId, 1, title);
            }
        }
        catch (Exception ex)
        {
            QiLog.warn("Activity incoming event was not recorded (" + ex.GetType().Name + ").");
        }
    }

    private void MarkConversationHandled(string conversationId)
    {
        lock (_incomingConversations)
        {
            _incomingConversations.Remove(conversationId);
        }
    }

    /// <summary>
    /// 好友使用的语言与当前对方语言不同时提示一次(同一会话同一语言只提示一次)
    /// </summary>
    private void EvaluateFriendLanguage(string conversationId, string detectedLanguage, bool force)
    {
        var targetLanguage = getTargetLang();
        if (string.IsNullOrWhiteSpace(targetLanguage) || detectedLanguage == targetLanguage)
        {
            return;
        }
        lock (_promptedFriendLanguages)
        {
            if (!force && _promptedFriendLanguages.TryGetValue(conversationId, out var prompted) && prompted == detectedLanguage)
            {
                return;
            }
            _promptedFriendLanguages[conversationId] = detectedLanguage;
        }
        Dispatcher.UIThread.Post(() =>
        {
            var langHelper = getLangHelper();
            ToastManager.CreateToast()
                .OfType(NotificationType.Information)
                .WithTitle("好友语言")
                .WithContent("好友可能在使用" + langHelper.getLangTxt(detectedLanguage) + "，当前对方语言为" +
                             langHelper.getLangTxt(targetLanguage) + "，可在右侧翻译设置中调整。")
                .Dismiss().After(TimeSpan.FromSeconds(5), true)
                .Dismiss().ByClicking()
                .Queue();
        });
    }

    #endregion
}
