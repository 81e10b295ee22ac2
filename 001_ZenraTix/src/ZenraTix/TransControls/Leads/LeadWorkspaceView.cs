/*
 * Builds the Leads workspace in code: a grid with a brand header, a page title bar, a sidebar of
 * navigation buttons and a host area that shows a LeadCenterView. The current user's child flag
 * decides which buttons exist and how page requests are redirected. The constructor and every
 * button click go through SelectPage, which normalizes the request, swaps the hosted view, updates
 * the title and then repaints through ApplyPalette. ApplyPalette also runs again whenever the
 * theme variant changes. The detail view is created once and reused, while other pages get a new
 * view on each selection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using ZenraTix.Models.Data;

namespace ZenraTix.TransControls.Leads;

/// <summary>Self-contained Leads module with independent navigation and page lifetimes.</summary>
public sealed class LeadWorkspaceView : UserControl
{
    private readonly ContentControl _pageHost = new();
    /// <summary>
    /// Read once at construction; if there is no active user, the null-conditional comparison
    /// yields false, so the full non-child layout is used.
    /// </summary>
    private readonly bool _isChild = new Curruser().getActiveCurrUser()?.curruser_ischild == true;
    /// <summary>
    /// Each button's Tag holds its LeadPage; click routing and highlighting both cast it back.
    /// </summary>
    private readonly Button[] _navigation;
    private readonly Border _brandHeader;
    private readonly Border _pageHeader;
    private readonly Border _sidebar;
    private readonly MaterialIcon _brandIcon = new() { Kind = MaterialIconKind.SignalOff, Width = 23, Height = 23 };
    private readonly TextBlock _brandTitle = new() { Text = "进粉计数", FontSize = 18, FontWeight = FontWeight.Bold };
    private readonly TextBlock _pageTitle = new()
    {
        FontSize = 20,
        FontWeight = FontWeight.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private LeadCenterView? _activePage;
    /// <summary>
    /// Shared by the Details and MyDetails requests, so the detail view stays alive across
    /// navigation instead of being rebuilt.
    /// </summary>
    private LeadCenterView? _detailPage;

    public LeadPage CurrentPage { get; private set; }

    public LeadWorkspaceView(LeadPage initialPage = LeadPage.Overview)
    {
        // Child users get two buttons and others get four; Sync, and MyDetails for non-child
        // users, have no button but are still accepted by SelectPage.
        var pages = _isChild
            ? new[] { LeadPage.Overview, LeadPage.MyDetails }
            : new[] { LeadPage.Overview, LeadPage.Details, LeadPage.Activities, LeadPage.Settings };
        _navigation = pages.Select(page => new Button
        {
            Content = LeadCenterView.GetTitle(page),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 44,
            Padding = new Thickness(13, 10),
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(6),
            FontSize = 14,
            Tag = page
        }).ToArray();
        _brandHeader = new Border
        {
            Name = "LeadBrandHeader",
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(20, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { _brandIcon, _brandTitle }
            }
        };
        _pageTitle.Name = "LeadPageTitle";
        _pageTitle.VerticalAlignment = VerticalAlignment.Center;
        _pageHeader = new Border
        {
            Name = "LeadPageHeader",
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 0),
            Child = _pageTitle
        };
        var navigation = new StackPanel { Spacing = 6, Margin = new Thickness(12, 16) };
        foreach (var button in _navigation)
        {
            button.Click += (_, _) => SelectPage((LeadPage)button.Tag!);
            navigation.Children.Add(button);
        }

        // The sidebar column is 190 wide and the header row 60 high; the brand header stays in the
        // default cell at row 0, column 0.
        var shell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("190,*"),
            RowDefinitions = new RowDefinitions("60,*")
        };
        shell.Children.Add(_brandHeader);
        Grid.SetColumn(_pageHeader, 1);
        shell.Children.Add(_pageHeader);

        _sidebar = new Border
        {
            Name = "LeadNavigation",
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = navigation, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        };
        Grid.SetRow(_sidebar, 1);
        shell.Children.Add(_sidebar);
        Grid.SetColumn(_pageHost, 1);
        Grid.SetRow(_pageHost, 1);
        shell.Children.Add(_pageHost);
        Content = shell;
        ActualThemeVariantChanged += (_, _) => ApplyPalette();
        // This must stay last, because SelectPage and ApplyPalette touch the host, the title, the
        // borders and the buttons built above.
        SelectPage(initialPage);
    }

    public void SelectPage(LeadPage page)
    {
        // Sync is mapped before the child check, so a child asking for Sync also lands on
        // MyDetails.
        if (page == LeadPage.Sync) page = LeadPage.MyDetails;
        if (_isChild && page is LeadPage.Details or LeadPage.Activities or LeadPage.Settings) page = LeadPage.MyDetails;
        // An out-of-range enum value cast to LeadPage falls back to Overview.
        if (!Enum.IsDefined(page)) page = LeadPage.Overview;
        var detailLevel = page is LeadPage.MyDetails or LeadPage.Details;
        // For non-child users both detail requests show as Details, so the Details button is
        // highlighted even when MyDetails was asked for. For example, MyDetails gives detailLevel
        // true and CurrentPage Details, but SelectDetailViewAsync receives true.
        CurrentPage = detailLevel && !_isChild ? LeadPage.Details : page;
        _pageTitle.Text = LeadCenterView.GetTitle(CurrentPage);
        if (detailLevel)
        {
            // The view's own page is fixed by role on first creation; later requests only switch
            // its mode.
            _detailPage ??= new LeadCenterView(_isChild ? LeadPage.MyDetails : LeadPage.Details, showHeading: false);
            _activePage = _detailPage;
            _activePage.SelectDetailViewAsync(page == LeadPage.MyDetails);
            // Skips reassigning the host when the cached view is already shown.
            if (!ReferenceEquals(_pageHost.Content, _activePage)) _pageHost.Content = _activePage;
        }
        else
        {
            // Each non-detail selection builds a fresh view and drops the previous one.
            _activePage = new LeadCenterView(page, showHeading: false);
            _pageHost.Content = _activePage;
        }
        // Repaints so the button highlight follows the new CurrentPage.
        ApplyPalette();
    }
    private void ApplyPalette()
    {
        // Any variant other than Dark uses the light colors.
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        var brand = Brush.Parse(dark ? "#8AB9F1" : "#2866B1");
        var border = Brush.Parse(dark ? "#334155" : "#DFE7F1");
        var selected = Brush.Parse(dark ? "#243C58" : "#E5EFFC");
        var unselected = Brush.Parse(dark ? "#D4DFEB" : "#4B5D73");
        _brandHeader.Background = Brush.Parse(dark ? "#21354C" : "#EAF2FC");
        _pageHeader.Background = Brush.Parse(dark ? "#202E40" : "#F2F6FC");
        _sidebar.Background = Brush.Parse(dark ? "#1C2635" : "#F8FAFD");
        _pageHost.Background = Brush.Parse(dark ? "#182230" : "#FFFFFF");
        _pageHost.Foreground = Brush.Parse(dark ? "#D4DFEB" : "#25364B");
        _pageHeader.BorderBrush = _sidebar.BorderBrush = _brandHeader.BorderBrush = border;
        _brandIcon.Foreground = _brandTitle.Foreground = _pageTitle.Foreground = brand;
        foreach (var button in _navigation)
        {
            // A button is highlighted only when its Tag equals CurrentPage; for a child on
            // MyDetails this matches the MyDetails button.
            var active = (LeadPage)button.Tag! == CurrentPage;
            button.Background = active ? selected : Brushes.Transparent;
            button.Foreground = active ? brand : unselected;
            button.BorderBrush = active ? brand : Brushes.Transparent;
            button.FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal;
        }
    }

    /// <summary>Refresh the active Leads page.</summary>
    public Task RefreshCurrentPageAsync() => _activePage?.RefreshAsync() ?? Task.CompletedTask;
}
