/*
 * Holds the generated property-change hooks that cascade one user or simulation edit through the
 * compressor view model. A TT/VT switch sets CompressorType, whose hook builds a new fault manager
 * and re-seeds every fault, warning and status bit from it. Model and refrigerant changes reapply
 * register defaults and startup thresholds, while behavior-identity and table-source changes
 * either restart state-based simulation or resolve a behavior table. Most plant and control hooks
 * mirror the new value into a runtime point, then raise the dependent display properties. Several
 * hooks assign other observable properties, so their handlers run nested, in the order the
 * assignments appear.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class CompressorInstanceViewModel
{
    // ========================================
    // Type-Specific Wrappers, Notifications, And UI Mirrors
    // ========================================

    // Central coordinator: when the radio buttons change, refresh every type-dependent UI property
    partial void OnIsTtModeChanged(bool value)
    {
        // Assigning CompressorType runs OnCompressorTypeChanged inside this call, but only when
        // the string actually differs, so the fault manager is rebuilt before anything below runs.
        CompressorType = value ? "TT" : "VT";
        _ttLegacyFaultResetRuntimeService.Reset();
        _externalModbusRuntimeService.Reset();
        // Forcing User access runs OnAccessLevelChanged when the level was higher, which rewrites
        // the TT and VT access-code registers for the new type.
        AccessLevel = CompressorAccessLevel.User;
        CloseAllPopupPanels();
        UpdateModelsList();
        InitializeRefrigerants();

        // Without a state-based configuration the simulation is not reinitialised on a type
        // switch.
        if (_globalSimulationConfig?.StateBasedSimulation != null)
        {
            InitializeStateBasedSimulation(_globalSimulationConfig.StateBasedSimulation);
        }

        // The unit-toggle register is written from IsModbusMetricUnit: exactly true gives 1, and
        // anything else gives 0.
        int unitToggleRegister = value ? TT_REG_UNIT_TOGGLE : VT_REG_UNIT_TOGGLE;
        if (value)
        {
            // In TT mode the write goes through SetRegisterCacheValue and is tagged
            // DefaultIdleSeed.
            SetRegisterCacheValue(
                unitToggleRegister,
                (ushort)(IsModbusMetricUnit == true ? 1 : 0),
                RuntimePointSource.DefaultIdleSeed,
                nameof(OnIsTtModeChanged));
        }
        else
        {
            // In VT mode the value is stored straight into _registerValues, so none of the
            // SetRegisterCacheValue handling is applied.
            _registerValues[unitToggleRegister] = (ushort)(IsModbusMetricUnit == true ? 1 : 0);
        }

        // Runs after the register seed and the model list are updated, so the type-specific UI
        // reads the new mode's values.
        RefreshTypeSpecificUiProperties();

        OnPropertyChanged(nameof(RegisterTooltips));
        OnPropertyChanged(nameof(Stepper1TargetValue));
        OnPropertyChanged(nameof(Stepper1PositionValue));
        OnPropertyChanged(nameof(Stepper2TargetValue));
        OnPropertyChanged(nameof(Stepper2PositionValue));
        OnPropertyChanged(nameof(DemandFeedback));
        RefreshBehaviorIdentity();
    }

    /// <summary>
    /// Order matters here: the old fault manager is dropped first, the status, alarm and fault
    /// state is reset, every bit group is rebuilt from the new manager, and only then is the active
    /// snapshot replayed and the status recomputed.
    /// </summary>
    partial void OnCompressorTypeChanged(string value)
    {
        // Any injected fault is released before the fault manager it belonged to is replaced.
        ReleaseInjection();
        UpdateHeaderText();
        RefreshBehaviorIdentity();

        // Create fault manager with the actual compressor type (VT or TT)
        _faultManager = new FaultManager(CompressorType, CompressorNumber);
        _ttLegacyFaultResetRuntimeService.Reset();
        _externalModbusRuntimeService.Reset();

        // Clears the status, alarm and fault state so bits from the previous type do not carry
        // over into the new type's layout.
        ResetStatusAlarmFaultStateForTypeSwitch();
        Console.WriteLine($"[Compressor {CompressorNumber}] Fault manager reinitialized for type: {value}");

        // Sync all fault bits with the new fault manager state
        InitializeFaultWord1Bits();
        // Each initializer below re-seeds one bit group from the new fault manager. The VT groups
        // are initialized even in TT mode.
        InitializeBearingFaultsBits();
        InitializeMotorFaultsBits();
        InitializeSensorFaultsBits();
        InitializeCcAlarmsBits();
        InitializeSensorAlarmsBits();
        InitializeCompressorStatusBits();

        InitializeVtTFault1Bits();
        InitializeVtTFault2Bits();
        InitializeVtTFault3Bits();
        InitializeVtTWarning1Bits();
        InitializeVtTWarning2Bits();
        InitializeVtTWarning3Bits();
        InitializeVtVfdFault1LowBits();
        InitializeVtVfdFault1HighBits();
        InitializeVtVfdFault2LowBits();
        InitializeVtVfdFault2HighBits();
        InitializeVtVfdWarning1LowBits();
        InitializeVtVfdWarning1HighBits();
        InitializeVtVfdWarning2LowBits();
        InitializeVtVfdWarning2HighBits();
        InitializeVtBearingFaultBits();
        // The runtime point catalog is rebuilt after the bit groups, before the snapshot replay
        // and the status recompute.
        InitializeRuntimePointCatalog();

        // Re-apply the same active snapshot through the new type-specific bits.
        ApplyFaultManagerRegisterSnapshot();

        // Recompute the compressor status for the new type.
        RefreshComputedCompressorStatus(Demand, BuildCurrentSystemData(GetEffectiveDemand(Demand)));
        // Status bits are written after the computed status is refreshed, so they show the new
        // type's status.
        UpdateCompressorStatusBits();
        NotifyActiveIndicatorProperties();
        NotifyFaultStateProperties();

        // Limits are recomputed last because they read the fault manager that was just created.
        RefreshLimitConfiguration();
    }

    // Keep TT/VT defaults aligned with the selected specific model, not only the numeric bin.
    [ObservableProperty]
    private string _selectedModel = string.Empty;

    /// <summary>
    /// Resets injection, refrigerants and model defaults, then seeds register defaults for the
    /// chosen model before recomputing startup thresholds.
    /// </summary>
    partial void OnSelectedModelChanged(string value)
    {
        ReleaseInjection();
        UpdateHeaderText();
        InitializeRefrigerants();
        // Called for both TT and VT selections.
        ApplyVtModelSpecificDefaults(value);
        RefreshTypeSpecificUiProperties();

        // The defaults are written through SetRegisterCacheValue, which is passed in as the
        // callback, using the current mode, refrigerant and access level.
        _runtimeOrchestrationService.ApplyRegisterDefaults(
            IsTtMode,
            _registerValues,
            value,
            SelectedRefrigerant,
            (int)AccessLevel,
            SetRegisterCacheValue);

        if (IsTtMode)
        {
            RefreshLimitConfiguration(); // TT only — VT doesn't use stepper limits
            // Assigning ShutdownSpeed runs OnShutdownSpeedChanged when the model default differs,
            // which updates the runtime point and the type-specific UI.
            ShutdownSpeed = GetDefaultTtShutdownSpeedForModel(value);
        }

        RefreshBehaviorIdentity();
        // Passing null resolves the behavior table afresh, and all startup-threshold registers
        // are recomputed.
        RefreshStartupThresholdRegisters(null);
    }

    /// <summary>
    /// A refrigerant change alters saturation temperatures, so registers, thresholds, superheats
    /// and limits are all recomputed.
    /// </summary>
    partial void OnSelectedRefrigerantChanged(Services.RefrigerantProperties.RefrigerantType value)
    {
        ReleaseInjection();
        RefreshBehaviorIdentity();

        // Receives the new refrigerant value directly, while the model comes from the current
        // SelectedModel.
        _runtimeOrchestrationService.ApplyRegisterDefaults(
            IsTtMode,
            _registerValues,
            SelectedModel,
            value,
            (int)AccessLevel,
            SetRegisterCacheValue);
        RefreshStartupThresholdRegisters(null);

        // Refresh temperatures with the new refrigerants so all sliders and indicators update
        SuctionSatTemperature = CalculateSaturatedTemperature(SuctionPressure * PSI_TO_KPAG);

        // Superheat is the actual temperature minus the saturation temperature, so a suction
        // temperature of 50 with a saturation temperature of 40 gives 10.
        SuctionSuperheat = SuctionTemperature - SuctionSatTemperature;
        // Discharge pressure is scaled by PSI_TO_KPAG before the saturation lookup, in the same
        // way as suction.
        DischargeSatTemperature = CalculateSaturatedTemperature(DischargePressure * PSI_TO_KPAG);

        DischargeSuperheat = DischargeTemperature - DischargeSatTemperature;

        if (IsTtMode)
            RefreshLimitConfiguration(); // TT only — VT doesn't use stepper limits

        // Runs last so the registers receive the recomputed saturation and superheat values.
        UpdateRegistersFromProperties();
    }

    /// <summary>
    /// Publishes the new identity, resolves its model profile, then chooses which source drives the
    /// runtime.
    /// </summary>
    partial void OnBehaviorIdentityChanged(CompressorBehaviorIdentity value)
    {
        // In assembly presentation the identity is not published and no profile or table is
        // resolved.
        if (IsAssemblyPresentation)
        {
            return;
        }

        OnPropertyChanged(nameof(BehaviorSeries));
        OnPropertyChanged(nameof(BehaviorModel));
        OnPropertyChanged(nameof(BehaviorKey));
        OnPropertyChanged(nameof(BehaviorIdentityDisplay));
        OnPropertyChanged(nameof(BehaviorSelectionDisplay));
        RefreshModelProfile(value);

        // State-based simulation is the active source in that mode.
        bool stateBasedAuthoritative = _globalSimulationConfig?.StateBasedSimulation?.Enabled == true
            && (_stateBasedSimulationEnabled || _activeSimulationMode == SimulationModeType.StateBased);
        // State-based mode counts as authoritative only when the configuration enables it and
        // either the local flag or the active mode selects it. In that case the behavior table is
        // not resolved.
        if (stateBasedAuthoritative)
        {
            // The null-forgiving operators rely on the Enabled == true test above, which cannot
            // pass on a null configuration.
            InitializeStateBasedSimulation(_globalSimulationConfig!.StateBasedSimulation!);
            return;
        }

        ResolveBehaviorTable(value, publish: true);
    }

    /// <summary>
    /// Raises every profile-derived display property whenever the profile resolution is replaced.
    /// </summary>
    partial void OnModelProfileResolutionChanged(CompressorModelProfileResolution value)
    {
        OnPropertyChanged(nameof(ActiveModelProfile));
        OnPropertyChanged(nameof(ModelProfileStatus));
        OnPropertyChanged(nameof(ModelProfilePath));
        OnPropertyChanged(nameof(IsModelProfileFallback));
        OnPropertyChanged(nameof(ModelProfileWarnings));

        // Re-derive the limits and their per-row source labels whenever a model
        // profile resolves or falls back.
        if (_faultManager is not null)
        {
            // Guarded by the null check because limit configuration depends on the fault manager,
            // which may not exist yet when a profile resolves.
            RefreshLimitConfiguration();
            OnPropertyChanged(nameof(ActiveLimitSources));
        }
    }

    /// <summary>
    /// Trained ranges are rebuilt before the slider range notifications, so bound sliders read the
    /// new table's ranges.
    /// </summary>
    partial void OnBehaviorTableResolutionChanged(CompressorBehaviorTableResolution value)
    {
        RebuildTrainedSystemPointRanges();
        OnPropertyChanged(nameof(BehaviorTableStatus));
        OnPropertyChanged(nameof(BehaviorTablePath));
        OnPropertyChanged(nameof(IsBehaviorTableFallback));
        OnPropertyChanged(nameof(BehaviorTableWarnings));
        OnPropertyChanged(nameof(BehaviorTableSummary));
        OnPropertyChanged(nameof(BehaviorRuntimeStatusLevel));
        RaiseSystemPointSliderRangePropertyChanges();
        // The fault and warning limit rows are refreshed after the new table's ranges are rebuilt.
        RefreshFaultWarningLimitItems();
    }

    /// <summary>
    /// Uses the same state-based test as OnBehaviorIdentityChanged, so a source-mode change never
    /// overrides an authoritative state-based simulation.
    /// </summary>
    partial void OnBehaviorTableSourceModeChanged(CompressorBehaviorTableSourceMode value)
    {
        ReleaseInjection();
        OnPropertyChanged(nameof(BehaviorRuntimeStatusLevel));
        // The configuration is read with null-conditional checks here, so the call below only runs
        // when state-based simulation is enabled.
        if (_globalSimulationConfig?.StateBasedSimulation?.Enabled == true
            && (_stateBasedSimulationEnabled || _activeSimulationMode == SimulationModeType.StateBased))
        {
            InitializeStateBasedSimulation(_globalSimulationConfig.StateBasedSimulation);
            return;
        }

        // Re-resolves the table for the unchanged identity under the new source mode and publishes
        // it.
        ResolveBehaviorTable(BehaviorIdentity, publish: true);
    }

    // ========================================
    // Operating State Properties
    // ========================================

    partial void OnIsRunningChanged(bool value)
    {
        // Injection is released only on a transition to stopped; starting leaves it in place.
        if (!value)
        {
            ReleaseInjection();
        }

        UpdateHeaderText();
    }

    partial void OnHasAlarmChanged(bool value)
    {
        UpdateHeaderText();
    }

    [ObservableProperty]
    private CompressorAccessLevel _accessLevel = CompressorAccessLevel.User;

    /// <summary>
    /// Mirrors the access level into the runtime point, the TT access-code register and the VT
    /// access registers.
    /// </summary>
    partial void OnAccessLevelChanged(CompressorAccessLevel value)
    {
        RefreshTypeSpecificUiProperties();
        // The enum is converted to int and then to double so it fits the numeric runtime-point
        // channel.
        UpdateRuntimePointFromProperty(
            nameof(AccessLevel),
            (double)(int)value,
            RuntimePointSource.ActiveSimulationModeOutput);

        // Mirror the access level into the TT access-code entry register.
        SetRegisterCacheValue(
            TT_REG_ACCESS_CODE_ENTRY,
            (ushort)value,
            RuntimePointSource.ManualUiOverride,
            nameof(AccessLevel));

        // The current user-identification register value is passed back unchanged, or 0 when that
        // register has no entry yet.
        _vtRuntimeService.SyncAccessRegisters(
            _registerValues,
            VT_REG_USER_IDENTIFICATION_CODE_ENTRY,
            VT_REG_ACCESS_CODE_ENTRY,
            _registerValues.GetValueOrDefault(VT_REG_USER_IDENTIFICATION_CODE_ENTRY),
            (int)value);
    }

    // ========================================
    // Control And Generic Plant Properties
    // ========================================

    partial void OnShutdownSpeedChanged(double value)
    {
        // Updates the runtime point first so the type-specific refresh below reads the new
        // shutdown speed.
        UpdateRuntimePointFromProperty(
            nameof(ShutdownSpeed),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        RefreshTypeSpecificUiProperties();
    }

    /// <summary>
    /// Follows the same pattern as the shutdown speed hook: point update, then UI refresh.
    /// </summary>
    partial void OnShutdownTimerSettingChanged(int value)
    {
        UpdateRuntimePointFromProperty(
            nameof(ShutdownTimerSetting),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        RefreshTypeSpecificUiProperties();
    }

    partial void OnShutdownTimeRemainingChanged(int value)
    {
        UpdateRuntimePointFromProperty(
            nameof(ShutdownTimeRemaining),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        RefreshTypeSpecificUiProperties();
    }

    /// <summary>
    /// The bool is stored as 1.0 or 0.0 in the runtime point.
    /// </summary>
    partial void OnControlledAssistShutdownOnInterlockOpenChanged(bool value)
    {
        UpdateRuntimePointFromProperty(
            nameof(ControlledAssistShutdownOnInterlockOpen),
            value ? 1.0 : 0.0,
            RuntimePointSource.ActiveSimulationModeOutput);

        RefreshTypeSpecificUiProperties();
    }

    /// <summary>
    /// In assembly presentation a demand change is only forwarded as a command, and no runtime
    /// points are updated.
    /// </summary>
    partial void OnDemandChanged(double value)
    {
        if (IsAssemblyPresentation)
        {
            SendAssemblyCommand();
            OnPropertyChanged(nameof(DemandFeedback));
            return;
        }

        // A demand of zero or below asks the shared injection bus for a restart acknowledgement,
        // keyed as "compressor-" plus the compressor number.
        if (value <= 0.0)
        {
            PlantFaultInjectionBus.Shared.RequestRestartAcknowledgement($"compressor-{CompressorNumber}");
        }

        UpdateRuntimePointFromProperty(
            nameof(Demand),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        // DemandFeedback is derived, so it is recorded after Demand and tagged
        // DerivedValueCalculation.
        UpdateRuntimePointFromProperty(
            nameof(DemandFeedback),
            DemandFeedback,
            RuntimePointSource.DerivedValueCalculation);

        OnPropertyChanged(nameof(DemandFeedback));

        OnPropertyChanged(nameof(IsLiveCardEnabled));
    }

    partial void OnSpeedFromDemandChanged(double value)
    {
        // A negative value is replaced with 0. The nested call records 0, and the return stops the
        // negative value from being recorded. For example, -5 becomes 0.
        if (value < 0)
        {
            SpeedFromDemand = 0.0;
            return;
        }

        UpdateRuntimePointFromProperty(
            nameof(SpeedFromDemand),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        OnPropertyChanged(nameof(IsLiveCardEnabled));

        // The flag breaks the loop between SpeedFromDemand and SpeedPercent while a percentage
        // sync is in progress.
        if (!_syncingSpeedPercent)
        {
            SyncSpeedPercentFromSpeed();
        }
    }

    partial void OnSpeedPercentChanged(double value)
    {
        if (_syncingSpeedPercent)
        {
            return;
        }

        // The value is limited to 0–100. An out-of-range value such as 120 is written back as 100,
        // and the nested call does the rest.
        double clamped = Math.Clamp(value, 0.0, 100.0);

        // The 0.001 tolerance stops tiny floating-point differences from causing another write.
        if (Math.Abs(value - clamped) > 0.001)
        {
            SpeedPercent = clamped;
            return;
        }

        // Only in override mode does the percentage drive the speed. It is converted by
        // CalculateSpeedFromPercentBetweenLimits between SurgeSpeed and ChokeSpeed.
        if (IsSpeedOverride)
        {
            SpeedFromDemand = CalculateSpeedFromPercentBetweenLimits(clamped, SurgeSpeed, ChokeSpeed);
        }
    }

    partial void OnIsSpeedOverrideChanged(bool value)
    {
        // Override-mode toggle changes which speed source the displayed percentage should reflect.
        SyncSpeedPercentFromSpeed();
    }

    /// <summary>
    /// In assembly presentation the interlock is only forwarded as a command.
    /// </summary>
    partial void OnInterlockChanged(bool value)
    {
        if (IsAssemblyPresentation)
        {
            SendAssemblyCommand();
            return;
        }

        // Stored as 1.0 or 0.0, and the computed status is then refreshed using the raw Demand.
        UpdateRuntimePointFromProperty(
            nameof(Interlock),
            value ? 1.0 : 0.0,
            RuntimePointSource.ActiveSimulationModeOutput);

        // Refresh the computed status as soon as the interlock toggles.
        RefreshComputedCompressorStatus(Demand, BuildCurrentSystemData(Demand));
    }

    // ========================================
    // Vane Position Overrides (shared IGV + IFV)
    // ========================================

    // `IsVanePositionOverride` is shared across both IGV and IFV: a single switch flips both vanes at once.
    partial void OnIsVanePositionOverrideChanged(bool value)
    {
        // The UI refresh runs first, whichever way the shared switch moves.
        RefreshTypeSpecificUiProperties();

        // Entering override stops any running auto-return animation for both vanes, so manual
        // values are not overwritten.
        if (value)
        {
            CancelAutoReturnTransition(nameof(IgvPosition));
            CancelAutoReturnTransition(nameof(IfvPosition));
            return;
        }

        // Leaving override animates each vane back to its auto value, with 0.1 passed to the
        // animation.
        AnimateRestoreAutoPointValue(
            nameof(IgvPosition),
            () => IgvPosition,
            restored => IgvPosition = restored,
            0.1);
        AnimateRestoreAutoPointValue(
            nameof(IfvPosition),
            () => IfvPosition,
            restored => IfvPosition = restored,
            0.1);
    }

    // ========================================
    // Staging And Control Properties
    // ========================================
    //
    // Control Data -> Internal Staging Valves (Stepper1, Stepper2).

    partial void OnIsStepper1OverrideChanged(bool value)
    {
        // The control value depends on the override state, so it is re-raised in both directions.
        OnPropertyChanged(nameof(Stepper1ControlValue));

        if (value)
        {
            return;
        }

        // When returning to auto, TT records the start time and position for a timed transition,
        // while VT starts a staging motion from StagingPosition.
        if (IsTtMode)
        {
            _stepper1StartTime = DateTime.Now;
            _stepper1StartPosition = Stepper1;
        }
        else
        {
            _vtStagingMotionState = _vtStagingRuntimeService.BeginMotion(StagingPosition);
        }

        // Override flipped back to auto — re-apply auto's most recent target so transition runs from
        // manual's current Stepper1 forward to auto's value.
        if (_lastAutoPointValues.TryGetValue("Stepper1Target", out double staging1Value))
            ApplyAutoStepper1Target(staging1Value, snapPosition: false);
    }

    partial void OnIsStepper2OverrideChanged(bool value)
    {
        OnPropertyChanged(nameof(Stepper2ControlValue));

        if (value)
        {
            return;
        }

        // Stepper2 has no type branch and always records its own start time and position.
        _stepper2StartTime = DateTime.Now;
        _stepper2StartPosition = Stepper2;

        if (_lastAutoPointValues.TryGetValue("Stepper2Target", out double staging2Value))
            ApplyAutoStepper2Target(staging2Value, snapPosition: false);
    }

    partial void OnHasExplicitStepper1EnableTargetChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLiveCardEnabled));
    }

    /// <summary>
    /// Each stepper position change is recorded, then its position and control displays are
    /// re-raised.
    /// </summary>
    partial void OnStepper1Changed(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(Stepper1),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        OnPropertyChanged(nameof(Stepper1PositionValue));
        OnPropertyChanged(nameof(Stepper1ControlValue));
    }

    partial void OnStepper2Changed(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(Stepper2),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        OnPropertyChanged(nameof(Stepper2PositionValue));
        OnPropertyChanged(nameof(Stepper2ControlValue));
    }

    partial void OnStagingTargetChanged(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(StagingTarget),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        // Stepper1TargetValue and Stepper1ControlValue depend on StagingTarget, so they are
        // re-raised when it changes.
        OnPropertyChanged(nameof(Stepper1TargetValue));
        OnPropertyChanged(nameof(Stepper1ControlValue));
    }

    partial void OnStagingPositionChanged(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(StagingPosition),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        // StagingPosition feeds the Stepper1 position and control displays in the same way.
        OnPropertyChanged(nameof(Stepper1PositionValue));
        OnPropertyChanged(nameof(Stepper1ControlValue));
    }

    /// <summary>
    /// The staging limits and rates below are recorded as runtime points only and raise no other
    /// properties.
    /// </summary>
    partial void OnStagingMaxStepsChanged(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(StagingMaxSteps),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);
    }

    partial void OnStagingOpenSpeedChanged(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(StagingOpenSpeed),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);
    }

    partial void OnStagingCloseSpeedChanged(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(StagingCloseSpeed),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);
    }

    /// <summary>
    /// Enum values are stored as their integer value converted to double.
    /// </summary>
    partial void OnControlModeChanged(ControlModeType value)
    {
        UpdateRuntimePointFromProperty(
            nameof(ControlMode),
            (double)(int)value,
            RuntimePointSource.ActiveSimulationModeOutput);
    }

    partial void OnSystemStateChanged(SystemStateType value)
    {
        UpdateRuntimePointFromProperty(
            nameof(SystemState),
            (double)(int)value,
            RuntimePointSource.ActiveSimulationModeOutput);
    }

    /// <summary>
    /// In override mode SpeedPercent is kept and the speed is recomputed from it. Otherwise the
    /// speed is kept and the percentage is re-derived.
    /// </summary>
    partial void OnChokeSpeedChanged(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(ChokeSpeed),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        if (IsSpeedOverride)
        {
            // Base mirrors the new effective speed so flipping override back off re-engages off-mode with preserved calibration.
            SpeedFromDemand = CalculateSpeedFromPercentBetweenLimits(SpeedPercent, SurgeSpeed, ChokeSpeed);
            return;
        }

        SyncSpeedPercentFromSpeed();
    }

    /// <summary>
    /// Mirrors OnChokeSpeedChanged, because either limit changes the mapping between speed and
    /// percentage.
    /// </summary>
    partial void OnSurgeSpeedChanged(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(SurgeSpeed),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);

        if (IsSpeedOverride)
        {
            SpeedFromDemand = CalculateSpeedFromPercentBetweenLimits(SpeedPercent, SurgeSpeed, ChokeSpeed);
            return;
        }

        SyncSpeedPercentFromSpeed();
    }

    /// <summary>
    /// The IGV position is recorded as a runtime point and nothing else.
    /// </summary>
    partial void OnIgvPositionChanged(double value)
    {
        UpdateRuntimePointFromProperty(
            nameof(IgvPosition),
            value,
            RuntimePointSource.ActiveSimulationModeOutput);
    }
}
