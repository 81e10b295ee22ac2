/*
 * Keeps the main window's normal-state client size in a JSON file across runs. The constructor
 * applies any saved size at once, then watches Opened, SizeChanged, Closing and Closed. Each
 * resize is handed to RememberNormalSize, which records a new size, marks it dirty and restarts a
 * 400 ms timer. Save runs on that timer's tick, on Closing and on Closed, and writes only when a
 * recorded size is waiting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Text.Json;

namespace ZenraTix.Models;

/// <summary>
/// Saves and restores the unmaximized/unfullscreened size of the main window.
/// The caller owns lifetime and passes a fully-qualified settings path.
/// </summary>
internal sealed class MainWindowSizePersistence
{
    private readonly Window _window;
    private readonly string _path;
    private readonly Action<Exception> _logError;
    private readonly DispatcherTimer _saveTimer;
    private Size _normalSize;
    private bool _opened, _dirty;

    public MainWindowSizePersistence(Window window, string path, Action<Exception> logError)
    {
        _window = window;
        _path = path;
        _logError = logError;
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => Save();

        Restore();
        window.Opened += OnOpened;
        window.SizeChanged += OnSizeChanged;
        window.Closing += (_, _) => Save();
        window.Closed += (_, _) =>
        {
            Save();
            window.Opened -= OnOpened;
            window.SizeChanged -= OnSizeChanged;
        };
    }

    private void Restore()
    {
        try
        {
            if (!File.Exists(_path))
                return;

            WindowSizeSettings? settings = JsonSerializer.Deserialize<WindowSizeSettings>(File.ReadAllText(_path));
            if (settings is null || !IsValid(new Size(settings.Width, settings.Height)))
                return;

            Size restored = new(settings.Width, settings.Height);
            // When the window is on no screen yet, the primary screen is used; with neither, the
            // saved size is applied without clamping.
            Screen? screen = _window.Screens.ScreenFromWindow(_window) ?? _window.Screens.Primary;
            if (screen is not null)
            {
                // Working area in device-independent units less a 24-unit margin: 1920x1080 pixels
                // at scaling 1.5 gives 1256x696. A saved 1600x900 then scales by min(1, 0.785,
                // 0.773) = 0.773 to about 1237x696, then is raised to MinWidth/MinHeight if
                // smaller.
                Size workingArea = new(Math.Max(1, screen.WorkingArea.Width / screen.Scaling - 24),
                    Math.Max(1, screen.WorkingArea.Height / screen.Scaling - 24));
                double scale = Math.Min(1, Math.Min(workingArea.Width / restored.Width,
                    workingArea.Height / restored.Height));
                restored = new Size(
                    Math.Max(_window.MinWidth, restored.Width * scale),
                    Math.Max(_window.MinHeight, restored.Height * scale));
            }

            _window.Width = restored.Width;
            _window.Height = restored.Height;
        }
        catch (Exception ex)
        {
            _logError(ex);
        }
    }

    private void OnOpened(object? _, EventArgs __)
    {
        _opened = true;
        RememberNormalSize();
    }

    /// <summary>
    /// The size is read later in a background-priority dispatcher callback rather than inside the
    /// event.
    /// </summary>
    private void OnSizeChanged(object? _, SizeChangedEventArgs __) =>
        Dispatcher.UIThread.Post(RememberNormalSize, DispatcherPriority.Background);

    private void RememberNormalSize()
    {
        // Sizes from before opening, while hidden, or while maximized, minimized or fullscreen are
        // ignored, so the file keeps the last normal size.
        if (!_opened || !_window.IsVisible || _window.WindowState != WindowState.Normal)
            return;

        Size size = _window.ClientSize;
        if (!IsValid(size) || size == _normalSize)
            return;

        _normalSize = size;
        _dirty = true;
        // Stop then Start restarts the interval, so a drag producing many resizes saves once, 400
        // ms after the last.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void Save()
    {
        // Stopping first keeps a pending tick from writing again. When Closing and Closed both
        // call Save, the second call finds _dirty false and returns.
        _saveTimer.Stop();
        if (!_dirty || !IsValid(_normalSize))
            return;

        try
        {
            // The JSON goes to a .tmp file that then replaces the settings file in one move. On
            // failure _dirty stays true, so a later Save tries again.
            string temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new WindowSizeSettings(
                _normalSize.Width, _normalSize.Height)));
            File.Move(temporary, _path, true);
            _dirty = false;
        }
        catch (Exception ex)
        {
            _logError(ex);
        }
    }

    /// <summary>
    /// Rejects NaN, infinities and any side below 1; the default 0x0 _normalSize fails, so nothing
    /// is saved until a size is recorded.
    /// </summary>
    private static bool IsValid(Size size) =>
        double.IsFinite(size.Width) && double.IsFinite(size.Height) && size.Width >= 1 && size.Height >= 1;

    private sealed record WindowSizeSettings(double Width, double Height);
}
