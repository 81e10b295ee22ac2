/*
 * Carries balance reminder data and relay requests, and defines an HMAC-SHA256 scheme for signing
 * relay calls. Sign hashes the timestamp, path and body joined by newlines with a shared key.
 * Validate accepts a timestamp within 300 seconds of now, recomputes the signature and compares it
 * in constant time. ReadKey turns the configured Base64 key into bytes and rejects keys shorter
 * than 32 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace Quaretia.Shared.Notifications;

public sealed class BalanceReminderStateResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public bool IsChild { get; set; }
    public string MainUserId { get; set; } = string.Empty;
    public bool ReceiveBalanceReminder { get; set; }
    public long SettingsVersion { get; set; }
    public int? LevelNo { get; set; }
    public string CycleId { get; set; } = string.Empty;
    public string EventId { get; set; } = string.Empty;
    public decimal ThresholdChars { get; set; }
    public decimal BalanceChars { get; set; }
}

/// <summary>Timestamped HMAC contract for the balance reminder relay.</summary>
public static class BalanceReminderRelayAuthentication
{
    public const string RelayPath = "/internal/balance-reminder/state";
    public const string TimestampHeader = "X-Balance-Reminder-Timestamp";
    public const string SignatureHeader = "X-Balance-Reminder-Signature";
    /// <summary>
    /// A null setting becomes an empty string, decodes to zero bytes and fails the length check;
    /// bad Base64 and a short key give the same message.
    /// </summary>
    public static byte[] ReadKey(string? configured)
    {
        byte[] key;
        try { key = Convert.FromBase64String(configured ?? string.Empty); }
        catch (FormatException) { throw new InvalidOperationException("Balance reminder relay is not configured."); }
        if (key.Length < 32) throw new InvalidOperationException("Balance reminder relay is not configured.");
        return key;
    }
    /// <summary>
    /// The timestamp string is signed exactly as sent, so "0100" and "100" produce different
    /// signatures; the output is uppercase hex.
    /// </summary>
    public static string Sign(byte[] key, string timestamp, string path, string body) =>
        Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(timestamp + "\n" + path + "\n" + body)));
    public static bool Validate(byte[] key, string timestamp, string signature, string path, string body, DateTimeOffset now)
    {
        // NumberStyles.None rejects signs, spaces and separators; with now at second 1000 only
        // stamps 700 to 1300 pass.
        if (!long.TryParse(timestamp, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var stamp)
            || stamp < now.ToUnixTimeSeconds() - 300 || stamp > now.ToUnixTimeSeconds() + 300)
            return false;
        byte[] candidate;
        // Malformed or odd-length hex is rejected as false instead of throwing.
        try { candidate = Convert.FromHexString(signature); } catch (FormatException) { return false; }
        // The expected signature is decoded back to bytes, so the hex case of the caller's
        // signature does not matter; a length mismatch also compares as not equal.
        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(Sign(key, timestamp, path, body)), candidate);
    }
}

public sealed class BalanceReminderRelayRequest
{
    /// <summary>
    /// The actor id and the main account id it is expected to belong to travel together in the
    /// request.
    /// </summary>
    public string ActorUserId { get; set; } = string.Empty;
    public string ExpectedMainUserId { get; set; } = string.Empty;
}

/// <summary>Relay request for the main account's member list.</summary>
public sealed class MemberManagementRelayRequest
{
    public string ActorUserId { get; set; } = string.Empty;
    public string ExpectedMainUserId { get; set; } = string.Empty;
    public string ChildUserId { get; set; } = string.Empty;
    public string SearchKey { get; set; } = string.Empty;
    public int SearchStatus { get; set; }
    /// <summary>
    /// Paging starts at page 1 with 15 entries unless the caller sets other values.
    /// </summary>
    public int PageNo { get; set; } = 1;
    public int PageSize { get; set; } = 15;
}
