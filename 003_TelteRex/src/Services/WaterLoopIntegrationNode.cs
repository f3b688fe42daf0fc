/*
 * Runs one water-loop calculation per integration cycle. It checks that the I/O register image and
 * every compressor contribution are ready and valid, decodes the entering-water temperature and
 * sums the compressor cooling load. It then advances a WaterLoopBlock and writes the encoded
 * leaving-water temperature to the I/O register, unless a manual override supplies the value
 * instead. Each path publishes a new immutable summary. One lock protects all mutable state, which
 * is shared by Execute, the flow and override setters, and the pause, step and resume debugger
 * controls.
 */
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class WaterLoopIntegrationNode : ISystemIntegrationNode, IResettableSystemIntegrationNode
{
    private readonly WaterLoopIntegrationConfiguration _configuration;
    /// <summary>
    /// One block per configured compressor, kept in configuration order; every cycle that reaches
    /// evaluation runs each block once and sums their kilowatts.
    /// </summary>
    private readonly CoolingContributionBlock[] _contributionBlocks;
    private readonly WaterLoopBlock _waterLoopBlock;
    private readonly SystemDeviceId _ioDeviceId;
    /// <summary>
    /// Guards every mutable field below, so Execute always sees one consistent combination of flow,
    /// override and debug state.
    /// </summary>
    private readonly object _stateRoot = new();
    /// <summary>
    /// The leaving-temperature write is tagged with this owner or the manual one below, chosen by
    /// the override flag at the moment of the write.
    /// </summary>
    private readonly OutputOwner _integrationOwner = new("system-integration-active-plan", OutputOwnerKind.SystemIntegration);
    private readonly OutputOwner _manualOwner = new("phase4-water-loop-manual-override", OutputOwnerKind.ManualOverride);
    private readonly RegisterTarget _enteringTemperatureTarget;
    private readonly RegisterTarget _leavingTemperatureTarget;
    /// <summary>
    /// Replaced as a whole on each path through Execute, so readers receive either the old instance
    /// or the new one.
    /// </summary>
    private WaterLoopIntegrationSummary _summary = WaterLoopIntegrationSummary.Empty;
    /// <summary>
    /// Starts from configuration and changes only through SetWaterFlow; ResetState keeps the
    /// current value.
    /// </summary>
    private double _waterFlowKgPerSecond;
    private bool _manualOverrideActive;
    /// <summary>
    /// Retains the last active value after the override is switched off, but it is read only while
    /// the override is active.
    /// </summary>
    private double _manualOverrideCelsius;
    private bool _debugPaused;
    /// <summary>
    /// Queued single steps; each cycle executed while paused consumes one.
    /// </summary>
    private int _pendingDebugSteps;
    private long _executedCycles;
    private long _skippedCycles;
    private DateTime? _lastExecutionTimestampUtc;
    private string _lastDebugAction = "Running";

    public WaterLoopIntegrationNode(WaterLoopIntegrationConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        // Configuration is checked before any block is built, so a bad configuration makes the
        // constructor throw.
        ValidateConfiguration(configuration);
        _contributionBlocks = configuration.Compressors.Select(item => new CoolingContributionBlock(item)).ToArray();
        _waterLoopBlock = new WaterLoopBlock(configuration);
        _ioDeviceId = new SystemDeviceId(configuration.Io.StableDeviceId);
        _enteringTemperatureTarget = new RegisterTarget(_ioDeviceId, configuration.Io.EnteringTemperatureRegisterOffset);
        _leavingTemperatureTarget = new RegisterTarget(_ioDeviceId, configuration.Io.LeavingTemperatureRegisterOffset);
        _waterFlowKgPerSecond = configuration.WaterFlowKgPerSecond;
    }

    public string Id => "phase4-water-loop";
    public WaterLoopIntegrationSummary Summary { get { lock (_stateRoot) return _summary; } }
    public RegisterTarget LeavingTemperatureTarget => _leavingTemperatureTarget;
    public OutputOwner ManualOwner => _manualOwner;
    /// <summary>
    /// All five fields are read under one lock, so the counters and the pause flag describe the
    /// same moment.
    /// </summary>
    public VisualGraphDebuggerSnapshot DebuggerSnapshot { get { lock (_stateRoot) return new VisualGraphDebuggerSnapshot(_debugPaused, _executedCycles, _skippedCycles, _lastExecutionTimestampUtc, _lastDebugAction); } }

    public void Pause()
    {
        lock (_stateRoot)
        {
            _debugPaused = true;
            _lastDebugAction = "Paused before next graph cycle";
        }
    }

    public void Resume()
    {
        lock (_stateRoot)
        {
            _debugPaused = false;
            // Queued steps are discarded so they cannot replay after a later Pause.
            _pendingDebugSteps = 0;
            _lastDebugAction = "Continuous execution resumed";
        }
    }

    /// <summary>
    /// Queues nothing and returns false unless paused. Calls made while paused accumulate: three
    /// calls allow three executed cycles before skipping resumes.
    /// </summary>
    public bool RequestSingleStep()
    {
        lock (_stateRoot)
        {
            if (!_debugPaused)
                return false;
            _pendingDebugSteps++;
            _lastDebugAction = "Single graph cycle queued";
            return true;
        }
    }

    public void SetWaterFlow(double waterFlowKgPerSecond)
    {
        // Zero is accepted; the block treats any flow of 1e-6 kg/s or less as no flow.
        if (double.IsNaN(waterFlowKgPerSecond) || double.IsInfinity(waterFlowKgPerSecond) || waterFlowKgPerSecond < 0.0)
            throw new ArgumentOutOfRangeException(nameof(waterFlowKgPerSecond));
        lock (_stateRoot)
            _waterFlowKgPerSecond = waterFlowKgPerSecond;
    }

    public void SetManualOverride(bool active, double celsius = 0.0)
    {
        lock (_stateRoot)
        {
            _manualOverrideActive = active;
            // Turning the override off leaves the stored temperature untouched.
            if (active)
                _manualOverrideCelsius = celsius;
        }
    }

    public void ResetState(DateTime simulationTimestampUtc)
    {
        lock (_stateRoot)
        {
            // Once uninitialized, the block reseeds its leaving temperature from the next valid
            // entering value. Flow and the stored override temperature survive the reset.
            _waterLoopBlock.Reset();
            _manualOverrideActive = false;
            _debugPaused = false;
            _pendingDebugSteps = 0;
            _executedCycles = 0;
            _skippedCycles = 0;
            _lastExecutionTimestampUtc = null;
            _lastDebugAction = "Runtime state reset";
            _summary = WaterLoopIntegrationSummary.Empty with { SimulationTimestampUtc = simulationTimestampUtc };
        }
    }

    public void Execute(SystemIntegrationCycleContext context)
    {
        lock (_stateRoot)
        {
            // A skipped cycle evaluates no blocks and writes no register. The `with` expression
            // keeps the previous summary's values and changes only version, time, status and text.
            if (_debugPaused && _pendingDebugSteps == 0)
            {
                _skippedCycles++;
                _lastDebugAction = "Paused cycle skipped; register images remain available for inspection";
                _summary = _summary with
                {
                    InputVersion = context.Inputs.SnapshotVersion,
                    SimulationTimestampUtc = context.SimulationTimestampUtc,
                    Status = WaterLoopIntegrationStatus.Paused,
                    Explanation = "Visual debugger is paused. Use Single step to execute exactly one graph cycle, or Resume for continuous execution."
                };
                return;
            }

            if (_debugPaused)
            {
                _pendingDebugSteps--;
                _lastDebugAction = "Executed one requested graph step";
            }
            else
            {
                _lastDebugAction = "Executed continuous graph cycle";
            }

            // Counted as executed even when the disabled, waiting or invalid-input path follows.
            _executedCycles++;
            _lastExecutionTimestampUtc = context.SimulationTimestampUtc;
            // When disabled, nothing is written and the block is not advanced.
            if (!_configuration.Enabled)
            {
                _summary = WaterLoopIntegrationSummary.Empty with { InputVersion = context.Inputs.SnapshotVersion, SimulationTimestampUtc = context.SimulationTimestampUtc, Status = WaterLoopIntegrationStatus.Disabled, Explanation = "The Phase 4 water-loop integration is disabled by configuration." };
                return;
            }

            // Contributions are evaluated before the readiness check so that the waiting summary
            // can still show them.
            CoolingContributionSnapshot[] contributions = _contributionBlocks.Select(block => block.Evaluate(context)).ToArray();
            // Waiting covers a missing I/O image, an image with version 0 or below, or any
            // Disabled contribution. In each case nothing is written and the block's state is not
            // advanced.
            if (!context.Inputs.Devices.TryGetValue(_ioDeviceId, out RegisterImage? ioImage) || ioImage.SystemVersion <= 0 || contributions.Any(item => item.Quality == SystemPointQuality.Disabled))
            {
                _summary = BuildWaitingSummary(context, contributions);
                return;
            }

            double entering = IoRegisterCodec.DecodeTemperatureCelsius(context.Read(_enteringTemperatureTarget), context.TemperatureProfile);
            // This accepted range is the same one ValidateConfiguration requires of the minimum
            // leaving temperature.
            bool enteringIsValid = entering is >= -50.0 and <= 100.0;
            // Disabled contributions were already diverted to waiting, so this catches any
            // remaining quality other than Good.
            CoolingContributionSnapshot? invalidContribution = contributions.FirstOrDefault(item => item.Quality != SystemPointQuality.Good);
            if (!enteringIsValid || invalidContribution is not null)
            {
                HandleInvalidInput(context, contributions, entering, enteringIsValid, invalidContribution);
                return;
            }

            double totalKw = contributions.Sum(item => item.ContributionKw);
            // True only when every contribution reports offline; a single online compressor sends
            // the block into the energy-balance calculation.
            bool allOff = contributions.All(item => !item.Online);
            // The block is evaluated even under manual override, so the modelled temperature keeps
            // following the inputs and can be reported alongside the override value.
            WaterLoopBlockResult physicalResult = _waterLoopBlock.Evaluate(context.SimulationTimestampUtc, entering, totalKw, allOff, _waterFlowKgPerSecond);
            double outputValue = _manualOverrideActive ? _manualOverrideCelsius : physicalResult.SimulatedLeavingTemperatureCelsius;
            ushort encodedOutput = IoRegisterCodec.EncodeTemperatureCelsius(outputValue, context.TemperatureProfile);
            OutputOwner owner = _manualOverrideActive ? _manualOwner : _integrationOwner;
            // The write result is not checked. Its diagnostic is appended to the summary text only
            // for integration-owned writes.
            context.TryWrite(_leavingTemperatureTarget, encodedOutput, owner, out OutputOwnershipDiagnostic? diagnostic);
            WaterLoopIntegrationStatus publishedStatus = _manualOverrideActive ? WaterLoopIntegrationStatus.ManualOverride : physicalResult.Status;
            string action = _manualOverrideActive ? $"Manual override owns TI-2 at {_manualOverrideCelsius:0.00} °C. The calculated value is {physicalResult.SimulatedLeavingTemperatureCelsius:0.00} °C." : physicalResult.Explanation;
            if (!_manualOverrideActive && diagnostic is not null)
                action += " Output ownership diagnostic: " + diagnostic.Message;
            _summary = new WaterLoopIntegrationSummary(
                context.Inputs.SnapshotVersion,
                context.SimulationTimestampUtc,
                publishedStatus,
                SystemPointQuality.Good,
                entering,
                physicalResult.TargetLeavingTemperatureCelsius,
                outputValue,
                _waterFlowKgPerSecond,
                _configuration.WaterHeatCapacityKjPerKgK,
                totalKw,
                encodedOutput,
                physicalResult.MinimumLimitActive,
                _manualOverrideActive,
                Array.AsReadOnly(contributions),
                action);
        }
    }

    /// <summary>
    /// The status comes from Empty; only the version, timestamp, contributions and waiting text are
    /// set here.
    /// </summary>
    private WaterLoopIntegrationSummary BuildWaitingSummary(SystemIntegrationCycleContext context, CoolingContributionSnapshot[] contributions) =>
        WaterLoopIntegrationSummary.Empty with
        {
            InputVersion = context.Inputs.SnapshotVersion,
            SimulationTimestampUtc = context.SimulationTimestampUtc,
            Contributions = Array.AsReadOnly(contributions),
            Explanation = "Waiting for the first versioned demand, state, and entering-water register images."
        };

    /// <summary>
    /// The block is not evaluated here, so its last timestamp stays put. The next valid Evaluate
    /// therefore uses a time step spanning the whole invalid stretch.
    /// </summary>
    private void HandleInvalidInput(SystemIntegrationCycleContext context, CoolingContributionSnapshot[] contributions, double entering, bool enteringIsValid, CoolingContributionSnapshot? invalidContribution)
    {
        string reason = !enteringIsValid
            ? $"Entering-water value {entering:0.00} °C is outside the accepted range."
            : invalidContribution!.DisplayName + ": " + invalidContribution.Explanation;
        // Priority order is the block's current value, then a valid entering value, then a 0.0
        // placeholder. The tracking behavior can replace it with a valid entering value, and an
        // active override replaces everything. Example: block at 8.0 °C, entering 150 °C, no
        // override gives 8.0.
        double heldValue = _waterLoopBlock.IsInitialized ? _waterLoopBlock.CurrentLeavingTemperatureCelsius : enteringIsValid ? entering : 0.0;
        if (_configuration.InvalidInputBehavior == WaterLoopInvalidInputBehavior.TrackEnteringTemperature && enteringIsValid)
            heldValue = entering;
        if (_manualOverrideActive)
            heldValue = _manualOverrideCelsius;

        ushort encodedHeldValue = IoRegisterCodec.EncodeTemperatureCelsius(heldValue, context.TemperatureProfile);
        // Skipped only when the held value is the 0.0 placeholder: block uninitialized, entering
        // value invalid and no override.
        if (_waterLoopBlock.IsInitialized || enteringIsValid || _manualOverrideActive)
        {
            OutputOwner owner = _manualOverrideActive ? _manualOwner : _integrationOwner;
            context.TryWrite(_leavingTemperatureTarget, encodedHeldValue, owner, out _);
        }

        // Target and output both report the held value, and the load is reported as 0 kW because
        // no calculation ran.
        _summary = new WaterLoopIntegrationSummary(
            context.Inputs.SnapshotVersion,
            context.SimulationTimestampUtc,
            _manualOverrideActive ? WaterLoopIntegrationStatus.ManualOverride : WaterLoopIntegrationStatus.InvalidInput,
            SystemPointQuality.Invalid,
            entering,
            heldValue,
            heldValue,
            _waterFlowKgPerSecond,
            _configuration.WaterHeatCapacityKjPerKgK,
            0.0,
            encodedHeldValue,
            false,
            _manualOverrideActive,
            Array.AsReadOnly(contributions),
            $"{reason} Configured invalid-input behavior is {_configuration.InvalidInputBehavior}.");
    }

    private static void ValidateConfiguration(WaterLoopIntegrationConfiguration configuration)
    {
        // Eight is the upper bound and one the lower; violations throw before any state exists.
        int count = configuration.Compressors.Count;
        if (count < 1 || count > 8)
            throw new InvalidOperationException("The water-loop graph requires between 1 and 8 independently rated compressors.");
        if (configuration.WaterHeatCapacityKjPerKgK <= 0.0)
            throw new InvalidOperationException("Water heat capacity must be greater than zero.");
        if (configuration.MinimumLeavingTemperatureCelsius is < -50.0 or > 100.0)
            throw new InvalidOperationException("Minimum leaving-water temperature is outside the supported I/O range.");
        // Duplicates are detected with ordinal comparison, so IDs differing only in letter case
        // count as distinct.
        if (configuration.Compressors.Select(item => item.StableDeviceId).Distinct(StringComparer.Ordinal).Count() != configuration.Compressors.Count)
            throw new InvalidOperationException("Phase 4 compressor stable device IDs must be unique.");
    }
}
