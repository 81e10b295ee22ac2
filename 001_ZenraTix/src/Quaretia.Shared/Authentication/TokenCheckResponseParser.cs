using System.Text.Json;

namespace Quaretia.Shared.Authentication;

/// <summary>
/// Reads the OAuth/check body: {success, message, expireTime, isExpired, remainSeconds, remainMinutes}.
/// No body or an unreadable one means the server could not be asked (Unavailable), never Rejected.
/// </summary>
public static class TokenCheckResponseParser
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
    };

    private sealed class CheckBody
    {
        public bool? Success { get; set; }
        public string? Message { get; set; }
        public bool IsExpired { get; set; }
        public int RemainMinutes { get; set; }
    }

    public static TokenCheckResult Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return TokenCheckResult.Unavailable();
        }
        CheckBody? body;
        try
        {
            body = JsonSerializer.Deserialize<CheckBody>(json, Options);
        }
        catch (JsonException)
        {
            return TokenCheckResult.Unavailable();
        }
        if (body?.Success == null)
        {
            return TokenCheckResult.Unavailable(body?.Message ?? string.Empty);
        }
        return new TokenCheckResult
        {
            State = body.Success.Value && !body.IsExpired ? TokenCheckState.Valid : TokenCheckState.Rejected,
            Message = body.Message ?? string.Empty,
            RemainingMinutes = body.RemainMinutes
        };
    }
}
