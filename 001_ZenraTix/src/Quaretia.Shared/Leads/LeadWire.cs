/*
 * Produces the fixed wire forms for leads: shared JSON options, keyed HMAC-SHA256 identity
 * fingerprints, a SHA-256 content hash of an upload item and a digest over a receipt manifest,
 * each returned as 64 lowercase hex characters. Hash and ManifestLine add a tagged group only when
 * its fields differ from their defaults, so data that leaves the newer fields empty yields the
 * same bytes as the shorter older layout. ManifestDigest orders the entries by Sequence and passes
 * each one through ManifestLine.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quaretia.Shared.Leads;

public static class LeadWire
{
    /// <summary>
    /// Writes camelCase names and matches names case-insensitively on read; Hash serializes its
    /// values through these options, so changing them changes every item hash.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Pipe-joins the constant tag and the five arguments in order and keys the result with the
    /// given key; the same key and inputs always give the same string.
    /// </summary>
    public static string Fingerprint(
        byte[] key, string mainUid, string userId, string platform, string kind, string identity)
    {
        byte[] keyBytes = key;
        Encoding utf8 = Encoding.UTF8;
        string separator = "|";
        string[] values = ["lead-v1", mainUid, userId, platform, kind, identity];
        return Convert.ToHexString(HMACSHA256.HashData(
            keyBytes, utf8.GetBytes(string.Join(separator, values)))).ToLowerInvariant();
    }

    /// <summary>
    /// Differs from Fingerprint in its tag and in leaving out userId, so every user under one
    /// mainUid gets the same team fingerprint for the same contact.
    /// </summary>
    public static string TeamFingerprint(
        byte[] key, string mainUid, string platform, string kind, string identity)
    {
        byte[] keyBytes = key;
        Encoding utf8 = Encoding.UTF8;
        string separator = "|";
        string[] values = ["lead-team-v2", mainUid, platform, kind, identity];
        return Convert.ToHexString(HMACSHA256.HashData(
            keyBytes, utf8.GetBytes(string.Join(separator, values)))).ToLowerInvariant();
    }

    public static string Hash(LeadUploadItem item)
    {
        object[] values =
        [
            item.EventId,
            item.ProducerId,
            item.Sequence,
            item.Version,
            item.KeyVersion,
            item.Platform,
            item.SelfFingerprint,
            item.ContactFingerprint,
            item.MaskedPhone,
            item.ActivityId,
            item.RuleId,
            item.ActivityVersion,
            item.SettingsVersion,
            item.MaskSettingsVersion,
            item.EventType,
            item.OccurredUtc.ToUniversalTime().ToString("O")
        ];
        if (!string.IsNullOrEmpty(item.MaskedName))
            values = [.. values, "masked-name-v1", item.MaskedName];
        if (!string.IsNullOrEmpty(item.MaskedSelfName))
            values = [.. values, "masked-self-name-v1", item.MaskedSelfName];
        if (!string.IsNullOrEmpty(item.AccountDisplayName))
            values = [.. values, "account-display-name-v1", item.AccountDisplayName];
        // The friend group is added if any of its three fields is set, and it then carries all
        // three, false flags included.
        if (item.FriendListRequired || item.FriendAdded || !string.IsNullOrEmpty(item.FriendEvidenceId))
            values = [.. values, "friend-list-v1", item.FriendListRequired,
                item.FriendAdded, item.FriendEvidenceId];
        // Epoch is compared with 1, its default, so an item that has no team fields and only the
        // default epoch keeps the older hash.
        if (item.TeamKeyVersion > 0 || item.TeamSelfFingerprint.Length > 0 ||
            item.TeamContactFingerprint.Length > 0 || item.Epoch != 1)
            values = [.. values, "team-v2", item.TeamKeyVersion, item.TeamSelfFingerprint,
                item.TeamContactFingerprint, item.Epoch,
                item.CapturedUtc.ToUniversalTime().ToString("O"), item.CaptureSource];
        // Sorting makes the hash independent of the order in which rule IDs were matched; a null
        // or empty list adds nothing.
        if (item.MatchedRuleIds is { Count: > 0 })
            values = [.. values, "matched-rules-v1", item.MatchedRuleIds.Order(StringComparer.Ordinal).ToArray()];
        if (!string.IsNullOrEmpty(item.LocalFanType))
            values = [.. values, "local-fan-type-v1", item.LocalFanType];
        if (item.ChatPolicyVersion > 0)
            values = [.. values, "loaded-chat-v1", item.ChatPolicyVersion,
                item.HistoryBoundaryUtc.ToUniversalTime().ToString("O"), item.HistoryMessageCount,
                item.HistoryHasOutgoing, item.HistoryReliable,
                item.HistoryEvidenceUtc.ToUniversalTime().ToString("O")];
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(values, Json)))).ToLowerInvariant();
    }

    public static string ManifestDigest(IEnumerable<LeadManifestEntry> entries)
    {
        string receipt = string.Join("\n", entries.OrderBy(x => x.Sequence).Select(ManifestLine));
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(receipt))).ToLowerInvariant();
    }

    public static string ManifestLine(LeadManifestEntry x)
    {
        // Нулевые новые поля дают строку, побайтно идентичную прежней 5-полевой.
        string line = $"{x.Sequence}|{x.EventId}|{x.Version}|{x.PayloadHash}|{x.Status}";
        if (x.DecisionVersion > 0)
            line += $"|{x.DecisionVersion}|{x.ActivityValidity}|{x.NewContactValidity}|{x.ActivityWinnerEventId}|{x.NewContactWinnerEventId}";
        // Тень присоединяется тем же правилом, что и в хеше подтверждения:
        // только когда она есть (старый и дефолтный узлы дают прежнюю строку).
        if (x.TeamHidden || x.FanType is "new" or "existing")
            line += $"|visibility-v1|{x.TeamHidden}|{x.FanType}";
        return line;
    }
}
