/*
 * Holds JavaScript snippets that a host runs in an X/Twitter direct-message page, plus a C# URL
 * test that mirrors the scripts' host and route rule. The page check and IsTwitterUrl decide
 * whether a page qualifies. The main-runtime checks read globals keyed under __IQUARETIA_TWITTER_.
 * The guard script adds document listeners that hold back sending CJK text until the main
 * runtime's health function reports true. The reset script disposes both runtimes before deleting
 * their keys, so a later guard install starts fresh instead of reusing an old object.
 */
namespace ZenraTix.Models.ChatViewUtil;

internal static class TwitterScriptInjectionValidator
{
    /// <summary>
    /// Evaluates to true only when the host and route match and a main[role=main] element exists.
    /// It also needs either a chat root, DM container or conversation scroller, or else all three
    /// of a message list, a conversation header and a composer form holding a textarea. Each lookup
    /// searches the document first and then the shadow root of the xchatEmbedRoute element, so chat
    /// rendered inside that shadow tree is found, which document.querySelector alone would miss.
    /// </summary>
    public const string LoggedInPageValidationScript =
        "(() => {\n" +
        "    const host = location.hostname.toLowerCase();\n" +
        "    const path = location.pathname.toLowerCase();\n" +
        "    const hostMatches = host === 'x.com' || host.endsWith('.x.com') || host === 'twitter.com' || host.endsWith('.twitter.com');\n" +
        "    const routeMatches = path.indexOf('/home') === 0 || path.indexOf('/messages') === 0 || path.indexOf('/chat/') >= 0 || path === '/i/chat';\n" +
        "    const roots = () => {\n" +
        "        const embed = document.querySelector(\"[data-testid='xchatEmbedRoute']\");\n" +
        "        return [document, embed && embed.shadowRoot].filter(Boolean);\n" +
        "    };\n" +
        "    const query = selector => roots().map(root => root.querySelector(selector)).find(Boolean) || null;\n" +
        "    const form = query(\"form[data-testid='dm-composer-form']\");\n" +
        "    return hostMatches && routeMatches && !!query(\"main[role='main']\") &&\n" +
        "        (!!query(\"[data-xchat-root='route'], div[data-testid='dm-container'], div[data-testid='dm-conversation-scroller']\") ||\n" +
        "        (!!query(\"div[data-testid='dm-message-list-container'], div[data-testid='DmActivityViewport']\") &&\n" +
        "        !!query(\"div[data-testid='dm-conversation-header'], div[data-testid='dm-conversation-title-container']\") &&\n" +
        "        !!form && !!form.querySelector(\"textarea[data-testid='dm-composer-textarea'], textarea\")));\n" +
        "})()";

    /// <summary>
    /// Checks that the main runtime registered itself. The runtime object must carry exactly the
    /// expected version string and disposed === false. The loaded flag, the health and rebind
    /// globals and the three page functions must also exist. Unlike InjectionValidationScript, it
    /// never reads ACTIVE__ and only checks that health is a function without calling it. Any throw
    /// yields false.
    /// </summary>
    public const string RegistrationValidationScript =
        "(() => {" +
        " try {" +
        " const runtime = window[\"__IQUARETIA_TWITTER_RUNTIME__\"];" +
        " return !!runtime && runtime.version === 'source4-twitter-runtime-20261021.1' && runtime.disposed === false && typeof runtime.rebind === 'function' &&" +
        " window[\"__IQUARETIA_TWITTER_LOADED__\"] === true && typeof window[\"__IQUARETIA_TWITTER_HEALTH__\"] === 'function' &&" +
        " typeof window[\"__IQUARETIA_TWITTER_REBIND__\"] === 'function' &&" +
        " typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' &&" +
        " typeof window.iQuaretiaMessageContentTrans === 'function';" +
        " } catch (_) { return false; }" +
        " })()";
    /// <summary>
    /// Stricter than the registration check: ACTIVE__ must be true and health is called and must
    /// return exactly true, so a truthy non-boolean fails. A throw while reading these globals
    /// reports false rather than an error.
    /// </summary>
    public const string InjectionValidationScript =
        "(() => {" +
        " try {" +
        " const health = window[\"__IQUARETIA_TWITTER_HEALTH__\"];" +
        " return window[\"__IQUARETIA_TWITTER_LOADED__\"] === true && window[\"__IQUARETIA_TWITTER_ACTIVE__\"] === true &&" +
        " typeof health === 'function' && health() === true &&" +
        " typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' &&" +
        " typeof window.iQuaretiaMessageContentTrans === 'function';" +
        " } catch (_) { return false; }" +
        " })()";

    /// <summary>
    /// rebind is called before health is read, so the result reflects the page after rebinding.
    /// Both must return exactly true; a missing function or a throw gives false.
    /// </summary>
    public const string RebindValidationScript =
        "(() => {" +
        " try {" +
        " const rebind = window[\"__IQUARETIA_TWITTER_REBIND__\"]; const health = window[\"__IQUARETIA_TWITTER_HEALTH__\"];" +
        " return typeof rebind === 'function' && rebind() === true && typeof health === 'function' && health() === true;" +
        " } catch (_) { return false; }" +
        " })()";

    /// <summary>
    /// Reports on the guard from SendGuardInstallationScript. Its health returns true only while
    /// the guard is not disposed and the DM page still matches, and dispose sets LOADED__ to false.
    /// </summary>
    public const string GuardValidationScript =
        "(() => {" +
        " try {" +
        " const health = window[\"__IQUARETIA_TWITTER_GUARD_HEALTH__\"];" +
        " return window[\"__IQUARETIA_TWITTER_GUARD_LOADED__\"] === true && typeof health === 'function' && health() === true;" +
        " } catch (_) { return false; }" +
        " })()";

    /// <summary>
    /// Disposes the main runtime and then the guard, each in its own try, so a throw in one still
    /// lets the other run. Only then are the globals deleted. The guard list leaves out ACTIVE__,
    /// which the guard never sets. Deleting RUNTIME__ matters because the guard installer reuses
    /// whatever object it finds there.
    /// </summary>
    public const string ResetInjectionMarkersScript =
        "(() => {\n" +
        "    try { const dispose = window[\"__IQUARETIA_TWITTER_DISPOSE__\"]; if (typeof dispose === 'function') dispose(); } catch (_) {}\n" +
        "    try { const dispose = window[\"__IQUARETIA_TWITTER_GUARD_DISPOSE__\"]; if (typeof dispose === 'function') dispose(); } catch (_) {}\n" +
        "    [\"RUNTIME__\", \"LOADED__\", \"ACTIVE__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"]" +
        ".forEach(suffix => delete window[\"__IQUARETIA_TWITTER_\" + suffix]);\n" +
        "    [\"RUNTIME__\", \"LOADED__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"]" +
        ".forEach(suffix => delete window[\"__IQUARETIA_TWITTER_GUARD_\" + suffix]);\n" +
        "})()";

    /// <summary>
    /// While the main runtime's health is not true, cancels two actions when the composer textarea
    /// holds a CJK ideograph (U+3400–4DBF, U+4E00–9FFF, U+F900–FAFF): Enter presses in the
    /// textarea, and clicks on a send control inside the composer form. Listeners run in the
    /// capture phase on document, ahead of the page's own handlers. Shift+Enter and Enter during
    /// IME composition pass through. A repeat run finds RUNTIME__ and only calls rebind, adding no
    /// second set of listeners. The returned pageMatches() can be false while the listeners stay
    /// attached; dispose is idempotent and removes them.
    /// </summary>
    public const string SendGuardInstallationScript =
        "(() => {\n" +
        "    const runtimeKey = \"__IQUARETIA_TWITTER_GUARD_RUNTIME__\", loadedKey = \"__IQUARETIA_TWITTER_GUARD_LOADED__\", healthKey = \"__IQUARETIA_TWITTER_GUARD_HEALTH__\", rebindKey = \"__IQUARETIA_TWITTER_GUARD_REBIND__\", disposeKey = \"__IQUARETIA_TWITTER_GUARD_DISPOSE__\";\n" +
        "    const existing = window[runtimeKey]; if (existing && typeof existing.rebind === 'function') return existing.rebind();\n" +
        "    const routeMatches = () => { const host = location.hostname.toLowerCase(), path = location.pathname.toLowerCase(); return (host === 'x.com' || host.endsWith('.x.com') || host === 'twitter.com' || host.endsWith('.twitter.com')) && (path.indexOf('/home') === 0 || path.indexOf('/messages') === 0 || path.indexOf('/chat/') >= 0 || path === '/i/chat'); };\n" +
        "    const roots = () => { const embed = document.querySelector(\"[data-testid='xchatEmbedRoute']\"); return [document, embed && embed.shadowRoot].filter(Boolean); };\n" +
        "    const query = selector => roots().map(root => root.querySelector(selector)).find(Boolean) || null;\n" +
        "    const form = () => query(\"form[data-testid='dm-composer-form']\");\n" +
        "    const input = () => { const root = form(); return root ? root.querySelector(\"textarea[data-testid='dm-composer-textarea'], textarea\") : null; };\n" +
        "    const pageMatches = () => routeMatches() && !!query(\"main[role='main']\") && !!query(\"div[data-testid='dm-message-list-container'], div[data-testid='DmActivityViewport']\") && !!input();\n" +
        "    const mainReady = () => { try { const health = window[\"__IQUARETIA_TWITTER_HEALTH__\"]; return typeof health === 'function' && health() === true; } catch (_) { return false; } };\n" +
        "    const shouldBlock = () => { const element = input(); return !mainReady() && !!element && /[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]/.test(element.value || ''); };\n" +
        "    const inInput = event => { const element = input(), path = typeof event.composedPath === 'function' ? event.composedPath() : []; return !!element && (event.target === element || path.indexOf(element) >= 0); };\n" +
        "    const stop = event => { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); };\n" +
        "    const keydown = event => { if ((event.key === 'Enter' || event.keyCode === 13) && !event.shiftKey && !event.isComposing && inInput(event) && shouldBlock()) stop(event); };\n" +
        "    const click = event => { const root = form(), path = typeof event.composedPath === 'function' ? event.composedPath() : []; const target = [event.target, ...path].map(element => element && typeof element.closest === 'function' ? element.closest(\"#new_btn_div, #old_btn_div, button[data-testid='dm-composer-send-button']\") : null).find(element => element && root && root.contains(element)); if (target && shouldBlock()) stop(event); };\n" +
        "    const runtime = { disposed: false, rebind: () => !runtime.disposed && pageMatches(), dispose: () => { if (runtime.disposed) return true; runtime.disposed = true; document.removeEventListener('keydown', keydown, true); document.removeEventListener('click', click, true); window[loadedKey] = false; delete window[healthKey]; delete window[rebindKey]; delete window[disposeKey]; delete window[runtimeKey]; return true; }};\n" +
        "    document.addEventListener('keydown', keydown, true); document.addEventListener('click', click, true); window[runtimeKey] = runtime; window[loadedKey] = true; window[healthKey] = () => !runtime.disposed && pageMatches(); window[rebindKey] = runtime.rebind; window[disposeKey] = runtime.dispose; return runtime.rebind();\n" +
        "})()";

    public static bool IsTwitterUrl(string url)
    {
        // Null, relative or unparsable input returns false instead of throwing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Lowercasing both parts lets the ordinal comparisons below act case-insensitively, as the
        // scripts' toLowerCase does.
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.ToLowerInvariant();
        var hostMatches = host == "x.com" || host.EndsWith(".x.com", StringComparison.Ordinal) ||
            host == "twitter.com" || host.EndsWith(".twitter.com", StringComparison.Ordinal);
        var routeMatches = path.StartsWith("/home", StringComparison.Ordinal) ||
            path.StartsWith("/messages", StringComparison.Ordinal) ||
            path.Contains("/chat/", StringComparison.Ordinal) ||
            path.Equals("/i/chat", StringComparison.Ordinal);
        return hostMatches && routeMatches;
    }
}
