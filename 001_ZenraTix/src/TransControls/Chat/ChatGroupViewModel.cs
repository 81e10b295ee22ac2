using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SukiUI.Toasts;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.TransControls.Message;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat;

/// <summary>
/// 聊天分组视图模型 - 每个应用(chatset)一个标签，标签内容为 ChatView
/// </summary>
public partial class ChatGroupViewModel : ViewModelBase
{
    private sealed class ChatTabEntry
    {
        public string ChatId { get; init; } = string.Empty;
        public string ChatType { get; init; } = string.Empty;
        public ChatView View { get; init; } = null!;
        public Grid Content { get; init; } = null!;
        public Button Header { get; init; } = null!;
        public TextBlock TitleText { get; init; } = null!;
        public string Title => TitleText.Text ?? string.Empty;
    }

    private readonly ChatGroupView _view;
    private readonly ISukiToastManager _toastManager;
    private readonly LeftMenuItem _groupInfo;
    private readonly long _groupId;
    private readonly List<ChatTabEntry> _tabs = [];
    private ChatTabEntry? _currTab;
    private Action<bool>? _unreadIndicator;
    private ChatSetHelper? _chatSetHelper;

    public ChatGroupViewModel(ChatGroupView view, ISukiToastManager toastManager, LeftMenuItem groupInfo, bool isInit)
    {
        _view = view;
        _toastManager = toastManager;
        _groupInfo = groupInfo;
        long.TryParse(groupInfo.GroupId, out _groupId);
        if (!isInit)
        {
            _ = BuildChatTabs();
        }
    }

    /// <summary>标签头容器</summary>
    public Control ChatTabsContent => _view.ChatTabHeaders;

    /// <summary>当前选中标签的内容(Grid，子元素为该标签的 ChatView)</summary>
    public Control? SelectedContent => _currTab?.Content;

    public string GroupId => _groupInfo.GroupId;

    private ChatSetHelper getChatSetHelper()
    {
        return _chatSetHelper ??= new ChatSetHelper();
    }

    /// <summary>
    /// 按分组下的应用构建标签(只添加尚未创建的标签)
    /// </summary>
    public Task BuildChatTabs()
    {
        var list = getChatSetHelper().getGroupChatsetList(_groupId);
        foreach (var item in _tabs.Where(tab => list.All(info => info.chatset_id != tab.ChatId)).ToList())
        {
            RemoveChatPanel(item.ChatId, -1);
        }
        foreach (var info in list.Where(info => _tabs.All(tab => tab.ChatId != info.chatset_id)))
        {
            createChatTab(info);
        }
        if (_currTab is null && _tabs.Count > 0)
        {
            ActivateChatTab(_tabs[0].ChatId);
        }
        updateEmptyState();
        return Task.CompletedTask;
    }

    public void ReBuildChatTabs(bool isClear = false)
    {
        if (isClear)
        {
            foreach (var item in _tabs.ToList())
            {
                RemoveChatPanel(item.ChatId, -1);
            }
        }
        _ = BuildChatTabs();
    }

    private void createChatTab(ChatSetObj info)
    {
        var view = new ChatView(_groupId, info.chatset_id, _toastManager, this);
        var content = new Grid { IsVisible = false, Children = { view } };
        var titleText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        titleText.Bind(TextBlock.TextProperty, new Binding(nameof(ChatViewModel.ChatTitle)) { Source = view.DataContext });
        var badgeText = new TextBlock { FontSize = 11, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 77, 77)),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(5, 0),
            MinWidth = 16,
            IsVisible = false,
            Child = badgeText
        };
        var header = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { titleText, badge }
            }
        };
        header.Classes.Add("chat-tab");
        var entry = new ChatTabEntry
        {
            ChatId = info.chatset_id,
            ChatType = info.chatset_type ?? string.Empty,
            View = view,
            Content = content,
            Header = header,
            TitleText = titleText
        };
        header.Click += (_, _) => ActivateChatTab(entry.ChatId);
        header.ContextMenu = buildTabMenu(entry);
        view.OnBadgeTextChanged = text =>
        {
            badgeText.Text = text;
            badge.IsVisible = !string.IsNullOrEmpty(text);
        };
        _tabs.Add(entry);
        _view.ChatTabHeaders.Items.Add(header);
        _view.ChatViewsContainer.Children.Add(content);
    }

    private ContextMenu buildTabMenu(ChatTabEntry entry)
    {
        var renameItem = new MenuItem { Header = "修改名称" };
        renameItem.Click += async (_, _) => await renameChatTab(entry);
        var menu = new ContextMenu();
        menu.Items.Add(renameItem);
        return menu;
    }

    /// <summary>
    /// 修改标签(应用)名称
    /// </summary>
    private async Task renameChatTab(ChatTabEntry entry)
    {
        if (TopLevel.GetTopLevel(_view) is not Window owner || !long.TryParse(entry.ChatId, out var chatId))
        {
            return;
        }
        if (await TrInputBoxWindow.ShowDialog(owner, chatId))
        {
            if (entry.View.DataContext is ChatViewModel vm)
            {
                await vm.resetPubInfo();
            }
        }
    }

    /// <summary>
    /// 选中标签：显示对应 ChatView 并按需加载浏览器
    /// </summary>
    public void ActivateChatTab(string chatId)
    {
        var entry = _tabs.FirstOrDefault(tab => tab.ChatId == chatId);
        if (entry is null)
        {
            return;
        }
        if (_currTab is not null && !ReferenceEquals(_currTab, entry))
        {
            _currTab.View.DeactivateReplyAssistant();
        }
        foreach (var tab in _tabs)
        {
            var selected = ReferenceEquals(tab, entry);
            tab.Content.IsVisible = selected;
            tab.Header.Classes.Set("selected", selected);
        }
        _currTab = entry;
        entry.View.ActivateBrowser();
    }

    public bool CanActivateMassSenderTab(string chatId)
    {
        return _tabs.Any(tab => tab.ChatId == chatId);
    }

    public List<(string tabId, string title, string chatType, ChatView? viewRef)> GetAllChatTabs()
    {
        return _tabs.Select(tab => (tab.ChatId, tab.Title, tab.ChatType, (ChatView?)tab.View)).ToList();
    }

    public List<(string tabId, string title, string chatType, ChatView? viewRef)> GetChatTabsByType(string chatType)
    {
        return GetAllChatTabs()
            .Where(tab => string.Equals(tab.chatType, chatType, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// 移除标签面板(不删除数据)，inx 为移除后要选中的标签序号，-1 时选中相邻标签
    /// </summary>
    public void RemoveChatPanel(string chatId, int inx)
    {
        var entry = _tabs.FirstOrDefault(tab => tab.ChatId == chatId);
        if (entry is null)
        {
            return;
        }
        var oldInx = _tabs.IndexOf(entry);
        entry.View.DeactivateReplyAssistant();
        entry.View.DisposeBrowser();
        _view.ChatTabHeaders.Items.Remove(entry.Header);
        _view.ChatViewsContainer.Children.Remove(entry.Content);
        _tabs.Remove(entry);
        if (ReferenceEquals(_currTab, entry))
        {
            _currTab = null;
            if (_tabs.Count > 0)
            {
                var nextInx = inx >= 0 && inx < _tabs.Count ? inx : Math.Min(oldInx, _tabs.Count - 1);
                ActivateChatTab(_tabs[nextInx].ChatId);
            }
        }
        updateEmptyState();
        setGroupTipText();
    }

    /// <summary>
    /// 移除当前选中的应用
    /// </summary>
    public async Task RemoveCurrPanel()
    {
        if (_currTab is not null)
        {
            await removeChatTab(_currTab);
        }
    }

    private async Task removeChatTab(ChatTabEntry entry)
    {
        if (TopLevel.GetTopLevel(_view) is not Window owner)
        {
            return;
        }
        if (!await new RemoveGroupChatWindow().ShowDialog<bool>(owner))
        {
            return;
        }
        var result = getChatSetHelper().delChatSetInfo(entry.ChatId);
        if (!result.result)
        {
            await TrMessageBoxWindow.ShowDialog(owner, string.IsNullOrEmpty(result.message) ? "移除失败，请重试！" : result.message, false);
            return;
        }
        RemoveChatPanel(entry.ChatId, -1);
    }

    /// <summary>
    /// 分组内任一应用有未读提示时，左侧分组图标显示提示颜色
    /// </summary>
    public void setGroupTipText()
    {
        var hasUnread = _tabs.Any(tab => tab.View.DataContext is ChatViewModel vm && !string.IsNullOrEmpty(vm.getTipsText()));
        _unreadIndicator?.Invoke(hasUnread);
    }

    public void SetUnreadIndicator(Action<bool> indicator)
    {
        _unreadIndicator = indicator;
        setGroupTipText();
    }

    public void DisposeAllBrowsers()
    {
        foreach (var tab in _tabs)
        {
            tab.View.DeactivateReplyAssistant();
            tab.View.DisposeBrowser();
        }
    }

    private void updateEmptyState()
    {
        _view.EmptyStatePanel.IsVisible = _tabs.Count == 0;
    }
}
