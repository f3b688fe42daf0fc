/*
 * Connects fault and warning register words to their bit collections and defines the UI commands
 * for card resets, fault clearing, point overrides and access reset, plus disposal and small
 * conversion helpers. Each register has the same three methods: Initialize fills its bit
 * collection from a catalog entry and attaches a toggle callback, Update pushes the current
 * register word into the bits, and the toggle handler passes a getter and setter to a shared
 * handler that rewrites the word. The card reset commands clear bit overrides for one register
 * group, republish registers from the fault manager where needed, then drop the card's override
 * flag. The fault clear commands run in a fixed order: override cleanup, then the fault manager,
 * then republishing registers, then recomputing status and alarms. Dispose releases the injection
 * lease and stops the timers this class holds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;
using System.Timers;
using System.Windows.Threading;

namespace TelteRex.ViewModels;

public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    /// <summary>
    /// The getter and setter lambdas let the shared handler read the current register word and
    /// write the changed word back through the property, not a field.
    /// </summary>
    private void OnVtTWarning2BitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VTWarning2",
            () => VtTWarning2,
            value => VtTWarning2 = value);
    }
    /// <summary>
    /// Fills the collection from the catalog entry named here and gives each bit the toggle
    /// callback below.
    /// </summary>
    private void InitializeVtTWarning3Bits()
    {
        InitializeCatalogBitCollection(VtTWarning3Bits, "VTWarning3", OnVtTWarning3BitToggled);
    }

    /// <summary>
    /// Re-reads the current VtTWarning3 word into the bit collection, so the displayed bits follow
    /// the register value.
    /// </summary>
    private void UpdateVtTWarning3Bits()
    {
        UpdateBitCollection("VTWarning3", VtTWarning3Bits, VtTWarning3);
    }

    /// <summary>
    /// Same pattern as the other toggle handlers; only the catalog name and the property pair
    /// differ.
    /// </summary>
    private void OnVtTWarning3BitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(bitVm, "VTWarning3", () => VtTWarning3, value => VtTWarning3 = value);
    }
    private void InitializeVtVfdFault1LowBits()
    {
        InitializeCatalogBitCollection(VtVfdFault1LowBits, "VtVfdFault1Low", OnVtVfdFault1LowBitToggled);
    }

    /// <summary>
    /// The catalog name here must match the one the toggle handler below uses for this register.
    /// </summary>
    private void UpdateVtVfdFault1LowBits()
    {
        UpdateBitCollection("VtVfdFault1Low", VtVfdFault1LowBits, VtVfdFault1Low);
    }

    private void OnVtVfdFault1LowBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VtVfdFault1Low",
            () => VtVfdFault1Low,
            value => VtVfdFault1Low = value);
    }

    private void InitializeVtVfdFault1HighBits()
    {
        InitializeCatalogBitCollection(VtVfdFault1HighBits, "VtVfdFault1High", OnVtVfdFault1HighBitToggled);
    }

    private void UpdateVtVfdFault1HighBits()
    {
        UpdateBitCollection("VtVfdFault1High", VtVfdFault1HighBits, VtVfdFault1High);
    }

    private void OnVtVfdFault1HighBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VtVfdFault1High",
            () => VtVfdFault1High,
            value => VtVfdFault1High = value);
    }

    private void InitializeVtVfdFault2LowBits()
    {
        InitializeCatalogBitCollection(VtVfdFault2LowBits, "VtVfdFault2Low", OnVtVfdFault2LowBitToggled);
    }

    private void UpdateVtVfdFault2LowBits()
    {
        UpdateBitCollection("VtVfdFault2Low", VtVfdFault2LowBits, VtVfdFault2Low);
    }

    private void OnVtVfdFault2LowBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VtVfdFault2Low",
            () => VtVfdFault2Low,
            value => VtVfdFault2Low = value);
    }

    private void InitializeVtVfdFault2HighBits()
    {
        InitializeCatalogBitCollection(VtVfdFault2HighBits, "VtVfdFault2High", OnVtVfdFault2HighBitToggled);
    }

    private void UpdateVtVfdFault2HighBits()
    {
        UpdateBitCollection("VtVfdFault2High", VtVfdFault2HighBits, VtVfdFault2High);
    }

    private void OnVtVfdFault2HighBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VtVfdFault2High",
            () => VtVfdFault2High,
            value => VtVfdFault2High = value);
    }

    private void InitializeVtVfdWarning1LowBits()
    {
        InitializeCatalogBitCollection(VtVfdWarning1LowBits, "VtVfdWarning1Low", OnVtVfdWarning1LowBitToggled);
    }

    /// <summary>
    /// Update and the toggle handler use the catalog name shown here, while Initialize passes a
    /// different string; keep each call as written when changing any of them.
    /// </summary>
    private void UpdateVtVfdWarning1LowBits()
    {
        UpdateBitCollection("VFDWarning1Low", VtVfdWarning1LowBits, VtVfdWarning1Low);
    }

    private void OnVtVfdWarning1LowBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VFDWarning1Low",
            () => VtVfdWarning1Low,
            value => VtVfdWarning1Low = value);
    }

    private void InitializeVtVfdWarning1HighBits()
    {
        InitializeCatalogBitCollection(VtVfdWarning1HighBits, "VtVfdWarning1High", OnVtVfdWarning1HighBitToggled);
    }

    private void UpdateVtVfdWarning1HighBits()
    {
        UpdateBitCollection("VFDWarning1High", VtVfdWarning1HighBits, VtVfdWarning1High);
    }

    private void OnVtVfdWarning1HighBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VFDWarning1High",
            () => VtVfdWarning1High,
            value => VtVfdWarning1High = value);
    }

    private void InitializeVtVfdWarning2LowBits()
    {
        InitializeCatalogBitCollection(VtVfdWarning2LowBits, "VtVfdWarning2Low", OnVtVfdWarning2LowBitToggled);
    }

    private void UpdateVtVfdWarning2LowBits()
    {
        UpdateBitCollection("VFDWarning2Low", VtVfdWarning2LowBits, VtVfdWarning2Low);
    }

    private void OnVtVfdWarning2LowBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VFDWarning2Low",
            () => VtVfdWarning2Low,
            value => VtVfdWarning2Low = value);
    }

    private void InitializeVtVfdWarning2HighBits()
    {
        InitializeCatalogBitCollection(VtVfdWarning2HighBits, "VtVfdWarning2High", OnVtVfdWarning2HighBitToggled);
    }

    private void UpdateVtVfdWarning2HighBits()
    {
        UpdateBitCollection("VFDWarning2High", VtVfdWarning2HighBits, VtVfdWarning2High);
    }

    private void OnVtVfdWarning2HighBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VFDWarning2High",
            () => VtVfdWarning2High,
            value => VtVfdWarning2High = value);
    }

    /// <summary>
    /// Bearing fault bits use the same catalog name in all three methods.
    /// </summary>
    private void InitializeVtBearingFaultBits()
    {
        InitializeCatalogBitCollection(VtBearingFaultBits, "VtBearingFault", OnVtBearingFaultBitToggled);
    }

    private void UpdateVtBearingFaultBits()
    {
        UpdateBitCollection("VtBearingFault", VtBearingFaultBits, VtBearingFault);
    }

    private void OnVtBearingFaultBitToggled(FaultBitViewModel bitVm)
    {
        HandleFaultManagedBitToggle(
            bitVm,
            "VtBearingFault",
            () => VtBearingFault,
            value => VtBearingFault = value);
    }

    #region Commands
    /// <summary>
    /// Has no upper bound; only the decrement below is guarded.
    /// </summary>
    [RelayCommand]
    private void IncrementCoolingSolenoids()
    {
        CoolingSolenoids++;
    }

    [RelayCommand]
    private void DecrementCoolingSolenoids()
    {
        // Stops at zero: a decrement at zero does nothing.
        if (CoolingSolenoids > 0)
            CoolingSolenoids--;
    }

    // RESET SYSTEM CARD
    [RelayCommand]
    private void ResetSystemCard()
    {
        // Clears every per-point override flag before clearing the card flag, so the card and its
        // points go back to simulation together.
        ResetAllSystemPoints();
        IsSystemCardOverride = false;
        Console.WriteLine($"[Compressor {CompressorNumber}] System Card returned to table simulation mode");
    }

    // RESET STATUSES CARD
    [RelayCommand]
    private void ResetStatusesCard()
    {
        // Clears the bit overrides on every register in the status group, passing a snapshot array
        // of the register names.
        ClearBitOverrides(_bitOverrideRuntimeService.StatusOverrideRegisters.ToArray());
        // VtCapacityStatus is set as a whole value, not by bits, so its manual indicator is
        // cleared separately.
        SetRegisterManualOverrideIndicator("VtCapacityStatus", false);
        // Rebuilds CompressorStatus from the last automatic value with any bit overrides that
        // remain applied, so the register shows the simulated value again without waiting for the
        // next tick.
        CompressorStatus = ApplyRegisterBitOverrides("CompressorStatus", _lastAutoCompressorStatus);
        IsStatusesCardOverride = false;
        Console.WriteLine($"[Compressor {CompressorNumber}] Statuses Card returned to table simulation mode");
    }

    [RelayCommand]
    private void SetVtCapacityStatus(int value)
    {
        // Limits the value to 0..20 before narrowing to ushort. For example, 25 becomes 20 and -3
        // becomes 0, so the cast can never wrap.
        VtCapacityStatus = (ushort)Math.Clamp(value, 0, 20);
        // Marks the register as manually set. ResetStatusesCard clears this indicator again.
        SetRegisterManualOverrideIndicator("VtCapacityStatus", true);
        ClosePopupPanel(CompressorPopupPanelKey.VtCapacityStatus);
    }

    /// <summary>
    /// Hands the static option list through from the presentation service so views can bind to it.
    /// </summary>
    public static IReadOnlyList<VtCapacityOption> VtCapacityOptions =>
        CompressorUiPresentationService.VtCapacityOptions;

    [RelayCommand]
    private void ResetAlarmsCard()
    {
        // Alarm-group bit overrides are removed first, so the snapshot applied next is not masked
        // by them.
        ClearBitOverrides(_bitOverrideRuntimeService.AlarmOverrideRegisters.ToArray());
        // Republishes the fault manager's register state so alarm words match the model again.
        ApplyFaultManagerRegisterSnapshot();
        IsAlarmsCardOverride = false;
        Console.WriteLine($"[Compressor {CompressorNumber}] Alarms Card returned to table simulation mode");
    }

    [RelayCommand]
    private void ClearFaults()
    {
        // With no fault manager there is nothing to clear, and no register is written.
        if (_faultManager is null)
            return;

        // System data is built before the clear, from the demand after GetEffectiveDemand. The
        // same snapshot is used for the status refresh at the end.
        var systemData = BuildCurrentSystemData(GetEffectiveDemand(Demand));
        // Only TT mode can take the legacy path; VT mode always writes the clear-faults register.
        bool isLegacyTtFirmware = IsTtMode && IsTtLegacyFaultResetFirmware();
        if (!isLegacyTtFirmware)
        {
            // The register address depends on the mode; both writes are tagged as a manual UI
            // override.
            int clearFaultsRegister = IsTtMode ? TT_REG_CLEAR_FAULTS : VT_REG_CLEAR_FAULTS;
            SetRegisterCacheValue(clearFaultsRegister, 1, RuntimePointSource.ManualUiOverride, "ClearFaults");
        }

        // resetRegisterAfterCommand is true only when the register was written above. The
        // description string says which of the two reset paths ran.
        _externalModbusRuntimeService.ProcessFaultClearCommand(
            _faultManager,
            systemData,
            isLegacyTtFirmware ? "TT legacy demand-toggle reset (UI)" : "Clear Faults UI command",
            resetRegisterAfterCommand: !isLegacyTtFirmware,
            isTtMode: IsTtMode,
            _registerValues,
            SetRegisterCacheValue,
            CompressorNumber);

        // Sync runtime registers with fault manager state.
        ApplyFaultManagerRegisterSnapshot();
        // Status and alarms are recomputed after the snapshot, so they reflect the registers the
        // fault manager just published.
        RefreshComputedCompressorStatus(Demand, systemData);
        UpdateAlarmStatus();
    }

    [RelayCommand]
    private void ClearCriticalFaults()
    {
        if (_faultManager is null)
            return;

        // Forced lockout bits are removed before the fault manager processes the clear.
        ClearLockoutBitOverrides();

        // The returned counts are used only in the log line below.
        CriticalFaultClearCommandResult result = _faultManager.ProcessClearCriticalFaultsCommand();
        // Resets the state of both runtime services in addition to the fault manager, so their
        // earlier reset handling does not carry over past a critical clear.
        _ttLegacyFaultResetRuntimeService.Reset();
        _externalModbusRuntimeService.Reset();

        // Re-publish model-derived fault, status, warning, running state, and fault word registers.
        ApplyFaultManagerRegisterSnapshot();
        // Unlike ClearFaults, system data is built here after the clear has been processed.
        CompressorSystemData systemData = BuildCurrentSystemData(GetEffectiveDemand(Demand));
        RefreshComputedCompressorStatus(Demand, systemData);
        UpdateAlarmStatus();

        Console.WriteLine(
            $"[Compressor {CompressorNumber}] Clear Critical Faults UI command: " +
            $"active critical={result.ActiveCriticalFaultCount}, cleared={result.ClearedCriticalFaultCount}");
    }

    /// <summary>
    /// Clears only the lockout bits listed for the current compressor type, leaving other bit
    /// overrides in place.
    /// </summary>
    private void ClearLockoutBitOverrides()
    {
        foreach (FaultBitKey faultKey in FaultLockoutCatalog.GetLockoutFaultKeys(CompressorType))
        {
            _bitOverrideRuntimeService.ClearBitOverride(faultKey.RegisterName, faultKey.BitNumber);
            // Visuals are refreshed per bit, so a register with several lockout bits is refreshed
            // once for each of them.
            RefreshBitOverrideVisuals(faultKey.RegisterName);
        }

        // The override UI state is synced once, after all the bits are cleared.
        SyncBitOverrideUiState();
    }

    // RESET FAULTS CARD
    [RelayCommand]
    private void ResetFaultsCard()
    {
        // Same flow as the alarms card, but for the fault register group.
        ClearBitOverrides(_bitOverrideRuntimeService.FaultOverrideRegisters.ToArray());
        ApplyFaultManagerRegisterSnapshot();
        IsFaultsCardOverride = false;
        Console.WriteLine($"[Compressor {CompressorNumber}] Faults Card returned to table simulation mode");
    }

    // TARGETED OVERRIDE TOGGLE COMMANDS
    /// <summary>
    /// Toggle speed override - when enabled, uses MainSpeed for manual control instead of demand
    /// </summary>
    [RelayCommand]
    private void ToggleSpeedOverride()
    {
        // Each toggle flips its flag and logs the new state. The flags decide whether simulation
        // or the user controls the point.
        IsSpeedOverride = !IsSpeedOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Speed override: {(IsSpeedOverride ? "ON (Manual %)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle vane position override - when enabled, allows manual vane position control
    /// </summary>
    [RelayCommand]
    private void ToggleVanePositionOverride()
    {
        IsVanePositionOverride = !IsVanePositionOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Vane position override: {(IsVanePositionOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Stepper 1 override - when enabled, allows manual stepper control
    /// </summary>
    [RelayCommand]
    private void ToggleStepper1Override()
    {
        IsStepper1Override = !IsStepper1Override;
        Console.WriteLine($"[Compressor {CompressorNumber}] Stepper 1 override: {(IsStepper1Override ? "ON (Manual)" : "OFF (PC)")}");
    }

    /// <summary>
    /// Toggle Stepper 2 override - when enabled, allows manual stepper control
    /// </summary>
    [RelayCommand]
    private void ToggleStepper2Override()
    {
        IsStepper2Override = !IsStepper2Override;
        Console.WriteLine($"[Compressor {CompressorNumber}] Stepper 2 override: {(IsStepper2Override ? "ON (Manual)" : "OFF (PC)")}");
    }

    /// <summary>
    /// Reset access level to USER
    /// </summary>
    [RelayCommand]
    private void ResetAccessLevel()
    {
        // The stored level goes back to User before the registers are written, so all three writes
        // below use the same value.
        AccessLevel = CompressorAccessLevel.User;
        // The TT access register goes through the register cache with a source tag.
        SetRegisterCacheValue(TT_REG_ACCESS_CODE_ENTRY, (ushort)AccessLevel, RuntimePointSource.ManualUiOverride, "ResetAccessLevel");
        // The VT registers are written straight into the value array. This skips the cache path
        // and its source tagging, and the user identification code is zeroed.
        _registerValues[VT_REG_USER_IDENTIFICATION_CODE_ENTRY] = 0;
        _registerValues[VT_REG_ACCESS_CODE_ENTRY] = (ushort)AccessLevel;
        // Closes the access popup once the level has been reset.
        ClosePopupPanel(CompressorPopupPanelKey.Access);
    }

    /// <summary>
    /// Toggle SuctionPressure override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleSuctionPressureOverride()
    {
        IsSuctionPressureOverride = !IsSuctionPressureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Suction Pressure override: {(IsSuctionPressureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle DischargePressure override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleDischargePressureOverride()
    {
        IsDischargePressureOverride = !IsDischargePressureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Discharge Pressure override: {(IsDischargePressureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle SuctionTemperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleSuctionTemperatureOverride()
    {
        IsSuctionTemperatureOverride = !IsSuctionTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Suction Temperature override: {(IsSuctionTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle DischargeTemperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleDischargeTemperatureOverride()
    {
        IsDischargeTemperatureOverride = !IsDischargeTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Discharge Temperature override: {(IsDischargeTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle SparePressure override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleSparePressureOverride()
    {
        IsSparePressureOverride = !IsSparePressureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Spare Pressure override: {(IsSparePressureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle MotorCurrent override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleMotorCurrentOverride()
    {
        IsMotorCurrentOverride = !IsMotorCurrentOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Motor Current override: {(IsMotorCurrentOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Motor Temperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleMotorTemperatureOverride()
    {
        IsMotorTemperatureOverride = !IsMotorTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Motor Temperature override: {(IsMotorTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Inverter Temperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleInverterTemperatureOverride()
    {
        IsInverterTemperatureOverride = !IsInverterTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Inverter Temperature override: {(IsInverterTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Actual Power override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleActualPowerOverride()
    {
        IsActualPowerOverride = !IsActualPowerOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Actual Power override: {(IsActualPowerOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Requested Power override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleRequestedPowerOverride()
    {
        IsRequestedPowerOverride = !IsRequestedPowerOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Requested Power override: {(IsRequestedPowerOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Mains Voltage override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleMainsVoltageOverride()
    {
        IsMainsVoltageOverride = !IsMainsVoltageOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Mains Voltage override: {(IsMainsVoltageOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Suction Superheat override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleSuctionSuperheatOverride()
    {
        IsSuctionSuperheatOverride = !IsSuctionSuperheatOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Suction Superheat override: {(IsSuctionSuperheatOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Discharge Superheat override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleDischargeSuperheatOverride()
    {
        IsDischargeSuperheatOverride = !IsDischargeSuperheatOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Discharge Superheat override: {(IsDischargeSuperheatOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Cavity Temperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleCavityTemperatureOverride()
    {
        IsCavityTemperatureOverride = !IsCavityTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Cavity Temperature override: {(IsCavityTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle LIQ Temperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleLiqTemperatureOverride()
    {
        IsLiqTemperatureOverride = !IsLiqTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] LIQ Temperature override: {(IsLiqTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Spare Temperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleSpareTemperatureOverride()
    {
        IsSpareTemperatureOverride = !IsSpareTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Spare Temperature override: {(IsSpareTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Entry Temperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleEntryTemperatureOverride()
    {
        IsEntryTemperatureOverride = !IsEntryTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Entry Temperature override: {(IsEntryTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Leave Temperature override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleLeaveTemperatureOverride()
    {
        IsLeaveTemperatureOverride = !IsLeaveTemperatureOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Leave Temperature override: {(IsLeaveTemperatureOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Toggle Cooling Solenoids override - when enabled, stops simulation from updating this point
    /// </summary>
    [RelayCommand]
    private void ToggleCoolingSolenoidsOverride()
    {
        IsCoolingSolenoidsOverride = !IsCoolingSolenoidsOverride;
        Console.WriteLine($"[Compressor {CompressorNumber}] Cooling Solenoids override: {(IsCoolingSolenoidsOverride ? "ON (Manual)" : "OFF (Simulation)")}");
    }

    /// <summary>
    /// Reset all system points - returns all manual override flags to simulation mode
    /// </summary>
    [RelayCommand]
    private void ResetAllSystemPoints()
    {
        // Reset all manual override flags (return to simulation mode)
        IsSuctionPressureOverride = false;
        // Must list the same flags as the Toggle commands above; a flag missing here would stay in
        // manual after a system card reset.
        IsDischargePressureOverride = false;
        IsSuctionTemperatureOverride = false;
        IsDischargeTemperatureOverride = false;
        IsSparePressureOverride = false;
        IsMotorCurrentOverride = false;
        IsMotorTemperatureOverride = false;
        IsInverterTemperatureOverride = false;
        IsActualPowerOverride = false;
        IsRequestedPowerOverride = false;
        IsMainsVoltageOverride = false;
        IsSuctionSuperheatOverride = false;
        IsDischargeSuperheatOverride = false;
        IsCavityTemperatureOverride = false;
        IsLiqTemperatureOverride = false;
        IsSpareTemperatureOverride = false;
        IsEntryTemperatureOverride = false;
        IsLeaveTemperatureOverride = false;
        IsCoolingSolenoidsOverride = false;

        // Runs from ResetSystemCard as well as from its own command, so the message appears in
        // both cases.
        Console.WriteLine($"[Compressor {CompressorNumber}] All system points returned to simulation mode");
    }
    #endregion

    #region Cleanup
    public void Dispose()
    {
        // Releases any held injection lease first; the true argument is passed along with no
        // owner.
        ReleaseInjection(null, true);
        foreach (var timer in _autoReturnTimers.Values)
        {
            // Stopping each auto-return timer ends further Elapsed events from it. Clearing the
            // dictionary then drops the references to them.
            timer.Stop();
        }
        _autoReturnTimers.Clear();

        // The simulation timer may be null, so it is stopped and disposed only if it exists.
        _simulationTimer?.Stop();
        _simulationTimer?.Dispose();
    }
    #endregion

    #region Helper Methods

    /// <summary>
    /// True while an injection owner is set. Dispose calls ReleaseInjection, which is expected to
    /// clear this.
    /// </summary>
    internal bool HasInjectionLease => _injectionOwner is not null;

    /// <summary>
    /// Widens numeric types, maps bool to 1 or 0, and parses strings with the current culture.
    /// Anything else gives 0, including null, decimal and strings that fail to parse. For example,
    /// "12.5" gives 12.5, true gives 1, and a decimal 3m gives 0.
    /// </summary>
    private static double ConvertToDouble(object value) => value switch
    {
        double d => d,
        float f => f,
        int i => i,
        long l => l,
        short s => s,
        ushort us => us,
        bool b => b ? 1 : 0,
        string str when double.TryParse(str, out var result) => result,
        _ => 0
    };

    /// <summary>
    /// Convert temperature value to Celsius if currently in Fahrenheit
    /// </summary>
    private double ConvertTemperatureToCelsius(double value)
    {
        // Only Imperial (Fahrenheit) is converted; any other unit is returned unchanged.
        if (TemperatureUnit == TemperatureUnit.Imperial)
            return FahrenheitToCelsius(value);
        // A value in any unit other than Imperial is returned unchanged.
        return value;
    }

    /// <summary>
    /// Rounds to two decimals. For example, 25 °C gives 25 × 9/5 + 32 = 77.00.
    /// </summary>
    private static double CelsiusToFahrenheit(double celsius) =>
        Round(celsius * 9.0 / 5.0 + 32.0, 2);

    /// <summary>
    /// For example, 100 °F gives (100 − 32) × 5/9 = 37.777…, which rounds to 37.78.
    /// </summary>
    private static double FahrenheitToCelsius(double fahrenheit) =>
        Round((fahrenheit - 32.0) * 5.0 / 9.0, 2);

    /// <summary>
    /// Each part falls back to its own default when it is missing or not an integer. For example,
    /// "5" gives (5, 3, 0), "4.x.2" gives (4, 3, 2), and any parts after the third are ignored.
    /// </summary>
    private static (int Major, int Minor, int Patch) ParseCcVersion(string version)
    {
        try
        {
            var parts = version.Split('.');
            var major = parts.Length > 0 && int.TryParse(parts[0], out var m) ? m : 4;
            var minor = parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 3;
            var patch = parts.Length > 2 && int.TryParse(parts[2], out var p) ? p : 0;
            return (major, minor, patch);
        }
        catch
        {
            // Covers exceptions such as a null version, where Split throws, by returning the full
            // default triple.
            return (4, 3, 0);
        }
    }

    /// <summary>
    /// Same scheme with defaults 1 and 2. For example, "2" gives (2, 2) and "3.7.9" gives (3, 7),
    /// since the third part is ignored.
    /// </summary>
    private static (int Major, int Minor) ParseVtFwVersion(string version)
    {
        try
        {
            var parts = version.Split('.');
            var major = parts.Length > 0 && int.TryParse(parts[0], out var m) ? m : 1;
            var minor = parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 2;
            return (major, minor);
        }
        catch
        {
            return (1, 2);
        }
    }

    /// <summary>
    /// Behavior-level current calculation - updates ActualCurrent when power changes
    /// </summary>
    private void ApplyBehaviorCurrent(IReadOnlyDictionary<string, double> values)
    {
        // Takes the model's current from the values when it is there. Otherwise it computes the
        // current from ActualPower and MainsVoltage, and a null result becomes 0.
        var current = CompressorElectricalConsistency.TryGetModelCurrent(values, out var modelCurrent)
            ? modelCurrent
            : CompressorElectricalConsistency.CalculateCurrent(ActualPower, MainsVoltage) ?? 0;

        // The automatic value is recorded even while the point is overridden, so the simulated
        // current stays up to date behind a manual one.
        RememberAutoPointValue("ActualCurrent", current);

        // With the motor current override on, the displayed ActualCurrent keeps the user's value.
        if (!IsMotorCurrentOverride)
        {
            ActualCurrent = current;
        }
    }
    #endregion
}
