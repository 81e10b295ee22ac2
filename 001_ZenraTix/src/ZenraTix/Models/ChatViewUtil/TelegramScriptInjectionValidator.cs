/*
 * Holds JavaScript snippets, as C# string constants, that a host evaluates inside a Telegram Web
 * page. The snippets check for a logged-in page with an open chat, an injected runtime that has
 * loaded and reports healthy, and a usable composer; they also rebind or tear that runtime down
 * and install a send guard. TryGetWebVersion turns a URL into "A" or "K", and each getter uses
 * that value to choose the matching snippet. All scripts share window-level marker keys, so the
 * reset scripts delete the same keys that the validation scripts read. Each snippet is an
 * immediately invoked arrow function, so its return value becomes the evaluation result.
 */
namespace ZenraTix.Models.ChatViewUtil;

internal static class TelegramScriptInjectionValidator
{
    /// <summary>
    /// Requires the wrapper and the editor ids, and the editor must still be attached
    /// (isConnected), so an editor node left behind by a re-render fails the check.
    /// </summary>
    private const string ComposerValidationScriptA =
        "(() => {\n" +
        "    const editor = document.getElementById('editable-message-text');\n" +
        "    return !!document.getElementById('message-input-text') &&\n" +
        "        !!editor && editor.isConnected;\n" +
        "})()";

    /// <summary>
    /// The fixed editor id is tried first, then any contenteditable element inside the container;
    /// the container itself must exist either way.
    /// </summary>
    private const string ComposerValidationScriptK =
        "(() => {\n" +
        "    const container = document.querySelector('.input-message-container');\n" +
        "    const editor = document.getElementById('tr_tele_inputmessagediv-editor0') ||\n" +
        "        (container && container.querySelector('[contenteditable]'));\n" +
        "    return !!container && !!editor && editor.isConnected;\n" +
        "})()";

    /// <summary>
    /// Trailing slashes are stripped before comparing, so "/k/" and "/k//" both match. A hash
    /// longer than one character means something follows '#'. The [class='...'] selectors match
    /// only elements whose class attribute is exactly that string, not a class list that contains
    /// it.
    /// </summary>
    private const string LoggedInPageValidationScriptK =
        "(() => {\n" +
        "    const path = window.location.pathname.toLowerCase().replace(/\\/+$/, '');\n" +
        "    return window.location.hostname === 'web.telegram.org' &&\n" +
        "        path === '/k' &&\n" +
        "        window.location.hash.length > 1 &&\n" +
        "        !!document.getElementById('main-columns') &&\n" +
        "        !!document.querySelector(\"span[class='peer-title']\") &&\n" +
        "        !!document.querySelector(\"div[class='input-message-container']\");\n" +
        "})()";

    /// <summary>
    /// Same route rule as the K check, with "/a" as the path and different element ids proving that
    /// a chat column and composer are present.
    /// </summary>
    private const string LoggedInPageValidationScriptA =
        "(() => {\n" +
        "    const path = window.location.pathname.toLowerCase().replace(/\\/+$/, '');\n" +
        "    return window.location.hostname === 'web.telegram.org' &&\n" +
        "        path === '/a' &&\n" +
        "        window.location.hash.length > 1 &&\n" +
        "        !!document.getElementById('MiddleColumn') &&\n" +
        "        !!document.getElementById('message-input-text') &&\n" +
        "        !!document.getElementById('editable-message-text');\n" +
        "})()";

    /// <summary>
    /// Passes only when the loaded and active flags are strictly true, the health function returns
    /// strictly true, and the three global functions exist; any throw, including one from health(),
    /// yields false instead of an evaluation error.
    /// </summary>
    private const string InjectionValidationScriptK =
        "(() => {\n" +
        "    try {\n" +
        "        const health = window[\"__IQUARETIA_TELEGRAM_K_HEALTH__\"];\n" +
        "        return window[\"__IQUARETIA_TELEGRAM_K_LOADED__\"] === true &&\n" +
        "            window[\"__IQUARETIA_TELEGRAM_K_ACTIVE__\"] === true &&\n" +
        "            typeof health === 'function' && health() === true &&\n" +
        "            typeof window.fastSendMessage === 'function' &&\n" +
        "            typeof window.resetQuaretiaStatus === 'function' &&\n" +
        "            typeof window.iQuaretiaMessageContentTrans === 'function';\n" +
        "    } catch (_) {\n" +
        "        return false;\n" +
        "    }\n" +
        "})()";

    /// <summary>
    /// Same checks against the A-prefixed markers; the three global function names are the same
    /// ones the K script checks.
    /// </summary>
    private const string InjectionValidationScriptA =
        "(() => {\n" +
        "    try {\n" +
        "        const health = window[\"__IQUARETIA_TELEGRAM_A_HEALTH__\"];\n" +
        "        return window[\"__IQUARETIA_TELEGRAM_A_LOADED__\"] === true &&\n" +
        "            window[\"__IQUARETIA_TELEGRAM_A_ACTIVE__\"] === true &&\n" +
        "            typeof health === 'function' && health() === true &&\n" +
        "            typeof window.fastSendMessage === 'function' &&\n" +
        "            typeof window.resetQuaretiaStatus === 'function' &&\n" +
        "            typeof window.iQuaretiaMessageContentTrans === 'function';\n" +
        "    } catch (_) {\n" +
        "        return false;\n" +
        "    }\n" +
        "})()";

    /// <summary>
    /// Checks only the guard's loaded flag and its own health function, which the installation
    /// script defines as loaded plus a dispose function being present.
    /// </summary>
    public const string GuardValidationScript =
        "(() => {\n" +
        "    try {\n" +
        "        const health = window[\"__IQUARETIA_TELEGRAM_GUARD_HEALTH__\"];\n" +
        "        return window[\"__IQUARETIA_TELEGRAM_GUARD_LOADED__\"] === true &&\n" +
        "            typeof health === 'function' && health() === true;\n" +
        "    } catch (_) {\n" +
        "        return false;\n" +
        "    }\n" +
        "})()";

    /// <summary>
    /// Adds capture-phase keydown and click listeners on document that cancel a send while the main
    /// runtime for the detected version is not healthy and the composer text contains a CJK
    /// ideograph from the listed ranges. Enter counts only without Shift, outside IME composition,
    /// and with the target inside the editor. A click counts only on a button inside the composer
    /// whose label or title has "send" or "发送", or whose classes include btn-send or send. A later
    /// run returns the existing rebind() result, so listeners are never doubled.
    /// </summary>
    public const string SendGuardInstallationScript =
        "(() => {\n" +
        "    const runtimeKey = \"__IQUARETIA_TELEGRAM_GUARD_RUNTIME__\";\n" +
        "    const loadedKey = \"__IQUARETIA_TELEGRAM_GUARD_LOADED__\";\n" +
        "    const healthKey = \"__IQUARETIA_TELEGRAM_GUARD_HEALTH__\";\n" +
        "    const rebindKey = \"__IQUARETIA_TELEGRAM_GUARD_REBIND__\";\n" +
        "    const disposeKey = \"__IQUARETIA_TELEGRAM_GUARD_DISPOSE__\";\n" +
        "    const existing = window[runtimeKey];\n" +
        "    if (existing && typeof existing.rebind === 'function') return existing.rebind();\n" +
        "\n" +
        "    const version = () => {\n" +
        "        const path = window.location.pathname.toLowerCase();\n" +
        "        if (window.location.hostname !== 'web.telegram.org') return '';\n" +
        "        const normalized = path.replace(/\\/+$/, '');\n" +
        "        if (normalized === '/a') return 'A';\n" +
        "        if (normalized === '/k') return 'K';\n" +
        "        return '';\n" +
        "    };\n" +
        "    const input = value => value === 'A'\n" +
        "        ? document.getElementById('editable-message-text')\n" +
        "        : document.getElementById('tr_tele_inputmessagediv-editor0') ||\n" +
        "            document.querySelector(\"div.input-message-container [contenteditable='true']\");\n" +
        "    const text = value => {\n" +
        "        const element = input(value);\n" +
        "        return element ? (element.innerText || element.textContent || '') : '';\n" +
        "    };\n" +
        "    const hasChinese = value => /[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]/.test(value);\n" +
        "    const mainReady = value => {\n" +
        "        const check = value === 'A'\n" +
        "            ? window[\"__IQUARETIA_TELEGRAM_A_HEALTH__\"]\n" +
        "            : window[\"__IQUARETIA_TELEGRAM_K_HEALTH__\"];\n" +
        "        try { return typeof check === 'function' && check() === true; }\n" +
        "        catch (_) { return false; }\n" +
        "    };\n" +
        "    const stop = event => {\n" +
        "        event.preventDefault();\n" +
        "        event.stopPropagation();\n" +
        "        event.stopImmediatePropagation();\n" +
        "    };\n" +
        "    const onKeyDown = event => {\n" +
        "        if ((event.key !== 'Enter' && event.keyCode !== 13) || event.shiftKey || event.isComposing) return;\n" +
        "        const value = version();\n" +
        "        const editor = input(value);\n" +
        "        const target = event.target instanceof Node ? event.target : null;\n" +
        "        if (editor && target && (target === editor || editor.contains(target)) &&\n" +
        "            !mainReady(value) && hasChinese(text(value))) stop(event);\n" +
        "    };\n" +
        "    const onClick = event => {\n" +
        "        const value = version();\n" +
        "        if (!value || mainReady(value) || !hasChinese(text(value))) return;\n" +
        "        const target = event.target instanceof Element ? event.target : null;\n" +
        "        const button = target && target.closest('button');\n" +
        "        if (!button) return;\n" +
        "        const inComposer = value === 'A' ? !!button.closest('.Composer') : !!button.closest('.chat-input-container');\n" +
        "        const label = ((button.getAttribute('aria-label') || '') + ' ' +\n" +
        "            (button.getAttribute('title') || '')).toLowerCase();\n" +
        "        const classes = typeof button.className === 'string' ? button.className.toLowerCase() : '';\n" +
        "        if (inComposer && (label.includes('send') || label.includes('发送') ||\n" +
        "            classes.includes('btn-send') || classes.split(/\\s+/).includes('send'))) stop(event);\n" +
        "    };\n" +
        "    const health = () => window[loadedKey] === true && typeof window[disposeKey] === 'function';\n" +
        "    const rebind = () => health();\n" +
        "    const dispose = () => {\n" +
        "        document.removeEventListener('keydown', onKeyDown, true);\n" +
        "        document.removeEventListener('click', onClick, true);\n" +
        "        delete window[runtimeKey];\n" +
        "        delete window[loadedKey];\n" +
        "        delete window[healthKey];\n" +
        "        delete window[rebindKey];\n" +
        "        delete window[disposeKey];\n" +
        "        return true;\n" +
        "    };\n" +
        "    document.addEventListener('keydown', onKeyDown, true);\n" +
        "    document.addEventListener('click', onClick, true);\n" +
        "    window[runtimeKey] = { health, rebind, dispose };\n" +
        "    window[loadedKey] = true;\n" +
        "    window[healthKey] = health;\n" +
        "    window[rebindKey] = rebind;\n" +
        "    window[disposeKey] = dispose;\n" +
        "    return true;\n" +
        "})()";

    /// <summary>
    /// Calls rebind first, then health, and both must return strictly true, so evaluating this
    /// check also triggers the rebind side effect.
    /// </summary>
    private const string RebindValidationScriptK =
        "(() => {\n" +
        "    try {\n" +
        "        const rebind = window[\"__IQUARETIA_TELEGRAM_K_REBIND__\"];\n" +
        "        const health = window[\"__IQUARETIA_TELEGRAM_K_HEALTH__\"];\n" +
        "        return typeof rebind === 'function' && rebind() === true &&\n" +
        "            typeof health === 'function' && health() === true;\n" +
        "    } catch (_) {\n" +
        "        return false;\n" +
        "    }\n" +
        "})()";

    private const string RebindValidationScriptA =
        "(() => {\n" +
        "    try {\n" +
        "        const rebind = window[\"__IQUARETIA_TELEGRAM_A_REBIND__\"];\n" +
        "        const health = window[\"__IQUARETIA_TELEGRAM_A_HEALTH__\"];\n" +
        "        return typeof rebind === 'function' && rebind() === true &&\n" +
        "            typeof health === 'function' && health() === true;\n" +
        "    } catch (_) {\n" +
        "        return false;\n" +
        "    }\n" +
        "})()";

    /// <summary>
    /// Runs dispose if present and swallows any error, so the deletions below still run. The
    /// injected flag is set to false rather than deleted. This script leaves the send guard's keys
    /// in place.
    /// </summary>
    private const string ResetInjectionMarkersScriptK =
        "(() => {\n" +
        "    try {\n" +
        "        const dispose = window[\"__IQUARETIA_TELEGRAM_K_DISPOSE__\"];\n" +
        "        if (typeof dispose === 'function') dispose();\n" +
        "    } catch (_) {}\n" +
        "    window.__iQuaretia_Tele_Injected = false;\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_K_LOADED__\"];\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_K_ACTIVE__\"];\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_K_HEALTH__\"];\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_K_REBIND__\"];\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_K_DISPOSE__\"];\n" +
        "})()";

    /// <summary>
    /// Same teardown for A; the only other difference is the injected flag's name,
    /// __iQuaretia_TeleA_Injected.
    /// </summary>
    private const string ResetInjectionMarkersScriptA =
        "(() => {\n" +
        "    try {\n" +
        "        const dispose = window[\"__IQUARETIA_TELEGRAM_A_DISPOSE__\"];\n" +
        "        if (typeof dispose === 'function') dispose();\n" +
        "    } catch (_) {}\n" +
        "    window.__iQuaretia_TeleA_Injected = false;\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_A_LOADED__\"];\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_A_ACTIVE__\"];\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_A_HEALTH__\"];\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_A_REBIND__\"];\n" +
        "    delete window[\"__IQUARETIA_TELEGRAM_A_DISPOSE__\"];\n" +
        "})()";

    public static bool TryGetWebVersion(string url, out string webVersion)
    {
        // Assigned before any return, so callers always see an empty string on failure.
        webVersion = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            !string.Equals(uri.Host, "web.telegram.org", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // TrimEnd removes every trailing slash, mirroring the /\/+$/ regex the page scripts use,
        // so both sides agree on "/k//".
        string path = uri.AbsolutePath.TrimEnd('/');
        if (string.Equals(path, "/k", StringComparison.OrdinalIgnoreCase))
        {
            webVersion = "K";
            return true;
        }

        if (string.Equals(path, "/a", StringComparison.OrdinalIgnoreCase))
        {
            webVersion = "A";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only the exact ordinal string "A" selects A; any other value, including "a", empty or null,
    /// falls through to K. The getters below follow the same rule.
    /// </summary>
    public static string GetLoggedInPageValidationScript(string webVersion) =>
        webVersion == "A"
            ? LoggedInPageValidationScriptA
            : LoggedInPageValidationScriptK;

    public static string GetInjectionValidationScript(string webVersion) =>
        webVersion == "A"
            ? InjectionValidationScriptA
            : InjectionValidationScriptK;

    public static string GetRebindValidationScript(string webVersion) =>
        webVersion == "A"
            ? RebindValidationScriptA
            : RebindValidationScriptK;

    public static string GetResetInjectionMarkersScript(string webVersion) =>
        webVersion == "A"
            ? ResetInjectionMarkersScriptA
            : ResetInjectionMarkersScriptK;

    public static string GetComposerValidationScript(string webVersion) =>
        webVersion == "A"
            ? ComposerValidationScriptA
            : ComposerValidationScriptK;

    /// <summary>
    /// Normalising to "A" or "K" means only those two letters reach the interpolated key names.
    /// This check is looser than the injection validation: it requires neither ACTIVE nor a true
    /// health() result, but it does require a REBIND function.
    /// </summary>
    public static string GetLoadedScriptValidationScript(string webVersion)
    {
        string suffix = webVersion == "A" ? "A" : "K";
        return $"(() => window[\"__IQUARETIA_TELEGRAM_{suffix}_LOADED__\"] === true &&\n" +
               $"    typeof window[\"__IQUARETIA_TELEGRAM_{suffix}_HEALTH__\"] === 'function' &&\n" +
               $"    typeof window[\"__IQUARETIA_TELEGRAM_{suffix}_REBIND__\"] === 'function' &&\n" +
               "    typeof window.fastSendMessage === 'function' &&\n" +
               "    typeof window.resetQuaretiaStatus === 'function' &&\n" +
               "    typeof window.iQuaretiaMessageContentTrans === 'function')()";
    }

    /// <summary>
    /// Builds an object of status fields rather than a boolean. The editor lookup tries both
    /// versions' ids whatever the suffix is. A throw from health() is captured as its message in
    /// error instead of failing the evaluation. The doubled braces in the interpolated string
    /// produce literal JavaScript braces.
    /// </summary>
    public static string GetDiagnosticScript(string webVersion)
    {
        string suffix = webVersion == "A" ? "A" : "K";
        return $"(() => {{\n" +
               $"    const prefix = \"__IQUARETIA_TELEGRAM_{suffix}_\";\n" +
               "    const editor = document.getElementById('editable-message-text') ||\n" +
               "        document.getElementById('tr_tele_inputmessagediv-editor0');\n" +
               "    const health = window[prefix + 'HEALTH__'];\n" +
               "    let healthy = false, error = '';\n" +
               "    try { healthy = typeof health === 'function' && health() === true; }\n" +
               "    catch (ex) { error = ex.message; }\n" +
               "    return {\n" +
               $"        version: \"{suffix}\", readyState: document.readyState,\n" +
               "        loaded: window[prefix + 'LOADED__'] === true,\n" +
               "        active: window[prefix + 'ACTIVE__'] === true,\n" +
               "        healthy, error, rebind: typeof window[prefix + 'REBIND__'],\n" +
               "        nativeEditor: !!document.getElementById('editable-message-text'),\n" +
               "        renamedEditor: !!document.getElementById('iquaretiaSendMessage'),\n" +
               "        inputWrapper: !!document.getElementById('message-input-text'),\n" +
               "        kInputWrapper: !!document.querySelector('.input-message-container'),\n" +
               "        composer: !!document.querySelector('.Composer'),\n" +
               "        editorConnected: !!editor && editor.isConnected,\n" +
               "        customButtons: document.querySelectorAll('#btn-send-new').length,\n" +
               "        nativeButton: !!document.getElementById('btn-send-old'),\n" +
               "        guardLoaded: window.__IQUARETIA_TELEGRAM_GUARD_LOADED__ === true,\n" +
               $"        sendStep: window[prefix + 'SEND_STEP__'] || ''\n" +
               "    };\n" +
               "})()";
    }
}
