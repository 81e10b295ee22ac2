/*
 * Holds data for scheduled mass-message tasks. There is a task record with schedule, progress and
 * pause state, one record per recipient with its payload and send result, and a small in-process
 * runtime state. Only the task record derives values: whether its status is final and whether it
 * may resume.
 */
namespace Quaretia.Shared.Data;

/// <summary>
/// 群发任务数据库记录。
/// 记录任务的发布时间、频率、实际执行进度及启用/暂停状态。
/// </summary>
public sealed class MassBroadcastTaskInfo
{
    public long TaskId { get; set; }
    public string OwnerUid { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string WindowId { get; set; } = string.Empty;
    public string WindowTitle { get; set; } = string.Empty;
    public int PlannedRecipientCount { get; set; }
    public int ActualRecipientCount { get; set; }
    public int IntervalSeconds { get; set; }
    public DateTime PlannedStartAt { get; set; }
    public DateTime? ActualStartAt { get; set; }
    public DateTime? ActualCompletedAt { get; set; }
    public MassBroadcastTaskStatus Status { get; set; }
    public bool IsManuallyPaused { get; set; }
    public int NextRecipientIndex { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Both timestamps default to local time when the object is created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Completed, Cancelled and Failed are the end states, and they are not resumable.
    /// </summary>
    public bool IsTerminal => Status is MassBroadcastTaskStatus.Completed
        or MassBroadcastTaskStatus.Cancelled
        or MassBroadcastTaskStatus.Failed;

    /// <summary>
    /// The `or` patterns group with Status. A Paused task, for example, can resume only when it is
    /// not manually paused and ActualCompletedAt is unset.
    /// </summary>
    public bool CanResume => !IsManuallyPaused
        && !ActualCompletedAt.HasValue
        && Status is MassBroadcastTaskStatus.NotStarted
            or MassBroadcastTaskStatus.Running
            or MassBroadcastTaskStatus.Paused;
}

/// <summary>
/// 群发任务收件人详情。保存了发送的具体文字，联系人信息等，以及发送结果。
/// </summary>
public sealed class MassBroadcastRecipientInfo
{
    public long TaskItemId { get; set; }
    public long TaskId { get; set; }
    public int ItemIndex { get; set; }
    public string ContactName { get; set; } = string.Empty;
    public string ContactId { get; set; } = string.Empty;
    public string TabId { get; set; } = string.Empty;
    public string TabTitle { get; set; } = string.Empty;
    /// <summary>
    /// Rows that never set a type are treated as "contact".
    /// </summary>
    public string ContactType { get; set; } = "contact";
    public MassBroadcastRecipientStatus Status { get; set; }
    public string PayloadJson { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public DateTime? SentAt { get; set; }
}

/// <summary>
/// 群发任务运行时的进程内状态。
/// </summary>
public sealed class MassBroadcastRuntimeInfo
{
    /// <summary>
    /// This in-process flag is kept apart from the stored IsManuallyPaused of the task record.
    /// </summary>
    public bool IsPaused { get; set; }
    public string OwnerUid { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
