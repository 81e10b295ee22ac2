// Stand-in for SukiUI's ISukiToastManager, written from ZenraTix's callers: view models own
// one and SukiToastHost shows its toasts.
using Avalonia.Collections;

namespace SukiUI.Toasts;

public interface ISukiToastManager
{
    /// <summary>The toasts now showing, oldest first.</summary>
    IAvaloniaReadOnlyList<ISukiToast> Toasts { get; }

    void Queue(ISukiToast toast);

    void Dismiss(ISukiToast toast);

    bool IsDismissed(ISukiToast toast);
}
