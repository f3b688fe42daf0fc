/*
 * Sets up the state-based behavior engine for one compressor and seeds live point values from the
 * engine's IDLE defaults, leaving user overrides alone. It handles simulation mode switches, table
 * reloads and project restores, and each timer tick goes through the simulation cycle service. The
 * fields `_stateBasedSimulationManager`, `_stateBasedSimulationEnabled` and
 * `_preparedStateSettingsHash` are written together on initialization and reload.
 * `CheckReferencePreparation` later compares the running engine against the project's saved assets
 * using those fields. Seeding is always bracketed by raising and clearing
 * `_suppressOverrideDetection`, and alarm refreshes raised by ticks are marshalled onto the WPF
 * dispatcher at most one at a time.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows.Threading;
using System.IO;
using System.Threading;
using System.Windows;
using System.Timers;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentModbus;
using TelteRex.Services;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    /// <summary>
    /// Builds a new manager on every call, replacing any previous one, and initializes it from
    /// settings whose table path comes from the current behavior identity. On success it stores the
    /// reference hash, resets the engine, seeds the IDLE values and tags the data origin. On
    /// failure the enabled flag goes false and the hash is emptied. If an exception is thrown, only
    /// the enabled flag is cleared, so the manager field may still hold the new instance and the
    /// hash its earlier value.
    /// </summary>
    private void InitializeStateBasedSimulation(StateBasedSimulationSettings settings)
    {
        try
        {
            // A resolution with no table path passes an empty string, and the manager decides how
            // to treat that.
            string tablesPath = ResolveBehaviorTable(BehaviorIdentity, true).TablePath ?? "";

            Console.WriteLine(
                $"[Compressor {CompressorNumber}] Initializing state-based simulation " +
                $"(Identity={BehaviorIdentity.DisplayName}, Tables={tablesPath})...");

            StateBasedSimulationSettings effective  = CreateEffectiveStateBasedSettings(settings, tablesPath);
            _stateBasedSimulationManager = new StateBasedSimulationManager();

            bool success = _stateBasedSimulationManager.Initialize(
                effective,
                msg => Console.WriteLine($"[Compressor {CompressorNumber}] {msg}")
            );

            _stateBasedSimulationEnabled = success;
            // The hash is taken from the caller's settings, not from `effective`, because
            // `ReferenceStateSettingsHash` rebuilds its own copy with an empty path. The resolved
            // file location therefore never affects the comparison made in
            // `CheckReferencePreparation`.
            _preparedStateSettingsHash = success ? ReferenceStateSettingsHash(settings) : string.Empty;

            if (success)
            {
                _stateBasedDetailedLogging = settings.DetailedLogging;
                // The provider is optional, so `Reset` may receive null when no timestamp source
                // has been set.
                _stateBasedSimulationManager.GetEngine().Reset(SimulationTimestampProvider?.Invoke());
                Console.WriteLine($"[Compressor {CompressorNumber}] State-based simulation ready (DetailedLogging={_stateBasedDetailedLogging})");

                // The flag is cleared in `finally` so an exception thrown while seeding cannot
                // leave it raised for later property writes.
                _suppressOverrideDetection = true;
                try
                {
                    var idleValues = _stateBasedSimulationManager.GetEngine().GetIdleDefaults(0.0);
                    Console.WriteLine(
                        $"[Compressor {CompressorNumber}] IDLE defaults from engine: {idleValues.Count} keys. " +
                        $"DP={idleValues.GetValueOrDefault("DischargePressure"):F3}, " +
                        $"SP={idleValues.GetValueOrDefault("SuctionPressure"):F3}");
                    SeedFromIdleDefaults(idleValues);
                    Console.WriteLine(
                        $"[Compressor {CompressorNumber}] After seed: DP={DischargePressure:F3}, " +
                        $"SP={SuctionPressure:F3}, DP_Override={IsDischargePressureOverride}");
                }
                finally
                {
                    _suppressOverrideDetection = false;
                }

                // Tag the origin so project saves/loads preserve which table set these values came from
                SimDataOrigin = _stateBasedSimulationManager.GetEngine().CurrentTableOrigin;
            }
            else
            {
                Console.WriteLine($"[Compressor {CompressorNumber}] Warning: State-based simulation failed to initialize — falling back to formula mode.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Compressor {CompressorNumber}] Warning: Could not initialize state-based simulation: {ex.Message}");
            _stateBasedSimulationEnabled = false;
        }
    }

    /// <summary>
    /// Copies every setting onto a new object, with three substitutions: the resolved table path,
    /// the current `BehaviorIdentity`, and `AutoTrain` forced off when the table is embedded in the
    /// project. For example, `AutoTrain`=true with `IsEmbeddedProject`=true yields false, while
    /// `IsEmbeddedProject`=false keeps the caller's value.
    /// </summary>
    private StateBasedSimulationSettings CreateEffectiveStateBasedSettings(StateBasedSimulationSettings settings, string tablesPath)
    {
        return new StateBasedSimulationSettings
        {
            Enabled                        = settings.Enabled,
            DetailedLogging                = settings.DetailedLogging,
            TrainedTablesPath              = tablesPath,
            TrainingCsvFiles               = settings.TrainingCsvFiles,
            CompressorNumber               = settings.CompressorNumber,
            AutoTrain                      = !BehaviorTableResolution.IsEmbeddedProject && settings.AutoTrain,
            MaxRowsPerFile                 = settings.MaxRowsPerFile,
            TransitionBlendEnabled         = settings.TransitionBlendEnabled,
            TransitionBlendDurationSeconds = settings.TransitionBlendDurationSeconds,
            RunningRegimesEnabled           = settings.RunningRegimesEnabled,
            RunningRegimeMinHoldSeconds     = settings.RunningRegimeMinHoldSeconds,
            RunningRegimeRandomSeed         = settings.RunningRegimeRandomSeed,
            SyntheticStartingEnabled         = settings.SyntheticStartingEnabled,
            SyntheticStartingDurationSeconds = settings.SyntheticStartingDurationSeconds,
            PointDynamics                   = settings.PointDynamics,
            ActiveBehaviorIdentity           = BehaviorIdentity,
            StateMachineConfig              = settings.StateMachineConfig,
            RuntimeLogging                  = settings.RuntimeLogging,
            Description                    = settings.Description,
        };
    }

    /// <summary>
    /// Hashes the effective settings with the table path, training file list, runtime logging and
    /// detailed logging neutralized, so those do not affect the result. Two settings objects
    /// differing only in `DetailedLogging` give the same hash. Identity and the embedded-project
    /// `AutoTrain` rule still count.
    /// </summary>
    private string ReferenceStateSettingsHash(StateBasedSimulationSettings settings)
    {
        var effective = CreateEffectiveStateBasedSettings(settings, string.Empty);
        // This assignment only touches the copy, so the caller's settings object keeps its own
        // training list.
        effective.TrainingCsvFiles = new();
        effective.RuntimeLogging = null;
        effective.DetailedLogging = false;
        return ProjectSystemDesignService.Hash(effective);
    }

    /// <summary>Returns null when this compressor matches every portable reference input.</summary>
    public string? CheckReferencePreparation(ProjectEquipmentEnvironment environment)
    {
        // The checks run in order and return the first mismatch message. The state-based mode must
        // be active and the engine must be both present and enabled.
        if (_activeSimulationMode != SimulationModeType.StateBased || !_stateBasedSimulationEnabled
            || _stateBasedSimulationManager == null)
        {
            return $"C{CompressorNumber}: linked reference tests require an initialized state-based behavior engine.";
        }
        // Any live engineering override makes the running values differ from the table, so
        // recording is refused until the overrides are saved.
        if (HasAnySystemPointOverrides || IsSpeedOverride || IsVanePositionOverride
            || IsCoolingSolenoidsOverride)
        {
            return $"C{CompressorNumber}: save engineering overrides into the behavior table before recording a portable reference.";
        }

        // A missing `BehaviorAssets` collection yields null here, which the next check reports as
        // a mismatch.
        var table = environment.BehaviorAssets?.FirstOrDefault(a =>
            a.Identity == BehaviorIdentity
            && a.SourceMode == BehaviorTableSourceMode
            && a.CompressorNumber == CompressorNumber);
        // Compares the engine's prepared behavior hash with the hash of the table deserialized
        // from the project's JSON. A missing asset or a missing JSON string fails the check.
        if (table?.TableJson == null
            || _stateBasedSimulationManager.GetEngine().PreparedBehaviorHash
                != ProjectReferenceTestService.BehaviorDataHash(JsonSerializer.Deserialize<StateSimulationTableSet>(
                    table.TableJson)))
        {
            return $"C{CompressorNumber}: the running engine differs from the prepared behavior table. Reload the prepared behavior first.";
        }
        var settings = environment.SimulationConfiguration?.StateBasedSimulation;
        // Three conditions must all hold. The stored settings hash must equal a fresh one computed
        // from the project settings, and the manager must confirm the configuration against the
        // saved table. The model profile hashes must also be equal.
        if (settings == null || _preparedStateSettingsHash != ReferenceStateSettingsHash(settings)
            || !_stateBasedSimulationManager.MatchesPreparedConfiguration(settings,
                JsonSerializer.Deserialize<StateSimulationTableSet>(table.TableJson))
            || ProjectSystemDesignService.Hash(ActiveModelProfile) != ProjectSystemDesignService.Hash(
                table.ModelProfile))
        {
            return $"C{CompressorNumber}: the running settings or model profile differ from the prepared project.";
        }
        return null;
    }

    /// <summary>
    /// When unset, engine resets and tick contexts receive a null timestamp.
    /// </summary>
    public Func<DateTime>? SimulationTimestampProvider { get; set; }

    /// <summary>
    /// Returns null unless the engine is both enabled and present.
    /// </summary>
    public CompressorReplaySource? CaptureReplaySource()
    {
        return _stateBasedSimulationEnabled && _stateBasedSimulationManager != null
            ? new CompressorReplaySource(CompressorNumber, _stateBasedSimulationManager.GetEngine()) : null;
    }

    /// <summary>
    /// Engine-derived members are null when no manager exists, while the mode is always recorded as
    /// text.
    /// </summary>
    public object CaptureReferenceInitialState()
        => new { CompressorNumber, BehaviorIdentity, SimulationMode = _activeSimulationMode.ToString(),
            CurrentState = _stateBasedSimulationManager?.GetEngine().CurrentState.ToString(),
            TimeInState = _stateBasedSimulationManager?.GetEngine().TimeInState,
            BehaviorHash = _stateBasedSimulationManager?.GetEngine().PreparedBehaviorHash };

    /// <summary>
    /// Sets the operational values directly from the engine's IDLE recordings,
    /// leaving points the user has overridden untouched.
    /// </summary>
    private void SeedFromIdleDefaults(Dictionary<string, double> idleValues)
    {
        // An empty dictionary returns before any write, so neither `ApplyBehaviorCurrent` nor the
        // log line runs. For every other point the auto value is remembered even when overridden;
        // only the live property is skipped. Speed is the exception: it is written when not
        // overridden but never remembered. Some engine keys map to different point names, such as
        // `ActualPowerKW` to `ActualPower` and `MainVoltage` to `MainsVoltage`.
        if (idleValues.Count == 0)
            return;

        if (!IsSpeedOverride && idleValues.TryGetValue("ActualSpeedRPM", out double rpm))
            SpeedFromDemand = rpm;

        // The IGV value is resolved through a helper for the IDLE state instead of a direct key
        // lookup.
        if (TryResolveAutoIgvValue(idleValues, CompressorState.IDLE, out double igv))
        {
            RememberAutoPointValue("IgvPosition", igv);
            // IGV and IFV share the single vane-position override flag.
            if (!IsVanePositionOverride) IgvPosition = igv;
        }

        if (idleValues.TryGetValue("IFV", out double ifv))
        {
            // VTX1600 models get 0.0% for IFV regardless of what the IDLE table says.
            ifv = IsVtx1600Model(SelectedModel) ? 0.0 : ifv;
            RememberAutoPointValue("IfvPosition", ifv);
            if (!IsVanePositionOverride) IfvPosition = ifv;
        }
        if (idleValues.TryGetValue("SuctionPressure", out double sp))
        {
            RememberAutoPointValue("SuctionPressure", sp);
            if (!IsSuctionPressureOverride) SuctionPressure = sp;
        }
        if (idleValues.TryGetValue("DischargePressure", out double dp))
        {
            RememberAutoPointValue("DischargePressure", dp);
            if (!IsDischargePressureOverride) DischargePressure = dp;
        }
        if (idleValues.TryGetValue("SuctionTemperature", out double st))
        {
            RememberAutoPointValue("SuctionTemperature", st);
            // Temperatures are gated by the thermal pair check rather than a single-point flag.
            if (!IsSuctionThermalPairOverrideActive()) SuctionTemperature = st;
        }
        if (idleValues.TryGetValue("DischargeTemperature", out double dt))
        {
            RememberAutoPointValue("DischargeTemperature", dt);
            if (!IsDischargeThermalPairOverrideActive()) DischargeTemperature = dt;
        }
        if (idleValues.TryGetValue("InverterTemperature", out double it))
        {
            RememberAutoPointValue("InverterTemperature", it);
            if (!IsInverterTemperatureOverride) InverterTemperature = it;
        }
        if (idleValues.TryGetValue("CavityTemperature", out double ct))
        {
            RememberAutoPointValue("CavityTemperature", ct);
            if (!IsCavityTemperatureOverride) CavityTemperature = ct;
        }
        if (idleValues.TryGetValue("ActualPowerKW", out double pw))
        {
            RememberAutoPointValue("ActualPower", pw);
            if (!IsActualPowerOverride) ActualPower = pw;
        }
        if (idleValues.TryGetValue("RequestedPower", out double rp))
        {
            RememberAutoPointValue("RequestedPower", rp);
            if (!IsRequestedPowerOverride) RequestedPower = rp;
        }
        if (idleValues.TryGetValue("MainVoltage", out double mv))
        {
            RememberAutoPointValue("MainsVoltage", mv);
            if (!IsMainsVoltageOverride) MainsVoltage = mv;
        }

        // Runs whenever the dictionary is non-empty, regardless of override flags.
        ApplyBehaviorCurrent(idleValues);

        Console.WriteLine(
            $"[Compressor {CompressorNumber}] Seeded defaults from IDLE table: " +
            $"SP={SuctionPressure:F1} PSIG, DP={DischargePressure:F1} PSIG");
    }

    /// <summary>
    /// Clears the cycle accumulators and the EMA starting flag even when no engine is enabled. The
    /// state name and system state are likewise always forced to IDLE and `ReadyForDemand`.
    /// </summary>
    private void ResetStateBasedSimulationToIdle()
    {
        _simulatedRPM = 0.0;
        _simulatedPowerKW = 0.0;
        _lastStateDurationSeconds = 0.0;
        _emaStartingInitialized = false;

        if (_stateBasedSimulationEnabled && _stateBasedSimulationManager != null)
        {
            _suppressOverrideDetection = true;
            try
            {
                var engine = _stateBasedSimulationManager.GetEngine();
                // The same reset-then-seed sequence as initialization, without constructing a new
                // manager.
                engine.Reset(SimulationTimestampProvider?.Invoke());

                var idleValues = engine.GetIdleDefaults(0.0);
                SeedFromIdleDefaults(idleValues);
                SimDataOrigin = engine.CurrentTableOrigin;
            }
            finally
            {
                _suppressOverrideDetection = false;
            }
        }

        CurrentStateName = "IDLE";
        SystemState = SystemStateType.ReadyForDemand;
    }

    /// <summary>
    /// Without state-based configuration it only refreshes the startup thresholds with null. A
    /// running, enabled engine is hot-reloaded in place. In every other case the engine is fully
    /// reinitialized, which replaces the manager and resets its state.
    /// </summary>
    public void ReloadTrainingTables()
    {
        if (_globalSimulationConfig?.StateBasedSimulation == null) { RefreshStartupThresholdRegisters(null); return; }

        // While running, hot-reload the tables so the runtime state is kept.
        if (IsRunning && _stateBasedSimulationEnabled && _stateBasedSimulationManager != null)
        {
            // Resolves with false, unlike initialization, and the result is committed to
            // `BehaviorTableResolution` only after a successful reload.
            var resolution = ResolveBehaviorTable(BehaviorIdentity, false);
            string tablesPath = resolution.TablePath ?? "";

            StateBasedSimulationSettings effective = CreateEffectiveStateBasedSettings(
                _globalSimulationConfig.StateBasedSimulation, tablesPath);

            bool success = _stateBasedSimulationManager.ReloadTables(
                effective,
                msg => Console.WriteLine($"[Compressor {CompressorNumber}] {msg}")
            );

            if (success)
            {
                BehaviorTableResolution = resolution;
                RefreshStartupThresholdRegisters(resolution);
                // The hash is refreshed so reference checks match the reloaded configuration.
                _preparedStateSettingsHash = ReferenceStateSettingsHash(_globalSimulationConfig.StateBasedSimulation);
                _stateBasedDetailedLogging = _globalSimulationConfig.StateBasedSimulation.DetailedLogging;

                SimDataOrigin = _stateBasedSimulationManager.GetEngine().CurrentTableOrigin;

                Console.WriteLine($"[Compressor {CompressorNumber}] Training tables hot-reloaded from disk without resetting runtime state.");
            }
            else
            {
                string warning = "Behavior table reload failed; the running compressor retains its previously loaded table and runtime state.";
                // The `Contains` check keeps repeated failures from adding the same warning more
                // than once.
                if (!BehaviorTableResolution.Warnings.Contains(warning))
                    BehaviorTableResolution.Warnings.Add(warning);
                // Both properties are raised because the warning list was changed in place rather
                // than replaced.
                OnPropertyChanged(nameof(BehaviorTableResolution));
                OnPropertyChanged(nameof(BehaviorTableWarnings));
                Console.WriteLine($"[Compressor {CompressorNumber}] {warning}");
            }
        }
        else
        {
            // Initialization swallows its own failures, so this message is printed even when the
            // engine did not come up.
            InitializeStateBasedSimulation(_globalSimulationConfig.StateBasedSimulation);
            Console.WriteLine($"[Compressor {CompressorNumber}] Training tables reloaded from disk.");
        }
    }

    /// <summary>
    /// Stamped with local `DateTime.Now`, not the simulation timestamp provider, and uses the
    /// display forms of the temperatures and superheats.
    /// </summary>
    public CompressorLogSnapshot GetLogSnapshot()
    {
        return new CompressorLogSnapshot(
            DateTime.Now,
            CompressorNumber,
            BehaviorIdentity.Series,
            BehaviorIdentity.Model,
            BehaviorIdentity.Refrigerant,
            IsMetricUnit,
            CurrentStateName,
            _lastStateDurationSeconds,
            Demand,
            SpeedFromDemand,
            ChokeSpeed,
            SurgeSpeed,
            ActualPower,
            ActualCurrent,
            SuctionPressure,
            DischargePressure,
            SuctionTemperatureDisplay,
            DischargeTemperatureDisplay,
            SuctionSuperheatDisplay,
            DischargeSuperheatDisplay,
            InverterTemperatureDisplay,
            CavityTemperatureDisplay,
            MainsVoltage,
            IgvPosition,
            CompressorStatus,
            FaultWord1,
            BearingFaults,
            MotorFaults,
            SensorFaults
        );
    }



    /// <summary>
    /// Matching ignores case, and null or unrecognized text falls back to Formula. For example,
    /// "State-Based" lowers to "state-based" and gives `StateBased`, while "csv" gives Formula.
    /// </summary>
    private static SimulationModeType ParseSimulationMode(string? mode)
    {
        return mode?.ToLowerInvariant() switch
        {
            "state-based" or "statebased"   => SimulationModeType.StateBased,
            "table"       or "tabledriven"   => SimulationModeType.TableDriven,
            "off"                                  => SimulationModeType.Off,
            _                                      => SimulationModeType.Formula,
        };
    }

    public void ReloadProjectSimulation(SimulationModeType mode)
    {
        // Refuses to run while communications are active, since the engine and playback session
        // are discarded below.
        if (IsRunning) throw new InvalidOperationException("Stop compressor communications before restoring its project behavior.");
        _globalSimulationConfig = _simulationSettingsLoader.LoadSimulationConfiguration(false);
        _simulationSettings = _simulationSettingsLoader.GetDefaultModelSettings(CompressorType, false);
        RefreshModelProfile(BehaviorIdentity);
        ResolveBehaviorTable(BehaviorIdentity, true);
        _stateBasedSimulationEnabled = false;
        _stateBasedSimulationManager = null;
        _csvPlaybackSession = null;
        var table = _globalSimulationConfig.TableSimulation;
        // A playback session is created only when table simulation is enabled and its CSV file
        // exists; otherwise it stays null.
        if (table != null && table.Enabled && File.Exists(table.CsvFilePath))
            _csvPlaybackSession = _csvPlaybackSimulationCoordinator.CreateSession(
                table.CsvFilePath!, table.CompressorNumber, table.MaxRows, table.LoopWhenFinished);
        // Forcing Off first stops `SetSimulationMode` from returning early when `mode` equals the
        // previous mode. For `mode` = Off the call still returns immediately, so no later step in
        // it runs.
        _activeSimulationMode = SimulationModeType.Off;
        SetSimulationMode(mode);
        // Initialization failures are only logged inside `SetSimulationMode`, so an embedded
        // project table that failed to start is turned into an exception here.
        if (mode == SimulationModeType.StateBased && BehaviorTableResolution.IsEmbeddedProject && !_stateBasedSimulationEnabled)
            throw new InvalidDataException($"C{CompressorNumber}: the prepared behavior could not initialize. Project restoration was stopped; formula behavior cannot replace the saved table.");
    }

    public void SetSimulationMode(SimulationModeType mode)
    {
        // Requesting the current mode does nothing, and no injection is released.
        if (mode == _activeSimulationMode)
            return;

        ReleaseInjection(null, true);
        _activeSimulationMode = mode;
        PreparedSystemRevision.Changed();
        Console.WriteLine($"[Compressor {CompressorNumber}] Simulation mode → {mode}");

        // Controlled-assist shutdown is stopped when leaving for a mode that does not support it.
        if (!CompressorUiPresentationService.IsControlledAssistShutdownMode(mode))
        {
            StopControlledAssistShutdown();
        }

        RefreshTypeSpecificUiProperties();

        // The engine is created lazily on the first switch to state-based. Switching away does not
        // discard it, so returning to state-based reuses the existing engine.
        if (mode == SimulationModeType.StateBased && !_stateBasedSimulationEnabled)
        {
            if (_globalSimulationConfig?.StateBasedSimulation != null)
            {
                InitializeStateBasedSimulation(_globalSimulationConfig.StateBasedSimulation);
            }
        }
    }

    /// <summary>
    /// Timer callback that ignores ticks while stopped. Otherwise it packs the current flags and
    /// delegate callbacks into one context for the cycle service. Exceptions are logged and the
    /// tick ends, so the next tick runs normally.
    /// </summary>
    private void OnSimulationTick(object? sender, ElapsedEventArgs e)
    {
        if (!IsRunning) return;

        try
        {
            // The two fault-reset flags are complementary. In TT mode with legacy firmware only
            // the legacy reset is supported; in every other case the clear-fault register is.
            _simulationCycleService.Execute(new CompressorSimulationCycleContext
            {
                SimulationTimestamp = SimulationTimestampProvider?.Invoke(),
                IsRunning = IsRunning,
                IsTtMode = IsTtMode,
                CompressorNumber = CompressorNumber,
                ActiveSimulationMode = _activeSimulationMode,
                StateBasedSimulationEnabled = _stateBasedSimulationEnabled && _stateBasedSimulationManager != null,
                IsTableDrivenLoaded = _csvPlaybackSession != null,
                HasFormulaSimulation = _simulationSettings?.SpeedCalculation != null,
                SupportsClearFaultRegister = !IsTtMode || !IsTtLegacyFaultResetFirmware(),
                SupportsTtLegacyFaultReset = IsTtMode && IsTtLegacyFaultResetFirmware(),
                FaultManager = _faultManager,
                RegisterRuntime = _registerValues,
                ExternalModbusRuntimeService =  _externalModbusRuntimeService,
                TtLegacyFaultResetRuntimeService = _ttLegacyFaultResetRuntimeService,
                GetDemand = () => Demand,
                GetEffectiveDemand = GetEffectiveDemand,
                ApplyInterlockDemandStop = ApplyInterlockDemandStop,
                BuildCurrentSystemData = BuildCurrentSystemData,
                GetCurrentStateName = () => CurrentStateName,
                ApplyFaultManagerRegisterSnapshot = ApplyFaultManagerRegisterSnapshot,
                SetRegisterCacheValue = SetRegisterCacheValue,
                RunStateBasedSimulationCycle = RunStateBasedSimulationCycle,
                RunTableDrivenSimulationCycle = RunTableDrivenSimulationCycle,
                RunFormulaSimulationCycle = RunFormulaSimulationCycle,
                UpdateControlledAssistShutdown = UpdateControlledAssistShutdown,
                StopControlledAssistShutdown = StopControlledAssistShutdown,
                UpdateTtStepperPositions = UpdateTtStepperPositions,
                UpdateVtStagingPosition = UpdateVtStagingPosition,
                RefreshComputedCompressorStatus = RefreshComputedCompressorStatus,
                UpdateAlarmStatus = QueueAlarmStatusRefresh
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CompressorInstance{CompressorNumber}] Simulation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Coalesces alarm refresh requests from ticks into at most one queued dispatcher call. The
    /// pending flag is set atomically and cleared either when the queued work finishes or when
    /// queuing throws. The shutdown checks come first, so a skipped request never sets the flag.
    /// </summary>
    private void QueueAlarmStatusRefresh()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // If the exchange returns 1, a refresh is already queued and this request is dropped.
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished
            || Interlocked.Exchange(ref _alarmStatusRefreshPending, 1) != 0)
            return;
        try
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    ApplyInjectedOperatingPower();
                    UpdateAlarmStatus();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CompressorInstance{CompressorNumber}] Simulation error: {ex.Message}");
                }
                finally
                {
                    // Clearing in `finally` lets the next tick queue a refresh even when the work
                    // threw.
                    Interlocked.Exchange(ref _alarmStatusRefreshPending, 0);
                }
            }));
        }
        catch (InvalidOperationException)
        {
            // The flag is reset before the exception is inspected. The exception is swallowed only
            // when the dispatcher is shutting down; otherwise it is rethrown.
            Interlocked.Exchange(ref _alarmStatusRefreshPending, 0);
            if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                throw;
        }
    }
}
