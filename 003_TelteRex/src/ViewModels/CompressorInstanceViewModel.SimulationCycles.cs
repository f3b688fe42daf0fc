/*
 * Runs one simulation cycle for a compressor and moves the resulting point values into the view
 * model's bound properties. There are three sources of values: a state-machine engine, a CSV
 * playback session and a formula service. Each source produces a frame of named values, and each
 * value is recorded as the automatic value for its point. That value is then written to the
 * property unless that point is overridden, and all of these writes happen while
 * _suppressOverrideDetection is held true. Each path also sets CurrentStateName and SystemState.
 * The remaining methods move the VT staging and TT stepper positions, aggregate alarm registers
 * into HasAlarm, and rebuild the fault/warning limit items and engineering markers on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TelteRex.Models;
using TelteRex.Services;
using NCalc;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentModbus;
using Microsoft.Win32;
using SerialPorts;
using PidLab.Core;

namespace TelteRex.ViewModels;

public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    /// <summary>
    /// Drives the state-based engine for one cycle. It does nothing when no manager is configured.
    /// Any exception in the cycle is caught and only its message is logged, so properties already
    /// written before the failure keep their new values.
    /// </summary>
    private void RunStateBasedSimulationCycle(double effectiveDemand, double commandedDemand)
    {
        if (_stateBasedSimulationManager == null)
        {
            return;
        }

        try
        {
            // The flag stays true across every property write below and is cleared in the inner
            // finally even when a step throws; the outer catch only runs after that reset.
            _suppressOverrideDetection = true;
            try
            {
                // Create state conditions (NO surge/choke calculations)
                var conditions = new StateConditions
                {
                    Demand = effectiveDemand,
                    RPM = IsSpeedOverride ? SpeedFromDemand : _simulatedRPM,
                    PowerKW = IsActualPowerOverride ? ActualPower : _simulatedPowerKW,
                    OperatingPowerAvailable = PlantFaultInjectionBus.Shared.IsOperating($"compressor-{CompressorNumber}"),
                    VAC = PlantFaultInjectionBus.Shared.IsOperating($"compressor-{CompressorNumber}")
                        ? (MainsVoltage > 0 ? MainsVoltage : 480d)
                        : 0d,
                    AnyFault = _faultManager?.HasAnyActiveFault() ?? false
                };

                // The engine instance is reused below as a fallback for state, diagnostics and
                // time-in-state whenever the frame leaves those fields null.
                var engine = _stateBasedSimulationManager.GetEngine();
                var simulationFrame = engine.GetSimulationFrame(
                    effectiveDemand,
                    conditions,
                    SimulationTimestampProvider?.Invoke());
                // If the frame carries no state, the engine's own current state is used instead,
                // so currentState is never taken from a missing frame field.
                var currentState = simulationFrame.State ?? engine.CurrentState;
                // The economizer adjustment is applied to the raw frame first, and aggregate
                // cooling is then applied to that result. Every value read below comes from this
                // adjusted dictionary, not from simulationFrame.Values.
                var values = ApplyAggregateCooling(ApplyEconomizerFrame(simulationFrame.Values, currentState));
                // Per-cycle source tracing is printed only when detailed logging is on. Keys
                // absent from the metadata are skipped silently.
                if (_stateBasedDetailedLogging)
                {
                    var metadata = simulationFrame.ValuesWithMetadata;
            Console.WriteLine($"[Compressor {CompressorNumber}] Value Sources:");
            if (metadata.TryGetValue("ActualSpeedRPM", out var rpmVal)) Console.WriteLine($"  RPM: {rpmVal}");
            if (metadata.TryGetValue("ActualPowerKW", out var powerVal)) Console.WriteLine($"  Power: {powerVal}");
            if (metadata.TryGetValue("SuctionPressure", out var suctionVal)) Console.WriteLine($"  Suction Pressure: {suctionVal}");
                }

                SimDataOrigin = simulationFrame.TableOrigin;

                // Update simulation values (overrides skip RPM/power base updates)
                _simulatedRPM = IsSpeedOverride ? SpeedFromDemand : values.GetValueOrDefault("ActualSpeedRPM", 0);
                // Power follows the same rule as RPM: when it is overridden, the internal base
                // value tracks the override instead of the frame. A missing key yields 0.
                _simulatedPowerKW = IsActualPowerOverride ? ActualPower : values.GetValueOrDefault("ActualPowerKW", 0);

                // SpeedFromDemand follows the frame only when speed is not overridden, so an
                // override keeps its value from cycle to cycle.
                if (!IsSpeedOverride && values.TryGetValue("ActualSpeedRPM", out var rpmForDemand))
                    SpeedFromDemand = rpmForDemand;
                // In STARTING, choke speed is smoothed with an exponential moving average using a
                // factor of 0.15. The first STARTING cycle seeds it with the raw value. For
                // example, a previous value of 10000 and a new value of 12000 give 10000 + 0.15 ×
                // 2000 = 10300. In any other state the raw value is shown directly.
                if (values.TryGetValue("ChokeSpeed", out var choke))
                {
                    if (CurrentStateName == "STARTING")
                    {
                        if (!_emaStartingInitialized)
                        {
                            _emaChokeSpeed = choke;
                        }
                        else
                        {
                            _emaChokeSpeed += 0.15 * (choke - _emaChokeSpeed);
                        }
                        ChokeSpeed = _emaChokeSpeed;
                    }
                    else
                    {
                        ChokeSpeed = choke;
                    }
                }

                // Surge speed uses the same 0.15 average. This branch is the only place that sets
                // or clears _emaStartingInitialized, so choke smoothing starts only once a frame
                // has also carried SurgeSpeed. Leaving STARTING resets the flag, so the next start
                // seeds afresh.
                if (values.TryGetValue("SurgeSpeed", out var surge))
                {
                    if (CurrentStateName == "STARTING")
                    {
                        if (!_emaStartingInitialized)
                        {
                            _emaSurgeSpeed = surge;
                        }
                        else
                        {
                            _emaSurgeSpeed += 0.15 * (surge - _emaSurgeSpeed);
                        }
                        SurgeSpeed = _emaSurgeSpeed;
                        _emaStartingInitialized = true;
                    }
                    else
                    {
                        _emaStartingInitialized = false;
                        SurgeSpeed = surge;
                    }
                }
                // The automatic IGV value is recorded before the override check. It is therefore
                // captured even while the displayed vane position is overridden.
                if (TryResolveAutoIgvValue(values, currentState, out var newVp))
                {
                    RememberAutoPointValue(nameof(IgvPosition), newVp);
                    if (!IsVanePositionOverride)
                    {
                        IgvPosition = newVp;
                    }
                }
                // Each point from here on follows one pattern. The frame value is always recorded
                // as the automatic value, and the property is written only when its override flag
                // is off. A key absent from the frame leaves both unchanged.
                if (values.TryGetValue("ActualPowerKW", out var actualPowerRaw))
                {
                    RememberAutoPointValue(nameof(ActualPower), actualPowerRaw);
                    if (!IsActualPowerOverride)
                        ActualPower = actualPowerRaw;
                }
                if (values.TryGetValue("RequestedPower", out var requestedPowerRaw))
                {
                    RememberAutoPointValue(nameof(RequestedPower), requestedPowerRaw);
                    if (!IsRequestedPowerOverride)
                        RequestedPower = requestedPowerRaw;
                }
                if (values.TryGetValue("SuctionPressure", out var suctionPressureRaw))
                {
                    RememberAutoPointValue(nameof(SuctionPressure), suctionPressureRaw);
                    if (!IsSuctionPressureOverride)
                        SuctionPressure = suctionPressureRaw;
                }
                if (values.TryGetValue("DischargePressure", out var dischargePressureRaw))
                {
                    RememberAutoPointValue(nameof(DischargePressure), dischargePressureRaw);
                    if (!IsDischargePressureOverride)
                        DischargePressure = dischargePressureRaw;
                }
                if (values.TryGetValue("SuctionTemperature", out var suctionTemperatureRaw))
                {
                    RememberAutoPointValue(nameof(SuctionTemperature), suctionTemperatureRaw);
                    // Temperatures are guarded by a pair-level override check rather than a single
                    // per-point flag.
                    if (!IsSuctionThermalPairOverrideActive())
                        SuctionTemperature = suctionTemperatureRaw;
                }
                if (values.TryGetValue("DischargeTemperature", out var dischargeTemperatureRaw))
                {
                    RememberAutoPointValue(nameof(DischargeTemperature), dischargeTemperatureRaw);
                    if (!IsDischargeThermalPairOverrideActive())
                        DischargeTemperature = dischargeTemperatureRaw;
                }
                if (values.TryGetValue("MainVoltage", out var mainVoltageRaw))
                {
                    RememberAutoPointValue(nameof(MainsVoltage), mainVoltageRaw);
                    if (!IsMainsVoltageOverride)
                        MainsVoltage = mainVoltageRaw;
                }
                // Called after the voltage point has been written for this cycle and before the
                // temperature points.
                ApplyBehaviorCurrent(values);
                if (values.TryGetValue("InverterTemperature", out var inverterTemperatureRaw))
                {
                    RememberAutoPointValue(nameof(InverterTemperature), inverterTemperatureRaw);
                    if (!IsInverterTemperatureOverride)
                        InverterTemperature = inverterTemperatureRaw;
                }
                if (values.TryGetValue("CavityTemperature", out var cavityTemperatureRaw))
                {
                    RememberAutoPointValue(nameof(CavityTemperature), cavityTemperatureRaw);
                    if (!IsCavityTemperatureOverride)
                        CavityTemperature = cavityTemperatureRaw;
                }
                // The rounded raw status is kept in _lastAutoCompressorStatus, and the register
                // bit overrides are then applied on top. The stored automatic word therefore never
                // includes manual bit changes.
                if (values.TryGetValue("CompressorStatus", out var compressorStatusRaw))
                {
                    _lastAutoCompressorStatus = (ushort)Math.Round(compressorStatusRaw);
                    CompressorStatus = ApplyRegisterBitOverrides(nameof(CompressorStatus), _lastAutoCompressorStatus);
                }

                // A manual register override is checked first, so the frame is not even consulted
                // then. The value is rounded and clamped to 0..20; for example, 23.6 rounds to 24
                // and is shown as 20.
                if (!IsRegisterManuallyOverridden(nameof(VtCapacityStatus)) &&
                    values.TryGetValue("VtCapacityStatus", out var vtCapacityRaw))
                {
                    VtCapacityStatus = (ushort)Math.Clamp(Math.Round(vtCapacityRaw), 0, 20);
                }

                // Keep Faults card in sync only when simulation is the source of truth.
                if (!IsFaultsCardOverride)
                {
                    // The four fault words are rounded to ushort and written only when the frame
                    // carries them.
                    if (values.TryGetValue("FaultWord1", out var faultWord1))
                        FaultWord1 = (ushort)Math.Round(faultWord1);
                    if (values.TryGetValue("BearingFaults", out var bearingFaults))
                        BearingFaults = (ushort)Math.Round(bearingFaults);
                    if (values.TryGetValue("MotorFaults", out var motorFaults))
                        MotorFaults = (ushort)Math.Round(motorFaults);
                    if (values.TryGetValue("SensorFaults", out var sensorFaults))
                        SensorFaults = (ushort)Math.Round(sensorFaults);
                }

                // Diagnostics and time-in-state fall back to live engine queries when the frame
                // does not supply them.
                var diagInfo = simulationFrame.DiagnosticInfo ?? engine.GetDiagnosticInfo();
                var timeInState = simulationFrame.TimeInStateSeconds ?? engine.TimeInState;
                // Stored so the last time-in-state remains available after this cycle returns.
                _lastStateDurationSeconds = timeInState;

                // Log state transitions
                if (CurrentStateName != currentState.ToString())
                {
                    // This comparison runs before CurrentStateName is reassigned below. Moving
                    // that assignment above it would stop every transition from being logged.
                    Console.WriteLine($"[Compressor {CompressorNumber}] StateMachine: {CurrentStateName} -> {currentState} (AnyFault={_faultManager?.HasAnyActiveFault()})");
                }
                
                // If stuck in FAULT, log why it won't exit
                if (currentState == CompressorState.FAULT && _faultManager != null)
                {
                    // This is logged only when the fault manager reports no active fault yet the
                    // engine has stayed in FAULT for more than 1 second. While that holds, it
                    // repeats every cycle.
                    var stillHasFault = _faultManager.HasAnyActiveFault();
                    if (!stillHasFault && timeInState > 1.0)
                    {
                        Console.WriteLine($"[Compressor {CompressorNumber}] FAULT state conditions: AnyFault={stillHasFault}, RPM={_simulatedRPM:F0}, Demand={effectiveDemand:F1}, TimeInState={timeInState:F1}s");
                        Console.WriteLine($"  To exit to IDLE: need RPM<100 (demand ignored, will auto-transition to STARTING if Demand>0)");
                        Console.WriteLine($"  To exit to RUNNING: need RPM>9000 (fault cleared while running)");
                    }
                }
                
                // Both the state name and the coarse SystemState are derived from currentState.
                // STOPPING maps to ReadyForDemand, POWER_INTERRUPTING maps to Fault, and any
                // unlisted state falls back to ReadyForDemand.
                CurrentStateName = currentState.ToString();
                SystemState = currentState switch
                {
                    CompressorState.IDLE => SystemStateType.ReadyForDemand,
                    CompressorState.STARTING => SystemStateType.NormalOperation,
                    CompressorState.RUNNING => SystemStateType.NormalOperation,
                    CompressorState.STOPPING => SystemStateType.ReadyForDemand,
                    CompressorState.FAULT => SystemStateType.Fault,
                    CompressorState.POWER_INTERRUPTING => SystemStateType.Fault,
                    _ => SystemStateType.ReadyForDemand
                };

                // The summary uses GetValueOrDefault, so keys missing from the frame print as 0
                // instead of throwing.
                if (_stateBasedDetailedLogging)
                {
                    Console.WriteLine($"[Compressor {CompressorNumber}] State-based simulation: Demand={effectiveDemand:F1}% (commanded={commandedDemand:F1}%), " +
                        $"RPM={values.GetValueOrDefault("ActualSpeedRPM"):F0}, " +
                        $"Power={values.GetValueOrDefault("ActualPowerKW"):F1}kW, " +
                        $"Surge={values.GetValueOrDefault("SurgeSpeed"):F0}, " +
                        $"Choke={values.GetValueOrDefault("ChokeSpeed"):F0}, " +
                        $"State={CurrentStateName}, {diagInfo}");
                }
            }
            finally
            {
                _suppressOverrideDetection = false;
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged. The cycle's partial updates stay in place, and the next
            // cycle runs normally.
            Console.WriteLine($"[Compressor {CompressorNumber}] State-based simulation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Plays back the CSV session for one cycle and does nothing when no session is open. Unlike
    /// the state-based path, exceptions are not caught here. The frame is fetched before
    /// suppression is raised.
    /// </summary>
    private void RunTableDrivenSimulationCycle(double effectiveDemand, double commandedDemand)
    {
        if (_csvPlaybackSession == null)
        {
            return;
        }

        var frame = _csvPlaybackSimulationCoordinator.GetFrame(_csvPlaybackSession, effectiveDemand);
        // A frame without a state is treated as IDLE. That value feeds only the economizer and IGV
        // resolution; the displayed state is derived separately below.
        var frameState = frame.State ?? CompressorState.IDLE;
        var values = ApplyAggregateCooling(ApplyEconomizerFrame(frame.Values, frameState));

        _suppressOverrideDetection = true;
        try
        {
            if (!IsSpeedOverride && values.TryGetValue("ActualSpeedRPM", out var rpmForDemand))
                SpeedFromDemand = rpmForDemand;

            // Surge and choke speeds are copied directly, with none of the STARTING smoothing used
            // on the state-based path.
            if (values.TryGetValue("ChokeSpeed", out var choke))
                ChokeSpeed = choke;
            if (values.TryGetValue("SurgeSpeed", out var surge))
                SurgeSpeed = surge;
            if (TryResolveAutoIgvValue(values, frameState, out var newVp))
            {
                RememberAutoPointValue(nameof(IgvPosition), newVp);
                if (!IsVanePositionOverride)
                {
                    IgvPosition = newVp;
                }
            }
            if (values.TryGetValue("CompressorStatus", out var compressorStatus))
            {
                _lastAutoCompressorStatus = (ushort)Math.Round(compressorStatus);
                CompressorStatus = ApplyRegisterBitOverrides(nameof(CompressorStatus), _lastAutoCompressorStatus);
            }
            if (values.TryGetValue("ActualPowerKW", out var actualPowerRaw))
            {
                RememberAutoPointValue(nameof(ActualPower), actualPowerRaw);
                if (!IsActualPowerOverride)
                    ActualPower = actualPowerRaw;
            }
            if (values.TryGetValue("RequestedPower", out var requestedPowerRaw))
            {
                RememberAutoPointValue(nameof(RequestedPower), requestedPowerRaw);
                if (!IsRequestedPowerOverride)
                    RequestedPower = requestedPowerRaw;
            }
            if (values.TryGetValue("SuctionPressure", out var suctionPressureRaw))
            {
                RememberAutoPointValue(nameof(SuctionPressure), suctionPressureRaw);
                if (!IsSuctionPressureOverride)
                    SuctionPressure = suctionPressureRaw;
            }
            if (values.TryGetValue("DischargePressure", out var dischargePressureRaw))
            {
                RememberAutoPointValue(nameof(DischargePressure), dischargePressureRaw);
                if (!IsDischargePressureOverride)
                    DischargePressure = dischargePressureRaw;
            }
            if (values.TryGetValue("SuctionTemperature", out var suctionTemperatureRaw))
            {
                RememberAutoPointValue(nameof(SuctionTemperature), suctionTemperatureRaw);
                if (!IsSuctionThermalPairOverrideActive())
                    SuctionTemperature = suctionTemperatureRaw;
            }
            if (values.TryGetValue("DischargeTemperature", out var dischargeTemperatureRaw))
            {
                RememberAutoPointValue(nameof(DischargeTemperature), dischargeTemperatureRaw);
                if (!IsDischargeThermalPairOverrideActive())
                    DischargeTemperature = dischargeTemperatureRaw;
            }
            if (values.TryGetValue("MainVoltage", out var mainVoltageRaw))
            {
                RememberAutoPointValue(nameof(MainsVoltage), mainVoltageRaw);
                if (!IsMainsVoltageOverride)
                    MainsVoltage = mainVoltageRaw;
            }
            ApplyBehaviorCurrent(values);
            if (values.TryGetValue("InverterTemperature", out var inverterTemperatureRaw))
            {
                RememberAutoPointValue(nameof(InverterTemperature), inverterTemperatureRaw);
                if (!IsInverterTemperatureOverride)
                    InverterTemperature = inverterTemperatureRaw;
            }
            if (values.TryGetValue("CavityTemperature", out var cavityTemperatureRaw))
            {
                RememberAutoPointValue(nameof(CavityTemperature), cavityTemperatureRaw);
                if (!IsCavityTemperatureOverride)
                    CavityTemperature = cavityTemperatureRaw;
            }

            // The displayed state is inferred in priority order: an active fault, then demand
            // below 1, then RPM below 1000, otherwise RUNNING. For example, demand 50 with RPM 800
            // gives STARTING. A missing RPM key reads as 0, so it also gives STARTING whenever
            // demand is at least 1.
            if (_faultManager?.HasAnyActiveFault() == true)
            {
                CurrentStateName = "FAULT";
                SystemState = SystemStateType.Fault;
            }
            else if (effectiveDemand < 1)
            {
                CurrentStateName = "IDLE";
                SystemState = SystemStateType.ReadyForDemand;
            }
            else if (values.GetValueOrDefault("ActualSpeedRPM") < 1000)
            {
                CurrentStateName = "STARTING";
                SystemState = SystemStateType.NormalOperation;
            }
            else
            {
                CurrentStateName = "RUNNING";
                SystemState = SystemStateType.NormalOperation;
            }

            if (_stateBasedDetailedLogging)
            {
                // Playback time prints as 0 when the frame carries no playback information.
                Console.WriteLine($"[Compressor {CompressorNumber}] Table simulation: Time={frame.Playback?.CurrentTimeSeconds ?? 0d:F1}s, Demand={effectiveDemand:F1}% (commanded={commandedDemand:F1}%), " +
                    $"RPM={values.GetValueOrDefault("ActualSpeedRPM"):F0}, Power={values.GetValueOrDefault("ActualPowerKW"):F1}kW, State={CurrentStateName}");
            }
        }
        finally
        {
            _suppressOverrideDetection = false;
        }
    }

    /// <summary>
    /// Evaluates the formula service for one cycle. It returns without writing anything when the
    /// settings or their speed calculation are null, and exceptions are not caught here.
    /// </summary>
    private void RunFormulaSimulationCycle(double effectiveDemand)
    {
        if (_simulationSettings?.SpeedCalculation == null)
            return;

        _suppressOverrideDetection = true;
        try
        {
            // The formula sees a snapshot of the current values, the compressor id built from
            // CompressorNumber, and whether any fault is active. Each result can therefore depend
            // on the previous cycle's outputs.
            var simulationFrame = _formulaSimulationFrameService.Evaluate(new FormulaSimulationFrameContext
            {
                CompressorId = $"Compressor{CompressorNumber}",
                Demand = effectiveDemand,
                SimulationSettings = _simulationSettings,
                CurrentValues = GetSimulationValueSnapshot(),
                HasFault = _faultManager?.HasAnyActiveFault() == true
            });
            var desiredRpm = simulationFrame.Values.GetValueOrDefault("ActualSpeedRPM");
            // A frame without a state falls back to IDLE. That value drives IGV, the economizer,
            // cooling and the displayed state below.
            var frameState = simulationFrame.State ?? CompressorState.IDLE;
            if (simulationFrame.Values.TryGetValue("SurgeSpeed", out var surgeFromFormula))
                SurgeSpeed = surgeFromFormula;
            if (simulationFrame.Values.TryGetValue("ChokeSpeed", out var chokeFromFormula))
                ChokeSpeed = chokeFromFormula;
            // SpeedFromDemand follows the formula unless speed is overridden. In that case the
            // local RPM is replaced by the override value.
            if (!IsSpeedOverride)
            {
                SpeedFromDemand = desiredRpm;
            }
            else
            {
                desiredRpm = SpeedFromDemand;
            }

            if (TryResolveAutoIgvValue(simulationFrame.Values, frameState, out var newVp))
            {
                RememberAutoPointValue(nameof(IgvPosition), newVp);
                if (!IsVanePositionOverride)
                {
                    IgvPosition = newVp;
                }
            }
            if (simulationFrame.Values.TryGetValue("MainVoltage", out var mainVoltageRaw))
            {
                RememberAutoPointValue(nameof(MainsVoltage), mainVoltageRaw);
                if (!IsMainsVoltageOverride)
                    MainsVoltage = mainVoltageRaw;
            }
            // Power and current update only when the frame carries both power keys; if either is
            // missing, none of the three points changes this cycle.
            if (simulationFrame.Values.TryGetValue("ActualPowerKW", out var actualPowerRaw) &&
                simulationFrame.Values.TryGetValue("RequestedPower", out var requestedPowerRaw))
            {
                RememberAutoPointValue(nameof(ActualPower), actualPowerRaw);
                RememberAutoPointValue(nameof(RequestedPower), requestedPowerRaw);
                if (!IsActualPowerOverride)
                    ActualPower = actualPowerRaw;
                if (!IsRequestedPowerOverride)
                    RequestedPower = requestedPowerRaw;

                // Current is derived from the effective power (the override value when power is
                // overridden) and MainsVoltage, which was already updated above this cycle. A null
                // result becomes 0.
                var simCurrent = CompressorElectricalConsistency.CalculateCurrent(
                    IsActualPowerOverride ? ActualPower : actualPowerRaw,
                    MainsVoltage).GetValueOrDefault();
                RememberAutoPointValue(nameof(ActualCurrent), simCurrent);
                if (!IsMotorCurrentOverride)
                    ActualCurrent = simCurrent;
            }
            // Economizer and cooling effects are applied by separate formula-specific methods
            // after the points are written, rather than by transforming the value dictionary as
            // the other two paths do.
            ApplyFormulaEconomizerResponse(frameState);
            ApplyFormulaAggregateCooling();
            CurrentStateName = frameState.ToString();
            // Only FAULT and IDLE are mapped specially; every other state, including STOPPING,
            // reports NormalOperation.
            SystemState = frameState == CompressorState.FAULT
                ? SystemStateType.Fault
                : frameState == CompressorState.IDLE
                    ? SystemStateType.ReadyForDemand
                    : SystemStateType.NormalOperation;
        }
        finally
        {
            _suppressOverrideDetection = false;
        }
    }

    /// <summary>
    /// Advances the VT staging position through the runtime service using the shared motion state
    /// and the configured open and close speeds. It is skipped entirely while Stepper 1 is
    /// overridden.
    /// </summary>
    private void UpdateVtStagingPosition()
    {
        if (IsStepper1Override)
            return;

        var motion = _vtStagingRuntimeService.UpdatePosition(
            _vtStagingMotionState,
            StagingPosition,
            StagingTarget,
            StagingMaxSteps,
            StagingOpenSpeed,
            StagingCloseSpeed);
        // The property is written only when the computed position differs by more than 0.001, so
        // tiny changes raise no property write.
        if (Math.Abs(StagingPosition - motion.Position) > 0.001)
        {
            StagingPosition = motion.Position;
        }
    }

    /// <summary>
    /// Updates TT stepper positions based on elapsed time and slew rate (Max Time: 20s for 0-100%)
    /// </summary>
    private void UpdateTtStepperPositions()
    {
        // Update Stepper 1
        if (!IsStepper1Override && Math.Abs(Stepper1 - _stepper1Target) > 0.1)
        {
            // The position is recomputed from the recorded start time and start position rather
            // than stepped incrementally, so both must be set whenever the target changes. A full
            // 0–100% move takes 20 s; for example, from 20 to 70 needs 10 s, and at 4 s the
            // progress is 0.4, giving 20 + 50 × 0.4 = 40.
            var elapsedSeconds = (DateTime.Now - _stepper1StartTime).TotalSeconds;
            var maxTime = 20.0; // VT-TT-201-CC1-STEP-MAX-TIME
            var distance = _stepper1Target - _stepper1StartPosition;
            // If the start position already equals the target while Stepper1 is still more than
            // 0.1 away, the required time is 0 and the position snaps straight to the target.
            var requiredTime = maxTime * (Math.Abs(distance) / 100.0);
            
            if (elapsedSeconds >= requiredTime)
            {
                // Transition complete
                Stepper1 = _stepper1Target;
            }
            else
            {
                // Linear interpolation based on time
                var progress = elapsedSeconds / requiredTime;
                Stepper1 = _stepper1StartPosition + (distance * progress);
            }
        }
        
        // Update Stepper 2
        if (!IsStepper2Override && Math.Abs(Stepper2 - _stepper2Target) > 0.1)
        {
            // Stepper 2 repeats the Stepper 1 timing with its own start time, start position and
            // target, and is skipped while its own override is active.
            var elapsedSeconds = (DateTime.Now - _stepper2StartTime).TotalSeconds;
            var maxTime = 20.0; // Same max time as Stepper 1
            var distance = _stepper2Target - _stepper2StartPosition;
            var requiredTime = maxTime * (Math.Abs(distance) / 100.0);
            
            if (elapsedSeconds >= requiredTime)
            {
                // Transition complete
                Stepper2 = _stepper2Target;
            }
            else
            {
                // Linear interpolation based on time
                var progress = elapsedSeconds / requiredTime;
                Stepper2 = _stepper2StartPosition + (distance * progress);
            }
        }
    }

    /// <summary>
    /// Recomputes HasAlarm, raises the fault-state change notifications, then rebuilds the limit
    /// items, in that order.
    /// </summary>
    private void UpdateAlarmStatus()
    {
        // HasAlarm must track *any* active alert on this unit (faults, warnings, T+ / VT registers), not only faults.
        HasAlarm = HasSelectedCompressorAlerts();
        NotifyFaultStateProperties();
        RefreshFaultWarningLimitItems();
    }

    /// <summary>
    /// Any non-zero register counts as an alert. In TT mode only the six common fault and alarm
    /// words are checked. Otherwise the VT fault and warning registers are included as well.
    /// </summary>
    private bool HasSelectedCompressorAlerts()
    {
        bool hasTCriticalOrA =
            FaultWord1 != 0 || BearingFaults != 0 || MotorFaults != 0 || SensorFaults != 0
            || CcAlarms != 0 || SensorAlarms != 0;
        if (IsTtMode)
        {
            return hasTCriticalOrA;
        }

        return hasTCriticalOrA
            || VtTFault1 != 0 || VtTFault2 != 0 || VtTFault3 != 0
            || VtVfdFault1Low != 0 || VtVfdFault1High != 0 || VtVfdFault2Low != 0 || VtVfdFault2High != 0
            || VtBearingFault != 0
            || VtTWarning1 != 0 || VtTWarning2 != 0 || VtTWarning3 != 0
            || VtVfdWarning1Low != 0 || VtVfdWarning1High != 0 || VtVfdWarning2Low != 0 || VtVfdWarning2High != 0;
    }

    /// <summary>
    /// Raises change notifications for the fault-derived summary properties so bindings re-read
    /// them.
    /// </summary>
    private void NotifyFaultStateProperties()
    {
        OnPropertyChanged(nameof(HasActiveFaults));
        OnPropertyChanged(nameof(HasActiveCriticalFaults));
        OnPropertyChanged(nameof(CriticalFaultSummary));
        OnPropertyChanged(nameof(LockoutRuleSummary));
        OnPropertyChanged(nameof(FaultResetProcedureText));
    }

    /// <summary>
    /// Raises a change notification for every per-register active indicator, covering both the
    /// common words and the VT fault and warning registers.
    /// </summary>
    private void NotifyActiveIndicatorProperties()
    {
        OnPropertyChanged(nameof(IsFaultWord1Active));
        OnPropertyChanged(nameof(IsBearingFaultsActive));
        OnPropertyChanged(nameof(IsMotorFaultsActive));
        OnPropertyChanged(nameof(IsSensorFaultsActive));
        OnPropertyChanged(nameof(IsCcAlarmsActive));
        OnPropertyChanged(nameof(IsSensorAlarmsActive));
        OnPropertyChanged(nameof(IsVtTFault1Active));
        OnPropertyChanged(nameof(IsVtTFault2Active));
        OnPropertyChanged(nameof(IsVtTFault3Active));
        OnPropertyChanged(nameof(IsVtTWarning1Active));
        OnPropertyChanged(nameof(IsVtTWarning2Active));
        OnPropertyChanged(nameof(IsVtTWarning3Active));
        OnPropertyChanged(nameof(IsVtVfdFault1LowActive));
        OnPropertyChanged(nameof(IsVtVfdFault1HighActive));
        OnPropertyChanged(nameof(IsVtVfdFault2LowActive));
        OnPropertyChanged(nameof(IsVtVfdFault2HighActive));
        OnPropertyChanged(nameof(IsVtVfdWarning1LowActive));
        OnPropertyChanged(nameof(IsVtVfdWarning1HighActive));
        OnPropertyChanged(nameof(IsVtVfdWarning2LowActive));
        OnPropertyChanged(nameof(IsVtVfdWarning2HighActive));
        OnPropertyChanged(nameof(IsVtBearingFaultActive));
    }

    /// <summary>
    /// When called off the UI thread, it re-posts itself asynchronously and returns at once, so the
    /// refresh happens after the caller continues. With no application dispatcher, it runs on the
    /// calling thread.
    /// </summary>
    private void RefreshFaultWarningLimitItems()
    {
        // Marshal to the UI thread when called from a background thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(RefreshFaultWarningLimitItems));
            return;
        }

        // Without a fault manager there are no limit items. The list and the overview limits are
        // emptied, and only display-only markers are shown.
        if (_faultManager == null)
        {
            // Markers are ordered with warnings first, then by display value.
            var displayOnlyMarkers = BuildDisplayOnlyEngineeringLimitMarkers()
                .OrderBy(marker => marker.Severity == "Warning" ? 0 : 1)
                .ThenBy(marker => marker.DisplayValue)
                .ToArray();
            FaultWarningLimitItems.Clear();
            UpdateFaultWarningLimitSummary();
            Volatile.Write(ref _overviewLimits, Array.Empty<OverviewProtectionSample>());
            UpdateEngineeringLimitMarkerCollections(displayOnlyMarkers);
            OnPropertyChanged(nameof(HasFaultWarningLimitItems));
            RaiseSystemPointSliderRangePropertyChanges(null);
            return;
        }

        // The current system data is built from the effective demand and used to render each
        // item's current value and triggered status.
        var systemData = BuildCurrentSystemData(GetEffectiveDemand(Demand));
        var alertDefinitions = _faultManager.GetAllFaultDefinitions().ToArray();
        // Items are ordered by attention order, then by point name, severity and limit text. The
        // ordinal string comparisons keep the order independent of culture.
        var items = alertDefinitions
            .SelectMany(def => BuildFaultWarningLimitItems(def, systemData))
            .OrderBy(item => item.AttentionOrder)
            .ThenBy(item => item.PointName, StringComparer.Ordinal)
            .ThenBy(item => item.Severity, StringComparer.Ordinal)
            .ThenBy(item => item.LimitText, StringComparer.Ordinal)
            .ToArray();
        var engineeringMarkers = alertDefinitions
            .SelectMany(BuildEngineeringLimitMarkers)
            .Concat(BuildDisplayOnlyEngineeringLimitMarkers())
            .OrderBy(marker => marker.Severity == "Warning" ? 0 : 1)
            .ThenBy(marker => marker.DisplayValue)
            .ToArray();

        // The collection is cleared and refilled in sorted order, and the summary is recomputed
        // from it afterwards, so it must run after the refill.
        FaultWarningLimitItems.Clear();
        foreach (var item in items)
            FaultWarningLimitItems.Add(item);

        UpdateFaultWarningLimitSummary();
        // A new array is built on each refresh and published with a volatile write. Readers on
        // other threads therefore receive either the old or the new reference, never a partly
        // filled one.
        Volatile.Write(
            ref _overviewLimits,
            items.Select(item => new OverviewProtectionSample(
                item.Severity,
                item.PointName,
                item.CurrentText,
                item.LimitText,
                item.StatusText,
                item.IsTriggered)).ToArray());
        UpdateEngineeringLimitMarkerCollections(engineeringMarkers);
        OnPropertyChanged(nameof(HasFaultWarningLimitItems));
        RaiseSystemPointSliderRangePropertyChanges(null);
    }

    /// <summary>
    /// The summary is derived solely from the current contents of FaultWarningLimitItems and then
    /// announced.
    /// </summary>
    private void UpdateFaultWarningLimitSummary()
    {
        FaultWarningLimitSummary = CompressorLimitSummary.FromItems(FaultWarningLimitItems);
        OnPropertyChanged(nameof(FaultWarningLimitSummary));
    }

    /// <summary>
    /// Yields nothing when the definition has no condition check, no parameters, or no point
    /// binding for its alert id. Otherwise it yields at most one item: an alarm-limit item for
    /// condition alarms, or a fault-limit item for condition faults, provided the matching limit
    /// has a value.
    /// </summary>
    private IEnumerable<CompressorLimitSummaryItem> BuildFaultWarningLimitItems(
        AlertDefinition definition,
        CompressorSystemData systemData)
    {
        if (definition.ConditionCheck == null || definition.Parameters == null
            || !LimitSummaryPointBindings.TryGetValue(definition.AlertId, out var pointBinding))
        {
            yield break;
        }

        if (definition.AlertType == AlertType.ConditionAlarm && definition.Parameters.AlarmLimit.HasValue)
        {
            yield return CreateLimitSummaryItem(
                definition,
                pointBinding,
                systemData,
                isAlarmLimit: true,
                definition.Parameters.AlarmLimit.Value);
        }

        if (definition.AlertType == AlertType.ConditionFault && definition.Parameters.FaultLimit.HasValue)
        {
            yield return CreateLimitSummaryItem(
                definition,
                pointBinding,
                systemData,
                isAlarmLimit: false,
                definition.Parameters.FaultLimit.Value);
        }
    }
}
