// Stand-in for SukiUI's SukiDialogManager, written from ZenraTix's callers.
using System;
using Avalonia.Threading;

namespace SukiUI.Dialogs;

public class SukiDialogManager : ISukiDialogManager
{
    public event EventHandler? ActiveDialogChanged;

    public ISukiDialog? ActiveDialog { get; private set; }

    public bool TryShowDialog(ISukiDialog dialog)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => TryShowDialog(dialog));
        if (ActiveDialog is not null)
            return false;
        ActiveDialog = dialog;
        ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool TryDismissDialog(ISukiDialog dialog)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => TryDismissDialog(dialog));
        if (!ReferenceEquals(ActiveDialog, dialog))
            return false;
        ActiveDialog = null;
        ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
