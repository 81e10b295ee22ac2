using System;
using System.Text.RegularExpressions;

namespace ZenraTix.Models.ChatViewUtil;

/// <summary>
/// Facebook、Messenger、Instagram 与 Facebook Business 的页面识别和脚本校验。
/// </summary>
internal static class MetaScriptInjectionValidator
{
    public const string InstagramVariant = "INSTAGRAM";
    public const string MessengerVariant = "MESSENGER";
    public const string FacebookVariant = "FACEBOOK";
    public const string FacebookMessengerVariant = "FACEBOOK_MESSENGER";
    public const string FbbizVariant = "FBBIZ";

    private const string FacebookMessagesThreadPattern = @"^/messages/(?:e2ee/)?t/([^/]+)(?:/|$)";
    private const string MessengerThreadPattern = @"^/(?:e2ee/)?t/([^/]+)(?:/|$)";
    private const string InstagramDirectPattern = @"^/direct/t/([^/]+)(?:/|$)";

    public static bool TryGetVariant(string? chatType, string? url, out string variant)
    {
        variant = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        switch (chatType?.ToLowerInvariant())
        {
            case "instagram" when HostMatches(host, "instagram.com"):
                variant = InstagramVariant;
                return true;
            case "messenger" when HostMatches(host, "messenger.com"):
                variant = MessengerVariant;
                return true;
            case "facebook" when HostMatches(host, "facebook.com") && host != "business.facebook.com":
                variant = Regex.IsMatch(uri.AbsolutePath, @"^/messages(?:/|$)", RegexOptions.IgnoreCase)
                    ? FacebookMessengerVariant
                    : FacebookVariant;
                return true;
            case "fbbiz" when host == "business.facebook.com":
                variant = FbbizVariant;
                return true;
        }

        return false;
    }

    /// <summary>
    /// facebook.com/messages/t/{id} 的会话 ID，不是该路由时返回空。
    /// </summary>
    public static string GetFacebookMessagesThreadId(string? url)
    {
        if (!TryGetVariant("facebook", url, out var variant) || variant != FacebookMessengerVariant)
        {
            return string.Empty;
        }

        return MatchThreadId(url!, FacebookMessagesThreadPattern);
    }

    public static bool IsInstagramDirectUrl(string? url)
    {
        return TryGetVariant("instagram", url, out _) &&
               !string.IsNullOrEmpty(MatchThreadId(url!, InstagramDirectPattern));
    }

    public static bool IsMessengerThreadUrl(string? url)
    {
        return !string.IsNullOrEmpty(GetMessengerThreadId(url));
    }

    public static string GetMessengerThreadId(string? url)
    {
        return TryGetVariant("messenger", url, out _)
            ? MatchThreadId(url!, MessengerThreadPattern)
            : string.Empty;
    }

    /// <summary>
    /// 脚本类型与版本（QiUtil.getScriptTxt 的参数）。
    /// </summary>
    public static (int ScriptType, string ScriptVersion) GetScriptType(string variant) => variant switch
    {
        InstagramVariant => (25, string.Empty),
        MessengerVariant => (27, string.Empty),
        FacebookMessengerVariant => (23, "messenger"),
        FbbizVariant => (2301, string.Empty),
        _ => (23, string.Empty)
    };

    public static string GetLoggedInPageValidationScript(string variant) => variant switch
    {
        InstagramVariant => """
            (() => {
                const host = location.hostname.toLowerCase();
                return (host === 'instagram.com' || host.endsWith('.instagram.com')) &&
                    /^\/direct(?:\/|$)/i.test(location.pathname) &&
                    !!document.querySelector("main, [role='main']");
            })()
            """,
        MessengerVariant => """
            (() => {
                const host = location.hostname.toLowerCase();
                return (host === 'messenger.com' || host.endsWith('.messenger.com')) &&
                    !!document.querySelector("[role='main'], [role='navigation']");
            })()
            """,
        FacebookMessengerVariant => """
            (() => {
                const host = location.hostname.toLowerCase();
                return (host === 'facebook.com' || host.endsWith('.facebook.com')) &&
                    /^\/messages(?:\/|$)/i.test(location.pathname) &&
                    !!document.querySelector("[role='main'], [role='navigation']");
            })()
            """,
        FbbizVariant => """
            (() => {
                return location.hostname.toLowerCase() === 'business.facebook.com' &&
                    /^\/latest\/inbox(?:\/|$)/i.test(location.pathname) &&
                    !!document.body;
            })()
            """,
        _ => """
            (() => {
                const host = location.hostname.toLowerCase();
                return (host === 'facebook.com' || host.endsWith('.facebook.com')) &&
                    !/^\/messages(?:\/|$)/i.test(location.pathname) &&
                    !!document.querySelector("[role='banner'], [role='main'], [role='navigation']");
            })()
            """
    };

    public static string GetLoadedScriptValidationScript(string variant) => $$"""
        (() => {
            try {
                return window["__IQUARETIA_{{variant}}_LOADED__"] === true &&
                    typeof window["__IQUARETIA_{{variant}}_HEALTH__"] === 'function' &&
                    typeof window["__IQUARETIA_{{variant}}_REBIND__"] === 'function' &&
                    typeof window.fastSendMessage === 'function' &&
                    typeof window.resetQuaretiaStatus === 'function' &&
                    typeof window.iQuaretiaMessageContentTrans === 'function';
            } catch (_) {
                return false;
            }
        })()
        """;

    public static string GetInjectionValidationScript(string variant) => $$"""
        (() => {
            try {
                const health = window["__IQUARETIA_{{variant}}_HEALTH__"];
                return window["__IQUARETIA_{{variant}}_LOADED__"] === true &&
                    window["__IQUARETIA_{{variant}}_ACTIVE__"] === true &&
                    typeof health === 'function' && health() === true &&
                    typeof window.fastSendMessage === 'function' &&
                    typeof window.resetQuaretiaStatus === 'function' &&
                    typeof window.iQuaretiaMessageContentTrans === 'function';
            } catch (_) {
                return false;
            }
        })()
        """;

    public static string GetRebindValidationScript(string variant) => $$"""
        (() => {
            try {
                const rebind = window["__IQUARETIA_{{variant}}_REBIND__"];
                const health = window["__IQUARETIA_{{variant}}_HEALTH__"];
                return typeof rebind === 'function' && rebind() === true &&
                    typeof health === 'function' && health() === true;
            } catch (_) {
                return false;
            }
        })()
        """;

    public static string GetGuardValidationScript(string variant) => $$"""
        (() => {
            try {
                const health = window["__IQUARETIA_{{variant}}_GUARD_HEALTH__"];
                return window["__IQUARETIA_{{variant}}_GUARD_LOADED__"] === true &&
                    typeof health === 'function' && health() === true;
            } catch (_) {
                return false;
            }
        })()
        """;

    public static string GetResetInjectionMarkersScript(string variant) => $$"""
        (() => {
            const prefix = "__IQUARETIA_{{variant}}_";
            try { const dispose = window[prefix + "DISPOSE__"]; if (typeof dispose === 'function') dispose(); } catch (_) {}
            try { const dispose = window[prefix + "GUARD_DISPOSE__"]; if (typeof dispose === 'function') dispose(); } catch (_) {}
            ["RUNTIME__", "LOADED__", "ACTIVE__", "HEALTH__", "REBIND__", "DISPOSE__"]
                .forEach(suffix => delete window[prefix + suffix]);
            ["RUNTIME__", "LOADED__", "HEALTH__", "REBIND__", "DISPOSE__"]
                .forEach(suffix => delete window[prefix + "GUARD_" + suffix]);
        })()
        """;

    /// <summary>
    /// 主脚本未确认正常时，拦截输入框中含中文内容的回车和发送按钮。
    /// </summary>
    public static string GetSendGuardInstallationScript(string variant) => $$"""
        (() => {
            const prefix = "__IQUARETIA_{{variant}}_";
            const existing = window[prefix + "GUARD_RUNTIME__"];
            if (existing && typeof existing.rebind === 'function') return existing.rebind();
            const editorOf = node => {
                const element = node instanceof Element ? node : null;
                return element && element.closest("[contenteditable='true'][role='textbox'], div[contenteditable='true'][aria-label], textarea");
            };
            const textOf = editor => editor ? (typeof editor.value === 'string' ? editor.value : editor.innerText || editor.textContent || '') : '';
            const mainReady = () => {
                try { const health = window[prefix + "HEALTH__"]; return typeof health === 'function' && health() === true; }
                catch (_) { return false; }
            };
            const shouldBlock = editor => !mainReady() && !!editor &&
                !editor.closest("[role='search'], [data-comment-id]") &&
                /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(textOf(editor));
            const stop = event => { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); };
            const keydown = event => {
                if ((event.key !== 'Enter' && event.keyCode !== 13) || event.shiftKey || event.isComposing || event.keyCode === 229) return;
                if (shouldBlock(editorOf(event.target))) stop(event);
            };
            const click = event => {
                const target = event.target instanceof Element ? event.target : null;
                const button = target && target.closest("[role='button'], button");
                if (!button) return;
                const label = ((button.getAttribute('aria-label') || '') + ' ' + (button.getAttribute('title') || '')).toLowerCase();
                if (!/send|发送|傳送|送出|enviar/.test(label) && button.id !== 'new_btn_div') return;
                if (shouldBlock(editorOf(document.activeElement))) stop(event);
            };
            const runtime = {
                disposed: false,
                rebind: () => !runtime.disposed,
                dispose: () => {
                    if (runtime.disposed) return true;
                    runtime.disposed = true;
                    document.removeEventListener('keydown', keydown, true);
                    document.removeEventListener('click', click, true);
                    window[prefix + "GUARD_LOADED__"] = false;
                    ["RUNTIME__", "HEALTH__", "REBIND__", "DISPOSE__"].forEach(suffix => delete window[prefix + "GUARD_" + suffix]);
                    return true;
                }
            };
            document.addEventListener('keydown', keydown, true);
            document.addEventListener('click', click, true);
            window[prefix + "GUARD_RUNTIME__"] = runtime;
            window[prefix + "GUARD_LOADED__"] = true;
            window[prefix + "GUARD_HEALTH__"] = () => !runtime.disposed;
            window[prefix + "GUARD_REBIND__"] = runtime.rebind;
            window[prefix + "GUARD_DISPOSE__"] = runtime.dispose;
            return true;
        })()
        """;

    private static bool HostMatches(string host, string domain) =>
        host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);

    private static string MatchThreadId(string url, string pattern)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        var match = Regex.Match(uri.AbsolutePath, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : string.Empty;
    }
}
