/*
 * Lays out exactly three children as a footer: child 0 on the left, child 1 centred and child 2 on
 * the right; any other child count falls back to the base Panel behaviour. Measure sizes the
 * centred and right children with no limit first, because their natural widths decide both the
 * panel's preferred width and whether everything fits on one row. When the width is too small,
 * NeedsTwoRows makes children 0 and 2 share a top row and moves the centred child to a second row
 * below. Arrange makes the same row decision from the final width and the DesiredSize values left
 * by Measure.
 */
using Avalonia;
using Avalonia.Controls;

namespace Quaretia.Shared.Controls;

/// <summary>Three-child footer panel: utility content left, transliteration centred, status right.</summary>
public sealed class ChatFooterPanel : Panel
{
    /// <summary>
    /// LeftInset, Gap and MinimumTranslationWidth together reserve 64 on the left side; RightInset
    /// and Gap add 26 to the status width on the right side.
    /// </summary>
    private const double LeftInset = 8, RightInset = 18, Gap = 8, MinimumRowHeight = 24,
                         MinimumTranslationWidth = 48;

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count != 3) return base.MeasureOverride(availableSize);
        var utility = Children[0]; var translit = Children[1]; var status = Children[2];
        // An infinite size lets both children report their natural widths, which the row decision
        // below depends on.
        translit.Measure(Size.Infinity); status.Measure(Size.Infinity);
        // Example: transliteration 200 wide, status 40 wide gives SideReservation max(64, 66) =
        // 66, so the optimal width is 200 + 132 = 332.
        var optimalWidth = translit.DesiredSize.Width + 2 * SideReservation(status.DesiredSize.Width);
        // With unbounded width the panel uses the optimal width, which never stacks because
        // NeedsTwoRows compares against the same sum.
        var width = double.IsInfinity(availableSize.Width) ? optimalWidth : availableSize.Width;
        var stacked = NeedsTwoRows(width);
        // When stacked, the utility child gets the top row up to the status child; otherwise it
        // gets the space left of the centred transliteration, minus inset and gap.
        var utilityWidth = stacked
            ? width - LeftInset - RightInset - status.DesiredSize.Width - Gap
            : (width - translit.DesiredSize.Width) / 2 - LeftInset - Gap;
        utility.Measure(new Size(Math.Max(0, utilityWidth), double.PositiveInfinity));
        var firstHeight = Math.Max(MinimumRowHeight, Math.Max(utility.DesiredSize.Height,
                                                             status.DesiredSize.Height));
        var secondHeight = Math.Max(MinimumRowHeight, translit.DesiredSize.Height);
        // The reported width is capped at the optimal width, so a wide parent does not make the
        // panel claim extra space.
        return new Size(Math.Min(width, optimalWidth),
                        stacked ? firstHeight + secondHeight : Math.Max(firstHeight, secondHeight));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count != 3) return base.ArrangeOverride(finalSize);
        var utility = Children[0]; var translit = Children[1]; var status = Children[2];
        var width = finalSize.Width;
        // The transliteration is clamped to the final width, and a negative left offset cannot
        // occur.
        var transliteration = Math.Min(width, translit.DesiredSize.Width);
        var statusWidth = status.DesiredSize.Width;
        var transliterationX = (width - transliteration) / 2;
        var stacked = NeedsTwoRows(width);
        // On a single row every child is given the full final height.
        var firstHeight = stacked
            ? Math.Max(MinimumRowHeight, Math.Max(utility.DesiredSize.Height, status.DesiredSize.Height))
            : finalSize.Height;
        var utilityWidth = stacked
            ? width - LeftInset - RightInset - statusWidth - Gap
            : transliterationX - LeftInset - Gap;
        utility.Arrange(new Rect(LeftInset, 0, Math.Max(0, utilityWidth), firstHeight));
        // The status x position is clamped at 0 when the width is smaller than the right inset
        // plus the status width.
        status.Arrange(new Rect(Math.Max(0, width - RightInset - statusWidth), 0,
                                statusWidth, firstHeight));
        translit.Arrange(new Rect(transliterationX, stacked ? firstHeight : 0, transliteration,
                                  stacked ? Math.Max(MinimumRowHeight, translit.DesiredSize.Height)
                                          : finalSize.Height));
        return finalSize;
    }

    /// <summary>
    /// Both sides reserve the larger of the two side needs because the transliteration is centred,
    /// so the wider side sets the space on each side.
    /// </summary>
    private static double SideReservation(double statusWidth) =>
        Math.Max(LeftInset + Gap + MinimumTranslationWidth, RightInset + statusWidth + Gap);

    /// <summary>
    /// Reads DesiredSize of children 1 and 2, so it gives meaningful results only after they have
    /// been measured.
    /// </summary>
    private bool NeedsTwoRows(double width) =>
        width < Children[1].DesiredSize.Width + 2 * SideReservation(Children[2].DesiredSize.Width);
}
