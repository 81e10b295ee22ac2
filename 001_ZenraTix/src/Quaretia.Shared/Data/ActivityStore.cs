/*
 * Stores activities, their events and their quick replies in SQLite tables, and every statement
 * filters or writes by an owner uid. Each method that reaches the database opens its own
 * connection through Open, runs one parameterized command and disposes both before returning, so
 * no connection or transaction is shared between calls. Writes that need permission take an
 * ActivityUserScope and return 0 or false when it cannot manage, while reads take the owner uid
 * directly. Dates are written as round-trip "O" strings and turned back into DateTime by ParseDate
 * when rows are read. RecommendQuickReplies feeds ListQuickReplies into ActivityQuickReplyMatcher.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
namespace Quaretia.Shared.Data;

public sealed class ActivityStore
{
    /// <summary>
    /// Invoked on every Open, so the database path is resolved per call rather than fixed at
    /// construction.
    /// </summary>
    private readonly Func<string> _databasePath;
    public ActivityStore(Func<string> databasePath)
    {
        _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));
    }

    private SqliteConnection Open()
    {
        // A fresh connection per call; the caller owns it and disposes it with using.
        var connection = new SqliteConnection("Data Source=" + _databasePath() + ";");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Inserts when activity_id is 0 or less and updates otherwise. It returns the row id on
    /// success and writes it back to activity. It returns 0 when scope cannot manage, the dates or
    /// name are invalid, or the update matched no row owned by scope.MainUid.
    /// </summary>
    public long SaveActivity(ActivityInfo activity, ActivityUserScope scope)
    {
        if (!scope.CanManage) return 0;
        // An end equal to the start is rejected too, so a saved activity always spans a positive
        // interval; a whitespace-only name is rejected before Trim could turn it into an empty
        // one.
        if (activity.activity_start_at >= activity.activity_end_at || string.IsNullOrWhiteSpace(activity.activity_name)) return 0;
        // Ownership is forced to the scope's main uid, and the update's WHERE also matches on this
        // owner, so an update cannot reach another owner's row.
        activity.activity_owner_uid = scope.MainUid;
        // An existing creator is kept; only a blank one is replaced by the operator.
        activity.activity_created_by = string.IsNullOrWhiteSpace(activity.activity_created_by) ? scope.OperatorUid : activity.activity_created_by;
        activity.activity_updated_at = DateTime.Now;
        // Called before parameters are bound, so $status takes whatever activity_status holds
        // after RefreshStatus.
        activity.RefreshStatus(null);
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The update batch ends with SELECT $id WHERE changes() > 0. When id and owner match no
        // row, that select yields no row, ExecuteScalar returns null and the method returns 0. The
        // insert batch returns the new rowid instead.
        command.CommandText = activity.activity_id <= 0
            ? @"
INSERT INTO tbl_activity
(activity_owner_uid, activity_name, activity_start_at, activity_end_at, activity_status,
 activity_created_by, activity_created_at, activity_updated_at)
VALUES ($owner, $name, $start, $end, $status, $createdBy, $createdAt, $updatedAt);
SELECT last_insert_rowid();"
            : @"
UPDATE tbl_activity SET activity_name=$name, activity_start_at=$start, activity_end_at=$end,
 activity_status=$status, activity_updated_at=$updatedAt
WHERE activity_id=$id AND activity_owner_uid=$owner;
SELECT $id WHERE changes() > 0;";
        // $id is bound only for updates; AddActivityParameters binds the rest, including
        // $createdBy and $createdAt, which only the insert text uses.
        if (activity.activity_id > 0) command.Parameters.AddWithValue("$id", activity.activity_id);
        AddActivityParameters(command, activity, true);
        var value = command.ExecuteScalar();
        // Null here is the no-row result of an unmatched update.
        if (value == null || value == DBNull.Value) return 0;
        // Example: if last_insert_rowid() yields 42, activity.activity_id becomes 42 and 42 is
        // returned.
        activity.activity_id = Convert.ToInt64(value, CultureInfo.InvariantCulture);
        return activity.activity_id;
    }

    public bool CancelActivity(long activityId, ActivityUserScope scope) =>
        UpdateActivityStatus(activityId, ActivityStatus.Cancelled, scope);

    /// <summary>
    /// Returns true only when a row with this id and owner was changed. A scope that cannot manage,
    /// or an id of 0 or less, returns false without opening a connection. CancelActivity goes
    /// through here too.
    /// </summary>
    public bool UpdateActivityStatus(long activityId, ActivityStatus status, ActivityUserScope scope)
    {
        if (!scope.CanManage || activityId <= 0) return false;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE tbl_activity SET activity_status=$status, activity_updated_at=$updatedAt
WHERE activity_id=$id AND activity_owner_uid=$owner;";
        // Stored as the enum's integer; ReadActivity maps it back through
        // ActivityStatusExtensions.FromStorageValue.
        command.Parameters.AddWithValue("$status", (int)status);
        // Same "O" round-trip format as the other date columns, so ParseDate can read it back.
        command.Parameters.AddWithValue("$updatedAt", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$id", activityId);
        command.Parameters.AddWithValue("$owner", scope.MainUid);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns null for a non-positive id, a blank owner, or an id that belongs to another owner
    /// uid.
    /// </summary>
    public ActivityInfo? GetActivity(long activityId, string mainUid)
    {
        if (activityId <= 0 || string.IsNullOrWhiteSpace(mainUid)) return null;
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Column order must match the ordinals 0 to 8 used by ReadActivity.
        command.CommandText = @"SELECT activity_id, activity_owner_uid, activity_name, activity_start_at, activity_end_at, activity_status, activity_created_by, activity_created_at, activity_updated_at FROM tbl_activity WHERE activity_id=$id AND activity_owner_uid=$owner LIMIT 1;";
        command.Parameters.AddWithValue("$id", activityId);
        command.Parameters.AddWithValue("$owner", mainUid);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadActivity(reader) : null;
    }

    /// <summary>
    /// Newest start first, with the higher id first among equal starts; a blank owner yields an
    /// empty list without a query.
    /// </summary>
    public IReadOnlyList<ActivityInfo> ListActivities(string mainUid, bool includeCancelled = true)
    {
        if (string.IsNullOrWhiteSpace(mainUid)) return Array.Empty<ActivityInfo>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The cancelled status is appended as its integer value only when includeCancelled is
        // false.
        command.CommandText = @"SELECT activity_id, activity_owner_uid, activity_name, activity_start_at, activity_end_at, activity_status, activity_created_by, activity_created_at, activity_updated_at FROM tbl_activity WHERE activity_owner_uid=$owner" + (includeCancelled ? string.Empty : " AND activity_status <> " + (int)ActivityStatus.Cancelled) + " ORDER BY activity_start_at DESC, activity_id DESC;";
        command.Parameters.AddWithValue("$owner", mainUid);
        using var reader = command.ExecuteReader();
        var result = new List<ActivityInfo>();
        while (reader.Read()) result.Add(ReadActivity(reader));
        return result;
    }

    /// <summary>
    /// Appends one event row. It returns false without opening a connection when the activity id is
    /// not positive or the owner or event type is blank. Null operator, contact and source become
    /// empty strings, and the type is trimmed so " click " and "click" group together in
    /// GetCounters.
    /// </summary>
    public bool RecordEvent(ActivityEventInfo activityEvent)
    {
        if (activityEvent.activity_id <= 0 || string.IsNullOrWhiteSpace(activityEvent.activity_owner_uid) || string.IsNullOrWhiteSpace(activityEvent.event_type)) return false;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO tbl_activity_event
(activity_id, activity_owner_uid, operator_uid, event_type, contact_key, event_at, event_value, event_source)
VALUES ($activity, $owner, $operator, $type, $contact, $at, $value, $source);";
        command.Parameters.AddWithValue("$activity", activityEvent.activity_id);
        command.Parameters.AddWithValue("$owner", activityEvent.activity_owner_uid);
        command.Parameters.AddWithValue("$operator", activityEvent.operator_uid ?? string.Empty);
        command.Parameters.AddWithValue("$type", activityEvent.event_type.Trim());
        command.Parameters.AddWithValue("$contact", activityEvent.contact_key ?? string.Empty);
        command.Parameters.AddWithValue("$at", activityEvent.event_at.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$value", activityEvent.event_value);
        command.Parameters.AddWithValue("$source", activityEvent.event_source ?? string.Empty);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns one counter per event_type, ordered by type name. event_count holds the sum of
    /// event_value, not a row count, and distinct_contact_count ignores empty contact keys through
    /// NULLIF. Example: rows (visit, 1, a), (visit, 2, a) and (visit, 1, '') give event_count 4 and
    /// distinct_contact_count 1.
    /// </summary>
    public IReadOnlyList<ActivityCounterInfo> GetCounters(long activityId, string mainUid)
    {
        if (activityId <= 0 || string.IsNullOrWhiteSpace(mainUid)) return Array.Empty<ActivityCounterInfo>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // COALESCE turns a group whose event_value entries are all NULL into 0, so GetInt64 never
        // reads a null sum.
        command.CommandText = @"SELECT event_type, COALESCE(SUM(event_value), 0), COUNT(DISTINCT NULLIF(contact_key, ''))
FROM tbl_activity_event WHERE activity_id=$activity AND activity_owner_uid=$owner GROUP BY event_type ORDER BY event_type;";
        command.Parameters.AddWithValue("$activity", activityId);
        command.Parameters.AddWithValue("$owner", mainUid);
        using var reader = command.ExecuteReader();
        var result = new List<ActivityCounterInfo>();
        while (reader.Read()) result.Add(new ActivityCounterInfo { activity_id = activityId, event_type = reader.GetString(0), event_count = reader.GetInt64(1), distinct_contact_count = reader.GetInt64(2) });
        return result;
    }

    /// <summary>
    /// Same insert-or-update pattern as SaveActivity. A reply_id of 0 or less inserts; otherwise
    /// the update must match id, activity and owner. It returns 0 when the guards fail or the
    /// update matches nothing.
    /// </summary>
    public long SaveQuickReply(ActivityQuickReplyInfo reply, ActivityUserScope scope)
    {
        if (!scope.CanManage || reply.activity_id <= 0 || string.IsNullOrWhiteSpace(reply.reply_text)) return 0;
        reply.activity_owner_uid = scope.MainUid;
        reply.reply_created_by = string.IsNullOrWhiteSpace(reply.reply_created_by) ? scope.OperatorUid : reply.reply_created_by;
        reply.reply_updated_at = DateTime.Now;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = reply.reply_id <= 0 ? @"INSERT INTO tbl_activity_quick_reply
(activity_id, activity_owner_uid, reply_title, reply_language, reply_keywords, reply_synonyms, reply_text, reply_priority, reply_is_active, reply_version, reply_created_by, reply_created_at, reply_updated_at)
VALUES ($activity, $owner, $title, $language, $keywords, $synonyms, $text, $priority, $active, $version, $createdBy, $createdAt, $updatedAt);
SELECT last_insert_rowid();"
            : @"UPDATE tbl_activity_quick_reply SET reply_title=$title, reply_language=$language,
reply_keywords=$keywords, reply_synonyms=$synonyms, reply_text=$text, reply_priority=$priority,
reply_is_active=$active, reply_version=$version, reply_updated_at=$updatedAt
WHERE reply_id=$id AND activity_id=$activity AND activity_owner_uid=$owner;
SELECT $id WHERE changes() > 0;";
        if (reply.reply_id > 0) command.Parameters.AddWithValue("$id", reply.reply_id);
        command.Parameters.AddWithValue("$activity", reply.activity_id);
        command.Parameters.AddWithValue("$owner", reply.activity_owner_uid);
        command.Parameters.AddWithValue("$title", reply.reply_title ?? string.Empty);
        command.Parameters.AddWithValue("$language", reply.reply_language ?? string.Empty);
        command.Parameters.AddWithValue("$keywords", reply.reply_keywords ?? string.Empty);
        command.Parameters.AddWithValue("$synonyms", reply.reply_synonyms ?? string.Empty);
        command.Parameters.AddWithValue("$text", reply.reply_text ?? string.Empty);
        command.Parameters.AddWithValue("$priority", reply.reply_priority);
        // Stored as 1 unless the flag is false; ListQuickReplies filters on reply_is_active=1 by
        // default.
        command.Parameters.AddWithValue("$active", reply.reply_is_active != false ? 1 : 0);
        command.Parameters.AddWithValue("$version", reply.reply_version);
        command.Parameters.AddWithValue("$createdBy", reply.reply_created_by ?? string.Empty);
        command.Parameters.AddWithValue("$createdAt", reply.reply_created_at.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$updatedAt", reply.reply_updated_at.ToString("O", CultureInfo.InvariantCulture));
        var replyValue = command.ExecuteScalar();
        if (replyValue == null || replyValue == DBNull.Value) return 0;
        reply.reply_id = Convert.ToInt64(replyValue, CultureInfo.InvariantCulture);
        return reply.reply_id;
    }

    /// <summary>
    /// Highest priority first, with the newer id first on ties; inactive replies are dropped unless
    /// includeInactive is true.
    /// </summary>
    public IReadOnlyList<ActivityQuickReplyInfo> ListQuickReplies(long activityId, string mainUid, bool includeInactive = false)
    {
        if (activityId <= 0 || string.IsNullOrWhiteSpace(mainUid)) return Array.Empty<ActivityQuickReplyInfo>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT reply_id, activity_id, activity_owner_uid, reply_title, reply_language, reply_keywords, reply_synonyms, reply_text, reply_priority, reply_is_active, reply_version, reply_created_by, reply_created_at, reply_updated_at FROM tbl_activity_quick_reply WHERE activity_id=$activity AND activity_owner_uid=$owner" + (includeInactive ? string.Empty : " AND reply_is_active=1") + " ORDER BY reply_priority DESC, reply_id DESC;";
        command.Parameters.AddWithValue("$activity", activityId);
        command.Parameters.AddWithValue("$owner", mainUid);
        using var reader = command.ExecuteReader();
        var result = new List<ActivityQuickReplyInfo>();
        while (reader.Read()) result.Add(ReadQuickReply(reader));
        return result;
    }

    /// <summary>
    /// Calls ListQuickReplies with its default, so only active replies reach the matcher.
    /// </summary>
    public IReadOnlyList<ActivityQuickReplyInfo> RecommendQuickReplies(long activityId, string mainUid, string? incomingText, string? language = null, int maxResults = 5) =>
        ActivityQuickReplyMatcher.Recommend(ListQuickReplies(activityId, mainUid), incomingText, language, maxResults);

    /// <summary>
    /// Null used_at and sent_at are stored as SQL NULL rather than a date string, so a
    /// recommendation recorded before use keeps those columns empty.
    /// </summary>
    public bool RecordQuickReplyUsage(ActivityQuickReplyUsageInfo usage)
    {
        if (usage.activity_id <= 0 || usage.reply_id <= 0 || string.IsNullOrWhiteSpace(usage.activity_owner_uid)) return false;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO tbl_activity_quick_reply_usage
(activity_id, reply_id, activity_owner_uid, operator_uid, contact_key, matched_keyword, recommended_at, used_at, sent_at)
VALUES ($activity, $reply, $owner, $operator, $contact, $keyword, $recommended, $used, $sent);";
        command.Parameters.AddWithValue("$activity", usage.activity_id);
        command.Parameters.AddWithValue("$reply", usage.reply_id);
        command.Parameters.AddWithValue("$owner", usage.activity_owner_uid);
        command.Parameters.AddWithValue("$operator", usage.operator_uid ?? string.Empty);
        command.Parameters.AddWithValue("$contact", usage.contact_key ?? string.Empty);
        command.Parameters.AddWithValue("$keyword", usage.matched_keyword ?? string.Empty);
        command.Parameters.AddWithValue("$recommended", usage.recommended_at.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$used", usage.used_at == null ? DBNull.Value : usage.used_at.Value.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$sent", usage.sent_at == null ? DBNull.Value : usage.sent_at.Value.ToString("O", CultureInfo.InvariantCulture));
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Binds the parameters shared by both SaveActivity statements. The name is trimmed here, after
    /// SaveActivity has already rejected blank names.
    /// </summary>
    private static void AddActivityParameters(SqliteCommand command, ActivityInfo activity, bool includeOwner)
    {
        if (includeOwner) command.Parameters.AddWithValue("$owner", activity.activity_owner_uid);
        command.Parameters.AddWithValue("$name", activity.activity_name.Trim());
        command.Parameters.AddWithValue("$start", activity.activity_start_at.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$end", activity.activity_end_at.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$status", (int)activity.activity_status);
        command.Parameters.AddWithValue("$createdBy", activity.activity_created_by ?? string.Empty);
        command.Parameters.AddWithValue("$createdAt", activity.activity_created_at.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$updatedAt", activity.activity_updated_at.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Ordinals follow the column list in GetActivity and ListActivities; reordering either breaks
    /// this mapping.
    /// </summary>
    private static ActivityInfo ReadActivity(SqliteDataReader reader) => new()
    {
        activity_id = reader.GetInt64(0), activity_owner_uid = reader.GetString(1), activity_name = reader.GetString(2),
        activity_start_at = ParseDate(reader.GetString(3)), activity_end_at = ParseDate(reader.GetString(4)),
        activity_status = ActivityStatusExtensions.FromStorageValue(reader.GetInt32(5)), activity_created_by = reader.GetString(6),
        activity_created_at = ParseDate(reader.GetString(7)), activity_updated_at = ParseDate(reader.GetString(8))
    };

    /// <summary>
    /// Ordinals follow the select list in ListQuickReplies; any nonzero reply_is_active reads as
    /// true.
    /// </summary>
    private static ActivityQuickReplyInfo ReadQuickReply(SqliteDataReader reader) => new()
    {
        reply_id = reader.GetInt64(0), activity_id = reader.GetInt64(1), activity_owner_uid = reader.GetString(2),
        reply_title = reader.GetString(3), reply_language = reader.GetString(4), reply_keywords = reader.GetString(5),
        reply_synonyms = reader.GetString(6), reply_text = reader.GetString(7), reply_priority = reader.GetInt32(8),
        reply_is_active = reader.GetInt32(9) != 0, reply_version = reader.GetInt32(10), reply_created_by = reader.GetString(11),
        reply_created_at = ParseDate(reader.GetString(12)), reply_updated_at = ParseDate(reader.GetString(13))
    };

    /// <summary>
    /// RoundtripKind keeps the DateTime kind recorded in the "O" strings; text that does not parse
    /// becomes DateTime.MinValue instead of throwing.
    /// </summary>
    private static DateTime ParseDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result) ? result : DateTime.MinValue;
}
