/*
 * Holds the outcome of a quick-reply send, with factories for failures and unconfirmed
 * submissions, plus a request record pairing an id and status with an optional result.
 */
namespace ZenraTix.Models.ChatViewUtil;

public sealed class QuickReplySendResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Defaults keep Failed results unsuccessful with status "failed".
    /// </summary>
    public string Status { get; set; } = "failed";
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    public static QuickReplySendResult Failed(string code, string message)
        => new() { Code = code, Message = message };

    public static QuickReplySendResult SubmittedWithoutConfirmation()
        => new() { Success = true, Status = "submitted", Code = "submitted-unconfirmed" };

    /// <summary>
    /// Status "unknown", in any letter case, becomes a new successful "submitted" result; any other
    /// result is returned as the same instance.
    /// </summary>
    public static QuickReplySendResult TreatUnconfirmedAsSubmitted(QuickReplySendResult result)
        => string.Equals(result.Status, "unknown", System.StringComparison.OrdinalIgnoreCase)
            ? SubmittedWithoutConfirmation()
            : result;
}

internal sealed class QuickReplySendRequest
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public QuickReplySendResult? Result { get; set; }
}
