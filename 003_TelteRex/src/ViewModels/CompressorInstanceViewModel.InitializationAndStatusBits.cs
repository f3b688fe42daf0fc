/*
 * Turns compressor register values into the status, alarm and fault bit panels, and sends each bit
 * a user toggles back into those registers. It also formats limit values with units, builds the
 * identity used to pick a model profile, and refills the model and refrigerant lists. Panel
 * collections are built from catalogs with lockout metadata. They are refreshed from register
 * values, and a user toggle goes either to the fault manager or to the bit override service. After
 * a toggle, the register values are rebuilt from a fault-manager snapshot with overrides and
 * injection bits laid on top. The shared `_suppressBitCallbacks` flag keeps code-driven panel
 * updates from being handled as user toggles.
 */
using PidLab.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Buffers.Binary;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentModbus;
using TelteRex.Models;
using TelteRex.Services;
using NCalc;

namespace TelteRex.ViewModels
{
    // Individual ViewModel for each compressor instance
    public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, TelteRex.Services.ICompressorPopupStateHost
    {
        /// <summary>
        /// Picks the unit from the value kind and `IsMetricUnit`, then formats with the invariant
        /// culture so the decimal point never depends on locale. For example, PressurePsig 72.36 in
        /// imperial mode gives "72.4 PSIG", and Ratio 3 gives "3.00" with no unit.
        /// </summary>
        private string FormatLimitSummaryValue(LimitSummaryValueKind valueKind, double displayValue)
        {
            var unit = valueKind switch
            {
                LimitSummaryValueKind.TemperatureCelsius => IsMetricUnit ? "C" : "F",
                LimitSummaryValueKind.PressurePsig => IsMetricUnit ? "kPag" : "PSIG",
                LimitSummaryValueKind.SuperheatKelvin => IsMetricUnit ? "K" : "R",
                LimitSummaryValueKind.CurrentAmps => "A",
                LimitSummaryValueKind.PowerKilowatts => "kW",
                _ => string.Empty
            };

            // Ratios always show two decimals; every other kind shows at most one, and trailing
            // zeros are dropped, so 80.0 prints as "80".
            var format = valueKind == LimitSummaryValueKind.Ratio ? "0.00" : "0.#";
            var formattedValue = displayValue.ToString(format, CultureInfo.InvariantCulture);
            // Ratio and unknown kinds have an empty unit, so no trailing space is added.
            return string.IsNullOrEmpty(unit) ? formattedValue : $"{formattedValue} {unit}";
        }


        /// <summary>
        /// Returns the width of the near-limit band in the unit the value is shown in. The metric
        /// and imperial pairs cover about the same physical span: a 5 degree Celsius or kelvin
        /// difference equals 9 Fahrenheit or Rankine degrees (factor 1.8), and 5 psi is close to 35
        /// kPa. Unknown kinds get a zero-width band.
        /// </summary>
        private double GetNearLimitBand(LimitSummaryValueKind valueKind)
        {
            return valueKind switch
            {
                LimitSummaryValueKind.TemperatureCelsius => IsMetricUnit ? 5.0 : 9.0,
                LimitSummaryValueKind.PressurePsig => IsMetricUnit ? 35.0 : 5.0,
                LimitSummaryValueKind.SuperheatKelvin => IsMetricUnit ? 3.0 : 5.4,
                LimitSummaryValueKind.Ratio => 0.2,
                LimitSummaryValueKind.CurrentAmps => 10.0,
                LimitSummaryValueKind.PowerKilowatts => 5.0,
                _ => 0.0
            };
        }
        /// <summary>
        /// The header text depends on compressor number, model, type, running state and alarm
        /// state. It goes stale if any of them changes and this is not called.
        /// </summary>
        private void UpdateHeaderText()
        {
            HeaderText = _configurationUiService.BuildHeaderText(CompressorNumber, SelectedModel, CompressorType, IsRunning, HasAlarm);
        }

        /// <summary>
        /// Lift mode, voltage and frequency come from the register cache only in TT mode. In any
        /// other mode the identity is built with Standard lift and null voltage and frequency.
        /// </summary>
        private void RefreshBehaviorIdentity()
        {
            BehaviorIdentity = CompressorBehaviorIdentity.Create(
                CompressorType,
                SelectedModel,
                SelectedRefrigerant.ToString(),
                ResolveLiftMode(),
                ResolveConfiguredVoltage(),
                ResolveFrequencyHz());
        }

        /// <summary>
        /// Stores the resolution before logging, so `ModelProfileResolution` is updated even when
        /// the profile service returns warnings. Warnings are joined with spaces into a single
        /// console line; otherwise the resolved level and profile path are logged.
        /// </summary>
        private void RefreshModelProfile(CompressorBehaviorIdentity identity)
        {
            var resolution = _modelProfileService.Resolve(identity, CompressorNumber);
            ModelProfileResolution = resolution;
            if (resolution.Warnings.Count > 0)
            {
                Console.WriteLine(
                    $"[Compressor {CompressorNumber}] Model profile resolution for {identity.BehaviorKey}: " +
                    string.Join(" ", resolution.Warnings));
            }
            else
            {
                Console.WriteLine(
                    $"[Compressor {CompressorNumber}] Model profile resolved for {identity.BehaviorKey}: " +
                    $"{resolution.Level} ({resolution.ProfilePath})");
            }
        }

        /// <summary>
        /// Outside TT mode the lift configuration register is ignored.
        /// </summary>
        private CompressorLiftMode ResolveLiftMode()
        {
            if (!IsTtMode)
            {
                return CompressorLiftMode.Standard;
            }

            // Low lift is chosen only when the register is cached and holds exactly 1. A missing
            // entry or any other value gives Standard.
            return _registerValues.TryGetValue(TT_REG_LOW_LIFT_CONFIGURATION, out var rawValue) && rawValue == 1
                ? CompressorLiftMode.LowLift
                : CompressorLiftMode.Standard;
        }

        /// <summary>
        /// Outside TT mode the configured voltage is reported as unknown (null).
        /// </summary>
        private double? ResolveConfiguredVoltage()
        {
            if (!IsTtMode)
            {
                return null;
            }

            var voltage = GetRegisterCacheValueOrDefault(TT_REG_CONFIGURED_VOLTAGE);
            // A zero or negative cache value (for example, the register has not been read yet) is
            // treated as not configured and returns null.
            return voltage > 0 ? voltage : null;
        }

        /// <summary>
        /// Same rule as the voltage lookup: non-TT mode, or a frequency that is not positive, gives
        /// null.
        /// </summary>
        private int? ResolveFrequencyHz()
        {
            if (!IsTtMode)
            {
                return null;
            }

            var frequency = GetRegisterCacheValueOrDefault(TT_REG_MAINS_FREQUENCY);
            return frequency > 0 ? frequency : null;
        }

        /// <summary>
        /// Resets all registers that matter for the status / alerts / faults bit panels regardless
        /// of what CompressorType was active before the switch.
        /// </summary>
        private void ResetStatusAlarmFaultStateForTypeSwitch()
        {
            // Saves the flag instead of forcing it back to false, so a caller that had already
            // suppressed callbacks stays suppressed after this method returns.
            var previous = _suppressBitCallbacks;
            _suppressBitCallbacks = true;
            try
            {
                // Drops every recorded bit override and the VtCapacityStatus manual indicator
                // first. Otherwise later calls to `ApplyRegisterBitOverrides` would reapply bits
                // forced under the previous compressor type.
                _bitOverrideRuntimeService.ClearBitOverrides(_bitOverrideRuntimeService.AllRegisterOverrideNames.ToArray());
                _bitOverrideRuntimeService.SetRegisterManualOverrideIndicator("VtCapacityStatus", false);

                // Zeroes the six common fault and alarm registers. While the flag is set, any bit
                // toggle callback raised by these assignments returns early.
                FaultWord1 = 0;
                BearingFaults = 0;
                MotorFaults = 0;
                SensorFaults = 0;
                CcAlarms = 0;
                SensorAlarms = 0;

                // Zeroes the extended fault and warning registers as well, even when switching to
                // TT mode, so no stale extended bits remain.
                VtTFault1 = 0;
                VtTFault2 = 0;
                VtTFault3 = 0;
                VtVfdFault1Low = 0;
                VtVfdFault1High = 0;
                VtVfdFault2Low = 0;
                VtVfdFault2High = 0;
                VtBearingFault = 0;

                VtTWarning1 = 0;
                VtTWarning2 = 0;
                VtTWarning3 = 0;
                VtVfdWarning1Low = 0;
                VtVfdWarning1High = 0;
                VtVfdWarning2Low = 0;
                VtVfdWarning2High = 0;

                VtCapacityStatus = 0;

                // The last automatic status is cleared together with the visible status, because
                // clearing a CompressorStatus override rebuilds the register from
                // `_lastAutoCompressorStatus`.
                _lastAutoCompressorStatus = 0;
                CompressorStatus = 0;
            }
            finally
            {
                // Restored in `finally`, so an exception from a setter cannot leave bit callbacks
                // suppressed for good.
                _suppressBitCallbacks = previous;
            }

            // Runs after the flag is restored, so the card override flags, the active indicators
            // and the alarm state are recalculated from the zeroed registers.
            SyncBitOverrideUiState();
            NotifyActiveIndicatorProperties();
            UpdateAlarmStatus();
        }

        /// <summary>
        /// Keeps the current refrigerant so the configuration service can decide whether it is
        /// still valid for the new mode and model after the list is rebuilt.
        /// </summary>
        private void InitializeRefrigerants()
        {
            var currentRefrigerant = SelectedRefrigerant;

            AvailableRefrigerants.Clear();
            foreach (var refrigerant in _configurationUiService.GetRefrigerants(IsTtMode, SelectedModel))
            {
                AvailableRefrigerants.Add(refrigerant);
            }

            SelectedRefrigerant = _configurationUiService.GetSelectedRefrigerant(IsTtMode, currentRefrigerant, SelectedModel);
            // Raised explicitly so bindings read the selection again against the rebuilt list.
            OnPropertyChanged(nameof(SelectedRefrigerant));
        }

        /// <summary>
        /// Pressures are multiplied by `PSI_TO_KPAG` before the saturation lookup, so
        /// `CalculateSaturatedTemperature` is given kPag. Superheat is the actual temperature minus
        /// the saturated one. For example, an actual 20 with a saturated 5 gives 15, and the result
        /// is negative when the actual temperature is below saturation.
        /// </summary>
        private void InitializeCalculatedValues()
        {
            // Calculate initial saturated conditions and superheat values
            SuctionSatTemperature = CalculateSaturatedTemperature(SuctionPressure * PSI_TO_KPAG);
            SuctionSuperheat = SuctionTemperature - SuctionSatTemperature;

            DischargeSatTemperature = CalculateSaturatedTemperature(DischargePressure * PSI_TO_KPAG);
            DischargeSuperheat = DischargeTemperature - DischargeSatTemperature;
        }

        /// <summary>
        /// Unlike the refrigerant list, the earlier model selection is not kept: after the rebuild
        /// the selection is always reset to the default model for the mode.
        /// </summary>
        private void UpdateModelsList()
        {
            AvailableModels.Clear();
            foreach (var model in _configurationUiService.GetModels(IsTtMode))
            {
                AvailableModels.Add(model);
            }

            // Set default model for the current type.
            SelectedModel = _configurationUiService.GetDefaultModel(IsTtMode);
        }


        /// <summary>
        /// Each register's Update method pushes the register value into its panel and marks bits
        /// that carry an override.
        /// </summary>
        private void UpdateFaultWord1Bits()
        {
            UpdateBitCollection("FaultWord1", FaultWord1Bits, FaultWord1);
        }

        /// <summary>
        /// Toggle handlers give the shared handler a reader and a writer for their own register.
        /// The writer is used only when the fault manager does not handle the bit.
        /// </summary>
        private void OnFaultWord1BitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "FaultWord1",
                currentValueAccessor: () => FaultWord1,
                fallbackSetter: value => FaultWord1 = value);
        }

        /// <summary>
        /// Builds the behavior service's environment + thermal snapshot from the compressor's
        /// current simulation state.
        /// </summary>
        /// <param name="demand">Current demand, passed through unchanged.</param>
        private CompressorSystemData BuildCurrentSystemData(double demand)
        {
            // The hotter of the two windings stands for motor temperature outside TT mode.
            var maxWinding = Math.Max(WindingTemperature1, WindingTemperature2);
            // If neither winding reports a positive value, the inverter temperature is used, so
            // motor temperature is never left at zero or below because winding readings are
            // missing.
            if (maxWinding <= 0) maxWinding = InverterTemperature;

            // In TT mode motor temperature is the inverter temperature directly. Bearing
            // temperature always mirrors cavity temperature, VFD communication is always reported
            // as OK, and starting is detected by an exact match on the state name "STARTING".
            return new CompressorSystemData
            {
                // Pressure and temperature state.
                SuctionPressure = SuctionPressure,
                DischargePressure = DischargePressure,
                SuctionTemperature = SuctionTemperature,
                DischargeTemperature = DischargeTemperature,
                InverterTemperature = InverterTemperature,
                CavityTemperature = CavityTemperature,
                ScrTemperature = ScrTemperature,
                MotorTemperature = IsTtMode ? InverterTemperature : maxWinding,
                BearingTemperature = CavityTemperature,

                // Superheat values.
                SuctionSuperheat = SuctionSuperheat,
                DischargeSuperheat = DischargeSuperheat,

                // Operating state.
                RPM = SpeedFromDemand,
                PowerKW = ActualPower,
                Demand = demand,
                MotorCurrent = ActualCurrent,
                BearingMotorControllerState = GetRegisterCacheValueOrDefault(TT_REG_MOTOR_FAULTS),
                VfdCommOK = true,
                IsStarting = CurrentStateName == "STARTING"
            };
        }

        /// <summary>
        /// Used for the six common registers. Lockout metadata is looked up under the fixed type
        /// "TT" and each entry's own register name. The clear-override callback, however, is bound
        /// to the `registerName` passed in.
        /// </summary>
        private void InitializeTtBitCollection(
            ObservableCollection<FaultBitViewModel> target,
            string registerName,
            Action<FaultBitViewModel> onToggle)
        {
            var definitions = TTAlertCatalog.GetEntries(registerName)
                .Select(entry => CreateBitDefinition("TT", entry.RegisterName, entry.BitNumber, entry.DisplayName))
                .ToArray();

            // Clearing a bit's override from the panel goes through `ClearBitOverride`, which does
            // nothing while callbacks are suppressed.
            _bitPanelService.InitializeCollection(target, definitions, onToggle, onClearOverride: bitVm =>
            {
                ClearBitOverride(registerName, bitVm);
            });
        }

        /// <summary>
        /// Unlike the TT variant, lockout metadata is looked up under the current `CompressorType`,
        /// with the panel key used as the register name.
        /// </summary>
        private void InitializeCatalogBitCollection(
            ObservableCollection<FaultBitViewModel> target,
            string panelKey,
            Action<FaultBitViewModel> onToggle)
        {
            var definitions = CompressorBitPanelCatalog.GetDefinitions(panelKey)
                .Select(def => CreateBitDefinition(CompressorType, panelKey, def.BitNumber, def.Name))
                .ToArray();

            _bitPanelService.InitializeCollection(target, definitions, onToggle, onClearOverride: bitVm =>
            {
                ClearBitOverride(panelKey, bitVm);
            });
        }

        /// <summary>
        /// Initializes the CompressorStatus bit collection with type-correct bit names.
        /// </summary>
        private void InitializeCompressorStatusBitCollection()
        {
            // The bit names depend on TT mode, so after the mode changes the collection must be
            // rebuilt to show the right labels. Its toggles use the direct-override path, not the
            // fault manager.
            var definitions = CompressorBitPanelCatalog.GetCompressorStatusDefinitions(IsTtMode)
                .Select(def => CreateBitDefinition(CompressorType, "CompressorStatus", def.BitNumber, def.Name))
                .ToArray();

            _bitPanelService.InitializeCollection(
                CompressorStatusBits,
                definitions,
                onToggle: OnCompressorStatusBitToggled,
                onClearOverride: bitVm => ClearBitOverride("CompressorStatus", bitVm));
        }

        /// <summary>
        /// A bit with no lockout metadata becomes a plain bit: not lockout related, with an empty
        /// tooltip.
        /// </summary>
        private static CompressorBitDefinition CreateBitDefinition(string compressorType, string registerName, int bitNumber, string name)
        {
            if (!FaultLockoutCatalog.TryGetMetadata(compressorType, registerName, bitNumber, out var metadata))
            {
                return new CompressorBitDefinition(bitNumber, name, IsLockoutRelated: false, IsLockoutFault: false, LockoutDescription: string.Empty);
            }

            // Lockout faults are labelled "Critical lockout" and other lockout-related bits
            // "Lockout trigger". The text reads "Critical lockout: <condition> <reset
            // requirement>" and is passed in as the lockout description.
            var category = metadata.IsLockoutFault
                ? "Critical lockout"
                : "Lockout trigger";
            var tooltip = $"{category}: {metadata.ConditionDescription} {metadata.ResetRequirement}";
            return new CompressorBitDefinition(bitNumber, name, metadata.IsLockoutRelated, metadata.IsLockoutFault, tooltip);
        }

        /// <summary>
        /// Panel bits are set from the register value while callbacks are suppressed. Toggle
        /// handlers return early during that time, so code-driven bit changes are not written back
        /// as user overrides.
        /// </summary>
        private void UpdateBitCollection(string registerName, ObservableCollection<FaultBitViewModel> target, ushort registerValue)
        {
            var previous = _suppressBitCallbacks;
            _suppressBitCallbacks = true;

            try
            {
                _bitPanelService.UpdateCollection(target, registerValue);
                foreach (var bit in target)
                {
                    // The override marker is taken again from the override service after the
                    // values change, so the panel shows which bits are being forced.
                    bit.IsOverridden = _bitOverrideRuntimeService.TryGetBitOverride(registerName, bit.BitNumber, out _);
                }
            }
            finally
            {
                _suppressBitCallbacks = previous;
            }
        }

        /// <summary>
        /// Order matters here. Suppressed calls are ignored, clearing a lockout fault is refused,
        /// and non-fault registers first record the bit as an override. The fault manager is tried
        /// next, with a bitwise fallback. Finally the registers are rebuilt from the fault-manager
        /// snapshot.
        /// </summary>
        private void HandleFaultManagedBitToggle(
            FaultBitViewModel bitVm,
            string registerName,
            Func<ushort> currentValueAccessor,
            Action<ushort> fallbackSetter)
        {
            if (_suppressBitCallbacks)
            {
                return;
            }

            // Critical lockout bits are protected: the user cannot clear them from the popup.
            if (!bitVm.IsActive && bitVm.IsLockoutFault)
            {
                Console.WriteLine($"[Compressor {CompressorNumber}] Critical lockout bit clear blocked from popup: {registerName} bit {bitVm.BitNumber}");
                ApplyFaultManagerRegisterSnapshot();
                return;
            }

            // Registers the override service lists as fault registers are left to the fault
            // manager. Every other register keeps the user's choice as a bit override.
            if (!IsFaultRegister(registerName))
            {
                _bitOverrideRuntimeService.SetBitOverride(registerName, bitVm.BitNumber, bitVm.IsActive);
                SyncBitOverrideUiState();
                RefreshBitOverrideVisuals(registerName);
            }

            // If the fault manager does not take the toggle, the bit is set or cleared directly.
            // For example, 0x0005 with bit 1 set gives 0x0007, and 0x0005 with bit 2 cleared gives
            // 0x0001.
            if (!_bitPanelService.ApplyFaultManagerToggle(_faultManager, registerName, bitVm))
            {
                var updatedValue = bitVm.IsActive
                    ? (ushort)(currentValueAccessor() | (1 << bitVm.BitNumber))
                    : (ushort)(currentValueAccessor() & ~(1 << bitVm.BitNumber));

                // The result still goes through overrides and injection bits before it is stored,
                // so forced bits win over the toggle.
                fallbackSetter(ApplyRegisterBitOverrides(registerName, updatedValue));
            }

            // Runs whether or not the fault manager handled the toggle. When there is no fault
            // manager it returns at once, and the fallback value stays in place.
            ApplyFaultManagerRegisterSnapshot();
        }

        private bool IsFaultRegister(string registerName)
        {
            // Matching ignores case, unlike the case-sensitive lookup in `GetBitCollection`.
            return _bitOverrideRuntimeService.FaultOverrideRegisters.Any(name =>
                string.Equals(name, registerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Always records the bit as an override on CompressorStatus, whatever register the panel
        /// belongs to. The bit stays forced until its override is cleared.
        /// </summary>
        private void HandleDirectBitToggle(FaultBitViewModel bitVm, Func<ushort> currentValueAccessor, Action<ushort> setter)
        {
            if (_suppressBitCallbacks)
            {
                return;
            }

            _bitOverrideRuntimeService.SetBitOverride("CompressorStatus", bitVm.BitNumber, bitVm.IsActive);
            SyncBitOverrideUiState();
            RefreshBitOverrideVisuals("CompressorStatus");

            // Reapplies all CompressorStatus overrides and injection bits to the current value, so
            // the toggled bit takes effect at once.
            setter(ApplyRegisterBitOverrides("CompressorStatus", currentValueAccessor()));
        }

        private void ClearBitOverride(string registerName, FaultBitViewModel bitVm)
        {
            if (_suppressBitCallbacks)
            {
                return;
            }

            // If no override was recorded for this bit, nothing changes and the UI is left alone.
            if (!_bitOverrideRuntimeService.ClearBitOverride(registerName, bitVm.BitNumber))
            {
                return;
            }

            SyncBitOverrideUiState();
            RefreshBitOverrideVisuals(registerName);

            // CompressorStatus is rebuilt from the last automatic value plus the overrides that
            // remain. Other registers are recomposed from the fault manager.
            if (string.Equals(registerName, "CompressorStatus", StringComparison.OrdinalIgnoreCase))
            {
                CompressorStatus = ApplyRegisterBitOverrides("CompressorStatus", _lastAutoCompressorStatus);
            }
            else
            {
                ApplyFaultManagerRegisterSnapshot();
            }
        }

        /// <summary>
        /// Only the override markers are refreshed; bit values are left unchanged. Names not mapped
        /// in `GetBitCollection` are ignored.
        /// </summary>
        private void RefreshBitOverrideVisuals(string registerName)
        {
            var collection = GetBitCollection(registerName);
            if (collection == null)
            {
                return;
            }

            // Suppressed in case setting `IsOverridden` raises toggle callbacks; the earlier flag
            // value is restored afterwards.
            var previous = _suppressBitCallbacks;
            _suppressBitCallbacks = true;

            try
            {
                foreach (var bit in collection)
                {
                    bit.IsOverridden = _bitOverrideRuntimeService.TryGetBitOverride(registerName, bit.BitNumber, out _);
                }
            }
            finally
            {
                _suppressBitCallbacks = previous;
            }
        }

        /// <summary>
        /// The keys must match the register name strings used by the callers exactly, including the
        /// mixed forms such as "VTWarning1" and "VFDWarning1Low". This switch is case-sensitive,
        /// and an unknown name gives null.
        /// </summary>
        private ObservableCollection<FaultBitViewModel>? GetBitCollection(string registerName) => registerName switch
        {
            "FaultWord1" => FaultWord1Bits,
            "BearingFaults" => BearingFaultsBits,
            "MotorFaults" => MotorFaultsBits,
            "SensorFaults" => SensorFaultsBits,
            "CCAlarms" => CcAlarmsBits,
            "SensorAlarms" => SensorAlarmsBits,
            "CompressorStatus" => CompressorStatusBits,
            "VtTFault1" => VtTFault1Bits,
            "VtTFault2" => VtTFault2Bits,
            "VtTFault3" => VtTFault3Bits,
            "VTWarning1" => VtTWarning1Bits,
            "VTWarning2" => VtTWarning2Bits,
            "VTWarning3" => VtTWarning3Bits,
            "VtVfdFault1Low" => VtVfdFault1LowBits,
            "VtVfdFault1High" => VtVfdFault1HighBits,
            "VtVfdFault2Low" => VtVfdFault2LowBits,
            "VtVfdFault2High" => VtVfdFault2HighBits,
            "VFDWarning1Low" => VtVfdWarning1LowBits,
            "VFDWarning1High" => VtVfdWarning1HighBits,
            "VFDWarning2Low" => VtVfdWarning2LowBits,
            "VFDWarning2High" => VtVfdWarning2HighBits,
            "VtBearingFault" => VtBearingFaultBits,
            _ => null
        };

        /// <summary>
        /// Every change to the override service is followed by a UI sync, so the card flags stay
        /// current.
        /// </summary>
        private void ClearBitOverrides(params string[] registerNames)
        {
            _bitOverrideRuntimeService.ClearBitOverrides(registerNames);
            SyncBitOverrideUiState();
        }

        private void SetRegisterManualOverrideIndicator(string registerName, bool value)
        {
            _bitOverrideRuntimeService.SetRegisterManualOverrideIndicator(registerName, value);
            SyncBitOverrideUiState();
        }

        /// <summary>
        /// Copies the three card-level override flags from the service and raises a change for the
        /// indicator map, which has no setter here.
        /// </summary>
        private void SyncBitOverrideUiState()
        {
            IsStatusesCardOverride = _bitOverrideRuntimeService.IsStatusesCardOverride;
            IsAlarmsCardOverride = _bitOverrideRuntimeService.IsAlarmsCardOverride;
            IsFaultsCardOverride = _bitOverrideRuntimeService.IsFaultsCardOverride;
            OnPropertyChanged(nameof(RegisterManualOverrideIndicators));
        }

        /// <summary>
        /// Recorded overrides are applied first, then the injection bit, so the injection step has
        /// the last word on the register value.
        /// </summary>
        private ushort ApplyRegisterBitOverrides(string registerName, ushort registerValue)
        {
            var updatedValue = _bitOverrideRuntimeService.ApplyRegisterBitOverrides(registerName, registerValue);

            // Apply injection bits
            updatedValue = ApplyInjectionBit(registerName, updatedValue);

            return updatedValue;
        }

        private bool IsRegisterManuallyOverridden(string registerName)
        {
            return _bitOverrideRuntimeService.IsRegisterManuallyOverridden(registerName);
        }

        /// <summary>
        /// Without a fault manager nothing is recomposed, and the registers keep their current
        /// values.
        /// </summary>
        private void ApplyFaultManagerRegisterSnapshot()
        {
            if (_faultManager == null)
            {
                return;
            }

            // TT mode composes only the six common registers. The other mode also composes the
            // extended fault and warning registers, each passed through the overrides recorded
            // under its own register name string.
            if (IsTtMode)
            {
                var snapshot = _faultRegisterCompositionService.ComposeTt(_faultManager);
                FaultWord1 = ApplyRegisterBitOverrides("FaultWord1", snapshot.FaultWord1);
                BearingFaults = ApplyRegisterBitOverrides("BearingFaults", snapshot.BearingFaults);
                MotorFaults = ApplyRegisterBitOverrides("MotorFaults", snapshot.MotorFaults);
                SensorFaults = ApplyRegisterBitOverrides("SensorFaults", snapshot.SensorFaults);
                CcAlarms = ApplyRegisterBitOverrides("CCAlarms", snapshot.CcAlarms);
                SensorAlarms = ApplyRegisterBitOverrides("SensorAlarms", snapshot.SensorAlarms);
            }
            else
            {
                var snapshot = _faultRegisterCompositionService.ComposeVt(_faultManager);
                FaultWord1 = ApplyRegisterBitOverrides("FaultWord1", snapshot.Common.FaultWord1);
                BearingFaults = ApplyRegisterBitOverrides("BearingFaults", snapshot.Common.BearingFaults);
                MotorFaults = ApplyRegisterBitOverrides("MotorFaults", snapshot.Common.MotorFaults);
                SensorFaults = ApplyRegisterBitOverrides("SensorFaults", snapshot.Common.SensorFaults);
                CcAlarms = ApplyRegisterBitOverrides("CCAlarms", snapshot.Common.CcAlarms);
                SensorAlarms = ApplyRegisterBitOverrides("SensorAlarms", snapshot.Common.SensorAlarms);

                VtTFault1 = ApplyRegisterBitOverrides("VtTFault1", snapshot.ExtendedFaults.VtTFault1);
                VtTFault2 = ApplyRegisterBitOverrides("VtTFault2", snapshot.ExtendedFaults.VtTFault2);
                VtTFault3 = ApplyRegisterBitOverrides("VtTFault3", snapshot.ExtendedFaults.VtTFault3);
                VtVfdFault1Low = ApplyRegisterBitOverrides("VtVfdFault1Low", snapshot.ExtendedFaults.VtVfdFault1Low);
                VtVfdFault1High = ApplyRegisterBitOverrides("VtVfdFault1High", snapshot.ExtendedFaults.VtVfdFault1High);
                VtVfdFault2Low = ApplyRegisterBitOverrides("VtVfdFault2Low", snapshot.ExtendedFaults.VtVfdFault2Low);
                VtVfdFault2High = ApplyRegisterBitOverrides("VtVfdFault2High", snapshot.ExtendedFaults.VtVfdFault2High);
                VtBearingFault = ApplyRegisterBitOverrides("VtBearingFault", snapshot.ExtendedFaults.VtBearingFault);

                // The warning registers are stored under "VTWarning" and "VFDWarning" names, which
                // differ from the property names. Those are the same strings the panels and
                // `GetBitCollection` use.
                VtTWarning1 = ApplyRegisterBitOverrides("VTWarning1", snapshot.ExtendedWarnings.VtTWarning1);
                VtTWarning2 = ApplyRegisterBitOverrides("VTWarning2", snapshot.ExtendedWarnings.VtTWarning2);
                VtTWarning3 = ApplyRegisterBitOverrides("VTWarning3", snapshot.ExtendedWarnings.VtTWarning3);
                VtVfdWarning1Low = ApplyRegisterBitOverrides("VFDWarning1Low", snapshot.ExtendedWarnings.VtVfdWarning1Low);
                VtVfdWarning1High = ApplyRegisterBitOverrides("VFDWarning1High", snapshot.ExtendedWarnings.VtVfdWarning1High);
                VtVfdWarning2Low = ApplyRegisterBitOverrides("VFDWarning2Low", snapshot.ExtendedWarnings.VtVfdWarning2Low);
                VtVfdWarning2High = ApplyRegisterBitOverrides("VFDWarning2High", snapshot.ExtendedWarnings.VtVfdWarning2High);
            }

            // Notified once, after every register has been written.
            NotifyFaultStateProperties();
        }

        /// <summary>
        /// The six common panels are built from the TT alert catalog through
        /// `InitializeTtBitCollection`.
        /// </summary>
        private void InitializeFaultWord1Bits()
        {
            InitializeTtBitCollection(
                FaultWord1Bits,
                "FaultWord1",
                OnFaultWord1BitToggled);

        }

        private void UpdateBearingFaultsBits()
        {
            UpdateBitCollection("BearingFaults", BearingFaultsBits, BearingFaults);
        }

        private void OnBearingFaultBitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "BearingFaults",
                currentValueAccessor: () => BearingFaults,
                fallbackSetter: value => BearingFaults = value);
        }

        private void InitializeBearingFaultsBits()
        {
            InitializeTtBitCollection(
                BearingFaultsBits,
                "BearingFaults",
                OnBearingFaultBitToggled);

        }

        private void UpdateMotorFaultsBits()
        {
            UpdateBitCollection("MotorFaults", MotorFaultsBits, MotorFaults);
        }

        private void OnMotorFaultBitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "MotorFaults",
                currentValueAccessor: () => MotorFaults,
                fallbackSetter: value => MotorFaults = value);
        }

        private void InitializeMotorFaultsBits()
        {
            InitializeTtBitCollection(
                MotorFaultsBits,
                "MotorFaults",
                OnMotorFaultBitToggled);

        }

        private void UpdateSensorFaultsBits()
        {
            UpdateBitCollection("SensorFaults", SensorFaultsBits, SensorFaults);
        }

        private void OnSensorFaultBitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "SensorFaults",
                currentValueAccessor: () => SensorFaults,
                fallbackSetter: value => SensorFaults = value);
        }

        private void InitializeSensorFaultsBits()
        {
            InitializeTtBitCollection(
                SensorFaultsBits,
                "SensorFaults",
                OnSensorFaultBitToggled);

        }

        private void UpdateCcAlarmsBits()
        {
            UpdateBitCollection("CCAlarms", CcAlarmsBits, CcAlarms);
        }

        private void OnCcAlarmBitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "CCAlarms",
                currentValueAccessor: () => CcAlarms,
                fallbackSetter: value => CcAlarms = value);
        }

        private void InitializeCcAlarmsBits()
        {
            InitializeTtBitCollection(
                CcAlarmsBits,
                "CCAlarms",
                OnCcAlarmBitToggled);

        }

        private void UpdateSensorAlarmsBits()
        {
            UpdateBitCollection("SensorAlarms", SensorAlarmsBits, SensorAlarms);
        }

        private void OnSensorAlarmBitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "SensorAlarms",
                currentValueAccessor: () => SensorAlarms,
                fallbackSetter: value => SensorAlarms = value);
        }

        private void InitializeSensorAlarmsBits()
        {
            InitializeTtBitCollection(
                SensorAlarmsBits,
                "SensorAlarms",
                OnSensorAlarmBitToggled);

        }

        /// <summary>
        /// Refreshes the CompressorStatus panel from the register. Its toggles go through
        /// `HandleDirectBitToggle`, not the fault manager.
        /// </summary>
        private void UpdateCompressorStatusBits()
        {
            UpdateBitCollection("CompressorStatus", CompressorStatusBits, CompressorStatus);
        }

        private void OnCompressorStatusBitToggled(FaultBitViewModel bitVm)
        {
            HandleDirectBitToggle(bitVm, () => CompressorStatus, value => CompressorStatus = value);
        }

        private void InitializeCompressorStatusBits()
        {
            InitializeCompressorStatusBitCollection();
        }

        /// <summary>
        /// The extended fault and warning panels are built from `CompressorBitPanelCatalog`, with
        /// lockout metadata looked up under the current compressor type.
        /// </summary>
        private void InitializeVtTFault1Bits()
        {
            InitializeCatalogBitCollection(VtTFault1Bits, "VtTFault1", OnVtTFault1BitToggled);
        }

        private void UpdateVtTFault1Bits()
        {
            UpdateBitCollection("VtTFault1", VtTFault1Bits, VtTFault1);
        }

        private void OnVtTFault1BitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "VtTFault1",
                currentValueAccessor: () => VtTFault1,
                fallbackSetter: value => VtTFault1 = value);
        }

        private void InitializeVtTFault2Bits()
        {
            InitializeCatalogBitCollection(VtTFault2Bits, "VtTFault2", OnVtTFault2BitToggled);
        }

        private void UpdateVtTFault2Bits()
        {
            UpdateBitCollection("VtTFault2", VtTFault2Bits, VtTFault2);
        }

        private void OnVtTFault2BitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "VtTFault2",
                currentValueAccessor: () => VtTFault2,
                fallbackSetter: value => VtTFault2 = value);
        }

        private void InitializeVtTFault3Bits()
        {
            InitializeCatalogBitCollection(VtTFault3Bits, "VtTFault3", OnVtTFault3BitToggled);
        }

        private void UpdateVtTFault3Bits()
        {
            UpdateBitCollection("VtTFault3", VtTFault3Bits, VtTFault3);
        }

        private void OnVtTFault3BitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "VtTFault3",
                currentValueAccessor: () => VtTFault3,
                fallbackSetter: value => VtTFault3 = value);
        }

        /// <summary>
        /// The warning panels use the "VTWarning" register names, so overrides and marker refreshes
        /// find the same keys the snapshot writes.
        /// </summary>
        private void InitializeVtTWarning1Bits()
        {
            InitializeCatalogBitCollection(VtTWarning1Bits, "VTWarning1", OnVtTWarning1BitToggled);
        }

        private void UpdateVtTWarning1Bits()
        {
            UpdateBitCollection("VTWarning1", VtTWarning1Bits, VtTWarning1);
        }

        private void OnVtTWarning1BitToggled(FaultBitViewModel bitVm)
        {
            HandleFaultManagedBitToggle(
                bitVm,
                "VTWarning1",
                currentValueAccessor: () => VtTWarning1,
                fallbackSetter: value => VtTWarning1 = value);
        }

        private void InitializeVtTWarning2Bits()
        {
            InitializeCatalogBitCollection(VtTWarning2Bits, "VTWarning2", OnVtTWarning2BitToggled);
        }

        private void UpdateVtTWarning2Bits()
        {
            UpdateBitCollection("VTWarning2", VtTWarning2Bits, VtTWarning2);
        }
    }
}
