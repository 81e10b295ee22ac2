namespace Quaretia.Shared.Comments;

/// <summary>
/// 重点客户跟进提醒设置：是否启用、响应超时秒数、需要提醒的客户状态。
/// </summary>
public sealed class CustomerFollowUpReminderSettings
{
    public string UserId { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public int TimeoutSeconds { get; set; } = 30;
    public int[] StatusValues { get; set; } = [2, 3];

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(UserId)) throw new ArgumentException("An account is required.", nameof(UserId));
        if (TimeoutSeconds is < 1 or > 86400) throw new ArgumentOutOfRangeException(nameof(TimeoutSeconds));
        if (StatusValues is null || StatusValues.Any(value => value is < 0 or > 6)) throw new ArgumentOutOfRangeException(nameof(StatusValues));
    }

    public CustomerFollowUpReminderSettings Copy() =>
        new() { UserId = UserId, Enabled = Enabled, TimeoutSeconds = TimeoutSeconds, StatusValues = [.. StatusValues] };
}

/// <summary>
/// 客户备注中的重点客户。
/// </summary>
public class CustomerFollowUpCustomer
{
    public long CommentRecordId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public long WindowId { get; set; }
    public string ContactId { get; set; } = string.Empty;
    public string LegacyTitle { get; set; } = string.Empty;
    public string WindowTitle { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string RemarkName { get; set; } = string.Empty;
    public int StatusValue { get; set; }
}

/// <summary>
/// 需要提醒的重点客户。
/// </summary>
public sealed class CustomerFollowUpReminderItem : CustomerFollowUpCustomer
{
    public DateTimeOffset FirstMessageAtUtc { get; set; }
    public DateTimeOffset RemindedAtUtc { get; set; }
    public int TimeoutSeconds { get; set; }

    public string ReminderDisplayName =>
        !string.IsNullOrWhiteSpace(RemarkName) ? RemarkName
        : !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName
        : LegacyTitle;

    public string StatusText => CustomerFollowUpStatuses.GetText(StatusValue);
}

/// <summary>
/// 页面上报的一条消息（收到或发出）。
/// </summary>
public sealed class CustomerFollowUpMessageEvent
{
    public string UserId { get; set; } = string.Empty;
    public long WindowId { get; set; }
    public string ContactId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SelfDisplayName { get; set; } = string.Empty;
    public string LegacyTitle { get; set; } = string.Empty;
    public string PlatformAccountKey { get; set; } = string.Empty;
    public string MessageId { get; set; } = string.Empty;
    public DateTimeOffset MessageTimeUtc { get; set; }
    public string Text { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public bool IsGroup { get; set; }
    public bool IsBaseline { get; set; }
    public bool IsSynthetic { get; set; }
}
