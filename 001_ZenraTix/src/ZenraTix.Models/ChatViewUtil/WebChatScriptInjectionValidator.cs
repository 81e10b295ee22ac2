/*
 * Builds per-site JavaScript for Google Voice and Botim web chat from one template. Bindings
 * supplies the site-specific route, composer, input and sendTarget functions, and the page check
 * and guard installer splice that text in so the shared logic can call those names. Global keys
 * are __IQUARETIA_ plus Prefix plus a suffix, with a GUARD_ segment for the guard. Only Supports
 * and IsSupportedUrl reject other chat types; Prefix, ScriptType and Bindings give Botim output
 * for any value that is not googlevoice.
 */
using System.Text.RegularExpressions;

namespace ZenraTix.Models.ChatViewUtil;

internal static class WebChatScriptInjectionValidator
{
    public static bool Supports(string chatType) => chatType is "googlevoice" or "botim";
    public static string Prefix(string chatType) => chatType == "googlevoice" ? "GOOGLEVOICE" : "BOTIM";
    /// <summary>
    /// Returns 32 for googlevoice and 37 for every other value, unsupported ones included.
    /// </summary>
    public static int ScriptType(string chatType) => chatType == "googlevoice" ? 32 : 37;
    public static bool IsSupportedUrl(string url, string chatType)
    {
        // An unsupported chat type or an unparsable URL gives false before any host test.
        if (!Supports(chatType) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Google Voice needs its exact host and a /messages segment that ends at a slash or at the
        // end of the path. The pattern is unanchored, so /u/0/messages matches while /messagesx
        // does not. Botim accepts any path on its host.
        return chatType == "googlevoice"
            ? uri.Host.Equals("voice.google.com", StringComparison.OrdinalIgnoreCase) &&
                Regex.IsMatch(uri.AbsolutePath, @"/messages(?:/|$)", RegexOptions.IgnoreCase)
            : uri.Host.Equals("web.botim.me", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Google Voice treats as a send control a button inside the composer that is a proxy or
    /// #new_send_button, holds a send mat-icon, or sits in the second dense icon-button group.
    /// Botim accepts marked buttons or ones holding a send icon. Failing that, it falls back to the
    /// first child of the third child of the second row under .container, returned when the clicked
    /// node is that element or inside it. Without a composer, both return null.
    /// </summary>
    private static string Bindings(string chatType) => chatType == "googlevoice"
        ? "const route = () => location.hostname.toLowerCase() === 'voice.google.com' && /\\/messages(?:\\/|$)/i.test(location.pathname);\nconst composer = () => document.querySelector('.gvThreadDetails-messageEntryContainer');\nconst input = () => { const root = composer(); return root && root.querySelector(\"textarea[type='text'], textarea\"); };\nconst sendTarget = node => {\n    const root = composer(), button = node && typeof node.closest === 'function' && node.closest('button, [role=\"button\"]');\n    if (!root || !button || !root.contains(button)) return null;\n    if (button.matches('[data-iquaretia-googlevoice-send-proxy], #new_send_button') ||\n        button.querySelector(\"mat-icon[data-mat-icon-name='send'], mat-icon[svgicon='send']\")) return button;\n    const groups = root.querySelectorAll('.button-container.dense-icon-button-container');\n    return groups[1] && groups[1].contains(button) ? button : null;\n};"
        : "const route = () => location.hostname.toLowerCase() === 'web.botim.me';\nconst composer = () => document.querySelector('main.botim-main footer.footer') || document.querySelector('footer.footer');\nconst input = () => { const root = composer(); return root && root.querySelector('.message-input[contenteditable]'); };\nconst sendTarget = node => {\n    const root = composer(), button = node && typeof node.closest === 'function' && node.closest('button, [role=\"button\"], .btn');\n    if (!root) return null;\n    if (button && root.contains(button) && (button.matches('[data-iquaretia-botim-send-proxy], #new_btn_div, #old_btn_div') ||\n        button.querySelector('.icon-fasong.send-icon, .send-icon'))) return button;\n    const container = root.querySelector('.container');\n    const row = container && container.children[1], slot = row && row.children[2], legacy = slot && slot.children[0];\n    if (legacy && node && (legacy === node || legacy.contains(node))) return legacy;\n    return null;\n};";
    /// <summary>
    /// True only when the route matches and both the composer and its input exist.
    /// </summary>
    public static string PageValidation(string chatType) => "(() => {" + Bindings(chatType) + "return route() && !!composer() && !!input(); })()";
    /// <summary>
    /// For googlevoice the prefix is '__IQUARETIA_GOOGLEVOICE_', so the loaded key becomes
    /// '__IQUARETIA_GOOGLEVOICE_LOADED__'. LOADED__ and ACTIVE__ must be true, health must return
    /// true and the three shared page functions must exist; a throw gives false.
    /// </summary>
    public static string InjectionValidation(string chatType) => "(() => { try { const p = '__IQUARETIA_" + Prefix(chatType) + "_'; const health = window[p + 'HEALTH__']; return window[p + 'LOADED__'] === true && window[p + 'ACTIVE__'] === true && typeof health === 'function' && health() === true && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()";
    /// <summary>
    /// REBIND__ is called before HEALTH__, and both must return exactly true.
    /// </summary>
    public static string RebindValidation(string chatType) => "(() => { try { const p = '__IQUARETIA_" + Prefix(chatType) + "_'; return typeof window[p + 'REBIND__'] === 'function' && window[p + 'REBIND__']() === true && typeof window[p + 'HEALTH__'] === 'function' && window[p + 'HEALTH__']() === true; } catch (_) { return false; } })()";
    /// <summary>
    /// Reads the keys under the _GUARD_ segment that GuardInstallation writes.
    /// </summary>
    public static string GuardValidation(string chatType) => "(() => { try { const p = '__IQUARETIA_" + Prefix(chatType) + "_GUARD_'; return window[p + 'LOADED__'] === true && typeof window[p + 'HEALTH__'] === 'function' && window[p + 'HEALTH__']() === true; } catch (_) { return false; } })()";
    /// <summary>
    /// For the main prefix and then the guard prefix, calls DISPOSE__ if present, ignoring any
    /// throw, and then deletes all six suffixes. Disposing first removes the guard's listeners,
    /// which deleting the keys alone would leave attached.
    /// </summary>
    public static string ResetMarkers(string chatType) => "(() => { const p = '__IQUARETIA_" + Prefix(chatType) + "_'; for (const name of [p, p + 'GUARD_']) { try { if (typeof window[name + 'DISPOSE__'] === 'function') window[name + 'DISPOSE__'](); } catch (_) {} ['RUNTIME__','LOADED__','ACTIVE__','HEALTH__','REBIND__','DISPOSE__'].forEach(suffix => delete window[name + suffix]); } })()";
    /// <summary>
    /// Reuses a guard runtime only if it is not disposed. Blocking needs three things: the page
    /// matches, the main HEALTH__ does not return true, and the input has CJK ideographs, read from
    /// value for a textarea or from innerText/textContent for contenteditable. nativeEvent lets
    /// through events the main runtime claims or that touch its nativeTarget or nativeForm. Enter
    /// with any modifier, during composition or with keyCode 229 passes, as do Ctrl-clicks. Submit
    /// is stopped only when it targets the input's form. HEALTH__ and REBIND__ share one function.
    /// </summary>
    public static string GuardInstallation(string chatType) =>
        "(() => {" + Bindings(chatType) + "const prefix = '__IQUARETIA_" + Prefix(chatType) + "_', guard = prefix + 'GUARD_';\n" +
        "const existing = window[guard + 'RUNTIME__']; if (existing && !existing.disposed && typeof existing.rebind === 'function') return existing.rebind();\n" +
        "const page = () => route() && !!input();\nconst ready = () => { try { return typeof window[prefix + 'HEALTH__'] === 'function' && window[prefix + 'HEALTH__']() === true; } catch (_) { return false; } };\n" +
        "const shouldBlock = () => { const el = input(); return page() && !ready() && !!el && /[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]/.test(typeof el.value === 'string' ? el.value : el.innerText || el.textContent || ''); };\n" +
        "const path = event => typeof event.composedPath === 'function' ? event.composedPath() : [];\n" +
        "const nativeEvent = event => { const main = window[prefix + 'RUNTIME__']; if (!main) return false; if (typeof main.ownsNativeSendEvent === 'function' && main.ownsNativeSendEvent(event)) return true; return [main.nativeTarget, main.nativeForm].some(el => !!el && (el === event.target || el.contains(event.target) || path(event).includes(el))); };\n" +
        "const inInput = event => { const el = input(); return !!el && (el === event.target || el.contains(event.target) || path(event).includes(el)); };\n" +
        "const stop = event => { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); };\n" +
        "const keydown = event => { if ((event.key === 'Enter' || event.keyCode === 13) && !event.ctrlKey && !event.shiftKey && !event.altKey && !event.metaKey && !event.isComposing && event.keyCode !== 229 && !nativeEvent(event) && inInput(event) && shouldBlock()) stop(event); };\n" +
        "const click = event => { if (!event.ctrlKey && !nativeEvent(event) && [event.target, ...path(event)].some(sendTarget) && shouldBlock()) stop(event); };\n" +
        "const submit = event => { const el = input(), form = el && (el.form || el.closest('form')); if (form && form === event.target && !nativeEvent(event) && shouldBlock()) stop(event); };\n" +
        "const runtime = { disposed: false, rebind: () => !runtime.disposed && page(), dispose: () => { if (runtime.disposed) return true; runtime.disposed = true; document.removeEventListener('keydown', keydown, true); document.removeEventListener('click', click, true); document.removeEventListener('submit', submit, true); window[guard + 'LOADED__'] = false; ['RUNTIME__','HEALTH__','REBIND__','DISPOSE__'].forEach(suffix => delete window[guard + suffix]); return true; } };\n" +
        "document.addEventListener('keydown', keydown, true); document.addEventListener('click', click, true); document.addEventListener('submit', submit, true);\n" +
        "window[guard + 'RUNTIME__'] = runtime; window[guard + 'LOADED__'] = true; window[guard + 'HEALTH__'] = runtime.rebind; window[guard + 'REBIND__'] = runtime.rebind; window[guard + 'DISPOSE__'] = runtime.dispose;\n" +
        "return runtime.rebind(); })()";
}
