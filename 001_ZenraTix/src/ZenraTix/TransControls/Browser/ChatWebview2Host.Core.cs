using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.TransControls.Chat;

namespace ZenraTix.TransControls.Browser;

/// <summary>
/// 聊天账号的 WebView2 宿主：原生窗口、环境与控制器的创建、事件绑定和 QuaretiaObject 宿主对象
/// </summary>
public partial class ChatWebview2Host : NativeControlHost, IDisposable
{
    private readonly long _groupId;
    private readonly string _chatId;
    private readonly ChatView _chatView;
    private readonly ChatWebView _viewBrowser;
    private ChatSetObj? _chatInfo;

    private nint _hwnd;
    private CoreWebView2Environment? _env;
    private CoreWebView2Controller? _controller;
    private CoreWebView2? _coreWebView2;
    private bool _disposed;
    private bool _initialized;
    private bool _initializationQueued;
    private bool _nativeVisibilityRequested = true;
    private bool _boundsTracking;
    private int _controllerGeneration;
    private int _processRecoveryState;
    private string? _url;
    private string? _currUrl;
    private readonly bool _isCustom;
    private bool _isFirstNavigation = true;
    private TaskCompletionSource<bool> _webViewReadyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _isScriptLoading;
    private int _massSenderNavigationEpoch;
    private int _quickReplyNavigationEpoch;
    private readonly List<WebView2PopupWindow> _popupWindows = new();

    // 代理
    private Process? _sbProcess;
    private CancellationTokenSource? _proxyCts;

    // 线索诊断与归档
    private DispatcherTimer? _leadDiagnosticsTimer;
    private bool _leadDiagnosticsBusy;
    private int _archiveDocumentGeneration;
    private readonly SemaphoreSlim _archivePolicyLock = new(1, 1);

    // TikTok 登录
    private string? _tiktokFacebookReturnUrl;

    // LINE 扩展与登录
    private string m_defaultExtensionId = string.Empty;
    private string m_defaultExtensionFolderPath = string.Empty;
    private readonly string _lineExtId = "ophjlpahpchlmihnnnihgmmeilfjmjjc";
    private readonly string _lineVer = "3.7.0";
    private int _lineLoadTimes;
    private int _lineLoginCookieEpoch;
    private bool _lineLoginCookieLoggingOut;
    private readonly LineScriptRecoveryState _lineRecoveryState = new();
    private bool _lineHasValidatedScript;
    private string _lineValidatedVariant = string.Empty;
    private readonly SemaphoreSlim _lineScriptValidationLock = new(1, 1);
    private CancellationTokenSource? _lineHealthCheckCts;
    private int _lineHealthCheckStarted;
    private readonly SemaphoreSlim _lineCommentsLock = new(1, 1);
    private int _lineCommentsRetryRequested;
    private int _lineCommentsRunningGeneration;
    private string _lineCommentsRunningUrl = string.Empty;

    // WhatsApp
    private CancellationTokenSource? _whatsAppHealthCheckCts;
    private int _whatsAppHealthCheckStarted;
    private bool _whatsAppHasValidatedScript;
    private bool _whatsAppWaitingForManualReload;
    private readonly SemaphoreSlim _whatsAppScriptValidationLock = new(1, 1);

    // Telegram
    private string _teleWebVer = string.Empty;
    private string _telegramValidatedWebVersion = string.Empty;
    private CancellationTokenSource? _telegramHealthCheckCts;
    private int _telegramHealthCheckStarted;
    private bool _telegramHasValidatedScript;
    private bool _telegramWaitingForManualReload;
    private readonly SemaphoreSlim _telegramScriptValidationLock = new(1, 1);
    private readonly SemaphoreSlim _telegramCommentsValidationLock = new(1, 1);

    // Facebook / Messenger / Instagram / Facebook Business
    private string _metaValidatedVariant = string.Empty;
    private CancellationTokenSource? _metaHealthCheckCts;
    private int _metaHealthCheckStarted;
    private bool _metaHasValidatedScript;
    private bool _metaWaitingForManualReload;
    private readonly SemaphoreSlim _metaScriptValidationLock = new(1, 1);

    // Teams
    private CancellationTokenSource? _teamsHealthCheckCts;
    private int _teamsHealthCheckStarted;
    private bool _teamsHasValidatedScript;
    private bool _teamsWaitingForManualReload;
    private readonly SemaphoreSlim _teamsScriptValidationLock = new(1, 1);

    // Twitter
    private CancellationTokenSource? _twitterHealthCheckCts;
    private int _twitterHealthCheckStarted;
    private bool _twitterHasValidatedScript;
    private bool _twitterWaitingForManualReload;
    private readonly SemaphoreSlim _twitterScriptValidationLock = new(1, 1);

    // Zalo
    private CancellationTokenSource? _zaloHealthCheckCts;
    private int _zaloHealthCheckStarted;
    private bool _zaloHasValidatedScript;
    private bool _zaloWaitingForManualReload;
    private readonly SemaphoreSlim _zaloScriptValidationLock = new(1, 1);

    // Discord
    private CancellationTokenSource? _discordHealthCheckCts;
    private int _discordHealthCheckStarted;
    private bool _discordHasValidatedScript;
    private bool _discordWaitingForManualReload;
    private readonly SemaphoreSlim _discordScriptValidationLock = new(1, 1);

    // Botim / Google Voice
    private CancellationTokenSource? _webChatScriptHealthCheckCts;
    private int _webChatScriptHealthCheckStarted;
    private DateTimeOffset _webChatScriptRetryAfter = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _webChatScriptValidationLock = new(1, 1);

    // 快捷回复平台
    private CancellationTokenSource? _quickReplyHealthCheckCts;
    private int _quickReplyHealthCheckStarted;
    private DateTimeOffset _quickReplyScriptRetryAfter = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _quickReplyScriptValidationLock = new(1, 1);
    private readonly SemaphoreSlim _quickReplySendLock = new(1, 1);

    // TikTok
    private CancellationTokenSource? _tiktokHealthCheckCts;
    private int _tiktokHealthCheckStarted;
    private bool _tiktokHasValidatedScript;
    private bool _tiktokWaitingForManualReload;
    private readonly SemaphoreSlim _tiktokScriptValidationLock = new(1, 1);

    public ChatWebview2Host(long groupId, string chatId, ChatView chatView, ChatWebView viewBrowser)
    {
        _groupId = groupId;
        _chatId = chatId;
        _chatView = chatView;
        _viewBrowser = viewBrowser;

        var chatInfo = getChatInfo();
        _isCustom = chatInfo.chatset_iscustom;
        // 自定义网页使用保存的地址，平台账号使用平台地址
        _url = _isCustom ? chatInfo.chatset_url : QiUtil.getChatUrl(chatInfo.chatset_type ?? string.Empty);
        _currUrl = _url;

        StartBoundsTracking();
    }

    /// <summary>
    /// 首次页面就绪（DOM 就绪或首次导航完成）
    /// </summary>
    public Task<bool> WebViewReadyTask => _webViewReadyTcs.Task;

    private ChatSetObj getChatInfo()
    {
        return _chatInfo ??= new ChatSetHelper().getChatSetInfo(_chatId).info;
    }

    private string getCurrSourceUrl()
    {
        return _coreWebView2?.Source ?? string.Empty;
    }

    private void setPageId(string pageId)
    {
        if (_chatView.DataContext is ChatViewModel viewModel)
        {
            viewModel.setPageId(pageId);
        }
    }

    private void UpdateTelegramPageId(string url)
    {
        if (!TelegramScriptInjectionValidator.TryGetWebVersion(url, out _) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return;
        }

        var pageId = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
        setPageId(string.IsNullOrWhiteSpace(pageId) ? "000" : pageId);
    }

    // ==========================================
    // 初始化：环境、控制器、事件与宿主对象
    // ==========================================

    private bool IsInitializationCurrent(int generation, nint hwnd)
    {
        return !_disposed
               && generation == Volatile.Read(ref _controllerGeneration)
               && hwnd != nint.Zero
               && _hwnd == hwnd;
    }

    private void QueueInitialization()
    {
        if (_disposed || _hwnd == nint.Zero || _initializationQueued)
        {
            return;
        }

        _initializationQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _initializationQueued = false;
            _ = InitializeAsync();
        }, DispatcherPriority.Background);
    }

    private async Task InitializeAsync()
    {
        if (_disposed || _initialized || _hwnd == nint.Zero)
        {
            return;
        }

        var generation = Volatile.Read(ref _controllerGeneration);
        var hwnd = _hwnd;
        CoreWebView2Controller? createdController = null;
        var published = false;

        await s_initLock.WaitAsync();
        try
        {
            if (_initialized || !IsInitializationCurrent(generation, hwnd))
            {
                return;
            }

            var chatInfo = getChatInfo();
            var viewOptions = new CoreWebView2EnvironmentOptions
            {
                // LINE 使用内置扩展登录
                AreBrowserExtensionsEnabled = chatInfo.chatset_type == "line"
            };

            if (!_isCustom && chatInfo.chatset_isproxy)
            {
                CloseSingBox();
                // 代理启动失败时记录并按未启用代理加载页面，底部状态显示独立代理未生效
                var isRealProxy = await ConfigureSingBoxProxyAsync(viewOptions, chatInfo);
                (_chatView.DataContext as ChatViewModel)?.setRealProxy(isRealProxy);
                if (!IsInitializationCurrent(generation, hwnd))
                {
                    return;
                }
            }

            var environment = await CoreWebView2Environment.CreateAsync(null, QiUtil.getViewUserPath(_chatId), viewOptions);
            if (!IsInitializationCurrent(generation, hwnd))
            {
                return;
            }

            createdController = await WebView2ControllerCreation.CreateAsync(
                () => environment.CreateCoreWebView2ControllerAsync(hwnd),
                () => IsInitializationCurrent(generation, hwnd),
                controller => controller.Close());
            if (createdController is null)
            {
                return;
            }

            _env = environment;
            _controller = createdController;
            _coreWebView2 = createdController.CoreWebView2;
            published = true;

            BindWebViewEvents();
            _coreWebView2.ContentLoading -= CoreWebView2_ContentLoading;
            _coreWebView2.ContentLoading += CoreWebView2_ContentLoading;
            _coreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            _coreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            // 自定义网页不注入脚本，也不开放宿主对象
            if (!_isCustom && _chatView.DataContext is ChatViewModel viewModel)
            {
                Func<CoreWebView2?> coreGetter = () => _coreWebView2;
                Func<string?> chatTypeGetter = () => getChatInfo().chatset_type;
                _coreWebView2.AddHostObjectToScript("QuaretiaObject", new ChatCallbackFunc(
                    _chatId,
                    viewModel,
                    new InstagramNativeInputService(coreGetter, chatTypeGetter).ReplaceAsync,
                    new MessengerNativeInputService(coreGetter, chatTypeGetter).ReplaceAsync,
                    new FacebookNativeInputService(coreGetter, chatTypeGetter).ReplaceAsync));
            }

            if (chatInfo.chatset_type == "line")
            {
                await CreateEnvironmentWithOption();
                if (!IsInitializationCurrent(generation, hwnd) || _controller != createdController)
                {
                    return;
                }
            }

            _initialized = true;
            createdController.IsVisible = _nativeVisibilityRequested && _hwnd != nint.Zero;
            UpdateBounds();

            if (!_isCustom)
            {
                StartLeadDiagnostics();
            }

            if (!string.IsNullOrWhiteSpace(_url))
            {
                _coreWebView2.Navigate(_url);
            }
        }
        catch (Exception ex)
        {
            if (createdController is not null && createdController == _controller)
            {
                CloseController();
            }

            if (!_disposed)
            {
                QiLog.error(ex, $"[{_chatId}] WebView2 initialize failed");
            }
        }
        finally
        {
            s_initLock.Release();
            if (createdController is not null && !published)
            {
                try { createdController.Close(); } catch { }
            }
        }
    }

    private void CloseSingBox()
    {
        var process = _sbProcess;
        _sbProcess = null;
        if (process == null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
        catch (Exception ex)
        {
            QiLog.warn($"[SingBox-{_chatId}] close failed: {ex.Message}");
        }
        finally
        {
            process.Dispose();
        }
    }

    // ==========================================
    // 归档策略脚本（WhatsApp / Telegram）
    // ==========================================

    private void InvalidateArchivePolicyDocument()
    {
        Interlocked.Increment(ref _archiveDocumentGeneration);
    }

    private async Task EnsureArchivePolicyAsync()
    {
        var owner = _coreWebView2;
        var url = getCurrSourceUrl();
        if (_disposed || _isCustom || owner is null
            || !Quaretia.Shared.Browser.ArchivePolicyScriptContract.Supports(getChatInfo().chatset_type, url)
            || !await _archivePolicyLock.WaitAsync(0))
        {
            return;
        }

        var generation = Volatile.Read(ref _archiveDocumentGeneration);
        bool Current() => !_disposed && ReferenceEquals(owner, _coreWebView2)
            && generation == Volatile.Read(ref _archiveDocumentGeneration) && url == getCurrSourceUrl();
        try
        {
            var probe = await owner.ExecuteScriptAsync(Quaretia.Shared.Browser.ArchivePolicyScriptContract.Probe)
                .WaitAsync(TimeSpan.FromSeconds(2));
            if (!Current() || probe == "true")
            {
                return;
            }

            var script = Quaretia.Shared.Browser.ArchivePolicyScriptContract.LoadEmbeddedScript(
                typeof(Quaretia.Shared.Browser.ArchivePolicyScriptContract).Assembly, false);
            if (!Current())
            {
                return;
            }

            var installed = await owner.ExecuteScriptAsync(
                    Quaretia.Shared.Browser.ArchivePolicyScriptContract.Wrap(script, url))
                .WaitAsync(TimeSpan.FromSeconds(2));
            if (installed != "true")
            {
                QiLog.warn($"[Archive] policy runtime not ready, engine=WebView2, chat={_chatId}; retrying on the next page check.");
            }
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "[Archive] WebView2 policy installation failed; next page check retries");
        }
        finally
        {
            _archivePolicyLock.Release();
        }
    }

    // ==========================================
    // 原生窗口与尺寸
    // ==========================================

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        Interlocked.Increment(ref _controllerGeneration);
        // Windows 上建 STATIC 子窗口承载 WebView2，其他平台使用 NativeControlHost 给出的句柄
        var handle = OperatingSystem.IsWindows()
            ? new PlatformHandle(WebviewWin32.CreateWindowEx(
                0,
                "STATIC",
                "",
                WebviewWin32.WS_CHILD | WebviewWin32.WS_VISIBLE,
                0, 0,
                (int)Math.Max(1, Bounds.Width),
                (int)Math.Max(1, Bounds.Height),
                parent.Handle,
                nint.Zero,
                nint.Zero,
                nint.Zero), "HWND")
            : base.CreateNativeControlCore(parent);
        _hwnd = handle.Handle;

        if (!_nativeVisibilityRequested && OperatingSystem.IsWindows())
        {
            WebviewWin32.ShowWindow(_hwnd, WebviewWin32.SW_HIDE);
        }

        if (_disposed)
        {
            return handle;
        }

        if (_controller is null)
        {
            QueueInitialization();
        }
        else
        {
            try
            {
                _controller.ParentWindow = _hwnd;
                _controller.IsVisible = _nativeVisibilityRequested;
                UpdateBounds();
            }
            catch (Exception ex)
            {
                QiLog.warn($"[{_chatId}] Reparenting WebView2 controller failed: {ex.Message}");
                CloseController();
                QueueInitialization();
            }
        }

        return handle;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        var handle = control.Handle;
        if (handle == _hwnd)
        {
            Interlocked.Increment(ref _controllerGeneration);
            _hwnd = nint.Zero;
            if (!_disposed && _controller is not null)
            {
                try
                {
                    _controller.IsVisible = false;
                    _controller.ParentWindow = nint.Zero;
                }
                catch (Exception ex)
                {
                    QiLog.warn($"[{_chatId}] Detaching WebView2 controller failed: {ex.Message}");
                    CloseController();
                }
            }
        }

        if (OperatingSystem.IsWindows() && handle != nint.Zero)
        {
            WebviewWin32.DestroyWindow(handle);
        }

        base.DestroyNativeControlCore(control);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Dispatcher.UIThread.Post(UpdateBounds, DispatcherPriority.Render);
    }

    private void StartBoundsTracking()
    {
        if (_boundsTracking)
        {
            return;
        }

        _boundsTracking = true;
        PropertyChanged += OnHostPropertyChanged;
    }

    private void StopBoundsTracking()
    {
        if (!_boundsTracking)
        {
            return;
        }

        _boundsTracking = false;
        PropertyChanged -= OnHostPropertyChanged;
    }

    private void OnHostPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty)
        {
            UpdateBounds();
        }
    }

    private void UpdateBounds()
    {
        if (_disposed || _hwnd == nint.Zero || _controller is null || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        try
        {
            var scaleFactor = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
            _controller.Bounds = new System.Drawing.Rectangle(
                0, 0,
                (int)Math.Max(1, Bounds.Width * scaleFactor),
                (int)Math.Max(1, Bounds.Height * scaleFactor));
        }
        catch (Exception ex)
        {
            QiLog.warn($"[{_chatId}] Updating WebView2 bounds failed: {ex.Message}");
        }
    }

    public void SetNativeVisibility(bool isVisible)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetNativeVisibility(isVisible));
            return;
        }

        if (_disposed)
        {
            return;
        }

        _nativeVisibilityRequested = isVisible;
        if (_controller is not null)
        {
            _controller.IsVisible = isVisible && _hwnd != nint.Zero;
        }

        if (_hwnd != nint.Zero && OperatingSystem.IsWindows())
        {
            WebviewWin32.ShowWindow(_hwnd, isVisible ? WebviewWin32.SW_SHOW : WebviewWin32.SW_HIDE);
        }
    }
}
