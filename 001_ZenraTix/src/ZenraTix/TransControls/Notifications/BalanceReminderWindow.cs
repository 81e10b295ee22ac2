/*
 * Builds a small, borderless, always-on-top reminder that warns about a low character balance
 * without taking focus. The constructor lays out a fixed title, a wrapping body and a close
 * button. The opened window is then handed to DesktopReminderPlacement for positioning.
 * UpdateState must run on the UI thread and rewrites only the body text.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Quaretia.Shared.Controls;
using Quaretia.Shared.Notifications;

namespace ZenraTix.TransControls.Notifications;

/// <summary>
/// Reminder shown when the account's character balance falls below the configured threshold.
/// </summary>
public sealed class BalanceReminderWindow : Window
{
    /// <summary>
    /// The only control changed after construction, rewritten by UpdateState.
    /// </summary>
    private readonly TextBlock _body;

    /// <summary>
    /// Initializes the non-modal reminder window.
    /// </summary>
    public BalanceReminderWindow()
    {
        Title = "字符额度预警";
        Width = 400;
        MinWidth = 400;
        // Width stays at 400 while height follows the wrapped body text.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        // The window shows without stealing focus from whatever the user is working in.
        ShowActivated = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The transparent window lets the Border's rounded corners and shadow show without a
        // rectangular backdrop.
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        _body = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#374151")
        };

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = "字符额度预警",
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse("#9A3412")
        });
        content.Children.Add(_body);
        var close = new Button
        {
            Content = "关闭",
            Padding = new Thickness(16, 5),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        close.Click += (_, _) => Close();
        content.Children.Add(close);

        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brush.Parse("#FDBA74"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(12),
            BoxShadow = BoxShadows.Parse("0 3 12 0 #33000000"),
            Padding = new Thickness(16),
            Child = content
        };

        // The startup location is Manual, so positioning is left to this call once the window
        // exists.
        Opened += (_, _) => DesktopReminderPlacement.Register(this);
    }

    /// <summary>
    /// Updates the explanatory text for the current account scope.
    /// </summary>
    public void UpdateState(BalanceReminderStateResponse state)
    {
        // Throws when called off the UI thread, so callers must dispatch first.
        Dispatcher.UIThread.VerifyAccess();
        // Grouped invariant format, e.g. 50000 becomes "50,000" whatever the user's locale.
        var threshold = state.ThresholdChars.ToString("N0", CultureInfo.InvariantCulture);
        // IsChild picks the shared-account wording over the personal-account wording.
        _body.Text = state.IsChild
            ? $"Quaretia 公用字符账户额度低于 {threshold} 字符。请及时联系管理员补充额度，以免影响正常翻译。"
            : $"您的 Quaretia 字符账户额度低于 {threshold} 字符。请及时补充额度，以免影响正常翻译。";
    }
}
