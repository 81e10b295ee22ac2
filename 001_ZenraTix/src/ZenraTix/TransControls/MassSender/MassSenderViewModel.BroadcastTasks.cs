/*
 * Persists, reloads and runs mass broadcast tasks for this view model. SaveBroadcastTask turns the
 * editor's window, selected contacts, message and attachment into a task with one recipient row
 * each, stored through _taskStore. ExecuteBroadcastTaskAsync reloads a stored task, reselects its
 * pending contacts, marks it Running and calls StartSend. Progress comes back through
 * BeginSqliteRecipientAttempt and SyncSqliteProgress, which write recipient rows and counters. The
 * fields _broadcastTask and _broadcastRecipients hold the task being edited or run, while
 * _executionInProgress, _pauseExitRequested and _abortRequested let stop and pause requests reach
 * a run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.EntityFrameworkCore;
using System.Data;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Entity;
using ZenraTix.ViewModels;
using Quaretia.Shared.Data;
using Newtonsoft.Json;

namespace ZenraTix.TransControls.MassSender
{
    public partial class MassSenderViewModel : ViewModelBase
    {
        /// <summary>
        /// Each of these three bool properties reports whether _selectedTaskStatus equals its
        /// status. Assigning true selects that status; assigning false, or assigning while
        /// CanEditTaskStatus is false, does nothing. So at most one of them reads true.
        /// </summary>
        public bool IsTaskNotStarted
        {
            get => _selectedTaskStatus == MassBroadcastTaskStatus.NotStarted;
            set
            {
                if (value && CanEditTaskStatus)
                    SetSelectedTaskStatus(MassBroadcastTaskStatus.NotStarted);
            }
        }

        public bool IsTaskCancelled
        {
            get => _selectedTaskStatus == MassBroadcastTaskStatus.Cancelled;
            set
            {
                if (value && CanEditTaskStatus)
                    SetSelectedTaskStatus(MassBroadcastTaskStatus.Cancelled);
            }
        }

        public bool IsTaskPaused
        {
            get => _selectedTaskStatus == MassBroadcastTaskStatus.Paused;
            set
            {
                if (value && CanEditTaskStatus)
                    SetSelectedTaskStatus(MassBroadcastTaskStatus.Paused);
            }
        }

        /// <summary>
        /// Editing is allowed only while no run is in progress here and the loaded task is not
        /// Running, Completed or Cancelled. With no loaded task the Status is null, which passes
        /// the pattern, so a new task is editable.
        /// </summary>
        public bool CanEditTaskStatus => !_executionInProgress &&
            _broadcastTask?.Status is not (MassBroadcastTaskStatus.Running or MassBroadcastTaskStatus.Completed or MassBroadcastTaskStatus.Cancelled);

        /// <summary>
        /// These three statuses have no editor toggle; SystemTaskStatusText gives a label for them
        /// and an empty string for every other status.
        /// </summary>
        public bool HasSystemTaskStatus => _selectedTaskStatus is MassBroadcastTaskStatus.Running
            or MassBroadcastTaskStatus.Completed or MassBroadcastTaskStatus.Failed;

        public string SystemTaskStatusText => _selectedTaskStatus switch
        {
            MassBroadcastTaskStatus.Running => "执行中",
            MassBroadcastTaskStatus.Completed => "已完成",
            MassBroadcastTaskStatus.Failed => "失败",
            _ => string.Empty
        };

        /// <summary>
        /// Use this instead of writing the field directly: it raises change notifications for every
        /// property derived from _selectedTaskStatus, so the toggles, edit flag and status label
        /// stay in step.
        /// </summary>
        private void SetSelectedTaskStatus(MassBroadcastTaskStatus status)
        {
            _selectedTaskStatus = status;
            OnPropertyChanged(nameof(IsTaskNotStarted));
            OnPropertyChanged(nameof(IsTaskCancelled));
            OnPropertyChanged(nameof(IsTaskPaused));
            OnPropertyChanged(nameof(CanEditTaskStatus));
            OnPropertyChanged(nameof(HasSystemTaskStatus));
            OnPropertyChanged(nameof(SystemTaskStatusText));
        }

        /// <summary>
        /// Gives the status the editor shows for a stored task. A manual pause shows as Paused, but
        /// Paused without the manual flag shows as NotStarted, since SaveBroadcastTask stores that
        /// form when the owner's runtime is paused. Every other status passes through.
        /// </summary>
        private static MassBroadcastTaskStatus GetEditorTaskStatus(MassBroadcastTaskInfo task)
        {
            if (task.IsManuallyPaused) return MassBroadcastTaskStatus.Paused;
            return task.Status == MassBroadcastTaskStatus.Paused
                ? MassBroadcastTaskStatus.NotStarted
                : task.Status;
        }

        /// <summary>
        /// TaskSaved fires only after a save succeeds and the editor state has been refreshed.
        /// </summary>
        public event Action TaskSaved;
        public event Action PauseAllRequested;

        public string SelectedWindowText
        {
            // Reads the first selected tab, or falls back to a prompt. The getter raises nothing
            // itself, so NotifySelectedWindowChanged must be called whenever the tab selection
            // changes.
            get => TabItems.FirstOrDefault(tab => tab.IsSelected)?.Title ?? "请选择一个聊天窗口";
        }

        public void NotifySelectedWindowChanged() => OnPropertyChanged(nameof(SelectedWindowText));

        /// <summary>
        /// A child account with a parent id reads and writes tasks under the parent's uid; other
        /// accounts use their own. An empty result means no active user, and SaveBroadcastTask
        /// rejects it.
        /// </summary>
        private static string GetBroadcastOwnerUid()
        {
            var user = new Curruser().getActiveCurrUser();
            if (user == null) return string.Empty;
            return user.curruser_ischild && !string.IsNullOrWhiteSpace(user.curruser_parentid)
                ? user.curruser_parentid
                : user.curruser_uid;
        }

        /// <summary>
        /// Every validation failure is thrown as InvalidOperationException and caught at the end as
        /// a log line, so nothing is stored before SaveTask. StartSendCommand is this same command.
        /// </summary>
        [RelayCommand]
        private async Task SaveBroadcastTask()
        {
            if (!CanEditTargets) return;
            try
            {
                // The stored copy is reread so the Running check and the later updates use current
                // database state, not the cached _broadcastTask. A deleted task stops the save.
                var existingTask = _broadcastTask != null
                    ? _taskStore.GetTask(_broadcastTask.TaskId, _broadcastTask.OwnerUid) ??
                      throw new InvalidOperationException("群发任务不存在或已被删除。")
                    : null;
                if (existingTask?.Status == MassBroadcastTaskStatus.Running)
                    throw new InvalidOperationException("执行中的任务不能编辑，请先暂停群发。");

                if (string.IsNullOrWhiteSpace(TaskName))
                    throw new InvalidOperationException("请输入群发任务名称。");
                // Typed entries that were never added are turned into contacts first, so they
                // count in the selection.
                if (!string.IsNullOrWhiteSpace(ManualContactInput)) AddManualContacts();

                var selectedTabs = GetSelectedSendTabs();
                if (selectedTabs.Count != 1)
                    throw new InvalidOperationException("请选择一个发送窗口。");
                var tab = selectedTabs[0];
                // Once a task has actually started, its platform and window are fixed. A task that
                // has not started yet may move to another tab.
                if (_broadcastTask?.ActualStartAt != null &&
                    (tab.TabId != _broadcastTask.WindowId || tab.ChatType != _broadcastTask.Platform))
                {
                    throw new InvalidOperationException("已开始的任务不能修改平台或发送窗口。");
                }
                // Contacts and groups are merged and de-duplicated case-insensitively by identity
                // key, keeping the first entry. The empty check comes after tab assignment and
                // validation.
                var contacts = ContactItems.Where(item => item.IsSelected)
                    .Concat(GroupItems.Where(item => item.IsSelected))
                    .GroupBy(BuildContactIdentityKey, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First()).ToList();
                contacts = AssignManualContactsToTabs(contacts);
                contacts = ValidateSelectedContactsForSend(contacts);
                if (contacts.Count == 0)
                    throw new InvalidOperationException("请至少选择一个有效发送目标。");
                if (GetMessageTemplates().Length == 0 && _selectedAttachment == null)
                    throw new InvalidOperationException("请输入消息内容或选择附件。");

                // A scheduled send needs both date and time. Otherwise, as for an immediate send,
                // the start is now.
                var plannedStart = IsScheduledSend && ScheduledDate is { } date && ScheduledTime is { } time
                    ? date.Date + time
                    : DateTime.Now;
                // If the chosen time matches the stored one to the minute, the stored value is
                // kept exactly. This lets a saved schedule that has since passed be saved again,
                // because the past-time check rejects only a start that differs from the stored
                // one.
                if (_broadcastTask != null && IsScheduledSend &&
                    plannedStart.ToString("yyyy-MM-dd HH:mm") == _broadcastTask.PlannedStartAt.ToString("yyyy-MM-dd HH:mm"))
                {
                    plannedStart = _broadcastTask.PlannedStartAt;
                }
                if (IsScheduledSend && plannedStart < DateTime.Now)
                {
                    if (_broadcastTask == null || plannedStart != _broadcastTask.PlannedStartAt)
                        throw new InvalidOperationException("计划开始时间不能早于当前时间。");
                }

                var ownerUid = GetBroadcastOwnerUid();
                if (string.IsNullOrWhiteSpace(ownerUid))
                    throw new InvalidOperationException("登录信息已失效，请重新登录。");

                // An existing task object is updated in place, so its id, status and start fields
                // carry over. A new task gets only the owner uid here.
                var task = existingTask ?? new MassBroadcastTaskInfo { OwnerUid = ownerUid };
                task.TaskName = TaskName.Trim();
                task.Platform = tab.ChatType;
                task.WindowId = tab.TabId;
                task.WindowTitle = tab.Title;
                task.PlannedStartAt = plannedStart;
                task.PlannedRecipientCount = contacts.Count;
                // The cast drops any fractional part of the interval.
                task.IntervalSeconds = (int)SendIntervalSeconds;

                // Old recipients are indexed by identity key so that a contact kept in the new
                // selection keeps its earlier status. For example, with A previously Sent and B
                // new, A stays Sent and B starts as Pending.
                var existing = _broadcastRecipients.ToDictionary(item => RecipientKey(item.ContactType, item.ContactId, item.ContactName),
                    item => item, StringComparer.OrdinalIgnoreCase);
                var recipients = contacts.Select((item, index) => new MassBroadcastRecipientInfo
                {
                    ItemIndex = index,
                    ContactId = item.Id,
                    ContactName = item.Name,
                    ContactType = item.ContactType,
                    TabId = item.TabId,
                    TabTitle = item.TabTitle,
                    PayloadJson = JsonConvert.SerializeObject(new BroadcastPayload
                    {
                        MessageTemplateText = MessageTemplateText,
                        AttachmentToken = _selectedAttachment?.Token ?? string.Empty,
                        AttachmentFileName = _selectedAttachment?.FileName ?? string.Empty,
                        AttachmentMimeType = _selectedAttachment?.MimeType ?? string.Empty,
                        AttachmentBase64 = _selectedAttachment?.Base64Data ?? string.Empty,
                        AttachmentType = _selectedAttachment?.AttachmentType ?? string.Empty,
                        AttachmentSize = _selectedAttachment?.SizeBytes ?? 0,
                        IsManualInput = item.IsManualInput
                    }),
                    Status = existing.TryGetValue(RecipientKey(item.ContactType, item.Id, item.Name), out var old)
                        ? old.Status : MassBroadcastRecipientStatus.Pending
                }).ToList();
                // Deselected recipients that are no longer Pending are appended, so their sent or
                // failed history is kept. The key set stops any recipient from being added twice.
                var recipientKeys = recipients.Select(item => RecipientKey(item.ContactType, item.ContactId, item.ContactName))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var terminated in _broadcastRecipients.Where(item => item.Status != MassBroadcastRecipientStatus.Pending))
                {
                    if (recipientKeys.Add(RecipientKey(terminated.ContactType, terminated.ContactId, terminated.ContactName)))
                        recipients.Add(terminated);
                }
                // Indexes are renumbered after appending, and the counters come from statuses. For
                // example, Sent, Pending, Failed gives ActualRecipientCount 1 and
                // NextRecipientIndex 1. With nothing Pending, the next index equals the count.
                for (var index = 0; index < recipients.Count; index++) recipients[index].ItemIndex = index;
                task.PlannedRecipientCount = recipients.Count;
                task.ActualRecipientCount = recipients.Count(item => item.Status == MassBroadcastRecipientStatus.Sent);
                task.NextRecipientIndex = recipients.FindIndex(item => item.Status == MassBroadcastRecipientStatus.Pending);
                if (task.NextRecipientIndex < 0) task.NextRecipientIndex = recipients.Count;
                // Completed and Cancelled tasks keep their status. Otherwise the editor choice is
                // applied. Choosing NotStarted while the owner's runtime is paused stores Paused
                // without the manual flag.
                if (task.Status is not MassBroadcastTaskStatus.Completed
                    and not MassBroadcastTaskStatus.Cancelled)
                {
                    if (_selectedTaskStatus == MassBroadcastTaskStatus.Cancelled)
                    {
                        task.IsManuallyPaused = false;
                        task.Status = MassBroadcastTaskStatus.Cancelled;
                        task.ActualCompletedAt = DateTime.Now;
                    }
                    else if (_selectedTaskStatus == MassBroadcastTaskStatus.Paused)
                    {
                        task.IsManuallyPaused = true;
                        task.Status = MassBroadcastTaskStatus.Paused;
                        task.ActualCompletedAt = null;
                    }
                    else if (_selectedTaskStatus == MassBroadcastTaskStatus.NotStarted)
                    {
                        task.IsManuallyPaused = false;
                        task.Status = _taskStore.GetRuntime(ownerUid).IsPaused
                            ? MassBroadcastTaskStatus.Paused
                            : MassBroadcastTaskStatus.NotStarted;
                        task.ActualCompletedAt = null;
                    }
                }

                // A non-positive id counts as failure. The task is reread so the editor holds the
                // stored version, falling back to the in-memory object.
                var taskId = _taskStore.SaveTask(task, recipients);
                if (taskId <= 0) throw new InvalidOperationException("保存群发任务失败。");
                _broadcastTask = _taskStore.GetTask(taskId, ownerUid) ?? task;
                _broadcastRecipients = recipients;
                // The toggles are refreshed from the saved task, so a runtime pause shows as
                // NotStarted.
                SetSelectedTaskStatus(GetEditorTaskStatus(_broadcastTask));
                AppendLog($"[任务] 已保存 {task.TaskName}，计划时间 {plannedStart:yyyy-MM-dd HH:mm:ss}。");
                TaskSaved?.Invoke();
            }
            catch (Exception e)
            {
                AppendLog("[错误] " + e.Message);
            }
        }

        /// <summary>
        /// Starting is the same command as saving, and it does not send by itself.
        /// </summary>
        public IAsyncRelayCommand StartSendCommand => SaveBroadcastTaskCommand;

        /// <summary>
        /// Looks the task up under the current owner uid. If none is found, _broadcastTask is left
        /// null and nothing else happens.
        /// </summary>
        public async Task LoadBroadcastTaskAsync(long taskId)
        {
            _broadcastTask = _taskStore.GetTask(taskId, GetBroadcastOwnerUid());
            if (_broadcastTask is null) return;
            await RestoreEditingTaskAsync(taskId);

            // The task's window is selected only if a tab with its id is open.
            var index = TabItems.ToList().FindIndex(tab => tab.TabId == _broadcastTask.WindowId);
            if (index >= 0) await SelectSingleTab(TabItems[index]);

            // Only recipients still Pending are ticked, so sent or failed targets are not selected
            // again.
            var selectedKeys = _broadcastRecipients.Where(item => item.Status == MassBroadcastRecipientStatus.Pending)
                .Select(item => RecipientKey(item.ContactType, item.ContactId, item.ContactName))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in ContactItems.Concat(GroupItems))
                item.IsSelected = selectedKeys.Contains(RecipientKey(item.ContactType, item.Id, item.Name));

            var selectedTab = TabItems.FirstOrDefault(tab => tab.IsSelected);
            // Without its window, a task that is not Paused is reset to NotStarted, and loading
            // stops before the editor status is set.
            if (selectedTab is null || selectedTab.TabId != _broadcastTask.WindowId || selectedTab.ViewRef is null)
            {
                if (_broadcastTask.Status != MassBroadcastTaskStatus.Paused)
                    _taskStore.UpdateStatus(taskId, _broadcastTask.OwnerUid, MassBroadcastTaskStatus.NotStarted);
                AppendLog("[任务] 原发送窗口不可用，已停止加载当前任务。");
                return;
            }

            SetSelectedTaskStatus(GetEditorTaskStatus(_broadcastTask));
            OnPropertyChanged(nameof(SelectedWindowText));
            AppendLog($"[任务] 已加载 {_broadcastTask.TaskName}，待发送 {selectedKeys.Count} 个目标。");
        }

        /// <summary>
        /// The flag covers the whole run and is cleared in finally, so CanEditTaskStatus and
        /// ForceStopSendTask see it even if the core method throws.
        /// </summary>
        public async Task ExecuteBroadcastTaskAsync(long taskId)
        {
            _executionInProgress = true;
            try
            {
                await ExecuteBroadcastTaskCoreAsync(taskId);
            }
            finally
            {
                _executionInProgress = false;
            }
        }

        private async Task ExecuteBroadcastTaskCoreAsync(long taskId)
        {
            // Flags left by an earlier run are cleared so they cannot stop this one.
            _pauseExitRequested = false;
            _abortRequested = false;
            var recoveredTask = _taskStore.GetTask(taskId, GetBroadcastOwnerUid());
            // Only a task that can resume and is not manually paused is run.
            if (recoveredTask == null || !recoveredTask.CanResume || recoveredTask.IsManuallyPaused) return;
            _broadcastTask = recoveredTask;
            await LoadBroadcastTaskAsync(taskId);
            if (_broadcastTask == null) return;
            // Loading may have reset the stored status, so the task is read again and rechecked
            // before sending.
            var refreshedTask = _taskStore.GetTask(taskId, _broadcastTask.OwnerUid);
            if (refreshedTask == null || !refreshedTask.CanResume || refreshedTask.IsManuallyPaused)
                return;
            _broadcastTask = refreshedTask;

            // A pause or abort requested during loading, or a paused owner runtime, ends the run
            // and writes the matching stored status.
            if (_taskStore.GetRuntime(_broadcastTask.OwnerUid).IsPaused)
            {
                SyncSqliteStatus("已暂停");
                return;
            }

            if (_pauseExitRequested || _abortRequested)
            {
                SyncSqliteStatus(_abortRequested ? "已取消" : "已暂停");
                return;
            }

            // Switches the editor to immediate send before sending.
            IsSendNow = true;
            IsScheduledSend = false;

            var pendingKeys = _broadcastRecipients.Where(item => item.Status == MassBroadcastRecipientStatus.Pending)
                .Select(item => RecipientKey(item.ContactType, item.ContactId, item.ContactName))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in ContactItems.Concat(GroupItems))
                item.IsSelected = pendingKeys.Contains(RecipientKey(item.ContactType, item.Id, item.Name));
            // Unlike loading, a missing window at this stage marks the task Failed with a message.
            if (!TabItems.Any(tab => tab.IsSelected && tab.TabId == _broadcastTask.WindowId && tab.ViewRef is not null))
            {
                _taskStore.UpdateStatus(taskId, _broadcastTask.OwnerUid, MassBroadcastTaskStatus.Failed,
                    "原发送窗口不可用，请打开该窗口后编辑任务再执行。");
                return;
            }

            // _loadedRecord passes the task to StartSend. Its NextItemIndex resumes from the first
            // Pending recipient.
            _loadedRecord = new MassSendRecord
            {
                Id = "task_" + taskId, TaskName = _broadcastTask.TaskName,
                Platform = _broadcastTask.Platform,
                PlannedStartTime = _broadcastTask.PlannedStartAt,
                StartTime = _broadcastTask.PlannedStartAt,
                ActualStartTime = _broadcastTask.ActualStartAt,
                TotalCount = _broadcastTask.PlannedRecipientCount,
                ActualSendCount = _broadcastTask.ActualRecipientCount,
                SelectedTabId = _broadcastTask.WindowId,
                SelectedTabTitle = _broadcastTask.WindowTitle,
                SendIntervalSeconds = _broadcastTask.IntervalSeconds,
                NextItemIndex = _broadcastTask.NextRecipientIndex,
                MessageTemplates = GetMessageTemplates().ToList(), Status = "执行中"
            };
            // With nothing pending, the task is marked Completed without sending. Sending starts
            // only if the switch to Running is stored.
            if (pendingKeys.Count == 0) { SyncSqliteStatus("已完成"); return; }
            if (!_taskStore.UpdateStatus(taskId, _broadcastTask.OwnerUid,
                MassBroadcastTaskStatus.Running, null)) return;
            await StartSend();
            // If the task is still Running after StartSend returns, no final status was written. A
            // pause request then makes it Paused; otherwise it becomes Failed with a message.
            if (_taskStore.GetTask(taskId, _broadcastTask.OwnerUid)?.Status == MassBroadcastTaskStatus.Running)
                _taskStore.UpdateStatus(taskId, _broadcastTask.OwnerUid,
                    _pauseExitRequested ? MassBroadcastTaskStatus.Paused : MassBroadcastTaskStatus.Failed,
                    _pauseExitRequested ? string.Empty : "任务未能启动，请检查发送窗口和目标。");
        }

        /// <summary>
        /// The identity key is the type plus the id, or the name when the id is blank, and it is
        /// compared ignoring case. For example, group, empty id and name Team gives group|Team.
        /// </summary>
        private static string RecipientKey(string type, string id, string name) =>
            $"{type}|{(string.IsNullOrWhiteSpace(id) ? name : id)}";

        /// <summary>
        /// Contact loading is cancelled every time. The stop path runs only when a run is active,
        /// sending is running, or a token source exists.
        /// </summary>
        public void ForceStopSendTask()
        {
            _contactsCts?.Cancel();
            if (!_executionInProgress && !IsRunning && _cts == null) return;
            StopSend();
        }

        [RelayCommand]
        private void StopSend()
        {
            _abortRequested = true;
            _terminationStatus = "已取消";
            SyncSqliteStatus("已取消");
            _cts?.Cancel();
            AppendLog("[停止] 已请求停止群发任务");
        }

        /// <summary>
        /// Applies each result only to a recipient that is Pending or carries the
        /// unconfirmed-attempt marker, and skips cancellations and stop messages. That way an
        /// attempt cut off by a stop stays Failed and unconfirmed. The next index and sent count
        /// are then recomputed from all recipients.
        /// </summary>
        private void SyncSqliteProgress(MassSendRecord record)
        {
            if (_broadcastTask == null) return;
            foreach (var result in record.Items)
            {
                var recipient = _broadcastRecipients.FirstOrDefault(item =>
                    string.Equals(RecipientKey(item.ContactType, item.ContactId, item.ContactName),
                        RecipientKey(result.ContactType, result.ContactId, result.ContactName), StringComparison.OrdinalIgnoreCase));
                if (recipient != null
                    && (recipient.Status == MassBroadcastRecipientStatus.Pending
                        || recipient.ErrorMessage == "发送结果待核实，请勿自动重发。")
                    && result.ScriptResult != "canceled" && !result.ErrorMessage.Contains("已停止"))
                {
                    recipient.Status = result.Success
                        ? MassBroadcastRecipientStatus.Sent
                        : MassBroadcastRecipientStatus.Failed;
                    recipient.SentAt = result.SendTime;
                    recipient.ErrorMessage = result.ErrorMessage;
                    _taskStore.UpdateRecipient(_broadcastTask.TaskId, _broadcastTask.OwnerUid, recipient.ItemIndex,
                        recipient.Status, recipient.SentAt, recipient.ErrorMessage);
                }
            }
            var next = _broadcastRecipients.FindIndex(item => item.Status == MassBroadcastRecipientStatus.Pending);
            if (next < 0) next = _broadcastRecipients.Count;
            var actual = _broadcastRecipients.Count(item => item.Status == MassBroadcastRecipientStatus.Sent);
            record.NextItemIndex = next;
            record.ActualSendCount = actual;
            _taskStore.UpdateProgress(_broadcastTask.TaskId, _broadcastTask.OwnerUid, next, actual);
        }

        /// <summary>
        /// Marks the recipient Failed with the unconfirmed marker before its send. If no result
        /// arrives, the row is no longer Pending, so it is neither reselected nor resent
        /// automatically.
        /// </summary>
        private void BeginSqliteRecipientAttempt(ContactOption contact)
        {
            if (_broadcastTask == null) return;
            var recipient = _broadcastRecipients.FirstOrDefault(item =>
                string.Equals(RecipientKey(item.ContactType, item.ContactId, item.ContactName),
                    RecipientKey(contact.ContactType, contact.Id, contact.Name), StringComparison.OrdinalIgnoreCase));
            if (recipient == null) return;
            recipient.Status = MassBroadcastRecipientStatus.Failed;
            recipient.ErrorMessage = "发送结果待核实，请勿自动重发。";
            _taskStore.UpdateRecipient(_broadcastTask.TaskId, _broadcastTask.OwnerUid, recipient.ItemIndex,
                recipient.Status, null, recipient.ErrorMessage);
        }

        /// <summary>
        /// Waits in slices of at most 200 ms so a pause request ends the wait within one slice. For
        /// example, 500 ms runs as 200, 200 and 100. Cancellation throws out of Task.Delay.
        /// </summary>
        private async Task WaitSendIntervalAsync(int delayMs, CancellationToken cancellationToken)
        {
            var remaining = delayMs;
            while (remaining > 0 && !_pauseExitRequested)
            {
                var current = Math.Min(200, remaining);
                await Task.Delay(current, cancellationToken);
                remaining -= current;
            }
        }

        /// <summary>
        /// Maps the editor's status labels to stored statuses. Any label not listed maps to
        /// Completed, and nothing is written without a loaded task.
        /// </summary>
        private void SyncSqliteStatus(string status)
        {
            if (_broadcastTask == null) return;
            var mapped = status switch
            {
                "执行中" => MassBroadcastTaskStatus.Running,
                "已暂停" => MassBroadcastTaskStatus.Paused,
                "已取消" => MassBroadcastTaskStatus.Cancelled,
                "失败" => MassBroadcastTaskStatus.Failed,
                _ => MassBroadcastTaskStatus.Completed
            };
            _taskStore.UpdateStatus(_broadcastTask.TaskId, _broadcastTask.OwnerUid, mapped);
        }
    }
}
