/*
 * Holds one friend's language settings for a chat as a plain mutable record; every string starts
 * empty rather than null.
 */
namespace ZenraTix.Models.Notifications;

public sealed class FriendLanguagePreference
{
    public string ChatId { get; set; } = string.Empty;
    public string FriendId { get; set; } = string.Empty;
    public string PreferredLanguage { get; set; } = string.Empty;
    public string LastIgnoredLanguage { get; set; } = string.Empty;
    public string LastPromptedLanguage { get; set; } = string.Empty;
    public string LastDetectedLanguage { get; set; } = string.Empty;
    /// <summary>
    /// Set once at construction only; changing the other properties does not refresh it.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
