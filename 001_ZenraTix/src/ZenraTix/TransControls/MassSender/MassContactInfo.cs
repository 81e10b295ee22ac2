namespace ZenraTix.TransControls.MassSender;

/// <summary>
/// 发送记录中的联系人（用于失败重发）
/// </summary>
public class MassContactInfo
{
    public string Name { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string TabId { get; set; } = string.Empty;
    public string TabTitle { get; set; } = string.Empty;
    public string ContactType { get; set; } = "contact";
    public bool IsManualInput { get; set; }
    public bool IsSelected { get; set; }
}
