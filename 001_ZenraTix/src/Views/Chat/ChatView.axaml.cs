/*
 * Defers focusing the reply box to a later input-priority dispatcher pass, and drops the request
 * if a newer one was made, the conversation changed, or the box is hidden, disabled, composing or
 * holds different text.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ZenraTix.Services;
using ZenraTix.ViewModels.Chat;

namespace ZenraTix.TransControls.Chat;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Raised on each request; a posted callback acts only if no later request raised it again.
    /// </summary>
    private int _replyInputRevision;

    private void ScheduleReplyInputFocus(ChatConversationViewModel? conversation, bool moveCaretToEnd = false)
    {
        if (conversation == null)
        {
            return;
        }

        var revision = ++_replyInputRevision;
        var expectedText = conversation.InputText;
        Dispatcher.UIThread.Post(
            () =>
            {
                // For example, two calls in a row take revisions 1 and 2, so the first callback
                // sees 2 and returns.
                if ((object)conversation != DataContext || revision != _replyInputRevision ||
                    !OutSendTextBox.IsEffectivelyVisible || !OutSendTextBox.IsEffectivelyEnabled ||
                    IsReplyInputComposing)
                {
                    return;
                }

                // A null expected text turns off this text-match check.
                if (expectedText != null && OutSendTextBox.Text != expectedText)
                {
                    return;
                }

                if (!OutSendTextBox.IsFocused)
                {
                    OutSendTextBox.Focus();
                }

                if (moveCaretToEnd)
                {
                    // Setting caret and both selection ends to the text length clears any
                    // selection at the end; null text gives 0.
                    var caretIndex = OutSendTextBox.Text?.Length ?? 0;
                    OutSendTextBox.CaretIndex = caretIndex;
                    OutSendTextBox.SelectionStart = caretIndex;
                    OutSendTextBox.SelectionEnd = caretIndex;
                }
            },
            DispatcherPriority.Input);
    }
}
