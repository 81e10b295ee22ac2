/*
 * Holds one tab's send counters and state, with a progress percentage derived from them.
 */
using System.Collections.Concurrent;

namespace ZenraTix.TransControls.MassSender;

/// <summary>
/// 每个标签页的发送状态（隔离实例）
/// </summary>
public class TabSendStatus
{
    public string TabId { get; set; } = string.Empty;
    public string TabTitle { get; set; } = string.Empty;
    public int Total { get; set; }
    public int Sent { get; set; }
    public int Failed { get; set; }
    public string StatusText { get; set; } = "等待";
    public bool IsRunning { get; set; }
    public bool IsPaused { get; set; }

    public int ProgressPercent
    {
        get
        {
            // For example, Total 8 with Sent 3 and Failed 1 gives 50. Fractions are truncated, and
            // a zero Total gives 0.
            if (Total <= 0) return 0;
            return (int)((double)(Sent + Failed) / Total * 100);
        }
    }
}
