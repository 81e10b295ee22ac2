/*
 * Describes one chat tab offered as a mass-send source, selected by default, with references to
 * its view and view model and the number of contacts fetched from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenraTix.TransControls.MassSender
{
    public partial class TabOption : ObservableObject
    {
        public string TabId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string ChatType { get; set; } = string.Empty;
        [ObservableProperty] private bool _isSelected = true;
        public Chat.ChatGroupViewModel? GroupVm { get; set; }
        public Chat.ChatView? ViewRef { get; set; }
        /// <summary>
        /// Setting ContactCount also raises a change notification for ContactCountText.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ContactCountText))]
        private int _contactCount;
        /// <summary>
        /// 该标签的联系人抓取是否成功收到 LidSyncComplete。
        /// 用于区分「真正 0 个联系人（成功）」与「抓取失败/WebView 断开（失败）」。
        /// </summary>
        public bool ContactsFetchSucceeded { get; set; }
        /// <summary>
        /// A count of 0 shows nothing, so ContactsFetchSucceeded tells success from failure; a
        /// count of 3 shows "(3联系人)".
        /// </summary>
        public string ContactCountText => ContactCount > 0 ? $"({ContactCount}联系人)" : "";
    }
}
