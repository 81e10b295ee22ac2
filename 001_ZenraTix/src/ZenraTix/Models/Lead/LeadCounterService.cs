using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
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
        private const string LocalKeyName = "ZenraTix.LeadCapture";

        private readonly object _sync = new();
        private readonly LeadLocalStore _local = new(QiUtil.getSqlitePath);
        private readonly LeadCaptureStore _captures = new(QiUtil.getSqlitePath);
        private readonly LeadFriendSnapshotStore _friends = new(QiUtil.getSqlitePath);
        private readonly LeadFriendObservationQueue _deferred = new();
        private readonly object _keySync = new();
        private readonly Dictionary<(string Platform, string Self), string> _leases = new();
        private readonly string _deviceId = Guid.NewGuid().ToString("N");
        private CancellationTokenSource? _loop;
        private string _userId = string.Empty;
        private LeadConfiguration _configuration = new();
        private string _configurationJson = string.Empty;
        private LeadKey? _key;
        private string _statusText = string.Empty;
        private (string User, byte[] Key) _localKey = (string.Empty, []);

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
            if (await Task.Run(() => RecordDeferred(scope, platform, self)))
            {
                RecordsChanged?.Invoke(this, EventArgs.Empty);
            }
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

        /// <summary>聊天页面采集计划：业务时间窗、测试轮次、本会话已有的采集覆盖；不可采集时 enabled 为 false 并给出原因。</summary>
        public async Task<string> GetLeadCapturePlanAsync(long windowId, string platform, string json)
        {
            var window = LeadDiagnostics.Tag(windowId.ToString(CultureInfo.InvariantCulture));
            var normalized = LeadPrivacy.Platform(platform);
            try
            {
                var scope = GetScope();
                var request = JsonSerializer.Deserialize<LeadCapturePlanRequest>(json, LeadWire.Json) ?? new LeadCapturePlanRequest();
                var configuration = ConfirmedConfiguration(scope);
                var now = DateTime.UtcNow;
                var reason = configuration is null || normalized.Length == 0
                    || request.Platform.Length > 0 && LeadPrivacy.Platform(request.Platform) != normalized
                    || !LeadPrivacy.Allows(configuration.Settings, normalized, configuration.Settings.EffectiveFromUtc, now)
                        ? "business_window_unavailable"
                        : CaptureFrom(configuration) > now ? "business_window_not_started"
                        : !LeadPrivacy.IsStableIdentity(normalized, request.PlatformAccountKey) ? "self_account_unavailable"
                        : string.Empty;
                var key = reason.Length == 0 ? await EnsureKeyAsync(scope) : null;
                if (configuration is null || key is null)
                {
                    reason = reason.Length > 0 ? reason : "host_capture_bridge_unavailable";
                    LeadDiagnostics.Write("capture.plan.disabled", new { source = "lead-counter", window, platform = normalized, reason });
                    return JsonSerializer.Serialize(new { enabled = false, reason }, LeadWire.Json);
                }
                var settings = configuration.Settings;
                var personal = Convert.FromBase64String(key.KeyBase64);
                var self = LeadWire.Fingerprint(personal, scope.Main, scope.User, normalized, "self",
                    LeadPrivacy.CanonicalIdentity(normalized, request.PlatformAccountKey));
                var contact = LeadPrivacy.IsStableIdentity(normalized, request.ContactId)
                    ? LeadWire.Fingerprint(personal, scope.Main, scope.User, normalized, "contact", LeadPrivacy.CanonicalIdentity(normalized, request.ContactId))
                    : string.Empty;
                var (cursor, nextOffsetId, lastMessageId, refreshed) = await Task.Run(() =>
                {
                    var count = 0;
                    if (!string.IsNullOrWhiteSpace(request.SelfDisplayName))
                    {
                        _friends.RememberAccountDisplay(scope.Main, scope.User, normalized, self, LeadPrivacy.MaskAccountName(request.SelfDisplayName));
                        count = _local.RefreshAccountDisplay(scope.Main, scope.User, self, request.SelfDisplayName, settings,
                            value => Protect(LocalKey(scope, configuration)!, value), value => Unprotect(LocalKey(scope), value), configuration.Epoch);
                    }
                    var stored = contact.Length > 0 ? _captures.ReadCursor(scope.Main, scope.User, normalized, self, contact) : null;
                    if (stored?.Epoch != configuration.Epoch)
                    {
                        stored = null;
                    }
                    return (stored, Unprotect(LocalKey(scope), stored?.EncryptedResumeData ?? string.Empty) ?? string.Empty,
                        Unprotect(LocalKey(scope), stored?.EncryptedMessageResumeData ?? string.Empty) ?? string.Empty, count);
                });
                if (refreshed > 0)
                {
                    RecordsChanged?.Invoke(this, EventArgs.Empty);
                }
                var plan = new
                {
                    enabled = true,
                    runtimeVersion = LeadCaptureScriptContract.RuntimeVersion,
                    platform = normalized,
                    epoch = configuration.Epoch,
                    settingsVersion = settings.Version,
                    chatPolicyVersion = configuration.SupportsChatHistoryPolicy ? LeadChatPolicy.Version : 0,
                    friendListRequired = !configuration.SupportsChatHistoryPolicy,
                    fromUtc = CaptureFrom(configuration),
                    throughUtc = settings.EffectiveToUtc is { } to && to < now ? to : now,
                    expiresUtc = settings.CacheExpiresUtc,
                    coverage = cursor is null ? null : new
                    {
                        state = cursor.State,
                        reason = cursor.Reason,
                        fromUtc = cursor.FromUtc,
                        throughUtc = cursor.ToUtc,
                        completedFromUtc = cursor.CompletedFromUtc,
                        completedThroughUtc = cursor.CompletedToUtc,
                        lastMessageUtc = cursor.LastMessageUtc,
                        nextOffsetId,
                        lastMessageId
                    }
                };
                LeadDiagnostics.Write("capture.plan.enabled", new { source = "lead-counter", window, platform = normalized,
                    epoch = configuration.Epoch, has_contact = contact.Length > 0, coverage = cursor?.State });
                return JsonSerializer.Serialize(plan, LeadWire.Json);
            }
            catch (Exception ex)
            {
                QiLog.warn("进粉采集计划获取失败：" + ex.Message);
                LeadDiagnostics.Write("capture.plan.failed", new { source = "lead-counter", window, platform = normalized, error = ex.GetType().Name });
                return JsonSerializer.Serialize(new { enabled = false, reason = "host_capture_bridge_unavailable" }, LeadWire.Json);
            }
        }

        /// <summary>聊天页面上报的一条消息：加密原始观察入采集队列，匹配投流后记入本机明细（随同步上传）；返回 false 时页面稍后重报。</summary>
        public async Task<bool> ReportLeadCaptureAsync(long windowId, string platform, string json)
        {
            var window = LeadDiagnostics.Tag(windowId.ToString(CultureInfo.InvariantCulture));
            var normalized = LeadPrivacy.Platform(platform);
            try
            {
                var scope = GetScope();
                var configuration = ConfirmedConfiguration(scope);
                var observation = JsonSerializer.Deserialize<CustomerMessageObservation>(json, LeadWire.Json);
                if (observation is null || configuration is null || normalized.Length == 0
                    || observation.Platform.Length > 0 && LeadPrivacy.Platform(observation.Platform) != normalized
                    || !LeadPrivacy.IsStableIdentity(normalized, observation.PlatformAccountKey)
                    || !LeadPrivacy.IsStableIdentity(normalized, observation.ContactId))
                {
                    LeadDiagnostics.Write("capture.report.rejected", new { source = "lead-counter", window, platform = normalized,
                        reason = observation is null ? "invalid_observation" : configuration is null ? "configuration_unavailable" : "identity_invalid" });
                    return false;
                }
                observation.Platform = platform;
                observation.WindowId = windowId;
                if (observation.CapturedUtc == default)
                {
                    observation.CapturedUtc = DateTimeOffset.UtcNow;
                }
                var key = await EnsureKeyAsync(scope);
                if (key is null)
                {
                    LeadDiagnostics.Write("capture.report.rejected", new { source = "lead-counter", window, platform = normalized, reason = "key_unavailable" });
                    return false;
                }
                var changed = await Task.Run(() => Capture(scope, configuration, key, observation, null));
                LeadDiagnostics.Write("capture.report.accepted", new { source = "lead-counter", window, platform = normalized,
                    message = LeadDiagnostics.Tag(observation.MessageId), changed });
                if (changed)
                {
                    RecordsChanged?.Invoke(this, EventArgs.Empty);
                }
                return true;
            }
            catch (Exception ex)
            {
                QiLog.warn("进粉采集记录失败：" + ex.Message);
                LeadDiagnostics.Write("capture.report.failed", new { source = "lead-counter", window, platform = normalized, error = ex.GetType().Name });
                return false;
            }
        }

        /// <summary>聊天页面上报的会话扫描覆盖：合并进本会话的采集游标；只有覆盖到业务时间窗起点的完整扫描才记为完整覆盖。</summary>
        public async Task<bool> ReportLeadCoverageAsync(long windowId, string platform, string json)
        {
            var window = LeadDiagnostics.Tag(windowId.ToString(CultureInfo.InvariantCulture));
            var normalized = LeadPrivacy.Platform(platform);
            try
            {
                var scope = GetScope();
                var configuration = ConfirmedConfiguration(scope);
                var coverage = JsonSerializer.Deserialize<LeadCoverageObservation>(json, LeadWire.Json);
                if (coverage is null || configuration is null || normalized.Length == 0
                    || coverage.Platform.Length > 0 && LeadPrivacy.Platform(coverage.Platform) != normalized
                    || coverage.Epoch > 0 && coverage.Epoch != configuration.Epoch
                    || !LeadPrivacy.IsStableIdentity(normalized, coverage.PlatformAccountKey)
                    || !LeadPrivacy.IsStableIdentity(normalized, coverage.ContactId))
                {
                    LeadDiagnostics.Write("capture.coverage.rejected", new { source = "lead-counter", window, platform = normalized,
                        reason = coverage is null ? "invalid_coverage" : configuration is null ? "configuration_unavailable"
                            : coverage.Epoch > 0 && coverage.Epoch != configuration.Epoch ? "epoch_changed" : "identity_invalid" });
                    return false;
                }
                var key = await EnsureKeyAsync(scope);
                if (key is null)
                {
                    return false;
                }
                var personal = Convert.FromBase64String(key.KeyBase64);
                var state = coverage.Status is "partial" or "complete" or "pending" or "failed" or "unsupported" ? coverage.Status : "partial";
                // 单次扫描只证明其自身区间；未到达业务时间窗起点的完整扫描仍为部分覆盖
                if (state == "complete" && !coverage.ReachedEnabledFrom && !coverage.IsHistoryEnd
                    && !(coverage.CoverageFromUtc?.UtcDateTime <= CaptureFrom(configuration)))
                {
                    state = "partial";
                }
                var cursor = new LeadCaptureCursor
                {
                    Epoch = configuration.Epoch,
                    Platform = normalized,
                    AccountKey = LeadWire.Fingerprint(personal, scope.Main, scope.User, normalized, "self",
                        LeadPrivacy.CanonicalIdentity(normalized, coverage.PlatformAccountKey)),
                    ChatKey = LeadWire.Fingerprint(personal, scope.Main, scope.User, normalized, "contact",
                        LeadPrivacy.CanonicalIdentity(normalized, coverage.ContactId)),
                    State = state,
                    Reason = coverage.Reason,
                    FromUtc = coverage.CoverageFromUtc?.UtcDateTime,
                    ToUtc = coverage.CoverageThroughUtc?.UtcDateTime,
                    RequestedFromUtc = coverage.RequestedFromUtc?.UtcDateTime,
                    RequestedToUtc = coverage.RequestedThroughUtc?.UtcDateTime,
                    CoverageObservedUtc = coverage.ObservedUtc == default ? DateTime.UtcNow : coverage.ObservedUtc.UtcDateTime,
                    UpdatedUtc = DateTime.UtcNow
                };
                await Task.Run(() =>
                {
                    if (coverage.NextOffsetId.Length > 0)
                    {
                        cursor.EncryptedResumeData = Protect(LocalKey(scope, configuration)!, coverage.NextOffsetId);
                    }
                    _captures.SaveCoverage(scope.Main, scope.User, cursor);
                });
                LeadDiagnostics.Write("capture.coverage.saved", new { source = "lead-counter", window, platform = normalized, state,
                    reason = coverage.Reason, scanned = coverage.ScannedMessages, reported = coverage.ReportedMessages });
                return true;
            }
            catch (Exception ex)
            {
                QiLog.warn("进粉采集覆盖记录失败：" + ex.Message);
                LeadDiagnostics.Write("capture.coverage.failed", new { source = "lead-counter", window, platform = normalized, error = ex.GetType().Name });
                return false;
            }
        }

        private async Task RunAsync((string Main, string User, bool IsChild) scope, CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await RefreshAsync();
                    if (ConfirmedConfiguration(scope) is { } configuration
                        && (await RetryPendingCapturesAsync(scope, configuration) | await UploadPendingAsync(scope, configuration)))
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

        /// <summary>
        /// 一条页面消息观察：入采集队列（首次）或取自队列重试（pendingReceipt），再记入本机明细。
        /// 需要好友列表证据但联系人尚未出现在好友列表时，暂存到 _deferred，等待下一次好友快照。
        /// </summary>
        private bool Capture((string Main, string User, bool IsChild) scope, LeadConfiguration configuration, LeadKey key,
            CustomerMessageObservation observation, string? pendingReceipt)
        {
            var now = DateTime.UtcNow;
            var settings = configuration.Settings;
            var platform = LeadPrivacy.Platform(observation.Platform);
            var occurred = observation.MessageTimeUtc.UtcDateTime;
            if (!observation.IsReliableIncoming || !LeadPrivacy.Allows(settings, platform, occurred, now) || occurred < CaptureFrom(configuration))
            {
                if (pendingReceipt is not null)
                {
                    _captures.CompleteCapture(scope.Main, scope.User, pendingReceipt, "skipped", "outside_business_window");
                }
                return pendingReceipt is not null;
            }
            var personal = Convert.FromBase64String(key.KeyBase64);
            var account = LeadPrivacy.CanonicalIdentity(platform, observation.PlatformAccountKey);
            var peer = LeadPrivacy.CanonicalIdentity(platform, observation.ContactId);
            var self = LeadWire.Fingerprint(personal, scope.Main, scope.User, platform, "self", account);
            var contact = LeadWire.Fingerprint(personal, scope.Main, scope.User, platform, "contact", peer);
            var epoch = configuration.Epoch.ToString(CultureInfo.InvariantCulture);
            var match = LeadPrivacy.Match(configuration.Activities, observation.Text, observation.TranslatedText, platform, self, occurred, scope.User, scope.Main);
            var rules = match is { } matched
                ? LeadPrivacy.MatchRules(matched.Activity, observation.Text, observation.TranslatedText, platform, self, occurred)
                : [];
            var phone = LeadPrivacy.PhoneFromIdentity(platform, peer);
            var selfName = LeadPrivacy.PreferAccountDisplay(string.Empty, observation.SelfDisplayName);
            var sourceKey = LeadPrivacy.StableId(personal, "lead-message-v1", epoch, platform, self, contact, observation.MessageId);
            var receipt = pendingReceipt ?? sourceKey;
            var item = new LeadUploadItem
            {
                Epoch = configuration.Epoch,
                TeamKeyVersion = key.TeamKeyVersion,
                TeamSelfFingerprint = TeamFingerprint(key, platform, "self", account),
                TeamContactFingerprint = TeamFingerprint(key, platform, "contact", peer),
                CapturedUtc = observation.CapturedUtc.UtcDateTime,
                CaptureSource = observation.CaptureSource == "live" ? "realtime" : "history",
                ActivityVersion = match?.Activity.Version ?? 0,
                SettingsVersion = settings.Version,
                MaskSettingsVersion = settings.Version,
                EventId = LeadPrivacy.StableId(personal, "lead-event-v1", epoch, platform, self, contact, match?.Activity.ActivityId ?? string.Empty),
                KeyVersion = key.KeyVersion,
                Platform = platform,
                SelfFingerprint = self,
                ContactFingerprint = contact,
                MaskedPhone = LeadPrivacy.MaskPhone(phone, settings),
                AccountDisplayName = selfName,
                MaskedSelfName = selfName.Length > 0 ? LeadPrivacy.MaskAccountName(selfName) : _friends.MaskedSelfName(scope.Main, scope.User, platform, self),
                ActivityId = match?.Activity.ActivityId ?? string.Empty,
                RuleId = match?.Rule.RuleId ?? string.Empty,
                MatchedRuleIds = rules.Select(rule => rule.RuleId).ToList(),
                OccurredUtc = occurred
            };
            item.MaskedName = item.MaskedPhone.Length == 0 ? LeadPrivacy.MaskDisplayName(platform, observation.DisplayName, settings) : string.Empty;
            if (configuration.SupportsChatHistoryPolicy && observation.ChatPolicyVersion == LeadChatPolicy.Version)
            {
                item.ChatPolicyVersion = LeadChatPolicy.Version;
                item.HistoryBoundaryUtc = _local.GetChatHistoryBoundary(scope.Main, scope.User, platform, self, contact, configuration.Epoch,
                    observation.HistoryBoundaryUtc == default ? null : observation.HistoryBoundaryUtc.UtcDateTime);
                item.HistoryMessageCount = observation.HistoryMessageCount;
                item.HistoryHasOutgoing = observation.HistoryHasOutgoing;
                item.HistoryReliable = observation.HistoryReliable;
                item.HistoryEvidenceUtc = observation.HistoryEvidenceUtc.UtcDateTime;
                if (!LeadChatPolicy.ValidEvidence(item))
                {
                    item.ChatPolicyVersion = item.HistoryMessageCount = 0;
                    item.HistoryBoundaryUtc = item.HistoryEvidenceUtc = default;
                    item.HistoryHasOutgoing = item.HistoryReliable = false;
                }
            }
            item.FriendListRequired = item.ChatPolicyVersion == 0 && observation.FriendListRequired;
            var metadata = new LeadCaptureMetadata
            {
                ProjectionVersion = 1,
                Event = item,
                UserDisplayName = configuration.Members.FirstOrDefault(member => member.UserId == scope.User)?.Name ?? string.Empty,
                ActivityName = match?.Activity.Name ?? string.Empty,
                Keyword = string.Join("、", rules.Select(rule => rule.Keyword).Distinct(StringComparer.OrdinalIgnoreCase)),
                SourceMessageKey = sourceKey
            };
            var localKey = LocalKey(scope, configuration)!;
            if (pendingReceipt is not null)
            {
                _captures.UpdateCaptureMetadata(scope.Main, scope.User, pendingReceipt, metadata);
            }
            else if (!_captures.EnqueueCapture(scope.Main, scope.User, receipt, Protect(localKey, JsonSerializer.Serialize(observation, LeadWire.Json)), metadata))
            {
                return false;
            }
            if (LeadPrivacy.ShouldExcludeMainObservation(configuration.Activities, observation.Text, observation.TranslatedText, platform, self, occurred, scope.User, scope.Main))
            {
                _captures.CompleteCapture(scope.Main, scope.User, receipt, "excluded", "main_account_excluded");
                return true;
            }
            var source = Protect(localKey, LeadLocalStore.ProtectedIdentity(phone, observation.DisplayName, selfName));
            if (item.FriendListRequired && pendingReceipt is null && !FriendReady(scope, platform, self, contact))
            {
                _deferred.Enqueue(scope.Main, scope.User, platform, self, contact, observation, item, receipt, source, now);
                return true;
            }
            return Record(scope, item, receipt, source, observation);
        }

        private bool Record((string Main, string User, bool IsChild) scope, LeadUploadItem item, string receipt, string source, CustomerMessageObservation observation)
        {
            LeadFriendEvidence? evidence = null;
            if (item.FriendListRequired && _friends.TryGetPending(scope.Main, scope.User, item.Platform, item.SelfFingerprint, item.ContactFingerprint, out var pending, out _))
            {
                item.FriendAdded = true;
                item.FriendEvidenceId = pending.EvidenceId;
                evidence = pending;
            }
            var cursor = new LeadCaptureCursor
            {
                Epoch = item.Epoch,
                Platform = item.Platform,
                AccountKey = item.SelfFingerprint,
                ChatKey = item.ContactFingerprint,
                Reason = "message_persisted",
                LastMessageUtc = item.OccurredUtc,
                MessageToken = receipt,
                EncryptedMessageResumeData = Protect(LocalKey(scope)!, observation.MessageId),
                UpdatedUtc = DateTime.UtcNow
            };
            var recorded = _local.RecordWithCapture(scope.Main, scope.User, receipt, item, source, receipt, cursor, receipt);
            if (recorded && evidence is not null)
            {
                _friends.Consume(scope.Main, scope.User, item.Platform, item.SelfFingerprint, item.ContactFingerprint, evidence.EvidenceId);
            }
            return true;
        }

        /// <summary>好友快照之后：记录联系人已出现在好友列表中的暂存观察。</summary>
        private bool RecordDeferred((string Main, string User, bool IsChild) scope, string platform, string self)
        {
            var recorded = false;
            foreach (var entry in _deferred.TakeReady(scope.Main, scope.User, platform, self,
                contact => FriendReady(scope, platform, self, contact), DateTime.UtcNow))
            {
                try
                {
                    recorded |= Record(scope, entry.Item, entry.Receipt, entry.ProtectedSource, entry.Observation);
                }
                catch (Exception ex)
                {
                    QiLog.warn("进粉暂存记录失败：" + ex.Message);
                    _deferred.Requeue(entry, DateTime.UtcNow);
                }
            }
            return recorded;
        }

        private bool FriendReady((string Main, string User, bool IsChild) scope, string platform, string self, string contact) =>
            _friends.TryGetCompletedContact(scope.Main, scope.User, platform, self, contact, out var present, out _, out _) && present;

        /// <summary>重试仍在采集队列中的消息（暂存超时、写入失败）；超过暂存时限的不再等待好友快照。</summary>
        private async Task<bool> RetryPendingCapturesAsync((string Main, string User, bool IsChild) scope, LeadConfiguration configuration)
        {
            var settings = configuration.Settings;
            if (!settings.Enabled || settings.Version <= 0 || settings.CacheExpiresUtc <= DateTime.UtcNow)
            {
                return false;
            }
            var pending = (await Task.Run(() => _captures.ListPendingMessageCaptures(scope.Main, scope.User)))
                .Where(capture => capture.Metadata.Event.Epoch == configuration.Epoch
                    && capture.Metadata.Event.CapturedUtc <= DateTime.UtcNow - LeadFriendObservationQueue.Lifetime)
                .ToList();
            if (pending.Count == 0 || await EnsureKeyAsync(scope) is not { } key)
            {
                return false;
            }
            return await Task.Run(() =>
            {
                var changed = false;
                foreach (var capture in pending)
                {
                    if (Unprotect(LocalKey(scope), capture.EncryptedObservation) is not { } json
                        || JsonSerializer.Deserialize<CustomerMessageObservation>(json, LeadWire.Json) is not { } observation)
                    {
                        _captures.CompleteCapture(scope.Main, scope.User, capture.Receipt, "rejected", "observation_unreadable");
                        changed = true;
                        continue;
                    }
                    changed |= Capture(scope, configuration, key, observation, capture.Receipt);
                }
                return changed;
            });
        }

        /// <summary>本机采集数据密钥（leadcache_protected_key）；尚无密钥且未给出团队配置时返回 null。</summary>
        private byte[]? LocalKey((string Main, string User, bool IsChild) scope, LeadConfiguration? configuration = null)
        {
            lock (_keySync)
            {
                if (_localKey.User == scope.User && _localKey.Key.Length > 0)
                {
                    return _localKey.Key;
                }
                var stored = _local.GetState(scope.Main, scope.User).ProtectedKey;
                if (stored.Length == 0 && configuration is null)
                {
                    return null;
                }
                var key = stored.Length > 0 ? Convert.FromBase64String(AesUtil.Decrypt(stored, LocalKeyName)) : RandomNumberGenerator.GetBytes(32);
                if (stored.Length == 0)
                {
                    _local.SaveConfiguration(scope.Main, scope.User, configuration!, AesUtil.Encrypt(Convert.ToBase64String(key), LocalKeyName));
                }
                _localKey = (scope.User, key);
                return key;
            }
        }

        private static string Protect(byte[] key, string value)
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var plain = Encoding.UTF8.GetBytes(value);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using var aes = new AesGcm(key, tag.Length);
            aes.Encrypt(nonce, plain, cipher, tag);
            return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
        }

        private static string? Unprotect(byte[]? key, string value)
        {
            if (value.Length == 0)
            {
                return string.Empty;
            }
            try
            {
                var data = Convert.FromBase64String(value);
                var plain = new byte[data.Length - 28];
                using var aes = new AesGcm(key!, 16);
                aes.Decrypt(data[..12], data[28..], data[12..28], plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>业务时间窗起点：设置生效时间与本测试轮次起点中较晚者。</summary>
        private static DateTime CaptureFrom(LeadConfiguration configuration) =>
            configuration.EpochFromUtc is { } epochFrom && epochFrom > configuration.Settings.EffectiveFromUtc
                ? epochFrom
                : configuration.Settings.EffectiveFromUtc;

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
            long previousSettings;
            bool changed;
            lock (_sync)
            {
                if (_userId.Length > 0 && _userId != scope.User)
                {
                    return;
                }
                previousEpoch = _configuration.UserId == scope.User ? _configuration.Epoch : 0;
                previousSettings = _configuration.UserId == scope.User ? _configuration.Settings.Version : 0;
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
            if (previousSettings > 0 && previousSettings != configuration.Settings.Version && configuration.Settings.Version > 0)
            {
                _local.Remask(scope.Main, scope.User, configuration.Settings, value => Unprotect(LocalKey(scope), value));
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
