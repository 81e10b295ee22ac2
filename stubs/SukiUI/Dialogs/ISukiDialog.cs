// Stand-in for SukiUI's ISukiDialog, written from ZenraTix's callers: the dialog handed to
// action buttons and view-model factories, which they close with Dismiss().
namespace SukiUI.Dialogs;

public interface ISukiDialog
{
    /// <summary>Whether clicking the dimmed background around the dialog closes it.</summary>
    bool CanDismissWithBackgroundClick { get; }

    void Dismiss();
}
