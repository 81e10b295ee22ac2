/*
 * Forwards chat-tab rebuild and removal calls from this Avalonia control to its
 * ChatGroupViewModel, and each forwarding method silently does nothing when DataContext is not
 * that view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Toasts;
using System.Threading.Tasks;

namespace ZenraTix.TransControls.Chat;

public partial class ChatGroupView : UserControl
{
    public ChatGroupView(ViewModels.LeftMenuItem groupInfo, ISukiToastManager toastManager, bool isInit)
    {
        InitializeComponent();

        // The view model receives this control itself, along with the toast manager and group
        // info.
        DataContext = new ChatGroupViewModel(this, toastManager, groupInfo, isInit);
    }
    /// <summary>
    /// Leaves DataContext unset, so the forwarding methods stay no-ops until one is assigned.
    /// </summary>
    public ChatGroupView() { InitializeComponent(); }
    public void ReBuildChatTabs(bool isClear = false)
    {
        if (DataContext is ChatGroupViewModel vm)
        {
            vm.ReBuildChatTabs(isClear);
        }
    }
    public void RemoveBuildChatTabs(string chatId)
    {
        if (DataContext is ChatGroupViewModel vm)
        {
            vm.RemoveChatPanel(chatId, -1);
        }
    }
    public async Task RemoveCurrentChat()
    {
        if (DataContext is ChatGroupViewModel vm)
        {
            await vm.RemoveCurrPanel();
        }
    }

}
