/*
 * Shared contracts for lead capture. A producer builds LeadUploadItem records, sends them in a
 * LeadUploadBatch and gets LeadReceipt results back; manifest, difference and delete shapes let it
 * compare its sequence-numbered items with the other side. Configuration, activity and settings
 * types describe what is being captured, and query, detail and analysis types describe what is
 * read back. LeadChatPolicy is the only decision logic here. It turns an item's chat-history
 * evidence into a pending, new or existing class, checks that the evidence is consistent, and
 * checks that a later revision only moves forward. LeadMemberDisplay rewrites names inside
 * property setters, and LeadDetailFilters applies a LeadQuery to details in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaretia.Shared.Leads;

public static class LeadChatPolicy
{
    /// <summary>
    /// The only non-zero chat policy version that ValidEvidence and SameEvidenceRevision accept;
    /// version 0 means the item carries no history evidence at all.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Applies only when no rule matched (empty RuleId). With no outgoing message, 9 reliable
    /// messages still classify as new and 10 classify as existing.
    /// </summary>
    public const int EmptyKeywordLimit = 10;

    /// <summary>
    /// Returns one of "pending", "new" or "existing" from the history fields alone; the policy
    /// version is not checked here.
    /// </summary>
    public static string Classify(LeadUploadItem item)
    {
        // Unreliable history, or reliable history with zero messages, gives no basis for a
        // decision, so the contact stays pending.
        if (!item.HistoryReliable || item.HistoryMessageCount < 1) return "pending";
        // Any outgoing message marks the contact existing. A long history only does so without a
        // rule match: RuleId "r1" with 50 incoming messages is still new.
        return item.HistoryHasOutgoing || (item.RuleId.Length == 0 && item.HistoryMessageCount >= EmptyKeywordLimit)
            ? "existing"
            : "new";
    }

    /// <summary>
    /// Adds a fourth result, "default_new", only for current-version items that Classify leaves
    /// pending but that name both an activity and a rule. For example, version 1 with unreliable
    /// history, ActivityId "a" and RuleId "r" gives default_new; the same item with an empty RuleId
    /// stays pending.
    /// </summary>
    public static string ClassifyWithFallback(LeadUploadItem item)
    {
        var classification = Classify(item);
        return item.ChatPolicyVersion == Version && classification == "pending" && item.ActivityId.Length > 0 && item.RuleId.Length > 0
            ? "default_new"
            : classification;
    }

    /// <summary>
    /// An item counts toward its activity if it names one and either matched a rule or classifies
    /// as new. This uses Classify rather than the fallback, so a pending item without a rule does
    /// not qualify.
    /// </summary>
    public static bool QualifiesActivity(LeadUploadItem item)
        => item.ActivityId.Length > 0 && (item.RuleId.Length > 0 || Classify(item) == "new");

    /// <summary>
    /// Checks that the evidence fields of an item agree with its declared policy version; any
    /// version other than 0 or Version fails.
    /// </summary>
    public static bool ValidEvidence(LeadUploadItem item)
    {
        // Legacy items must leave every history field at its default. A version-0 item with a
        // message count of 1 is rejected.
        if (item.ChatPolicyVersion == 0)
            return item.HistoryBoundaryUtc == default && item.HistoryEvidenceUtc == default &&
                item.HistoryMessageCount == 0 && !item.HistoryHasOutgoing && !item.HistoryReliable;

        // Current-version items need a positive team key version and must have the friend fields
        // unset. The count must be 0 to 10000, and outgoing needs at least one message. Both
        // timestamps must be UTC-kind, the boundary must fall between 2020-01-01 and CapturedUtc,
        // and the evidence must be no earlier than the boundary and at most two minutes ahead of
        // the current clock. Because of that last check, the result depends on when it is called.
        return item.ChatPolicyVersion == Version && item.TeamKeyVersion > 0 &&
            !item.FriendListRequired && !item.FriendAdded && string.IsNullOrEmpty(item.FriendEvidenceId) &&
            item.HistoryMessageCount is >= 0 and <= 10000 &&
            (!item.HistoryHasOutgoing || item.HistoryMessageCount > 0) &&
            item.LocalFanType is "" or "new" or "existing" or "pending" &&
            item.HistoryBoundaryUtc.Kind == DateTimeKind.Utc &&
            item.HistoryEvidenceUtc.Kind == DateTimeKind.Utc &&
            item.HistoryBoundaryUtc <= item.CapturedUtc &&
            item.HistoryBoundaryUtc >= new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc) &&
            item.HistoryEvidenceUtc >= item.HistoryBoundaryUtc &&
            item.HistoryEvidenceUtc <= DateTime.UtcNow.AddMinutes(2);
    }

    /// <summary>
    /// Decides whether current can stand as a later revision of the same evidence as previous, so
    /// that each monotonic field may only stay the same or advance.
    /// </summary>
    public static bool SameEvidenceRevision(LeadUploadItem previous, LeadUploadItem current)
    {
        // If either side is legacy, both must be legacy; a version-0 item paired with a version-1
        // item returns false.
        if (previous.ChatPolicyVersion == 0 || current.ChatPolicyVersion == 0)
            return previous.ChatPolicyVersion == current.ChatPolicyVersion;
        // The boundary must be identical. The count, evidence time, outgoing flag and reliable
        // flag may only stay or grow, and an existing classification may not revert. For example,
        // previous count 5 followed by current count 3 returns false.
        return previous.ChatPolicyVersion == Version &&
            current.ChatPolicyVersion == Version &&
            previous.HistoryBoundaryUtc == current.HistoryBoundaryUtc &&
            current.HistoryMessageCount >= previous.HistoryMessageCount &&
            (!previous.HistoryHasOutgoing || current.HistoryHasOutgoing) &&
            (!previous.HistoryReliable || current.HistoryReliable) &&
            current.HistoryEvidenceUtc >= previous.HistoryEvidenceUtc &&
            (Classify(previous) != "existing" || Classify(current) == "existing");
    }

}

/// <summary>
/// Versioned masking and platform switches with an effective window. By default both platforms are
/// on, 3 leading and 4 trailing characters are visible, and Telegram uses "masked" mode.
/// </summary>
public sealed class LeadSettings
{
    public long Version { get; set; }
    public bool Enabled { get; set; }
    public bool WhatsAppEnabled { get; set; } = true;
    public bool TelegramEnabled { get; set; } = true;
    public int PhonePrefixVisible { get; set; } = 3;
    public int PhoneSuffixVisible { get; set; } = 4;
    public int TelegramPrefixVisible { get; set; } = 3;
    public int TelegramSuffixVisible { get; set; } = 4;
    public bool ShortIdentifierFallback { get; set; } = true;
    public bool ShowCountryCode { get; set; } = true;
    public string TelegramDisplayMode { get; set; } = "masked";
    public DateTime EffectiveFromUtc { get; set; }
    public DateTime? EffectiveToUtc { get; set; }
    public DateTime ServerUtc { get; set; }
    public DateTime CacheExpiresUtc { get; set; }
}

/// <summary>
/// A capture activity with a UTC window, keyword rules and assigned users. It starts enabled for
/// both platforms.
/// </summary>
public sealed class LeadActivity
{
    public long Version { get; set; }
    public bool Deleted { get; set; }
    public string ActivityId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string Note { get; set; } = string.Empty;
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    /// <summary>
    /// The converter lets a JSON null here deserialize as 0. Without it, System.Text.Json rejects
    /// null for a non-nullable int.
    /// </summary>
    [JsonConverter(typeof(NullInt32AsZeroConverter))]
    public int PlannedLeadCount { get; set; }
    public int InitialLeadCount { get; set; }
    public long CurrentLeadCount { get; set; }
    public bool WhatsAppEnabled { get; set; } = true;
    public bool TelegramEnabled { get; set; } = true;
    public bool? ExcludeMainAccount { get; set; }
    public List<LeadActivityRule> Rules { get; set; } = new();
    public List<string> AssignedUserIds { get; set; } = new();
}

/// <summary>
/// Search defaults are time mode "all", both platforms, no keyword, and page 1 of 30.
/// </summary>
public sealed class LeadActivitySearchRequest
{
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public string TimeMode { get; set; } = "all";
    public List<string> Platforms { get; set; } = new() { "whatsapp", "telegram" };
    public string Keyword { get; set; } = string.Empty;
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 30;
}

public sealed class LeadActivitySearchResponse
{
    public List<LeadActivity> Items { get; set; } = new();
    public long TotalCount { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 30;
}

/// <summary>
/// A keyword rule within an activity, bound to one platform and self fingerprint.
/// </summary>
public sealed class LeadActivityRule
{
    public string RuleId { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string SelfFingerprint { get; set; } = string.Empty;
}

/// <summary>
/// Reads a JSON null as 0. Any other token goes through GetInt32, so a string or an out-of-range
/// number still throws.
/// </summary>
public sealed class NullInt32AsZeroConverter : JsonConverter<int>
{
    /// <summary>
    /// Tells the serializer to pass null tokens to Read instead of handling them itself.
    /// </summary>
    public override bool HandleNull => true;

    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? 0 : reader.GetInt32();

    /// <summary>
    /// Always writes a plain number, so a stored 0 comes back out as 0, not null.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}

/// <summary>
/// Everything a client needs to capture leads: the epoch, capability flags, current and past
/// settings, activities with their history, and team members. Epoch defaults to 1, the same as
/// LeadKey and LeadUploadItem.
/// </summary>
public sealed class LeadConfiguration
{
    public long Epoch { get; set; } = 1;
    public DateTime? EpochFromUtc { get; set; }
    public bool SupportsHistoryReplayReset { get; set; }
    public bool SupportsLocalFanType { get; set; }
    public bool SupportsChatHistoryPolicy { get; set; }
    public bool LegacyReconciliationRequired { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string MainUserId { get; set; } = string.Empty;
    public LeadSettings Settings { get; set; } = new();
    public List<LeadSettings> SettingsHistory { get; set; } = new();
    public List<LeadActivity> Activities { get; set; } = new();
    public List<LeadActivityHistoryEntry> ActivityHistory { get; set; } = new();
    public List<LeadMember> Members { get; set; } = new();
    public bool IsChild { get; set; }
}

/// <summary>
/// The Name setter runs through AccountName, so both assigned and deserialized names are stored
/// trimmed and possibly shortened.
/// </summary>
public sealed class LeadMember
{
    private string _name = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Name
    {
        get => _name;
        set => _name = LeadMemberDisplay.AccountName(value);
    }
}

public static class LeadMemberDisplay
{
    /// <summary>
    /// Reduces "code (label)" to "code" when the code looks like an account identifier; otherwise
    /// it returns the trimmed input. Null becomes an empty string.
    /// </summary>
    public static string AccountName(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Finds the first opening parenthesis, either ASCII or fullwidth.
        var separator = trimmed.IndexOfAny(['(', '\uFF08']);
        // Leaves the text as it is when there is no opener, when the opener is the first
        // character, or when the last character is not the closer matching that opener. For
        // example, "ab(c）" is left unchanged because its closer is fullwidth but its opener is
        // ASCII.
        if (separator <= 0 ||
            trimmed[^1] != (trimmed[separator] == '(' ? ')' : '\uFF09'))
            return trimmed;

        // Takes the text before the opener with trailing spaces removed. For "alice.w (Alice W)"
        // this gives "alice.w".
        var candidate = trimmed[..separator].TrimEnd();
        // Keeps the prefix only if every character is an ASCII letter or digit or one of + - . @
        // _. For "Alice W (x)" the space fails this check, so the whole trimmed text is returned.
        return candidate.Length > 0 && candidate.All(ch =>
            char.IsAsciiLetterOrDigit(ch) || ch is '+' or '-' or '.' or '@' or '_')
            ? candidate
            : trimmed;
    }
}

/// <summary>
/// Key material, in Base64, for one user within an epoch: a team key with its own version, and a
/// per-user key starting at version 1.
/// </summary>
public sealed class LeadKey
{
    public long Epoch { get; set; } = 1;
    public string TeamKeyBase64 { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string MainUserId { get; set; } = string.Empty;
    public int TeamKeyVersion { get; set; }
    public int KeyVersion { get; set; } = 1;
    public string KeyBase64 { get; set; } = string.Empty;
}

/// <summary>
/// One observed contact event from a producer. It holds identity and fingerprints, masked display
/// fields, the matched activity and rule, and the chat-history evidence that LeadChatPolicy checks.
/// </summary>
public sealed class LeadUploadItem
{
    public long Epoch { get; set; } = 1;
    public int TeamKeyVersion { get; set; }
    public string TeamSelfFingerprint { get; set; } = string.Empty;
    public string TeamContactFingerprint { get; set; } = string.Empty;
    public DateTime CapturedUtc { get; set; }
    /// <summary>
    /// Position of the event in its producer's stream; manifest requests page over this number.
    /// </summary>
    public long Sequence { get; set; }
    public string CaptureSource { get; set; } = "realtime";
    public bool FriendListRequired { get; set; }
    public bool FriendAdded { get; set; }
    /// <summary>
    /// Either 0 for legacy items or LeadChatPolicy.Version; ValidEvidence rejects any other value.
    /// </summary>
    public int ChatPolicyVersion { get; set; }
    public DateTime HistoryBoundaryUtc { get; set; }
    /// <summary>
    /// ValidEvidence accepts 0 to 10000 and requires at least 1 when HistoryHasOutgoing is set.
    /// </summary>
    public int HistoryMessageCount { get; set; }
    public bool HistoryHasOutgoing { get; set; }
    public bool HistoryReliable { get; set; }
    public DateTime HistoryEvidenceUtc { get; set; }
    public long ActivityVersion { get; set; }
    public long SettingsVersion { get; set; }
    public long MaskSettingsVersion { get; set; }
    public string EventId { get; set; } = string.Empty;
    public string ProducerId { get; set; } = string.Empty;
    public long Version { get; set; } = 1;
    public int KeyVersion { get; set; } = 1;
    public string Platform { get; set; } = string.Empty;
    public string SelfFingerprint { get; set; } = string.Empty;
    public string ContactFingerprint { get; set; } = string.Empty;
    public string MaskedPhone { get; set; } = string.Empty;
    public string MaskedName { get; set; } = string.Empty;
    public string MaskedSelfName { get; set; } = string.Empty;
    public string AccountDisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Must be empty for a current-version item to pass ValidEvidence.
    /// </summary>
    public string FriendEvidenceId { get; set; } = string.Empty;
    /// <summary>
    /// Empty or one of "new", "existing" or "pending" for a current-version item to pass
    /// ValidEvidence.
    /// </summary>
    public string LocalFanType { get; set; } = string.Empty;
    public string ActivityId { get; set; } = string.Empty;
    /// <summary>
    /// An empty value means no keyword rule matched. This is what makes the EmptyKeywordLimit
    /// branch of Classify apply.
    /// </summary>
    public string RuleId { get; set; } = string.Empty;
    public List<string> MatchedRuleIds { get; set; } = new();
    public string EventType { get; set; } = "incoming";
    public DateTime OccurredUtc { get; set; }
    public string PayloadHash { get; set; } = string.Empty;
}

public sealed class LeadUploadBatch
{
    /// <summary>
    /// Each new batch gets a fresh 32-hex-digit GUID with no hyphens, including batches
    /// deserialized from JSON that lacks a BatchId.
    /// </summary>
    public string BatchId { get; set; } = Guid.NewGuid().ToString("N");
    public List<LeadUploadItem> Items { get; set; } = new();
}

/// <summary>
/// The result for one uploaded event. The fan type and both validity fields start as "pending", and
/// the winner ids name the event and user credited for the activity and for the new contact.
/// </summary>
public sealed class LeadReceipt
{
    public string EventId { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string FanType { get; set; } = "pending";
    public bool TeamHidden { get; set; }
    public long Version { get; set; }

    public long DecisionVersion { get; set; } = 1;
    public string ActivityValidity { get; set; } = "pending";
    public string NewContactValidity { get; set; } = "pending";
    public string ActivityReason { get; set; } = string.Empty;
    public string NewContactReason { get; set; } = string.Empty;
    public string DecisionReason { get; set; } = string.Empty;
    public string ActivityWinnerEventId { get; set; } = string.Empty;
    public string ActivityWinnerUserId { get; set; } = string.Empty;
    public string NewContactWinnerEventId { get; set; } = string.Empty;
    public string NewContactWinnerUserId { get; set; } = string.Empty;
    public bool NewContact { get; set; }
    public bool NewActivityContact { get; set; }
    public DateTime? ConfirmedUtc { get; set; }
}

public sealed class LeadBatchResult
{
    public string BatchId { get; set; } = string.Empty;
    public List<LeadReceipt> Items { get; set; } = new();
}

/// <summary>
/// Filter criteria for LeadDetailFilters.Matches. Each nullable list, when present, replaces its
/// single-value counterpart (Platform, ActivityId, UserId).
/// </summary>
public sealed class LeadQuery
{
    public List<string>? Platforms { get; set; }
    public List<string>? ActivityIds { get; set; }
    public List<string>? UserIds { get; set; }
    public List<string>? EventIds { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public string FanTypeFilter { get; set; } = string.Empty;
    /// <summary>
    /// Left out of the JSON when false, so only a true value is sent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MatchedActivityOnly { get; set; }
    public string ActivityValidityFilter { get; set; } = string.Empty;
    public string NewContactValidityFilter { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string SelfFingerprint { get; set; } = string.Empty;
    public string ActivityId { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string SyncState { get; set; } = string.Empty;
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 30;
    public bool UsePaging { get; set; }
    public long SnapshotId { get; set; }
    public string Cursor { get; set; } = string.Empty;
}

/// <summary>
/// A stored event joined with its receipt decision and display names. UserDisplayName is normalized
/// by AccountName on assignment.
/// </summary>
public sealed class LeadDetail
{
    private string _userDisplayName = string.Empty;
    public string EventId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string UserDisplayName
    {
        get => _userDisplayName;
        set => _userDisplayName = LeadMemberDisplay.AccountName(value);
    }
    public string SelfDisplayName { get; set; } = string.Empty;
    public string ActivityName { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string FanType { get; set; } = "pending";
    public bool NewContact { get; set; }
    public bool NewActivityContact { get; set; }
    public bool TeamHidden { get; set; }
    public long ObservationCount { get; set; } = 1;
    public DateTime? LastOccurredUtc { get; set; }
    public long DecisionVersion { get; set; } = 1;
    public string ActivityValidity { get; set; } = "pending";
    public string NewContactValidity { get; set; } = "pending";
    public string ActivityReason { get; set; } = string.Empty;
    public string NewContactReason { get; set; } = string.Empty;
    public string DecisionReason { get; set; } = string.Empty;
    public string ActivityWinnerEventId { get; set; } = string.Empty;
    public string ActivityWinnerUserId { get; set; } = string.Empty;
    public string NewContactWinnerEventId { get; set; } = string.Empty;
    public string NewContactWinnerUserId { get; set; } = string.Empty;
    public long OrderId { get; set; }
    public string SyncState { get; set; } = "confirmed";
    public LeadUploadItem Event { get; set; } = new();
}

/// <summary>
/// One page of details, with counters by fan type, validity and sync state. Paging is by page and
/// size, or by cursor through NextCursor and SnapshotId.
/// </summary>
public sealed class LeadDetailPage
{
    public List<LeadDetail> Items { get; set; } = new();
    public long TotalCount { get; set; }
    public string NextCursor { get; set; } = string.Empty;
    public long NewFans { get; set; }
    public long DefaultNewFans { get; set; }
    public long DefaultNewContacts { get; set; }
    public long ExistingFans { get; set; }
    public long PendingFans { get; set; }
    public long NewContacts { get; set; }
    public long ActivityContacts { get; set; }
    public long PendingSync { get; set; }
    public long SyncIssues { get; set; }
    public long SnapshotId { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 30;
}

public sealed class LeadAnalysisRequest
{
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public List<string> Platforms { get; set; } = new() { "whatsapp", "telegram" };
    public List<string> UserIds { get; set; } = new();
}

public sealed class LeadAnalysisResponse
{
    public long NewContacts { get; set; }
    public long DefaultNewContacts { get; set; }
    public long KeywordContacts { get; set; }
    public long KeywordHits { get; set; }
    public int RunningActivities { get; set; }
    public decimal HitRate { get; set; }
    public DateTime AsOfUtc { get; set; }
    public bool IsChild { get; set; }
    public List<LeadAnalysisActivityRow> Activities { get; set; } = new();
    public List<LeadAnalysisMemberRow> Members { get; set; } = new();
}

public sealed class LeadAnalysisActivityRow
{
    public string ActivityId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public long Count { get; set; }
    public long KeywordHits { get; set; }
    public decimal Percent { get; set; }
    public bool IsOrganic { get; set; }
}

public sealed class LeadAnalysisMemberRow
{
    private string _name = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Name
    {
        get => _name;
        set => _name = LeadMemberDisplay.AccountName(value);
    }
    public long Count { get; set; }
    public decimal Percent { get; set; }
}

public static class LeadDetailFilters
{
    // Render only a stable non-personal account code, never a telephone number.
    public static string SelfDisplayName(string platform, string fingerprint)
        => (platform == "whatsapp" ? "WA-" : "TG-") +
            (fingerprint.Length <= 12 ? fingerprint : fingerprint[..12]).ToUpperInvariant();

    // Every rendered contact field participates in the keyword filter.
    public static bool MatchesKeyword(LeadDetail detail, string? keyword)
    {
        // A null or whitespace-only keyword becomes empty and matches every detail.
        var needle = (keyword ?? string.Empty).Trim();
        if (needle.Length == 0) return true;
        var comparison = StringComparison.OrdinalIgnoreCase;
        // A case-insensitive ordinal substring search across six rendered fields, where a null
        // field counts as empty. The needle "ali" matches the user name "Alice".
        return (detail.UserDisplayName ?? string.Empty).Contains(needle, comparison) ||
            (detail.SelfDisplayName ?? string.Empty).Contains(needle, comparison) ||
            (detail.Event.MaskedPhone ?? string.Empty).Contains(needle, comparison) ||
            (detail.Event.MaskedName ?? string.Empty).Contains(needle, comparison) ||
            (detail.ActivityName ?? string.Empty).Contains(needle, comparison) ||
            (detail.Keyword ?? string.Empty).Contains(needle, comparison);
    }

    /// <summary>
    /// All conditions must hold. A non-null Platforms list is used even when empty, so an empty
    /// list rejects every detail, while empty ActivityIds or UserIds lists accept all. A non-null
    /// empty EventIds list also rejects all. The time window includes FromUtc and excludes ToUtc.
    /// </summary>
    public static bool Matches(LeadDetail detail, LeadQuery query)
        => (!query.MatchedActivityOnly || !string.IsNullOrWhiteSpace(detail.Event.ActivityId)) &&
            LeadFanTypes.MatchesFilter(detail.FanType, query.FanTypeFilter) &&
            (query.ActivityValidityFilter.Length == 0 || detail.ActivityValidity == query.ActivityValidityFilter) &&
            (query.NewContactValidityFilter.Length == 0 || detail.NewContactValidity == query.NewContactValidityFilter) &&
            (query.Platforms is null
                ? (query.Platform.Length == 0 || detail.Event.Platform == query.Platform)
                : query.Platforms.Contains(detail.Event.Platform, StringComparer.Ordinal)) &&
            (query.ActivityIds is null
                ? (query.ActivityId.Length == 0 || detail.Event.ActivityId == query.ActivityId)
                : query.ActivityIds.Count == 0 || query.ActivityIds.Contains(detail.Event.ActivityId, StringComparer.Ordinal)) &&
            (query.UserIds is null
                ? (query.UserId.Length == 0 || detail.UserId == query.UserId)
                : query.UserIds.Count == 0 || query.UserIds.Contains(detail.UserId, StringComparer.Ordinal)) &&
            (query.EventIds is null || query.EventIds.Contains(detail.EventId, StringComparer.Ordinal)) &&
            (query.SelfFingerprint.Length == 0 || detail.Event.SelfFingerprint == query.SelfFingerprint) &&
            (!query.FromUtc.HasValue || detail.Event.OccurredUtc >= query.FromUtc.Value) &&
            (!query.ToUtc.HasValue || detail.Event.OccurredUtc < query.ToUtc.Value) &&
            MatchesKeyword(detail, query.Keyword);
}

/// <summary>
/// Asks for one producer's manifest entries by sequence. The defaults cover 1 to long.MaxValue,
/// start after 0 and return 200 entries per page.
/// </summary>
public sealed class LeadManifestRequest
{
    public string ProducerId { get; set; } = string.Empty;
    public int ProjectionVersion { get; set; }
    public long FromSequence { get; set; } = 1;
    public long ToSequence { get; set; } = long.MaxValue;
    public long AfterSequence { get; set; }
    public int PageSize { get; set; } = 200;
}

/// <summary>
/// A compact view of one receipt keyed by sequence, used to compare both sides without sending full
/// payloads.
/// </summary>
public sealed class LeadManifestEntry
{
    public long Sequence { get; set; }
    public string EventId { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long Version { get; set; }
    public string FanType { get; set; } = "pending";
    public bool TeamHidden { get; set; }
    public long DecisionVersion { get; set; }
    public string ActivityValidity { get; set; } = string.Empty;
    public string NewContactValidity { get; set; } = string.Empty;
    public string ActivityWinnerEventId { get; set; } = string.Empty;
    public string NewContactWinnerEventId { get; set; } = string.Empty;
}

/// <summary>
/// One manifest page, with the next sequence to request and digests for comparing the listed range.
/// </summary>
public sealed class LeadManifestPage
{
    public string ProducerId { get; set; } = string.Empty;
    public long FromSequence { get; set; }
    public long ToSequence { get; set; }
    public long NextSequence { get; set; }
    public long TotalCount { get; set; }
    public string Digest { get; set; } = string.Empty;
    public string PartitionDigest { get; set; } = string.Empty;
    public List<LeadManifestEntry> Items { get; set; } = new();
}

/// <summary>
/// Requests, renews or releases a reply lease for one platform account on a device. An existing
/// LeadToken identifies the lease being renewed or released.
/// </summary>
public sealed class LeadReplyLeaseRequest
{
    public string Platform { get; set; } = string.Empty;
    public string SelfFingerprint { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string LeaseToken { get; set; } = string.Empty;
    public bool Release { get; set; }
}

public sealed class LeadReplyLeaseResult
{
    public bool Acquired { get; set; }
    public string LeaseToken { get; set; } = string.Empty;
    public DateTime ExpiresUtc { get; set; }
}

/// <summary>
/// Sends a producer's manifest entries so the other side can sort them into missing, differing and
/// confirmed.
/// </summary>
public sealed class LeadDifferenceRequest
{
    public string ProducerId { get; set; } = string.Empty;
    public List<LeadManifestEntry> Items { get; set; } = new();
}

public sealed class LeadDifferenceResult
{
    public List<LeadManifestEntry> Missing { get; set; } = new();
    public List<LeadManifestEntry> Different { get; set; } = new();
    public List<LeadReceipt> Confirmed { get; set; } = new();
}

/// <summary>
/// Deletes records named by event id or by receipt id; the result lists the event ids that were
/// removed.
/// </summary>
public sealed class LeadDeleteRequest
{
    public List<string> EventIds { get; set; } = new();
    public List<long> ReceiptIds { get; set; } = new();
}

public sealed class LeadDeleteResult
{
    public List<string> DeletedEventIds { get; set; } = new();
}
