using SukiUI.Dialogs;

namespace ZenraTix.Utilities;

public static class SukiDialogExtensions
{
    /// <summary>
    /// 确认对话框，点确定返回true
    /// </summary>
    public static Task<bool> ShowConfirmAsync(this ISukiDialogManager dialogManager, string title, string text, string okText = "确定", string cancelText = "取消")
    {
        var tcs = new TaskCompletionSource<bool>();
        var shown = dialogManager.CreateDialog()
            .WithTitle(title)
            .WithContent(text)
            .WithActionButton(okText, _ => tcs.TrySetResult(true), true, "Flat")
            .WithActionButton(cancelText, _ => tcs.TrySetResult(false), true)
            .TryShow();
        if (!shown)
        {
            tcs.TrySetResult(false);
        }
        return tcs.Task;
    }
}
