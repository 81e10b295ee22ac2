// Stand-in for SukiUI's fluent toast calls, written from ZenraTix's callers, in both the
// extension form (manager.CreateToast().OfType(..).WithTitle(..).Dismiss().After(..).Queue())
// and the static form (FluentSukiToastBuilder.After(FluentSukiToastBuilder.Dismiss(b), ..)).
using System;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;

namespace SukiUI.Toasts;

public static class FluentSukiToastBuilder
{
    public static SukiToastBuilder CreateToast(this ISukiToastManager manager) => new(manager);

    public static SukiToastBuilder OfType(this SukiToastBuilder builder, NotificationType type)
    {
        builder.Type = type;
        return builder;
    }

    public static SukiToastBuilder WithTitle(this SukiToastBuilder builder, object title)
    {
        builder.Title = title;
        return builder;
    }

    public static SukiToastBuilder WithContent(this SukiToastBuilder builder, object content)
    {
        builder.Content = content;
        return builder;
    }

    public static SukiToastBuilder.DismissToast Dismiss(this SukiToastBuilder builder) => new(builder);

    /// <summary>Closes the toast after the delay; with showCountdown a bar runs down meanwhile.</summary>
    public static SukiToastBuilder After(this SukiToastBuilder.DismissToast dismiss, TimeSpan delay, bool showCountdown = false)
    {
        dismiss.Builder.DismissAfter = delay;
        dismiss.Builder.ShowCountdown = showCountdown;
        return dismiss.Builder;
    }

    public static SukiToastBuilder ByClicking(this SukiToastBuilder.DismissToast dismiss)
    {
        dismiss.Builder.DismissOnClick = true;
        return dismiss.Builder;
    }

    /// <summary>Makes the toast (on the UI thread) and hands it to the manager.</summary>
    public static ISukiToast Queue(this SukiToastBuilder builder)
    {
        var toast = Dispatcher.UIThread.CheckAccess() ? Build(builder) : Dispatcher.UIThread.Invoke(() => Build(builder));
        builder.Manager.Queue(toast);
        return toast;
    }

    private static SukiToast Build(SukiToastBuilder builder) => new(builder.Manager)
    {
        Type = builder.Type,
        Title = builder.Title,
        Content = builder.Content,
        DismissAfter = builder.DismissAfter,
        ShowCountdown = builder.ShowCountdown,
        DismissOnClick = builder.DismissOnClick,
    };
}
