using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZenraTix.Models.Api.Script;
using ZenraTix.Models.ChatViewUtil;

namespace ZenraTix.Models
{
    /// <summary>
    /// 平台脚本(R2 脚本缓存中的 *.script，Base64 DES 文本)读取
    /// </summary>
    internal static class ScriptHelper
    {
        private static readonly object _sync = new();
        private static readonly Dictionary<string, (DateTime time, long length, string script)> _scripts = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 更新脚本缓存
        /// </summary>
        public static async Task<bool> loadScriptAsync(bool force)
        {
            var updated = await R2ScriptCacheService.UpdateCacheAsync(force);
            if (updated || force)
            {
                lock (_sync)
                {
                    _scripts.Clear();
                }
            }
            return updated;
        }

        /// <summary>
        /// 脚本缓存文件路径
        /// </summary>
        public static string getScriptPath(int chatType, string chatVer)
        {
            var code = QiUtil.getRemoteScriptFileCode(chatType, chatVer);
            return string.IsNullOrEmpty(code) ? string.Empty : Path.Combine(R2ScriptCacheService.getCacheDirectory(), code + ".script");
        }

        /// <summary>
        /// 获取缓存的脚本，没有则返回空
        /// </summary>
        public static string getScript(int chatType, string chatVer)
        {
            return readScript(getScriptPath(chatType, chatVer), QiUtil.getRemoteScriptFileCode(chatType, chatVer));
        }

        public static string getWhatsAppGuardScript() => getGuardScript("WhatsApp");

        public static string getTelegramGuardScript() => getGuardScript("Telegram");

        public static string getTiktokGuardScript() => getGuardScript("Tiktok");

        public static string getTeamsGuardScript() => getGuardScript("Teams");

        public static string getDiscordGuardScript() => getGuardScript("Discord");

        public static string getLineGuardScript(bool isBiz) => getGuardScript(isBiz ? "LineBiz" : "Line");

        public static string getWebChatGuardScript(string chatType) =>
            getGuardScript(QiUtil.getRemoteScriptFileCode(WebChatScriptInjectionValidator.ScriptType(chatType)));

        //发送守卫脚本: <平台>Guard.script
        private static string getGuardScript(string code)
        {
            return readScript(Path.Combine(R2ScriptCacheService.getCacheDirectory(), code + "Guard.script"), code + "Guard");
        }

        private static string readScript(string path, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return string.Empty;
                }
                var file = new FileInfo(path);
                lock (_sync)
                {
                    if (_scripts.TryGetValue(path, out var cached) && cached.time == file.LastWriteTimeUtc && cached.length == file.Length)
                    {
                        return cached.script;
                    }
                }
                var script = ScriptUtil.Decode(File.ReadAllText(path).Trim(), name);
                if (!string.IsNullOrEmpty(script))
                {
                    lock (_sync)
                    {
                        _scripts[path] = (file.LastWriteTimeUtc, file.Length, script);
                    }
                }
                return script;
            }
            catch (Exception e)
            {
                QiLog.error(e, "[Script] read script failed: " + name);
                return string.Empty;
            }
        }
    }
}
