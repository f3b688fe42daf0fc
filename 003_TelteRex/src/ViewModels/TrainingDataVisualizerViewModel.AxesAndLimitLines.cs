/*
 * Works out the chart's Y-axis range, draws the alert limit lines and the superheat boundary
 * overlays, rates the quality of the data, and saves or discards behavior-table edits for the
 * training-data visualizer. Limit values come first from the user-edited _customLimitValues map,
 * then from the FaultManager through the Get/SetFaultManagerLimit delegates, then from
 * LimitLineRegistry defaults. Temperature limits move between Fahrenheit for display and Celsius
 * for the FaultManager wherever the definition says so. The canvas mapping in Cx and Cy reads the
 * _xMin/_xMax and _yMin/_yMax fields, so the axis range must be resolved before limit lines or
 * projections are rebuilt. On save, the custom limits are flattened into pipe-joined keys on the
 * table set and written out with the table data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    /// <summary>
    /// ViewModel for the Training Data Visualizer.
    /// </summary>
    public partial class TrainingDataVisualizerViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns the X positions where the engineering curve is sampled. Demand-based tables use
        /// fixed demand percentages. Time-based tables use 0 %, 30 %, 65 % and 100 % of the longest
        /// TimeInState, so a 20 s table gives 0, 6, 13 and 20.
        /// </summary>
        private static IReadOnlyList<double> GetEngineeringCurveSamplePositions(StateSimulationTable table)
        {
            if (table.LookupMode == LookupMode.DemandBasedInterpolation)
            {
                return new[] { 5.0, 50.0, 100.0 };
            }

            // An empty table gives a duration of 0, and the floor below then lifts it to 1 s,
            // which yields 0, 0.3, 0.65 and 1.
            var durationSeconds = table.DataPoints.Count > 0
                ? table.DataPoints.Max(point => point.TimeInState)
                : 0.0;
            durationSeconds = Math.Max(durationSeconds, 1.0);

            return new[]
            {
                0.0,
                durationSeconds * 0.30,
                durationSeconds * 0.65,
                durationSeconds
            };
        }

        /// <summary>
        /// Computes a padded and rounded Y range from the display values. NaN and infinite values
        /// are dropped first, and with nothing left the range falls back to 0..1. For example, [-3,
        /// -1] with a ratio of 0.1 gives a range of 2 and padding of 0.2 on each side, so the
        /// bounds round to -3.5 and -0.5 in 0.5 steps.
        /// </summary>
        private static void ResolvePaddedYAxisRange(
            IReadOnlyList<double> values,
            double paddingRatio,
            out double yMin,
            out double yMax)
        {
            var finiteValues = values.Where(IsFinite).ToList();
            if (finiteValues.Count == 0)
            {
                yMin = 0.0;
                yMax = 1.0;
                return;
            }

            var rawMin = finiteValues.Min();
            var rawMax = finiteValues.Max();
            // The range is at least 10 % of the larger magnitude, so near-constant data such as
            // [100, 100] still gets a span of 10 rather than 0. The next line then forces it to at
            // least 1.
            var rawRange = Math.Max(
                rawMax - rawMin,
                Math.Max(Math.Abs(rawMax), Math.Abs(rawMin)) * 0.10);
            rawRange = Math.Max(rawRange, 1.0);

            // Positive bounds are padded in proportion to their own size. Zero or negative bounds
            // are padded in proportion to the range, so a value of zero still gets some padding.
            var lowerPadding = rawMin > 0.0
                ? Math.Abs(rawMin) * paddingRatio
                : rawRange * paddingRatio;
            var upperPadding = rawMax > 0.0
                ? Math.Abs(rawMax) * paddingRatio
                : rawRange * paddingRatio;

            // Non-negative data whose minimum is small next to the maximum is anchored at zero.
            // For example, [0.5, 400] meets the test because 0.5 ≤ max(1, 8), so yMin becomes
            // exactly 0.
            var scaleOrZeroFloor = rawMin >= 0.0
                && rawMin <= Math.Max(1.0, Math.Abs(rawMax) * 0.02);
            yMin = scaleOrZeroFloor ? 0.0 : RoundAxisDown(rawMin - lowerPadding);
            yMax = RoundAxisUp(rawMax + upperPadding);
            // Keeps the range non-empty after rounding, so that the later division by (_yMax -
            // _yMin) in Cy has a positive span.
            if (yMax <= yMin)
            {
                yMax = yMin + Math.Max(1.0, rawRange);
            }
        }

        /// <summary>
        /// Gathers every display value of the selected variable and its overlay partners across the
        /// shared point set. The Y axis then fits all of the plotted series and stays the same when
        /// the user switches state.
        /// </summary>
        private List<double> CollectSharedYAxisValues(IReadOnlyList<StateDataPoint> currentPoints)
        {
            var values = new List<double>();
            var overlayVariables = GetVisibleOverlayVariables();

            foreach (var point in EnumerateSharedYAxisPoints(currentPoints))
            {
                AddDisplayValue(values, point, SelectedVariable);
                foreach (var overlayVariable in overlayVariables)
                {
                    AddDisplayValue(values, point, overlayVariable);
                }
            }

            return values;
        }

        private List<StateDataPoint> CollectSharedYAxisProjectionPoints(
            IReadOnlyList<StateDataPoint> currentPoints)
        {
            return EnumerateSharedYAxisPoints(currentPoints).ToList();
        }

        /// <summary>
        /// Yields points lazily. With a loaded table set it walks every state listed in
        /// StateOptions and skips names that don't parse as CompressorState and tables without
        /// data. Without a table set it only echoes the points passed in.
        /// </summary>
        private IEnumerable<StateDataPoint> EnumerateSharedYAxisPoints(
            IReadOnlyList<StateDataPoint> currentPoints)
        {
            if (_tableSet?.Tables.Count > 0)
            {
                foreach (var stateName in StateOptions)
                {
                    if (Enum.TryParse<CompressorState>(stateName, out var state))
                    {
                        var table = _tableSet.GetTable(state);
                        if (table?.DataPoints == null) continue;
                        foreach (var point in table.DataPoints)
                        {
                            yield return point;
                        }
                    }
                }
            }
            else
            {
                foreach (var point in currentPoints)
                {
                    yield return point;
                }
            }
        }

        /// <summary>
        /// Skips points that lack the variable. Values are converted to display units before the
        /// finiteness check, so a conversion that produces NaN never reaches the range calculation.
        /// </summary>
        private void AddDisplayValue(List<double> values, StateDataPoint point, string variableName)
        {
            if (!point.Values.TryGetValue(variableName, out var rawValue)) return;

            var displayValue = ConvertForDisplay(variableName, rawValue);
            if (IsFinite(displayValue)) values.Add(displayValue);
        }

        /// <summary>
        /// Maps the selected variable to the series drawn alongside it. Speed pairs with its surge
        /// and choke speeds, and actual power pairs with requested power, in both directions. Any
        /// other variable has no overlay.
        /// </summary>
        private IReadOnlyList<string> GetVisibleOverlayVariables()
        {
            return SelectedVariable switch
            {
                "ActualSpeedRPM" => new[] { "SurgeSpeed", "ChokeSpeed" },
                "SurgeSpeed" or "ChokeSpeed" => new[] { "ActualSpeedRPM" },
                "ActualPowerKW" => new[] { "RequestedPower" },
                "RequestedPower" => new[] { "ActualPowerKW" },
                _ => Array.Empty<string>()
            };
        }

        /// <summary>
        /// Checks run in order and the first match sets the label. STOPPING and STARTING are
        /// checked only for time-based speed charts, against 500 and 5000 RPM thresholds on the
        /// last and peak samples. The RUNNING check applies only to demand-based data. Anything
        /// else is rated Good.
        /// </summary>
        private void AssessQuality(List<StateDataPoint> pts, CompressorState state, bool timeBased)
        {
            if (state == CompressorState.STOPPING && timeBased && SelectedVariable == "ActualSpeedRPM"
                && pts.Last().Values["ActualSpeedRPM"] > 500)
            {
                SetQuality("Incomplete – speed not reaching zero", Color.FromRgb(255, 152, 0));
                return;
            }

            if (state == CompressorState.STARTING && timeBased && SelectedVariable == "ActualSpeedRPM"
                && pts.Max(p => p.Values["ActualSpeedRPM"]) < 5000)
            {
                SetQuality("Incomplete – speed too low", Color.FromRgb(255, 152, 0));
                return;
            }

            if (state == CompressorState.RUNNING && !timeBased)
            {
                // A demand-based running table needs a demand range of at least 40 %.
                var demandSpan = pts.Max(p => p.Demand) - pts.Min(p => p.Demand);
                // For example, demands spanning 30 %..60 % give a span of 30, which is below 40,
                // so the table is flagged as having limited coverage.
                if (demandSpan < 40)
                {
                    SetQuality("Limited demand coverage", Color.FromRgb(255, 152, 0));
                    return;
                }
            }

            SetQuality("Good", Color.FromRgb(76, 175, 80));
        }

        /// <summary>
        /// Push engineering-tuning alert limit overrides into the live FaultManager.
        /// <para>
        /// When a BehaviorTable scenario applicator is attached, it is used instead. Otherwise
        /// only a genuinely edited limit (an entry in <see cref="_customLimitValues"/>) is
        /// pushed; the factory defaults behind every other line are left to FaultManager's own
        /// defaults.
        /// </para>
        /// </summary>
        public void PushLimitOverridesToFaultManager(bool force = false)
        {
            // The force flag bypasses the ApplyBehaviorTableLimitOverrides toggle, so a caller can
            // push even when automatic pushing is turned off.
            if (!force && !ApplyBehaviorTableLimitOverrides) return;

            if (ApplyBehaviorTableScenarioLimitOverrides != null)
            {
                // When a scenario applicator is attached it does all of the work, and the chart is
                // redrawn so that the new values show up in the limit labels.
                ApplyBehaviorTableScenarioLimitOverrides();
                RefreshChart();
                return;
            }

            if (SetFaultManagerLimit == null || _customLimitValues.Count == 0) return;

            // Each key is a (variable, compressorType, index) tuple, and index is the limit's
            // position in the registry list for that variable and type. Entries without an AlertId
            // are display-only references and are not sent.
            foreach (var kvp in _customLimitValues)
            {
                var parts = kvp.Key;
                var def = LimitLineRegistry.GetDef(parts.variable, parts.compressorType, parts.index);
                if (def?.AlertId == null) continue;

                // Display values are in Fahrenheit. Limits the FaultManager keeps in Celsius are
                // converted, so 212 °F is sent as 100 °C.
                var valueForFaultManager = def.FaultManagerUsesCelsius
                    ? (kvp.Value - 32.0) / 1.8
                    : kvp.Value;
                SetFaultManagerLimit(
                    parts.compressorType,
                    def.AlertId,
                    def.IsAlarmLimit,
                    valueForFaultManager);
                // Tags the key so that RefreshLimitLines labels the line "(live)" and SaveChanges
                // pushes it again before saving.
                MarkLimitOverrideAsLiveRuntimeEdit(parts);
                Console.WriteLine(
                    $"[Visualizer] Pushed limit override to FaultManager: " +
                    $"{parts.variable}/{parts.compressorType}[{parts.index}] = " +
                    $"{valueForFaultManager:F2} (AlertId={def.AlertId})");
            }
        }

        /// <summary>
        /// Replays overrides loaded from the table set into the FaultManager, but only for the
        /// selected compressor type, compared without regard to case. Keys must have the form
        /// variable|type|index with an integer index, and any other entry is skipped.
        /// </summary>
        private void ApplyLoadedSelectedLimitOverridesToFaultManager()
        {
            if (SetFaultManagerLimit == null || _tableSet?.LimitOverrides == null) return;

            foreach (var pair in _tableSet.LimitOverrides)
            {
                var parts = pair.Key.Split('|');
                if (parts.Length != 3 ||
                    !string.Equals(parts[1], SelectedCompressorType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!int.TryParse(parts[2], out var index)) continue;
                var def = LimitLineRegistry.GetDef(parts[0], parts[1], index);
                if (def?.AlertId == null) continue;

                var valueForFaultManager = def.FaultManagerUsesCelsius
                    ? (pair.Value - 32.0) / 1.8
                    : pair.Value;
                SetFaultManagerLimit(parts[1], def.AlertId, def.IsAlarmLimit, valueForFaultManager);
                // Only the FaultManager and the live-edit set are updated here. _customLimitValues
                // is not changed, so the loaded override reaches the chart only through the
                // FaultManager value.
                MarkLimitOverrideAsLiveRuntimeEdit((parts[0], parts[1], index));
            }
        }

        /// <summary>
        /// Apply a limit update that originated outside the visualizer (e.g. from the
        /// Compliance Dashboard's number pickers). The visualizer keeps its own _customLimitValues
        /// snapshot and overlay in sync without writing back to FaultManager (the caller already
        /// updated it).
        /// </summary>
        public void ApplyExternalLimitUpdate(string alertId, bool isAlarmLimit, double fmValue)
        {
            var match = LimitLineRegistry.FindByAlertId(alertId, isAlarmLimit);
            if (!match.HasValue) return;

            var (variable, compressorType, index) = match.Value;
            var def = LimitLineRegistry.GetDef(variable, compressorType, index);
            if (def == null) return;

            // The inverse of the push conversion: a Celsius value from the FaultManager becomes
            // Fahrenheit for display, so 100 becomes 212.
            var displayValue = def.FaultManagerUsesCelsius
                ? fmValue * 1.8 + 32.0
                : fmValue;

            var key = (variable, compressorType, index);
            _customLimitValues[key] = displayValue;
            MarkLimitOverrideAsLiveRuntimeEdit(key);
            Console.WriteLine(
                $"[Visualizer] External limit update: {variable}/{compressorType}[{index}] = " +
                $"{displayValue:F2} (AlertId={alertId})");

            // Redraws only when the updated limit belongs to the chart on screen. Other selections
            // pick up the new value on their next refresh.
            if (_selectedCompressorType == compressorType && _selectedVariable == variable)
                RefreshChart();
        }

        [RelayCommand]
        private void SaveChanges()
        {
            // Nothing is written without engineering-tuning access.
            if (!RequireEngineeringTuningAccess("Save behavior curve changes"))
            {
                return;
            }

            try
            {
                // The state comes from parsing the SelectedState string. An unparsable name, or a
                // state with no table, leaves the method without saving.
                if (_tableSet == null || !Enum.TryParse<CompressorState>(SelectedState, out var state)) return;
                var table = _tableSet.GetTable(state);
                if (table == null) return;

                // If user edited anchor points, resample the 50 points from anchors
                if (_hasEditedAnchors && _splineSegments.Count > 0)
                {
                    // The anchor path returns at once, so the raw-point write-back, the limit push
                    // and the file save below don't run here.
                    ApplySyntheticToTraining();  // Resamples 50 points from edited anchors
                    return;
                }

                // Fallback: save raw edits from editable points
                foreach (var pt in EditablePoints)
                {
                    if (pt.Source != null)
                    {
                        // Editable points hold display-unit values, so they are converted back to
                        // stored units before being written into the source point.
                        pt.Source.Values[pt.VariableName] = ConvertFromDisplay(pt.VariableName, pt.YValue);
                    }
                }

                // Recomputes saturation temperatures and superheat for the active state's table
                // only, so derived values match the edited pressures and temperatures before the
                // file is written.
                this.SyncDerivedThermodynamicValues(table.DataPoints);

                // Push live-edited limits to FaultManager before saving.
                if (SetFaultManagerLimit != null)
                {
                    // Only limits tagged as live runtime edits are pushed here. Custom values
                    // without that tag are saved to the file but not applied to the FaultManager.
                    foreach (var kvp in _customLimitValues.Where(kvp => _liveRuntimeLimitEditKeys.Contains(kvp.Key)))
                    {
                        var parts = kvp.Key;
                        var def = LimitLineRegistry.GetDef(parts.variable, parts.compressorType, parts.index);
                        if (def?.AlertId == null) continue;

                        var valueForFaultManager = def.FaultManagerUsesCelsius
                            ? (kvp.Value - 32.0) / 1.8
                            : kvp.Value;
                        SetFaultManagerLimit(
                            parts.compressorType,
                            def.AlertId,
                            def.IsAlarmLimit,
                            valueForFaultManager);
                    }
                }

                // Tuple keys are flattened to "variable|type|index" strings, the same format
                // ApplyLoadedSelectedLimitOverridesToFaultManager splits. An empty map is stored
                // as null rather than as an empty dictionary.
                _tableSet.LimitOverrides = _customLimitValues.Count > 0
                    ? _customLimitValues.ToDictionary(
                        kvp => $"{kvp.Key.variable}|{kvp.Key.compressorType}|{kvp.Key.index}",
                        kvp => kvp.Value)
                    : null;

                var path = GetSaveBehaviorTablePath();
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
                SaveTableSet(path, options);
                StatusMessage = "Changes saved successfully.";
                // Set before RefreshChart so the refresh keeps the current anchor points instead
                // of rebuilding them from the saved data.
                _preserveAnchorsOnRefresh = true;
                RefreshAllStateStatuses();
                RefreshChart();
                BuildFullVariableView();
                NotifyTrainingSavedSafely();
            }
            catch (Exception ex)
            {
                // Any exception from conversion, serialization or file I/O becomes a status
                // message instead of leaving the command.
                StatusMessage = $"Save error: {ex.Message}";
            }
        }

        [RelayCommand]
        private void DiscardChanges()
        {
            // Reloads the data from the behaviour-table file; the editor keeps its mode.
            RefreshBehaviorData();
            StatusMessage =
                $"Discarded unsaved editor changes and reloaded {BehaviorTablePath}.";
        }

        // ─────────────────────────────────────────────────────────────────────
        // helpers
        // ─────────────────────────────────────────────────────────────────────

        private double Cx(double xd) => PlotLeft + (xd - _xMin) / (_xMax - _xMin) * PlotW;

        /// <summary>
        /// Maps a data Y value to a canvas Y. The canvas grows downward, so _yMin lands on
        /// PlotBottom and _yMax on PlotBottom - PlotH.
        /// </summary>
        private double Cy(double yd) => PlotBottom - (yd - _yMin) / (_yMax - _yMin) * PlotH;

        /// <summary>
        /// A new brush is created on each call, so a color change always shows up in the bound
        /// view.
        /// </summary>
        private void SetQuality(string text, Color color)
        {
            DataQuality = text;
            DataQualityBrush = new SolidColorBrush(color);
        }

        // Round a value up to a "nice" number (1.5, 3, 7, 10 * 10^k)
        private static double NiceRound(double v)
        {
            // Values of zero or below return 10. Otherwise the value is split into a power of ten
            // and a mantissa, and the mantissa is rounded up to 1.5, 3, 7 or 10. For example, 42
            // has magnitude 10 and mantissa 4.2, so it becomes 7 × 10 = 70.
            if (v <= 0) return 10;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(v)));
            var normalized = v / magnitude;
            var nice = normalized <= 1.5 ? 1.5
                     : normalized <= 3 ? 3
                     : normalized <= 7 ? 7
                     : 10;
            return nice * magnitude;
        }

        /// <summary>
        /// Floors onto the step grid, which also pushes negative values further from zero. For
        /// example, 3.2 with a step of 0.5 gives 3.0, and -3.2 gives -3.5.
        /// </summary>
        private static double RoundAxisDown(double value)
        {
            var step = GetAxisRoundStep(value);
            return Math.Floor(value / step) * step;
        }

        /// <summary>
        /// Ceils onto the step grid. For example, 3.2 with a step of 0.5 gives 3.5, and -0.8 gives
        /// -0.5.
        /// </summary>
        private static double RoundAxisUp(double value)
        {
            var step = GetAxisRoundStep(value);
            return Math.Ceiling(value / step) * step;
        }

        /// <summary>
        /// The step is chosen from the value's magnitude, so it grows as the bound moves away from
        /// zero. Beyond 100000 the step is a tenth of the value's power of ten, so 250000 uses
        /// 10000.
        /// </summary>
        private static double GetAxisRoundStep(double value)
        {
            var absValue = Math.Abs(value);
            if (absValue <= 5.0) return 0.5;
            if (absValue <= PlotTop) return 1.0;
            if (absValue <= 100.0) return 5.0;
            if (absValue <= 250.0) return 10.0;
            if (absValue <= 1000.0) return 50.0;
            if (absValue <= 5000.0) return 250.0;
            if (absValue <= 100000.0) return 1000.0;

            // For example, 250000 has a log10 of 5.4, which floors to 5. The step becomes 10^4 =
            // 10000, and the outer Max keeps it at least 1.
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(absValue)) - 1);
            return Math.Max(1.0, magnitude);
        }

        private double ConvertForDisplay(string variable, double v) =>
            _chartMetadata.ConvertValueForDisplay(variable, IsMetric, v);

        private double ConvertFromDisplay(string variable, double v) =>
            _chartMetadata.ConvertValueFromDisplay(variable, IsMetric, v);

        private RefrigerantProperties.RefrigerantType ResolveSelectedRefrigerant() =>
            SelectedRefrigerant;

        /// <summary>
        /// Uses one refrigerant choice for the whole batch and updates every point in place.
        /// </summary>
        private void SyncDerivedThermodynamicValues(IEnumerable<StateDataPoint> points)
        {
            var refrigerant = ResolveSelectedRefrigerant();

            foreach (var point in points)
            {
                SyncDerivedThermodynamicValues(point, refrigerant);
            }
        }

        /// <summary>
        /// Handles the suction side and the discharge side separately. A point missing either value
        /// of a pair is left unchanged for that pair.
        /// </summary>
        private static void SyncDerivedThermodynamicValues(
            StateDataPoint point,
            RefrigerantProperties.RefrigerantType refrigerant)
        {
            SyncThermodynamicPair(
                point,
                refrigerant,
                "SuctionPressure",
                "SuctionTemperature",
                "SuctionSatTemperature",
                "SuctionSuperheat",
                "SSH");

            SyncThermodynamicPair(
                point,
                refrigerant,
                "DischargePressure",
                "DischargeTemperature",
                "DischargeSatTemperature",
                "DischargeSuperheat",
                "DSH");
        }

        private static void SyncThermodynamicPair(
            StateDataPoint point,
            RefrigerantProperties.RefrigerantType refrigerant,
            string pressureVariable,
            string temperatureVariable,
            string saturationVariable,
            string superheatVariable,
            string legacySuperheatAlias)
        {
            if (!point.Values.TryGetValue(pressureVariable, out var pressurePsi) ||
                !point.Values.TryGetValue(temperatureVariable, out var temperatureF))
            {
                return;
            }

            // The stored pressure is in psi and is converted to kPa gauge. 101.325 kPa, one
            // standard atmosphere, is passed as the reference for turning gauge pressure into
            // absolute pressure.
            var saturationTemperatureF = RefrigerantProperties.GetSaturatedTemperature(
                refrigerant,
                pressurePsi * PsiToKPag,
                101.325);
            // Superheat is the measured temperature minus the saturation temperature, rounded to
            // 0.1. For example, 45.0 °F measured against 28.37 °F saturated gives 16.6.
            var superheatF = Math.Round(temperatureF - saturationTemperatureF, 1);

            point.Values[saturationVariable] = saturationTemperatureF;
            point.Values[superheatVariable] = superheatF;
            // The same superheat is written under both the full name and the short alias, so
            // readers of either key see matching data.
            point.Values[legacySuperheatAlias] = superheatF;
        }

        // Rebuild the limit-line overlay from the registry + live FaultManager values.
        // A line inside the current axis gets a danger band; a line outside the view is
        // clamped to the plot edge and its label carries an arrow.
        private void RefreshLimitLines()
        {
            LimitLines.Clear();
            // With no valid Y range there is nothing to place, and Cy would divide by zero or by a
            // negative span.
            if (_yMax <= _yMin) return;

            var limits = LimitLineRegistry.GetLimits(SelectedVariable, SelectedCompressorType);
            for (int i = 0; i < limits.Count; i++)
            {
                var def = limits[i];

                // Resolve the live value: user override first, then FaultManager (the source
                // the simulator actually enforces), then the in-code registry default.
                double limitValueDisplay;
                bool hasFaultManagerValue = false;
                // The key uses the limit's index in the registry list, so it depends on that list
                // keeping a stable order.
                var limitKey = (SelectedVariable, SelectedCompressorType, i);
                var hasCustomValue = _customLimitValues.TryGetValue(limitKey, out var custom);
                var isLiveRuntimeEdit = _liveRuntimeLimitEditKeys.Contains(limitKey);
                // A scenario tag is shown only when the key has not also been edited live. A live
                // edit always wins the label.
                var isScenarioOverride = _scenarioLimitOverrideKeys.Contains(limitKey) && !isLiveRuntimeEdit;
                if (hasCustomValue)
                {
                    limitValueDisplay = custom;
                }
                else if (def.AlertId != null && GetFaultManagerLimit != null)
                {
                    var fm = GetFaultManagerLimit(SelectedCompressorType, def.AlertId, def.IsAlarmLimit);
                    if (fm.HasValue)
                    {
                        // A Celsius value from the FaultManager is shown in Fahrenheit. If the
                        // FaultManager has no value for this alert, the registry default is used.
                        limitValueDisplay = def.FaultManagerUsesCelsius ? fm.Value * 1.8 + 32.0 : fm.Value;
                        hasFaultManagerValue = true;
                    }
                    else
                    {
                        limitValueDisplay = def.Value;
                    }
                }
                else
                {
                    limitValueDisplay = def.Value;
                }

                var limitValue = ConvertLimitToDisplayUnits(SelectedVariable, limitValueDisplay);
                var isFault = def.Type == LimitLineType.Fault;
                var isOffScreen = limitValue < _yMin || limitValue > _yMax;
                // Off-screen limits are pinned to the nearer edge of the plot. The arrow in the
                // label and the transparent danger band then mark that the line is clamped.
                var canvasYClamped = Math.Clamp(Cy(limitValue), PlotTop, PlotBottom);

                // Red for fault, amber for alarm.
                var brush = isFault
                    ? new SolidColorBrush(Color.FromRgb(244, 67, 54))
                    : new SolidColorBrush(Color.FromRgb(255, 193, 7));
                var zoneBrush = isFault
                    ? new SolidColorBrush(Color.FromArgb(26, 244, 67, 54))
                    : new SolidColorBrush(Color.FromArgb(20, 255, 193, 7));
                var unit = GetDisplayUnit(SelectedVariable);
                var typeLabel = isFault ? "Fault" : "Alarm";
                var arrow = limitValue > _yMax ? " ↑"
                          : limitValue < _yMin ? " ↓"
                          : "";
                // For example, a limit with an AlertId, no custom value and no FaultManager value
                // shows "(default)". One with a FaultManager value and no override shows no tag. A
                // limit without an AlertId is always a reference.
                var tag = def.AlertId == null
                    ? hasCustomValue ? "  (reference)" : "  (default reference)"
                    : isLiveRuntimeEdit ? "  (live)"
                    : isScenarioOverride ? "  (scenario)"
                    : hasFaultManagerValue ? "" : "  (default)";
                var label = $"{typeLabel}  {limitValue:F1} {unit}{arrow}{tag}";

                LimitLines.Add(new LimitLine
                {
                    CanvasY = canvasYClamped,
                    Label = label,
                    LineColor = brush,
                    IsFault = isFault,
                    Direction = def.Direction,
                    PlotTop = PlotTop,
                    PlotBottom = PlotBottom,
                    DangerBrush = isOffScreen ? Brushes.Transparent : zoneBrush,
                    IsOffScreen = isOffScreen,
                    LimitLineIndex = i,
                    ToolTipText = BuildLimitLineToolTip(
                        SelectedVariable,
                        SelectedCompressorType,
                        i,
                        def,
                        isLiveRuntimeEdit,
                        isScenarioOverride)
                });
            }

            // Startup threshold lines are rebuilt after every limit refresh, so both overlays use
            // the same axis.
            RefreshStartupThresholdLines();
        }

        /// <summary>
        /// Builds the hover text from the registry help text and adds the source of the value
        /// shown. Reference-only limits get an explanation that they don't protect anything, plus a
        /// power-specific note about saving.
        /// </summary>
        private string BuildLimitLineToolTip(
            string variable,
            string compressorType,
            int index,
            LimitLineDef def,
            bool isRuntimeOverride,
            bool isScenarioOverride)
        {
            var baseTip = LimitLineRegistry.GetHelpText(variable, compressorType, index);
            if (def.AlertId == null)
            {
                return baseTip
                    + "\nDisplay-only engineering reference; not an active protection limit."
                    + (variable == "ActualPowerKW"
                        ? " Saved behavior-table references are also shown in Measurements. Save Changes to publish reference edits."
                        : " Save Changes to preserve reference edits.");
            }

            if (isRuntimeOverride)
            {
                baseTip += "\nDisplayed value source: explicit live runtime override.";
            }
            else if (isScenarioOverride)
            {
                baseTip += "\nDisplayed value source: behavior-table scenario override. Not applied to protection limits automatically.";
            }
            else
            {
                baseTip += "\nDisplayed value source: active runtime limit or registry reference.";
            }

            // Adds the FaultManager's own description of where the active value comes from, when
            // one is available and not blank.
            if (def.AlertId != null && GetFaultManagerLimitSource != null)
            {
                var source = GetFaultManagerLimitSource(compressorType, def.AlertId, def.IsAlarmLimit);
                if (!string.IsNullOrWhiteSpace(source))
                {
                    baseTip += $"\nActive runtime source: {source}";
                }
            }

            return baseTip;
        }

        /// <summary>
        /// Widens an auto Y range just enough for every limit line of the selected variable to fall
        /// inside the plot. Limits that resolve to NaN or infinity are ignored, and a side is
        /// changed only if some limit lies beyond it.
        /// </summary>
        private void ExpandAutoYAxisToIncludeLimits(ref double yMin, ref double yMax)
        {
            var limits = LimitLineRegistry.GetLimits(SelectedVariable, SelectedCompressorType);
            if (limits.Count == 0) return;

            var expandedMin = false;
            var expandedMax = false;
            var minValue = yMin;
            var maxValue = yMax;

            for (var i = 0; i < limits.Count; i++)
            {
                var def = limits[i];
                var imperialValue = ResolveImperialLimitValue(def, i);
                var limitValue = ConvertLimitToDisplayUnits(SelectedVariable, imperialValue);
                if (double.IsNaN(limitValue) || double.IsInfinity(limitValue)) continue;

                if (limitValue > maxValue)
                {
                    maxValue = limitValue;
                    expandedMax = true;
                }

                if (limitValue < minValue)
                {
                    minValue = limitValue;
                    expandedMin = true;
                }
            }

            if (!expandedMin && !expandedMax) return;

            const double boundaryPaddingRatio = 0.08;
            // The padding is 8 % of the widened span, with the span floored at 1. For example, a
            // range of 0..3 with a limit at 4.5 pads by 0.36, and yMax becomes RoundAxisUp(4.86) =
            // 5.0.
            var paddingSpan = Math.Max(1.0, maxValue - minValue) * boundaryPaddingRatio;

            if (expandedMin)
            {
                yMin = RoundAxisDown(minValue - paddingSpan);
            }

            if (expandedMax)
            {
                yMax = RoundAxisUp(maxValue + paddingSpan);
            }
        }

        /// <summary>
        /// When a temperature is charted, this widens the range to fit the temperature at which
        /// each point would reach each superheat limit. The boundary curves drawn by
        /// RefreshSuperheatTemperatureProjection then stay inside the plot.
        /// </summary>
        private void ExpandAutoYAxisToIncludeSuperheatTemperatureProjection(
            IReadOnlyList<StateDataPoint> points,
            ref double yMin,
            ref double yMax)
        {
            // Uses the temperature-only projection, so charting a pressure never widens the axis
            // for these curves.
            if (!TryGetSuperheatTemperatureProjection(out var projection) || points.Count == 0) return;

            var superheatLimits = LimitLineRegistry.GetLimits(
                projection.SuperheatVariable,
                SelectedCompressorType);
            if (superheatLimits.Count == 0) return;

            var expandedMin = false;
            var expandedMax = false;
            var minValue = yMin;
            var maxValue = yMax;

            for (var i = 0; i < superheatLimits.Count; i++)
            {
                var limitValue = ResolveLimitValue(
                    projection.SuperheatVariable,
                    SelectedCompressorType,
                    superheatLimits[i],
                    i);

                // Every point is tested against every limit, so the work grows with the number of
                // points times the number of limits.
                foreach (var point in points)
                {
                    if (!TryGetProjectedSuperheatTemperatureDisplayValue(
                        point,
                        projection,
                        limitValue,
                        out var temperatureValue)) continue;

                    if (temperatureValue > maxValue)
                    {
                        maxValue = temperatureValue;
                        expandedMax = true;
                    }

                    if (temperatureValue < minValue)
                    {
                        minValue = temperatureValue;
                        expandedMin = true;
                    }
                }
            }

            if (!expandedMin && !expandedMax) return;

            const double boundaryPaddingRatio = 0.08;
            // Same 8 % padding rule as ExpandAutoYAxisToIncludeLimits, applied to the widened
            // temperature span.
            var paddingSpan = Math.Max(1.0, maxValue - minValue) * boundaryPaddingRatio;

            if (expandedMin)
            {
                yMin = RoundAxisDown(minValue - paddingSpan);
            }

            if (expandedMax)
            {
                yMax = RoundAxisUp(maxValue + paddingSpan);
            }
        }

        /// <summary>
        /// Rebuilds the superheat overlays. When the selected variable is the temperature, it draws
        /// a curve of the temperature at which superheat would reach each limit. For temperature or
        /// pressure charts it also places a marker where the data first crosses that limit.
        /// </summary>
        private void RefreshSuperheatTemperatureProjection(
            IReadOnlyList<StateDataPoint> points,
            bool timeBased)
        {
            SuperheatTemperatureLimitCurves.Clear();
            SuperheatTemperatureLimitMarkers.Clear();

            // Both collections are cleared first, so an early return leaves no stale curves or
            // markers.
            if (!TryGetSuperheatLimitProjection(out var projection) || points.Count == 0) return;

            var superheatLimits = LimitLineRegistry.GetLimits(
                projection.SuperheatVariable,
                SelectedCompressorType);
            if (superheatLimits.Count == 0) return;

            // The boundary curve is in temperature units, so it is drawn only on the temperature
            // chart. On a pressure chart just the crossing markers are produced.
            var shouldDrawBoundaryCurve = SelectedVariable == projection.TemperatureVariable;

            for (var i = 0; i < superheatLimits.Count; i++)
            {
                var def = superheatLimits[i];
                var limitValue = ResolveLimitValue(
                    projection.SuperheatVariable,
                    SelectedCompressorType,
                    def,
                    i);

                var samples = new List<SuperheatTemperatureLimitSample>();
                var boundaryPoints = new PointCollection();

                foreach (var point in points)
                {
                    // A point contributes only if it has both the projection's temperature and the
                    // selected variable. Otherwise it can't be paired with a plotted position.
                    if (!point.Values.TryGetValue(projection.TemperatureVariable, out var rawTemperature) ||
                        !point.Values.TryGetValue(SelectedVariable, out var rawSelectedValue)) continue;

                    if (!TryGetProjectedSuperheatTemperatureDisplayValue(
                        point,
                        projection,
                        limitValue,
                        out var temperatureLimitValue))
                    {
                        continue;
                    }

                    // The X axis is time in state for time-based tables and demand percentage
                    // otherwise. The same choice sets the marker's "t … s" or "Demand …%" label.
                    var xValue = timeBased ? point.TimeInState : point.Demand;
                    var displayX = ConvertForDisplay(projection.TemperatureVariable, rawTemperature);
                    var plotX = Cx(xValue);
                    var plotY = Cy(ConvertForDisplay(SelectedVariable, rawSelectedValue));
                    samples.Add(new SuperheatTemperatureLimitSample(
                        xValue,
                        displayX,
                        temperatureLimitValue,
                        plotX,
                        plotY));

                    if (shouldDrawBoundaryCurve)
                    {
                        boundaryPoints.Add(new Point(
                            plotX,
                            Cy(temperatureLimitValue)));
                    }
                }

                if (samples.Count == 0) continue;

                var isFault = def.Type == LimitLineType.Fault;
                var brush = isFault
                    ? new SolidColorBrush(Color.FromRgb(216, 27, 96))
                    : new SolidColorBrush(Color.FromRgb(142, 36, 170));
                var typeLabel = isFault ? "Fault" : "Alarm";
                var unit = IsMetric ? "K" : "R";
                // The label shows the limit in K for metric and multiplies it by 1.8 to show it in
                // R otherwise.
                var labelValue = IsMetric ? limitValue : limitValue * 1.8;

                if (shouldDrawBoundaryCurve && boundaryPoints.Count > 0)
                {
                    // The curve label is anchored to the last boundary point and clamped inside
                    // the plot area, so it stays visible when the curve ends near an edge.
                    var labelAnchor = boundaryPoints[boundaryPoints.Count - 1];
                    SuperheatTemperatureLimitCurves.Add(new SuperheatTemperatureLimitCurve
                    {
                        Points = boundaryPoints,
                        IsFault = isFault,
                        LineBrush = brush,
                        Label = $"{projection.ShortName} {typeLabel} boundary",
                        LabelLeft = Math.Clamp(labelAnchor.X - 158.0, 74.0, PlotRight - 170.0),
                        LabelTop = Math.Clamp(labelAnchor.Y - 17.0, 22.0, PlotBottom - 18.0),
                        ToolTipText =
                            $"{projection.ShortName} {typeLabel}: temperature boundary where superheat reaches {labelValue:F1} {unit}."
                    });
                }

                // FindFirstSuperheatLimitTouch receives the samples in point order together with
                // the limit's direction, so the marker reflects the first crossing and not the
                // worst one.
                var firstTouch = FindFirstSuperheatLimitTouch(samples, def.Direction);
                if (firstTouch.HasValue)
                {
                    var touch = firstTouch.Value;
                    var xLabel = timeBased
                        ? $"t {touch.XValue:F1} s"
                        : $"Demand {touch.XValue:F1}%";
                    SuperheatTemperatureLimitMarkers.Add(new SuperheatTemperatureLimitMarker
                    {
                        CanvasX = touch.CanvasX,
                        LabelLeft = Math.Clamp(touch.CanvasX + 6.0, 74.0, PlotRight - 170.0),
                        LabelTop = shouldDrawBoundaryCurve
                            ? Math.Clamp(touch.CanvasY - 22.0, 22.0, PlotBottom - PlotTop)
                            : Math.Clamp(26.0 + SuperheatTemperatureLimitMarkers.Count * 18, 22.0, PlotBottom - PlotTop),
                        Label = $"{projection.ShortName} {typeLabel} ~{xLabel}",
                        LineBrush = brush,
                        ToolTipText =
                            $"{projection.ShortName} touches the {typeLabel.ToLowerInvariant()} superheat limit at approximately {xLabel}."
                    });
                }
            }
        }

        private bool TryGetSuperheatLimitProjection(out SuperheatTemperatureProjection projection)
        {
            // Matches both the temperature and the pressure of a side, so crossing markers also
            // appear on pressure charts. Other variables get the default value, which has no
            // temperature variable, so the method returns false.
            projection = SelectedVariable switch
            {
                "SuctionTemperature" or "SuctionPressure" => new SuperheatTemperatureProjection(
                    "SuctionTemperature",
                    "SuctionPressure",
                    "SuctionSuperheat",
                    "SSH",
                    "SuctionSatTemperature",
                    ["SuctionSuperheat", "SSH"]),
                "DischargeTemperature" or "DischargePressure" => new SuperheatTemperatureProjection(
                    "DischargeTemperature",
                    "DischargePressure",
                    "DischargeSuperheat",
                    "DSH",
                    "DischargeSatTemperature",
                    ["DischargeSuperheat", "DSH"]),
                _ => default
            };

            return !string.IsNullOrWhiteSpace(projection.TemperatureVariable);
        }

        private bool TryGetSuperheatTemperatureProjection(out SuperheatTemperatureProjection projection)
        {
            // Matches only the temperature variables, which limits axis widening to charts where
            // the projected temperature is actually plotted.
            projection = SelectedVariable switch
            {
                "SuctionTemperature" => new SuperheatTemperatureProjection(
                    "SuctionTemperature",
                    "SuctionPressure",
                    "SuctionSuperheat",
                    "SSH",
                    "SuctionSatTemperature",
                    ["SuctionSuperheat", "SSH"]),
                "DischargeTemperature" => new SuperheatTemperatureProjection(
                    "DischargeTemperature",
                    "DischargePressure",
                    "DischargeSuperheat",
                    "DSH",
                    "DischargeSatTemperature",
                    ["DischargeSuperheat", "DSH"]),
                _ => default
            };

            return !string.IsNullOrWhiteSpace(projection.TemperatureVariable);
        }
    }
}
