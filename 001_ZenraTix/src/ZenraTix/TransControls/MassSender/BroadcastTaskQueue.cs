/*
 * Runs one account's scheduled broadcast tasks one at a time, driven by a one-second
 * DispatcherTimer and by explicit resume calls. InitializeAsync must run first: when unfinished
 * tasks exist it sets the pause flag, asks the user which tasks to continue, then starts the
 * timer. Each pass of RunDueTasksAsync takes the first due task from the store, finds the chat
 * group holding its window, activates that tab, and runs it through a new MassSenderViewModel
 * behind a modal BroadcastExecutionWindow. The pause flag lives in the store per OwnerUid.
 * _activeSender is the link that lets PauseAll and Dispose reach a send in progress.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using SukiUI.Toasts;
using Quaretia.Shared.Data;
using ZenraTix.Models;
using ZenraTix.Models.Data;
using ZenraTix.TransControls.Chat;

namespace ZenraTix.TransControls.MassSender;
/// <summary>
/// 桌面群发任务的全局 FIFO 执行器。
/// </summary>
public sealed class BroadcastTaskQueue : IDisposable
{
    /// <summary>
    /// 获取任务归属账号 UID。
    /// </summary>
    public string OwnerUid { get; }
    private readonly MassBroadcastTaskStore _store = new(QiUtil.getSqlitePath);
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly MainWindow _owner;
    private readonly Func<List<ChatGroupViewModel>> _getGroups;
    private readonly Func<ChatGroupViewModel, string, Task>? _activateTab;
    private readonly Func<bool>? _editorOpening;
    private MassSenderViewModel? _activeSender;
    /// <summary>
    /// _busy stops a timer tick from starting a second pass while an earlier pass is still awaiting
    /// a send.
    /// </summary>
    private bool _initialized, _busy, _disposed;

    /// <summary>
    /// 当任务调度状态发生变化时触发。
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// 初始化 BroadcastTaskQueue。
    /// </summary>
    /// <param name="window">界面所属窗口，用于调度前的可见性检查。</param>
    /// <param name="getGroups">当前账户可发送群发任务的聊天群组获取器。</param>
    /// <param name="activateTabAsync">激活目标会话窗口的委托。</param>
    /// <param name="isEditorOpen">返回是否正在打开编辑器。</param>
    public BroadcastTaskQueue(MainWindow window, Func<List<ChatGroupViewModel>> getGroups, Func<ChatGroupViewModel, string, Task>? activateTabAsync = null, Func<bool>? isEditorOpen = null)
    {
        _owner = window; _getGroups = getGroups; _activateTab = activateTabAsync; _editorOpening = isEditorOpen;
        var curruser = new Curruser().getActiveCurrUser();
        // A child account uses its parent's ID. With no active user, OwnerUid is empty, which
        // makes IsPaused true and makes InitializeAsync return at once, so nothing ever runs.
        OwnerUid = curruser?.curruser_ischild == true && !string.IsNullOrWhiteSpace(curruser.curruser_parentid)
            ? curruser.curruser_parentid
            : curruser?.curruser_uid ?? string.Empty;
        _timer.Tick += OnTick;
        _owner.Closed += (_, _) => Dispose();
    }
    /// <summary>
    /// 获取全局执行队列是否处于暂停状态。
    /// </summary>
    public bool IsPaused => string.IsNullOrWhiteSpace(OwnerUid) || _store.GetRuntime(OwnerUid).IsPaused;

    /// <summary>
    /// 执行队列初始化。
    /// </summary>
    public async Task InitializeAsync(bool startWhenIdle = false)
    {
        if (_initialized || _disposed || string.IsNullOrWhiteSpace(OwnerUid)) return;
        _initialized = true;
        try
        {
            var tasks = _store.ListPendingTasks(OwnerUid);
            if (tasks.Count > 0)
            {
                // The pause flag is written before the dialog opens, and the pending list is read
                // again so the dialog reflects the store after that write.
                _store.SetGlobalPaused(OwnerUid, true);
                tasks = _store.ListPendingTasks(OwnerUid);
                if (tasks.Count > 0)
                {
                    var confirmation = new BroadcastStartupWindow(tasks);
                    await confirmation.ShowDialog(_owner);
                    _store.ResumeSelectedTasks(OwnerUid, confirmation.SelectedTaskIds);
                }
            }
            else if (startWhenIdle)
            {
                _store.SetGlobalPaused(OwnerUid, false);
            }
            Changed?.Invoke();
            _timer.Start();
            await RunDueTasksAsync();
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "群发任务队列初始化失败");
            // Clearing the flag lets a later InitializeAsync or ResumeAllAsync call try again.
            _initialized = false;
        }
    }
    /// <summary>
    /// 请求暂停全部任务，并暂停正在运行的群发。
    /// </summary>
    public void PauseAll()
    {
        _store.SetGlobalPaused(OwnerUid, true);
        if (_activeSender is not null)
            _activeSender.PauseSendCommand.Execute(null);
        Changed?.Invoke();
    }
    /// <summary>
    /// 由当前运行任务进度窗口请求全局暂停，避免绕过真实进度。
    /// </summary>
    private void PauseFromSender()
    {
        // Unlike PauseAll, this only records the flag and raises Changed. It does not call the
        // sender's pause command.
        _store.SetGlobalPaused(OwnerUid, true);
        Changed?.Invoke();
    }

    /// <summary>
    /// 恢复可运行任务。
    /// </summary>
    public async Task ResumeAllAsync()
    {
        if (_disposed) return;
        // The first resume goes through initialization instead, and that only clears the pause
        // when no tasks are pending.
        if (!_initialized)
        {
            await InitializeAsync(true);
            return;
        }
        _store.SetGlobalPaused(OwnerUid, false);
        Changed?.Invoke();
        await RunDueTasksAsync();
    }

    /// <summary>
    /// Exceptions are caught here because an async void handler returns no Task that could carry
    /// them.
    /// </summary>
    private async void OnTick(object? sender, EventArgs args)
    {
        try { await RunDueTasksAsync(); }
        catch (Exception ex) { QiLog.error(ex, "群发任务队列检查失败"); }
    }

    /// <summary>
    /// 执行已到期的群发任务。
    /// </summary>
    public async Task RunDueTasksAsync()
    {
        // Any visible owned window blocks a run, including the startup dialog and the progress
        // window of a run already underway.
        if (!_initialized || _disposed || _busy || !_owner.IsVisible || IsPaused || (_editorOpening?.Invoke() ?? false)
            || _owner.OwnedWindows.Any(window => window.IsVisible)) return;
        _busy = true;
        try
        {
            // The conditions are checked again before each task, so PauseAll or Dispose stops the
            // loop once the current task returns.
            while (!_disposed && _owner.IsVisible && !IsPaused)
            {
                var task = _store.ListDueTasks(OwnerUid).FirstOrDefault();
                if (task is null) break;
                var group = _getGroups().FirstOrDefault(item => item.GetAllChatTabs()
                    .Any(tab => tab.tabId == task.WindowId));
                if (group is null)
                {
                    _store.UpdateStatus(task.TaskId, OwnerUid, MassBroadcastTaskStatus.Failed,
                        "聊天窗口未就绪或已移除，请编辑任务后重试。");
                    Changed?.Invoke();
                    continue;
                }
                try
                {
                    if (_activateTab is not null)
                        await _activateTab(group, task.WindowId);
                }
                catch (Exception activationEx)
                {
                    _store.UpdateStatus(task.TaskId, OwnerUid, MassBroadcastTaskStatus.Failed,
                        activationEx.Message);
                    QiLog.error(activationEx, "无法激活群发窗口");
                    Changed?.Invoke();
                    continue;
                }
                // 激活窗口后重新确认本任务仍到期且队列未暂停，才继续执行
                task = _store.ListDueTasks(OwnerUid).FirstOrDefault(item => item.TaskId == task.TaskId);
                if (task is null || IsPaused) continue;

                // Each task gets its own view model. It is attached to the queue only for the span
                // of this run.
                var sender = new MassSenderViewModel(_getGroups(), _activateTab);
                _activeSender = sender;
                sender.PauseAllRequested += PauseFromSender;
                var progress = new BroadcastExecutionWindow(sender, task.TaskName);
                // The dialog's Task is held rather than awaited, so the send runs while the modal
                // window is up.
                var modal = progress.ShowDialog(_owner);
                try { await sender.ExecuteBroadcastTaskAsync(task.TaskId); }
                catch (Exception ex)
                {
                    _store.UpdateStatus(task.TaskId, OwnerUid, MassBroadcastTaskStatus.Failed, ex.Message);
                    QiLog.error(ex, "群发任务执行失败");
                }
                finally
                {
                    sender.PauseAllRequested -= PauseFromSender;
                    // Finish marks the window finished before closing it, so its OnClosing allows
                    // the close. Awaiting the dialog afterwards makes sure it has closed before
                    // the next task starts.
                    _activeSender = null; progress.Finish(); await modal; Changed?.Invoke();
                }
            }
        }
        finally { _busy = false; }
    }
    /// <summary>
    /// This does not wait for a running send. It stores the pause flag and asks the active sender
    /// to pause, and the loop exits at its next check of _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true; _timer.Stop(); _timer.Tick -= OnTick;
        if (_activeSender is not null)
        {
            _store.SetGlobalPaused(OwnerUid, true);
            _activeSender.PauseSendCommand.Execute(null);
        }
    }
}
