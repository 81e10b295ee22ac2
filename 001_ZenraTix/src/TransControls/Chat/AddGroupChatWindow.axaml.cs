/*
 * Shrinks and moves this chat dialog on opening so that its whole frame, title bar and borders
 * included, sits inside the screen's working area with a 16-unit margin. The constructor with
 * arguments sets the view model and hooks the fitting step to the Opened event.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using SukiUI.Controls;
using ZenraTix.TransControls;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat;

public partial class AddGroupChatWindow : SukiWindow
{
    public AddGroupChatWindow() => InitializeComponent();

    public AddGroupChatWindow(string groupId, string groupName, MainWindowViewModel vm)
    {
        InitializeComponent();
        DataContext = new AddGroupChatViewModel(this, groupId, groupName, vm);
        Opened += (_, _) => FitToWorkingArea();
    }

    private void FitToWorkingArea()
    {
        // Uses the owner's screen if there is one, then this window's, then the primary screen.
        var screen = Screens.ScreenFromWindow(Owner ?? this) ?? Screens.Primary;
        if (screen == null) return;

        var worldArea = screen.WorkingArea;
        var screenScaling = screen.Scaling;
        const double minMargin = 16;
        var frame = FrameSize ?? ClientSize;
        // Border and title-bar size in device-independent units, never negative.
        var frameWidthOffset = Math.Max(0, frame.Width - ClientSize.Width);
        var frameHeightOffset = Math.Max(0, frame.Height - ClientSize.Height);

        // Working area pixels are divided by scaling to get units, e.g. 1920 px at 1.5 gives 1280,
        // minus 32 margin and the frame offset; Max keeps at least 1.
        Width = Math.Min(Width, Math.Max(1, worldArea.Width / screenScaling - minMargin * 2 - frameWidthOffset));
        Height = Math.Min(Height, Math.Max(1, worldArea.Height / screenScaling - minMargin * 2 - frameHeightOffset));
        // Position works in physical pixels, so margin and frame are scaled back up.
        var minMarginPx = (int)Math.Ceiling(minMargin * screenScaling);
        var frameWidth = (int)Math.Ceiling((Width + frameWidthOffset) * screenScaling);
        var frameHeight = (int)Math.Ceiling((Height + frameHeightOffset) * screenScaling);
        var minX = worldArea.X + minMarginPx;
        var minY = worldArea.Y + minMarginPx;
        // The Max on the upper bound keeps Clamp's bounds ordered, so an oversized frame is pinned
        // to the top-left margin.
        Position = new PixelPoint(
            Math.Clamp(Position.X, minX, Math.Max(minX, worldArea.Right - minMarginPx - frameWidth)),
            Math.Clamp(Position.Y, minY, Math.Max(minY, worldArea.Bottom - minMarginPx - frameHeight)));
    }
}
