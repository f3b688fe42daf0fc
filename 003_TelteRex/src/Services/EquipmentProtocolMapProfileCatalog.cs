/*
 * Builds the built-in Modbus protocol map profiles as factory methods, with no shared state, and
 * each Create method returns a newly built definition. Two model shapes are produced.
 * ProtocolMapProfileDefinition is constructor-built and uses typed signal ids; the reference fan
 * bank and pump maps are built this way and flattened by ToProject.
 * ProjectProtocolMapProfileDefinition is property-built, and the I/O module, valve, water-cooled,
 * role and fan-template profiles are built directly in that form through small entry helpers. Each
 * entry binds one table offset to an absolute signal, a logical role, a constant, the endpoint
 * unit id or bare register storage. It also sets direction, access, priority, unit and linear
 * scaling. Circuit and fan bank numbers are checked against the range 1 to 8 before any id or
 * entry is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Versioned, independent protocol-map projections for canonical equipment signals.</summary>
public static class EquipmentProtocolMapProfileCatalog
{
    /// <summary>
    /// Each profile-id constant is the Id stamped on the profile returned by the matching Create
    /// method. A caller can therefore match a stored profile to a built-in one without building it.
    /// </summary>
    public const string Adam6224MapProfileId = "adam-6224-analog-output-v1";
    public const string Adam6217MapProfileId = "adam-6217-analog-input-v1";
    public const string Adam6260MapProfileId = "adam-6260-relay-output-v1";
    public const string Adam6266MapProfileId = "adam-6266-relay-io-v1";
    public const string SuctionIsoValveMapProfileId = "external-suction-iso-valves-coils-v1";
    public const string WaterCooledVesselResultsMapProfileId = "water-cooled-circuit-1-vessel-results-v1";
    public const string WaterCooledVirtualAdapterChannelId = "water-cooled-virtual-adapter";
    /// <summary>
    /// For circuit 1, the ...For methods return these two constants rather than composing new
    /// strings.
    /// </summary>
    public const string WaterCooledVesselResultsEndpointId = "water-cooled-circuit-1-vessel-results";

    /// <summary>
    /// Besides sizing the water-cooled endpoint, whose profile uses offsets 0 to 12, the value 16
    /// also serves as the base coil offset for the output rows of the six-output and 4-out/4-in
    /// coil profiles. Those outputs therefore start at PDU offset 16, which is PLC coil 00017.
    /// </summary>
    public const int WaterCooledVesselHoldingRegisterCount = 16;
    /// <summary>
    /// This is the highest offset used by the suction valve profile plus one: offsets 16 to 21 need
    /// 22 coils.
    /// </summary>
    public const int SuctionIsoValveCoilCount = 22;
    /// <summary>
    /// These match the reference maps built below. The fan bank map uses holding offsets 0 to 3 and
    /// input offset 0, giving 4 and 1. The pump map uses holding offsets 0 to 4 and input offset 0,
    /// giving 5 and 1.
    /// </summary>
    public const int FanHoldingRegisterCount = 4;
    public const int FanInputRegisterCount = 1;
    public const int PumpHoldingRegisterCount = 5;
    public const int PumpInputRegisterCount = 1;
    /// <summary>
    /// These counts lie above the hex offsets used by the 850 RPM fan template. Its holding rows
    /// 0xD100 and 0xD119 are 53,504 and 53,529, and its input row 0xD010 is 53,264.
    /// </summary>
    public const int EbmpapstFanHoldingRegisterCount = 53_670;
    public const int EbmpapstFanInputRegisterCount = 53_289;
    /// <summary>
    /// This is published unchanged as the constant value of the maximum-speed row. The
    /// current-speed row reports percent of this value.
    /// </summary>
    public const double EbmpapstFanMaximumSpeedRpm = 850.0;

    /// <summary>
    /// Builds six writable coils, do-1 to do-6, at offsets 16 to 21. For example, i = 0 gives
    /// offset 16, shown as PLC coil 00017. Every row goes through AdamCoilEntry with writable set,
    /// so each is register-only Ingress/Write storage with priority 200.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateAdam6260ProjectProfile()
        => new()
        {
            Id = Adam6260MapProfileId,
            DisplayName = "ADAM-6260 - 6 Digital Outputs",
            Revision = 1,
            Provenance = new ProjectProtocolMapProfileProvenance
            {
                SourceType = "Manufacturer",
                Manufacturer = "Advantech",
                ProductFamily = "ADAM-6260",
                SourceDocument = "ADAM-6200 User Manual Ed.5, Appendix A.1.7, page 146",
                Notes = "Zero-based coil offsets 16-21 (PLC 00017-00022). All six outputs retain external writes for FC01 readback without System Signals. Assign signals only to used outputs. Endpoint Coil count: 22. Basic relay values only; pulse and counter functions are not modeled."
            },
            Entries = Enumerable.Range(0, 6).Select(i => AdamCoilEntry($"do-{i + 1}", WaterCooledVesselHoldingRegisterCount + i, true)).ToList()
        };

    /// <summary>
    /// Outputs are added before inputs, so list order does not follow offset order. do-1 to do-4
    /// sit at offsets 16 to 19, and di-1 to di-4 sit at 0 to 3. The highest offset used is 19,
    /// which is why the notes give a coil count of 20.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateAdam6266ProjectProfile()
    {
        // Entries is filled with AddRange after construction. This works only because the
        // definition type creates its own Entries list.
        var profile = new ProjectProtocolMapProfileDefinition
        {
            Id = Adam6266MapProfileId,
            DisplayName = "ADAM-6266 - 4 Digital Outputs / 4 Digital Inputs",
            Revision = 1,
            Provenance = new ProjectProtocolMapProfileProvenance
            {
                SourceType = "Manufacturer",
                Manufacturer = "Advantech",
                ProductFamily = "ADAM-6266",
                SourceDocument = "ADAM-6200 User Manual Ed.5, Appendix A.1.8, page 147",
                Notes = "Zero-based coil offsets: DO 16-19 (PLC 00017-00020), read-only DI 0-3 (PLC 00001-00004). Unassigned rows require no System Signals; inputs default to OFF. Endpoint Coil count: 20. For controllers reading six outputs, use the six-coil suction-ISO or ADAM-6260 profile with Coil count 22. Basic I/O values only; pulse and counter functions are not modeled."
            }
        };
        profile.Entries.AddRange(Enumerable.Range(0, 4).Select(i => AdamCoilEntry($"do-{i + 1}", WaterCooledVesselHoldingRegisterCount + i, true)));
        // Passing writable = false makes these rows Egress/Read with priority 0, so external
        // writes to them are not accepted as commands.
        profile.Entries.AddRange(Enumerable.Range(0, 4).Select(i => AdamCoilEntry($"di-{i + 1}", i, false)));
        return profile;
    }

    /// <summary>
    /// One flag sets three fields together. Writable coils become Ingress + Write with priority
    /// 200, and read-only coils become Egress + Read with priority 0. All rows are register-only
    /// Unsigned16 values with scale 1 and the Boolean unit. The PLC number in the description is
    /// offset + 1 padded to five digits, so offset 3 gives 00004.
    /// </summary>
    private static ProjectProtocolMapEntryDefinition AdamCoilEntry(string id, int offset, bool writable) => new()
    {
        Id = id, RegisterOffset = offset, Table = RawModbusTable.Coil, ValueSource = ProtocolMapEntryValueSource.RegisterOnly,
        Flow = writable ? ProtocolProjectionFlow.Ingress : ProtocolProjectionFlow.Egress, Access = writable ? ProtocolProjectionAccess.Write : ProtocolProjectionAccess.Read,
        ValueType = RawRegisterValueType.Unsigned16, CodecKind = RawCodecKind.Linear, Scale = 1, Precision = 1, Priority = writable ? 200 : 0,
        UnitId = EngineeringUnits.Boolean.Id, UnitSymbol = EngineeringUnits.Boolean.Symbol, Dimension = EngineeringUnits.Boolean.Dimension, Enabled = true,
        Description = writable
            ? $"PDU offset {offset} / PLC coil {(offset + 1):00000}: output write/readback storage; assign a System Signal only when used."
            : $"PDU offset {offset} / PLC coil {(offset + 1):00000}: read-only input, OFF until a signal or constant is assigned."
    };

    /// <summary>
    /// Builds three blocks of holding registers. Four writable percent outputs sit at 0 to 3, four
    /// writable unitless slew settings at 10 to 13, and eight read-only unitless status words at
    /// 100 to 107.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateAdam6224ProjectProfile()
    {
        var profile = new ProjectProtocolMapProfileDefinition
        {
            Id = Adam6224MapProfileId,
            DisplayName = "ADAM-6224 - 4 Analog Outputs",
            Revision = 1,
            Provenance = new ProjectProtocolMapProfileProvenance
            {
                SourceType = "Customer",
                Manufacturer = "Advantech",
                ProductFamily = "ADAM-6224",
                SourceDocument = "User-specified application map, 2026-10-30; ADAM-6200 manual Appendix A",
                Notes = "Zero-based holding-register offsets. Application scaling: 0–1000 = 0–100%. Four AO values at 0–3, slew settings at 10–13, two status words per AO at 100–107. AO and slew rows retain external writes until a signal is assigned; status rows are read-only storage. Slew and status dynamics are not simulated."
            }
        };
        // With the percent flag set, scale is 0.1. A raw value of 1000 reads as 100% and 455 as
        // 45.5%, matching the 0–1000 = 0–100% rule in the notes.
        profile.Entries.AddRange(Enumerable.Range(0, 4).Select(i => AdamEntry($"ao-{i + 1}", i, true, true, $"AO {i + 1}: raw / 10 = percent. Select the aggregate's Speed Command to drive Zalvofen Lift cooling.")));
        profile.Entries.AddRange(Enumerable.Range(0, 4).Select(i => AdamEntry($"slew-rate-{i + 1}", 10 + i, true, false, $"AO {i + 1} slew-rate setting; raw register storage.")));
        // Status rows come in pairs per output: i / 2 + 1 gives the output and i % 2 + 1 gives the
        // word. For example, i = 5 is output 3, word 2, at offset 105.
        profile.Entries.AddRange(Enumerable.Range(0, 8).Select(i => AdamEntry($"status-{i + 1}", 100 + i, false, false, $"AO {i / 2 + 1} status word {i % 2 + 1}; read-only register storage.")));
        return profile;
    }

    /// <summary>
    /// Builds eight read-only holding-register inputs at offsets 0 to 7. Each starts from a
    /// constant 0.0 rather than a signal and uses the Adam6217Percent codec. Scale and offset bear
    /// out the listed points: 49152 × 100/32768 = 150, and 150 − 100 = 50%; 32768 gives 0%.
    /// Precision equals one raw step, about 0.00305%.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateAdam6217ProjectProfile()
        => new()
        {
            Id = Adam6217MapProfileId,
            DisplayName = "ADAM-6217 - 8 Analog Inputs",
            Revision = 1,
            Provenance = new ProjectProtocolMapProfileProvenance
            {
                SourceType = "Customer",
                Manufacturer = "Advantech",
                ProductFamily = "ADAM-6217",
                SourceDocument = "User-confirmed application encoding, 2026-10-30; ADAM-6200 manual Appendix A",
                Notes = "Holding-register offsets 0–7. Application percent encoding: 0% = 32768, 50% = 49152, 99.9% = 65503, 100% = 0 (wrap). Each read-only measurement starts as an editable 0% constant; no plant function is assigned. This application encoding is not a universal ADAM input-range specification."
            },
            Entries = Enumerable.Range(0, 8).Select(i => new ProjectProtocolMapEntryDefinition
            {
                Id = $"ai-{i + 1}",
                RegisterOffset = i,
                Table = RawModbusTable.HoldingRegister,
                ValueSource = ProtocolMapEntryValueSource.Constant,
                ConstantValue = 0.0,
                Flow = ProtocolProjectionFlow.Egress,
                Access = ProtocolProjectionAccess.Read,
                ValueType = RawRegisterValueType.Unsigned16,
                CodecKind = RawCodecKind.Adam6217Percent,
                Scale = 100.0 / 32768.0,
                Offset = -100.0,
                Precision = 100.0 / 32768.0,
                UnitId = EngineeringUnits.Percent.Id,
                UnitSymbol = "%",
                Dimension = EngineeringUnits.Percent.Dimension,
                Description = $"AI {i + 1}: percentage measurement; 0%=32768, 50%=49152, 99.9%=65503, 100%=0. Set a constant or assign a measurement source."
            }).ToList()
        };

    /// <summary>
    /// This is the holding-register counterpart of AdamCoilEntry. writable sets flow, access and
    /// priority as there. percent chooses either scale and precision 0.1 with the Percent unit, or
    /// 1.0 with Unitless and an empty symbol.
    /// </summary>
    private static ProjectProtocolMapEntryDefinition AdamEntry(string id, int offset, bool writable, bool percent, string description) => new()
    {
        Id = id, RegisterOffset = offset, Table = RawModbusTable.HoldingRegister, ValueSource = ProtocolMapEntryValueSource.RegisterOnly,
        Flow = writable ? ProtocolProjectionFlow.Ingress : ProtocolProjectionFlow.Egress,
        Access = writable ? ProtocolProjectionAccess.Write : ProtocolProjectionAccess.Read,
        ValueType = RawRegisterValueType.Unsigned16, CodecKind = RawCodecKind.Linear, Scale = percent ? 0.1 : 1.0,
        Precision = percent ? 0.1 : 1.0, Priority = writable ? 200 : 0, UnitId = percent ? EngineeringUnits.Percent.Id : EngineeringUnits.Unitless.Id,
        UnitSymbol = percent ? "%" : string.Empty, Dimension = percent ? EngineeringUnits.Percent.Dimension : EngineeringUnits.Unitless.Dimension,
        Description = description
    };

    /// <summary>
    /// Circuit 1 returns the constant, which matches the composed form. Circuit 3 gives
    /// "water-cooled-circuit-3-vessel-results-v1".
    /// </summary>
    public static string WaterCooledVesselResultsMapProfileIdFor(int circuitNumber)
    {
        // Validation comes first, so an out-of-range number throws rather than producing an id.
        ValidateWaterCooledCircuitNumber(circuitNumber);
        return circuitNumber == 1
            ? WaterCooledVesselResultsMapProfileId
            : $"water-cooled-circuit-{circuitNumber}-vessel-results-v1";
    }

    /// <summary>
    /// Follows the same pattern as the profile id but without the "-v1" suffix. Circuit 2 gives
    /// "water-cooled-circuit-2-vessel-results".
    /// </summary>
    public static string WaterCooledVesselResultsEndpointIdFor(int circuitNumber)
    {
        ValidateWaterCooledCircuitNumber(circuitNumber);
        return circuitNumber == 1
            ? WaterCooledVesselResultsEndpointId
            : $"water-cooled-circuit-{circuitNumber}-vessel-results";
    }

    /// <summary>
    /// Builds the constructor-form reference map for one fan bank. Every row is bound to the
    /// absolute signal id that PlantSystemSignalIds gives for that bank number.
    /// </summary>
    public static ProtocolMapProfileDefinition CreateFanBankProfile(int fanBankNumber)
    {
        // Banks 1 to 8 are accepted. Passing 0 or 9 throws before any signal id is requested.
        if (fanBankNumber is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(fanBankNumber));
        // The prefix also forms the profile id, so bank 3 becomes "reference-fan-bank-3-v1".
        var prefix = $"fan-bank-{fanBankNumber}";
        // Only capacity-command is writable, and it has priority 200. A raw value of 455 there
        // means 45.5%. Heat rejection uses input register 0, which is a separate table from
        // holding register 0.
        return new ProtocolMapProfileDefinition(new ProtocolMapProfileId("reference-" + prefix + "-v1"), $"Reference Fan Bank {fanBankNumber} Map v1", 1,
            new[]
            {
                Entry("capacity-command", PlantSystemSignalIds.FanBankCapacityCommand(fanBankNumber), ProtocolProjectionFlow.Ingress, RawModbusTable.HoldingRegister, 0, EngineeringUnits.Percent, ProtocolProjectionAccess.Write, 0.1, 200),
                Entry("speed", PlantSystemSignalIds.FanBankSpeed(fanBankNumber), ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 1, EngineeringUnits.Percent, ProtocolProjectionAccess.Read, 0.1),
                Entry("run-proof", PlantSystemSignalIds.FanBankRunProof(fanBankNumber), ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 2, EngineeringUnits.Boolean, ProtocolProjectionAccess.Read, 1, 0),
                Entry("alarm", PlantSystemSignalIds.FanBankAlarm(fanBankNumber), ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 3, EngineeringUnits.Boolean, ProtocolProjectionAccess.Read, 1),
                Entry("heat-rejection", PlantSystemSignalIds.FanBankHeatRejection(fanBankNumber), ProtocolProjectionFlow.Egress, RawModbusTable.InputRegister, 0, EngineeringUnits.Kilowatt, ProtocolProjectionAccess.Read, 0.1)
            });
    }

    /// <summary>
    /// Two writable commands at holding offsets 0 and 1 carry priority 200. Readbacks sit at 2 to
    /// 4, and flow sits in input register 0. All rows bind fixed evaporator-pump signal ids, and no
    /// number is taken.
    /// </summary>
    public static ProtocolMapProfileDefinition CreateEvaporatorPumpProfile() => new(
        new ProtocolMapProfileId("reference-evaporator-pump-v1"), "Reference Evaporator Pump Map v1", 1,
        new[]
        {
            Entry("enable-command", PlantSystemSignalIds.EvaporatorWaterPumpEnableRequest(), ProtocolProjectionFlow.Ingress, RawModbusTable.HoldingRegister, 0, EngineeringUnits.Boolean, ProtocolProjectionAccess.Write, 1, 200),
            Entry("speed-command", PlantSystemSignalIds.EvaporatorWaterPumpSpeedCommand(), ProtocolProjectionFlow.Ingress, RawModbusTable.HoldingRegister, 1, EngineeringUnits.Percent, ProtocolProjectionAccess.Write, 0.1, 200),
            Entry("speed", PlantSystemSignalIds.EvaporatorWaterPumpSpeed(), ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 2, EngineeringUnits.Percent, ProtocolProjectionAccess.Read, 0.1),
            Entry("run-proof", PlantSystemSignalIds.EvaporatorWaterPumpRunProof(), ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 3, EngineeringUnits.Boolean, ProtocolProjectionAccess.Read, 1, 0),
            Entry("alarm", PlantSystemSignalIds.EvaporatorWaterPumpAlarm(), ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 4, EngineeringUnits.Boolean, ProtocolProjectionAccess.Read, 1),
            Entry("flow", PlantSystemSignalIds.EvaporatorWaterFlowPercent(), ProtocolProjectionFlow.Egress, RawModbusTable.InputRegister, 0, EngineeringUnits.Percent, ProtocolProjectionAccess.Read, 0.1)
        });

    /// <summary>
    /// Both project variants pass through ToProject. As a result, Provenance is always
    /// ReferenceProvenance, and signal ids become plain strings.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateFanBankProjectProfile(int fanBankNumber) => ToProject(CreateFanBankProfile(fanBankNumber));

    public static ProjectProtocolMapProfileDefinition CreateEvaporatorPumpProjectProfile() => ToProject(CreateEvaporatorPumpProfile());

    /// <summary>
    /// No target object kind is set because the rows name absolute signals instead of roles.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateSuctionIsoValveProjectProfile()
    {
        var profile = new ProjectProtocolMapProfileDefinition
        {
            Id = SuctionIsoValveMapProfileId,
            DisplayName = "External Suction ISO Valves - Coils 00017-00022",
            Revision = 3,
            TargetSystemObjectKind = null,
            Provenance = new ProjectProtocolMapProfileProvenance
            {
                SourceType = "ApplicationReference",
                ProductFamily = "Four-compressor suction isolation valve adapter",
                SourceDocument = "AF 2-circuit, 4x TTS300 R515B HVAC configuration guide",
                Notes = "Editable absolute System-signal map. PDU offsets 16-21 are displayed by a base-1 PLC client as coils 00017-00022. The first four rows are assigned to aggregate-1 through aggregate-4; offsets 20 and 21 are enabled register-only storage with no System Signal. All six coils support write/readback; unused outputs do not operate plant equipment. Endpoint Coil count must be at least 22."
            }
        };

        // Compressor n maps to offset 15 + n. Compressor 1 lands on 16 (PLC 00017) and compressor
        // 4 on 19 (PLC 00020).
        profile.Entries.AddRange(Enumerable.Range(1, 4).Select(compressorNumber => SuctionIsoValveEntry(compressorNumber, 15 + compressorNumber)));
        // The two spares fill offsets 20 and 21. Their ids come from offset + 1, giving
        // unassigned-coil-00021 and unassigned-coil-00022.
        profile.Entries.Add(SuctionIsoValveSpareEntry(20));
        profile.Entries.Add(SuctionIsoValveSpareEntry(21));
        return profile;
    }

    /// <summary>
    /// Defaults to circuit 1. The profile Id comes from WaterCooledVesselResultsMapProfileIdFor,
    /// which repeats the range check.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateWaterCooledVesselResultsProjectProfile(int circuitNumber = 1)
    {
        // Checking here first means no display text or signal id is built for a circuit outside 1
        // to 8.
        ValidateWaterCooledCircuitNumber(circuitNumber);
        var profile = new ProjectProtocolMapProfileDefinition
        {
            Id = WaterCooledVesselResultsMapProfileIdFor(circuitNumber),
            DisplayName = $"Water-cooled Circuit {circuitNumber} Vessel Results", Revision = 1,
            TargetSystemObjectKind = null,
            Provenance = new ProjectProtocolMapProfileProvenance
            {
                SourceType = "ApplicationReference",
                ProductFamily = "Water-cooled condenser and flash-tank virtual adapter",
                SourceDocument = "WATER_COOLED_VIRTUAL_REGISTER_MAP.md",
                Notes = $"Absolute read-only Circuit {circuitNumber} System-signal map. PDU offsets 0-12 are displayed by a base-1 PLC client as holding registers 40001-40013. Side B rows begin disabled and must only be enabled after the corresponding topology is applied."
            }
        };
        // Builds 13 read-only rows at offsets 0 to 12. Side A rows 0 to 5 and the residual at 6
        // are enabled, and side B rows 7 to 12 start disabled. Levels use scale 0.1 and flows
        // 0.01, so a raw 1234 on a flow row means 12.34 kg/s.
        profile.Entries.AddRange(
        [
            WaterCooledResultEntry("condenser-a-level", PlantSystemSignalIds.CondenserLevel(circuitNumber, "A"), 0, EngineeringUnits.Percent, 0.1, "HR 40001: calculated condenser side A refrigerant level."),
            WaterCooledResultEntry("condenser-a-mass-flow-in", PlantSystemSignalIds.CondenserMassFlowIn(circuitNumber, "A"), 1, EngineeringUnits.KilogramsPerSecond, 0.01, "HR 40002: calculated condenser side A refrigerant mass flow in."),
            WaterCooledResultEntry("condenser-a-mass-flow-out", PlantSystemSignalIds.CondenserMassFlowOut(circuitNumber, "A"), 2, EngineeringUnits.KilogramsPerSecond, 0.01, "HR 40003: calculated condenser side A refrigerant mass flow out."),
            WaterCooledResultEntry("fte-a-level", PlantSystemSignalIds.EconomizerLevel(circuitNumber, "A"), 3, EngineeringUnits.Percent, 0.1, "HR 40004: calculated flash-tank economizer A refrigerant level."),
            WaterCooledResultEntry("fte-a-mass-flow-in", PlantSystemSignalIds.EconomizerMassFlowIn(circuitNumber, "A"), 4, EngineeringUnits.KilogramsPerSecond, 0.01, "HR 40005: calculated flash-tank economizer A refrigerant mass flow in."),
            WaterCooledResultEntry("fte-a-mass-flow-out", PlantSystemSignalIds.EconomizerMassFlowOut(circuitNumber, "A"), 5, EngineeringUnits.KilogramsPerSecond, 0.01, "HR 40006: calculated flash-tank economizer A refrigerant mass flow out."),
            WaterCooledResultEntry("circuit-mass-balance-residual", PlantSystemSignalIds.CircuitMassBalanceResidual(circuitNumber), 6, EngineeringUnits.KilogramsPerSecond, 0.01, $"HR 40007: signed Circuit {circuitNumber} refrigerant mass-balance residual.", RawRegisterValueType.Signed16),
            WaterCooledResultEntry("condenser-b-level", PlantSystemSignalIds.CondenserLevel(circuitNumber, "B"), 7, EngineeringUnits.Percent, 0.1, "HR 40008: optional calculated condenser side B refrigerant level.", enabled: false),
            WaterCooledResultEntry("condenser-b-mass-flow-in", PlantSystemSignalIds.CondenserMassFlowIn(circuitNumber, "B"), 8, EngineeringUnits.KilogramsPerSecond, 0.01, "HR 40009: optional condenser side B refrigerant mass flow in.", enabled: false),
            WaterCooledResultEntry("condenser-b-mass-flow-out", PlantSystemSignalIds.CondenserMassFlowOut(circuitNumber, "B"), 9, EngineeringUnits.KilogramsPerSecond, 0.01, "HR 40010: optional condenser side B refrigerant mass flow out.", enabled: false),
            WaterCooledResultEntry("fte-b-level", PlantSystemSignalIds.EconomizerLevel(circuitNumber, "B"), 10, EngineeringUnits.Percent, 0.1, "HR 40011: optional calculated flash-tank economizer B refrigerant level.", enabled: false),
            WaterCooledResultEntry("fte-b-mass-flow-in", PlantSystemSignalIds.EconomizerMassFlowIn(circuitNumber, "B"), 11, EngineeringUnits.KilogramsPerSecond, 0.01, "HR 40012: optional flash-tank economizer B refrigerant mass flow in.", enabled: false),
            WaterCooledResultEntry("fte-b-mass-flow-out", PlantSystemSignalIds.EconomizerMassFlowOut(circuitNumber, "B"), 12, EngineeringUnits.KilogramsPerSecond, 0.01, "HR 40013: optional flash-tank economizer B refrigerant mass flow out.", enabled: false)
        ]);
        return profile;
    }

    /// <summary>
    /// Binds rows by role names such as "fan.speed" instead of signal ids. Because the target kind
    /// is FanBank, the endpoint's system object supplies the instance. The offsets match the fan
    /// bank reference map.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateFanBankRoleProjectProfile() => new()
    {
        Id = "reference-fan-bank-role-v1", DisplayName = "Reference Fan Bank Role Map v1", Revision = 1,
        TargetSystemObjectKind = SystemObjectKind.FanBank, Provenance = ReferenceProvenance(),
        Entries =
        {
            RoleEntry("capacity-command", "fan.capacity-command", ProtocolProjectionFlow.Ingress, RawModbusTable.HoldingRegister, 0, EngineeringUnits.Percent, ProtocolProjectionAccess.Write, 0.1, 200),
            RoleEntry("speed", "fan.speed", ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 1, EngineeringUnits.Percent, ProtocolProjectionAccess.Read, 0.1),
            RoleEntry("run-proof", "fan.run-proof", ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 2, EngineeringUnits.Boolean, ProtocolProjectionAccess.Read, 1, 0),
            RoleEntry("alarm", "fan.alarm", ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 3, EngineeringUnits.Boolean, ProtocolProjectionAccess.Read, 1, 0),
            RoleEntry("heat-rejection", "fan.heat-rejection", ProtocolProjectionFlow.Egress, RawModbusTable.InputRegister, 0, EngineeringUnits.Kilowatt, ProtocolProjectionAccess.Read, 0.1)
        }
    };

    /// <summary>
    /// Starts with two value rows: the endpoint unit id at holding 0xD100 and the constant 850 at
    /// 0xD119. Two role rows follow in input registers. For speed, a raw 32768 × 100/65536 gives
    /// 50%, which is 425 RPM by the row's own formula. The precision arguments equal the scales, so
    /// the fine speed step is kept instead of falling back to 0.1.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateEbmpapstFanProjectProfile() => new()
    {
        Id = "ebm-papst-fan-850rpm-v1",
        DisplayName = "EBM-PAPST Fan 850 RPM Map v3",
        Revision = 3,
        TargetSystemObjectKind = SystemObjectKind.FanBank,
        Provenance = new ProjectProtocolMapProfileProvenance
        {
            SourceType = "Customer",
            Manufacturer = "EBM-PAPST",
            ProductFamily = "850 RPM fan controller",
            SourceDocument = "User-provided register-map capture: D010, D027, D100, D119",
            Notes = "Project-supplied template. Verify addresses and scaling against the exact fan model and firmware manual before field use."
        },
        Entries =
        {
            TemplateValueEntry("slave-address", ProtocolMapEntryValueSource.EndpointUnitId, null, RawModbusTable.HoldingRegister, 0xD100, EngineeringUnits.Count, 1.0, 1.0,
                "D100 (hex PDU address): read-only endpoint Unit ID / slave address."),
            TemplateValueEntry("maximum-speed", ProtocolMapEntryValueSource.Constant, EbmpapstFanMaximumSpeedRpm, RawModbusTable.HoldingRegister, 0xD119, EngineeringUnits.RevolutionsPerMinute, 1.0, 1.0,
                "D119 (hex PDU address): fixed maximum speed of 850 RPM."),
            RoleEntry("current-speed", "fan.speed", ProtocolProjectionFlow.Egress, RawModbusTable.InputRegister, 0xD010, EngineeringUnits.Percent, ProtocolProjectionAccess.Read, 100.0 / 65_536.0, 0,
                "D010 (hex PDU address): raw/65536 of maximum speed; RPM = raw/65536 * 850.", 100.0 / 65_536.0),
            RoleEntry("current-power", "fan.power", ProtocolProjectionFlow.Egress, RawModbusTable.InputRegister, 0xD027, EngineeringUnits.Kilowatt, ProtocolProjectionAccess.Read, 0.001, 0,
                "D027 (hex PDU address): raw watts; 12345 encodes 12.345 kW.", 0.001)
        }
    };

    /// <summary>
    /// Mirrors the reference pump layout, but uses roles and targets WaterSystem. The flow row uses
    /// the "water.flow" role rather than a pump role.
    /// </summary>
    public static ProjectProtocolMapProfileDefinition CreateEvaporatorPumpRoleProjectProfile() => new()
    {
        Id = "reference-evaporator-water-role-v1", DisplayName = "Reference Evaporator Water/Pump Role Map v1", Revision = 1,
        TargetSystemObjectKind = SystemObjectKind.WaterSystem, Provenance = ReferenceProvenance(),
        Entries =
        {
            RoleEntry("enable-command", "pump.enable-request", ProtocolProjectionFlow.Ingress, RawModbusTable.HoldingRegister, 0, EngineeringUnits.Boolean, ProtocolProjectionAccess.Write, 1, 200),
            RoleEntry("speed-command", "pump.speed-command", ProtocolProjectionFlow.Ingress, RawModbusTable.HoldingRegister, 1, EngineeringUnits.Percent, ProtocolProjectionAccess.Write, 0.1, 200),
            RoleEntry("speed", "pump.speed", ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 2, EngineeringUnits.Percent, ProtocolProjectionAccess.Read, 0.1),
            RoleEntry("run-proof", "pump.run-proof", ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 3, EngineeringUnits.Boolean, ProtocolProjectionAccess.Read, 1, 0),
            RoleEntry("alarm", "pump.alarm", ProtocolProjectionFlow.Egress, RawModbusTable.HoldingRegister, 4, EngineeringUnits.Boolean, ProtocolProjectionAccess.Read, 1, 0),
            RoleEntry("flow", "water.flow", ProtocolProjectionFlow.Egress, RawModbusTable.InputRegister, 0, EngineeringUnits.Percent, ProtocolProjectionAccess.Read, 0.1)
        }
    };

    /// <summary>
    /// All constructor-form rows are Unsigned16, big-endian and high word first, with a linear
    /// codec and enabled set. Precision depends only on the unit: 1.0 when its dimension equals
    /// Boolean's, otherwise 0.1, whatever the scale.
    /// </summary>
    private static ProtocolMapEntryDefinition Entry(string id, SystemSignalId signalId, ProtocolProjectionFlow flow, RawModbusTable table, int registerOffset, EngineeringUnitDefinition unit, ProtocolProjectionAccess access, double scale, int priority = 0)
        => new(id, signalId, flow, table, registerOffset, RawRegisterValueType.Unsigned16, RawByteOrder.BigEndian, RawWordOrder.HighWordFirst,
            new RawCodecConfiguration { Kind = RawCodecKind.Linear, Scale = scale, Precision = unit.Dimension == EngineeringUnits.Boolean.Dimension ? 1.0 : 0.1, UnitId = unit.Id },
            unit, access, priority, true, "Application-owned reference simulation map; replace with a reviewed manufacturer profile when required.");

    /// <summary>
    /// This is the project-form counterpart keyed by SignalRole. An explicit precision overrides
    /// the Boolean/0.1 rule; only the fan template passes one. Without a description, a shared role
    /// text is used.
    /// </summary>
    private static ProjectProtocolMapEntryDefinition RoleEntry(string id, string signalRole, ProtocolProjectionFlow flow, RawModbusTable table, int registerOffset, EngineeringUnitDefinition unit, ProtocolProjectionAccess access, double scale, int priority = 0, string? description = null, double? precision = null)
        => new()
        {
            Id = id, SignalRole = signalRole, Flow = flow, Table = table, RegisterOffset = registerOffset,
            ValueType = RawRegisterValueType.Unsigned16, ByteOrder = RawByteOrder.BigEndian, WordOrder = RawWordOrder.HighWordFirst,
            CodecKind = RawCodecKind.Linear, Scale = scale,
            Precision = precision ?? (unit.Dimension == EngineeringUnits.Boolean.Dimension ? 1.0 : 0.1),
            UnitId = unit.Id, UnitSymbol = unit.Symbol, Dimension = unit.Dimension, Access = access, Priority = priority,
            Description = description ?? "Application-owned logical-role reference; endpoint System object selects the canonical instance."
        };

    /// <summary>
    /// The ValueSource is Target, bound to the energize command of "aggregate-n". Coils written by
    /// a client therefore drive that compressor's valve signal.
    /// </summary>
    private static ProjectProtocolMapEntryDefinition SuctionIsoValveEntry(int compressorNumber, int registerOffset) => new()
    {
        Id = $"compressor-{compressorNumber}-suction-iso-valve",
        SignalId = PlantSystemSignalIds.AggregateEnergizeCommand($"aggregate-{compressorNumber}").Value,
        ValueSource = ProtocolMapEntryValueSource.Target,
        Flow = ProtocolProjectionFlow.Ingress,
        Table = RawModbusTable.Coil,
        RegisterOffset = registerOffset,
        ValueType = RawRegisterValueType.Unsigned16,
        ByteOrder = RawByteOrder.BigEndian,
        WordOrder = RawWordOrder.HighWordFirst,
        CodecKind = RawCodecKind.Linear,
        Scale = 1,
        Offset = 0,
        Precision = 1,
        UnitId = EngineeringUnits.Boolean.Id,
        UnitSymbol = EngineeringUnits.Boolean.Symbol,
        Dimension = EngineeringUnits.Boolean.Dimension,
        Access = ProtocolProjectionAccess.Write,
        Priority = 200,
        Enabled = true,
        Description = $"PDU offset {registerOffset} / base-1 PLC coil {(registerOffset + 1):00000}: compressor {compressorNumber} suction ISO valve energize command."
    };

    /// <summary>
    /// A spare row is register-only with no signal. It stays writable with priority 200, so a
    /// client can write a value and read it back.
    /// </summary>
    private static ProjectProtocolMapEntryDefinition SuctionIsoValveSpareEntry(int registerOffset) => new()
    {
        Id = $"unassigned-coil-{registerOffset + 1:00000}",
        SignalId = string.Empty,
        ValueSource = ProtocolMapEntryValueSource.RegisterOnly,
        Flow = ProtocolProjectionFlow.Ingress,
        Table = RawModbusTable.Coil,
        RegisterOffset = registerOffset,
        ValueType = RawRegisterValueType.Unsigned16,
        ByteOrder = RawByteOrder.BigEndian,
        WordOrder = RawWordOrder.HighWordFirst,
        CodecKind = RawCodecKind.Linear,
        Scale = 1,
        Offset = 0,
        Precision = 1,
        UnitId = EngineeringUnits.Boolean.Id,
        UnitSymbol = EngineeringUnits.Boolean.Symbol,
        Dimension = EngineeringUnits.Boolean.Dimension,
        Access = ProtocolProjectionAccess.Write,
        Priority = 200,
        Enabled = true,
        Description = $"PDU offset {registerOffset} / base-1 PLC coil {(registerOffset + 1):00000}: unused output with independent write/readback storage. No System Signal is required; assign a signal only when this coil should operate equipment."
    };

    /// <summary>
    /// Every template row is a read-only Egress row whose value comes from valueSource.
    /// constantValue is given for Constant and passed as null for EndpointUnitId.
    /// </summary>
    private static ProjectProtocolMapEntryDefinition TemplateValueEntry(string id, ProtocolMapEntryValueSource valueSource, double? constantValue, RawModbusTable table, int registerOffset, EngineeringUnitDefinition unit, double scale, double precision, string description)
        => new()
        {
            Id = id,
            ValueSource = valueSource,
            ConstantValue = constantValue,
            Flow = ProtocolProjectionFlow.Egress,
            Table = table,
            RegisterOffset = registerOffset,
            ValueType = RawRegisterValueType.Unsigned16,
            ByteOrder = RawByteOrder.BigEndian,
            WordOrder = RawWordOrder.HighWordFirst,
            CodecKind = RawCodecKind.Linear,
            Scale = scale,
            Precision = precision,
            UnitId = unit.Id,
            UnitSymbol = unit.Symbol,
            Dimension = unit.Dimension,
            Access = ProtocolProjectionAccess.Read,
            Description = description
        };

    /// <summary>
    /// A new instance is created per call, so profiles do not share one provenance object.
    /// </summary>
    private static ProjectProtocolMapProfileProvenance ReferenceProvenance() => new()
    {
        SourceType = "ApplicationReference",
        SourceDocument = "SYSTEM_EQUIPMENT_PROTOCOL_ARCHITECTURE.md sections 6.4 and 6.6",
        Notes = "QuavoDor-owned simulation reference; not a manufacturer register map."
    };

    /// <summary>
    /// Precision equals scale, so each result resolves to one raw step. The valueType defaults to
    /// Unsigned16; only the residual row passes Signed16, which lets it carry a negative value such
    /// as −0.25 kg/s as raw −25.
    /// </summary>
    private static ProjectProtocolMapEntryDefinition WaterCooledResultEntry(string id, SystemSignalId signalId, int registerOffset, EngineeringUnitDefinition unit, double scale, string description, RawRegisterValueType valueType = RawRegisterValueType.Unsigned16, bool enabled = true) => new()
    {
        Id = id,
        SignalId = signalId.Value,
        ValueSource = ProtocolMapEntryValueSource.Target,
        Flow = ProtocolProjectionFlow.Egress,
        Table = RawModbusTable.HoldingRegister,
        RegisterOffset = registerOffset,
        ValueType = valueType,
        ByteOrder = RawByteOrder.BigEndian,
        WordOrder = RawWordOrder.HighWordFirst,
        CodecKind = RawCodecKind.Linear,
        Scale = scale,
        Precision = scale,
        UnitId = unit.Id,
        UnitSymbol = unit.Symbol,
        Dimension = unit.Dimension,
        Access = ProtocolProjectionAccess.Read,
        Enabled = enabled,
        Description = description
    };

    private static void ValidateWaterCooledCircuitNumber(int circuitNumber)
    {
        // The range 1 to 8 is the same as the one the fan bank builder enforces.
        if (circuitNumber is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(circuitNumber));
    }

    /// <summary>
    /// Flattens a constructor-form profile into the project form. Provenance is replaced by
    /// ReferenceProvenance, not copied. A null compatibility list becomes an empty list, and a null
    /// SignalRole becomes an empty string. The codec is split into CodecKind, Scale, Offset and
    /// Precision, and the unit into Id, Symbol and Dimension.
    /// </summary>
    private static ProjectProtocolMapProfileDefinition ToProject(ProtocolMapProfileDefinition profile) => new()
    {
        Id = profile.Id.Value,
        DisplayName = profile.DisplayName,
        Revision = profile.Revision,
        TargetSystemObjectKind = profile.TargetSystemObjectKind,
        CompatibleEquipmentProfiles = (profile.CompatibleEquipmentProfiles ?? Array.Empty<EquipmentProfileCompatibilityContract>())
            .Select(contract => new ProjectEquipmentProfileCompatibilityDefinition
            {
                ProfileId = contract.ProfileId.Value,
                MinimumRevision = contract.MinimumRevision,
                MaximumRevision = contract.MaximumRevision
            }).ToList(),
        Provenance = ReferenceProvenance(),
        Entries = profile.Entries.Select(entry => new ProjectProtocolMapEntryDefinition
        {
            Id = entry.Id,
            SignalId = entry.SignalId.Value,
            SignalRole = entry.SignalRole ?? string.Empty,
            ValueSource = entry.ValueSource,
            ConstantValue = entry.ConstantValue,
            Flow = entry.Flow,
            Table = entry.Table,
            RegisterOffset = entry.RegisterOffset,
            ValueType = entry.ValueType,
            ByteOrder = entry.ByteOrder,
            WordOrder = entry.WordOrder,
            CodecKind = entry.Codec.Kind,
            Scale = entry.Codec.Scale,
            Offset = entry.Codec.Offset,
            Precision = entry.Codec.Precision,
            UnitId = entry.EngineeringUnit.Id,
            UnitSymbol = entry.EngineeringUnit.Symbol,
            Dimension = entry.EngineeringUnit.Dimension,
            Access = entry.Access,
            Priority = entry.Priority,
            Enabled = entry.Enabled,
            Description = entry.Description
        }).ToList()
    };
}
