/*
 * Measure and arrange follow the same steps: they derive the column count from the available
 * width, the Columns property and MinColumnWidth. They map each child to a column through
 * ResolveColumns and add a gap before stacked cards through StackedGap. Because both passes use
 * identical rules, the arranged card positions add up to the height that measure reported.
 */
namespace FastTranslation.App;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// 多列面板：每张卡按附加属性 Column 落到指定列，同列内自上而下堆叠，等宽等距；
/// 不可见的卡片不占位置。
/// </summary>
public sealed class CardBoard : Panel
{
    /// <summary>
    /// Used both as the horizontal space between columns and the vertical space between cards in
    /// one column.
    /// </summary>
    public const double Gap = 16;

    /// <summary>
    /// Only an upper bound: fewer columns are used when the width cannot fit this many at
    /// MinColumnWidth.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(
            nameof(Columns),
            typeof(int),
            typeof(CardBoard),
            new FrameworkPropertyMetadata(
                1,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(
            nameof(MinColumnWidth),
            typeof(double),
            typeof(CardBoard),
            new FrameworkPropertyMetadata(
                500d,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Values outside 0 to columns-1 are clamped at layout time rather than rejected.
    /// </summary>
    public static readonly DependencyProperty ColumnProperty =
        DependencyProperty.RegisterAttached(
            "Column",
            typeof(int),
            typeof(CardBoard),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure |
                FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public int Columns
    {
        get => (int)this.GetValue(ColumnsProperty);
        set => this.SetValue(ColumnsProperty, value);
    }

    public double MinColumnWidth
    {
        get => (double)this.GetValue(MinColumnWidthProperty);
        set => this.SetValue(MinColumnWidthProperty, value);
    }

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
        var columns = this.EffectiveColumns(availableSize.Width);
        var columnWidth = this.ColumnWidth(availableSize.Width, columns);

        foreach (UIElement child in this.InternalChildren)
        {
            if (child.Visibility == Visibility.Visible)
            {
                // An infinite height lets each card report its natural height for the given column
                // width.
                child.Measure(new Size(columnWidth, double.PositiveInfinity));
            }
        }

        var resolved = this.ResolveColumns(columns);
        var heights = new double[columns];
        for (var index = 0; index < this.InternalChildren.Count; index++)
        {
            if (resolved[index] >= 0)
            {
                // Hidden children resolve to -1 and add nothing; each visible card adds its height
                // plus a gap if an earlier card shares its column.
                heights[resolved[index]] += this.CardHeight(index) + this.StackedGap(resolved, index);
            }
        }

        var tallest = 0d;
        foreach (var height in heights)
        {
            tallest = Math.Max(tallest, height);
        }

        // With a finite width this equals the available width; with an infinite width each column
        // is MinColumnWidth wide.
        return new Size(columnWidth * columns + Gap * (columns - 1), tallest);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = this.EffectiveColumns(finalSize.Width);
        var columnWidth = this.ColumnWidth(finalSize.Width, columns);
        var resolved = this.ResolveColumns(columns);
        var tops = new double[columns];

        for (var index = 0; index < this.InternalChildren.Count; index++)
        {
            var child = this.InternalChildren[index];
            var column = resolved[index];

            if (column < 0)
            {
                // Hidden children still get an arrange call, but with an empty rectangle.
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }

            // A gap goes before every card but the first visible one in its column, as measure
            // counts it, so the first card sits at the top even when it has no height.
            tops[column] += this.StackedGap(resolved, index);

            child.Arrange(new Rect(
                column * (columnWidth + Gap),
                tops[column],
                columnWidth,
                child.DesiredSize.Height));

            tops[column] += child.DesiredSize.Height;
        }

        return finalSize;
    }

    private int[] ResolveColumns(int columns)
    {
        var result = new int[this.InternalChildren.Count];
        for (var index = 0; index < this.InternalChildren.Count; index++)
        {
            var child = this.InternalChildren[index];
            // Example: with 2 columns, Column=5 maps to 1 and Column=-3 maps to 0; a hidden child
            // maps to -1.
            result[index] = child.Visibility != Visibility.Visible
                ? -1
                : Math.Min(Math.Max(GetColumn(child), 0), columns - 1);
        }
        return result;
    }

    /// <summary>同一列内卡片之间补回 <see cref="Gap"/>。</summary>
    private double StackedGap(int[] columnOf, int index)
    {
        // Scans all earlier children, so the first visible card in a column gets no gap.
        for (var i = 0; i < index; i++)
        {
            if (columnOf[i] == columnOf[index])
            {
                return Gap;
            }
        }

        return 0;
    }

    private double CardHeight(int index)
    {
        return this.InternalChildren[index].DesiredSize.Height;
    }

    private int EffectiveColumns(double availableWidth)
    {
        var configured = Math.Max(1, this.Columns);
        if (double.IsInfinity(availableWidth) || double.IsNaN(availableWidth))
        {
            return configured;
        }

        // Example: with a width of 1100 and a MinColumnWidth of 500, floor(1116 / 516) = 2
        // columns; with a width of 1000, floor(1016 / 516) = 1.
        var byWidth = (int)Math.Floor((availableWidth + Gap) / (Math.Max(this.MinColumnWidth, 1) + Gap));
        return Math.Max(1, Math.Min(configured, byWidth));
    }

    private double ColumnWidth(double availableWidth, int columns)
    {
        // Example: a width of 1100 with 2 columns gives (1100 - 16) / 2 = 542 per column.
        var width = availableWidth - Gap * (columns - 1);
        if (double.IsInfinity(width) || double.IsNaN(width) || width <= 0)
        {
            // For an infinite or non-positive width, columns fall back to MinColumnWidth, at least
            // 1.
            return Math.Max(this.MinColumnWidth, 1);
        }

        return width / columns;
    }
}
