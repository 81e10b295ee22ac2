/*
 * Avalonia control that creates its own view model from the dialog and toast managers, numbers
 * grid rows from one, and passes a double-tapped sub-member's user_id to the view model's
 * UpdateInfoEvent.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using ZenraTix.Models.Api.Member;

namespace ZenraTix.TransControls.Account;

public partial class AccountInfoView : UserControl
{
    public AccountInfoView(SukiUI.Dialogs.ISukiDialogManager dialogManager, SukiUI.Toasts.ISukiToastManager toastManager)
    {
        InitializeComponent();
        this.DataContext = new AccountInfoViewModel(this,dialogManager,toastManager);
    }

    private void DataGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // The row tag holds a one-based number, so index 0 shows as 1.
        e.Row.Tag = e.Row.Index+1;
    }

    private void DataGridRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // The tap is ignored unless the sender is a DataGrid whose selected item is a
        // SubMemberListClientItem.
        SubMemberListClientItem? item = (sender as DataGrid)?.SelectedItem as SubMemberListClientItem;
        if (item == null)
        {
            return;
        }
        string userid = item.user_id;

        AccountInfoViewModel info = this.DataContext as AccountInfoViewModel;
        if (info != null)
        {
            info.UpdateInfoEvent(userid);
        }
    }
}
