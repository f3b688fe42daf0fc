/*
 * Bridges TT compressor simulation values and a shared Modbus register runtime in both directions.
 * ApplyRegisterDefaults seeds registers from per-model and per-refrigerant defaults.
 * PublishRegisters pushes a snapshot of simulated values outward, mostly through point-catalog
 * bindings and partly by fixed register offsets. ReadExternalRegisters goes the other way: it
 * resolves the access level first, gates each writable register on it, and returns only values
 * that differ from the current state beyond a tolerance. The catalog is shared by both directions,
 * and self-echo filtering compares structured register sources so values this adapter published
 * are not read back as external changes.
 */
using System;
using System.Collections.Generic;
using CompressorRegisterRuntime = global::TelteRex.Services.CompressorRegisterRuntime;
using TtFaultRegisterMap = global::TelteRex.Services.TtFaultRegisterMap;
using TtCompressorProtocolPublishData = global::TelteRex.Services.TtCompressorProtocolPublishData;
using TtRegisterDefaultEntry = global::TelteRex.Services.TtRegisterDefaultEntry;
using TtRegisterDefaultsService = global::TelteRex.Services.TtRegisterDefaultsService;
using CompressorPointCatalog = global::TelteRex.Services.CompressorPointCatalog;
using TTPointCatalog = global::TelteRex.Services.TTPointCatalog;
using RegisterBindingRegistry = global::TelteRex.Services.RegisterBindingRegistry;
using TtCompressorProtocolRules = global::TelteRex.Services.TtCompressorProtocolRules;
using CompressorProtocolPublishResult = global::TelteRex.Services.CompressorProtocolPublishResult;
using CompressorProtocolPublishServices = global::TelteRex.Services.CompressorProtocolPublishServices;
using CompressorProtocolPublishSnapshot = global::TelteRex.Services.CompressorProtocolPublishSnapshot;
using CompressorProtocolReadResult = global::TelteRex.Services.CompressorProtocolReadResult;
using CompressorProtocolReadServices = global::TelteRex.Services.CompressorProtocolReadServices;
using CompressorProtocolReadSnapshot = global::TelteRex.Services.CompressorProtocolReadSnapshot;
using CompressorProtocolReadState = global::TelteRex.Services.CompressorProtocolReadState;

namespace TelteRex.Services
{
    internal sealed class TtCompressorProtocolRuntimeAdapter : ICompressorTypeRuntimeAdapter
    {
        /// <summary>
        /// Raw register offsets used directly as keys into the register runtime and the externally
        /// written register dictionary, bypassing the point catalog bindings used for named points.
        /// </summary>
        private const int TtRegDemand = 27;
        private const int TtRegFaultWord1 = 25;
        private const int TtRegBearingFaults = 97;
        private const int TtRegMotorFaults = 105;
        private const int TtRegSensorFaults = 287;
        private const int TtRegCcAlarms = 26;
        private const int TtRegSensorAlarms = 289;
        private const int TtRegCompressorStatus = 28;
        private const int TtRegCompressorTypeRefrigerant = 412;
        private const int TtRegShutdownTimerMax = 413;
        private const int TtRegCcVersion1 = 2043;
        private const int TtRegCcVersion2 = 2044;

        /// <summary>
        /// Offsets an external Modbus client may write; apart from the access-level register
        /// itself, each read below is gated by CanApplyTtRegisterWrite using the access level
        /// resolved in that same call.
        /// </summary>
        private const int TtRegUnifiedAccessLevel = 424;
        private const int TtRegChokeControlTarget = 62;
        private const int TtRegSurgeControlTarget = 71;
        private const int TtRegShutdownSpeed = 397;
        private const int TtRegShutdownTimer = 398;
        private const int TtRegControlledAssistShutdownConfig = 415;
        private const int TtRegSuctionPressureSensorFactor = 57;
        private const int TtRegSuctionPressureSensorDelay = 58;

        /// <summary>
        /// Exposes the same catalog instance that WritePoint, TryReadPointUpdate and
        /// ShouldIgnoreSelfEcho use for runtime-ID lookups.
        /// </summary>
        public CompressorPointCatalog Catalog => _catalog;

        private readonly TTPointCatalog _catalog = new();
        /// <summary>
        /// Used only by ApplyRegisterDefaults; publish and read paths take their binding registry
        /// from the services argument instead.
        /// </summary>
        private readonly RegisterBindingRegistry _registerBindingRegistry = new();
        private readonly TtRegisterDefaultsService _defaultsService = new();
        /// <summary>
        /// Static and shared by all instances; hands the fault and alarm word offsets to the fault
        /// composition service during publish.
        /// </summary>
        private static readonly TtFaultRegisterMap FaultRegisterMap = new(
            FaultWord1Offset: TtRegFaultWord1,
            BearingFaultsOffset: TtRegBearingFaults,
            MotorFaultsOffset: TtRegMotorFaults,
            SensorFaultsOffset: TtRegSensorFaults,
            CcAlarmsOffset: TtRegCcAlarms,
            SensorAlarmsOffset: TtRegSensorAlarms);

        /// <summary>
        /// Looks up defaults for the model and refrigerant, maps each entry's Modbus address to a
        /// register offset, and hands the value to the caller's callback tagged DefaultIdleSeed
        /// with the entry name as writer. Writes go only through that callback, never directly into
        /// registerRuntime.
        /// </summary>
        public void ApplyRegisterDefaults(
            CompressorRegisterRuntime registerRuntime,
            string selectedModel,
            RefrigerantProperties.RefrigerantType selectedRefrigerant,
            int accessLevelValue,
            Action<int, ushort, TelteRex.Models.RuntimePointSource, string> setRegisterCacheValue)
        {
            var defaults = _defaultsService.GetDefaultsForModel(selectedModel, selectedRefrigerant);
            foreach (TtRegisterDefaultEntry entry in defaults)
            {
                // Entries whose address has no binding are skipped silently, so a defaults table
                // may list addresses this register map does not expose.
                if (!_registerBindingRegistry.TryGetRegisterOffset(entry.ModbusAddress, out int registerOffset))
                    continue;

                setRegisterCacheValue(
                    registerOffset,
                    entry.Value,
                    TelteRex.Models.RuntimePointSource.DefaultIdleSeed,
                    entry.Name);
            }
        }

        /// <summary>
        /// Writes every published point for one cycle and returns the stepper values written, which
        /// the read path later compares against its state's Stepper1LastWrittenValue and
        /// Stepper2LastWrittenValue to tell external target changes from its own output.
        /// </summary>
        public CompressorProtocolPublishResult PublishRegisters(
            CompressorRegisterRuntime registerRuntime,
            CompressorProtocolPublishServices services,
            CompressorProtocolPublishSnapshot snapshot)
        {
            // Only registerRuntime and services are null-checked here; snapshot is dereferenced
            // straight away on the next line.
            ArgumentNullException.ThrowIfNull(registerRuntime);
            ArgumentNullException.ThrowIfNull(services);

            // A snapshot without TT data is treated as a programming error rather than a skipped
            // publish.
            TtCompressorProtocolPublishData data = snapshot.Tt ?? throw new InvalidOperationException("TT publish snapshot is missing.");
            TelteRex.Models.RuntimePointSource source = snapshot.Source;
            // When the snapshot names no writer, the class name becomes the structured-tracking
            // writer for every register set below.
            string writer = snapshot.LastWriter ?? nameof(TtCompressorProtocolRuntimeAdapter);

            WritePoint(services, registerRuntime, "SpeedFromDemand", data.SpeedFromDemand, source, writer);
            // Booleans go out as 1.0 or 0.0 and enums as their integer values, because WritePoint
            // only carries doubles.
            WritePoint(services, registerRuntime, "Interlock", data.Interlock ? 1.0 : 0.0, source, writer);
            WritePoint(services, registerRuntime, "DemandFeedback", data.DemandFeedback, source, writer);
            WritePoint(services, registerRuntime, "Stepper1", data.Stepper1, source, writer);
            WritePoint(services, registerRuntime, "Stepper2", data.Stepper2, source, writer);
            WritePoint(services, registerRuntime, "ControlMode", (int)data.ControlMode, source, writer);
            WritePoint(services, registerRuntime, "SystemState", (int)data.SystemState, source, writer);
            WritePoint(services, registerRuntime, "ChokeSpeed", data.ChokeSpeed, source, writer);
            WritePoint(services, registerRuntime, "SurgeSpeed", data.SurgeSpeed, source, writer);
            WritePoint(services, registerRuntime, "IgvPosition", data.IgvPosition, source, writer);
            WritePoint(services, registerRuntime, "ShutdownSpeed", data.ShutdownSpeed, source, writer);
            WritePoint(services, registerRuntime, "ShutdownTimerSetting", data.ShutdownTimerSetting, source, writer);
            WritePoint(services, registerRuntime, "ShutdownTimeRemaining", data.ShutdownTimeRemaining, source, writer);
            WritePoint(services, registerRuntime, "ControlledAssistShutdownOnInterlockOpen", data.ControlledAssistShutdownOnInterlockOpen ? 1.0 : 0.0, source, writer);
            WritePoint(services, registerRuntime, "AccessLevel", (int)data.AccessLevel, source, writer);
            // Written by offset rather than through the catalog. Clamping to 0..65535 first keeps
            // the checked cast from overflowing, e.g. 70000 becomes 65535 and -5 becomes 0.
            registerRuntime.SetValue(TtRegShutdownTimerMax, checked((ushort)Math.Clamp(data.ShutdownTimerSettingMaxValue, 0, ushort.MaxValue)), useStructuredTracking: true, source: source, lastWriter: writer);

            WritePoint(services, registerRuntime, "SuctionPressure", data.SuctionPressure, source, writer);
            WritePoint(services, registerRuntime, "SuctionTemperature", data.SuctionTemperature, source, writer);
            // Derived values are tagged DerivedValueCalculation whatever the snapshot source, so
            // they are never recorded as ExternalModbusWrite and remain eligible for self-echo
            // suppression on read.
            WritePoint(services, registerRuntime, "SuctionSatTemperature", data.SuctionSatTemperature, TelteRex.Models.RuntimePointSource.DerivedValueCalculation, writer);
            WritePoint(services, registerRuntime, "SuctionSuperheat", data.SuctionSuperheat, TelteRex.Models.RuntimePointSource.DerivedValueCalculation, writer);
            WritePoint(services, registerRuntime, "DischargePressure", data.DischargePressure, source, writer);
            WritePoint(services, registerRuntime, "ActualCurrent", data.ActualCurrent, source, writer);
            WritePoint(services, registerRuntime, "ScrTemperature", data.ScrTemperature, source, writer);
            WritePoint(services, registerRuntime, "DischargeTemperature", data.DischargeTemperature, source, writer);
            WritePoint(services, registerRuntime, "DischargeSatTemperature", data.DischargeSatTemperature, TelteRex.Models.RuntimePointSource.DerivedValueCalculation, writer);
            WritePoint(services, registerRuntime, "MainsVoltage", data.MainsVoltage, source, writer);
            WritePoint(services, registerRuntime, "InverterTemperature", data.InverterTemperature, source, writer);
            WritePoint(services, registerRuntime, "ActualPower", data.ActualPower, source, writer);
            WritePoint(services, registerRuntime, "RequestedPower", data.RequestedPower, source, writer);
            WritePoint(services, registerRuntime, "CavityTemperature", data.CavityTemperature, source, writer);
            WritePoint(services, registerRuntime, "CoolingSolenoids", data.CoolingSolenoids, source, writer);
            WritePoint(services, registerRuntime, "LiqTemperature", data.LiqTemperature, source, writer);
            WritePoint(services, registerRuntime, "SparePressure", data.SparePressure, source, writer);
            WritePoint(services, registerRuntime, "SpareTemperature", data.SpareTemperature, source, writer);
            WritePoint(services, registerRuntime, "EntryTemperature", data.EntryTemperature, source, writer);
            WritePoint(services, registerRuntime, "LeaveTemperature", data.LeaveTemperature, source, writer);

            // Fault and alarm words are composed by the fault service using the static offset map,
            // not written point by point here.
            services.FaultRegisterCompositionService.PublishTt(
                registerRuntime,
                FaultRegisterMap,
                data.FaultSnapshot,
                source,
                writer);

            registerRuntime.SetValue(
                TtRegCompressorStatus,
                data.CompressorStatus,
                useStructuredTracking: true,
                source: source,
                lastWriter: writer);
            // When no model/refrigerant value is supplied, the register keeps whatever it already
            // held.
            if (data.ModelRefrigerantValue.HasValue)
            {
                registerRuntime.SetValue(
                    TtRegCompressorTypeRefrigerant,
                    data.ModelRefrigerantValue.Value,
                    useStructuredTracking: true,
                    source: source,
                    lastWriter: writer);
            }
            // Packs the low nibble of major into bits 12-15 and of minor into bits 8-11, leaving
            // the low byte zero, e.g. major 2, minor 3 gives 0x2300 (8960); major 17 is masked to
            // 1.
            registerRuntime.SetValue(
                TtRegCcVersion1,
                (ushort)(((data.CcMajor & 0x0F) << 12) |
                         ((data.CcMinor & 0x0F) << 8)),
                useStructuredTracking: true,
                source: TelteRex.Models.RuntimePointSource.DefaultIdleSeed,
                lastWriter: writer);
            // Revision goes in its own register, clamped so the checked cast cannot overflow; both
            // version registers are tagged DefaultIdleSeed rather than the snapshot source.
            registerRuntime.SetValue(
                TtRegCcVersion2,
                checked((ushort)Math.Clamp(data.CcRevision, 0, ushort.MaxValue)),
                useStructuredTracking: true,
                source: TelteRex.Models.RuntimePointSource.DefaultIdleSeed,
                lastWriter: writer);

            return new CompressorProtocolPublishResult(
                Stepper1LastWrittenValue: data.Stepper1,
                Stepper2LastWrittenValue: data.Stepper2);
        }

        /// <summary>
        /// Turns register values written by an external client into property updates and stepper
        /// targets, gating writable registers on access level and suppressing changes within
        /// tolerance. The returned result carries updates only; nothing is applied to the model
        /// here.
        /// </summary>
        public CompressorProtocolReadResult ReadExternalRegisters(
            CompressorProtocolReadServices services,
            CompressorProtocolReadSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(snapshot);

            CompressorProtocolReadResult result = new();
            IReadOnlyDictionary<int, ushort> regs = snapshot.Registers;
            CompressorProtocolReadState state = snapshot.State;
            // Starts from the access level already held in state; it is replaced only when the
            // access register is present.
            TelteRex.Models.CompressorAccessLevel accessLevel = state.AccessLevel;

            // Must run before any CanApplyTtRegisterWrite call, since a client writing an access
            // code and a gated register together should be judged at the newly resolved level. The
            // resolved enum value, not the raw code, is written back to the register.
            if (regs.TryGetValue(TtRegUnifiedAccessLevel, out var accessCode))
            {
                var applied = ResolveTtAccessLevel(accessCode, state.TtOemAccessCode);
                accessLevel = applied;
                result.AddPropertyUpdate("AccessLevel", applied);
                snapshot.RegisterRuntime.SetValue(
                    TtRegUnifiedAccessLevel,
                    (ushort)accessLevel,
                    useStructuredTracking: true,
                    source: TelteRex.Models.RuntimePointSource.ExternalModbusWrite,
                    lastWriter: "ApplyTtAccessCode");
            }

            if (CanApplyTtRegisterWrite(TtRegDemand, accessLevel))
            {
                // Demand is the only catalog-bound point here that is gated on access level; its
                // tolerance is 0.01.
                TryReadPointUpdate(services, snapshot, result, "Demand", 0.01);
            }

            if (regs.TryGetValue(TtRegChokeControlTarget, out var stepper1Raw))
            {
                // Raw value is in tenths, e.g. 455 becomes 45.5. A target within 0.1 of the value
                // last published is treated as this adapter's own output and ignored.
                double stepper1 = stepper1Raw / 10.0;
                if (Math.Abs(stepper1 - state.Stepper1LastWrittenValue) > 0.1 &&
                    CanApplyTtRegisterWrite(TtRegChokeControlTarget, accessLevel))
                {
                    // Stepper targets are reported through dedicated result fields and change
                    // flags, not as property updates.
                    result.TtStepper1Target = stepper1;
                    result.NotifyStepper1TargetChanged = true;
                }
            }

            if (regs.TryGetValue(TtRegSurgeControlTarget, out var stepper2Raw))
            {
                double stepper2 = stepper2Raw / 10.0;
                if (Math.Abs(stepper2 - state.Stepper2LastWrittenValue) > 0.1 &&
                    CanApplyTtRegisterWrite(TtRegSurgeControlTarget, accessLevel))
                {
                    result.TtStepper2Target = stepper2;
                    result.NotifyStepper2TargetChanged = true;
                }
            }

            if (regs.TryGetValue(TtRegShutdownSpeed, out var shutdownSpeed) &&
                CanApplyTtRegisterWrite(TtRegShutdownSpeed, accessLevel))
            {
                // The raw register value is compared unscaled against the current ShutdownSpeed
                // with a 0.01 tolerance.
                AddIfChanged(result, state, "ShutdownSpeed", shutdownSpeed);
            }

            if (regs.TryGetValue(TtRegShutdownTimer, out var shutdownTimer) &&
                CanApplyTtRegisterWrite(TtRegShutdownTimer, accessLevel))
            {
                // Clamped to the state's maximum, e.g. raw 900 with a maximum of 600 reports 600.
                // Math.Clamp throws if that maximum is negative.
                AddIfChanged(
                    result,
                    state,
                    "ShutdownTimerSetting",
                    Math.Clamp((int)shutdownTimer, 0, state.ShutdownTimerSettingMaxValue));
            }

            if (regs.TryGetValue(TtRegControlledAssistShutdownConfig, out var orientationCode) &&
                CanApplyTtRegisterWrite(TtRegControlledAssistShutdownConfig, accessLevel))
            {
                // Any nonzero value means enabled.
                AddIfChanged(result, state, "ControlledAssistShutdownOnInterlockOpen", orientationCode != 0);
            }

            if (regs.TryGetValue(TtRegSuctionPressureSensorFactor, out var suctionFactorRaw) &&
                CanApplyTtRegisterWrite(TtRegSuctionPressureSensorFactor, accessLevel))
            {
                // Raw value is in thousandths, e.g. 1250 becomes 1.25. The same factor is applied
                // to both the suction-low fault bit and the matching alarm; with no fault manager
                // only the register is re-recorded.
                double factor = suctionFactorRaw / 1000.0;
                snapshot.FaultManager?.UpdateAlarmFaultFactor("FaultWord1_Bit2", factor);
                snapshot.FaultManager?.UpdateAlarmFaultFactor("CCAlarm_SuctionPressureLow", factor);
                // The raw value is stored back as an external write so later self-echo checks see
                // it as client-written.
                snapshot.RegisterRuntime.SetValue(
                    TtRegSuctionPressureSensorFactor,
                    suctionFactorRaw,
                    useStructuredTracking: true,
                    source: TelteRex.Models.RuntimePointSource.ExternalModbusWrite,
                    lastWriter: "TT suction pressure factor");
            }

            if (regs.TryGetValue(TtRegSuctionPressureSensorDelay, out var suctionDelay) &&
                CanApplyTtRegisterWrite(TtRegSuctionPressureSensorDelay, accessLevel))
            {
                // The delay is passed unscaled to both the fault and the alarm.
                snapshot.FaultManager?.UpdateFaultDelay("FaultWord1_Bit2", suctionDelay);
                snapshot.FaultManager?.UpdateAlarmDelay("CCAlarm_SuctionPressureLow", suctionDelay);
                snapshot.RegisterRuntime.SetValue(
                    TtRegSuctionPressureSensorDelay,
                    suctionDelay,
                    useStructuredTracking: true,
                    source: TelteRex.Models.RuntimePointSource.ExternalModbusWrite,
                    lastWriter: "TT suction pressure delay");
            }

            // These points are read without any access-level gate; tolerances are chosen per
            // point, e.g. 0.5 for current and voltage versus 0.05 for most temperatures and
            // pressures.
            TryReadPointUpdate(services, snapshot, result, "AnalogOutputMode", 0.01);
            TryReadPointUpdate(services, snapshot, result, "AnalogOutputRaw", 0.01);
            TryReadPointUpdate(services, snapshot, result, "SuctionPressure", 0.05);
            TryReadPointUpdate(services, snapshot, result, "DischargePressure", 0.05);
            TryReadPointUpdate(services, snapshot, result, "SuctionTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "DischargeTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "ActualCurrent", 0.5);
            TryReadPointUpdate(services, snapshot, result, "ActualPower", 0.05);
            TryReadPointUpdate(services, snapshot, result, "RequestedPower", 0.05);
            TryReadPointUpdate(services, snapshot, result, "MainsVoltage", 0.5);
            TryReadPointUpdate(services, snapshot, result, "IgvPosition", 0.1);
            TryReadPointUpdate(services, snapshot, result, "ScrTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "InverterTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "CavityTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "LiqTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "SparePressure", 0.05);
            TryReadPointUpdate(services, snapshot, result, "SpareTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "EntryTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "LeaveTemperature", 0.05);
            // Reported as an integer after rounding. Math.Round defaults to banker's rounding, so
            // 2.5 becomes 2 and 2.6 becomes 3; the tolerance check still uses the unrounded value.
            TryReadPointUpdate(services, snapshot, result, "CoolingSolenoids", 0.5, value => (int)Math.Round(value));
            TryReadPointUpdate(services, snapshot, result, "SuctionSatTemperature", 0.05);
            TryReadPointUpdate(services, snapshot, result, "DischargeSatTemperature", 0.05);

            // The motor fault word is only re-recorded as an external write; it produces no
            // property update.
            if (regs.TryGetValue(TtRegMotorFaults, out var motorFaultsWord))
            {
                snapshot.RegisterRuntime.SetValue(
                    TtRegMotorFaults,
                    motorFaultsWord,
                    useStructuredTracking: true,
                    source: TelteRex.Models.RuntimePointSource.ExternalModbusWrite,
                    lastWriter: "TT motor faults");
            }

            return result;
        }

        /// <summary>
        /// Delegates to the synchronization service with structured tracking on. The service's
        /// return value is ignored, so a runtime ID with no binding is skipped without error.
        /// </summary>
        private void WritePoint(
            CompressorProtocolPublishServices services,
            CompressorRegisterRuntime registerRuntime,
            string runtimeId,
            double pointValue,
            TelteRex.Models.RuntimePointSource source,
            string writer)
        {
            services.PointRegisterSynchronizationService.TryWritePointToRegister(
                _catalog,
                services.RegisterBindingRegistry,
                registerRuntime,
                runtimeId,
                pointValue,
                useStructuredTracking: true,
                source: source,
                lastWriter: writer);
        }

        /// <summary>
        /// Skips values this adapter itself published, decodes the point through its catalog
        /// binding, then reports it when no current value exists or the difference exceeds
        /// tolerance. For example, with tolerance 0.05 and a current 3.00, a read of 3.04 is
        /// dropped and 3.06 is reported.
        /// </summary>
        private void TryReadPointUpdate(
            CompressorProtocolReadServices services,
            CompressorProtocolReadSnapshot snapshot,
            CompressorProtocolReadResult result,
            string runtimeId,
            double tolerance,
            Func<double, object>? valueTransform = null)
        {
            if (ShouldIgnoreSelfEcho(services, snapshot, runtimeId))
                return;

            // The read is recorded as ExternalModbusWrite, with the runtime ID as writer.
            if (!services.PointRegisterSynchronizationService.TryReadPointFromRegisters(
                    _catalog,
                    services.RegisterBindingRegistry,
                    snapshot.RegisterRuntime,
                    snapshot.RuntimeContext,
                    snapshot.Registers,
                    runtimeId,
                    useStructuredTracking: true,
                    pointValue: out double pointValue,
                    source: TelteRex.Models.RuntimePointSource.ExternalModbusWrite,
                    lastWriter: runtimeId))
            {
                return;
            }

            if (!snapshot.State.CurrentPointValues.TryGetValue(runtimeId, out double currentValue) ||
                Math.Abs(currentValue - pointValue) > tolerance)
            {
                // Any transform changes only the reported value, not the comparison above.
                result.AddPropertyUpdate(runtimeId, valueTransform == null ? pointValue : valueTransform(pointValue));
            }
        }

        /// <summary>
        /// Returns true only when the register still holds exactly the raw value the runtime last
        /// recorded from a non-external source, meaning it is the adapter's own published value and
        /// not a client write.
        /// </summary>
        private bool ShouldIgnoreSelfEcho(
            CompressorProtocolReadServices services,
            CompressorProtocolReadSnapshot snapshot,
            string runtimeId)
        {
            // A point with no definition, no Modbus address or no binding cannot be matched, so it
            // is never suppressed.
            if (!_catalog.TryGetDefinition(runtimeId, out var def) ||
                !def.ModbusAddress.HasValue ||
                !services.RegisterBindingRegistry.TryGetRegisterOffset(def.ModbusAddress.Value, out int registerOffset))
            {
                return false;
            }

            // If the register was not written externally this cycle or has no structured history,
            // the read goes ahead.
            if (!snapshot.Registers.TryGetValue(registerOffset, out ushort regValue) ||
                !snapshot.RegisterRuntime.TryGetStructuredValue(registerOffset, out TelteRex.Models.RuntimeRegisterValue sv))
            {
                return false;
            }

            return sv.Source != TelteRex.Models.RuntimePointSource.ExternalModbusWrite && sv.RawValue == regValue;
        }

        /// <summary>
        /// Adds an update when the new value differs from state, using 0.01 tolerance for numbers.
        /// The original object (ushort, int or bool) is what gets reported, not its double
        /// conversion.
        /// </summary>
        private static void AddIfChanged(
            CompressorProtocolReadResult result,
            CompressorProtocolReadState state,
            string propertyName,
            object value)
        {
            if (value is bool boolValue)
            {
                // Only this one boolean property has a stored current value, read as true above
                // 0.5. For any other name, or a missing entry, current is taken as false.
                bool current = propertyName == "ControlledAssistShutdownOnInterlockOpen" &&
                               state.CurrentPointValues.GetValueOrDefault("ControlledAssistShutdownOnInterlockOpen") > 0.5;
                if (current != boolValue)
                    result.AddPropertyUpdate(propertyName, value);
                return;
            }

            double newValue = Convert.ToDouble(value);
            // A missing current value always produces an update.
            if (!state.CurrentPointValues.TryGetValue(propertyName, out double currentValue) ||
                Math.Abs(currentValue - newValue) > 0.01)
            {
                result.AddPropertyUpdate(propertyName, value);
            }
        }

        private static string FormatCcVersion(int major, int minor, int revision)
        {
            return $"{major}.{minor}.{revision}";
        }

        private static TelteRex.Models.CompressorAccessLevel ResolveTtAccessLevel(ushort accessCode, int oemAccessCode)
        {
            // Access resolution lives entirely in the shared rules, which also receive the OEM
            // code held in state.
            return TtCompressorProtocolRules.ResolveAccess(accessCode, oemAccessCode);
        }

        private static bool CanApplyTtRegisterWrite(int registerOffset, TelteRex.Models.CompressorAccessLevel accessLevel)
        {
            // The per-register access rule is shared with the rest of the TT protocol code, keyed
            // by raw offset.
            return TtCompressorProtocolRules.CanApply(registerOffset, accessLevel);
        }
    }
}
