/*
 * Maps each chat type to a numeric script type, an artifact name and its allowed HTTPS hosts, and
 * builds JavaScript snippets that drive a page-side quick-reply runtime stored on
 * window.__IQUARETIA_QUICK_RUNTIME__. Every lookup goes through the Platforms table by chat type
 * or by script type, and an unknown key yields false, an empty string or 0. RegistrationValidation
 * checks that the runtime and its prefixed window globals belong to the expected platform.
 * StartSend records a request object on window and completes it asynchronously, so the host must
 * run it once and then poll ReadSend with the same id until the request's status is 'done'.
 */
using System;
using Newtonsoft.Json;

namespace ZenraTix.Models.ChatViewUtil;

/// <summary>
/// Platform contract for the external native-protocol quick-reply runtimes.
/// </summary>
internal static class QuickReplyScriptInjectionValidator
{
    /// <summary>
    /// Array.Find returns the first match, so a duplicate chat type or script type would hide any
    /// later entry. Hosts match exactly, with no subdomain wildcard: "m.badoo.com" is not accepted
    /// for "badoo".
    /// </summary>
    private static readonly Platform[] Platforms =
    {
        new("badoo", 51, "Badoo", "badoo.com", "www.badoo.com"),
        new("bip", 55, "Bip", "web.bip.com"),
        new("linkedin", 50, "Linkedin", "linkedin.com", "www.linkedin.com"),
        new("pingme", 62, "Pingme", "messages.pingme.tel"),
        new("quora", 54, "Quora", "quora.com", "www.quora.com"),
        new("snapchat", 59, "Snapchat", "snapchat.com", "www.snapchat.com", "web.snapchat.com"),
        new("textfree", 63, "TextFree", "messages.textfree.us"),
        new("textnow", 33, "TextNow", "textnow.com", "www.textnow.com"),
        new("tinder", 34, "Tinder", "tinder.com", "www.tinder.com"),
        new("vk", 58, "VK", "vk.com", "www.vk.com", "web.vk.me"),
        new("wetalk", 64, "WeTalk", "messages.wetalkapp.com"),
        new("googlechat", 3201, "GoogleChat", "chat.google.com", "mail.google.com"),
    };

    /// <summary>
    /// Does nothing when the runtime or its rebind method is missing, and the expression evaluates
    /// to undefined.
    /// </summary>
    public const string Rebind = "(() => { const runtime = window.__IQUARETIA_QUICK_RUNTIME__; if (runtime && typeof runtime.rebind === 'function') runtime.rebind(); })()";
    /// <summary>
    /// Like Rebind, this is a no-op when there is no runtime or dispose method.
    /// </summary>
    public const string Dispose = "(() => { const runtime = window.__IQUARETIA_QUICK_RUNTIME__; if (runtime && typeof runtime.dispose === 'function') runtime.dispose(); })()";
    /// <summary>
    /// Yields true only when beginBinding returns exactly true; a truthy non-boolean result counts
    /// as false.
    /// </summary>
    public const string BeginBinding = "(() => { const runtime = window.__IQUARETIA_QUICK_RUNTIME__; return !!runtime && typeof runtime.beginBinding === 'function' && runtime.beginBinding() === true; })()";

    /// <summary>
    /// The search is linear with ordinal, case-sensitive comparison, so "Badoo" does not match
    /// "badoo"; it returns null when nothing matches.
    /// </summary>
    private static Platform? Find(string chatType)
        => Array.Find(Platforms, item => item.ChatType == chatType);

    /// <summary>
    /// Returns null when no entry carries this script type.
    /// </summary>
    private static Platform? Find(int scriptType)
        => Array.Find(Platforms, item => item.ScriptType == scriptType);

    public static bool Supports(string chatType) => Find(chatType) != null;

    public static bool Supports(int scriptType) => Find(scriptType) != null;

    /// <summary>
    /// For example, 51 gives "Badoo" and an unknown value such as 99 gives an empty string.
    /// </summary>
    public static string ArtifactName(int scriptType) => Find(scriptType)?.Artifact ?? string.Empty;

    /// <summary>
    /// Returns 0 for an unknown chat type; for example, "googlechat" gives 3201.
    /// </summary>
    public static int ScriptType(string chatType) => Find(chatType)?.ScriptType ?? 0;

    public static bool IsSupportedUrl(string url, string chatType)
        => Find(chatType) is { } platform
            && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && Array.Exists(platform.Hosts, host => uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// chatType is embedded as a JSON string literal so quotes are escaped. The JS builds the
    /// prefix by uppercasing it, so "vk" gives "__IQUARETIA_QUICK_VK_" followed by LOADED__,
    /// HEALTH__, REBIND__ and DISPOSE__. Any exception in the page yields false.
    /// </summary>
    public static string RegistrationValidation(string chatType)
        => "(() => { try {\n    const platform = " + JsonConvert.SerializeObject(chatType)
        + ", prefix = '__IQUARETIA_QUICK_' + platform.toUpperCase() + '_';\n"
        + "    const runtime = window.__IQUARETIA_QUICK_RUNTIME__;\n"
        + "    return !!runtime && runtime.version === 1 && runtime.platform === platform && runtime.disposed !== true &&\n"
        + "        window[prefix + 'LOADED__'] === true && typeof window[prefix + 'HEALTH__'] === 'function' &&\n"
        + "        typeof window[prefix + 'REBIND__'] === 'function' && typeof window[prefix + 'DISPOSE__'] === 'function' &&\n"
        + "        typeof runtime.beginBinding === 'function' && typeof runtime.send === 'function' &&\n"
        + "        typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function';\n"
        + "} catch (_) { return false; } })()";

    /// <summary>
    /// Always returns true at once, and the result arrives later on the request object. A busy
    /// runtime gets its request in the BUSY slot so the in-flight REQUEST is not overwritten, and
    /// that request finishes immediately as 'busy'. On the fast path, success needs fastSendMessage
    /// to resolve exactly true and the runtime's lastResult or the global result to report status
    /// 'submitted'. A thrown or rejected send sets code 'script-error'.
    /// </summary>
    public static string StartSend(string id, string chatType, string text, bool prepared = false)
        => $$"""
(() => {
    const id = {{JsonConvert.SerializeObject(id)}}, platform = {{JsonConvert.SerializeObject(chatType)}};
    const runtime = window.__IQUARETIA_QUICK_RUNTIME__;
    const request = { id, status: 'running', result: null };
    if (runtime && runtime.busy === true) window.__IQUARETIA_QUICK_BUSY_REQUEST__ = request;
    else window.__IQUARETIA_QUICK_REQUEST__ = request;
    const finish = (success, error) => {
        const source = runtime && runtime.lastResult || window.__IQUARETIA_QUICK_RESULT__ || {};
        request.result = { success: success === true && source.status === 'submitted', status: source.status || 'failed',
            code: error ? 'script-error' : source.code || (success ? 'submitted' : 'send-failed'),
            message: error ? '快捷回复发送失败，请检查聊天页面。' : source.message || '' };
        request.status = 'done';
    };
    if (!runtime || runtime.platform !== platform || typeof window.fastSendMessage !== 'function') {
        request.result = { success: false, status: 'failed', code: 'not-ready', message: '快捷回复脚本尚未就绪，请稍后重试。' };
        request.status = 'done';
        return true;
    }
    if (runtime.busy === true) {
        request.result = { success: false, status: 'failed', code: 'busy', message: '上一条快捷回复尚未完成，请稍候。' };
        request.status = 'done';
        return true;
    }
    if ({{(prepared ? "true" : "false")}}) {
        if (typeof window.sendPreparedMessage !== 'function') {
            request.result = { success: false, status: 'failed', code: 'prepared-not-supported', message: '请更新聊天脚本后再发送快捷回复。' };
            request.status = 'done';
            return true;
        }
        try { Promise.resolve(window.sendPreparedMessage({{JsonConvert.SerializeObject(text)}})).then(value => {
            request.result = value && typeof value === 'object' ? value : { success: false, status: 'unknown', code: 'result-unconfirmed' };
            request.status = 'done';
        }, error => { request.result = { success: false, status: 'unknown', code: 'script-error', message: '发送结果待核实，请查看聊天记录；不会自动重发。' }; request.status = 'done'; }); }
        catch (_) { request.result = { success: false, status: 'unknown', code: 'script-error' }; request.status = 'done'; }
        return true;
    }
    try { Promise.resolve(window.fastSendMessage({{JsonConvert.SerializeObject(text)}}, false)).then(value => finish(value), error => finish(false, error)); }
    catch (error) { finish(false, error); }
    return true;
})()
""";

    /// <summary>
    /// Checks both request slots for the id and returns null if neither holds it. Each slot keeps
    /// only the latest request, so an earlier id replaced by a newer StartSend reads as null.
    /// </summary>
    public static string ReadSend(string id)
        => $"(() => {{ const id = {JsonConvert.SerializeObject(id)}; return [window.__IQUARETIA_QUICK_REQUEST__, window.__IQUARETIA_QUICK_BUSY_REQUEST__].find(request => request && request.id === id) || null; }})()";

    /// <summary>
    /// Hosts is a params array, so each table entry lists its hosts inline.
    /// </summary>
    private sealed record Platform(string ChatType, int ScriptType, string Artifact, params string[] Hosts);
}
