using System;
using System.IO;
using System.Reflection;

namespace Quaretia.Shared.Browser
{
    /// <summary>Loads and composes customer-window automation scripts.</summary>
    internal static class CustomerFollowUpReminderScriptContract
    {
        public static string AppendEmbeddedScript(Assembly assembly, string source, bool cef) =>
            $"try {{\n    {source}\n}} finally {{\n    {LoadEmbeddedScript(assembly, cef)}\n}}";

        public static string LoadEmbeddedScript(Assembly assembly, bool cef)
        {
            static string Read(Assembly assembly, string resource)
            {
                using Stream stream = assembly.GetManifestResourceStream(resource)
                    ?? throw new InvalidOperationException("Missing customer follow-up reminder runtime: " + resource);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            string source = Read(assembly, "Quaretia.Shared.WhatsAppContactIdentity.js")
                + Environment.NewLine
                + Read(assembly, "Quaretia.Shared.CustomerFollowUpReminders.js")
                + Environment.NewLine
                + Read(assembly, "Quaretia.Shared.WhatsAppFollowUpReminders.js");
            using Stream? operationsStream = assembly.GetManifestResourceStream("Quaretia.Shared.CustomerOperations.js");
            if (operationsStream != null)
            {
                using var operationsReader = new StreamReader(operationsStream);
                source += Environment.NewLine + operationsReader.ReadToEnd();
            }
            using Stream? nativeMessagesStream = assembly.GetManifestResourceStream(
                "Quaretia.Shared.CustomerNativeMessages.js");
            if (nativeMessagesStream != null)
            {
                using var nativeMessagesReader = new StreamReader(nativeMessagesStream);
                source += Environment.NewLine + nativeMessagesReader.ReadToEnd();
            }
            source += Environment.NewLine + LeadCaptureScriptContract.LoadEmbeddedScript(assembly);
            return cef
                ? source.Replace("window.chrome.webview.hostObjects.QuaretiaObject",
                    "window.QuaretiaObject", StringComparison.Ordinal)
                : source;
        }
    }
}
