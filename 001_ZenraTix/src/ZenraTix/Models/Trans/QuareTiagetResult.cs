/*
 * Outcome of one translation call: a success flag, a same-language flag and the text.
 */
namespace ZenraTix.Models.Trans;

public sealed class QuareTiagetResult
{
    public bool Success { get; set; }
    public bool IsSameLanguage { get; set; }
    public string Text { get; set; } = string.Empty;
}
