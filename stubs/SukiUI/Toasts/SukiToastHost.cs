// Stand-in for SukiUI's SukiToastHost, written from ZenraTix's callers: placed in
// SukiWindow.Hosts with Manager bound to a view model's ISukiToastManager, it stacks the
// manager's toasts in the lower right corner.
using Avalonia;
using Avalonia.Controls;

namespace SukiUI.Toasts;

public class SukiToastHost : ItemsControl
{
    public static readonly StyledProperty<ISukiToastManager?> ManagerProperty =
        AvaloniaProperty.Register<SukiToastHost, ISukiToastManager?>(nameof(Manager));

    public ISukiToastManager? Manager
    {
        get => GetValue(ManagerProperty);
        set => SetValue(ManagerProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == ManagerProperty)
            ItemsSource = Manager?.Toasts;
    }
}
