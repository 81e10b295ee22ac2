/*
 * Holds the bindable state and logic for one chat page, which covers translation, group
 * translation, the per-page proxy, quick replies, archive and comment support, and the reply
 * assistant. The constructor first runs loadData with platform-change events muted. It then sets
 * up proxy settings, the platform and language combos, a background platform refresh, the status
 * bar, the paged quick-message grid and the quick-reply filter. The embedded chat browser is
 * created lazily by EnsureChatViewLoaded and re-initialized by reLoadChatView. Helper objects
 * start as null and are created on first use by the get* accessors. The quick-message grid is
 * paged from 1, 30 rows at a time.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Notifications;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using SukiUI.Controls;
using SukiUI.Toasts;
using Quaretia.Shared.Data;
using Quaretia.Shared.Comments;
using ZenraTix.Models;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Activity;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.Models.Data;
using ZenraTix.Models.FastMessage;
using ZenraTix.Models.Trans;
using ZenraTix.TransControls.Browser;
using ZenraTix.TransControls.Message;
using ZenraTix.ViewModels;
using Quaretia.Shared.QuickReplies;

namespace ZenraTix.TransControls.Chat;

/// <summary>
/// 聊天视图模型 - 负责聊天界面的数据和业务逻辑
/// </summary>
public partial class ChatViewModel : ZenraTix.ViewModels.ViewModelBase
{
    /// <summary>
    /// 为true是自定义模式：独立聊天窗口，不跟随主窗口
    /// </summary>
    [ObservableProperty]
    private bool _isCustom;

    [ObservableProperty]
    private bool _isWsShow;

    /// <summary>
    /// Each new page starts with the value in GlobalState.IsChatRightOpen at construction time.
    /// Later changes go through SetAndRaise, so bindings are notified.
    /// </summary>
    private bool _isChatRightOpen = GlobalState.IsChatRightOpen;
    public bool IsChatRightOpen
    {
        get => _isChatRightOpen;
        set => SetAndRaise(ref _isChatRightOpen, value);
    }

    /// <summary>是否支持归档设置</summary>
    public bool SupportsArchiveSettings =>
        !IsCustom && (_chatType == "whatsapp" || _chatType == "telegram_k" || _chatType == "telegram_a");

    /// <summary>是否支持备注</summary>
    public bool SupportsComments =>
        !IsCustom && (_chatType == "whatsapp" || _chatType == "telegram_k" || _chatType == "telegram_a" || _chatType == "line");

    /// <summary>
    /// True only for the "line" chat type, and never in custom mode.
    /// </summary>
    public bool IsLineCommentPlatform => !IsCustom && _chatType == "line";

    /// <summary>
    /// Covers both Telegram variants, "telegram_k" and "telegram_a". IsTelegramKCommentPlatform
    /// narrows this to the first one.
    /// </summary>
    public bool IsTelegramCommentPlatform =>
        !IsCustom && (_chatType == "telegram_k" || _chatType == "telegram_a");

    public bool IsTelegramKCommentPlatform => !IsCustom && _chatType == "telegram_k";

    /// <summary>
    /// Which chat types allow quick replies is decided by
    /// QuickReplyScriptInjectionValidator.Supports, not by a list kept here.
    /// </summary>
    public bool IsQuickReplyPlatform =>
        !IsCustom && QuickReplyScriptInjectionValidator.Supports(_chatType);

    [ObservableProperty]
    private bool _setShowDialog = true;

    // ========== ChatSims 属性 ==========

    [ObservableProperty]
    private string _outSendToolTip = "点此展开快捷回复功能";

    [ObservableProperty]
    private string _outSendMessage = string.Empty;

    [ObservableProperty]
    private MaterialIconKind _popupSendKind = (MaterialIconKind)1737;

    [ObservableProperty]
    private string _chatId = string.Empty;

    [ObservableProperty]
    private string _chatTitle = string.Empty;

    [ObservableProperty]
    private bool _isCommandShow = true;

    private string _chatType = string.Empty;
    /// <summary>
    /// This view model creates its own cache instance, so cached unread counts are not shared with
    /// other chat pages.
    /// </summary>
    private readonly ArchiveUnreadCountCache _archiveUnreadCount = new();

    [ObservableProperty]
    private bool _isTransOpen = true;

    [ObservableProperty]
    private string _platformCode = string.Empty;

    [ObservableProperty]
    private string _transLangInfo = string.Empty;

    // ========== ViewModel 属性 ==========

    [ObservableProperty]
    private string _bottomTransInfo = "翻译：关";

    [ObservableProperty]
    private string _bottomGroupInfo = "群组翻译：关";

    [ObservableProperty]
    private string _bottomProxyInfo = "独立代理：关";

    // ========== ChatTools 属性 ==========

    private string _tipsText = string.Empty;

    // ========== Account 属性 ==========

    private string _accountId = string.Empty;

    /// <summary>
    /// The setter raises no property-changed notification. A UI bound to AccountId is not told
    /// about changes made here.
    /// </summary>
    public string AccountId
    {
        get => _accountId;
        set
        {
            // Assigning the same id again returns early, so SetPlatformEvent does not run again.
            if (_accountId == value)
            {
                return;
            }

            _accountId = value;

            // While _suppressPlatformChangeEvent is true, as it is during loadData in the
            // constructor, the new id is stored but no platform event fires.
            if (!_suppressPlatformChangeEvent)
            {
                SetPlatformEvent();
            }
        }
    }

    // ========== BottomOpera 属性 ==========

    [ObservableProperty]
    private bool _isFastReplySending;

    /// <summary>群组翻译是否开启</summary>
    [ObservableProperty]
    private bool _isGroupTransOpen;

    [ObservableProperty]
    private bool _isCommentOpen;

    [ObservableProperty]
    private bool _isAllowSingleSet;

    /// <summary>是否设置了独立代理</summary>
    [ObservableProperty]
    private bool _isProxy;

    /// <summary>独立代理是否实际生效</summary>
    private bool _isRealProxy;

    /// <summary>
    /// 快捷消息列表
    /// </summary>
    public ObservableCollection<ZenraTix.Models.FastMessage.FastMessageItemInfo> FastSendItems { get; set; } = new();

    /// <summary>
    /// 自定义过滤函数（支持拼音和中文）
    /// </summary>
    public Func<string, IEnumerable<FastSendOutItem>>? CustomFilter { get; set; }

    /// <summary>
    /// 搜索关键词
    /// </summary>
    private string _searchKey = string.Empty;

    /// <summary>
    /// 分页页大小（固定每页30条）
    /// </summary>
    private int _fastsendPageSize = 30;

    /// <summary>
    /// 当前页码（从1开始，不从0开始）
    /// </summary>
    private int _fastsendCurrPage = 1;

    /// <summary>
    /// 总页数
    /// </summary>
    private int _fastsendTotalPage = 1;

    private int _fastsendCountItems;

    /// <summary>
    /// 分页信息（"当前页/总页数"，如"1/5"）
    /// </summary>
    [ObservableProperty]
    private string _fastsendPageInfo = "0 / 0 ";

    /// <summary>
    /// 平台项目列表
    /// </summary>
    [ObservableProperty]
    private List<ComboOption> _platformItems = [];

    /// <summary>
    /// 语言项目列表
    /// </summary>
    [ObservableProperty]
    private List<ComboOption> _comboLangItems = [];

    /// <summary>
    /// 自己语言代码
    /// </summary>
    [ObservableProperty]
    private string _selfLang = string.Empty;

    /// <summary>
    /// 有翻译增值权限的基础语言代码（供平台数据推送使用）
    /// </summary>
    private string _selfRealLang = string.Empty;

    /// <summary>
    /// 目标语言代码
    /// </summary>
    [ObservableProperty]
    private string _targetLang = string.Empty;

    /// <summary>
    /// 有翻译增值权限的基础目标语言代码
    /// </summary>
    private string _targetRealLang = string.Empty;

    /// <summary>
    /// 本地语言颜色
    /// </summary>
    [ObservableProperty]
    private string _selfLangColor = "#FF0000";

    /// <summary>
    /// 目标语言颜色
    /// </summary>
    [ObservableProperty]
    private string _targetLangColor = "#0000FF";

    // ========== ChatSetTerps 属性 ==========

    /// <summary>
    /// 独立代理类型列表
    /// </summary>
    [ObservableProperty]
    private List<ComboOption> _proxyTypeItems = new()
    {
        new ComboOption { Text = "http/https", Value = "http" },
        new ComboOption { Text = "socks5", Value = "socks5" }
    };

    /// <summary>
    /// 当前独立代理类型
    /// </summary>
    [ObservableProperty]
    private string _proxyType = "http";

    /// <summary>
    /// 当前独立代理域名或IP
    /// </summary>
    [ObservableProperty]
    private string _proxyHost = string.Empty;

    /// <summary>
    /// 当前独立代理端口
    /// </summary>
    [ObservableProperty]
    private string _proxyPort = string.Empty;

    /// <summary>
    /// 当前独立代理账号
    /// </summary>
    [ObservableProperty]
    private string _proxyUsername = string.Empty;

    /// <summary>
    /// 当前独立代理密码
    /// </summary>
    [ObservableProperty]
    private string _proxyPassword = string.Empty;

    // ========== Send 属性 ==========

    /// <summary>
    /// 快捷回复消息列表
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FastSendOutItem> _fastSendOutItems = new();

    private FastSendOutItem? _outSelectedItem;

    /// <summary>
    /// 当前选中的快捷回复：选中后填入发送框，随后清空选中状态
    /// </summary>
    public FastSendOutItem? OutSelectedItem
    {
        get => _outSelectedItem;
        set
        {
            // The field is set and notified before the text is copied. The view therefore sees the
            // selection first and then the filled-in send box.
            _outSelectedItem = value;
            OnPropertyChanged(nameof(OutSelectedItem));
            if (value is not null)
            {
                OutSendMessage = value.Text;
                // The clearing runs in a later UI-thread callback instead of inline. This lets the
                // current selection change finish, and it means the same item can be chosen again
                // later.
                Dispatcher.UIThread.Post(() =>
                {
                    // The clear only happens if no other item was selected in between. A newer
                    // selection is not wiped by a stale callback.
                    if (ReferenceEquals(_outSelectedItem, value))
                    {
                        _outSelectedItem = null;
                        OnPropertyChanged(nameof(OutSelectedItem));
                    }
                });
            }
        }
    }

    private string _pageId = string.Empty;
    private ZenraTix.Models.Api.Member.MemberClientAccountInfo _accountInfo = new();
    private string _languageOptionsAccountId = string.Empty;

    /// <summary>
    /// Stays true for roughly the first two seconds after construction. A thread-pool task started
    /// in the constructor sets it to false.
    /// </summary>
    private bool isInit = true;

    private string _messageCaptureStatus = "消息采集范围待确认";
    private readonly ActivityService _engagementActivityService = new();
    public ObservableCollection<ActivityQuickReplyInfo> ActivityReplySuggestions { get; } = [];
    /// <summary>
    /// Suggestions are indexed by their long id. An id added twice maps to a single entry.
    /// </summary>
    private readonly Dictionary<long, ActivityQuickReplyInfo> _activityReplyById = [];

    /// <summary>当前聊天室语言（0=本地语言,1=目标语言）</summary>
    private int _chatLangType = 0;

    private int _translationSettingsRevision;

    /// <summary>
    /// Starts as an already completed task, so awaiting it before any change has started returns at
    /// once.
    /// </summary>
    private Task _independentTranslationChangeTask = Task.CompletedTask;

    /// <summary>归档信息：归档翻译是否开启</summary>
    [ObservableProperty]
    private bool _translateArchived = false;

    /// <summary>归档信息：归档通知是否开启</summary>
    [ObservableProperty]
    private bool _notifyArchived = false;
    private Quaretia.Shared.Comments.ArchiveChatPolicyState _archivePolicyState = null!;

    /// <summary>群ID</summary>
    /// <remarks>用于判断是否为个人聊天，群组翻译功能不可用</remarks>
    private long _groupId;


    /// <summary>操作用户信息</summary>
    private Curruser _currUser = null!;

    /// <summary>聊天设置辅助类</summary>
    private ChatSetHelper _chatHelper = null!;

    /// <summary>聊天页面辅助类</summary>
    private ChatPageHelper _chatPageHelper = null!;

    /// <summary>平台辅助类</summary>
    private PlatformHelper _platformHelper = null!;

    /// <summary>语言列表辅助类</summary>
    private LangListHelper _langHelper = null!;

    /// <summary>
    /// 快捷消息辅助类
    /// </summary>
    private FastMessageHelper _fastHelper = null!;

    /// <summary>Trans 辅助类</summary>
    private TransHelper _transHelper = null!;

    /// <summary>
    /// 当前聊天视图
    /// </summary>
    private ChatView _currView = null!;

    /// <summary>
    /// 分组视图模型引用
    /// </summary>
    private ChatGroupViewModel _groupVm = null!;

    private string _pageLanguageUserId = string.Empty;

    /// <summary>打开页面时的当前用户ID</summary>
    private readonly string _languageUserId;
    /// <summary>打开页面时捕获的会话版本，用于丢弃用户切换后返回的过期语言绑定。</summary>
    private readonly long _languageSessionVersion;
    /// <summary>
    /// A public field assigned once in the constructor from the caller's toast manager. All toasts
    /// raised from this page go through it.
    /// </summary>
    public SukiUI.Toasts.ISukiToastManager ToastManager = null!;

    /// <summary>账号切换批量更新时屏蔽平台事件，避免清空页面与新建失控定时器</summary>
    private bool _suppressPlatformChangeEvent;
    /// <summary>页面是否是第一次加载:第一次不需要刷新</summary>
    private bool _hasLoadedChatView;

    /// <summary>页面是否启用了独立翻译设置（区别于群组翻译）</summary>
    private bool _isIndependentTranslationEnabled;

    /// <summary>底部栏展示的独立翻译已保存状态；Toggle 事件不能提前改变它。</summary>
    private bool _committedIndependentTranslationEnabled;

    private int _independentTranslationLoading;
    private int _independentTranslationChangeVersion;

    private int _pageLanguageBindingGeneration;
    private int _pageLanguageTranslationRevision;
    private bool _pageLanguageBindingStarted;
    private bool _pageLanguageBindingReady;
    /// <summary>
    /// Starts as a completed task with result false, so awaiting it before binding begins yields
    /// false.
    /// </summary>
    private Task<bool> _pageLanguageBindingTask = Task.FromResult(false);
    /// <summary>
    /// DateTimeOffset.MinValue is earlier than any real time, so the initial value sets no wait
    /// period.
    /// </summary>
    private DateTimeOffset _pageLanguageBindingRetryAfterUtc = DateTimeOffset.MinValue;

    private bool _proxySettingsReady;
    private bool _suppressProxySettings;
    private bool _proxyCommitRequested;
    private TaskCompletionSource? _proxyCommitCompletion;
    private ProxySettingsSnapshot? _savedProxySettings;

    [ObservableProperty] private string _replyIdentity = "正在读取当前会话；自动回复默认关闭";
    [ObservableProperty] private string _latestReplyMessage = "收到好友新消息后将在这里显示。";
    public ObservableCollection<LocalQuickReply> ReplyCandidates { get; } = [];
    public ObservableCollection<ReplySuggestionItem> ReplySuggestionItems { get; } = [];
    [ObservableProperty] private bool _isReplyPanelOpen;
    private bool _applyingGlobalReplyPanelState;
    [ObservableProperty] private bool _isSessionAutoReply;
    [ObservableProperty] private bool _isSmartReplyEnabled;
    [ObservableProperty] private string _replyAssistantStatus = "人工辅助 · 话术与规则只保存在本机";
    [ObservableProperty] private string _replySendProgress = string.Empty;
    [ObservableProperty] private string _replyLanguageFilter = string.Empty;
    private ReplySuggestionItem? _selectedReplySuggestion;
    /// <summary>
    /// Created with one slot and a maximum of one, so only one holder at a time can run the
    /// reply-observation section it guards.
    /// </summary>
    private readonly SemaphoreSlim _replyObservationGate = new(1, 1);
    private string _replyBoundUser = string.Empty;
    private ReplyTarget _replyBoundTarget;
    private ReplyTarget _autoReplyTarget;
    private DateTimeOffset _autoReplySince;
    private int _replyControlRevision;
    /// <summary>
    /// Drafts are keyed by user id and reply target, so the same target keeps a separate draft for
    /// each signed-in user.
    /// </summary>
    private readonly Dictionary<(string UserId, ReplyTarget Target), string> _replyDrafts = [];
    /// <summary>
    /// The key also includes the account and chat key. The stored hash makes it possible to tell
    /// whether a failed draft still matches the current text.
    /// </summary>
    private readonly Dictionary<(string UserId, string AccountId, string ChatKey, ReplyTarget Target), (string Hash, string Translated)> _failedReplyDrafts = [];
    private readonly Dictionary<(string UserId, ReplyTarget Target), (string Language, string Text)> _replyDraftLanguages = [];
    private string _replyDraftLanguage = string.Empty;
    private string _replyDraftLanguageText = string.Empty;
    private string _replyDraftLanguageUserId = string.Empty;
    private bool _settingReplyDraft;
    private ReplyTarget _replyDraftLanguageTarget;
    private readonly List<(string Text, string Language)> _smartIncomingMessages = [];
    /// <summary>
    /// Ordinal comparison means message ids must match exactly, case included, to count as
    /// duplicates.
    /// </summary>
    private readonly HashSet<string> _smartIncomingMessageIds = new(StringComparer.Ordinal);
    private CancellationTokenSource? _slashMatchCts;
    private SukiUI.Toasts.ISukiToast? _slashNoMatchToast;
    private bool _showingSlashSuggestions;
    private bool _manualReplyDraft;
    private bool _refreshingReplyTarget;
    private bool _openingWhatsAppAnnotation;
    private string _lineSuggestionAccount = string.Empty;
    private string _lineSuggestionContact = string.Empty;
    private string _whatsAppNativeAccountKey = string.Empty;

    /// <summary>
    /// 构造函数 - 初始化 ChatViewModel
    /// </summary>
    public ChatViewModel(ChatView currView, long groupId, string chatId, SukiUI.Toasts.ISukiToastManager toastManager, ChatGroupViewModel groupVm)
    {
        _currView = currView;
        _groupId = groupId;
        ChatId = chatId;
        ToastManager = toastManager;
        _groupVm = groupVm;
        // The user id and session version are captured once, here. If there is no active user the
        // id becomes an empty string.
        _languageUserId = getCurruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
        _languageSessionVersion = PlatformHelper.LanguageSessionVersion;

        // Set before loadData so that any AccountId assignment inside it stores the value without
        // calling SetPlatformEvent.
        _suppressPlatformChangeEvent = true;
        try
        {
            loadData();
        }
        finally
        {
            // Reset in finally, so the suppression ends even when loadData throws. Later AccountId
            // changes then raise platform events again.
            _suppressPlatformChangeEvent = false;
        }

        // These steps run after loadData, so the combos, status bar and quick-message list are
        // built from the account and language state it loaded.
        InitializeProxySettings();
        initPlatformCombo();
        initLangCombo();
        RefreshPlatformDataInBackground(false);
        buildBottomInfo();
        buildFastSendItem();
        buildSendFastFilter();
        SyncReplyPanelState();
        // Fire-and-forget: the constructor does not wait. isInit becomes false about 2000 ms later
        // on a thread-pool thread.
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000);
            isInit = false;
        });
    }

    public void buildSendFastFilter()
    {
        // Replaces FastSendOutItems with a new collection instead of changing the existing one.
        var result = getFastMessageHelper().getOutItems();
        FastSendOutItems = new ObservableCollection<FastSendOutItem>(result);
        // The lambda reads the FastSendOutItems property each time it runs, so it filters whatever
        // collection is current then. string.Contains is ordinal and case-sensitive, and an empty
        // input matches every item.
        CustomFilter = input => FastSendOutItems.Where(item =>
            item.Pinyin.Contains(input) || item.Title.Contains(input));

    }

    private Curruser getCurruser()
    {
        // Created on the first call and reused after that. The backing field is declared null!, so
        // code should reach it through this accessor.
        return _currUser ??= new Curruser();
    }

    private PlatformHelper getPlatformHelper()
    {
        return _platformHelper ??= new PlatformHelper();
    }


    private ChatSetHelper getChatsetHelper()
    {
        return _chatHelper ??= new ChatSetHelper();
    }

    private ChatPageHelper getChatPageHelper()
    {
        return _chatPageHelper ??= new ChatPageHelper();
    }

    private LangListHelper getLangHelper()
    {
        return _langHelper ??= new LangListHelper();
    }

    /// <summary>
    /// 获取快捷消息辅助类实例
    /// </summary>
    private FastMessageHelper getFastMessageHelper()
    {
        return _fastHelper ??= new FastMessageHelper();
    }

    /// <summary>
    /// 获取Trans辅助类实例
    /// </summary>
    private TransHelper getTransHelper()
    {
        return _transHelper ??= new TransHelper();
    }

    /// <summary>
    /// 创建并把 ChatWebView 挂进 ChatView 的 ChatViewPanel。
    /// 已加载过的页面不需要重新创建。
    /// </summary>
    public void EnsureChatViewLoaded()
    {
        // A page whose browser has already been attached returns here, so repeated calls never
        // create a second browser.
        if (_hasLoadedChatView)
            return;

        loadChatView();
    }

    /// <summary>按需创建并挂载真实聊天视图的唯一实现。</summary>
    private void loadChatView()
    {
        QiLog.info($"[loadChatView] 创建 ChatViewPanel: {_groupId} (ID: {ChatId})");

        // The host is found by the control name "ChatViewPanel" inside the view's XAML.
        Decorator? chatAccountGrid = _currView.FindControl<Decorator>("ChatViewPanel");

        if (chatAccountGrid is not null)
        {
            // If a ChatWebView is already attached, the flag is recorded and nothing is replaced.
            // The existing browser keeps its state.
            if (chatAccountGrid.Child is ZenraTix.TransControls.Browser.ChatWebView)
            {
                _hasLoadedChatView = true;
                return;
            }

            var chatWebView = new ZenraTix.TransControls.Browser.ChatWebView(_groupId, ChatId, _currView);
            chatAccountGrid.Child = chatWebView;
            _hasLoadedChatView = true;
        }
        else
        {
            // The flag stays false when the panel is missing, so a later EnsureChatViewLoaded call
            // will try again.
            QiLog.info($"[loadChatView] 创建 chatWebView 失败，找不到Decorator[ChatViewPanel]: {_groupId} (ID: {ChatId})");
        }
    }

    /// <summary>
    /// 重载聊天视图 - 重新初始化已加载的浏览器（刷新按钮点击时）
    /// </summary>
    public async Task reLoadChatView()
    {
        // A refresh on a page that was never shown creates the browser first. That new browser
        // then also goes through reInitBrowser below.
        EnsureChatViewLoaded();

        Decorator? chatAccountGrid = _currView.FindControl<Decorator>("ChatViewPanel");

        if (chatAccountGrid is not null)
        {
            // If the panel holds anything other than a ChatWebView, or cannot be found, the
            // refresh does nothing.
            if (chatAccountGrid.Child is ChatWebView cw)
            {
                await cw.reInitBrowser();
            }
        }
    }

    /// <summary>
    /// 构建底部状态栏信息
    /// </summary>
    public void buildBottomInfo()
    {
        if (IsTransOpen)
        {
            // The text is built as "翻译:" + platform + " " + self language text + " - " + target
            // language text, with no space after the colon. For a platform "p" with languages A
            // and B it reads "翻译:p A - B".
            BottomTransInfo = "翻译:";
            BottomTransInfo += _accountInfo.platform;

            // Uses _selfRealLang and _targetRealLang, the codes with translation rights, rather
            // than the SelfLang and TargetLang selections.
            BottomTransInfo += " " + getLangHelper().getLangTxt(_selfRealLang);
            BottomTransInfo += " - " + getLangHelper().getLangTxt(_targetRealLang);
        }
        else
        {
            BottomTransInfo = "翻译:关";
        }

        if (IsGroupTransOpen)
        {
            BottomGroupInfo = "群组翻译：开";
        }
        else
        {
            BottomGroupInfo = "群组翻译：关";
        }

        // Reads _isRealProxy, whether the proxy is actually in effect, not IsProxy. A proxy that
        // is configured but not active shows as off.
        if (_isRealProxy)
        {
            BottomProxyInfo = "独立代理：开";
        }
        else
        {
            BottomProxyInfo = "独立代理：关";
        }
    }

    /// <summary>
    /// 构建快捷消息列表
    /// </summary>
    public void buildFastSendItem()
    {
        var request = new FastMessageGridRequest();
        // The request uses the current search key and page. Changing _fastsendCurrPage or
        // _searchKey before calling this method selects which rows are loaded.
        request.message_uid = getCurruser().getActiveCurrUser().curruser_uid;
        request.searchkey = _searchKey;
        request.pagesize = _fastsendPageSize;
        request.pageno = _fastsendCurrPage;
        request.include_disabled = false;

        var result = getFastMessageHelper().getGridInfo(request);

        // A new collection is assigned to FastSendItems. The grid below is pointed at it directly,
        // not through a binding.
        FastSendItems = new ObservableCollection<FastMessageItemInfo>(result.items);

        var fastSendListGrid = _currView.FindControl<DataGrid>("FastSendListGrid");

        if (fastSendListGrid is not null)
        {
            // Clearing ItemsSource before setting it again makes the DataGrid rebind even though
            // the list was swapped out from code.
            fastSendListGrid.ItemsSource = null;
            fastSendListGrid.ItemsSource = FastSendItems;

            // The page count and label are only updated when the grid is found. On page 2 of 5 the
            // label becomes "2/5", without the spaces used in the initial "0 / 0 " value.
            _fastsendTotalPage = result.totalpage;
            FastsendPageInfo = _fastsendCurrPage.ToString() + "/" + _fastsendTotalPage.ToString();
        }
    }

    /// <summary>
    /// 左侧快捷回复刷新事件
    /// </summary>
    [RelayCommand]
    private void RefreshSendListEvent()
    {
        // Reloads the current page with the current search key; neither is reset. A success toast
        // then shows for 3 seconds, or until clicked.
        buildFastSendItem();
        ToastManager.CreateToast()
            .OfType(NotificationType.Success)
            .Dismiss().After(TimeSpan.FromSeconds(3), true)
            .Dismiss().ByClicking()
            .WithTitle("提示")
            .WithContent("刷新完成")
            .Queue();
    }

    /// <summary>
    /// 左侧快捷回复管理事件（跳转到管理界面的"快捷回复"功能）
    /// </summary>
    [RelayCommand]
    private void ManagerSendListEvent()
    {
        // Walks up the visual tree to the hosting SukiWindow and opens the management view through
        // its MainWindowViewModel. If either is missing, nothing happens.
        SukiWindow? parent = _currView.FindAncestorOfType<SukiWindow>();
        if (parent is not null)
        {
            MainWindowViewModel? ownerModel = parent.DataContext as MainWindowViewModel;
            if (ownerModel is not null)
            {
                ownerModel.showFastSendView();
            }
        }
    }

    /// <summary>
    /// 上一页事件（左侧面板）
    /// </summary>
    [RelayCommand]
    private async Task SendListPrevEvent()
    {
        // 页码从 1 开始
        int newPageNo = _fastsendCurrPage - 1;

        // From page 3 this loads page 2. From page 1 the new number would be 0, so the page stays
        // the same and a "已到第一页" dialog is shown instead.
        if (newPageNo >= 1)
        {
            _fastsendCurrPage = newPageNo;
            buildFastSendItem();
        }
        else
        {
            SukiWindow? parent = _currView.FindAncestorOfType<SukiWindow>();
            if (parent is not null)
            {
                await TrMessageBoxWindow.ShowDialog(parent, "已到第一页");
            }
        }
    }
}
