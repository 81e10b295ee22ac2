using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.MassSender;

public partial class MassSenderViewModel : ViewModelBase
{
    /// <summary>
    /// Static and readonly, so one array is shared across all instances and the reference can't be
    /// reassigned, though its elements could still be changed in place.
    /// </summary>
    private static readonly string[] _randomWords =
        new[] { "Hi", "Hey", "Hello", "Yo", "Howdy", "Greetings", "Hola", "Cheers", "Sup" };

    /// <summary>
    /// The heart and sun entries are followed by U+FE0F, the Unicode variation selector that asks
    /// for emoji rather than text presentation of the preceding character.
    /// </summary>
    private static readonly string[] _emojis =
        new[] { "😊", "👋", "✨", "💫", "🌟", "❤\uFE0F", "💕", "🔥", "🎉", "💯", "👍", "🙏", "😄", "🤝", "💪", "⭐", "🎯", "🌈", "☀\uFE0F", "🍀" };

    /// <summary>
    /// 前端脚本返回的快照结构。
    /// </summary>
    private sealed class ScriptProbeSnapshot
    {
        /// <summary>
        /// ApiVersion and DocumentId have no JsonProperty attribute, so Json.NET binds them by
        /// property name, which it matches case-insensitively when deserializing.
        /// </summary>
        public int ApiVersion { get; set; }
        public string DocumentId { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("stage")]
        public string Stage { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Ready is typed as a string rather than bool, so whatever the script reports is kept as
        /// text.
        /// </summary>
        [JsonProperty("ready")]
        public string Ready { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("ts")]
        public long Ts { get; set; }
    }

    /// <summary>
    /// 发送媒体附件时使用的 payload，保留 base64 完整字节。
    /// </summary>
    private sealed class AttachmentPayload
    {
        /// <summary>
        /// Each member is required and init-only, so every payload must set all six in its
        /// initializer and can't change them afterwards.
        /// </summary>
        public required string Token { get; init; }
        public required string FileName { get; init; }
        public required string MimeType { get; init; }
        public required string Base64Data { get; init; }
        public required string AttachmentType { get; init; }
        public required long SizeBytes { get; init; }
    }

    /// <summary>
    /// 联系人拉取结果快照。
    /// </summary>
    private sealed class ContactSnapshot
    {
        public int ApiVersion { get; set; }
        /// <summary>
        /// When the JSON omits Status or Contacts, these initializers leave an empty string and an
        /// empty list instead of null.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public string Error { get; set; }
        /// <summary>
        /// Each contact is a flat string-to-string map, so any field arrives as text.
        /// </summary>
        public List<Dictionary<string, string>> Contacts { get; set; } = new List<Dictionary<string, string>>();
        /// <summary>
        /// JObject keeps the diagnostics as untyped JSON for callers to inspect key by key.
        /// </summary>
        public JObject Diagnostics { get; set; }
    }

    /// <summary>
    /// 通用模块返回体。
    /// </summary>
    private sealed class ModuleReply
    {
        public int ApiVersion { get; set; }
        /// <summary>
        /// Status defaults to empty so a reply without it reads as "" rather than null.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public string TaskId { get; set; }
        public string Error { get; set; }
    }

    private sealed class NavigationTarget
    {
        public string Url { get; set; }
        public string Phone { get; set; }
    }

    /// <summary>
    /// 群发任务中每个收件人存储的 payload。
    /// </summary>
    private sealed class BroadcastPayload
    {
        /// <summary>
        /// Every string defaults to empty and AttachmentSize to 0, so a text-only payload carries
        /// blank attachment fields instead of nulls.
        /// </summary>
        public string MessageTemplateText { get; set; } = string.Empty;
        public string AttachmentToken { get; set; } = string.Empty;
        public string AttachmentFileName { get; set; } = string.Empty;
        public string AttachmentMimeType { get; set; } = string.Empty;
        public string AttachmentBase64 { get; set; } = string.Empty;
        public string AttachmentType { get; set; } = string.Empty;
        public long AttachmentSize { get; set; }
        public bool IsManualInput { get; set; }
    }
}
