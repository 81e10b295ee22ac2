// Stand-in for SukiUI's ISukiToast, written from ZenraTix's callers: what Queue() hands back,
// which a caller may later pass to ISukiToastManager.Dismiss/IsDismissed.
using System;

namespace SukiUI.Toasts;

public interface ISukiToast
{
    /// <summary>How long after being queued the toast closes by itself; null: it stays.</summary>
    TimeSpan? DismissAfter { get; }
}
