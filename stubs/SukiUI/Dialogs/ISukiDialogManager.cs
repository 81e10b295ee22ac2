// Stand-in for SukiUI's ISukiDialogManager, written from ZenraTix's callers: view models own
// one and SukiDialogHost shows its active dialog. One dialog is shown at a time.
using System;

namespace SukiUI.Dialogs;

public interface ISukiDialogManager
{
    /// <summary>Raised when the active dialog changes (shown or dismissed).</summary>
    event EventHandler? ActiveDialogChanged;

    ISukiDialog? ActiveDialog { get; }

    /// <summary>Shows the dialog unless another one is showing.</summary>
    bool TryShowDialog(ISukiDialog dialog);

    /// <summary>Closes the dialog if it is the one showing.</summary>
    bool TryDismissDialog(ISukiDialog dialog);
}
