/*
 * Draws a horizontal timeline of phases, each placed by Start and sized by Duration as a share of
 * the summed durations. Each phase gets a neutral bar, an accent progress fill, a marker if it is
 * current, and up to three text rows when its block is wide enough; start and end times sit
 * beneath. OnRender draws everything from the Phases list, and a MouseMove handler maps the
 * pointer back onto the same time axis to pick the tooltip. Both assume Start values lie on an
 * axis running from 0 to the sum of durations.
 */
using TelteRex.ViewModels;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelteRex.Views.Controls;

/// <summary>
/// Cycle-time phase map: neutral blocks sized by phase duration with an
/// accent fill for each phase's progress, a mark at the current phase
/// position and per-phase text labels. Hover exposes the phase tooltip.
/// </summary>
public sealed class OverviewPhaseTimeline : FrameworkElement
{
    /// <summary>
    /// AffectsRender reacts only to assigning a different list; changing items inside the same list
    /// instance does not by itself trigger a redraw.
    /// </summary>
    public static readonly DependencyProperty PhasesProperty =
        DependencyProperty.Register(
            nameof(Phases),
            typeof(IReadOnlyList<OverviewPhaseItem>),
            typeof(OverviewPhaseTimeline),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<OverviewPhaseItem>? Phases
    {
        get => (IReadOnlyList<OverviewPhaseItem>?)GetValue(PhasesProperty);
        set => SetValue(PhasesProperty, value);
    }

    public OverviewPhaseTimeline()
    {
        // 90 px fits the three label rows, the bar at y 57 and the time labels at y 72.
        Height = 90;
        ClipToBounds = true;
        MouseMove += (_, e) =>
        {
            // Converts the pointer x to a fraction of the width (a width of at least 1 avoids
            // division by zero) and scales it to the time axis. For example, x 100 on a 400 px
            // control with total 120 gives 30, which falls in a phase with Start 20 and Duration
            // 40.
            var fraction = e.GetPosition(this).X / Math.Max(1, ActualWidth);
            var list = Phases;
            var total = list?.Sum(static p => p.Duration) ?? 0;
            // Each phase covers a half-open interval; when no phase is under the pointer, or there
            // is no list, ToolTip becomes null and nothing shows.
            ToolTip = list?.FirstOrDefault(
                    p => fraction * total >= p.Start &&
                        fraction * total < p.Start + p.Duration)
                ?.Tooltip;
        };
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole area makes every point hit-testable, so MouseMove also
        // fires between and around the drawn blocks.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var phases = Phases;
        if (phases is null || phases.Count == 0 || ActualWidth < 1) return;

        var total = phases.Sum(static p => p.Duration);
        // Draws one line of 12 pt text, trimmed with an ellipsis to the given width and scaled for
        // the control's DPI; widths under 1 are skipped.
        void Label(string value, double x, double y, double width, Brush brush)
        {
            if (width < 1) return;
            var text = new FormattedText(
                value,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                12,
                brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = width,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            dc.DrawText(text, new Point(x, y));
        }

        // A zero or negative total would divide by zero or invert positions, so nothing more is
        // drawn.
        if (total <= 0) return;
        // Theme brushes, with fixed fallbacks when a resource is not found.
        var accent = TryFindResource("SystemAccentBrush") as Brush ?? Brushes.Teal;
        var neutral = TryFindResource("ControlFillColorTertiaryBrush") as Brush
            ?? Brushes.Gray;
        var muted = TryFindResource("TextFillColorSecondaryBrush") as Brush
            ?? Brushes.Gray;
        var strong = TryFindResource("TextFillColorPrimaryBrush") as Brush ?? muted;

        foreach (var phase in phases)
        {
            // For example, with a total of 120 on 600 px, a phase with Start 30 and Duration 60
            // gets x 150 and width 298; the 2 px cut leaves a gap before the next block.
            var x = phase.Start / total * ActualWidth;
            var width = Math.Max(0, phase.Duration / total * ActualWidth - 2);
            dc.DrawRectangle(
                neutral,
                null,
                new Rect(x, 57, width, 10));
            // Progress is not clamped here, so it must lie in 0..1 to keep the fill and current
            // mark inside the block.
            dc.DrawRectangle(
                accent,
                null,
                new Rect(x, 57, width * phase.Progress, 10));
            if (phase.Current)
            {
                dc.DrawLine(
                    new Pen(accent, 2),
                    new Point(x + width * phase.Progress, 52),
                    new Point(x + width * phase.Progress, 71));
            }

            // Blocks 36 px or narrower get only the bar. Above that, the top row shows Detail
            // beyond 130 px, and the middle row shows LoadDetail at 240 px and above.
            if (width <= 36) continue;
            var number = width > 130
                ? phase.Detail
                : $"{phase.Number}. {HomeSystemOverviewViewModel.FormatTime(phase.Duration)}";
            Label(number, x, 1, width, muted);
            Label(width >= 240 ? phase.LoadDetail : phase.LoadRange + " · " + phase.ChangeText, x, 19, width, strong);
            Label(phase.QuantityDetail, x, 37, width, muted);
        }

        var startText = new FormattedText(
            "00:00",
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            12,
            muted,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var endText = new FormattedText(
            HomeSystemOverviewViewModel.FormatTime(total),
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            12,
            muted,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The axis ends show 00:00 at the left and the formatted total right-aligned, clamped to x
        // 0 when the text is wider than the control.
        dc.DrawText(startText, new Point(0, 72));
        dc.DrawText(endText, new Point(Math.Max(0, ActualWidth - endText.Width), 72));
    }
}
