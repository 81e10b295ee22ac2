/*
 * Hosts a WebView2 browser inside Avalonia layout by giving it a native child window and keeping
 * the controller sized, visible and alive as that window comes and goes. Webview2Host creates or
 * reuses its controller against the current window handle. A generation counter is bumped on every
 * handle creation, handle destruction and controller close, so an asynchronous initialization
 * started under an older generation throws away its result. Errors from most calls into the
 * browser that look like a closed controller close it and queue a fresh initialization on the UI
 * thread. WebView2PopupWindow and WebView2PopupHost open a second browser from an existing
 * environment and hand its CoreWebView2 to an awaiting caller. WebviewWin32 holds the user32
 * interop they share.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.Web.WebView2.Core;
using ZenraTix.Models;
using AvaloniaVisualTreeAttachmentEventArgs = Avalonia.VisualTreeAttachmentEventArgs;
using WinRect = System.Drawing.Rectangle;

namespace ZenraTix.TransControls.Browser
{
    /// <summary>
    /// Holds at most one published controller at a time, tied to the current _hwnd, and rebuilds it
    /// after a browser crash or a closed-controller error, then navigates back to the last known
    /// _url.
    /// </summary>
    public class Webview2Host : NativeControlHost, IDisposable
    {
        private readonly BaseWebView _viewBrowser;
        /// <summary>
        /// Native parent window for the controller; zero while no native control exists, which
        /// blocks initialization and bounds updates.
        /// </summary>
        private nint _hwnd;
        private CoreWebView2Controller _controller;
        private CoreWebView2Environment _env;
        private CoreWebView2 _coreWebView2;
        private string _url;
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Raised by CreateNativeControlCore, DestroyNativeControlCore and CloseController; an
        /// initialization captures it at start and gives up if it has changed by the time an await
        /// returns.
        /// </summary>
        private int _controllerGeneration;
        private Task _initializationTask;
        /// <summary>
        /// Generation that _initializationTask was started for, so an unfinished task is reused
        /// only while that generation is still current.
        /// </summary>
        private int _initializationGeneration = -1;
        /// <summary>
        /// Last visibility asked for by SetNativeVisibility; it is applied once a controller or
        /// window exists, since the request can arrive before either.
        /// </summary>
        private bool _nativeVisibilityRequested = true;
        /// <summary>
        /// True between posting a queued initialization and running it, so repeated failures within
        /// one dispatcher turn post only one retry.
        /// </summary>
        private bool _initializationQueued;

        public Webview2Host(string url, BaseWebView viewBrowser)
        {
            _url = url;
            _viewBrowser = viewBrowser;

            // The controller does not follow Avalonia layout by itself, so every size change is
            // pushed to it.
            PropertyChanged += (_, e) =>
            {
                if (e.Property == BoundsProperty)
                {
                    UpdateBounds();
                }
            };
        }

        /// <summary>
        /// A blank url keeps the stored one, which is how queued retries reuse the last page. An
        /// unfinished task for the same generation is returned as is, so concurrent callers share
        /// one controller creation instead of starting two.
        /// </summary>
        public Task InitializeAsync(string url)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                _url = url;
            }

            if (_disposed || _initialized || _hwnd == nint.Zero)
            {
                return Task.CompletedTask;
            }

            var generation = Volatile.Read(ref _controllerGeneration);
            var initializationTask = _initializationTask;
            if (initializationTask is not null
                && !initializationTask.IsCompleted
                && _initializationGeneration == generation)
            {
                return _initializationTask;
            }

            _initializationGeneration = generation;
            _initializationTask = InitializeControllerAsync(generation, _hwnd);
            return _initializationTask;
        }

        /// <summary>
        /// An attempt is stale once the host is disposed, the generation has moved, or the window
        /// it targeted is gone or replaced; each await in InitializeControllerAsync is followed by
        /// this check.
        /// </summary>
        private bool IsInitializationCurrent(int generation, nint hwnd)
        {
            return !_disposed
                   && generation == Volatile.Read(ref _controllerGeneration)
                   && hwnd != nint.Zero
                   && _hwnd == hwnd;
        }

        /// <summary>
        /// Posted at Background priority rather than run inline, so a retry triggered from inside a
        /// browser event or a failed call starts after the current work has finished.
        /// </summary>
        private void QueueInitialization()
        {
            if (_disposed || _hwnd == nint.Zero || _initializationQueued)
            {
                return;
            }

            _initializationQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                // Cleared before the checks so a later failure can queue again even if this run
                // does nothing.
                _initializationQueued = false;
                if (!_disposed && _hwnd != nint.Zero)
                {
                    _ = InitializeAsync(string.Empty);
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// The controller stays local until published; a controller that was created but never
        /// stored in _controller is closed in finally, whichever early return or exception led
        /// there.
        /// </summary>
        private async Task InitializeControllerAsync(int generation, nint hwnd)
        {
            CoreWebView2Controller createdController = null;
            var published = false;
            try
            {
                // 本地资源映射目录
                var localPath = QiUtil.getViewUserPath("welcome");

                // 创建 环境对象，然后 用环境 创建 webview
                var environment = await CoreWebView2Environment.CreateAsync(null, localPath, null);
                // A stale attempt returns here with nothing created yet, so there is nothing to
                // close.
                if (!IsInitializationCurrent(generation, hwnd))
                {
                    return;
                }

                // The helper gets the creation call, the staleness check and a close callback; a
                // null result ends this attempt without publishing anything.
                createdController = await WebView2ControllerCreation.CreateAsync(
                    () => environment.CreateCoreWebView2ControllerAsync(hwnd),
                    () => IsInitializationCurrent(generation, hwnd),
                    controller => controller.Close());
                if (createdController is null)
                {
                    return;
                }

                var coreWebView2 = createdController.CoreWebView2;
                // Reading CoreWebView2 can be slow enough for a handle change, so the attempt is
                // checked again before any field is touched.
                if (!IsInitializationCurrent(generation, hwnd))
                {
                    return;
                }

                _env = environment;
                _controller = createdController;
                // Set as soon as _controller owns the instance; from here on cleanup on failure
                // goes through CloseController instead of the finally block.
                published = true;
                _coreWebView2 = coreWebView2;
                _coreWebView2.SourceChanged += WebView2_SourceChanged;
                _coreWebView2.DocumentTitleChanged += WebView2_DocumentTitleChanged;
                _coreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
                // Dev tools stay enabled unless QiUtil.getAppIsProd reports true.
                if (QiUtil.getAppIsProd())
                {
                    _coreWebView2.Settings.AreDevToolsEnabled = false;
                }

                _initialized = true;

                // Applies a visibility request that SetNativeVisibility stored before this
                // controller existed.
                createdController.IsVisible = _nativeVisibilityRequested;

                if (!string.IsNullOrWhiteSpace(_url))
                {
                    _coreWebView2.Navigate(_url);
                }

                UpdateBounds();
            }
            catch (Exception ex)
            {
                // Only the controller this attempt published is closed; a newer one installed by
                // another attempt is left alone.
                if (createdController is not null && createdController == _controller)
                {
                    CloseController();
                }

                // Failures of an attempt whose window has since changed, or that ended after
                // disposal, are not logged.
                if (!_disposed && _hwnd == hwnd)
                {
                    QiLog.error(ex, "Base WebView2 initialize failed");
                }
            }
            finally
            {
                if (createdController is not null && !published)
                {
                    try { createdController.Close(); } catch { }
                }
            }
        }

        private void WebView2_DocumentTitleChanged(object sender, object e)
        {
            // The reference check drops events raised by an older CoreWebView2 that has since been
            // replaced.
            if (!_disposed && _coreWebView2 is not null && ReferenceEquals(sender, _coreWebView2))
            {
                try
                {
                    _viewBrowser.RaiseTitleChanged(_coreWebView2.DocumentTitle);
                }
                catch (Exception ex) when (IsClosedControllerException(ex))
                {
                    HandleClosedController();
                }
            }
        }

        private void WebView2_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            if (!_disposed && _coreWebView2 is not null && ReferenceEquals(sender, _coreWebView2))
            {
                try
                {
                    // Keeping _url in step with the page means a later re-initialization returns
                    // to the page the user was on, not the first url.
                    _url = _coreWebView2.Source;
                    _viewBrowser.setAddressTextboxUrl(_url);
                }
                catch (Exception ex) when (IsClosedControllerException(ex))
                {
                    HandleClosedController();
                }
            }
        }

        /// <summary>
        /// A browser process exit closes the controller and queues a rebuild; a render process exit
        /// reloads the same CoreWebView2; any other kind is only logged.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (_disposed || _coreWebView2 is null || !ReferenceEquals(sender, _coreWebView2))
            {
                return;
            }

            // Captured so the posted reload can tell whether the controller was replaced before it
            // ran.
            var failedCore = _coreWebView2;
            QiLog.warn($"[WebView2] ProcessFailed: kind={e.ProcessFailedKind}, reason={e.Reason}, exitCode={e.ExitCode}, description={e.ProcessDescription}");

            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    HandleClosedController();
                    break;
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Skips the reload if the host was disposed or the CoreWebView2 was
                        // replaced in the meantime.
                        if (!_disposed && ReferenceEquals(failedCore, _coreWebView2))
                        {
                            try
                            {
                                failedCore?.Reload();
                            }
                            catch (Exception ex) when (IsClosedControllerException(ex))
                            {
                                HandleClosedController();
                            }
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Matches ObjectDisposedException, a COMException carrying either of the two listed
        /// HRESULTs, or an InvalidOperationException whose inner exception matches or whose message
        /// contains "disposed" or "closed" ignoring case. Anything else escapes the filtered catch
        /// blocks that call this.
        /// </summary>
        private static bool IsClosedControllerException(Exception error)
        {
            return error is ObjectDisposedException
                   || error is COMException comException
                      && (comException.HResult == unchecked((int)0x8007139F)
                          || comException.HResult == unchecked((int)0x80010108))
                   || error is InvalidOperationException && (
                       error.InnerException is not null && IsClosedControllerException(error.InnerException)
                       || error.Message.Contains("disposed", StringComparison.OrdinalIgnoreCase)
                       || error.Message.Contains("closed", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shared recovery path: drop the dead controller, then rebuild against the current window;
        /// the rebuild is skipped if disposed or no window exists.
        /// </summary>
        private void HandleClosedController()
        {
            CloseController();
            QueueInitialization();
        }

        private void DetachWebViewEvents(CoreWebView2 coreWebView2)
        {
            if (coreWebView2 is null)
            {
                return;
            }

            coreWebView2.SourceChanged -= WebView2_SourceChanged;
            coreWebView2.DocumentTitleChanged -= WebView2_DocumentTitleChanged;
            coreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
        }

        /// <summary>
        /// The generation is raised first so an in-flight initialization sees itself as stale, and
        /// the fields are cleared before calling into the browser so events raised during Close
        /// find _coreWebView2 null. Each teardown step has its own try so a failed detach still
        /// reaches Close.
        /// </summary>
        private void CloseController()
        {
            Interlocked.Increment(ref _controllerGeneration);
            var coreWebView2 = _coreWebView2;
            var controller = _controller;
            _coreWebView2 = null;
            _controller = null;
            _env = null;
            _initialized = false;

            try
            {
                DetachWebViewEvents(coreWebView2);
            }
            catch (Exception ex)
            {
                QiLog.warn("[WebView2] Detaching events from closed controller failed: " + ex.Message);
            }

            try
            {
                controller?.Close();
            }
            catch (Exception ex)
            {
                QiLog.warn("[WebView2] Closing controller failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The url is stored even when nothing can navigate yet, so the next successful
        /// initialization opens it.
        /// </summary>
        public void Navigate(string url)
        {
            _url = url;

            if (_disposed)
            {
                return;
            }

            if (_coreWebView2 is not null)
            {
                try
                {
                    _coreWebView2.Navigate(url);
                }
                catch (Exception ex) when (IsClosedControllerException(ex))
                {
                    HandleClosedController();
                }
            }
            else
            {
                // No controller yet, so queue one; InitializeControllerAsync navigates to the
                // stored _url when it succeeds.
                QueueInitialization();
            }
        }

        public void OpenDevTools()
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                _coreWebView2?.OpenDevToolsWindow();
            }
            catch (Exception ex) when (IsClosedControllerException(ex))
            {
                HandleClosedController();
            }
        }

        /// <summary>
        /// May be called from any thread; it re-posts itself to the UI thread before touching the
        /// controller or the window.
        /// </summary>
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
                try
                {
                    // Even when visibility is requested, the controller stays hidden while there
                    // is no parent window.
                    _controller.IsVisible = isVisible && _hwnd != nint.Zero;
                }
                catch (Exception ex) when (IsClosedControllerException(ex))
                {
                    HandleClosedController();
                }
            }

            if (_hwnd != nint.Zero && OperatingSystem.IsWindows())
            {
                // The host child window is shown or hidden as well as the controller.
                WebviewWin32.ShowWindow(_hwnd, isVisible ? WebviewWin32.SW_SHOW : WebviewWin32.SW_HIDE);
            }
        }

        // ---- NativeControlHost overrides ----------------------------------

        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
        {
            // Any initialization still aimed at the previous window becomes stale from this point.
            Interlocked.Increment(ref _controllerGeneration);
            // On Windows a plain STATIC child window is created as the parent; on other platforms
            // the base handle is used. Width and height are clamped to at least 1, as Bounds may
            // still be zero before layout.
            var handle = OperatingSystem.IsWindows() ? null : base.CreateNativeControlCore(parent);
            _hwnd = handle?.Handle ?? WebviewWin32.CreateWindowEx(
                0,
                "STATIC",  // Simple static control
                "",
                WebviewWin32.WS_CHILD | WebviewWin32.WS_VISIBLE,
                0, 0,
                (int)Math.Max(1, Bounds.Width),
                (int)Math.Max(1, Bounds.Height),
                parent.Handle,
                nint.Zero,
                nint.Zero,
                nint.Zero);

            // The window is created with WS_VISIBLE, so it is hidden straight away when visibility
            // is off.
            if (!_nativeVisibilityRequested && OperatingSystem.IsWindows())
            {
                WebviewWin32.ShowWindow(_hwnd, WebviewWin32.SW_HIDE);
            }

            if (_disposed)
            {
                return handle ?? new PlatformHandle(_hwnd, "HWND");
            }

            // With no controller a new one is queued; with one, it is re-parented onto the new
            // window, which keeps the loaded page across window re-creation.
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
                catch (Exception ex) when (IsClosedControllerException(ex))
                {
                    HandleClosedController();
                }
            }

            return handle ?? new PlatformHandle(_hwnd, "HWND");
        }

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(nint hwnd);

        /// <summary>
        /// 96 DPI is the 100% scale; a window at 144 DPI gives 144 / 96 = 1.5. Without a window or
        /// off Windows the factor is 1.0.
        /// </summary>
        private double GetScalingFactor()
        {
            if (_hwnd != nint.Zero && OperatingSystem.IsWindows())
            {
                uint dpi = GetDpiForWindow(_hwnd);
                return dpi / 96.0;
            }

            return 1.0;
        }

        /// <summary>
        /// Avalonia Bounds are device-independent while the controller wants pixels, so 800x600 at
        /// factor 1.5 becomes 1200x900. Zero sizes are skipped, and each side is at least 1 pixel.
        /// </summary>
        private void UpdateBounds()
        {
            if (_disposed || _hwnd == nint.Zero || _controller is null || Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            try
            {
                double scaleFactor = GetScalingFactor();
                _controller.Bounds = new WinRect(
                    0, 0,
                    (int)Math.Max(1, Bounds.Width * scaleFactor),
                    (int)Math.Max(1, Bounds.Height * scaleFactor));
            }
            catch (Exception ex) when (IsClosedControllerException(ex))
            {
                // Closed-controller errors trigger a rebuild; any other error here is ignored.
                HandleClosedController();
            }
            catch
            {
            }
        }

        protected override void OnAttachedToVisualTree(AvaloniaVisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Defer layout until after measure/arrange completes
            Dispatcher.UIThread.Post(UpdateBounds, DispatcherPriority.Render);
        }

        /// <summary>
        /// Only the current window clears _hwnd and raises the generation. The controller is hidden
        /// and detached rather than closed, so CreateNativeControlCore can re-parent it later.
        /// </summary>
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
                    catch (Exception ex) when (IsClosedControllerException(ex))
                    {
                        // Called directly, not through HandleClosedController, because no window
                        // exists to rebuild against.
                        CloseController();
                    }
                }
            }

            if (handle != nint.Zero && OperatingSystem.IsWindows())
            {
                // Destroyed on Windows whether or not it was the current window.
                WebviewWin32.DestroyWindow(handle);
            }

            base.DestroyNativeControlCore(control);
        }

        /// <summary>
        /// Repeat calls do nothing. After it, every public entry point returns early and no rebuild
        /// can be queued.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            CloseController();
        }
    }

    /// <summary>
    /// Fixed 560x720 window, at least 420x520, centred on its owner. The host's close callback
    /// posts Close to the UI thread, and closing disposes the host, which resolves any pending
    /// waiter with null.
    /// </summary>
    internal sealed class WebView2PopupWindow : Window
    {
        private readonly WebView2PopupHost _host;

        public WebView2PopupWindow(CoreWebView2Environment environment, string title)
        {
            Title = title;
            Width = 560;
            Height = 720;
            MinWidth = 420;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = true;

            _host = new WebView2PopupHost(environment, () => Dispatcher.UIThread.Post(Close));
            Content = _host;
            Closed += (_, _) => _host.Dispose();
        }

        public Task<CoreWebView2> WaitForCoreWebView2Async()
        {
            return _host.WaitForCoreWebView2Async();
        }
    }

    internal sealed class WebView2PopupHost : NativeControlHost, IDisposable
    {
        private readonly CoreWebView2Environment _environment;
        private readonly Action _closeRequested;
        /// <summary>
        /// Resolved at most once, with the CoreWebView2 or with null on failure or disposal.
        /// Continuations run asynchronously so awaiters do not run inside TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<CoreWebView2> _coreTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private nint _hwnd;
        private CoreWebView2Controller _controller;
        private CoreWebView2 _coreWebView2;
        private bool _initialized;
        private bool _disposed;

        public WebView2PopupHost(CoreWebView2Environment environment, Action closeRequested)
        {
            _environment = environment;
            _closeRequested = closeRequested;
            PropertyChanged += (_, e) =>
            {
                if (e.Property == BoundsProperty)
                {
                    UpdateBounds();
                }
            };
        }

        public Task<CoreWebView2> WaitForCoreWebView2Async()
        {
            return _coreTcs.Task;
        }

        /// <summary>
        /// Window creation mirrors Webview2Host; controller creation is posted at Background
        /// priority instead of running inside this override.
        /// </summary>
        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
        {
            var handle = OperatingSystem.IsWindows() ? null : base.CreateNativeControlCore(parent);
            _hwnd = handle?.Handle ?? WebviewWin32.CreateWindowEx(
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
                nint.Zero);

            Dispatcher.UIThread.Post(() => _ = InitializeAsync(), DispatcherPriority.Background);
            return handle ?? new PlatformHandle(_hwnd, "HWND");
        }

        /// <summary>
        /// Reuses the environment it was given, so the popup shares that environment's browser
        /// process and user data. A page asking to close its window triggers the close callback;
        /// any failure resolves the waiter with null and asks the window to close.
        /// </summary>
        private async Task InitializeAsync()
        {
            if (_initialized || _disposed || _hwnd == nint.Zero)
            {
                return;
            }

            try
            {
                _controller = await _environment.CreateCoreWebView2ControllerAsync(_hwnd);
                _coreWebView2 = _controller.CoreWebView2;
                _coreWebView2.WindowCloseRequested += (_, _) => _closeRequested();
                _initialized = true;
                UpdateBounds();
                _coreTcs.TrySetResult(_coreWebView2);
            }
            catch
            {
                _coreTcs.TrySetResult(null);
                _closeRequested();
            }
        }

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(nint hwnd);

        private double GetScalingFactor()
        {
            if (_hwnd != nint.Zero && OperatingSystem.IsWindows())
            {
                uint dpi = GetDpiForWindow(_hwnd);
                return dpi / 96.0;
            }

            return 1.0;
        }

        /// <summary>
        /// Same pixel conversion as Webview2Host.UpdateBounds; every error is ignored.
        /// </summary>
        private void UpdateBounds()
        {
            if (_controller is null || Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            try
            {
                double scaleFactor = GetScalingFactor();
                _controller.Bounds = new WinRect(
                    0, 0,
                    (int)Math.Max(1, Bounds.Width * scaleFactor),
                    (int)Math.Max(1, Bounds.Height * scaleFactor));
            }
            catch
            {
            }
        }

        protected override void OnAttachedToVisualTree(AvaloniaVisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Dispatcher.UIThread.Post(UpdateBounds, DispatcherPriority.Render);
        }

        /// <summary>
        /// Hides and detaches the controller, then destroys the STATIC window on Windows and clears
        /// _hwnd.
        /// </summary>
        protected override void DestroyNativeControlCore(IPlatformHandle control)
        {
            if (_controller is not null)
            {
                _controller.IsVisible = false;
                _controller.ParentWindow = nint.Zero;
            }

            if (_hwnd != nint.Zero)
            {
                if (OperatingSystem.IsWindows()) WebviewWin32.DestroyWindow(_hwnd);
                _hwnd = nint.Zero;
            }

            base.DestroyNativeControlCore(control);
        }

        /// <summary>
        /// Closes the controller, ignoring errors, then resolves the waiter with null; that has no
        /// effect if it already got a CoreWebView2.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            var closingController = _controller;
            _controller = null;
            _coreWebView2 = null;
            try
            {
                closingController?.Close();
            }
            catch
            {
            }

            _coreTcs.TrySetResult(null);
        }
    }

    // ---------------------------------------------------------------------------
    // Win32 P/Invoke interop
    // ---------------------------------------------------------------------------

    internal static class WebviewWin32
    {
        /// <summary>
        /// Window style bits, combined for CreateWindowEx.
        /// </summary>
        public const int WS_CHILD = 0x40000000;
        public const int WS_VISIBLE = 0x10000000;

        public const int WM_MOUSEMOVE = 0x0200;
        public const int WM_LBUTTONDOWN = 0x0201;
        public const int WM_LBUTTONUP = 0x0202;
        public const int MK_LBUTTON = 0x0001;
        /// <summary>
        /// ShowWindow commands used by SetNativeVisibility and CreateNativeControlCore.
        /// </summary>
        public const int SW_HIDE = 0;
        public const int SW_SHOW = 5;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CreateWindowEx(
            int exStyle, string className, string windowName,
            int style, int x, int y, int width, int height,
            nint parentHandle, nint menuHandle, nint instance, nint param);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyWindow(nint hwnd);

        [DllImport("user32.dll")]
        public static extern bool ClientToScreen(nint hwnd, ref POINT point);

        [DllImport("user32.dll")]
        public static extern bool ScreenToClient(nint hwnd, ref POINT point);

        [DllImport("user32.dll")]
        public static extern nint WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        public static extern nint SetFocus(nint hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(nint hwnd, int nCmdShow);

        /// <summary>
        /// Packs y into the high 16 bits and x into the low 16; x=10, y=20 gives 0x0014000A. x is
        /// masked to 16 bits so a negative x cannot set the high word.
        /// </summary>
        public static nint MakeLParam(int x, int y)
        {
            return (y << 16) | (x & 0xFFFF);
        }

        /// <summary>
        /// Sequential layout of two 32-bit ints matches the Win32 POINT passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
