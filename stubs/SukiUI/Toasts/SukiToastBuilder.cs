// Stand-in for SukiUI's toast builder, written from ZenraTix's callers: collects the toast's
// settings; FluentSukiToastBuilder has the fluent calls and Queue() makes the toast.
using System;
using Avalonia.Controls.Notifications;

namespace SukiUI.Toasts;

public class SukiToastBuilder
{
    public SukiToastBuilder(ISukiToastManager manager) => Manager = manager;

    public ISukiToastManager Manager { get; }

    public NotificationType Type { get; set; } = NotificationType.Information;

    public object? Title { get; set; }

    public object? Content { get; set; }

    public TimeSpan? DismissAfter { get; set; }

    public bool ShowCountdown { get; set; }

    public bool DismissOnClick { get; set; }

    /// <summary>The choice made after Dismiss(): when the toast closes.</summary>
    public sealed class DismissToast
    {
        internal DismissToast(SukiToastBuilder builder) => Builder = builder;

        public SukiToastBuilder Builder { get; }
    }
}
