using Quaretia.Shared.QuickReplies;

namespace ZenraTix.TransControls.Chat;

/// <summary>
/// Represents one local reply recommendation in the chat list.
/// The number is list order metadata, never part of the reply text.
/// </summary>
public sealed record ReplySuggestionItem(int Number, LocalQuickReply Reply)
{
    public string NumberedTitle => $"{Number}）{Reply.Title}";

    public string Text => Reply.Text;
}
