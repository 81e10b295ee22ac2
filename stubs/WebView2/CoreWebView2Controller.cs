// Stand-in for the WebView2 runtime written from ZenraTix's callers: the controller that places a
// browser in a native window. Any handle is accepted (an HWND on Windows, the handle Avalonia's
// NativeControlHost gives elsewhere); nothing is drawn.
using System.Drawing;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Controller
{
    internal CoreWebView2Controller(CoreWebView2Environment environment, IntPtr parentWindow)
    {
        ParentWindow = parentWindow;
        CoreWebView2 = new CoreWebView2(environment);
    }

    public CoreWebView2 CoreWebView2 { get; }
    public Rectangle Bounds { get; set; }
    public bool IsVisible { get; set; } = true;
    public IntPtr ParentWindow { get; set; }

    public void Close() => CoreWebView2.MarkClosed();
}
