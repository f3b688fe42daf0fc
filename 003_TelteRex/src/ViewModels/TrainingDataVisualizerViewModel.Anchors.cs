/*
 * Seeds, edits and applies the anchor points of a behavior curve for the selected variable and
 * compressor state. InitAnchors tries its sources in order: a saved anchor set for the variable,
 * then seeds sampled from the current table, then seeds from a legacy reference table file, then a
 * physical default profile. Each anchor holds both data coordinates and canvas coordinates; the
 * edit commands change both, set the dirty flags and rebuild the curve. RebuildAnchorSpline fits a
 * monotone Hermite spline through the anchors sorted by X and samples it into AnchorSplinePoints.
 * The batch apply commands call PrepareSyntheticContext for each variable and state, which changes
 * the selection and re-runs InitAnchors before each write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;

namespace TelteRex.ViewModels
{
    public partial class TrainingDataVisualizerViewModel : ViewModelBase
    {
        // ── Init ──────────────────────────────────────────────────

        private void InitAnchors()
        {
            // Both collections are cleared before any early return, so an empty axis range or an
            // unparseable state leaves no anchors and an empty curve rather than stale ones.
            AnchorPoints.Clear(); _splineSegments.Clear();
            AnchorSplinePoints = new PointCollection();
            // A zero or inverted axis range leaves no span to place anchors in, so init stops with
            // the empty curve.
            if (_xMax <= _xMin || _yMax <= _yMin) return;
            if (!Enum.TryParse<CompressorState>(SelectedState, out var parsedState)) return;

            // The reset flag is one-shot: it is read and then cleared, so only the init right
            // after ResetAnchors skips the saved set, and later inits load it again.
            var ignoreSavedAnchors = _ignoreSavedAnchorsOnNextInit;
            _ignoreSavedAnchorsOnNextInit = false;
            var currentTable = _tableSet?.GetTable(parsedState);
            // Only the first saved anchor set whose Variable matches the selection is used, and it
            // needs at least two anchors to count.
            var savedSyntheticAnchors = currentTable?.AnchorSets?
                .FirstOrDefault(a => a.Variable == SelectedVariable);

            // If a saved override exists, load it.
            if (!ignoreSavedAnchors &&
                savedSyntheticAnchors != null &&
                savedSyntheticAnchors.Anchors?.Count >= 2)
            {
                // Override loads as-saved; if the load-time Y bounds don't cover the
                // saved Y values, the renderer back-computes Cy > PlotBottom and the
                // anchors clip out of the chart visually even though the spline is
                // correct. Clamp into [_yMin, _yMax] on load (don't touch on save --
                // data persists raw).
                foreach (var pt in savedSyntheticAnchors.Anchors)
                    AddAnchorInternal(
                        Math.Clamp(pt.X, _xMin, _xMax),
                        Math.Clamp(ConvertForDisplay(SelectedVariable, pt.Y), _yMin, _yMax),
                        pt.IsFixed);
                RebuildAnchorSpline();
                return;
            }

            // POWER_INTERRUPTING is treated exactly like STOPPING: both select the falling default
            // profile and the full-stop midpoint fractions below.
            var fullStop = parsedState == CompressorState.STOPPING || parsedState == CompressorState.POWER_INTERRUPTING;
            var zeroAtRest = IsZeroAtRestVariable(SelectedVariable);
            // Only STARTING with a zero-at-rest variable locks the start; the first anchor is then
            // pinned at Y = 0 and marked fixed, so it cannot be dragged sideways or removed.
            var lockStartToZero = parsedState == CompressorState.STARTING && zeroAtRest;

            // TryAddDataDrivenAnchors adds nothing when it fails, so the legacy reference table is
            // tried on an empty collection, and only when the current table yields fewer than two
            // seeds.
            if (TryAddDataDrivenAnchors(currentTable, parsedState, lockStartToZero) ||
                TryAddDataDrivenAnchors(GetLegacyAnchorReferenceTable(parsedState), parsedState, lockStartToZero))
            {
                RebuildAnchorSpline();
                return;
            }

            // Otherwise, use a physically meaningful shape for each variable and state.
            var profile = GetPhysicalDefaultAnchorProfile(parsedState, fullStop);
            // Profile ends are clamped into the current Y bounds; the zero lock is applied after
            // clamping, so a locked start can sit below _yMin when _yMin is positive.
            double s = Math.Clamp(profile.StartY, _yMin, _yMax);
            double e = Math.Clamp(profile.EndY, _yMin, _yMax);
            if (lockStartToZero) s = 0.0;
            // Time-based charts get two anchors for a flat profile or four otherwise; other charts
            // always get three, with the middle one on the straight line between the ends.
            if (_currentTimeBased)
            {
                if (profile.IsFlat)
                {
                    AddAnchorInternal(_xMin, s, lockStartToZero);
                    AddAnchorInternal(_xMax, e, isFixed: false);
                }
                else
                {
                    // With X 0..100, s = 0, e = 100 and no full stop, the anchors land at (0,0),
                    // (30,30), (65,80) and (100,100).
                    double x4 = _xMin + (_xMax - _xMin) * 0.30;
                    double x7 = _xMin + (_xMax - _xMin) * 0.65;
                    double d4 = s + (e - s) * (fullStop ? 0.65 : 0.30);
                    double d7 = s + (e - s) * (fullStop ? 0.25 : 0.80);
                    AddAnchorInternal(_xMin, s, lockStartToZero);
                    AddAnchorInternal(x4, d4);
                    AddAnchorInternal(x7, d7);
                    AddAnchorInternal(_xMax, e);
                }
            }
            else
            {
                // No anchor is fixed on these charts, although a locked start has already forced s
                // to 0.
                AddAnchorInternal(_xMin, s);
                AddAnchorInternal((_xMin + _xMax) / 2, (s + e) / 2);
                AddAnchorInternal(_xMax, e);
            }
            RebuildAnchorSpline();
        }


        /// <summary>
        /// Runs only in anchor edit mode with auto-scale on and no chart data. It rebuilds the same
        /// seeds InitAnchors would sample, or the two default-profile ends, and widens the Y bounds
        /// so those seeds are not clamped. Saved anchor sets are not consulted, and the seeds are
        /// taken unclamped.
        /// </summary>
        private void ExpandAutoYAxisToIncludeAnchorSeedValues(
            CompressorState state,
            StateSimulationTable? currentTable,
            bool hasData)
        {
            if (!AnchorEditMode || !YAxisAutoScale || hasData)
                return;

            bool zeroAtRest = state == CompressorState.STARTING &&
                              IsZeroAtRestVariable(SelectedVariable);

            if (!TryBuildDataDrivenAnchorSeeds(currentTable, state, zeroAtRest, out var seeds) &&
                !TryBuildDataDrivenAnchorSeeds(GetLegacyAnchorReferenceTable(state), state, zeroAtRest, out seeds))
            {
                bool fullStop = state == CompressorState.STOPPING ||
                                state == CompressorState.POWER_INTERRUPTING;
                var profile = GetPhysicalDefaultAnchorProfile(state, fullStop);
                seeds = new List<AnchorSeed>
                {
                    new(_xMin, profile.StartY, zeroAtRest),
                    new(_xMax, profile.EndY, false)
                };
            }

            // Non-finite seeds are dropped; if none remain, the bounds are left alone.
            var seedValues = seeds
                .Select(seed => seed.Y)
                .Where(IsFinite)
                .ToList();
            if (seedValues.Count == 0) return;

            var minValue = seedValues.Min();
            var maxValue = seedValues.Max();
            bool changed = false;

            if (maxValue > _yMax)
            {
                // The top grows to 10% above the highest seed before NiceRound, so a seed of 920
                // asks for a bound near 1012.
                _yMax = NiceRound(maxValue * 1.10);
                changed = true;
            }

            if (minValue < _yMin)
            {
                // Preserve normal behavior for all-positive process values while
                // giving zero-at-rest variables a little negative-space so the
                // visible line does not hide on the chart bottom boundary.
                var underflow = Math.Max(Math.Abs(minValue) * 0.10, 1.0);
                _yMin = minValue - underflow;
                changed = true;
            }

            if (changed)
            {
                // Keeps a positive span even if both adjustments left the bounds crossed or equal.
                if (_yMax <= _yMin)
                    _yMax = _yMin + 1.0;

                // The new bounds are mirrored into the override fields so the displayed axis
                // overrides match _yMin and _yMax.
                _yAxisMaxOverride = _yMax;
                _yAxisMinOverride = _yMin;
                OnPropertyChanged(nameof(YAxisMaxOverride));
                OnPropertyChanged(nameof(YAxisMinOverride));
            }
        }

        /// <summary>
        /// Seeds are clamped into the current Y bounds and keep their fixed flag; on failure
        /// nothing is added, which lets the caller try its next source.
        /// </summary>
        private bool TryAddDataDrivenAnchors(StateSimulationTable? table, CompressorState state, bool lockStart)
        {
            if (!TryBuildDataDrivenAnchorSeeds(table, state, lockStart, out var seeds))
                return false;

            foreach (var seed in seeds)
                AddAnchorInternal(seed.X, Math.Clamp(seed.Y, _yMin, _yMax), seed.IsFixed);

            return true;
        }

        /// <summary>
        /// Fails when the table has no data points or no finite values for the variable. IDLE
        /// yields two flat seeds; other states look the table up at four time-based or three evenly
        /// spaced X positions and need at least two usable results.
        /// </summary>
        private bool TryBuildDataDrivenAnchorSeeds(
            StateSimulationTable? table,
            CompressorState state,
            bool lockStart,
            out List<AnchorSeed> seeds)
        {
            seeds = new List<AnchorSeed>();
            if (table?.DataPoints == null || table.DataPoints.Count == 0)
                return false;

            // The column only proves that the variable exists with finite display values and
            // supplies the IDLE average; other states use table lookups instead.
            var column = table.DataPoints
                .Where(point => point.Values.ContainsKey(SelectedVariable))
                .Select(point => ConvertForDisplay(SelectedVariable, point.Values[SelectedVariable]))
                .Where(IsFinite)
                .ToList();

            if (column.Count == 0)
                return false;

            // IDLE is treated as steady: one flat line at the rest value, which is 0 for
            // zero-at-rest variables and otherwise the column average.
            if (state == CompressorState.IDLE)
            {
                var restValue = IsZeroAtRestVariable(SelectedVariable)
                    ? 0.0
                    : column.Average();
                seeds.Add(new AnchorSeed(_xMin, restValue, false));
                seeds.Add(new AnchorSeed(_xMax, restValue, false));
                return true;
            }

            var xPositions = _currentTimeBased
                ? new[] { _xMin, _xMin + (_xMax - _xMin) * 0.30, _xMin + (_xMax - _xMin) * 0.65, _xMax }
                : new[] { _xMin, (_xMin + _xMax) / 2, _xMax };

            foreach (var x in xPositions)
            {
                // The X position is passed as speed for demand-based tables and as plenum for
                // time-based tables; any other lookup mode gets 0 for both.
                double speed = table.LookupMode == LookupMode.DemandBasedInterpolation ? x : 0.0;
                double plenum = table.LookupMode == LookupMode.TimeBasedInterpolation ? x : 0.0;
                // A position whose lookup lacks the variable or gives a non-finite value is
                // skipped, so fewer seeds than positions can result.
                if (!table.GetValues(speed, plenum).TryGetValue(SelectedVariable, out var rawValue))
                    continue;

                var displayValue = ConvertForDisplay(SelectedVariable, rawValue);
                if (!IsFinite(displayValue)) continue;

                // The lock goes to the first seed actually added, so if the lookup at _xMin was
                // skipped, the next kept position is zeroed and fixed instead.
                var fixedAnchor = seeds.Count == 0 && lockStart;
                if (fixedAnchor)
                    displayValue = 0.0;
                seeds.Add(new AnchorSeed(x, displayValue, fixedAnchor));
            }

            // With fewer than two seeds the method fails, and callers ignore the partial list or
            // overwrite it.
            return seeds.Count >= 2;
        }

        private StateSimulationTable? GetLegacyAnchorReferenceTable(CompressorState state)
        {
            var legacySet = LoadLegacyAnchorReferenceTableSet();
            return legacySet?.GetTable(state);
        }

        /// <summary>
        /// The parsed file is cached by full path, compared case-insensitively, and by last write
        /// time, so it is read again only when the file changes. Any read or JSON error is logged
        /// and returns null while the previous cache fields stay as they were.
        /// </summary>
        private StateSimulationTableSet? LoadLegacyAnchorReferenceTableSet()
        {
            var path = GetExistingGlobalFallbackTablePath();
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                return null;

            try
            {
                var fullPath = System.IO.Path.GetFullPath(path);
                var lastWriteUtc = System.IO.File.GetLastWriteTimeUtc(fullPath);
                if (_legacyAnchorReferenceTableSet != null &&
                    string.Equals(_legacyAnchorReferencePath, fullPath, StringComparison.OrdinalIgnoreCase) &&
                    _legacyAnchorReferenceWriteUtc == lastWriteUtc)
                {
                    return _legacyAnchorReferenceTableSet;
                }

                var json = System.IO.File.ReadAllText(fullPath);
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                // A JSON null is cached as null, and the cache check then fails on the next call,
                // so the file is read again.
                _legacyAnchorReferenceTableSet =
                    System.Text.Json.JsonSerializer.Deserialize<StateSimulationTableSet>(json, options);
                _legacyAnchorReferencePath = fullPath;
                _legacyAnchorReferenceWriteUtc = lastWriteUtc;
                return _legacyAnchorReferenceTableSet;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TrainingVisualizer] Anchor reference load failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Zero-at-rest variables fall back to 90% of _yMax when no running data exists. For other
        /// variables, dec selects the falling shape from the running reference down to the stopped
        /// value.
        /// </summary>
        private AnchorDefaultProfile GetPhysicalDefaultAnchorProfile(CompressorState state, bool dec)
        {
            bool zeroAtRest = IsZeroAtRestVariable(SelectedVariable);
            double nominalStopped = GetNominalStoppedDisplayValue();

            if (zeroAtRest)
            {
                // Rotational/power quantities are zero at rest and recover to the
                // running-state process quantity. Use any available running data
                // first; otherwise a safe normalized 90% full-scale seed.
                double running = TryGetReferenceAverageDisplayValue(CompressorState.RUNNING, out var runningValue)
                    ? runningValue
                    : _yMax * 0.90;

                // A running average of 3000 gives STARTING 0→3000, RUNNING 1950→3000 and the stop
                // states 3000→0; any other state gets a flat zero line.
                return state switch
                {
                    // Handoff state: start at zero rotational/power quantity.
                    CompressorState.STARTING => new AnchorDefaultProfile(0.0, running, false),
                    CompressorState.RUNNING => new AnchorDefaultProfile(running * 0.65, running, false),
                    CompressorState.STOPPING or CompressorState.POWER_INTERRUPTING => new AnchorDefaultProfile(running, 0.0, false),
                    _ => new AnchorDefaultProfile(0.0, 0.0, true)
                };
            }

            if (state == CompressorState.IDLE || state == CompressorState.FAULT)
                return new AnchorDefaultProfile(nominalStopped, nominalStopped, true);

            // Non-zero quantities such as pressure and temperature are not dropped
            // back to zero just because a compressor is STARTING or STOPPING. A
            // stopped machine usually remains near ambient/static values, while a
            // running machine approaches its learned process value. Measurements
            // from reference datasets take precedence over hard-coded defaults.
            double reference = TryGetReferenceAverageDisplayValue(CompressorState.RUNNING, out var reference1) ? reference1 : nominalStopped;
            // Without running data, reference equals the stopped value, so the profile is flat and
            // InitAnchors places only two anchors on time-based charts.
            var flat = Math.Abs(reference - nominalStopped) < 1e-9;
            if (state == CompressorState.STARTING)
                return new AnchorDefaultProfile(nominalStopped, reference, flat);
            if (dec)
                return new AnchorDefaultProfile(reference, nominalStopped, flat);
            return new AnchorDefaultProfile(nominalStopped, reference, flat);
        }

        /// <summary>
        /// The current table set is checked first; the legacy reference file is read only when it
        /// has no usable data.
        /// </summary>
        private bool TryGetReferenceAverageDisplayValue(CompressorState state, out double value)
        {
            if (TryGetAverageDisplayValue(_tableSet?.GetTable(state), out value))
                return true;
            return TryGetAverageDisplayValue(GetLegacyAnchorReferenceTable(state), out value);
        }

        private bool TryGetAverageDisplayValue(StateSimulationTable? table, out double value)
        {
            value = 0.0;
            if (table?.DataPoints == null || table.DataPoints.Count == 0)
                return false;

            var column = table.DataPoints
                .Where(point => point.Values.ContainsKey(SelectedVariable))
                .Select(point => ConvertForDisplay(SelectedVariable, point.Values[SelectedVariable]))
                .Where(IsFinite)
                .ToList();
            if (column.Count == 0)
                return false;

            value = column.Average();
            return true;
        }

        /// <summary>
        /// The table values are in raw units and are converted for display on return. Unlisted
        /// variables default to 40% of the chart metadata's default Y maximum.
        /// </summary>
        private double GetNominalStoppedDisplayValue()
        {
            if (IsZeroAtRestVariable(SelectedVariable))
                return 0.0;

            double raw = SelectedVariable switch
            {
                "SurgeSpeed" => 2500.0,
                "ChokeSpeed" => 12000.0,
                "SuctionPressure" => 60.0,
                "DischargePressure" => 60.0,
                "SuctionTemperature" => 20.0,
                "DischargeTemperature" => 30.0,
                "BearingTemperature" => 32.0,
                "MotorTemperature" => 25.0,
                "InverterTemperature" => 25.0,
                "CavityTemperature" => 35.0,
                "MainVoltage" => 480.0,
                "DCBus" => 25.0,
                "IGV" => 0.0,
                _ => _chartMetadata.GetDefaultYMax(SelectedVariable, SelectedCompressorType) * 0.40
            };
            return ConvertForDisplay(SelectedVariable, raw);
        }

        /// <summary>
        /// Matching is on exact, case-sensitive names.
        /// </summary>
        private static bool IsZeroAtRestVariable(string variableName) =>
            variableName is "ActualSpeedRPM" or "ActualPowerKW" or "RequestedPower" or "PowerKW" or "Amps";

        private static bool IsFinite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        // ── Projection ────────────────────────────────────────────

        // ── Re-project all anchor canvas positions after YMax/XMax changes ────
        private void ReprojectAnchors()
        {
            // Data coordinates hold the anchor's value; canvas positions are recomputed from them
            // after an axis change.
            foreach (var pt in AnchorPoints)
            {
                // Re-project canvas coords from underlying data coords
                pt.Cx = Cx(pt.DataX);
                pt.Cy = Cy(pt.DataY);
            }
            RebuildAnchorSpline();
        }

        /// <summary>
        /// Sets no dirty flags, so seeding anchors during init does not count as an unsaved edit.
        /// </summary>
        private void AddAnchorInternal(double dataX, double dataY, bool isFixed = false)
        {
            AnchorPoints.Add(new AnchorPoint
            {
                DataX = dataX,
                DataY = dataY,
                Cx = Cx(dataX),
                Cy = Cy(dataY),
                IsFixed = isFixed
            });
        }

        // ── Anchor commands ───────────────────────────────────────

        public void MoveAnchor(AnchorPoint pt, double newCx, double newCy)
        {
            if (!RequireEngineeringTuningAccess("Edit behavior curve anchors")) return;
            // A fixed anchor keeps its canvas X and DataX, so only its Y can move; all positions
            // are clamped into the plot rectangle.
            newCx = pt.IsFixed ? pt.Cx : Math.Clamp(newCx, PlotLeft, PlotRight);
            newCy = Math.Clamp(newCy, PlotTop, PlotBottom);
            if (!pt.IsFixed)
                pt.DataX = _xMin + (newCx - PlotLeft) / PlotW * (_xMax - _xMin);
            // Canvas Y grows downward, so PlotBottom maps to _yMin and PlotTop to _yMax.
            pt.DataY = _yMin + (PlotBottom - newCy) / PlotH * (_yMax - _yMin);
            pt.Cx = newCx;
            pt.Cy = newCy;
            HasUnsavedChanges = _hasEditedAnchors = true;
            RebuildAnchorSpline();
            UpdateAnchorDragPopup(pt);
        }

        public void AddAnchorAt(double cx, double cy)
        {
            if (!RequireEngineeringTuningAccess("Edit behavior curve anchors")) return;
            cx = Math.Clamp(cx, PlotLeft, PlotRight);
            cy = Math.Clamp(cy, PlotTop, PlotBottom);
            double dx = _xMin + (cx - PlotLeft) / PlotW * (_xMax - _xMin);
            double dy = _yMin + (PlotBottom - cy) / PlotH * (_yMax - _yMin);
            // New anchors are never fixed and are appended at the end; RebuildAnchorSpline sorts
            // by X, so insertion order does not matter.
            AnchorPoints.Add(new AnchorPoint { DataX = dx, DataY = dy, Cx = cx, Cy = cy });
            HasUnsavedChanges = _hasEditedAnchors = true;
            RebuildAnchorSpline();
        }

        [RelayCommand]
        private void RemoveAnchor(AnchorPoint pt)
        {
            if (!RequireEngineeringTuningAccess("Edit behavior curve anchors")) return;
            // Removal is silently refused for a fixed anchor or when only two anchors remain, so a
            // curve always keeps two points.
            if (pt.IsFixed || AnchorPoints.Count <= 2) return;
            AnchorPoints.Remove(pt);
            HasUnsavedChanges = _hasEditedAnchors = true;
            RebuildAnchorSpline();
        }

        [RelayCommand]
        private void ResetAnchors()
        {
            if (!RequireEngineeringTuningAccess("Reset behavior curve anchors")) return;
            _ignoreSavedAnchorsOnNextInit = true;
            // Flip the dirty flag the same way every other anchor mutation
            // does. Otherwise the operator clicks Reset, the curve snaps back
            // to defaults, and Save is greyed out because HasUnsavedChanges
            // was never set — they have no way to commit the reset.
            HasUnsavedChanges = _hasEditedAnchors = true;
            // With the flag set, InitAnchors skips the saved set once and seeds from data or
            // defaults.
            InitAnchors();
        }

        private void RebuildAnchorSpline()
        {
            // Anchors with equal X make a zero-width segment, which gets a zero secant in
            // BuildSplineSegments.
            var sorted = AnchorPoints.OrderBy(a => a.DataX).ToList();
            if (sorted.Count < 2) { AnchorSplinePoints = new PointCollection(); return; }
            var pts = sorted.Select(a => (a.DataX, a.DataY)).ToList();
            BuildSplineSegments(pts);

            // The curve is sampled at 121 evenly spaced X values across the whole axis; past the
            // outer anchors EvaluateSpline holds the end values, and every sample is clamped into
            // the Y bounds.
            const int n = 120;
            var pc = new PointCollection(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double x = _xMin + (_xMax - _xMin) * i / n;
                double y = Math.Clamp(EvaluateSpline(x), _yMin, _yMax);
                pc.Add(new System.Windows.Point(Cx(x), Cy(y)));
            }
            AnchorSplinePoints = pc;
            // Warnings and the electrical comparison are refreshed after every successful rebuild;
            // the early return for fewer than two anchors skips both.
            UpdateTransitionWarnings();
            RefreshElectricalComparison();
        }

        /// <summary>
        /// Fritsch-Carlson monotone Hermite cubic spline — guaranteed no overshoot.
        /// </summary>
        private void BuildSplineSegments(List<(double x, double y)> pts)
        {
            // Segments are replaced as a whole; fewer than two points leaves the list empty, and
            // EvaluateSpline then returns 0.
            _splineSegments.Clear();
            int n = pts.Count;
            if (n < 2) return;

            var h = new double[n - 1];
            var delta = new double[n - 1];
            var m = new double[n];

            for (int i = 0; i < n - 1; i++)
            {
                h[i] = pts[i + 1].x - pts[i].x;
                // Near-zero intervals get a zero secant instead of dividing by a tiny width.
                delta[i] = h[i] > 1e-12 ? (pts[i + 1].y - pts[i].y) / h[i] : 0.0;
            }

            // Fritsch-Carlson slopes
            m[0] = delta[0];
            // The end slopes copy the adjacent secant and interior slopes average the two secants
            // (or are zero where the secants change sign) before clamping. Two anchors therefore
            // give a straight line.
            m[n - 1] = delta[n - 2];
            for (int i = 1; i < n - 1; i++)
                m[i] = delta[i - 1] * delta[i] <= 0 ? 0.0 : (delta[i - 1] + delta[i]) / 2.0;

            // Monotonicity constraint
            for (int i = 0; i < n - 1; i++)
            {
                // A flat secant forces both end slopes to zero, so that segment stays exactly
                // constant; this also overrides the slope it shares with the neighboring segment.
                if (Math.Abs(delta[i]) < 1e-12) { m[i] = 0; m[i + 1] = 0; continue; }
                var a = m[i] / delta[i];
                var b = m[i + 1] / delta[i];
                var s = Math.Sqrt(a * a + b * b);
                // If the slope ratios fall outside the radius-3 circle they are scaled back onto
                // it: a = 4, b = 0 gives s = 4, t = 0.75 and m[i] = 3·delta.
                if (s > 3.0) { double t = 3.0 / s; m[i] = t * a * delta[i]; m[i + 1] = t * b * delta[i]; }
            }

            // Build Hermite cubics
            for (int i = 0; i < n - 1; i++)
            {
                double hi = h[i], y0 = pts[i].y, y1 = pts[i + 1].y;
                // Slopes are multiplied by the interval width because each segment is evaluated
                // with t running from 0 to 1.
                double t0 = m[i] * hi, t1 = m[i + 1] * hi;
                // Hermite basis: f(t) = a + t*(b + t*(c + t*d))
                var a = y0;
                var b = t0;
                // These coefficients give f(0) = y0, f(1) = y1, f'(0) = t0 and f'(1) = t1.
                var c = -3.0 * y0 + 3.0 * y1 - 2.0 * t0 - t1;
                var d = 2.0 * y0 - 2.0 * y1 + t0 + t1;
                _splineSegments.Add(new SplineSegment(pts[i].x, pts[i + 1].x, a, b, c, d));
            }
        }

        private double EvaluateSpline(double x)
        {
            if (_splineSegments.Count == 0) return 0;

            // Outside the anchors the curve is held flat at the first and last anchor values.
            if (x <= _splineSegments[0].X0) return _splineSegments[0].A;
            if (x >= _splineSegments[^1].X1) return _splineSegments[^1].Eval(1.0);

            // This is a linear search; an X on a shared boundary matches the earlier segment
            // first.
            var seg = _splineSegments.FirstOrDefault(s => x >= s.X0 && x <= s.X1);
            if (seg == null) return _splineSegments[^1].Eval(1.0);

            double t = (x - seg.X0) / (seg.X1 - seg.X0);
            return seg.Eval(t);
        }

        // ── APPLY TO TRAINING ─────────────────────────────────────

        [RelayCommand]
        private void ApplySyntheticToTraining()
        {
            if (!RequireEngineeringTuningAccess("Apply engineering-approved curve")) return;
            try
            {
                // Without a spline the command writes nothing, saves nothing and leaves the status
                // message unchanged.
                if (_splineSegments.Count == 0) return;
                int written = ApplySyntheticToCurrentContext();

                SaveCurrentTableSet();
                StatusMessage = $"Engineering-approved curve applied: {written} clean points saved for {SelectedVariable}.";
                RefreshVariableStatuses();
                RefreshAllStateStatuses();
                // This is set before the post-save refresh; the transition-tuning command sets it
                // false before its own refresh.
                _preserveAnchorsOnRefresh = true;
                RefreshChart();
                BuildFullVariableView();
                NotifyTrainingSavedSafely();
            }
            catch (Exception ex) { StatusMessage = $"Apply error: {ex.Message}"; }
        }

        [RelayCommand]
        private void ApplyEngineeringApprovedPointAllStates()
        {
            if (!RequireEngineeringTuningAccess("Apply engineering-approved point curve to all states")) return;
            // The batch run changes SelectedState and SelectedVariable through
            // PrepareSyntheticContext, so the user's selection is captured here and restored on
            // both success and failure.
            var originalState = SelectedState;
            var behaviorPoint = SelectedVariable;
            try
            {
                // Only the selected variable is filled, only in target states that lack its data,
                // and transitions are not tuned.
                int written = ApplyMissingEstimates(new[] { SelectedVariable }, GetBatchEstimateStates(), tuneTransitions: false, out _);
                RestoreBatchSelection(originalState, behaviorPoint);
                StatusMessage = written > 0
                    ? $"Applied engineering-approved {GetVariableLabel(behaviorPoint)} curve to {written} missing state point(s)."
                    : $"{GetVariableLabel(behaviorPoint)} already has behavior data in every target state.";
            }
            catch (Exception ex)
            {
                RestoreBatchSelection(originalState, behaviorPoint);
                StatusMessage = $"All-state apply error: {ex.Message}";
            }
        }

        [RelayCommand]
        private void TuneEngineeringApprovedPointTransitions()
        {
            if (!RequireEngineeringTuningAccess("Tune engineering-approved point transitions")) return;
            try
            {
                // The tuned tables are saved before the chart refresh; edit mode is forced on and
                // anchor preservation off for this refresh.
                int changed = TuneTransitionsForBehaviorPoint(SelectedVariable, out var notes);
                SaveCurrentTableSet();
                AnchorEditMode = true;
                AnchorEditorExpanded = true;
                _preserveAnchorsOnRefresh = false;
                RefreshChart();
                BuildFullVariableView();
                RefreshAllStateStatuses();
                NotifyTrainingSavedSafely();
                StatusMessage = changed <= 0
                    ? "Transition tuning found no engineering-approved boundary jumps that needed adjustment."
                    : $"Transition tuning adjusted {changed} boundary value(s): {string.Join("; ", notes.Take(4))}{(notes.Count > 4 ? "; ..." : string.Empty)}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Transition tuning error: {ex.Message}";
            }
        }

        [RelayCommand]
        private void ApplyEngineeringApprovedAllMissingPoints()
        {
            if (!RequireEngineeringTuningAccess("Apply engineering-approved curves to all missing behavior points")) return;
            var originalState = SelectedState;
            var originalBehaviorPoint = SelectedVariable;
            try
            {
                // Every variable in the options list is processed, with transition tuning after
                // each one.
                var behaviorPoints = VariableOptions.Select(v => v.Name).ToArray();
                int written = ApplyMissingEstimates(behaviorPoints, GetBatchEstimateStates(), tuneTransitions: true, out var notes);
                RestoreBatchSelection(originalState, originalBehaviorPoint);
                StatusMessage = written > 0
                    ? $"Applied engineering-approved curves to {written} missing state point(s). Transition tune: {FormatTransitionTuneSummary(notes)}"
                    : $"No missing behavior points found. Transition tune: {FormatTransitionTuneSummary(notes)}";
            }
            catch (Exception ex)
            {
                RestoreBatchSelection(originalState, originalBehaviorPoint);
                StatusMessage = $"All-missing apply error: {ex.Message}";
            }
        }

        /// <summary>
        /// For each variable and target state without data, switches the context, re-seeds anchors
        /// and writes them; the return value counts the variable/state pairs written. The save runs
        /// once after the loops, so an exception mid-loop skips it and propagates to the calling
        /// command.
        /// </summary>
        private int ApplyMissingEstimates(
            IReadOnlyList<string> behaviorPoints,
            IReadOnlyList<CompressorState> states,
            bool tuneTransitions,
            out List<string> transitionNotes)
        {
            transitionNotes = new List<string>();
            int written = 0;

            AnchorEditMode = true;
            AnchorEditorExpanded = true;

            foreach (var behaviorPoint in behaviorPoints)
            {
                foreach (var state in states)
                {
                    var table = _tableSet?.GetTable(state);
                    // States that already hold data for the variable are skipped, so existing
                    // training data is not overwritten.
                    if (HasBehaviorPointData(table, behaviorPoint))
                        continue;

                    PrepareSyntheticContext(state, behaviorPoint);
                    // If InitAnchors produced no spline, such as for an empty axis range, the pair
                    // is skipped and not counted.
                    if (_splineSegments.Count == 0) continue;
                    ApplySyntheticToCurrentContext();
                    written++;
                }

                if (tuneTransitions)
                {
                    // Transition tuning runs once per variable, after all its missing states have
                    // been filled.
                    TuneTransitionsForBehaviorPoint(behaviorPoint, out var behaviorNotes);
                    transitionNotes.AddRange(behaviorNotes);
                }
            }

            SaveCurrentTableSet();
            RefreshVariableStatuses();
            RefreshAllStateStatuses();
            BuildFullVariableView();
            NotifyTrainingSavedSafely();
            return written;
        }

        /// <summary>
        /// The selection, auto-scale and duration default are set before RefreshChart, and
        /// InitAnchors runs last so it seeds against whatever axis bounds that refresh left.
        /// </summary>
        private void PrepareSyntheticContext(CompressorState state, string behaviorPoint)
        {
            SelectedVariable = behaviorPoint;
            SelectedState = state.ToString();
            YAxisAutoScale = true;
            ResetStateDurationDefault();
            RefreshChart();
            InitAnchors();
        }
    }
}
