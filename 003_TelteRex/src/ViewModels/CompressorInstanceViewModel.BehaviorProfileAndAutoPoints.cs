/*
 * Restores a saved compressor selection, exposes behavior-profile and fault state as bindable
 * values, and seeds the runtime point store with current values. Automatically produced values,
 * such as IGV, stepper and staging positions, pressures, temperatures, power and current, are
 * recorded in _lastAutoPointValues. They are also published as runtime points, and suction changes
 * recompute saturated temperature and superheat. The TryResolveAuto* helpers pick stepper and IGV
 * positions from a name-keyed value dictionary, falling back to running defaults.
 * ApplyAutoStepper*Target then turns the resolved positions into stepper or staging motion unless
 * a manual override holds that stepper. Every runtime-point write made here goes through
 * UpdateRuntimePointFromProperty, which lets an active alarm/fault injection replace the value for
 * its point. InitializeRuntimePointCatalog must run before seeding so that the writes land in the
 * catalog for the current TT/VT mode.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using TelteRex.Services;
using System.Windows;
using TelteRex.Models;
using FluentModbus;

namespace TelteRex.ViewModels
{
    public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
    {
        /// <summary>
        /// ApplySavedSelection appends a parsed refrigerant that is not yet in this list, so the
        /// restored selection always has a matching entry.
        /// </summary>
        public ObservableCollection<RefrigerantProperties.RefrigerantType> AvailableRefrigerants { get; }

        /// <summary>
        /// These getters read BehaviorIdentity on every access and raise no change notification
        /// themselves.
        /// </summary>
        public string BehaviorSeries => BehaviorIdentity.Series;
        public string BehaviorModel => BehaviorIdentity.Model;
        public string BehaviorKey => BehaviorIdentity.BehaviorKey;
        public string BehaviorIdentityDisplay => BehaviorIdentity.DisplayName;
        /// <summary>
        /// Example: compressor 2 whose identity display is "X" yields "C2  X", with two spaces
        /// after the number.
        /// </summary>
        public string BehaviorSelectionDisplay => $"C{CompressorNumber}  {BehaviorIdentityDisplay}";
        public CompressorModelProfile ActiveModelProfile => ModelProfileResolution.Profile;
        public string ModelProfileStatus => ModelProfileResolution.StatusText;
        /// <summary>
        /// A null profile path is shown as "(legacy fallback)" rather than an empty value.
        /// </summary>
        public string ModelProfilePath => ModelProfileResolution.ProfilePath ?? "(legacy fallback)";
        public bool IsModelProfileFallback => ModelProfileResolution.IsFallback;
        /// <summary>
        /// Warnings are joined with single spaces, so an empty warning list gives an empty string.
        /// </summary>
        public string ModelProfileWarnings => string.Join(" ", ModelProfileResolution.Warnings);
        public string BehaviorTableStatus => BehaviorTableResolution.StatusText;
        public string BehaviorTablePath => BehaviorTableResolution.TablePath ?? "(no behavior table resolved)";
        public bool IsBehaviorTableFallback => BehaviorTableResolution.IsFallback;
        public string BehaviorTableWarnings => string.Join(" ", BehaviorTableResolution.Warnings);
        public string BehaviorTableSummary => $"{BehaviorTableStatus}: {BehaviorTablePath}";

        /// <summary>
        /// Red takes priority: a missing table is Red whatever the source mode. An existing table
        /// is Orange only under GlobalFallback and Green for every other source mode.
        /// </summary>
        public string BehaviorRuntimeStatusLevel
        {
            get
            {
                if (!BehaviorTableResolution.Exists)
                    return "Red";

                return BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback ? "Orange" : "Green";
            }
        }

        /// <summary>
        /// Blank or unparsable fields leave the current value as it is. The compressor type is
        /// applied first because IsTtMode decides whether the register seeds below run at all. The
        /// identity and header refresh come last, so they see every restored field.
        /// </summary>
        public void ApplySavedSelection(CompressorSelectionSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);

            if (!string.IsNullOrWhiteSpace(settings.CompressorType))
            {
                // Any non-blank type other than "VT" (compared case-insensitively) selects TT
                // mode, so both "tt" and an unrecognised string give TT.
                IsTtMode = !string.Equals(settings.CompressorType, "VT", StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrWhiteSpace(settings.SelectedModel))
            {
                // A saved model that is missing from the list is added first, so the selection
                // always points at an existing item.
                if (!AvailableModels.Contains(settings.SelectedModel))
                    AvailableModels.Add(settings.SelectedModel);

                SelectedModel = settings.SelectedModel;
            }

            // Parsing ignores case, and a null or blank string simply fails. Enum.TryParse also
            // accepts numeric strings, including values that match no named member.
            if (Enum.TryParse<RefrigerantProperties.RefrigerantType>(settings.SelectedRefrigerant, true, out var refrigerant))
            {
                if (!AvailableRefrigerants.Contains(refrigerant))
                    AvailableRefrigerants.Add(refrigerant);

                SelectedRefrigerant = refrigerant;
            }

            // An unparsable source mode keeps the current BehaviorTableSourceMode.
            if (Enum.TryParse<CompressorBehaviorTableSourceMode>(settings.BehaviorTableSourceMode, true, out var behaviorTableSourceMode))
            {
                BehaviorTableSourceMode = behaviorTableSourceMode;
            }

            // These register seeds are written only in TT mode, so restoring a VT selection leaves
            // these register cache entries alone.
            if (IsTtMode)
            {
                // A parse failure or an Unknown lift mode leaves the low-lift register untouched. LowLift
                // writes 1 and every other lift mode writes 0.
                if (Enum.TryParse<CompressorLiftMode>(settings.LiftMode, true, out var liftMode) && liftMode != CompressorLiftMode.Unknown)
                {
                    SetRegisterCacheValue(
                        TT_REG_LOW_LIFT_CONFIGURATION,
                        (ushort)(liftMode == CompressorLiftMode.LowLift ? 1 : 0),
                        RuntimePointSource.DefaultIdleSeed,
                        "ApplySavedSelection");
                }

                // The voltage is rounded, then clamped into the ushort range before the cast; null
                // becomes 0. Examples: 460.6 gives 461, -5 gives 0 and 70000 gives 65535.
                // Math.Round uses banker's rounding by default, so 460.5 gives 460.
                SetRegisterCacheValue(
                    TT_REG_CONFIGURED_VOLTAGE,
                    (ushort)Math.Clamp(Math.Round(settings.ConfiguredVoltage ?? 0), 0, 65535),
                    RuntimePointSource.DefaultIdleSeed,
                    "ApplySavedSelection");
                // Null becomes 0 and the value is clamped into the ushort range. Unlike the
                // voltage, it is not rounded before the cast.
                SetRegisterCacheValue(
                    TT_REG_MAINS_FREQUENCY,
                    (ushort)Math.Clamp(settings.FrequencyHz ?? 0, 0, 65535),
                    RuntimePointSource.DefaultIdleSeed,
                    "ApplySavedSelection");
            }

            RefreshBehaviorIdentity();
            UpdateHeaderText();
        }

        public ObservableCollection<string> AvailableCcVersions { get; }
        public ObservableCollection<string> AvailableVtFwVersions { get; }
        public ObservableCollection<PointGroupViewModel> PointGroups { get; }

        // TT FAULT TAB - Fault collections
        public ObservableCollection<FaultBitViewModel> FaultWord1Bits { get; }
        public ObservableCollection<FaultBitViewModel> BearingFaultsBits { get; }
        public ObservableCollection<FaultBitViewModel> MotorFaultsBits { get; }
        public ObservableCollection<FaultBitViewModel> SensorFaultsBits { get; }
        public ObservableCollection<FaultBitViewModel> CcAlarmsBits { get; }
        public ObservableCollection<FaultBitViewModel> SensorAlarmsBits { get; }
        public ObservableCollection<FaultBitViewModel> CompressorStatusBits { get; }

        // VT FAULT TAB - Fault collections
        public ObservableCollection<FaultBitViewModel> VtTFault1Bits { get; }
        public ObservableCollection<FaultBitViewModel> VtTFault2Bits { get; }
        public ObservableCollection<FaultBitViewModel> VtTFault3Bits { get; }
        public ObservableCollection<FaultBitViewModel> VtTWarning1Bits { get; }
        public ObservableCollection<FaultBitViewModel> VtTWarning2Bits { get; }
        public ObservableCollection<FaultBitViewModel> VtTWarning3Bits { get; }
        public ObservableCollection<FaultBitViewModel> VtVfdFault1LowBits { get; }
        public ObservableCollection<FaultBitViewModel> VtVfdFault1HighBits { get; }
        public ObservableCollection<FaultBitViewModel> VtVfdFault2LowBits { get; }
        public ObservableCollection<FaultBitViewModel> VtVfdFault2HighBits { get; }
        public ObservableCollection<FaultBitViewModel> VtVfdWarning1LowBits { get; }
        public ObservableCollection<FaultBitViewModel> VtVfdWarning1HighBits { get; }
        public ObservableCollection<FaultBitViewModel> VtVfdWarning2LowBits { get; }
        public ObservableCollection<FaultBitViewModel> VtVfdWarning2HighBits { get; }
        public ObservableCollection<FaultBitViewModel> VtBearingFaultBits { get; }
        /// <summary>
        /// This is a read-only view taken straight from the bit override service.
        /// </summary>
        public IReadOnlyDictionary<string, bool> RegisterManualOverrideIndicators => _bitOverrideRuntimeService.RegisterManualOverrideIndicators;

        public IReadOnlyDictionary<string, string> RegisterTooltips
        {
            // The tooltip map follows the current mode on each read, so after a TT/VT switch the
            // next read returns the other map.
            get => IsTtMode ? TtRegisterTooltips : VtRegisterTooltips;
        }

        // FAULT MANAGER HELPER PROPERTIES
        public bool HasActiveFaults => _faultManager?.HasAnyActiveFault() ?? false;
        public bool HasActiveCriticalFaults => _faultManager?.HasAnyActiveLockoutFault() ?? false;
        public string CriticalFaultSummary => _faultManager?.GetCriticalFaultSummary() ?? "No critical lockout fault is active.";
        public string LockoutRuleSummary => _faultManager?.GetLockoutRuleSummary() ?? string.Empty;
        /// <summary>
        /// The register numbers appear only in display text; nothing is written here. TT text also
        /// depends on whether the selected CC firmware counts as legacy.
        /// </summary>
        public string FaultResetProcedureText
        {
            get
            {
                if (IsTtMode)
                {
                    return IsTtLegacyFaultResetFirmware()
                        ? $"TT FW {SelectedCcVersion}: regular faults reset by demand toggle. Critical lockout faults require simulated power cycle."
                        : $"TT FW {SelectedCcVersion}: regular faults reset by writing 1 to 41895. Critical lockout faults require simulated power cycle.";
                }

                return $"VT FW {SelectedVtFwVersion}: regular faults reset by writing 1 to 47901. Critical lockout faults require simulated power cycle or CIM reset.";
            }
        }

        /// <summary>
        /// The catalog is whatever the runtime point store has active;
        /// InitializeRuntimePointCatalog replaces it.
        /// </summary>
        private CompressorPointCatalog ActivePointCatalog => _runtimePointValues.ActiveCatalog;

        public bool IsControlledAssistShutdownActive => _isControlledAssistShutdownActive;

        /// <summary>
        /// A fresh snapshot is built on each call, so the presentation service always sees the
        /// current property values.
        /// </summary>
        private CompressorUiPresentationContext GetUiPresentationContext()
        {
            return new CompressorUiPresentationContext(
                IsTtMode,
                SelectedModel,
                IsVanePositionOverride,
                AccessLevel,
                ShutdownSpeed,
                ShutdownTimerSetting,
                ShutdownTimeRemaining,
                _activeSimulationMode,
                _isControlledAssistShutdownActive,
                ControlledAssistShutdownOnInterlockOpen,
                VtCapacityStatus);
        }

        /// <summary>
        /// Type-specific UI state is recomputed from the current snapshot plus CompressorStatus.
        /// </summary>
        private void RefreshTypeSpecificUiProperties()
        {
            Ui.Update(_uiPresentationService, GetUiPresentationContext(), CompressorStatus);
        }

        /// <summary>
        /// The popup methods pass this instance as the ICompressorPopupStateHost so the service can
        /// change its panel state.
        /// </summary>
        public void TogglePopupPanel(CompressorPopupPanelKey panel)
        {
            _popupStateService.Toggle(this, panel);
        }

        public void ClosePopupPanel(CompressorPopupPanelKey panel)
        {
            _popupStateService.Close(this, panel);
        }

        /// <summary>
        /// The flag is passed through unchanged, and its default is false.
        /// </summary>
        public void CloseAllPopupPanels(bool includeAccessPopup = false)
        {
            _popupStateService.CloseAll(this, includeAccessPopup);
        }
        /// <summary>
        /// Order matters. The catalog for the current mode is activated first, then structured
        /// register state is reset, then points are seeded. The auto-value seeding runs last, so
        /// points written by both steps (e.g. SuctionPressure) end with source
        /// ActiveSimulationModeOutput and an "_AutoCache" writer rather than the DefaultIdleSeed
        /// entry.
        /// </summary>
        private void InitializeRuntimePointCatalog()
        {
            _runtimePointValues.ActivateCatalog(_runtimeOrchestrationService.GetCatalog(IsTtMode));
            _registerValues.ResetStructuredState();
            SeedRuntimePointCatalogFromCurrentProperties();
            SeedLastAutoPointValuesFromCurrentProperties();
        }

        /// <summary>
        /// The TT branch seeds its own set, including steppers, saturated temperatures, pressure
        /// ratio and shutdown fields, then returns. The VT set below therefore runs only in VT
        /// mode.
        /// </summary>
        private void SeedRuntimePointCatalogFromCurrentProperties()
        {
            if (IsTtMode)
            {
                UpdateRuntimePointFromProperty(nameof(Demand), Demand, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(DemandFeedback), DemandFeedback, RuntimePointSource.DerivedValueCalculation);
                UpdateRuntimePointFromProperty(nameof(SpeedFromDemand), SpeedFromDemand, RuntimePointSource.DefaultIdleSeed);
                // Booleans are published as 1 or 0 and enums are cast to double, because every
                // point value here is numeric.
                UpdateRuntimePointFromProperty(nameof(Interlock), Interlock ? 1d : 0d, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(Stepper1), Stepper1, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(Stepper2), Stepper2, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(ControlMode), (double)ControlMode, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(SystemState), (double)SystemState, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(ChokeSpeed), ChokeSpeed, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(SurgeSpeed), SurgeSpeed, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(SuctionPressure), SuctionPressure, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(DischargePressure), DischargePressure, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(SuctionTemperature), SuctionTemperature, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(DischargeTemperature), DischargeTemperature, RuntimePointSource.DefaultIdleSeed);
            // Computed points are tagged DerivedValueCalculation, while raw inputs are tagged
            // DefaultIdleSeed, so the two can be told apart by source.
            UpdateRuntimePointFromProperty(nameof(SuctionSatTemperature), SuctionSatTemperature, RuntimePointSource.DerivedValueCalculation);
            UpdateRuntimePointFromProperty(nameof(DischargeSatTemperature), DischargeSatTemperature, RuntimePointSource.DerivedValueCalculation);
            UpdateRuntimePointFromProperty(nameof(SuctionSuperheat), SuctionSuperheat, RuntimePointSource.DerivedValueCalculation);
            UpdateRuntimePointFromProperty(nameof(DischargeSuperheat), DischargeSuperheat, RuntimePointSource.DerivedValueCalculation);
            UpdateRuntimePointFromProperty("PressureRatio", CalculatePressureRatioRuntimePoint(), RuntimePointSource.DerivedValueCalculation);
                UpdateRuntimePointFromProperty(nameof(ActualPower), ActualPower, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(RequestedPower), RequestedPower, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(ActualCurrent), ActualCurrent, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(MainsVoltage), MainsVoltage, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(IgvPosition), IgvPosition, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(InverterTemperature), InverterTemperature, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(CavityTemperature), CavityTemperature, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(ScrTemperature), ScrTemperature, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(LiqTemperature), LiqTemperature, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(SparePressure), SparePressure, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(SpareTemperature), SpareTemperature, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(EntryTemperature), EntryTemperature, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(LeaveTemperature), LeaveTemperature, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(CoolingSolenoids), CoolingSolenoids, RuntimePointSource.DefaultIdleSeed);
                // This point is filled from the cached motor-faults register value rather than
                // from a property.
                UpdateRuntimePointFromProperty("BearingMotorControllerState", GetRegisterCacheValueOrDefault(TT_REG_MOTOR_FAULTS), RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(ShutdownSpeed), ShutdownSpeed, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(ShutdownTimerSetting), ShutdownTimerSetting, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(ShutdownTimeRemaining), ShutdownTimeRemaining, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(ControlledAssistShutdownOnInterlockOpen), ControlledAssistShutdownOnInterlockOpen ? 1d : 0d, RuntimePointSource.DefaultIdleSeed);
                UpdateRuntimePointFromProperty(nameof(AccessLevel), (double)AccessLevel, RuntimePointSource.DefaultIdleSeed);
                return;
            }

            UpdateRuntimePointFromProperty(nameof(Demand), Demand, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(SpeedFromDemand), SpeedFromDemand, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(Interlock), Interlock ? 1d : 0d, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(StagingTarget), StagingTarget, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(StagingPosition), StagingPosition, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(ControlMode), (double)ControlMode, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(SystemState), (double)SystemState, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(ChokeSpeed), ChokeSpeed, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(SurgeSpeed), SurgeSpeed, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(SuctionPressure), SuctionPressure, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(DischargePressure), DischargePressure, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(SuctionTemperature), SuctionTemperature, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(DischargeTemperature), DischargeTemperature, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(SuctionSuperheat), SuctionSuperheat, RuntimePointSource.DerivedValueCalculation);
            UpdateRuntimePointFromProperty(nameof(DischargeSuperheat), DischargeSuperheat, RuntimePointSource.DerivedValueCalculation);
            UpdateRuntimePointFromProperty(nameof(ActualPower), ActualPower, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(RequestedPower), RequestedPower, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(ActualCurrent), ActualCurrent, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(MainsVoltage), MainsVoltage, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(IgvPosition), IgvPosition, RuntimePointSource.DefaultIdleSeed);
            // The VT IFV point takes its value from GetPublishedVtIfvPosition instead of a
            // property.
            UpdateRuntimePointFromProperty("IfvPosition", GetPublishedVtIfvPosition(), RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(InverterTemperature), InverterTemperature, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(CavityTemperature), CavityTemperature, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(CoolingSolenoids), CoolingSolenoids, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(WindingTemperature1), WindingTemperature1, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty(nameof(WindingTemperature2), WindingTemperature2, RuntimePointSource.DefaultIdleSeed);
            // VT reuses InverterTemperature for "MotorTemperature" and CavityTemperature for
            // "BearingTemperature".
            UpdateRuntimePointFromProperty("MotorTemperature", InverterTemperature, RuntimePointSource.DefaultIdleSeed);
            UpdateRuntimePointFromProperty("BearingTemperature", CavityTemperature, RuntimePointSource.DefaultIdleSeed);
        }

        /// <summary>
        /// When runtimeId matches the active injection point, the caller's value, source and writer
        /// are all replaced by the injected value. The source then becomes ManualUiOverride and the
        /// writer "AlarmFaultInjection:&lt;owner&gt;", so the injection wins over every seed or
        /// auto update routed through here. Without a writer, the class name is recorded.
        /// </summary>
        private void UpdateRuntimePointFromProperty(
            string runtimeId,
            object value,
            RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput,
            string? lastWriter = null)
        {
            if (_injectionPoint == runtimeId)
            {
                value = _injectionValue;
                source = RuntimePointSource.ManualUiOverride;
                lastWriter = $"AlarmFaultInjection:{_injectionOwner}";
            }

            _runtimePointValues.UpdatePoint(runtimeId, value, source, lastWriter ?? nameof(CompressorInstanceViewModel));
        }

        /// <summary>
        /// Each value goes through RememberAutoPointValue, so seeding also publishes the runtime
        /// points and refreshes the suction and discharge derived values.
        /// </summary>
        private void SeedLastAutoPointValuesFromCurrentProperties()
        {
            RememberAutoPointValue(nameof(IgvPosition), IgvPosition);
            RememberAutoPointValue("IfvPosition", GetPublishedVtIfvPosition());
            RememberAutoPointValue("Stepper1Target", Stepper1TargetValue);
            RememberAutoPointValue("Stepper2Target", Stepper2TargetValue);
            RememberAutoPointValue(nameof(SuctionPressure), SuctionPressure);
            RememberAutoPointValue(nameof(DischargePressure), DischargePressure);
            RememberAutoPointValue(nameof(SuctionTemperature), SuctionTemperature);
            RememberAutoPointValue(nameof(DischargeTemperature), DischargeTemperature);
            RememberAutoPointValue(nameof(MainsVoltage), MainsVoltage);
            RememberAutoPointValue(nameof(InverterTemperature), InverterTemperature);
            RememberAutoPointValue(nameof(CavityTemperature), CavityTemperature);
            RememberAutoPointValue(nameof(ActualPower), ActualPower);
            RememberAutoPointValue(nameof(ActualCurrent), ActualCurrent);
            RememberAutoPointValue(nameof(RequestedPower), RequestedPower);
            RememberAutoPointValue(nameof(CoolingSolenoids), CoolingSolenoids);
        }

        /// <summary>
        /// The auto value is always cached first. With the motor current override active, the
        /// published ActualCurrent point instead shows the current ActualCurrent property, tagged
        /// ManualUiOverride. The cache then keeps the automatic value while the point shows the
        /// override.
        /// </summary>
        private void RememberAutoPointValue(string runtimeId, double value)
        {
            _lastAutoPointValues[runtimeId] = value;

            if (runtimeId == nameof(ActualCurrent) && IsMotorCurrentOverride)
            {
                UpdateRuntimePointFromProperty(runtimeId, ActualCurrent, RuntimePointSource.ManualUiOverride, $"{nameof(ActualCurrent)}_Override");
            }
            else
            {
                UpdateRuntimePointFromProperty(runtimeId, value, RuntimePointSource.ActiveSimulationModeOutput, $"{runtimeId}_AutoCache");
            }

            // The suction-side refresh needs both suction pressure and temperature cached; it
            // quietly does nothing until both exist.
            if (runtimeId == nameof(SuctionPressure) || runtimeId == nameof(SuctionTemperature))
            {
                RefreshCachedAutoSuctionDerivedValues();
            }
            else if (runtimeId == nameof(DischargePressure) || runtimeId == nameof(DischargeTemperature))
            {
                RefreshCachedAutoDischargeDerivedValues();
            }
        }

        /// <summary>
        /// This is the IGV used when running without a usable value: 110 in TT mode and 100 in VT
        /// mode.
        /// </summary>
        private double GetDefaultRunningIgvValue()
        {
            return IsTtMode ? 110d : 100d; 
        }

        /// <summary>
        /// The "IGV" entry is used as is (no clamping) when the compressor is not running, or when
        /// it is running with a value above 1. Running with the entry missing or at most 1 falls
        /// back to the default. Example: running TT with IGV 0.5 gives 110, while stopped with 0.5
        /// gives 0.5. When stopped with no entry, the method returns false and igv is 0.
        /// </summary>
        private bool TryResolveAutoIgvValue(IReadOnlyDictionary<string, double> values, CompressorState state, out double igv)
        {
            if (values.TryGetValue("IGV", out var resolvedIgv) &&
                (state != CompressorState.RUNNING || resolvedIgv > 1d))
            {
                igv = resolvedIgv;
                return true;
            }

            if (state == CompressorState.RUNNING)
            {
                igv = GetDefaultRunningIgvValue();
                return true;
            }

            igv = 0d;
            return false;
        }

        /// <summary>
        /// TT uses "Stepper1" clamped to 0..100, or 100 when running without an entry. VT prefers
        /// "StagingPosition" over "Stepper1", and a running compressor with a value of at most 1
        /// gets 100. Examples: VT running at 0.8 gives 100; stopped at 0.8 gives 0.8; 120 gives
        /// 100. TT has no such rule, so running TT with 0.5 gives 0.5.
        /// </summary>
        private bool TryResolveAutoStepper1Value(IReadOnlyDictionary<string, double> values, CompressorState state, out double stepper1)
        {
            if (IsTtMode)
            {
                if (values.TryGetValue("Stepper1", out var ttStepper1))
                {
                    stepper1 = Math.Clamp(ttStepper1, 0d, 100d);
                    return true;
                }

                if (state == CompressorState.RUNNING)
                {
                    stepper1 = 100d;
                    return true;
                }
            }
            else
            {
                if (values.TryGetValue("StagingPosition", out var vtStaging))
                {
                    stepper1 = state == CompressorState.RUNNING && vtStaging <= 1d
                        ? 100d
                        : Math.Clamp(vtStaging, 0d, 100d);
                    return true;
                }

                if (values.TryGetValue("Stepper1", out var vtStepper1))
                {
                    stepper1 = state == CompressorState.RUNNING && vtStepper1 <= 1d
                        ? 100d
                        : Math.Clamp(vtStepper1, 0d, 100d);
                    return true;
                }

                if (state == CompressorState.RUNNING)
                {
                    stepper1 = 100d;
                    return true;
                }
            }

            stepper1 = 0d;
            return false;
        }

        /// <summary>
        /// Unlike stepper 1, a missing "Stepper2" has no running fallback, so the method returns
        /// false.
        /// </summary>
        private bool TryResolveAutoStepper2Value(IReadOnlyDictionary<string, double> values, out double stepper2)
        {
            if (values.TryGetValue("Stepper2", out var resolvedStepper2))
            {
                stepper2 = Math.Clamp(resolvedStepper2, 0d, 100d);
                return true;
            }

            stepper2 = 0d;
            return false;
        }

        /// <summary>
        /// The value is clamped and remembered as the auto target before the override check, so the
        /// cache keeps tracking the automatic target while an override holds the stepper. Changes
        /// of 0.1 or less are ignored, e.g. going from target 50 to 50.05 does nothing.
        /// </summary>
        private void ApplyAutoStepper1Target(double value, bool snapPosition)
        {
            value = Math.Clamp(value, 0d, 100d);
            RememberAutoPointValue("Stepper1Target", value);

            if (IsStepper1Override)
            {
                return;
            }

            if (IsTtMode)
            {
                // A new target restarts motion timing from the current Stepper1 position.
                if (Math.Abs(_stepper1Target - value) > 0.1)
                {
                    _stepper1Target = value;
                    _stepper1StartTime = DateTime.Now;
                    _stepper1StartPosition = Stepper1;
                    OnPropertyChanged(nameof(Stepper1TargetValue));
                }

                // Snapping jumps Stepper1 to the target and sets the start position to the same
                // value, so the motion state and the current position agree.
                if (snapPosition && Math.Abs(Stepper1 - value) > 0.1)
                {
                    _stepper1StartPosition = value;
                    _stepper1StartTime = DateTime.Now;
                    Stepper1 = value;
                }

                OnPropertyChanged(nameof(Stepper1ControlValue));
                return;
            }

            if (Math.Abs(StagingTarget - value) > 0.1)
            {
                StagingTarget = value;
                // The VT staging motion state is replaced with a new one that starts from the
                // current StagingPosition.
                _vtStagingMotionState = _vtStagingRuntimeService.BeginMotion(StagingPosition);
            }

            // The VT snap uses a tighter 0.001 tolerance than the 0.1 used for the target change
            // above.
            if (snapPosition && Math.Abs(StagingPosition - value) > 0.001)
            {
                StagingPosition = value;
            }

            OnPropertyChanged(nameof(Stepper1ControlValue));
        }

        /// <summary>
        /// Stepper 2 always follows the TT-style stepper logic, whatever the mode: clamp, remember,
        /// stop on override, retarget beyond 0.1 and optionally snap.
        /// </summary>
        private void ApplyAutoStepper2Target(double value, bool snapPosition)
        {
            value = Math.Clamp(value, 0d, 100d);
            RememberAutoPointValue("Stepper2Target", value);

            if (IsStepper2Override)
            {
                return;
            }

            if (Math.Abs(_stepper2Target - value) > 0.1)
            {
                _stepper2Target = value;
                _stepper2StartTime = DateTime.Now;
                _stepper2StartPosition = Stepper2;
                OnPropertyChanged(nameof(Stepper2TargetValue));
            }

            if (snapPosition && Math.Abs(Stepper2 - value) > 0.1)
            {
                _stepper2StartPosition = value;
                _stepper2StartTime = DateTime.Now;
                Stepper2 = value;
            }

            OnPropertyChanged(nameof(Stepper2ControlValue));
        }

        /// <summary>
        /// Both cached suction inputs are required, otherwise nothing is recomputed. Pressure is
        /// scaled by PSI_TO_KPAG before computing the saturated temperature, and superheat is
        /// temperature minus that saturation. Example: a saturation of 40 and a temperature of 50
        /// give a superheat of 10.
        /// </summary>
        private void RefreshCachedAutoSuctionDerivedValues()
        {
            if (!_lastAutoPointValues.TryGetValue(nameof(SuctionPressure), out var suctionPressureG) ||
                !_lastAutoPointValues.TryGetValue(nameof(SuctionTemperature), out var suctionTemperature))
            {
                return;
            }

            var suctionSatTemp = CalculateSaturatedTemperature(suctionPressureG * PSI_TO_KPAG);
            var suctionSuperheat = suctionTemperature - suctionSatTemp;

            // The derived values are cached and published directly rather than through
            // RememberAutoPointValue, so this refresh never triggers itself again.
            _lastAutoPointValues[nameof(SuctionSatTemperature)] = suctionSatTemp;
            _lastAutoPointValues[nameof(SuctionSuperheat)] = suctionSuperheat;
            UpdateRuntimePointFromProperty(nameof(SuctionSatTemperature), suctionSatTemp, RuntimePointSource.DerivedValueCalculation, $"{nameof(SuctionSatTemperature)}_AutoCache");
            UpdateRuntimePointFromProperty(nameof(SuctionSuperheat), suctionSuperheat, RuntimePointSource.DerivedValueCalculation, $"{nameof(SuctionSuperheat)}_AutoCache");
        }
    }
}
