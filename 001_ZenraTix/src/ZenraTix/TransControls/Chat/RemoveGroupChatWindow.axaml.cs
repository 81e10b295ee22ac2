/*
 * A dialog window that builds its view model around itself, so bound commands can close it.
 */
using Avalonia.Controls;
using SukiUI.Controls;

namespace ZenraTix.TransControls.Chat
{
    public partial class RemoveGroupChatWindow : SukiWindow
    {
        public RemoveGroupChatWindow()
        {
            this.InitializeComponent();
            this.DataContext = new RemoveGroupChatViewModel(this);
        }
    }
}
