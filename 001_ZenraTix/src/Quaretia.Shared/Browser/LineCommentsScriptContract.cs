/*
 * Builds the JavaScript bundle for LINE comments and follow-up reminders, and checks whether that
 * bundle is loaded in a LINE chrome-extension page. LoadEmbeddedScript joins three embedded
 * resources in a fixed order. Wrap guards the bundle behind a page-URL check and ends it with
 * Probe. AppendEmbeddedScript runs a caller's script first and the wrapped bundle in a finally
 * block, so the bundle still runs when the caller's script throws. Probe yields true only when the
 * version marker, every expected global function and both health checks are present and pass.
 */
using System.Reflection;
using System.Text.Json;

namespace Quaretia.Shared.Browser;

internal static class LineCommentsScriptContract
{
    /// <summary>
    /// Probe compares the page's VERSION__ global against this exact string, so the embedded
    /// scripts must publish the same value or every probe returns false.
    /// </summary>
    public const string RuntimeVersion = "line-comments-20261102.1";
    /// <summary>
    /// The same id is checked in C# by Supports and in JavaScript by Wrap, so the two checks accept
    /// the same extension host.
    /// </summary>
    public const string ExtensionId = "ophjlpahpchlmihnnnihgmmeilfjmjjc";

    /// <summary>
    /// Accepts only the platform string "line" and an absolute chrome-extension URL whose host
    /// matches ExtensionId by ordinal comparison, whose path is exactly "/index.html", and which
    /// has no user info or explicit port. The query and fragment are not checked, so
    /// "/index.html?x" passes but "/index.html/" fails.
    /// </summary>
    public static bool Supports(string platform, string url)
    {
        return platform == "line" && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == "chrome-extension" && uri.Host.Equals(ExtensionId, StringComparison.Ordinal)
            && uri.AbsolutePath == "/index.html" && uri.UserInfo.Length == 0 && uri.Port == -1;
    }

    public static string LoadEmbeddedScript(Assembly assembly, bool cef)
    {
        static string Read(Assembly assembly, string resource)
        {
            // A missing resource throws instead of returning a partial bundle, so callers never
            // inject only some of the three scripts.
            using var stream = assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException("Missing embedded LINE runtime: " + resource);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        // Follow-up owns localization and host isolation; keep its existing
        // probe anchor rather than adding a second comment/follow-up runtime.
        var source = Read(assembly, "Quaretia.Shared.LineComments.js")
            + Environment.NewLine + Read(assembly, "Quaretia.Shared.CustomerFollowUpReminders.js")
            + Environment.NewLine + Read(assembly, "Quaretia.Shared.LineFollowUpReminders.js");
        // For CEF, every ordinal occurrence of the chrome.webview host-object path is rewritten to
        // window.QuaretiaObject; other hosts get the text unchanged.
        return cef
            ? source.Replace(
                "window.chrome.webview.hostObjects.QuaretiaObject",
                "window.QuaretiaObject",
                StringComparison.Ordinal)
            : source;
    }

    /// <summary>
    /// The caller's source is inserted as raw statements without escaping, so it must be valid
    /// JavaScript that fits inside a try block.
    /// </summary>
    public static string AppendEmbeddedScript(
        Assembly assembly, string source, bool cef, string expectedUrl)
    {
        return $$"""
try {
    {{source}}
} finally {
    {{Wrap(LoadEmbeddedScript(assembly, cef), expectedUrl)}};
}
""";
    }

    /// <summary>
    /// RuntimeVersion is serialized as a JSON string so that it forms a valid JavaScript literal.
    /// When rebind is true, REBIND__ and line.scan run only after every presence check has passed,
    /// and before the final HEALTH__ call. Any exception inside the script yields false.
    /// </summary>
    public static string Probe(bool rebind = false) =>
        $$"""
(() => {
    try {
        const prefix = '__IQUARETIA_LINE_COMMENTS_';
        if (window[prefix + 'LOADED__'] !== true ||
            window[prefix + 'VERSION__'] !== {{JsonSerializer.Serialize(RuntimeVersion)}} ||
            typeof window[prefix + 'HEALTH__'] !== 'function' ||
            typeof window[prefix + 'REBIND__'] !== 'function' ||
            typeof window[prefix + 'DISPOSE__'] !== 'function' ||
            typeof window.resetQuaretiaCommentInfo !== 'function') return false;
        const reminders = window.QuaretiaFollowUpReminder;
        const line = window.__IQUARETIA_LINE_FOLLOW_UP__;
        if (!reminders || typeof reminders.onIncomingMessage !== 'function' ||
            typeof reminders.onOutgoingMessage !== 'function' || !line ||
            typeof line.scan !== 'function' || typeof line.dispose !== 'function' ||
            typeof line.diagnose !== 'function' || typeof line.health !== 'function' ||
            line.health() !== true) return false;
        {{(rebind ? "window[prefix + 'REBIND__']();" : string.Empty)}}
        {{(rebind ? "line.scan();" : string.Empty)}}
        return window[prefix + 'HEALTH__']() === true;
    } catch (_) { return false; }
})()
""";

    /// <summary>
    /// LINE runtime ids are a per-extension, per-origin random map. Never give a
    /// remembered id to another origin: an attacker can pick or collide with
    /// it before the extension replays the real getMessage request.
    /// </summary>
    public static string Wrap(string source, string expectedUrl) =>
        $$"""
(() => {
    try {
        const page = new URL(window.location.href);
        const expected = new URL({{JsonSerializer.Serialize(expectedUrl)}});
        if (page.protocol !== 'chrome-extension:' || page.hostname !== '{{ExtensionId}}' ||
            page.pathname !== '/index.html' || page.port || page.username || page.password ||
            page.protocol !== expected.protocol || page.host !== expected.host || page.pathname !== expected.pathname) return false;
    } catch (_) { return false; }
    {{source}}
    return {{Probe()}};
})()
""";
}
