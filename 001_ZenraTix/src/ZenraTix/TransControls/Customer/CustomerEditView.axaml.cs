/*
 * Avalonia control for editing a customer; the main constructor hands itself, the dialog and toast
 * services, the parent list and an id (default 0) to a new view model.
 */
using Avalonia.Controls;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace ZenraTix.TransControls.Customer;

public partial class CustomerEditView : UserControl
{
    public CustomerEditView(ISukiDialog suDialog, ISukiToastManager suToast, CustomerListView parentView, 
        long id = 0)
    {
        InitializeComponent();
        DataContext=new CustomerEditViewModel(this,suDialog, suToast, parentView,id);
    }

    /// <summary>
    /// Builds the controls but sets no DataContext, so bindings have no view model.
    /// </summary>
    public CustomerEditView()
    {
        InitializeComponent();
    }
}
