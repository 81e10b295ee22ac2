/*
 * Backs a window that edits one chat's default own and target language codes and their display
 * colors. The constructor reads the stored settings through ChatSetHelper, keeps a snapshot of the
 * account and both languages, then starts loading the account's supported languages without
 * awaiting it. IsContextCurrent guards every later step: it checks that the window is still open
 * and that the user, the language session version and the chat's account have not changed.
 * SubmitEvent re-reads the stored settings and refuses to save if they changed since opening. It
 * checks language support only when a language was changed, then saves, and on success refreshes
 * the chat view model and closes the window.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZenraTix.Models;
using ZenraTix.Models.Api.ChatSet;
using ZenraTix.Models.Api.Platform;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Data;
using ZenraTix.Models.Trans;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat
{

    /// <summary>
    /// 默认聊天语言设置
    /// </summary>
    public partial class ChatsetPubViewModel : ViewModelBase
    {

        //用于对话框
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

        //聊天ID
        private string _chatId;

        /// <summary>
        /// 当前窗口
        /// </summary>
        private ChatsetPubWindow _currWin;

        //聊天操作对象
        ChatSetHelper _chatsetHelper = null;


        //属性展示聊天
        ChatViewModel _chatViewModel;

        /// <summary>
        /// Setting the color also rewrites SelfColorCode from Color.ToString, so the string that
        /// SubmitEvent saves follows picker changes; assigning SelfColorCode directly does not
        /// update the Color.
        /// </summary>
        public Color SelfColorVal {
            get => _selfColorVal;
            set {
                this.SetAndRaise(ref _selfColorVal, value);
                SelfColorCode = _selfColorVal.ToString();

            }
        }
        private Color _selfColorVal = Colors.Red;

        public string SelfColorCode
        {
            get => _selfColorCode;
            set => this.SetAndRaise(ref _selfColorCode, value);
        }
        /// <summary>
        /// Starts as the string form of the red default so both properties agree before any
        /// settings are loaded.
        /// </summary>
        private string _selfColorCode = Colors.Red.ToString();

        /// <summary>
        /// Mirrors the self color pair: each set refreshes TargetColorCode, starting from blue.
        /// </summary>
        public Color TargetColorVal
        {
            get => _targetColorVal;
            set
            {
                this.SetAndRaise(ref _targetColorVal, value);
                TargetColorCode = _targetColorVal.ToString();
            }
        }
        private Color _targetColorVal = Colors.Blue;

        public string TargetColorCode
        {
            get => _targetColorCode;
            set => this.SetAndRaise(ref _targetColorCode, value);
        }
        private string _targetColorCode = Colors.Blue.ToString();

        /// <summary>
        /// Stays empty until LoadLanguagesAsync fills it, so both Selected properties read null
        /// until then.
        /// </summary>
        [ObservableProperty]
        private List<ComboOption> _chatLangOptions = new();

        [ObservableProperty]
        private string _selfLang = "1011";

        /// <summary>
        /// The getter returns SelfLang only when it matches an option, so a stored code missing
        /// from the list shows as no selection while SelfLang keeps its value. The setter ignores
        /// blank values and any write made while options are being replaced, so a combo box
        /// clearing its selection cannot wipe the stored language.
        /// </summary>
        public string? SelectedSelfLang
        {
            get => ChatLangOptions.Any(item => item.Value == SelfLang) ? SelfLang : null;
            set
            {
                if (_applyingLanguages || string.IsNullOrWhiteSpace(value)) return;
                SelfLang = value;
                OnPropertyChanged(nameof(SelectedSelfLang));
            }
        }

        [ObservableProperty]
        private string _targetLang = "1021";

        public string? SelectedTargetLang
        {
            get => ChatLangOptions.Any(item => item.Value == TargetLang) ? TargetLang : null;
            set
            {
                if (_applyingLanguages || string.IsNullOrWhiteSpace(value)) return;
                TargetLang = value;
                OnPropertyChanged(nameof(SelectedTargetLang));
            }
        }

        [ObservableProperty]
        private string _chatTitle = string.Empty;

        /// <summary>
        /// The original languages and account are a snapshot taken at load time; SubmitEvent
        /// compares the stored settings against them before saving.
        /// </summary>
        private string _accountId = string.Empty;
        private string _originalSelfLang = string.Empty;
        private string _originalTargetLang = string.Empty;
        private readonly string _ownerUserId;
        private readonly long _sessionVersion;
        private GetMemberPlatformLangResponse _supportedLanguages = new();
        private bool _loaded;
        private bool _closed;
        /// <summary>
        /// True only while the option list is being replaced on the UI thread.
        /// </summary>
        private bool _applyingLanguages;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="currWin"></param>
        public ChatsetPubViewModel(ChatsetPubWindow currWin, string chatId,ChatViewModel vm)
        {

            _currWin = currWin;
            _chatId = chatId;
            _chatViewModel = vm;
            // Empty when no user is active, which makes IsContextCurrent false for the life of
            // this window.
            _ownerUserId = new Curruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;
            _sessionVersion = PlatformHelper.LanguageSessionVersion;
            // Marks the window closed so pending language loads and dialog callbacks stop acting
            // on it.
            currWin.Closed += (_, _) => _closed = true;
            // Must run before LoadLanguagesAsync, which returns at once unless loading succeeded
            // and set _accountId.
            loadData();
            _ = LoadLanguagesAsync();
        }

        /// <summary>
        /// Returns true only while every captured value still matches; for example, after a user
        /// switch or a session version change it stays false.
        /// </summary>
        private bool IsContextCurrent()
        {
            return !_closed
                && !string.IsNullOrWhiteSpace(_ownerUserId)
                && _sessionVersion == PlatformHelper.LanguageSessionVersion
                && new Curruser().getActiveCurrUser()?.curruser_uid == _ownerUserId
                && _chatViewModel.getAccountId() == _accountId;
        }

        private async Task LoadLanguagesAsync()
        {
            if (!_loaded || !IsContextCurrent() || string.IsNullOrWhiteSpace(_accountId)) return;
            // Captures the account so the UI-thread callback can tell whether it changed while the
            // request was pending.
            var accountId = _accountId;
            try
            {
                var response = await new PlatformHelper().getMemberPlatformLanguagesAsync(accountId, false);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!IsContextCurrent() || _accountId != accountId) return;
                    _supportedLanguages = response;
                    _applyingLanguages = true;
                    try
                    {
                        // Drops null items, code "1000", and items with a blank code or text, then
                        // keeps one option per code with the first text. Two items coded "1011"
                        // become one option. A failed response or null items gives an empty list.
                        ChatLangOptions = response.success && response.items != null
                            ? response.items.Where(item => item != null && item.code != "1000"
                                && !string.IsNullOrWhiteSpace(item.code) && !string.IsNullOrWhiteSpace(item.text))
                                .GroupBy(item => item.code)
                                .Select(group => new ComboOption { Value = group.Key, Text = group.First().text })
                                .ToList()
                            : new List<ComboOption>();
                        // Makes bound combo boxes re-read their selection against the new options;
                        // setter calls this triggers are ignored while _applyingLanguages is set.
                        OnPropertyChanged(nameof(SelectedSelfLang));
                        OnPropertyChanged(nameof(SelectedTargetLang));
                    }
                    finally
                    {
                        _applyingLanguages = false;
                    }
                });
            }
            catch (Exception ex)
            {
                // On failure the previous option list and supported-language data stay in place.
                QiLog.error(ex, "Load default chat interface languages failed");
            }
        }

        /// <summary>
        /// Creates the helper on first use and reuses it afterwards.
        /// </summary>
        private ChatSetHelper getChatsetHelper()
        {
            if (_chatsetHelper == null)
            {
                _chatsetHelper = new ChatSetHelper();
            }
            return _chatsetHelper;
        }

        /// <summary>
        /// With an empty chat id or an unsuccessful response, _loaded stays false, so both the
        /// language load and SubmitEvent stop early.
        /// </summary>
        private void loadData()
        {

            var tmpChatId = _chatId;
            if (!string.IsNullOrEmpty(tmpChatId))
            {

                ChatSetInfoResponse infoResponse = getChatsetHelper().getChatSetInfo(tmpChatId);
                if (infoResponse.success)
                {
                    ChatTitle = infoResponse.info.chatset_title;
                    SelfLang = infoResponse.info.chatset_selflang;
                    SelfColorVal = Color.Parse(infoResponse.info.chatset_selfcolor);
                    TargetLang = infoResponse.info.chatset_targetlang;
                    TargetColorVal = Color.Parse(infoResponse.info.chatset_targetcolor);
                    _accountId = infoResponse.info.chatset_accountid;
                    _originalSelfLang = SelfLang;
                    _originalTargetLang = TargetLang;
                    _loaded = true;
                }

            }
        }


        [RelayCommand]
        private void SubmitEvent()
        {
            // Reads the stored settings again. If the account or either language differs from the
            // snapshot, it asks the user to reopen instead of overwriting.
            var current = getChatsetHelper().getChatSetInfo(_chatId);
            if (!_loaded || !IsContextCurrent() || !current.success || current.info.chatset_accountid != _accountId
                || current.info.chatset_selflang != _originalSelfLang || current.info.chatset_targetlang != _originalTargetLang)
            {
                ShowMessage("翻译设置已变化，请重新打开设置。");
                return;
            }
            // The support check runs only when a language changed, so a title- or color-only save
            // goes through even if the language list never loaded.
            if ((SelfLang != _originalSelfLang || TargetLang != _originalTargetLang) &&
                !PlatformHelper.SupportsLanguages(_supportedLanguages, SelfLang, TargetLang))
            {
                // The message depends on whether the list loaded: a loaded list means the choice
                // is unsupported, otherwise the list is still missing.
                ShowMessage(_supportedLanguages.success ? "当前翻译接口不支持所选语言，请重新选择。" : "语种列表暂未加载，请稍后重试。");
                return;
            }

            var req = new ChatSetLangObj();
            req.chatset_id = _chatId;
            req.chatset_title = ChatTitle;
            req.chatset_selflang = SelfLang;
            req.chatset_selfcolor = SelfColorCode;
            req.chatset_targetlang = TargetLang;
            req.chatset_targetcolor = TargetColorCode;

            // Colors are saved as the strings kept in the Code properties, not the Color values.
            ChatSetSaveResponse saveResponse = getChatsetHelper().saveChatSetLangInfo(req);

            if (saveResponse.success)
            {
                // The dialog's button refreshes the chat view only if the context is still
                // current, and closes the window in either case.
                DialogManager.CreateDialog()
                           .WithTitle("提示")
                           .WithContent("默认聊天语言设置成功!。")
                           .WithActionButton("确定 ", async _ =>
                           {
                               if (IsContextCurrent())
                               {
                                   await _chatViewModel.resetPubInfo();
                               }
                               _currWin.Close();
                           }, true, "Flat")
                           .TryShow();
            }
            else
            {
                // On failure the server message is appended and the window stays open for another
                // try.
                DialogManager.CreateDialog()
                           .WithTitle("提示")
                           .WithContent("设置失败,请重试！" + saveResponse.message)
                           .WithActionButton("确定 ", _ => { }, true, "Flat")
                           .TryShow();
            }
        }

        /// <summary>
        /// Shows a one-button notice that leaves the window open.
        /// </summary>
        private void ShowMessage(string message)
        {
            DialogManager.CreateDialog()
                .WithTitle("提示")
                .WithContent(message)
                .WithActionButton("确定", _ => { }, true, "Flat")
                .TryShow();
        }

        [RelayCommand]
        private void CancelEvent()
        {
            // Closes without saving anything.
            _currWin.Close();
        }

    }

}
