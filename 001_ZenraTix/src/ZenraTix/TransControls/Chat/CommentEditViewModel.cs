/*
 * Backs the customer annotation edit window. The business constructor settles which identity rules
 * apply (Telegram, LINE, WhatsApp stable identity or WhatsApp legacy), fills the status options
 * and then calls loadData to pull any existing annotation. Generated property-change hooks keep a
 * default annotation name in step with NickName and UserCode on WhatsApp until the user edits the
 * name. The hooks use the _loadingComment and _settingDefaultCommentName flags to tell code-driven
 * changes apart from user input. SaveInfoEvent re-checks that the chat context is still current,
 * closing the window if it is not, then picks the user code to store, validates it and writes
 * through CommentHelper.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Quaretia.Shared.Comments;
using SukiUI.Dialogs;
using ZenraTix.Models;
using ZenraTix.Models.Comment;
using ZenraTix.Models.Data;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat
{
    public partial class CommentEditViewModel : ViewModelBase
    {
        [ObservableProperty]
        private ObservableCollection<ComboOption> _statusOptions;

        /// <summary>
        /// Stays null until loadData finds a record; saving then updates that same object, so its
        /// stored uid and chatset are kept unless empty.
        /// </summary>
        private CommentInfo _currInfo;
        /// <summary>
        /// These identity flags are set only in the full constructor; the designer constructor
        /// leaves them all false.
        /// </summary>
        private readonly bool _isTelegramIdentity;
        private readonly bool _isLineIdentity;
        private readonly WhatsAppCommentContext _whatsAppContext;
        private readonly bool _isWhatsAppIdentity;
        private readonly bool _isWhatsAppPlatform;
        /// <summary>
        /// True while loadData copies stored values into properties, so the change hooks neither
        /// recompute the default name nor mark loaded values as manual edits.
        /// </summary>
        private bool _loadingComment;
        private bool _settingDefaultCommentName;
        /// <summary>
        /// Once true, SetDefaultCommentName stops overwriting CommentName.
        /// </summary>
        private bool _hasManualCommentName;
        /// <summary>
        /// The user code cannot be edited when it comes from a platform identity or when the loaded
        /// record is already bound to WhatsApp.
        /// </summary>
        public bool IsUserCodeReadOnly =>
            _isTelegramIdentity || _isLineIdentity || _isWhatsAppIdentity || _currInfo?.whatsappisbound == true;
        public string UserCodeLabel => "客户标识：";
        public string UserCodeHint
        {
            get
            {
                // A conflict message takes priority over every other hint.
                if (_currInfo?.whatsappconflict == true)
                {
                    return "存在同名或其他账号的标注关联，暂不能保存，请先确认客户身份。";
                }

                if (_isWhatsAppIdentity && _currInfo?.whatsappneedsbinding == true)
                {
                    return $"当前昵称：{(NickName)}，保存后将关联此客户的稳定标识，原有标注保持不变。";
                }

                return !IsUserCodeReadOnly
                    ? "当前平台以聊天列表中的客户名称作为客户标识，客户名称变化时需手动更新客户标识。"
                    : $"当前昵称：{(string.IsNullOrWhiteSpace(NickName) ? "暂未获取" : NickName)}，昵称变化时无需修改客户标识。";
            }
        }


        //所属用户
        private Curruser _currUser;
        //标注帮助类
        private CommentHelper _commentHelper;
        //标注标签帮助类
        private CommentTagHelper _tagHelper;

        //标注数据绑定对象
        [ObservableProperty]
        private string _headerTitle = "客户标注";
        /// <summary>
        /// Trimmed name from the constructor; loadData uses it as NickName only for records that
        /// are not yet stored (id not above zero).
        /// </summary>
        private readonly string _displayName = string.Empty;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UserCodeHint))]
        private string _nickName = string.Empty;
        [ObservableProperty] 
        private string _chatId = string.Empty;
        [ObservableProperty] 
        private string _userCode = string.Empty;
        /// <summary>
        /// The user code as passed in; the Telegram and LINE save-code rules and the LINE context
        /// check compare against this, not against the possibly edited UserCode.
        /// </summary>
        private readonly string _originalUserCode = string.Empty;
        //标注名称
        [ObservableProperty] private string _commentName = string.Empty;
        //标注电话
        [ObservableProperty] private string _commentPhone = string.Empty;
        //标注状态
        [ObservableProperty] private string _commentStatus = "0";
        //标注标签
        [ObservableProperty] private string _commentTags = string.Empty;
        //标注详细
        [ObservableProperty] private string _commentDesc = string.Empty;

        //更新时间
        [ObservableProperty] private string _updateTime = string.Empty;

        //当前页面
        private CommentEditWindow _currWin;

        private readonly string _lineUserId = string.Empty;
        private readonly string _lineChatId = string.Empty;
        private readonly string _whatsAppUserId = string.Empty;
        private readonly string _whatsAppLegacyAccount = string.Empty;

        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

        //聊天列表视图模型
        private ChatViewModel? _chatVm;

        /// <summary>
        /// 默认构造（供设计器 / 非业务场景使用）
        /// </summary>
        public CommentEditViewModel(CommentEditWindow currWin)
        {
            // Leaves _chatVm null and skips loadData, so only the window reference is set.
            _currWin = currWin;
        }

        /// <summary>
        /// 业务构造：传入聊天列表视图模型 + 聊天ID + 客户标识，用于保存成功后刷新客户标注缓存
        /// </summary>
        public CommentEditViewModel(CommentEditWindow currWin, ChatViewModel chatVm, string chatId, string userCode, string displayName = "")
            : this(currWin, chatVm, chatId, userCode, displayName, null)
        {
        }

        /// <summary>
        /// 新聊天系统构造：WhatsApp 旧标注匹配需要原项目的账号、会话和当前账号上下文。
        /// </summary>
        public CommentEditViewModel(
            CommentEditWindow currWin,
            ChatViewModel chatVm,
            string chatId,
            string userCode,
            string displayName,
            WhatsAppCommentContext? whatsappContext)
        {
            // Every identity flag must be settled before loadData runs, because it chooses its
            // lookup from them.
            _originalUserCode = userCode;
            _isWhatsAppPlatform = chatVm.IsWhatsAppCommentPlatform;
            if (_isWhatsAppPlatform)
            {
                // For the legacy path, the user id and native account key are captured now, so
                // saving can later check that the same context is still open.
                _whatsAppUserId = chatVm.getUserId();
                _whatsAppLegacyAccount = chatVm.getWhatsAppNativeAccountKey();
            }
            _isWhatsAppIdentity = chatVm.IsWhatsAppCommentPlatform &&
                                  WhatsAppCommentIdentity.HasStableIdentity(whatsappContext);
            if (_isWhatsAppIdentity)
            {
                // Copies the four fields into a new context object, so later changes to the
                // caller's object do not reach this one.
                _whatsAppContext = new WhatsAppCommentContext
                {
                    AccountKey = whatsappContext!.AccountKey,
                    ContactKey = whatsappContext.ContactKey,
                    DisplayName = whatsappContext.DisplayName,
                    LegacyTitle = whatsappContext.LegacyTitle
                };
                _whatsAppUserId = chatVm.getUserId();
            }
            // For a stable WhatsApp identity, a non-blank context DisplayName wins over the
            // displayName argument; otherwise the argument is used, trimmed, with null becoming
            // empty.
            var contextDisplayName = _isWhatsAppIdentity &&
                                     !string.IsNullOrWhiteSpace(_whatsAppContext.DisplayName)
                ? _whatsAppContext.DisplayName
                : displayName;
            _displayName = contextDisplayName?.Trim() ?? string.Empty;
            // Telegram and LINE identity each need both the platform flag and a user code that
            // passes that platform's IsUserCode check.
            _isTelegramIdentity = chatVm.IsTelegramCommentPlatform &&
                                  TelegramCommentIdentity.IsUserCode(userCode);
            _isLineIdentity = chatVm.IsLineCommentPlatform &&
                              LineCommentIdentity.IsUserCode(userCode);
            if (_isLineIdentity)
            {
                _lineUserId = chatVm.getUserId();
                _lineChatId = chatId;
            }
            ChatId = chatId;
            UserCode = userCode;
            _chatVm = chatVm;
            _currWin = currWin;


            //初始化下拉选项
            StatusOptions = new ObservableCollection<ComboOption>(getCommentHelper().getStatusOptions());
            //读取标注数据
            loadData();
        }

        /// <summary>
        /// 新聊天系统中的联系人详情是更权威的展示名来源；只有昵称为空或仅为该电话号码时才会被覆盖。
        /// 客户标识仍在保存动作求值，避免联系人解析失败改变标注的稳定身份。
        /// </summary>
        public void ApplyWhatsAppContactDetails(string profileName, string phoneNumber)
        {
            // Only WhatsApp chats take contact details.
            if (!_isWhatsAppPlatform) return;

            var normalizedProfileName = profileName?.Trim() ?? string.Empty;
            var normalizedPhone = phoneNumber?.Trim() ?? string.Empty;
            var normalizedPhoneDigits = CustomerAnnotationNameDefaults.GetPhoneDigits(normalizedPhone);
            var currentNameDigits = CustomerAnnotationNameDefaults.GetPhoneDigits(NickName);
            // A profile name that itself yields phone digits is ignored. Otherwise it replaces
            // NickName only when NickName is blank or gives the same digits as phoneNumber, so a
            // nickname that is just the number gets upgraded to the real name.
            if (normalizedProfileName.Length > 0 &&
                CustomerAnnotationNameDefaults.GetPhoneDigits(normalizedProfileName) == null)
            {
                if (string.IsNullOrWhiteSpace(NickName) ||
                    normalizedPhoneDigits != null && currentNameDigits == normalizedPhoneDigits)
                {
                    // Setting NickName fires OnNickNameChanged, which may refresh the default
                    // annotation name.
                    NickName = normalizedProfileName;
                }
            }

            // The phone is filled only when empty, so a number the user typed is never
            // overwritten.
            if (normalizedPhone.Length > 0 && string.IsNullOrWhiteSpace(CommentPhone))
            {
                CommentPhone = normalizedPhone;
            }
        }

        private void SetDefaultCommentName()
        {
            if (!_isWhatsAppPlatform || _hasManualCommentName) return;

            // The flag tells OnCommentNameChanged that this assignment is not a user edit; finally
            // clears it even if GetRemarkName throws.
            _settingDefaultCommentName = true;
            try
            {
                CommentName = CustomerAnnotationNameDefaults.GetRemarkName(NickName, UserCode);
            }
            finally
            {
                _settingDefaultCommentName = false;
            }
        }

        /// <summary>
        /// Generated hook that runs after NickName changes; skipped during loading so loadData
        /// decides the name itself at its end.
        /// </summary>
        partial void OnNickNameChanged(string value)
        {
            if (!_loadingComment)
            {
                SetDefaultCommentName();
            }
        }

        partial void OnUserCodeChanged(string value)
        {
            if (!_loadingComment)
            {
                SetDefaultCommentName();
            }
        }

        /// <summary>
        /// Any name change outside loading and outside SetDefaultCommentName counts as the user's
        /// own edit and freezes the default.
        /// </summary>
        partial void OnCommentNameChanged(string value)
        {
            if (!_loadingComment && !_settingDefaultCommentName)
            {
                _hasManualCommentName = true;
            }
        }


        /// <summary>
        /// 获取用户信息(如果多台电脑使用同一账号，需要手动传送uid)
        /// </summary>
        /// <returns>返回用户信息</returns>
        private Curruser getCurrUser()
        {
            // Created lazily on first use and then reused.
            return _currUser ??= new Curruser();
        }

        /// <summary>
        /// 获取标注信息帮助类
        /// </summary>
        /// <returns>返回帮助对象</returns>
        private CommentHelper getCommentHelper()
        {
            return _commentHelper ??= new CommentHelper();
        }

        /// <summary>
        /// 获取标注标签帮助类
        /// </summary>
        /// <returns>返回帮助对象</returns>
        private CommentTagHelper getTagHelper()
        {
            return _tagHelper ??= new CommentTagHelper();
        }


        /// <summary>
        /// 数据初始化
        /// </summary>
        private void loadData()
        {
            // Set before any property is assigned so the hooks stay quiet until the load is
            // finished.
            _loadingComment = true;
            //获取当前用户
            var currUid = getCurrUser().getActiveCurrUser().curruser_uid;
            //根据 user_code 和 chatset 获取标注信息
            var info = _isWhatsAppIdentity
                ? getCommentHelper().getWhatsAppCommentInfo(
                    currUid, long.Parse(ChatId), _whatsAppContext)
                : _isWhatsAppPlatform
                    ? getCommentHelper().getWhatsAppLegacyCommentInfo(
                        currUid, long.Parse(ChatId), UserCode, _whatsAppLegacyAccount)
                    : getCommentHelper().getCommentInfo(currUid, UserCode, long.Parse(ChatId));
            //如果返回对象不为null
            if (info != null)
            {
                _currInfo = info;
                // With a stable identity, the stored record's user code replaces the one given to
                // the constructor.
                if (_isWhatsAppIdentity) UserCode = info.usercode;
                // Stored records, or cases with no display name, take info.displayname. For
                // example, with id 0 and _displayName "Anna", NickName becomes "Anna".
                NickName = info.id > 0 || string.IsNullOrWhiteSpace(_displayName)
                    ? info.displayname
                    : _displayName;

                CommentName = info.name;
                CommentPhone = info.phone;
                HeaderTitle = $"客户标注（应用：{info.chatsetname}）";
                CommentStatus = info.status.ToString();
                CommentDesc = info.desc;
                UpdateTime = info.updatetime;
                CommentTags = info.tags;
                // A non-blank stored name counts as manual, except on WhatsApp when
                // IsDuplicateRemark judges it a copy of the nickname or user code; it then keeps
                // following the default.
                _hasManualCommentName = !string.IsNullOrWhiteSpace(info.name) &&
                    (!_isWhatsAppPlatform ||
                     !CustomerAnnotationNameDefaults.IsDuplicateRemark(info.name, NickName, UserCode));
            }
            // Cleared before SetDefaultCommentName so the default can still be applied. When no
            // record was found, the fields keep their initial values.
            _loadingComment = false;
            SetDefaultCommentName();
        }

        /// <summary>
        /// 保存客户标能信息
        /// </summary>
        [RelayCommand]
        private async Task SaveInfoEvent()
        {
            // For a stable identity both the async and the sync context checks must pass, the
            // async one first. A missing chat view model or a changed context closes the window
            // without saving or any message.
            if (_isWhatsAppIdentity && (_chatVm == null ||
                !await _chatVm.isWhatsAppCommentContextCurrentAsync(ChatId, _whatsAppUserId, _whatsAppContext) ||
                !_chatVm.isWhatsAppCommentContextCurrent(ChatId, _whatsAppUserId)))
            {
                _currWin.Close();
                return;
            }
            // A legacy WhatsApp record already bound gets the same checks, using the legacy
            // account stored on that record.
            if (_isWhatsAppPlatform && !_isWhatsAppIdentity && _currInfo?.whatsappisbound == true &&
                (_chatVm == null ||
                 !await _chatVm.isWhatsAppLegacyContextCurrentAsync(
                     ChatId, _whatsAppUserId, _currInfo.whatsapplegacyaccount) ||
                 !_chatVm.isWhatsAppCommentContextCurrent(ChatId, _whatsAppUserId)))
            {
                _currWin.Close();
                return;
            }
            // LINE saves require the original user code, chat id and user id captured at
            // construction to still describe the open chat.
            if (_isLineIdentity &&
                _chatVm?.isLineCommentContextCurrent(_originalUserCode, _lineChatId, _lineUserId) != true)
            {
                _currWin.Close();
                return;
            }

            // With no loaded record a new one is built, so uid and chatset are filled below.
            var info = _currInfo;
            if (info == null)
            {
                info = new CommentInfo();
            }

            //保存步骤的标识
            Boolean step = true;

            var errorMsg = string.Empty;

            // Bound or stable WhatsApp records keep their stored user code and ignore the
            // read-only field. LINE and Telegram derive it from the original and current codes.
            // Other platforms take the edited UserCode as typed.
            var userCode = _isWhatsAppIdentity || info.whatsappisbound
                ? info.usercode
                : _isLineIdentity
                    ? LineCommentIdentity.GetSaveUserCode(_originalUserCode, UserCode)
                    : _isTelegramIdentity
                        ? TelegramCommentIdentity.GetSaveUserCode(_originalUserCode, UserCode)
                        : UserCode;
            var name = CommentName;
            var phone = CommentPhone;
            var tags = CommentTags;

            //非空验证
            if (string.IsNullOrEmpty(userCode.Trim()))
            {
                step = false;
                errorMsg += "客户标识不能为空!";
            }

            //保存
            if (step)
            {
                info.usercode = userCode;
                info.displayname = NickName;
                // The owner uid is filled only when the record has none, so existing owners are
                // kept.
                if (string.IsNullOrEmpty(info.uid))
                {
                    //获取当前用户
                    info.uid = getCurrUser().getActiveCurrUser().curruser_uid;
                }
                // A chatset of zero or less marks a record never tied to an app; it is set from
                // ChatId together with that app's title.
                if (info.chatset <= 0)
                {
                    ZenraTix.Models.ChatSet.ChatSetHelper chatSetHelper =
                        new ZenraTix.Models.ChatSet.ChatSetHelper();
                    info.chatset = long.Parse(ChatId);
                    info.chatsetname = chatSetHelper.getChatSetTitle(long.Parse(ChatId));
                }

                //标注状态和标签
                info.name = name;
                info.phone = phone;
                // CommentStatus must hold an integer string; it starts at "0" and loadData sets it
                // from info.status.
                info.status = Int32.Parse(CommentStatus);
                info.tags = tags;
                info.desc = CommentDesc;

                //保存标注信息
                var saveComment = getCommentHelper().saveCommentInfo(info);
                // saveCommentInfo reports success as a bool; on failure the window stays open so
                // the user can retry.
                if (saveComment)
                {
                    //保存成功
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent("保存成功!")
                        .WithActionButton("确定 ", _ =>
                        {
                            //刷新客户标注缓存，确保聊天列表重新渲染时显示标注角标
                            _chatVm?.resetCommentInfo(userCode);
                            _currWin.Close();
                        }, true, "Flat"
                        )
                        .TryShow();
                }
                else
                {
                    //保存失败弹出提示
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent(
                            "保存失败,请重试!")
                        .WithActionButton("确定 ", _ => { }, true, "Flat")
                        .TryShow();
                }
            }
            //弹出提示
            else
            {
                // Shows the collected validation messages and leaves the window open with the
                // entered values.
                DialogManager.CreateDialog()
                    .WithTitle("提示")
                    .WithContent(errorMsg)
                    .WithActionButton("确定 ", _ =>
                    {
                    }, true, "Flat"
                    )
                    .TryShow();
            }
        }

        /// <summary>
        /// 取消保存
        /// </summary>
        [RelayCommand]
        private void CancelInfoEvent()
        {
            // Closes without saving and without refreshing the chat list's annotation cache.
            _currWin.Close();
        }
    }
}
