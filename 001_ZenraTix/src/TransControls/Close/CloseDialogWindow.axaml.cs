/*
 * Dialog window whose view model gets this window and an optional owner; once closed, it counts
 * chat sets on a background thread and ignores any exception.
 */
using Avalonia.Controls;
using System;
using ZenraTix.Models.ChatSet;

namespace ZenraTix.TransControls.Close;

public partial class CloseDialogWindow : SukiUI.Controls.SukiWindow
{
    public CloseDialogWindow() : this(null)
    {
    }

    public CloseDialogWindow(Window? ownerWindow)
    {
        InitializeComponent();
        DataContext = new CloseDialogViewModel(this, ownerWindow);
        Closed += OnClosed;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Task.Run keeps the count off the UI thread so closing isn't held up; the empty catch
        // drops a failed count without notice.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var chatSetHelper = new ChatSetHelper();
                chatSetHelper.countChatset();
            }
            catch { }
        });
    }
}
