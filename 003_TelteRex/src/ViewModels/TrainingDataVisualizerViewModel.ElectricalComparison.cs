/*
 * Builds the electrical consistency check for a compressor behavior table, and draws and edits the
 * startup threshold lines on the same plot. ElectricalSamples turns each state's table into a
 * dense, ordered series of variable values. RefreshElectricalComparison uses that series to
 * compare model current with current derived from power and voltage, fills one row per state,
 * traces the calculated-current curve and sets the summary. ExpandYAxisForCalculatedCurrent uses
 * the same samples so the calculated curve fits the axis. Threshold lines are placed from resolved
 * values, and dragging one writes a register override into the table set.
 */
using System;
using System.CodeDom.Compiler;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Views;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace TelteRex.ViewModels;

public partial class TrainingDataVisualizerViewModel : ViewModelBase
{
    private IEnumerable<(double x, IReadOnlyDictionary<string, double> values)> ElectricalSamples(CompressorState state)
    {
        var table = _tableSet?.GetTable(state);
        // An absent table or one with no data points yields an empty sequence, which the
        // comparison reports as missing data.
        if (table?.DataPoints.Count is not > 0) yield break;
        var timed = IsStateTimeBased(state);
        // Time-based states are sampled along time-in-state; other states are sampled along
        // demand.
        var xs = table.DataPoints.Select(p => timed ? p.TimeInState : p.Demand).ToList();
        var min = xs.Min(); var max = xs.Max();
        // Adds 121 evenly spaced points so the curve is smooth between the stored points. For
        // example, a range of 20 to 80 gives a step of 0.5. Distinct then removes stored x values
        // that coincide with grid points.
        xs.AddRange(Enumerable.Range(0, 121).Select(i => min + (max - min) * i / 120.0));
        foreach (var x in xs.Distinct().OrderBy(x => x))
        {
            // A timed state holds demand at the first data point's value and varies time. A demand
            // state varies demand with time fixed at 0. The result is copied so the spline
            // override below does not write into the table's dictionary.
            var values = new Dictionary<string, double>(table.GetValues(timed ? table.DataPoints[0].Demand : x, timed ? x : 0));
            if (_hasEditedAnchors && AnchorEditMode && state.ToString() == SelectedState && AnchorPoints.Count >= 2 &&
                SelectedVariable is "Amps" or "ActualPowerKW" or "MainVoltage")
            {
                // While anchors are being edited for this state, the spline replaces the table
                // value, so the check reflects unsaved edits.
                values[SelectedVariable] = ConvertFromDisplay(SelectedVariable, EvaluateSpline(x));
            }
            yield return (x, values);
        }
    }
    private void RefreshElectricalComparison()
    {
        OnPropertyChanged(nameof(IsCurrentComparisonVisible));
        OnPropertyChanged(nameof(ElectricalPlotClip));
        ElectricalStateChecks.Clear();
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            var compressorIsTT = SelectedCompressorType == "TT";
            // TT compressors use a different fault bit for the current limit. The resolved limit
            // may be null when no callback is set.
            var fault = compressorIsTT ? "FaultWord1_Bit4" : "VtTFault1_Bit1";
            var limit = GetFaultManagerLimit?.Invoke(SelectedCompressorType, fault, false);
            var any = false;
            foreach (var state in Enum.GetValues<CompressorState>())
            {
                var samples = ElectricalSamples(state).ToArray();
                var modelCurrents = new List<double>();
                var ratedPower = new List<double>();
                var calcCurrents = new List<double>();
                double maxKw = 0, maxAmp = 0, maxPct = 0;
                bool missing = samples.Length == 0, critical = false, segmentOpen = false;
                int pairs = 0;
                foreach (var (x, values) in samples)
                {
                    bool current = CompressorElectricalConsistency.TryGetModelCurrent(values, out var modelCurrent);
                    bool power = values.TryGetValue("ActualPowerKW", out var kw) && double.IsFinite(kw) && kw >= 0;
                    // A calculated current needs a finite, non-negative power and a voltage entry.
                    // Otherwise calc stays null.
                    double? calc = power && values.TryGetValue("MainVoltage", out var volts)
                        ? CompressorElectricalConsistency.CalculateCurrent(kw, volts) : null;
                    if (current) modelCurrents.Add(modelCurrent);
                    if (power) ratedPower.Add(kw);
                    if (calc is { } calcCurrent) calcCurrents.Add(calcCurrent);
                    // Only the selected state is drawn. A sample without a calculated current ends
                    // the segment, and the next valid point starts a new figure.
                    if (IsCurrentComparisonVisible && state.ToString() == SelectedState)
                    {
                        if (calc is { } p)
                        {
                            var pt = new Point(Cx(x), Cy(p));
                            if (segmentOpen) context.LineTo(pt, true, false); else context.BeginFigure(pt, false, false);
                            segmentOpen = true;
                        }
                        else segmentOpen = false;
                    }
                    // Any sample lacking either current marks the state as missing, but samples
                    // that have both currents are still compared.
                    if (!current || calc is not { } c) { missing = true; continue; }
                    pairs++;
                    var delta = Math.Abs(modelCurrent - c);
                    maxAmp = Math.Max(maxAmp, delta);
                    // The larger of the two currents, floored at 1 A, is the base. For example,
                    // model 50 A against calculated 40 A gives 10/50, or 20%.
                    maxPct = Math.Max(maxPct, delta / Math.Max(1, Math.Max(modelCurrent, c)) * 100);
                    // Turns the ampere gap into kW using three-phase power at power factor 0.9.
                    // For example, 10 A at 400 V gives 10 × 1.732 × 400 × 0.9 / 1000 ≈ 6.2 kW.
                    maxKw = Math.Max(maxKw, delta * Math.Sqrt(3) * values["MainVoltage"] * 0.9 / 1000);
                    critical |= CompressorElectricalConsistency.IsCritical(modelCurrent, c, limit);
                }
                any |= missing || critical;
                // Missing data outranks a critical difference in the status text.
                var status = missing ? ElectricalText("Missing", "Missing data") : critical ? ElectricalText("Critical", "Check difference") : ElectricalText("Within", "Within tolerance");
                var notes = $"{state} · {status} · {maxPct:F1}% · {ElectricalText("Rule", "Comparison assumes three-phase power and PF 0.90. Warning: at least 20% and 5 A difference, or a different current-fault verdict. Diagnostic only.")}";
                // With no compared pairs, the difference columns show a dash instead of 0.0.
                ElectricalStateChecks.Add(new ElectricalStateCheck(state.ToString(), Range(ratedPower), Range(modelCurrents), Range(calcCurrents), pairs == 0 ? "—" : $"{maxAmp:F1}", pairs == 0 ? "—" : $"{maxKw:F1}", status, notes, missing || critical));
            }
            context.Close(); geometry.Freeze(); CalculatedCurrentGeometry = geometry;
            HasElectricalConsistencyWarning = any;
            var count = ElectricalStateChecks.Count(c => c.Critical);
            ElectricalConsistencySummary = any
                ? string.Format(ElectricalText("SummaryWarning", "Review electrical consistency in {0} state(s)"), count)
                : ElectricalText("SummaryGood", "Power and current agree within the comparison tolerance");
        }
    }
    /// <summary>
    /// Values spread by less than 0.05 show as one number, taken from the first element. An empty
    /// list shows a dash.
    /// </summary>
    private static string Range(List<double> values) => values.Count == 0 ? "—" : Math.Abs(values.Max() - values.Min()) < 0.05 ? $"{values[0]:F1}" : $"{values.Min():F1}–{values.Max():F1}";
    private void ExpandYAxisForCalculatedCurrent(ref double minimum, ref double maximum)
    {
        if (!IsCurrentComparisonVisible) return;
        foreach (var state in Enum.GetValues<CompressorState>())
            foreach (var (_, values) in ElectricalSamples(state))
                if (values.TryGetValue("ActualPowerKW", out var kw) && values.TryGetValue("MainVoltage", out var volts) &&
                    CompressorElectricalConsistency.CalculateCurrent(kw, volts) is { } current)
                    maximum = Math.Max(maximum, NiceRound(current * 1.1));
        // Keeps zero on the axis.
        minimum = Math.Min(0, minimum);
    }
    private void RefreshStartupThresholdLines()
    {
        foreach (var definition in CompressorStartupThresholdService.GetDefinitions(SelectedCompressorType)
            .Where(d => d.Variable == SelectedVariable))
        {
            var value = CompressorStartupThresholdService.Resolve(definition, _tableSet, _startupThresholdProfile);
            var brush = Application.Current?.TryFindResource("SystemAccentBrush") as Brush ?? Brushes.MediumPurple;
            // An out-of-range value still gets a line, clamped to the plot edge and marked with an
            // arrow showing which way the true value lies.
            var offScreen = value < _yMin || value > _yMax;
            LimitLines.Add(new LimitLine
            {
                StartupRegister = definition.Register,
                CanvasY = Math.Clamp(Cy(value), PlotTop, PlotBottom),
                PlotTop = PlotTop, PlotBottom = PlotBottom,
                Label = StartupThresholdLabel(definition, value) + (value > _yMax ? " ↑" : value < _yMin ? " ↓" : ""),
                LineColor = brush, DangerBrush = Brushes.Transparent, IsOffScreen = offScreen,
                ToolTipText = $"{definition.Name} · register {definition.Register} · {definition.Unit} (1:1).\n" +
                    "Drag vertically to edit. Save Changes publishes this threshold for compressors using this behavior table.\n" +
                    "Used by external control to estimate RAMPING / RUNNING; this is not an alarm or fault limit."
            });
        }
    }
    private static string StartupThresholdLabel(CompressorStartupThreshold definition, ushort value) =>
        $"{definition.Name} · {definition.Register} · {value:N0} {definition.Unit}";
    private void MoveStartupThresholdLine(LimitLine line, double canvasY)
    {
        // Non-finite drag positions are ignored, and so are edits without engineering tuning
        // access.
        if (!double.IsFinite(canvasY) || !RequireEngineeringTuningAccess("Edit compressor startup thresholds")) return;
        var definition = CompressorStartupThresholdService.GetDefinitions(SelectedCompressorType)
            .FirstOrDefault(d => d.Register == line.StartupRegister && d.Variable == SelectedVariable);
        // A non-positive plot height is rejected so the conversion below cannot divide by zero.
        if (definition is null || PlotH <= 0) return;
        // Inverts the value-to-canvas mapping. For example, with y from 0 to 100, PlotTop 0,
        // PlotBottom 200 and PlotH 200, a drag to 50 gives 150/200 × 100 = 75.
        var value = CompressorStartupThresholdService.Normalize(_yMin + (PlotBottom - Math.Clamp(canvasY, PlotTop, PlotBottom)) / PlotH * (_yMax - _yMin));
        // The override dictionary is created on first edit and keyed by register, so repeated
        // drags replace the earlier value.
        var tableSet = EnsureTableSet();
        (tableSet.StartupRegisterOverrides ??= new Dictionary<int, double>())[definition.Register] = value;
        HasUnsavedChanges = true;
        // Snaps the line to the normalized value, so it may not sit exactly where it was dropped.
        line.CanvasY = Math.Clamp(Cy(value), PlotTop, PlotBottom);
        line.Label = StartupThresholdLabel(definition, value) + " (unsaved)";
    }
}
