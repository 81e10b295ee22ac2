/*
 * Backs the dialog that creates or edits one fast-send reply message. The constructor keeps the
 * dialog, toast manager and parent list view, and for a positive id loads the stored message into
 * the bound properties. SubmitEvent runs its checks in a fixed order, and any failure shows a
 * toast and returns. It then builds a FastMessageInfo and asks FastMessageHelper to validate it
 * and then save it. On success it reloads the parent list's view model and closes the dialog. The
 * scope loaded at start is kept in _originalCompanyReply, and the submit permission check reads it
 * later.
 */
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using ZenraTix.Models;
using ZenraTix.Models.Data;
using ZenraTix.Models.FastMessage;
using ZenraTix.ViewModels;


namespace ZenraTix.TransControls.FastSend;

internal partial class FastSendEditViewModel : ViewModelBase
{
    /// <summary>
    /// 0 means a personal message and 1 a company message; submit turns this into the
    /// "personal"/"company" scope string.
    /// </summary>
    [ObservableProperty]
    private int _scopeIndex;
    /// <summary>
    /// Setting this updates ScopeIndex through OnIsPublicReplyChanged, but nothing shown here
    /// copies ScopeIndex back into this flag; on save it alone decides whether the share code is
    /// kept.
    /// </summary>
    [ObservableProperty]
    private bool _isPublicReply;
    /// <summary>
    /// Stays at default(DateTime) for a message that has never been saved, and UpdatedAtText checks
    /// for exactly that value.
    /// </summary>
    [ObservableProperty]
    private DateTime _updatedAt;
    /// <summary>
    /// For a default value it shows placeholder text; otherwise ToLocalTime runs, which treats a
    /// DateTime of Unspecified kind as UTC before converting.
    /// </summary>
    public string UpdatedAtText
        => UpdatedAt == default ? "保存后生成" : UpdatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// The three priority flags act as a radio group over PriorityText; a setter only writes when
    /// given true, so unchecking one radio never clears the priority.
    /// </summary>
    public bool IsPriorityNormal
    {
        get => PriorityText == "0";
        set { if (value) PriorityText = "0"; }
    }
    public bool IsPriorityRecommended
    {
        get => PriorityText == "1";
        set { if (value) PriorityText = "1"; }
    }
    public bool IsPriorityFeatured
    {
        get => PriorityText == "2";
        set { if (value) PriorityText = "2"; }
    }
    /// <summary>
    /// True unless the active user is flagged as a child account; a null active user gives null !=
    /// true, so it counts as allowed.
    /// </summary>
    public bool CanMaintainCompany
        => getCurrUser().getActiveCurrUser()?.curruser_ischild != true;

    /// <summary>
    /// Value is the code stored in message_language and Text is the label shown to the user; the
    /// default ReplyLanguage "zh" matches the first entry.
    /// </summary>
    public IReadOnlyList<LanguageOption> LanguageOptions { get; } = new[]
    {
        new LanguageOption("zh", "简体中文"),
        new LanguageOption("zh-TW", "繁体中文"),
        new LanguageOption("en", "英语"),
        new LanguageOption("fr", "法语"),
        new LanguageOption("de", "德语"),
        new LanguageOption("es", "西班牙语"),
        new LanguageOption("pt", "葡萄牙语"),
        new LanguageOption("pt-BR", "葡萄牙语（巴西）"),
        new LanguageOption("ja", "日语"),
        new LanguageOption("ru", "俄语"),
        new LanguageOption("ar", "阿拉伯语"),
        new LanguageOption("th", "泰语"),
        new LanguageOption("vi", "越南语"),
        new LanguageOption("id", "印尼语")
    };
    public sealed record LanguageOption(string Value, string Text);
    /// <summary>
    /// Backing field for IsSubmitIn, which raises change notifications through SetAndRaise.
    /// </summary>
    public bool _isSubmitIn = false;
    /// <summary>
    /// Zero means a new message; the value is sent as message_id on save.
    /// </summary>
    private long _messageId;
    /// <summary>
    /// Remembers whether the loaded message was company scope, so a child account cannot get past
    /// the permission check by switching an existing company message to personal.
    /// </summary>
    private bool _originalCompanyReply;

    /// <summary>
    /// The user and helper are created lazily by getCurrUser and getHelper on first use.
    /// </summary>
    private Curruser _currUser;
    private FastMessageHelper _helper;
    private FastSendEditView _currView;
    private ISukiDialog _suDialog;
    private ISukiToastManager _suToastManager;
    /// <summary>
    /// Used only after a successful save, to reach the list's view model through its DataContext
    /// and reload it.
    /// </summary>
    private FastSendListView _parentView;

    /// <summary>
    /// These start as empty strings so the Trim calls in SubmitEvent work on a new, unloaded form.
    /// </summary>
    private string _msgTitle = string.Empty;
    private string _msgPinyin = string.Empty;
    private string _msgTxt = string.Empty;

    /// <summary>
    /// id defaults to 0 for a new message; a positive id loads that message synchronously before
    /// the constructor returns.
    /// </summary>
    public FastSendEditViewModel(
        FastSendEditView currView,
        ISukiDialog dialog,
        ISukiToastManager suToastManager,
        FastSendListView parentView,
        long id = 0)
    {
        _currView = currView;
        _suDialog = dialog;
        _suToastManager = suToastManager;
        _parentView = parentView;

        //传入默认ID
        if (id > 0)
        {
            _messageId = id;
            setInfo(_messageId);
        }
    }
    private Curruser getCurrUser()
        => _currUser ?? (_currUser = new Curruser());

    private FastMessageHelper getHelper()
        => _helper ?? (_helper = new FastMessageHelper());

    //回显信息
    private void setInfo(long messageId)
    {
        //获取到相应ID的返回对象
        FastMessageInfo info = getHelper().getInfo(messageId);

        // If no message is found, every property keeps its default and the form behaves as a new
        // entry.
        if (info != null)
        {
            // MsgTitle is assigned after this, and its setter regenerates MsgPinyin whenever the
            // title changes, so the stored code is replaced by one computed from the title.
            MsgPinyin = info.message_code;
            MsgTitle = info.message_title;
            MsgTxt = info.message_text;
            ReplyLanguage = info.message_language;
            ReplyShortcut = info.message_shortcut;
            ShareCode = info.message_share_code;
            // Scope matching ignores case; any value other than "company", including null, becomes
            // personal (0).
            ScopeIndex = string.Equals(info.message_scope, "company", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Setting IsPublicReply fires OnIsPublicReplyChanged, which writes back the same
            // ScopeIndex value.
            IsPublicReply = ScopeIndex == 1;
            _originalCompanyReply = ScopeIndex == 1;
            // Keywords, activity code and rule terms are joined into one tag list; on save
            // everything goes back into message_keywords and the other two fields are written
            // empty.
            MatchTags = MergeMatchTags(info.message_keywords, info.message_activity_code, info.rule_terms);
            // The stored integer becomes the text that drives the priority radios; a value outside
            // 0–2 checks none of them and is rejected on submit.
            PriorityText = info.message_priority.ToString();
            ReplyEnabled = info.message_enabled;
            UpdatedAt = info.message_updated_at;
        }
    }

    public bool IsSubmitIn
    {
        get => _isSubmitIn;
        set => SetAndRaise(ref _isSubmitIn, value);
    }

    public string MsgTitle
    {
        get => _msgTitle;
        // When SetAndRaise reports a change, the code is rebuilt from the new title with
        // QiUtil.getPinyinFirst (limit 10) and upper-cased.
        set { if (!SetAndRaise(ref _msgTitle, value)) return; MsgPinyin = QiUtil.getPinyinFirst(value, 10).ToUpperInvariant(); }
    }

    public string MsgPinyin
    {
        get => _msgPinyin;
        set => SetAndRaise(ref _msgPinyin, value);
    }
    public string MsgTxt
    {
        get => _msgTxt;
        set => SetAndRaise(ref _msgTxt, value);
    }

    //提交方法
    [RelayCommand]
    private void SubmitEvent()
    {
        // A child account may not save a message that was company scope when loaded or is company
        // scope now. For example, a child loads a company message and switches it to personal:
        // _originalCompanyReply is still true, so the save is blocked.
        if (!CanMaintainCompany
            && (_originalCompanyReply || ScopeIndex == 1))
        {
            // The nested builder calls read from the inside out: create the toast, set it to
            // dismiss after 4 seconds or on click, set the title, set the content, then queue it.
            SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                    SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                        SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                            SukiUI.Toasts.FluentSukiToastBuilder.After(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                    SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager)),
                            TimeSpan.FromSeconds(4)))),
                    "公司话术"),
                "公司话术由主账号维护；如需自定义，请新建个人话术。")
            .Queue();
            return;
        }

        MsgPinyin.Trim();
        string title = MsgTitle.Trim();
        string text = MsgTxt.Trim();

        // Only the basic CJK Unified Ideographs block and ASCII letters are counted, and each has
        // its own limit. 16 Chinese characters fail, while 10 Chinese characters plus 30 letters
        // pass; digits and other symbols are not counted. An empty title passes here and is caught
        // further down.
        int chineseCount = title.Count(c => c >= 0x4E00 && c <= 0x9FFF);
        int letterCount = title.Count(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
        if (chineseCount > 15 || letterCount > 30)
        {
            SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                    SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                        SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                            SukiUI.Toasts.FluentSukiToastBuilder.After(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                    SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager)),
                            TimeSpan.FromSeconds(4)))),
                    "请检查名称"),
                "名称不能超过15个汉字或30个英文字母。")
            .Queue();
            return;
        }
        // Leading slashes are removed after trimming, so "/Ab1" becomes "Ab1". An empty shortcut
        // matches the * pattern and is allowed, and the value is lower-cased on save.
        string shortcut = ReplyShortcut.Trim().TrimStart('/');
        if (shortcut.Length > 10 || !Regex.IsMatch(shortcut, "^[A-Za-z0-9]*$"))
        {
            SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                    SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                        SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                            SukiUI.Toasts.FluentSukiToastBuilder.After(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                    SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager)),
                            TimeSpan.FromSeconds(4)))),
                    "请检查快捷码"),
                "快捷码只能使用英文和数字，且不能超过10个字符。")
            .Queue();
            return;
        }
        // Only the empty-title and empty-text checks collect into reason; every earlier check
        // returns at once.
        bool valid = true;
        string reason = string.Empty;

        // The radios only set 0, 1 or 2, but a loaded priority such as 5 reaches this check and is
        // rejected.
        if (!int.TryParse(PriorityText, out int priority) || priority < 0 || priority > 2)
        {
            SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                    SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                        SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                            SukiUI.Toasts.FluentSukiToastBuilder.After(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                    SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager)),
                            TimeSpan.FromSeconds(4)))),
                    "请检查规则"),
                "推荐优先级须为 0、1 或 2。")
            .Queue();
            return;
        }

        // Company scope needs a non-blank share code.
        if (ScopeIndex == 1 && string.IsNullOrWhiteSpace(ShareCode))
        {
            SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                    SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                        SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                            SukiUI.Toasts.FluentSukiToastBuilder.After(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                    SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager)),
                            TimeSpan.FromSeconds(4)))),
                    "请检查共享编码"),
                "公司话术必须填写共享编码。")
            .Queue();
            return;
        }

        if (string.IsNullOrEmpty(title))
        {
            valid = false;
            // When both are empty the two messages are joined with no separator in between.
            reason += "标题不能为空";
        }
        if (string.IsNullOrEmpty(text))
        {
            valid = false;
            reason += "内容不能为空";
        }

        if (valid)
        {
            // message_code is recomputed from the trimmed title, and tags go through
            // MergeMatchTags again, so duplicates and stray separators are removed before saving.
            var info = new FastMessageInfo
            {
                message_id = _messageId,
                message_uid = getCurrUser().getActiveCurrUser().curruser_uid,
                message_code = QiUtil.getPinyinFirst(title, 10).ToUpperInvariant(),
                message_shortcut = shortcut.ToLowerInvariant(),
                message_share_code = IsPublicReply ? ShareCode.Trim() : string.Empty,
                message_scope = ScopeIndex == 1 ? "company" : "personal",
                message_title = title,
                message_text = text,
                message_group = string.Empty,
                message_language = ReplyLanguage.Trim(),
                message_keywords = MergeMatchTags(MatchTags),
                message_activity_code = string.Empty,
                message_priority = priority,
                message_enabled = ReplyEnabled,
                rule_enabled = false,
                rule_terms = string.Empty,
                rule_trigger_language = string.Empty,
                rule_platform = string.Empty,
                rule_match_mode = "contains",
                rule_cooldown = 0
            };

            // Validation runs before saving, so a rejected record never reaches saveFastInfo.
            var res = getHelper().validFastInfo(info);

            if (res)
            {
                //数据库过程
                var saveResult = getHelper().saveFastInfo(info);
                if (saveResult)
                {
                    //刷新列表页
                    var vm = _parentView.DataContext as FastSendListViewModel;
                    vm?.reload();
                    SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                        SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                            SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                    SukiUI.Toasts.FluentSukiToastBuilder.After(
                                        SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                            SukiUI.Toasts.FluentSukiToastBuilder.OfType(
                                                SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager),
                                                NotificationType.Success)),
                                    TimeSpan.FromSeconds(3)))),
                            "提示"),
                        "保存成功。")
                    .Queue();

                    // The dialog closes only on a successful save; on either failure it stays open
                    // with the user's input kept.
                    _suDialog.Dismiss();
                }
                else
                {
                    //数据库事务失败错误
                    SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                        SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                            SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                                SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                    SukiUI.Toasts.FluentSukiToastBuilder.After(
                                        SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                            SukiUI.Toasts.FluentSukiToastBuilder.OfType(
                                                SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager),
                                                NotificationType.Warning)),
                                    TimeSpan.FromSeconds(3)))),
                            "提示"),
                        "保存失败,请检查输入项并重试。")
                    .Queue();
                }
            }
            else
            {
                //标题或者智能助记重复的错误
                SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                    SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                        SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                            SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                SukiUI.Toasts.FluentSukiToastBuilder.After(
                                    SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                                        SukiUI.Toasts.FluentSukiToastBuilder.OfType(
                                            SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager),
                                            NotificationType.Warning)),
                                TimeSpan.FromSeconds(3)))),
                        "提示"),
                    "保存失败,标题或编码已存在,请重新输入。")
                    .Queue();
            }
        }
        else
        {
            // Shows the reasons collected from the empty title and empty text checks.
            SukiUI.Toasts.FluentSukiToastBuilder.WithContent(
                SukiUI.Toasts.FluentSukiToastBuilder.WithTitle(
                    SukiUI.Toasts.FluentSukiToastBuilder.ByClicking(
                        SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                            SukiUI.Toasts.FluentSukiToastBuilder.After(SukiUI.Toasts.FluentSukiToastBuilder.Dismiss(
                            SukiUI.Toasts.FluentSukiToastBuilder.OfType(
                                SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(_suToastManager),
                                NotificationType.Warning)),
                        TimeSpan.FromSeconds(3)))),
                    "提示"),
                reason)
            .Queue();
        }
    }

    [RelayCommand]
    private void CancelEvent()
    {
        // Closes the dialog without saving, leaving the list as it was.
        _suDialog.Dismiss();
    }

    [ObservableProperty]
    private string _replyLanguage = "zh";

    [ObservableProperty]
    private string _replyShortcut = string.Empty;

    [ObservableProperty]
    private string _shareCode = string.Empty;

    [ObservableProperty]
    private string _matchTags = string.Empty;

    [ObservableProperty]
    private string _priorityText = "0";

    [ObservableProperty]
    private bool _replyEnabled = true;

    /// <summary>
    /// Blank inputs are skipped. Each remaining value has full-width commas turned into ASCII
    /// commas and is split on runs of commas and whitespace. Duplicates are dropped ignoring case,
    /// keeping the first spelling. Example: ("a，b c", null, "B, d") gives a, b, c, B, d, which
    /// becomes "a, b, c, d". No usable input gives "".
    /// </summary>
    private static string MergeMatchTags(params string?[] values)
    {
        return string.Join(", ", values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .SelectMany(value => Regex.Split(value!.Replace('，', ','), @"[,\s]+"))
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Full-width commas are rewritten as they are typed; the reassignment calls this handler
    /// again, but the second time nothing changes, so it stops.
    /// </summary>
    partial void OnMatchTagsChanged(string value)
    {
        var normalized = value.Replace('，', ',');
        if (normalized != value)
        {
            MatchTags = normalized;
        }
    }

    /// <summary>
    /// The three radio flags are computed from PriorityText, so each change must notify all of them
    /// for the radios to refresh.
    /// </summary>
    partial void OnPriorityTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsPriorityNormal));
        OnPropertyChanged(nameof(IsPriorityRecommended));
        OnPropertyChanged(nameof(IsPriorityFeatured));
    }

    partial void OnIsPublicReplyChanged(bool value) => ScopeIndex = value ? 1 : 0;
}
