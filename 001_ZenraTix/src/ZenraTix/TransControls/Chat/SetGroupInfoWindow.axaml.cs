/*
 * Avalonia window whose bindings come from a SetGroupInfoViewModel built from the window itself, a
 * group id, a group name and the main view model.
 */
using Avalonia;
using Avalonia.Controls;

using SukiUI.Controls;
using System.ComponentModel.DataAnnotations;

using ZenraTix.ViewModels;
using AldeVik;

namespace ZenraTix.TransControls.Chat
{
    public partial class SetGroupInfoWindow : SukiWindow
    {
        /// <summary>
        /// Loads the markup only and leaves DataContext unset.
        /// </summary>
        public SetGroupInfoWindow() => InitializeComponent();

        public SetGroupInfoWindow(string groupId, string groupName, MainWindowViewModel vm)
        {
            InitializeComponent();
            this.DataContext = new SetGroupInfoViewModel(this, groupId, groupName, vm);
        }
    }
}
