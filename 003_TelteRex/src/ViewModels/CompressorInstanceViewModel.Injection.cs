/*
 * Lets one owner at a time inject a value into this compressor. It offers injectable analog points
 * and protection bits, takes a lease, and pushes the value into a point property or a register
 * bit. Releasing the lease restores or keeps the value. The injection fields hold the lease. The
 * order is TryBeginInjection, then TryUpdateInjection for analog points, then ReleaseInjection. A
 * change made elsewhere to the injected property ends the lease without restoring. The second part
 * of the class derives fleet-wide alert and override flags and raises change notifications for
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class CompressorInstanceViewModel
    {
        /// <summary>
        /// Ids are built as "compressor-N/points/&lt;runtime id&gt;" for analog points and
        /// "compressor-N/points/&lt;register&gt;/bits/&lt;n&gt;" for bits. TryBeginInjection and
        /// the read methods split on these same markers. For compressor 2, bit 3 of FaultWord1
        /// becomes "compressor-2/points/FaultWord1/bits/3".
        /// </summary>
        internal IReadOnlyList<AlarmFaultInjectionPoint> GetInjectionPoints()
        {
            var prefix = $"compressor-{CompressorNumber}/points/";
            var points = new List<AlarmFaultInjectionPoint>();
            foreach (var point in ActivePointCatalog.GetAllDefinitions().Where(p => p.Thresholds != null && IsCompressorOutsideRegime(p)))
            {
                // Only the points that can leave the operating regime are offered. Thresholds
                // without an alert are not offered; a limit the fault manager does not hold is
                // dropped, and a point with no remaining limits is not listed.
                var thresholds  = point.Thresholds?.Where(t => t.AlertId != null)
                    .Select(PairThresholdWithLimit)
                    .Select(t => (t.Threshold, Value: t.Limit))
                    .Where(t => t.Value.HasValue).ToArray();
                if (thresholds != null && thresholds.Length > 0)
                {
                    // Details holds one description per remaining limit, joined with " · ". Bit
                    // points below are added with true in the same constructor slot.
                    points.Add(new AlarmFaultInjectionPoint(prefix + point.RuntimeId, point.DisplayName,
                        point.EngineeringUnit, false)
                    {
                        Details = string.Join(" · ", thresholds.Select(t => DescribeInjectionLimit(t.Threshold, t.Value!.Value, point.EngineeringUnit)))
                    });
                }
            }

            foreach (var register in InjectionRegisters())
            {
                // The status word's bit layout depends on the mode, so it comes from its own
                // catalog call. Other registers are looked up by name.
                var definitions = register == "CompressorStatus"
                    ? CompressorBitPanelCatalog.GetCompressorStatusDefinitions(IsTtMode)
                    : CompressorBitPanelCatalog.GetDefinitions(register);
                foreach (var bit in definitions.Where(IsProtectionReasonBit))
                {
                    points.Add(new AlarmFaultInjectionPoint(
                        prefix + register + "/bits/" + bit.BitNumber.ToString(), register + " · " + bit.Name,
                        "bool", true));
                }
            }

            return points;
        }

        /// <summary>
        /// The kind label comes from the resource "Injection_&lt;Kind&gt;Limit", falling back to
        /// the enum name. For a rising alarm limit of 12.345 bar with a 5 s alarm delay, the text
        /// is "&lt;kind&gt; &gt; 12.35 bar (&lt;delay&gt; 5 s)". Values are shown with at most two
        /// decimals.
        /// </summary>
        private string DescribeInjectionLimit(
            CompressorPointThresholdDefinition threshold, double value, string unit)
        {
            var alert = _faultManager?.GetAllFaultDefinitions()
                .FirstOrDefault(a => a.AlertId == threshold.AlertId);
            // Alarm limits report the alarm delay, all other kinds the fault delay; an unknown
            // alert or missing fault manager shows 0 s.
            var delay = threshold.Kind == CompressorPointThresholdKind.Alarm
                ? alert?.Parameters?.AlarmDelaySeconds : alert?.Parameters?.FaultDelaySeconds;
            double delaySeconds = delay ?? 0d;
            var kind = LocalizationResourceHelper.GetString(
                "Injection_" + threshold.Kind + "Limit", threshold.Kind.ToString());
            var delayLabel = LocalizationResourceHelper.GetString("Injection_ProtectionDelay", "delay");
            return $"{kind} {(threshold.Direction == ThresholdDirection.Rising ? ">" : "<")} {value:0.##} {unit} ({delayLabel} {delaySeconds:0.##} s)";
        }

        /// <summary>
        /// Placeholder positions (Reserved, N/A, Not used) name no condition, and the status
        /// word's operating-mode bits report normal running; neither is a protection reason.
        /// </summary>
        private static bool IsProtectionReasonBit(CompressorBitDefinition bit) =>
            !(bit.Name is "Reserved" or "N/A" || bit.Name.StartsWith("Not used", StringComparison.Ordinal)
              || OperatingStatusBitNames.Contains(bit.Name));

        /// <summary>
        /// Matching is exact and case-sensitive, so a name must appear here exactly as the catalog
        /// spells it.
        /// </summary>
        private static readonly HashSet<string> OperatingStatusBitNames = new(StringComparer.Ordinal)
        {
            "Levitate Only Mode", "Manual Control Mode", "Analog Input Mode", "Modbus Network Mode",
            "IGV/EXV Reset Mode", "Ramping Up", "Partial Vane Operation", "Normal Operation",
            "Maximum Capacity", "Minimum IGV", "Idle Ready for Demand",
            "No Source Privilege", "Initializing", "Normal", "Manual", "At Max Capacity", "At Min Capacity"
        };

        /// <summary>
        /// Each mode offers seven registers, and the status word comes first in both.
        /// ReadInjectionActualValue maps these same names back to register properties.
        /// </summary>
        private IEnumerable<string> InjectionRegisters() => IsTtMode
            ? new[] { "CompressorStatus", "FaultWord1", "BearingFaults", "MotorFaults", "SensorFaults", "CCAlarms", "SensorAlarms" }
            : new[] { "CompressorStatus", "VtTFault1", "VtTFault2", "VtTFault3", "VTWarning1", "VTWarning2", "VTWarning3" };

        /// <summary>
        /// Returns false and changes nothing when any check fails. The id must be one
        /// GetInjectionPoints offers right now, so the catalog is checked again on every call. The
        /// compressor must also be running, hold no lease, and be marked operating on the shared
        /// bus, and the value must be finite.
        /// </summary>
        internal bool TryBeginInjection(string owner, string pointId, double value, bool rampEntry = false)
        {
            var point = GetInjectionPoints().FirstOrDefault(p => p.Id == pointId);
            if (!IsRunning || HasInjectionLease || point == null || !double.IsFinite(value)
                || !PlantFaultInjectionBus.Shared.IsOperating($"compressor-{CompressorNumber}"))
            {
                return false;
            }

            // Keeps the part after the prefix, for example "SuctionPressure" or
            // "FaultWord1/bits/3".
            var id = pointId.Split("/points/")[1];
            if (point.IsBoolean)
            {
                var parts = id.Split("/bits/"); int bit = int.Parse(parts[1], CultureInfo.InvariantCulture);
                // A bit takes only 0 or 1. A bit already held by the bit override service is
                // refused, so the two never fight over one position.
                if ((value != 0 && value != 1) || _bitOverrideRuntimeService.TryGetBitOverride(parts[0], bit, out _))
                {
                    return false;
                }
                _injectionRegister = parts[0]; _injectionBit = bit;
            }
            else
            {
                // A ramp entry starts from the property's current value (see the owner assignment
                // below), so that value must be finite.
                if (rampEntry && !double.IsFinite(GetInjectionProperty(id))) { return false; }
                if (_lastAutoPointValues.TryGetValue(id, out var modelValue) && !double.IsFinite(modelValue))
                {
                    return false;
                }
                var def = ActivePointCatalog.GetDefinition(id);
                // The value must survive a round trip through the register encoding. The readback
                // may differ by at most 1.0 for encoded points, or 0.11 for Raw ones. The point is
                // also refused while a manual override, an auto-return transition or, for
                // discharge temperature, the superheat override is acting on it.
                if (!_registerBindingRegistry.TryConvertPointValueToRegisterRaw(def, value, out var raw)
                    || !_registerBindingRegistry.TryConvertRegisterRawToPointValue(def, raw, out var readback)
                    || Math.Abs(value - readback) > (def.RegisterEncoding != CompressorPointValueEncoding.Raw ? 1.0 : 0.11)
                    || IsManualOverrideActiveForProperty(id)
                    || IsAutoReturnTransitionActiveForProperty(id)
                    || (id == "DischargeTemperature" && IsDischargeSuperheatOverride))
                {
                    return false;
                }
                _injectionPoint = id;
                // Records the value before injection only if none is stored yet. ReleaseInjection
                // restores from this entry, and the model reads report it.
                _lastAutoPointValues.TryAdd(id, GetInjectionProperty(id));
            }
            // For a ramp entry on an analog point, the lease starts at the present property value
            // rather than the requested one. TryUpdateInjection then moves it from there. Bit
            // injections keep the requested 0 or 1.
            _injectionOwner = owner; _injectionValue = rampEntry && _injectionPoint != null
                ? GetInjectionProperty(_injectionPoint) : value;
            // Keeps OnInjectionPropertyChanged from treating these writes as outside changes,
            // which would end the lease at once. The finally block clears the flag even if a
            // setter throws.
            _applyingInjection = true;
            try
            {
                if (_injectionPoint != null)
                {
                    SetInjectionOverrideFlag(_injectionPoint, true);
                    SetInjectionProperty(_injectionPoint, _injectionValue);
                    UpdateRuntimePointFromProperty(_injectionPoint, _injectionValue,
                        RuntimePointSource.ActiveSimulationModeOutput);
                }
                // Republishes the registers so the injected value or bit appears in them.
                RefreshInjectionRegisters();
            }
            finally { _applyingInjection = false; }
            // Subscribes only after the value is applied, so the lease's own writes are never
            // seen. Both ReleaseInjection and ApplyInjectionBit unsubscribe.
            PropertyChanged += OnInjectionPropertyChanged;
            return true;
        }

        internal double InjectionValue => _injectionValue;

        /// <summary>
        /// Reads the live value behind an injection id. An analog id returns its property, and a
        /// bit id returns 0 or 1 from the current register word. Returns null when the prefix
        /// belongs to another compressor, the bit lies outside 0–15, or the register is unknown.
        /// With FaultWord1 = 0x0008 and bit 3, (8 &gt;&gt; 3) &amp; 1 gives 1.
        /// </summary>
        internal double? ReadInjectionActualValue(string pointId)
        {
            var prefix = $"compressor-{CompressorNumber}/points/";
            if (!pointId.StartsWith(prefix, StringComparison.Ordinal)) { return null; }
            var id = pointId[prefix.Length..];
            var bitParts = id.Split("/bits/");
            if (bitParts.Length == 1) { return GetInjectionProperty(id); }
            if (!int.TryParse(bitParts[1], out var bit) || bit is < 0 or > 15) { return null; }
            ushort? status = bitParts[0] switch
            {
                "CompressorStatus" => CompressorStatus, "FaultWord1" => FaultWord1, "BearingFaults" => BearingFaults,
                "MotorFaults" => MotorFaults, "SensorFaults" => SensorFaults, "CCAlarms" => CcAlarms,
                "SensorAlarms" => SensorAlarms, "VtTFault1" => VtTFault1, "VtTFault2" => VtTFault2,
                "VtTFault3" => VtTFault3, "VTWarning1" => VtTWarning1, "VTWarning2" => VtTWarning2,
                "VTWarning3" => VtTWarning3, _ => null
            };
            return status == null ? null : (double)((status.Value >> bit) & 1);
        }

        internal bool OwnsInjection(string owner) => _injectionOwner == owner;

        /// <summary>
        /// True only for bit ids, when the bit override service holds the bit or the fault manager
        /// reports it as manually asserted.
        /// </summary>
        internal bool IsInjectionBitForced(string pointId)
        {
            var parts = pointId.Split("/points/").Last().Split("/bits/");
            return parts.Length == 2 && (HasInjectionObservationConflict(pointId) || (_faultManager?.IsManuallyAsserted(parts[0], int.Parse(parts[1])) ?? false));
        }

        /// <summary>
        /// Looks up the recorded model value by the part after "/points/". A missing or non-finite
        /// entry gives null.
        /// </summary>
        internal double? ReadInjectionModelValue(string pointId)
        {
            return _lastAutoPointValues.TryGetValue(pointId.Split("/points/").Last(), out var value) && double.IsFinite(value) ? value : null;
        }

        /// <summary>
        /// Checks the same conditions that make TryBeginInjection refuse a point. For bits, the
        /// override service must hold the bit. For analog points, a manual override, an auto-return
        /// transition or the discharge superheat override must be active.
        /// </summary>
        internal bool HasInjectionObservationConflict(string pointId)
        {
            var id = pointId.Split("/points/").Last();
            var bitParts = id.Split("/bits/");
            return bitParts.Length == 2
                ? _bitOverrideRuntimeService.TryGetBitOverride(bitParts[0], int.Parse(bitParts[1]), out _)
                : IsManualOverrideActiveForProperty(id) || IsAutoReturnTransitionActiveForProperty(id)
                  || (id == "DischargeTemperature" && IsDischargeSuperheatOverride);
        }

        /// <summary>
        /// Bit injections have no analog point, so they always count as having a finite model.
        /// </summary>
        internal bool HasFiniteInjectionModel => _injectionPoint == null
            || (_lastAutoPointValues.TryGetValue(_injectionPoint, out var v) && double.IsFinite(v));
        /// <summary>
        /// Falls back to the injected value for bit leases or when no finite model value is
        /// recorded.
        /// </summary>
        internal double InjectionModelValue => _injectionPoint != null &&
            _lastAutoPointValues.TryGetValue(_injectionPoint, out var v) && double.IsFinite(v) ? v : _injectionValue;

        /// <summary>
        /// Only the current owner of an analog lease can move the value. Bit leases have no point,
        /// so they return false here.
        /// </summary>
        internal bool TryUpdateInjection(string owner, double value)
        {
            if (!OwnsInjection(owner) || _injectionPoint is not {} point || !double.IsFinite(value)) { return false; }
            _applyingInjection = true;
            try
            {
                _injectionValue = value;
                SetInjectionProperty(point, value);
                UpdateRuntimePointFromProperty(point, value, RuntimePointSource.ActiveSimulationModeOutput);
                RefreshInjectionRegisters();
            }
            finally { _applyingInjection = false; }
            return true;
        }

        /// <summary>
        /// Does nothing without a lease, or when a different owner is named. A null owner releases
        /// any lease. With restore, the override flag is cleared, any auto-return transition is
        /// cancelled, and the recorded model value is written back if finite. Without restore, the
        /// property keeps its current value and is only republished.
        /// </summary>
        internal void ReleaseInjection(string? owner = null, bool restore = true)
        {
            if (_injectionOwner == null || (owner != null && owner != _injectionOwner)) { return; }
            PropertyChanged -= OnInjectionPropertyChanged;
            // Clears the lease before the final register refresh, so that refresh no longer
            // applies the injected bit.
            var point = _injectionPoint; _injectionOwner = _injectionPoint = _injectionRegister = null;
            if (point != null && restore)
            {
                _releasingInjection = true;
                // _releasingInjection is raised only while the override flag is cleared, and the
                // finally block lowers it even on failure.
                try { SetInjectionOverrideFlag(point, false); }
                finally { _releasingInjection = false; }
                CancelAutoReturnTransition(point);
                if (_lastAutoPointValues.TryGetValue(point, out var modelValue) && double.IsFinite(modelValue))
                {
                    SetInjectionProperty(point, modelValue);
                }
                UpdateRuntimePointFromProperty(point, GetInjectionProperty(point), RuntimePointSource.ActiveSimulationModeOutput);
            }
            else if (point != null)
            {
                UpdateRuntimePointFromProperty(point, GetInjectionProperty(point), RuntimePointSource.ActiveSimulationModeOutput);
            }
            RefreshInjectionRegisters();
        }

        /// <summary>
        /// Ends the lease without restoring when another writer changes the injected property or
        /// its override flag. For discharge temperature, a change to the superheat override also
        /// ends it. Writes made under _applyingInjection are ignored.
        /// </summary>
        private void OnInjectionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!_applyingInjection && _injectionPoint is { } point
                && (e.PropertyName == point || e.PropertyName == InjectionFlagName(point)
                   || (point == "DischargeTemperature" && e.PropertyName == "IsDischargeSuperheatOverride")))
            {
                ReleaseInjection(restore: false);
            }
        }

        /// <summary>
        /// Motor current's flag does not follow the point name. Every other point uses "Is" + name
        /// + "Override", matching SetInjectionOverrideFlag.
        /// </summary>
        private static string InjectionFlagName(string point) => point == "ActualCurrent"
            ? "IsMotorCurrentOverride" : "Is" + point + "Override";

        /// <summary>
        /// Only the six analog points handled here have a flag. Any other name is ignored.
        /// </summary>
        private void SetInjectionOverrideFlag(string point, bool value)
        {
            switch (point)
            {
                case "SuctionPressure": IsSuctionPressureOverride = value; break;
                case "DischargePressure": IsDischargePressureOverride = value; break;
                case "DischargeTemperature": IsDischargeTemperatureOverride = value; break;
                case "ActualCurrent": IsMotorCurrentOverride = value; break;
                case "InverterTemperature": IsInverterTemperatureOverride = value; break;
                case "CavityTemperature": IsCavityTemperatureOverride = value; break;
            }
        }

        /// <summary>
        /// Unknown names read as 0, which ReadInjectionActualValue passes on as is.
        /// </summary>
        private double GetInjectionProperty(string point) => point switch
        {
            "SuctionPressure" => SuctionPressure, "DischargePressure" => DischargePressure,
            "DischargeTemperature" => DischargeTemperature, "ActualCurrent" => ActualCurrent,
            "InverterTemperature" => InverterTemperature, "CavityTemperature" => CavityTemperature, _ => 0d
        };

        private void SetInjectionProperty(string point, double value)
        {
            switch (point)
            {
                case "SuctionPressure": SuctionPressure = value; break;
                case "DischargePressure": DischargePressure = value; break;
                case "DischargeTemperature": DischargeTemperature = value; break;
                case "ActualCurrent": ActualCurrent = value; break;
                case "InverterTemperature": InverterTemperature = value; break;
                case "CavityTemperature": CavityTemperature = value; break;
            }
        }

        /// <summary>
        /// Leaves words of other registers untouched. If the bit override service now holds the
        /// injected bit, the lease is dropped without restoring and the override wins. Otherwise
        /// the bit is set when the injected value is 1 and cleared otherwise. For example, 0x0004
        /// with bit 0 injected as 1 gives 0x0005.
        /// </summary>
        private ushort ApplyInjectionBit(string register, ushort value)
        {
            if (_injectionRegister != register) { return value; }
            if (_bitOverrideRuntimeService.TryGetBitOverride(register, _injectionBit, out _))
            {
                _injectionOwner = _injectionRegister = null;
                PropertyChanged -= OnInjectionPropertyChanged;
                return value;
            }
            int mask = 1 << _injectionBit;
            return (ushort)(_injectionValue == 1 ? value | mask : value & ~mask);
        }

        /// <summary>
        /// The fault manager snapshot goes first. The status word is then rebuilt from the last
        /// automatic value plus bit overrides. Finally the remaining registers are rewritten from
        /// the properties.
        /// </summary>
        private void RefreshInjectionRegisters()
        {
            ApplyFaultManagerRegisterSnapshot();
            CompressorStatus = ApplyRegisterBitOverrides("CompressorStatus", _lastAutoCompressorStatus);
            UpdateRegistersFromProperties();
        }

        /// <summary>
        /// Acts only when the shared bus says this compressor is not operating. It zeroes power,
        /// current and simulated power, and sets the state to POWER_INTERRUPTING and Fault.
        /// _suppressOverrideDetection is raised during these writes and then set back to its
        /// earlier value, so nested calls keep the outer setting.
        /// </summary>
        internal void ApplyInjectedOperatingPower()
        {
            if (PlantFaultInjectionBus.Shared.IsOperating($"compressor-{CompressorNumber}")) { return; }
            bool prior = _suppressOverrideDetection;
            try
            {
                _suppressOverrideDetection = true;
                ActualPower = 0.0; ActualCurrent = 0.0; _simulatedPowerKW = 0.0;
                CurrentStateName = "POWER_INTERRUPTING"; SystemState = SystemStateType.Fault;
                RefreshInjectionRegisters();
            }
            finally { _suppressOverrideDetection = prior; }
        }

        /// <summary>
        /// Seeds the startup threshold holding registers from the selected behavior. A table
        /// resolution is computed unless one is passed in. The table file is read as
        /// case-insensitive JSON. A missing file, or an IO, permission or JSON error, is logged and
        /// leaves the tables null for Resolve to handle. Each value is written at its register
        /// address minus the holding base, tagged as a default idle seed.
        /// </summary>
        private void RefreshStartupThresholdRegisters(CompressorBehaviorTableResolution? resolution = null)
        {
            var identity = CompressorBehaviorIdentity.Create(CompressorType, SelectedModel, SelectedRefrigerant.ToString(), ResolveLiftMode(), ResolveConfiguredVoltage(), ResolveFrequencyHz());
            resolution ??= _behaviorTableResolver.Resolve(identity, _globalSimulationConfig?.StateBasedSimulation?.TrainedTablesPath, BehaviorTableSourceMode, CompressorNumber);
            StateSimulationTableSet? tables = null;
            try { if (resolution.TablePath is { } path && File.Exists(path)) { tables = JsonSerializer.Deserialize<StateSimulationTableSet>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); } }
            catch (Exception initializeException) when (initializeException is IOException or UnauthorizedAccessException or JsonException)
            {
                Console.WriteLine($"[Compressor {CompressorNumber}] Startup threshold table unavailable: {initializeException.Message}");
            }
            var profile = _modelProfileService.Resolve(identity, CompressorNumber).Profile;
            foreach (var definition in CompressorStartupThresholdService.GetDefinitions(CompressorType))
            {
                SetRegisterCacheValue(definition.Register - MODBUS_HOLDING_BASE_ADDRESS,
                    CompressorStartupThresholdService.Resolve(definition, tables, profile), RuntimePointSource.DefaultIdleSeed, "Selected behavior startup threshold");
            }
        }
    }

    public partial class CompressorInstanceViewModel
    {
        /// <summary>
        /// VT mode also checks the bearing and VFD words, which InjectionRegisters does not offer.
        /// </summary>
        public bool HasFleetAlerts => IsTtMode
            ? FaultWord1 != 0 || BearingFaults != 0 || MotorFaults != 0 || SensorFaults != 0 || CcAlarms != 0 || SensorAlarms != 0
            : VtTFault1 != 0 || VtTFault2 != 0 || VtTFault3 != 0 || VtBearingFault != 0 || VtTWarning1 != 0 || VtTWarning2 != 0 || VtTWarning3 != 0 || VtVfdFault1Low != 0 || VtVfdFault1High != 0 || VtVfdFault2Low != 0 || VtVfdFault2High != 0 || VtVfdWarning1Low != 0 || VtVfdWarning1High != 0 || VtVfdWarning2Low != 0 || VtVfdWarning2High != 0;

        public bool HasFleetManualOverrides =>
            HasAnySystemPointOverrides || IsSpeedOverride || IsVanePositionOverride || IsStepper1Override ||
            IsStepper2Override || IsLiqTemperatureOverride || IsSpareTemperatureOverride ||
            IsEntryTemperatureOverride || IsLeaveTemperatureOverride || IsCoolingSolenoidsOverride ||
            IsSystemCardOverride || IsStatusesCardOverride || IsAlarmsCardOverride || IsFaultsCardOverride ||
            RegisterManualOverrideIndicators.Values.Any(value => value);

        /// <summary>
        /// Raises the derived flags after the base notification. Any property ending in "Override",
        /// or the indicator dictionary, refreshes HasFleetManualOverrides. IsTtMode or any
        /// "Is…Active" property refreshes HasFleetAlerts. The extra events go through the base
        /// method, so they do not come back through this override.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.PropertyName?.EndsWith("Override", StringComparison.Ordinal) == true ||
                e.PropertyName == nameof(RegisterManualOverrideIndicators))
            {
                base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(HasFleetManualOverrides)));
            }

            if (e.PropertyName == nameof(IsTtMode) ||
                (e.PropertyName?.StartsWith("Is", StringComparison.Ordinal) == true &&
                 e.PropertyName.EndsWith("Active", StringComparison.Ordinal)))
            {
                base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(HasFleetAlerts)));
            }
        }
    }
}
