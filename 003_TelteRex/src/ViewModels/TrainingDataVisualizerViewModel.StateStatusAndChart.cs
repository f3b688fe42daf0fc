/*
 * Builds the per-state training-data status list, the data-quality notes and the chart for the
 * selected compressor state and variable. RefreshAllStateStatuses walks five compressor states,
 * counts each table's points and grades it; full tables go through ComputeStateQuality.
 * ComputeStateQuality checks for missing columns, demand span, start and stop speeds, and limit
 * crossings. Thresholds come from a custom override, else the fault manager, else the built-in
 * limit. RefreshChart resets every chart collection, picks time or demand as the x axis, and
 * filters and sorts points that carry the selected variable. It links editable copies back to
 * those points, resolves axis ranges, then draws lines, overlays, quality, anchors and limit lines
 * using the shared _tableSet, _currentPts and axis fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class TrainingDataVisualizerViewModel : ViewModelBase
    {
        // Status
        private void RefreshAllStateStatuses()
        {
            // The list is cleared first so each call rebuilds it from scratch; without this every
            // refresh would append a duplicate set of rows.
            AllStateStatuses.Clear();
            // Each tuple holds the state, its display label, the minimum point count for a full
            // grade, and whether the state is optional. Fault and power loss are optional and need
            // only 3 points.
            var stateOrder = new[]
            {
                (CompressorState.STARTING,           "Starting",   5,  false),
                (CompressorState.RUNNING,            "Running",    10, false),
                (CompressorState.STOPPING,           "Stopping",   5,  false),
                (CompressorState.FAULT,              "Fault",      3,  true),
                (CompressorState.POWER_INTERRUPTING, "Power Loss", 3,  true),
            };

            foreach (var (cs, displayName, minPts, isOptional) in stateOrder)
            {
                // With no table set loaded, or no table for the state, the null chain gives count
                // 0 and origin Unknown, which leads to the "No Data" branch below.
                var table      = _tableSet?.GetTable(cs);
                int count      = table?.DataPoints?.Count ?? 0;
                var origin     = table?.Origin ?? TableOrigin.Unknown;
                double demMin  = 0, demMax = 0, maxTime = 0;
                // RUNNING is demand-based, so only its demand range is measured; the other states
                // only get their largest TimeInState. The unused values stay 0, which hides that
                // part of the limit text later.
                if (count > 0 && table != null)
                {
                    if (cs == CompressorState.RUNNING)
                    {
                        demMin = table.DataPoints.Min(p => p.Demand);
                        demMax = table.DataPoints.Max(p => p.Demand);
                    }
                    else
                    {
                        maxTime = table.DataPoints.Max(p => p.TimeInState);
                    }
                }

                // AutoTuned metadata takes priority over the origin. Unknown origin yields an
                // empty label, which drops the "· origin" suffix from the detail text.
                string originLabel = table?.Metadata.SourceType == "AutoTuned"
                    ? GetResourceString("DshTune_Source", "Auto-tuned")
                    : origin switch
                {
                    TableOrigin.CsvTrained => "Field Log",
                    TableOrigin.Synthetic  => "Engineering Approved",
                    _                       => ""
                };

                string level;
                string detail;
                string limitDetail;
                string qualityNote;
                Color  sbColor;

                // Three grades: no points, fewer than minPts, or enough points for a full quality
                // check. For example, STOPPING with 4 points is below its minimum of 5, so it
                // shows as Incomplete in orange.
                if (count == 0)
                {
                    level       = "No Data";
                    detail      = isOptional ? "Optional - no behavior data" : "No behavior data";
                    limitDetail = isOptional ? $"Need ≥{minPts} pts  (optional)" : $"Need ≥{minPts} pts";
                    qualityNote = "";
                    sbColor     = Color.FromRgb(0x78, 0x78, 0x78);
                }
                else if (count < minPts)
                {
                    level       = "Incomplete";
                    detail      = $"{count} pts  (need ≥{minPts})";
                    // RUNNING with demMax above 0 shows its demand span. Otherwise the time span
                    // shows if maxTime is above 0; a largest TimeInState of 42.6 gives "t = 0..43
                    // s". A RUNNING table whose demands are all 0 gets an empty string.
                    limitDetail = cs == CompressorState.RUNNING && demMax > 0
                        ? $"Demand {demMin:F0}..{demMax:F0} %"
                        : maxTime > 0 ? $"t = 0..{maxTime:F0} s" : "";
                    qualityNote = "";
                    sbColor     = Color.FromRgb(0xFF, 0x98, 0x00);
                }
                else
                {
                    detail      = originLabel.Length > 0 ? $"{count} pts · {originLabel}" : $"{count} pts";
                    limitDetail = cs == CompressorState.RUNNING && demMax > 0
                        ? $"Demand {demMin:F0}..{demMax:F0} %"
                        : maxTime > 0 ? $"t = 0..{maxTime:F0} s" : "";
                    // The null-forgiving operator holds because count can only be above 0 when a
                    // table was found.
                    qualityNote = ComputeStateQuality(cs, table!);
                    // The grade is read from the note text. An empty note means Good. Any note
                    // containing "Fault limit" means Fault Data, even if other warnings are
                    // present. Any other note means Check. Changing that wording in
                    // ComputeStateQuality would break this match.
                    if (string.IsNullOrEmpty(qualityNote))
                    {
                        level   = "Good";
                        sbColor = Color.FromRgb(0x4C, 0xAF, 0x50);
                    }
                    else if (qualityNote.Contains("Fault limit"))
                    {
                        level   = "Fault Data";
                        sbColor = Color.FromRgb(0xE5, 0x39, 0x35);
                    }
                    else
                    {
                        level   = "Check";
                        sbColor = Color.FromRgb(0xFF, 0xA0, 0x00);
                    }
                }

                AllStateStatuses.Add(new StateStatusItem
                {
                    StateName   = cs.ToString(),
                    DisplayName = displayName,
                    DataPoints  = count,
                    MinimumPoints = minPts,
                    Origin      = originLabel,
                    Level       = level,
                    Detail      = detail,
                    LimitDetail = limitDetail,
                    QualityNote = qualityNote,
                    IsOptional  = isOptional,
                    DemandMin   = demMin,
                    DemandMax   = demMax,
                    StatusBrush = new SolidColorBrush(sbColor)
                });
            }

            // The overall status and brush are raised only after the list is fully rebuilt, so
            // bindings read the complete set.
            OnPropertyChanged(nameof(OverallTrainingStatus));
            OnPropertyChanged(nameof(OverallTrainingBrush));
        }

        // Data quality
        private string ComputeStateQuality(CompressorState state, StateSimulationTable table)
        {
            // One line is collected per issue and joined with newlines; an empty result means the
            // state passed every check.
            var issues = new List<string>();
            var pts    = table.DataPoints;
            // The missing-column check applies to every state, not just those with specific checks
            // below.
            var missingVars = GetMissingVariables(table);
            if (missingVars.Count > 0)
                issues.Add("⚠  Missing behavior points: " + FormatVariableList(missingVars));

            if (state == CompressorState.RUNNING)
            {
                double minD = pts.Min(p => p.Demand);
                double maxD = pts.Max(p => p.Demand);
                // Example: demands ranging 30..60 span 30, which is under 40, so a limited-range
                // warning is added.
                if (maxD - minD < 40)
                    issues.Add($"⚠  Limited demand range: {minD:F0}..{maxD:F0} %  (need ≥40 % span)");
            }

            if (state == CompressorState.STARTING)
            {
                // Only points carrying ActualSpeedRPM are considered; if none do, the speed check
                // is skipped rather than reported.
                var pointsWithSpeed = pts.Where(p => p.Values.ContainsKey("ActualSpeedRPM")).ToList();
                if (pointsWithSpeed.Count > 0)
                {
                    double maxSpeed = pointsWithSpeed.Max(p => p.Values["ActualSpeedRPM"]);
                    // Compressor type "VT" expects 10000 RPM and any other type expects 15000.
                    double runRef   = SelectedCompressorType == "VT" ? 10000 : 15000;
                    if (maxSpeed < runRef)
                        issues.Add($"⚠  Speed not reaching running RPM: max {maxSpeed:F0}  (need ≥{runRef:F0})");
                }
            }

            if (state == CompressorState.STOPPING)
            {
                var pointsWithSpeed = pts.Where(p => p.Values.ContainsKey("ActualSpeedRPM")).ToList();
                if (pointsWithSpeed.Count > 0)
                {
                    // The three latest points by TimeInState are averaged, or fewer if fewer
                    // exist. Speeds of 1200, 900 and 600 average 900, which stays under 1000, so
                    // no warning is added.
                    double finalSpeed = pointsWithSpeed.OrderByDescending(p => p.TimeInState).Take(3)
                                            .Average(p => p.Values["ActualSpeedRPM"]);
                    if (finalSpeed > 1000)
                        issues.Add($"⚠  Speed not reaching zero at end of sequence: {finalSpeed:F0} RPM  (expect <1000)");
                }
            }

            // Limit crossings are checked only for RUNNING and STARTING.
            if (state == CompressorState.RUNNING || state == CompressorState.STARTING)
            {
                var varsToCheck = new[] {
                    "SuctionPressure", "DischargePressure", "DischargeTemperature",
                    "SuctionSuperheat", "DischargeSuperheat", "BearingTemperature",
                    "MotorTemperature", "InverterTemperature", "ActualPowerKW", "Amps" };
                // Violations go into three groups so that each group becomes a single combined
                // message line.
                var faultIssues = new List<string>();
                var alarmIssues = new List<string>();
                var superheatIssues = new List<string>();
                foreach (var varName in varsToCheck)
                {
                    var limits = LimitLineRegistry.GetLimits(varName, SelectedCompressorType);
                    // A variable is skipped when there are no limits for it on this compressor
                    // type, or when no point yields a value for it.
                    if (limits.Count == 0) continue;
                    var allValues = GetQualityCheckValues(pts, varName);
                    if (allValues.Count == 0) continue;

                    // The limit index li is part of the override key, so each limit of a variable
                    // can be overridden on its own.
                    for (int li = 0; li < limits.Count; li++)
                    {
                        var limit = limits[li];

                        // A custom override wins, then the fault manager's
                        // limit, then the built-in limit value.
                        double threshold;
                        if (_customLimitValues.TryGetValue((varName, SelectedCompressorType, li), out var customVal))
                        {
                            threshold = customVal;
                        }
                        else if (limit.AlertId != null && GetFaultManagerLimit != null)
                        {
                            var fmVal = GetFaultManagerLimit(
                                SelectedCompressorType, limit.AlertId, limit.IsAlarmLimit);
                            // When flagged, a fault manager value in Celsius is converted to
                            // Fahrenheit, so 100 becomes 212. A null fault manager value falls
                            // back to the built-in limit.
                            threshold = fmVal is not null
                                ? (limit.FaultManagerUsesCelsius ? fmVal.Value * 1.8 + 32.0 : fmVal.Value)
                                : limit.Value;
                        }
                        else
                        {
                            threshold = limit.Value;
                        }

                        // Rising limits count values strictly above the threshold and falling
                        // limits count values strictly below it, so a value equal to the threshold
                        // is not counted.
                        int countOver = limit.Direction == ThresholdDirection.Rising
                            ? allValues.Count(v => v > threshold)
                            : allValues.Count(v => v < threshold);

                        if (countOver > 0)
                        {
                            string displayName = GetQualityCheckDisplayName(varName);
                            string comparison = limit.Direction == ThresholdDirection.Rising ? ">" : "<";
                            // Produces text such as "DischargeTemp >230 (4 pts)"; the threshold is
                            // rounded to whole units.
                            string explanation = $"{displayName} {comparison}{threshold:F0} ({countOver} pts)";

                            // In RUNNING, superheat crossings go to their own group whatever the
                            // limit type. In STARTING they are sorted into fault or alarm like
                            // other variables.
                            if (state == CompressorState.RUNNING &&
                                (varName == "SuctionSuperheat" || varName == "DischargeSuperheat"))
                            {
                                superheatIssues.Add(explanation);
                            }
                            else if (limit.Type == LimitLineType.Fault)
                                faultIssues.Add(explanation);
                            else
                                alarmIssues.Add(explanation);
                        }
                    }
                }
                if (superheatIssues.Count > 0)
                    issues.Add("⚠  Running-state superheat limit reached: " + string.Join(", ", superheatIssues));
                // This "Fault limit" wording is the text RefreshAllStateStatuses matches to grade
                // a state as Fault Data.
                if (faultIssues.Count > 0)
                    issues.Add("⚠  Fault limit in behavior data: " + string.Join(", ", faultIssues));
                if (alarmIssues.Count > 0)
                    issues.Add("⚠  Alarm limit in behavior data: " + string.Join(", ", alarmIssues));
            }

            return string.Join("\n", issues);
        }

        /// <summary>
        /// Extract values from behavior data for quality checking, handling
        /// both current key names and alias keys.
        /// </summary>
        private List<double> GetQualityCheckValues(IReadOnlyList<StateDataPoint> points, string variableName)
        {
            // Superheat values come from TryGetDerivedSuperheatValue for each point; points where
            // it returns false are dropped, not counted as zero.
            if (variableName == "SuctionSuperheat" || variableName == "DischargeSuperheat")
            {
                return points
                    .Select(p => TryGetDerivedSuperheatValue(p, variableName, out double value) ? (double?)value : null)
                    .Where(v => v.HasValue)
                    .Select(v => v!.Value)
                    .ToList();
            }

            // Aliases are tried in order and the first alias that yields any values wins; values
            // under later aliases are not merged in.
            foreach (var alias in GetQualityCheckAliases(variableName))
            {
                var values = points
                    .Where(p => p.Values.ContainsKey(alias))
                    .Select(p => p.Values[alias])
                    .ToList();
                if (values.Count > 0)
                    return values;
            }

            // An empty list makes ComputeStateQuality skip the variable.
            return new List<double>();
        }

        private static IReadOnlyList<string> GetQualityCheckAliases(string variableName)
        {
            // Each alias list starts with the variable's own name, so the current key is tried
            // before the older key.
            return variableName switch
            {
                "SuctionSuperheat" => new[] { "SuctionSuperheat", "SSH" },
                "DischargeSuperheat" => new[] { "DischargeSuperheat", "DSH" },
                "ActualPowerKW" => new[] { "ActualPowerKW", "ActualPower_kW" },
                "Amps" => new[] { "Amps", "ActualCurrent_A" },
                "MainVoltage" => new[] { "MainVoltage", "MainsVoltage_V" },
                _ => new[] { variableName }
            };
        }

        private static string GetQualityCheckDisplayName(string variableName)
        {
            // Shortens names for compact messages: "InverterTemperature" becomes "InvTemp" and
            // "ActualPowerKW" becomes "PowerKW".
            return variableName switch
            {
                "SuctionSuperheat" => "Suction SH",
                "DischargeSuperheat" => "Discharge SH",
                _ => variableName.Replace("Temperature", "Temp")
                    .Replace("Pressure", "Press")
                    .Replace("Inverter", "Inv")
                    .Replace("Actual", "")
            };
        }

        private List<string> GetMissingVariables(StateSimulationTable? table)
        {
            // With no table or no points, every variable option is reported as missing.
            if (table?.DataPoints == null || table.DataPoints.Count == 0)
                return VariableOptions.Select(v => v.Name).ToList();

            // A column counts as missing when no data point sets it.
            return VariableOptions
                .Where(v => !table.DataPoints.Any(p => p.Values.ContainsKey(v.Name)))
                .Select(v => v.Name)
                .ToList();
        }

        private static string FormatVariableList(IReadOnlyList<string> variableNames)
        {
            if (variableNames.Count <= 3)
                return string.Join(", ", variableNames);
            // Example: five names give "A, B, C +2 more".
            return $"{string.Join(", ", variableNames.Take(3))} +{variableNames.Count - 3} more";
        }

        private void RefreshVariableStatuses()
        {
            StateSimulationTable? table = null;
            // SelectedState is parsed from its string. An unparsable name, no table set, or no
            // table for the state leaves table null, so every variable is marked as having no
            // data.
            if (_tableSet != null && Enum.TryParse(SelectedState, out CompressorState cs))
                _tableSet.Tables.TryGetValue(cs, out table);

            // HasData is set on every variable option, so earlier flags from another state are
            // overwritten.
            foreach (var v in VariableOptions)
                v.HasData = table != null &&
                            table.DataPoints.Any(p => p.Values.ContainsKey(v.Name));
        }

        // ── Chart building ────────────────────────────────────────────────────
        private void RefreshChart()
        {
            // Everything is reset first so overlays from the previous state or variable don't
            // linger. Point collections are replaced with new instances rather than cleared.
            ClearChartHover();
            RefreshElectricalComparison();
            DataPoints.Clear();
            GridLines.Clear();
            XAxisLabels.Clear();
            YAxisLabels.Clear();
            SuperheatTemperatureLimitCurves.Clear();
            SuperheatTemperatureLimitMarkers.Clear();
            EditablePoints.Clear();
            LinePoints                   = new System.Windows.Media.PointCollection();
            SyntheticLinePoints          = new System.Windows.Media.PointCollection();
            ActualSpeedLinePoints        = new System.Windows.Media.PointCollection();
            SurgeLinePoints              = new System.Windows.Media.PointCollection();
            ChokeLinePoints              = new System.Windows.Media.PointCollection();
            ActualPowerLinePoints        = new System.Windows.Media.PointCollection();
            RequestedPowerLinePoints     = new System.Windows.Media.PointCollection();
            AnchorSplinePoints           = new System.Windows.Media.PointCollection();

            // For an invalid state name, the chart is marked No Data, the current points and
            // time-based flag are reset, and the method returns before any axis work.
            if (!Enum.TryParse(SelectedState, out CompressorState cs))
            { SetQuality("No Data", Colors.Gray); DataSummary = "Select a valid state."; _currentPts = new List<StateDataPoint>(); _currentTimeBased = false; OnPropertyChanged(nameof(IsTimeBasedState)); return; }

            // Time-based states plot TimeInState on x; the others plot Demand.
            bool timeBased      = IsStateTimeBased(cs);
            _currentTimeBased   = timeBased;
            XAxisLabel          = timeBased ? "Time in State (s)" : "Demand (%)";
            YAxisLabel          = GetVariableLabel(SelectedVariable);

            var table = _tableSet?.GetTable(cs);

            // Only points with a value for the selected variable are kept, sorted by x so the line
            // is drawn left to right.
            var pts = (table?.DataPoints ?? new List<StateDataPoint>())
                      .Where(p => p.Values.ContainsKey(SelectedVariable))
                      .OrderBy(p => timeBased ? p.TimeInState : p.Demand)
                      .ToList();

            bool hasData = pts.Count > 0;
            _currentPts  = pts;

            if (hasData)
                foreach (var p in pts)
                {
                    // Each editable row keeps a reference to its source point and shows the value
                    // in display units.
                    var editable = new EditableDataPoint
                    {
                        XLabel = timeBased ? $"{p.TimeInState:F1} s" : $"{p.Demand:F1} %",
                        Demand = p.Demand,
                        TimeInState = p.TimeInState,
                        YValue = ConvertForDisplay(SelectedVariable, p.Values[SelectedVariable]),
                        Source = p,
                        VariableName = SelectedVariable
                    };
                    // The handler captures p, so an edited YValue is converted back from display
                    // units and written into that same source point. It then marks unsaved changes
                    // and refreshes the electrical comparison.
                    editable.PropertyChanged += (_, args) =>
                    {
                        if (args.PropertyName != nameof(EditableDataPoint.YValue)) return;
                        p.Values[editable.VariableName] =
                            ConvertFromDisplay(editable.VariableName, editable.YValue);
                        HasUnsavedChanges = true;
                        RefreshElectricalComparison();
                    };
                    EditablePoints.Add(editable);
                }

            // Axis ranges
            if (timeBased)
            {
                // The time axis runs from 0 to the state duration, at least 1 s; the demand axis
                // is fixed at 5..100.
                _xMin = 0;
                _xMax = Math.Max(StateDurationSeconds, 1);
            }
            else { _xMin = 5; _xMax = 100; }

            if (YAxisAutoScale)
            {
                // The auto range is copied into the override fields, so switching to manual
                // scaling starts from the last auto range.
                ResolveSharedAutoYAxisRange(pts, out _yMin, out _yMax);
                _yAxisMaxOverride = _yMax;
                _yAxisMinOverride = _yMin;
                OnPropertyChanged(nameof(YAxisMaxOverride));
                OnPropertyChanged(nameof(YAxisMinOverride));
            }
            else
            {
                _yMin = _yAxisMinOverride;
                // A manual maximum that is not above the minimum is replaced by minimum + 1, so 50
                // and 40 become 50..51.
                _yMax = _yAxisMaxOverride > _yAxisMinOverride
                    ? _yAxisMaxOverride
                    : _yAxisMinOverride + 1;
            }
            // The y range may be widened for anchor seed values. Then both ranges are guarded
            // against zero or negative width before coordinates are mapped.
            ExpandAutoYAxisToIncludeAnchorSeedValues(cs, table, hasData);
            if (_xMax <= _xMin) _xMax = _xMin + 1;
            if (_yMax <= _yMin) _yMax = _yMin + 1;

            // With no data outside anchor editing, only the grid and limit lines are drawn, and
            // the method returns before the overlays, quality and anchors.
            if (!hasData && !AnchorEditMode)
            {
                SetQuality("No Data", Color.FromRgb(0xDC, 0x35, 0x45));
                DataSummary = _tableSet == null
                    ? "No behavior model file - enable anchor editing to create engineering-approved data."
                    : "No data for this state - enable anchor editing to create engineering-approved data.";
                _currentPts = new List<StateDataPoint>();
                BuildGridAndLabels();
                RefreshLimitLines();
                OnPropertyChanged(nameof(IsTimeBasedState));
                return;
            }

            // These steps run after the axis ranges are final.
            LoadNeighborValues();
            BuildGridAndLabels();
            RefreshElectricalComparison();
            UpdateTransitionMarkers();
            LoadFaultEvents();
            LoadStatusEvents();

            if (hasData)
            {
                var linePts = new System.Windows.Media.PointCollection();
                foreach (var p in pts)
                {
                    double xV    = timeBased ? p.TimeInState : p.Demand;
                    double yV    = ConvertForDisplay(SelectedVariable, p.Values[SelectedVariable]);
                    // Cx and Cy map data values to chart coordinates. The marker is stored 5 units
                    // up and left of the mapped point, while DataX and DataY keep the unmapped
                    // values.
                    double svgX  = Cx(xV);
                    double svgY  = Cy(yV);
                    linePts.Add(new System.Windows.Point(svgX, svgY));

                    DataPoints.Add(new ChartDataPoint
                    {
                        X = svgX - 5, Y = svgY - 5,
                        DataX = xV, DataY = yV,
                        Tooltip = $"{(timeBased ? "t" : "D")}={xV:F1}   {SelectedVariable} = {yV:F2}"
                    });
                }
                LinePoints = linePts;
                // Speed, surge, choke and power series share the x axis of the main line.
                BuildComparisonOverlay(pts, timeBased, "ActualSpeedRPM", out var speed);
                BuildComparisonOverlay(pts, timeBased, "SurgeSpeed", out var surge);
                BuildComparisonOverlay(pts, timeBased, "ChokeSpeed", out var choke);
                BuildComparisonOverlay(pts, timeBased, "ActualPowerKW", out var actualPower);
                BuildComparisonOverlay(pts, timeBased, "RequestedPower", out var requestedPower);
                ActualSpeedLinePoints = speed;
                SurgeLinePoints = surge;
                ChokeLinePoints = choke;
                ActualPowerLinePoints = actualPower;
                RequestedPowerLinePoints = requestedPower;
                RefreshSuperheatTemperatureProjection(pts, timeBased);
            }

            if (ShowSyntheticComparison)
                BuildSyntheticLine(cs, timeBased);

            // Points are assessed only when data exists. Without data this point is reached only
            // in anchor editing, shown as Engineering Approval Mode.
            if (hasData) AssessQuality(pts, cs, timeBased);
            else SetQuality("Engineering Approval Mode", Color.FromRgb(0x1E, 0x88, 0xE5));

            // A Good grade is replaced by a missing-column label when the table lacks some
            // variables; two missing columns give "Missing: 2 points".
            if (DataQuality == "Good" && table != null)
            {
                var missingVars = GetMissingVariables(table);
                if (missingVars.Count > 0)
                {
                    string missingLabel = missingVars.Count == 1
                        ? "Missing: " + missingVars[0]
                        : $"Missing: {missingVars.Count} points";
                    SetQuality(missingLabel, Color.FromRgb(0xFF, 0x98, 0x00));
                }
            }

            // Without data the summary falls back to a demand range of 0..100.
            double dMin = hasData ? pts.Min(p => p.Demand) : 0;
            double dMax = hasData ? pts.Max(p => p.Demand) : 100;
            DataSummary = hasData
                ? timeBased
                    ? $"{pts.Count} pts  ·  t = 0..{StateDurationSeconds:F0} s  ·  Demand = {dMin:F0}..{dMax:F0} %"
                    : $"{pts.Count} pts  ·  Demand = {dMin:F0}..{dMax:F0} %"
                : timeBased
                    ? $"No data  ·  Engineering approval mode  ·  t = 0..{StateDurationSeconds:F0} s"
                    : $"No data  ·  Engineering approval mode  ·  Demand = 0..100 %";

            OnPropertyChanged(nameof(IsTimeBasedState));

            // In anchor mode, existing anchors are reprojected when the preserve flag is set, and
            // re-created otherwise. The flag is then cleared, so it applies to one refresh only.
            if (AnchorEditMode)
            {
                if (_preserveAnchorsOnRefresh)
                    ReprojectAnchors();
                else
                    InitAnchors();
                _preserveAnchorsOnRefresh = false;
            }

            // Limit lines are refreshed last, after the axis ranges and all series are in place.
            RefreshLimitLines();
        }
    }
}
