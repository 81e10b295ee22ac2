/*
 * Builds, in code, the item templates for the window's lists: one turns a tab item into a grouped
 * radio button, and two turn contact and group items into recipient check boxes. The contact and
 * group templates differ only in the icon they pass to CreateRecipientCheckBox, which lays out
 * icon, name and detail side by side. Every binding is a string path, so it resolves against
 * whatever item becomes the control's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using SukiUI.Controls;

namespace ZenraTix.TransControls.MassSender;

public partial class MassSenderWindow : SukiWindow
{
    /// <summary>
    /// Both are ARGB values with alpha 0xFF, so both text colors are fully opaque.
    /// </summary>
    private const uint DarkTextColor = 0xFF333333;
    private const uint AccentTextColor = 0xFF2196F3;

    private IDataTemplate CreateTabTemplate()
    {
        // The lambda ignores the item and the name scope, so the item is read only through
        // bindings, and each call builds fresh controls.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var radio = new RadioButton
            {
                GroupName = "MassSenderTab",
                Margin = new Thickness(5, 4, 5, 4)
            };
            // Two-way, so a click writes IsSelected back to the item and a change on the item
            // moves the check mark.
            radio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            radio.IsCheckedChanged += TabSelectionChanged;

            var header = new TextBlock
            {
                FontSize = 13,
                Foreground = new ImmutableSolidColorBrush(DarkTextColor)
            };
            header.Bind(TextBlock.TextProperty, new Binding("Header"));
            radio.Content = header;

            return radio;
        });
    }

    private IDataTemplate CreateContactTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var icon = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(TextBlock.TextProperty, new Binding("Icon"));

            return CreateRecipientCheckBox(icon);
        });
    }

    private IDataTemplate CreateGroupTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            // Group rows get this fixed icon, where contacts bind theirs to Icon.
            var icon = new TextBlock
            {
                Text = "👥",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };

            return CreateRecipientCheckBox(icon);
        });
    }

    private static CheckBox CreateRecipientCheckBox(TextBlock icon)
    {
        var checkBox = new CheckBox
        {
            Margin = new Thickness(0, 3, 0, 3)
        };
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var name = new TextBlock
        {
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(DarkTextColor)
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var detail = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(AccentTextColor),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 0, 0)
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

        // The order of adding sets the left-to-right order: icon, then name, then detail.
        panel.Children.Add(icon);
        panel.Children.Add(name);
        panel.Children.Add(detail);
        checkBox.Content = panel;

        return checkBox;
    }
}
