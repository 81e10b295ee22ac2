/*
 * Holds one selectable send target, a person or a group, tied to the tab it came from; only
 * IsSelected raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenraTix.TransControls.MassSender
{
    public partial class ContactOption : ObservableObject
    {
        public string Name { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string TabId { get; set; } = string.Empty;
        public string TabTitle { get; set; } = string.Empty;
        public bool IsManualInput { get; set; }
        /// <summary>"contact" = 个人，"group" = 群组。</summary>
        public string ContactType { get; set; } = "contact";
        /// <summary>
        /// Any ContactType other than exactly "group" gets the phone icon, including unknown or
        /// miscased values.
        /// </summary>
        public string TypeIcon => ContactType == "group" ? "👥" : "📱";

        [ObservableProperty] private bool _isSelected;
    }
}
