/*
 * Turns controller, thermal and vessel trend results into frozen WPF point collections,
 * vertical-marker geometries and caption strings for the view to bind to. The Apply methods work
 * out one time range and one value range per lane. They map each series onto a TrendPlotWidth by
 * TrendPlotHeight canvas through PlotPoints and draw event lines with BuildMarkerGeometry.
 * BuildStateMarkerGeometry and OwnershipChangeTimes reduce per-sample flags to the times a state
 * begins or an owner signature changes. The Clear methods reset the bound lanes and captions to
 * placeholders. RefreshVesselTrendAsync compares a request counter and the directory after its
 * background build, so a superseded build leaves the display alone.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel
{
    /// <summary>
    /// Expects at least one sample: Min and Max over an empty Samples sequence throw. Every lane
    /// below shares this start and end, so all plots and markers line up on one time axis.
    /// </summary>
    private void ApplyControllerEvidence(PlantTestControllerTrendResult result)
    {
        double start = result.Samples.Min(item => item.ElapsedSeconds);
        double end = result.Samples.Max(item => item.ElapsedSeconds);
        // Only samples with a finite command feed the percent axis, and that axis never drops
        // below 0–100%. A peak of 87 gives 100, while a peak of 130 stretches the axis to 130.
        var finiteCommands = result.Samples.Where(item => double.IsFinite(item.CommandPercent)).ToArray();
        double commandMaximum = finiteCommands.Length == 0
            ? 100d
            : Math.Max(100d,
                finiteCommands.Max(item => Math.Max(item.ScheduledLoadPercent, item.CommandPercent)));
        // Percent lanes exist only when the command is normalized; otherwise an empty collection
        // leaves nothing to draw.
        ControllerScheduledPercentTrendPoints = result.IsNormalized
            ? PlotPoints(result.Samples, item => item.ElapsedSeconds,
                item => item.ScheduledLoadPercent, start, end,
                0d, commandMaximum)
            : new PointCollection();
        ControllerCommandPercentTrendPoints = result.IsNormalized
            ? PlotPoints(result.Samples, item => item.ElapsedSeconds,
                item => item.CommandPercent, start, end,
                0d, commandMaximum)
            : new PointCollection();
        // One shared capacity axis covers all four kW series, using finite values only.
        var capacityValues = result.Samples
            .SelectMany(item => new[]
            {
                item.ScheduledLoadKw,
                item.RecordedCapacityKw,
                item.CandidateCapacityKw,
                item.CommandCapacityKw
            })
            .Where(double.IsFinite)
            .ToArray();
        // The axis always includes zero and reaches at least 1 kW. Values from -5 to 250 give
        // -5..250, values from 0.2 to 0.6 give 0..1, and no finite values also give 0..1.
        double capacityMinimum = capacityValues.Length == 0 ? 0d
            : Math.Min(0d, capacityValues.Min());
        double capacityMaximum = capacityValues.Length == 0 ? 1d
            : Math.Max(1d, capacityValues.Max());
        ControllerScheduledCapacityTrendPoints = PlotPoints(result.Samples,
            item => item.ElapsedSeconds, item => item.ScheduledLoadKw,
            start, end, capacityMinimum, capacityMaximum);
        ControllerRecordedCapacityTrendPoints = PlotPoints(result.Samples,
            item => item.ElapsedSeconds, item => item.RecordedCapacityKw,
            start, end, capacityMinimum, capacityMaximum);
        ControllerCandidateCapacityTrendPoints = PlotPoints(result.Samples,
            item => item.ElapsedSeconds, item => item.CandidateCapacityKw,
            start, end, capacityMinimum, capacityMaximum);
        // Like the percent lanes, the command capacity lane is drawn only for a normalized
        // command.
        ControllerCommandCapacityTrendPoints = result.IsNormalized
            ? PlotPoints(result.Samples, item => item.ElapsedSeconds,
                item => item.CommandCapacityKw, start, end,
                capacityMinimum, capacityMaximum)
            : new PointCollection();
        // QualityLevel puts Good at the top of a fixed 0–4 lane, matching the legend in
        // ControllerQualityRange.
        ControllerQualityTrendPoints = PlotPoints(result.Samples, item => item.ElapsedSeconds,
            item => QualityLevel(item.Quality), start, end, 0d, 4d);
        ControllerEventMarkerGeometry = BuildMarkerGeometry(
            result.Events.Select(item => item.StartElapsedSeconds), start, end);
        // Stale, conflict and superseded-claim markers appear only where an active run starts, not
        // on every active sample.
        ControllerStaleMarkerGeometry = BuildStateMarkerGeometry(result.Samples,
            item => item.ElapsedSeconds, item => item.StalePointCount > 0,
            start, end);
        ControllerConflictMarkerGeometry = BuildStateMarkerGeometry(result.Samples,
            item => item.ElapsedSeconds, item => item.ConflictCount > 0,
            start, end);
        ControllerOwnershipChangeMarkerGeometry = BuildMarkerGeometry(
            OwnershipChangeTimes(result.Samples), start, end);
        ControllerSupersededClaimMarkerGeometry = BuildStateMarkerGeometry(result.Samples,
            item => item.ElapsedSeconds, item => item.HasSupersededClaim, start, end);
        // The events list is emptied and refilled in place rather than replaced.
        ControllerEvents.Clear();
        foreach (var item in result.Events)
        {
            ControllerEvents.Add(item);
        }

        IsControllerCommandNormalized = result.IsNormalized;
        // The upper bound uses one decimal at most, so 100 shows as "0–100%" and 112.34 as
        // "0–112.3%".
        ControllerCommandRange = result.IsNormalized
            ? $"Scheduled load / {result.SelectedDisplayName} 0–{commandMaximum:0.#}%"
            : result.SelectedDisplayName +
                " uses native " + result.UnitId + "; normalized overlay unavailable";
        // The plot itself stays in kW; only the caption goes through DisplayPower into the chosen
        // unit system.
        ControllerCapacityRange =
            $"Capacity {DisplayPower(capacityMinimum):0.#}–{DisplayPower(capacityMaximum):0.#} {CapacityDisplayUnit}";
        ControllerQualityRange = $"Input quality: Config 0 · Disabled 1 · Invalid 2 · Stale 3 · Good 4 · " +
            $"{result.GoodQualityPercent:0.#}% Good · " +
            $"ownership {result.OwnershipCapturedPercent:0.#}% · owner changes {result.OwnershipChangeCount} · " +
            $"superseded claim samples {result.SupersededClaimSampleCount} · run stale {result.StaleSystemSampleCount}, " +
            $"conflicts {result.ConflictSampleCount} (max {result.MaximumConflictCount})";
        // A captured percentage of zero means the schema had no ownership data, so the arbitration
        // details are replaced by a fixed note.
        ControllerOwnershipRange = result.OwnershipCapturedPercent > 0d
            ? $"Selected-input arbitration: {result.OwnershipScopes} · " +
              $"resolved {result.ResolvedOwners} · max relevant claims {result.MaximumRelevantClaimCount}"
            : "Selected-input ownership: not captured by this evidence schema";
        ControllerTimeRange = $"Elapsed {start:0.#}–{end:0.#} s · " +
            $"{result.Samples.Count:N0}/{result.SourceFrameCount:N0} points";
        ControllerStatus = result.Status +
            " Command t63/t90 uses the command's own observed transition; delivered-capacity t90 remains separate. " +
            "Exact owner/mask markers apply only to the selected compiled input. A retained superseded claim " +
            "is expected priority arbitration, not an equal-priority conflict; supervisory stale/conflict markers " +
            "remain separate run-level evidence.";
        // The flag is set only after every lane and caption has been assigned.
        HasControllerEvidence = true;
    }

    /// <summary>
    /// Incrementing _controllerRequestVersion means any version number captured before this call no
    /// longer matches.
    /// </summary>
    private void ClearControllerEvidence(string status, bool clearOptions)
    {
        _controllerRequestVersion++;
        if (clearOptions)
        {
            // The flag stays raised while the options are emptied and the selection nulled, so
            // code that checks it can tell these changes from a user choice.
            _suppressControllerSelection = true;
            ControllerInputOptions.Clear();
            SelectedControllerInput = null;
            _suppressControllerSelection = false;
        }

        ControllerEvents.Clear();
        ControllerScheduledPercentTrendPoints = new PointCollection();
        ControllerCommandPercentTrendPoints = new PointCollection();
        ControllerScheduledCapacityTrendPoints = new PointCollection();
        ControllerCommandCapacityTrendPoints = new PointCollection();
        ControllerRecordedCapacityTrendPoints = new PointCollection();
        ControllerCandidateCapacityTrendPoints = new PointCollection();
        ControllerQualityTrendPoints = new PointCollection();
        ControllerEventMarkerGeometry = Geometry.Empty;
        ControllerStaleMarkerGeometry = Geometry.Empty;
        ControllerConflictMarkerGeometry = Geometry.Empty;
        ControllerOwnershipChangeMarkerGeometry = Geometry.Empty;
        ControllerSupersededClaimMarkerGeometry = Geometry.Empty;
        ControllerCommandRange = "Scheduled load / controller command (%)";
        // The placeholder caption uses the current display unit, so it follows a unit-system
        // change on the next clear.
        ControllerCapacityRange = "Capacity (" + CapacityDisplayUnit + ")";
        ControllerQualityRange = "Quality: Config 0 · Disabled 1 · Invalid 2 · Stale 3 · Good 4";
        ControllerOwnershipRange = "Selected-input ownership: not captured";
        ControllerTimeRange = "Elapsed time (s)";
        ControllerStatus = status;
        IsControllerCommandNormalized = false;
        HasControllerEvidence = false;
    }

    /// <summary>
    /// The trend supplies the plotted samples, and the evidence result supplies the events, the
    /// success flag and the status text.
    /// </summary>
    private void ApplyThermalEvidence(PlantTestTuningTrendResult trend,
        PlantTestThermalEvidenceResult result)
    {
        ThermalEvents.Clear();
        foreach (var item in result.Events)
        {
            ThermalEvents.Add(item);
        }
        // A failed result or an empty trend sends the status to ClearThermalEvidence, which also
        // empties the events just copied. This check also keeps Min and Max below away from an
        // empty sequence.
        if (!result.Succeeded || trend.Samples.Count == 0)
        {
            ClearThermalEvidence(result.Status);
            return;
        }

        double start = trend.Samples.Min(item => item.ElapsedSeconds);
        double end = trend.Samples.Max(item => item.ElapsedSeconds);
        var temperatures = trend.Samples
            .SelectMany(item => new[]
            {
                item.EvaporatorEnteringCelsius,
                item.RecordedLeavingCelsius,
                item.CandidateLeavingCelsius,
                item.LeavingSetpointCelsius
            })
            .Where(double.IsFinite)
            .ToArray();
        double temperatureMinimum = temperatures.Length == 0 ? 0d : temperatures.Min();
        double temperatureMaximum = temperatures.Length == 0 ? 1d : temperatures.Max();
        // Padding is 8% of the span, with at least 0.25 °C on each side. A range of 6..12 becomes
        // 5.52..12.48, a flat 7..7 becomes 6.75..7.25, and no finite data becomes -0.25..1.25.
        double temperaturePadding = Math.Max(0.25, (temperatureMaximum - temperatureMinimum) * 0.08);
        temperatureMinimum -= temperaturePadding;
        temperatureMaximum += temperaturePadding;
        // Flow gets its own lane from 0 kg/s to at least 1. DefaultIfEmpty stops Max from throwing
        // when no flow value is finite.
        double flowMaximum = Math.Max(1d, trend.Samples
            .Where(item => double.IsFinite(item.EvaporatorFlowKgPerSecond))
            .Select(item => item.EvaporatorFlowKgPerSecond)
            .DefaultIfEmpty(0d)
            .Max());

        ThermalEnteringTrendPoints = PlotPoints(trend.Samples,
            item => item.ElapsedSeconds, item => item.EvaporatorEnteringCelsius,
            start, end, temperatureMinimum, temperatureMaximum);
        ThermalRecordedLeavingTrendPoints = PlotPoints(trend.Samples,
            item => item.ElapsedSeconds, item => item.RecordedLeavingCelsius,
            start, end, temperatureMinimum, temperatureMaximum);
        ThermalCandidateLeavingTrendPoints = PlotPoints(trend.Samples,
            item => item.ElapsedSeconds, item => item.CandidateLeavingCelsius,
            start, end, temperatureMinimum, temperatureMaximum);
        ThermalSetpointTrendPoints = PlotPoints(trend.Samples,
            item => item.ElapsedSeconds, item => item.LeavingSetpointCelsius,
            start, end, temperatureMinimum, temperatureMaximum);
        ThermalFlowTrendPoints = PlotPoints(trend.Samples,
            item => item.ElapsedSeconds, item => item.EvaporatorFlowKgPerSecond,
            start, end, 0d, flowMaximum);
        ThermalEventMarkerGeometry = BuildMarkerGeometry(
            result.Events.Select(item => item.StartElapsedSeconds), start, end);
        // The limits already include the padding, so the caption shows the drawn range, converted
        // into the display unit.
        ThermalTemperatureRange =
            $"Water temperature {DisplayTemperature(temperatureMinimum):0.##}–{DisplayTemperature(temperatureMaximum):0.##} {TemperatureDisplayUnit}";
        ThermalFlowRange = $"Evaporator flow 0–{DisplayFlow(flowMaximum):0.###} {FlowDisplayUnit}";
        ThermalTimeRange = $"Elapsed {start:0.#}–{end:0.#} s · " +
            $"{trend.Samples.Count:N0}/{trend.SourceSampleCount:N0} points";
        ThermalStatus = result.Status +
            " Flow is plotted in a separate lane. Event rows retain exact values and peak leaving-water setpoint deviation.";
        HasThermalEvidence = true;
    }

    private void ClearThermalEvidence(string status)
    {
        ThermalEvents.Clear();
        ThermalEnteringTrendPoints = new PointCollection();
        ThermalRecordedLeavingTrendPoints = new PointCollection();
        ThermalCandidateLeavingTrendPoints = new PointCollection();
        ThermalSetpointTrendPoints = new PointCollection();
        ThermalFlowTrendPoints = new PointCollection();
        ThermalEventMarkerGeometry = Geometry.Empty;
        ThermalTemperatureRange = "Evaporator water temperature (" + TemperatureDisplayUnit + ")";
        ThermalFlowRange = "Evaporator flow (" + FlowDisplayUnit + ")";
        ThermalTimeRange = "Elapsed time (s)";
        ThermalStatus = status;
        HasThermalEvidence = false;
    }

    /// <summary>
    /// Any quality without an arm here, such as Config, maps to the bottom level 0.
    /// </summary>
    private static double QualityLevel(SystemPointQuality quality) => quality switch
    {
        SystemPointQuality.Good => 4,
        SystemPointQuality.Stale => 3,
        SystemPointQuality.Invalid => 2,
        SystemPointQuality.Disabled => 1,
        _ => 0
    };

    /// <summary>
    /// Converted RMSE values are written onto the candidate object itself. A missing kW value stays
    /// a null display value, and the unit label is stored beside them for the row to show.
    /// </summary>
    private void ApplyCandidateDisplay(PlantTestTuningCandidateResult candidate)
    {
        candidate.CalibrationRmseDisplay = candidate.CalibrationRmseKw is { } calibration
            ? DisplayPower(calibration) : null;
        candidate.ValidationRmseDisplay = candidate.ValidationRmseKw is { } validation
            ? DisplayPower(validation) : null;
        candidate.CrossRunValidationRmseDisplay = candidate.CrossRunValidationRmseKw is { } crossRun
            ? DisplayPower(crossRun) : null;
        candidate.DisplayCapacityUnit = CapacityDisplayUnit;
    }

    /// <summary>
    /// Does nothing until a proposal exists. A missing validation RMSE is passed to DisplayPower as
    /// NaN rather than left out of the text.
    /// </summary>
    private void UpdateProposalSummary()
    {
        if (_lastProposal is null) return;
        ProposalSummary =
            $"Draft {_lastProposal.ProposalId}: {_lastProposal.Parameters.Count} parameter change(s), " +
            $"calibration {DisplayPower(_lastProposal.BaselineCalibrationRmseKw):0.###} → {DisplayPower(_lastProposal.CandidateCalibrationRmseKw):0.###} {CapacityDisplayUnit}, " +
            $"validation {DisplayPower(_lastProposal.BaselineValidationRmseKw ?? double.NaN):0.###} → {DisplayPower(_lastProposal.CandidateValidationRmseKw ?? double.NaN):0.###} {CapacityDisplayUnit}. " +
            "Activation is disabled.";
    }

    /// <summary>
    /// Each Display helper converts for text only and depends on _displayUnitSystem at the time of
    /// the call.
    /// </summary>
    private double DisplayPower(double kilowatts) =>
        SystemPointDisplayFormatter.PowerFromKilowatts(kilowatts, _displayUnitSystem);

    private double DisplayTemperature(double celsius) =>
        SystemPointDisplayFormatter.TemperatureFromCelsius(celsius, _displayUnitSystem);

    private double DisplayFlow(double kilogramsPerSecond) =>
        SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(kilogramsPerSecond,
            _displayUnitSystem);

    /// <summary>
    /// Imperial mass is in pounds, at 2.2046226218488 lb per kg; any other unit system returns
    /// kilograms unchanged.
    /// </summary>
    private double DisplayMass(double kilograms) =>
        _displayUnitSystem == SystemPointDisplayUnitSystem.Imperial
            ? kilograms * 2.2046226218488
            : kilograms;

    /// <summary>
    /// Maps each sample to canvas coordinates. x = (t - start) / duration × width, and y is flipped
    /// because WPF y grows downward. With a value range of 0..4, a value of 4 lands at y = 0 (the
    /// top) and 0 lands at the full height. With start 0 and end 100, t = 25 gives a quarter of the
    /// width.
    /// </summary>
    private PointCollection PlotPoints<T>(IReadOnlyList<T> samples,
        Func<T, double> elapsed, Func<T, double> value,
        double start, double end, double minimum, double maximum)
    {
        var points = new PointCollection(samples.Count);
        // The 1e-9 floors stop a division by zero when every sample shares one time or every value
        // is equal.
        double duration = Math.Max(1e-9, end - start);
        double span = Math.Max(1e-9, maximum - minimum);
        foreach (var sample in samples)
        {
            double x = double.IsFinite(elapsed(sample))
                ? (elapsed(sample) - start) / duration * TrendPlotWidth
                : double.NaN;
            // A sample with a non-finite time or value is dropped, so the polyline joins its
            // neighbours straight across the gap.
            if (double.IsFinite(x) && double.IsFinite(value(sample)))
            {
                double y = TrendPlotHeight - (value(sample) - minimum) / span * TrendPlotHeight;
                // Values outside the axis are pinned to the plot edge instead of being drawn off
                // the canvas.
                points.Add(new Point(Math.Clamp(x, 0d, TrendPlotWidth),
                    Math.Clamp(y, 0d, TrendPlotHeight)));
            }
        }
        // Freezing makes the collection read-only, so WPF can share it without tracking changes.
        points.Freeze();
        return points;
    }

    private Geometry BuildMarkerGeometry(IEnumerable<double> elapsedTimes,
        double start, double end)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            double duration = Math.Max(1e-9, end - start);
            // Non-finite times are dropped, and duplicates are removed so that each time gets one
            // line. Each remaining time becomes its own figure, a full-height vertical stroke.
            foreach (double elapsed in elapsedTimes.Where(double.IsFinite).Distinct().OrderBy(value => value))
            {
                double x = Math.Clamp((elapsed - start) / duration * TrendPlotWidth, 0d, TrendPlotWidth);
                context.BeginFigure(new Point(x, 0d), isFilled: false, isClosed: false);
                context.LineTo(new Point(x, TrendPlotHeight), isStroked: true, isSmoothJoin: false);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Emits a marker only on a false-to-true transition. Flags F, T, T, F, T at t = 1..5 give
    /// markers at 2 and 5. An active first sample produces a marker at its own time, because the
    /// previous state starts as false.
    /// </summary>
    private Geometry BuildStateMarkerGeometry<T>(IReadOnlyList<T> samples,
        Func<T, double> elapsed, Func<T, bool> isActive,
        double start, double end)
    {
        var intervalStarts = new List<double>();
        bool previouslyActive = false;
        // Sorting by elapsed time makes the edge detection independent of the order of the input
        // list.
        foreach (var sample in samples.OrderBy(elapsed))
        {
            bool active = isActive(sample);
            if (active && !previouslyActive)
            {
                intervalStarts.Add(elapsed(sample));
            }
            previouslyActive = active;
        }
        return BuildMarkerGeometry(intervalStarts, start, end);
    }

    /// <summary>
    /// Samples without an ownership snapshot are skipped and do not reset the baseline. The first
    /// snapshot sets the baseline without yielding anything. Signatures A, A, (none), B yield only
    /// B's time.
    /// </summary>
    private static IEnumerable<double> OwnershipChangeTimes(
        IReadOnlyList<PlantTestControllerTrendSample> samples)
    {
        string? previous = null;
        foreach (var sample in samples.OrderBy(item => item.ElapsedSeconds))
        {
            if (!sample.HasOwnershipSnapshot)
            {
                continue;
            }
            if (previous is not null &&
                !string.Equals(previous, sample.OwnershipSignature, StringComparison.Ordinal))
            {
                yield return sample.ElapsedSeconds;
            }
            previous = sample.OwnershipSignature;
        }
    }

    private async Task RefreshVesselTrendAsync(string? preferredSignalId = null)
    {
        // The counter is incremented before the early exits, so even a refresh that only clears
        // still outdates any build already in flight.
        int requestVersion = ++_vesselRequestVersion;
        if (_vessels is null || string.IsNullOrWhiteSpace(_vesselEvidenceDirectory) ||
            !Directory.Exists(_vesselEvidenceDirectory))
        {
            ClearVesselTrend("Select evidence containing canonical refrigerant-vessel signals.", true);
            return;
        }

        VesselStatus = "Reading hashed vessel level and mass-flow evidence…";
        // The directory is copied into a local so the background build and the later staleness
        // check both use the value from the start of this call.
        string directory = _vesselEvidenceDirectory;
        var result = await Task.Run(() => _vessels.Build(directory, preferredSignalId));
        // If another refresh started, or the directory changed (ignoring case) while the build
        // ran, the result is dropped without touching the display.
        if (requestVersion != _vesselRequestVersion ||
            !string.Equals(directory, _vesselEvidenceDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Options are applied even when the build failed, so the list matches the result. The
        // false argument then keeps those options while the plots are cleared.
        ApplyVesselOptions(result);
        if (!result.Succeeded)
        {
            ClearVesselTrend(result.Status, false);
            return;
        }
        ApplyVesselTrend(result);
    }

    private void ApplyVesselOptions(PlantTestVesselTrendResult result)
    {
        // The try/finally lowers the flag even if rebuilding the list throws, so later selections
        // are not suppressed forever.
        _suppressVesselSelection = true;
        try
        {
            VesselOptions.Clear();
            foreach (var option in result.AvailableVessels)
            {
                VesselOptions.Add(option);
            }
            // The selection is matched without regard to case and becomes null when the result's
            // selected signal is not among the available vessels.
            SelectedVesselOption = VesselOptions.FirstOrDefault(item =>
                string.Equals(item.SignalId, result.SelectedSignalId, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _suppressVesselSelection = false;
        }
    }
}
