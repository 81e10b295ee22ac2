using System.Reflection;
using System.Text.Json;

namespace Quaretia.Shared.Browser;

/// <summary>
/// Telegram Web A/K customer-comment runtime: reports the open private chat
/// to the host and shows its saved comment.
/// </summary>
internal static class TelegramCommentsScriptContract
{
    public const string RuntimeVersion = "telegram-comments-20261102.1";
    private const string ResourceName = "Quaretia.Shared.TelegramComments.js";

    public static string LoadEmbeddedScript(Assembly assembly, bool cef)
    {
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Missing embedded Telegram comments runtime: " + ResourceName);
        using var reader = new StreamReader(stream);
        var source = reader.ReadToEnd();
        return cef
            ? source.Replace(
                "window.chrome.webview.hostObjects.QuaretiaObject",
                "window.QuaretiaObject",
                StringComparison.Ordinal)
            : source;
    }

    /// <summary>
    /// A JavaScript expression that is true when the runtime of this version is
    /// registered (and, when asked, healthy); <paramref name="rebind"/> first
    /// rebinds it to the current chat.
    /// </summary>
    public static string GetRuntimeProbeExpression(bool rebind, bool requireHealth) =>
        $$"""
(() => {
    try {
        const prefix = '__IQUARETIA_TELEGRAM_COMMENTS_';
        if (window[prefix + 'LOADED__'] !== true ||
            window[prefix + 'VERSION__'] !== {{JsonSerializer.Serialize(RuntimeVersion)}} ||
            typeof window[prefix + 'HEALTH__'] !== 'function' ||
            typeof window[prefix + 'REBIND__'] !== 'function' ||
            typeof window[prefix + 'DISPOSE__'] !== 'function' ||
            typeof window.resetQuaretiaCommentInfo !== 'function') return false;
        {{(rebind ? "window[prefix + 'REBIND__']();" : string.Empty)}}
        return {{(requireHealth ? "window[prefix + 'HEALTH__']() === true" : "true")}};
    } catch (_) { return false; }
})()
""";
}
