using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Quaretia.Shared.Controls;

/// <summary>List footer on one row: pager on the left, actions on the right.</summary>
public sealed class SingleRowListFooter : Decorator
{
    public static readonly StyledProperty<Control?> PagerProperty =
        AvaloniaProperty.Register<SingleRowListFooter, Control?>(nameof(Pager));

    public static readonly StyledProperty<Control?> ActionsProperty =
        AvaloniaProperty.Register<SingleRowListFooter, Control?>(nameof(Actions));

    public static readonly StyledProperty<HorizontalAlignment> ActionsAlignmentProperty =
        AvaloniaProperty.Register<SingleRowListFooter, HorizontalAlignment>(nameof(ActionsAlignment), HorizontalAlignment.Right);

    private readonly ContentControl _pager = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _actions = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };

    public SingleRowListFooter()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        row.Children.Add(_pager);
        Grid.SetColumn(_actions, 1);
        row.Children.Add(_actions);
        Child = row;
    }

    public Control? Pager
    {
        get => GetValue(PagerProperty);
        set => SetValue(PagerProperty, value);
    }

    public Control? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    public HorizontalAlignment ActionsAlignment
    {
        get => GetValue(ActionsAlignmentProperty);
        set => SetValue(ActionsAlignmentProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == PagerProperty)
        {
            _pager.Content = change.NewValue;
        }
        else if (change.Property == ActionsProperty)
        {
            _actions.Content = change.NewValue;
        }
        else if (change.Property == ActionsAlignmentProperty)
        {
            _actions.HorizontalAlignment = (HorizontalAlignment)change.NewValue!;
        }
    }
}
