/*
 * Lays out visible children as equal-width columns side by side, each column a vertical stack of
 * cards, with Gap between columns and between cards in the same column. Measure and arrange each
 * compute the column count with EffectiveColumns, the column width with ColumnWidth and each
 * child's column with ResolveColumns, so both passes place children the same way. Children that
 * are not Visible, hidden as well as collapsed, get column -1, are not measured and are arranged
 * into an empty rectangle. The desired height is that of the tallest column.
 */
using System.Windows;
using System.Windows.Controls;

namespace FastTranslation.App;

/// <summary>
/// Panel that stacks its visible children into equal-width columns chosen by the
/// attached <c>Column</c> property. Collapsed children take no space.
/// </summary>
public sealed class CardBoard : Panel
{
    /// <summary>
    /// Used both as horizontal space between columns and as vertical space between stacked cards.
    /// </summary>
    public const double Gap = 16;

    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(CardBoard),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));

    // The configured column count; fewer are used when the width does not fit them.
    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    // Narrowing the panel drops columns rather than making any of them narrower
    // than this width, down to a single full-width column.
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(CardBoard),
            new FrameworkPropertyMetadata(500d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    // The column a child is placed in, clamped to the columns currently in use.
    public static readonly DependencyProperty ColumnProperty =
        DependencyProperty.RegisterAttached("Column", typeof(int), typeof(CardBoard),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static int GetColumn(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (int)element.GetValue(ColumnProperty);
    }

    public static void SetColumn(DependencyObject element, int value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ColumnProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With an unbounded width this keeps the configured count, and ColumnWidth then gives each
        // column MinColumnWidth.
        var columns = EffectiveColumns(availableSize.Width);
        var columnWidth = ColumnWidth(availableSize.Width, columns);
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Visible)
                child.Measure(new Size(columnWidth, double.PositiveInfinity));
        }

        // Resolved after measuring, since CardHeight reads the DesiredSize set by the Measure
        // calls above.
        var columnOf = ResolveColumns(columns);
        var heights = new double[columns];
        for (var index = 0; index < InternalChildren.Count; index++)
        {
            if (columnOf[index] < 0) continue;
            // Children with column -1 are skipped first, so StackedGap is only asked about visible
            // children.
            heights[columnOf[index]] += CardHeight(index) + StackedGap(columnOf, index);
        }

        var content = 0d;
        foreach (var height in heights) content = Math.Max(content, height);
        // Example: 2 columns of 500 report a width of 500 * 2 + 16 = 1016.
        return new Size(columnWidth * columns + Gap * (columns - 1), content);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = EffectiveColumns(finalSize.Width);
        var columnWidth = ColumnWidth(finalSize.Width, columns);
        var columnOf = ResolveColumns(columns);
        var heights = new double[columns];
        for (var index = 0; index < InternalChildren.Count; index++)
        {
            var child = InternalChildren[index];
            var column = columnOf[index];
            if (column < 0)
            {
                // Not Visible children still get an Arrange call, with an empty rectangle at the
                // origin.
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }
            // A gap precedes every card except the first visible one in its column, as measure
            // counts it, even after a card of zero height.
            heights[column] += StackedGap(columnOf, index);
            // The x position steps by column width plus Gap: with 500-wide columns, column 1
            // starts at 516.
            child.Arrange(new Rect(column * (columnWidth + Gap), heights[column], columnWidth,
                child.DesiredSize.Height));
            heights[column] += child.DesiredSize.Height;
        }

        // Reports the full offered size, not the summed column heights computed in measure.
        return finalSize;
    }

    private int[] ResolveColumns(int columns)
    {
        var result = new int[InternalChildren.Count];
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            result[i] = child.Visibility != Visibility.Visible
                ? -1
                : Math.Min(Math.Max(GetColumn(child), 0), columns - 1);
        }

        return result;
    }

    private double StackedGap(int[] columnOf, int index)
    {
        for (var prior = 0; prior < index; prior++)
        {
            // Any earlier child in the same column means this card is not first, so it gets a Gap
            // above it.
            if (columnOf[prior] == columnOf[index]) return Gap;
        }

        return 0;
    }

    private double CardHeight(int index) => InternalChildren[index].DesiredSize.Height;

    private int EffectiveColumns(double availableWidth)
    {
        var configured = Math.Max(1, Columns);
        if (double.IsInfinity(availableWidth) || double.IsNaN(availableWidth)) return configured;

        // Each column needs MinColumnWidth plus one Gap, except the last, hence the added Gap.
        // Example: width 1016, minimum 500 gives floor(1032 / 516) = 2; width 1000 gives
        // floor(1016 / 516) = 1.
        var fitting = (int)Math.Floor((availableWidth + Gap) / (Math.Max(MinColumnWidth, 1) + Gap));
        return Math.Max(1, Math.Min(configured, fitting));
    }

    private double ColumnWidth(double availableWidth, int columns)
    {
        var width = availableWidth - Gap * (columns - 1);
        // An unbounded or too narrow width falls back to MinColumnWidth, at least 1, per column.
        if (double.IsInfinity(width) || double.IsNaN(width) || width <= 0) return Math.Max(MinColumnWidth, 1);
        return width / columns;
    }
}
