/*
 * Avalonia control that, given dialog and toast services, a parent account view and an optional
 * id, builds its view model and sets it as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace ZenraTix.TransControls.Account
{
    public partial class AccountSubEditView : UserControl
    {
        public AccountSubEditView() => InitializeComponent();

        public AccountSubEditView(ISukiDialog suDialog, ISukiToastManager suToast, AccountInfoView parentView, string id = "")
        {
            InitializeComponent();
            // The view model receives this control itself, so it is built only after
            // InitializeComponent has loaded the XAML content.
            this.DataContext = new AccountSubEditViewModel(this, suDialog, suToast, parentView, id);
        }
    }
}
