namespace Quaretia.Shared.Authentication;

/// <summary>
/// The answer of one token check (OAuth/check).
/// </summary>
public sealed class TokenCheckResult
{
    public TokenCheckState State { get; init; } = TokenCheckState.Unavailable;
    public string Message { get; init; } = string.Empty;
    public int RemainingMinutes { get; init; }

    public static TokenCheckResult Unavailable(string message = "") => new() { State = TokenCheckState.Unavailable, Message = message };
}
