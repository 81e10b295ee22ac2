/*
 * Turns minified script source into a reusable template, then renders it for a chosen host object
 * expression. ConvertMinifiedSourceToTemplate swaps the source sentinel for the artifact token,
 * and Render swaps that token for an expression such as one of the two constants. Both steps
 * require the marker exactly once and throw otherwise.
 */
namespace AldeVik.Core.Templating;

public static class HostObjectTemplate
{
    public const string SourceSentinel = "__IQUARETIA_HOST_OBJECT__";
    public const string ArtifactToken = "{{IQUARETIA_HOST_OBJECT}}";
    public const string Win2026Expression = "window.QuaretiaObject";
    public const string PlusExpression = "window.chrome.webview.hostObjects.QuaretiaObject";

    public static string ConvertMinifiedSourceToTemplate(string minifiedSource)
    {
        EnsureExactlyOne(minifiedSource, SourceSentinel, "minified host sentinel");
        return minifiedSource.Replace(SourceSentinel, ArtifactToken, StringComparison.Ordinal);
    }

    public static string Render(string template, string hostExpression)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostExpression);
        EnsureExactlyOne(template, ArtifactToken, "host template token");
        return template.Replace(ArtifactToken, hostExpression, StringComparison.Ordinal);
    }

    private static void EnsureExactlyOne(string value, string token, string description)
    {
        ArgumentNullException.ThrowIfNull(value);
        var first = value.IndexOf(token, StringComparison.Ordinal);
        var last = value.LastIndexOf(token, StringComparison.Ordinal);
        // Comparing first and last positions finds duplicates without counting: in "xTyT" with
        // token "T", first is 1 and last is 3, so it reports multiple.
        if (first < 0 || first != last)
        {
            throw new InvalidOperationException($"Expected exactly one {description}, found {(first < 0 ? "0" : "multiple")}.");
        }
    }
}
