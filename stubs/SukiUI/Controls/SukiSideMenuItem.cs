// Stand-in for SukiUI's SukiSideMenuItem, written from ZenraTix's callers: an entry of a
// SukiSideMenu with an icon and a header; its PageContent is shown while it is selected.
using Avalonia;
using Avalonia.Controls;

namespace SukiUI.Controls;

public class SukiSideMenuItem : ListBoxItem
{
    public static readonly StyledProperty<object?> HeaderProperty =
        AvaloniaProperty.Register<SukiSideMenuItem, object?>(nameof(Header));

    public static readonly StyledProperty<object?> IconProperty =
        AvaloniaProperty.Register<SukiSideMenuItem, object?>(nameof(Icon));

    public static readonly StyledProperty<object?> PageContentProperty =
        AvaloniaProperty.Register<SukiSideMenuItem, object?>(nameof(PageContent));

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public object? PageContent
    {
        get => GetValue(PageContentProperty);
        set => SetValue(PageContentProperty, value);
    }
}
