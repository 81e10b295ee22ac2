// Stand-in for SukiUI's SukiToastManager, written from ZenraTix's callers: keeps the toasts
// showing and closes each after its DismissAfter. Calls from other threads move to the UI thread.
using System;
using Avalonia.Collections;
using Avalonia.Threading;

namespace SukiUI.Toasts;

public class SukiToastManager : ISukiToastManager
{
    private readonly AvaloniaList<ISukiToast> _toasts = new();

    public IAvaloniaReadOnlyList<ISukiToast> Toasts => _toasts;

    public void Queue(ISukiToast toast)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Queue(toast));
            return;
        }
        if (_toasts.Contains(toast))
            return;
        _toasts.Add(toast);
        if (toast.DismissAfter is { } after)
            DispatcherTimer.RunOnce(() => Dismiss(toast), after);
    }

    public void Dismiss(ISukiToast toast)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Dismiss(toast));
            return;
        }
        _toasts.Remove(toast);
    }

    public bool IsDismissed(ISukiToast toast) => !_toasts.Contains(toast);
}
