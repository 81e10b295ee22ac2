/*
 * Keeps balance-reminder state in one JSON file, keyed by a scope string per account: recipient
 * opt-in flags with versions, and the highest reminder level already shown for each cycle. Each
 * public method that touches the file takes a lock, rereads the whole file, and, for updates,
 * changes it and writes it back. ShouldShow allows a reminder only while its level is above the
 * level recorded for its cycle, and MarkShown raises that record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaretia.Shared.Notifications;

public sealed class BalanceReminderCache
{
    /// <summary>
    /// Static, so one lock covers every instance, whatever its path.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public sealed class CacheFile { public Dictionary<string, Account> Accounts { get; set; } = []; }
    public sealed class Account
    {
        public Dictionary<string, Preference> Recipients { get; set; } = [];
        public Dictionary<string, int> Cycles { get; set; } = [];
    }
    public sealed class Preference
    {
        public bool Enabled { get; set; }
        public long Version { get; set; }
        public DateTime SyncedAtUtc { get; set; }
    }
    private string _path;
    public BalanceReminderCache(string path) => _path = path;
    public static string Scope(string server, string mainUserId, string userId) =>
        JsonSerializer.Serialize(new[] { server.TrimEnd('/').ToLowerInvariant(), mainUserId, userId });
    public void UpdateRecipient(string scope, string childUserId, bool enabled, long version)
    {
        if (string.IsNullOrWhiteSpace(scope) || string.IsNullOrWhiteSpace(childUserId)) return;
        lock (Gate)
        {
            var file = Read(); var account = Get(file, scope);
            // A stored higher version wins; an equal version is overwritten, which refreshes
            // SyncedAtUtc.
            if (account.Recipients.TryGetValue(childUserId, out var current) && current.Version > version) return;
            account.Recipients[childUserId] = new() { Enabled = enabled, Version = version, SyncedAtUtc = DateTime.UtcNow };
            Write(file);
        }
    }
    public bool? GetRecipient(string scope, string childUserId)
    {
        lock (Gate) return Read().Accounts.TryGetValue(scope, out var account) && account.Recipients.TryGetValue(childUserId, out var preference) ? preference.Enabled : null;
    }
    public bool ShouldShow(string scope, BalanceReminderStateResponse state)
    {
        lock (Gate) return CanShow(Get(Read(), scope), state);
    }
    public void MarkShown(string scope, BalanceReminderStateResponse state)
    {
        if (!IsEligible(state)) return;
        lock (Gate)
        {
            var file = Read(); var account = Get(file, scope);
            // Keeps the maximum, so marking level 2 after level 3 leaves 3.
            account.Cycles[state.CycleId] = Math.Max(account.Cycles.GetValueOrDefault(state.CycleId), state.LevelNo!.Value);
            while (account.Cycles.Count > 32) account.Cycles.Remove(account.Cycles.Keys.First());
            Write(file);
        }
    }
    /// <summary>
    /// A child qualifies only if opted in and at level 2 or above, so a child at level 1 never
    /// qualifies.
    /// </summary>
    public static bool IsEligible(BalanceReminderStateResponse state) =>
        state.Success &&
        state.LevelNo is >= 1 and <= 4 &&
        !string.IsNullOrWhiteSpace(state.CycleId) &&
        !string.IsNullOrWhiteSpace(state.EventId) &&
        (!state.IsChild || (state.ReceiveBalanceReminder && state.LevelNo >= 2));
    private static bool CanShow(Account account, BalanceReminderStateResponse state)
    {
        if (!IsEligible(state)) return false;
        // A missing cycle counts as 0, so any level from 1 to 4 shows; with 2 stored, level 3
        // shows and level 2 does not.
        return state.LevelNo!.Value > account.Cycles.GetValueOrDefault(state.CycleId);
    }
    private BalanceReminderCache.CacheFile Read()
    {
        try
        {
            var file = File.Exists(_path)
                ? JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(_path), Options) ?? new CacheFile()
                : new CacheFile();
            // Replaces nulls from incomplete JSON so callers can index without null checks.
            file.Accounts ??= [];
            foreach (var key in file.Accounts.Keys.ToArray())
            {
                if (file.Accounts[key] is not { } account) { file.Accounts.Remove(key); continue; }
                account.Recipients ??= [];
                account.Cycles ??= [];
                foreach (var recipientId in account.Recipients.Keys.ToArray())
                    if (account.Recipients[recipientId] is null) account.Recipients.Remove(recipientId);
            }
            return file;
        }
        catch (Exception exp) when (exp is IOException or JsonException) { return new(); }
    }
    private void Write(CacheFile file)
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writing to a temporary file and then moving it over the target means readers get either
        // the old content or the new, never a half-written file.
        var temporary = _path + ".tmp"; File.WriteAllText(temporary, JsonSerializer.Serialize(file, Options)); File.Move(temporary, _path, true);
    }
    private static Account Get(CacheFile file, string scope)
    {
        // A new account is added only to this in-memory copy; ShouldShow never writes, so there it
        // is discarded.
        if (!file.Accounts.TryGetValue(scope, out var account)) file.Accounts[scope] = account = new();
        return account;
    }
}
