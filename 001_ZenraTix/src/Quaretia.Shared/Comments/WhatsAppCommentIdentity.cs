/*
 * Holds the account and contact keys of a WhatsApp comment and checks them; a context has a stable
 * identity only when both keys match the "wa:jid:" pattern.
 */
using System.Text.RegularExpressions;

namespace Quaretia.Shared.Comments;

public sealed class WhatsAppCommentContext
{
    public string AccountKey { get; set; } = string.Empty;
    public string ContactKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string LegacyTitle { get; set; } = string.Empty;
}

public static class WhatsAppCommentIdentity
{
    private static readonly Regex PrivateKey = new(
        @"\Awa:jid:(?:[1-9][0-9]{2,19}@(c\.us|s\.whatsapp\.net)|[A-Za-z0-9._-]{1,128}@lid)\z",
        RegexOptions.CultureInvariant);

    public static bool IsStableKey(string? value) =>
        value is not null && PrivateKey.IsMatch(value);

    public static bool HasStableIdentity(WhatsAppCommentContext? context) =>
        context is not null && IsStableKey(context.AccountKey) && IsStableKey(context.ContactKey);
}
