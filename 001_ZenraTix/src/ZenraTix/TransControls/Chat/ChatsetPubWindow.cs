/*
 * Window that loads its markup and, when given a chat id and chat view model, binds a
 * ChatsetPubViewModel as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZenraTix.TransControls.Chat;

public partial class ChatsetPubWindow : SukiUI.Controls.SukiWindow
{
    /// <summary>
    /// Only loads the markup and leaves DataContext unset.
    /// </summary>
    public ChatsetPubWindow() => InitializeComponent();

    public ChatsetPubWindow(string chatId, ChatViewModel vm)
    {
        this.InitializeComponent();
        // The view model also receives this window itself.
        this.DataContext = new ChatsetPubViewModel(this, chatId, vm);
    }
}
