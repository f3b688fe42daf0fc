/*
 * Lays visible children out in rows of equal-width columns, choosing the column count from the
 * available width. MeasureOverride picks the count, stores it in _columns, and measures each child
 * at the column width; ArrangeOverride reuses that stored count, so it depends on a measure pass
 * having run first. Each row's height is its tallest child, and Gap separates both columns and
 * rows. Collapsed children are filtered out the same way in both passes so rows line up.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelteRex.Views.Controls;

/// <summary>
/// A tiny row-based panel whose available width selects a small number of columns.
/// Row heights are measured independently so children retain their natural height.
/// </summary>
public sealed class ResponsiveColumnsPanel : Panel
{
    public static readonly DependencyProperty MaximumColumnsProperty = DependencyProperty.Register(
        nameof(MaximumColumns), typeof(int), typeof(ResponsiveColumnsPanel), new FrameworkPropertyMetadata(2,
            FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is int v && v > 0);

    public static readonly DependencyProperty MinimumColumnWidthProperty = DependencyProperty.Register(
        nameof(MinimumColumnWidth), typeof(double), typeof(ResponsiveColumnsPanel), new FrameworkPropertyMetadata(480d,
            FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is double v && double.IsFinite(v) && v > 0);

    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(ResponsiveColumnsPanel), new FrameworkPropertyMetadata(16d,
            FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is double v && double.IsFinite(v) && v >= 0);

    public int MaximumColumns { get => (int)GetValue(MaximumColumnsProperty); set => SetValue(MaximumColumnsProperty, value); }
    public double MinimumColumnWidth { get => (double)GetValue(MinimumColumnWidthProperty); set => SetValue(MinimumColumnWidthProperty, value); }
    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

    /// <summary>
    /// Column count from the last measure, read back by ArrangeOverride.
    /// </summary>
    private int _columns = 1;

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
        // Counts how many minimum-width columns plus gaps fit, capped by MaximumColumns and the
        // visible child count and never below 1; e.g. width 1000, gap 16, minimum 480: 1016 / 496
        // floors to 2. With no children or infinite width this gives 1.
        _columns = double.IsFinite(availableSize.Width)
            ? Math.Max(1, Math.Min(Math.Min(MaximumColumns, children.Length),
                (int)Math.Floor((availableSize.Width + Gap) / (MinimumColumnWidth + Gap))))
            : 1;
        // Splits the width left after the gaps evenly: (1000 − 16) / 2 = 492. An unbounded width
        // leaves each child free to choose its own.
        double width = double.IsFinite(availableSize.Width)
            ? Math.Max(0, (availableSize.Width - (_columns - 1) * Gap) / _columns)
            : double.PositiveInfinity;

        double height = 0;
        double maximumDesiredWidth = 0;
        for (int index = 0; index < children.Length; index += _columns)
        {
            double rowHeight = 0;
            int rowEnd = Math.Min(index + _columns, children.Length);
            for (int column = index; column < rowEnd; column++)
            {
                var child = children[column];
                // Height is unbounded so each child reports its natural height.
                child.Measure(new Size(width, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                maximumDesiredWidth = Math.Max(maximumDesiredWidth, child.DesiredSize.Width);
            }
            // A gap is added before every row except the first.
            height += rowHeight + (index == 0 ? 0 : Gap);
        }
        // Under infinite width the panel asks for its widest child instead.
        return new Size(double.IsFinite(availableSize.Width) ? availableSize.Width : maximumDesiredWidth, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
        // Width is recomputed from the final size, which can differ from the size measured.
        double width = Math.Max(0, (finalSize.Width - (_columns - 1) * Gap) / _columns);
        double y = 0;
        for (int index = 0; index < children.Length; index += _columns)
        {
            // Reuses the DesiredSize values from measure to size each row to its tallest child.
            double rowHeight = children.Skip(index).Take(_columns).Max(child => child.DesiredSize.Height);
            for (int column = 0; column < _columns && index + column < children.Length; column++)
                children[index + column].Arrange(new Rect(column * (width + Gap), y, width, rowHeight));
            y += rowHeight + Gap;
        }
        return finalSize;
    }
}
