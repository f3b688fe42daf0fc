using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;
/// <summary>
/// ViewModel representing a single compressor.
/// </summary>
public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    partial void OnIfvPositionChanged(double value)
    {
        // The runtime point publishes the VT-converted IFV position, not the raw property value.
        UpdateRuntimePointFromProperty(nameof(IfvPosition), GetPublishedVtIfvPosition());
    }

    /// <summary>
    /// Called when the suction pressure is changed; auto-computes sat temperature & restores superheat.
    /// </summary>
    partial void OnSuctionPressureChanged(double value)
    {
        // Auto-compute saturation temperature from pressure
        var pressureKPa = value * PSI_TO_KPAG;
        var calculatedSatTemp = CalculateSaturatedTemperature(pressureKPa);
        // Assigning the saturation temperature fires its own handler, which publishes the sat
        // point and its display. The branch below must therefore read the new saturation value.
        SuctionSatTemperature = calculatedSatTemp;

        // Restore the superheat-driven temperature if the operator moved pressure while
        // superheat is the primary manual control.
        if (IsSuctionSuperheatOverride && !IsSuctionTemperatureOverride)
        {
            // This assignment fires OnSuctionTemperatureChanged. Under these flags that handler
            // skips recomputing superheat, so the held superheat is not overwritten.
            SuctionTemperature = SuctionSatTemperature + SuctionSuperheat;
        }
        else
        {
            // This assignment fires OnSuctionSuperheatChanged. Under these flags that handler may
            // write back saturation plus superheat, which equals the current temperature up to
            // rounding, so the loop settles.
            SuctionSuperheat = SuctionTemperature - SuctionSatTemperature;
        }

        UpdateRuntimePointFromProperty(nameof(SuctionPressure), value);
        UpdateRuntimePointFromProperty(nameof(SuctionSatTemperature), SuctionSatTemperature, RuntimePointSource.DerivedValueCalculation);
        UpdateRuntimePointFromProperty(nameof(SuctionSuperheat), SuctionSuperheat, RuntimePointSource.DerivedValueCalculation);
        // Pressure ratio depends on both suction and discharge pressure, so both pressure handlers
        // republish it.
        UpdateRuntimePointFromProperty("PressureRatio", CalculatePressureRatioRuntimePoint(), RuntimePointSource.DerivedValueCalculation);

        OnPropertyChanged(nameof(SuctionPressureDisplay));
        RaiseSystemPointSliderRangePropertyChanges(nameof(SuctionPressure));
    }

    /// <summary>
    /// Called when the suction temperature is changed directly; auto-computes superheat.
    /// </summary>
    partial void OnSuctionTemperatureChanged(double value)
    {
        // Auto-compute superheat (unless explicitly overridden by superheat card)
        if (!IsSuctionSuperheatOverride || IsSuctionTemperatureOverride)
        {
            // For example, with temperature 10 and saturation 2, superheat is 8. Setting superheat
            // fires its handler, which may write back temperature as saturation plus superheat,
            // unchanged up to rounding.
            SuctionSuperheat = value - SuctionSatTemperature;
        }

        UpdateRuntimePointFromProperty(nameof(SuctionTemperature), value);
        UpdateRuntimePointFromProperty(nameof(SuctionSuperheat), SuctionSuperheat, RuntimePointSource.DerivedValueCalculation);
        OnPropertyChanged(nameof(SuctionTemperatureDisplay));
    }

    /// <summary>
    /// Called when the suction sat temperature is changed; triggers display updates.
    /// </summary>
    partial void OnSuctionSatTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(SuctionSatTemperature), value, RuntimePointSource.DerivedValueCalculation);
        OnPropertyChanged(nameof(SuctionSatTemperatureDisplay));
    }

    /// <summary>
    /// Called when the suction superheat is changed; auto-computes suction temperature.
    /// </summary>
    partial void OnSuctionSuperheatChanged(double value)
    {
        // Auto-compute temperature (unless explicitly overridden by temperature card)
        if (!IsSuctionTemperatureOverride || IsSuctionSuperheatOverride)
        {
            // For example, with saturation -5 and superheat 8, temperature becomes 3. This fires
            // OnSuctionTemperatureChanged, which recomputes the same superheat.
            SuctionTemperature = SuctionSatTemperature + value;
        }

        UpdateRuntimePointFromProperty(nameof(SuctionSuperheat), value, RuntimePointSource.DerivedValueCalculation);
        OnPropertyChanged(nameof(SuctionSuperheatDisplay));
        RaiseSystemPointSliderRangePropertyChanges(nameof(SuctionSuperheat));
    }

    /// <summary>
    /// Called when the discharge pressure is changed; auto-computes sat temperature & restores superheat.
    /// </summary>
    partial void OnDischargePressureChanged(double value)
    {
        // Auto-compute saturation temperature from pressure
        var pressureKPa = value * PSI_TO_KPAG;
        var calculatedSatTemp = CalculateSaturatedTemperature(pressureKPa);
        DischargeSatTemperature = calculatedSatTemp;

        // Restore the superheat-driven temperature if the operator moved pressure while
        // superheat is the primary manual control.
        if (IsDischargeSuperheatOverride && !IsDischargeTemperatureOverride)
        {
            // This fires OnDischargeTemperatureChanged, which under these flags leaves the held
            // superheat as it is.
            DischargeTemperature = DischargeSatTemperature + DischargeSuperheat;
        }
        else
        {
            // For example, with temperature 70 and saturation 40, superheat becomes 30.
            DischargeSuperheat = DischargeTemperature - DischargeSatTemperature;
        }

        UpdateRuntimePointFromProperty(nameof(DischargePressure), value);
        UpdateRuntimePointFromProperty(nameof(DischargeSatTemperature), DischargeSatTemperature, RuntimePointSource.DerivedValueCalculation);
        UpdateRuntimePointFromProperty(nameof(DischargeSuperheat), DischargeSuperheat, RuntimePointSource.DerivedValueCalculation);
        UpdateRuntimePointFromProperty("PressureRatio", CalculatePressureRatioRuntimePoint(), RuntimePointSource.DerivedValueCalculation);

        OnPropertyChanged(nameof(DischargePressureDisplay));
        RaiseSystemPointSliderRangePropertyChanges(nameof(DischargePressure));
    }

    /// <summary>
    /// Called when the discharge temperature is changed directly; auto-computes superheat.
    /// </summary>
    partial void OnDischargeTemperatureChanged(double value)
    {
        // Auto-compute superheat (unless explicitly overridden by superheat card)
        if (!IsDischargeSuperheatOverride || IsDischargeTemperatureOverride)
        {
            DischargeSuperheat = value - DischargeSatTemperature;
        }

        UpdateRuntimePointFromProperty(nameof(DischargeTemperature), value);
        UpdateRuntimePointFromProperty(nameof(DischargeSuperheat), DischargeSuperheat, RuntimePointSource.DerivedValueCalculation);
        OnPropertyChanged(nameof(DischargeTemperatureDisplay));
        RaiseSystemPointSliderRangePropertyChanges(nameof(DischargeTemperature));
    }

    /// <summary>
    /// Called when the discharge sat temperature is changed; triggers display updates.
    /// </summary>
    partial void OnDischargeSatTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(DischargeSatTemperature), value, RuntimePointSource.DerivedValueCalculation);
        OnPropertyChanged(nameof(DischargeSatTemperatureDisplay));
    }

    /// <summary>
    /// Called when the discharge superheat is changed; auto-computes discharge temperature.
    /// </summary>
    partial void OnDischargeSuperheatChanged(double value)
    {
        // Auto-compute temperature (unless explicitly overridden by temperature card)
        if (!IsDischargeTemperatureOverride || IsDischargeSuperheatOverride)
        {
            DischargeTemperature = DischargeSatTemperature + value;
        }

        UpdateRuntimePointFromProperty(nameof(DischargeSuperheat), value, RuntimePointSource.DerivedValueCalculation);
        OnPropertyChanged(nameof(DischargeSuperheatDisplay));
        RaiseSystemPointSliderRangePropertyChanges(nameof(DischargeSuperheat));
    }

    partial void OnMainsVoltageChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(MainsVoltage), value);
    }

    /// <summary>
    /// Called when the inverter temperature is changed; syncs motor temp if in VT mode.
    /// </summary>
    partial void OnInverterTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(InverterTemperature), value);
        
        // Outside TT mode, the motor temperature point mirrors the inverter temperature and is
        // tagged as derived. In TT mode motor temperature is left alone.
        if (!IsTtMode)
        {
            UpdateRuntimePointFromProperty("MotorTemperature", value, RuntimePointSource.DerivedValueCalculation);
        }
        
        OnPropertyChanged(nameof(InverterTemperatureDisplay));
        RaiseSystemPointSliderRangePropertyChanges(nameof(InverterTemperature));
        // The motor temperature slider range is refreshed in both modes because it may depend on
        // the inverter value.
        RaiseSystemPointSliderRangePropertyChanges("MotorTemperature");
    }

    partial void OnScrTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(ScrTemperature), value);
    }

    /// <summary>
    /// Called when the actual power is changed; syncs demand feedback.
    /// </summary>
    partial void OnActualPowerChanged(double value)
    {
        // In assembly presentation the operating check is skipped, so power can be shown on a unit
        // that is not running.
        if (!IsAssemblyPresentation && value != 0)
        {
            // The compressor key built here must match the name the fault-injection bus uses for
            // this unit. A non-zero power is accepted only while the bus reports that compressor
            // as operating. Zero is always accepted, so a stopped unit can still be driven to
            // rest.
            if (!PlantFaultInjectionBus.Shared.IsOperating($"compressor-{CompressorNumber}"))
            {
                // Writing zero re-enters this handler with value 0, which passes the guard and
                // publishes zero to the runtime point. The return stops the rejected value from
                // also being published after that nested call.
                ActualPower = 0;
                return;
            }
        }
        UpdateRuntimePointFromProperty(nameof(ActualPower), value);
        // DemandFeedback is recomputed from the current values and published as derived whenever
        // power or requested power changes.
        UpdateRuntimePointFromProperty(nameof(DemandFeedback), DemandFeedback, RuntimePointSource.DerivedValueCalculation);
        // Notify dependent DemandFeedback property
        OnPropertyChanged(nameof(DemandFeedback));
        RaiseSystemPointSliderRangePropertyChanges(nameof(ActualPower));
    }

    partial void OnActualCurrentChanged(double value)
    {
        // This follows the same operating rule as ActualPower, under the same compressor key.
        // Non-zero current only sticks while the bus reports the unit as running.
        if (!IsAssemblyPresentation && value != 0)
        {
            if (!PlantFaultInjectionBus.Shared.IsOperating($"compressor-{CompressorNumber}"))
            {
                // If the compressor is not operating, a non-zero value
                // is forced back to 0 even if manually requested to be high.
                ActualCurrent = 0;
                // The nested call made by writing zero has already published the point. Returning
                // keeps the rejected value out of the runtime point.
                return;
            }
        }
        UpdateRuntimePointFromProperty(nameof(ActualCurrent), value);
    }

    /// <summary>
    /// Called when the requested power is changed; syncs demand feedback.
    /// </summary>
    partial void OnRequestedPowerChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(RequestedPower), value);
        UpdateRuntimePointFromProperty(nameof(DemandFeedback), DemandFeedback, RuntimePointSource.DerivedValueCalculation);
        // Notify dependent DemandFeedback property
        OnPropertyChanged(nameof(DemandFeedback));
    }

    /// <summary>
    /// Called when the cavity temperature is changed; syncs bearing temp.
    /// </summary>
    partial void OnCavityTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(CavityTemperature), value);
        
        // Outside TT mode, the bearing temperature point mirrors cavity temperature and is tagged
        // as derived.
        if (!IsTtMode)
        {
            UpdateRuntimePointFromProperty("BearingTemperature", value, RuntimePointSource.DerivedValueCalculation);
        }
        
        OnPropertyChanged(nameof(CavityTemperatureDisplay));
        RaiseSystemPointSliderRangePropertyChanges(nameof(CavityTemperature));
    }

    partial void OnCoolingSolenoidsChanged(int value)
    {
        UpdateRuntimePointFromProperty(nameof(CoolingSolenoids), value);
    }

    /// <summary>
    /// Called when winding temp 1 is changed; triggers display & slider refreshes.
    /// </summary>
    partial void OnWindingTemperature1Changed(double value)
    {
        UpdateRuntimePointFromProperty(nameof(WindingTemperature1), value);
        OnPropertyChanged(nameof(WindingTemperature1Display));
        // Winding temperatures feed the motor temperature slider range, so that range is refreshed
        // instead of a winding-specific one.
        RaiseSystemPointSliderRangePropertyChanges("MotorTemperature");
    }

    /// <summary>
    /// Called when winding temp 2 is changed; triggers display & slider refreshes.
    /// </summary>
    partial void OnWindingTemperature2Changed(double value)
    {
        UpdateRuntimePointFromProperty(nameof(WindingTemperature2), value);
        OnPropertyChanged(nameof(WindingTemperature2Display));
        RaiseSystemPointSliderRangePropertyChanges("MotorTemperature");
    }

    /// <summary>
    /// Called when the metric unit changes; trigger updates on display strings, properties and labels.
    /// </summary>
    partial void OnIsMetricUnitChanged(bool value)
    {
        // Stored values are not converted here. Only labels, slider limits and display strings are
        // re-raised, so bindings pick up the new unit. Any new unit-dependent property must be
        // added to this list.
        OnPropertyChanged(nameof(UnitLabel));
        OnPropertyChanged(nameof(PressureUnit));
        OnPropertyChanged(nameof(PressureSliderMaximum));
        OnPropertyChanged(nameof(SuctionPressureSliderMinimum));
        OnPropertyChanged(nameof(SuctionPressureSliderMaximum));
        OnPropertyChanged(nameof(DischargePressureSliderMinimum));
        OnPropertyChanged(nameof(DischargePressureSliderMaximum));
        OnPropertyChanged(nameof(SuctionPressureDisplay));
        OnPropertyChanged(nameof(DischargePressureDisplay));
        OnPropertyChanged(nameof(SparePressureDisplay));
        
        OnPropertyChanged(nameof(TemperatureUnitLabel));
        OnPropertyChanged(nameof(TemperatureSliderMinimum));
        OnPropertyChanged(nameof(SuctionTempSliderMaximum));
        OnPropertyChanged(nameof(DischargeTempSliderMaximum));
        OnPropertyChanged(nameof(DischargeTemperatureSliderMinimum));
        OnPropertyChanged(nameof(DischargeTemperatureSliderMaximum));
        OnPropertyChanged(nameof(InverterTemperatureSliderMinimum));
        OnPropertyChanged(nameof(InverterTemperatureSliderMaximum));
        OnPropertyChanged(nameof(CavityTemperatureSliderMinimum));
        OnPropertyChanged(nameof(CavityTemperatureSliderMaximum));
        OnPropertyChanged(nameof(WindingTemperatureSliderMinimum));
        OnPropertyChanged(nameof(WindingTemperatureSliderMaximum));
        OnPropertyChanged(nameof(SuctionTemperatureDisplay));
        OnPropertyChanged(nameof(DischargeTemperatureDisplay));
        OnPropertyChanged(nameof(SuctionSatTemperatureDisplay));
        OnPropertyChanged(nameof(DischargeSatTemperatureDisplay));
        OnPropertyChanged(nameof(InverterTemperatureDisplay));
        OnPropertyChanged(nameof(CavityTemperatureDisplay));
        OnPropertyChanged(nameof(WindingTemperature1Display));
        OnPropertyChanged(nameof(WindingTemperature2Display));
        OnPropertyChanged(nameof(LiqTemperatureDisplay));
        OnPropertyChanged(nameof(SpareTemperatureDisplay));
        OnPropertyChanged(nameof(EntryTemperatureDisplay));
        OnPropertyChanged(nameof(LeaveTemperatureDisplay));
        
        OnPropertyChanged(nameof(SuperheatUnitLabel));
        OnPropertyChanged(nameof(SuctionSuperheatSliderMinimum));
        OnPropertyChanged(nameof(SuctionSuperheatSliderMaximum));
        OnPropertyChanged(nameof(DischargeSuperheatSliderMinimum));
        OnPropertyChanged(nameof(DischargeSuperheatSliderMaximum));
        OnPropertyChanged(nameof(SuctionSuperheatDisplay));
        OnPropertyChanged(nameof(DischargeSuperheatDisplay));
        // Fault and warning limit items display unit-dependent thresholds, so they are rebuilt
        // after the unit switch.
        RefreshFaultWarningLimitItems();
    }

    /// <summary>
    /// Called when Modbus metric unit changes; syncs the unit toggle register.
    /// </summary>
    partial void OnIsModbusMetricUnitChanged(bool value)
    {
        // TT and VT keep the unit toggle at different register addresses, so the address must
        // follow the current mode.
        int registerAddress = IsTtMode ? TT_REG_UNIT_TOGGLE : VT_REG_UNIT_TOGGLE;
        if (IsTtMode)
        {
            // In TT mode the write goes through the cache helper, tagged as a manual UI override
            // and attributed to this property.
            SetRegisterCacheValue(registerAddress, value ? (ushort)1 : (ushort)0, RuntimePointSource.ManualUiOverride, nameof(IsModbusMetricUnit));
        }
        else
        {
            // In VT mode the raw register array is written directly, so the helper's source
            // tagging is skipped for this register.
            _registerValues[registerAddress] = value ? (ushort)1 : (ushort)0;
        }
        OnPropertyChanged(nameof(ModbusUnitLabel));
    }

    /// <summary>
    /// Called when VT write privilege changes; normalizes and saves to register cache.
    /// </summary>
    partial void OnVtWritePrivilegeChanged(int value)
    {
        int normalized = NormalizeVtConnectionSource(value);
        // If the value is out of range, writing the normalized value re-enters this handler with a
        // value that passes this check. Only that second pass writes the register, so the cache
        // never holds an unnormalized privilege.
        if (normalized != value)
        {
            // The setter does not raise a change when the normalized value equals the one already
            // stored. In that case the register keeps its previous content.
            VtWritePrivilege = normalized;
            return;
        }

        _registerValues[VT_REG_WRITE_PRIVILEGE] = (ushort)normalized;
        OnPropertyChanged(nameof(VtWritePrivilegeRegisterValue));
    }

    /// <summary>
    /// Called when VT connection source changes; normalizes and saves to register cache.
    /// </summary>
    partial void OnVtConnectedToChanged(int value)
    {
        int normalized = NormalizeVtConnectionSource(value);
        if (normalized != value)
        {
            // This uses the same re-entry pattern as VtWritePrivilege, so only a normalized source
            // reaches the register cache.
            VtConnectedTo = normalized;
            return;
        }

        _registerValues[VT_REG_CONNECTED_TO] = (ushort)normalized;
    }

    // ===== VT (conventional VSD) Analog Outputs =====

    partial void OnLiqTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(LiqTemperature), value);
        OnPropertyChanged(nameof(LiqTemperatureDisplay));
    }

    partial void OnSparePressureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(SparePressure), value);
        OnPropertyChanged(nameof(SparePressureDisplay));
    }

    partial void OnSpareTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(SpareTemperature), value);
        OnPropertyChanged(nameof(SpareTemperatureDisplay));
    }

    partial void OnEntryTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(EntryTemperature), value);
        OnPropertyChanged(nameof(EntryTemperatureDisplay));
    }

    /// <summary>
    /// Called when leave temperature changes; triggers UI refresh.
    /// </summary>
    partial void OnLeaveTemperatureChanged(double value)
    {
        UpdateRuntimePointFromProperty(nameof(LeaveTemperature), value);
        OnPropertyChanged(nameof(LeaveTemperatureDisplay));
    }

    /// <summary>
    /// Called when fault word 1 changes. Recalculates alarm status and individual diagnostic indicators.
    /// </summary>
    partial void OnFaultWord1Changed(ushort value)
    {
        OnPropertyChanged(nameof(IsFaultWord1Active));
        UpdateAlarmStatus();
        UpdateFaultWord1Bits();
    }

    /// <summary>
    /// Called when bearing faults change. Recalculates activity status and diagnostic indicators.
    /// </summary>
    partial void OnBearingFaultsChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsBearingFaultsActive));
        UpdateAlarmStatus();
        UpdateBearingFaultsBits();
    }

    /// <summary>
    /// Called when motor faults changed; updates the bearing motor controller state point and fault bits.
    /// </summary>
    partial void OnMotorFaultsChanged(ushort value)
    {
        // The raw motor fault word is published as the BearingMotorControllerState point, so every
        // change to it also moves that runtime point.
        UpdateRuntimePointFromProperty("BearingMotorControllerState", value);

        OnPropertyChanged(nameof(IsMotorFaultsActive));
        UpdateAlarmStatus();
        UpdateMotorFaultsBits();
    }

    /// <summary>
    /// Called when sensor faults change. Recalculates alarm status and sensor diagnosis registers.
    /// </summary>
    partial void OnSensorFaultsChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsSensorFaultsActive));
        UpdateAlarmStatus();
        UpdateSensorFaultsBits();
    }

    /// <summary>
    /// Called when CC alarms changed; triggers alarm and diagnosis state updates.
    /// </summary>
    partial void OnCcAlarmsChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsCcAlarmsActive));
        UpdateAlarmStatus();
        UpdateCcAlarmsBits();
    }

    /// <summary>
    /// Called when sensor alarms changed; triggers alarm summary updates.
    /// </summary>
    partial void OnSensorAlarmsChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsSensorAlarmsActive));
        UpdateAlarmStatus();
        UpdateSensorAlarmsBits();
    }

    /// <summary>
    /// Called when the compressor state changes; refreshes type-specific UI and status bits.
    /// </summary>
    partial void OnCompressorStatusChanged(ushort value)
    {
        // Status bits are refreshed before the registers are rebuilt from properties, and both are
        // refreshed before the type-specific UI reads them.
        UpdateCompressorStatusBits();
        UpdateRegistersFromProperties();
        RefreshTypeSpecificUiProperties();
    }

    /// <summary>
    /// Called when VT capacity state changes; refreshes type-specific UI text.
    /// </summary>
    partial void OnVtCapacityStatusChanged(ushort value)
    {
        RefreshTypeSpecificUiProperties();
    }

    // --- VT T-Fault Observables ---

    /// <summary>
    /// Called when VT T-fault 1 changes; triggers alarm and UI state recalculations.
    /// </summary>
    partial void OnVtTFault1Changed(ushort value)
    {
        OnPropertyChanged(nameof(IsVtTFault1Active));
        UpdateAlarmStatus();
        UpdateVtTFault1Bits();
    }

    /// <summary>
    /// Called when VT T-fault 2 changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtTFault2Changed(ushort value)
    {
        OnPropertyChanged(nameof(IsVtTFault2Active));
        UpdateAlarmStatus();
        UpdateVtTFault2Bits();
    }

    /// <summary>
    /// Called when VT T-fault 3 changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtTFault3Changed(ushort value)
    {
        OnPropertyChanged(nameof(IsVtTFault3Active));
        UpdateAlarmStatus();
        UpdateVtTFault3Bits();
    }

    // --- VT T-Warning Observables ---

    /// <summary>
    /// Called when VT T-warning 1 changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtTWarning1Changed(ushort value)
    {
        OnPropertyChanged(nameof(IsVtTWarning1Active));
        UpdateAlarmStatus();
        UpdateVtTWarning1Bits();
    }

    /// <summary>
    /// Called when VT T-warning 2 changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtTWarning2Changed(ushort value)
    {
        OnPropertyChanged(nameof(IsVtTWarning2Active));
        UpdateAlarmStatus();
        UpdateVtTWarning2Bits();
    }

    /// <summary>
    /// Called when VT T-warning 3 changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtTWarning3Changed(ushort value)
    {
        OnPropertyChanged(nameof(IsVtTWarning3Active));
        UpdateAlarmStatus();
        UpdateVtTWarning3Bits();
    }

    /// <summary>
    /// Called when VT VFD Fault 1 Low changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtVfdFault1LowChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtVfdFault1LowActive));
        UpdateAlarmStatus();
    }

    /// <summary>
    /// Called when VT VFD Fault 1 High changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtVfdFault1HighChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtVfdFault1HighActive));
        UpdateAlarmStatus();
    }

    /// <summary>
    /// Called when VT VFD Fault 2 Low changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtVfdFault2LowChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtVfdFault2LowActive));
        UpdateAlarmStatus();
    }

    /// <summary>
    /// Called when VT VFD Fault 2 High changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtVfdFault2HighChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtVfdFault2HighActive));
        UpdateAlarmStatus();
    }

    /// <summary>
    /// Called when VT VFD Warning 1 Low changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtVfdWarning1LowChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtVfdWarning1LowActive));
        UpdateAlarmStatus();
        UpdateVtVfdWarning1LowBits();
    }

    /// <summary>
    /// Called when VT VFD Warning 1 High changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtVfdWarning1HighChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtVfdWarning1HighActive));
        UpdateAlarmStatus();
        UpdateVtVfdWarning1HighBits();
    }

    /// <summary>
    /// Called when VT VFD Warning 2 Low changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtVfdWarning2LowChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtVfdWarning2LowActive));
        UpdateAlarmStatus();
        UpdateVtVfdWarning2LowBits();
    }

    /// <summary>
    /// Called when VT VFD Warning 2 High changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtVfdWarning2HighChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtVfdWarning2HighActive));
        UpdateAlarmStatus();
        UpdateVtVfdWarning2HighBits();
    }

    /// <summary>
    /// Called when VT Bearing Fault changes; triggers UI state recalculations.
    /// </summary>
    partial void OnVtBearingFaultChanged(ushort value)
    {
        OnPropertyChanged(nameof(IsVtBearingFaultActive));
        UpdateAlarmStatus();
        UpdateVtBearingFaultBits();
    }

    /// <summary>
    /// Called when global override is changed; applies to all point overrides.
    /// </summary>
    partial void OnIsSystemCardOverrideChanged(bool value)
    {
        // Each assignment fires that point's own override handler. Turning this off therefore also
        // starts the auto-return animations for the pressure points. Turning it on cancels any
        // pending ones.
        IsSuctionPressureOverride = value;
        IsDischargePressureOverride = value;
        IsSuctionTemperatureOverride = value;
        IsDischargeTemperatureOverride = value;
        IsSparePressureOverride = value;
        IsMotorCurrentOverride = value;
        IsMotorTemperatureOverride = value;
        IsInverterTemperatureOverride = value;
        IsActualPowerOverride = value;
        IsRequestedPowerOverride = value;
        IsMainsVoltageOverride = value;
        // Both superheat overrides are set together with both temperature overrides. With all four
        // set, superheat drives temperature in the derived-value handlers.
        IsSuctionSuperheatOverride = value;
        IsDischargeSuperheatOverride = value;
        IsCavityTemperatureOverride = value;
        IsLiqTemperatureOverride = value;
        IsSpareTemperatureOverride = value;
        IsEntryTemperatureOverride = value;
        IsLeaveTemperatureOverride = value;
        IsCoolingSolenoidsOverride = value;
        // This logs to the console only and does not change any point.
        Console.WriteLine($"[Compressor {CompressorNumber}] Global override toggle: {(value ? "ON (All points locked)" : "OFF (All points unlocked)")}");
    }

    partial void OnIsSuctionPressureOverrideChanged(bool value)
    {
        // Re-enabling override (toggle ON) cancels any pending auto-restore animation so the sim
        // does not clobber the value the operator just typed in. Disabling override (toggle OFF)
        // smooth-animates back to the auto-managed physics-based target.
        if (value)
        {
            // Turning the override on cancels a pending auto-return animation, so the value the
            // operator just set is not overwritten.
            CancelAutoReturnTransition(nameof(SuctionPressure));
        }
        else
        {
            // Turning the override off animates the value back to the auto-managed target. Each
            // animated step goes through the SuctionPressure setter, so saturation, superheat and
            // pressure ratio are recomputed on every frame.
            AnimateRestoreAutoPointValue(
                nameof(SuctionPressure),
                getter: () => SuctionPressure,
                setter: restored => SuctionPressure = restored,
                threshold: EnabledCardPercentThreshold);
        }
    }

    partial void OnIsDischargePressureOverrideChanged(bool value)
    {
        if (value)
        {
            // This follows the same rule as suction pressure: locking cancels a pending
            // auto-return for discharge pressure.
            CancelAutoReturnTransition(nameof(DischargePressure));
        }
        else
        {
            // Each restored discharge pressure step reruns the discharge saturation, superheat and
            // pressure-ratio updates.
            AnimateRestoreAutoPointValue(
                nameof(DischargePressure),
                getter: () => DischargePressure,
                setter: restored => DischargePressure = restored,
                threshold: EnabledCardPercentThreshold);
        }
    }

    partial void OnIsCoolingSolenoidsOverrideChanged(bool value)
    {
        // Same rule as the pressures: locking cancels a pending auto-return, unlocking eases the
        // solenoid count back to its automatic value in whole steps.
        if (value)
        {
            CancelAutoReturnTransition(nameof(CoolingSolenoids));
        }
        else
        {
            AnimateRestoreAutoPointValue(nameof(CoolingSolenoids), GetCoolingSolenoidsValue, RestoreCoolingSolenoidsValue);
        }
    }
}
