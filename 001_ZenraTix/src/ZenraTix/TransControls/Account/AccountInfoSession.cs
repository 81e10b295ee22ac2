namespace ZenraTix.TransControls.Account;

/// <summary>
/// Represents the account information stored inside the session data.
/// </summary>
internal sealed record AccountInfoSession(string UserId, string Token, bool IsChild);
