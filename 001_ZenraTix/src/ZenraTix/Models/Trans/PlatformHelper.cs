using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quaretia.Shared.Trans;
using ZenraTix.Models.Api.Platform;
using ZenraTix.Models.Data;

namespace ZenraTix.Models.Trans
{
    /// <summary>
    /// 翻译接口(会员翻译账号)及其语言列表
    /// </summary>
    internal class PlatformHelper
    {
        private static readonly object _platformSync = new();
        private static readonly MemberLanguageCache<GetMemberPlatformLangResponse> _langCache = new(
            response => response.success && response.items != null,
            getCurrUserId,
            LangListHelper.updateLangNames,
            ex => QiLog.error(ex, "[Platform] member language list failed"));

        /// <summary>
        /// 语言会话版本，登录后变化，旧会话的请求结果不再使用
        /// </summary>
        public static long LanguageSessionVersion => _langCache.SessionVersion;

        /// <summary>
        /// 开始新的语言会话(登录时调用)，清空接口和语言缓存
        /// </summary>
        public static void BeginLanguageSession()
        {
            _langCache.BeginSession(() =>
            {
                LangListHelper.resetLangNames();
                lock (_platformSync)
                {
                    TransPlatformListObj.IsInit = false;
                    TransPlatformListObj.items = new List<MemberPlatformInfo>();
                }
            });
        }

        /// <summary>
        /// 语言列表是否同时支持两种语言
        /// </summary>
        public static bool SupportsLanguages(GetMemberPlatformLangResponse response, string selfLang, string targetLang)
        {
            return response != null && response.success && response.items != null
                && !string.IsNullOrWhiteSpace(selfLang) && !string.IsNullOrWhiteSpace(targetLang)
                && response.items.Any(item => item?.code == selfLang)
                && response.items.Any(item => item?.code == targetLang);
        }

        private static string getCurrUserId()
        {
            return new Curruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
        }

        /// <summary>
        /// 缓存的翻译接口列表
        /// </summary>
        public List<MemberPlatformInfo> getCachedPlatformList()
        {
            lock (_platformSync)
            {
                return TransPlatformListObj.IsInit ? TransPlatformListObj.items.ToList() : new List<MemberPlatformInfo>();
            }
        }

        /// <summary>
        /// 从服务端重新获取翻译接口列表
        /// </summary>
        public async Task<bool> resetPlatformList(bool force)
        {
            lock (_platformSync)
            {
                if (!force && TransPlatformListObj.IsInit) return true;
            }
            var userId = getCurrUserId();
            var sessionVersion = LanguageSessionVersion;
            if (string.IsNullOrWhiteSpace(userId)) return false;

            var res = await new PlatformApi().getMemberPlatformList(new GetMemberPlatformRequest { userid = userId });
            if (res == null || !res.success || sessionVersion != LanguageSessionVersion || userId != getCurrUserId())
            {
                return false;
            }
            lock (_platformSync)
            {
                TransPlatformListObj.items = res.items ?? new List<MemberPlatformInfo>();
                TransPlatformListObj.GetTime = DateTime.Now;
                TransPlatformListObj.IsInit = true;
            }
            return true;
        }

        /// <summary>
        /// 获取翻译账号的语言列表(有缓存)
        /// </summary>
        public GetMemberPlatformLangResponse getMemberPlatformLangList(GetMemberPlatformLangRequest req, bool forceRefresh = false, string? userId = null, long? sessionVersion = null)
        {
            var currUserId = userId ?? getCurrUserId();
            return _langCache.Get(QiUtil.getUserLangDir(), currUserId, req.accountid, req.sourceLang,
                () => new PlatformApi().getMemberPlatformLangList(req), forceRefresh, userId, sessionVersion);
        }

        /// <summary>
        /// 只读缓存中的语言列表
        /// </summary>
        public GetMemberPlatformLangResponse getCachedMemberPlatformLangList(GetMemberPlatformLangRequest req)
        {
            return _langCache.GetCached(QiUtil.getUserLangDir(), getCurrUserId(), req.accountid, req.sourceLang);
        }

        public Task<GetMemberPlatformLangResponse> getMemberPlatformLanguagesAsync(string accountId, bool forceRefresh)
        {
            var userId = getCurrUserId();
            var sessionVersion = LanguageSessionVersion;
            return Task.Run(() => getMemberPlatformLangList(new GetMemberPlatformLangRequest { accountid = accountId }, forceRefresh, userId, sessionVersion));
        }
    }
}
