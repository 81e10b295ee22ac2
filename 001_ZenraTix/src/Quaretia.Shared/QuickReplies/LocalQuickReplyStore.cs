using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Quaretia.Shared.QuickReplies;

/// <summary>
/// 本地快捷话术、自动回复规则与自动回复发送记录。
/// 表：tbl_local_reply、tbl_local_reply_rule、tbl_reply_dispatch、tbl_local_reply_migration。
/// </summary>
public sealed class LocalQuickReplyStore
{
    private const string ReplyColumns = "reply_id, reply_key, reply_title, reply_group, reply_code, reply_shortcut, reply_share_code, reply_scope, reply_language, reply_text, reply_keywords, reply_activity_code, reply_priority, reply_enabled, reply_updated_at";
    private const string RuleColumns = "rule_key, rule_reply_key, rule_platform, rule_trigger_language, rule_match_mode, rule_terms, rule_cooldown_seconds, rule_priority, rule_enabled";

    private readonly Func<string> _databasePath;

    public LocalQuickReplyStore(Func<string> databasePath)
    {
        _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection("Data Source=" + _databasePath() + ";");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// 把旧版快捷话术（tbl_message，本人及主账号名下）复制为本人的个人话术，每个来源只复制一次。
    /// </summary>
    public void MigrateLegacy(string uid, string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return;
        using var connection = Open();
        foreach (var sourceUid in new[] { uid, ownerUid }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal))
        {
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.Parameters.AddWithValue("$uid", uid);
            command.Parameters.AddWithValue("$owner", sourceUid);
            command.Parameters.AddWithValue("$source", "tbl_message:" + sourceUid);
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.CommandText = "SELECT COUNT(*) FROM tbl_local_reply_migration WHERE migration_uid=$uid AND migration_source=$source;";
            if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) continue;
            command.CommandText = @"
INSERT OR IGNORE INTO tbl_local_reply (reply_uid, reply_key, reply_title, reply_code, reply_text, reply_scope, reply_updated_at)
SELECT $uid, 'message-' || message_id, message_title, message_code, message_text, 'personal', $now
FROM tbl_message WHERE message_uid=$owner ORDER BY message_id;
INSERT OR IGNORE INTO tbl_local_reply_migration (migration_uid, migration_source) VALUES ($uid, $source);";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    public IReadOnlyList<LocalQuickReply> List(string uid)
    {
        var result = new List<LocalQuickReply>();
        if (string.IsNullOrWhiteSpace(uid)) return result;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ReplyColumns} FROM tbl_local_reply WHERE reply_uid=$uid ORDER BY reply_id;";
        command.Parameters.AddWithValue("$uid", uid);
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(ReadReply(reader));
        return result;
    }

    public IReadOnlyList<LocalReplyRule> Rules(string uid)
    {
        var result = new List<LocalReplyRule>();
        if (string.IsNullOrWhiteSpace(uid)) return result;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {RuleColumns} FROM tbl_local_reply_rule WHERE rule_uid=$uid ORDER BY rule_id;";
        command.Parameters.AddWithValue("$uid", uid);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new LocalReplyRule
            {
                Key = reader.GetString(0),
                ReplyKey = reader.GetString(1),
                Platform = reader.GetString(2),
                TriggerLanguage = reader.GetString(3),
                MatchMode = reader.GetString(4),
                Terms = reader.GetString(5),
                CooldownSeconds = reader.GetInt32(6),
                Priority = reader.GetInt32(7),
                Enabled = reader.GetInt64(8) != 0,
            });
        }
        return result;
    }

    /// <summary>
    /// 导入话术和规则：公司话术按共享编码合并，个人话术按话术ID合并。
    /// overwrite 为 false 时已存在的话术保持不变。返回（新增数，更新数）。
    /// </summary>
    public (int Added, int Updated) Import(string uid, IEnumerable<LocalQuickReply> replies, IEnumerable<LocalReplyRule> rules, bool overwrite)
    {
        if (string.IsNullOrWhiteSpace(uid)) return (0, 0);
        int added = 0, updated = 0;
        var replyKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var reply in replies ?? [])
        {
            if (reply is null) continue;
            var company = reply.Scope == "company" && !string.IsNullOrWhiteSpace(reply.ShareCode);
            var key = string.IsNullOrWhiteSpace(reply.Key) ? Guid.NewGuid().ToString("N") : reply.Key;
            string? existingKey;
            using (var find = connection.CreateCommand())
            {
                find.Transaction = transaction;
                find.CommandText = company
                    ? "SELECT reply_key FROM tbl_local_reply WHERE reply_uid=$uid AND reply_scope='company' AND reply_share_code=$share LIMIT 1;"
                    : "SELECT reply_key FROM tbl_local_reply WHERE reply_uid=$uid AND reply_key=$key AND reply_scope<>'company' LIMIT 1;";
                find.Parameters.AddWithValue("$uid", uid);
                find.Parameters.AddWithValue("$share", reply.ShareCode?.Trim() ?? string.Empty);
                find.Parameters.AddWithValue("$key", key);
                existingKey = find.ExecuteScalar() as string;
            }
            if (existingKey is null)
            {
                using var keyCheck = connection.CreateCommand();
                keyCheck.Transaction = transaction;
                keyCheck.CommandText = "SELECT COUNT(*) FROM tbl_local_reply WHERE reply_uid=$uid AND reply_key=$key;";
                keyCheck.Parameters.AddWithValue("$uid", uid);
                keyCheck.Parameters.AddWithValue("$key", key);
                if (Convert.ToInt64(keyCheck.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) key = Guid.NewGuid().ToString("N");
            }
            replyKeys[reply.Key ?? string.Empty] = existingKey ?? key;
            if (existingKey is not null && !overwrite) continue;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = existingKey is null
                ? @"INSERT INTO tbl_local_reply
(reply_uid, reply_key, reply_title, reply_group, reply_code, reply_shortcut, reply_share_code, reply_scope, reply_language, reply_text, reply_keywords, reply_activity_code, reply_priority, reply_enabled, reply_updated_at)
VALUES ($uid, $key, $title, $group, $code, $shortcut, $share, $scope, $language, $text, $keywords, $activity, $priority, $enabled, $updated);"
                : @"UPDATE tbl_local_reply SET reply_title=$title, reply_group=$group, reply_code=$code, reply_shortcut=$shortcut, reply_share_code=$share,
 reply_scope=$scope, reply_language=$language, reply_text=$text, reply_keywords=$keywords, reply_activity_code=$activity, reply_priority=$priority,
 reply_enabled=$enabled, reply_updated_at=$updated WHERE reply_uid=$uid AND reply_key=$key;";
            command.Parameters.AddWithValue("$uid", uid);
            command.Parameters.AddWithValue("$key", existingKey ?? key);
            command.Parameters.AddWithValue("$title", reply.Title ?? string.Empty);
            command.Parameters.AddWithValue("$group", reply.Group ?? string.Empty);
            command.Parameters.AddWithValue("$code", reply.Code ?? string.Empty);
            command.Parameters.AddWithValue("$shortcut", reply.Shortcut ?? string.Empty);
            command.Parameters.AddWithValue("$share", company ? reply.ShareCode.Trim() : string.Empty);
            command.Parameters.AddWithValue("$scope", company ? "company" : "personal");
            command.Parameters.AddWithValue("$language", reply.Language ?? string.Empty);
            command.Parameters.AddWithValue("$text", reply.Text ?? string.Empty);
            command.Parameters.AddWithValue("$keywords", reply.Keywords ?? string.Empty);
            command.Parameters.AddWithValue("$activity", reply.ActivityCode ?? string.Empty);
            command.Parameters.AddWithValue("$priority", reply.Priority);
            command.Parameters.AddWithValue("$enabled", reply.Enabled ? 1 : 0);
            command.Parameters.AddWithValue("$updated", now);
            command.ExecuteNonQuery();
            if (existingKey is null) added++;
            else updated++;
        }
        foreach (var rule in rules ?? [])
        {
            if (rule is null) continue;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO tbl_local_reply_rule
(rule_uid, rule_key, rule_reply_key, rule_platform, rule_trigger_language, rule_match_mode, rule_terms, rule_priority, rule_cooldown_seconds, rule_enabled)
VALUES ($uid, $key, $reply, $platform, $language, $mode, $terms, $priority, $cooldown, $enabled)
ON CONFLICT (rule_uid, rule_key) DO UPDATE SET rule_reply_key=excluded.rule_reply_key, rule_platform=excluded.rule_platform,
 rule_trigger_language=excluded.rule_trigger_language, rule_match_mode=excluded.rule_match_mode, rule_terms=excluded.rule_terms,
 rule_priority=excluded.rule_priority, rule_cooldown_seconds=excluded.rule_cooldown_seconds, rule_enabled=excluded.rule_enabled
WHERE $overwrite=1;";
            command.Parameters.AddWithValue("$uid", uid);
            command.Parameters.AddWithValue("$key", string.IsNullOrWhiteSpace(rule.Key) ? Guid.NewGuid().ToString("N") : rule.Key);
            command.Parameters.AddWithValue("$reply", replyKeys.TryGetValue(rule.ReplyKey ?? string.Empty, out var replyKey) ? replyKey : rule.ReplyKey ?? string.Empty);
            command.Parameters.AddWithValue("$platform", rule.Platform ?? string.Empty);
            command.Parameters.AddWithValue("$language", rule.TriggerLanguage ?? string.Empty);
            command.Parameters.AddWithValue("$mode", string.IsNullOrWhiteSpace(rule.MatchMode) ? "contains" : rule.MatchMode);
            command.Parameters.AddWithValue("$terms", rule.Terms ?? string.Empty);
            command.Parameters.AddWithValue("$priority", rule.Priority);
            command.Parameters.AddWithValue("$cooldown", Math.Max(0, rule.CooldownSeconds));
            command.Parameters.AddWithValue("$enabled", rule.Enabled ? 1 : 0);
            command.Parameters.AddWithValue("$overwrite", overwrite ? 1 : 0);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return (added, updated);
    }

    /// <summary>
    /// 删除本人的话术（规则按话术ID引用，话术不在时不再匹配）。返回删除条数。
    /// </summary>
    public int Delete(string uid, IEnumerable<long> ids)
    {
        int deleted = 0;
        using var connection = Open();
        foreach (var id in ids ?? [])
        {
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM tbl_local_reply WHERE reply_uid=$uid AND reply_id=$id;";
            command.Parameters.AddWithValue("$uid", uid ?? string.Empty);
            command.Parameters.AddWithValue("$id", id);
            deleted += command.ExecuteNonQuery();
        }
        return deleted;
    }

    /// <summary>
    /// 为一条好友消息预约自动回复。同一消息只回复一次，同一规则在冷却时间内不重复回复。
    /// </summary>
    public bool TryReserve(string uid, ReplyTarget target, string messageId, LocalReplyRule rule, DateTime utcNow)
    {
        if (string.IsNullOrWhiteSpace(uid) || target is null || !target.IsValid || string.IsNullOrWhiteSpace(messageId) || rule is null) return false;
        var now = ToText(utcNow);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        AddTarget(command, uid, target, messageId);
        command.Parameters.AddWithValue("$rule", rule.Key ?? string.Empty);
        command.Parameters.AddWithValue("$since", ToText(utcNow.AddSeconds(-Math.Max(0, rule.CooldownSeconds))));
        command.Parameters.AddWithValue("$now", now);
        command.CommandText = @"SELECT COUNT(*) FROM tbl_reply_dispatch WHERE dispatch_uid=$uid AND dispatch_platform=$platform
 AND dispatch_self_key=$self AND dispatch_peer_key=$peer AND dispatch_rule_key=$rule AND dispatch_state<>'cancelled' AND dispatch_created_at>$since;";
        if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) return false;
        command.CommandText = @"INSERT OR IGNORE INTO tbl_reply_dispatch
(dispatch_uid, dispatch_platform, dispatch_self_key, dispatch_peer_key, dispatch_message_id, dispatch_rule_key, dispatch_state, dispatch_created_at, dispatch_updated_at)
VALUES ($uid, $platform, $self, $peer, $message, $rule, 'reserved', $now, $now);";
        var reserved = command.ExecuteNonQuery() > 0;
        transaction.Commit();
        return reserved;
    }

    /// <summary>
    /// 记录自动回复结果（submitted / failed / unknown / cancelled）。
    /// </summary>
    public void Complete(string uid, ReplyTarget target, string messageId, string state, DateTime utcNow)
    {
        if (string.IsNullOrWhiteSpace(uid) || target is null || string.IsNullOrWhiteSpace(messageId)) return;
        using var connection = Open();
        using var command = connection.CreateCommand();
        AddTarget(command, uid, target, messageId);
        command.Parameters.AddWithValue("$state", state ?? string.Empty);
        command.Parameters.AddWithValue("$now", ToText(utcNow));
        command.CommandText = @"UPDATE tbl_reply_dispatch SET dispatch_state=$state, dispatch_updated_at=$now WHERE dispatch_uid=$uid AND dispatch_platform=$platform
 AND dispatch_self_key=$self AND dispatch_peer_key=$peer AND dispatch_message_id=$message;";
        command.ExecuteNonQuery();
    }

    private static void AddTarget(SqliteCommand command, string uid, ReplyTarget target, string messageId)
    {
        command.Parameters.AddWithValue("$uid", uid);
        command.Parameters.AddWithValue("$platform", target.Platform);
        command.Parameters.AddWithValue("$self", target.SelfKey);
        command.Parameters.AddWithValue("$peer", target.PeerKey);
        command.Parameters.AddWithValue("$message", messageId);
    }

    private static string ToText(DateTime value) =>
        (value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime()).ToString("O", CultureInfo.InvariantCulture);

    private static LocalQuickReply ReadReply(SqliteDataReader reader)
    {
        return new LocalQuickReply
        {
            Id = reader.GetInt64(0),
            Key = reader.GetString(1),
            Title = reader.GetString(2),
            Group = reader.GetString(3),
            Code = reader.GetString(4),
            Shortcut = reader.GetString(5),
            ShareCode = reader.GetString(6),
            Scope = reader.GetString(7),
            Language = reader.GetString(8),
            Text = reader.GetString(9),
            Keywords = reader.GetString(10),
            ActivityCode = reader.GetString(11),
            Priority = reader.GetInt32(12),
            Enabled = reader.GetInt64(13) != 0,
            UpdatedAtUtc = DateTime.TryParse(reader.GetString(14), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var updated)
                ? updated.ToUniversalTime()
                : DateTime.MinValue,
        };
    }
}
