// Stand-in for SukiUI's GlassCard, written from ZenraTix's callers: a rounded card that shows
// its content; the card's background takes its opacity from the GlassOpacity resource.
using Avalonia.Controls;

namespace SukiUI.Controls;

public class GlassCard : ContentControl
{
}
