using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Quaretia.Shared.Browser
{
    internal static class CustomerOperationsScriptContract
    {
        private static string? _source;
        public const string ReadTarget =
            "(() => {const r=window.__IQUARETIA_CUSTOMER_OPERATIONS__;return r?r.target():null;})()";
        public const string ReadSelf =
            "(() => {const r=window.__IQUARETIA_CUSTOMER_OPERATIONS__;return r?r.self():'';})()";

        public static string Load(Assembly assembly)
        {
            if (_source != null) return _source;
            using Stream stream = assembly.GetManifestResourceStream(
                "Quaretia.Shared.CustomerOperations.js")
                ?? throw new InvalidOperationException("Missing local customer operations browser runtime.");
            using var reader = new StreamReader(stream);
            return _source = reader.ReadToEnd();
        }

        public static string Start(string id, ReplyTarget target, string text)
        {
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            return "(() => {const r=window.__IQUARETIA_CUSTOMER_OPERATIONS__;return !!r&&r.start(" +
                JsonSerializer.Serialize(id) + "," +
                JsonSerializer.Serialize(target, jsonOptions) + "," +
                JsonSerializer.Serialize(text) + ");})()";
        }

        public static string Read(string id) =>
            "(() => {const r=window.__IQUARETIA_CUSTOMER_OPERATIONS__;return r?r.read(" +
            JsonSerializer.Serialize(id) + "):null;})()";
    }
}
