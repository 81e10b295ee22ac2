using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZenraTix.TransControls.Chat;

/// <summary>
/// 分组内没有应用时显示的提示
/// </summary>
public class GroupChatEmptyView : UserControl
{
    public GroupChatEmptyView()
    {
        Content = new TextBlock
        {
            Text = "当前分组还没有应用，请右键点击左侧分组，选择“添加应用”或“添加网址”。",
            FontSize = 16,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
