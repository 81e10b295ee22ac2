/*
 * Holds JavaScript that the host runs inside a Teams web page, plus a host-side URL check.
 * Validation scripts read window globals published by a main bundle and by a fallback send guard.
 * The reset script disposes both and deletes their markers, so the next injection starts fresh.
 * The guard adds capture-phase keydown, click and submit listeners on document. These cancel
 * Enter, send-button clicks and form submits while the compose input contains CJK ideographs and
 * the main bundle's health check fails, and they let events aimed at the main runtime's own native
 * targets pass. Running the installer again reuses an existing guard through its rebind.
 */
using System;

namespace ZenraTix.Models.ChatViewUtil;

/// <summary>
/// Owns the contract between the packaged Teams Web Script and the host C# code.
/// </summary>
internal static class TeamsScriptInjectionValidator
{
    /// <summary>
    /// Checks for a Teams v2 page whose compose footer holds an editable input.
    /// </summary>
    public const string LoggedInPageValidationScript = """
(() => {
    const host = location.hostname.toLowerCase();
    const path = location.pathname.toLowerCase();
    const footer = document.querySelector("[data-tid='chat-pane-compose-message-footer']");
    const ckeditor = footer && footer.querySelector("[data-tid='ckeditor']");
    const input = ckeditor &&
        (ckeditor.matches("[contenteditable], [role='textbox']")
            ? ckeditor : ckeditor.querySelector("[contenteditable], [role='textbox']")) ||
        footer && footer.querySelector("[contenteditable][role='textbox']");
    return host === 'teams.live.com' && path.indexOf('/v2/') === 0 && !!footer && !!input;
})()
""";

    /// <summary>
    /// Confirms that the main bundle is loaded, active and healthy and exposes
    /// its send, reset and translation functions.
    /// </summary>
    public const string InjectionValidationScript = """
(() => {
    try {
        const health = window["__IQUARETIA_TEAMS_HEALTH__"];
        return window["__IQUARETIA_TEAMS_LOADED__"] === true &&
            window["__IQUARETIA_TEAMS_ACTIVE__"] === true &&
            typeof health === 'function' && health() === true &&
            typeof window.fastSendMessage === 'function' &&
            typeof window.resetQuaretiaStatus === 'function' &&
            typeof window.iQuaretiaMessageContentTrans === 'function';
    } catch (_) {
        return false;
    }
})()
""";

    /// <summary>
    /// Proves the bundle can still bind to an already loaded Teams page.
    /// </summary>
    public const string RebindValidationScript = """
(() => {
    try {
        const rebind = window["__IQUARETIA_TEAMS_REBIND__"];
        const health = window["__IQUARETIA_TEAMS_HEALTH__"];
        return typeof rebind === 'function' && rebind() === true &&
            typeof health === 'function' && health() === true;
    } catch (_) {
        return false;
    }
})()
""";

    /// <summary>
    /// Confirms that the send guard is loaded and healthy.
    /// </summary>
    public const string GuardValidationScript = """
(() => {
    try {
        const health = window["__IQUARETIA_TEAMS_GUARD_HEALTH__"];
        return window["__IQUARETIA_TEAMS_GUARD_LOADED__"] === true &&
            typeof health === 'function' && health() === true;
    } catch (_) {
        return false;
    }
})()
""";

    /// <summary>
    /// Disposes previously loaded runtimes and clears their markers.
    /// </summary>
    public const string ResetInjectionMarkersScript = """
(() => {
    try {
        const dispose = window["__IQUARETIA_TEAMS_DISPOSE__"];
        if (typeof dispose === 'function') dispose();
    } catch (_) {}
    try {
        const guardDispose = window["__IQUARETIA_TEAMS_GUARD_DISPOSE__"];
        if (typeof guardDispose === 'function') guardDispose();
    } catch (_) {}
    window.__iQuaretia_Teams_Injected = false;
    ["RUNTIME__", "LOADED__", "ACTIVE__", "HEALTH__", "REBIND__", "DISPOSE__"]
        .forEach(suffix => delete window["__IQUARETIA_TEAMS_" + suffix]);
    ["RUNTIME__", "LOADED__", "HEALTH__", "REBIND__", "DISPOSE__"]
        .forEach(suffix => delete window["__IQUARETIA_TEAMS_GUARD_" + suffix]);
})()
""";

    /// <summary>Installs a focused native-event guard when the main bundle is unavailable.</summary>
    public const string SendGuardInstallationScript = """
(() => {
    const runtimeKey = "__IQUARETIA_TEAMS_GUARD_RUNTIME__";
    const loadedKey = "__IQUARETIA_TEAMS_GUARD_LOADED__";
    const healthKey = "__IQUARETIA_TEAMS_GUARD_HEALTH__";
    const rebindKey = "__IQUARETIA_TEAMS_GUARD_REBIND__";
    const disposeKey = "__IQUARETIA_TEAMS_GUARD_DISPOSE__";
    const existing = window[runtimeKey];
    if (existing && typeof existing.rebind === 'function') return existing.rebind();
    const footer = () => document.querySelector("[data-tid='chat-pane-compose-message-footer']");
    const input = () => {
        const root = footer();
        if (!root) return null;
        const ckeditor = root.querySelector("[data-tid='ckeditor']");
        if (ckeditor) {
            if (ckeditor.matches("[contenteditable], [role='textbox']")) return ckeditor;
            const editable = ckeditor.querySelector("[contenteditable], [role='textbox']");
            if (editable) return editable;
        }
        return root.querySelector("[contenteditable][role='textbox']");
    };
    const pageMatches = () => location.hostname.toLowerCase() === 'teams.live.com' &&
        location.pathname.toLowerCase().indexOf('/v2/') === 0 &&
        !!footer() && !!input();
    const mainReady = () => { try { const health = window["__IQUARETIA_TEAMS_HEALTH__"]; return typeof health === 'function' && health() === true; } catch (_) { return false; } };
    const shouldBlock = () => { const element = input(); return !mainReady() && !!element && /[\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF]/.test(element.textContent || ''); };
    const eventPath = event => typeof event.composedPath === 'function' ? event.composedPath() : [];
    const inInput = event => {
        const element = input();
        return !!element && (event.target === element || element.contains(event.target) || eventPath(event).indexOf(element) >= 0);
    };
    const nativeEvent = event => {
        const main = window["__IQUARETIA_TEAMS_RUNTIME__"];
        if (!main) return false;
        const path = eventPath(event);
        return [main.nativeTarget, main.nativeSendTarget, main.nativeForm, main.nativeSubmitTarget]
            .some(target => !!target && (target === event.target || path.indexOf(target) >= 0 ||
                typeof target.contains === 'function' && target.contains(event.target)));
    };
    const sendTarget = event => {
        const root = footer();
        if (!root) return null;
        const selector = "[data-tid='sendMessageCommands-send'], [data-iquaretia-teams-send-proxy], #new_btn_div";
        const path = eventPath(event);
        if (event.target) path.unshift(event.target);
        for (const element of path) {
            if (!element || typeof element.closest !== 'function') continue;
            const target = element.closest(selector);
            if (target && root.contains(target)) return target;
        }
        return null;
    };
    const stop = event => { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); };
    const keydown = event => {
        if ((event.key === 'Enter' || event.keyCode === 13) && !event.shiftKey && !event.ctrlKey &&
            !event.isComposing && event.keyCode !== 229 && inInput(event) && shouldBlock()) stop(event);
    };
    const click = event => { if (!nativeEvent(event) && sendTarget(event) && shouldBlock()) stop(event); };
    const submit = event => {
        if (nativeEvent(event)) return;
        const element = input();
        const form = element && (element.form || element.closest('form'));
        if (form && (event.target === form || eventPath(event).indexOf(form) >= 0) && shouldBlock()) stop(event);
    };
    const runtime = { disposed: false, rebind: () => !runtime.disposed && pageMatches(), dispose: () => {
        if (runtime.disposed) return true;
        runtime.disposed = true;
        document.removeEventListener('keydown', keydown, true);
        document.removeEventListener('click', click, true);
        document.removeEventListener('submit', submit, true);
        window[loadedKey] = false;
        delete window[healthKey]; delete window[rebindKey]; delete window[disposeKey]; delete window[runtimeKey];
        return true;
    }};
    document.addEventListener('keydown', keydown, true);
    document.addEventListener('click', click, true);
    document.addEventListener('submit', submit, true);
    window[runtimeKey] = runtime;
    window[loadedKey] = true;
    window[healthKey] = () => !runtime.disposed && pageMatches();
    window[rebindKey] = runtime.rebind;
    window[disposeKey] = runtime.dispose;
    return runtime.rebind();
})()
""";

    public static bool IsTeamsUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && string.Equals(uri.Host, "teams.live.com", StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.StartsWith("/v2/", StringComparison.OrdinalIgnoreCase);
}
