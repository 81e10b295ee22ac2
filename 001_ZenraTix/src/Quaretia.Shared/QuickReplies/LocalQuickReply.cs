/*
 * Defines the data shapes for quick-reply text and the rules tied to it: a reply, a reply rule, a
 * send target that checks its own fields, and result records that pair a rule with a reply or list
 * the replies found for a slash lookup. One static helper gives replies a fixed, repeatable sort
 * order.
 */
namespace Quaretia.Shared.QuickReplies;

public sealed class LocalQuickReply
{
    public long Id { get; set; }
    /// <summary>
    /// Each new instance gets its own 32-character hex key with no hyphens, unless a caller
    /// overwrites it.
    /// </summary>
    public string Key { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Shortcut { get; set; } = string.Empty;
    public string ShareCode { get; set; } = string.Empty;
    public string Scope { get; set; } = "personal";
    /// <summary>
    /// Origin has no storage of its own; reading or setting it reads or sets Scope.
    /// </summary>
    public string Origin { get => Scope; set => Scope = value; }
    public string Language { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string ActivityCode { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public override string ToString()
    {
        return Title;
    }
}

public static class LocalQuickReplyOrdering
{
    /// <summary>
    /// Blank share codes sort after all filled ones, and the rest compare trimmed and
    /// case-insensitively; for example "b", "", " A" sort as " A", "b", "". Ties fall to title,
    /// then language, then Id.
    /// </summary>
    public static IOrderedEnumerable<LocalQuickReply> ByShareCode(IEnumerable<LocalQuickReply> replies)
    {
        return replies
            .OrderBy(reply => string.IsNullOrWhiteSpace(reply.ShareCode) ? 1 : 0)
            .ThenBy(reply => reply.ShareCode.Trim(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(reply => reply.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(reply => reply.Language, StringComparer.OrdinalIgnoreCase)
            .ThenBy(reply => reply.Id);
    }
}

public sealed record ReplyTarget(string Platform, string SelfKey, string PeerKey)
{
    /// <summary>
    /// The platform must be exactly "WA" or "TG" (case-sensitive), and both keys must be non-blank.
    /// </summary>
    public bool IsValid =>
        (Platform is "WA" or "TG")
        && !string.IsNullOrWhiteSpace(SelfKey)
        && !string.IsNullOrWhiteSpace(PeerKey);
}

public sealed class LocalReplyRule
{
    public string Key { get; set; } = Guid.NewGuid().ToString("N");
    public string ReplyKey { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string TriggerLanguage { get; set; } = string.Empty;
    public string MatchMode { get; set; } = "contains";
    public string Terms { get; set; } = string.Empty;
    public int CooldownSeconds { get; set; } = 60;
    public int Priority { get; set; }
    public bool Enabled { get; set; } = true;
}

public sealed record ReplyRuleMatch(
    LocalReplyRule Rule,
    LocalQuickReply Reply,
    double MatchRatio = 0,
    int MatchCount = 0,
    int TotalTerms = 0);

public sealed record QuickReplySlashMatch(
    IReadOnlyList<LocalQuickReply> Replies,
    bool IsExactShortcut,
    bool UsedTextSearch);
