/*
 * JavaScript checks for TikTok messaging pages: a route and DOM readiness check, a registration
 * check that requires an undisposed runtime carrying a fixed version string, runtime health,
 * rebind, send-guard health, a combined reset, and send-guard installation. The scripts share
 * window keys under two prefixes: one for the main runtime and one for the guard. The reset script
 * disposes of both and deletes both sets. IsTiktokUrl applies in C# the route rule the scripts
 * repeat: HTTPS, the default port, no user info, tiktok.com or a subdomain, and a path of "/" or
 * under /messages.
 */
namespace ZenraTix.Models.ChatViewUtil;

internal static class TiktokScriptInjectionValidator
{
    /// <summary>
    /// On "/" the check passes as soon as body exists, because the guard must be registered before
    /// the direct-message drawer appears. On /messages it waits for one of the inbox elements. The
    /// port must be empty or 443.
    /// </summary>
    public const string LoggedInPageValidationScript = "(() => {\n" +
        "    const host = location.hostname.toLowerCase();\n" +
        "    const path = location.pathname.toLowerCase();\n" +
        "    const routeMatches = location.protocol === 'https:' && !location.username && !location.password &&\n" +
        "        (!location.port || location.port === '443') && (host === 'tiktok.com' || host.endsWith('.tiktok.com')) &&\n" +
        "        (path === '/' || /^\\/messages(?:\\/|$)/.test(path));\n" +
        "    // The homepage opens DMs without navigating. Register the observer\n" +
        "    // before the drawer exists; only its chatbox may handle messages.\n" +
        "    if (routeMatches && path === '/') return !!document.body;\n" +
        "    // Modern inboxes mount the conversation and Draft.js composer later.\n" +
        "    return routeMatches && !!document.querySelector(\"[data-e2e='dm-new-conversation-list'], [data-e2e='dm-new-chatbox'], [data-e2e='dm-new-message-list'], #main-content-messages\");\n" +
        "})()";

    /// <summary>
    /// The runtime's version must equal the fixed string and disposed must be strictly false, so a
    /// runtime from a different build fails and must be reinstalled. health() is not called here.
    /// </summary>
    public const string RegistrationValidationScript = "(() => { try { const runtime = window[\"__IQUARETIA_TIKTOK_RUNTIME__\"]; return !!runtime && runtime.version === 'source4-tiktok-runtime-20261023.2' && runtime.disposed === false && typeof runtime.rebind === 'function' && window[\"__IQUARETIA_TIKTOK_LOADED__\"] === true && typeof window[\"__IQUARETIA_TIKTOK_HEALTH__\"] === 'function' && typeof window[\"__IQUARETIA_TIKTOK_REBIND__\"] === 'function' && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()";

    /// <summary>
    /// Passes only when the loaded and active flags and the health() result are all strictly true
    /// and the three global functions exist; any throw yields false.
    /// </summary>
    public const string InjectionValidationScript = "(() => { try { const health = window[\"__IQUARETIA_TIKTOK_HEALTH__\"]; return window[\"__IQUARETIA_TIKTOK_LOADED__\"] === true && window[\"__IQUARETIA_TIKTOK_ACTIVE__\"] === true && typeof health === 'function' && health() === true && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()";

    /// <summary>
    /// Calls rebind first and then health, so the check also performs the rebind.
    /// </summary>
    public const string RebindValidationScript = "(() => { try { const rebind = window[\"__IQUARETIA_TIKTOK_REBIND__\"]; const health = window[\"__IQUARETIA_TIKTOK_HEALTH__\"]; return typeof rebind === 'function' && rebind() === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()";

    /// <summary>
    /// On the home page (exact "/"), health() may return false because no drawer chatbox exists
    /// yet; idleHome lets the guard pass there as long as its health function exists. Elsewhere
    /// health() must return true. The guard's runtime must also carry the guard version and be
    /// undisposed.
    /// </summary>
    public const string GuardValidationScript = "(() => { try { const runtime = window[\"__IQUARETIA_TIKTOK_GUARD_RUNTIME__\"]; const health = window[\"__IQUARETIA_TIKTOK_GUARD_HEALTH__\"]; const host = location.hostname.toLowerCase(); const idleHome = location.pathname === '/' && location.protocol === 'https:' && !location.username && !location.password && (!location.port || location.port === '443') && (host === 'tiktok.com' || host.endsWith('.tiktok.com')); return !!runtime && runtime.version === 'source4-tiktok-guard-20261023.2' && runtime.disposed === false && window[\"__IQUARETIA_TIKTOK_GUARD_LOADED__\"] === true && typeof health === 'function' && (health() === true || idleHome); } catch (_) { return false; } })()";

    /// <summary>
    /// Each dispose runs in its own try, so a failure in the main runtime's dispose does not skip
    /// the guard's. The six main keys and five guard keys are then deleted regardless.
    /// </summary>
    public const string ResetInjectionMarkersScript = "(() => {\n" +
        "    try { const dispose = window[\"__IQUARETIA_TIKTOK_DISPOSE__\"]; if (typeof dispose === 'function') dispose(); } catch (_) {}\n" +
        "    try { const dispose = window[\"__IQUARETIA_TIKTOK_GUARD_DISPOSE__\"]; if (typeof dispose === 'function') dispose(); } catch (_) {}\n" +
        "    [\"RUNTIME__\", \"LOADED__\", \"ACTIVE__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"].forEach(suffix => delete window[\"__IQUARETIA_TIKTOK_\" + suffix]);\n" +
        "    [\"RUNTIME__\", \"LOADED__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"].forEach(suffix => delete window[\"__IQUARETIA_TIKTOK_GUARD_\" + suffix]);\n" +
        "})()";

    /// <summary>
    /// A runtime with the same version that is still undisposed is reused through rebind; any other
    /// existing runtime is disposed before a new one is installed. Off-route pages return false
    /// without installing. A send is cancelled only when the page matches, the main runtime is
    /// unhealthy, and the visible composer's text is non-empty after zero-width characters are
    /// removed and the rest is trimmed. Enter is ignored with Shift, Ctrl, or IME input
    /// (isComposing or keyCode 229). composedPath lets an event retargeted from shadow DOM still
    /// count. The return value is rebind(), so on an idle home page this returns false even after
    /// installing.
    /// </summary>
    public const string SendGuardInstallationScript = "(() => {\n" +
        "    const runtimeKey = \"__IQUARETIA_TIKTOK_GUARD_RUNTIME__\", loadedKey = \"__IQUARETIA_TIKTOK_GUARD_LOADED__\", healthKey = \"__IQUARETIA_TIKTOK_GUARD_HEALTH__\", rebindKey = \"__IQUARETIA_TIKTOK_GUARD_REBIND__\", disposeKey = \"__IQUARETIA_TIKTOK_GUARD_DISPOSE__\";\n" +
        "    const version = 'source4-tiktok-guard-20261023.2';\n" +
        "    const existing = window[runtimeKey]; if (existing && existing.version === version && existing.disposed === false && typeof existing.rebind === 'function') return existing.rebind();\n" +
        "    if (existing && typeof existing.dispose === 'function') existing.dispose();\n" +
        "    const routeMatches = () => { const host = location.hostname.toLowerCase(), path = location.pathname.toLowerCase(); return location.protocol === 'https:' && !location.username && !location.password && (!location.port || location.port === '443') && (host === 'tiktok.com' || host.endsWith('.tiktok.com')) && (path === '/' || /^\\/messages(?:\\/|$)/.test(path)); };\n" +
        "    if (!routeMatches()) return false;\n" +
        "    const visible = node => { for (let current = node; current && current.nodeType === 1; current = current.parentElement) { const style = window.getComputedStyle(current); if (current.hidden || current.getAttribute('aria-hidden') === 'true' || style.display === 'none' || style.visibility === 'hidden') return false; } return !!node && node.isConnected !== false; };\n" +
        "    const chatbox = () => Array.from(document.querySelectorAll(location.pathname === '/' ? \"[data-testid='dm-new-drawer'] [data-e2e='dm-new-chatbox']\" : \"[data-e2e='dm-new-chatbox'], #main-content-messages, [class*='DivChatBox']\")).find(visible);\n" +
        "    const composer = () => { const box = chatbox(); return box ? box.querySelector(\"[data-e2e='dm-new-chat-bottom'], div[class*='DivChatBottom']\") : null; };\n" +
        "    const input = () => { const root = composer(); return root ? root.querySelector(\"[role='textbox'][contenteditable='true'], [role='textbox'][contenteditable='plaintext-only'], [role='textbox']\") : null; };\n" +
        "    const pageMatches = () => { if (!routeMatches()) return false; if (location.pathname === '/') { const box = chatbox(); return !!box && !!box.querySelector(\"[data-e2e='dm-new-message-list']\") && !!input(); } return !!document.querySelector(\"[data-e2e='dm-new-conversation-list'], [data-e2e='dm-new-chatbox'], [data-e2e='dm-new-message-list'], #main-content-messages\"); };\n" +
        "    const mainReady = () => { try { const health = window[\"__IQUARETIA_TIKTOK_HEALTH__\"]; return typeof health === 'function' && health() === true; } catch (_) { return false; } };\n" +
        "    const shouldBlock = () => { const element = input(); return pageMatches() && !mainReady() && !!element && (element.innerText || element.textContent || '').replace(/[\\u200B-\\u200D\\uFEFF]/g, '').trim().length > 0; };\n" +
        "    const inInput = event => { const element = input(), path = typeof event.composedPath === 'function' ? event.composedPath() : []; return !!element && (event.target === element || path.indexOf(element) >= 0); };\n" +
        "    const stop = event => { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); };\n" +
        "    const keydown = event => { if ((event.key === 'Enter' || event.keyCode === 13) && !event.shiftKey && !event.ctrlKey && !event.isComposing && event.keyCode !== 229 && inInput(event) && shouldBlock()) stop(event); };\n" +
        "    const click = event => { const target = event.target && typeof event.target.closest === 'function' ? event.target.closest(\"#new_btn_div, [data-e2e='message-send-new'], [data-e2e='dm-new-send-btn'], [data-e2e='dm-new-message-send'], [data-e2e='dm-new-send-button'], [data-testid='dm-new-send-btn'], [data-e2e='message-send'], [class*='StyledSendButton']\") : null, root = composer(); if (target && root && root.contains(target) && shouldBlock()) stop(event); };\n" +
        "    const runtime = { version, disposed: false, rebind: () => !runtime.disposed && pageMatches(), dispose: () => { if (runtime.disposed) return true; runtime.disposed = true; document.removeEventListener('keydown', keydown, true); document.removeEventListener('click', click, true); window[loadedKey] = false; delete window[healthKey]; delete window[rebindKey]; delete window[disposeKey]; delete window[runtimeKey]; return true; } };\n" +
        "    document.addEventListener('keydown', keydown, true); document.addEventListener('click', click, true); window[runtimeKey] = runtime; window[loadedKey] = true; window[healthKey] = () => !runtime.disposed && pageMatches(); window[rebindKey] = runtime.rebind; window[disposeKey] = runtime.dispose; return runtime.rebind();\n" +
        "})()";

    public static bool IsTiktokUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo))
            return false;
        string host = uri.Host.ToLowerInvariant();
        string path = uri.AbsolutePath.ToLowerInvariant();
        return (host == "tiktok.com" || host.EndsWith(".tiktok.com", StringComparison.Ordinal)) &&
            (path == "/" || path == "/messages" || path.StartsWith("/messages/", StringComparison.Ordinal));
    }
}
