namespace Quaretia.Shared.Authentication;

/// <summary>
/// Runs a token check and decides whether the client must sign out: only when the server
/// rejected the token and the checked session is still the current one.
/// </summary>
public static class TokenValidationPolicy
{
    public sealed record Outcome(TokenCheckResult Result, bool ShouldSignOut);

    public static async Task<Outcome> CheckAsync(
        Func<CancellationToken, Task<TokenCheckResult>> check,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        TokenCheckResult result;
        try
        {
            result = await check(cancellationToken) ?? TokenCheckResult.Unavailable();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            result = TokenCheckResult.Unavailable(ex.Message);
        }
        return new Outcome(result, result.State == TokenCheckState.Rejected && isCurrent());
    }
}
