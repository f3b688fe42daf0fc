/*
 * Turns the run on display, live or loaded from a file, into the view model's captions, meters,
 * compressor rows, phase progress, trend plots and cursor readouts. RefreshHistoryPresentation
 * does the full rebuild. It picks one instant, which is the pinned time or else the end of the
 * visible window, and finds the sample at or before it with the binary search in SampleIndex. It
 * then cuts the samples down to the window with Slice and turns them into gap-aware series with
 * BuildPoints, which CreatePlot frames. Pan, zoom, range and full-history commands rewrite
 * HistoryPosition and HistoryWindow and then rebuild. Hovering only recomputes the cursor
 * readouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class HomeSystemOverviewViewModel : ObservableObject
{
    private void RefreshHistoryPresentation()
    {
        // A nested call made while a rebuild is already running, or while estimate settings are
        // being applied, returns at once and does nothing.
        if (_presentingHistory || _applyingEstimateSettings)
        {
            return;
        }

        _presentingHistory = true;
        // The finally block below clears the flag even when a step throws, so later refreshes are
        // not blocked for good.
        try
        {
        SetHistoryMessage(_historyMessageKey, _historyMessageDetail);
        var scopedRun = ScopeOverview(_displayRun);
        var samples = scopedRun?.Samples ?? Array.Empty<OverviewSample>();
        var header = scopedRun?.Header;
        // While following live, the viewport is moved to the largest position so the newest
        // samples stay in view.
        if (FollowLive)
        {
            SetViewportPosition(HistoryPositionMaximum);
        }
        else
        {
            SetViewportPosition(HistoryPosition);
        }

        // A HistoryWindow of 0 means the whole history, with the end at the full duration and
        // never less than 1 second; otherwise the end is the position plus the window, e.g. 120 +
        // 60 = 180.
        var windowEnd = HistoryWindow == 0 ? Math.Max(1d, HistoryDuration) : HistoryPosition + HistoryWindowSeconds;
        // A fixed inspection line deliberately never follows the live edge. Keep its sample and
        // combined PV/SP information visible; when data later arrives, the same instant remains.
        var start = HistoryPosition;
        // The pinned time wins; otherwise the window end is capped at the duration and clamped to
        // the range 0 to duration. For example, with an end of 180 and a duration of 150, the
        // instant becomes 150.
        var selected = _pinnedSeconds ?? Math.Min(windowEnd, HistoryDuration);
        selected = Math.Clamp(selected, 0, HistoryDuration);
        var sampleIndex = SampleIndex(samples, selected);
        var sample = sampleIndex >= 0 ? samples[sampleIndex] : null;
        // A sample older than max(0.3, 3 × interval) seconds counts as stale and is dropped, so
        // every readout shows a dash. With a 1 s interval the limit is 3 s: an instant of 150 with
        // the last sample at 146 gives no sample.
        if (sample is not null && selected - sample.Seconds > Math.Max(0.3, (header?.SampleIntervalSeconds ?? 1) * 3))
        {
            sample = null;
        }

        // The view counts as recorded unless it is following live on a live-capable view with no
        // loaded run and no pinned instant.
        var history = _loadedRun is not null || !CanFollowLive || !FollowLive || _pinnedSeconds.HasValue;
        RunCaption = scopedRun is null
            ? Text("NoTest")
            : (history ? Text("RecordedRun") : Text("LiveRun")) + " · " + header!.Name + " · " + IntegrationDisplayText.Localize(scopedRun.State.ToString());
        if (header is not null)
        {
            PlantName = header.PlantName;
            if (IsRecordedContext)
            {
                RuntimeText = Text("RecordedRun");
            }

            DesignCapacityText = header.CoolingBasisKw is { } design ? Capacity(design) : "—";
            // Circuits are counted as the number of distinct circuit numbers among the
            // compressors.
            PlantDescription = $"{header.Compressors.Length} {Text("Compressors")} · {header.Compressors.Select(c => c.Circuit).Distinct().Count()} {Text("Circuits")}";
        }
        CoolingText = sample?.CoolingKw is { } cooling ? Capacity(cooling) : "—";
        DeliveredCoolingSummary = SummaryMetric(sample?.CoolingKw);
        // Machine load is computed only when a sample exists; otherwise every load display falls
        // back to a dash or NaN.
        var plantLoadKw = sample is null ? null : header?.MachineLoadKw(sample);
        AppliedLoadSummary = SummaryMetric(plantLoadKw);
        AppliedLoadText = plantLoadKw is { } machineLoad ? Capacity(machineLoad) : "—";
        AppliedLoadMeterValue = plantLoadKw is { } appliedLoad
            ? SystemPointDisplayFormatter.PowerFromKilowatts(appliedLoad, Units)
            : double.NaN;
        // The pump-heat part is added only when it is nonzero.
        CampusBalanceText = sample?.Campus is { } campus
            ? $"{Text("CampusLoad")}: {Capacity(campus.LoadKw)} · {Text("OtherCooling")}: {Capacity(campus.OtherCoolingKw)} · {Text("CampusWaterCooling")}: {Capacity(campus.TotalCoolingKw)}{(campus.PumpHeatKw != 0 ? " · " + Text("PumpHeat") + ": " + Capacity(campus.PumpHeatKw) : "")}"
            : "";
        PowerText = sample?.PowerKw is { } power ? $"{power:N1} kW" : "—";
        WaterText = $"{(sample?.EnteringCelsius is { } entry ? Temperature(entry) : "—")} → {(sample?.LeavingCelsius is { } leave ? Temperature(leave) : "—")}";
        TargetText = sample?.TargetCelsius is { } target ? Temperature(target) : "—";
        CoolingMeterValue = sample?.CoolingKw is { } coolingNow
            ? SystemPointDisplayFormatter.PowerFromKilowatts(coolingNow, Units)
            : double.NaN;
        CoolingMeterMaximum = header?.CoolingBasisKw is { } meterBasis
            ? SystemPointDisplayFormatter.PowerFromKilowatts(meterBasis, Units)
            : double.NaN;
        PowerMeterValue = sample?.PowerKw ?? double.NaN;
        // The scale uses the largest power across all samples, not just the visible window, so it
        // stays put while panning; with no power values it starts from 0.
        PowerMeterMaximum = AutoMeterMaximum(samples.Where(sample => sample.PowerKw.HasValue)
            .Select(sample => sample.PowerKw!.Value).DefaultIfEmpty(0).Max());
        // With no sample at the instant, the time shows as 0.
        ValuesAtText = (history ? Text("RecordedValues") : Text("LiveValues")) + " · " + FormatTime(sample?.Seconds ?? 0);
        WindowRangeText = $"{FormatTime(start)} – {FormatTime(windowEnd)} · {Text("AvailableHistory")} {FormatTime(HistoryDuration)}";
        // Without a run header, the compressor definitions are built from the plant configuration
        // instead.
        var compressors = header?.Compressors
                          ?? _plant.Compressors.Select(c => new OverviewCompressorDefinition(
                              c.Number, c.CircuitNumber, c.StableDeviceId, c.Model, c.Refrigerant)).ToArray();
        RefreshCircuitOptions(compressors.Select(c => c.Circuit));
        // The rows are rebuilt only when the run id ("draft" when there is no header), the circuit
        // filter or any compressor definition changes. Otherwise the existing rows are kept and
        // only their values are updated.
        var rowsToken = (header?.RunId ?? "draft") + "|" + SelectedCircuit + "|" + string.Join(";", compressors.Select(c => $"{c.Number}:{c.Circuit}:{c.Model}:{c.Refrigerant}"));
        if (_rowsToken != rowsToken)
        {
            _rowsToken = rowsToken;
            // Expanded rows are remembered by compressor number so a rebuild keeps them open.
            var expanded = CompressorRows.Where(row => row.IsExpanded).Select(row => row.Definition.Number).ToHashSet();
            CompressorRows.Clear();
            // A SelectedCircuit of 0 shows every circuit.
            foreach (var definition in compressors.Where(c => SelectedCircuit == 0 || c.Circuit == SelectedCircuit))
            {
                CompressorRows.Add(new OverviewCompressorRow(definition) { IsExpanded = expanded.Contains(definition.Number) });
            }
        }

        foreach (var row in CompressorRows)
        {
            // Each row gets its matching compressor from the sample, or null. It is flagged as
            // live only when the view is not recorded and the run is Running.
            row.Update(sample?.Compressors.FirstOrDefault(c => c.Number == row.Definition.Number), !history && scopedRun?.State == PlantTestRunState.Running, Units);
        }

        // Phases come from the unscoped display run's header, not from the scoped run.
        UpdatePhases(_displayRun?.Header, scopedRun?.State ?? PlantTestRunState.Draft);
        var range = Slice(samples, start, windowEnd);
        var visibleEvents = FilterEvents(BuildEvents(range, header), header, start, windowEnd);
        var series = new List<OverviewTrendSeries>();
        var leavingUnit = SystemPointDisplayFormatter.TemperatureSymbol(Units);
        // The controller PV label is used only when the PID estimate is shown, can be made and
        // uses the controller measurement, and at least one sample has controller inputs.
        var showControllerInputPoint = ShowPidEstimate && CanEstimatePid && EstimateUseControllerMeasurement && samples.Any(sample => sample.ControllerInputs is not null);
        var hasModeledLeaving = samples.Any(sample => sample.ModeledLeavingCelsius.HasValue);
        var hasModeledEntering = samples.Any(sample => sample.ModeledEnteringCelsius.HasValue);
        HasModeledWater = hasModeledLeaving || hasModeledEntering;
        // Requires a header whose Modules array exists but is empty, and whose run id does not
        // start with "live:".
        var hasLiveMachineSource = header is not null && header.Modules?.Length == 0
                                   && !header.RunId.StartsWith("live:", StringComparison.Ordinal);
        void AddMeasured(string name, Brush brush, bool target, Func<OverviewSample, double?> value, bool sampledPoint, int style)
            => series.Add(new OverviewTrendSeries(name, brush, target, BuildPoints(range, value, header?.SampleIntervalSeconds ?? 1), null, false, sampledPoint, style));

        // Optional controller traces are generated only after the visible window has been selected,
        // so a changed engineering selection does not back-propagate through hours of history.
        if (WaterTraceMode != WaterTraceMode.Model || !hasModeledLeaving)
        {
            // Measured leaving water is drawn unless Model mode is chosen and modeled data exists,
            // so Model mode falls back to measured when there is no model.
            AddMeasured(Text(showControllerInputPoint ? "ControllerPv" : hasLiveMachineSource ? "SampledLeavingWater" : "LeavingWater"), LeavingBrush, false, s => DisplayTemperature(s.LeavingCelsius), showControllerInputPoint || hasLiveMachineSource, 1);
        }            

        // Modeled leaving water is drawn in every mode except Measured, and only when some sample
        // carries it.
        if (WaterTraceMode != WaterTraceMode.Measured && hasModeledLeaving)
        {
            AddMeasured(Text("ModeledLeavingWater"), ModeledLeavingBrush, false, s => DisplayTemperature(s.ModeledLeavingCelsius), false, 2);
        }

        // The target trace is always added and marked as a target series.
        AddMeasured(Text(showControllerInputPoint ? "EffectiveSetpoint" : "Target"), TargetBrush, true, s => DisplayTemperature(s.TargetCelsius), showControllerInputPoint || hasLiveMachineSource, 1);
        if (ShowEnteringWater)
        {
            if (WaterTraceMode != WaterTraceMode.Model || !hasModeledEntering)
            {
                AddMeasured(Text(hasLiveMachineSource ? "SampledEnteringWater" : "EnteringWater"), EnteringBrush, false, s => DisplayTemperature(s.EnteringCelsius), hasLiveMachineSource, 1);
            }
            if (WaterTraceMode != WaterTraceMode.Measured && hasModeledEntering)
            {
                AddMeasured(Text("ModeledEnteringWater"), ModeledEnteringBrush, false, s => DisplayTemperature(s.ModeledEnteringCelsius), false, 2);
            }
        }
        UpperPlot = CreatePlot(start, windowEnd, series, visibleEvents, leavingUnit, temperature: true);
        BuildAdditionalTrends(samples, range, header, visibleEvents, start, windowEnd);
        // The navigator spans the whole history with the cooling series only, has no events, and
        // has a floor of 100 on its top.
        NavigatorPlot = CreatePlot(0, Math.Max(1, HistoryDuration), new[] { new OverviewTrendSeries(CoolingQuantityLabel, CoolingBrush, false, BuildPoints(samples, s => s.CoolingKw, header?.SampleIntervalSeconds ?? 1), null, false, false, 1) }, Array.Empty<OverviewEvent>(), "%", false, 100);
        // Cursor readouts read the plots, so they must follow plot creation.
        RefreshCursorReadouts();
        NotifyOverviewPresentationChanged();
        }
        finally
        {
            _presentingHistory = false;
        }
    }
    private void UpdatePhases(OverviewRunHeader? header, PlantTestRunState state)
    {
        // Phases come from the recorded header first, then from the active plant test design, and
        // otherwise are empty.
        var phases = header?.Phases
                     ?? _integration.PlantTest?.Phases.Select(p => new PlantTestProcessPhase(p.Id, p.Name, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent)).ToArray()
                     ?? Array.Empty<PlantTestProcessPhase>();
        // Recorded runs keep their operating basis.
        double? loadBasis = header?.PhaseLoadBasisKw is { } recorded
            ? recorded
            : header?.IsCampusTest == true ? null : header?.CoolingBasisKw;
        // With no header, the active design supplies the basis: its design load when the building
        // environment is enabled, otherwise its full-load capacity.
        if (header is null && _integration.PlantTest is { } activeDesign)
        {
            loadBasis = activeDesign.BuildingEnvironment.Enabled
                ? activeDesign.BuildingEnvironment.DesignLoadKw
                : activeDesign.FullLoadCapacityKw;
        }
        var items = OverviewPhaseItem.Build(phases, _executionElapsed, loadBasis, Units);
        var total = phases.Sum(phase => phase.DurationSeconds);
        PhaseItems = items;

        var current = items.FirstOrDefault(phase => phase.Current);
        var stateText = IntegrationDisplayText.Localize(state.ToString());
        // Remaining time is clamped at 0 once elapsed time goes past the planned total.
        var remaining = Math.Max(0, total - _executionElapsed);
        TestProgressText = $"{stateText} · {Text("Elapsed")} {FormatTime(_executionElapsed)} / {FormatTime(total)} · {Text("PlannedRemaining")} {FormatTime(remaining)}";
        // With no current phase, the status shows "finished" after completion and the plan
        // otherwise; with a current phase it shows the time elapsed and remaining in that phase,
        // both clamped at 0.
        PhaseStatus = current is null
            ? state == PlantTestRunState.Completed ? Text("TestFinished") : Text("PhasePlan")
            : $"{current.Name} · {Text("PhaseElapsed")} {FormatTime(Math.Max(0, _executionElapsed - current.Start))} / {FormatTime(current.Duration)} · {Text("PhaseRemaining")} {FormatTime(Math.Max(0, current.Start + current.Duration - _executionElapsed))}";
        // Aborted and Failed override the status with the stop time; when no phase is current, the
        // name after the separator is empty.
        if (state is PlantTestRunState.Aborted or PlantTestRunState.Failed)
        {
            PhaseStatus = Text("StoppedAt") + " " + FormatTime(_executionElapsed) + " · " + current?.Name;
        }
    }

    /// <summary>
    /// Binary search for the last sample whose Seconds is at or before the given time; it needs
    /// samples sorted by ascending Seconds. It returns -1 when the list is empty or every sample is
    /// later. For times [0,1,2,5] and a query of 3, the result is index 2.
    /// </summary>
    internal static int SampleIndex(IReadOnlyList<OverviewSample> samples, double seconds)
    {
        var left = 0;
        var right = samples.Count - 1;
        var answer = -1;
        while (left <= right)
        {
            var mid = left + (right - left) / 2;
            if (samples[mid].Seconds <= seconds)
            {
                answer = mid;
                left = mid + 1;
            }
            else
            {
                right = mid - 1;
            }
        }

        return answer;
    }

    private static OverviewSample[] Slice(IReadOnlyList<OverviewSample> samples, double start, double end)
    {
        // One extra sample is taken on each side so the lines reach the window edges. For times
        // [0,1,2,5,6], start 3 and end 5.5, SampleIndex gives 2 and 3, which widen to indices
        // 1..4. An empty list gives first 0 and last -1, which returns an empty array.
        var first = Math.Max(0, SampleIndex(samples, start) - 1);
        var last = Math.Min(samples.Count - 1, SampleIndex(samples, end) + 1);
        if (last < first)
        {
            return Array.Empty<OverviewSample>();
        }

        var result = new OverviewSample[last - first + 1];
        for (var index = first; index <= last; index++)
        {
            result[index - first] = samples[index];
        }

        return result;
    }

    internal static IReadOnlyList<OverviewTrendPoint> BuildPoints(IReadOnlyList<OverviewSample> samples,
        Func<OverviewSample, double?> value, double interval)
    {
        var points = new List<OverviewTrendPoint>();
        double? previous = null;
        foreach (var sample in samples)
        {
            var current = value(sample);
            // Uses the same max(0.3, 3 × interval) limit as the staleness check. With a 1 s
            // interval, samples at 10 and 15 get a null point at 12.5 that breaks the line.
            if (previous is { } before && sample.Seconds - before > Math.Max(0.3, interval * 3))
            {
                // Missing synchronous samples are gaps, not horizontal lines.
                points.Add(new OverviewTrendPoint((before + sample.Seconds) / 2, null));
            }
            points.Add(new OverviewTrendPoint(sample.Seconds, current));
            previous = sample.Seconds;
        }

        return points;
    }

    private static OverviewPlotFrame CreatePlot(double start, double end,
        IReadOnlyList<OverviewTrendSeries> series, IReadOnlyList<OverviewEvent> events,
        string unit, bool temperature, double minimumMaximum = 0)
    {
        // Only non-null values set the range, so gap points do not pull the axis to zero.
        var values = series.SelectMany(s => s.Points).Where(p => p.Value.HasValue).Select(p => p.Value!.Value).ToArray();
        // Engineering temperatures may be below freezing by design; do not invent a one-degree
        // floor for normal water traces.
        var dataMin = temperature ? values.DefaultIfEmpty(0).Min() : Math.Min(0, values.DefaultIfEmpty(0).Min());
        // With no values, the maximum defaults to 10 for temperature and 100 otherwise, and
        // minimumMaximum raises it further.
        var dataMax = Math.Max(minimumMaximum, values.DefaultIfEmpty(temperature ? 10 : 100).Max());
        // The pad is 8% of the span, at least 0.5 for temperature, and is used only for
        // temperature frames. For values from 6 to 12 the pad is max(0.5, 0.48) = 0.5, giving an
        // axis from 5.5 to 12.5.
        var pad = Math.Max(temperature ? 0.5 : 1, (dataMax - dataMin) * 0.08);
        return new OverviewPlotFrame(start, end,
            temperature ? dataMin - pad : dataMin,
            temperature ? dataMax + pad : Math.Max(1, dataMax * (minimumMaximum > 0 && dataMax <= 100 ? 1 : 1.08)),
            unit, series, events, 100, null);
    }

    public void InspectHistory(double? seconds, bool pin)
    {
        // Pinning fixes the inspection instant, drops any hover, stops following live and rebuilds
        // everything. A hover only updates the cursor readouts.
        if (pin)
        {
            _pinnedSeconds = seconds;
            _hoverSeconds = null;
            FollowLive = false;
            RefreshHistoryPresentation();
        }
        else
        {
            _hoverSeconds = seconds;
            RefreshCursorReadouts();
            OnPropertyChanged(nameof(ChartCursor));
            OnPropertyChanged(nameof(UpperReadout));
            OnPropertyChanged(nameof(LowerReadout));
        }
    }

    private string SummaryMetric(double? kilowatts) => kilowatts is { } value ? Capacity(value) : "—";

    /// <summary>
    /// Each series' value at the instant, in its own unit; a series without a value there shows a
    /// dash.
    /// </summary>
    private static IReadOnlyList<OverviewTrendReadout> SeriesReadouts(OverviewPlotFrame? plot, double seconds)
        => plot is null ? [] : plot.Series.Select(series => new OverviewTrendReadout(series.Label,
            series.ValueAt(seconds) is { } value ? series.FormatValue(value, series.SecondaryAxis ? plot.SecondaryUnit ?? plot.Unit : plot.Unit) : "—",
            series.Brush)).ToArray();

    private static string CursorReadout(OverviewPlotFrame? plot, double seconds)
        => string.Join(" · ", SeriesReadouts(plot, seconds).Select(readout => readout.Label + " " + readout.Value));

    private void RefreshCursorReadouts()
    {
        // The readout instant is the hover time first, then the pinned time, then the window end
        // capped at the duration.
        var seconds = _hoverSeconds ?? _pinnedSeconds ?? Math.Min(HistoryDuration, HistoryPosition + HistoryWindowSeconds);
        UpperReadout = CursorReadout(UpperPlot, seconds);
        LowerReadout = CursorReadout(LowerPlot, seconds);
        UpperSeriesReadouts = SeriesReadouts(UpperPlot, seconds);
        LowerSeriesReadouts = SeriesReadouts(LowerPlot, seconds);
        PowerSeriesReadouts = SeriesReadouts(PowerPlot, seconds);
        PidSeriesReadouts = SeriesReadouts(PidPlot, seconds);
        OnPropertyChanged(nameof(PowerSeriesReadouts));
        OnPropertyChanged(nameof(PidSeriesReadouts));
        CursorTimeText = FormatTime(seconds);
        OnPropertyChanged(nameof(UpperSeriesReadouts));
        OnPropertyChanged(nameof(LowerSeriesReadouts));
        OnPropertyChanged(nameof(CursorTimeText));
    }

    public void PanHistory(double seconds)
    {
        // Panning always leaves live-follow mode before moving the position.
        FollowLive = false;
        HistoryPosition += seconds;
    }

    public void ZoomHistory(bool zoomIn, double center)
    {
        var oldWindow = HistoryWindowSeconds;
        // Zooming in uses a factor of 0.8 and zooming out 1.25. The result is clamped between
        // min(10, duration) and the duration, where the duration is never below 1.
        var newWindow = Math.Clamp(oldWindow * (zoomIn ? 0.8 : 1.25),
            Math.Min(10d, Math.Max(1d, HistoryDuration)), Math.Max(1d, HistoryDuration));
        // The center keeps its relative place in the window. With position 100, window 100, center
        // 150 and zoom in, the anchor is 0.5, the new window is 80 and the range becomes 110..190.
        var anchor = Math.Clamp((center - HistoryPosition) / Math.Max(1d, oldWindow), 0, 1);
        var start = Math.Clamp(center - anchor * newWindow, 0, Math.Max(0, HistoryDuration - newWindow));
        SetHistoryRange(start, start + newWindow);
    }

    public void SetHistoryRange(double start, double end)
    {
        // Non-finite bounds are ignored and nothing changes.
        if (!double.IsFinite(start) || !double.IsFinite(end))
        {
            return;
        }

        var length = Math.Max(1d, HistoryDuration);
        if (end < start)
        {
            (start, end) = (end, start);
        }

        // The window is clamped between min(10, length) and length, and the start is clamped so
        // the window stays inside the history.
        var window = Math.Clamp(end - start, Math.Min(10d, length), length);
        start = Math.Clamp(start, 0, length - window);
        // This flag stays set while the viewport properties are written and is cleared in the
        // finally block even if a setter throws.
        _settingViewport = true;
        try
        {
            FollowLive = false;
            _hoverSeconds = null;
            _customHistorySeconds = window;
            // A window that covers the whole length within 0.001 s becomes 0, the full-history
            // value; any other length becomes 7, with the custom length stored just above.
            HistoryWindow = window >= length - 0.001 ? 0 : 7;
            HistoryPosition = start;
            // A pinned instant outside the new window is dropped. When nothing is pinned, both
            // comparisons are false and the value stays null.
            if (_pinnedSeconds < start || _pinnedSeconds > start + window)
            {
                _pinnedSeconds = null;
            }
        }
        finally
        {
            _settingViewport = false;
        }
        RefreshHistoryPresentation();
    }

    [RelayCommand]
    private void ZoomInHistory() => ZoomHistory(true, HistoryPosition + HistoryWindowSeconds / 2);

    [RelayCommand]
    private void ZoomOutHistory() => ZoomHistory(false, HistoryPosition + HistoryWindowSeconds / 2);

    [RelayCommand]
    private void FullHistory()
    {
        HistoryWindow = 0;
        SetViewportPosition(0);
        RefreshHistoryPresentation();
    }

    [RelayCommand]
    private void ClearInspection()
    {
        _pinnedSeconds = null;
        _hoverSeconds = null;
        RefreshHistoryPresentation();
    }

    [RelayCommand]
    private void ReturnLiveOverview()
    {
        _loadGeneration++;
        _loadedRun = null;
        _estimateRunId = null;
        _pinnedSeconds = null;
        _hoverSeconds = null;
        SetHistoryMessage(string.Empty, string.Empty);
        _signature = null;
        // When a plant assembly is active, the view goes straight back to following live.
        if (_integration.PlantComposition?.IsAssemblyActive == true)
        {
            FollowLive = true;
            _rowsToken = null;
            Refresh();
            return;
        }

        // Otherwise the recorded capture is read, and the live system is shown only when that
        // capture is neither Running nor Paused.
        var capture = _tests.ReadOverview(_recordedRunId, _recordedFrames.Count);
        _showLiveSystem = capture.State is not PlantTestRunState.Running and not PlantTestRunState.Paused;

        _settingViewport = true;
        FollowLive = true;
        _settingViewport = false;
        // Clearing the token makes the next refresh rebuild the compressor rows.
        _rowsToken = null;
        Refresh();
    }

    [RelayCommand]
    private async Task LoadOverviewRun()
    {
        var dialog = new OpenFileDialog
        {
            Title = Text("LoadRun"),
            Filter = Text("RunFileFilter"),
            InitialDirectory = _tests.WorkspacePaths.EvidenceRoot
        };
        // ShowDialog returns a nullable bool, and only an explicit true opens the chosen file.
        if (dialog.ShowDialog() == true)
        {
            await OpenOverviewPath(dialog.FileName);
        }
    }
}
