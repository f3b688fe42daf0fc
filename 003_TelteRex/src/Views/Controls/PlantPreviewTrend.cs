/*
 * Draws an interactive trend chart for a plant test preview from the PlantTestPreviewViewModel
 * found in DataContext: a leaving-water temperature plot, a demand plot that can switch to PID
 * contributions, and one PID mode band per run. Attach subscribes to the view model's
 * PropertyChanged, and Changed repaints only for the properties the chart reads. Mouse and
 * keyboard handlers write CursorSeconds, Zoom and PanSeconds to the view model instead of drawing,
 * so redraws come through Changed. OnRender turns PanSeconds and Zoom into a time window and
 * sample index range, and its local functions Axes, Line, DrawStarts and Timeline share that
 * state. Compressor-start markers are cached per PreviewResult instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PidLab.Core;
using PidLab.Core.Preview;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public sealed class PlantPreviewTrend : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes a new foreground repaint the chart; the constructor binds it to a theme
    /// resource so it follows theme switches.
    /// </summary>
    public static readonly DependencyProperty ThemeForegroundProperty =
        DependencyProperty.Register(nameof(ThemeForeground), typeof(Brush), typeof(PlantPreviewTrend),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Frozen static brushes can be shared by every instance and reused on each render without
    /// copying.
    /// </summary>
    private static readonly Brush Water = Brush("#2495DB");
    private static readonly Brush Demand = Brush("#E5A82B");
    private static readonly Brush Selected = Brush("#239E99");
    private static readonly Brush Delivered = Brush("#9A78DC");
    private static readonly Brush Candidate = Brush("#ED8031");
    private static readonly Brush EnhancedDark = Brush("#49C78A");
    private static readonly Brush EnhancedLight = Brush("#187746");
    private PlantTestPreviewViewModel? vm;
    /// <summary>
    /// The PreviewResult instances whose starts are currently cached, compared by reference in
    /// Starts.
    /// </summary>
    private PreviewResult? startsResult, startsComparison;
    private IReadOnlyList<CompressorStart> resultStarts = Array.Empty<CompressorStart>();
    private IReadOnlyList<CompressorStart> comparisonStarts = Array.Empty<CompressorStart>();

    public PlantPreviewTrend()
    {
        // Needed so the Focus call in OnMouseDown succeeds and arrow keys then reach OnKeyDown.
        Focusable = true;
        SetResourceReference(ThemeForegroundProperty, "TextFillColorPrimaryBrush");
        // Attach can run for both DataContextChanged and Loaded; it detaches first, so the handler
        // is never added twice.
        DataContextChanged += (_, _) => Attach();
        Loaded += (_, _) => Attach();
        // Removing the handler stops the view model's event from holding a reference to this
        // control after it leaves the tree.
        Unloaded += (_, _) => Detach();
    }

    public Brush ThemeForeground => (Brush)GetValue(ThemeForegroundProperty);

    /// <summary>
    /// Only EnhancedAutoRelease runs get an enhanced brush, picked by foreground brightness: a
    /// foreground of 255,255,255 sums to 765, above 384, so EnhancedDark is used; a foreground of
    /// 0,0,0 gives EnhancedLight. Any other mode, or no data, gives Water.
    /// </summary>
    private Brush ProfileBrush(PreviewResult? data) =>
        data?.EffectiveNativePid?.RecoveryMode == KiltechRecoveryMode.EnhancedAutoRelease
            ? ThemeForeground is SolidColorBrush b && b.Color.R + b.Color.G + b.Color.B > 384
                ? EnhancedDark : EnhancedLight
            : Water;

    /// <summary>
    /// A start is a transition from Off to any other state for a device id. A device seen for
    /// the first time also counts, because GetValueOrDefault returns the default phase, which is
    /// Off. Several compressors starting in the same sample share one label,
    /// such as "C1, C3 ↑".
    /// </summary>
    private static IReadOnlyList<CompressorStart> FindStarts(PreviewResult data)
    {
        var starts = new List<CompressorStart>();
        var previous = new Dictionary<string, CompressorPhase>();
        foreach (var sample in data.Samples)
        {
            // Compressor numbers that start in this sample, joined into one label below.
            var labels = new List<int>();
            foreach (var compressor in sample.Compressors)
            {
                if (compressor.State != CompressorPhase.Off && previous.GetValueOrDefault(compressor.DeviceId) == CompressorPhase.Off)
                    labels.Add(compressor.Number);
                // Recorded after the test, so a compressor that stays on across samples is counted
                // once: states Off, Run, Run, Off, Run give starts at the second and fifth
                // samples.
                previous[compressor.DeviceId] = compressor.State;
            }
            if (labels.Count > 0)
                starts.Add(new CompressorStart(sample.Seconds, string.Join(", ", labels.Select(n => "C" + n)) + " ↑"));
        }
        return starts;
    }

    /// <summary>
    /// Keeps one cache for the primary run and one for the comparison, so alternating between them
    /// does not recompute; a cache is refreshed only when a different PreviewResult instance
    /// arrives.
    /// </summary>
    private IReadOnlyList<CompressorStart> Starts(PreviewResult data, bool comparison)
    {
        if (comparison)
        {
            if (!ReferenceEquals(data, startsComparison)) { startsComparison = data; comparisonStarts = FindStarts(data); }
            return comparisonStarts;
        }
        if (!ReferenceEquals(data, startsResult)) { startsResult = data; resultStarts = FindStarts(data); }
        return resultStarts;
    }

    private void Attach()
    {
        Detach();
        vm = DataContext as PlantTestPreviewViewModel;
        if (vm != null) vm.PropertyChanged += Changed;
        InvalidateVisual();
    }

    private void Detach()
    {
        if (vm != null) vm.PropertyChanged -= Changed;
        vm = null;
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored, so only changes that affect the drawing cost a
        // repaint.
        if (e.PropertyName is nameof(PlantTestPreviewViewModel.Result) or nameof(PlantTestPreviewViewModel.Comparison) or nameof(PlantTestPreviewViewModel.PanSeconds) or nameof(PlantTestPreviewViewModel.RevealedSeconds) or nameof(PlantTestPreviewViewModel.TemperatureUnit)
            or nameof(PlantTestPreviewViewModel.CursorSeconds) or nameof(PlantTestPreviewViewModel.Zoom) or nameof(PlantTestPreviewViewModel.State) or nameof(PlantTestPreviewViewModel.ResultProfiles)
            or nameof(PlantTestPreviewViewModel.ShowPidContributions) or nameof(PlantTestPreviewViewModel.ContributionRunIndex)
            or nameof(PlantTestPreviewViewModel.ShowCompressorStarts))
            InvalidateVisual();
    }

    private static Brush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The plot starts 48 px in and is ActualWidth - 60 wide, matching left and width in OnRender.
    /// With ActualWidth 660 and the pointer at X 348 the fraction is 300 / 600 = 0.5; with
    /// DurationSeconds 120, Zoom 2 and PanSeconds 10 the cursor becomes 10 + 0.5 * 60 = 40 s,
    /// capped at RevealedSeconds. The cursor is left alone while playing.
    /// </summary>
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (vm?.HasResult == true && !vm.IsPlaying)
            vm.CursorSeconds = Math.Min(vm.RevealedSeconds, vm.PanSeconds +
                Math.Clamp((e.GetPosition(this).X - 48) / Math.Max(1, ActualWidth - 60), 0, 1) * vm.DurationSeconds / vm.Zoom);
    }

    protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
    }

    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        // Each notch multiplies or divides Zoom by 1.4 within 1 to 20, then pans so the current
        // CursorSeconds stays at the same horizontal fraction. With DurationSeconds 100, cursor 50
        // s, pointer at 0.5 and Zoom 1 to 1.4, the span is about 71.4 s and PanSeconds becomes
        // about 14.3, clamped to 0..MaximumPan.
        base.OnMouseWheel(e);
        if (vm?.HasResult != true) return;
        var before = vm.CursorSeconds;
        var pointer = Math.Clamp((e.GetPosition(this).X - 48) / Math.Max(1, ActualWidth - 60), 0, 1);
        vm.Zoom = Math.Clamp(vm.Zoom * (e.Delta > 0 ? 1.4 : 1 / 1.4), 1, 20);
        vm.PanSeconds = Math.Clamp(before - pointer * vm.DurationSeconds / vm.Zoom, 0, vm.MaximumPan);
        // Marks the routed event handled so ancestors such as a scroll viewer do not also scroll.
        e.Handled = true;
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (vm?.HasResult != true) return;
        // Left and Right step the cursor by one second within 0..RevealedSeconds; unlisted keys
        // return before Handled is set and keep routing.
        if (e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right)
            vm.CursorSeconds = Math.Clamp(vm.CursorSeconds + (e.Key == System.Windows.Input.Key.Left ? -1 : 1), 0, vm.RevealedSeconds);
        else if (e.Key == System.Windows.Input.Key.Home) vm.CursorSeconds = 0;
        else if (e.Key == System.Windows.Input.Key.End) vm.CursorSeconds = vm.RevealedSeconds;
        else return;
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A transparent fill over the whole area makes every point hit-testable, so mouse moves
        // and wheel events arrive even over empty parts.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var fg = ThemeForeground;
        var grid = TryFindResource("CardStrokeColorDefaultBrush") as Brush ?? Brushes.LightGray;
        var result = vm?.Result;
        // Without a completed result, or below 160 px width, only a hint text is drawn.
        if (result == null || !result.Completed || ActualWidth < 160)
        {
            Text(Tr("Preview_NoEstimate", "Calculate to inspect the complete phase schedule."), 12, 120, null, Math.Max(1, ActualWidth - 24));
            return;
        }

        double start = vm!.PanSeconds;
        // The span is floored at 0.05 s, one sample step.
        double span = Math.Max(0.05, vm.DurationSeconds / vm.Zoom);
        double end = start + span;
        double left = 48;
        double width = Math.Max(1, ActualWidth - 60);
        var primaryColor = ProfileBrush(result);
        var comparisonColor = ProfileBrush(vm.Comparison);
        // Dashed only when both runs have the same recovery mode, both null included, which covers
        // the case where ProfileBrush returns the same brush for both.
        bool comparisonDashed = vm.Comparison is not null && result.EffectiveNativePid?.RecoveryMode == vm.Comparison.EffectiveNativePid?.RecoveryMode;
        var temperatureLegend = new List<(string Text, Brush? Brush, bool Dashed)>
        {
            (vm.PrimarySeriesLabel + " · LWT (" + vm.TemperatureUnit + ")", primaryColor, false),
            (Tr("Preview_TargetLegend", "Target"), fg, true),
        };
        if (vm.Comparison is not null)
            temperatureLegend.Add((vm.ComparisonSeriesLabel + " · LWT", comparisonColor, comparisonDashed));
        // Legend returns the bottom of its last row; one row starting at 2 ends at 25, giving
        // plotTop 47.
        double legendBottom = Legend(2, temperatureLegend.ToArray());
        double plotTop = legendBottom + 22;
        var controlLegend = new List<(string Text, Brush? Brush, bool Dashed)>
        {
            (Tr("Preview_Requested", "Requested"), Demand, true), (Tr("Preview_Selected", "Selected"), primaryColor, false),
            (Tr("Preview_Delivered", "Delivered"), Delivered, false),
        };
        if (vm.Comparison is not null)
            controlLegend.Add((vm.ComparisonSeriesLabel + " · " + Tr("Preview_Selected", "Selected"), comparisonColor, comparisonDashed));
        if (vm.ShowPidContributions)
            controlLegend =
            [
                ("P", Water, false), ("I", Selected, false), ("D", Delivered, false),
                (Tr("Preview_Bias", "Bias"), Demand, true), (Tr("Preview_PidRequest", "PID request"), Candidate, false),
            ];
        // Drawn at zero opacity only to measure how tall the control legend wraps; the visible
        // copy is drawn later at controlTop + 22.
        dc.PushOpacity(0);
        double controlPlotTop = Legend(0, controlLegend.ToArray());
        dc.Pop();
        double heightAllowance = vm.Comparison == null ? 56 : 88;
        // The space left after the top legend, fixed gaps, the control legend and the timeline
        // allowance (56 for one band, 88 for two) is split between the two plots, at least 35 px
        // each. ActualHeight 600, plotTop 47, one control row of 23 and no comparison give (600 -
        // 47 - 48 - 23 - 25 - 56) / 2 = 200.5.
        double height = Math.Max(35, (ActualHeight - plotTop - 48 - controlPlotTop - 25 - heightAllowance) / 2);
        double controlTop = plotTop + height + 26;
        double timelineTop = controlTop + 22 + controlPlotTop;
        // Sample indices are derived from time at 0.05 s per sample: a window of 10 s to 40 s
        // gives indices 200 to 800, with last capped at the final sample.
        int first = Math.Max(0, (int)Math.Floor(start / 0.05));
        int last = Math.Min(result.Samples.Length - 1, (int)Math.Ceiling(end / 0.05));
        // Without input the base capacity is 1, so delivered kW is plotted as a percentage of 1
        // kW.
        double baseCapacity = vm.ResultInput?.TotalBaseCoolingCapacityKw ?? 1;
        // The small epsilon keeps exact multiples from flooring one sample short, since 0.15 /
        // 0.05 evaluates to 2.9999999999999996 in double arithmetic.
        int reveal = Math.Min(last, (int)Math.Floor(vm.RevealedSeconds / 0.05 + 0.000001));

        var phases = vm.ResultInput?.Phases ?? [];
        int phaseNumber = 0;
        foreach (var phase in phases)
        {
            phaseNumber++;
            // Phase names are drawn only for phases starting inside the window, each trimmed to
            // the visible part of its phase.
            if (phase.StartSeconds < start || phase.StartSeconds >= end) continue;
            Text($"{phaseNumber}. {phase.Name}", X(phase.StartSeconds) + 3, legendBottom, null,
                Math.Max(1, X(Math.Min(end, phase.EndSeconds)) - X(phase.StartSeconds) - 6), 11);
        }
        Axes(plotTop, true);
        Text(vm.ShowPidContributions ? vm.ContributionSeriesLabel + " · " + Tr("Preview_PidContributions", "PID contributions") + " · " + Tr("Preview_PercentagePoints", "output percentage points")
            : vm.PrimarySeriesLabel + " · " + Tr("Preview_DemandBasis", "Demand · % installed base capacity"),
            left, controlTop, null, width);
        Legend(controlTop + 22, controlLegend.ToArray());
        Axes(timelineTop, false);

        // The first mode band sits 21 px under the heading and a comparison band 32 px further
        // down.
        var modeTimelineTop = timelineTop + height + 26;
        Text(Tr("Preview_PidModeTimeline", "PID mode · HAND / AUTO / RAMP / STOP"), left, modeTimelineTop, null, width);
        Timeline(result, vm.PrimarySeriesLabel, modeTimelineTop + 21);
        if (vm.Comparison is not null)
            Timeline(vm.Comparison, vm.ComparisonSeriesLabel, modeTimelineTop + 53);

        // Text is trimmed with an ellipsis to the given width and to 20 px height, and uses the
        // theme foreground when no brush is given.
        void Text(string text, double x, double y, Brush? brush = null, double width = 1000, double size = 12)
        {
            var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Segoe UI"), size, brush ?? fg, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = Math.Max(1, width), MaxTextHeight = 20, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(formatted, new Point(x, y));
        }

        // Localized strings come from resources, with the English fallback when the key is missing
        // or not a string.
        string Tr(string key, string fallback) => TryFindResource(key) as string ?? fallback;

        // Each chip holds an 18 px line sample, a 6 px gap and the text, about ft.Width + 38 in
        // total and no wider than the plot. An item wraps to a new 21 px row when it would pass
        // the right edge, unless it already starts the row, so an overlong item still gets drawn.
        double Legend(double top, params (string Text, Brush? Brush, bool Dashed)[] items)
        {
            double cx = left, cy = top;
            foreach (var item in items)
            {
                var ft = new FormattedText(item.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), 12, fg, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                double chip = Math.Min(width, ft.Width + 38);
                if (cx > left && cx + chip > left + width)
                {
                    cx = left;
                    cy += 21;
                }
                dc.DrawLine(new Pen(item.Brush, 2) { DashStyle = item.Dashed ? DashStyles.Dash : DashStyles.Solid }, new Point(cx, cy + 9), new Point(cx + 18, cy + 9));
                Text(item.Text, cx + 24, cy, item.Brush, chip - 28);
                cx += chip;
            }
            return cy + 23;
        }
        // Maps seconds to pixels; times outside the window land outside the plot and are cut off
        // by the clip in Axes.
        double X(double time) => left + (time - start) / span * width;

        void Axes(double top, bool temperature)
        {
            double ax(int i) => temperature ? vm.Temperature(result.Samples[i].LeavingCelsius ?? 0) : result.Samples[i].SelectedDemandPercent ?? 0;
            double sampleValue(PreviewSample s) => temperature ? vm.Temperature(s.LeavingCelsius ?? 0) : s.SelectedDemandPercent ?? 0;
            var rect = new Rect(left, top, width, height);
            // The contribution profile replaces the demand plot only; the temperature plot is
            // never in profile mode.
            bool profile = !temperature && vm.ShowPidContributions;
            var contributionResult = vm.ContributionResult ?? result;
            // The vertical range covers the primary series, plus the target in temperature mode or
            // the comparison run in demand mode; profile mode uses the five contribution series
            // instead.
            IEnumerable<double> values = Enumerable.Range(first, Math.Max(0, last - first + 1)).Select(ax);
            if (temperature)
                values = values.Concat(result.Samples.Skip(first).Take(last - first + 1).Select(s => vm.Temperature(s.TargetCelsius ?? 0)));
            if (!profile && vm.Comparison is { } valuesComparison)
                values = values.Concat(valuesComparison.Samples.Skip(first).Take(last - first + 1).Select(sampleValue));
            if (profile)
                values = contributionResult.Samples.Skip(first).Take(last - first + 1)
                    .SelectMany(s => new[] { s.P, s.I, s.D, s.Bias, s.RawRequestPercent });
            var values0 = values.ToArray();
            // Temperature fits its data; profile always includes zero; demand starts at zero and
            // reaches at least 110, then rises further for any requested or delivered peak.
            double min = temperature ? values0.Min() : profile ? Math.Min(0, values0.Min()) : 0;
            double max = temperature ? values0.Max() : profile ? Math.Max(0, values0.Max()) : Math.Max(110, values0.Max());
            if (!temperature && !profile)
                max = Math.Max(max, result.Samples.Skip(first).Take(last - first + 1)
                    .Max(s => Math.Max(s.RequestedDemandPercent ?? 0, (s.DeliveredCoolingKw ?? 0) / baseCapacity * 100)));
            // Temperature pads by 8 percent of the range, at least 0.3, so 6..12 becomes
            // 5.52..12.48; profile pads by at least 2; demand adds 2 at the top only.
            double axisPad = temperature ? Math.Max(0.3, (max - min) * 0.08) : profile ? Math.Max(2, (max - min) * 0.08) : 2;
            min -= temperature || profile ? axisPad : 0;
            max += axisPad;
            // Five evenly spaced grid lines, with labels in the 44 px left margin.
            for (int i = 0; i <= 4; i++)
            {
                double v = min + (max - min) * i / 4, y = rect.Bottom - (v - min) / Math.Max(0.01, max - min) * height;
                dc.DrawLine(new Pen(grid, 0.6), new Point(left, y), new Point(left + width, y));
                Text(v.ToString("0.#"), 0, y - 6, null, 44);
            }
            // Everything up to the matching Pop is clipped to the plot rectangle.
            dc.PushClip(new RectangleGeometry(rect));
            // The dotted zero line is drawn only when the profile range spans both signs.
            if (profile && min < 0 && max > 0)
                dc.DrawLine(new Pen(fg, 0.8) { DashStyle = DashStyles.Dot }, new Point(left, rect.Bottom - (0 - min) / (max - min) * height), new Point(left + width, rect.Bottom - (0 - min) / (max - min) * height));
            var actions = vm.ResultInput?.Preparation.CapacityActions ?? [];
            foreach (var action in actions)
            {
                // Capacity actions are placed from their phase start plus offset and shaded only
                // up to RevealedSeconds; actions not yet reached are skipped.
                double actionStart = phases.First(p => p.Id == action.PhaseId).StartSeconds + action.OffsetSeconds;
                double actionEnd = Math.Min(vm.RevealedSeconds, actionStart + action.DurationSeconds);
                if (actionEnd <= actionStart) continue;
                dc.PushOpacity(0.10);
                dc.DrawRectangle(Demand, null, new Rect(X(actionStart), rect.Top, Math.Max(0, X(actionEnd) - X(actionStart)), rect.Height));
                dc.Pop();
            }
            // Dashed lines mark every phase start.
            foreach (var phase in phases)
                dc.DrawLine(new Pen(grid, 0.8) { DashStyle = DashStyles.Dash }, new Point(X(phase.StartSeconds), rect.Top), new Point(X(phase.StartSeconds), rect.Bottom));
            if (vm.ShowCompressorStarts)
            {
                if (!profile)
                {
                    DrawStarts(result, false);
                    var comparison = vm.Comparison;
                    if (comparison != null) DrawStarts(comparison, true);
                }
                else DrawStarts(contributionResult, vm.ContributionRunIndex == 1);
            }
            if (temperature)
            {
                Line(result, s => vm.Temperature(s.LeavingCelsius ?? 0), primaryColor);
                Line(result, s => vm.Temperature(s.TargetCelsius ?? 0), fg, true);
            }
            else if (profile)
            {
                Line(contributionResult, s => s.P, Water);
                Line(contributionResult, s => s.I, Selected);
                Line(contributionResult, s => s.D, Delivered);
                Line(contributionResult, s => s.Bias, Demand, true);
                Line(contributionResult, s => s.RawRequestPercent, Candidate);
            }
            else
            {
                Line(result, s => s.RequestedDemandPercent ?? 0, Demand, true);
                Line(result, s => s.SelectedDemandPercent ?? 0, primaryColor);
                Line(result, s => (s.DeliveredCoolingKw ?? 0) / baseCapacity * 100, Delivered);
            }
            if (!profile && vm.Comparison is { } lineComparison)
                Line(lineComparison, sampleValue, comparisonColor, comparisonDashed);
            // The cursor line never runs past the revealed time.
            double cx = X(Math.Min(vm.CursorSeconds, vm.RevealedSeconds));
            dc.DrawLine(new Pen(fg, 0.8) { DashStyle = DashStyles.Dot }, new Point(cx, rect.Top), new Point(cx, rect.Bottom));
            dc.Pop();
            // Five time labels below the plot; the last is moved 39 px left so it stays inside the
            // control.
            for (int i = 0; i <= 4; i++) Text((start + span * i / 4).ToString("0.#") + " s", left + width * i / 4 - (i == 4 ? 39 : 0), rect.Bottom + 3, null, 67);

            // The 0.01 floor avoids dividing by zero on a flat range.
            double Y(double value) => rect.Bottom - (value - min) / Math.Max(0.01, max - min) * height;

            void DrawStarts(PreviewResult data, bool comparison)
            {
                var brush = comparison ? comparisonColor : primaryColor;
                var starts = Starts(data, comparison);
                double right = double.NegativeInfinity;
                // Markers appear only inside the window and up to RevealedSeconds.
                foreach (var marker in starts.Where(m => m.Seconds >= start && m.Seconds <= Math.Min(end, vm.RevealedSeconds)))
                {
                    double x = X(marker.Seconds);
                    double labelY = rect.Top + (comparison ? 20 : 2);
                    dc.PushOpacity(0.25);
                    dc.DrawLine(new Pen(brush, 1) { DashStyle = DashStyles.Dot }, new Point(x, rect.Top), new Point(x, rect.Bottom));
                    dc.Pop();
                    dc.DrawLine(new Pen(brush, 2), new Point(x, labelY), new Point(x, labelY + 8));
                    // Labels are written only in the temperature plot, with comparison labels 20
                    // px lower; right holds where the previous label ended, so a marker falling
                    // inside it gets no label.
                    if (!temperature || x < right) continue;
                    // Label width is estimated at 6 px per character plus 8, capped at 145 px and
                    // by the space to the right edge; under 20 px the label is dropped.
                    double availableWidth = Math.Min(145, Math.Min(left + width - x - 4, marker.Label.Length * 6 + 8));
                    if (availableWidth <= 20) continue;
                    Text(marker.Label, x + 4, labelY, brush, availableWidth, 10);
                    right = x + availableWidth + 12;
                }
            }

            void Line(PreviewResult data, Func<PreviewSample, double> selector, Brush? color, bool dashed = false)
            {
                // Nothing is drawn until the reveal reaches the window, and the line stops at the
                // revealed sample.
                if (reveal < first) return;
                // Samples are grouped about one bin per pixel, and each bin adds its first,
                // lowest, highest and last samples in index order so spikes survive. With 6000
                // samples over 600 px, bin is 10 and up to 2400 points are drawn.
                int bin = Math.Max(1, (reveal - first + 1) / Math.Max(1, (int)width));
                var points = new List<Point>();
                for (int i = first; i <= reveal; i += bin)
                {
                    int j = Math.Min(reveal, i + bin - 1);
                    int low = i, high = i;
                    for (int k2 = i + 1; k2 <= j; k2++) { if (selector(data.Samples[k2]) < selector(data.Samples[low])) low = k2; if (selector(data.Samples[k2]) > selector(data.Samples[high])) high = k2; }
                    foreach (int k in new[] { i, low, high, j }.Distinct().OrderBy(v => v))
                        points.Add(new Point(X(data.Samples[k].Seconds), Y(selector(data.Samples[k]))));
                }
                // A polyline needs at least two points.
                if (points.Count < 2) return;
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open()) { ctx.BeginFigure(points[0], false, false); ctx.PolyLineTo(points.Skip(1).ToArray(), true, false); }
                geometry.Freeze();
                dc.DrawGeometry(null, new Pen(color, 1.6) { DashStyle = dashed ? DashStyles.Dash : DashStyles.Solid }, geometry);
            }
        }
        // Consecutive samples with the same ControllerState and EnableRequest become one bar. A
        // disabled request shows STOP, "Run" shows AUTO and other states are upper-cased; HAND,
        // AUTO and RAMP get their own colour and anything else the grid brush.
        void Timeline(PreviewResult data, string label, double top)
        {
            Text(label, left, top, null, width, 11);
            var band = new Rect(left, top + 17, width, 12);
            dc.PushClip(new RectangleGeometry(band));
            dc.DrawRectangle(grid, null, band);
            for (int i = first; i <= reveal;)
            {
                var sample = data.Samples[i];
                int end = i + 1;
                while (end <= reveal && data.Samples[end].ControllerState == sample.ControllerState && data.Samples[end].EnableRequest == sample.EnableRequest) end++;
                string text = !sample.EnableRequest ? "STOP" : sample.ControllerState == "Run" ? "AUTO" : sample.ControllerState.ToUpperInvariant();
                Brush? color = text == "HAND" ? Demand : text == "AUTO" ? Selected : text == "RAMP" ? Candidate : grid;
                double startX = X(sample.Seconds);
                // A bar ends at the first sample of the next run, capped at RevealedSeconds, and
                // is at least 1 px wide.
                double endX = X(Math.Min(vm.RevealedSeconds, data.Samples[Math.Min(end, data.Samples.Length - 1)].Seconds));
                dc.DrawRectangle(color, null, new Rect(startX, band.Top, Math.Max(1, endX - startX), band.Height));
                // Labels appear only on bars wider than 48 px inside the plot; STOP sits on the
                // grid colour and uses the theme foreground, the coloured bars black text.
                if (endX - Math.Max(left, startX) > 48) Text(text, Math.Max(left, startX) + 3, band.Top - 1, text == "STOP" ? fg : Brushes.Black, endX - Math.Max(left, startX) - 6, 10);
                i = end;
            }
            // The cursor is repeated on the band as a solid line at the same clamped time.
            dc.DrawLine(new Pen(fg, 1), new Point(X(Math.Min(vm.CursorSeconds, vm.RevealedSeconds)), band.Top), new Point(X(Math.Min(vm.CursorSeconds, vm.RevealedSeconds)), band.Bottom));
            dc.Pop();
        }
    }

    /// <summary>
    /// One start marker: the sample time and its joined label.
    /// </summary>
    private sealed record CompressorStart(double Seconds, string Label);
}
