/*
 * Backs a paged, filterable list of mass-broadcast tasks for the current owner account. Filter
 * inputs bound to the view are copied into the private applied fields only when Search or
 * ResetSearch runs, so editing an input alone does not change the list. Reload reads every task
 * for the owner from the store, wraps each in a BroadcastTaskRow, filters them in memory with
 * MatchesSearch, clamps the page and fills Tasks with one page. It then refreshes the paused state
 * and raises notifications for the derived properties. Edit and delete go back to the store with
 * the owner uid, and a delete reloads the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using Quaretia.Shared.Data;
using ZenraTix.Models;
using ZenraTix.Models.Data;

namespace ZenraTix.ViewModels;

public sealed class BroadcastTaskListViewModel : ObservableObject
{
    /// <summary>
    /// The path is passed as a lambda, so QiUtil.getSqlitePath runs only when the store invokes it,
    /// not when this view model is constructed.
    /// </summary>
    private readonly MassBroadcastTaskStore _store = new(() => QiUtil.getSqlitePath());
    public ObservableCollection<BroadcastTaskRow> Tasks { get; } = [];
    /// <summary>
    /// The first entry is the no-filter value checked in MatchesSearch. The others equal the
    /// strings BroadcastTaskRow.Status produces, so the status filter compares display text rather
    /// than enum values.
    /// </summary>
    public IReadOnlyList<string> StatusOptions { get; } = Array.AsReadOnly(new[]
    {
        "全部", "未开始", "执行中", "已完成", "已取消", "失败", "已暂停"
    });
    private string _searchKey = string.Empty;
    /// <summary>
    /// Null becomes an empty string, so the Trim call in Search never sees null.
    /// </summary>
    public string SearchKey { get => _searchKey; set => SetProperty(ref _searchKey, value ?? string.Empty); }
    private string _selectedStatus = "全部";
    /// <summary>
    /// Null falls back to the all-status option, which MatchesSearch treats as no status filter.
    /// </summary>
    public string SelectedStatus { get => _selectedStatus; set => SetProperty(ref _selectedStatus, value ?? "全部"); }
    private DateTime? _startDate;
    public DateTime? StartDate { get => _startDate; set => SetProperty(ref _startDate, value); }
    private DateTime? _endDate;
    public DateTime? EndDate { get => _endDate; set => SetProperty(ref _endDate, value); }
    private string _filterError = string.Empty;
    /// <summary>
    /// HasFilterError is computed from FilterError, so its notification is raised only when the
    /// message actually changes.
    /// </summary>
    public string FilterError { get => _filterError; private set { if (SetProperty(ref _filterError, value)) OnPropertyChanged(nameof(HasFilterError)); } }
    public bool HasFilterError => !string.IsNullOrEmpty(FilterError);
    /// <summary>
    /// These applied values are what MatchesSearch uses. Only Search and ResetSearch update them,
    /// so paging and reloads keep the last submitted filter even if the inputs were edited since.
    /// </summary>
    private string _appliedSearchKey = string.Empty;
    private string _appliedStatus = "全部";
    private DateTime? _appliedStartDate;
    private DateTime? _appliedEndDate;
    public int PageSize => 30;
    private int _currPage = 1;
    public int CurrPage => _currPage;
    private int _totalCount;
    public int TotalCount => _totalCount;
    public string CurrPageInfo => $"第 {CurrPage} 页 / 共 {PageCount} 页";
    public bool CanPreviousPage => CurrPage > 1;
    public bool CanNextPage => CurrPage < PageCount;
    /// <summary>
    /// Never below 1, so an empty result shows page 1 of 1 and the clamp in Reload has a valid
    /// upper bound. Example: 61 matches / 30 = 2.03, rounded up to 3 pages; 0 matches gives 1.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling((double)TotalCount / PageSize));
    private BroadcastTaskRow? _selectedTask;
    /// <summary>
    /// CanEdit and CanDelete depend on the selection, so they are re-raised only after a real
    /// change.
    /// </summary>
    public BroadcastTaskRow? SelectedTask { get => _selectedTask; set { if (!SetProperty(ref _selectedTask, value)) return; OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(CanDelete)); } }
    private string _information = string.Empty;
    public string Information { get => _information; private set => SetProperty(ref _information, value); }
    /// <summary>
    /// False when nothing is selected or the selected task is running. CanDelete applies the same
    /// rule.
    /// </summary>
    public bool CanEdit => SelectedTask is { TaskInfo.Status: not MassBroadcastTaskStatus.Running };
    public bool CanDelete => SelectedTask is { TaskInfo.Status: not MassBroadcastTaskStatus.Running };
    /// <summary>
    /// Starts paused, so before the first Reload the view shows the resume action and broadcast as
    /// disabled.
    /// </summary>
    private bool _isGloballyPaused = true;
    public string QueueActionText => _isGloballyPaused ? "恢复执行" : "全部暂停";
    public bool IsBroadcastEnabled => !_isGloballyPaused;
    public string ExecutionStateText => IsBroadcastEnabled ? "群发启用" : "群发暂停";

    /// <summary>
    /// A child account with a non-blank parent id works under the parent's uid. With no active user
    /// the result is empty, which Reload treats as paused.
    /// </summary>
    public static string GetOwnerUid()
    {
        var user = new Curruser().getActiveCurrUser();
        return user is null ? string.Empty : user.curruser_ischild && !string.IsNullOrWhiteSpace(user.curruser_parentid)
            ? user.curruser_parentid
            : user.curruser_uid;
    }

    public void Search()
    {
        // Only the calendar dates are compared, so a later time on the same day is accepted. On
        // error the applied filters and the list stay as they were.
        if (StartDate is { } start && EndDate is { } end && start.Date > end.Date)
        {
            FilterError = "开始日期不能晚于结束日期";
            return;
        }
        FilterError = string.Empty;
        _appliedSearchKey = SearchKey.Trim();
        _appliedStatus = SelectedStatus;
        // Truncated to midnight to match the .Date comparison in MatchesSearch.
        _appliedStartDate = StartDate?.Date;
        _appliedEndDate = EndDate?.Date;
        // Restarts at page 1 because the new filter may produce fewer pages.
        _currPage = 1;
        Reload();
    }

    public void ResetSearch()
    {
        SearchKey = string.Empty;
        SelectedStatus = "全部";
        StartDate = null;
        EndDate = null;
        FilterError = string.Empty;
        _appliedSearchKey = string.Empty;
        _appliedStatus = "全部";
        _appliedStartDate = null;
        _appliedEndDate = null;
        _currPage = 1;
        Reload();
    }

    public void PreviousPage() { if (!CanPreviousPage) return; _currPage--; Reload(); }
    public void NextPage() { if (!CanNextPage) return; _currPage++; Reload(); }

    public void Reload()
    {
        // Remembered so the same task is reselected if it is still on the loaded page; otherwise
        // the first row is selected.
        var selectedId = SelectedTask?.TaskInfo.TaskId;
        try
        {
            var ownerUid = GetOwnerUid();
            // The whole list is loaded and filtered in memory, so TotalCount counts matching
            // tasks, not all tasks.
            var matched = _store.ListTasks(ownerUid).Select(task => new BroadcastTaskRow(task)).Where(MatchesSearch).ToList();
            _totalCount = matched.Count;
            // Keeps the page valid when the list shrinks. Example: on page 3 with 61 matches,
            // deleting one leaves 60, which is 2 pages, so the page becomes 2.
            _currPage = Math.Clamp(_currPage, 1, PageCount);
            Tasks.Clear();
            // Numbering continues across pages. Page 2 with 30 rows per page numbers its rows 31
            // to 60.
            var offset = (CurrPage - 1) * PageSize;
            foreach (var task in matched.Skip(offset).Take(PageSize))
            {
                task.SequenceNumber = ++offset;
                Tasks.Add(task);
            }
            SelectedTask = Tasks.FirstOrDefault(row => row.TaskInfo.TaskId == selectedId) ?? Tasks.FirstOrDefault();
            // A missing owner uid counts as paused without querying the store.
            _isGloballyPaused = string.IsNullOrWhiteSpace(ownerUid) || _store.GetRuntime(ownerUid).IsPaused;
            OnPropertyChanged(nameof(QueueActionText));
            OnPropertyChanged(nameof(IsBroadcastEnabled));
            OnPropertyChanged(nameof(ExecutionStateText));
            Information = _isGloballyPaused ? "全部群发任务已暂停，可调整任务后继续执行。" : string.Empty;
        }
        catch (Exception ex)
        {
            // A failed load leaves an empty first page. The notifications after the try/catch run
            // on both paths.
            Tasks.Clear();
            SelectedTask = null;
            _totalCount = 0;
            _currPage = 1;
            Information = "群发任务加载失败，请重试。";
            QiLog.error(ex, "[MassBroadcast] Load task list failed");
        }
        // These derived properties have no notifying setters, so they must be raised explicitly
        // after every reload.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(CurrPage));
        OnPropertyChanged(nameof(CurrPageInfo));
        OnPropertyChanged(nameof(CanPreviousPage));
        OnPropertyChanged(nameof(CanNextPage));
    }

    private bool MatchesSearch(BroadcastTaskRow task)
    {
        // Status is compared as display text, so it must match the labels in StatusOptions.
        if (_appliedStatus != "全部" && task.Status != _appliedStatus) return false;
        // The date range is checked against the planned start's calendar day, with both ends
        // inclusive.
        var createdDate = task.TaskInfo.PlannedStartAt.Date;
        if (_appliedStartDate is { } start && createdDate < start) return false;
        if (_appliedEndDate is { } end && createdDate > end) return false;
        // The keyword matches, case-insensitively as a substring, the name (including the
        // placeholder for unnamed tasks), the platform label, the window title and the status
        // label. A null window never matches, and any one field matching is enough.
        return string.IsNullOrEmpty(_appliedSearchKey) ||
            task.TaskName.Contains(_appliedSearchKey, StringComparison.OrdinalIgnoreCase) ||
            task.Platform.Contains(_appliedSearchKey, StringComparison.OrdinalIgnoreCase) ||
            (task.Window?.Contains(_appliedSearchKey, StringComparison.OrdinalIgnoreCase) ?? false) ||
            task.Status.Contains(_appliedSearchKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-reads the task from the store instead of using the row's cached info. A task that was
    /// removed, or has started running since the last reload, returns null.
    /// </summary>
    public MassBroadcastTaskInfo? GetSelectedForEdit()
    {
        if (SelectedTask is null) return null;
        var task = _store.GetTask(SelectedTask.TaskInfo.TaskId, GetOwnerUid());
        return task is null || task.Status == MassBroadcastTaskStatus.Running ? null : task;
    }

    /// <summary>
    /// Reloads whatever the result, so the list reflects the store after the attempt.
    /// </summary>
    public bool DeleteTask(long taskId)
    {
        var result = _store.DeleteTask(taskId, GetOwnerUid());
        Reload();
        return result;
    }
}

/// <summary>
/// Read-only display wrapper over a MassBroadcastTaskInfo. Only SequenceNumber is writable, and
/// Reload sets it.
/// </summary>
public sealed class BroadcastTaskRow
{
    public int SequenceNumber { get; set; }
    public MassBroadcastTaskInfo TaskInfo { get; }
    public string TaskName => string.IsNullOrWhiteSpace(TaskInfo.TaskName) ? "未命名任务" : TaskInfo.TaskName;
    /// <summary>
    /// Any platform value not starting with telegram, including an empty one, is shown as WhatsApp.
    /// </summary>
    public string Platform => TaskInfo.Platform.StartsWith("telegram", StringComparison.OrdinalIgnoreCase) ? "Telegram" : "WhatsApp";
    public string? Window => TaskInfo.WindowTitle;
    public int PlannedCount => TaskInfo.PlannedRecipientCount;
    public int ActualCount => TaskInfo.ActualRecipientCount;
    public string Interval => $"{TaskInfo.IntervalSeconds} 秒";
    public string PlannedStart => Format(TaskInfo.PlannedStartAt);
    public string ActualStart => Format(TaskInfo.ActualStartAt);
    public string ActualCompleted => Format(TaskInfo.ActualCompletedAt);
    /// <summary>
    /// Any status not listed here falls to the not-started label.
    /// </summary>
    public string Status => TaskInfo.Status switch
    {
        MassBroadcastTaskStatus.Running => "执行中",
        MassBroadcastTaskStatus.Completed => "已完成",
        MassBroadcastTaskStatus.Cancelled => "已取消",
        MassBroadcastTaskStatus.Failed => "失败",
        MassBroadcastTaskStatus.Paused => "已暂停",
        _ => "未开始"
    };
    public BroadcastTaskRow(MassBroadcastTaskInfo task) => TaskInfo = task;
    /// <summary>
    /// Both null and default(DateTime) display as "-".
    /// </summary>
    private static string Format(DateTime? value) => value is { } date && date != default
        ? date.ToString("yyyy-MM-dd HH:mm:ss") : "-";
}
