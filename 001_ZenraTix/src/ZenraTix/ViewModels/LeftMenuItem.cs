/*
 * Holds one left-menu entry: its index, name and two group strings, which default to empty, not
 * null.
 */
namespace ZenraTix.ViewModels
{
    public class LeftMenuItem
    {
        public int ItemIndex { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string GroupId { get; set; } = string.Empty;
        public string GroupCode { get; set; } = string.Empty;
    }
}
