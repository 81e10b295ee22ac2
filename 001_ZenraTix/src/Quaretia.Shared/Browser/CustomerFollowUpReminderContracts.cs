using System;

namespace Quaretia.Shared.Browser
{
    /// <summary>Host-bound passive message observed by a customer-window reminder script.</summary>
    public sealed class CustomerMessageObservation
    {
        public string Platform { get; set; } = string.Empty;
        public string PlatformAccountKey { get; set; } = string.Empty;
        public string ContactId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string SelfDisplayName { get; set; } = string.Empty;
        public string MessageId { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public string TranslatedText { get; set; } = string.Empty;
        public string CaptureSource { get; set; } = "live";
        public bool FriendListRequired { get; set; }
        public string Direction { get; set; } = string.Empty;
        public int ChatPolicyVersion { get; set; }
        public DateTimeOffset HistoryBoundaryUtc { get; set; }
        public int HistoryMessageCount { get; set; }
        public bool HistoryHasOutgoing { get; set; }
        public bool HistoryReliable { get; set; }
        public DateTimeOffset HistoryEvidenceUtc { get; set; }
        public DateTimeOffset MessageTimeUtc { get; set; }
        public DateTimeOffset CapturedUtc { get; set; }
        public long Epoch { get; set; }
        public bool IsGroup { get; set; }
        public bool IsBaseline { get; set; }
        public bool IsSynthetic { get; set; }
        public long WindowId { get; set; }

        public bool IsReliableIncoming =>
            (Platform is "WA" or "TG" ||
             (Platform == "LINE" && ContactId.StartsWith("line:user:", StringComparison.Ordinal))) &&
            !IsGroup && !IsBaseline && !IsSynthetic &&
            string.Equals(Direction, "incoming", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(PlatformAccountKey) &&
            !string.IsNullOrWhiteSpace(ContactId) && !string.IsNullOrWhiteSpace(MessageId) &&
            MessageTimeUtc != default;
    }

    /// <summary>Immutable conversation that a sent message must exactly match.</summary>
    public sealed class ReplyTarget
    {
        public string Platform { get; set; } = string.Empty;
        public string PlatformAccountKey { get; set; } = string.Empty;
        public string ContactId { get; set; } = string.Empty;
        public bool IsGroup { get; set; }

        public bool Matches(string platform, string account, string contact) =>
            !IsGroup && Platform == platform && PlatformAccountKey == account &&
            ContactId == contact && !string.IsNullOrWhiteSpace(account) &&
            !string.IsNullOrWhiteSpace(contact);
    }
}
