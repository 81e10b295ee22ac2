/*
 * Records lead events parsed from JSON in a local table and forwards non-baseline ones to the
 * remote lead API in the background. trackLeadFromJson normalizes the payload into a
 * LeadTrackRequest, upserts it under a hashed id built from who, where and which fan, then starts
 * a fire-and-forget submit. That submit re-reads the stored row and sets sync status 2 only after
 * the remote call reports success. Every database path first awaits ensureTableAsync, which
 * creates the table and indexes at most once per process. getLocalCountAsync tallies rows flagged
 * as counted, and that flag is fixed when a row is first inserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ZenraTix.Models.Api.Lead;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Lead {
    internal class LeadEventHelper {
        /// <summary>
        /// Static, so every helper instance shares one gate and the CREATE statements run in only
        /// one caller at a time.
        /// </summary>
        private static readonly SemaphoreSlim TableLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only after all four statements succeed; if one throws it stays false, and the next
        /// caller tries again.
        /// </summary>
        private static bool _tableReady = false;
        private LeadApi _api;

        /// <summary>
        /// Created on first use per helper instance and reused for every later submit from that
        /// instance.
        /// </summary>
        private LeadApi getLeadApi() {
            if (_api == null)
                _api = new LeadApi();
            return _api;
        }

        private static async Task ensureTableAsync() {
            // Fast path: once the table exists, callers skip the lock entirely.
            if (_tableReady)
                return;

            await TableLock.WaitAsync().ConfigureAwait(false);
            try {
                // Checked again under the lock because another caller may have finished creation
                // while this one was waiting.
                if (_tableReady)
                    return;

                using (LeadEventContext context = new LeadEventContext()) {
                    // Event and timestamp columns have no default, so every insert must supply
                    // them; the other columns fall back to empty text or 0.
                    await context.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS tbl_leadevent (
    leadevent_id TEXT NOT NULL PRIMARY KEY,
    leadevent_mainuid TEXT NOT NULL DEFAULT '',
    leadevent_uid TEXT NOT NULL DEFAULT '',
    leadevent_accountid TEXT NOT NULL DEFAULT '',
    leadevent_chatid TEXT NOT NULL DEFAULT '',
    leadevent_chattitle TEXT NOT NULL DEFAULT '',
    leadevent_platform TEXT NOT NULL DEFAULT '',
    leadevent_fankey TEXT NOT NULL DEFAULT '',
    leadevent_fanname TEXT NOT NULL DEFAULT '',
    leadevent_fanphone TEXT NOT NULL DEFAULT '',
    leadevent_fanusername TEXT NOT NULL DEFAULT '',
    leadevent_eventtype TEXT NOT NULL DEFAULT '',
    leadevent_source TEXT NOT NULL DEFAULT '',
    leadevent_clienteventid TEXT NOT NULL DEFAULT '',
    leadevent_isgroup INTEGER NOT NULL DEFAULT 0,
    leadevent_isbaseline INTEGER NOT NULL DEFAULT 0,
    leadevent_iscounted INTEGER NOT NULL DEFAULT 0,
    leadevent_syncstatus INTEGER NOT NULL DEFAULT 0,
    leadevent_rawjson TEXT NOT NULL DEFAULT '',
    leadevent_eventtime TEXT NOT NULL,
    leadevent_createtime TEXT NOT NULL,
    leadevent_updatetime TEXT NOT NULL
);").ConfigureAwait(false);
                    // Each index pairs user, chat or sync status with event time.
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS idx_leadevent_uid_time ON tbl_leadevent(leadevent_uid, leadevent_eventtime);").ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS idx_leadevent_chat_time ON tbl_leadevent(leadevent_chatid, leadevent_eventtime);").ConfigureAwait(false);
                    await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS idx_leadevent_sync ON tbl_leadevent(leadevent_syncstatus, leadevent_eventtime);").ConfigureAwait(false);
                    _tableReady = true;
                }
            } finally {
                // Released in finally so a failed CREATE cannot leave later callers blocked
                // forever.
                TableLock.Release();
            }
        }

        /// <summary>
        /// Never throws: empty or unparsable JSON, missing required fields and exceptions all come
        /// back as success=false with a message. The background submit is not awaited, so its
        /// outcome never reaches the response.
        /// </summary>
        public async Task<LeadTrackResponse> trackLeadFromJson(LeadTrackRequest baseRequest, string leadJson) {
            LeadTrackResponse response = new LeadTrackResponse();
            try {
                if (string.IsNullOrWhiteSpace(leadJson)) {
                    response.message = "进粉事件为空";
                    return response;
                }

                // A JSON literal null yields null here; malformed JSON throws instead and lands in
                // the catch below.
                LeadTrackPayload payload = JsonConvert.DeserializeObject<LeadTrackPayload>(leadJson);
                if (payload == null) {
                    response.message = "进粉事件格式错误";
                    return response;
                }

                LeadTrackRequest request = buildRequest(baseRequest, payload, leadJson);
                response = await saveLocalAsync(request).ConfigureAwait(false);

                // Baseline events stay local only; saveLocalAsync already stores them with sync
                // status 2.
                if (response.success && request.isbaseline == 0) {
                    // Only the id is passed, so the task sends whatever the row holds when it
                    // runs; its errors are logged inside submitRemoteAsync.
                    _ = Task.Run(async () => await submitRemoteAsync(request.leadid).ConfigureAwait(false));
                }
            } catch (Exception e) {
                QiLog.error(e, "trackLeadFromJson() is error!");
                response.success = false;
                response.message = "进粉事件处理失败";
            }

            return response;
        }

        /// <summary>
        /// Counts only this user's rows with iscounted=1, grouped by chat. For example, two counted
        /// rows in chat A and one in chat B give total 3 and byChat {A:2, B:1}; no rows give 0 and
        /// an empty dictionary.
        /// </summary>
        public async Task<LeadLocalCountResponse> getLocalCountAsync(string userId) {
            await ensureTableAsync().ConfigureAwait(false);
            LeadLocalCountResponse response = new LeadLocalCountResponse();
            using (LeadEventContext context = new LeadEventContext()) {
                var rows = await context.tbl_leadevent
                    .AsNoTracking()
                    .Where(t => t.leadevent_uid == userId && t.leadevent_iscounted == 1)
                    .GroupBy(t => t.leadevent_chatid)
                    .Select(g => new { chatId = g.Key, count = g.Count() })
                    .ToListAsync()
                    .ConfigureAwait(false);

                response.total = rows.Sum(i => i.count);
                // Group keys are distinct, so ToDictionary cannot hit a duplicate key.
                response.byChat = rows.ToDictionary(i => i.chatId, i => i.count);
            }
            return response;
        }

        /// <summary>
        /// Upserts the row keyed by leadid. A repeated event for the same fan updates the existing
        /// row instead of adding one.
        /// </summary>
        private async Task<LeadTrackResponse> saveLocalAsync(LeadTrackRequest request) {
            LeadTrackResponse response = new LeadTrackResponse { success = false, leadid = request.leadid };
            // These fields were trimmed in buildRequest, so whitespace-only input arrives as empty
            // and is rejected here.
            if (string.IsNullOrWhiteSpace(request.userid) || string.IsNullOrWhiteSpace(request.chatid) || string.IsNullOrWhiteSpace(request.fankey)) {
                response.message = "进粉事件缺少必要字段";
                return response;
            }

            await ensureTableAsync().ConfigureAwait(false);
            using (LeadEventContext context = new LeadEventContext()) {
                LeadEventEntity entity = await context.tbl_leadevent.FindAsync(request.leadid).ConfigureAwait(false);
                bool isNew = entity == null;
                // Local time, matching the local-time eventtime that buildRequest produces.
                DateTime now = DateTime.Now;
                if (entity == null) {
                    // The create time is set only on insert and survives later updates.
                    entity = new LeadEventEntity {
                        leadevent_id = request.leadid,
                        leadevent_createtime = now
                    };
                    context.tbl_leadevent.Add(entity);
                }

                entity.leadevent_mainuid = request.mainuid;
                entity.leadevent_uid = request.userid;
                entity.leadevent_accountid = request.accountid;
                entity.leadevent_chatid = request.chatid;
                entity.leadevent_chattitle = request.chattitle;
                entity.leadevent_platform = request.platform;
                entity.leadevent_fankey = request.fankey;
                entity.leadevent_fanname = request.fanname;
                entity.leadevent_fanphone = request.fanphone;
                entity.leadevent_fanusername = request.fanusername;
                entity.leadevent_eventtype = request.eventtype;
                entity.leadevent_source = request.source;
                entity.leadevent_clienteventid = request.clienteventid;
                entity.leadevent_isgroup = request.isgroup;
                // The baseline flag is sticky: once a row is baseline, a later non-baseline event
                // for the same id cannot clear it.
                entity.leadevent_isbaseline = entity.leadevent_isbaseline == 1 ? 1 : request.isbaseline;
                // Counting is decided once at insert, so repeat events for the same fan never
                // change the local tally.
                entity.leadevent_iscounted = isNew ? request.iscounted : entity.leadevent_iscounted;
                entity.leadevent_rawjson = request.rawjson;
                entity.leadevent_eventtime = request.eventtime;
                entity.leadevent_updatetime = now;
                // Status 2 is final. Otherwise a baseline row goes straight to 2 and anything else
                // becomes 0, pending submit. A synced row that is re-tracked keeps 2, so the
                // submit started afterwards finds nothing to send.
                if (entity.leadevent_syncstatus != 2)
                    entity.leadevent_syncstatus = request.isbaseline == 1 ? 2 : 0;

                await context.SaveChangesAsync().ConfigureAwait(false);
                response.success = true;
                response.message = "ok";
                // A repeat of an existing lead reports 0 even when the stored row is counted, so
                // callers can add this value to a running total.
                response.counted = isNew ? entity.leadevent_iscounted : 0;
                return response;
            }
        }

        /// <summary>
        /// Exceptions are logged and swallowed. A failed remote response returns early and leaves
        /// the row at its current, non-2 status.
        /// </summary>
        private async Task submitRemoteAsync(string leadId) {
            try {
                await ensureTableAsync().ConfigureAwait(false);
                LeadTrackRequest request;
                using (LeadEventContext context = new LeadEventContext()) {
                    // Rows already at status 2 are skipped, so a lead is not sent again once it is
                    // marked synced.
                    LeadEventEntity entity = await context.tbl_leadevent
                        .AsNoTracking()
                        .FirstOrDefaultAsync(t => t.leadevent_id == leadId && t.leadevent_syncstatus != 2)
                        .ConfigureAwait(false);
                    if (entity == null)
                        return;

                    // Mapped before the context is disposed, so the remote call below holds no
                    // open database context.
                    request = toRequest(entity);
                }

                LeadTrackResponse response = await getLeadApi().trackLead(request).ConfigureAwait(false);
                if (!response.success)
                    return;

                using (LeadEventContext updateContext = new LeadEventContext()) {
                    // Fetched again in a fresh context because the first read was untracked and
                    // that context is already disposed.
                    LeadEventEntity entity = await updateContext.tbl_leadevent.FindAsync(leadId).ConfigureAwait(false);
                    if (entity != null) {
                        entity.leadevent_syncstatus = 2;
                        entity.leadevent_updatetime = DateTime.Now;
                        updateContext.tbl_leadevent.Update(entity);
                        await updateContext.SaveChangesAsync().ConfigureAwait(false);
                    }
                }
            } catch (Exception e) {
                QiLog.error(e, "submitRemoteAsync() is error!");
            }
        }

        /// <summary>
        /// Normalizes the payload and the caller's context into a request. Platform defaults to
        /// "whatsapp" and is lowercased. fankey is the first non-blank of fanKey, fanPhone,
        /// fanUsername and fanName: with fanKey blank and fanPhone " +123 ", fankey becomes "+123"
        /// after trimming.
        /// </summary>
        private static LeadTrackRequest buildRequest(LeadTrackRequest baseRequest, LeadTrackPayload payload, string rawJson) {
            string platform = clean(string.IsNullOrWhiteSpace(payload.platform) ? "whatsapp" : payload.platform, 30).ToLowerInvariant();
            string fanName = clean(payload.fanName, 256);
            string fankey = clean(firstNotEmpty(payload.fanKey, payload.fanPhone, payload.fanUsername, payload.fanName), 256);
            int isGroup = payload.isGroup == true ? 1 : 0;
            int isBaseline = payload.isBaseline == true ? 1 : 0;
            // Only one-to-one, non-baseline events count toward the local tally.
            int counted = isGroup == 0 && isBaseline == 0 ? 1 : 0;
            // A default DateTime is replaced by the current time. ToLocalTime treats values of
            // unspecified kind as UTC.
            DateTime eventTime = payload.eventTime == default ? DateTime.Now : payload.eventTime.ToLocalTime();

            // mainuid falls back to userid. eventtype defaults to "baseline" or "new_dialog"
            // depending on the baseline flag.
            LeadTrackRequest request = new LeadTrackRequest {
                userid = clean(baseRequest.userid, 64),
                mainuid = clean(string.IsNullOrWhiteSpace(baseRequest.mainuid) ? baseRequest.userid : baseRequest.mainuid, 64),
                accountid = clean(baseRequest.accountid, 64),
                chatid = clean(baseRequest.chatid, 64),
                chattitle = clean(baseRequest.chattitle, 128),
                platform = platform,
                fankey = fankey,
                fanname = fanName,
                fanphone = clean(payload.fanPhone, 64),
                fanusername = clean(payload.fanUsername, 128),
                eventtype = clean(string.IsNullOrWhiteSpace(payload.eventType) ? (isBaseline == 1 ? "baseline" : "new_dialog") : payload.eventType, 30),
                source = clean(string.IsNullOrWhiteSpace(payload.source) ? "wa_pane_side" : payload.source, 64),
                clienteventid = clean(payload.eventId, 96),
                isgroup = isGroup,
                isbaseline = isBaseline,
                iscounted = counted,
                rawjson = rawJson,
                eventtime = eventTime
            };
            // Computed after cleaning, so inputs that differ only in surrounding whitespace or
            // case map to the same row.
            request.leadid = buildLeadId(request);
            return request;
        }

        /// <summary>
        /// Rebuilds a request from a stored row for the remote call, carrying the stored id so
        /// local and remote records share it.
        /// </summary>
        private static LeadTrackRequest toRequest(LeadEventEntity entity) {
            return new LeadTrackRequest {
                leadid = entity.leadevent_id,
                userid = entity.leadevent_uid,
                mainuid = entity.leadevent_mainuid,
                accountid = entity.leadevent_accountid,
                chatid = entity.leadevent_chatid,
                chattitle = entity.leadevent_chattitle,
                platform = entity.leadevent_platform,
                fankey = entity.leadevent_fankey,
                fanname = entity.leadevent_fanname,
                fanphone = entity.leadevent_fanphone,
                fanusername = entity.leadevent_fanusername,
                eventtype = entity.leadevent_eventtype,
                source = entity.leadevent_source,
                clienteventid = entity.leadevent_clienteventid,
                isgroup = entity.leadevent_isgroup,
                isbaseline = entity.leadevent_isbaseline,
                iscounted = entity.leadevent_iscounted,
                rawjson = entity.leadevent_rawjson,
                eventtime = entity.leadevent_eventtime
            };
        }

        /// <summary>
        /// The user, account, chat, platform and fan key are joined with '|', lowercased and hashed
        /// with SHA-256, giving "lead_" plus 64 hex characters. Event time and type are left out,
        /// so every event from one fan in one chat upserts the same row.
        /// </summary>
        private static string buildLeadId(LeadTrackRequest request) {
            string text = $"{request.userid}|{request.accountid}|{request.chatid}|{request.platform}|{request.fankey}".ToLowerInvariant();
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return "lead_" + Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Null or whitespace input becomes empty. Otherwise the value is trimmed, then cut to
        /// maxLength UTF-16 code units: "  abcdef  " with max 3 gives "abc".
        /// </summary>
        private static string clean(string value, int maxLength) {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string text = value.Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        /// <summary>
        /// Returns the first non-blank value untrimmed, leaving trimming to the caller; empty if
        /// every value is blank.
        /// </summary>
        private static string firstNotEmpty(params string[] values) {
            foreach (string value in values) {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Shape of the incoming lead JSON. Properties absent from the JSON keep these initial values,
    /// and Newtonsoft matches names case-insensitively.
    /// </summary>
    internal class LeadTrackPayload {
        public string eventId { get; set; } = string.Empty;
        public string platform { get; set; } = string.Empty;
        public string fanKey { get; set; } = string.Empty;
        public string fanName { get; set; } = string.Empty;
        public string fanPhone { get; set; } = string.Empty;
        public string fanUsername { get; set; } = string.Empty;
        public string eventType { get; set; } = string.Empty;
        public string source { get; set; } = string.Empty;
        public bool isGroup { get; set; } = false;
        public bool isBaseline { get; set; } = false;
        public DateTime eventTime { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Normalized event passed between parsing, local storage and the remote API; the flags are 0/1
    /// ints to match the INTEGER columns.
    /// </summary>
    internal class LeadTrackRequest {
        public string leadid { get; set; } = string.Empty;
        public string userid { get; set; } = string.Empty;
        public string mainuid { get; set; } = string.Empty;
        public string accountid { get; set; } = string.Empty;
        public string chatid { get; set; } = string.Empty;
        public string chattitle { get; set; } = string.Empty;
        public string platform { get; set; } = string.Empty;
        public string fankey { get; set; } = string.Empty;
        public string fanname { get; set; } = string.Empty;
        public string fanphone { get; set; } = string.Empty;
        public string fanusername { get; set; } = string.Empty;
        public string eventtype { get; set; } = string.Empty;
        public string source { get; set; } = string.Empty;
        public string clienteventid { get; set; } = string.Empty;
        public int isgroup { get; set; } = 0;
        public int isbaseline { get; set; } = 0;
        public int iscounted { get; set; } = 0;
        public string rawjson { get; set; } = string.Empty;
        public DateTime eventtime { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// counted is 1 only when this call inserted a new counted row.
    /// </summary>
    internal class LeadTrackResponse {
        public bool success { get; set; } = false;
        public string message { get; set; } = string.Empty;
        public string leadid { get; set; } = string.Empty;
        public int counted { get; set; } = 0;
    }

    internal class LeadLocalCountResponse {
        public int total { get; set; } = 0;
        public Dictionary<string, int> byChat { get; set; } = new Dictionary<string, int>();
    }
}
