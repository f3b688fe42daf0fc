/*
 * Runs a fixed-step offline preview of a chiller plant under an explicit native PID setting and
 * returns samples, events and diagnostics together in one PreviewResult. Calculate first validates
 * the captured input in several passes, adding findings instead of throwing, and stops before
 * simulation if any finding is above Information severity. It then builds ChillerSettings and a
 * ProjectSimulationModel from the parameter map and compressor list, and checks the environment
 * response at each phase's edges. Finally it steps ChillerSimulation until it finishes, recording
 * every 0.05 s step and turning capacity-action edges and applied-action changes into events. The
 * local functions share the findings, samples and events builders and effectivePid, so every exit
 * returns whatever was gathered up to that point.
 */
using System.Collections.Immutable;

namespace PidLab.Core.Preview;

/// <summary>
/// Deterministic, pure offline kernel. The caller supplies an immutable input and an explicit native
/// PID setting. No hardware, operator, clock, file, or ambient application state participates.
/// </summary>
public static class PreviewEngine
{
    /// <summary>
    /// The token is not passed to Task.Run, so the delegate always starts; cancellation is seen
    /// only inside Calculate and yields a result with Cancelled set rather than a cancelled task.
    /// </summary>
    public static Task<PreviewResult> CalculateAsync(
        PreviewInput input,
        CancellationToken cancellationToken = default,
        IProgress<PreviewProgress>? progress = null,
        PreviewRunOptions? options = null) =>
        Task.Run(() => Calculate(input, cancellationToken, progress, options));

    /// <summary>
    /// Validation failures, numerical failure and cancellation all come back as a result with
    /// Completed false. Only ArgumentException, InvalidOperationException, KeyNotFoundException and
    /// OverflowException are turned into findings; any other exception propagates to the caller.
    /// </summary>
    public static PreviewResult Calculate(
        PreviewInput input,
        CancellationToken cancellationToken = default,
        IProgress<PreviewProgress>? progress = null,
        PreviewRunOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The default of 150,001 samples covers 7,500 s at 0.05 s steps (7,500 / 0.05 + 1).
        options ??= new PreviewRunOptions(150_001, 2_000_000);
        // Seeding from the input's own diagnostics means blockers recorded at capture time also
        // trip the severity gates below.
        var findings = input.Diagnostics.ToBuilder();
        var samples = ImmutableArray.CreateBuilder<PreviewSample>();
        var events = ImmutableArray.CreateBuilder<PreviewEvent>();
        KiltechSettings? effectivePid = null;
        // An incomplete input returns at once and adds no finding of its own, so only the captured
        // diagnostics explain why.
        if (cancellationToken.IsCancellationRequested) return Result(false, true);
        if (!input.InputsComplete) return Result(false, false);

        try
        {
            // Err only records a finding and does not throw, so validation keeps going and reports
            // every problem from one pass.
            if (input.Identity.InputFingerprint != PreviewFingerprint.ForInput(input))
                Err("StaleInput", "The captured input fingerprint does not match its contents.");
            if (input.Identity.ModelVersion != "telrirel-plant-preview-v2" ||
                input.Identity.ControllerImplementation != "CPID-workspace-v1")
                Err("ModelVersion", "Recapture this input with the current model and native-controller versions.");
            if (input.Compressors.Length is < 1 or > 32 || input.Phases.Length is < 1 or > 4096 ||
                input.Preparation.CapacityActions.Length > 4096)
                Err("ModelSize", "The model supports 1–32 compressors and at most 4096 phases/actions.");
            if (options.MaximumSamples is < 2 or > 500_001 ||
                options.MaximumCompressorSamples is < 1 or > 4_000_000)
                Err("MemoryBudget", "Requested recording bounds exceed the engine's supported limits.");
            // Example with default options: 3,600 s gives 72,001 samples, and 32 compressors give
            // 2,304,032 compressor samples, which exceeds 2,000,000 and is reported as
            // RecordingBudget. 27 compressors (1,944,027) would fit.
            if (!double.IsFinite(input.DurationSeconds) || input.DurationSeconds <= 0 ||
                input.DurationSeconds / 0.05 + 1 > options.MaximumSamples ||
                (input.DurationSeconds / 0.05 + 1) * input.Compressors.Length > options.MaximumCompressorSamples)
                Err("RecordingBudget", "Full-resolution recording exceeds the configured sample budget. No timeline is silently truncated or decimated.");

            // The local Value throws if the parameter is missing or non-finite. The catch below
            // reports that as ModelInput and skips all remaining validation.
            double scanSeconds = Value(PreviewParameter.ScanSeconds);
            findings.AddRange(PreviewScheduleValidation.Validate(
                input.Phases,
                input.Preparation.CapacityActions,
                input.Identity.ControlGroupId,
                scanSeconds));

            // Tolerance is measured in steps. 1.25 s is 25 steps and passes, while 1.26 s is 25.2
            // steps and fails. Float noise such as 0.3 / 0.05 = 5.999999999999999 stays within
            // 1e-7.
            bool OnGrid(double seconds) => double.IsFinite(seconds) &&
                Math.Abs(seconds / 0.05 - Math.Round(seconds / 0.05)) < 1e-7;
            foreach (PreviewPhase phase in input.Phases)
            {
                if (!OnGrid(phase.StartSeconds) || !OnGrid(phase.DurationSeconds))
                    Err("TimeResolution", $"Phase {phase.Id} must use exact 0.05-second boundaries; timing is never rounded.");
                var load = Value(PreviewParameter.DesignLoadKw);
                // The range patterns are false for NaN, which is why finiteness is tested
                // separately. Example: a design load of 500 kW at 40% requires LoadStartKw within
                // 1e-6 of 200 kW.
                if (phase.LoadStartKw is not { } loadStart || phase.LoadEndKw is not { } loadEnd ||
                    loadStart is < 0 or > 100_000_000 || loadEnd is < 0 or > 100_000_000 ||
                    !double.IsFinite(loadStart) || !double.IsFinite(loadEnd) ||
                    Math.Abs(loadStart - load * phase.LoadStartPercent / 100) > 1e-6 ||
                    Math.Abs(loadEnd - load * phase.LoadEndPercent / 100) > 1e-6)
                    Err("LoadBasis", "Every thermal load must retain its captured design-load basis.");
                // Unsupported is above Information, so a nonzero other-chiller share blocks the
                // run at the gate.
                if (phase.OtherChillersStartPercent != 0 || phase.OtherChillersEndPercent != 0)
                    Find(PreviewDiagnosticSeverity.Unsupported, "OtherChillers", phase.Id,
                        "Other-chiller load allocation requires a separate physical model.");
            }
            foreach (PreviewCapacityAction action in input.Preparation.CapacityActions)
            {
                if (!OnGrid(action.OffsetSeconds) || !OnGrid(action.DurationSeconds))
                    Err("TimeResolution", $"Capacity action {action.Id} must use exact 0.05-second boundaries.");
            }
            // Device IDs are compared with the default case-sensitive string equality. Numbers
            // must be unique and at least 1, which RankInteger-style ranks rely on later.
            if (input.Compressors.Select(c => c.DeviceId).Distinct().Count() != input.Compressors.Length ||
                input.Compressors.Any(c => string.IsNullOrWhiteSpace(c.DeviceId) || c.Number < 1) ||
                input.Compressors.Select(c => c.Number).Distinct().Count() != input.Compressors.Length)
                Err("EquipmentIdentity", "Compressor device IDs and positive numbers must be unique.");
            foreach (PreviewCompressor compressor in input.Compressors)
            {
                if (compressor.Family is not (PreviewCompressorFamily.TT or PreviewCompressorFamily.VT))
                    Err("EquipmentFamily", "Only explicit TT and VT families are supported.");
                foreach (PreviewLimit limit in compressor.Limits)
                {
                    if (!double.IsFinite(limit.Value))
                        Err("NativeLimitValue", "Captured native protection values must be finite.");
                    // Each compressor limit yields one finding keyed by device and limit. With
                    // ThermalPidProjection it is Information and does not block; otherwise it is
                    // Unsupported and stops the run.
                    Find(input.Preparation.ThermalPidProjection
                            ? PreviewDiagnosticSeverity.Information
                            : PreviewDiagnosticSeverity.Unsupported,
                        input.Preparation.ThermalPidProjection
                            ? "UnmodeledNativeProtection"
                            : "UnmappedNativeLimit",
                        $"{compressor.DeviceId}/{limit.Id}",
                        input.Preparation.ThermalPidProjection
                            ? "Retained project protection is outside this thermal/PID estimate. Its trip and recovery are not simulated; verify them in the full Plant Test."
                            : "This native protection requires a physical state/unit mapping that the lumped model does not provide. It has not been ignored or relaxed.");
                }
            }
            PreviewThermalModel? thermal = input.Preparation.ThermalModel;
            // A missing model or reason is MissingInput, which blocks. Coefficient finiteness is
            // checked only when a reason is present.
            if (thermal is null || string.IsNullOrWhiteSpace(thermal.Reason))
                Find(PreviewDiagnosticSeverity.MissingInput, "ThermalModel", "Preparation",
                    "Declare the lumped model's rated environment, response slopes, and assumption reason.");
            else if (!double.IsFinite(thermal.ReferenceEnvironmentCelsius) ||
                     !double.IsFinite(thermal.CoolingPercentPerKelvin) ||
                     !double.IsFinite(thermal.ElectricalPercentPerKelvin))
                Err("EnvironmentModel", "Environment response coefficients must be finite.");
            if (input.CoolingType is not (PreviewCoolingType.AirCooled or PreviewCoolingType.WaterCooled))
                Err("CoolingType", "Select air- or water-cooled equipment.");
            if (input.Preparation.NativePid is null || string.IsNullOrWhiteSpace(input.Preparation.PidAssumptionReason))
                Err("NativePid", "Explicit native PID settings and their provenance are required.");
            else
            {
                // The normalized setting is kept in effectivePid and returned in every later
                // result, including error and cancelled ones.
                effectivePid = input.Preparation.NativePid.Normalize();
                if (effectivePid.RecoveryMode == KiltechRecoveryMode.LabSupervisor ||
                    effectivePid.RecoveryTest?.Enabled == true)
                    Err("NativePid", "Use Legacy/Enhanced and phase-associated capacity actions.");
            }

            // Once any blocker exists, no model computation proceeds.
            if (findings.Any(d => d.Severity != PreviewDiagnosticSeverity.Information))
                return Result(false, false);

            // The family check above leaves only TT and VT here, so every non-TT unit maps to VTX.
            // The equipment Value overload also requires capacities to be positive.
            var units = input.Compressors.Select(c => new ChillerUnit
            {
                Model = c.Family == PreviewCompressorFamily.TT ? CompressorModel.TT : CompressorModel.VTX,
                CapacityKw = PreviewEngine.Value(c.BaseCoolingCapacityKw),
                StartOrder = PreviewEngine.RankInteger(PreviewEngine.Value(c.StartOrder)),
                StopOrder = PreviewEngine.RankInteger(PreviewEngine.Value(c.StopOrder)),
            }).ToArray();
            var electrical = input.Compressors.Select(c => PreviewEngine.Value(c.ElectricalPowerKw)).ToArray();
            if (electrical.Any(v => v > 100_000)) Err("ElectricalRating", "Electrical ratings exceed model capability.");
            // Capacity and electrical ratings are averaged across units. Startup percentages are
            // read only when that family is present, so a plant without TT units needs no
            // TtStartupPercent.
            var settings = new ChillerSettings
            {
                Kiltech = effectivePid,
                Compressors = units.Length,
                Units = units,
                CapacityKw = units.Average(u => u.CapacityKw),
                ElectricalKw = electrical.Average(),
                InitialCompressors = RankInteger(Value(PreviewParameter.InitialCompressors)),
                ScanSeconds = scanSeconds,
                WaterLitres = Value(PreviewParameter.WaterVolumeLitres),
                InitialTemperature = Value(PreviewParameter.InitialWaterCelsius),
                StartupCommand = input.HasTt ? Value(PreviewParameter.TtStartupPercent) : 0,
                VtxStartupCommand = input.HasVt ? Value(PreviewParameter.VtStartupPercent) : 0,
                MinimumCommand = Value(PreviewParameter.MinimumRunningPercent),
                StartupSeconds = Value(PreviewParameter.StartupSeconds),
                RiseRate = Value(PreviewParameter.RisePercentPerSecond),
                FallRate = Value(PreviewParameter.FallPercentPerSecond),
                StageSeconds = Value(PreviewParameter.StageUpSeconds),
                StageDownSeconds = Value(PreviewParameter.StageDownSeconds),
                StageStabilitySeconds = Value(PreviewParameter.SettlingSeconds),
                MinimumOnSeconds = Value(PreviewParameter.MinimumOnSeconds),
                MinimumOffSeconds = Value(PreviewParameter.MinimumOffSeconds),
                StageUpCommandPercent = Value(PreviewParameter.StageUpPercent),
                StageDownRemainingPercent = Value(PreviewParameter.StageDownRemainingPercent),
                MinimumTemperature = Value(PreviewParameter.MinimumTemperatureCelsius),
                TemperatureMargin = Value(PreviewParameter.TemperatureMarginKelvin),
                MaximumPullDown = Value(PreviewParameter.MaximumPullDownKelvinPerMinute),
                SensorSeconds = Value(PreviewParameter.SensorSeconds),
                ActuatorSeconds = Value(PreviewParameter.ActuatorSeconds),
            };
            // Any of the caught exception types it raises becomes a ModelInput finding, like the
            // parameter reads above.
            settings.ValidateProject();

            double density = Value(PreviewParameter.FluidDensityKgPerM3);
            double heatCapacity = Value(PreviewParameter.FluidHeatCapacityKjPerKgK);
            // Example: 10,000 L at 1,000 kg/m³ and 4.18 kJ/(kg·K) gives 10 m³ × 1,000 × 4.18 =
            // 41,800 kJ per °C.
            double thermalInventoryKjPerC = settings.WaterLitres / 1_000.0 * density * heatCapacity;
            if (density <= 0 || heatCapacity <= 0 || !double.IsFinite(thermalInventoryKjPerC) || thermalInventoryKjPerC <= 0)
                Err("ThermalInventory", "Fluid density, heat capacity and thermal inventory must each be positive and finite.");
            var schedule = new PreviewSchedule(input);
            // Fan and other auxiliary power are passed as one sum. Optional gives 0 when a
            // parameter is absent or null, but still throws through Value when it is present and
            // non-finite.
            var simulationModel = new ProjectSimulationModel(
                schedule,
                thermalInventoryKjPerC,
                electrical,
                Optional(PreviewParameter.FanPowerKw) + Optional(PreviewParameter.OtherAuxiliaryPowerKw),
                input.CoolingType == PreviewCoolingType.AirCooled,
                thermal);
            // Each term is tested on its own, because a positive sum could still hide a negative
            // contribution.
            if (Optional(PreviewParameter.FanPowerKw) < 0 || Optional(PreviewParameter.OtherAuxiliaryPowerKw) < 0)
                Err("AuxiliaryPower", "Each auxiliary power contribution must be nonnegative.");
            foreach (PreviewPhase phase in input.Phases)
            {
                // These two samples are the phase start and its last step before the end. The end
                // point is clamped to the start for phases shorter than one step.
                ChillerScheduledInput[] points =
                {
                    schedule.At(phase.StartSeconds),
                    schedule.At(Math.Max(phase.StartSeconds, phase.EndSeconds - 0.05)),
                };
                double? rated = simulationModel.AirCooled ? phase.AmbientStartCelsius : phase.CondenserEnteringStartCelsius;
                double? endRated = simulationModel.AirCooled ? phase.AmbientEndCelsius : phase.CondenserEnteringEndCelsius;
                // A third point reuses the start conditions but swaps in the phase's end
                // environment, falling back to its start value and then to the schedule's own
                // value. The response factors are therefore checked at the rated end environment
                // as well.
                foreach (ChillerScheduledInput point in points.Append(points[0] with
                {
                    AmbientCelsius = simulationModel.AirCooled ? endRated ?? rated ?? points[0].AmbientCelsius : points[0].AmbientCelsius,
                    CondenserEnteringCelsius = !simulationModel.AirCooled ? endRated ?? rated ?? points[0].CondenserEnteringCelsius : points[0].CondenserEnteringCelsius,
                }))
                {
                    double? value = simulationModel.AirCooled ? point.AmbientCelsius : point.CondenserEnteringCelsius;
                    // Without an environment value the factors cannot be evaluated, so this point
                    // is skipped after the error.
                    if (value is not double environment || !double.IsFinite(environment))
                    {
                        Err("EnvironmentInput", "Each phase requires the applicable environment temperature.");
                        continue;
                    }
                    var (cooling, power) = simulationModel.Factors(point);
                    if (!double.IsFinite(cooling) || !double.IsFinite(power) || cooling is < 0.05 or > 2 || power is < 0.05 or > 2)
                        Err("EnvironmentRange", "The explicit linear environment response must stay within 5–200% of rated values over every phase.");
                }
            }
            // The second gate catches blockers found while building the model, before any step is
            // taken.
            if (findings.Any(d => d.Severity != PreviewDiagnosticSeverity.Information)) return Result(false, false);

            Find(PreviewDiagnosticSeverity.Information, "LumpedModel", "Model",
                "Fixed thermal inventory with captured fluid properties; 0.05 s step; explicit linear environment response; per-unit 15% fixed + 85% loading electrical model. Embedded maps are provenance, not a simulated refrigeration circuit. Flow/return response fields do not add a separate hydraulic state. Native unmapped protections block calculation.");
            Find(PreviewDiagnosticSeverity.Information, "OfflineActions", "CapacityActions",
                "Bindings are descriptive only. Action requests take effect on the first control scan inside [start,end); release is on the first scan at/after end, or terminal stop.");

            var simulation = new ChillerSimulation(settings, simulationModel)
            {
                Setpoint = Value(PreviewParameter.TargetCelsius),
                PowerLimitKw = Value(PreviewParameter.PowerLimitKw),
            };
            // Each action gives a request edge and a release edge. At equal times, releases sort
            // first, so back-to-back actions log the earlier release before the next request. A
            // missing phase makes First throw InvalidOperationException, and duplicate action IDs
            // make ToDictionary throw ArgumentException; both end as ModelInput.
            var actionEdges = input.Preparation.CapacityActions
                .SelectMany(ActionEdges)
                .OrderBy(e => e.Time).ThenBy(e => e.Kind == "ReleaseRequested" ? 0 : 1).ToArray();
            // applied tracks the action last seen on a control scan. throttle keeps the demand
            // limit from when it was applied, for later Released and Cancelled events.
            int edgeIndex = 0; string? applied = null; string? enteredPhase = null; double? throttle = null;
            var actionPhaseById = input.Preparation.CapacityActions.ToDictionary(a => a.Id, a => a.PhaseId);
            while (!simulation.Finished)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // An action still applied at cancellation is closed with a Cancelled event
                    // before the partial result is returned.
                    if (applied is not null) events.Add(new PreviewEvent(simulation.Time, actionPhaseById[applied], applied, "Cancelled", throttle, null, "Offline run discarded; no external request was issued."));
                    return Result(false, true);
                }
                var loadPoint = schedule.At(simulation.Time);
                // Edges are logged in virtual time before the step whose time reaches them. The
                // 1e-8 slack absorbs accumulated step error.
                while (edgeIndex < actionEdges.Length && actionEdges[edgeIndex].Time <= simulation.Time + 1e-8)
                {
                    var edge = actionEdges[edgeIndex++];
                    events.Add(new PreviewEvent(edge.Time, edge.Action.PhaseId, edge.Action.Id, edge.Kind,
                        edge.Action.DemandPercent, null, "Scheduled virtual-time edge."));
                }
                // A PhaseEntered event is added whenever the schedule's phase changes, including
                // the first step, when enteredPhase is still null.
                if (enteredPhase != loadPoint.PhaseId)
                {
                    events.Add(new PreviewEvent(simulation.Time, loadPoint.PhaseId, "", "PhaseEntered", null, null,
                        "Thermal/environment phase boundary."));
                    enteredPhase = loadPoint.PhaseId;
                }
                ChillerSample sample = simulation.Step(recordDownsampled: false);
                // The run stops at the first non-finite output. Samples recorded so far stay in
                // the result, but it is not marked completed.
                if (!double.IsFinite(sample.Temperature) || !double.IsFinite(sample.CoolingKw) ||
                    !double.IsFinite(sample.Selected) || !double.IsFinite(sample.PowerKw))
                {
                    Err("NumericalFailure", "Calculation exceeded finite model state; no completed result is returned.");
                    return Result(false, false);
                }
                // Action changes are observed only on control-scan samples. A change logs Released
                // for the old action and then Applied for the new one, at the same sample time.
                if (sample.Scan && applied != simulation.AppliedActionId)
                {
                    if (applied is not null) events.Add(new PreviewEvent(sample.Time, actionPhaseById[applied], applied,
                        "Released", throttle, sample.Selected, sample.ControllerHoldReason ?? ""));
                    applied = simulation.AppliedActionId;
                    throttle = sample.DemandLimitPercent;
                    if (applied is not null) events.Add(new PreviewEvent(sample.Time, actionPhaseById[applied], applied,
                        "Applied", sample.DemandLimitPercent, sample.Selected, sample.ControllerHoldReason ?? ""));
                }
                // Staging indices are 1-based positions into the compressor list and are replaced
                // by the matching compressor Number. Electrical power is 0 when a unit is Off;
                // otherwise it is rated × (0.15 + 0.85 × command / 100) × ElectricalFactor.
                // Example: 100 kW at 60% gives 66 kW before the factor.
                samples.Add(new PreviewSample(
                    sample.Time, loadPoint.PhaseId, sample.Temperature, sample.Setpoint, sample.LoadKw,
                    sample.Requested, sample.Selected, sample.CoolingKw, sample.ControllerState ?? "",
                    sample.Constraint.ToString())
                {
                    ControlScan = sample.Scan,
                    EnableRequest = loadPoint.Enable,
                    AmbientCelsius = loadPoint.AmbientCelsius,
                    CondenserEnteringCelsius = loadPoint.CondenserEnteringCelsius,
                    ElectricalPowerKw = sample.PowerKw,
                    MeasuredCelsius = sample.Measured,
                    P = sample.P,
                    I = sample.I,
                    D = sample.D,
                    Bias = sample.Bias,
                    RawRequestPercent = sample.ControllerRawRequest ?? sample.Requested,
                    HoldReason = sample.ControllerHoldReason ?? "",
                    CapacityActionId = simulation.AppliedActionId,
                    CapacityLimitPercent = sample.DemandLimitPercent,
                    CapacityActionRemainingSeconds = sample.DemandLimitRemainingSeconds,
                    LegacySlopeCelsiusPerMinute = sample.LegacySlopeCelsiusPerMinute ?? 0,
                    LegacyHandIncrement = sample.LegacyHandIncrement ?? 0,
                    Staging = sample.Staging is not { } staging ? null : staging with
                    {
                        NextStart = staging.NextStart is null ? null
                            : input.Compressors[staging.NextStart.Value - 1].Number,
                        NextStop = staging.NextStop is null ? null
                            : input.Compressors[staging.NextStop.Value - 1].Number,
                    },
                    Compressors = sample.Compressors.Select((c, i) => new PreviewCompressorSample(
                        input.Compressors[i].DeviceId, input.Compressors[i].Number, c.Phase, c.Command, c.Starts,
                        units[i].CapacityKw * c.Command / 100 * simulation.CoolingFactor,
                        c.Phase == CompressorPhase.Off ? 0 : electrical[i] * (0.15 + 0.85 * c.Command / 100) * simulation.ElectricalFactor))
                        .ToImmutableArray(),
                });
                // Progress is reported on the first sample, on every 200th sample and on the final
                // one.
                if (samples.Count == 1 || samples.Count % 200 == 0 || simulation.Finished)
                    progress?.Report(new PreviewProgress(sample.Time, schedule.DurationSeconds, samples.Count));
            }
            // Reaching here means the simulation finished without a blocker, so this is the only
            // completed result.
            return Result(true, false);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or KeyNotFoundException or OverflowException)
        {
            // The exception message becomes the finding, so the parameter reads' messages name the
            // missing key.
            Err("ModelInput", exception.Message);
            return Result(false, false);
        }

        void Find(PreviewDiagnosticSeverity severity, string code, string field, string message) =>
            findings.Add(new PreviewDiagnostic(severity, code, field, message));

        void Err(string code, string message) => Find(PreviewDiagnosticSeverity.Error, code, "Engine", message);

        // Snapshots the shared builders at the moment of the call. SimulatedSeconds is the last
        // recorded sample's time, or 0 when nothing was recorded.
        PreviewResult Result(bool completed = false, bool cancelled = false) => new(
            input.Identity.InputFingerprint, "telrirel-plant-preview-v2", "CPID-workspace-v1",
            completed, samples.ToImmutable(), events.ToImmutable(), findings.ToImmutable())
        {
            Cancelled = cancelled,
            SimulatedSeconds = samples.Count == 0 ? 0 : samples[^1].Seconds,
            EffectiveNativePid = effectivePid,
        };

        // Reads a parameter and throws when it is missing, null or non-finite. Zero and negative
        // values pass, and later checks handle them.
        double Value(PreviewParameter key) =>
            input.Parameters.TryGetValue(key, out PreviewValue? value) && value.Value is { } number && double.IsFinite(number)
                ? number : throw new ArgumentException($"A finite value is required for {key}");

        // A null or absent entry counts as 0. A present non-finite value still goes through Value
        // and throws.
        double Optional(PreviewParameter key) => input.Parameters.TryGetValue(key, out PreviewValue? value) && value.Value is { } number ? Value(key) : 0;

        IEnumerable<(double Time, PreviewCapacityAction Action, string Kind)> ActionEdges(PreviewCapacityAction action)
        {
            // The request time is the owning phase's start plus the action offset, and the release
            // comes DurationSeconds later.
            double start = input.Phases.First(phase => phase.Id == action.PhaseId).StartSeconds + action.OffsetSeconds;
            return new[] { (start, action, "Requested"), (start + action.DurationSeconds, action, "ReleaseRequested") };
        }
    }

    /// <summary>
    /// Equipment values must be finite and strictly positive. The message names the value's Source.
    /// </summary>
    private static double Value(PreviewValue value) =>
        value.Value is { } number && double.IsFinite(number) && number > 0
            ? number : throw new ArgumentException("Missing/invalid equipment value: " + value.Source);

    private static int RankInteger(double value)
    {
        // Example: 3.0 returns 3, while 2.5, 0 or 33 throw. NaN also throws, because NaN never
        // equals its own truncation.
        if (value != Math.Truncate(value) || value is < 1 or > 32)
            throw new ArgumentException("Compressor counts/ranks must be integers from 1 to 32.");
        return (int)value;
    }
}
