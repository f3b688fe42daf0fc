/*
 * Runs a timed plant test as a simulation node: each cycle it works out the active test phase from
 * elapsed unpaused time, models evaporator and condenser water temperatures, and writes them as
 * register stimuli. CompiledPlantTestPlan holds the resolved register points and combines the ones
 * the node drives into per-register write claims. Execute does all its work under one lock, stores
 * the results in a snapshot, then writes that snapshot through masked writes tagged with the
 * node's owner. While paused, the last snapshot is rewritten unchanged and the paused time is left
 * out of the phase clock. ResetState only raises a flag.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Holds the register points a plant test reads and writes; the node's code checks some of them for
/// null and treats those as absent.
/// </summary>
internal sealed class CompiledPlantTestPlan
{
    public CompiledPlantTestPlan(
        CompiledPlantTestPoint evaporatorEntering,
        CompiledPlantTestPoint evaporatorLeaving,
        CompiledPlantTestPoint evaporatorFlowPercent,
        CompiledPlantTestPoint refrigerantLevelPercent,
        CompiledPlantTestPoint enableRequest,
        CompiledPlantTestPoint chillerReady,
        CompiledPlantTestPoint condenserEntering,
        CompiledPlantTestPoint condenserLeaving,
        CompiledPlantTestPoint condenserFlowPercent,
        CompiledPlantTestPoint ambient,
        bool driveEvaporatorFlow = false,
        double? virtualCondenserFullFlow = null)
    {
        EvaporatorEntering = evaporatorEntering;
        EvaporatorLeaving = evaporatorLeaving;
        EvaporatorFlowPercent = evaporatorFlowPercent;
        RefrigerantLevelPercent = refrigerantLevelPercent;
        EnableRequest = enableRequest;
        ChillerReady = chillerReady;
        CondenserEntering = condenserEntering;
        CondenserLeaving = condenserLeaving;
        CondenserFlowPercent = condenserFlowPercent;
        VirtualCondenserFullFlow = virtualCondenserFullFlow;
        Ambient = ambient;
        // Collects only the points the node drives as stimuli. Evaporator flow is included only
        // when driveEvaporatorFlow is set, and condenser temperatures only when no virtual full
        // flow is given; null entries are dropped.
        CompiledPlantTestPoint[] points = [.. new[]
        {
            EvaporatorEntering,
            driveEvaporatorFlow ? EvaporatorFlowPercent : null,
            EnableRequest,
            virtualCondenserFullFlow.HasValue ? null : CondenserEntering,
            virtualCondenserFullFlow.HasValue ? null : CondenserLeaving,
            Ambient
        }.Where(item => item is not null)
            .Select(item => item!)];
        // Points on the same register merge into one claim whose mask ORs their write masks; for
        // example, bit points with masks 0x0001 and 0x0004 on one target give a claim mask of
        // 0x0005, and the cast keeps the low 16 bits.
        StimulusClaims = [.. points
            .GroupBy(item => item.Target)
            .Select(group => new CompiledPlantTestClaim(
                group.Key,
                (ushort)group.Aggregate(0, (mask, item) => mask | item.WriteMask)))];
        // One target per claim, in the same order as StimulusClaims.
        StimulusTargets = [.. StimulusClaims.Select(claim => claim.Target)];
    }

    public CompiledPlantTestPoint EvaporatorEntering { get; }

    public CompiledPlantTestPoint EvaporatorLeaving { get; }

    public CompiledPlantTestPoint EvaporatorFlowPercent { get; }

    public CompiledPlantTestPoint RefrigerantLevelPercent { get; }

    public CompiledPlantTestPoint EnableRequest { get; }

    /// <summary>
    /// When set, Execute takes the enable state from this instead of from the phase; a null result
    /// counts as false.
    /// </summary>
    public Func<bool?>? ReadProtocolEnable { get; init; }

    /// <summary>
    /// Receives the current phase's enable request on every cycle that is not paused.
    /// </summary>
    public StandaloneModuleEnableCommand? ProtocolCommand { get; set; }

    public CompiledPlantTestPoint ChillerReady { get; }

    public CompiledPlantTestPoint CondenserEntering { get; }

    public CompiledPlantTestPoint CondenserLeaving { get; }

    public CompiledPlantTestPoint CondenserFlowPercent { get; }

    /// <summary>
    /// Only whether this has a value matters to the node: a value stops the condenser temperature
    /// stimuli from being written.
    /// </summary>
    public double? VirtualCondenserFullFlow { get; }

    public CompiledPlantTestPoint Ambient { get; }

    public IReadOnlyList<SystemPointId> CompressorPowerPointIds { get; set; } = [];

    public IReadOnlyList<CompiledPlantTestClaim> StimulusClaims { get; }

    public IReadOnlyList<RegisterTarget> StimulusTargets { get; }
}

/// <summary>
/// Simulation node that turns a PlantTestPlan into register stimuli each cycle, using
/// CompiledPlantTestPlan for its points and an optional building model for the evaporator loop.
/// </summary>
internal sealed class PlantTestRuntimeNode : ISystemIntegrationNode, IResettableSystemIntegrationNode
{
    private readonly PlantTestPlan _plan;
    private readonly CompiledPlantTestPlan _compiled;
    private readonly OutputOwner _owner;
    /// <summary>
    /// Guards every mutable field below; Execute, ResetState, IsPaused and Snapshot all lock on it.
    /// </summary>
    private readonly object _syncRoot = new();
    private DateTime _lastTimestampUtc;
    /// <summary>
    /// Timestamp of the first cycle in the current pause, or null when not paused; set with ??= so
    /// later paused cycles keep it unchanged.
    /// </summary>
    private DateTime? _pauseStartedUtc;
    /// <summary>
    /// Total time spent paused, subtracted from elapsed test time so the phases resume where they
    /// stopped.
    /// </summary>
    private TimeSpan _pausedDuration;
    private bool _hasExecuted;
    private bool _isPaused;
    private double _evaporatorEntering;
    private double _evaporatorFlowPercent;
    private double _condenserLeaving;
    private PlantTestNodeSnapshot _snapshot;
    private readonly PlantTestBuildingModel? _building;
    private readonly Func<double>? _readPower;

    public PlantTestRuntimeNode(
        PlantTestPlan plan,
        CompiledPlantTestPlan compiled,
        OutputOwner owner,
        DateTime startTimestampUtc,
        Func<double>? readPower = null)
    {
        _plan = plan;
        _compiled = compiled;
        _owner = owner;
        StartTimestampUtc = NormalizeUtc(startTimestampUtc);
        _lastTimestampUtc = StartTimestampUtc;
        // Starts at the design entering temperature, plus the configured offset when enabled; for
        // example, a 12 °C design with a 3 °C offset starts at 15 °C.
        _evaporatorEntering = plan.Design.EvaporatorEnteringCelsius +
            (plan.ThermalResponse.InitializeEnteringAboveDesign
                ? plan.ThermalResponse.InitialEnteringOffsetCelsius
                : 0.0);
        _evaporatorFlowPercent = 0.0;
        _condenserLeaving = plan.Design.CondenserEnteringCelsius;
        _snapshot = PlantTestNodeSnapshot.Empty;
        _readPower = readPower;
        // With a building model, the start value is replaced by the model's machine entering
        // temperature at time zero. ResolvePhase needs at least one phase here.
        if (plan.BuildingEnvironment.Enabled)
        {
            _building = new PlantTestBuildingModel(plan);
            _evaporatorEntering = _building.MachineEntering(0, ResolveOtherOutput(ResolvePhase(0)));
        }
    }

    public string Id => "plant-test-thermal-stimulus";

    public DateTime StartTimestampUtc { get; }

    public bool RuntimeResetDetected { get; private set; }

    public string LastError { get; private set; } = string.Empty;

    public bool IsPaused
    {
        get { lock (_syncRoot) return _isPaused; }
        set { lock (_syncRoot) _isPaused = value; }
    }

    public PlantTestNodeSnapshot Snapshot
    {
        get { lock (_syncRoot) return _snapshot; }
    }

    /// <summary>
    /// Advances the test by one cycle: phase, enable, evaporator flow and entering temperature,
    /// then condenser flow and leaving temperature. It stores a new snapshot and then writes it.
    /// </summary>
    public void Execute(SystemIntegrationCycleContext context)
    {
        lock (_syncRoot)
        {
            var timestamp = NormalizeUtc(context.SimulationTimestampUtc);
            // Rewrites the frozen snapshot so the stimuli stay held. It also moves
            // _lastTimestampUtc forward so the first cycle after resuming does not see the whole
            // pause as its time step.
            if (_isPaused)
            {
                _pauseStartedUtc ??= timestamp;
                WriteStimuli(context, _snapshot);
                _lastTimestampUtc = timestamp;
                return;
            }

            // On the first cycle after a pause, the pause span is added to _pausedDuration and the
            // pause marker is cleared.
            if (_pauseStartedUtc.HasValue)
            {
                _pausedDuration += timestamp - _pauseStartedUtc.Value;
                _pauseStartedUtc = null;
            }

            // Clamped at zero so a clock before the start time reads as the start of phase one.
            var elapsedSeconds = Math.Max(0.0, (timestamp - StartTimestampUtc - _pausedDuration).TotalSeconds);
            // On the first cycle, with no building model and no start offset, the model starts
            // from the register's current entering value; the design value is used if the point is
            // missing or cannot be decoded.
            if (_building is null && !_hasExecuted && !_plan.ThermalResponse.InitializeEnteringAboveDesign)
            {
                _evaporatorEntering = Read(context, _compiled.EvaporatorEntering, _plan.Design.EvaporatorEnteringCelsius);
            }

            // The first cycle has a zero step, so no lag moves on it. Without a building model,
            // the step is capped at 5 s; for example, a 30 s gap advances the lags as if only 5 s
            // had passed.
            var deltaSeconds = _hasExecuted
                ? Math.Max(0.0, (timestamp - _lastTimestampUtc).TotalSeconds)
                : 0.0;
            var dynamicSeconds = _building is null
                ? Math.Min(deltaSeconds, 5.0)
                : deltaSeconds;
            _lastTimestampUtc = timestamp;
            _hasExecuted = true;

            var phase = ResolvePhase(elapsedSeconds);
            // The phase's request is always sent to the protocol command, even when the enable
            // state read back below overrides it.
            _compiled.ProtocolCommand?.Request(phase.Phase.EnableRequest);
            var readProtocolEnable = _compiled.ReadProtocolEnable;
            var enableRequested = readProtocolEnable is not null
                ? readProtocolEnable().GetValueOrDefault()
                : phase.Phase.EnableRequest;
            var evaporatorLeaving = Read(context, _compiled.EvaporatorLeaving, _plan.Design.EvaporatorLeavingCelsius);
            // With no flow point, the measured flow is taken as 100 %.
            var measuredFlow = _compiled.EvaporatorFlowPercent is null
                ? 100.0
                : Read(context, _compiled.EvaporatorFlowPercent, 0.0);
            // In variable-flow mode the flow percent approaches its target through a first-order
            // lag. With the building model, the target is the machine flow percent when enabled
            // and 0 otherwise.
            if (_plan.ThermalResponse.UseVariableEvaporatorFlow)
            {
                var targetFlow = _building is not null
                    ? enableRequested ? _plan.BuildingEnvironment.MachineFlowPercent : 0.0
                    : PlantThermalModel.CalculateVariableEvaporatorFlowPercent(
                        phase.LoadPercent,
                        _plan.ThermalResponse.MinimumEvaporatorFlowPercent,
                        enableRequested);
                _evaporatorFlowPercent = PlantThermalModel.FirstOrder(
                    _evaporatorFlowPercent,
                    targetFlow,
                    dynamicSeconds,
                    _plan.ThermalResponse.EvaporatorFlowTimeConstantSeconds);
            }
            else
            {
                _evaporatorFlowPercent = measuredFlow;
            }
            // Because && binds tighter than ||, flow is unavailable when there is no flow point at
            // all, or when (with no building model and fixed flow) the measured percent is below
            // the minimum usable value.
            var flowUnavailable = _compiled.EvaporatorFlowPercent is null ||
                _building is null &&
                !_plan.ThermalResponse.UseVariableEvaporatorFlow &&
                _evaporatorFlowPercent < _plan.ThermalResponse.MinimumUsableFlowPercent;
            // Either falls back to the design mass flow or scales it by percent, with negative
            // values clamped to 0; for example, 20 kg/s at 60 % gives 12 kg/s.
            var evaporatorFlow = flowUnavailable && _plan.ThermalResponse.UseDesignFlowWhenMeasurementUnavailable
                ? _plan.Design.EvaporatorFlowKgPerSecond
                : _plan.Design.EvaporatorFlowKgPerSecond * Math.Max(0.0, _evaporatorFlowPercent) / 100.0;

            // For example, a full-load capacity of 1000 kW at 75 % load gives 750 kW.
            var machineLoadKw = (_building is null
                ? _plan.Design.FullLoadCapacityKw
                : _plan.BuildingEnvironment.DesignLoadKw) * phase.LoadPercent / 100.0;
            // At zero flow the current entering value becomes the target, so the division by flow
            // inside the calculation is never reached.
            var targetEntering = evaporatorFlow > 0.0
                ? PlantThermalModel.CalculateEvaporatorEnteringTargetCelsius(
                    evaporatorLeaving,
                    machineLoadKw,
                    evaporatorFlow,
                    _plan.Fluid.HeatCapacityKjPerKgK)
                : _evaporatorEntering;
            PlantTestBuildingSample? buildingSample = null;
            if (_building is not null)
            {
                // The value read from the EvaporatorEntering point, falling back to the current
                // modelled value, is passed to the building model as pumpRequested.
                var pumpRequested = Read(context, _compiled.EvaporatorEntering, _evaporatorEntering);
                buildingSample = _building.Advance(
                    dynamicSeconds,
                    machineLoadKw,
                    evaporatorFlow,
                    pumpRequested,
                    evaporatorLeaving,
                    ResolveOtherOutput(phase));
                _evaporatorEntering = buildingSample.MachineEnteringCelsius;
            }
            else if (dynamicSeconds > 0.0)
            {
                _evaporatorEntering = PlantThermalModel.FirstOrder(
                    _evaporatorEntering,
                    targetEntering,
                    dynamicSeconds,
                    _plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds);
            }

            // Condenser flow follows the evaporator pattern. Its minimum-usable check applies in
            // every mode, because it has no building or variable-flow exception.
            var condenserFlowPercent = _compiled.CondenserFlowPercent is null
                ? 100.0
                : Read(context, _compiled.CondenserFlowPercent, 0.0);
            var condenserFlowUnavailable = _compiled.CondenserFlowPercent is null ||
                condenserFlowPercent < _plan.ThermalResponse.MinimumUsableFlowPercent;
            var condenserFlow = condenserFlowUnavailable && _plan.ThermalResponse.UseDesignFlowWhenMeasurementUnavailable
                ? _plan.Design.CondenserFlowKgPerSecond
                : _plan.Design.CondenserFlowKgPerSecond * Math.Max(0.0, condenserFlowPercent) / 100.0;
            // At zero condenser flow the current leaving value is held as the target.
            var targetLeaving = condenserFlow > 0.0
                ? PlantThermalModel.CalculateCondenserLeavingTargetCelsius(
                    _plan,
                    phase.CondenserEnteringCelsius,
                    phase.LoadPercent,
                    condenserFlow)
                : _condenserLeaving;
            // For water-cooled plants with a building model, the condenser target comes from the
            // machine's heat rejection instead. Rejection depends on cooling plus the power read,
            // or NaN when no reader exists. The target is entering plus kW / (kg/s × kJ/kgK), for
            // example 30 °C + 500 / (25 × 4.18) ≈ 34.8 °C.
            if (buildingSample is not null &&
                _plan.CondenserType == PlantTestCondenserType.WaterCooled)
            {
                var externalWaterLoadKw = PlantThermalModel.MachineHeatRejectionKw(
                    _plan,
                    buildingSample.MachineCoolingKw,
                    _readPower?.Invoke() ?? double.NaN);
                // The record copy keeps the other building values and adds the computed rejection
                // for the snapshot.
                buildingSample = buildingSample with { MachineHeatRejectionKw = externalWaterLoadKw };
                if (condenserFlow > 0.0)
                {
                    targetLeaving = phase.CondenserEnteringCelsius +
                        externalWaterLoadKw /
                        (condenserFlow * _plan.Fluid.HeatCapacityKjPerKgK);
                }
            }
            _condenserLeaving = PlantThermalModel.FirstOrder(
                _condenserLeaving,
                targetLeaving,
                dynamicSeconds,
                _plan.ThermalResponse.CondenserLeavingTimeConstantSeconds);

            // The test counts as complete once elapsed time reaches the sum of the phase
            // durations, within 1e-6 s so that floating-point sums still match.
            _snapshot = new PlantTestNodeSnapshot(
                elapsedSeconds,
                phase.PhaseElapsedSeconds,
                phase.Phase.Id,
                phase.Phase.Name,
                phase.LoadPercent,
                machineLoadKw,
                enableRequested,
                _evaporatorFlowPercent,
                _evaporatorEntering,
                condenserFlowPercent,
                phase.CondenserEnteringCelsius,
                _condenserLeaving,
                phase.AmbientCelsius,
                flowUnavailable,
                condenserFlowUnavailable,
                elapsedSeconds >= TotalDuration - 0.000001,
                buildingSample);
            WriteStimuli(context, _snapshot);
        }
    }

    /// <summary>
    /// Sets RuntimeResetDetected only if Execute has already run at least once. Phase time and
    /// model state are not rewound.
    /// </summary>
    public void ResetState(DateTime simulationTimestampUtc)
    {
        lock (_syncRoot)
        {
            if (_hasExecuted)
            {
                RuntimeResetDetected = true;
            }
        }
    }

    /// <summary>
    /// Clears LastError and then writes each stimulus in order. Because Write returns early once
    /// LastError is set, the first failed write skips the rest for this cycle. It is only called
    /// from Execute, inside the lock.
    /// </summary>
    private void WriteStimuli(SystemIntegrationCycleContext context, PlantTestNodeSnapshot stimulus)
    {
        LastError = string.Empty;
        Write(context, _compiled.EvaporatorEntering, stimulus.EvaporatorEnteringCelsius);
        if (_plan.ThermalResponse.UseVariableEvaporatorFlow &&
            _compiled.EvaporatorFlowPercent is not null)
        {
            Write(context, _compiled.EvaporatorFlowPercent, stimulus.EvaporatorFlowPercent);
        }
        // The enable flag is written as 1 for true and 0 for false.
        Write(context, _compiled.EnableRequest, stimulus.EnableRequested == false ? 0 : 1);
        // Condenser water temperatures are written only for water-cooled plants without a virtual
        // full flow.
        if (_plan.CondenserType == PlantTestCondenserType.WaterCooled)
        {
            if (_compiled.VirtualCondenserFullFlow is null)
            {
                Write(context, _compiled.CondenserEntering, stimulus.CondenserEnteringCelsius);
                Write(context, _compiled.CondenserLeaving, stimulus.CondenserLeavingCelsius);
            }
        }
        Write(context, _compiled.Ambient, stimulus.AmbientCelsius);
    }

    /// <summary>
    /// Read-modify-write: the value is encoded into the register's current contents, then written
    /// only under the point's mask. LastError is set only when the write fails and returns a
    /// non-null error.
    /// </summary>
    private void Write(SystemIntegrationCycleContext context, CompiledPlantTestPoint? point, double value)
    {
        if (point is null || !string.IsNullOrWhiteSpace(LastError)) return;
        var current = context.Read(point.Target);
        var encoded = NamedPointRegisterCodec.Encode(value, point.Encoding, point.BitIndex, current, context.TemperatureProfile);
        if (!context.TryWriteMasked(point.Target, encoded, point.WriteMask, _owner, out var error) &&
            error is not null)
        {
            LastError = error?.Message ?? $"Plant Test could not write {point.DisplayName}.";
        }
    }

    /// <summary>
    /// Returns the fallback when the point is absent or when decoding throws, so a bad register
    /// never stops a cycle.
    /// </summary>
    private static double Read(SystemIntegrationCycleContext context, CompiledPlantTestPoint? point, double fallback)
    {
        if (point is null) return fallback;
        try
        {
            return NamedPointRegisterCodec.Decode(
                context.Read(point.Target),
                point.Encoding,
                point.BitIndex,
                context.TemperatureProfile);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Walks the phases by cumulative duration. For example, with 60 s and 120 s phases and 90 s
    /// elapsed, it selects phase two with 30 s in and fraction 0.25, so a load ramp from 50 % to 70
    /// % gives 55 %. Past the total it stays on the last phase, with its elapsed time clamped to
    /// the phase duration.
    /// </summary>
    private ResolvedPhase ResolvePhase(double elapsedSeconds)
    {
        double phaseStart = 0.0;
        for (var index = 0; index < _plan.Phases.Count; index++)
        {
            var candidate = _plan.Phases[index];
            var phaseEnd = phaseStart + candidate.DurationSeconds;
            if (elapsedSeconds < phaseEnd || index == _plan.Phases.Count - 1)
            {
                var phaseElapsed = Math.Clamp(
                    elapsedSeconds - phaseStart,
                    0.0,
                    candidate.DurationSeconds);
                var innerFraction = candidate.DurationSeconds <= 0.0
                    ? 1.0
                    : Math.Clamp(phaseElapsed / candidate.DurationSeconds, 0.0, 1.0);
                // Step phases jump straight to their end values from the start of the phase.
                if (candidate.Interpolation == PlantTestInterpolation.Step)
                {
                    innerFraction = 1.0;
                }
                return new ResolvedPhase(
                    candidate,
                    phaseElapsed,
                    Lerp(candidate.LoadStartPercent, candidate.LoadEndPercent, innerFraction),
                    Lerp(
                        candidate.CondenserEnteringStartCelsius ?? _plan.Design.CondenserEnteringCelsius,
                        candidate.CondenserEnteringEndCelsius ?? candidate.CondenserEnteringStartCelsius ?? _plan.Design.CondenserEnteringCelsius,
                        innerFraction),
                    Lerp(
                        candidate.AmbientStartCelsius ?? _plan.Design.AmbientCelsius,
                        candidate.AmbientEndCelsius ?? candidate.AmbientStartCelsius ?? _plan.Design.AmbientCelsius,
                        innerFraction));
            }
            phaseStart = phaseEnd;
        }

        var last = _plan.Phases[^1];
        return new ResolvedPhase(
            last,
            last.DurationSeconds,
            last.LoadEndPercent,
            last.CondenserEnteringEndCelsius ?? last.CondenserEnteringStartCelsius ?? _plan.Design.CondenserEnteringCelsius,
            last.AmbientEndCelsius ?? last.AmbientStartCelsius ?? _plan.Design.AmbientCelsius);
    }

    /// <summary>
    /// Recomputed on every call from the phase list.
    /// </summary>
    private double TotalDuration => _plan.Phases.Sum(item => item.DurationSeconds);

    /// <summary>
    /// Interpolates the other chillers' output percent with the same fraction rule as ResolvePhase,
    /// so a step or zero-length phase gives its end value.
    /// </summary>
    private static double ResolveOtherOutput(ResolvedPhase phase)
    {
        var fraction = phase.Phase.Interpolation == PlantTestInterpolation.Step ||
            phase.Phase.DurationSeconds <= 0.0
            ? 1.0
            : Math.Clamp(phase.PhaseElapsedSeconds / phase.Phase.DurationSeconds, 0.0, 1.0);
        return Lerp(
            phase.Phase.OtherChillersStartPercent,
            phase.Phase.OtherChillersEndPercent,
            fraction);
    }

    private static double Lerp(double start, double end, double fraction) => start + (end - start) * fraction;

    /// <summary>
    /// Local and Unspecified values are converted with ToUniversalTime, which treats Unspecified as
    /// local time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();

    /// <summary>
    /// The phase values at one moment: the selected definition, time into it, and the interpolated
    /// load, condenser entering and ambient temperatures.
    /// </summary>
    private sealed record ResolvedPhase(
        PlantTestPhaseDefinition Phase,
        double PhaseElapsedSeconds,
        double LoadPercent,
        double CondenserEnteringCelsius,
        double AmbientCelsius);
}
