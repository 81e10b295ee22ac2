// Stand-in for SukiUI's SukiTheme, written from ZenraTix's callers: put in Application.Styles,
// it brings in Avalonia's FluentTheme, the templates of the stand-in's controls, the resources
// the project's XAML names (SukiPrimaryColor, SukiLowText, MediumRadius, GlassOpacity) and the
// button classes it uses (Flat, Primary, Information, Material, Discrete, Basic, Outlined) and
// RadioButton.GigaChips.
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace SukiUI;

public class SukiTheme : Styles
{
    public SukiTheme()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
