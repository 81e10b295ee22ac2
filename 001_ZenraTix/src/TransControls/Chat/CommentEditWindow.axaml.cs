/*
 * Builds a window whose DataContext is a CommentEditViewModel, created from the window itself plus
 * whatever chat, user and WhatsApp context the chosen constructor receives.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Quaretia.Shared.Comments;
using SukiUI.Controls;

namespace ZenraTix.TransControls.Chat;

public partial class CommentEditWindow : SukiWindow
{
    public CommentEditWindow()
    {
        InitializeComponent();
        // The view model gets only this window, with no chat or user context.
        DataContext = new CommentEditViewModel(this);
    }

    /// <summary>
    /// displayName defaults to an empty string when the caller omits it.
    /// </summary>
    public CommentEditWindow(ChatViewModel vm, string chatId, string userCode, string displayName = "")
    {
        InitializeComponent();
        DataContext = new CommentEditViewModel(this, vm, chatId, userCode, displayName);
    }

    public CommentEditWindow(ChatViewModel vm, string chatId, string userCode, string displayName, WhatsAppCommentContext whatsappContext)
    {
        InitializeComponent();
        // Like the constructor above, but it also forwards the WhatsApp context to the view model.
        DataContext = new CommentEditViewModel(this, vm, chatId, userCode, displayName, whatsappContext);
    }
}
