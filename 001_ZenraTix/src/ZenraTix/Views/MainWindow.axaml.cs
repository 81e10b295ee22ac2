/*
 * Runs the main window's lifecycle. The constructor sets up window-size persistence in a JSON file
 * under the app root and creates the view model. It also starts the reminder and lead-counter
 * services when the window opens and stops them when it closes. Close requests are cancelled and
 * passed to the view model until ConfirmExit has been called. On opening, the window walks the
 * side-menu groups and builds each group's chat tabs, then selects the first group and initializes
 * the broadcast queue.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using SukiUI.Controls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.VisualTree;
using ZenraTix.ViewModels;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.TransControls.Chat;

namespace ZenraTix
{
    public partial class MainWindow : SukiWindow
    {
        /// <summary>
        /// Writes to disk only when SaveWindowSize is called; read or write errors go to the log
        /// callback and are not thrown.
        /// </summary>
        private readonly Models.MainWindowSizePersistence _sizePersistence;
        public bool IsExitConfirmed { get; private set; }

        public MainWindow()
        {
            InitializeComponent();
            _sizePersistence = new Models.MainWindowSizePersistence(
                this,
                System.IO.Path.Combine(QiUtil.getAppRootPath(), "zenratix-main-window.json"),
                ex => QiLog.error(ex, "主窗口尺寸设置读写失败"));
            DataContext = new MainWindowViewModel(this);
            Closing += OnClosing;
            Opened += (_, _) => Models.Notifications.CustomerFollowUpReminderService.Current.Start();
            Opened += (_, _) => Models.Notifications.BalanceReminderClientService.Current.Start();
            Closed += (_, _) => Models.Notifications.CustomerFollowUpReminderService.Current.Stop();
            Closed += (_, _) => Models.Notifications.BalanceReminderClientService.Current.Stop();
            Opened += (_, _) => Models.Lead.LeadCounterService.Current.Start();
            Closed += (_, _) => Models.Lead.LeadCounterService.Current.Stop();
            Opened += Window_Opened;
        }

        /// <summary>
        /// A close goes through only after ConfirmExit has set the flag; every earlier attempt is
        /// cancelled and handed to closeMainWindow.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (IsExitConfirmed)
                return;

            e.Cancel = true;
            if (DataContext is MainWindowViewModel vm)
                vm.closeMainWindow();
        }

        public void ConfirmExit()
        {
            IsExitConfirmed = true;
        }

        public void SaveWindowSize()
        {
            _sizePersistence.Save();
        }

        /// <summary>
        /// Depth-first search of the visual tree. It matches the exact type only, so subclasses of
        /// T are skipped, and it returns the first hit or null.
        /// </summary>
        private T? FindHostControl<T>(Control parent) where T : Control
        {
            if (parent.GetType() == typeof(T)) return (T)parent;
            foreach (var child in parent.GetVisualChildren().OfType<Control>())
            {
                var result = FindHostControl<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Because this handler is async void, the catch below is what keeps a startup failure from
        /// escaping unlogged.
        /// </summary>
        private async void Window_Opened(object? sender, EventArgs e)
        {
            try
            {
                if (DataContext is MainWindowViewModel vm)
                {
                    vm.showStartInfo("系统正在初始化,请稍候...", 10);
                }
                else
                {
                    return;
                }

                ChatSetHelper aHelper = new ChatSetHelper();
                int menuCount = QuaretiaLeftMenu.Items.Count;
                // Item 0 is skipped and at most items 1 to 9 are visited; with 5 menu items the
                // loop runs for i = 1 to 4.
                for (var i = 1; i <= 9 && i < menuCount; i++)
                {
                    if (QuaretiaLeftMenu.Items[i] is not SukiSideMenuItem menuItem)
                        continue;

                    menuItem.IsVisible = true;
                    int chatNum = 0;

                    // When the Tag does not parse as a group id, chatNum stays 0, so the item is
                    // neither selected nor delayed, but its tabs are still built.
                    if (menuItem.Tag != null && long.TryParse(menuItem.Tag.ToString(), out long groupId))
                    {
                        chatNum = aHelper.getGroupChatsetNums(groupId);
                    }
                    else
                    {
                        QiLog.warn($"MainWindow menu item {i} Tag is empty or invalid.");
                    }

                    if (chatNum > 0)
                    {
                        QuaretiaLeftMenu.SelectedItem = menuItem;
                        vm.showStartInfo("分组 " + i.ToString() + " 加载中...", 3);
                    }

                    if (menuItem.PageContent is ChatGroupView chatGroupView &&
                        chatGroupView.DataContext is ChatGroupViewModel chatViewModel)
                    {
                        await chatViewModel.BuildChatTabs();
                    }

                    if (chatNum > 0)
                    {
                        // The one-second pause follows only groups that have chats.
                        await Task.Delay(1000);
                    }
                }

                if (QuaretiaLeftMenu.Items.Count > 1)
                {
                    // Whichever group the loop selected last, the selection returns to item 1 once
                    // loading ends.
                    QuaretiaLeftMenu.SelectedItem = QuaretiaLeftMenu.Items[1];
                }

                await vm.InitializeBroadcastQueueAsync();
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "MainWindow Opened 初始化失败");
            }
        }
    }
}
