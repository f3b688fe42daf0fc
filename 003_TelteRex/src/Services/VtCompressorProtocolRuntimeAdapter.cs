/*
 * Maps a VT-family compressor simulation to and from its Modbus register image. PublishRegisters
 * takes a publish snapshot and writes catalog points, specially encoded registers, derived monitor
 * values, composed fault words, and clock and identity registers into the shared
 * CompressorRegisterRuntime, tagging each write with a source and a writer name.
 * ReadExternalRegisters goes the other way. It resolves access codes first, so every later
 * access-gated check uses the new level, then returns property updates only where a register value
 * moved past a tolerance. ApplyRegisterDefaults seeds the runtime from per-model defaults and the
 * selected refrigerant. The single point catalog held here is used in both directions.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class VtCompressorProtocolRuntimeAdapter : ICompressorTypeRuntimeAdapter
{
    /// <summary>
    /// Shared by the Catalog property, WritePoint, TryReadPointUpdate and ShouldIgnoreSelfEcho, so
    /// published and read points resolve through the same definitions.
    /// </summary>
    private readonly VTPointCatalog _catalog = new VTPointCatalog();
    /// <summary>
    /// Supplies the per-model default register entries; only ApplyRegisterDefaults uses it.
    /// </summary>
    private readonly VtRegisterDefaultsService _defaultsService = new VtRegisterDefaultsService();
    /// <summary>
    /// Offsets 45 to 50 also appear as literals in the TtFaultRegisterMap part of FaultRegisterMap
    /// below, so changing these constants alone does not move that map.
    /// </summary>
    private const int VtRegFaultWord1 = 45;
    private const int VtRegBearingFaults = 46;
    private const int VtRegMotorFaults = 47;
    private const int VtRegSensorFaults = 48;
    private const int VtRegCcAlarms = 49;
    private const int VtRegSensorAlarms = 50;
    /// <summary>
    /// Handed to FaultRegisterMap together with the fault words, and written by the fault
    /// composition service, not directly here.
    /// </summary>
    private const int VtRegCompressorStatus = 3907;
    private const int VtRegRefrigerant = 3934;
    /// <summary>
    /// Access entry pair. ReadExternalRegisters treats a non-zero value in either register as a
    /// login attempt, and both publish and read pass them to SyncAccessRegisters.
    /// </summary>
    private const int VtRegUserIdentificationCodeEntry = 4799;
    private const int VtRegAccessCodeEntry = 4800;
    /// <summary>
    /// Both registers only ever carry 0, 1 or 2 after NormalizeVtConnectionSource, on publish and
    /// on read.
    /// </summary>
    private const int VtRegWritePrivilege = 4829;
    private const int VtRegConnectedTo = 4830;
    /// <summary>
    /// One 32-bit power factor split across two registers. SetRegisterPair puts the low 16 bits at
    /// 3932 and the high 16 bits at 3931.
    /// </summary>
    private const int VtRegPowerFactorHigh = 3931;
    private const int VtRegPowerFactorLow = 3932;
    private const int VtRegFrontRadialOrbitDisplacement = 3949;
    private const int VtRegRearRadialOrbitDisplacement = 3950;
    /// <summary>
    /// Added to gauge pressures in CalculateVtPressureRatio to turn them into absolute pressures
    /// before dividing.
    /// </summary>
    private const double VtAtmosphericPsi = 14.696;
    /// <summary>
    /// Fixed supply voltages published on every call regardless of snapshot data: 17 V and 250 V at
    /// scale 100, 24 V at scale 10.
    /// </summary>
    private const double VtNominal17Vdc = 17.0;
    private const double VtNominal24Vdc = 24.0;
    private const double VtNominal250Vdc = 250.0;
    /// <summary>
    /// Written unscaled to VtRegInputFrequency on every publish.
    /// </summary>
    private const ushort VtInputFrequency60Hz = 1;
    /// <summary>
    /// These fault offsets, and the VFD fault and warning offsets below, repeat as literals in
    /// FaultRegisterMap.
    /// </summary>
    private const int VtRegVtFault1 = 6313;
    private const int VtRegVtFault2 = 6314;
    private const int VtRegVtBearingFault = 6299;
    /// <summary>
    /// VFD fault and warning words are 32-bit values held as Low/High register pairs.
    /// </summary>
    private const int VtRegVfdFault1Low = 6430;
    private const int VtRegVfdFault1High = 6431;
    private const int VtRegVfdFault2Low = 6432;
    private const int VtRegVfdFault2High = 6433;
    private const int VtRegVtFault3 = 6564;
    /// <summary>
    /// Published through EncodeInterlock, and read back through DecodeInterlock when the access
    /// level permits the write.
    /// </summary>
    private const int VtRegInterlock = 7499;
    /// <summary>
    /// The staging group is synced by VtStagingRuntimeService on publish. Max steps, open speed and
    /// close speed are also accepted from external writes.
    /// </summary>
    private const int VtRegStagingPosition = 8433;
    private const int VtRegStagingMaxSteps = 8436;
    private const int VtRegStagingOpenSpeed = 8438;
    private const int VtRegStagingCloseSpeed = 8439;
    private const int VtRegVtWarning1 = 6315;
    private const int VtRegVtWarning2 = 6316;
    private const int VtRegVtWarning3 = 6565;
    /// <summary>
    /// Delay register handed to ApplyExternalDelayRegisters. The matching timer-remaining register
    /// is written on each publish, clamped to 0..65535.
    /// </summary>
    private const int VtRegLowDischargeSuperheatFaultDelay = 6573;
    private const int VtRegLowDischargeSuperheatFaultTimerRemaining = 6618;
    private const int VtRegVfdWarning1Low = 9073;
    private const int VtRegVfdWarning1High = 9074;
    private const int VtRegVfdWarning2Low = 9075;
    private const int VtRegVfdWarning2High = 9076;
    private const int VtRegSmtPowerFactor = 4040;
    /// <summary>
    /// The CCM, CIM actual and CIM valid version triples all receive the same firmware major, minor
    /// and revision.
    /// </summary>
    private const int VtRegCimValidMajor = 6525;
    private const int VtRegCimValidMinor = 6526;
    private const int VtRegCimValidRevision = 6527;
    /// <summary>
    /// Clock registers are filled from local DateTime.Now on each publish. The EncodeVtRtc helpers
    /// show the bit packing.
    /// </summary>
    private const int VtRegRtcMinutesSeconds = 7510;
    private const int VtRegRtcHours = 7511;
    private const int VtRegRtcDate = 7512;
    private const int VtRegDcDcTemperature = 7521;
    private const int VtRegStatorCoolingTemperature = 7522;
    private const int VtReg24VdcActualVoltage = 7528;
    private const int VtReg250VdcCcmExternalVoltage = 7534;
    private const int VtReg17VdcActualVoltage = 7535;
    private const int VtRegRtcTimeZone = 7585;
    private const int VtRegCcmMajor = 7911;
    private const int VtRegCcmMinor = 7912;
    private const int VtRegCcmRevision = 7913;
    private const int VtRegCimActualMajor = 7916;
    private const int VtRegCimActualMinor = 7917;
    private const int VtRegCimActualRevision = 7918;
    private const int VtRegConfigPartMajor = 7924;
    private const int VtRegConfigPartMinor = 7925;
    private const int VtRegConfigRevision = 7926;
    /// <summary>
    /// Receives the model code chosen in ResolveVtIdentity.
    /// </summary>
    private const int VtRegCompressorModel = 7927;
    /// <summary>
    /// Start offsets of four-register serial blocks written by SetSequentialRegisters, so the
    /// blocks cover 7936..7939 and 7940..7943.
    /// </summary>
    private const int VtRegCcmSerialPart1 = 7936;
    private const int VtRegCimSerialPart1 = 7940;
    /// <summary>
    /// PublishVtBearingMonitorRegisters writes constant zero to every one of these bearing
    /// registers.
    /// </summary>
    private const int VtRegBearingAxialUnbalance = 7117;
    private const int VtRegBearingFrontRadialUnbalance = 7118;
    private const int VtRegBearingRearRadialUnbalance = 7119;
    private const int VtRegBearingAxialForce = 7120;
    private const int VtRegBearingFrontXForce = 7121;
    private const int VtRegBearingFrontYForce = 7122;
    private const int VtRegBearingRearXForce = 7123;
    private const int VtRegBearingRearYForce = 7124;
    private const int VtRegBearingFrontRadialOrbit = 7125;
    private const int VtRegBearingRearRadialOrbit = 7126;
    private const int VtRegBearingFaultWord = 7134;
    private const int VtRegExpectedVfdSwMajor = 8712;
    private const int VtRegExpectedVfdSwMinor = 8713;
    /// <summary>
    /// Start of a 20-register string block, 8914..8933, with one character code per register. The
    /// actual-model block at 9097 covers 9097..9116.
    /// </summary>
    private const int VtRegExpectedVfdModelStart = 8914;
    private const int VtRegInputFrequency = 9060;
    private const int VtRegDcBusVoltage = 9062;
    /// <summary>
    /// Motor RMS current and motor kW are 32-bit values in hundredths, stored as Low/High pairs.
    /// </summary>
    private const int VtRegMotorRmsCurrentLow = 9063;
    private const int VtRegMotorRmsCurrentHigh = 9064;
    private const int VtRegVfdHeatsinkTemperature = 9078;
    private const int VtRegMotorMainActualValue = 9081;
    private const int VtRegVfdBackEmf = 9082;
    private const int VtRegVfdPowerElectronicsTemperature = 9083;
    private const int VtRegMotorRmsVoltage = 9084;
    private const int VtRegMotorKwLow = 9085;
    private const int VtRegMotorKwHigh = 9086;
    private const int VtRegActualVfdModelStart = 9097;
    private const int VtRegVfdSwMajor = 9126;
    private const int VtRegVfdSwMinor = 9127;
    private const int VtVfdModelRegisterLength = 20;
    /// <summary>
    /// Static map handed to FaultRegisterCompositionService.PublishVt. It pairs the
    /// TtFaultRegisterMap block of offsets 45 to 50 with the compressor status register and the VT
    /// fault, VFD fault and warning words. Its literal offsets match the constants above.
    /// </summary>
    private static readonly VtFaultRegisterMap FaultRegisterMap = new(
        new TtFaultRegisterMap(
            45,
            46,
            47,
            48,
            49,
            50),
        VtRegCompressorStatus,
        6313,
        6314,
        6564,
        6430,
        6431,
        6432,
        6433,
        6299,
        6315,
        6316,
        6565,
        9073,
        9074,
        9075,
        9076);

    /// <summary>
    /// Exposes the same instance that the point reads and writes use, typed as the base catalog.
    /// </summary>
    public CompressorPointCatalog Catalog => _catalog;

    /// <summary>
    /// Writes every default entry for the selected model straight into the runtime indexer, then
    /// stores the encoded refrigerant through the caller's callback, tagged DefaultIdleSeed. The
    /// refrigerant encoder comes from a fresh VTCompressorRuntimeService instead of a services
    /// object, because none is passed in here.
    /// </summary>
    public void ApplyRegisterDefaults(
        CompressorRegisterRuntime registerRuntime,
        string selectedModel,
        RefrigerantProperties.RefrigerantType selectedRefrigerant,
        int accessLevelValue,
        Action<int, ushort, RuntimePointSource, string> setRegisterCacheValue)
    {
        foreach (var entry in _defaultsService.GetDefaultsForModel(selectedModel))
        {
            // Defaults are keyed by Modbus address. ToRegisterOffset maps each address to the
            // offset the runtime indexer expects.
            var offset = VtRegisterDefaultsService.ToRegisterOffset(entry.ModbusAddress);
            registerRuntime[offset] = entry.Value;
        }

        // Goes through the callback, which carries a point source and a description, instead of
        // the plain indexer used for the defaults above.
        setRegisterCacheValue(
            VtRegRefrigerant,
            new VTCompressorRuntimeService().EncodeRefrigerant(selectedRefrigerant),
            RuntimePointSource.DefaultIdleSeed,
            "Selected VT refrigerant");
    }

    /// <summary>
    /// Writes the whole VT snapshot into the runtime. Catalog-bound points go through WritePoint,
    /// registers with their own encodings go through SetValue or service helpers, derived values
    /// are computed locally, and fault words are composed by FaultRegisterCompositionService.
    /// Returns the staging position as the Stepper1 display value.
    /// </summary>
    public CompressorProtocolPublishResult PublishRegisters(
        CompressorRegisterRuntime registerRuntime,
        CompressorProtocolPublishServices services,
        CompressorProtocolPublishSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(registerRuntime);
        ArgumentNullException.ThrowIfNull(services);

        // A snapshot without VT data fails fast with InvalidOperationException before any register
        // is touched.
        var data = snapshot.Vt ?? throw new InvalidOperationException("VT publish snapshot is missing.");
        var writeSource = snapshot.Source;
        // When no last writer is recorded, writes are attributed to this adapter's type name.
        var writer = snapshot.LastWriter ?? nameof(VtCompressorProtocolRuntimeAdapter);

        WritePoint(services, registerRuntime, "SpeedFromDemand", data.SpeedFromDemand, writeSource, writer);
        // Interlock skips the catalog. EncodeInterlock produces the raw word, which is stored with
        // the same source and writer as the catalog points.
        registerRuntime.SetValue(VtRegInterlock, services.VtRuntimeService.EncodeInterlock(data.Interlock), false, writeSource, writer);
        WritePoint(services, registerRuntime, "StagingPosition", data.StagingPosition, writeSource, writer);
        // StagingPosition has just been written as a catalog point. SyncRegisters then updates the
        // staging group, including the position register, from the same data.
        services.VtStagingRuntimeService.SyncRegisters(
            registerRuntime,
            VtRegStagingPosition,
            data.StagingPosition,
            VtRegStagingMaxSteps,
            data.StagingMaxSteps,
            VtRegStagingOpenSpeed,
            data.StagingOpenSpeed,
            VtRegStagingCloseSpeed,
            data.StagingCloseSpeed);

        WritePoint(services, registerRuntime, "ControlMode", (int)data.ControlMode, writeSource, writer);
        WritePoint(services, registerRuntime, "SystemState", (int)data.SystemState, writeSource, writer);
        WritePoint(services, registerRuntime, "ChokeSpeed", data.ChokeSpeed, writeSource, writer);
        WritePoint(services, registerRuntime, "SurgeSpeed", data.SurgeSpeed, writeSource, writer);
        WritePoint(services, registerRuntime, "IgvPosition", data.IgvPosition, writeSource, writer);
        // Every model other than VTT1200 publishes an IFV position of 0, whatever the snapshot
        // holds.
        WritePoint(services, registerRuntime, "IfvPosition", GetPublishedVtIfvPosition(data), writeSource, writer);

        // The access entry registers are refreshed from the existing user code and the current
        // access level on every publish.
        services.VtRuntimeService.SyncAccessRegisters(
            registerRuntime,
            VtRegUserIdentificationCodeEntry,
            VtRegAccessCodeEntry,
            data.ExistingUserIdentificationCode,
            (int)data.AccessLevel);
        registerRuntime.SetValue(VtRegWritePrivilege, NormalizeVtConnectionSource(data.WritePrivilege), false, writeSource, writer);
        registerRuntime.SetValue(VtRegConnectedTo, NormalizeVtConnectionSource(data.ConnectedTo), false, writeSource, writer);

        WritePoint(services, registerRuntime, "SuctionPressure", data.SuctionPressure, writeSource, writer);
        WritePoint(services, registerRuntime, "SuctionTemperature", data.SuctionTemperature, writeSource, writer);
        // Saturation temperatures and the pressure ratio are tagged DerivedValueCalculation,
        // whatever source the snapshot carries.
        WritePoint(services, registerRuntime, "SuctionSatTemperature", data.SuctionSatTemperature, RuntimePointSource.DerivedValueCalculation, writer);
        WritePoint(services, registerRuntime, "SuctionSuperheat", data.SuctionSuperheat, writeSource, writer);
        WritePoint(services, registerRuntime, "DischargePressure", data.DischargePressure, writeSource, writer);
        WritePoint(services, registerRuntime, "DischargeTemperature", data.DischargeTemperature, writeSource, writer);
        WritePoint(services, registerRuntime, "DischargeSatTemperature", data.DischargeSatTemperature, RuntimePointSource.DerivedValueCalculation, writer);
        WritePoint(services, registerRuntime, "DischargeSuperheat", data.DischargeSuperheat, writeSource, writer);
        // Example: suction 40 psig and discharge 120 psig give 134.696 / 54.696 ≈ 2.46.
        WritePoint(services, registerRuntime, "PressureRatio", CalculateVtPressureRatio(data.SuctionPressure, data.DischargePressure), RuntimePointSource.DerivedValueCalculation, writer);
        // A negative remaining time publishes 0, and anything above 65535 saturates, because the
        // register holds 16 bits.
        registerRuntime.SetValue(VtRegLowDischargeSuperheatFaultTimerRemaining, (ushort)Math.Clamp(data.LowDischargeSuperheatFaultDelayRemaining, 0, 65535), false, writeSource, writer);
        WritePoint(services, registerRuntime, "MainsVoltage", data.MainsVoltage, writeSource, writer);
        WritePoint(services, registerRuntime, "ActualCurrent", data.ActualCurrent, writeSource, writer);
        WritePoint(services, registerRuntime, "InverterTemperature", data.InverterTemperature, writeSource, writer);
        WritePoint(services, registerRuntime, "ActualPower", data.ActualPower, writeSource, writer);
        WritePoint(services, registerRuntime, "RequestedPower", data.RequestedPower, writeSource, writer);
        WritePoint(services, registerRuntime, "CavityTemperature", data.CavityTemperature, writeSource, writer);
        WritePoint(services, registerRuntime, "CoolingSolenoids", data.CoolingSolenoids, writeSource, writer);
        WritePoint(services, registerRuntime, "WindingTemperature1", data.WindingTemperature1, writeSource, writer);
        WritePoint(services, registerRuntime, "WindingTemperature2", data.WindingTemperature2, writeSource, writer);
        // Monitor values are computed from the snapshot data, not from the registers written
        // above, so their order relative to the points does not matter.
        PublishVtMonitorRegisters(registerRuntime, data, writeSource, writer);

        services.FaultRegisterCompositionService.PublishVt(
            registerRuntime,
            FaultRegisterMap,
            data.FaultSnapshot,
            data.CompressorStatus,
            writeSource,
            writer);
        // The refrigerant code is re-encoded from the snapshot on every publish.
        registerRuntime.SetValue(VtRegRefrigerant, services.VtRuntimeService.EncodeRefrigerant(data.SelectedRefrigerant), false, writeSource, writer);
        PublishVtIdentityRegisters(registerRuntime, data, writeSource, writer);

        return new CompressorProtocolPublishResult(Stepper1DisplayValue: data.StagingPosition);
    }

    /// <summary>
    /// Turns register values in the read snapshot into property updates on a result object. Side
    /// effects are limited to the access registers, the delay registers handled by
    /// ApplyExternalDelayRegisters, and fault delays and discharge protection persistence on the
    /// fault manager.
    /// </summary>
    public CompressorProtocolReadResult ReadExternalRegisters(CompressorProtocolReadServices services, CompressorProtocolReadSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(snapshot);

        var result = new CompressorProtocolReadResult();
        var registers = snapshot.Registers;
        var state = snapshot.State;
        // Starts from the stored level. A successful login below replaces it, and that new value
        // gates every CanApplyRegisterWrite check that follows.
        var accessLevel = state.AccessLevel;

        var incomingUsercode = registers.GetValueOrDefault(VtRegUserIdentificationCodeEntry);
        var incomingAccesscode = registers.GetValueOrDefault(VtRegAccessCodeEntry);
        // Both codes zero means no login attempt. Missing registers also count as zero, because
        // GetValueOrDefault returns 0.
        if (incomingUsercode != 0 || incomingAccesscode != 0)
        {
            // Resolved against the OEM user id and access code held in state. The literals 1 and 3
            // are passed through unchanged.
            var access = services.VtRuntimeService.ResolveAccess(
                incomingUsercode,
                incomingAccesscode,
                state.VtOemUserId,
                state.VtOemAccessCode,
                1,
                3);
            // When ResolveAccess yields no level, the previous level stays and is written back
            // into the access registers below.
            if (access.AccessLevelValue.HasValue)
            {
                accessLevel = (CompressorAccessLevel)access.AccessLevelValue.Value;
                result.AddPropertyUpdate("AccessLevel", accessLevel);
            }

            // The access registers are resynced with the incoming user code whether or not the
            // login succeeded.
            services.VtRuntimeService.SyncAccessRegisters(
                snapshot.RegisterRuntime,
                VtRegUserIdentificationCodeEntry,
                VtRegAccessCodeEntry,
                incomingUsercode,
                (int)accessLevel);
        }

        // Demand uses a 0.01 tolerance, finer than the pressure and temperature points below.
        TryReadPointUpdate(services, snapshot, result, "Demand", 0.01);
        if (registers.TryGetValue(VtRegInterlock, out var interlockValue) &&
            services.VtRuntimeService.CanApplyRegisterWrite(VtRegInterlock, (int)accessLevel))
        {
            var interlock = services.VtRuntimeService.DecodeInterlock(interlockValue);
            // Only a changed interlock is reported.
            if (state.Interlock != interlock)
            {
                result.AddPropertyUpdate("Interlock", interlock);
            }
        }

        // Register 8431 is decoded as a scaled percent into StagingTarget. A change of more than
        // 0.1, or no current target at all, is reported and also sets BeginVtStagingMotion.
        if (registers.TryGetValue(8431, out var stagingTargetRegister) &&
            services.VtRuntimeService.CanApplyRegisterWrite(8431, (int)accessLevel))
        {
            var stagingTarget = services.VtStagingRuntimeService.DecodeScaledPercent(stagingTargetRegister);
            if (!state.CurrentPointValues.TryGetValue("StagingTarget", out var currentTarget) ||
                Math.Abs(currentTarget - stagingTarget) > 0.1)
            {
                result.AddPropertyUpdate("StagingTarget", stagingTarget);
                result.BeginVtStagingMotion = true;
            }
        }

        // Max steps is boxed as a double and the speeds as an int. AddIfChanged compares
        // numerically but reports each value with its boxed type.
        if (registers.TryGetValue(VtRegStagingMaxSteps, out var stagingMaxSteps) &&
            services.VtRuntimeService.CanApplyRegisterWrite(VtRegStagingMaxSteps, (int)accessLevel))
        {
            AddIfChanged(result, state, "StagingMaxSteps", (double)stagingMaxSteps);
        }

        if (registers.TryGetValue(VtRegStagingOpenSpeed, out var stagingOpenSpeed) &&
            services.VtRuntimeService.CanApplyRegisterWrite(VtRegStagingOpenSpeed, (int)accessLevel))
        {
            AddIfChanged(result, state, "StagingOpenSpeed", (int)stagingOpenSpeed);
        }

        if (registers.TryGetValue(VtRegStagingCloseSpeed, out var stagingCloseSpeed) &&
            services.VtRuntimeService.CanApplyRegisterWrite(VtRegStagingCloseSpeed, (int)accessLevel))
        {
            AddIfChanged(result, state, "StagingCloseSpeed", (int)stagingCloseSpeed);
        }

        // One gate for both vane feedbacks, based on vane override, running state and simulation
        // mode.
        var canAcceptExternalVaneFeedback = services.VtRuntimeService.CanAcceptExternalVaneFeedback(
            state.IsVanePositionOverride,
            state.IsRunning,
            state.ActiveSimulationMode);

        // IFV feedback at 8402 is accepted only for the VTT1200 model and is used unscaled, so raw
        // 45 becomes 45.0.
        if (canAcceptExternalVaneFeedback &&
            IsVtt1200Model(state.SelectedModel) &&
            services.VtRuntimeService.CanApplyRegisterWrite(8402, (int)accessLevel) &&
            registers.TryGetValue(8402, out var ifvPositionRaw))
        {
            var ifvPosition = (double)ifvPositionRaw;
            if (!state.CurrentPointValues.TryGetValue("IfvPosition", out var currentIfvPosition) ||
                Math.Abs(currentIfvPosition - ifvPosition) > 0.1)
            {
                result.AddPropertyUpdate("IfvPosition", ifvPosition);
            }
        }

        // IGV feedback at 8493 is in tenths. Raw 455 becomes 45.5 and is reported if it differs
        // from the current value by more than 0.1.
        if (canAcceptExternalVaneFeedback &&
            services.VtRuntimeService.CanApplyRegisterWrite(8493, (int)accessLevel) &&
            registers.TryGetValue(8493, out var igvPositionRaw))
        {
            var igvPosition = igvPositionRaw / 10.0;
            if (!state.CurrentPointValues.TryGetValue("IgvPosition", out var currentIgvPosition) ||
                Math.Abs(currentIgvPosition - igvPosition) > 0.1)
            {
                result.AddPropertyUpdate("IgvPosition", igvPosition);
            }
        }

        // These two values are taken only from registers the external side wrote this cycle, so
        // values published by this adapter are not read back as updates. Both are normalized to 0,
        // 1 or 2.
        if (WasExternallyWritten(snapshot, VtRegWritePrivilege) && registers.TryGetValue(VtRegWritePrivilege, out var rawWritePrivilege))
        {
            result.AddPropertyUpdate("VtWritePrivilege", NormalizeVtConnectionSource(rawWritePrivilege));
        }

        if (WasExternallyWritten(snapshot, VtRegConnectedTo) && registers.TryGetValue(VtRegConnectedTo, out var rawConnectedTo))
        {
            result.AddPropertyUpdate("VtConnectedTo", NormalizeVtConnectionSource(rawConnectedTo));
        }

        // A point is skipped when its register still holds a locally written value (see
        // ShouldIgnoreSelfEcho). Pressures and temperatures use a 0.05 tolerance, superheats 0.1,
        // and current and voltage 0.5.
        TryReadPointUpdate(services, snapshot, result, "SuctionPressure", 0.05);
        TryReadPointUpdate(services, snapshot, result, "DischargePressure", 0.05);
        TryReadPointUpdate(services, snapshot, result, "SuctionTemperature", 0.05);
        TryReadPointUpdate(services, snapshot, result, "DischargeTemperature", 0.05);
        TryReadPointUpdate(services, snapshot, result, "SuctionSatTemperature", 0.05);
        TryReadPointUpdate(services, snapshot, result, "DischargeSatTemperature", 0.05);
        TryReadPointUpdate(services, snapshot, result, "SuctionSuperheat", 0.1);
        TryReadPointUpdate(services, snapshot, result, "DischargeSuperheat", 0.1);
        TryReadPointUpdate(services, snapshot, result, "ActualCurrent", 0.5);
        TryReadPointUpdate(services, snapshot, result, "ActualPower", 0.05);
        TryReadPointUpdate(services, snapshot, result, "RequestedPower", 0.05);
        TryReadPointUpdate(services, snapshot, result, "MainsVoltage", 0.5);
        TryReadPointUpdate(services, snapshot, result, "InverterTemperature", 0.05);
        TryReadPointUpdate(services, snapshot, result, "CavityTemperature", 0.05);
        // Reported as a rounded int, so 2.6 becomes 3. The tolerance comparison still uses the
        // unrounded double.
        TryReadPointUpdate(services, snapshot, result, "CoolingSolenoids", 0.5, value => (int)Math.Round(value));
        TryReadPointUpdate(services, snapshot, result, "WindingTemperature1", 0.05);
        TryReadPointUpdate(services, snapshot, result, "WindingTemperature2", 0.05);

        // Offsets 6333 and 6338 are passed as literals, and the final false is forwarded as given.
        var vtDelayUpdates = services.VtRuntimeService.ApplyExternalDelayRegisters(
            registers,
            snapshot.RegisterRuntime,
            suctionPressureFaultDelayRegisterOffset: 6333,
            suctionSuperheatStartupDelayRegisterOffset: 6338,
            lowDischargeSuperheatFaultDelayRegisterOffset: VtRegLowDischargeSuperheatFaultDelay,
            false);
        // Each delay reported by ApplyExternalDelayRegisters is pushed to a named fault on the
        // fault manager. Without a fault manager the update is dropped.
        if (vtDelayUpdates.SuctionPressureFaultDelaySeconds.HasValue)
        {
            snapshot.FaultManager?.UpdateFaultDelay("VtTFault1_Bit2", vtDelayUpdates.SuctionPressureFaultDelaySeconds.Value);
        }

        if (vtDelayUpdates.SuctionSuperheatStartupDelaySeconds.HasValue)
        {
            snapshot.FaultManager?.UpdateFaultDelay("VtTFault1_Bit5", vtDelayUpdates.SuctionSuperheatStartupDelaySeconds.Value);
        }

        if (vtDelayUpdates.LowDischargeSuperheatFaultDelaySeconds.HasValue)
        {
            snapshot.FaultManager?.UpdateFaultDelay("VtTFault3_Bit1", vtDelayUpdates.LowDischargeSuperheatFaultDelaySeconds.Value);
        }

        // Copied raw from register 6576 whenever it is present, with no access check and no change
        // detection.
        if (registers.TryGetValue(6576, out var dischargeProtectionPersistence))
        {
            var faultManager = snapshot.FaultManager;
            if (faultManager != null)
            {
                faultManager.DischargeProtection.PersistenceSeconds = dischargeProtectionPersistence;
            }
        }

        return result;
    }

    /// <summary>
    /// Fills the VFD, temperature and supply monitor registers from snapshot data and fixed values,
    /// then writes the bearing block. Single registers go through EncodeScaled, which rounds and
    /// clamps to 0..65535. 32-bit quantities go through EncodeUnsigned32 and SetRegisterPair.
    /// </summary>
    private static void PublishVtMonitorRegisters(
        CompressorRegisterRuntime registerRuntime,
        VtCompressorProtocolPublishData data,
        RuntimePointSource source,
        string writer)
    {
        var statorCoolingTemperature = CalculateVtStatorCoolingTemperature(data);
        // Scale 10 stores tenths, so 42.37 becomes 424.
        SetRegister(registerRuntime, VtRegStatorCoolingTemperature, EncodeScaled(statorCoolingTemperature, 10.0), source, writer);
        // The DC-DC, heatsink and power electronics temperatures all mirror the inverter
        // temperature.
        SetRegister(registerRuntime, VtRegDcDcTemperature, EncodeScaled(data.InverterTemperature, 10.0), source, writer);
        SetRegister(registerRuntime, VtRegVfdHeatsinkTemperature, EncodeScaled(data.InverterTemperature, 10.0), source, writer);
        SetRegister(registerRuntime, VtRegVfdPowerElectronicsTemperature, EncodeScaled(data.InverterTemperature, 10.0), source, writer);

        // 17 V at scale 100 encodes 1700. 250 V at scale 100 encodes 25000, which still fits a
        // 16-bit register.
        SetRegister(registerRuntime, VtReg17VdcActualVoltage, EncodeScaled(VtNominal17Vdc, 100.0), source, writer);
        SetRegister(registerRuntime, VtReg24VdcActualVoltage, EncodeScaled(VtNominal24Vdc, 10.0), source, writer);
        SetRegister(registerRuntime, VtReg250VdcCcmExternalVoltage, EncodeScaled(VtNominal250Vdc, 100.0), source, writer);
        SetRegister(registerRuntime, VtRegInputFrequency, VtInputFrequency60Hz, source, writer);
        // The DC bus is mains voltage times √2 at scale 1, so 460 V gives about 650.5, stored as
        // 651.
        SetRegister(registerRuntime, VtRegDcBusVoltage, EncodeScaled(CalculateVtDcBusVoltage(data.MainsVoltage), 1.0), source, writer);

        // The power factor is stored in thousandths, so 0.87 becomes 870. The SMT register gets
        // the same raw value capped at 65535. That cap is never reached, because the factor is
        // clamped to at most 1, giving at most 1000.
        var powerFactorRaw = EncodeUnsigned32(CalculateVtPowerFactor(data), 1000.0);
        SetRegisterPair(registerRuntime, VtRegPowerFactorLow, VtRegPowerFactorHigh, powerFactorRaw, source, writer);
        SetRegister(registerRuntime, VtRegSmtPowerFactor, ClampUshort((int)Math.Min(powerFactorRaw, ushort.MaxValue)), source, writer);

        SetRegisterPair(
            registerRuntime,
            VtRegMotorRmsCurrentLow,
            VtRegMotorRmsCurrentHigh,
            EncodeUnsigned32(data.ActualCurrent, 100.0),
            source,
            writer);
        SetRegister(registerRuntime, VtRegMotorMainActualValue, EncodeScaled(CalculateVtMotorMainPercent(data), 100.0), source, writer);
        // Speed 30000 gives 0.03, which at scale 1000 is stored as 30.
        SetRegister(registerRuntime, VtRegVfdBackEmf, EncodeScaled(CalculateVtBackEmf(data), 1000.0), source, writer);
        SetRegister(registerRuntime, VtRegMotorRmsVoltage, EncodeScaled(CalculateVtMotorRmsVoltage(data), 10.0), source, writer);
        SetRegisterPair(
            registerRuntime,
            VtRegMotorKwLow,
            VtRegMotorKwHigh,
            EncodeUnsigned32(data.ActualPower, 100.0),
            source,
            writer);

        PublishVtBearingMonitorRegisters(registerRuntime, source, writer);
    }

    /// <summary>
    /// Constant values: front radial orbit displacement is 2, and every other register here,
    /// including the bearing fault word, is 0.
    /// </summary>
    private static void PublishVtBearingMonitorRegisters(
        CompressorRegisterRuntime registerRuntime,
        RuntimePointSource source,
        string writer)
    {
        SetRegister(registerRuntime, VtRegFrontRadialOrbitDisplacement, 2, source, writer);
        SetRegister(registerRuntime, VtRegRearRadialOrbitDisplacement, 0, source, writer);

        SetRegister(registerRuntime, VtRegBearingAxialUnbalance, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingFrontRadialUnbalance, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingRearRadialUnbalance, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingAxialForce, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingFrontXForce, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingFrontYForce, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingRearXForce, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingRearYForce, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingFrontRadialOrbit, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingRearRadialOrbit, 0, source, writer);
        SetRegister(registerRuntime, VtRegBearingFaultWord, 0, source, writer);
    }

    /// <summary>
    /// Adds atmospheric psi to both gauge pressures. Returns 0 when absolute suction is at or below
    /// 0.001, which guards the division, or when absolute discharge is not positive.
    /// </summary>
    private static double CalculateVtPressureRatio(double suctionPressurePsig, double dischargePressurePsig)
    {
        var suctionAbsolutePressurePsia = suctionPressurePsig + VtAtmosphericPsi;
        var dischargeAbsolutePressurePsia = dischargePressurePsig + VtAtmosphericPsi;
        if (suctionAbsolutePressurePsia <= 0.001 || dischargeAbsolutePressurePsia <= 0.0)
        {
            return 0.0;
        }

        return dischargeAbsolutePressurePsia / suctionAbsolutePressurePsia;
    }
    
    /// <summary>
    /// Takes the highest of the cavity, inverter and both winding temperatures.
    /// </summary>
    private static double CalculateVtStatorCoolingTemperature(VtCompressorProtocolPublishData data)
    {
        return Math.Max(
            Math.Max(data.CavityTemperature, data.InverterTemperature),
            Math.Max(data.WindingTemperature1, data.WindingTemperature2));
    }

    private static double CalculateVtDcBusVoltage(double mainsVoltage)
    {
        // The negated comparison also sends NaN to 0, because NaN > 0 is false.
        if (!(mainsVoltage > 0.0))
        {
            return 0.0;
        }

        return mainsVoltage * Math.Sqrt(2.0);
    }

    /// <summary>
    /// Power factor is kW divided by kVA, with kVA = √3 · V · A / 1000. Example: 480 V and 100 A
    /// give 83.14 kVA, and 70 kW then gives 0.842. Non-positive inputs or a kVA of 0.001 or less
    /// return 0, and the result is clamped to 0..1.
    /// </summary>
    private static double CalculateVtPowerFactor(VtCompressorProtocolPublishData data)
    {
        if (data.ActualPower <= 0.0 || data.ActualCurrent <= 0.0 || data.MainsVoltage <= 0.0)
        {
            return 0.0;
        }

        var apparentPowerKva = Math.Sqrt(3.0) * data.MainsVoltage * data.ActualCurrent / 1000.0;
        if (apparentPowerKva <= 0.001)
        {
            return 0.0;
        }

        return Math.Clamp(data.ActualPower / apparentPowerKva, 0.0, 1.0);
    }

    /// <summary>
    /// Speed as a percentage of choke speed, and 0 if choke speed is at most 1 or speed is not
    /// positive. Example: 24000 over 30000 gives 80. The result is clamped to 0..100.
    /// </summary>
    private static double CalculateVtMotorMainPercent(VtCompressorProtocolPublishData data)
    {
        if (data.ChokeSpeed <= 1.0 || data.SpeedFromDemand <= 0.0)
        {
            return 0.0;
        }

        return Math.Clamp(data.SpeedFromDemand / data.ChokeSpeed * 100.0, 0.0, 100.0);
    }

    /// <summary>
    /// Speed divided by one million, capped at 0.5. A non-positive or NaN speed gives 0.
    /// </summary>
    private static double CalculateVtBackEmf(VtCompressorProtocolPublishData data)
    {
        if (!(data.SpeedFromDemand > 0.0))
        {
            return 0.0;
        }

        return Math.Clamp(data.SpeedFromDemand / 1000000.0, 0.0, 0.5);
    }

    /// <summary>
    /// Reports mains voltage as the motor voltage only while speed is positive. A zero, negative or
    /// NaN speed gives 0.
    /// </summary>
    private static double CalculateVtMotorRmsVoltage(VtCompressorProtocolPublishData data)
    {
        if (!(data.SpeedFromDemand > 0.0))
        {
            return 0.0;
        }

        return data.MainsVoltage;
    }

    private static double GetPublishedVtIfvPosition(VtCompressorProtocolPublishData data)
    {
        if (!IsVtt1200Model(data.SelectedModel))
        {
            return 0.0;
        }

        return data.IfvPosition;
    }
    
    /// <summary>
    /// Matches both VTX1600 and VT1600 after normalization, so "vtx-1600" and "VT 1600" both count.
    /// </summary>
    private static bool IsVtx1600Model(string model)
    {
        var normalized = NormalizeVtModelName(model);
        return normalized is "VTX1600" or "VT1600";
    }

    private static bool IsVtt1200Model(string model)
    {
        return NormalizeVtModelName(model) == "VTT1200";
    }

    /// <summary>
    /// Null becomes empty. The name is then trimmed, upper-cased invariantly, and stripped of
    /// hyphens, underscores and spaces, so " vtt_1200 " becomes VTT1200.
    /// </summary>
    private static string NormalizeVtModelName(string model)
    {
        return (model ?? string.Empty).Trim().ToUpperInvariant().Replace("-", string.Empty).Replace("_", string.Empty).Replace(" ", string.Empty);
    }

    /// <summary>
    /// NaN or infinity encodes as 0. Otherwise data times scale is rounded and clamped to 0..65535,
    /// so negatives become 0. Math.Round rounds midpoints to even, so 2.5 becomes 2.
    /// </summary>
    private static ushort EncodeScaled(double data, double scale)
    {
        if (!double.IsFinite(data) || !double.IsFinite(scale))
        {
            return 0;
        }

        return ClampUshort((int)Math.Round(data * scale));
    }

    /// <summary>
    /// Negative data is floored to 0 before scaling, and the result is clamped to the uint range.
    /// 12.34 at scale 100 becomes 1234.
    /// </summary>
    private static uint EncodeUnsigned32(double data, double scale)
    {
        if (!double.IsFinite(data) || !double.IsFinite(scale))
        {
            return 0;
        }

        return (uint)Math.Clamp(Math.Round(Math.Max(0.0, data) * scale), 0.0, uint.MaxValue);
    }

    /// <summary>
    /// The low register gets bits 0..15 and the high register bits 16..31. Example: 70000 (0x11170)
    /// gives low 0x1170 = 4464 and high 1.
    /// </summary>
    private static void SetRegisterPair(
        CompressorRegisterRuntime registerRuntime,
        int lowOffset,
        int highOffset,
        uint rawValue,
        RuntimePointSource source,
        string writer)
    {
        SetRegister(registerRuntime, lowOffset, (ushort)(rawValue & 0xFFFFu), source, writer);
        SetRegister(registerRuntime, highOffset, (ushort)(rawValue >> 16), source, writer);
    }

    /// <summary>
    /// Writes clock, firmware version, configuration, model, serial and VFD identity registers. The
    /// clock uses local time at the moment of publishing, and the time zone register is always 0.
    /// </summary>
    private static void PublishVtIdentityRegisters(
        CompressorRegisterRuntime registerRuntime,
        VtCompressorProtocolPublishData data,
        RuntimePointSource source,
        string writer)
    {
        var timestamp = DateTime.Now;
        SetRegister(registerRuntime, VtRegRtcMinutesSeconds, EncodeVtRtcMinutesSeconds(timestamp), source, writer);
        SetRegister(registerRuntime, VtRegRtcHours, EncodeVtRtcHours(timestamp), source, writer);
        SetRegister(registerRuntime, VtRegRtcDate, EncodeVtRtcDate(timestamp), source, writer);
        SetRegister(registerRuntime, VtRegRtcTimeZone, 0, source, writer);

        // Each firmware part is clamped to 0..65535 before being copied into all three version
        // triples.
        var firmwareMajor = ClampUshort(data.FirmwareMajor);
        var firmwareMinor = ClampUshort(data.FirmwareMinor);
        var firmwareRevision = ClampUshort(data.FirmwareRevision);
        SetRegister(registerRuntime, VtRegCcmMajor, firmwareMajor, source, writer);
        SetRegister(registerRuntime, VtRegCcmMinor, firmwareMinor, source, writer);
        SetRegister(registerRuntime, VtRegCcmRevision, firmwareRevision, source, writer);
        SetRegister(registerRuntime, VtRegCimActualMajor, firmwareMajor, source, writer);
        SetRegister(registerRuntime, VtRegCimActualMinor, firmwareMinor, source, writer);
        SetRegister(registerRuntime, VtRegCimActualRevision, firmwareRevision, source, writer);
        SetRegister(registerRuntime, VtRegCimValidMajor, firmwareMajor, source, writer);
        SetRegister(registerRuntime, VtRegCimValidMinor, firmwareMinor, source, writer);
        SetRegister(registerRuntime, VtRegCimValidRevision, firmwareRevision, source, writer);

        var identity = ResolveVtIdentity(data);

        SetRegister(registerRuntime, VtRegConfigPartMajor, identity.ConfigPartMajor, source, writer);
        SetRegister(registerRuntime, VtRegConfigPartMinor, identity.ConfigPartMinor, source, writer);
        SetRegister(registerRuntime, VtRegConfigRevision, identity.ConfigRevision, source, writer);
        SetRegister(registerRuntime, VtRegCompressorModel, identity.CompressorModelCode, source, writer);
        // The serial arrays have four entries, so each block fills four consecutive registers from
        // its start offset.
        SetSequentialRegisters(registerRuntime, VtRegCcmSerialPart1, identity.CcmSerial, source, writer);
        SetSequentialRegisters(registerRuntime, VtRegCimSerialPart1, identity.CimSerial, source, writer);

        SetRegister(registerRuntime, VtRegExpectedVfdSwMajor, identity.VfdFirmwareMajor, source, writer);
        SetRegister(registerRuntime, VtRegExpectedVfdSwMinor, identity.VfdFirmwareMinor, source, writer);
        SetRegister(registerRuntime, VtRegVfdSwMajor, identity.VfdFirmwareMajor, source, writer);
        SetRegister(registerRuntime, VtRegVfdSwMinor, identity.VfdFirmwareMinor, source, writer);
        // The same VFD model text goes to both the expected and the actual 20-register string
        // blocks.
        WriteRegisterString(registerRuntime, VtRegExpectedVfdModelStart, VtVfdModelRegisterLength, identity.VfdModel, source, writer);
        WriteRegisterString(registerRuntime, VtRegActualVfdModelStart, VtVfdModelRegisterLength, identity.VfdModel, source, writer);
    }

    /// <summary>
    /// Builds identity values from the normalized model name. VTT1200 and VTX1600 get their own
    /// model code, rating and config minor, and any other model gets code 0, rating 1 and config
    /// minor 0. The ConfigRevision slot receives the clamped firmware minor. Example: VTT1200 with
    /// firmware 3.4 and compressor 5 gives a CCM serial of {1200, current year, 5, 304} and a CIM
    /// serial of {2200, current year, 5, 304}.
    /// </summary>
    private static VtIdentityRegisters ResolveVtIdentity(VtCompressorProtocolPublishData data)
    {
        var isVtx = IsVtx1600Model(data.SelectedModel);
        var isVtt = IsVtt1200Model(data.SelectedModel);
        // The VTT check comes first. Both checks can never match the same normalized name, so the
        // order does not change the result.
        var compressorModelCode = isVtt ? (ushort)0x0009 : isVtx ? (ushort)0x000B : (ushort)0x0000;
        var modelRating = isVtt ? (ushort)1200 : isVtx ? (ushort)1600 : (ushort)1;
        var configPartMinor = isVtx ? ResolveVtx1600ConfigPartMinor(data.FirmwareMinor) : isVtt ? (ushort)0x0078 : (ushort)0x0000;
        var firmwareMinor = ClampUshort(data.FirmwareMinor);
        // Compressor numbers below 1 become 1.
        var compressorNumber = ClampUshort(Math.Clamp(data.CompressorNumber, 1, ushort.MaxValue));
        // Major times 100 plus minor, clamped to 16 bits, so firmware 2.7 gives 207.
        var firmwareSpecial = ClampUshort((data.FirmwareMajor * 100) + data.FirmwareMinor);
        var manufactureYear = ClampUshort(DateTime.Now.Year);

        return new VtIdentityRegisters(
            compressorModelCode,
            ConfigPartMajor: 0x00C7,
            configPartMinor,
            firmwareMinor,
            new[] { modelRating, manufactureYear, compressorNumber, firmwareSpecial },
            new[] { ClampUshort(modelRating + 1000), manufactureYear, compressorNumber, firmwareSpecial },
            "VLT-FC302",
            ClampUshort(data.FirmwareMajor),
            ClampUshort(data.FirmwareMinor));
    }

    /// <summary>
    /// Minors 5 through 8 select distinct values. Any other minor falls back to the same value as
    /// minor 8.
    /// </summary>
    private static ushort ResolveVtx1600ConfigPartMinor(int firmwareMinor)
    {
        return firmwareMinor switch
        {
            5 => 0x017B,
            6 => 0x0252,
            7 => 0x039F,
            8 => 0x03E3,
            _ => 0x03E3
        };
    }

    /// <summary>
    /// Minutes go in the high byte and seconds in the low byte. Example: minute 34 and second 56
    /// give (34 &lt;&lt; 8) | 56 = 8760.
    /// </summary>
    private static ushort EncodeVtRtcMinutesSeconds(DateTime timestamp)
    {
        var minute = Math.Clamp(timestamp.Minute, 0, 59);
        var second = Math.Clamp(timestamp.Second, 0, 59);
        return (ushort)((minute << 8) | second);
    }

    private static ushort EncodeVtRtcHours(DateTime timestamp)
    {
        return (ushort)Math.Clamp(timestamp.Hour, 0, 23);
    }

    /// <summary>
    /// The year remainder goes in bits 9 and up, the month in bits 5..8 and the day in bits 0..4.
    /// Example: remainder 5, month 2 and day 9 give (5 &lt;&lt; 9) | (2 &lt;&lt; 5) | 9 = 2560 + 64
    /// + 9 = 2633.
    /// </summary>
    private static ushort EncodeVtRtcDate(DateTime timestamp)
    {
        var year = timestamp.Year % 100;
        var month = Math.Clamp(timestamp.Month, 1, 12);
        var day = Math.Clamp(timestamp.Day, 1, 31);
        return (ushort)((year << 9) | (month << 5) | day);
    }

    /// <summary>
    /// Central write path for the static helpers. Each write carries the source and writer tags
    /// passed down from the publish call.
    /// </summary>
    private static void SetRegister(
        CompressorRegisterRuntime registerRuntime,
        int registerOffset,
        ushort value,
        RuntimePointSource source,
        string writer)
    {
        registerRuntime.SetValue(registerOffset, value, false, source, writer);
    }

    /// <summary>
    /// Writes values[i] to startOffset + i, so a four-entry array fills four consecutive registers.
    /// </summary>
    private static void SetSequentialRegisters(
        CompressorRegisterRuntime registerRuntime,
        int startOffset,
        IReadOnlyList<ushort> values,
        RuntimePointSource source,
        string writer)
    {
        for (var index = 0; index < values.Count; index++)
        {
            SetRegister(registerRuntime, startOffset + index, values[index], source, writer);
        }
    }

    /// <summary>
    /// Trims the text and writes one UTF-16 code unit per register, padding with 0 up to length.
    /// Text longer than length is cut off, and value must not be null because Trim is called on it.
    /// </summary>
    private static void WriteRegisterString(
        CompressorRegisterRuntime registerRuntime,
        int startOffset,
        int length,
        string value,
        RuntimePointSource source,
        string writer)
    {
        var trimmed = value.Trim();
        for (var index = 0; index < length; index++)
        {
            var character = index < trimmed.Length ? trimmed[index] : '\0';
            var registerValue = (ushort)character;
            SetRegister(registerRuntime, startOffset + index, registerValue, source, writer);
        }
    }

    private static ushort ClampUshort(int value)
    {
        return (ushort)Math.Clamp(value, 0, ushort.MaxValue);
    }

    /// <summary>
    /// Positional record filled by ResolveVtIdentity in parameter order. Most fields are ushort, so
    /// reordering parameters would swap register values without any compile error.
    /// </summary>
    private sealed record VtIdentityRegisters(
        ushort CompressorModelCode,
        ushort ConfigPartMajor,
        ushort ConfigPartMinor,
        ushort ConfigRevision,
        ushort[] CcmSerial,
        ushort[] CimSerial,
        string VfdModel,
        ushort VfdFirmwareMajor,
        ushort VfdFirmwareMinor);

    /// <summary>
    /// Writes one catalog point by runtime id through the synchronization service, which resolves
    /// the register binding. Structured tracking is off.
    /// </summary>
    private void WritePoint(
        CompressorProtocolPublishServices services,
        CompressorRegisterRuntime registerRuntime,
        string runtimeId,
        double pointValue,
        RuntimePointSource source,
        string writer)
    {
        services.PointRegisterSynchronizationService.TryWritePointToRegister(
            _catalog,
            services.RegisterBindingRegistry,
            registerRuntime,
            runtimeId,
            pointValue,
            useStructuredTracking: false,
            source: source,
            lastWriter: writer);
    }

    /// <summary>
    /// Reads one catalog point from the registers, unless its register still holds a locally
    /// written value. A property update is added when there is no current value or the change
    /// exceeds the tolerance. The optional transform changes only the reported value, not the
    /// comparison.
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
        {
            return;
        }

        if (!services.PointRegisterSynchronizationService.TryReadPointFromRegisters(
                _catalog,
                services.RegisterBindingRegistry,
                snapshot.RegisterRuntime,
                snapshot.RuntimeContext,
                snapshot.Registers,
                runtimeId,
                useStructuredTracking: false,
                out var pointValue,
                RuntimePointSource.ExternalModbusWrite,
                lastWriter: runtimeId))
        {
            return;
        }

        if (!snapshot.State.CurrentPointValues.TryGetValue(runtimeId, out var currentValue) ||
            Math.Abs(currentValue - pointValue) > tolerance)
        {
            result.AddPropertyUpdate(runtimeId, valueTransform is null ? pointValue : valueTransform(pointValue));
        }
    }

    /// <summary>
    /// Returns true only when the register's raw value equals the structured value the runtime last
    /// stored and that stored value did not come from an external Modbus write. For example, a
    /// locally written 450 still sitting unchanged in the register is skipped. A missing
    /// definition, address, binding or value returns false, so the point is read.
    /// </summary>
    private bool ShouldIgnoreSelfEcho(
        CompressorProtocolReadServices services,
        CompressorProtocolReadSnapshot snapshot,
        string runtimeId)
    {
        if (!_catalog.TryGetDefinition(runtimeId, out var definition) ||
            !definition.ModbusAddress.HasValue ||
            !services.RegisterBindingRegistry.TryGetRegisterOffset(definition.ModbusAddress.Value, out var registerOffset))
        {
            return false;
        }

        if (!snapshot.Registers.TryGetValue(registerOffset, out var rawValue) ||
            !snapshot.RegisterRuntime.TryGetStructuredValue(registerOffset, out var structuredValue))
        {
            return false;
        }

        return structuredValue.Source != RuntimePointSource.ExternalModbusWrite &&
               structuredValue.RawValue == rawValue;
    }

    private static void AddIfChanged(CompressorProtocolReadResult result, CompressorProtocolReadState state, string propertyName, object value)
    {
        var numericValue = Convert.ToDouble(value);
        if (!state.CurrentPointValues.TryGetValue(propertyName, out var currentValue) ||
            Math.Abs(currentValue - numericValue) > 0.01)
        {
            result.AddPropertyUpdate(propertyName, value);
        }
    }

    /// <summary>
    /// Formats the version as "major.minor", so 2 and 7 give "2.7".
    /// </summary>
    private static string FormatVtFwVersion(int major, int minor)
    {
        return $"{major}.{minor}";
    }

    /// <summary>
    /// A null offset set counts as not written.
    /// </summary>
    private static bool WasExternallyWritten(CompressorProtocolReadSnapshot snapshot, int registerOffset)
    {
        return snapshot.ExternalWriteOffsets?.Contains(registerOffset) == true;
    }

    /// <summary>
    /// Collapses any int to 0, 1 or 2. Zero or negative gives 0, 1 gives 1, and everything else,
    /// such as 5, gives 2.
    /// </summary>
    private static ushort NormalizeVtConnectionSource(int value)
    {
        return value switch
        {
            <= 0 => 0,
            1 => 1,
            _ => 2
        };
    }
}
