/*
 * Keeps the compressor view model and its protocol registers in step, in both directions. Decoded
 * protocol reads are applied to view-model properties, except for properties the user has
 * overridden or that are still decaying back to auto. Going the other way, the current properties
 * are packed into a TT or VT snapshot and handed to the runtime orchestration service for register
 * publishing. The same part holds the speed-percent conversions, demand feedback and auto-status
 * computation, the interlock stop edge, and the controlled-assist shutdown countdown, which share
 * `_lastInterlockClosed`, `_lastAutoCompressorStatus` and the `_isControlledAssistShutdown*`
 * fields across calls. It also resolves the behavior table for the instance.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
    {
        /// <summary>
        /// Applies each property update in list order and ignores any name the switch does not
        /// list. The stepper-target and staging-motion steps run after the loop, once override
        /// detection is enabled again.
        /// </summary>
        private void ApplyProtocolReadResult(CompressorProtocolReadResult result)
        {
            // Raised only for the loop. The finally clears it even if a cast such as
            // `(bool)update.Value` throws; in that case any updates after the failing one are not
            // applied.
            _suppressOverrideDetection = true;
            try
            {
                // Each update pairs a property name with a boxed value. The cases below convert or
                // cast that value to the property's type.
                foreach (var update in result.PropertyUpdates)
                {
                    // A read never overwrites a value the user is holding, or one that an
                    // auto-return timer is still ramping back.
                    if (IsManualOverrideActiveForProperty(update.PropertyName) || IsAutoReturnTransitionActiveForProperty(update.PropertyName))
                        continue;

                    switch (update.PropertyName)
                    {
                        case "AccessLevel":
                            // Direct unboxing cast, so the boxed value must already be this enum
                            // or its underlying integer type. SetAccessLevel skips the assignment
                            // when the level is unchanged.
                            SetAccessLevel((TelteRex.Models.CompressorAccessLevel)update.Value);
                            break;
                        case "Demand":
                            var serialDemand = Convert.ToDouble(update.Value);
                            // A 0.01 dead-band stops tiny serial jitter from retriggering.
                            // Example: with Demand at 50.0, a read of 50.005 is dropped, while
                            // 50.02 is applied.
                            if (Math.Abs(Demand - serialDemand) > 0.01)
                            {
                                Demand = serialDemand;
                                // Only TT firmware whose numeric CC version is below 4 reports
                                // demand writes to the legacy fault-reset service, together with
                                // the current fault state and a UTC timestamp.
                                if (IsTtMode && IsTtLegacyFaultResetFirmware())
                                {
                                    _ttLegacyFaultResetRuntimeService.ObserveDemandWrite(
                                        serialDemand,
                                        _faultManager?.HasAnyActiveFault() == true,
                                        CompressorNumber,
                                        DateTime.UtcNow);
                                }
                            }
                            break;
                        case "Interlock":
                            Interlock = (bool)update.Value;
                            break;
                        case "ShutdownSpeed":
                            ApplyProtocolDoubleUpdate(value => ShutdownSpeed = value, update.Value);
                            break;
                        case "ShutdownTimerSetting":
                            ApplyProtocolIntUpdate(value => ShutdownTimerSetting = value, update.Value);
                            break;
                        case "ControlledAssistShutdownOnInterlockOpen":
                            ControlledAssistShutdownOnInterlockOpen = (bool)update.Value;
                            break;
                        case "StagingTarget":
                            var serialTarget = Convert.ToDouble(update.Value);
                            // The staging target is remembered under the "Stepper1Target" key, so
                            // staging and stepper 1 share one auto point. The explicit-enable flag
                            // is true only when the target is above EnabledCardPercentThreshold.
                            RememberAutoPointValue("Stepper1Target", serialTarget);
                            HasExplicitStepper1EnableTarget = serialTarget > EnabledCardPercentThreshold;
                            StagingTarget = serialTarget;
                            break;
                        case "StagingMaxSteps":
                            ApplyProtocolDoubleUpdate(value => StagingMaxSteps = value, update.Value);
                            break;
                        case "StagingOpenSpeed":
                            ApplyProtocolIntUpdate(value => StagingOpenSpeed = value, update.Value);
                            break;
                        case "StagingCloseSpeed":
                            ApplyProtocolIntUpdate(value => StagingCloseSpeed = value, update.Value);
                            break;
                        case "SelectedRefrigerant":
                            SelectedRefrigerant = (RefrigerantProperties.RefrigerantType)update.Value;
                            break;
                        case "SelectedCcVersion":
                            // A version not yet in the list is added before it is selected, so the
                            // selection always matches an entry in AvailableCcVersions.
                            var serialCcVersion = Convert.ToString(update.Value) ?? DefaultCcVersion;
                            if (!AvailableCcVersions.Contains(serialCcVersion)) AvailableCcVersions.Add(serialCcVersion);
                            SelectedCcVersion = serialCcVersion;
                            break;
                        case "SelectedVtFwVersion":
                            // A null firmware value falls back to DefaultVtFwVersion. An unknown version is
                            // appended so the selection stays valid.
                            var serialVtFwVersion = Convert.ToString(update.Value) ?? DefaultVtFwVersion;
                            if (!AvailableVtFwVersions.Contains(serialVtFwVersion)) AvailableVtFwVersions.Add(serialVtFwVersion);
                            SelectedVtFwVersion = serialVtFwVersion;
                            break;
                        case "VtWritePrivilege":
                            // Raw values are folded into 0, 1 or 2 before they are stored. For
                            // example, -3 becomes 0, 1 stays 1 and 7 becomes 2.
                            ApplyProtocolIntUpdate(value => VtWritePrivilege = NormalizeVtConnectionSource(value), update.Value);
                            break;
                        case "VtConnectedTo":
                            ApplyProtocolIntUpdate(value => VtConnectedTo = NormalizeVtConnectionSource(value), update.Value);
                            break;
                        case "IfvPosition":
                            ApplyProtocolDoubleUpdate(value => IfvPosition = value, update.Value);
                            break;
                        case "IgvPosition":
                            ApplyProtocolDoubleUpdate(value => IgvPosition = value, update.Value);
                            break;
                        case "SuctionPressure":
                            ApplyProtocolDoubleUpdate(value => SuctionPressure = value, update.Value);
                            break;
                        case "DischargePressure":
                            ApplyProtocolDoubleUpdate(value => DischargePressure = value, update.Value);
                            break;
                        case "SuctionTemperature":
                            // Temperature and superheat are linked, so an override on either one
                            // blocks the serial value for both.
                            if (IsSuctionThermalPairOverrideActive())
                                break;
                            ApplyProtocolDoubleUpdate(value => SuctionTemperature = value, update.Value);
                            break;
                        case "DischargeTemperature":
                            if (IsDischargeThermalPairOverrideActive())
                                break;
                            ApplyProtocolDoubleUpdate(value => DischargeTemperature = value, update.Value);
                            break;
                        case "ActualCurrent":
                            ApplyProtocolDoubleUpdate(value => ActualCurrent = value, update.Value);
                            break;
                        case "ActualPower":
                            ApplyProtocolDoubleUpdate(value => ActualPower = value, update.Value);
                            break;
                        case "RequestedPower":
                            ApplyProtocolDoubleUpdate(value => RequestedPower = value, update.Value);
                            break;
                        case "MainsVoltage":
                            ApplyProtocolDoubleUpdate(value => MainsVoltage = value, update.Value);
                            break;
                        case "ScrTemperature":
                            ApplyProtocolDoubleUpdate(value => ScrTemperature = value, update.Value);
                            break;
                        case "InverterTemperature":
                            ApplyProtocolDoubleUpdate(value => InverterTemperature = value, update.Value);
                            break;
                        case "AnalogOutputMode":
                            ApplyProtocolDoubleUpdate(value => AnalogOutputMode = value, update.Value);
                            break;
                        case "AnalogOutputRaw":
                            ApplyProtocolDoubleUpdate(value => AnalogOutputRaw = value, update.Value);
                            break;
                        case "CavityTemperature":
                            ApplyProtocolDoubleUpdate(value => CavityTemperature = value, update.Value);
                            break;
                        case "LiqTemperature":
                            ApplyProtocolDoubleUpdate(value => LiqTemperature = value, update.Value);
                            break;
                        case "SparePressure":
                            ApplyProtocolDoubleUpdate(value => SparePressure = value, update.Value);
                            break;
                        case "SpareTemperature":
                            ApplyProtocolDoubleUpdate(value => SpareTemperature = value, update.Value);
                            break;
                        case "EntryTemperature":
                            ApplyProtocolDoubleUpdate(value => EntryTemperature = value, update.Value);
                            break;
                        case "LeaveTemperature":
                            ApplyProtocolDoubleUpdate(value => LeaveTemperature = value, update.Value);
                            break;
                        case "CoolingSolenoids":
                            ApplyProtocolIntUpdate(value => CoolingSolenoids = value, update.Value);
                            break;
                        case "SuctionSatTemperature":
                            ApplyProtocolDoubleUpdate(value => SuctionSatTemperature = value, update.Value);
                            break;
                        case "DischargeSatTemperature":
                            ApplyProtocolDoubleUpdate(value => DischargeSatTemperature = value, update.Value);
                            break;
                        case "SuctionSuperheat":
                            // Same linked-pair rule as SuctionTemperature: an override on either
                            // suction temperature or superheat leaves the superheat untouched.
                            if (IsSuctionThermalPairOverrideActive())
                                break;
                            ApplyProtocolDoubleUpdate(value => SuctionSuperheat = value, update.Value);
                            break;
                        case "DischargeSuperheat":
                            // The braceless if guards only the next statement. The serial
                            // superheat is applied only when neither discharge temperature nor
                            // discharge superheat is overridden.
                            if (!IsDischargeThermalPairOverrideActive())
                            ApplyProtocolDoubleUpdate(value => DischargeSuperheat = value, update.Value);
                            break;
                    }
                }
            }
            finally
            {
                _suppressOverrideDetection = false;
            }

            // The stepper 1 target is taken only when the result both flags a change and carries a
            // TT value. The start time and start position are captured so the motion emulation can
            // move from where the stepper is now, and both the target and control values raise
            // change notifications.
            if (result.NotifyStepper1TargetChanged)
            {
                if (result.TtStepper1Target.HasValue)
                {
                    _stepper1Target = result.TtStepper1Target.Value;
                    _stepper1StartTime = DateTime.Now;
                    _stepper1StartPosition = Stepper1; // Track starting position for multi-step emulation
                    RememberAutoPointValue("Stepper1Target", _stepper1Target);
                    HasExplicitStepper1EnableTarget = _stepper1Target > EnabledCardPercentThreshold;
                    OnPropertyChanged(nameof(Stepper1TargetValue));
                    OnPropertyChanged(nameof(Stepper1ControlValue));
                }
            }

            // Same as stepper 1, except that stepper 2 has no explicit-enable flag to update.
            if (result.NotifyStepper2TargetChanged)
            {
                if (result.TtStepper2Target.HasValue)
                {
                    _stepper2Target = result.TtStepper2Target.Value;
                    _stepper2StartTime = DateTime.Now;
                    _stepper2StartPosition = Stepper2;
                    RememberAutoPointValue("Stepper2Target", _stepper2Target);
                    OnPropertyChanged(nameof(Stepper2TargetValue));
                    OnPropertyChanged(nameof(Stepper2ControlValue));
                }
            }

            // The motion state returned by the staging service replaces any motion already in
            // progress, starting from the current StagingPosition.
            if (result.BeginVtStagingMotion)
            {
                _vtStagingMotionState = _vtStagingRuntimeService.BeginMotion(StagingPosition);
            }
        }

        /// <summary>
        /// Maps protocol property names, including aliases such as "IGV", "MainVoltage" and
        /// "ActualPowerKW", to their override flags. Any name not listed, such as
        /// "SuctionSatTemperature", counts as not overridden.
        /// </summary>
        private bool IsManualOverrideActiveForProperty(string propertyName)
        {
            return propertyName switch
            {
                "SpeedFromDemand" or "ActualSpeedRPM" => IsSpeedOverride,
                "IgvPosition" or "IfvPosition" or "IGV" or "IFV" => IsVanePositionOverride,
                "StagingPosition" or "Stepper1Target" or "Stepper1" or "StagingTarget" => IsStepper1Override,
                "Stepper2Target" or "Stepper2" => IsStepper2Override,
                "SuctionPressure" => IsSuctionPressureOverride,
                "DischargePressure" => IsDischargePressureOverride,
                "SuctionTemperature" => IsSuctionTemperatureOverride,
                "DischargeTemperature" => IsDischargeTemperatureOverride,
                "ActualCurrent" => IsMotorCurrentOverride,
                "ActualPower" or "ActualPowerKW" => IsActualPowerOverride,
                "RequestedPower" => IsRequestedPowerOverride,
                "MainVoltage" or "MainsVoltage" => IsMainsVoltageOverride,
                "InverterTemperature" => IsInverterTemperatureOverride,
                "CavityTemperature" => IsCavityTemperatureOverride,
                "LiqTemperature" => IsLiqTemperatureOverride,
                "SparePressure" => IsSparePressureOverride,
                "SpareTemperature" => IsSpareTemperatureOverride,
                "EntryTemperature" => IsEntryTemperatureOverride,
                "LeaveTemperature" => IsLeaveTemperatureOverride,
                "CoolingSolenoids" => IsCoolingSolenoidsOverride,
                "SuctionSuperheat" => IsSuctionSuperheatOverride,
                "DischargeSuperheat" => IsDischargeSuperheatOverride,
                _ => false
            };
        }

        /// <summary>
        /// True when either half of the linked suction pair is overridden. This is used to keep
        /// serial reads from writing either value.
        /// </summary>
        private bool IsSuctionThermalPairOverrideActive() =>
            IsSuctionTemperatureOverride || IsSuctionSuperheatOverride;

        /// <summary>
        /// Discharge counterpart of the suction pair check, used by the DischargeTemperature and
        /// DischargeSuperheat cases.
        /// </summary>
        private bool IsDischargeThermalPairOverrideActive() =>
            IsDischargeTemperatureOverride || IsDischargeSuperheatOverride;

        /// <summary>
        /// Check if a property is currently in auto-return (decay) transition.
        /// During transition, protocol reads should not write this property back.
        /// </summary>
        private bool IsAutoReturnTransitionActiveForProperty(string propertyName)
        {
            // Direct timer tracking (most reliable)
            if (_autoReturnTimers.ContainsKey(propertyName))
                return true;

            // Related property tracking (for linked temperature/superheat pairs)
            return propertyName switch
            {
                "SuctionTemperature" or "SuctionSuperheat" or "SuctionSatTemperature" =>
                    _autoReturnTimers.ContainsKey("SuctionTemperature") ||
                    _autoReturnTimers.ContainsKey("SuctionSuperheat"),
                "DischargeTemperature" or "DischargeSuperheat" or "DischargeSatTemperature" =>
                    _autoReturnTimers.ContainsKey("DischargeTemperature") ||
                    _autoReturnTimers.ContainsKey("DischargeSuperheat"),
                _ => false
            };
        }

        private void ApplyProtocolDoubleUpdate(Action<double> setter, object value)
        {
            setter(Convert.ToDouble(value));
        }

        /// <summary>
        /// When given a double, Convert.ToInt32 rounds to the nearest even integer: 2.5 becomes 2
        /// and 3.5 becomes 4.
        /// </summary>
        private void ApplyProtocolIntUpdate(Action<int> setter, object value)
        {
            setter(Convert.ToInt32(value));
        }

        /// <summary>
        /// Hands the register map, the publish services and a fresh snapshot to the orchestration
        /// service. It then takes back the last-written stepper values and the stepper 1 display
        /// value that the publish produced.
        /// </summary>
        private void UpdateRegistersFromProperties()
        {
            var result = _runtimeOrchestrationService.PublishRegisters(
                IsTtMode,
                _registerValues,
                _protocolPublishServices,
                CreateProtocolPublishSnapshot());

            if (result.Stepper1LastWrittenValue.HasValue)
                _stepper1LastWrittenValue = result.Stepper1LastWrittenValue.Value;
            if (result.Stepper2LastWrittenValue.HasValue)
                _stepper2LastWrittenValue = result.Stepper2LastWrittenValue.Value;
            // Stepper1 is reassigned only when it differs by more than 0.001, so identical values
            // raise no change notification.
            if (result.Stepper1DisplayValue.HasValue && Math.Abs(Stepper1 - result.Stepper1DisplayValue.Value) > 0.001)
                Stepper1 = result.Stepper1DisplayValue.Value;
        }

        /// <summary>
        /// The snapshot carries exactly one payload: VT data when not in TT mode, TT data
        /// otherwise, with the other slot null. The caller name is included to identify the source.
        /// </summary>
        private CompressorProtocolPublishSnapshot CreateProtocolPublishSnapshot()
        {
            if (!IsTtMode)
            {
                return new CompressorProtocolPublishSnapshot(
                    RuntimePointSource.ActiveSimulationModeOutput,
                    nameof(UpdateRegistersFromProperties),
                    null,
                    CreateVtProtocolPublishData());
            }

            var ttData = CreateTtProtocolPublishData();

            return new CompressorProtocolPublishSnapshot(
                RuntimePointSource.ActiveSimulationModeOutput,
                nameof(UpdateRegistersFromProperties),
                ttData,
                null);
        }

        /// <summary>
        /// The refrigerant register stays null when the model and refrigerant pair has no entry in
        /// the map. The CC version string is split into numeric, major and minor parts for
        /// publishing.
        /// </summary>
        private TtCompressorProtocolPublishData CreateTtProtocolPublishData()
        {
            ushort? refrigerantRegisterValue = null;
            if (TtModelRefrigerantRegisterMap.TryGetValue(SelectedModel, SelectedRefrigerant, out var resolvedRefrigerantRegisterValue))
            {
                refrigerantRegisterValue = resolvedRefrigerantRegisterValue;
            }

            var (ccVersionNumeric, ccMajor, ccMinor) = ParseCcVersion(SelectedCcVersion);
            return new TtCompressorProtocolPublishData(
                SpeedFromDemand,
                Interlock,
                DemandFeedback,
                Stepper1,
                Stepper2,
                ControlMode,
                SystemState,
                ChokeSpeed,
                SurgeSpeed,
                IgvPosition,
                ShutdownSpeed,
                ShutdownTimerSetting,
                ShutdownTimerSettingMaxValue,
                ShutdownTimeRemaining,
                ControlledAssistShutdownOnInterlockOpen,
                AccessLevel,
                SuctionPressure,
                SuctionTemperature,
                SuctionSatTemperature,
                SuctionSuperheat,
                DischargePressure,
                ActualCurrent,
                ScrTemperature,
                DischargeTemperature,
                DischargeSatTemperature,
                MainsVoltage,
                InverterTemperature,
                ActualPower,
                RequestedPower,
                CavityTemperature,
                CoolingSolenoids,
                LiqTemperature,
                SparePressure,
                SpareTemperature,
                EntryTemperature,
                LeaveTemperature,
                new TtFaultRegisterSnapshot(
                    FaultWord1,
                    BearingFaults,
                    MotorFaults,
                    SensorFaults,
                    CcAlarms,
                    SensorAlarms),
                CompressorStatus,
                refrigerantRegisterValue,
                ccVersionNumeric,
                ccMajor,
                ccMinor);
        }

        /// <summary>
        /// The user identification code comes from the register map and is 0 when that register is
        /// absent. The fault delay for "VtTFault3_Bit1" is 0 when there is no fault manager. The
        /// fault snapshot nests the shared TT fault words together with the VT-only fault and
        /// warning words.
        /// </summary>
        private VtCompressorProtocolPublishData CreateVtProtocolPublishData()
        {
            var (fwNumeric, fwMajor) = ParseVtFwVersion(SelectedVtFwVersion);
            return new VtCompressorProtocolPublishData(
                CompressorNumber,
                SelectedModel,
                SpeedFromDemand,
                Interlock,
                StagingPosition,
                StagingMaxSteps,
                StagingOpenSpeed,
                StagingCloseSpeed,
                ControlMode,
                SystemState,
                ChokeSpeed,
                SurgeSpeed,
                IgvPosition,
                IfvPosition,
                AccessLevel,
                _registerValues.GetValueOrDefault(VT_REG_USER_IDENTIFICATION_CODE_ENTRY),
                VtWritePrivilege,
                VtConnectedTo,
                SuctionPressure,
                SuctionTemperature,
                SuctionSatTemperature,
                SuctionSuperheat,
                DischargePressure,
                DischargeTemperature,
                DischargeSatTemperature,
                DischargeSuperheat,
                _faultManager?.GetRemainingDelaySeconds("VtTFault3_Bit1") ?? 0,
                MainsVoltage,
                ActualCurrent,
                InverterTemperature,
                ActualPower,
                RequestedPower,
                CavityTemperature,
                CoolingSolenoids,
                WindingTemperature1,
                WindingTemperature2,
                new VtFaultRegisterSnapshot(
                    new TtFaultRegisterSnapshot(
                        FaultWord1,
                        BearingFaults,
                        MotorFaults,
                        SensorFaults,
                        CcAlarms,
                        SensorAlarms),
                    new VtExtendedFaultRegisterValues(
                        VtTFault1,
                        VtTFault2,
                        VtTFault3,
                        VtVfdFault1Low,
                        VtVfdFault1High,
                        VtVfdFault2Low,
                        VtVfdFault2High,
                        VtBearingFault),
                    new VtExtendedWarningRegisterValues(
                        VtTWarning1,
                        VtTWarning2,
                        VtTWarning3,
                        VtVfdWarning1Low,
                        VtVfdWarning1High,
                        VtVfdWarning2Low,
                        VtVfdWarning2High)),
                CompressorStatus,
                SelectedRefrigerant,
                fwNumeric,
                fwMajor,
                0);
        }

        /// <summary>
        /// Case-insensitive model match: "tts300" gives 22200. Any other model, including null,
        /// gives 10800.
        /// </summary>
        private static double GetDefaultTtShutdownSpeedForModel(string model)
        {
            return string.Equals(model, "TTS300", StringComparison.OrdinalIgnoreCase)
                || string.Equals(model, "TGS300", StringComparison.OrdinalIgnoreCase)
                    ? 22200
                    : 10800;
        }

        /// <summary>
        /// Compares after normalizing, so "vtx-1600" and " vt_1600 " both match.
        /// </summary>
        private static bool IsVtx1600Model(string model)
        {
            var normalized = NormalizeVtModelName(model);
            return normalized == "VTX1600"
                || normalized == "VT1600";
        }

        /// <summary>
        /// Null becomes empty. The string is then trimmed, upper-cased, and hyphens, underscores
        /// and spaces are removed.
        /// </summary>
        private static string NormalizeVtModelName(string model)
        {
            return (model ?? string.Empty)
                .Trim()
                .ToUpperInvariant()
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .Replace(" ", string.Empty);
        }

        /// <summary>
        /// The neutral IFV baseline: 0.0 for VTX1600 models and 40.0 for every other model.
        /// </summary>
        private static double GetDefaultVtIfvPosition(string model)
        {
            return IsVtx1600Model(model) ? 0.0 : 40.0;
        }

        /// <summary>
        /// A VTX1600 always publishes 0.0, whatever IfvPosition currently holds.
        /// </summary>
        private double GetPublishedVtIfvPosition()
        {
            return IsVtx1600Model(SelectedModel) ? 0.0 : IfvPosition;
        }

        /// <summary>
        /// Returns at once in TT mode, because the IFV defaults apply only to VT models.
        /// </summary>
        private void ApplyVtModelSpecificDefaults(string model)
        {
            if (IsTtMode)
                return;

            // Keep IFV at the model's neutral baseline: 0.0% for VTX1600, 40.0% for others.
            var defaultIfvPosition = GetDefaultVtIfvPosition(model);
            // The 0.01 tolerance avoids reassigning IfvPosition when it is already at its
            // baseline.
            if (Math.Abs(IfvPosition - defaultIfvPosition) > 0.01)
                IfvPosition = defaultIfvPosition;

            // The runtime point is always seeded with the published IFV value, tagged as a default
            // idle seed.
            UpdateRuntimePointFromProperty(
                nameof(IfvPosition),
                GetPublishedVtIfvPosition(),
                RuntimePointSource.DefaultIdleSeed);
        }

        /// <summary>
        /// An unchanged level returns early, so no assignment is made.
        /// </summary>
        private void SetAccessLevel(TelteRex.Models.CompressorAccessLevel level)
        {
            if (AccessLevel == level)
                return;

            AccessLevel = level;
        }

        /// <summary>
        /// Maps speed linearly between the two limits, in either order, with negative limits raised
        /// to 0. Example: surge 6000, choke 12000 and speed 9000 gives (9000-6000)/6000 = 50%. A
        /// speed of 5000 clamps to 0%, and equal limits give 0%.
        /// </summary>
        private static double CalculateSpeedPercentFromLimits(double speedRpm, double surgeRpm, double chokeRpm)
        {
            if (speedRpm <= 0.0)
                return 0.0;

            var min = Math.Max(0.0, Math.Min(surgeRpm, chokeRpm));
            var max = Math.Max(0.0, Math.Max(surgeRpm, chokeRpm));
            var range = max - min;
            if (range <= 0.001)
                return 0.0;

            return Math.Clamp((speedRpm - min) / range * 100.0, 0.0, 100.0);
        }

        /// <summary>
        /// Inverse of CalculateSpeedPercentFromLimits. With limits of 6000 and 12000, 50% gives
        /// 9000. The percent is clamped to 0..100 first, and when the limits coincide the result is
        /// the upper limit.
        /// </summary>
        private static double CalculateSpeedFromPercentBetweenLimits(double speedPercent, double surgeRpm, double chokeRpm)
        {
            var effectivePercent = Math.Clamp(speedPercent, 0.0, 100.0);
            var min = Math.Max(0.0, Math.Min(surgeRpm, chokeRpm));
            var max = Math.Max(0.0, Math.Max(surgeRpm, chokeRpm));
            var range = max - min;
            return range <= 0.001 ? max : min + (range * effectivePercent / 100.0);
        }

        private void SyncSpeedPercentFromSpeed()
        {
            // The flag is raised only around the SpeedPercent assignment and cleared in finally,
            // even if that setter throws.
            _syncingSpeedPercent = true;
            try
            {
                SpeedPercent = CalculateSpeedPercentFromLimits(SpeedFromDemand, SurgeSpeed, ChokeSpeed);
            }
            finally
            {
                _syncingSpeedPercent = false;
            }
        }

        /// <summary>
        /// An open interlock forces the effective demand to zero, whatever was commanded.
        /// </summary>
        private double GetEffectiveDemand(double commandedDemand)
        {
            return Interlock ? commandedDemand : 0.0;
        }

        /// <summary>
        /// Scales demand by how much of the requested power is delivered. Example: ActualPower 40,
        /// RequestedPower 50 and Demand 80 gives 0.8 × 80 = 64. The result is 0 outside TT mode or
        /// when demand or requested power is not positive.
        /// </summary>
        private double CalculateTtDemandFeedback()
        {
            if (!IsTtMode || Demand <= 0.0 || RequestedPower <= 0.0)
                return 0.0;

            return Math.Clamp((ActualPower / RequestedPower) * Demand, 0.0, 100.0);
        }

        /// <summary>
        /// Both powers must be above 0.1. The tolerance is never below 2, so with RequestedPower at
        /// 10, any ActualPower from 8 to 12 counts as tracking.
        /// </summary>
        private bool IsPowerTrackingDemand()
        {
            if (RequestedPower <= 0.1 || ActualPower <= 0.1)
                return false;

            var tolerance = Math.Max(2.0, RequestedPower * EnabledCardPercentThreshold);
            return Math.Abs(ActualPower - RequestedPower) <= tolerance;
        }

        /// <summary>
        /// Always false outside TT mode. In TT mode it is true when the numeric CC version is below
        /// 4.
        /// </summary>
        private bool IsTtLegacyFaultResetFirmware()
        {
            if (!IsTtMode)
                return false;

            var (ccVersionNumeric, _, _) = ParseCcVersion(SelectedCcVersion);
            return ccVersionNumeric < 4;
        }

        /// <summary>
        /// The previous auto status is fed back into the computation, and the new one is stored for
        /// the next call. Register bit overrides are applied on top, and CompressorStatus is
        /// assigned only when the final value changes. A missing fault manager makes all three
        /// fault flags false.
        /// </summary>
        private void RefreshComputedCompressorStatus(double commandedDemand, CompressorSystemData systemData)
        {
            var statusInput = new CompressorStatusRuntimeInput(
                IsTtMode,
                _lastAutoCompressorStatus,
                CurrentStateName,
                Interlock,
                commandedDemand,
                Demand,
                IsPowerTrackingDemand(),
                CalculateSpeedPercentFromLimits(SpeedFromDemand, SurgeSpeed, ChokeSpeed),
                _faultManager?.IsFaultResetModeAvailable(systemData) == true,
                _faultManager?.HasAnyActiveFault() == true,
                _faultManager?.HasAnyActiveLockoutFault() == true);

            _lastAutoCompressorStatus = _statusRuntimeService.ComputeAutoStatus(statusInput);

            var computedValue = ApplyRegisterBitOverrides(nameof(CompressorStatus), _lastAutoCompressorStatus);
            if (computedValue != CompressorStatus)
            {
                CompressorStatus = computedValue;
            }
        }

        private void ApplyInterlockDemandStop(double commandedDemand)
        {
            // Edge detection: this reacts only on the call where the interlock goes from closed to
            // open while demand above 0.1 is commanded.
            if (_lastInterlockClosed && !Interlock && commandedDemand > 0.1)
            {
                // The compressor counts as still turning if its state is RUNNING or STARTING, or
                // its speed is above 100.
                if (CurrentStateName == "RUNNING" || CurrentStateName == "STARTING" || SpeedFromDemand > 100)
                {
                    CurrentStateName = "STOPPING";
                    SystemState = SystemStateType.ReadyForDemand;
                }
            }

            // Updated on every call, so the stop branch fires once per opening and not on every
            // call while the interlock stays open.
            _lastInterlockClosed = Interlock;
        }

        private bool ShouldStartControlledAssistShutdown(double commandedDemand)
        {
            // Controlled-assist shutdown needs TT mode, the controlled-assist simulation mode, no
            // speed override, a positive timer setting and no active fault.
            if (!IsTtMode
                || !CompressorUiPresentationService.IsControlledAssistShutdownMode(_activeSimulationMode)
                || IsSpeedOverride
                || ShutdownTimerSetting <= 0
                || _faultManager?.HasAnyActiveFault() == true)
            {
                return false;
            }

            // Either demand has dropped to 0.1 or below, or the interlock is open with the
            // open-interlock option enabled. In both cases the compressor must still be turning.
            var noDemand = commandedDemand <= 0.1;
            var interlockOpenedWhileEnabled = !Interlock && ControlledAssistShutdownOnInterlockOpen;
            return (noDemand || interlockOpenedWhileEnabled)
                && (SpeedFromDemand > 100 || CurrentStateName == "RUNNING" || CurrentStateName == "STARTING");
        }

        /// <summary>
        /// Calling it again while a shutdown is active does nothing, so the start time and entry
        /// speed stay as they were.
        /// </summary>
        private void StartControlledAssistShutdown()
        {
            if (_isControlledAssistShutdownActive)
                return;

            _isControlledAssistShutdownActive = true;
            // A speed hold is needed only when the entry speed is more than 0.5 above
            // ShutdownSpeed. Otherwise the countdown runs without ramping.
            _isControlledAssistShutdownSpeedHoldActive = SpeedFromDemand > ShutdownSpeed + 0.5;
            _controlledAssistShutdownStartTime = DateTime.Now;
            _controlledAssistShutdownEntrySpeed = Math.Max(SpeedFromDemand, 0.0);
            ShutdownTimeRemaining = ShutdownTimerSetting;
            OnPropertyChanged(nameof(IsControlledAssistShutdownActive));
            RefreshTypeSpecificUiProperties();
        }

        /// <summary>
        /// Always clears the shutdown fields, but resets the remaining time and raises
        /// notifications only if a shutdown was actually active.
        /// </summary>
        private void StopControlledAssistShutdown()
        {
            var wasActive = _isControlledAssistShutdownActive;
            _isControlledAssistShutdownActive = false;
            _isControlledAssistShutdownSpeedHoldActive = false;
            _controlledAssistShutdownStartTime = DateTime.MinValue;
            _controlledAssistShutdownEntrySpeed = 0.0;
            if (wasActive)
            {
                ShutdownTimeRemaining = 0;
                OnPropertyChanged(nameof(IsControlledAssistShutdownActive));
                RefreshTypeSpecificUiProperties();
            }
        }

        /// <summary>
        /// Runs each update: it starts a shutdown when the conditions hold, stops and returns when
        /// they lapse, and otherwise counts down and keeps the state at STOPPING.
        /// </summary>
        private void UpdateControlledAssistShutdown(double commandedDemand)
        {
            var shouldStartShutdown = ShouldStartControlledAssistShutdown(commandedDemand);
            if (shouldStartShutdown)
                StartControlledAssistShutdown();

            if (!shouldStartShutdown && _isControlledAssistShutdownActive)
            {
                StopControlledAssistShutdown();
                return;
            }

            if (!_isControlledAssistShutdownActive)
                return;

            var elapsedSeconds = Math.Max(0.0, (DateTime.Now - _controlledAssistShutdownStartTime).TotalSeconds);
            // Counts whole seconds only. Example: a setting of 30 with 12.7 s elapsed leaves 30 -
            // 12 = 18.
            var remainingSeconds = Math.Max(0, ShutdownTimerSetting - (int)Math.Floor(elapsedSeconds));
            ShutdownTimeRemaining = remainingSeconds;
            CurrentStateName = "STOPPING";
            SystemState = SystemStateType.ReadyForDemand;

            if (_isControlledAssistShutdownSpeedHoldActive)
            {
                // Ramp speed down to Shutdown Speed and hold it there until shutdown completes.
                var progress = Math.Clamp(elapsedSeconds / 2.0, 0.0, 1.0);
                var entrySpeed = _controlledAssistShutdownEntrySpeed;
                var startSpeed = entrySpeed;
                var blendedSpeed = startSpeed + ((ShutdownSpeed - startSpeed) * progress);
                SpeedFromDemand = Math.Max(ShutdownSpeed, blendedSpeed);

                // Keep electrical output roughly proportional while the compressor is being held near shutdown speed.
                if (!IsActualPowerOverride)
                {
                    // Power is multiplied by the ratio, with a floor of 0.15, on every update
                    // while the hold is active, so the reduction compounds. Example: 10800/12000 =
                    // 0.9 takes off 10% per update.
                    var speedRatioToEntry = Math.Clamp(ShutdownSpeed / Math.Max(startSpeed, 1.0), 0.0, 1.0);
                    ActualPower *= Math.Max(speedRatioToEntry, 0.15);
                }
            }

            // The shutdown ends on the update that reaches zero, which clears the speed hold and
            // the active flag.
            if (remainingSeconds <= 0)
            {
                StopControlledAssistShutdown();
            }
        }

        private double CalculateSaturatedTemperature(double pressureKPag)
        {
            try
            {
                // Any exception from the refrigerant lookup is written to the console and turned
                // into 0.0, so callers never see it thrown.
                return RefrigerantProperties.GetSaturatedTemperature(SelectedRefrigerant, pressureKPag);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CompressorInstanceViewModel] Error calculating saturated temp: {ex.Message}");
                return 0.0;
            }
        }

        /// <summary>
        /// Collapses any integer into the three connection sources: zero and below become 0, 1
        /// stays 1, and anything above becomes 2.
        /// </summary>
        private static int NormalizeVtConnectionSource(int value) => value switch
        {
            <= 0 => 0,
            1 => 1,
            _ => 2
        };

        /// <summary>
        /// Resolves (and optionally publishes) the behavior table for this instance.
        /// Reads the trained-tables root from configuration and consults the resolver.
        /// </summary>
        private CompressorBehaviorTableResolution ResolveBehaviorTable(
            CompressorBehaviorIdentity identity,
            bool publish = true)
        {
            // A missing config or state-based section passes a null root to the resolver.
            var trainedTablesRoot = _globalSimulationConfig?.StateBasedSimulation?.TrainedTablesPath;

            var resolution = _behaviorTableResolver.Resolve(
                identity,
                trainedTablesRoot,
                BehaviorTableSourceMode,
                CompressorNumber);

            // With publish false, the table is resolved without changing BehaviorTableResolution
            // or the startup threshold registers. Warnings and status are still logged.
            if (publish)
            {
                BehaviorTableResolution = resolution;
                RefreshStartupThresholdRegisters(resolution);
            }

            foreach (var warning in resolution.Warnings)
            {
                Console.WriteLine($"[Compressor {CompressorNumber}] Behavior table: {warning}");
            }

            // Shows "(none)" when the resolution has no table path.
            Console.WriteLine(
                $"[Compressor {CompressorNumber}] {resolution.StatusText} " +
                $"for {identity.DisplayName}: {resolution.TablePath ?? "(none)"}");

            return resolution;
        }
    }
}
