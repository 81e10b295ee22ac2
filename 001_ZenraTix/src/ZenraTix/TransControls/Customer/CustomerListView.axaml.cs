/*
 * Code-behind for a customer list that makes a CustomerListViewModel its DataContext, passing
 * itself and, optionally, dialog and toast managers. Every handler acts only while that view model
 * is the DataContext. Grid rows are numbered across pages and lose their cell-presenter margin, a
 * double-tap opens the selected comment by its numeric id, and Enter in a text box runs the search
 * command.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Quaretia.Shared;
using ZenraTix.Models;
using ZenraTix.Models.Comment;

namespace ZenraTix.TransControls.Customer;

public partial class CustomerListView : UserControl
{
    /// <summary>
    /// 初始化CustomerListView类的新实例。
    /// 对应的ViewModel实例。
    /// </summary>
    public CustomerListView()
    {
        InitializeComponent();
        DataContext = new CustomerListViewModel(this);
    }

    /// <summary>
    /// 初始化CustomerListView类的新实例。
    /// </summary>
    public CustomerListView(ISukiDialogManager dialogManager, ISukiToastManager toastManager)
    {
        InitializeComponent();
        DataContext = new CustomerListViewModel(this, dialogManager, toastManager);
    }

    /// <summary>
    /// 执行DataGrid LoadingRow操作。
    /// </summary>
    private void DataGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (DataContext is CustomerListViewModel vm)
        {
            // Number runs on across pages, e.g. page 3, size 20, row index 4 gives (3-1)*20+4+1 =
            // 45; Math.Max treats zero or negative page values as 1.
            e.Row.Tag = ((Math.Max(1, vm.CurrPage) - 1) * Math.Max(1, vm.PageSize)) + e.Row.Index + 1;
        }

        // Removing before adding keeps reused rows from stacking duplicate handlers.
        e.Row.TemplateApplied -= CustomerRow_TemplateApplied;
        e.Row.TemplateApplied += CustomerRow_TemplateApplied;

        // Clears presenters that already exist; rows whose template applies later are handled in
        // CustomerRow_TemplateApplied.
        foreach (Control presenter in e.Row.GetVisualDescendants()
                     .OfType<Control>()
                     .Where(control => control.Name == "PART_CellsPresenter"))
        {
            presenter.Margin = new Avalonia.Thickness(0);
        }
    }

    /// <summary>
    /// 执行CustomerRow TemplateApplied操作。
    /// </summary>
    private void CustomerRow_TemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (e.NameScope.Find<Control>("PART_CellsPresenter") is { } cellsPresenter)
        {
            cellsPresenter.Margin = new Avalonia.Thickness(0);
        }
    }

    /// <summary>
    /// 执行DataGrid Row DoubleTapped操作。
    /// </summary>
    private void DataGridRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Reads the grid's SelectedItem, not the tapped element; a non-numeric comment_id makes
        // the double-tap do nothing.
        if (sender is DataGrid dataGrid
            && dataGrid.SelectedItem is CommentSearchItem row
            && long.TryParse(row.comment_id, out long commentId))
        {
            if (DataContext is CustomerListViewModel vm)
            {
                vm.UpdateInfoEvent(commentId);
            }
        }
    }

    // ===================== 回车搜索 =====================

    private void OnTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is CustomerListViewModel vm)
        {
            vm.SearchEventCommand.Execute(null);
            // Marking Enter handled stops other handlers from processing it.
            e.Handled = true;
        }
    }
}
