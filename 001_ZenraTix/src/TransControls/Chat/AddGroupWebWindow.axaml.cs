/*
 * Shows a SukiUI window whose bindings use an AddGroupWebViewModel, built from the window itself,
 * the group id and name, and the main view model.
 */
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat;

public partial class AddGroupWebWindow : SukiUI.Controls.SukiWindow
{
    public AddGroupWebWindow(string groupId, string groupName, MainWindowViewModel vm)
    {
        InitializeComponent();
        DataContext = new AddGroupWebViewModel(this, groupId, groupName, vm);
    }
    /// <summary>
    /// This constructor leaves DataContext unset, so the window has no view model.
    /// </summary>
    public AddGroupWebWindow()
    {
        InitializeComponent();
    }
}
