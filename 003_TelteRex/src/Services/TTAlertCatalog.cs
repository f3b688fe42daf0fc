/*
 * Holds a fixed table of what each bit position 0 to 15 means in six Modbus status registers, and
 * checks a separately supplied set of alert definitions against that table. Every lookup goes
 * through one dictionary keyed by register name. GetEntries returns one register's entries,
 * GetAllEntries flattens all six registers, and TryGetEntryByAlertId scans the flattened sequence.
 * ValidateDefinitions first indexes the definitions that belong to these registers by register and
 * bit. It then walks every catalog entry and throws InvalidOperationException at the first
 * disagreement, and finally rejects definitions that have no catalog slot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Static class whose two readonly tables are built at type initialization. None of its members
/// writes to them afterwards, so every call sees the same data and the methods can be called in any
/// order.
/// </summary>
public static class TTAlertCatalog
{
    /// <summary>
    /// Six registers, each listed with exactly sixteen entries in bit order 0 to 15. Nothing checks
    /// that layout: an added, dropped or reordered entry silently changes what ValidateDefinitions
    /// demands and what it reports as extra. Reserved bits carry a null AlertId and IsReserved set
    /// to true. Keys use the default string comparer, which is ordinal and case-sensitive. Entries
    /// in FaultWord1 and CCAlarms that watch the same ActualPoint repeat the same limit registers.
    /// For example, InverterTemperature uses 40224 and 40242 in both, so editing one entry leaves
    /// the pair disagreeing.
    /// </summary>
    private static readonly ReadOnlyDictionary<string, TTAlertCatalogEntry[]> EntriesByRegister = new(
        new Dictionary<string, TTAlertCatalogEntry[]>
        {
            ["FaultWord1"] =
            [
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 0,
                    DisplayName: "Inverter Temperature High Fault",
                    AlertId: "FaultWord1_Bit0",
                    ActualPoint: "InverterTemperature",
                    AlarmLimitRegister: 40224,
                    FaultLimitRegister: 40242,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 1,
                    DisplayName: "Discharge Temperature High Fault",
                    AlertId: "FaultWord1_Bit1",
                    ActualPoint: "DischargeTemperature",
                    FaultLimitRegister: 40243,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 2,
                    DisplayName: "Suction Pressure Low Fault",
                    AlertId: "FaultWord1_Bit2",
                    ActualPoint: "SuctionPressure",
                    AlarmLimitRegister: 40226,
                    FaultLimitRegister: 40244,
                    StartupFactorRegister: 40058,
                    StartupDelayRegister: 40059,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 3,
                    DisplayName: "Discharge Pressure High Fault",
                    AlertId: "FaultWord1_Bit3",
                    ActualPoint: "DischargePressure",
                    AlarmLimitRegister: 40223,
                    FaultLimitRegister: 40241,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 4,
                    DisplayName: "Three-Phase Overcurrent Fault",
                    AlertId: "FaultWord1_Bit4",
                    ActualPoint: "MotorCurrent",
                    AlarmLimitRegister: 40230,
                    FaultLimitRegister: 40248,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 5,
                    DisplayName: "Cavity Temperature High Fault",
                    AlertId: "FaultWord1_Bit5",
                    ActualPoint: "CavityTemperature",
                    AlarmLimitRegister: 40227,
                    FaultLimitRegister: 40245,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 6,
                    DisplayName: "Reserved",
                    AlertId: null,
                    ActualPoint: "Reserved",
                    DefaultSource: "Reserved",
                    IsReserved: true),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 7,
                    DisplayName: "Pressure Ratio High Fault",
                    AlertId: "FaultWord1_Bit7",
                    ActualPoint: "PressureRatio",
                    AlarmLimitRegister: 40229,
                    FaultLimitRegister: 40247,
                    DefaultSource: "TT manual fixed default"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 8,
                    DisplayName: "Bearing/Motor Controller Fault",
                    AlertId: "FaultWord1_Bit8",
                    ActualPoint: "BearingMotorControllerState",
                    DefaultSource: "Manual/internal controller state"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 9,
                    DisplayName: "Sensor Fault",
                    AlertId: "FaultWord1_Bit9",
                    ActualPoint: "SensorFaults aggregate",
                    DefaultSource: "Derived from SensorFaults register"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 10,
                    DisplayName: "SCR Temperature High Fault",
                    AlertId: "FaultWord1_Bit10",
                    ActualPoint: "ScrTemperature",
                    AlarmLimitRegister: 42041,
                    FaultLimitRegister: 42042,
                    DefaultSource: "TT manual fixed default"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 11,
                    DisplayName: "Lockout",
                    AlertId: "FaultWord1_Bit11",
                    ActualPoint: "Lockout state",
                    DefaultSource: "Manual/internal bit feed"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 12,
                    DisplayName: "Winding Temperature High Fault",
                    AlertId: "FaultWord1_Bit12",
                    ActualPoint: "WindingTemperature",
                    FaultLimitRegister: 41892,
                    DefaultSource: "TT manual fixed default"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 13,
                    DisplayName: "Suction Superheat High Fault",
                    AlertId: "FaultWord1_Bit13",
                    ActualPoint: "SuctionSuperheat",
                    FaultLimitRegister: 42062,
                    DefaultSource: "TT manual fixed default"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 14,
                    DisplayName: "Earth Leakage Current High Fault",
                    AlertId: "FaultWord1_Bit14",
                    ActualPoint: "EarthLeakageCurrent",
                    FaultLimitRegister: 40444,
                    DefaultSource: "TT manual fixed default"),
                new(
                    RegisterName: "FaultWord1",
                    ModbusAddress: 40026,
                    BitNumber: 15,
                    DisplayName: "Soft Start Temperature High Fault",
                    AlertId: "FaultWord1_Bit15",
                    ActualPoint: "SoftStartTemperature",
                    FaultLimitRegister: 40304,
                    DefaultSource: "TT manual fixed default")
            ],
            ["BearingFaults"] =
            [
                new("BearingFaults", 40098, 0, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("BearingFaults", 40098, 1, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("BearingFaults", 40098, 2, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("BearingFaults", 40098, 3, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("BearingFaults", 40098, 4, "Calibration Failed", "BearingFaults_Bit4", "Bearing controller fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 5, "Startup Calibration Check Fault", "BearingFaults_Bit5", "Bearing controller fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 6, "Axial Displacement Fault", "BearingFaults_Bit6", "Bearing displacement fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 7, "Axial Overcurrent Fault", "BearingFaults_Bit7", "Bearing current fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 8, "Front Radial X Displacement Fault", "BearingFaults_Bit8", "Bearing displacement fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 9, "Front Radial Y Displacement Fault", "BearingFaults_Bit9", "Bearing displacement fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 10, "Front Radial X Overcurrent Fault", "BearingFaults_Bit10", "Bearing current fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 11, "Front Radial Y Overcurrent Fault", "BearingFaults_Bit11", "Bearing current fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 12, "Rear Radial X Displacement Fault", "BearingFaults_Bit12", "Bearing displacement fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 13, "Rear Radial Y Displacement Fault", "BearingFaults_Bit13", "Bearing displacement fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 14, "Rear Radial X Overcurrent Fault", "BearingFaults_Bit14", "Bearing current fault bit", DefaultSource: "Manual/internal bit feed"),
                new("BearingFaults", 40098, 15, "Rear Radial Y Overcurrent Fault", "BearingFaults_Bit15", "Bearing current fault bit", DefaultSource: "Manual/internal bit feed")
            ],
            ["MotorFaults"] =
            [
                new("MotorFaults", 40106, 0, "Motor Single Phase Overcurrent", "MotorFaults_Bit0", "BMC fault bit", FaultLimitRegister: 42006, DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 1, "DC Bus Overvoltage", "MotorFaults_Bit1", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 2, "Motor Overcurrent Alarm", "MotorFaults_Bit2", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 3, "Motor Overcurrent Fault", "MotorFaults_Bit3", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 4, "Inverter Error", "MotorFaults_Bit4", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 5, "Rotor Starting Torque Fault", "MotorFaults_Bit5", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 6, "Bearing Fault", "MotorFaults_Bit6", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 7, "Bearing Alarm Active", "MotorFaults_Bit7", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 8, "Low Inverter Current", "MotorFaults_Bit8", "BMC fault bit", FaultLimitRegister: 42015, DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 9, "DC Bus Under/Over Voltage Fault", "MotorFaults_Bit9", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 10, "24 VDC Out of Range", "MotorFaults_Bit10", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 11, "Low Motor Back EMF", "MotorFaults_Bit11", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 12, "EEPROM Checksum Fault", "MotorFaults_Bit12", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 13, "Generator Mode Active", "MotorFaults_Bit13", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 14, "SCR Ripple Voltage Fault", "MotorFaults_Bit14", "BMC fault bit", DefaultSource: "Manual/internal bit feed"),
                new("MotorFaults", 40106, 15, "System in Startup Mode", "MotorFaults_Bit15", "BMC fault bit", DefaultSource: "Manual/internal bit feed")
            ],
            ["SensorFaults"] =
            [
                new("SensorFaults", 40288, 0, "Inverter Temperature Sensor Fault", "SensorFaults_Bit0", "Sensor fault bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 1, "Cavity Temperature Sensor Fault", "SensorFaults_Bit1", "Sensor fault bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 2, "Suction Temperature Sensor Fault", "SensorFaults_Bit2", "Sensor fault bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 3, "Discharge Temperature Sensor Fault", "SensorFaults_Bit3", "Sensor fault bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 4, "Suction Pressure Sensor Fault", "SensorFaults_Bit4", "Sensor fault bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 5, "Discharge Pressure Sensor Fault", "SensorFaults_Bit5", "Sensor fault bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 6, "Invalid Bearing Calibration", "SensorFaults_Bit6", "Bearing calibration bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 7, "Inverter Cooling Control", "SensorFaults_Bit7", "Cooling control fault bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 8, "Motor Cooling Control", "SensorFaults_Bit8", "Cooling control fault bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 9, "Soft Start Temperature Sensor Fault", "SensorFaults_Bit9", "SoftStartTemperature", DefaultSource: "Manual/internal bit feed"),
                new("SensorFaults", 40288, 10, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorFaults", 40288, 11, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorFaults", 40288, 12, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorFaults", 40288, 13, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorFaults", 40288, 14, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorFaults", 40288, 15, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true)
            ],
            ["CCAlarms"] =
            [
                new(
                    RegisterName: "CCAlarms",
                    ModbusAddress: 40027,
                    BitNumber: 0,
                    DisplayName: "Inverter Temperature High Alarm",
                    AlertId: "CCAlarm_InverterTemperatureHigh",
                    ActualPoint: "InverterTemperature",
                    AlarmLimitRegister: 40224,
                    FaultLimitRegister: 40242,
                    DefaultSource: "TT startup parameter table"),
                new("CCAlarms", 40027, 1, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new(
                    RegisterName: "CCAlarms",
                    ModbusAddress: 40027,
                    BitNumber: 2,
                    DisplayName: "Suction Pressure Low Alarm",
                    AlertId: "CCAlarm_SuctionPressureLow",
                    ActualPoint: "SuctionPressure",
                    AlarmLimitRegister: 40226,
                    FaultLimitRegister: 40244,
                    StartupFactorRegister: 40058,
                    StartupDelayRegister: 40059,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "CCAlarms",
                    ModbusAddress: 40027,
                    BitNumber: 3,
                    DisplayName: "Discharge Pressure High Alarm",
                    AlertId: "CCAlarm_DischargePressureHigh",
                    ActualPoint: "DischargePressure",
                    AlarmLimitRegister: 40223,
                    FaultLimitRegister: 40241,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "CCAlarms",
                    ModbusAddress: 40027,
                    BitNumber: 4,
                    DisplayName: "Three-Phase Overcurrent Alarm",
                    AlertId: "CCAlarm_ThreePhaseOvercurrent",
                    ActualPoint: "MotorCurrent",
                    AlarmLimitRegister: 40230,
                    FaultLimitRegister: 40248,
                    DefaultSource: "TT startup parameter table"),
                new(
                    RegisterName: "CCAlarms",
                    ModbusAddress: 40027,
                    BitNumber: 5,
                    DisplayName: "Cavity Temperature High Alarm",
                    AlertId: "CCAlarm_CavityTemperatureHigh",
                    ActualPoint: "CavityTemperature",
                    AlarmLimitRegister: 40227,
                    FaultLimitRegister: 40245,
                    DefaultSource: "TT startup parameter table"),
                new("CCAlarms", 40027, 6, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new(
                    RegisterName: "CCAlarms",
                    ModbusAddress: 40027,
                    BitNumber: 7,
                    DisplayName: "Pressure Ratio High Alarm",
                    AlertId: "CCAlarm_PressureRatioHigh",
                    ActualPoint: "PressureRatio",
                    AlarmLimitRegister: 40229,
                    FaultLimitRegister: 40247,
                    DefaultSource: "TT manual fixed default"),
                new(
                    RegisterName: "CCAlarms",
                    ModbusAddress: 40027,
                    BitNumber: 8,
                    DisplayName: "SCR Temperature High Alarm",
                    AlertId: "CCAlarm_ScrTemperatureHigh",
                    ActualPoint: "ScrTemperature",
                    AlarmLimitRegister: 42041,
                    FaultLimitRegister: 42042,
                    DefaultSource: "TT manual fixed default"),
                new("CCAlarms", 40027, 9, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("CCAlarms", 40027, 10, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("CCAlarms", 40027, 11, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("CCAlarms", 40027, 12, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("CCAlarms", 40027, 13, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("CCAlarms", 40027, 14, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("CCAlarms", 40027, 15, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true)
            ],
            ["SensorAlarms"] =
            [
                new("SensorAlarms", 40290, 0, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 1, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 2, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 3, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 4, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 5, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 6, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 7, "Inverter Cooling Control Alarm", "SensorAlarm_InverterCoolingControl", "Cooling control alarm bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorAlarms", 40290, 8, "Motor Cooling Control Alarm", "SensorAlarm_MotorCoolingControl", "Cooling control alarm bit", DefaultSource: "Manual/internal bit feed"),
                new("SensorAlarms", 40290, 9, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 10, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 11, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 12, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 13, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 14, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true),
                new("SensorAlarms", 40290, 15, "Reserved", null, "Reserved", DefaultSource: "Reserved", IsReserved: true)
            ]
        });

    /// <summary>
    /// Must name the same six keys as EntriesByRegister, because ValidateDefinitions uses this set
    /// to choose which definitions to check. A name that is here but not in the table lets that
    /// register's definitions through, and the final loop then reports them as extra. A table key
    /// that is missing here filters out that register's definitions, so validation fails on its
    /// first non-reserved bit as missing.
    /// </summary>
    private static readonly HashSet<string> TtRegisterNames = new(StringComparer.Ordinal)
    {
        "FaultWord1",
        "BearingFaults",
        "MotorFaults",
        "SensorFaults",
        "CCAlarms",
        "SensorAlarms"
    };

    /// <summary>
    /// Returns the array stored in the table itself, typed as a read-only list, rather than a copy.
    /// A null name makes the dictionary lookup throw ArgumentNullException before the custom
    /// message below is built.
    /// </summary>
    public static IReadOnlyList<TTAlertCatalogEntry> GetEntries(string registerName)
    {
        if (!EntriesByRegister.TryGetValue(registerName, out var entries))
        {
            // Unknown names, including a name in the wrong case such as "faultword1", end here
            // rather than yielding an empty list. A caller with an unchecked name can test it with
            // IsTtRegister first.
            throw new ArgumentOutOfRangeException(nameof(registerName), $"Unknown TT alert register '{registerName}'.");
        }

        return entries;
    }

    /// <summary>
    /// Deferred: each enumeration walks the dictionary's arrays again and yields 96 entries, 16 per
    /// register. Nothing is cached, so every caller that enumerates it more than once repeats the
    /// full walk.
    /// </summary>
    public static IEnumerable<TTAlertCatalogEntry> GetAllEntries()
        => EntriesByRegister.Values.SelectMany(entries => entries);

    /// <summary>
    /// Reverse lookup from an alert id to its catalog slot, used when only the id is known. It
    /// returns true and sets entry on a match, and returns false with entry null otherwise.
    /// </summary>
    public static bool TryGetEntryByAlertId(string alertId, out TTAlertCatalogEntry? entry)
    {
        // Null, empty and whitespace-only ids throw ArgumentException before the scan, so a blank
        // id is an error rather than a plain miss.
        ArgumentException.ThrowIfNullOrWhiteSpace(alertId);

        // Linear scan with ordinal, case-sensitive matching. Reserved entries have a null AlertId
        // and can never equal a non-blank id. Every non-null id in the table is distinct, so at
        // most one entry matches. For example, "CCAlarm_SuctionPressureLow" yields CCAlarms bit 2
        // at address 40027, and "ccalarm_suctionpressurelow" yields nothing.
        entry = GetAllEntries().FirstOrDefault(candidate =>
            string.Equals(candidate.AlertId, alertId, StringComparison.Ordinal));

        // False exactly when the scan found nothing, and in that case entry is null.
        return entry is not null;
    }

    /// <summary>
    /// Ordinal membership test against the six names. A differently cased name returns false, and a
    /// null name also returns false instead of throwing.
    /// </summary>
    public static bool IsTtRegister(string registerName)
        => TtRegisterNames.Contains(registerName);

    /// <summary>
    /// Returns normally only if three things hold: every non-reserved catalog bit has exactly one
    /// definition, each definition's id, description and parameter registers agree with its entry,
    /// and no reserved or out-of-range bit has a definition. Otherwise it throws
    /// InvalidOperationException with a "TT alert catalog mismatch" message describing the first
    /// problem found. Definitions for registers outside the catalog are ignored entirely.
    /// </summary>
    public static void ValidateDefinitions(IEnumerable<AlertDefinition> definitions)
    {
        // A null collection is an argument error. An empty collection is not rejected here; it
        // fails inside the loop at the first non-reserved bit, FaultWord1 bit 0, as missing.
        ArgumentNullException.ThrowIfNull(definitions);

        // The input is enumerated once. Keying by (RegisterName, BitNumber) makes ToDictionary
        // throw ArgumentException when two definitions claim the same bit of a catalog register,
        // before any comparison runs. Duplicate keys on other registers are filtered out first and
        // never reach it.
        var lookup = definitions
            .Where(def => IsTtRegister(def.RegisterName))
            .ToDictionary(def => (def.RegisterName, def.BitNumber));

        // Walks the catalog rather than the definitions, so a missing definition is caught here.
        // The loop stops at the first mismatch, so each call reports only one problem, and later
        // problems show up only after that one is corrected.
        foreach (var entry in GetAllEntries())
        {
            // Looked up by register and bit, not by alert id, so a definition in the right slot
            // with the wrong id reaches the id check below rather than being treated as missing.
            var found = lookup.TryGetValue((entry.RegisterName, entry.BitNumber), out var definition);

            // Reserved bits must stay undefined. A definition there fails even if its id and
            // description look valid, and an undefined reserved bit is simply skipped.
            if (entry.IsReserved)
            {
                // found is true here only because the lookup produced the definition, which is why
                // its AlertId can be read for the message.
                if (found)
                {
                    throw new InvalidOperationException(
                        $"TT alert catalog mismatch: {entry.RegisterName} bit {entry.BitNumber} is reserved but has definition '{definition!.AlertId}'.");
                }

                // Skips all field checks, since a reserved entry has no id, description or limit
                // registers to compare.
                continue;
            }

            // A non-reserved bit with no definition fails here. For example, leaving out
            // MotorFaults bit 13 stops validation with "missing definition for MotorFaults bit
            // 13".
            if (!found || definition is null)
            {
                throw new InvalidOperationException(
                    $"TT alert catalog mismatch: missing definition for {entry.RegisterName} bit {entry.BitNumber}.");
            }

            // The slot and the id must agree. For example, FaultWord1 bit 7 must carry
            // "FaultWord1_Bit7", so a definition that puts that id on bit 6 fails earlier as a
            // reserved clash, and one that puts it on bit 8 fails here.
            if (definition.AlertId != entry.AlertId)
            {
                throw new InvalidOperationException(
                    $"TT alert catalog mismatch: {entry.RegisterName} bit {entry.BitNumber} alert ID '{definition.AlertId}' != '{entry.AlertId}'.");
            }

            // The definition's Description must equal the catalog's DisplayName exactly, ordinal
            // and case-sensitive. For example, "Sensor fault" fails against "Sensor Fault", and so
            // does any trailing space.
            if (!string.Equals(definition.Description, entry.DisplayName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"TT alert catalog mismatch: {entry.RegisterName} bit {entry.BitNumber} description '{definition.Description}' != '{entry.DisplayName}'.");
            }

            // Parameters may be null. Each check below then falls back to the catalog's own value
            // and passes, so a definition without parameters satisfies every register check.
            var parameters = definition.Parameters;
            // The definition's value is used when set, and the catalog value fills in otherwise,
            // so an unset value is accepted and only a set value that differs is an error. With
            // catalog 40224 for Inverter Temperature High Fault, a definition value of null
            // passes, 40224 passes and 40225 throws. Where the catalog has no alarm limit, such as
            // Discharge Temperature High Fault, any set value throws.
            var expectedAlarm = parameters?.AlarmLimitRegister ?? entry.AlarmLimitRegister;
            // Compared as possibly-null values, so a catalog null matches only a result that also
            // ends up null.
            if (expectedAlarm != entry.AlarmLimitRegister)
            {
                throw new InvalidOperationException(
                    $"TT alert catalog mismatch: {definition.AlertId} alarm limit register is {parameters?.AlarmLimitRegister}, expected {entry.AlarmLimitRegister}.");
            }

            // Same rule for the fault limit. Winding Temperature High Fault names only
            // FaultLimitRegister 41892, so its definition passes the alarm check with nothing set
            // there, and here it must give 41892 or nothing.
            var expectedFault = parameters?.FaultLimitRegister ?? entry.FaultLimitRegister;
            if (expectedFault != entry.FaultLimitRegister)
            {
                throw new InvalidOperationException(
                    $"TT alert catalog mismatch: {definition.AlertId} fault limit register is {parameters?.FaultLimitRegister}, expected {entry.FaultLimitRegister}.");
            }

            // The catalog's StartupFactorRegister is matched against the definition's
            // AlarmFaultFactorRegister. Only the two suction pressure entries, FaultWord1 bit 2
            // and CCAlarms bit 2, name one (40058), so on every other bit a definition that sets
            // this value fails.
            var expectedFactor = parameters?.AlarmFaultFactorRegister ?? entry.StartupFactorRegister;
            if (expectedFactor != entry.StartupFactorRegister)
            {
                throw new InvalidOperationException(
                    $"TT alert catalog mismatch: {definition.AlertId} startup factor register is {parameters?.AlarmFaultFactorRegister}, expected {entry.StartupFactorRegister}.");
            }

            // The alarm delay register takes priority, and the fault delay register is read only
            // when that is unset. With catalog 40059: alarm null and fault 40059 passes; alarm
            // 40059 and fault 41000 also passes, because the fault value is never examined; alarm
            // 40060 throws whatever the fault value.
            var expectedDelay = parameters?.AlarmDelayRegister ?? parameters?.FaultDelayRegister ?? entry.StartupDelayRegister;
            // The message repeats the same fallback chain, so it shows the value that was actually
            // compared.
            if (expectedDelay != entry.StartupDelayRegister)
            {
                throw new InvalidOperationException(
                    $"TT alert catalog mismatch: {definition.AlertId} startup delay register is {parameters?.AlarmDelayRegister ?? parameters?.FaultDelayRegister}, expected {entry.StartupDelayRegister}.");
            }
        }

        // Every definition left in lookup names a catalog register, and each register lists bits 0
        // to 15. This loop can therefore fail only for a bit number outside that range, such as 16
        // or -1, since reserved slots were already rejected above.
        foreach (var definition in lookup.Values)
        {
            // GetAllEntries is walked again for each definition, up to 96 comparisons each time,
            // with ordinal string equality on the register name.
            if (!GetAllEntries().Any(entry => entry.RegisterName == definition.RegisterName && entry.BitNumber == definition.BitNumber))
            {
                throw new InvalidOperationException(
                    $"TT alert catalog mismatch: extra definition '{definition.AlertId}' for {definition.RegisterName} bit {definition.BitNumber}.");
            }
        }
    }
}
