/*
 * Loads the change-password window's markup, then sets its data context to a view model that is
 * handed this window.
 */
using SukiUI.Controls;

namespace ZenraTix.TransControls.Account;

public partial class ChangePasswordWindow : SukiWindow
{
    public ChangePasswordWindow()
    {
        InitializeComponent();
        DataContext = new ChangePasswordViewModel(this);
    }

}
