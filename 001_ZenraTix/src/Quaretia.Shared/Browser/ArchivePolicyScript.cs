using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Quaretia.Shared.Browser
{
    /// <summary>Archive policy runtime for WhatsApp and Telegram web chats.</summary>
    internal static class ArchivePolicyScriptContract
    {
        public const string RuntimeVersion = "archive-policy-20261023.3";
        private const string ResourceName = "Quaretia.Shared.ArchivePolicy.js";
        public const string Probe =
@"(() => {
    try {
        const policy = window.__IQUARETIA_ARCHIVE_POLICY__;
        return !!policy && policy.version === 'archive-policy-20261023.3' &&
            typeof policy.diagnose === 'function' &&
            typeof policy.health === 'function' && policy.health() === true;
    } catch (_) { return false; }
})()";
        public const string Refresh =
@"(() => {
    const policy = window.__IQUARETIA_ARCHIVE_POLICY__;
    try {
        if (policy && typeof policy.refresh === 'function')
            Promise.resolve(policy.refresh()).catch(() => {});
    } catch (_) {}
    try {
        if (typeof window.resetQuaretiaStatus === 'function')
            Promise.resolve(window.resetQuaretiaStatus()).catch(() => {});
    } catch (_) {}
})();";

        /// <summary>Native validation of a supported chat page address.</summary>
        public static bool Supports(string platform, string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0)
                return false;
            if (platform == "whatsapp")
                return uri.Host.Equals("web.whatsapp.com", StringComparison.OrdinalIgnoreCase);
            bool telegram = platform == "telegram_a" ||
                            platform == "telegram_k";
            if (!telegram || !uri.Host.Equals("web.telegram.org", StringComparison.OrdinalIgnoreCase))
                return false;
            string path = uri.AbsolutePath.TrimEnd('/');
            return path.Equals("/a", StringComparison.OrdinalIgnoreCase) ||
                   path.Equals("/k", StringComparison.OrdinalIgnoreCase);
        }

        public static string LoadEmbeddedScript(Assembly assembly, bool cef)
        {
            using Stream stream = assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("Missing embedded archive policy runtime.");
            using var reader = new StreamReader(stream);
            string source = reader.ReadToEnd();
            using Stream? stateStream = assembly.GetManifestResourceStream("Quaretia.Shared.ArchivePlatformState.js");
            if (stateStream != null)
            {
                using var stateReader = new StreamReader(stateStream);
                source = stateReader.ReadToEnd() + Environment.NewLine + source;
            }
            return cef
                ? source.Replace("window.chrome.webview.hostObjects.QuaretiaObject",
                    "window.QuaretiaObject", StringComparison.Ordinal)
                : source;
        }

        public static string AppendEmbeddedScript(Assembly assembly, string source, bool cef)
        {
            string policy = Wrap(LoadEmbeddedScript(assembly, cef));
            return $"try {{\n    {source}\n}} finally {{\n    {policy}\n}}";
        }

        /// <summary>Runs the script only on a supported page and returns the policy probe result.</summary>
        public static string Wrap(string source, string? expectedUrl = null) =>
$@"(() => {{
    let page;
    try {{ page = new URL(window.location.href); }} catch (_) {{ return false; }}
    if (page.protocol !== 'https:' || page.port || page.username || page.password) return false;
    const expected = {JsonSerializer.Serialize(expectedUrl)};
    if (expected && page.href !== new URL(expected).href) return false;
    const host = page.hostname.toLowerCase();
    const path = page.pathname.toLowerCase().replace(/\/+$/, '');
    if (host !== 'web.whatsapp.com' &&
        !(host === 'web.telegram.org' && (path === '/a' || path === '/k'))) return false;
    {source}
    return {Probe};
}})();";
    }
}
