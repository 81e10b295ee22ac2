/*
 * Holds JavaScript snippets that run inside a Discord channel page and return booleans, plus a C#
 * URL check. The install script adds capture-phase keydown, click and submit listeners that cancel
 * a send when the composer text contains CJK ideographs and the main runtime's health function
 * does not return true. The validation scripts then check the window globals that the main runtime
 * and this guard publish. The reset script disposes both runtimes and deletes their globals, so
 * the next install builds a fresh guard instead of rebinding the old one.
 */
using System;

namespace ZenraTix.Models.ChatViewUtil;

internal static class DiscordScriptInjectionValidator
{
    /// <summary>
    /// Returns true only when the host is exactly discord.com (case-insensitive), the path has two
    /// segments after /channels/ (/channels/123/456 passes, /channels/123 fails), and the bottom
    /// bar holds a Slate editor with role textbox. A channel with no writable composer therefore
    /// yields false.
    /// </summary>
    public const string LoggedInPageValidationScript =
        "(() => { const footer = document.querySelector(\"div[class*='channelBottomBarArea']\"); return location.hostname.toLowerCase() === 'discord.com' && /^\\/channels\\/[^/]+\\/[^/]+/.test(location.pathname) && !!footer && !!footer.querySelector(\"div[role='textbox'][data-slate-editor='true']\"); })()";

    /// <summary>
    /// Requires both flags to be strictly true, health() to return exactly true, and all three page
    /// functions to exist. Any exception from health or a getter becomes false, so the caller
    /// always gets a boolean.
    /// </summary>
    public const string InjectionValidationScript =
        "(() => { try { const health = window[\"__IQUARETIA_DISCORD_HEALTH__\"]; return window[\"__IQUARETIA_DISCORD_LOADED__\"] === true " +
        "&& window[\"__IQUARETIA_DISCORD_ACTIVE__\"] === true && typeof health === 'function' && health() === true " +
        "&& typeof window.fastSendMessage === 'function' && typeof window.resetQuaretiaStatus === 'function' " +
        "&& typeof window.iQuaretiaMessageContentTrans === 'function'; } catch (_) { return false; } })()";

    /// <summary>
    /// Because &amp;&amp; short-circuits, health is called only after rebind returned exactly true,
    /// and a missing rebind yields false without calling health.
    /// </summary>
    public const string RebindValidationScript =
        "(() => { try { const rebind = window[\"__IQUARETIA_DISCORD_REBIND__\"], health = window[\"__IQUARETIA_DISCORD_HEALTH__\"]; " +
        "return typeof rebind === 'function' && rebind() === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()";

    /// <summary>
    /// The guard's health function is its rebind function, so this holds while the guard is
    /// undisposed and the page still has a channel path and editor.
    /// </summary>
    public const string GuardValidationScript =
        "(() => { try { const health = window[\"__IQUARETIA_DISCORD_GUARD_HEALTH__\"]; return window[\"__IQUARETIA_DISCORD_GUARD_LOADED__\"] === true && typeof health === 'function' && health() === true; } catch (_) { return false; } })()";

    /// <summary>
    /// Each dispose runs in its own try, so a throwing main dispose does not skip the guard
    /// dispose. The deletes then clear the markers even when no dispose function existed. The guard
    /// list omits ACTIVE__, which the guard never sets.
    /// </summary>
    public const string ResetInjectionMarkersScript =
        "(() => { try { const dispose = window[\"__IQUARETIA_DISCORD_DISPOSE__\"]; if (typeof dispose === 'function') dispose(); } catch (_) {} " +
        "try { const dispose = window[\"__IQUARETIA_DISCORD_GUARD_DISPOSE__\"]; if (typeof dispose === 'function') dispose(); } catch (_) {} " +
        "[\"RUNTIME__\", \"LOADED__\", \"ACTIVE__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"].forEach(suffix => delete window[\"__IQUARETIA_DISCORD_\" + suffix]); " +
        "[\"RUNTIME__\", \"LOADED__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"].forEach(suffix => delete window[\"__IQUARETIA_DISCORD_GUARD_\" + suffix]); })()";

    /// <summary>
    /// If an undisposed guard already exists, the script only calls its rebind and adds no
    /// listeners, so repeated injection never stacks handlers. Enter is ignored when Shift, Ctrl,
    /// Alt or Meta is held, during IME composition (isComposing or keyCode 229), outside the
    /// editor, and for events the main runtime claims as its own native send. A block needs a
    /// matching page, main health not returning true, and a CJK ideograph in the editor text. stop
    /// records the blocked event type in a window global. The last expression returns the guard's
    /// health result.
    /// </summary>
    public const string SendGuardInstallationScript =
        "(() => {\n" +
        "(function () {\n" +
        "    \"use strict\";\n" +
        "    var prefix = \"__IQUARETIA_DISCORD_GUARD_\";\n" +
        "    var previous = window[prefix + \"RUNTIME__\"];\n" +
        "    if (previous && !previous.disposed && typeof previous.rebind === \"function\") { previous.rebind(); return; }\n" +
        "    function composer() { return document.querySelector(\"div[class*='channelBottomBarArea']\"); }\n" +
        "    function input() { var root = composer(); return root && root.querySelector(\"div[role='textbox'][data-slate-editor='true']\"); }\n" +
        "    function pageMatches() { return location.hostname.toLowerCase() === \"discord.com\" && /^\\/channels\\/[^/]+\\/[^/]+/.test(location.pathname) && !!input(); }\n" +
        "    function mainReady() {\n" +
        "        try { return typeof window.__IQUARETIA_DISCORD_HEALTH__ === \"function\" && window.__IQUARETIA_DISCORD_HEALTH__() === true; }\n" +
        "        catch (_) { return false; }\n" +
        "    }\n" +
        "    function shouldBlock() {\n" +
        "        var editor = input();\n" +
        "        return pageMatches() && !mainReady() && !!editor && /[\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFAFF]/.test(editor.innerText || editor.textContent || \"\");\n" +
        "    }\n" +
        "    function path(event) { return typeof event.composedPath === \"function\" ? event.composedPath() : []; }\n" +
        "    function nativeEvent(event) {\n" +
        "        var main = window.__IQUARETIA_DISCORD_RUNTIME__;\n" +
        "        if (!main) return false;\n" +
        "        if (typeof main.ownsNativeSendEvent === \"function\" && main.ownsNativeSendEvent(event)) return true;\n" +
        "        return [main.nativeTarget, main.nativeForm].some(function (target) {\n" +
        "            return !!target && (event.target === target || target.contains(event.target) || path(event).indexOf(target) >= 0);\n" +
        "        });\n" +
        "    }\n" +
        "    function inInput(event) {\n" +
        "        var editor = input();\n" +
        "        return !!editor && (event.target === editor || editor.contains(event.target) || path(event).indexOf(editor) >= 0);\n" +
        "    }\n" +
        "    function sendTarget(event) {\n" +
        "        var selector = \"button[data-testid='send-message-button'], [role='button'][data-testid='send-message-button'], button[class*='sendButton'], button[class*='sendMessage'], [data-iquaretia-discord-send-proxy]\";\n" +
        "        var nodes = [event.target].concat(path(event)), root = composer();\n" +
        "        for (var i = 0; i < nodes.length; i++) {\n" +
        "            var element = nodes[i], button = element && typeof element.closest === \"function\" && element.closest(selector);\n" +
        "            if (button && root && root.contains(button)) return button;\n" +
        "        }\n" +
        "        return null;\n" +
        "    }\n" +
        "    function stop(event) { event.preventDefault(); event.stopPropagation(); event.stopImmediatePropagation(); window.__IQUARETIA_DISCORD_GUARD_LAST_BLOCK__ = event.type; }\n" +
        "    function keydown(event) {\n" +
        "        if ((event.key !== \"Enter\" && event.keyCode !== 13) || event.shiftKey || event.ctrlKey || event.altKey || event.metaKey ||\n" +
        "            event.isComposing || event.keyCode === 229 || nativeEvent(event) || !inInput(event)) return;\n" +
        "        if (shouldBlock()) stop(event);\n" +
        "    }\n" +
        "    function click(event) { if (!event.ctrlKey && !nativeEvent(event) && sendTarget(event) && shouldBlock()) stop(event); }\n" +
        "    function submit(event) {\n" +
        "        var root = composer(), form = root && root.closest(\"form\");\n" +
        "        if (!root || (event.target !== form && !root.contains(event.target)) || nativeEvent(event)) return;\n" +
        "        if (shouldBlock()) stop(event);\n" +
        "    }\n" +
        "    var runtime = {\n" +
        "        disposed: false,\n" +
        "        rebind: function () { return !runtime.disposed && pageMatches(); },\n" +
        "        dispose: function () {\n" +
        "            if (runtime.disposed) return true;\n" +
        "            runtime.disposed = true;\n" +
        "            document.removeEventListener(\"keydown\", keydown, true);\n" +
        "            document.removeEventListener(\"click\", click, true);\n" +
        "            document.removeEventListener(\"submit\", submit, true);\n" +
        "            window[prefix + \"LOADED__\"] = false;\n" +
        "            [\"RUNTIME__\", \"HEALTH__\", \"REBIND__\", \"DISPOSE__\"].forEach(function (name) { delete window[prefix + name]; });\n" +
        "            return true;\n" +
        "        }\n" +
        "    };\n" +
        "    document.addEventListener(\"keydown\", keydown, true);\n" +
        "    document.addEventListener(\"click\", click, true);\n" +
        "    document.addEventListener(\"submit\", submit, true);\n" +
        "    window[prefix + \"RUNTIME__\"] = runtime;\n" +
        "    window.__IQUARETIA_DISCORD_GUARD_LOADED__ = true;\n" +
        "    window.__IQUARETIA_DISCORD_GUARD_HEALTH__ = runtime.rebind;\n" +
        "    window.__IQUARETIA_DISCORD_GUARD_REBIND__ = runtime.rebind;\n" +
        "    window.__IQUARETIA_DISCORD_GUARD_DISPOSE__ = runtime.dispose;\n" +
        "})();\n" +
        "return typeof window.__IQUARETIA_DISCORD_GUARD_HEALTH__ === 'function' && window.__IQUARETIA_DISCORD_GUARD_HEALTH__() === true;\n" +
        "})()";

    public static bool IsDiscordUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               string.Equals(uri.Host, "discord.com", StringComparison.OrdinalIgnoreCase) &&
               uri.AbsolutePath.StartsWith("/channels/", StringComparison.OrdinalIgnoreCase);
    }
}
