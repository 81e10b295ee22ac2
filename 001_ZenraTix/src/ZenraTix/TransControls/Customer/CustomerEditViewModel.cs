/*
 * Backs the dialog for editing one customer annotation record, found by CommentId. The full
 * constructor loads the status options and the stored record, then uses the record and its chat
 * set to decide whether the customer identifier may be edited. On a WhatsApp chat set, the
 * NickName and UserCode change hooks rebuild a default annotation name until the user types one;
 * _loadingComment and _settingDefaultCommentName keep programmatic writes from counting as user
 * edits. SaveInfoEvent chooses which identifier to persist, fills and saves the record, shows a
 * toast, closes the dialog and reloads the customer list.
 */
#pragma warning disable MVVMTK0045
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using ZenraTix.Models;
using ZenraTix.Models.Api.ChatSet;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Comment;
using ZenraTix.Models.Data;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Customer
{
    public partial class CustomerEditViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _headerTitle = "客户标注";

        [ObservableProperty]
        private long _commentId;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UserCodeHint))]
        private string _nickName = string.Empty;

        [ObservableProperty]
        private string _chatId = string.Empty;

        [ObservableProperty]
        private string _userCode = string.Empty;

        [ObservableProperty]
        private string _commentName = string.Empty;

        [ObservableProperty]
        private string _commentPhone = string.Empty;

        [ObservableProperty]
        private string _commentStatus = "0";

        [ObservableProperty]
        private string _commentTags = string.Empty;

        [ObservableProperty]
        private string _commentDesc = string.Empty;

        [ObservableProperty]
        private string _updateTime = string.Empty;

        /// <summary>
        /// Filled only by the full constructor, from the comment helper's status list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ComboOption> _statusOptions;

        /// <summary>
        /// Record returned by loadData; stays null when nothing is found, and SaveInfoEvent then
        /// builds a new CommentInfo instead.
        /// </summary>
        private CommentInfo _currInfo = null;
        private bool _isTelegramIdentity = false;
        private bool _isLineIdentity = false;
        private bool _isWhatsAppBoundIdentity = false;
        private bool _isWhatsAppPlatform = false;
        /// <summary>
        /// True while loadData copies the record into properties, so the change hooks neither
        /// rebuild the default name nor mark the name as manual.
        /// </summary>
        private bool _loadingComment = false;
        /// <summary>
        /// True only inside SetDefaultCommentName, so OnCommentNameChanged can tell a generated
        /// name from a typed one.
        /// </summary>
        private bool _settingDefaultCommentName = false;
        /// <summary>
        /// Once true, SetDefaultCommentName stops overwriting CommentName.
        /// </summary>
        private bool _hasManualCommentName = false;
        private Curruser _currUser = null;
        private CommentHelper _commentHelper = null;
        private CommentTagHelper _tagHelper = null;
        private CustomerEditView _currWin = null;
        private ISukiDialog _suDialog = null;
        private ISukiToastManager _suToastManager = null;
        private CustomerListView _listView = null;
        /// <summary>
        /// Identifier as stored; saving uses it for bound WhatsApp, LINE and Telegram identities
        /// instead of trusting the edited text alone.
        /// </summary>
        private string _originalUserCode = string.Empty;

        /// <summary>
        /// Any one of the three identity flags locks the identifier; UserCodeHint is re-announced
        /// through NickName's change notification.
        /// </summary>
        public bool IsUserCodeReadOnly => _isTelegramIdentity || _isLineIdentity || _isWhatsAppBoundIdentity;

        public string UserCodeLabel => "客户标识：";

        /// <summary>
        /// Returns the editable-identifier explanation, or, when read-only, a text embedding the
        /// current nickname or a placeholder when it is blank.
        /// </summary>
        public string UserCodeHint
        {
            get
            {
                if (!IsUserCodeReadOnly)
                {
                    return "当前平台以聊天列表中的客户名称作为客户标识，客户名称变化时需手动更新客户标识。";
                }

                return "当前昵称：" + (string.IsNullOrWhiteSpace(NickName) ? "暂未获取" : NickName) + "，昵称变化时无需修改客户标识。";
            }
        }

        /// <summary>
        /// Stores only the id and window; no options are loaded and no record is read.
        /// </summary>
        public CustomerEditViewModel(CustomerEditView currWin, long id)
        {
            CommentId = id;
            _currWin = currWin;
        }

        public CustomerEditViewModel(CustomerEditView currWin, ISukiDialog dialog, ISukiToastManager suToastManager, CustomerListView listView, long id)
        {
            CommentId = id;
            _suDialog = dialog;
            _suToastManager = suToastManager;
            _listView = listView;
            _currWin = currWin;

            // Options are set before loadData so they exist when CommentStatus receives the stored
            // value.
            StatusOptions = new ObservableCollection<ComboOption>(getCommentHelper().getStatusOptions());
            loadData();
        }

        /// <summary>
        /// Does nothing off WhatsApp or after the user has typed a name.
        /// </summary>
        private void SetDefaultCommentName()
        {
            if (!_isWhatsAppPlatform || _hasManualCommentName)
            {
                return;
            }

            _settingDefaultCommentName = true;
            try
            {
                // The guard flag stays raised during this assignment, and the finally block clears
                // it even if name generation throws.
                CommentName = Quaretia.Shared.Comments.CustomerAnnotationNameDefaults.GetRemarkName(NickName, UserCode);
            }
            finally
            {
                _settingDefaultCommentName = false;
            }
        }

        private Curruser getCurrUser()
        {
            // Lazily created and cached; the two helper getters below follow the same pattern.
            return _currUser ??= new Curruser();
        }

        private CommentHelper getCommentHelper()
        {
            return _commentHelper ??= new CommentHelper();
        }

        private CommentTagHelper getTagHelper()
        {
            return _tagHelper ??= new CommentTagHelper();
        }

        private void loadData()
        {
            _loadingComment = true;
            // Records are looked up per active user, so the same CommentId is read in that user's
            // scope.
            string curruser = getCurrUser().getActiveCurrUser().curruser_uid;
            CommentInfo commentInfo = getCommentHelper().getCommentInfo(curruser, CommentId);
            if (commentInfo != null)
            {
                _currInfo = commentInfo;
                _isWhatsAppBoundIdentity = commentInfo.whatsappisbound;
                ChatId = commentInfo.chatset.ToString();
                ChatSetInfoResponse chatSetResponse = new ChatSetHelper().getChatSetInfo(ChatId);
                // Example: a successful lookup with chatset_iscustom false and type "whatsapp"
                // gives true; a custom chat set, a failed lookup or type "telegram_a" gives false.
                _isWhatsAppPlatform = chatSetResponse.success && !chatSetResponse.info.chatset_iscustom && chatSetResponse.info.chatset_type == "whatsapp";
                _originalUserCode = commentInfo.usercode;
                _isLineIdentity = Quaretia.Shared.Comments.LineCommentIdentity.IsUserCode(_originalUserCode);
                // Telegram locking needs both a Telegram-format identifier and either a failed
                // chat-set lookup or type telegram_k or telegram_a.
                if (Quaretia.Shared.Comments.TelegramCommentIdentity.IsUserCode(_originalUserCode))
                {
                    _isTelegramIdentity = !chatSetResponse.success || chatSetResponse.info.chatset_type == "telegram_k" || chatSetResponse.info.chatset_type == "telegram_a";
                }
                // These assignments run while _loadingComment is true, so OnUserCodeChanged and
                // OnNickNameChanged skip default-name work.
                UserCode = commentInfo.usercode;
                NickName = commentInfo.displayname;
                CommentName = commentInfo.name;
                CommentPhone = commentInfo.phone;
                HeaderTitle = "客户标注（应用：" + commentInfo.chatsetname + "）";
                CommentStatus = commentInfo.status.ToString();
                CommentDesc = commentInfo.desc;
                UpdateTime = commentInfo.updatetime;
                CommentTags = commentInfo.tags;
                // A stored name counts as manual only if non-blank and, on WhatsApp, not a
                // duplicate of the generated remark; a name equal to the default therefore stays
                // replaceable.
                _hasManualCommentName = !string.IsNullOrWhiteSpace(commentInfo.name) && (!_isWhatsAppPlatform || !Quaretia.Shared.Comments.CustomerAnnotationNameDefaults.IsDuplicateRemark(commentInfo.name, NickName, UserCode));
            }
            _loadingComment = false;
            // Runs after the flag is cleared; on WhatsApp with no manual name it replaces the
            // loaded name with a freshly generated one.
            SetDefaultCommentName();
        }

        [RelayCommand]
        private void SaveInfoEvent()
        {
            // Reusing the loaded record keeps any fields this dialog does not edit.
            CommentInfo saveCommentInfo = _currInfo ?? new CommentInfo();
            bool isSave = true;
            string infoStr = string.Empty;
            // Precedence: a bound WhatsApp identity keeps the original; LINE, then Telegram, let
            // their helpers combine original and edited values; otherwise the edited text is used
            // as is.
            string saveUserCode = _isWhatsAppBoundIdentity
                ? _originalUserCode
                : (_isLineIdentity ? Quaretia.Shared.Comments.LineCommentIdentity.GetSaveUserCode(_originalUserCode, UserCode) :
                    (_isTelegramIdentity ? Quaretia.Shared.Comments.TelegramCommentIdentity.GetSaveUserCode(_originalUserCode, UserCode) : UserCode));
            string saveCommentName = CommentName;
            string saveCommentPhone = CommentPhone;
            string saveCommentTags = CommentTags;

            // A blank or whitespace-only identifier blocks the save and is reported in a toast.
            if (string.IsNullOrEmpty(saveUserCode.Trim()))
            {
                isSave = false;
                infoStr += "客户标识不能为空!";
            }

            if (isSave)
            {
                saveCommentInfo.usercode = saveUserCode;
                // Set on every successful validation, whatever the platform.
                saveCommentInfo.whatsappmanagededit = true;
                saveCommentInfo.displayname = NickName;
                // The owner uid is filled from the active user only when the record has none.
                if (string.IsNullOrEmpty(saveCommentInfo.uid))
                {
                    saveCommentInfo.uid = getCurrUser().getActiveCurrUser().curruser_uid;
                }
                // A chatset of zero or less marks a record without a chat set, which then takes
                // ChatId and its title.
                if (saveCommentInfo.chatset <= 0)
                {
                    ChatSetHelper chatSetHelper = new ChatSetHelper();
                    saveCommentInfo.chatset = long.Parse(ChatId);
                    saveCommentInfo.chatsetname = chatSetHelper.getChatSetTitle(long.Parse(ChatId));
                }
                saveCommentInfo.name = saveCommentName;
                saveCommentInfo.phone = saveCommentPhone;
                // CommentStatus holds the option value as text and is stored as an int.
                saveCommentInfo.status = int.Parse(CommentStatus);
                saveCommentInfo.tags = saveCommentTags;
                saveCommentInfo.desc = CommentDesc;
                if (getCommentHelper().saveCommentInfo(saveCommentInfo))
                {
                    _suToastManager.CreateToast()
                        .OfType(NotificationType.Success)
                        .Dismiss().After(TimeSpan.FromSeconds(3), true)
                        .Dismiss().ByClicking()
                        .WithTitle("提示")
                        .WithContent("保存成功。")
                        .Queue();
                    // After a successful save the dialog closes and the list reloads if its
                    // DataContext is a CustomerListViewModel.
                    _suDialog.Dismiss();
                    if (_listView.DataContext is CustomerListViewModel model)
                    {
                        model.reload();
                    }
                }
                else
                {
                    _suToastManager.CreateToast()
                        .OfType(NotificationType.Warning)
                        .Dismiss().After(TimeSpan.FromSeconds(3), true)
                        .Dismiss().ByClicking()
                        .WithTitle("提示")
                        .WithContent("保存失败，请重试。")
                        .Queue();
                }
            }
            else
            {
                // Shows the accumulated validation message; the dialog stays open for correction.
                _suToastManager.CreateToast()
                    .OfType(NotificationType.Warning)
                    .Dismiss().After(TimeSpan.FromSeconds(3), true)
                    .Dismiss().ByClicking()
                    .WithTitle("提示")
                    .WithContent(infoStr)
                    .Queue();
            }
        }

        [RelayCommand]
        private void CancelInfoEvent()
        {
            // Closes without saving; edited properties are discarded with the dialog.
            _suDialog.Dismiss();
        }

        /// <summary>
        /// A changed nickname can change the generated default name, so it is rebuilt outside
        /// loading.
        /// </summary>
        partial void OnNickNameChanged(string value)
        {
            if (!_loadingComment)
            {
                SetDefaultCommentName();
            }
        }

        /// <summary>
        /// Same rebuild as for NickName, since the default name also depends on the identifier.
        /// </summary>
        partial void OnUserCodeChanged(string value)
        {
            if (!_loadingComment)
            {
                SetDefaultCommentName();
            }
        }

        /// <summary>
        /// Any name change not made by loading or by SetDefaultCommentName is treated as typed by
        /// the user and freezes the name.
        /// </summary>
        partial void OnCommentNameChanged(string value)
        {
            if (!_loadingComment && !_settingDefaultCommentName)
            {
                _hasManualCommentName = true;
            }
        }
    }
}
