/*
 * Turns the anchored spline being edited into synthetic table rows, smooths value jumps between
 * linked compressor states, and works out the neighbor-state reference values that the chart draws
 * and warns about. ApplySyntheticToCurrentContext rewrites the selected state's table and stores
 * its anchors. Those anchor sets are what TuneTransitionsForBehaviorPoint needs before it will
 * edit a boundary. The neighbor methods share the _prev/_next transition fields.
 * LoadNeighborValues fills them, then UpdateTransitionMarkers turns them into chart lines and
 * bands and UpdateTransitionWarnings turns them into gap text. Raw table values are converted to
 * display units before any comparison or drawing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TelteRex.ViewModels;

public partial class TrainingDataVisualizerViewModel : ViewModelBase
{
    /// <summary>
    /// Builds a synthetic physics curve from the current spline and applies it
    /// to all RT demand points in the selected state table.
    /// Supports both demand-based and time-based states.
    /// Returns the number of synthetic points generated, or 0 on failure.
    /// </summary>
    private int ApplySyntheticToCurrentContext()
    {
        // An unparsable SelectedState returns 0 and leaves all tables untouched.
        if (!Enum.TryParse<CompressorState>(SelectedState, out var state)) return 0;
        var table = EnsureTable(state);

        // Preserve the median demand point so the transition state has a real RT anchor.
        var medianDemand = ResolveSyntheticMedianDemand(table);

        // Generate synthetic points along the spline using uniform x steps. This
        // keeps time-in-state sampling consistent.
        var newPoints = new List<StateDataPoint>((SyntheticPointSegments + 1));
        // There is one more point than there are segments, so both _xMin and _xMax are sampled.
        int pointCount = SyntheticPointSegments + 1;

        for (int i = 0; i < pointCount; i++)
        {
            // Example: _xMin 0, _xMax 100 and 20 segments give x = 0, 5, 10 … 100, which is 21
            // evenly spaced points.
            double x = _xMin + (_xMax - _xMin) * i / (double)SyntheticPointSegments;
            // The spline value is clamped to the visible Y range before it is converted back, so
            // stored values stay inside what the chart shows.
            double yDisplay = Math.Clamp(EvaluateSpline(x), _yMin, _yMax);

            var point = new StateDataPoint();
            // In a time-based table x is time-in-state and every row gets the same median demand.
            // In a demand-based table x is demand and time is fixed at 0.
            if (_currentTimeBased)
            {
                point.TimeInState = x;
                point.Demand = medianDemand;
            }
            else
            {
                point.Demand = x;
                point.TimeInState = 0;
            }

            // Start from proper interpolation so ALL variables get consistent
            // non-zero values. Then override just the selected variable.
            var baseValues = table.GetValues(point.Demand, point.TimeInState);
            // The interpolated dictionary is used directly when it has entries. Otherwise a fresh
            // empty one is made, so the indexer below always has a dictionary to write into.
            point.Values = baseValues.Count > 0
                ? baseValues
                : new Dictionary<string, double>();

            // Replace only the selected variable with the spline value
            point.Values[SelectedVariable] = ConvertFromDisplay(SelectedVariable, yDisplay);

            newPoints.Add(point);
        }

        // Replace table data points
        table.DataPoints = newPoints;
        // Derived values are resynced after the rows are swapped in, because only the selected
        // variable was overwritten.
        SyncDerivedThermodynamicValues(table.DataPoints);

        // Update metadata
        table.Metadata.DataPointCount = newPoints.Count;
        table.Metadata.TrainingDate = DateTime.UtcNow;
        table.Metadata.Description = $"Engineering-approved {SelectedVariable} curve for {BehaviorIdentity.Model} {BehaviorIdentity.Refrigerant} {SelectedState}.";
        table.Metadata.SourceType = "EngineeringApproved";
        // Marking the table Synthetic and EngineeringApproved is the same tagging that transition
        // tuning applies when it edits a boundary.
        table.Origin = TableOrigin.Synthetic;

        // Save anchor points for this variable so they can be reloaded later
        table.AnchorSets ??= new List<SyntheticAnchorSet>();
        // Removing the old set for this variable first keeps at most one anchor set per variable.
        // The boundary lookups below pick the first matching set.
        table.AnchorSets.RemoveAll(a => a.Variable == SelectedVariable);
        // Anchors are stored in raw units and sorted by X, so the first and last entries are the
        // entry and exit anchors.
        table.AnchorSets.Add(new SyntheticAnchorSet
        {
            Variable = SelectedVariable,
            Anchors = AnchorPoints
                .OrderBy(a => a.DataX)
                .Select(a => new SyntheticAnchorPoint
                {
                    X = a.DataX,
                    Y = ConvertFromDisplay(SelectedVariable, a.DataY),
                    IsFixed = a.IsFixed
                })
                .ToList()
        });

        // On success this is always SyntheticPointSegments + 1.
        return newPoints.Count;
    }

    /// <summary>
    /// Takes the middle demand of the points on screen, or of the table's own points when none are
    /// shown. With no points at all it falls back to 50.
    /// </summary>
    private double ResolveSyntheticMedianDemand(StateSimulationTable table)
    {
        var contextPoints = _currentPts.Count > 0 ? _currentPts : table.DataPoints;
        if (contextPoints.Count <= 0)
        {
            return 50.0;
        }

        // Takes the upper-middle element of the sorted list: 5 points give index 2 (the true
        // median), and 4 points also give index 2 (the third value).
        return contextPoints.Select(p => p.Demand).OrderBy(v => v).ElementAt(contextPoints.Count / 2);
    }

    /// <summary>Saves the full state table set as the current behavior table file.</summary>
    private void SaveCurrentTableSet()
    {
        string path = GetSaveBehaviorTablePath();
        // Writes indented JSON with camelCase property names.
        var opts = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        SaveTableSet(path, opts);
    }

    /// <summary>
    /// Restores a variable and state selection with the anchor editor open. The preserve flag is
    /// cleared before RefreshChart and BuildFullVariableView run, so both see it as false.
    /// </summary>
    private void RestoreBatchSelection(string selectedState, string selectedPoint)
    {
        // The variable is assigned before the state, so the state change already sees the restored
        // variable.
        SelectedVariable = selectedPoint;
        SelectedState = selectedState;
        AnchorEditMode = true;
        AnchorEditorExpanded = true;
        _preserveAnchorsOnRefresh = false;
        RefreshChart();
        BuildFullVariableView();
    }

    /// <summary>
    /// Lists the six states that batch operations walk through. A new array is returned on each
    /// call.
    /// </summary>
    private static IReadOnlyList<CompressorState> GetBatchEstimateStates()
    {
        return new[]
        {
            CompressorState.IDLE,
            CompressorState.STARTING,
            CompressorState.RUNNING,
            CompressorState.STOPPING,
            CompressorState.FAULT,
            CompressorState.POWER_INTERRUPTING
        };
    }

    private static bool HasBehaviorPointData(StateSimulationTable? table, string behaviorPoint)
    {
        // A null table or a null DataPoints list gives null here, and comparing to true turns that
        // into false.
        return table?.DataPoints?.Any(p => p.Values.ContainsKey(behaviorPoint)) == true;
    }

    /// <summary>
    /// Example: five notes give "5 boundary value(s) adjusted (n1; n2; n3; ...)". Only the first
    /// three are shown.
    /// </summary>
    private static string FormatTransitionTuneSummary(IReadOnlyList<string> notes)
    {
        if (notes.Count == 0)
            return "no boundary jumps needed adjustment";

        return $"{notes.Count} boundary value(s) adjusted ({string.Join("; ", notes.Take(3))}{(notes.Count > 3 ? "; ..." : "")})";
    }

    /// <summary>
    /// For each transition rule, finds the behavior point's value at the end of the source state
    /// and at the start of the target state. When the gap matters, it copies one side's value onto
    /// the other side's boundary row and its edge anchor. Returns how many boundaries changed, with
    /// one note per change.
    /// </summary>
    private int TuneTransitionsForBehaviorPoint(string behaviorPoint, out List<string> notes)
    {
        notes = new List<string>();
        if (_tableSet == null)
            return 0;

        // A set, so a table edited by several rules is resynced only once at the end.
        var processedStates = new HashSet<StateSimulationTable>();
        int tunedBoundaries = 0;

        foreach (var rule in TransitionTuneRules)
        {
            var sourceTable = _tableSet.GetTable(rule.Source);
            var targetTable = _tableSet.GetTable(rule.Target);
            // Both tables must have at least one row carrying the behavior point; otherwise the
            // rule is skipped.
            if (!TryGetBoundaryPoint(sourceTable, behaviorPoint, atEnd: true, out var sourcePoint)
                || !TryGetBoundaryPoint(targetTable, behaviorPoint, atEnd: false, out var targetPoint))
                continue;

            if (sourcePoint == null || targetPoint == null)
                continue;

            if (!TryResolveTransitionRawValues(sourceTable, targetTable, sourcePoint, targetPoint, behaviorPoint,
                out var sourceRaw, out var targetRaw, out var matchedDemand))
                continue;

            var sourceDisplay = ConvertForDisplay(behaviorPoint, sourceRaw);
            var targetDisplay = ConvertForDisplay(behaviorPoint, targetRaw);
            // The gap is measured in display units, so the 2% / 0.25 tolerance applies to the
            // numbers the user sees.
            var gap = Math.Abs(sourceDisplay - targetDisplay);

            if (!IsSignificantTransitionGap(sourceDisplay, targetDisplay))
                continue;

            // The rule picks which side changes. Tuning the exit copies the target's entry value
            // into the source; tuning the entry copies the source's exit value into the target.
            var tuneExit = rule.TuneSide == TransitionTuneSide.SourceExit;
            var table = tuneExit ? sourceTable : targetTable;
            var point = tuneExit ? sourcePoint : targetPoint;
            var value = tuneExit ? targetRaw : sourceRaw;

            // A side is editable only if its table has a non-empty anchor set for this variable.
            if (table == null || !CanTuneBehaviorPointBoundary(table, behaviorPoint))
            {
                // When values were compared at a matched demand, there is no swap to the other
                // side and the rule is skipped.
                if (matchedDemand != null)
                    continue;

                // Without demand matching, the opposite side is tried once, with the value
                // direction reversed to match.
                tuneExit = !tuneExit;
                table = tuneExit ? sourceTable : targetTable;
                point = tuneExit ? sourcePoint : targetPoint;
                value = tuneExit ? targetRaw : sourceRaw;

                if (table == null || !CanTuneBehaviorPointBoundary(table, behaviorPoint))
                    continue;
            }

            // The row and its edge anchor are both updated, so regenerating the curve from the
            // anchors reproduces the tuned boundary.
            point.Values[behaviorPoint] = value;
            SetBoundaryAnchorValue(table, behaviorPoint, atEnd: tuneExit, value);
            table.Metadata.TrainingDate = DateTime.UtcNow;
            table.Metadata.SourceType = "EngineeringApproved";
            table.Origin = TableOrigin.Synthetic;
            processedStates.Add(table);
            tunedBoundaries++;

            var unit = _chartMetadata.GetDisplayUnit(behaviorPoint, IsMetric);
            var unitText = string.IsNullOrWhiteSpace(unit) ? "" : " " + unit;
            var side = tuneExit ? $"{rule.Source} exit" : $"{rule.Target} entry";
            // The demand suffix appears only when the comparison used an interpolated demand.
            var demandSuffix = matchedDemand is null
                ? string.Empty
                : $" at {matchedDemand.Value:F1}% demand";
            notes.Add($"{rule.Source}->{rule.Target}: {side} matched{demandSuffix}, gap {gap:F1}{unitText}");
        }

        // Derived thermodynamic values are recomputed once per edited table, after all rules have
        // run.
        foreach (var table in processedStates)
        {
            SyncDerivedThermodynamicValues(table.DataPoints);
        }

        return tunedBoundaries;
    }

    /// <summary>
    /// Gets the two raw values to compare. By default these are the boundary rows' own values. When
    /// one table is demand-based and the other time-based, the demand-based side is instead read at
    /// the demand of the other side's boundary row. Example: a demand-based source and a time-based
    /// target whose first row sits at 40% give the source's value at 40%, not at its highest
    /// demand.
    /// </summary>
    private static bool TryResolveTransitionRawValues(
        StateSimulationTable? sourceTable,
        StateSimulationTable? targetTable,
        StateDataPoint sourcePoint,
        StateDataPoint targetPoint,
        string behaviorPoint,
        out double sourceRaw,
        out double targetRaw,
        out double? matchedDemand)
    {
        matchedDemand = null;
        // Both boundary rows were chosen because they contain behaviorPoint, so these lookups find
        // the key.
        sourceRaw = sourcePoint.Values[behaviorPoint];
        targetRaw = targetPoint.Values[behaviorPoint];

        if (sourceTable?.LookupMode == LookupMode.DemandBasedInterpolation
            && targetTable is { LookupMode: LookupMode.TimeBasedInterpolation }
            && TryGetTableValueAtDemand(sourceTable, behaviorPoint, targetPoint.Demand, out var sourceAtTargetDemand))
        {
            sourceRaw = sourceAtTargetDemand;
            matchedDemand = targetPoint.Demand;
        }
        else if (targetTable?.LookupMode == LookupMode.DemandBasedInterpolation
            && sourceTable is { LookupMode: LookupMode.TimeBasedInterpolation }
            && TryGetTableValueAtDemand(targetTable, behaviorPoint, sourcePoint.Demand, out var targetAtSourceDemand))
        {
            targetRaw = targetAtSourceDemand;
            matchedDemand = sourcePoint.Demand;
        }

        // Fails if either value is NaN or infinite, so such values never reach the gap test.
        return IsFinite(sourceRaw) && IsFinite(targetRaw);
    }

    /// <summary>
    /// Reads one variable from a table at the given demand with time-in-state 0. It fails for a
    /// non-finite demand, a missing key or a non-finite result.
    /// </summary>
    private static bool TryGetTableValueAtDemand(StateSimulationTable table, string behaviorPoint, double demand, out double rawValue)
    {
        rawValue = 0;
        if (!IsFinite(demand))
            return false;

        var values = table.GetValues(demand, 0);
        return values.TryGetValue(behaviorPoint, out rawValue) && IsFinite(rawValue);
    }

    private static bool TryGetBoundaryPoint(StateSimulationTable? table, string behaviorPoint, bool atEnd, out StateDataPoint? point)
    {
        point = null;
        if (table?.DataPoints is null || table.DataPoints.Count == 0)
            return false;

        // Demand-based tables are ordered by demand; any other lookup mode is ordered by
        // time-in-state. Only rows carrying the variable count.
        var candidates = (table.LookupMode == LookupMode.DemandBasedInterpolation
            ? table.DataPoints.OrderBy(p => p.Demand)
            : table.DataPoints.OrderBy(p => p.TimeInState))
            .Where(p => p.Values.ContainsKey(behaviorPoint))
            .ToList();

        if (candidates.Count == 0)
            return false;

        // atEnd picks the last (exit) row; otherwise the first (entry) row is picked.
        point = atEnd ? candidates[^1] : candidates[0];
        return true;
    }

    private static bool CanTuneBehaviorPointBoundary(StateSimulationTable table, string behaviorPoint)
    {
        var anchorSets = table.AnchorSets;
        if (anchorSets is null)
            return false;

        // Variable names are compared with an exact, case-sensitive match.
        return anchorSets.Any(set => string.Equals(set.Variable, behaviorPoint, StringComparison.Ordinal) && set.Anchors.Count > 0);
    }

    private static bool IsSignificantTransitionGap(double sourceDisplay, double targetDisplay)
    {
        var gap = Math.Abs(sourceDisplay - targetDisplay);
        var baseline = Math.Max(Math.Abs(sourceDisplay), Math.Abs(targetDisplay));
        // The tolerance is 2% of the larger magnitude, but never below 0.25. Example: 100 vs 95
        // gives tolerance 2 and gap 5, which counts; 1.0 vs 0.8 gives tolerance 0.25 and gap 0.2,
        // which does not.
        var tolerance = Math.Max(baseline * 0.02, 0.25);
        return gap > tolerance;
    }

    private static void SetBoundaryAnchorValue(
        StateSimulationTable table,
        string behaviorPoint,
        bool atEnd,
        double rawValue)
    {
        // Only the first anchor set for the variable is used. An empty or missing set means
        // nothing is changed.
        var anchorSet = table.AnchorSets?.FirstOrDefault(anchorSet => string.Equals(anchorSet.Variable, behaviorPoint, StringComparison.Ordinal));
        if (anchorSet?.Anchors is null || anchorSet.Anchors.Count == 0)
            return;

        // The edge anchor is the one with the lowest X for an entry, or the highest X for an exit,
        // whatever order the list is stored in.
        var boundaryAnchor = atEnd
            ? anchorSet.Anchors.OrderBy(a => a.X).Last()
            : anchorSet.Anchors.OrderBy(a => a.X).First();

        // The value is stored in raw units, like the anchors saved when the curve was applied.
        boundaryAnchor.Y = rawValue;
    }


    // ==========================================
    // NEIGHBOR TRANSITION VALUES
    // ==========================================

    private void LoadNeighborValues()
    {
        // Every field is reset first, so a missing neighbor leaves NaN and an empty name. The
        // marker and warning code treats that as nothing to show.
        _prevTransitionDataY = double.NaN;
        _prevTransitionDataYAlt = double.NaN;
        _nextTransitionDataY = double.NaN;
        _nextTransitionDataYAlt = double.NaN;
        _prevStateName = string.Empty;
        _nextStateName = string.Empty;
        TransitionMarkers.Clear();
        TransitionBands.Clear();

        if (_tableSet == null || !Enum.TryParse<CompressorState>(SelectedState, out var curState)) return;

        // The state's position in StateOrder indexes StateFlow. States not found, or beyond
        // StateFlow's length, get no neighbors.
        int idx = Array.IndexOf(StateOrder, curState);
        if (idx < 0 || idx >= StateFlow.Length) return;

        var (prevState, nextState) = StateFlow[idx];

        // --- Previous state ---
        if (prevState.HasValue)
        {
            // There are three cases. A demand-based neighbor that can be read at the current
            // state's entry demand gives one value labeled with that demand. Any other
            // demand-based neighbor gives a min/max range. Everything else gives the neighbor's
            // exit row.
            var prevTable = _tableSet.GetTable(prevState.Value);
            if (prevTable?.LookupMode == LookupMode.DemandBasedInterpolation
                && TryGetBoundaryDemand(curState, atEnd: false, out var currentStartDemand)
                && TryGetNeighborDemandValue(prevState.Value, currentStartDemand, out var matchedPrevY))
            {
                _prevTransitionDataY = matchedPrevY;
                _prevStateName = $"{prevState.Value} @{currentStartDemand:F0}%";
            }
            else if (prevTable?.LookupMode == LookupMode.DemandBasedInterpolation)
            {
                var (prevMin, prevMax) = GetNeighborDemandRange(prevState.Value);
                if (!double.IsNaN(prevMin))
                {
                    _prevTransitionDataY = prevMin;
                    _prevTransitionDataYAlt = prevMax;
                    _prevStateName = prevState.Value.ToString();
                }
            }
            else
            {
                double exitY = GetNeighborExitValue(prevState.Value, isExit: true);
                if (!double.IsNaN(exitY))
                {
                    _prevTransitionDataY = exitY;
                    _prevStateName = prevState.Value.ToString();
                }
            }
        }

        // --- Next state ---
        if (nextState.HasValue)
        {
            // Mirrors the previous-state logic, using the current state's exit demand and the
            // neighbor's entry row.
            var nextTable = _tableSet.GetTable(nextState.Value);
            if (nextTable?.LookupMode == LookupMode.DemandBasedInterpolation
                && TryGetBoundaryDemand(curState, atEnd: true, out var currentEndDemand)
                && TryGetNeighborDemandValue(nextState.Value, currentEndDemand, out var matchedNextY))
            {
                _nextTransitionDataY = matchedNextY;
                _nextStateName = $"{nextState.Value} @{currentEndDemand:F0}%";
            }
            else if (nextTable?.LookupMode == LookupMode.DemandBasedInterpolation)
            {
                var (nextMin, nextMax) = GetNeighborDemandRange(nextState.Value);
                if (!double.IsNaN(nextMin))
                {
                    _nextTransitionDataY = nextMin;
                    _nextTransitionDataYAlt = nextMax;
                    _nextStateName = nextState.Value.ToString();
                }
            }
            else
            {
                double entryY = GetNeighborExitValue(nextState.Value, isExit: false);
                if (!double.IsNaN(entryY))
                {
                    _nextTransitionDataY = entryY;
                    _nextStateName = nextState.Value.ToString();
                }
            }
        }
    }

    /// <summary>
    /// Reads the demand of the current state's first or last row that carries the selected
    /// variable, ordered as TryGetBoundaryPoint orders it. Non-finite demands are rejected.
    /// </summary>
    private bool TryGetBoundaryDemand(CompressorState state, bool atEnd, out double demand)
    {
        demand = 0;
        var table = _tableSet?.GetTable(state);
        if (!TryGetBoundaryPoint(table, SelectedVariable, atEnd, out var p) || p == null)
            return false;

        demand = p.Demand;
        return IsFinite(demand);
    }

    /// <summary>
    /// Gets the display-unit value at the exit (isExit=true) or entry (isExit=false) boundary of a neighbor state table.
    /// Returns NaN if state/variable not found.
    /// </summary>
    private double GetNeighborExitValue(CompressorState neighborState, bool isExit)
    {
        // A missing or empty table gives NaN, which LoadNeighborValues treats as having no
        // neighbor value.
        var table = _tableSet?.GetTable(neighborState);
        if (table == null || table.DataPoints.Count == 0) return double.NaN;

        var candidates = table.DataPoints
            .Where(p => p.Values.ContainsKey(SelectedVariable))
            .ToList();
        if (!candidates.Any()) return double.NaN;

        StateDataPoint target;
        // Time-based tables are ordered by time-in-state; other modes are ordered by demand. The
        // last row is the exit and the first is the entry.
        if (isExit)
            target = table.LookupMode == LookupMode.TimeBasedInterpolation
                ? candidates.OrderBy(p => p.TimeInState).Last()
                : candidates.OrderBy(p => p.Demand).Last();
        else
            target = table.LookupMode == LookupMode.TimeBasedInterpolation
                ? candidates.OrderBy(p => p.TimeInState).First()
                : candidates.OrderBy(p => p.Demand).First();

        double raw = target.Values[SelectedVariable];
        return ConvertForDisplay(SelectedVariable, raw);
    }

    /// <summary>
    /// Only demand-based neighbors qualify. The interpolated raw value is converted to display
    /// units before it is returned.
    /// </summary>
    private bool TryGetNeighborDemandValue(CompressorState neighborState, double demand, out double value)
    {
        value = double.NaN;
        var table = _tableSet?.GetTable(neighborState);
        if (table == null || table.LookupMode != LookupMode.DemandBasedInterpolation)
            return false;

        if (!TryGetTableValueAtDemand(table, SelectedVariable, demand, out var raw))
            return false;

        value = ConvertForDisplay(SelectedVariable, raw);
        return true;
    }

    /// <summary>
    /// For demand-based neighbor states, returns the Y-axis value at min and max demand across all its data points.
    /// </summary>
    private (double minY, double maxY) GetNeighborDemandRange(CompressorState neighborState)
    {
        // Returns the lowest and highest display value among rows that carry the variable,
        // whatever demand those rows sit at.
        var table = _tableSet?.GetTable(neighborState);
        if (table == null || table.LookupMode != LookupMode.DemandBasedInterpolation)
            return (double.NaN, double.NaN);

        var relevantPoints = table.DataPoints
            .Where(p => p.Values.ContainsKey(SelectedVariable))
            .Select(p => ConvertForDisplay(SelectedVariable, p.Values[SelectedVariable]))
            .ToList();

        if (!relevantPoints.Any()) return (double.NaN, double.NaN);

        return (relevantPoints.Min(), relevantPoints.Max());
    }

    /// <summary>
    /// Populates TransitionMarkers with dashed lines for each neighbor transition value.
    /// Called after _prevTransitionDataY / _nextTransitionDataY are computed.
    /// </summary>
    private void UpdateTransitionMarkers()
    {
        TransitionMarkers.Clear();
        TransitionBands.Clear();

        // An empty or inverted Y range produces no markers or bands.
        if (_yMax <= _yMin) return;

        // ── Previous state ─────────────────────────────────────────────────────
        if (!double.IsNaN(_prevTransitionDataY))
        {
            // A set Alt value means LoadNeighborValues stored a min/max range rather than a single
            // value, so two lines and a band are drawn.
            if (!double.IsNaN(_prevTransitionDataYAlt))
            {
                // Range band: entry (_prevTransitionDataY) to exit (_prevTransitionDataYAlt)
                double cyEntry = Cy(Math.Clamp(_prevTransitionDataY, _yMin, _yMax));
                double cyExit  = Cy(Math.Clamp(_prevTransitionDataYAlt, _yMin, _yMax));
                // The min and max labels are offset +2 and −13 from their lines, which puts them
                // on opposite sides.
                TransitionMarkers.Add(new TransitionMarker
                {
                    LineY   = cyEntry,
                    LabelY  = cyEntry + 2,
                    Label   = $"← {_prevStateName} min: {_prevTransitionDataY:F0}",
                    IsEntry = true,
                });
                TransitionMarkers.Add(new TransitionMarker
                {
                    LineY   = cyExit,
                    LabelY  = cyExit - 13,
                    Label   = $"← {_prevStateName} max: {_prevTransitionDataYAlt:F0}",
                    IsEntry = true,
                });
                // Shading band between min and max
                double bTop    = Math.Min(cyEntry, cyExit);
                double bHeight = Math.Abs(cyEntry - cyExit);
                // No band is drawn when the two lines are within one unit of each other.
                if (bHeight > 1)
                    TransitionBands.Add(new TransitionBand { TopY = bTop, Height = bHeight, IsEntry = true });
            }
            else
            {
                double cy = Cy(Math.Clamp(_prevTransitionDataY, _yMin, _yMax));
                TransitionMarkers.Add(new TransitionMarker
                {
                    LineY   = cy,
                    LabelY  = cy - 13,
                    Label   = $"← {_prevStateName} exit: {_prevTransitionDataY:F0}",
                    IsEntry = true,
                });
            }
        }

        // ── Next state ─────────────────────────────────────────────────────────
        if (!double.IsNaN(_nextTransitionDataY))
        {
            // Same layout as the previous-state markers, flagged IsEntry = false.
            if (!double.IsNaN(_nextTransitionDataYAlt))
            {
                // Range band for next state
                double cyMin = Cy(Math.Clamp(_nextTransitionDataY, _yMin, _yMax));
                double cyMax = Cy(Math.Clamp(_nextTransitionDataYAlt, _yMin, _yMax));
                TransitionMarkers.Add(new TransitionMarker
                {
                    LineY   = cyMin,
                    LabelY  = cyMin + 2,
                    Label   = $"{_nextStateName} min →: {_nextTransitionDataY:F0}",
                    IsEntry = false,
                });
                TransitionMarkers.Add(new TransitionMarker
                {
                    LineY   = cyMax,
                    LabelY  = cyMax - 13,
                    Label   = $"{_nextStateName} max →: {_nextTransitionDataYAlt:F0}",
                    IsEntry = false,
                });
                // Shading band between min and max
                double bTop    = Math.Min(cyMin, cyMax);
                double bHeight = Math.Abs(cyMin - cyMax);
                if (bHeight > 1)
                    TransitionBands.Add(new TransitionBand { TopY = bTop, Height = bHeight, IsEntry = false });
            }
            else
            {
                double cy = Cy(Math.Clamp(_nextTransitionDataY, _yMin, _yMax));
                TransitionMarkers.Add(new TransitionMarker
                {
                    LineY   = cy,
                    LabelY  = cy + 2,
                    Label   = $"{_nextStateName} entry →: {_nextTransitionDataY:F0}",
                    IsEntry = false,
                });
            }
        }
    }

    /// <summary>Computes the transition warning strings and HasTransitionWarning after canvas refresh.</summary>
    private void UpdateTransitionWarnings()
    {
        bool hasWarning = false;
        // At least two anchors are needed. The lowest-X anchor is checked against the previous
        // state and the highest-X anchor against the next state.
        if (AnchorPoints.Count >= 2)
        {
            var sortedAnchors = AnchorPoints.OrderBy(a => a.DataX).ToList();
            double firstAnchorY = sortedAnchors.First().DataY;
            double lastAnchorY  = sortedAnchors.Last().DataY;

            bool prevWarn;
            // A range neighbor goes through FormatRangeGap; a single value goes through FormatGap.
            PrevTransitionInfo = !double.IsNaN(_prevTransitionDataYAlt)
                ? FormatRangeGap(_prevStateName, _prevTransitionDataY, _prevTransitionDataYAlt, firstAnchorY, "entry", out prevWarn)
                : FormatGap(_prevStateName, _prevTransitionDataY, firstAnchorY, "entry", out prevWarn);

            bool nextWarn;
            NextTransitionInfo = !double.IsNaN(_nextTransitionDataYAlt)
                ? FormatRangeGap(_nextStateName, _nextTransitionDataY, _nextTransitionDataYAlt, lastAnchorY, "exit", out nextWarn)
                : FormatGap(_nextStateName, _nextTransitionDataY, lastAnchorY, "exit", out nextWarn);

            // One warning on either side is enough to raise HasTransitionWarning.
            hasWarning = prevWarn || nextWarn;
        }
        else
        {
            PrevTransitionInfo = string.Empty;
            NextTransitionInfo = string.Empty;
        }

        HasTransitionWarning = hasWarning;
    }

    /// <summary>
    /// Returns an empty string with no warning when there is no neighbor name or value. The gap is
    /// a percentage of _yMax, not of the Y span.
    /// </summary>
    private string FormatGap(string stateName, double refY, double anchorY, string role, out bool isWarning)
    {
        isWarning = false;
        if (string.IsNullOrEmpty(stateName) || double.IsNaN(refY)) return string.Empty;
        double diff   = anchorY - refY;
        // Example: _yMax 200 and diff −20 give 10%, which is over 8%, so the text reads "⚠ … gap:
        // -20 (10%)". When _yMax ≤ 0 the percentage is 0 and no warning is raised.
        double pct    = _yMax > 0 ? Math.Abs(diff) / _yMax * 100.0 : 0;
        isWarning     = pct > 8.0;
        string symbol = isWarning ? "⚠" : "✓";
        // Only positive gaps get an explicit "+"; negative ones already carry their minus sign.
        string sign   = diff >= 0 ? "+" : "";
        return $"{symbol}  {stateName} {role} gap: {sign}{diff:F0}  ({pct:F0}%)";
    }
}
