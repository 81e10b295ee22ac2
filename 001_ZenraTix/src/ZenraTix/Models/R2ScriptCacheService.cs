using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AldeVik.Core.Distribution;

namespace ZenraTix.Models
{
    /// <summary>
    /// 更新 R2 脚本缓存(下载清单和脚本，校验后替换本地缓存目录)
    /// </summary>
    internal static class R2ScriptCacheService
    {
        //脚本清单地址配置
        public const string MANIFEST_URL_SETTING = "ZENRATIX_SCRIPT_MANIFEST_URL";
        //非强制更新的最短间隔
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private static readonly SemaphoreSlim _updateLock = new(1, 1);
        private static DateTime _lastCheckUtc = DateTime.MinValue;

        /// <summary>
        /// 脚本缓存目录
        /// </summary>
        public static string getCacheDirectory()
        {
            return Path.Combine(QiUtil.getAppRootPath(), QiGlobal.SCRIPTDIR);
        }

        /// <summary>
        /// 更新脚本缓存，返回是否有新脚本
        /// </summary>
        public static async Task<bool> UpdateCacheAsync(bool force = false, CancellationToken ct = default)
        {
            var manifestUrl = Environment.GetEnvironmentVariable(MANIFEST_URL_SETTING);
            if (string.IsNullOrWhiteSpace(manifestUrl) || !Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri))
            {
                QiLog.warn($"[Script] {MANIFEST_URL_SETTING} is not set, script cache update skipped");
                return false;
            }
            await _updateLock.WaitAsync(ct);
            try
            {
                if (!force && DateTime.UtcNow - _lastCheckUtc < CheckInterval)
                {
                    return false;
                }
                _lastCheckUtc = DateTime.UtcNow;
                var result = await new R2ScriptCacheUpdater(_client).UpdateAsync(new ScriptCacheUpdateOptions
                {
                    ManifestUri = manifestUri,
                    ExpectedEnvironment = QiGlobal.SCRIPT_CHANNEL,
                    CacheDirectory = getCacheDirectory(),
                    AllowUnsignedManifest = true
                }, ct);
                QiLog.info($"[Script] script cache checked, release={result.ReleaseId}, artifacts={result.ArtifactCount}, updated={result.Updated}");
                return result.Updated;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                QiLog.error(e, "[Script] script cache update failed");
                return false;
            }
            finally
            {
                _updateLock.Release();
            }
        }
    }
}
