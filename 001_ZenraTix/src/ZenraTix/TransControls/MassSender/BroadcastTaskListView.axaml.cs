/*
 * Shows a paged, searchable grid of mass-broadcast tasks bound to its own view model. The grid
 * reloads once when the control is attached to the visual tree, then every second until it is
 * detached. Search, paging and reload pass straight to the view model. Create, edit, pause and
 * resume go through the main window's view model. Delete and all error reports use a modal message
 * box owned by the enclosing window, and failures are logged rather than thrown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Linq;
using System.Threading.Tasks;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.MassSender;

public partial class BroadcastTaskListView : UserControl
{
    private readonly BroadcastTaskListViewModel _viewModel = new();
    /// <summary>
    /// Started and stopped along with the control's presence in the visual tree, so a detached view
    /// stops polling.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set while a pause or resume is in progress, so further clicks on the switch are ignored
    /// until it finishes.
    /// </summary>
    private bool _changingExecutionState;

    public BroadcastTaskListView()
    {
        InitializeComponent();

        DataContext = _viewModel;
        _refreshTimer.Tick += (_, _) => RefreshTasks();
        AttachedToVisualTree += (_, _) =>
        {
            // Reloads at once so the grid fills without waiting for the first tick.
            RefreshTasks();
            _refreshTimer.Start();
        };
        DetachedFromVisualTree += (_, _) => _refreshTimer.Stop();
    }

    public void RefreshTasks()
    {
        _viewModel.Reload();
    }

    private void TaskGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // LoadingRow can fire again for a reused row, so the handler is removed before it is added
        // to keep a single subscription.
        e.Row.TemplateApplied -= TaskRow_TemplateApplied;
        e.Row.TemplateApplied += TaskRow_TemplateApplied;
        // Handles rows whose template is already applied; for new rows nothing is found here and
        // TaskRow_TemplateApplied zeroes the margin instead.
        foreach (var control in e.Row.GetVisualDescendants().OfType<Control>().Where(control => control.Name == "PART_CellsPresenter"))
            control.Margin = new Thickness(0);
    }

    private void TaskRow_TemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (e.NameScope.Find<Control>("PART_CellsPresenter") is { } presenter)
            presenter.Margin = new Thickness(0);
    }

    private void Reload_Click(object? sender, RoutedEventArgs e) => RefreshTasks();
    private void Search_Click(object? sender, RoutedEventArgs e) => _viewModel.Search();
    private void ResetSearch_Click(object? sender, RoutedEventArgs e) => _viewModel.ResetSearch();
    private void Search_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        _viewModel.Search();
        e.Handled = true;
    }

    private void PreviousPage_Click(object? sender, RoutedEventArgs e) => _viewModel.PreviousPage();
    private void NextPage_Click(object? sender, RoutedEventArgs e) => _viewModel.NextPage();
    private async void New_Click(object? sender, RoutedEventArgs e) => await OpenEditorAsync(null);

    private async void ExecutionSwitch_Click(object? sender, RoutedEventArgs e)
    {
        if (_changingExecutionState || sender is not ToggleSwitch toggle)
            return;

        var topLevel = TopLevel.GetTopLevel(this);
        // Without a Window whose data context is the main view model, the click is ignored and the
        // queue is left untouched.
        if (topLevel is not Window { DataContext: MainWindowViewModel viewModel })
            return;

        _changingExecutionState = true;
        toggle.IsEnabled = false;
        try
        {
            // The switch's new checked state picks the action: checked resumes the queue
            // asynchronously, unchecked pauses it synchronously.
            if (toggle.IsChecked == true)
                await viewModel.ResumeBroadcastQueueAsync();
            else
                viewModel.PauseBroadcastQueue();
        }
        catch (Exception ex)
        {
            Models.QiLog.error(ex, "[MassBroadcast] Change queue state failed");
            await ShowMessageAsync("切换群发暂停状态失败，请重试。");
        }
        finally
        {
            _changingExecutionState = false;
            toggle.IsEnabled = true;
            // Reloading here lets the grid show the queue's actual state, including after a failed
            // change.
            RefreshTasks();
        }
    }

    private async void Edit_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var task = _viewModel.GetSelectedForEdit();
            // On a null result the list is reloaded and the user is asked to pause running tasks
            // first; the editor is not opened.
            if (task is null)
            {
                RefreshTasks();
                await ShowMessageAsync("任务状态已变化，请先暂停正在执行的任务。");
                return;
            }

            await OpenEditorAsync(task);
        }
        catch (Exception ex)
        {
            Models.QiLog.error(ex, "[MassBroadcast] Open task editor failed");
            await ShowMessageAsync("打开群发任务失败，请重试。");
        }
    }

    /// <summary>
    /// New_Click passes null here, and the list is reloaded once the editor call returns.
    /// </summary>
    private async Task OpenEditorAsync(Quaretia.Shared.Data.MassBroadcastTaskInfo? task)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is not Window { DataContext: MainWindowViewModel viewModel })
            return;

        try
        {
            await viewModel.OpenBroadcastTaskEditorAsync(task);
            RefreshTasks();
        }
        catch (Exception ex)
        {
            Models.QiLog.error(ex, "[MassBroadcast] Open task editor failed");
            await ShowMessageAsync("打开群发任务失败，请重试。");
        }
    }

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        var selected = _viewModel.SelectedTask;
        if (selected is null || !_viewModel.CanDelete)
            return;

        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null)
            return;

        var confirmed = await TransControls.Message.TrMessageBoxWindow.ShowDialog(
            owner,
            $"确定删除群发任务“{selected.TaskName}”吗？删除后无法恢复。",
            showCancel: true);
        if (!confirmed)
            return;

        try
        {
            // A false result is reported as the task possibly having started running since the
            // list was loaded.
            if (!_viewModel.DeleteTask(selected.TaskInfo.TaskId))
                await ShowMessageAsync("任务可能已开始执行，无法删除，请刷新后重试。");
        }
        catch (Exception ex)
        {
            Models.QiLog.error(ex, "[MassBroadcast] Delete task failed");
            await ShowMessageAsync("删除群发任务失败，请重试。");
        }
    }

    private Task ShowMessageAsync(string message)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        // With no owning Window, the message is dropped and an already completed task is returned,
        // so callers can still await it.
        return owner is null
            ? Task.CompletedTask
            : TransControls.Message.TrMessageBoxWindow.ShowDialog(owner, message, showCancel: false);
    }
}
