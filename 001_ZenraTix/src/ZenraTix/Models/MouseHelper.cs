/*
 * Win32 interop for synthesizing mouse input: mouse_event flag constants plus user32 declarations
 * of mouse_event and SetCursorPos. Flags can be OR-combined, e.g. LEFTDOWN|LEFTUP (0x0006) for a
 * click.
 */
namespace ZenraTix.Models;

internal class MouseHelper
{
    public const int MOUSEEVENTF_MOVE = 0x0001;

    public const int MOUSEEVENTF_LEFTDOWN = 0x0002;

    public const int MOUSEEVENTF_LEFTUP = 0x0004;

    public const int MOUSEEVENTF_RIGHTDOWN = 0x0008;

    public const int MOUSEEVENTF_RIGHTUP = 0x0010;

    public const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;

    public const int MOUSEEVENTF_MIDDLEUP = 0x0040;

    /// <summary>
    /// With MOVE, this makes dx and dy absolute coordinates normalized to 0–65535 rather than
    /// relative offsets.
    /// </summary>
    public const int MOUSEEVENTF_ABSOLUTE = 0x8000;

    [System.Runtime.InteropServices.DllImport("user32")]
    public static extern int mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool SetCursorPos(int X, int Y);
}
