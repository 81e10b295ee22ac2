// Stand-in for SukiUI's SukiSideMenu, written from ZenraTix's callers: a list of
// SukiSideMenuItem on the left (footer below it) and the selected item's PageContent beside it.
using Avalonia;
using Avalonia.Controls;

namespace SukiUI.Controls;

public class SukiSideMenu : ListBox
{
    public static readonly StyledProperty<object?> FooterContentProperty =
        AvaloniaProperty.Register<SukiSideMenu, object?>(nameof(FooterContent));

    public static readonly StyledProperty<bool> IsSearchEnabledProperty =
        AvaloniaProperty.Register<SukiSideMenu, bool>(nameof(IsSearchEnabled));

    /// <summary>Shown under the menu items.</summary>
    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }

    /// <summary>The stand-in has no search box; the callers only ever turn it off.</summary>
    public bool IsSearchEnabled
    {
        get => GetValue(IsSearchEnabledProperty);
        set => SetValue(IsSearchEnabledProperty, value);
    }
}
