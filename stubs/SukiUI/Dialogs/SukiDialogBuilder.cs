// Stand-in for SukiUI's dialog builder, written from ZenraTix's callers: holds the dialog
// being built and its manager; FluentSukiDialogBuilder has the fluent calls.
namespace SukiUI.Dialogs;

public class SukiDialogBuilder
{
    public SukiDialogBuilder(ISukiDialogManager manager)
    {
        Manager = manager;
        Dialog = new SukiDialog(manager);
    }

    public ISukiDialogManager Manager { get; }

    public SukiDialog Dialog { get; }

    /// <summary>The choice made after Dismiss(): how the dialog may be closed.</summary>
    public sealed class DismissDialog
    {
        internal DismissDialog(SukiDialogBuilder builder) => Builder = builder;

        public SukiDialogBuilder Builder { get; }
    }
}
