using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quaretia.Shared.Browser;
using Quaretia.Shared.Comments;
using Quaretia.Shared.Leads;
using ZenraTix.Models.Api;
using ZenraTix.Models.Data;

namespace ZenraTix.Models.Lead
{
    /// <summary>
    /// 进粉计数：团队配置、投流、分析与明细查询、本机记录上传与核对、好友快照和自动回复租约（进粉子服务 LeadEndpoints.Resolve()）。
    /// </summary>
    public sealed class LeadCounterService
    {
        public static LeadCounterService Current { get; } = new();

        private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(1);
        private const int UploadBatchSize = 200;

        private readonly object _sync = new();
        private readonly LeadLocalStore _local = new(QiUtil.getSqlitePath);
        private readonly LeadCaptureStore _captures = new(QiUtil.getSqlitePath);
        private readonly LeadFriendSnapshotStore _friends = new(QiUtil.getSqlitePath);
        private readonly Dictionary<(string Platform, string Self), string> _leases = new();
        private readonly string _deviceId = Guid.NewGuid().ToString("N");
        private CancellationTokenSource? _loop;
        private string _userId = string.Empty;
        private LeadConfiguration _configuration = new();
        private string _configurationJson = string.Empty;
        private LeadKey? _key;
        private string _statusText = string.Empty;

        private LeadCounterService() { }

        public event EventHandler? SettingsChanged;
        public event EventHandler? RecordsChanged;

        /// <summary>团队配置已确认、已启用且未过期。</summary>
        public bool CanUse
        {
            get
            {
                var configuration = CurrentConfiguration;
                var settings = configuration.Settings;
                return configuration.UserId.Length > 0 && settings.Enabled && settings.Version > 0 && settings.CacheExpiresUtc > DateTime.UtcNow;
            }
        }

        public string StatusText
        {
            get { lock (_sync) return _statusText; }
            private set { lock (_sync) _statusText = value; }
        }

        /// <summary>当前登录账号的团队配置；尚未确认时为空配置（UserId 为空）。</summary>
        public LeadConfiguration CurrentConfiguration
        {
            get
            {
                var uid = new Curruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
                lock (_sync)
                {
                    return uid.Length > 0 && _configuration.UserId == uid ? _configuration : new LeadConfiguration();
                }
            }
        }

        public LeadSettings CurrentSettings => CurrentConfiguration.Settings;

        public void Start()
        {
            var uid = new Curruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
            if (uid.Length == 0)
            {
                Stop();
                return;
            }
            lock (_sync)
            {
                if (_loop != null && _userId == uid)
                {
                    return;
                }
            }
            Stop();
            var scope = GetScope();
            var loop = new CancellationTokenSource();
            lock (_sync)
            {
                _userId = scope.User;
                _loop = loop;
            }
            LoadCachedConfiguration(scope);
            _ = Task.Run(() => RunAsync(scope, loop.Token));
        }

        public void Stop()
        {
            CancellationTokenSource? loop;
            bool changed;
            lock (_sync)
            {
                loop = _loop;
                _loop = null;
                changed = _configuration.UserId.Length > 0;
                _userId = string.Empty;
                _configuration = new LeadConfiguration();
                _configurationJson = string.Empty;
                _key = null;
                _leases.Clear();
                _statusText = string.Empty;
            }
            loop?.Cancel();
            if (changed)
            {
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>从服务端获取团队配置；失败时抛出异常。</summary>
        public async Task RefreshAsync()
        {
            var scope = GetScope();
            StatusText = "正在获取团队配置...";
            LeadConfiguration configuration;
            try
            {
                configuration = await PostAsync<LeadConfiguration>("lead/configuration", new { });
            }
            catch
            {
                StatusText = "获取团队配置失败，请检查网络后重试。";
                throw;
            }
            if (!IsScope(scope))
            {
                return;
            }
            if (configuration.UserId != scope.User)
            {
                StatusText = "尚未获取到本账号的团队配置。";
                return;
            }
            ApplyConfiguration(scope, configuration);
        }

        public async Task<bool> SaveSettingsAsync(LeadSettings settings)
        {
            try
            {
                var scope = GetScope();
                var configuration = await PostAsync<LeadConfiguration>("lead/settings", settings);
                if (!IsScope(scope) || configuration.UserId != scope.User)
                {
                    StatusText = "登录账号已变化，请重新打开此页面。";
                    return false;
                }
                ApplyConfiguration(scope, configuration);
                StatusText = "进粉设置已保存。";
                return true;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "进粉设置保存失败");
                StatusText = "保存进粉设置失败，请检查网络后重试。";
                return false;
            }
        }

        public Task<LeadActivitySearchResponse> SearchActivitiesAsync(LeadActivitySearchRequest request) =>
            PostAsync<LeadActivitySearchResponse>("lead/activities/search", request);

        public async Task<bool> SaveActivityAsync(LeadActivity activity)
        {
            try
            {
                var scope = GetScope();
                var configuration = await PostAsync<LeadConfiguration>("lead/activities/save", activity);
                if (!IsScope(scope) || configuration.UserId != scope.User)
                {
                    StatusText = "登录账号已变化，请重新打开此页面。";
                    return false;
                }
                ApplyConfiguration(scope, configuration);
                StatusText = "投流已保存。";
                return true;
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "投流保存失败");
                StatusText = "保存投流失败，请检查网络后重试。";
                return false;
            }
        }

        public async Task DeleteActivityAsync(LeadActivity activity)
        {
            var scope = GetScope();
            LeadConfiguration configuration;
            try
            {
                configuration = await PostAsync<LeadConfiguration>("lead/activities/delete", activity);
            }
            catch (Exception ex)
            {
                StatusText = "删除投流失败，请检查网络后重试。";
                throw new InvalidOperationException(StatusText, ex);
            }
            if (IsScope(scope) && configuration.UserId == scope.User)
            {
                ApplyConfiguration(scope, configuration);
            }
        }

        public Task<LeadAnalysisResponse> QueryAnalysisAsync(LeadAnalysisRequest request) =>
            PostAsync<LeadAnalysisResponse>("lead/analysis", request);

        /// <summary>团队明细：服务端分页数据叠加本机尚未确认的记录。</summary>
        public async Task<LeadDetailPage> QueryDetailsAsync(LeadQuery query)
        {
            var scope = GetScope();
            var configuration = ConfirmedConfiguration(scope) ?? throw new InvalidOperationException("尚未获取到本账号的团队配置。");
            var local = await Task.Run(() => ListLocalDetails(scope, configuration));
            return await LeadDetailMerger.QueryAsync(query, local, page => PostAsync<LeadDetailPage>("lead/details", page));
        }

        public Task<LeadDetailPage> QueryLocalDetailsAsync(LeadQuery query)
        {
            var scope = GetScope();
            var configuration = ConfirmedConfiguration(scope);
            return Task.Run(() => _local.QueryLocal(scope.Main, scope.User, query, configuration));
        }

        public Task<LeadLocalStatus> GetLocalStatusAsync()
        {
            var scope = GetScope();
            return Task.Run(() => _local.GetStatus(scope.Main, scope.User));
        }

        public async Task<string> GetCoverageStatusAsync()
        {
            var scope = GetScope();
            var epoch = ConfirmedConfiguration(scope)?.Epoch ?? 0;
            var cursors = (await Task.Run(() => _captures.ListCoverage(scope.Main, scope.User)))
                .Where(cursor => epoch <= 0 || cursor.Epoch == epoch).ToList();
            if (cursors.Count == 0)
            {
                return "会话采集\n暂无会话采集记录";
            }
            var complete = cursors.Count(cursor => cursor.State == "complete");
            var last = cursors.Max(cursor => cursor.CoverageObservedUtc ?? cursor.UpdatedUtc);
            return $"会话采集\n已采集会话：{cursors.Count:N0}\n完整覆盖：{complete:N0}\n未完整覆盖：{cursors.Count - complete:N0}\n" +
                $"最后采集：{BeijingTime(last).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}";
        }

        /// <summary>上传本机待同步记录，按服务端清单核对后再次上传遗漏记录。</summary>
        public async Task<LeadSyncReviewResult> SynchronizeAndReviewAsync()
        {
            var scope = GetScope();
            var before = await Task.Run(() => _local.GetStatus(scope.Main, scope.User));
            await RefreshAsync();
            var configuration = ConfirmedConfiguration(scope) ?? throw new InvalidOperationException("尚未获取到本账号的团队配置。");
            await Task.Run(() => _local.RetryUnresolvedDecisions(scope.Main, scope.User));
            await UploadPendingAsync(scope, configuration);
            var producers = (await Task.Run(() => _local.List(scope.Main, scope.User)))
                .Where(row => row.Item.Epoch == configuration.Epoch && row.Item.ProducerId.Length > 0)
                .Select(row => row.Item.ProducerId).Distinct(StringComparer.Ordinal).ToList();
            foreach (var producer in producers)
            {
                var entries = new List<LeadManifestEntry>();
                long afterSequence = 0;
                while (true)
                {
                    var page = await PostAsync<LeadManifestPage>("lead/manifest",
                        new LeadManifestRequest { ProducerId = producer, AfterSequence = afterSequence, PageSize = UploadBatchSize });
                    entries.AddRange(page.Items);
                    if (page.Items.Count == 0 || page.NextSequence <= afterSequence)
                    {
                        break;
                    }
                    afterSequence = page.NextSequence;
                }
                await Task.Run(() => _local.Reconcile(scope.Main, scope.User, producer, entries));
            }
            await UploadPendingAsync(scope, configuration);
            var result = new LeadSyncReviewResult { PendingBefore = before.Pending + before.Queued };
            if (configuration.LegacyReconciliationRequired && !scope.IsChild)
            {
                var legacy = await PostAsync<LeadLegacyReviewAllResult>("lead/legacy-review/all",
                    new LeadLegacyReviewRequest { Apply = true, Reason = "sync-review" });
                result.LegacyAppliedScopes = legacy.AppliedScopes;
                result.LegacyDeferredScopes = legacy.DeferredScopes;
            }
            var status = await Task.Run(() => _local.GetStatus(scope.Main, scope.User));
            result.PendingAfter = status.Pending + status.Queued;
            result.IssuesAfter = status.Rejected + status.Conflict;
            result.ConfirmedAfter = status.Confirmed;
            result.Summary = $"同步并核对完成。\n同步前待上传：{result.PendingBefore:N0}\n仍待同步：{result.PendingAfter:N0}\n" +
                $"已同步：{result.ConfirmedAfter:N0}\n需处理：{result.IssuesAfter:N0}" +
                (result.LegacyAppliedScopes + result.LegacyDeferredScopes > 0
                    ? $"\n历史记录核对：已处理 {result.LegacyAppliedScopes:N0} 项，暂缓 {result.LegacyDeferredScopes:N0} 项"
                    : string.Empty);
            RecordsChanged?.Invoke(this, EventArgs.Empty);
            return result;
        }

        /// <summary>隐藏团队明细记录（服务端），本机明细保留。</summary>
        public async Task<bool> DeleteLeadsAsync(IReadOnlyList<long> orderIds)
        {
            var result = await PostAsync<LeadDeleteResult>("lead/delete", new LeadDeleteRequest { ReceiptIds = [.. orderIds] });
            if (result.DeletedEventIds.Count == 0)
            {
                return false;
            }
            RecordsChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>重置测试轮次（主账号）；expectedEpoch 为 0 时使用当前轮次。</summary>
        public async Task<LeadTestResetResult> ResetTestEpochAsync(long expectedEpoch, string confirmation, string reason)
        {
            var scope = GetScope();
            var configuration = ConfirmedConfiguration(scope) ?? throw new InvalidOperationException("尚未获取到本账号的团队配置。");
            var result = await PostAsync<LeadTestResetResult>("lead/test-reset", new LeadTestResetRequest
            {
                Confirmation = confirmation,
                ExpectedEpoch = expectedEpoch > 0 ? expectedEpoch : configuration.Epoch,
                Reason = reason
            });
            await RefreshAsync();
            await Task.Run(() => _local.BeginProducerEpoch(scope.Main, scope.User));
            RecordsChanged?.Invoke(this, EventArgs.Empty);
            return result;
        }

        /// <summary>同一接待账号只允许一台设备自动回复；网络未就绪时返回 false。</summary>
        public async Task<bool> TryAcquireReplyLeaseAsync(string platform, string selfKey, string peerKey)
        {
            try
            {
                var scope = GetScope();
                var normalized = LeadPrivacy.Platform(platform);
                if (normalized.Length == 0 || string.IsNullOrWhiteSpace(selfKey))
                {
                    return false;
                }
                var key = await EnsureKeyAsync(scope);
                if (key is null)
                {
                    return false;
                }
                var self = TeamFingerprint(key, normalized, "self", selfKey);
                string? token;
                lock (_sync)
                {
                    _leases.TryGetValue((normalized, self), out token);
                }
                var result = await PostAsync<LeadReplyLeaseResult>("lead/reply-lease", new LeadReplyLeaseRequest
                {
                    Platform = normalized,
                    SelfFingerprint = self,
                    DeviceId = _deviceId,
                    LeaseToken = token ?? string.Empty
                });
                lock (_sync)
                {
                    if (result.Acquired) _leases[(normalized, self)] = result.LeaseToken;
                    else _leases.Remove((normalized, self));
                }
                return result.Acquired;
            }
            catch (Exception ex)
            {
                QiLog.warn("自动回复租约获取失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>好友列表快照：本机比对新增好友，脱敏后上报团队指纹。</summary>
        public async Task<bool> ApplyFriendSnapshotAsync(CustomerFriendSnapshot snapshot)
        {
            var scope = GetScope();
            var configuration = ConfirmedConfiguration(scope);
            var platform = LeadPrivacy.Platform(snapshot.Platform);
            var captured = snapshot.CapturedUtc.UtcDateTime;
            if (configuration is null || platform.Length == 0
                || !LeadPrivacy.IsStableIdentity(platform, snapshot.PlatformAccountKey)
                || !LeadPrivacy.Allows(configuration.Settings, platform, captured, DateTime.UtcNow))
            {
                return false;
            }
            var key = await EnsureKeyAsync(scope);
            if (key is null)
            {
                return false;
            }
            var personal = Convert.FromBase64String(key.KeyBase64);
            var self = LeadWire.Fingerprint(personal, scope.Main, scope.User, platform, "self",
                LeadPrivacy.CanonicalIdentity(platform, snapshot.PlatformAccountKey));
            var contacts = snapshot.Items
                .Where(item => LeadPrivacy.IsStableIdentity(platform, item.ContactId))
                .Select(item => (Identity: LeadPrivacy.CanonicalIdentity(platform, item.ContactId), Name: item.DisplayName ?? string.Empty))
                .ToList();
            await Task.Run(() => _friends.Apply(scope.Main, scope.User, platform, self, snapshot.SnapshotId, captured, snapshot.Complete,
                contacts.Select(contact => (LeadWire.Fingerprint(personal, scope.Main, scope.User, platform, "contact", contact.Identity),
                    LeadPrivacy.MaskDisplayName(platform, contact.Name, configuration.Settings))),
                LeadPrivacy.MaskAccountName(snapshot.SelfDisplayName ?? string.Empty)));
            var result = await PostAsync<LeadFriendSnapshotResult>("lead/friend-snapshot", new LeadFriendSnapshotRequest
            {
                SnapshotId = snapshot.SnapshotId,
                Platform = platform,
                TeamSelfFingerprint = TeamFingerprint(key, platform, "self", snapshot.PlatformAccountKey),
                TeamKeyVersion = key.TeamKeyVersion,
                Epoch = configuration.Epoch,
                Contacts = contacts.Select(contact => TeamFingerprint(key, platform, "contact", contact.Identity)).ToList(),
                Complete = snapshot.Complete,
                ObservedUtc = captured
            });
            return result.Accepted;
        }

        private async Task RunAsync((string Main, string User, bool IsChild) scope, CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await RefreshAsync();
                    if (ConfirmedConfiguration(scope) is { } configuration && await UploadPendingAsync(scope, configuration))
                    {
                        RecordsChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    QiLog.warn("进粉计数同步失败：" + ex.Message);
                }
                try
                {
                    await Task.Delay(SyncInterval, cancellation);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private async Task<bool> UploadPendingAsync((string Main, string User, bool IsChild) scope, LeadConfiguration configuration)
        {
            var rows = await Task.Run(() => _local.List(scope.Main, scope.User, pendingOnly: true));
            var uploaded = false;
            foreach (var chunk in rows.Where(row => row.Item.Epoch == configuration.Epoch).Select(row => row.Item).Chunk(UploadBatchSize))
            {
                var result = await PostAsync<LeadBatchResult>("lead/upload", new LeadUploadBatch { Items = [.. chunk] });
                await Task.Run(() => _local.ApplyReceipts(scope.Main, scope.User, result.Items));
                uploaded = true;
            }
            return uploaded;
        }

        private List<LeadDetail> ListLocalDetails((string Main, string User, bool IsChild) scope, LeadConfiguration configuration)
        {
            var details = new List<LeadDetail>();
            var query = new LeadQuery { Page = 1, PageSize = UploadBatchSize };
            while (true)
            {
                var page = _local.QueryLocal(scope.Main, scope.User, query, configuration);
                details.AddRange(page.Items);
                if (page.Items.Count == 0 || details.Count >= page.TotalCount)
                {
                    return details;
                }
                query.SnapshotId = page.SnapshotId;
                query.Page++;
            }
        }

        private void ApplyConfiguration((string Main, string User, bool IsChild) scope, LeadConfiguration configuration)
        {
            var json = JsonSerializer.Serialize(configuration, LeadWire.Json);
            long previousEpoch;
            bool changed;
            lock (_sync)
            {
                if (_userId.Length > 0 && _userId != scope.User)
                {
                    return;
                }
                previousEpoch = _configuration.UserId == scope.User ? _configuration.Epoch : 0;
                changed = json != _configurationJson;
                _configuration = configuration;
                _configurationJson = json;
                if (_key != null && _key.Epoch != configuration.Epoch)
                {
                    _key = null;
                }
                _statusText = configuration.Settings.Enabled ? "进粉计数已启用。" : "主账号尚未启用进粉计数。";
            }
            if (!changed)
            {
                return;
            }
            _local.SaveConfiguration(scope.Main, scope.User, configuration);
            if (previousEpoch > 0 && previousEpoch != configuration.Epoch && configuration.Epoch > 0)
            {
                _local.MarkObsoleteEpoch(scope.Main, scope.User, configuration.Epoch);
            }
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LoadCachedConfiguration((string Main, string User, bool IsChild) scope)
        {
            try
            {
                var json = _local.GetState(scope.Main, scope.User).ConfigurationJson;
                if (json.Length == 0 || JsonSerializer.Deserialize<LeadConfiguration>(json, LeadWire.Json) is not { } cached || cached.UserId != scope.User)
                {
                    return;
                }
                lock (_sync)
                {
                    _configuration = cached;
                    _configurationJson = json;
                }
                SettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                QiLog.warn("进粉配置缓存读取失败：" + ex.Message);
            }
        }

        private async Task<LeadKey?> EnsureKeyAsync((string Main, string User, bool IsChild) scope)
        {
            var configuration = ConfirmedConfiguration(scope);
            if (configuration is null)
            {
                return null;
            }
            lock (_sync)
            {
                if (_key != null && _key.UserId == scope.User && _key.Epoch == configuration.Epoch)
                {
                    return _key;
                }
            }
            var key = await PostAsync<LeadKey>("lead/key", new { });
            if (key.UserId != scope.User || key.KeyBase64.Length == 0 || !IsScope(scope))
            {
                return null;
            }
            lock (_sync)
            {
                _key = key;
            }
            return key;
        }

        private static string TeamFingerprint(LeadKey key, string platform, string kind, string identity)
        {
            var canonical = LeadPrivacy.CanonicalIdentity(platform, identity);
            return key.TeamKeyBase64.Length > 0
                ? LeadWire.TeamFingerprint(Convert.FromBase64String(key.TeamKeyBase64), key.MainUserId, platform, kind, canonical)
                : LeadWire.Fingerprint(Convert.FromBase64String(key.KeyBase64), key.MainUserId, key.UserId, platform, kind, canonical);
        }

        private LeadConfiguration? ConfirmedConfiguration((string Main, string User, bool IsChild) scope)
        {
            lock (_sync)
            {
                return _configuration.UserId == scope.User ? _configuration : null;
            }
        }

        private bool IsScope((string Main, string User, bool IsChild) scope) =>
            new Curruser().getActiveCurrUser()?.curruser_uid == scope.User;

        private static (string Main, string User, bool IsChild) GetScope()
        {
            var user = new Curruser().getActiveCurrUser();
            if (user is null || string.IsNullOrWhiteSpace(user.curruser_uid))
            {
                throw new InvalidOperationException("登录账号已变化，请重新登录。");
            }
            var main = user.curruser_ischild && !string.IsNullOrWhiteSpace(user.curruser_parentid)
                ? user.curruser_parentid
                : user.curruser_uid;
            return (main, user.curruser_uid, user.curruser_ischild);
        }

        private static async Task<T> PostAsync<T>(string route, object body)
        {
            var text = await new RestApi().getWebApiResponse(LeadEndpoints.Resolve() + route,
                JsonSerializer.Serialize(body, body.GetType(), LeadWire.Json), true).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new HttpRequestException("进粉服务暂时无法访问（" + route + "）。");
            }
            return JsonSerializer.Deserialize<T>(text, LeadWire.Json)
                ?? throw new InvalidDataException("进粉服务返回数据无效（" + route + "）。");
        }

        private static DateTime BeijingTime(DateTime utc) =>
            (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).AddHours(8);
    }
}
