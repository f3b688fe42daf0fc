/*
 * Derives superheat and projected superheat-limit temperatures from state data points. It also
 * resolves alarm and fault limit values, builds the per-state mini charts of the full variable
 * view, and drives hover, the anchor-drag popup and limit-line dragging on the main chart.
 * Saturated temperature is looked up from pressure first, then from a stored saturation
 * temperature, then from a stored superheat value, and the superheat and projection helpers build
 * on it. Limits are held in imperial units with the priority custom override, then live
 * fault-manager value, then registry default, and are converted to display units only for drawing
 * and labels. Dragging a limit line writes into _customLimitValues and then either pushes the
 * value to the fault manager or records a scenario override on _tableSet.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Views;

namespace TelteRex.ViewModels;

public partial class TrainingDataVisualizerViewModel : ViewModelBase
{
    /// <summary>
    /// Gives the actual temperature at which the point's superheat would equal superheatLimitK:
    /// saturated temperature plus the limit, converted for display. For example, saturated 5 and
    /// limit 8 project to 13 before conversion. Returns false when the point lacks the temperature
    /// variable, no saturation source exists, or the conversion yields NaN or infinity.
    /// </summary>
    private bool TryGetProjectedSuperheatTemperatureDisplayValue(
        StateDataPoint point,
        SuperheatTemperatureProjection projection,
        double superheatLimitK,
        out double displayTemperature)
    {
        displayTemperature = 0;
        if (!point.Values.TryGetValue(projection.TemperatureVariable, out double actualTemperature))
            return false;
        // The actual temperature is passed on only because the superheat-alias fallback inverts
        // superheat back into a saturated temperature.
        if (!TryGetSaturatedTemperatureC(point, projection, actualTemperature, out double saturatedTemperature))
            return false;

        var projectedTemperature = saturatedTemperature + superheatLimitK;
        displayTemperature = ConvertForDisplay(projection.TemperatureVariable, projectedTemperature);
        return !double.IsNaN(displayTemperature) && !double.IsInfinity(displayTemperature);
    }
    /// <summary>
    /// Maps a superheat variable name to its temperature, pressure, saturation and alias names,
    /// then returns actual minus saturated, rounded to one decimal. For example, 12.34 minus 4.0
    /// gives 8.3. Any other name takes the default arm, which the blank-temperature-variable check
    /// rejects.
    /// </summary>
    private bool TryGetDerivedSuperheatValue(StateDataPoint point, string superheatVariable, out double superheatK)
    {
        superheatK = 0;
        var projection = superheatVariable switch
        {
            "SuctionSuperheat" => new SuperheatTemperatureProjection(
                "SuctionTemperature",
                "SuctionPressure",
                "SuctionSuperheat",
                "SSH",
                "SuctionSatTemperature",
                ["SuctionSuperheat", "SSH"]),
            "DischargeSuperheat" => new SuperheatTemperatureProjection(
                "DischargeTemperature",
                "DischargePressure",
                "DischargeSuperheat",
                "DSH",
                "DischargeSatTemperature",
                ["DischargeSuperheat", "DSH"]),
            _ => default
        };
        if (string.IsNullOrWhiteSpace(projection.TemperatureVariable))
            return false;
        if (!point.Values.TryGetValue(projection.TemperatureVariable, out double actualTemperature))
            return false;
        // When the saturated temperature came from a stored superheat alias, this subtraction
        // simply returns that stored superheat, rounded.
        if (TryGetSaturatedTemperatureC(point, projection, actualTemperature, out double saturatedTemperature))
        {
            superheatK = Math.Round(actualTemperature - saturatedTemperature, 1);
            return true;
        }
        return TryGetAnyValue(point, projection.SuperheatAliases, out superheatK);
    }

    /// <summary>
    /// Tries saturation sources in a fixed order, so a measured pressure wins over a stored
    /// saturation temperature, and both win over a stored superheat. Pressure is treated as psi and
    /// scaled by PsiToKPag before the refrigerant lookup. The refrigerant is resolved on every
    /// call. The last source inverts superheat: actual 20 with superheat 8 gives saturated 12.
    /// </summary>
    private bool TryGetSaturatedTemperatureC(
        StateDataPoint point,
        SuperheatTemperatureProjection projection,
        double actualTemperatureC,
        out double saturatedTemperatureC)
    {
        if (point.Values.TryGetValue(projection.PressureVariable, out double pressurePsi))
        {
            var refrigerant = ResolveSelectedRefrigerant();
            saturatedTemperatureC = RefrigerantProperties.GetSaturatedTemperature(
                refrigerant,
                pressurePsi * PsiToKPag,
                101.325);
            return true;
        }
        if (point.Values.TryGetValue(projection.SaturationTemperatureVariable, out double saturationTemperatureC))
        {
            saturatedTemperatureC = saturationTemperatureC;
            return true;
        }
        if (TryGetAnyValue(point, projection.SuperheatAliases, out double superheatK))
        {
            saturatedTemperatureC = actualTemperatureC - superheatK;
            return true;
        }
        saturatedTemperatureC = 0;
        return false;
    }

    /// <summary>
    /// List order is priority: when both "SuctionSuperheat" and "SSH" are present, the first one is
    /// used. With no match, value is 0 and the result is false.
    /// </summary>
    private static bool TryGetAnyValue(StateDataPoint point, IReadOnlyList<string> aliases, out double value)
    {
        foreach (var alias in aliases)
        {
            if (point.Values.TryGetValue(alias, out value))
                return true;
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Walks samples in the caller's order and finds the first place where actual minus projected
    /// crosses zero. Falling means a difference of zero or less, and rising means zero or more. A
    /// touch at the first sample is returned as that sample, with nothing to interpolate against.
    /// </summary>
    private SuperheatTemperatureLimitTouch? FindFirstSuperheatLimitTouch(
        IReadOnlyList<SuperheatTemperatureLimitSample> samples,
        ThresholdDirection direction)
    {
        if (samples.Count == 0)
            return null;
        static double Difference(SuperheatTemperatureLimitSample sample) =>
            sample.ActualTemperatureDisplay - sample.ProjectedTemperatureDisplay;

        for (var i = 0; i < samples.Count; i++)
        {
            var current = Difference(samples[i]);
            var touches = direction == ThresholdDirection.Falling ? current <= 0 : current >= 0;
            if (!touches)
                continue;
            if (i == 0)
                return CreateSuperheatLimitTouch(samples[i]);
            // The previous sample did not touch, or the loop would have returned there. So its
            // difference has the other sign, and t = -left/(current-left) is the zero crossing.
            // For example, left 2 and current -1 give net -3 and t 2/3. A near-zero change takes
            // the current sample (t = 1), and the clamp keeps t inside the segment.
            var left = samples[i - 1];
            var right = samples[i];
            var leftDifference = Difference(left);
            var netChange = current - leftDifference;
            var t = Math.Abs(netChange) < 0.0001
                ? 1
                : Math.Clamp(-leftDifference / netChange, 0, 1);
            return new SuperheatTemperatureLimitTouch(
                left.XValue + (right.XValue - left.XValue) * t,
                left.CanvasX + (right.CanvasX - left.CanvasX) * t,
                left.CanvasY + (right.CanvasY - left.CanvasY) * t);
        }
        return null;
    }

    private static SuperheatTemperatureLimitTouch CreateSuperheatLimitTouch(SuperheatTemperatureLimitSample sample) =>
        new(sample.XValue, sample.CanvasX, sample.CanvasY);
    /// <summary>
    /// Resolves a limit for the currently selected variable and compressor type.
    /// </summary>
    private double ResolveImperialLimitValue(LimitLineDef def, int index) => ResolveLimitValue(SelectedVariable, SelectedCompressorType, def, index);

    /// <summary>
    /// Resolves a limit in canonical imperial storage (PSI/°F/rpm), prioritizing:
    /// (1) user custom override, (2) live fault-manager value,
    /// (3) registry reference default.
    /// </summary>
    private double ResolveLimitValue(string variable, string compressorType, LimitLineDef def, int index)
    {
        // The key includes the compressor type and the limit index, so an override set for one
        // type never applies to another.
        if (_customLimitValues.TryGetValue((variable, compressorType, index), out var custom))
            return custom;

        // A live value needs both an alert id and a fault-manager accessor. Celsius values are
        // turned into °F, so 100 becomes 212.
        if (def.AlertId != null && GetFaultManagerLimit != null)
        {
            var live = GetFaultManagerLimit(compressorType, def.AlertId, def.IsAlarmLimit);
            if (live.HasValue)
                return def.FaultManagerUsesCelsius ? live.Value * 1.8 + 32.0 : live.Value;
        }

        return def.Value;
    }
    /// <summary>
    /// Rebuilds FullVariableStates as one mini chart per compressor state. A first pass gathers the
    /// points and a shared Y range, including limit lines. A second pass creates each panel on that
    /// shared scale, so the panels can be compared vertically. MiniCx maps x linearly onto
    /// plotLeft..plotRight; for example, 52.5 on a 5–100 axis between 36 and 430 lands at 233. A
    /// degenerate x range puts every point at plotLeft.
    /// </summary>
    private void BuildFullVariableView()
    {
        static double MiniCx(double def, double xMin, double xMax, double plotLeft, double plotRight)
            => plotLeft + (xMax > xMin ? (def - xMin) / (xMax - xMin) * (plotRight - plotLeft) : 0);
        static string StateLabel(string name)
            => name == nameof(CompressorState.POWER_INTERRUPTING) ? "POWER LOSS" : name;

        // The panels are cleared before the null check, so a missing table set leaves an empty
        // view rather than stale panels.
        FullVariableStates.Clear();
        if (_tableSet == null) return;

        // Fault and power-loss panels are only included when enabled.
        var states = ShowFaultPowerLossInFullVariableView
            ? new[] { "IDLE", "STARTING", "RUNNING", "FAULT", nameof(CompressorState.POWER_INTERRUPTING), "STOPPING" }
            : new[] { "IDLE", "STARTING", "RUNNING", "STOPPING" };

        // Pass 1 — gather raw data for every state so a single shared Y-axis can be built first.
        var stateData = new List<(string Name, StateSimulationTable Table, List<StateDataPoint> Pts, bool TimeBased)>();
        var allYValues = new List<double>();
        foreach (var stateName in states)
        {
            // State names that do not parse to a CompressorState are skipped.
            if (!Enum.TryParse<CompressorState>(stateName, out var st)) continue;
            var table  = _tableSet.GetTable(st);
            bool timeB = IsStateTimeBased(st);
            // Points without the selected variable are dropped. The rest are ordered by time in
            // state or by demand to match the x axis, so the polyline runs left to right.
            var pts    = (table?.DataPoints ?? Enumerable.Empty<StateDataPoint>())
                           .Where(p => p.Values.ContainsKey(SelectedVariable))
                           .OrderBy(p => timeB ? p.TimeInState : p.Demand)
                           .ToList();
            // Non-finite converted values are excluded so they cannot poison the fallback range.
            allYValues.AddRange(pts.Select(p => ConvertForDisplay(SelectedVariable, p.Values[SelectedVariable]))
                                   .Where(v => !double.IsNaN(v) && !double.IsInfinity(v)));
            stateData.Add((stateName, table!, pts, timeB));
        }

        // Shared Y-axis — includes shipped envelopes and current limit-line overlays.
        var yValues = CollectEngineeringYAxisEnvelopeValues(new[] { SelectedVariable });
        double yMin, yMax;
        if (yValues.Count > 0)
        {
            ResolvePaddedYAxisRange(yValues, EngineeringAnchorYAxisPaddingRatio, out yMin, out yMax);
        }
        else
        {
            // Fallback range: yMin is at most 0, and yMax is 10% above the data maximum, passed
            // through NiceRound (80 gives NiceRound(88)). With no data, yMax comes from the
            // metadata default for the variable and compressor type.
            yMin = allYValues.Count > 0 ? Math.Min(0, allYValues.Min()) : 0;
            yMax = allYValues.Count > 0 ? NiceRound(allYValues.Max() * 1.10)
                                        : NiceRound(ConvertForDisplay(SelectedVariable,
                                              _chartMetadata.GetDefaultYMax(SelectedVariable, SelectedCompressorType)));
        }
        // Guarantees a positive span, so the scale mapping below never divides by zero.
        if (yMax <= yMin) yMax = yMin + 1;

        // Extend the shared range to encompass all fault/alarm limits across every state.
        var limitDefs = LimitLineRegistry.GetLimits(SelectedVariable, SelectedCompressorType);
        // Each limit is resolved with the same priority as ResolveLimitValue. A limit above the
        // range raises yMax to 5% beyond it. A limit below lowers yMin by 5% of its magnitude, or
        // by at least 1: a limit of 10 gives RoundAxisDown(9), and -20 gives RoundAxisDown(-21).
        for (int i = 0; i < limitDefs.Count; i++)
        {
            var def = limitDefs[i];
            var val = def.Value;
            if (_customLimitValues.TryGetValue((SelectedVariable, SelectedCompressorType, i), out var cv))
                val = cv;
            else if (def.AlertId != null && GetFaultManagerLimit != null)
            {
                var live = GetFaultManagerLimit(SelectedCompressorType, def.AlertId, def.IsAlarmLimit);
                if (live.HasValue)
                    val = def.FaultManagerUsesCelsius ? live.Value * 1.8 + 32.0 : live.Value;
            }
            var disp = ConvertLimitToDisplayUnits(SelectedVariable, val);
            if (disp > yMax) yMax = RoundAxisUp(disp * 1.05);
            if (disp < yMin) yMin = RoundAxisDown(disp - Math.Max(1, Math.Abs(disp) * 0.05));
        }
        // Rechecked because the limit adjustments can change either end.
        if (yMax <= yMin) yMax = yMin + 1;

        // Shared Y scale of every mini plot: yMax maps to the plot top (12), yMin to its bottom (140).
        double CyAt(double y) => 140.0 - (y - yMin) / (yMax - yMin) * (140.0 - 12.0);

        // Build shared limit line overlays (same for every state panel).
        var sharedLimitLines = new List<MiniLimitLine>();
        // Limit overlays are built once and the same list is shared by every panel. A limit
        // outside the final range is pinned to the plot edge and its label gets an up or down
        // arrow.
        for (int i = 0; i < limitDefs.Count; i++)
        {
            var def      = limitDefs[i];
            var imperial = def.Value;
            if (_customLimitValues.TryGetValue((SelectedVariable, SelectedCompressorType, i), out var cv))
                imperial = cv;
            else if (def.AlertId != null && GetFaultManagerLimit != null)
            {
                var live = GetFaultManagerLimit(SelectedCompressorType, def.AlertId, def.IsAlarmLimit);
                if (live.HasValue)
                    imperial = def.FaultManagerUsesCelsius ? live.Value * 1.8 + 32.0 : live.Value;
            }

            var disp    = ConvertLimitToDisplayUnits(SelectedVariable, imperial);
            var isFault = def.Type == LimitLineType.Fault;
            var cy      = Math.Clamp(CyAt(disp), 12, 140);
            var unit    = GetDisplayUnit(SelectedVariable);
            var oob     = disp > yMax ? " ↑" : disp < yMin ? " ↓" : "";
            sharedLimitLines.Add(new MiniLimitLine
            {
                CanvasY = cy,
                IsFault = isFault,
                Label   = $"{(isFault ? "Fault" : "Alarm")} {disp:F1}{(unit.Length > 0 ? $" {unit}" : "")}{oob}",
                LineColor = isFault
                    ? new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36))
                    : new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07))
            });
        }

        var displayUnit = GetDisplayUnit(SelectedVariable);
        // Axis and value labels use no decimals once |yMax| reaches 100, and one decimal below
        // that.
        var fmt   = Math.Abs(yMax) >= 10_000 ? "F0" : Math.Abs(yMax) >= 100 ? "F0" : "F1";
        string FormatAxisLabel(double value) => value.ToString(fmt);
        // Produces, for example, "42.0 °F  |  t 3.5 s" for time-based states and "42.0 °F  |  60.0
        // %" for demand-based states.
        string FormatChartValueLabel(double x, double value, bool timeBased)
            => (displayUnit.Length > 0 ? $"{value.ToString(fmt)} {displayUnit}" : value.ToString(fmt))
               + (timeBased ? $"  |  t {x:F1} s" : $"  |  {x:F1} %");

        // Pass 2 — create one StateVariablePanel per state using the shared scale.
        foreach (var (stateName, table, pts, timeB) in stateData)
        {
            if (!Enum.TryParse<CompressorState>(stateName, out var st)) continue;

            // Demand axes are fixed at 5–100%. Time axes run from 0 to a per-state maximum.
            var xMinFixed = timeB ? 0.0 : 5.0;
            var xMaxFixed = timeB ? ResolveFullVariableTimeMax(st, table) : 100.0;
            var panelWidth = ResolveFullVariableChartWidth(st, timeB, xMaxFixed);

            // Only the first panel gets the wider left margin and the Y-axis labels. Every panel's
            // plot ends at x 430 whatever its panel width.
            var isFirst  = FullVariableStates.Count == 0;
            var screenCx = isFirst ? 36.0 : 10.0;
            var screenCy = 140.0;
            const double chartW = 430.0;

            // Build line series.
            var polyPts   = new PointCollection(pts.Count);
            var hoverPts = new List<MiniChartHoverSample>(pts.Count);
            double startValue = double.NaN;
            double startX     = double.NaN;
            double startPointX = screenCx, startPointY = screenCy;
            double latestValue = double.NaN;
            double latestX     = double.NaN;
            double latestPointX  = screenCx, latestPointY  = screenCy;
            // Non-finite values are skipped. The first finite point becomes the start marker and
            // the last becomes the latest marker. With none, both stay NaN and their positions
            // stay at the plot's left and bottom.
            foreach (var pt in pts)
            {
                var x = timeB ? pt.TimeInState : pt.Demand;
                var y = ConvertForDisplay(SelectedVariable, pt.Values[SelectedVariable]);
                if (double.IsNaN(y) || double.IsInfinity(y)) continue;
                var cx = MiniCx(x, xMinFixed, xMaxFixed, screenCx, chartW);
                var cy = CyAt(y);

                polyPts.Add(new Point(cx, cy));
                hoverPts.Add(new MiniChartHoverSample(x, y, cx, cy));
                if (double.IsNaN(startValue))
                {
                    startValue  = y;
                    startX      = x;
                    startPointX = cx;
                    startPointY = cy;
                }
                latestValue  = y;
                latestX      = x;
                latestPointX = cx;
                latestPointY = cy;
            }

            var sourceMeta  = table?.Metadata;
            var originLabel = "No data";
            var dateLabel   = "—";
            // Origin priority is an auto-tuned source type, then a synthetic table, then field
            // log. Without a table or points the labels stay "No data" and "—", and a missing
            // training date shows "Unknown".
            if (table != null && pts.Count > 0)
            {
                originLabel = sourceMeta?.SourceType == "AutoTuned" ? GetResourceString("DshTune_Source", "Auto-tuned")
                            : table.Origin == TableOrigin.Synthetic ? "Engineering Approved"
                            : "Field Log";
                dateLabel = sourceMeta?.TrainingDate?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "Unknown";
            }
            var (r, g, b) = ResolveStateColor(stateName);
            var stateBrush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // The brush is chosen from the label text, so the auto-tuned and "No data" labels take
            // the fallback color.
            var originBrush = originLabel switch
            {
                "Field Log"            => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
                "Engineering Approved" => new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)),
                _                      => new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E))
            };

            var latestValueLabel = !double.IsNaN(latestValue) && !double.IsNaN(latestX)
                ? FormatChartValueLabel(latestX, latestValue, timeB)
                : string.Empty;
            var startValueLabel = !double.IsNaN(startValue) && !double.IsNaN(startX)
                ? FormatChartValueLabel(startX, startValue, timeB)
                : string.Empty;

            // In IDLE, a zero start or latest value (within 1e-9) is not marked. Other states mark
            // any finite value.
            var hasStartValue  = !double.IsNaN(startValue) && (st != CompressorState.IDLE || Math.Abs(startValue) > 1e-9);
            var hasLatestValue = !double.IsNaN(latestValue) && (st != CompressorState.IDLE || Math.Abs(latestValue) > 1e-9);

            // Dots are offset by 3 to center them on the point. The start label sits right of and
            // below its dot, and the latest label left of and above it. Both are clamped to stay
            // inside the plot canvas. The Y-min label is hidden when yMin is zero.
            FullVariableStates.Add(new StateVariablePanel
            {
                StateName           = StateLabel(stateName),
                StateLineBrush      = stateBrush,
                StateBadgeBrush     = stateBrush,
                HasData             = pts.Count > 0,
                DataPointCount      = pts.Count,
                Origin              = originLabel,
                OriginBrush         = originBrush,
                TrainingDate        = dateLabel,
                XAxisLabel          = timeB ? "Time (s)" : "Demand (%)",
                IsTimeBased         = timeB,
                UnitLabel           = displayUnit,
                PanelWidth          = panelWidth + 8,
                ChartWidth          = panelWidth,
                ChartHeight         = ChartCanvasFocusMinHeight,
                PlotLeft            = screenCx,
                PlotRight           = chartW,
                ShowYAxisLabels     = isFirst,
                ShowYMinLabel       = isFirst && Math.Abs(yMin) > 1e-9,
                XMinLabel           = timeB ? "0s" : "5%",
                XMaxLabel           = timeB ? $"{xMaxFixed:F0}s" : "100%",
                YMaxLabel           = FormatAxisLabel(yMax),
                YMidLabel           = FormatAxisLabel((yMin + yMax) / 2),
                YMinLabel           = FormatAxisLabel(yMin),
                LinePoints          = polyPts,
                HoverSamples        = hoverPts,
                LimitLines          = sharedLimitLines,
                HasStartValue       = hasStartValue,
                StartValueLabel     = startValueLabel,
                StartValueBrush     = stateBrush,
                StartValueDotLeft   = Math.Clamp(startPointX - 3, screenCx - 3, chartW - 3),
                StartValueDotTop    = Math.Clamp(startPointY - 3, 9, 137),
                StartValueCanvasLeft = Math.Clamp(startPointX + 6, screenCx + 6, chartW - 132),
                StartValueCanvasTop = Math.Clamp(startPointY + 5, 14, 124),
                HasLatestValue      = hasLatestValue,
                LatestValueLabel    = latestValueLabel,
                LatestValueBrush    = stateBrush,
                LatestValueDotLeft   = Math.Clamp(latestPointX - 3, screenCx - 3, chartW - 3),
                LatestValueDotTop    = Math.Clamp(latestPointY - 3, 9, 137),
                LatestValueCanvasLeft = Math.Clamp(latestPointX - 126, screenCx + 6, chartW - 132),
                LatestValueCanvasTop = Math.Clamp(latestPointY - 18, 14, 124)
            });
        }

        // Raised once after all panels exist so the bound header refreshes.
        OnPropertyChanged(nameof(FullViewVariableLabel));
    }
    /// <summary>
    /// The selected state uses the current StateDurationSeconds, and IDLE is fixed at 1 s. Other
    /// states use their largest recorded time in state, or the default duration when the table is
    /// empty or its maximum is not positive. The result is rounded up with a floor of 1, so 12.3
    /// gives 13.
    /// </summary>
    private double ResolveFullVariableTimeMax(CompressorState state, StateSimulationTable? table)
    {
        if (Enum.TryParse<CompressorState>(SelectedState, out var selected) && selected == state)
            return Math.Max(1, Math.Ceiling(StateDurationSeconds));

        if (state == CompressorState.IDLE) return 1;

        var tableMax = table?.DataPoints?.Count > 0 ? table.DataPoints.Max(p => p.TimeInState) : 0;
        var observedMax = tableMax > 0 ? tableMax : GetDefaultStateDuration(state);
        return Math.Max(1, Math.Ceiling(observedMax));
    }

    /// <summary>
    /// Demand charts are 760 wide. Time charts grow by 11 per second from 360 and are then clamped
    /// per state: STARTING at 40 s gives 800, which is raised to 820, and RUNNING at 30 s gives
    /// 690.
    /// </summary>
    private static double ResolveFullVariableChartWidth(CompressorState state, bool timeBased, double xMax)
    {
        if (!timeBased) return 760;

        var proportionalWidth = 360 + xMax * 11;
        return state switch
        {
            CompressorState.IDLE => 360,
            CompressorState.STARTING => Math.Clamp(proportionalWidth, 820, 980),
            CompressorState.STOPPING => Math.Clamp(proportionalWidth, 540, 760),
            _ => Math.Clamp(proportionalWidth, 560, 820)
        };
    }
    /// <summary>
    /// Shows the dragged anchor's value and position. The popup is kept at least 180 from the
    /// plot's right edge and within one lane pitch of the top and bottom.
    /// </summary>
    private void UpdateAnchorDragPopup(AnchorPoint pt)
    {
        var unit = GetDisplayUnit(SelectedVariable);
        var valueText = unit.Length > 0 ? $"{pt.DataY:F1} {unit}" : $"{pt.DataY:F1}";
        var xText = _currentTimeBased ? $"t {pt.DataX:F2} s" : $"Demand {pt.DataX:F1} %";
        AnchorDragPopupText = $"{valueText}  |  {xText}";
        AnchorDragPopupLeft = Math.Clamp(pt.Cx + 14, PlotLeft, PlotRight - 180);
        AnchorDragPopupTop = Math.Clamp(pt.Cy - 34, TlLanePitch, PlotBottom - TlLanePitch);
        IsAnchorDragPopupVisible = true;
    }
    public void HideAnchorDragPopup()
    {
        IsAnchorDragPopupVisible = false;
    }
    /// <summary>
    /// Hides the hover when the axis range is degenerate or the pointer is outside the plot.
    /// Otherwise canvas x is inverted to data x; for example, halfway across a 0–100 axis gives 50.
    /// </summary>
    public void UpdateChartHover(double canvasX, double canvasY)
    {
        if (_xMax <= _xMin || _yMax <= _yMin ||
            canvasX < PlotLeft || canvasX > PlotRight ||
            canvasY < PlotTop || canvasY > PlotBottom)
        {
            ClearChartHover();
            return;
        }

        var dataX = _xMin + (canvasX - PlotLeft) / PlotW * (_xMax - _xMin);
        if (!TryResolveChartHoverValue(dataX, out var dataY))
        {
            ClearChartHover();
            return;
        }

        // The value is clamped to the axis so the dot and label stay on the plot when the curve
        // runs off-scale.
        dataY = Math.Clamp(dataY, _yMin, _yMax);
        var dotX = Math.Clamp(Cx(dataX), PlotLeft, PlotRight);
        var dotY = Math.Clamp(Cy(dataY), PlotTop, PlotBottom);
        var unit = GetDisplayUnit(SelectedVariable);
        var yText = unit.Length > 0 ? $"{dataY:F2} {unit}" : $"{dataY:F2}";
        var xText = _currentTimeBased ? $"t {dataX:F2} s" : $"Demand {dataX:F2} %";

        ChartHoverX = dotX;
        ChartHoverY = dotY;
        ChartHoverDotLeft = dotX - 4;
        ChartHoverDotTop = dotY - 4;
        // The label sits 12 right of the dot, clamped between 74 and 210 short of the plot's right
        // edge.
        ChartHoverLabelLeft = Math.Clamp(dotX + 12, 74, PlotRight - 210);
        ChartHoverLabelTop = Math.Clamp(dotY - ChartRightPadding, TlLanePitch, PlotBottom - ChartRightPadding);
        ChartHoverText = $"{yText}  |  {xText}";
        IsChartHoverVisible = true;
    }
    public void ClearChartHover()
    {
        IsChartHoverVisible = false;
    }
    /// <summary>
    /// In anchor edit mode with spline segments, the hover follows the edited spline. Otherwise it
    /// interpolates the current points, re-filtered and sorted by x on every call.
    /// </summary>
    private bool TryResolveChartHoverValue(double dataX, out double dataY)
    {
        dataY = 0;
        if (AnchorEditMode && _splineSegments.Count > 0)
        {
            dataY = EvaluateSpline(dataX);
            return !double.IsNaN(dataY) && !double.IsInfinity(dataY);
        }

        var samples = _currentPts
            .Where(p => p.Values.ContainsKey(SelectedVariable))
            .Select(p => (X: _currentTimeBased ? p.TimeInState : p.Demand,
                          Y: ConvertForDisplay(SelectedVariable, p.Values[SelectedVariable])))
            .Where(p => !double.IsNaN(p.Y) && !double.IsInfinity(p.Y))
            .OrderBy(p => p.X)
            .ToList();

        return TryInterpolateY(dataX, samples, out dataY);
    }

    /// <summary>
    /// Linear interpolation over samples sorted by ascending X. Beyond either end it holds the
    /// nearest sample's Y, and a zero-width segment takes the right sample. With (0,10) and
    /// (10,30), x 2.5 gives t 0.25 and Y 15.
    /// </summary>
    private static bool TryInterpolateY(double dataX, IReadOnlyList<(double X, double Y)> samples, out double dataY)
    {
        dataY = 0;
        if (samples.Count == 0) return false;
        if (samples.Count == 1 || dataX <= samples[0].X)
        {
            dataY = samples[0].Y;
            return true;
        }

        for (var i = 1; i < samples.Count; i++)
        {
            var left = samples[i - 1];
            var right = samples[i];
            if (dataX <= right.X)
            {
                var span = right.X - left.X;
                if (Math.Abs(span) < 1e-9)
                {
                    dataY = right.Y;
                    return true;
                }

                var t = Math.Clamp((dataX - left.X) / span, 0, 1);
                dataY = left.Y + (right.Y - left.Y) * t;
                return true;
            }
        }

        dataY = samples[^1].Y;
        return true;
    }
    /// <summary>
    /// An exception from the reload callback becomes a status message; the save itself has already
    /// happened and stays.
    /// </summary>
    private void NotifyTrainingSavedSafely()
    {
        try
        {
            OnTrainingSaved?.Invoke();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Saved, but reload failed: {ex.Message}";
        }
    }
    /// <summary>
    /// Startup-threshold lines are handed off before the engineering access check. Otherwise canvas
    /// Y is clamped to the plot and mapped linearly back to an axis value: PlotBottom gives _yMin
    /// and PlotTop gives _yMax.
    /// </summary>
    public void MoveLimitLine(LimitLine line, double newCanvasY)
    {
        if (line.StartupRegister.HasValue)
        {
            MoveStartupThresholdLine(line, newCanvasY);
            return;
        }
        if (!RequireEngineeringTuningAccess("Tune alarm and fault limits"))
            return;
        var clampedY    = Math.Clamp(newCanvasY, PlotTop, PlotBottom);
        var imperial    = _yMin + (PlotBottom - clampedY) / PlotH * (_yMax - _yMin);

        // All limit values are tracked internally in imperial units (engineering standard
        // from the limit registry — °F for temperature, PSI for pressure, rpm for speed).
        // Conversion to display units only happens in DrawLimitLines() and labels.
        // IsMetric must not influence this path.
        var storeValue  = ConvertDisplayToImperial(SelectedVariable, imperial);
        // The same key triple that ResolveLimitValue reads, so this override wins over live and
        // registry values from then on.
        var compositeKey = (SelectedVariable, SelectedCompressorType, line.LimitLineIndex);
        _customLimitValues[compositeKey] = storeValue;
        HasUnsavedChanges = true;

        // Determine whether this is a live-sensor-backed limit or a state-scoped scenario override.
        var liveDef = LimitLineRegistry.GetDef(SelectedVariable, SelectedCompressorType, line.LimitLineIndex);
        // A key lives in either the live-edit set or the scenario-override set, never both, so
        // saving treats it one way only.
        if (liveDef?.AlertId != null)
        {
            MarkLimitOverrideAsLiveRuntimeEdit(compositeKey);
            // Editable runtime threshold — handled below via SetFaultManagerLimit so simulateFaults
            // can see the change without reopening the file.
        }
        else
        {
            _liveRuntimeLimitEditKeys.Remove(compositeKey);
            _scenarioLimitOverrideKeys.Add(compositeKey);
            // Reference-only limit — persist as a scenario-scoped overlay so the edit survives
            // save/reload without leaking into unrelated states or compressor types.
            if (_tableSet != null)
            {
                // Scenario overrides are keyed as "variable|type|index" on the table set and
                // created on first use.
                _tableSet.LimitOverrides ??= new Dictionary<string, double>();
                _tableSet.LimitOverrides[$"{SelectedVariable}|{SelectedCompressorType}|{line.LimitLineIndex}"] = storeValue;
            }
        }

        // If linked to a live FaultManager threshold, also push the new value so simulateFaults
        // uses it immediately — 'live' means live across the full round-trip.
        if (SetFaultManagerLimit != null && liveDef?.AlertId != null)
        {
            // The fault manager is given Celsius when the definition says so: 212 becomes 100.
            var faultManagerValue = liveDef.FaultManagerUsesCelsius ? (storeValue - 32.0) / 1.8 : storeValue;
            SetFaultManagerLimit(SelectedCompressorType, liveDef.AlertId, liveDef.IsAlarmLimit, faultManagerValue);
        }

        var displayUnit = GetDisplayUnit(SelectedVariable);
        var lineType    = line.IsFault ? "Fault" : "Alarm";
        // The label shows the dragged axis value and whether the limit is live or reference-only.
        line.CanvasY = clampedY;
        line.Label   = $"{lineType}  {imperial:F1} {displayUnit}" +
                       (liveDef?.AlertId != null ? "  (live)" : "  (reference)");
    }

    /// <summary>
    /// Moving a key into the live set also removes any scenario-override record for it.
    /// </summary>
    private void MarkLimitOverrideAsLiveRuntimeEdit((string Variable, string CompressorType, int Index) key)
    {
        _liveRuntimeLimitEditKeys.Add(key);
        _scenarioLimitOverrideKeys.Remove(key);
    }
    /// <summary>
    /// Returns the line nearest the pointer vertically within hitRadius, or null when x is outside
    /// the plot. On a tie, the line earlier in LimitLines wins.
    /// </summary>
    public LimitLine? FindLimitLineAt(double x, double y, double hitRadius = 7)
    {
        if (x < PlotLeft || x > PlotRight) return null;
        return LimitLines
            .Where(l => Math.Abs(l.CanvasY - y) <= hitRadius)
            .OrderBy(l => Math.Abs(l.CanvasY - y))
            .FirstOrDefault();
    }
    // Convert a limit value from imperial (engineering storage) to the chart's display unit.
    private double ConvertLimitToDisplayUnits(string variable, double imperialValue) =>
        _chartMetadata.ConvertLimitToDisplayUnits(variable, IsMetric, imperialValue);
    // Convert from the chart's display unit back to imperial (engineering storage).
    // Used when the user ends a limit-line drag: the dragged Y is in display units,
    // but _customLimitValues and FaultManager thresholds always store imperial.
    private double ConvertDisplayToImperial(string variable, double displayValue) =>
        _chartMetadata.ConvertDisplayLimitToImperial(variable, IsMetric, displayValue);
    /// <summary>
    /// An empty unit string means no unit, which callers check through its length before appending
    /// it.
    /// </summary>
    private string GetDisplayUnit(string variable) =>
        _chartMetadata.GetDisplayUnit(variable, IsMetric);
}
