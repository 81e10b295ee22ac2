// Stand-in for SukiUI's GroupBox, written from ZenraTix's callers: a header over a line,
// then the content.
using Avalonia.Controls.Primitives;

namespace SukiUI.Controls;

public class GroupBox : HeaderedContentControl
{
}
