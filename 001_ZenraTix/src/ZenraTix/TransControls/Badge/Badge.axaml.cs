/*
 * A user control showing a title and a badge whose visibility is recomputed from BadgeText on
 * every change, so a value set directly on ShowBadge lasts only until the text changes again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Reactive;

namespace ZenraTix.TransControls.Badge;

public partial class Badge : UserControl
{
    /// <summary>
    /// Defaults to "0", which the constructor's initial check turns into a hidden badge even though
    /// ShowBadge itself defaults to true.
    /// </summary>
    public static readonly StyledProperty<string> BadgeTextProperty =
        AvaloniaProperty.Register<Badge, string>(nameof(BadgeText), "0");

    public static readonly StyledProperty<bool> ShowBadgeProperty =
        AvaloniaProperty.Register<Badge, bool>(nameof(ShowBadge), true);
    
    public static readonly StyledProperty<string> TitleTextProperty =
        AvaloniaProperty.Register<Badge, string>(nameof(TitleText), string.Empty);

    public string BadgeText
    {
        get => GetValue(BadgeTextProperty);
        set => SetValue(BadgeTextProperty, value);
    }

    public bool ShowBadge
    {
        get => GetValue(ShowBadgeProperty);
        set => SetValue(ShowBadgeProperty, value);
    }

    public string TitleText
    {
        get => GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public Badge()
    {
        InitializeComponent();
    
        // 监听 BadgeText 变化
        this.GetObservable(BadgeTextProperty).Subscribe(new AnonymousObserver<string>(OnBadgeTextChanged));
    
        // 初始化状态
        OnBadgeTextChanged(BadgeText);
    }

    /// <summary>
    /// Numeric text shows the badge only when positive: "5" shows it, while "0" and "-2" hide it.
    /// Any other non-empty text, such as "new", shows it, and null or empty hides it.
    /// </summary>
    private void OnBadgeTextChanged(string? newValue)
    {
        // 如果文本为 0 或空，隐藏角标
        if (int.TryParse(newValue, out int count))
        {
            ShowBadge = count > 0;
        }
        else
        {
            ShowBadge = !string.IsNullOrEmpty(newValue);
        }
    }
}
