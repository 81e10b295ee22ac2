// Stand-in for SukiUI's toast, written from ZenraTix's callers: a small card with a coloured
// edge for its NotificationType, a title and a text, and a countdown bar if asked for.
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Styling;

namespace SukiUI.Toasts;

public class SukiToast : ContentControl, ISukiToast
{
    public static readonly StyledProperty<object?> TitleProperty =
        AvaloniaProperty.Register<SukiToast, object?>(nameof(Title));

    public static readonly StyledProperty<NotificationType> TypeProperty =
        AvaloniaProperty.Register<SukiToast, NotificationType>(nameof(Type));

    private ProgressBar? _countdown;

    public SukiToast(ISukiToastManager manager)
    {
        Manager = manager;
        UpdateTypeClasses();
    }

    public ISukiToastManager Manager { get; }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public NotificationType Type
    {
        get => GetValue(TypeProperty);
        set => SetValue(TypeProperty, value);
    }

    public TimeSpan? DismissAfter { get; set; }

    /// <summary>Shows a bar running down over DismissAfter.</summary>
    public bool ShowCountdown { get; set; }

    public bool DismissOnClick { get; set; }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        _countdown = e.NameScope.Find<ProgressBar>("PART_Countdown");
        if (_countdown is null)
            return;
        _countdown.IsVisible = ShowCountdown && DismissAfter is not null;
        if (_countdown.IsVisible)
        {
            new Animation
            {
                Duration = DismissAfter!.Value,
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame { Cue = new Cue(0), Setters = { new Setter(RangeBase.ValueProperty, 100d) } },
                    new KeyFrame { Cue = new Cue(1), Setters = { new Setter(RangeBase.ValueProperty, 0d) } },
                },
            }.RunAsync(_countdown);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (DismissOnClick)
        {
            e.Handled = true;
            Manager.Dismiss(this);
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == TypeProperty)
            UpdateTypeClasses();
    }

    private void UpdateTypeClasses()
    {
        PseudoClasses.Set(":success", Type == NotificationType.Success);
        PseudoClasses.Set(":warning", Type == NotificationType.Warning);
        PseudoClasses.Set(":error", Type == NotificationType.Error);
    }
}
