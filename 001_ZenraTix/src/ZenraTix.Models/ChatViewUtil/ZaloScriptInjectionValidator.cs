/*
 * Scripts for Zalo web chat: a page check that locates the composer's editable element, checks of
 * the main runtime's __IQUARETIA_ZALO_ globals, a reset, and a send guard with its own disposable
 * runtime under a GUARD_ segment. The guard and the page check pick the editor by the same
 * precedence. The guard blocks only while the main HEALTH__ is not true. Reset runs dispose before
 * deleting keys because only dispose removes the guard's listeners.
 */
namespace ZenraTix.Models.ChatViewUtil;

internal static class ZaloScriptInjectionValidator
{
    /// <summary>
    /// The composer is #chat-input-container-id or, failing that, #chat-box-input-container-id, and
    /// #richInput must lie inside it. The editor is #input_line_0 when present. Otherwise it is
    /// #richInput itself when contenteditable and not set to 'false', or else a
    /// contenteditable='true' descendant. The result is true only if that editor is inside the
    /// composer.
    /// </summary>
    public const string LoggedInPageValidationScript =
        "(() => {\n" +
        "    if (location.hostname.toLowerCase() !== 'chat.zalo.me') return false;\n" +
        "    const composer = document.querySelector('#chat-input-container-id') ||\n" +
        "        document.querySelector('#chat-box-input-container-id');\n" +
        "    const root = document.querySelector('#richInput');\n" +
        "    if (!composer || !root || !composer.contains(root)) return false;\n" +
        "    const line = root.querySelector('#input_line_0');\n" +
        "    const lineEditor = line && line.closest('[contenteditable]');\n" +
        "    const editor = line ? line :\n" +
        "        root.getAttribute('contenteditable') !== 'false' && root.matches('[contenteditable]') ? root :\n" +
        "        lineEditor && root.contains(lineEditor) ? lineEditor :\n" +
        "        root.querySelector('[contenteditable=\"true\"]');\n" +
        "    return !!editor && composer.contains(editor);\n" +
        "})()";

    /// <summary>
    /// LOADED__ and ACTIVE__ must be true, health must return exactly true and the three page
    /// functions must exist; any throw gives false.
    /// </summary>
    public const string InjectionValidationScript =
        "(() => { try { const health = window[\"__IQUARETIA_ZALO_HEALTH__\"]; return window[\"__IQUARETIA_ZALO_LOADED__\"] === true && window[\"__IQUARETIA_ZALO_ACTIVE__\"] === true && typeof health === 'function' && health() === true && typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' && typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()";

    /// <summary>
    /// rebind runs before health is read, and both must return exactly true.
    /// </summary>
    public const string RebindValidationScript =
        "(() => { try { const rebind = window[\"__IQUARETIA_ZALO_REBIND__\"], health = window[\"__IQUARETIA_ZALO_HEALTH__\"]; return typeof rebind === 'function' && rebind() === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()";

    /// <summary>
    /// Passes while the guard is loaded and its health returns true, which for the installed guard
    /// means it is not disposed and the page still matches.
    /// </summary>
    public const string GuardValidationScript =
        "(() => { try { const health = window[\"__IQUARETIA_ZALO_GUARD_HEALTH__\"]; return window[\"__IQUARETIA_ZALO_GUARD_LOADED__\"] === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()";

    /// <summary>
    /// Disposes the main and guard runtimes in separate try blocks so one failure does not skip the
    /// other. It then clears __iQuaretia_Zalo_Injected and deletes the keys. The guard list leaves
    /// out ACTIVE__, which the guard never sets.
    /// </summary>
    public const string ResetInjectionMarkersScript =
        "(() => { try { const dispose = window[\"__IQUARETIA_ZALO_DISPOSE__\"]; if (typeof dispose === 'function') dispose(); } catch (_) {} try { const dispose = window[\"__IQUARETIA_ZALO_GUARD_DISPOSE__\"]; if (typeof dispose === 'function') dispose(); } catch (_) {} window.__iQuaretia_Zalo_Injected = false; [\"RUNTIME__\", \"LOADED__\", \"ACTIVE__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"].forEach(suffix => delete window[\"__IQUARETIA_ZALO_\" + suffix]); [\"RUNTIME__\", \"LOADED__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"].forEach(suffix => delete window[\"__IQUARETIA_ZALO_GUARD_\" + suffix]); })()";

    /// <summary>
    /// Adds capture-phase keydown, click and submit listeners that cancel sending while the main
    /// HEALTH__ is not true and the editor's textContent holds a CJK ideograph. An existing runtime
    /// is reused through rebind; dispose deletes RUNTIME__, so the next install after a reset
    /// starts fresh. Enter counts when the target or composed path reaches the editor or
    /// #richInput, and Shift, Ctrl or keyCode 229 let it through. Clicks are matched on the target
    /// and then each path element against the send icon, a proxy or the btn divs inside the
    /// composer. nativeEvent exempts events the main runtime owns or that touch its four native
    /// targets.
    /// </summary>
    public const string SendGuardInstallationScript =
        "(() => {\n" +
        "    const runtimeKey = \"__IQUARETIA_ZALO_GUARD_RUNTIME__\";\n" +
        "    const loadedKey = \"__IQUARETIA_ZALO_GUARD_LOADED__\";\n" +
        "    const healthKey = \"__IQUARETIA_ZALO_GUARD_HEALTH__\";\n" +
        "    const rebindKey = \"__IQUARETIA_ZALO_GUARD_REBIND__\";\n" +
        "    const disposeKey = \"__IQUARETIA_ZALO_GUARD_DISPOSE__\";\n" +
        "    const existing = window[runtimeKey];\n" +
        "    if (existing && typeof existing.rebind === 'function') return existing.rebind();\n" +
        "    const composer = () => document.querySelector('#chat-input-container-id') ||\n" +
        "        document.querySelector('#chat-box-input-container-id');\n" +
        "    const input = () => {\n" +
        "        const footer = composer();\n" +
        "        const root = document.querySelector('#richInput');\n" +
        "        if (!footer || !root || !footer.contains(root)) return null;\n" +
        "        const line = root.querySelector('#input_line_0');\n" +
        "        if (line) return line;\n" +
        "        if (root.getAttribute('contenteditable') !== 'false' && root.matches('[contenteditable]')) return root;\n" +
        "        const lineEditor = line && line.closest('[contenteditable]');\n" +
        "        if (lineEditor && root.contains(lineEditor)) return lineEditor;\n" +
        "        return root.querySelector('[contenteditable=\"true\"]');\n" +
        "    };\n" +
        "    const pageMatches = () => location.hostname.toLowerCase() === 'chat.zalo.me' &&\n" +
        "        !!composer() && !!input();\n" +
        "    const mainReady = () => {\n" +
        "        try {\n" +
        "            const health = window[\"__IQUARETIA_ZALO_HEALTH__\"];\n" +
        "            return typeof health === 'function' && health() === true;\n" +
        "        } catch (_) { return false; }\n" +
        "    };\n" +
        "    const shouldBlock = () => {\n" +
        "        const element = input();\n" +
        "        return !mainReady() && !!element &&\n" +
        "            /[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]/.test(element.textContent || '');\n" +
        "    };\n" +
        "    const eventPath = event => typeof event.composedPath === 'function' ? event.composedPath() : [];\n" +
        "    const inInput = event => {\n" +
        "        const element = input(), root = document.querySelector('#richInput'), path = eventPath(event);\n" +
        "        return !!element && (event.target === element || element.contains(event.target) || path.indexOf(element) >= 0 ||\n" +
        "            root && (event.target === root || root.contains(event.target) || path.indexOf(root) >= 0));\n" +
        "    };\n" +
        "    const nativeEvent = event => {\n" +
        "        const main = window[\"__IQUARETIA_ZALO_RUNTIME__\"];\n" +
        "        if (!main) return false;\n" +
        "        try {\n" +
        "            if (typeof main.ownsNativeSendEvent === 'function' && main.ownsNativeSendEvent(event)) return true;\n" +
        "        } catch (_) {}\n" +
        "        const path = eventPath(event);\n" +
        "        return [main.nativeTarget, main.nativeSendTarget, main.nativeForm, main.nativeSubmitTarget]\n" +
        "            .some(target => !!target && (target === event.target || path.indexOf(target) >= 0 ||\n" +
        "                typeof target.contains === 'function' && target.contains(event.target)));\n" +
        "    };\n" +
        "    const sendTarget = event => {\n" +
        "        const footer = composer();\n" +
        "        if (!footer) return null;\n" +
        "        const path = eventPath(event);\n" +
        "        if (event.target) path.unshift(event.target);\n" +
        "        for (const element of path) {\n" +
        "            if (!element || typeof element.closest !== 'function') continue;\n" +
        "            const target = element.closest(\"[icon='Sent-msg_24_Line'], [data-iquaretia-zalo-send-proxy], #new_btn_div, #old_btn_div\");\n" +
        "            if (target && footer.contains(target)) return target;\n" +
        "        }\n" +
        "        return null;\n" +
        "    };\n" +
        "    const stop = event => {\n" +
        "        event.preventDefault();\n" +
        "        event.stopPropagation();\n" +
        "        event.stopImmediatePropagation();\n" +
        "    };\n" +
        "    const keydown = event => {\n" +
        "        if ((event.key === 'Enter' || event.keyCode === 13) && !event.shiftKey && !event.ctrlKey &&\n" +
        "            event.keyCode !== 229 && inInput(event) && shouldBlock()) stop(event);\n" +
        "    };\n" +
        "    const click = event => {\n" +
        "        if (!nativeEvent(event) && sendTarget(event) && shouldBlock()) stop(event);\n" +
        "    };\n" +
        "    const submit = event => {\n" +
        "        if (nativeEvent(event)) return;\n" +
        "        const element = input();\n" +
        "        const form = element && (element.form || element.closest('form'));\n" +
        "        if (form && (event.target === form || eventPath(event).indexOf(form) >= 0) && shouldBlock()) stop(event);\n" +
        "    };\n" +
        "    const runtime = {\n" +
        "        disposed: false,\n" +
        "        rebind: () => !runtime.disposed && pageMatches(),\n" +
        "        dispose: () => {\n" +
        "            if (runtime.disposed) return true;\n" +
        "            runtime.disposed = true;\n" +
        "            document.removeEventListener('keydown', keydown, true);\n" +
        "            document.removeEventListener('click', click, true);\n" +
        "            document.removeEventListener('submit', submit, true);\n" +
        "            window[loadedKey] = false;\n" +
        "            delete window[healthKey];\n" +
        "            delete window[rebindKey];\n" +
        "            delete window[disposeKey];\n" +
        "            delete window[runtimeKey];\n" +
        "            return true;\n" +
        "        }\n" +
        "    };\n" +
        "    document.addEventListener('keydown', keydown, true);\n" +
        "    document.addEventListener('click', click, true);\n" +
        "    document.addEventListener('submit', submit, true);\n" +
        "    window[runtimeKey] = runtime;\n" +
        "    window[loadedKey] = true;\n" +
        "    window[healthKey] = () => !runtime.disposed && pageMatches();\n" +
        "    window[rebindKey] = runtime.rebind;\n" +
        "    window[disposeKey] = runtime.dispose;\n" +
        "    return runtime.rebind();\n" +
        "})()";

    /// <summary>
    /// Only the host is checked, case-insensitively; the scheme and path can be anything.
    /// </summary>
    public static bool IsZaloUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        string.Equals(uri.Host, "chat.zalo.me", StringComparison.OrdinalIgnoreCase);
}
