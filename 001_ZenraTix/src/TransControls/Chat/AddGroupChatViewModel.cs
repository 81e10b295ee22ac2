using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Trans;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat
{
    /// <summary>
    /// 添加应用窗口模型：按所选应用类型批量创建应用，统一应用翻译与代理设置
    /// </summary>
    public partial class AddGroupChatViewModel : ViewModelBase
    {
        private readonly AddGroupChatWindow _currWin;
        private readonly MainWindowViewModel _mainVm;
        private ChatSetHelper? _chatSetHelper;

        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

        //应用列表
        public List<ChatRadioItemInfo> ChatApps { get; }

        //分组列表
        public List<ComboOption> Groups { get; }

        //翻译接口列表
        public List<ComboOption> TranslateApis { get; }

        //代理类型
        public List<ComboOption> ProxyTypes { get; } = new()
        {
            new ComboOption { Text = "不使用代理", Value = string.Empty },
            new ComboOption { Text = "http/https", Value = "http" },
            new ComboOption { Text = "socks5", Value = "socks5" }
        };

        [ObservableProperty]
        private string _selectedChatType = string.Empty;

        [ObservableProperty]
        private string _selectedGroupId = string.Empty;

        [ObservableProperty]
        private decimal _maxCount = QiGlobal.MAX_CHAT_NUM;

        [ObservableProperty]
        private decimal _count = 1;

        [ObservableProperty]
        private string _selectedTranslateApi = string.Empty;

        [ObservableProperty]
        private bool _isTranslateEnabled = true;

        [ObservableProperty]
        private bool _isGroupTranslateEnabled;

        [ObservableProperty]
        private List<ComboOption> _languages = new();

        //下拉框只显示语种列表中的语言；语种列表重载时下拉框回写的空值不覆盖已选语言
        private string _selfLanguage = "1011";
        public string? SelfLanguage
        {
            get => Languages.Any(item => item.Value == _selfLanguage) ? _selfLanguage : null;
            set { if (!string.IsNullOrEmpty(value)) SetProperty(ref _selfLanguage, value); }
        }

        private string _targetLanguage = "1021";
        public string? TargetLanguage
        {
            get => Languages.Any(item => item.Value == _targetLanguage) ? _targetLanguage : null;
            set { if (!string.IsNullOrEmpty(value)) SetProperty(ref _targetLanguage, value); }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelfTextBrush))]
        private Color _selfTextColor = Color.Parse("#FF0000");

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TargetTextBrush))]
        private Color _targetTextColor = Color.Parse("#0000FF");

        public IBrush SelfTextBrush => new SolidColorBrush(SelfTextColor);

        public IBrush TargetTextBrush => new SolidColorBrush(TargetTextColor);

        [ObservableProperty]
        private string _proxyType = string.Empty;

        [ObservableProperty]
        private string _proxyHost = string.Empty;

        [ObservableProperty]
        private string _proxyPort = string.Empty;

        [ObservableProperty]
        private string _proxyUser = string.Empty;

        [ObservableProperty]
        private string _proxyPassword = string.Empty;

        public AddGroupChatViewModel(AddGroupChatWindow currWin, string groupId, string groupName, MainWindowViewModel vm)
        {
            _currWin = currWin;
            _mainVm = vm;

            var icon = new Bitmap(AssetLoader.Open(new Uri("avares://ZenraTix/Assets/logo2026.png")));
            ChatApps = getChatSetHelper().getChatTypeOptions()
                .Where(item => !string.IsNullOrEmpty(item.Value))
                .Select(item => new ChatRadioItemInfo { ChatIcon = icon, ChatName = item.Text, ChatValue = item.Value })
                .ToList();
            Groups = getChatSetHelper().getGroupComboOptions(true);
            TranslateApis = new PlatformHelper().getCachedPlatformList()
                .Where(item => !string.IsNullOrWhiteSpace(item.accountid))
                .GroupBy(item => item.accountid)
                .Select(group => new ComboOption { Value = group.Key, Text = group.First().platform })
                .ToList();
            SelectedGroupId = groupId;
            SelectedTranslateApi = TranslateApis.FirstOrDefault()?.Value ?? string.Empty;
        }

        private ChatSetHelper getChatSetHelper()
        {
            return _chatSetHelper ??= new ChatSetHelper();
        }

        partial void OnSelectedGroupIdChanged(string value)
        {
            if (long.TryParse(value, out var groupId))
            {
                MaxCount = Math.Max(1, QiGlobal.MAX_CHAT_NUM - getChatSetHelper().getGroupChatsetNums(groupId));
                Count = Math.Min(Count, MaxCount);
            }
        }

        partial void OnSelectedTranslateApiChanged(string value)
        {
            _ = loadLanguagesAsync(value);
        }

        //按翻译接口加载可选语言
        private async Task loadLanguagesAsync(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
            {
                applyLanguages(new List<ComboOption>());
                return;
            }
            try
            {
                var response = await new PlatformHelper().getMemberPlatformLanguagesAsync(accountId, false);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (SelectedTranslateApi != accountId) return;
                    applyLanguages(response.success && response.items != null
                        ? response.items.Where(item => item != null && item.code != "1000"
                                && !string.IsNullOrWhiteSpace(item.code) && !string.IsNullOrWhiteSpace(item.text))
                            .GroupBy(item => item.code)
                            .Select(group => new ComboOption { Value = group.Key, Text = group.First().text })
                            .ToList()
                        : new List<ComboOption>());
                });
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Load add chat interface languages failed");
            }
        }

        //换上语种列表：下拉框换列表后不会再选中与之前相同的语言，先以空列表清空选中，再换上新列表选中已选语言
        private void applyLanguages(List<ComboOption> languages)
        {
            foreach (var list in new[] { new List<ComboOption>(), languages })
            {
                Languages = list;
                OnPropertyChanged(nameof(SelfLanguage));
                OnPropertyChanged(nameof(TargetLanguage));
            }
        }

        [RelayCommand]
        private void SelectApp(string chatType)
        {
            SelectedChatType = chatType;
        }

        private void showMessage(string message, Action? onOk = null)
        {
            DialogManager.CreateDialog()
                .WithTitle("提示")
                .WithContent(message)
                .WithActionButton("确定 ", _ => onOk?.Invoke(), true, "Flat")
                .TryShow();
        }

        //提交事件
        [RelayCommand]
        private void SubmitEvent()
        {
            string errorTip = string.Empty;
            bool isProxy = !string.IsNullOrEmpty(ProxyType);
            if (string.IsNullOrEmpty(SelectedChatType))
            {
                errorTip += "请选择应用。";
            }
            if (!long.TryParse(SelectedGroupId, out var groupId))
            {
                errorTip += "请选择分组。";
            }
            if (Count < 1)
            {
                errorTip += "创建数量不能小于1。";
            }
            if (isProxy && (string.IsNullOrWhiteSpace(ProxyHost) || !int.TryParse(ProxyPort?.Trim(), out var port) || port <= 0 || port > 65535))
            {
                errorTip += "请填写正确的代理地址和端口号。";
            }
            if (errorTip.Length > 0)
            {
                showMessage(errorTip);
                return;
            }

            var addInfo = new ChatSetAddObj
            {
                GroupId = groupId,
                AddNum = (int)Count,
                ChatType = SelectedChatType,
                Platform = SelectedTranslateApi,
                IsOpenTrans = IsTranslateEnabled,
                IsGroupTrans = IsGroupTranslateEnabled,
                SelfLang = _selfLanguage,
                SelfColor = SelfTextColor.ToString(),
                TargetLang = _targetLanguage,
                TargetColor = TargetTextColor.ToString(),
                IsProxy = isProxy,
                ProxyType = ProxyType,
                ProxyHost = ProxyHost.Trim(),
                ProxyPort = ProxyPort.Trim(),
                ProxyUsername = ProxyUser.Trim(),
                ProxyPassword = ProxyPassword
            };
            var result = getChatSetHelper().saveChatSetInfo(addInfo);
            if (result.result)
            {
                showMessage("添加成功!", () =>
                {
                    _mainVm.ReBuildGroupPanel(SelectedGroupId, false);
                    _currWin.Close();
                });
            }
            else
            {
                showMessage("添加失败," + result.message);
            }
        }

        //取消事件
        [RelayCommand]
        private void CancelEvent()
        {
            _currWin.Close();
        }
    }
}
