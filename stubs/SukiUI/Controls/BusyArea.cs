// Stand-in for SukiUI's BusyArea, written from ZenraTix's callers: shows its content and,
// while IsBusy, covers it with a progress bar and BusyText.
using Avalonia;
using Avalonia.Controls;

namespace SukiUI.Controls;

public class BusyArea : ContentControl
{
    public static readonly StyledProperty<bool> IsBusyProperty =
        AvaloniaProperty.Register<BusyArea, bool>(nameof(IsBusy));

    public static readonly StyledProperty<string?> BusyTextProperty =
        AvaloniaProperty.Register<BusyArea, string?>(nameof(BusyText));

    public bool IsBusy
    {
        get => GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public string? BusyText
    {
        get => GetValue(BusyTextProperty);
        set => SetValue(BusyTextProperty, value);
    }
}
