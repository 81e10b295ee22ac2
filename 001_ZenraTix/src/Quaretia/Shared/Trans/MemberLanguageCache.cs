/*
 * Caches one response per user, account and source language, read from JSON files in a directory
 * and refreshed through a fetch delegate supplied by the caller. GetContext checks the caller
 * against the current user and session generation, then finds or creates the shared state for that
 * file path. LoadLocal fills that state once from the v2 file or the legacy file. Get decides
 * whether to fetch, sends fetches through a shared semaphore, stores valid results in memory and
 * on disk, and publishes them. BeginSession increments the generation, so every context taken
 * earlier fails IsCurrent and yields an empty response.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Quaretia.Shared.Trans
{
    /// <summary>
    /// 会员语言缓存在账号/会话边界内的状态机。远程请求不能持有全局锁，
    /// 而且账号、会话到当前请求都必须仍然有效，旧请求才能发布结果或写磁盘。
    /// </summary>
    internal sealed class MemberLanguageCache<TResponse> where TResponse : class, new()
    {
        /// <summary>
        /// Retry window measured from LastAttemptUtc, not from the entry's GetTime, so failed
        /// fetches also wait it out. If an attempt finishes at 10:00, a non-forced Get at 11:59
        /// only republishes, and one at 12:00 fetches again.
        /// </summary>
        private static readonly TimeSpan Lifetime = TimeSpan.FromHours(2);
        // Background prewarming and AI membership checks can now start from
        // several entry points.  Keep the number of concurrent member-language
        // requests bounded so every source/target pair waits instead of
        // competing with itself.
        private static readonly SemaphoreSlim RemoteRequests = new(4);

        /// <summary>
        /// Serialized shape of the cache files; the property names GetTime and result become the
        /// JSON keys.
        /// </summary>
        private sealed class CacheEntry
        {
            public DateTime GetTime { get; set; }
            public TResponse result { get; set; }
        }

        /// <summary>
        /// Completion is incremented after every finished fetch, whether it succeeded or failed.
        /// Loaded becomes true once the disk read has run, even when it found nothing.
        /// </summary>
        private sealed class CacheState
        {
            public CacheEntry Entry;
            public bool Loaded;
            public bool HasAttempted;
            public DateTime LastAttemptUtc;
            public long Completion;
            public readonly object RequestGate = new();
        }

        private sealed record Context(
            string UserId, long Generation, string NewPath, string LegacyPath, CacheState State);

        private readonly object _sync = new();
        /// <summary>
        /// Keyed by the v2 file path and compared without regard to case, so ids that differ only
        /// in case share one state.
        /// </summary>
        private readonly Dictionary<string, CacheState> _states = new(StringComparer.OrdinalIgnoreCase);
        private readonly Func<TResponse, bool> _isValid;
        private readonly Func<string> _currentUserId;
        private readonly Action<TResponse> _updateNames;
        private readonly Action<Exception> _log;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<TResponse, TResponse> _normalize;
        private long _generation;

        /// <summary>
        /// Callers can capture this and pass it back to Get as expectedSessionVersion to reject
        /// work begun in an earlier session.
        /// </summary>
        public long SessionVersion { get { lock (_sync) return _generation; } }

        public MemberLanguageCache(Func<TResponse, bool> isValid,
            Func<string> currentUserId, Action<TResponse> updateNames, Action<Exception> log,
            Func<DateTime> utcNow = null, Func<TResponse, TResponse> normalize = null)
        {
            _isValid = isValid;
            _currentUserId = currentUserId;
            _updateNames = updateNames;
            _log = log;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _normalize = normalize ?? (response => response);
        }

        /// <summary>
        /// resetNames runs under _sync, so it cannot interleave with _updateNames inside Publish;
        /// states from the old session stay reachable only through stale contexts.
        /// </summary>
        public void BeginSession(Action resetNames)
        {
            lock (_sync)
            {
                _generation++;
                _states.Clear();
                resetNames();
            }
        }

        /// <summary>
        /// Never fetches; it returns an empty TResponse for a rejected caller or when no entry is
        /// loaded.
        /// </summary>
        public TResponse GetCached(string directory, string userId, string accountId, string sourceLang)
        {
            var context = GetContext(directory, userId, accountId, sourceLang);
            if (context == null) return new TResponse();

            LoadLocal(context);
            lock (_sync) return Publish(context);
        }

        public TResponse Get(string directory, string userId, string accountId, string sourceLang,
            Func<TResponse> fetch, bool forceRefresh = false, string expectedUserId = null,
            long? expectedSessionVersion = null)
        {
            var context = GetContext(directory, userId, accountId, sourceLang,
                expectedUserId, expectedSessionVersion);
            if (context == null) return new TResponse();

            LoadLocal(context);
            long observedCompletion;
            // Read before waiting on RequestGate; if another caller finishes a fetch meanwhile,
            // the mismatch below makes this caller publish that result instead of fetching again.
            lock (_sync) observedCompletion = context.State.Completion;

            // Lock one account/language profile while performing the microsecond
            // decision and attempt reservation.  A second caller in the same
            // profile therefore reevaluates the fresh result after the first
            // caller publishes instead of immediately repeating the request.
            // Holding this lock while waiting for the global network semaphore
            // does not block another language pair, because the key differs.
            lock (context.State.RequestGate)
            {
                lock (_sync)
                {
                    if (!IsCurrent(context)) return new TResponse();
                    if (context.State.Completion != observedCompletion) return Publish(context);

                    var now = _utcNow();
                    if (!forceRefresh && context.State.HasAttempted &&
                        now < context.State.LastAttemptUtc.Add(Lifetime))
                    {
                        return Publish(context);
                    }
                    // Reserving the attempt while still holding _sync keeps a concurrent caller
                    // from also deciding to fetch.
                    context.State.HasAttempted = true;
                    context.State.LastAttemptUtc = now;
                }

                TResponse result = default;
                RemoteRequests.Wait();
                try
                {
                    // Rechecked after waiting for a semaphore slot, since the session may have
                    // ended during the wait; returning here still releases the slot in finally.
                    lock (_sync) if (!IsCurrent(context)) return new TResponse();
                    result = fetch();
                    if (result != null) result = _normalize(result);
                }
                catch (Exception ex)
                {
                    _log(ex);
                }
                finally
                {
                    RemoteRequests.Release();
                }

                lock (_sync)
                {
                    if (!IsCurrent(context)) return new TResponse();
                    // Restarts the window at completion time, so a slow fetch still gets the full
                    // lifetime before the next try; an invalid or null result leaves the previous
                    // entry in place.
                    context.State.LastAttemptUtc = _utcNow();

                    if (result != null && _isValid(result))
                    {
                        var entry = new CacheEntry { GetTime = _utcNow(), result = result };
                        context.State.Entry = entry;
                        context.State.Loaded = true;
                        // A failed write is only logged; the new entry is still served from
                        // memory.
                        try { WriteAtomically(context.NewPath, entry); }
                        catch (Exception ex) { _log(ex); }
                    }

                    // Incremented even on failure so that callers waiting on RequestGate publish
                    // instead of retrying.
                    context.State.Completion++;
                    return Publish(context);
                }
            }
        }

        private Context GetContext(string directory, string userId, string accountId,
            string sourceLang, string expectedUserId = null, long? expectedSessionVersion = null)
        {
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(accountId)) return null;
            // Keep v1 account-only files readable by the first v2 account.  Their repair path will
            // rewrite the result under lang_v2_*, so stale neighbouring sessions never publish.
            var suffix = string.IsNullOrEmpty(sourceLang) ? "" : "_" + SafePart(sourceLang);
            var newPath = Path.Combine(directory,
                "lang_v2_" + SafePart(userId) + "_" + SafePart(accountId) + suffix + ".json");
            var legacyPath = Path.Combine(directory,
                "lang_" + SafePart(accountId) + suffix + ".json");
            lock (_sync)
            {
                // Any mismatch of session, expected user or current user returns null, which the
                // public methods turn into an empty TResponse.
                if (expectedSessionVersion.HasValue && expectedSessionVersion.Value != _generation)
                {
                    return null;
                }
                if (expectedUserId != null &&
                    !string.Equals(expectedUserId, userId, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                if (!string.Equals(userId, _currentUserId(), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                if (!_states.TryGetValue(newPath, out var state))
                {
                    state = new CacheState();
                    _states.Add(newPath, state);
                }
                return new Context(userId, _generation, newPath, legacyPath, state);
            }
        }

        private void LoadLocal(Context context)
        {
            // The file is read outside _sync so disk I/O does not block other callers; the second
            // check drops this read if a fetch or another caller loaded first.
            lock (_sync) if (!IsCurrent(context) || context.State.Loaded) return;
            // A new file that is missing, unreadable or invalid falls back to the legacy file.
            var entry = Read(context.NewPath) ?? Read(context.LegacyPath);
            lock (_sync)
            {
                if (!IsCurrent(context) || context.State.Loaded) return;
                context.State.Entry = entry;
                context.State.Loaded = true;
            }
        }

        private CacheEntry Read(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var result = JsonConvert.DeserializeObject<CacheEntry>(File.ReadAllText(path));
                if (result?.result != null)
                {
                    // Normalized before validation so that files and fresh fetches pass the same
                    // checks.
                    result.result = _normalize(result.result);
                }
                return result?.result != null && _isValid(result.result) ? result : null;
            }
            catch (Exception ex)
            {
                _log(ex);
                return null;
            }
        }

        private TResponse Publish(Context context)
        {
            // Called only while holding _sync, so the entry and the name update reflect one
            // consistent state.
            if (!IsCurrent(context) || context.State.Entry?.result == null) return new TResponse();
            var result = context.State.Entry.result;
            _updateNames(result);
            return result;
        }

        /// <summary>
        /// Also compares against the live current user, so a user switch invalidates contexts even
        /// without BeginSession.
        /// </summary>
        private bool IsCurrent(Context context) =>
            context.Generation == _generation &&
            string.Equals(context.UserId, _currentUserId(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Escaping keeps ids from adding path separators or underscores that would make file names
        /// ambiguous.
        /// </summary>
        private static string SafePart(string value) => Uri.EscapeDataString(value);

        private static void WriteAtomically(string path, CacheEntry entry)
        {
            // Writing to a unique temporary file and then moving it over the target means readers
            // see either the old file or the complete new one; finally removes the temporary if
            // the move did not happen.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temporary, JsonConvert.SerializeObject(entry), new UTF8Encoding(false));
                File.Move(temporary, path, true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
