using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Gantt-style timeline of the Test Process (DataContext: PlantTestProcessViewModel): a time axis,
/// then one 42 px row per phase or injection with its bar, state and deadline. A pointer or the
/// arrow keys select a row; the view model supplies the rows and their detail.
/// </summary>
public sealed class PlantTestProcessTimeline : FrameworkElement
{
    // The view model's TimelineHeight is 34 plus 42 per row; the drawing follows the same sizes.
    private const double HeaderHeight = 34, RowHeight = 42, LabelWidth = 150, RightMargin = 8;
    private PlantTestProcessViewModel? _process;

    public PlantTestProcessTimeline()
    {
        Focusable = true;
        DataContextChanged += (_, e) =>
        {
            if (_process is not null) _process.PropertyChanged -= OnProcessChanged;
            _process = e.NewValue as PlantTestProcessViewModel;
            if (_process is not null) _process.PropertyChanged += OnProcessChanged;
            InvalidateMeasure();
            InvalidateVisual();
        };
    }

    private void OnProcessChanged(object? sender, PropertyChangedEventArgs e)
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    private IReadOnlyList<PlantTestProcessRow> Rows => _process?.Rows ?? [];

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? LabelWidth * 2 : availableSize.Width, _process?.TimelineHeight ?? 105);

    private double X(double seconds)
    {
        var width = Math.Max(1, ActualWidth - LabelWidth - RightMargin);
        return LabelWidth + Math.Clamp(seconds / Math.Max(1, _process?.Duration ?? 1), 0, 1) * width;
    }

    private Rect RowRect(int index) => new(0, HeaderHeight + index * RowHeight, Math.Max(0, ActualWidth), RowHeight);

    /// <summary>A point on the bar of the row at this index, in this control's coordinates.</summary>
    public Point RowPosition(int index)
    {
        var row = Rows[index];
        var x = (X(row.Start) + X(row.End)) / 2;
        return new Point(Math.Clamp(x, LabelWidth + 1, Math.Max(LabelWidth + 1, ActualWidth - RightMargin - 1)),
            HeaderHeight + index * RowHeight + RowHeight / 2);
    }

    /// <summary>Selects the row under the point; a point outside every row changes nothing.</summary>
    public void SelectAt(Point point)
    {
        var index = (int)Math.Floor((point.Y - HeaderHeight) / RowHeight);
        Focus();
        Select(index);
    }

    private void Select(int index)
    {
        if (_process is null || index < 0 || index >= Rows.Count) return;
        _process.SelectedId = Rows[index].Id;
        BringIntoView(RowRect(index));
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        SelectAt(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Rows.Count == 0) return;
        var current = Rows.ToList().FindIndex(r => r.Id == _process?.SelectedId);
        var index = e.Key switch
        {
            Key.Home => 0,
            Key.End => Rows.Count - 1,
            Key.Up => Math.Max(0, current - 1),
            Key.Down => Math.Min(Rows.Count - 1, current + 1),
            _ => -1
        };
        if (index < 0) return;
        Select(index);
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The transparent fill makes every row one hit-test surface.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_process is null) return;
        var foreground = TryFindResource("TextFillColorPrimaryBrush") as Brush ?? Brushes.Gray;
        var secondary = TryFindResource("TextFillColorSecondaryBrush") as Brush ?? Brushes.Gray;
        var accent = TryFindResource("SystemAccentBrush") as Brush ?? Brushes.DodgerBlue;
        var selection = TryFindResource("AccentFillColorSecondaryBrush") as Brush ?? Brushes.Transparent;
        Text("00:00:00", LabelWidth, 8, secondary);
        Text(PlantTestProcessViewModel.Clock(_process.Duration), Math.Max(LabelWidth, ActualWidth - RightMargin - 60), 8, secondary);
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            var rect = RowRect(i);
            if (row.Id == _process.SelectedId) dc.DrawRectangle(selection, null, rect);
            Text(row.Name, 4, rect.Top + 4, foreground);
            Text(PlantTestProcessViewModel.StateText(row.State), 4, rect.Top + 21, secondary);
            var bar = new Rect(X(row.Start), rect.Top + 12, Math.Max(2, X(row.End) - X(row.Start)), RowHeight - 24);
            dc.DrawRectangle(row.State is PlantTestProcessState.Active or PlantTestProcessState.Entering
                or PlantTestProcessState.Holding or PlantTestProcessState.Returning ? accent : secondary, null, bar);
            if (row.Deadline is double deadline)
                dc.DrawLine(new Pen(foreground, 1.5), new Point(X(deadline), rect.Top + 6), new Point(X(deadline), rect.Bottom - 6));
        }
        if (_process.HasRun || _process.IsManual)
        {
            var elapsed = X(_process.Elapsed);
            dc.DrawLine(new Pen(accent, 1.5), new Point(elapsed, HeaderHeight - 6), new Point(elapsed, Math.Max(HeaderHeight, ActualHeight)));
        }

        void Text(string text, double x, double y, Brush brush) => dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = LabelWidth - 8, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis }, new Point(x, y));
    }
}
