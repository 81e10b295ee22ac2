using Avalonia.Controls;
using SukiUI.Controls;
using ZenraTix.Models.Api.Cloud;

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
