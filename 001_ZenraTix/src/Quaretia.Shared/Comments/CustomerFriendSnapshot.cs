namespace Quaretia.Shared.Comments;

/// <summary>
/// 页面上报的好友列表快照（WA/TG），用于线索统计的好友基线。
/// </summary>
public sealed class CustomerFriendSnapshot
{
    public string SnapshotId { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string PlatformAccountKey { get; set; } = string.Empty;
    public string SelfDisplayName { get; set; } = string.Empty;
    public DateTimeOffset CapturedUtc { get; set; }
    public bool Complete { get; set; }
    public List<CustomerFriendSnapshotItem> Items { get; set; } = [];
}

/// <summary>
/// 快照中的一个好友。
/// </summary>
public sealed class CustomerFriendSnapshotItem
{
    public string ContactId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
