/*
 * Process-wide chat layout state: whether the right pane is open, which right tab is selected, and
 * whether the bottom pane is open. The right pane's flag is held by a ChatRightPanePreference
 * built lazily from the user JSON directory, with read or save errors logged. The bottom pane's
 * flag lives only in a static field.
 */
using Quaretia.Shared.Controls;

namespace ZenraTix.Models;

public static class GlobalState
{
    private static readonly Lazy<ChatRightPanePreference> RightPanePreference =
        new(() => new ChatRightPanePreference(QiUtil.getUserJsonDir, error =>
            QiLog.error(error, "Read or save chat pane preference failed.")));
    public static event EventHandler? IsChatRightOpenChanged;
    public static bool IsChatRightOpen
    {
        get => RightPanePreference.Value.IsOpen;
        set
        {
            // Listeners are notified only when SetOpen returns true; a false result raises
            // nothing.
            if (RightPanePreference.Value.SetOpen(value))
                IsChatRightOpenChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static int ChatRightTabInx { get; set; } = 0;

    public static event EventHandler? IsChatBottomOpenChanged;
    private static bool _isChatBottomOpen;
    public static bool IsChatBottomOpen
    {
        get => _isChatBottomOpen;
        set
        {
            // Assigning the current value again returns early, so the event fires only on an
            // actual transition.
            if (_isChatBottomOpen == value)
                return;
            _isChatBottomOpen = value;
            IsChatBottomOpenChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
