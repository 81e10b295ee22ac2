/*
 * Manages the main tab strip. A welcome tab is added when the strip starts empty. showTab either
 * reselects an existing tab by its Name and refreshes that tab's content, or creates a closable
 * tab for a known key. Every lead key resolves to one shared LEADCOUNTER tab, whose workspace is
 * switched to the requested page. Each tab created here gets a context menu whose close item
 * stores the tab's Name in its Tag, and RemoveTabEvent uses that Tag to find and remove the tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons.Avalonia;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ZenraTix.Models;
using ZenraTix.TransControls.Account;
using ZenraTix.TransControls.Activity;
using ZenraTix.TransControls.Customer;
using ZenraTix.TransControls.FastSend;
using ZenraTix.TransControls.Leads;
using ZenraTix.TransControls.MassSender;
using ZenraTix.TransControls.Welcome;

namespace ZenraTix.TransControls.MainView;

public partial class MainTabView : UserControl
{
    public MainTabView()
    {
        InitializeComponent();
        // The default tab is added only when the markup has defined no tab items.
        if (MainTab.Items.Count == 0) {
            buildDefault();
        }
    }

    public void buildDefault()
    {
        TabItem defaultItem = new TabItem()
        {
            Header = "欢迎访问",
            Name = "WELCOME",
            Content = new WelcomeView()
        };
        MainTab.Items.Add(defaultItem);
    }

    public void showTab(string tabName, ISukiDialogManager dialogManger , ISukiToastManager toastManager)
    {
        TabControl mainTab = this.MainTab;
        LeadPage? leadPage = GetLeadPage(tabName);
        // Any lead key, for example LEADSYNC, yields a page value and so maps to the single
        // LEADCOUNTER tab. Other keys keep their own name.
        string resolvedTabName = leadPage.HasValue ? "LEADCOUNTER" : tabName;
        TabItem? existingTab = mainTab.Items
            .OfType<TabItem>()
            .FirstOrDefault(tc => tc.Name?.ToString() == resolvedTabName);
        if (existingTab != null)
        {
            mainTab.SelectedItem = existingTab;
            // Each content type is checked on its own, so reselecting a tab also refreshes
            // whichever of these views it holds.
            if (existingTab.Content is BroadcastTaskListView taskListView)
            {
                taskListView.RefreshTasks();
            }
            if (existingTab.Content is LeadCenterView leadCenterView)
            {
                // The call is not awaited, so showTab returns before the refresh completes.
                leadCenterView.RefreshAsync();
            }
            // Every key that resolves to LEADCOUNTER maps to a page, so a reused lead workspace is
            // moved to the requested page and then refreshed.
            if (existingTab.Content is LeadWorkspaceView leadWorkspaceView && leadPage.HasValue)
            {
                leadWorkspaceView.SelectPage(leadPage.Value);
                leadWorkspaceView.RefreshCurrentPageAsync();
            }
            return;
        }
        switch (resolvedTabName)
        {
            case "CUSTOMERLIST":
                AddClosableTab(mainTab, "客户标注管理", "CUSTOMERLIST", new CustomerListView(dialogManger , toastManager), "CloseCustomerTab");
                break;
            case "FASTSENDLIST":
                AddClosableTab(mainTab, "快捷话术管理", "FASTSENDLIST", new FastSendListView(dialogManger , toastManager), "CloseFastsendTab");
                break;
            case "ACTIVITYCENTER":
                AddClosableTab(mainTab, "活动中心", "ACTIVITYCENTER", new ActivityCenterView(), "CloseActivityTab");
                break;
            case "LEADCOUNTER":
                // leadPage has a value on this path, for the same reason, so GetValueOrDefault
                // returns the requested page.
                AddClosableTab(mainTab, "进粉计数", "LEADCOUNTER", new LeadWorkspaceView(leadPage.GetValueOrDefault()), "CloseLeadTab");
                break;
            case "MASSSENDER":
                AddClosableTab(mainTab, "消息群发", "MASSSENDER", new BroadcastTaskListView(), "CloseMassSenderTab");
                break;
            case "ACCOUNTINFO":
                AddClosableTab(mainTab, "子账号管理", "ACCOUNTINFO", new AccountInfoView(dialogManger , toastManager), "CloseAccountTab");
                break;
            case "ACCOUNTSHOPINFO":
                AddClosableTab(mainTab, "会员商城", "ACCOUNTSHOPINFO", new MemberShopView(), "CloseShopTab");
                break;
            case "ACCOUNTORDERINFO":
                AddClosableTab(mainTab, "我的订单", "ACCOUNTORDERINFO", new MemberOrderView(), "CloseOrderTab");
                break;
            // Unrecognised keys neither add nor select a tab.
            default:
                break;
        }
    }

    /// <summary>
    /// A null result marks a non-lead key. LEADOVERVIEW and LEADCOUNTER both open the Overview
    /// page.
    /// </summary>
    private static LeadPage? GetLeadPage(string tabName)
    {
        return tabName switch
        {
            "LEADOVERVIEW" => LeadPage.Overview,
            "LEADDETAILS" => LeadPage.Details,
            "LEADACTIVITIES" => LeadPage.Activities,
            "LEADSETTINGS" => LeadPage.Settings,
            "LEADSYNC" => LeadPage.MyDetails,
            "LEADCOUNTER" => LeadPage.Overview,
            _ => null
        };
    }

    public void RefreshBroadcastTasks()
    {
        // Does nothing when no broadcast task list tab is open.
        foreach (BroadcastTaskListView taskListView in MainTab.Items
                     .OfType<TabItem>()
                     .Select(tab => tab.Content)
                     .OfType<BroadcastTaskListView>())
        {
            taskListView.RefreshTasks();
        }
    }

    private void AddClosableTab(TabControl mainTab, string header, string name, Control content, string closeMenuName)
    {
        TabItem newTab = new TabItem()
        {
            Header = header,
            Name = name,
            Content = content
        };

        ContextMenu tabContextMenu = new ContextMenu();
        MenuItem closeTabMenu = new MenuItem()
        {
            Header = "关闭",
            Name = closeMenuName,
            Tag = name,
            Icon = new MaterialIcon
            {
                Kind = Material.Icons.MaterialIconKind.Close
            }
        };
        closeTabMenu.Click += RemoveTabEvent;

        tabContextMenu.Items.Add(closeTabMenu);
        newTab.ContextMenu = tabContextMenu;

        mainTab.Items.Add(newTab);
        mainTab.SelectedItem = newTab;
    }

    private void RemoveTabEvent(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem) {
            // A missing Tag becomes an empty string, which matches no tab created here, so nothing
            // is removed.
            string tag = menuItem.Tag?.ToString() ?? string.Empty;
            TabItem? rmItem = MainTab.Items.OfType<TabItem>().FirstOrDefault(t => t.Name == tag);
            if (rmItem != null) {
                MainTab.Items.Remove(rmItem);
            }
        }
        else {
            // Logged only when the sender is not a MenuItem.
            QiLog.info("Name is null!");
        }
    }
}
