/*
 * Reads and writes per-owner follow-up reminder settings and finds the customer comment row that a
 * reminder or message refers to. Settings keep the chosen status values as a bit mask in one row
 * per owner, saved by an upsert and expanded back into a value list on read. Contacts that carry a
 * platform account key or a "wa:jid:" prefix go through WhatsAppCommentIdentityStore and are then
 * loaded by a "comment:record:<id>" key. Other contacts are matched by user code and then checked
 * with CanAccessLegacyComment. Every lookup is limited to one owner uid and window id.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Quaretia.Shared.Comments;

namespace Quaretia.Shared.Data;

public sealed class CustomerFollowUpReminderStore
{
    private readonly Func<string> _databasePath;
    public CustomerFollowUpReminderStore(Func<string> databasePath) { _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath)); }

    /// <summary>
    /// A missing row yields settings that carry only UserId, with the other properties at their
    /// defaults. Bits 0 to 6 of status_mask become StatusValues; for example, mask 5 (binary 101)
    /// gives [0, 2], and bits above 6 are ignored.
    /// </summary>
    public CustomerFollowUpReminderSettings GetSettings(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("An account is required.", nameof(userId));
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT enabled, timeout_seconds, status_mask FROM tbl_customer_follow_up_reminder_setting WHERE owner_uid=$owner;";
        command.Parameters.AddWithValue("$owner", userId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return new CustomerFollowUpReminderSettings { UserId = userId };
        var mask = reader.GetInt32(2);
        return new CustomerFollowUpReminderSettings
        {
            UserId = userId, Enabled = reader.GetInt64(0) == 1, TimeoutSeconds = reader.GetInt32(1),
            StatusValues = Enumerable.Range(0, 7).Where(value => (mask & (1 << value)) != 0).ToArray()
        };
    }

    public void SaveSettings(CustomerFollowUpReminderSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        settings.Validate();
        // Duplicates are removed before each value is folded into its bit; for example, [0, 2, 2]
        // becomes 1 | 4 = 5.
        var mask = settings.StatusValues.Distinct().Aggregate(0, (current, value) => current | (1 << value));
        using var connection = Open(); using var command = connection.CreateCommand();
        // ON CONFLICT(owner_uid) keeps one settings row per owner, and a repeat save replaces all
        // three values.
        command.CommandText = @"
INSERT INTO tbl_customer_follow_up_reminder_setting (owner_uid, enabled, timeout_seconds, status_mask)
VALUES ($owner, $enabled, $timeout, $mask)
ON CONFLICT(owner_uid) DO UPDATE SET enabled=excluded.enabled, timeout_seconds=excluded.timeout_seconds,
 status_mask=excluded.status_mask;";
        command.Parameters.AddWithValue("$owner", settings.UserId);
        command.Parameters.AddWithValue("$enabled", settings.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$timeout", settings.TimeoutSeconds);
        command.Parameters.AddWithValue("$mask", mask);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the newest matching comment row (highest comment_id), or null for a blank id, a
    /// non-positive window or no match.
    /// </summary>
    public CustomerFollowUpCustomer? FindCustomer(string userId, long windowId, string contactId)
    {
        if (string.IsNullOrWhiteSpace(userId) || windowId <= 0 || string.IsNullOrWhiteSpace(contactId)) return null;
        using var connection = Open(); using var command = connection.CreateCommand();
        // Contacts prefixed "line:" must match the stored user code exactly, case included; all
        // others compare case-insensitively through lower().
        var native = contactId.StartsWith("line:", StringComparison.OrdinalIgnoreCase);
        command.CommandText = @"
SELECT comment_uid, comment_chatset, comment_usercode, comment_chatsetname,
 comment_displayname, comment_name, comment_status, comment_id
FROM tbl_comment WHERE comment_uid=$owner AND comment_chatset=$window AND " + (native ? "comment_usercode COLLATE BINARY=$contact" : "lower(comment_usercode)=lower($contact)") + " ORDER BY comment_id DESC LIMIT 1;";
        command.Parameters.AddWithValue("$owner", userId); command.Parameters.AddWithValue("$window", windowId);
        command.Parameters.AddWithValue("$contact", contactId);
        using var reader = command.ExecuteReader(); if (!reader.Read()) return null;
        // The user code fills both ContactId and LegacyTitle; nullable text columns go through
        // Text.
        return new CustomerFollowUpCustomer { CommentRecordId = reader.GetInt64(7), UserId = reader.GetString(0), WindowId = reader.GetInt64(1), ContactId = reader.GetString(2), LegacyTitle = reader.GetString(2), WindowTitle = Text(reader,3), DisplayName = Text(reader,4), RemarkName = Text(reader,5), StatusValue = reader.GetInt32(6) };
    }

    /// <summary>
    /// Record keys return null at once. The WhatsApp path returns null for an identity without a
    /// stable key, a resolution conflict or no resolved comment. A generic match is returned only
    /// if CanAccessLegacyComment allows it.
    /// </summary>
    public CustomerFollowUpCustomer? ResolveMessageCustomer(CustomerFollowUpMessageEvent message, string? knownNativeAccountKey = null)
    {
        if (message.ContactId.StartsWith("comment:record:", StringComparison.Ordinal)) return null;
        if (!string.IsNullOrWhiteSpace(message.PlatformAccountKey) || message.ContactId.StartsWith("wa:jid:", StringComparison.Ordinal))
        {
            var context = new WhatsAppCommentContext { AccountKey = message.PlatformAccountKey, ContactKey = message.ContactId, DisplayName = message.DisplayName, LegacyTitle = message.LegacyTitle };
            if (!WhatsAppCommentIdentity.HasStableIdentity(context)) return null;
            var resolution = new WhatsAppCommentIdentityStore(_databasePath).Resolve(message.UserId, message.WindowId, context, allowLegacy: true);
            return resolution.HasConflict || resolution.CommentId == null ? null
                : FindReminderCustomer(message.UserId, message.WindowId, RecordKey(resolution.CommentId.Value));
        }
        var generic = FindCustomer(message.UserId, message.WindowId, message.ContactId);
        return generic == null || new WhatsAppCommentIdentityStore(_databasePath).CanAccessLegacyComment(message.UserId, message.WindowId, generic.CommentRecordId, knownNativeAccountKey) ? generic : null;
    }

    public static string RecordKey(long id) => "comment:record:" + id.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Example: "comment:record:42" parses to id 42 and loads that row only if it belongs to userId
    /// and windowId. "comment:record:0", a non-numeric suffix or another prefix returns null.
    /// ContactId on the result is the record key itself.
    /// </summary>
    public CustomerFollowUpCustomer? FindReminderCustomer(string userId, long windowId, string recordKey)
    {
        if (!recordKey.StartsWith("comment:record:", StringComparison.Ordinal)
            || !long.TryParse(recordKey.AsSpan("comment:record:".Length), out var id) || id <= 0
            || string.IsNullOrWhiteSpace(userId) || windowId <= 0) return null;
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = @"SELECT comment_uid,comment_chatset,comment_usercode,comment_chatsetname,
comment_displayname,comment_name,comment_status FROM tbl_comment
WHERE comment_id=$id AND comment_uid=$owner AND comment_chatset=$window;";
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$owner", userId);
        command.Parameters.AddWithValue("$window", windowId);
        using var reader = command.ExecuteReader(); if (!reader.Read()) return null;
        return new CustomerFollowUpCustomer { CommentRecordId = id, UserId = reader.GetString(0), WindowId = reader.GetInt64(1), ContactId = RecordKey(id), LegacyTitle = reader.GetString(2), WindowTitle = Text(reader,3), DisplayName = Text(reader,4), RemarkName = Text(reader,5), StatusValue = reader.GetInt32(6) };
    }
    private SqliteConnection Open()
    {
        // ReadWrite mode opens an existing database file without creating one; pooling is off, and
        // commands wait up to 30 seconds by default.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _databasePath(), Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 30 }.ToString());
        connection.Open(); return connection;
    }
    /// <summary>
    /// NULL columns read as empty strings instead of throwing.
    /// </summary>
    private static string Text(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
}
