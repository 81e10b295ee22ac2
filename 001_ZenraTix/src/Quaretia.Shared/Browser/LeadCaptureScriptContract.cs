using System.Reflection;

namespace Quaretia.Shared.Browser;

/// <summary>Versioned host/CEF contract for the lead runtime resource.</summary>
internal static class LeadCaptureScriptContract
{
    /// <summary>Increment whenever C# consumes changed global/observation fields.</summary>
    public const string RuntimeVersion = "lead-capture-20261115.1";
    public const string ResourceName = "Quaretia.Shared.LeadCapture.js";

    /// <summary>
    /// Throws InvalidOperationException when the resource is absent, so a missing runtime fails
    /// loudly instead of injecting an empty script.
    /// </summary>
    public static string LoadEmbeddedScript(Assembly assembly)
    {
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Missing lead capture runtime: " + ResourceName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
