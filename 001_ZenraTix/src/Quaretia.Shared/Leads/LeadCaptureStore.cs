/*
 * Stores lead captures and per-chat capture cursors in a SQLite database, opening a new connection
 * for every call. A capture row is inserted once, listed while its state is pending, and then
 * given a final state. Each cursor is upserted per platform, account and chat, and any stored
 * cursor is first merged with the incoming one through MergeCursor. Every command is limited to
 * one main/user scope by Scope. Enqueue and completion can save a cursor in the same transaction
 * as the capture change, so both commit together or not at all.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Quaretia.Shared.Leads;

public sealed class LeadCaptureCursor
{
    /// <summary>
    /// SaveCursor rejects values below 1. In MergeCursor a higher epoch replaces the stored cursor
    /// outright, and a lower one is discarded.
    /// </summary>
    public long Epoch { get; set; } = 1;
    public string Platform { get; set; } = string.Empty;
    public string AccountKey { get; set; } = string.Empty;
    public string ChatKey { get; set; } = string.Empty;
    public DateTime? LastMessageUtc { get; set; }
    public string MessageToken { get; set; } = string.Empty;
    public string EncryptedResumeData { get; set; } = string.Empty;
    public string EncryptedMessageResumeData { get; set; } = string.Empty;
    /// <summary>
    /// SaveCursor accepts only partial, complete, pending, failed or unsupported.
    /// </summary>
    public string State { get; set; } = "partial";
    public string Reason { get; set; } = string.Empty;
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// When both FromUtc and ToUtc are set, SaveCursor requires FromUtc &lt;= ToUtc.
    /// </summary>
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public DateTime? RequestedFromUtc { get; set; }
    public DateTime? RequestedToUtc { get; set; }
    /// <summary>
    /// MergeCursor carries this completed window forward and widens it when a new complete window
    /// overlaps it.
    /// </summary>
    public DateTime? CompletedFromUtc { get; set; }
    public DateTime? CompletedToUtc { get; set; }
    /// <summary>
    /// MergeCursor uses this to order coverage updates and falls back to UpdatedUtc when it is
    /// null.
    /// </summary>
    public DateTime? CoverageObservedUtc { get; set; }
}

/// <summary>
/// The path delegate is evaluated on every Open, so a changed path takes effect on the next call.
/// </summary>
public sealed class LeadCaptureStore(Func<string> path)
{
    private SqliteConnection Open()
    {
        // In Microsoft.Data.Sqlite, Default Timeout sets the default command timeout in seconds.
        var connection = new SqliteConnection($"Data Source={path()};Default Timeout=10");
        connection.Open();
        return connection;
    }
    /// <summary>
    /// Blank main or user throws before any parameter is bound. Every command text in this class
    /// filters on both $main and $user.
    /// </summary>
    internal static void Scope(SqliteCommand command, string main, string user)
    {
        if (string.IsNullOrWhiteSpace(main) || string.IsNullOrWhiteSpace(user))
        {
            throw new ArgumentException("A lead account scope is required.");
        }
        command.Parameters.AddWithValue("$main", main);
        command.Parameters.AddWithValue("$user", user);
    }

    /// <summary>
    /// Returns true only when a row was actually inserted. If INSERT OR IGNORE skips the row
    /// because of a table constraint, the result is false, but a supplied cursor is still saved and
    /// committed.
    /// </summary>
    public bool EnqueueCapture(
        string main,
        string user,
        string receipt,
        string encryptedObservation,
        LeadCaptureMetadata metadata,
        LeadCaptureCursor? cursor = null)
    {
        if (string.IsNullOrWhiteSpace(receipt) ||
            string.IsNullOrWhiteSpace(encryptedObservation))
        {
            throw new ArgumentException("A capture receipt and encrypted observation are required.");
        }
        using var connection = Open();
        // If SaveCursor throws on an invalid cursor, the transaction is disposed uncommitted and
        // the capture insert is rolled back with it.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        Scope(command, main, user);
        command.CommandText =
            @"INSERT OR IGNORE INTO tbl_lead_capture(capture_main_uid,capture_uid,capture_receipt,
                capture_protected_observation,capture_metadata,capture_created_at,capture_updated_at)
              VALUES($main,$user,$receipt,$protected,$metadata,$now,$now);";
        command.Parameters.AddWithValue("$receipt", receipt);
        command.Parameters.AddWithValue("$protected", encryptedObservation);
        command.Parameters.AddWithValue("$metadata", JsonSerializer.Serialize(metadata, LeadWire.Json));
        // Both timestamps share one value, in round-trip ISO 8601 UTC form produced by Utc.
        command.Parameters.AddWithValue("$now", Utc(DateTime.UtcNow));
        var inserted = command.ExecuteNonQuery() > 0;
        if (cursor is not null)
        {
            SaveCursor(connection, transaction, main, user, cursor);
        }
        transaction.Commit();
        return inserted;
    }

    /// <summary>
    /// The three list methods differ only in the snapshot filter passed to ListPending: null lists
    /// every pending capture, false lists non-snapshots, and true lists friend_snapshot rows only.
    /// </summary>
    public IReadOnlyList<LeadPendingCapture> ListPendingCaptures(
        string main, string user, int limit = 200) =>
        ListPending(main, user, limit, null);

    public IReadOnlyList<LeadPendingCapture> ListPendingMessageCaptures(
        string main, string user, int limit = 200) =>
        ListPending(main, user, limit, false);

    public IReadOnlyList<LeadPendingCapture> ListPendingFriendSnapshots(
        string main, string user, int limit = 200) =>
        ListPending(main, user, limit, true);

    /// <summary>
    /// Lists incoming captures in any state whose metadata needs rebuilding: projectionVersion
    /// below 1, an empty sourceMessageKey, or a maskSettingsVersion other than maskVersion. A
    /// missing eventType counts as incoming. For example, a row with mask version 3 is listed when
    /// maskVersion is 4.
    /// </summary>
    public IReadOnlyList<LeadPendingCapture> ListMetadataRepairs(
        string main,
        string user,
        long maskVersion,
        int limit = 200)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        Scope(command, main, user);
        command.CommandText = @"SELECT capture_receipt,capture_protected_observation,capture_metadata,capture_state,
                capture_reason FROM tbl_lead_capture WHERE capture_main_uid=$main AND capture_uid=$user
                AND COALESCE(json_extract(capture_metadata,'$.event.eventType'),'incoming')='incoming'
                AND (COALESCE(json_extract(capture_metadata,'$.projectionVersion'),0)<1 OR
                  COALESCE(json_extract(capture_metadata,'$.sourceMessageKey'),'')='' OR
                  COALESCE(json_extract(capture_metadata,'$.event.maskSettingsVersion'),0)<>$mask)
              ORDER BY rowid LIMIT $limit;";
        command.Parameters.AddWithValue("$mask", maskVersion);
        // Out-of-range limits are clamped to 1..10000, so 0 becomes 1 and 50000 becomes 10000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 10_000));
        var result = new List<LeadPendingCapture>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Metadata JSON that deserializes to null is replaced with empty metadata. A NULL
            // receipt, observation, state or reason column makes GetString throw.
            result.Add(new LeadPendingCapture(reader.GetString(0), reader.GetString(1),
                JsonSerializer.Deserialize<LeadCaptureMetadata>(reader.GetString(2), LeadWire.Json)
                    ?? new LeadCaptureMetadata(), reader.GetString(3), reader.GetString(4)));
        }
        return result;
    }

    /// <summary>
    /// Overwrites metadata whatever the capture state, and leaves reason and capture_updated_at
    /// untouched. An unknown receipt updates nothing and raises no error.
    /// </summary>
    public void RepairCaptureMetadata(
        string main, string user, string receipt,
        LeadCaptureMetadata metadata)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        Scope(command, main, user);
        command.CommandText = @"UPDATE tbl_lead_capture SET capture_metadata=$metadata
            WHERE capture_main_uid=$main AND capture_uid=$user AND capture_receipt=$receipt;";
        command.Parameters.AddWithValue("$receipt", receipt);
        command.Parameters.AddWithValue("$metadata", JsonSerializer.Serialize(metadata, LeadWire.Json));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only pending rows are read. With a snapshot filter, a row missing eventType is treated as
    /// incoming, so it is never matched as a friend_snapshot.
    /// </summary>
    private IReadOnlyList<LeadPendingCapture> ListPending(
        string main, string user, int limit, bool? snapshots)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        Scope(command, main, user);
        command.CommandText =
            @"SELECT capture_receipt,capture_protected_observation,capture_metadata,capture_state,capture_reason
              FROM tbl_lead_capture WHERE capture_main_uid=$main AND capture_uid=$user AND capture_state='pending'" +
            (snapshots.HasValue ? $" AND COALESCE(json_extract(capture_metadata,'$.event.eventType'),'incoming'){(snapshots.Value ? "=" : "<>")}'friend_snapshot'" : "") +
            @" ORDER BY CASE WHEN json_extract(capture_metadata,'$.event.eventType')='friend_snapshot' THEN 0 ELSE 1 END,rowid LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 10_000));
        var result = new List<LeadPendingCapture>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(
                new LeadPendingCapture(
                    reader.GetString(0),
                    reader.GetString(1),
                    JsonSerializer.Deserialize<LeadCaptureMetadata>(
                        reader.GetString(2),
                        LeadWire.Json)
                    ?? new LeadCaptureMetadata(),
                    reader.GetString(3),
                    reader.GetString(4)));
        }
        return result;
    }
    /// <summary>
    /// Matches pending rows only, so a capture that already has a final state is left unchanged
    /// without any error. Unlike RepairCaptureMetadata, it also sets the reason and stamps
    /// capture_updated_at.
    /// </summary>
    public void UpdateCaptureMetadata(
        string main,
        string user,
        string receipt,
        LeadCaptureMetadata metadata,
        string reason = "")
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        Scope(command, main, user);
        command.CommandText =
            @"UPDATE tbl_lead_capture SET capture_metadata=$metadata,capture_reason=$reason,
                capture_updated_at=$now WHERE capture_main_uid=$main
                AND capture_uid=$user AND capture_receipt=$receipt
                AND capture_state='pending';";
        command.Parameters.AddWithValue("$receipt", receipt);
        command.Parameters.AddWithValue(
            "$metadata",
            JsonSerializer.Serialize(metadata, LeadWire.Json));
        command.Parameters.AddWithValue("$reason", reason);
        command.Parameters.AddWithValue("$now", Utc(DateTime.UtcNow));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The state change and the optional cursor save share one transaction. A rejected state or
    /// cursor throws before commit, leaving both unchanged.
    /// </summary>
    public void CompleteCapture(
        string main, string user, string receipt, string state,
        string reason = "", LeadCaptureCursor? cursor = null)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        Complete(connection, transaction, main, user, receipt, state, reason);
        if (cursor is not null)
        {
            SaveCursor(connection, transaction, main, user, cursor);
        }
        transaction.Commit();
    }

    /// <summary>
    /// The state is validated before any SQL runs. "pending" is allowed, so a capture can be
    /// returned to the pending lists. A receipt that matches no row updates nothing.
    /// </summary>
    internal static void Complete(SqliteConnection connection, SqliteTransaction transaction, string main, string user, string receipt, string state, string reason = "")
    {
        if (state is not ("complete" or "pending" or "ignored"
            or "rejected" or "skipped" or "excluded"))
        {
            throw new ArgumentException("Invalid capture state.");
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        Scope(command, main, user);
        command.CommandText =
            @"UPDATE tbl_lead_capture SET capture_state=$state,capture_reason=$reason,
                capture_updated_at=$now WHERE capture_main_uid=$main
                AND capture_uid=$user AND capture_receipt=$receipt;";
        command.Parameters.AddWithValue("$receipt", receipt);
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$reason", reason);
        command.Parameters.AddWithValue("$now", Utc(DateTime.UtcNow));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no cursor row exists for this scope, platform, account and chat. The JSON
    /// read back is the merged result stored by SaveCursor.
    /// </summary>
    public LeadCaptureCursor? ReadCursor(
        string main,
        string user,
        string platform,
        string accountKey,
        string chatKey)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        Scope(command, main, user);
        command.CommandText = @"SELECT cursor_json FROM tbl_lead_capture_cursor
            WHERE cursor_main_uid=$main AND cursor_uid=$user
                AND cursor_platform=$platform AND cursor_account=$account
                AND cursor_chat=$chat;";
        command.Parameters.AddWithValue("$platform", platform);
        command.Parameters.AddWithValue("$account", accountKey);
        command.Parameters.AddWithValue("$chat", chatKey);
        var json = command.ExecuteScalar() as string;
        return json is null ? null : JsonSerializer.Deserialize<LeadCaptureCursor>(json, LeadWire.Json);
    }

    /// <summary>
    /// Returns every cursor in the scope, ordered by platform, account and chat. Rows whose JSON
    /// deserializes to null are skipped.
    /// </summary>
    public IReadOnlyList<LeadCaptureCursor> ListCoverage(
        string main,
        string user)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        Scope(command, main, user);
        command.CommandText = """
            SELECT cursor_json FROM tbl_lead_capture_cursor
            WHERE cursor_main_uid=$main AND cursor_uid=$user
            ORDER BY cursor_platform,cursor_account,cursor_chat;
            """;
        var result = new List<LeadCaptureCursor>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var cursor = JsonSerializer.Deserialize<LeadCaptureCursor>(
                reader.GetString(0), LeadWire.Json);
            if (cursor is not null) result.Add(cursor);
        }
        return result;
    }

    /// <summary>
    /// Saves one cursor in its own transaction, using the same merge as the capture-linked saves.
    /// </summary>
    public void SaveCoverage(string main, string user,
        LeadCaptureCursor cursor)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        SaveCursor(connection, transaction, main, user, cursor);
        transaction.Commit();
    }

    /// <summary>
    /// Platform and AccountKey must be non-blank, but ChatKey may be empty. The cursor is validated
    /// before the stored row is read, so an invalid cursor never reaches MergeCursor.
    /// </summary>
    internal static void SaveCursor(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string main,
        string user,
        LeadCaptureCursor cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor.Platform) ||
            string.IsNullOrWhiteSpace(cursor.AccountKey) ||
            cursor.State is not ("partial" or "complete" or
                "pending" or "failed" or "unsupported"))
        {
            throw new ArgumentException("A scoped platform cursor and valid coverage state are required.");
        }
        if (cursor.FromUtc is { } fromUtc &&
            cursor.ToUtc is { } toUtc && fromUtc > toUtc)
        {
            throw new ArgumentException("The coverage interval is invalid.");
        }
        if (cursor.Epoch < 1)
        {
            throw new ArgumentException("The capture epoch is invalid.");
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        Scope(command, main, user);
        command.CommandText = """
            SELECT cursor_json FROM tbl_lead_capture_cursor
            WHERE cursor_main_uid=$main AND cursor_uid=$user
                AND cursor_platform=$platform AND cursor_account=$account
                AND cursor_chat=$chat;
            """;
        command.Parameters.AddWithValue("$platform", cursor.Platform);
        command.Parameters.AddWithValue("$account", cursor.AccountKey);
        command.Parameters.AddWithValue("$chat", cursor.ChatKey);
        // The stored cursor is read inside the caller's transaction, so the merge and the upsert
        // that follows act on the same row.
        if (command.ExecuteScalar() is string previousJson)
        {
            cursor = MergeCursor(
                JsonSerializer.Deserialize<LeadCaptureCursor>(
                    previousJson, LeadWire.Json),
                cursor);
        }
        // The same command is reused, so the scope, platform, account and chat parameters bound
        // for the select still apply. Only $json and $now are added.
        command.CommandText = @"INSERT INTO tbl_lead_capture_cursor(cursor_main_uid,cursor_uid,cursor_platform,
                cursor_account,cursor_chat,cursor_json,cursor_updated_at)
            VALUES($main,$user,$platform,$account,$chat,$json,$now)
            ON CONFLICT(cursor_main_uid,cursor_uid,cursor_platform,cursor_account,cursor_chat) DO UPDATE SET
                cursor_json=excluded.cursor_json,cursor_updated_at=excluded.cursor_updated_at;";
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(cursor, LeadWire.Json));
        // cursor_updated_at comes from the merged cursor's UpdatedUtc, not from the current clock.
        command.Parameters.AddWithValue("$now", Utc(cursor.UpdatedUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Epoch decides first. With a stored epoch of 2, an incoming epoch of 3 wins whole and an
    /// incoming epoch of 1 is dropped. Equal epochs go on to a field-by-field merge.
    /// </summary>
    internal static LeadCaptureCursor MergeCursor(
        LeadCaptureCursor? previous,
        LeadCaptureCursor incoming)
    {
        if (previous is null || incoming.Epoch > previous.Epoch)
        {
            return incoming;
        }
        if (incoming.Epoch < previous.Epoch)
        {
            return previous;
        }
        // An incoming reason of message_persisted only moves the message position forward, so the
        // previous cursor is used as the base.
        var keepPreviousResume =
            incoming.Reason == "message_persisted";
        // The JSON round trip gives merged its own copy, so later edits change neither previous
        // nor incoming.
        var merged = JsonSerializer.Deserialize<LeadCaptureCursor>(
            JsonSerializer.Serialize(
                keepPreviousResume ? previous : incoming,
                LeadWire.Json),
            LeadWire.Json)!;
        // A previous message-only update without CoverageObservedUtc has no observation time, so
        // its UpdatedUtc cannot make later coverage updates look stale.
        var previousObserved = previous.CoverageObservedUtc
            ?? (previous.Reason == "message_persisted"
                ? null : previous.UpdatedUtc);
        var incomingObserved = incoming.CoverageObservedUtc
            ?? incoming.UpdatedUtc;
        // Stale coverage is dropped. If previous was observed at 10:00 and incoming at 09:59,
        // previous is returned unchanged.
        if (!keepPreviousResume && previousObserved.HasValue &&
            incomingObserved < previousObserved.Value)
        {
            return previous;
        }
        if (keepPreviousResume)
        {
            // Any comparison with a null incoming LastMessageUtc is false, so a null never
            // replaces a set previous value. When previous has no message time, incoming's values
            // are taken even if they are null.
            if (previous.LastMessageUtc is null ||
                incoming.LastMessageUtc > previous.LastMessageUtc)
            {
                merged.LastMessageUtc = incoming.LastMessageUtc;
                merged.MessageToken = incoming.MessageToken;
                // When incoming has no message-specific resume data, its general resume data is
                // used in its place.
                merged.EncryptedMessageResumeData =
                    incoming.EncryptedMessageResumeData.Length > 0
                        ? incoming.EncryptedMessageResumeData
                        : incoming.EncryptedResumeData;
            }
            // A message-only merge never moves UpdatedUtc backward; it keeps the later of the two.
            merged.UpdatedUtc = incoming.UpdatedUtc > previous.UpdatedUtc
                ? incoming.UpdatedUtc
                : previous.UpdatedUtc;
            return merged;
        }
        // Comparisons with null are false, so a null incoming LastMessageUtc falls into this
        // branch only through the explicit null check.
        if (previous.LastMessageUtc > incoming.LastMessageUtc ||
            incoming.LastMessageUtc is null)
        {
            merged.LastMessageUtc = previous.LastMessageUtc;
            merged.MessageToken = previous.MessageToken;
            merged.EncryptedMessageResumeData =
                previous.EncryptedMessageResumeData;
        }
        else if (merged.EncryptedMessageResumeData.Length == 0)
        {
            merged.EncryptedMessageResumeData =
                previous.EncryptedMessageResumeData;
        }
        // The completed window is taken from previous's explicit values, or from its From/To when
        // previous itself was complete.
        var completedFrom = previous.CompletedFromUtc
            ?? (previous.State == "complete"
                ? previous.FromUtc : null);
        var completedTo = previous.CompletedToUtc
            ?? (previous.State == "complete"
                ? previous.ToUtc : null);
        merged.CompletedFromUtc = completedFrom;
        merged.CompletedToUtc = completedTo;
        // A complete incoming cursor replaces the window, or joins it when the two overlap.
        // Existing 1–5 with next 4–8 gives 1–8, and From/To are widened to match. Non-overlapping
        // 1–3 and 5–8 keeps only 5–8.
        if (incoming.State == "complete")
        {
            merged.CompletedFromUtc = incoming.FromUtc;
            merged.CompletedToUtc = incoming.ToUtc;
            if (completedFrom is { } existingFrom &&
                completedTo is { } existingTo &&
                incoming.FromUtc is { } nextFrom &&
                incoming.ToUtc is { } nextTo &&
                nextFrom <= existingTo && nextTo >= existingFrom)
            {
                merged.CompletedFromUtc =
                    existingFrom < nextFrom ? existingFrom : nextFrom;
                merged.CompletedToUtc =
                    existingTo > nextTo ? existingTo : nextTo;
                merged.FromUtc = merged.CompletedFromUtc;
                merged.ToUtc = merged.CompletedToUtc;
            }
        }
        else if (previous.State == "complete" && completedFrom is { } completeFrom &&
            completedTo is { } completeTo &&
            incoming.RequestedFromUtc is { } requestedFrom &&
            incoming.RequestedToUtc is { } requestedTo &&
            requestedFrom >= completeFrom && requestedTo <= completeTo)
        {
            merged.State = "complete";
            merged.FromUtc = completeFrom;
            merged.ToUtc = completeTo;
            merged.EncryptedResumeData = previous.EncryptedResumeData;
        }
        return merged;
    }

    /// <summary>
    /// ToUniversalTime treats DateTimeKind.Unspecified as local time. "O" with the invariant
    /// culture gives a round-trip ISO 8601 string.
    /// </summary>
    internal static string Utc(DateTime value) =>
        value.ToUniversalTime().ToString(
            "O",
            System.Globalization.CultureInfo.InvariantCulture);
}
