/*
 * Links a scoped WhatsApp identity (owner user id, window id, account key and contact key) to one
 * tbl_comment row through tbl_comment_platform_identity. Resolve first looks for an existing
 * binding. If none is found and it is allowed, Resolve falls back to a case-insensitive title
 * match within the same owner and window, and flags the one unclaimed match as needing a binding.
 * BindToComment checks ownership and existing bindings before inserting, so each identity and each
 * comment have at most one binding. Each operation has an overload that opens its own connection
 * and one that uses the caller's connection and transaction, so checks and writes can share one
 * transaction. Resolve reports problems as a conflict result, while BindToComment throws.
 */
using Microsoft.Data.Sqlite;
using Quaretia.Shared.Comments;

namespace Quaretia.Shared.Data;

/// <summary>
/// Outcomes: bound match sets CommentId and IsBound; legacy match sets CommentId and NeedsBinding;
/// no match leaves every member at its default; failure sets HasConflict with a reason.
/// </summary>
public sealed class WhatsAppCommentResolution
{
    public long? CommentId { get; init; }
    public bool IsBound { get; init; }
    public bool NeedsBinding { get; init; }
    public bool HasConflict { get; init; }
    public string ConflictReason { get; init; } = string.Empty;
}

/// <summary>
/// Owns the app-account-scoped WhatsApp identity. Completed Annotations remain ordinary
/// tbl_comment rows; this sibling table never stores account ids in tbl_comment.
/// </summary>
public sealed class WhatsAppCommentIdentityStore(Func<string> databasePath)
{
    /// <summary>
    /// The path function is called on every Open, not once at construction.
    /// </summary>
    private readonly Func<string> _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

    public WhatsAppCommentResolution Resolve(string userId, long windowId,
                                             WhatsAppCommentContext context, bool allowLegacy = true)
    {
        using var connection = Open();
        return Resolve(connection, null, userId, windowId, context, allowLegacy);
    }

    public bool HasBoundComment(string userId, long windowId, long commentId)
    {
        using var connection = Open();
        return HasBoundComment(connection, null, userId, windowId, commentId);
    }

    public bool HasBoundComment(SqliteConnection connection, SqliteTransaction? transaction,
                                string userId, long windowId, long commentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*) FROM tbl_comment_platform_identity
            WHERE owner_uid=$owner AND window_id=$window AND comment_id=$id;
            """;
        command.Parameters.AddWithValue("$owner", userId);
        command.Parameters.AddWithValue("$window", windowId);
        command.Parameters.AddWithValue("$id", commentId);
        // True when at least one binding row matches owner, window and comment.
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    public bool CanAccessLegacyComment(string userId, long windowId, long commentId,
                                       string? knownNativeAccountKey)
    {
        using var connection = Open();
        return CanAccessLegacyComment(connection, null, userId, windowId, commentId, knownNativeAccountKey);
    }

    /// <summary>
    /// When the comment has no binding rows the loop never runs and access is granted; otherwise
    /// every row must match owner, window and account, and the known key must be stable. The
    /// contact key is not compared.
    /// </summary>
    public bool CanAccessLegacyComment(SqliteConnection connection, SqliteTransaction? transaction,
                                       string userId, long windowId, long commentId,
                                       string? knownNativeAccountKey)
    {
        if (string.IsNullOrWhiteSpace(userId) || windowId <= 0 || commentId <= 0)
            return false;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT owner_uid,window_id,platform_account
            FROM tbl_comment_platform_identity WHERE comment_id=$id;
            """;
        command.Parameters.AddWithValue("$id", commentId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The stability check sits inside the loop, so an unstable or null key matters only
            // when a binding row exists.
            if (!WhatsAppCommentIdentity.IsStableKey(knownNativeAccountKey)
                || reader.GetString(0) != userId
                || reader.GetInt64(1) != windowId
                || !string.Equals(reader.GetString(2), knownNativeAccountKey, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    public WhatsAppCommentResolution Resolve(SqliteConnection connection, SqliteTransaction? transaction,
                                             string userId, long windowId, WhatsAppCommentContext context,
                                             bool allowLegacy = true)
    {
        if (!ValidScope(userId, windowId, context))
            return Conflict("Invalid WhatsApp customer/account identity.");
        // Command adds the owner, window, account and contact parameters that the lookup query
        // filters on.
        using var binding = Command(connection, transaction, userId, windowId, context);
        // The LEFT JOIN keeps a binding whose comment row is gone; its null comment_uid is then
        // reported as a conflict, not treated as having no match.
        binding.CommandText = """
            SELECT identity.comment_id, comment.comment_uid, comment.comment_chatset
            FROM tbl_comment_platform_identity identity
            LEFT JOIN tbl_comment comment ON comment.comment_id=identity.comment_id
            WHERE identity.owner_uid=$owner AND identity.window_id=$window
             AND identity.platform_account=$account AND identity.contact_key=$contact;
            """;
        using (var reader = binding.ExecuteReader())
        {
            if (reader.Read())
            {
                // Only the first row is read; a binding whose comment belongs to another owner or
                // window is a conflict.
                if (reader.IsDBNull(1) || reader.GetString(1) != userId || reader.GetInt64(2) != windowId)
                    return Conflict("The WhatsApp binding points outside this annotation scope.");
                return new WhatsAppCommentResolution { CommentId = reader.GetInt64(0), IsBound = true };
            }
        }

        // Without the legacy fallback or a title, an empty result means no annotation exists for
        // this identity yet.
        if (!allowLegacy || string.IsNullOrWhiteSpace(context.LegacyTitle))
            return new WhatsAppCommentResolution();
        using var legacy = Command(connection, transaction, userId, windowId, context);
        // LIMIT 2 is enough to tell none, one or several apart; the subquery counts bindings per
        // candidate, and lower() on both sides makes the title match case-insensitive.
        legacy.CommandText = """
            SELECT comment_id,
             (SELECT COUNT(*) FROM tbl_comment_platform_identity identity WHERE identity.comment_id=comment.comment_id)
            FROM tbl_comment comment WHERE comment_uid=$owner AND comment_chatset=$window
             AND lower(comment_usercode)=lower($title) ORDER BY comment_id LIMIT 2;
            """;
        legacy.Parameters.AddWithValue("$title", context.LegacyTitle);
        var candidates = new List<(long Id, long Protected)>();
        using (var reader = legacy.ExecuteReader())
            while (reader.Read()) candidates.Add((reader.GetInt64(0), reader.GetInt64(1)));
        if (candidates.Count == 0) return new WhatsAppCommentResolution();
        if (candidates.Count != 1) return Conflict("More than one historical annotation has this title.");
        // A nonzero count means some identity already claimed this annotation, even if its account
        // or contact differs.
        if (candidates[0].Protected != 0) return Conflict("This historical annotation already belongs to another native identity.");
        return new WhatsAppCommentResolution { CommentId = candidates[0].Id, NeedsBinding = true };
    }

    /// <summary>
    /// Any throw before Commit disposes the transaction uncommitted, so the checks and the insert
    /// take effect together or not at all.
    /// </summary>
    public void BindToComment(string userId, long windowId, WhatsAppCommentContext context, long commentId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        BindToComment(connection, transaction, userId, windowId, context, commentId);
        transaction.Commit();
    }

    public void BindToComment(SqliteConnection connection, SqliteTransaction? transaction, string userId,
                              long windowId, WhatsAppCommentContext context, long commentId)
    {
        if (!ValidScope(userId, windowId, context) || commentId <= 0)
            throw new ArgumentException("A valid scoped WhatsApp identity and annotation are required.");
        // A transaction is required so the ownership and uniqueness checks cannot go stale before
        // the insert.
        if (transaction is null)
            throw new ArgumentException("An annotation binding requires the caller's transaction.", nameof(transaction));
        using (var owns = Command(connection, transaction, userId, windowId, context))
        {
            owns.CommandText = "SELECT COUNT(*) FROM tbl_comment WHERE comment_id=$id AND comment_uid=$owner AND comment_chatset=$window;";
            owns.Parameters.AddWithValue("$id", commentId);
            // The annotation must exist and belong to this owner and window; a count of 0 rejects
            // it.
            if (Convert.ToInt64(owns.ExecuteScalar()) != 1)
                throw new InvalidOperationException("The annotation does not belong to this account and window.");
        }
        // allowLegacy is false so only an exact existing binding is considered here.
        var existing = Resolve(connection, transaction, userId, windowId, context, allowLegacy: false);
        if (existing.HasConflict || (existing.IsBound && existing.CommentId != commentId))
            throw new InvalidOperationException("This WhatsApp identity is already bound to another annotation.");
        // Binding to the same comment again is a no-op, which makes repeated calls harmless.
        if (existing.IsBound) return;
        // Rejects a comment already bound to any other account or contact, so one comment never
        // has two identities.
        using (var owned = Command(connection, transaction, userId, windowId, context))
        {
            owned.CommandText = "SELECT COUNT(*) FROM tbl_comment_platform_identity WHERE comment_id=$id;";
            owned.Parameters.AddWithValue("$id", commentId);
            if (Convert.ToInt64(owned.ExecuteScalar()) != 0)
                throw new InvalidOperationException("The annotation already belongs to another native account or contact.");
        }
        using var command = Command(connection, transaction, userId, windowId, context);
        command.CommandText = """
            INSERT INTO tbl_comment_platform_identity (owner_uid,window_id,platform_account,contact_key,comment_id)
            VALUES ($owner,$window,$account,$contact,$id);
            """;
        command.Parameters.AddWithValue("$id", commentId);
        command.ExecuteNonQuery();
    }

    private static bool ValidScope(string userId, long windowId, WhatsAppCommentContext context) =>
        !string.IsNullOrWhiteSpace(userId) && windowId > 0 && WhatsAppCommentIdentity.HasStableIdentity(context);
    private static WhatsAppCommentResolution Conflict(string reason) => new() { HasConflict = true, ConflictReason = reason };
    private SqliteConnection Open()
    {
        // ReadWrite mode opens an existing database without creating one, pooling is off, foreign
        // keys are enforced, and commands wait up to 30 seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath(),
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            ForeignKeys = true,
            DefaultTimeout = 30
        };
        var connection = new SqliteConnection(builder.ToString());
        // The connection is disposed if Open fails, so a failed open leaves nothing behind.
        try { connection.Open(); return connection; } catch { connection.Dispose(); throw; }
    }
    /// <summary>
    /// A null context binds empty strings for account and contact; ValidScope runs first wherever
    /// the identity must be real.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string userId, long windowId, WhatsAppCommentContext context)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$owner", userId);
        command.Parameters.AddWithValue("$window", windowId);
        command.Parameters.AddWithValue("$account", context?.AccountKey ?? string.Empty);
        command.Parameters.AddWithValue("$contact", context?.ContactKey ?? string.Empty);
        return command;
    }
}
