using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Quaretia.Shared.Controls;

/// <summary>Places reminder windows at the bottom right of the primary screen's work area, stacked upwards.</summary>
public static class DesktopReminderPlacement
{
    private const int Margin = 12, Gap = 8;
    private static readonly List<Window> Windows = [];

    public static void Register(Window window)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!Windows.Contains(window))
        {
            Windows.Add(window);
            window.SizeChanged += (_, _) => Arrange();
            window.Closed += (_, _) =>
            {
                Windows.Remove(window);
                Arrange();
            };
        }
        Arrange();
    }

    private static void Arrange()
    {
        var offset = 0;
        foreach (var window in Windows)
        {
            var screen = window.Screens.Primary ?? window.Screens.ScreenFromWindow(window);
            if (screen == null) continue;
            var area = screen.WorkingArea;
            var size = window.FrameSize ?? window.ClientSize;
            var width = (int)Math.Ceiling(size.Width * window.DesktopScaling);
            var height = (int)Math.Ceiling(size.Height * window.DesktopScaling);
            window.Position = new PixelPoint(
                Math.Max(area.X, area.Right - width - Margin),
                Math.Max(area.Y, area.Bottom - height - Margin - offset));
            offset += height + Gap;
        }
    }
}
