/*
 * A value paired with its display text, both defaulting to empty strings.
 */
namespace ZenraTix.Models
{
    public class ComboOption
    {
        public string Value { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }
}
