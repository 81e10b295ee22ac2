namespace ZenraTix.TransControls.MassSender;

/// <summary>
/// 群发任务发送记录（JSON 文件）
/// </summary>
public class MassSendRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TaskName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    /// <summary>未开始/执行中/已暂停/已取消/已完成/失败</summary>
    public string Status { get; set; } = string.Empty;
    public string SelectedTabId { get; set; } = string.Empty;
    public string SelectedTabTitle { get; set; } = string.Empty;
    public DateTime PlannedStartTime { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public DateTime? ActualStartTime { get; set; }
    public DateTime? ActualEndTime { get; set; }
    public int TotalCount { get; set; }
    public int ActualSendCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public int NextItemIndex { get; set; }
    public double SendIntervalSeconds { get; set; }
    public bool IsPaused { get; set; }
    public List<string> MessageTemplates { get; set; } = new();
    public List<MassSendRecordItem> Items { get; set; } = new();
}
