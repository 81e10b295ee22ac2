// Stand-in for the vendor's ZenraTix backend server (not available), written from the client's calls.
// The lead sub-API (进粉计数) the client reaches at LeadEndpoints.Resolve() + "lead/...": POST, camelCase JSON
// (the client's LeadWire.Json), "Authorization: Bearer <token>". A team is a main account and its sub-accounts;
// only the main account sets the team's settings, campaigns (投流) and test epoch. Members upload masked records
// (fingerprints, never raw numbers); the server decides team-wide which record is a new contact and which one
// counts for a campaign (first occurrence of the same customer on the same receiving account wins), and answers
// with receipts, manifests, details and analysis from those decisions. Refusals answer HTTP 403/400/409, which the
// client reads as "no answer" (RestApi returns "" on any non-success status).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZenraTix.Server;

public static partial class ZenraTixServer
{
    private static readonly JsonSerializerOptions LeadJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>How long a member may capture offline on a fetched team configuration.</summary>
    private static readonly TimeSpan LeadCacheLifetime = TimeSpan.FromHours(24);
    private static readonly TimeSpan LeadLeaseLifetime = TimeSpan.FromSeconds(90);
    public const string LeadResetConfirmation = "RESET TEST LEADS";

    static void MapLeads(WebApplication app, ServerStore store)
    {
        Lead<JsonElement>(app, store, "configuration", false, (_, me, team, d) => Ok(Configuration(d, me, team)));

        Lead<JsonElement>(app, store, "key", true, (_, me, team, d) =>
        {
            if (!team.UserKeys.TryGetValue(me.Id, out var key)) team.UserKeys[me.Id] = key = NewKey();
            return Ok(new
            {
                epoch = team.Epoch, teamKeyBase64 = team.TeamKey, userId = me.Id, mainUserId = team.MainUserId,
                teamKeyVersion = team.TeamKeyVersion, keyVersion = 1, keyBase64 = key,
            });
        });

        Lead<LeadSettingsData>(app, store, "settings", true, (s, me, team, d) =>
        {
            if (me.IsChild) return Refuse(403, "子账号无权修改进粉设置!");
            if (s.PhonePrefixVisible is < 0 or > 9 || s.PhoneSuffixVisible is < 0 or > 9
                || s.TelegramPrefixVisible is < 0 or > 9 || s.TelegramSuffixVisible is < 0 or > 9)
                return Refuse(400, "保留位数须在0-9之间!");
            if (s.TelegramDisplayMode is not ("masked" or "code")) return Refuse(400, "Telegram 展示方式不正确!");
            if (s.Enabled && !s.WhatsAppEnabled && !s.TelegramEnabled) return Refuse(400, "请至少选择 WA 或 TG。");
            var now = DateTime.UtcNow;
            var previous = team.Settings;
            if (previous.Version > 0)
            {
                previous.EffectiveToUtc = now;
                team.SettingsHistory.Add(previous);
            }
            team.Settings = new LeadSettingsData
            {
                Version = previous.Version + 1, Enabled = s.Enabled, WhatsAppEnabled = s.WhatsAppEnabled, TelegramEnabled = s.TelegramEnabled,
                PhonePrefixVisible = s.PhonePrefixVisible, PhoneSuffixVisible = s.PhoneSuffixVisible,
                TelegramPrefixVisible = s.TelegramPrefixVisible, TelegramSuffixVisible = s.TelegramSuffixVisible,
                ShortIdentifierFallback = s.ShortIdentifierFallback, ShowCountryCode = s.ShowCountryCode, TelegramDisplayMode = s.TelegramDisplayMode,
                // 连续启用期间沿用原生效时间；重新开启从此刻起计
                EffectiveFromUtc = s.Enabled && previous.Enabled ? previous.EffectiveFromUtc : now,
            };
            return Ok(Configuration(d, me, team));
        });

        Lead<LeadActivitySearchData>(app, store, "activities/search", false, (r, me, team, d) =>
        {
            var now = DateTime.UtcNow;
            var keyword = S(r.Keyword);
            var found = team.Activities
                .Where(a => !me.IsChild || Includes(a, me.Id, team.MainUserId))
                .Where(a => r.TimeMode switch
                {
                    "ongoing" => a.Enabled && a.StartUtc <= now && now < a.EndUtc,
                    "specified" => (r.FromUtc is not { } from || a.EndUtc > from) && (r.ToUtc is not { } to || a.StartUtc < to),
                    _ => true,
                })
                .Where(a => r.Platforms.Any(p => p == "whatsapp" && a.WhatsAppEnabled || p == "telegram" && a.TelegramEnabled))
                .Where(a => keyword == "" || a.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || a.Rules.Any(rule => rule.Keyword.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(a => a.StartUtc).ThenBy(a => a.Name, StringComparer.Ordinal).ToList();
            var size = Math.Clamp(r.PageSize, 1, 200);
            var page = Math.Max(1, r.Page);
            return Ok(new
            {
                items = found.Skip((page - 1) * size).Take(size).Select(a => WithCount(team, a)).ToList(),
                totalCount = found.Count, page, pageSize = size,
            });
        });

        Lead<LeadActivityData>(app, store, "activities/save", true, (a, me, team, d) =>
        {
            if (me.IsChild) return Refuse(403, "子账号无权修改投流!");
            a.Name = S(a.Name);
            if (a.Name.Length == 0 || a.Name.Length > 100) return Refuse(400, "投流名称不能为空!");
            if (a.EndUtc <= a.StartUtc) return Refuse(400, "结束时间必须晚于开始时间!");
            if (a.PlannedLeadCount is < 0 or > 999999 || a.InitialLeadCount is < 0 or > 999999 || a.Note.Length > 2000)
                return Refuse(400, "投流数据不正确!");
            if (!a.WhatsAppEnabled && !a.TelegramEnabled) return Refuse(400, "请至少选择 WA 或 TG。");
            var members = Members(d, team.MainUserId).Select(u => u.Id).ToHashSet();
            if (a.AssignedUserIds.Any(id => !members.Contains(id))) return Refuse(400, "指定的子账号不存在!");
            a.Rules = a.Rules.Where(rule => S(rule.Keyword).Length > 0).Select(rule => new LeadRuleData
            {
                RuleId = S(rule.RuleId).Length > 0 ? S(rule.RuleId) : Guid.NewGuid().ToString("N"),
                Keyword = S(rule.Keyword), Platform = S(rule.Platform), SelfFingerprint = S(rule.SelfFingerprint),
            }).ToList();
            var now = DateTime.UtcNow;
            var existing = team.Activities.FirstOrDefault(x => x.ActivityId == S(a.ActivityId));
            if (S(a.ActivityId).Length > 0 && existing == null) return Refuse(409, "投流已被删除或不存在!");
            if (existing != null)
            {
                if (a.Version != existing.Version) return Refuse(409, "投流已被修改，请刷新后重试!");
                Archive(team, existing, now);
                team.Activities.Remove(existing);
                a.Version = existing.Version + 1;
            }
            else
            {
                a.ActivityId = Guid.NewGuid().ToString("N");
                a.Version = 1;
            }
            a.Deleted = false;
            a.CurrentLeadCount = 0;
            team.Activities.Add(a);
            return Ok(Configuration(d, me, team));
        });

        Lead<LeadActivityData>(app, store, "activities/delete", true, (a, me, team, d) =>
        {
            if (me.IsChild) return Refuse(403, "子账号无权删除投流!");
            var existing = team.Activities.FirstOrDefault(x => x.ActivityId == S(a.ActivityId));
            if (existing == null) return Refuse(409, "投流已被删除或不存在!");
            Archive(team, existing, DateTime.UtcNow);
            team.Activities.Remove(existing);
            return Ok(Configuration(d, me, team));
        });

        Lead<LeadUploadBatchData>(app, store, "upload", true, (batch, me, team, d) =>
        {
            var now = DateTime.UtcNow;
            var results = new List<(LeadRecord? Record, string EventId, string Hash, long Version, string Status, string Reason)>();
            foreach (var item in batch.Items.Take(500))
            {
                var stored = team.Records.FirstOrDefault(x => x.UserId == me.Id && x.Event.EventId == item.EventId);
                var reason = item.EventId.Length is 0 or > 96 || item.ProducerId.Length == 0 || item.Sequence <= 0 ? "invalid_event"
                    : item.Platform is not ("whatsapp" or "telegram") || item.ContactFingerprint.Length == 0 || item.SelfFingerprint.Length == 0 ? "invalid_identity"
                    : item.Epoch != team.Epoch ? "epoch_mismatch"
                    : item.MaskSettingsVersion != team.Settings.Version || !ValidPhoneMask(item.MaskedPhone) ? "stale_or_invalid_mask"
                    : "";
                if (reason != "")
                {
                    results.Add((null, item.EventId, item.PayloadHash, item.Version, "rejected", reason));
                    continue;
                }
                if (stored != null && stored.Event.Version == item.Version && stored.Event.PayloadHash == item.PayloadHash)
                {
                    results.Add((stored, item.EventId, item.PayloadHash, item.Version, "duplicate", ""));
                    continue;
                }
                if (stored != null && stored.Event.Version >= item.Version)
                {
                    results.Add((null, item.EventId, item.PayloadHash, item.Version, "conflict", "version_conflict"));
                    continue;
                }
                if (stored == null)
                {
                    stored = new LeadRecord { OrderId = team.NextOrderId++, UserId = me.Id };
                    team.Records.Add(stored);
                }
                stored.Event = item;
                stored.ReceivedUtc = now;
                results.Add((stored, item.EventId, item.PayloadHash, item.Version, "accepted", ""));
            }
            Decide(team);
            return Ok(new
            {
                batchId = batch.BatchId,
                items = results.Select(x => x.Record is { } record
                    ? Receipt(record, x.Status)
                    : new { eventId = x.EventId, payloadHash = x.Hash, status = x.Status, reason = x.Reason, version = x.Version, decisionVersion = 0L } as object).ToList(),
            });
        });

        Lead<LeadManifestRequestData>(app, store, "manifest", false, (r, me, team, d) =>
        {
            var all = team.Records.Where(x => x.UserId == me.Id && x.Event.ProducerId == r.ProducerId)
                .Where(x => x.Event.Sequence >= r.FromSequence && x.Event.Sequence <= r.ToSequence)
                .OrderBy(x => x.Event.Sequence).ToList();
            var page = all.Where(x => x.Event.Sequence > r.AfterSequence).Take(Math.Clamp(r.PageSize, 1, 500)).Select(Entry).ToList();
            return Ok(new
            {
                producerId = r.ProducerId, fromSequence = r.FromSequence, toSequence = r.ToSequence,
                nextSequence = page.Count > 0 ? page[^1].Sequence : r.AfterSequence, totalCount = all.Count,
                digest = ManifestDigest(page), partitionDigest = ManifestDigest(all.Select(Entry)), items = page,
            });
        });

        Lead<LeadQueryData>(app, store, "details", false, (q, me, team, d) =>
        {
            var names = Members(d, team.MainUserId).ToDictionary(u => u.Id, u => u.Name);
            var snapshot = q.SnapshotId > 0 ? q.SnapshotId : team.NextOrderId - 1;
            var rows = team.Records
                .Where(x => x.OrderId <= snapshot && !x.Hidden && x.Event.Epoch == team.Epoch && (!me.IsChild || x.UserId == me.Id))
                .Select(x => Detail(team, x, names))
                .Where(x => Matches(x, q))
                .OrderByDescending(x => x.Record.Event.OccurredUtc).ThenByDescending(x => x.Record.OrderId).ToList();
            var size = Math.Clamp(q.PageSize, 1, 200);
            var page = Math.Max(1, q.Page);
            return Ok(new
            {
                items = rows.Skip((page - 1) * size).Take(size).Select(x => x.Json).ToList(),
                totalCount = rows.Count,
                nextCursor = page * size < rows.Count ? (page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                newFans = rows.Count(x => x.Record.FanType is "new" or "default_new"),
                defaultNewFans = rows.Count(x => x.Record.FanType == "default_new"),
                defaultNewContacts = rows.Count(x => x.Record.NewContact && x.Record.FanType == "default_new"),
                existingFans = rows.Count(x => x.Record.FanType == "existing"),
                pendingFans = rows.Count(x => x.Record.FanType == "pending"),
                newContacts = rows.Count(x => x.Record.NewContact),
                activityContacts = rows.Count(x => x.Record.NewActivityContact),
                pendingSync = 0, syncIssues = 0, snapshotId = snapshot, page, pageSize = size,
            });
        });

        Lead<LeadAnalysisRequestData>(app, store, "analysis", false, (r, me, team, d) =>
        {
            var names = Members(d, team.MainUserId).ToDictionary(u => u.Id, u => u.Name);
            var rows = team.Records.Where(x => x.Event.Epoch == team.Epoch && (me.IsChild ? x.UserId == me.Id : r.UserIds.Count == 0 || r.UserIds.Contains(x.UserId)))
                .Where(x => (r.FromUtc is not { } from || x.Event.OccurredUtc >= from) && (r.ToUtc is not { } to || x.Event.OccurredUtc < to))
                .Where(x => r.Platforms.Contains(x.Event.Platform)).ToList();
            var hits = rows.Where(x => x.NewActivityContact).ToList();
            var newContacts = rows.Count(x => x.NewContact);
            var hitNew = hits.Count(x => x.FanType is "new" or "default_new");
            var activities = team.Activities.Where(a => a.Enabled && (r.FromUtc is not { } f || a.EndUtc > f) && (r.ToUtc is not { } t || a.StartUtc < t))
                .Where(a => !me.IsChild || Includes(a, me.Id, team.MainUserId)).ToList();
            decimal Percent(long part, long whole) => whole == 0 ? 0m : Math.Round(part * 100m / whole, 1);
            return Ok(new
            {
                newContacts,
                defaultNewContacts = rows.Count(x => x.NewContact && x.FanType == "default_new"),
                keywordContacts = hitNew,
                keywordHits = hits.Count,
                runningActivities = activities.Count,
                hitRate = Percent(hitNew, hits.Count),
                asOfUtc = DateTime.UtcNow,
                isChild = me.IsChild,
                activities = activities.Select(a =>
                {
                    var mine = hits.Where(x => x.Event.ActivityId == a.ActivityId).ToList();
                    return new
                    {
                        activityId = a.ActivityId, name = a.Name, keyword = string.Join("、", a.Rules.Select(rule => rule.Keyword)),
                        count = (long)mine.Count(x => x.FanType is "new" or "default_new"), keywordHits = (long)mine.Count,
                        percent = Percent(mine.Count, hits.Count), isOrganic = a.Rules.Count == 0,
                    };
                }).ToList(),
                members = Members(d, team.MainUserId).Where(u => !me.IsChild && (r.UserIds.Count == 0 || r.UserIds.Contains(u.Id))).Select(u =>
                {
                    var count = rows.Count(x => x.UserId == u.Id && x.NewContact);
                    return new { userId = u.Id, name = u.Name, count = (long)count, percent = Percent(count, newContacts) };
                }).ToList(),
            });
        });

        Lead<LeadDeleteRequestData>(app, store, "delete", true, (r, me, team, d) =>
        {
            var hidden = team.Records.Where(x => !x.Hidden && (!me.IsChild || x.UserId == me.Id)
                    && (r.ReceiptIds.Contains(x.OrderId) || r.EventIds.Contains(x.Event.EventId))).ToList();
            foreach (var record in hidden)
            {
                record.Hidden = true;
                record.DecisionVersion++;
            }
            return Ok(new { deletedEventIds = hidden.Select(x => x.Event.EventId).ToList() });
        });

        Lead<LeadReplyLeaseRequestData>(app, store, "reply-lease", true, (r, me, team, d) =>
        {
            var now = DateTime.UtcNow;
            team.Leases.RemoveAll(x => x.ExpiresUtc <= now);
            if (r.Platform is not ("whatsapp" or "telegram") || S(r.SelfFingerprint) == "" || S(r.DeviceId) == "")
                return Ok(new { acquired = false, leaseToken = "", expiresUtc = now });
            var lease = team.Leases.FirstOrDefault(x => x.Platform == r.Platform && x.SelfFingerprint == r.SelfFingerprint);
            var mine = lease != null && lease.DeviceId == r.DeviceId && lease.UserId == me.Id && lease.Token == r.LeaseToken;
            if (r.Release)
            {
                if (mine) team.Leases.Remove(lease!);
                return Ok(new { acquired = false, leaseToken = "", expiresUtc = now });
            }
            if (lease != null && !mine) return Ok(new { acquired = false, leaseToken = "", expiresUtc = lease.ExpiresUtc });
            if (lease == null)
                team.Leases.Add(lease = new LeadLease { Platform = r.Platform, SelfFingerprint = r.SelfFingerprint, DeviceId = r.DeviceId, UserId = me.Id, Token = Guid.NewGuid().ToString("N") });
            lease.ExpiresUtc = now + LeadLeaseLifetime;
            return Ok(new { acquired = true, leaseToken = lease.Token, expiresUtc = lease.ExpiresUtc });
        });

        Lead<LeadFriendSnapshotRequestData>(app, store, "friend-snapshot", true, (r, me, team, d) =>
        {
            if (r.Epoch != team.Epoch) return Ok(new { accepted = false, reason = "epoch_mismatch", observedUtc = r.ObservedUtc });
            if (r.Platform is not ("whatsapp" or "telegram") || S(r.TeamSelfFingerprint) == "" || r.TeamKeyVersion != team.TeamKeyVersion)
                return Ok(new { accepted = false, reason = "invalid_snapshot", observedUtc = r.ObservedUtc });
            var list = team.FriendLists.FirstOrDefault(x => x.UserId == me.Id && x.Epoch == team.Epoch && x.Platform == r.Platform && x.TeamSelfFingerprint == r.TeamSelfFingerprint);
            var baseline = list == null;
            if (list == null) team.FriendLists.Add(list = new LeadFriendList { UserId = me.Id, Epoch = team.Epoch, Platform = r.Platform, TeamSelfFingerprint = r.TeamSelfFingerprint });
            var added = baseline ? new Dictionary<string, string>() : r.Contacts.Distinct().Where(c => !list.Contacts.Contains(c)).ToDictionary(c => c, _ => Guid.NewGuid().ToString("N"));
            // 不完整的快照只追加好友，不移除
            list.Contacts = r.Complete ? r.Contacts.Distinct().ToList() : list.Contacts.Union(r.Contacts).ToList();
            list.ObservedUtc = r.ObservedUtc;
            return Ok(new { accepted = true, baselineCreated = baseline, observedUtc = r.ObservedUtc, addedEvidenceIds = added, reason = "" });
        });

        Lead<LeadTestResetRequestData>(app, store, "test-reset", true, (r, me, team, d) =>
        {
            if (me.IsChild) return Refuse(403, "子账号无权重置测试轮次!");
            if (r.Confirmation != LeadResetConfirmation) return Refuse(400, "确认文字不正确!");
            if (r.ExpectedEpoch != team.Epoch) return Refuse(409, "测试轮次已变化，请刷新后重试!");
            var now = DateTime.UtcNow;
            team.Epoch++;
            team.EpochFromUtc = now;
            team.Leases.Clear();
            return Ok(new
            {
                epoch = team.Epoch, resetUtc = now, fromUtc = now, replayActivityHistory = false,
                summary = $"已开始第 {team.Epoch} 轮测试，此前记录已归档。",
            });
        });

        // 本服务不保存旧版（v1）进粉数据，旧数据核对无事可做
        Lead<JsonElement>(app, store, "legacy-review/all", false, (_, me, team, d) => me.IsChild
            ? Refuse(403, "子账号无权核对旧数据!")
            : Ok(new { epoch = team.Epoch, skipped = true, summary = "没有需要核对的旧数据。" }));
    }

    // ---------------- plumbing ----------------

    private static IResult Ok(object value) => Results.Json(value, LeadJson);

    private static IResult Refuse(int status, string message) =>
        Results.Json(new { success = false, code = status, type = "error", message }, LeadJson, statusCode: status);

    /// <summary>A lead route: the caller's token, the team of the caller's main account (created on first use).</summary>
    private static void Lead<T>(WebApplication app, ServerStore store, string route, bool writes,
        Func<T, UserRecord, LeadTeam, ServerData, IResult> handler) =>
        app.MapPost("/lead/" + route, async (HttpContext ctx) =>
        {
            T request;
            try { request = (await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, LeadJson))!; }
            catch (JsonException) { return Refuse(400, "请求数据格式不正确!"); }
            if (request == null) return Refuse(400, "请求数据格式不正确!");
            var token = BearerToken(ctx);
            IResult Run(ServerData d)
            {
                if (Caller(d, token) is not { } me) return Refuse(401, ExpiredMessage);
                var root = ServerStore.Root(d, me)!;
                if (!d.LeadTeams.TryGetValue(root.Id, out var team))
                {
                    if (!writes) return handler(request, me, new LeadTeam { MainUserId = root.Id, TeamKey = NewKey() }, d);
                    d.LeadTeams[root.Id] = team = new LeadTeam { MainUserId = root.Id, TeamKey = NewKey() };
                }
                return handler(request, me, team, d);
            }
            return writes ? store.Write(Run) : store.Read(Run);
        });

    private static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static IEnumerable<UserRecord> Members(ServerData d, string mainUserId) =>
        d.Users.Where(u => u.Id == mainUserId || u.ParentId == mainUserId);

    private static object Configuration(ServerData d, UserRecord me, LeadTeam team)
    {
        var now = DateTime.UtcNow;
        var settings = team.Settings;
        return new
        {
            epoch = team.Epoch, epochFromUtc = team.EpochFromUtc,
            supportsHistoryReplayReset = false, supportsLocalFanType = true, supportsChatHistoryPolicy = true,
            legacyReconciliationRequired = false,
            userId = me.Id, mainUserId = team.MainUserId, isChild = me.IsChild,
            settings = SettingsJson(settings, now),
            settingsHistory = team.SettingsHistory.Select(s => SettingsJson(s, now)).ToList(),
            activities = team.Activities.Select(a => WithCount(team, a)).ToList(),
            activityHistory = team.ActivityHistory,
            members = Members(d, team.MainUserId).Where(u => !me.IsChild || u.Id == me.Id)
                .Select(u => new { userId = u.Id, name = u.Name }).ToList(),
        };
    }

    private static object SettingsJson(LeadSettingsData s, DateTime now) => new
    {
        s.Version, s.Enabled, s.WhatsAppEnabled, s.TelegramEnabled, s.PhonePrefixVisible, s.PhoneSuffixVisible,
        s.TelegramPrefixVisible, s.TelegramSuffixVisible, s.ShortIdentifierFallback, s.ShowCountryCode, s.TelegramDisplayMode,
        s.EffectiveFromUtc, s.EffectiveToUtc, serverUtc = now, cacheExpiresUtc = s.Version > 0 ? now + LeadCacheLifetime : default,
    };

    /// <summary>The campaign with its current count: the initial count plus the customers it counted in this epoch.</summary>
    private static LeadActivityData WithCount(LeadTeam team, LeadActivityData a)
    {
        var copy = JsonSerializer.Deserialize<LeadActivityData>(JsonSerializer.Serialize(a, LeadJson), LeadJson)!;
        copy.CurrentLeadCount = a.InitialLeadCount + team.Records.LongCount(x => x.Event.Epoch == team.Epoch
            && x.Event.ActivityId == a.ActivityId && x.ActivityValidity == "valid" && x.NewActivityContact);
        return copy;
    }

    private static void Archive(LeadTeam team, LeadActivityData activity, DateTime now)
    {
        var from = team.ActivityHistory.Where(h => h.Activity.ActivityId == activity.ActivityId).Select(h => h.EffectiveToUtc ?? now).DefaultIfEmpty(activity.StartUtc).Max();
        team.ActivityHistory.Add(new LeadActivityHistoryData { Activity = activity, EffectiveFromUtc = from, EffectiveToUtc = now });
    }

    private static bool Includes(LeadActivityData a, string userId, string mainUserId) =>
        userId == mainUserId
            ? !(a.ExcludeMainAccount ?? (a.AssignedUserIds.Count > 0 && !a.AssignedUserIds.Contains(mainUserId)))
            : a.AssignedUserIds.Count == 0 || a.AssignedUserIds.Contains(userId);

    /// <summary>Whether the counter was on for the platform when the message occurred (current settings or an earlier version).</summary>
    private static bool CountedAt(LeadTeam team, string platform, DateTime occurred) =>
        team.SettingsHistory.Append(team.Settings).Any(s => s.Version > 0 && s.Enabled
            && (platform == "whatsapp" ? s.WhatsAppEnabled : s.TelegramEnabled)
            && s.EffectiveFromUtc <= occurred && (s.EffectiveToUtc is not { } to || occurred < to));

    private static LeadActivityData? ActivityAt(LeadTeam team, string activityId, long version) =>
        team.Activities.FirstOrDefault(a => a.ActivityId == activityId && a.Version == version)
        ?? team.ActivityHistory.Select(h => h.Activity).LastOrDefault(a => a.ActivityId == activityId && a.Version == version)
        ?? team.Activities.FirstOrDefault(a => a.ActivityId == activityId);

    /// <summary>The fan type of a record from its chat history evidence (LeadChatPolicy) or the member's own classification.</summary>
    private static string FanType(LeadEventData e)
    {
        if (e.ChatPolicyVersion != 1) return e.LocalFanType is "new" or "existing" ? e.LocalFanType : "new";
        var type = !e.HistoryReliable || e.HistoryMessageCount < 1 ? "pending"
            : e.HistoryHasOutgoing || (e.RuleId.Length == 0 && e.HistoryMessageCount >= 10) ? "existing" : "new";
        return type == "pending" && e.ActivityId.Length > 0 && e.RuleId.Length > 0 ? "default_new" : type;
    }

    /// <summary>
    /// Team decisions over every record, earliest message first: the first record of a customer on a receiving account is
    /// the team's new contact; the first qualifying record of that customer for a campaign counts for the campaign.
    /// A record whose decision changes gets a new decision version, so members pick it up through the manifest.
    /// </summary>
    private static void Decide(LeadTeam team)
    {
        var contacts = new Dictionary<string, LeadRecord>();
        var claims = new Dictionary<string, LeadRecord>();
        foreach (var x in team.Records.OrderBy(x => x.Event.OccurredUtc).ThenBy(x => x.OrderId))
        {
            var e = x.Event;
            var before = (x.FanType, x.NewContactValidity, x.NewContactReason, x.NewContactWinnerEventId, x.ActivityValidity, x.ActivityReason, x.ActivityWinnerEventId);
            var pair = string.Join("|", e.Epoch, e.Platform,
                e.TeamSelfFingerprint.Length > 0 ? e.TeamSelfFingerprint : x.UserId + ":" + e.SelfFingerprint,
                e.TeamContactFingerprint.Length > 0 ? e.TeamContactFingerprint : x.UserId + ":" + e.ContactFingerprint);
            x.FanType = FanType(e);
            x.NewContact = x.NewActivityContact = false;
            x.NewContactWinnerEventId = x.NewContactWinnerUserId = x.ActivityWinnerEventId = x.ActivityWinnerUserId = "";
            var counted = CountedAt(team, e.Platform, e.OccurredUtc);
            if (!counted) (x.NewContactValidity, x.NewContactReason) = ("excluded", "counter_not_enabled_at_event");
            else if (x.FanType == "existing") (x.NewContactValidity, x.NewContactReason) = ("existing", e.ChatPolicyVersion == 1 ? "chat_history_existing" : "existing_friend");
            else if (x.FanType == "pending") (x.NewContactValidity, x.NewContactReason) = ("pending", "chat_history_pending");
            else if (contacts.TryGetValue(pair, out var first))
            {
                (x.NewContactValidity, x.NewContactReason) = ("duplicate", "team_duplicate");
                (x.NewContactWinnerEventId, x.NewContactWinnerUserId) = (first.Event.EventId, first.UserId);
            }
            else
            {
                contacts[pair] = x;
                (x.NewContactValidity, x.NewContactReason, x.NewContact) = ("valid", x.FanType == "default_new" ? "chat_history_default_new" : "first_team_contact", true);
                (x.NewContactWinnerEventId, x.NewContactWinnerUserId) = (e.EventId, x.UserId);
            }
            var activity = e.ActivityId.Length == 0 ? null : ActivityAt(team, e.ActivityId, e.ActivityVersion);
            if (activity == null) (x.ActivityValidity, x.ActivityReason) = ("not_matched", "no_activity_match");
            else if (!counted) (x.ActivityValidity, x.ActivityReason) = ("excluded", "counter_not_enabled_at_event");
            else if (!Includes(activity, x.UserId, team.MainUserId))
                (x.ActivityValidity, x.ActivityReason) = ("excluded", x.UserId == team.MainUserId ? "main_account_excluded" : "activity_member_excluded");
            else if (e.RuleId.Length == 0 && x.FanType is not ("new" or "default_new"))
                (x.ActivityValidity, x.ActivityReason) = ("not_matched", x.FanType == "pending" ? "chat_history_pending" : "existing_friend_not_organic");
            else if (claims.TryGetValue(e.ActivityId + "|" + pair, out var winner))
            {
                (x.ActivityValidity, x.ActivityReason) = ("duplicate", "team_duplicate");
                (x.ActivityWinnerEventId, x.ActivityWinnerUserId) = (winner.Event.EventId, winner.UserId);
            }
            else
            {
                claims[e.ActivityId + "|" + pair] = x;
                (x.ActivityValidity, x.ActivityReason, x.NewActivityContact) = ("valid", e.RuleId.Length > 0 ? "keyword_hit" : "chat_history_new", true);
                (x.ActivityWinnerEventId, x.ActivityWinnerUserId) = (e.EventId, x.UserId);
            }
            x.DecisionReason = x.ActivityValidity == "valid" ? x.ActivityReason : x.NewContactReason;
            if (x.DecisionVersion == 0 || before != (x.FanType, x.NewContactValidity, x.NewContactReason, x.NewContactWinnerEventId, x.ActivityValidity, x.ActivityReason, x.ActivityWinnerEventId))
            {
                x.DecisionVersion++;
                x.ConfirmedUtc = DateTime.UtcNow;
            }
        }
    }

    private static object Receipt(LeadRecord x, string status) => new
    {
        eventId = x.Event.EventId, payloadHash = x.Event.PayloadHash, status, reason = "", fanType = x.FanType, teamHidden = x.Hidden,
        version = x.Event.Version, decisionVersion = x.DecisionVersion, activityValidity = x.ActivityValidity, newContactValidity = x.NewContactValidity,
        activityReason = x.ActivityReason, newContactReason = x.NewContactReason, decisionReason = x.DecisionReason,
        activityWinnerEventId = x.ActivityWinnerEventId, activityWinnerUserId = x.ActivityWinnerUserId,
        newContactWinnerEventId = x.NewContactWinnerEventId, newContactWinnerUserId = x.NewContactWinnerUserId,
        newContact = x.NewContact, newActivityContact = x.NewActivityContact, confirmedUtc = x.ConfirmedUtc,
    };

    private static LeadManifestEntryData Entry(LeadRecord x) => new()
    {
        Sequence = x.Event.Sequence, EventId = x.Event.EventId, PayloadHash = x.Event.PayloadHash, Status = "accepted", Version = x.Event.Version,
        FanType = x.FanType, TeamHidden = x.Hidden, DecisionVersion = x.DecisionVersion, ActivityValidity = x.ActivityValidity,
        NewContactValidity = x.NewContactValidity, ActivityWinnerEventId = x.ActivityWinnerEventId, NewContactWinnerEventId = x.NewContactWinnerEventId,
    };

    /// <summary>The client's LeadWire.ManifestDigest: SHA-256 over one line per entry in sequence order.</summary>
    private static string ManifestDigest(IEnumerable<LeadManifestEntryData> entries) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        string.Join("\n", entries.OrderBy(x => x.Sequence).Select(x =>
            $"{x.Sequence}|{x.EventId}|{x.Version}|{x.PayloadHash}|{x.Status}"
            + (x.DecisionVersion > 0 ? $"|{x.DecisionVersion}|{x.ActivityValidity}|{x.NewContactValidity}|{x.ActivityWinnerEventId}|{x.NewContactWinnerEventId}" : "")
            + (x.TeamHidden || x.FanType is "new" or "existing" ? $"|visibility-v1|{x.TeamHidden}|{x.FanType}" : "")))))).ToLowerInvariant();

    [GeneratedRegex(@"\A\+?[0-9]{0,9}\*{4,20}[0-9]{0,9}\z")] private static partial Regex PhoneMaskRx();

    /// <summary>Uploads carry masked numbers only: a bounded run of stars between at most 9 visible digits on each side.</summary>
    private static bool ValidPhoneMask(string value) => value == "" || PhoneMaskRx().IsMatch(value) && value.Count(char.IsAsciiDigit) <= 18;

    private sealed record DetailRow(LeadRecord Record, string UserName, string SelfName, string ActivityName, string Keyword, object Json);

    private static DetailRow Detail(LeadTeam team, LeadRecord x, Dictionary<string, string> names)
    {
        var e = x.Event;
        var activity = e.ActivityId.Length == 0 ? null : ActivityAt(team, e.ActivityId, e.ActivityVersion);
        var ids = e.MatchedRuleIds.Count > 0 ? e.MatchedRuleIds : [e.RuleId];
        var keyword = activity == null ? "" : string.Join("、", ids.Select(id => activity.Rules.FirstOrDefault(r => r.RuleId == id)?.Keyword ?? "")
            .Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        var self = e.AccountDisplayName.Length > 0 ? e.AccountDisplayName : e.MaskedSelfName.Length > 0 ? e.MaskedSelfName
            : (e.Platform == "whatsapp" ? "WA-" : "TG-") + (e.SelfFingerprint.Length <= 12 ? e.SelfFingerprint : e.SelfFingerprint[..12]).ToUpperInvariant();
        var user = names.GetValueOrDefault(x.UserId, x.UserId);
        return new DetailRow(x, user, self, activity?.Name ?? "", keyword, new
        {
            eventId = e.EventId, userId = x.UserId, userDisplayName = user, selfDisplayName = self, activityName = activity?.Name ?? "", keyword,
            fanType = x.FanType, newContact = x.NewContact, newActivityContact = x.NewActivityContact, teamHidden = x.Hidden,
            observationCount = 1, lastOccurredUtc = e.OccurredUtc, decisionVersion = x.DecisionVersion,
            activityValidity = x.ActivityValidity, newContactValidity = x.NewContactValidity, activityReason = x.ActivityReason,
            newContactReason = x.NewContactReason, decisionReason = x.DecisionReason,
            activityWinnerEventId = x.ActivityWinnerEventId, activityWinnerUserId = x.ActivityWinnerUserId,
            newContactWinnerEventId = x.NewContactWinnerEventId, newContactWinnerUserId = x.NewContactWinnerUserId,
            orderId = x.OrderId, syncState = "confirmed", @event = e,
        });
    }

    /// <summary>The client's LeadDetailFilters.Matches, on the server's rows.</summary>
    private static bool Matches(DetailRow row, LeadQueryData q)
    {
        var x = row.Record; var e = x.Event;
        var keyword = S(q.Keyword);
        return (!q.MatchedActivityOnly || e.ActivityId.Length > 0)
            && (q.FanTypeFilter.Length == 0 || (q.FanTypeFilter == "new" ? x.FanType is "new" or "default_new" : x.FanType == q.FanTypeFilter))
            && (q.ActivityValidityFilter.Length == 0 || x.ActivityValidity == q.ActivityValidityFilter)
            && (q.NewContactValidityFilter.Length == 0 || x.NewContactValidity == q.NewContactValidityFilter)
            && (q.Platforms is null ? q.Platform.Length == 0 || e.Platform == q.Platform : q.Platforms.Contains(e.Platform))
            && (q.ActivityIds is null ? q.ActivityId.Length == 0 || e.ActivityId == q.ActivityId : q.ActivityIds.Count == 0 || q.ActivityIds.Contains(e.ActivityId))
            && (q.UserIds is null ? q.UserId.Length == 0 || x.UserId == q.UserId : q.UserIds.Count == 0 || q.UserIds.Contains(x.UserId))
            && (q.EventIds is null || q.EventIds.Contains(e.EventId))
            && (q.SelfFingerprint.Length == 0 || e.SelfFingerprint == q.SelfFingerprint)
            && (q.FromUtc is not { } from || e.OccurredUtc >= from) && (q.ToUtc is not { } to || e.OccurredUtc < to)
            && (keyword == "" || new[] { row.UserName, row.SelfName, e.MaskedPhone, e.MaskedName, row.ActivityName, row.Keyword }
                .Any(f => f.Contains(keyword, StringComparison.OrdinalIgnoreCase)));
    }
}

// ---------------- the lead data a team keeps (ServerData.LeadTeams, key = main account id) ----------------

public sealed class LeadTeam
{
    public string MainUserId { get; set; } = "";
    /// <summary>Test epoch (测试轮次); a reset starts a new one and archives the records of the old one.</summary>
    public long Epoch { get; set; } = 1;
    public DateTime? EpochFromUtc { get; set; }
    public LeadSettingsData Settings { get; set; } = new();
    public List<LeadSettingsData> SettingsHistory { get; set; } = [];
    public List<LeadActivityData> Activities { get; set; } = [];
    public List<LeadActivityHistoryData> ActivityHistory { get; set; } = [];
    /// <summary>Key of the team fingerprints (same customer on the same account gives the same fingerprint for every member).</summary>
    public string TeamKey { get; set; } = "";
    public int TeamKeyVersion { get; set; } = 1;
    /// <summary>Each member's personal fingerprint key, by user id.</summary>
    public Dictionary<string, string> UserKeys { get; set; } = [];
    public long NextOrderId { get; set; } = 1;
    public List<LeadRecord> Records { get; set; } = [];
    public List<LeadLease> Leases { get; set; } = [];
    public List<LeadFriendList> FriendLists { get; set; } = [];
}

public sealed class LeadSettingsData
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
}

public sealed class LeadActivityData
{
    public long Version { get; set; }
    public bool Deleted { get; set; }
    public string ActivityId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Note { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public int PlannedLeadCount { get; set; }
    public int InitialLeadCount { get; set; }
    public long CurrentLeadCount { get; set; }
    public bool WhatsAppEnabled { get; set; } = true;
    public bool TelegramEnabled { get; set; } = true;
    public bool? ExcludeMainAccount { get; set; }
    public List<LeadRuleData> Rules { get; set; } = [];
    public List<string> AssignedUserIds { get; set; } = [];
}

public sealed class LeadRuleData
{
    public string RuleId { get; set; } = "";
    public string Keyword { get; set; } = "";
    public string Platform { get; set; } = "";
    public string SelfFingerprint { get; set; } = "";
}

public sealed class LeadActivityHistoryData
{
    public LeadActivityData Activity { get; set; } = new();
    public DateTime EffectiveFromUtc { get; set; }
    public DateTime? EffectiveToUtc { get; set; }
}

/// <summary>An uploaded record as the member sent it (fields the server reads, the rest kept as sent) and the team's decision.</summary>
public sealed class LeadRecord
{
    /// <summary>Receipt id (the client's OrderId, used to hide a record).</summary>
    public long OrderId { get; set; }
    public string UserId { get; set; } = "";
    public LeadEventData Event { get; set; } = new();
    public DateTime ReceivedUtc { get; set; }
    public bool Hidden { get; set; }
    public string FanType { get; set; } = "pending";
    public bool NewContact { get; set; }
    public bool NewActivityContact { get; set; }
    public long DecisionVersion { get; set; }
    public string ActivityValidity { get; set; } = "pending";
    public string NewContactValidity { get; set; } = "pending";
    public string ActivityReason { get; set; } = "";
    public string NewContactReason { get; set; } = "";
    public string DecisionReason { get; set; } = "";
    public string ActivityWinnerEventId { get; set; } = "";
    public string ActivityWinnerUserId { get; set; } = "";
    public string NewContactWinnerEventId { get; set; } = "";
    public string NewContactWinnerUserId { get; set; } = "";
    public DateTime? ConfirmedUtc { get; set; }
}

public sealed class LeadEventData
{
    public long Epoch { get; set; } = 1;
    public string EventId { get; set; } = "";
    public string ProducerId { get; set; } = "";
    public long Sequence { get; set; }
    public long Version { get; set; } = 1;
    public string PayloadHash { get; set; } = "";
    public string Platform { get; set; } = "";
    public string SelfFingerprint { get; set; } = "";
    public string ContactFingerprint { get; set; } = "";
    public string TeamSelfFingerprint { get; set; } = "";
    public string TeamContactFingerprint { get; set; } = "";
    public string MaskedPhone { get; set; } = "";
    public string MaskedName { get; set; } = "";
    public string MaskedSelfName { get; set; } = "";
    public string AccountDisplayName { get; set; } = "";
    public long MaskSettingsVersion { get; set; }
    public string ActivityId { get; set; } = "";
    public long ActivityVersion { get; set; }
    public string RuleId { get; set; } = "";
    public List<string> MatchedRuleIds { get; set; } = [];
    public string LocalFanType { get; set; } = "";
    public int ChatPolicyVersion { get; set; }
    public int HistoryMessageCount { get; set; }
    public bool HistoryHasOutgoing { get; set; }
    public bool HistoryReliable { get; set; }
    public DateTime OccurredUtc { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement> Rest { get; set; } = [];
}

public sealed class LeadLease
{
    public string Platform { get; set; } = "";
    public string SelfFingerprint { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Token { get; set; } = "";
    public DateTime ExpiresUtc { get; set; }
}

public sealed class LeadFriendList
{
    public string UserId { get; set; } = "";
    public long Epoch { get; set; }
    public string Platform { get; set; } = "";
    public string TeamSelfFingerprint { get; set; } = "";
    public List<string> Contacts { get; set; } = [];
    public DateTime ObservedUtc { get; set; }
}

// ---------------- request bodies as the client sends them (ZenraTix.Shared/Leads/LeadModels.cs, Shared/Leads/LeadModels.cs) ----------------

internal sealed class LeadActivitySearchData
{
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public string TimeMode { get; set; } = "all";
    public List<string> Platforms { get; set; } = ["whatsapp", "telegram"];
    public string Keyword { get; set; } = "";
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 30;
}

internal sealed class LeadUploadBatchData
{
    public string BatchId { get; set; } = "";
    public List<LeadEventData> Items { get; set; } = [];
}

internal sealed class LeadManifestRequestData
{
    public string ProducerId { get; set; } = "";
    public long FromSequence { get; set; } = 1;
    public long ToSequence { get; set; } = long.MaxValue;
    public long AfterSequence { get; set; }
    public int PageSize { get; set; } = 200;
}

internal sealed class LeadManifestEntryData
{
    public long Sequence { get; set; }
    public string EventId { get; set; } = "";
    public string PayloadHash { get; set; } = "";
    public string Status { get; set; } = "";
    public long Version { get; set; }
    public string FanType { get; set; } = "pending";
    public bool TeamHidden { get; set; }
    public long DecisionVersion { get; set; }
    public string ActivityValidity { get; set; } = "";
    public string NewContactValidity { get; set; } = "";
    public string ActivityWinnerEventId { get; set; } = "";
    public string NewContactWinnerEventId { get; set; } = "";
}

internal sealed class LeadQueryData
{
    public List<string>? Platforms { get; set; }
    public List<string>? ActivityIds { get; set; }
    public List<string>? UserIds { get; set; }
    public List<string>? EventIds { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public string FanTypeFilter { get; set; } = "";
    public bool MatchedActivityOnly { get; set; }
    public string ActivityValidityFilter { get; set; } = "";
    public string NewContactValidityFilter { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Platform { get; set; } = "";
    public string SelfFingerprint { get; set; } = "";
    public string ActivityId { get; set; } = "";
    public string Keyword { get; set; } = "";
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 30;
    public long SnapshotId { get; set; }
}

internal sealed class LeadAnalysisRequestData
{
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public List<string> Platforms { get; set; } = ["whatsapp", "telegram"];
    public List<string> UserIds { get; set; } = [];
}

internal sealed class LeadDeleteRequestData
{
    public List<string> EventIds { get; set; } = [];
    public List<long> ReceiptIds { get; set; } = [];
}

internal sealed class LeadReplyLeaseRequestData
{
    public string Platform { get; set; } = "";
    public string SelfFingerprint { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string LeaseToken { get; set; } = "";
    public bool Release { get; set; }
}

internal sealed class LeadFriendSnapshotRequestData
{
    public string SnapshotId { get; set; } = "";
    public string Platform { get; set; } = "";
    public string TeamSelfFingerprint { get; set; } = "";
    public int TeamKeyVersion { get; set; }
    public long Epoch { get; set; } = 1;
    public List<string> Contacts { get; set; } = [];
    public bool Complete { get; set; }
    public DateTime ObservedUtc { get; set; }
}

internal sealed class LeadTestResetRequestData
{
    public string Confirmation { get; set; } = "";
    public long ExpectedEpoch { get; set; }
    public string Reason { get; set; } = "";
}
