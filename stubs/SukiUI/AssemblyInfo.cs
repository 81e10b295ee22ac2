// Stand-in for the SukiUI package, written from ZenraTix's callers: the XAML reaches the
// controls, hosts, attached properties and theme through this one xmlns.
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Controls")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Dialogs")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Toasts")]
[assembly: XmlnsDefinition("https://github.com/kikipoulet/SukiUI", "SukiUI.Theme")]
