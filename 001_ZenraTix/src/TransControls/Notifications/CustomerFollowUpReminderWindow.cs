/*
 * A borderless, always-on-top popup that lists up to five customer follow-up reminders without
 * taking focus. The constructor builds the whole visual tree in code: a heading, a description, a
 * panel of rows and a close button inside a rounded, shadowed bubble. Once the window is open, it
 * registers itself with DesktopReminderPlacement. UpdateItems must run on the UI thread. It
 * formats the rows and rebuilds them only when a key made from the timeout, the rows and the
 * overflow flag changes.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Quaretia.Shared.Comments;
using Quaretia.Shared.Controls;

namespace ZenraTix.TransControls.Notifications;

public sealed class CustomerFollowUpReminderWindow : Window
{
    private readonly TextBlock _description;
    private readonly StackPanel _customers;
    /// <summary>
    /// Starts empty, and every computed key contains ':', so the first UpdateItems call always
    /// renders.
    /// </summary>
    private string _lastContentKey = string.Empty;

    public CustomerFollowUpReminderWindow()
    {
        Name = "CustomerFollowUpReminderWindow";
        Title = "重点客户消息提醒";
        Width = 400;
        MinWidth = 400;
        // Only the height follows the content, so the window grows with the row count while the
        // width stays at 400.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        // Showing the popup does not steal focus from the window the user is working in.
        ShowActivated = false;
        Topmost = true;
        WindowDecorations = Avalonia.Controls.WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = Brushes.Transparent;
        // The transparent window lets the 12-pixel margin around the bubble show the shadow and
        // rounded corners instead of a rectangular frame.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = "重点客户消息提醒",
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse("#1F2937")
        });
        _description = new TextBlock
        {
            Name = "ReminderDescription",
            FontSize = 14,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Brush.Parse("#374151")
        };
        content.Children.Add(_description);
        _customers = new StackPanel { Name = "ReminderCustomers", Spacing = 10 };
        content.Children.Add(_customers);
        var closeButton = new Button
        {
            Name = "CloseReminderButton",
            Content = "关闭",
            Padding = new Thickness(16, 5),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        closeButton.Click += (_, _) => Close();
        content.Children.Add(closeButton);
        var bubble = new Border
        {
            Name = "ReminderBubble",
            Background = Brushes.White,
            BorderBrush = Brush.Parse("#D1D5DB"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(12),
            BoxShadow = BoxShadows.Parse("0 3 10 0 #26000000"),
            Padding = new Thickness(16),
            Child = content
        };
        Content = bubble;
        // Registration happens on Opened rather than at construction.
        Opened += (_, _) => DesktopReminderPlacement.Register(this);
    }

    public void UpdateItems(IReadOnlyList<CustomerFollowUpReminderItem> items, int timeoutSeconds)
    {
        Dispatcher.UIThread.VerifyAccess();
        // For example, the second item becomes
        // "2.<WindowTitle>：<ReminderDisplayName>（<StatusText>）". Numbering starts at 1, and at
        // most five rows are made.
        var rows = items.Take(5).Select((item, index) => $"{index + 1}.{item.WindowTitle}：{item.ReminderDisplayName}（{item.StatusText}）").ToArray();
        // The timeout is not displayed, but a timeout change alone still forces a rebuild. Growing
        // from 6 to 7 items with the same first five does not, because only "more than five" is
        // recorded.
        var contentKey = $"{timeoutSeconds}:{string.Join("\n", rows)}:{items.Count > 5}";
        if (_lastContentKey == contentKey) return;
        _lastContentKey = contentKey;
        _description.Text = "以下新消息需要及时跟进：";
        _customers.Children.Clear();
        foreach (var row in rows)
        {
            _customers.Children.Add(new TextBlock
            {
                Text = row,
                FontSize = 14,
                Foreground = Brush.Parse("#111827"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
        }
        // The ellipsis row marks that items beyond the first five were omitted.
        if (items.Count > 5)
        {
            _customers.Children.Add(new TextBlock { Text = "…", FontSize = 18 });
        }
    }
}
