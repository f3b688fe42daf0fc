/*
 * Maps a panel key to a fixed, ordered table of labels for the sixteen bits of a status word, and
 * picks one of two compressor-status tables from a mode flag. GetDefinitions matches the key
 * against exact string constants and returns one of the static arrays declared below.
 * GetCompressorStatusDefinitions is the only route to the two status tables. Every table is built
 * once, when the class is first used, and the same instance goes back to each caller, so all
 * callers share that data. Each table holds exactly sixteen entries numbered 0 to 15 in order, so
 * an entry's position in the list equals its number.
 */
using System.Collections.Generic;

namespace TelteRex.Services;

/// <summary>
/// Holds no instance state, only read-only static tables. The first argument of each entry is its
/// bit number and the second is the display text. Adding a table means declaring the array and
/// adding a key arm to the switch in GetDefinitions. Without that arm the new table can never be
/// returned.
/// </summary>
public static class CompressorBitPanelCatalog
{
    /// <summary>
    /// Returns the table for a panel key, or an empty list when the key is not known. An empty
    /// result is a normal answer, not an error, so callers must handle a list with zero entries. No
    /// exception is thrown for a bad key.
    /// </summary>
    public static IReadOnlyList<CompressorBitDefinition> GetDefinitions(string panelKey)
    {
        // The arms use exact, case-sensitive string comparison, and the spellings are not uniform.
        // For example, "VTWarning1" needs an upper-case VT while "VtTFault1" needs "Vt", so
        // "VtWarning1" falls through to the empty result. A null key matches no constant and also
        // reaches the discard arm. Array.Empty hands back one cached empty array rather than a new
        // one per call.
        return panelKey switch
        {
            "FaultWord1" => TtFaultWord1,
            "BearingFaults" => TtBearingFaults,
            "MotorFaults" => TtMotorFaults,
            "SensorFaults" => TtSensorFaults,
            "CCAlarms" => TtCcAlarms,
            "SensorAlarms" => TtSensorAlarms,
            "VtTFault1" => VtTFault1,
            "VtTFault2" => VtTFault2,
            "VtTFault3" => VtTFault3,
            "VTWarning1" => VtWarning1,
            "VTWarning2" => VtWarning2,
            "VTWarning3" => VtWarning3,
            "VtVfdFault1Low" => VtVfdFault1Low,
            "VtVfdFault1High" => VtVfdFault1High,
            "VtVfdFault2Low" => VtVfdFault2Low,
            "VtVfdFault2High" => VtVfdFault2High,
            "VtVfdWarning1Low" => VtVfdWarning1Low,
            "VtVfdWarning1High" => VtVfdWarning1High,
            "VtVfdWarning2Low" => VtVfdWarning2Low,
            "VtVfdWarning2High" => VtVfdWarning2High,
            "VtBearingFault" => VtBearingFault,
            _ => System.Array.Empty<CompressorBitDefinition>()
        };
    }

    /// <summary>
    /// Picks a status table by mode alone, with no key lookup. It never returns an empty list,
    /// because both branches point at sixteen-entry arrays.
    /// </summary>
    public static IReadOnlyList<CompressorBitDefinition> GetCompressorStatusDefinitions(bool isTtMode)
    {
        // When isTtMode is true the result is TtCompressorStatus; when it is false the result is
        // VtCompressorStatus. With false, entry 7 is "At Max Capacity"; with true, entry 7 is
        // "Ramping Up".
        return isTtMode ? TtCompressorStatus : VtCompressorStatus;
    }

    /// <summary>
    /// Reached by the key "FaultWord1". Every position carries a distinct label except 15, which is
    /// "Reserved". Label 13, "Fault Reset Mode", also appears at position 13 in both status tables,
    /// so text alone does not tell which table an entry came from.
    /// </summary>
    private static readonly CompressorBitDefinition[] TtFaultWord1 =
    {
        new(0, "Drive Over Temperature"),
        new(1, "Inverter Phase U"),
        new(2, "Inverter Phase V"),
        new(3, "Inverter Phase W"),
        new(4, "Phase Rotation"),
        new(5, "Low Control Volts"),
        new(6, "Current Sensor Fault"),
        new(7, "Low Suction Pressure"),
        new(8, "Sensor Fault"),
        new(9, "Sensor Fault Summary"),
        new(10, "System Fault"),
        new(11, "Earth Leakage"),
        new(12, "Soft Start Fault"),
        new(13, "Fault Reset Mode"),
        new(14, "Drive Communication"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Reached by "BearingFaults". Only positions 0 to 4 have specific labels. Positions 5 to 15
    /// all read "Reserved", so this label repeats and cannot serve as a unique lookup key.
    /// </summary>
    private static readonly CompressorBitDefinition[] TtBearingFaults =
    {
        new(0, "Bearing #1 Over Temp"),
        new(1, "Bearing #2 Over Temp"),
        new(2, "Bearing Probe Fault"),
        new(3, "Magnetic Bearing Fault"),
        new(4, "Touchdown Bearing Fault"),
        new(5, "Reserved"),
        new(6, "Reserved"),
        new(7, "Reserved"),
        new(8, "Reserved"),
        new(9, "Reserved"),
        new(10, "Reserved"),
        new(11, "Reserved"),
        new(12, "Reserved"),
        new(13, "Reserved"),
        new(14, "Reserved"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Reached by "MotorFaults". As an example of position equalling number,
    /// GetDefinitions("MotorFaults")[3] has number 3 and the label "Motor Overload". Positions 5 to
    /// 15 are "Reserved".
    /// </summary>
    private static readonly CompressorBitDefinition[] TtMotorFaults =
    {
        new(0, "Motor Over Temperature"),
        new(1, "Winding Sensor Fault"),
        new(2, "Overspeed Fault"),
        new(3, "Motor Overload"),
        new(4, "Current Imbalance"),
        new(5, "Reserved"),
        new(6, "Reserved"),
        new(7, "Reserved"),
        new(8, "Reserved"),
        new(9, "Reserved"),
        new(10, "Reserved"),
        new(11, "Reserved"),
        new(12, "Reserved"),
        new(13, "Reserved"),
        new(14, "Reserved"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Reached by "SensorFaults". Positions 0 to 12 name individual sensors and positions 13 to 15
    /// are "Reserved". Its labels overlap in wording with TtSensorAlarms, so the two are told apart
    /// by key, not by text.
    /// </summary>
    private static readonly CompressorBitDefinition[] TtSensorFaults =
    {
        new(0, "Suction Pressure Sensor"),
        new(1, "Discharge Pressure Sensor"),
        new(2, "Suction Temperature Sensor"),
        new(3, "Discharge Temperature Sensor"),
        new(4, "Inverter Temperature Sensor"),
        new(5, "Cavity Temperature Sensor"),
        new(6, "SCR Temperature Sensor"),
        new(7, "LIQ Temperature Sensor"),
        new(8, "Spare Pressure Sensor"),
        new(9, "Spare Temperature Sensor"),
        new(10, "Entry Temperature Sensor"),
        new(11, "Leave Temperature Sensor"),
        new(12, "Motor Temperature Sensor"),
        new(13, "Reserved"),
        new(14, "Reserved"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Reached by the key "CCAlarms", which does not follow the casing of the field name
    /// TtCcAlarms. Positions 8 to 15 are "Reserved".
    /// </summary>
    private static readonly CompressorBitDefinition[] TtCcAlarms =
    {
        new(0, "Drive Temperature Alarm"),
        new(1, "Current Warning"),
        new(2, "Suction Pressure Alarm"),
        new(3, "Discharge Pressure Alarm"),
        new(4, "Discharge Temperature Alarm"),
        new(5, "Pressure Ratio Alarm"),
        new(6, "Cavity Temperature Alarm"),
        new(7, "SCR Temperature Alarm"),
        new(8, "Reserved"),
        new(9, "Reserved"),
        new(10, "Reserved"),
        new(11, "Reserved"),
        new(12, "Reserved"),
        new(13, "Reserved"),
        new(14, "Reserved"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Reached by "SensorAlarms". Positions 0 to 6 mirror the first seven sensor names of
    /// TtSensorFaults with "Alarm" appended. Positions 7 to 15 are "Reserved".
    /// </summary>
    private static readonly CompressorBitDefinition[] TtSensorAlarms =
    {
        new(0, "Suction Pressure Sensor Alarm"),
        new(1, "Discharge Pressure Sensor Alarm"),
        new(2, "Suction Temperature Sensor Alarm"),
        new(3, "Discharge Temperature Sensor Alarm"),
        new(4, "Inverter Temperature Sensor Alarm"),
        new(5, "Cavity Temperature Sensor Alarm"),
        new(6, "SCR Temperature Sensor Alarm"),
        new(7, "Reserved"),
        new(8, "Reserved"),
        new(9, "Reserved"),
        new(10, "Reserved"),
        new(11, "Reserved"),
        new(12, "Reserved"),
        new(13, "Reserved"),
        new(14, "Reserved"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Returned only by GetCompressorStatusDefinitions(true). No panel key in GetDefinitions maps
    /// to it, so asking for it by key yields the empty array.
    /// </summary>
    private static readonly CompressorBitDefinition[] TtCompressorStatus =
    {
        new(0, "Levitate Only Mode"),
        new(1, "Manual Control Mode"),
        new(2, "Analog Input Mode"),
        new(3, "Modbus Network Mode"),
        new(4, "Not used in 4.X"),
        new(5, "Locked Out"),
        new(6, "IGV/EXV Reset Mode"),
        new(7, "Ramping Up"),
        new(8, "Partial Vane Operation"),
        new(9, "Normal Operation"),
        new(10, "Maximum Capacity"),
        new(11, "Minimum IGV"),
        new(12, "Interlock Opened"),
        new(13, "Fault Reset Mode"),
        new(14, "Above Drive Temperature"),
        new(15, "Idle Ready for Demand"),
    };

    /// <summary>
    /// Returned only by GetCompressorStatusDefinitions(false). "N/A" appears at positions 9, 12, 14
    /// and 15, so a lookup must go by number rather than by label to find one entry.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtCompressorStatus =
    {
        new(0, "No Source Privilege"),
        new(1, "Initializing"),
        new(2, "Normal"),
        new(3, "Manual"),
        new(4, "Waiting for Interlock"),
        new(5, "Lockout"),
        new(6, "Bad Control Operational Mode"),
        new(7, "At Max Capacity"),
        new(8, "At Min Capacity"),
        new(9, "N/A"),
        new(10, "Fault"),
        new(11, "Motor/Stator Too Hot"),
        new(12, "N/A"),
        new(13, "Fault Reset Mode"),
        new(14, "N/A"),
        new(15, "N/A"),
    };

    /// <summary>
    /// Reached by "VtTFault1". All sixteen positions carry distinct labels, with no "Reserved"
    /// entries.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtTFault1 =
    {
        new(0, "Winding Temperature Fault"),
        new(1, "Input current Fault"),
        new(2, "Suction Pressure Fault"),
        new(3, "Discharge Pressure Fault"),
        new(4, "Discharge Temperature Fault"),
        new(5, "Suction Super Heat Fault"),
        new(6, "Reverse Rotation Fault"),
        new(7, "Compressor Locked Out Fault"),
        new(8, "CAN Communication Fault"),
        new(9, "DC 24 Fault"),
        new(10, "VFD Communication Fault"),
        new(11, "Start-Up Time Fault"),
        new(12, "Stator Cooling Temperature Fault"),
        new(13, "VFD Fault"),
        new(14, "Voltage 250 Fault"),
        new(15, "Interlock Opened while running"),
    };

    /// <summary>
    /// Reached by "VtTFault2". Like VtTFault1, all sixteen positions are labelled and none repeat.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtTFault2 =
    {
        new(0, "Suction Pressure Sensor Fault"),
        new(1, "Suction Temperature Sensor Fault"),
        new(2, "Discharge Pressure Sensor Fault"),
        new(3, "Discharge Temperature Sensor Fault"),
        new(4, "Motor Winding Temperature Sensor 1"),
        new(5, "Motor Winding Temperature Sensor 2"),
        new(6, "VFD Cooling Sensor Fault"),
        new(7, "Motor Cooling Superheat Sensor Fault"),
        new(8, "Main Voltage out of the range Fault"),
        new(9, "VFD Software Version Fault"),
        new(10, "VFD Power Size Fault"),
        new(11, "VFD Configuration Fault"),
        new(12, "CIM Compatibility Fault"),
        new(13, "Controller Communication Time Out"),
        new(14, "Maximum Pressure Ratio Fault"),
        new(15, "Internal System Fault"),
    };

    /// <summary>
    /// Reached by "VtTFault3". Positions 0 to 6 are labelled and positions 7 to 15 are "Reserved".
    /// </summary>
    private static readonly CompressorBitDefinition[] VtTFault3 =
    {
        new(0, "Kinetic backup Fault"),
        new(1, "Low Discharge Super Heat Fault"),
        new(2, "VFD Locked Out Fault"),
        new(3, "VFD Not in AUTO Fault"),
        new(4, "Operating in Surge Fault"),
        new(5, "Stator Superheat Fault"),
        new(6, "Speed Sensor Fault"),
        new(7, "Reserved"),
        new(8, "Reserved"),
        new(9, "Reserved"),
        new(10, "Reserved"),
        new(11, "Reserved"),
        new(12, "Reserved"),
        new(13, "Reserved"),
        new(14, "Reserved"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Reached by the key "VTWarning1", with upper-case VT. Labelled positions are 0, 1, 3, 4, 12,
    /// 13 and 14. Every other position, including 2 and 5 between them, is "Reserved".
    /// </summary>
    private static readonly CompressorBitDefinition[] VtWarning1 =
    {
        new(0, "Motor Winding Temperature"),
        new(1, "Input Current"),
        new(2, "Reserved"),
        new(3, "Discharge Pressure"),
        new(4, "Maximum Pressure Ratio"),
        new(5, "Reserved"),
        new(6, "Reserved"),
        new(7, "Reserved"),
        new(8, "Reserved"),
        new(9, "Reserved"),
        new(10, "Reserved"),
        new(11, "Reserved"),
        new(12, "DC/DC Temperature"),
        new(13, "Warning from VFD"),
        new(14, "IFV Communication Feedback"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Reached by "VTWarning2". Only positions 4, 5 and 15 carry specific labels; the rest are
    /// "Reserved".
    /// </summary>
    private static readonly CompressorBitDefinition[] VtWarning2 =
    {
        new(0, "Reserved"),
        new(1, "Reserved"),
        new(2, "Reserved"),
        new(3, "Reserved"),
        new(4, "Motor Temperature Sensor 1"),
        new(5, "Motor Temperature Sensor 2"),
        new(6, "Reserved"),
        new(7, "Reserved"),
        new(8, "Reserved"),
        new(9, "Reserved"),
        new(10, "Reserved"),
        new(11, "Reserved"),
        new(12, "Reserved"),
        new(13, "Reserved"),
        new(14, "Reserved"),
        new(15, "Internal System"),
    };

    /// <summary>
    /// Reached by "VTWarning3". Position 1 is the only entry not marked "Reserved".
    /// </summary>
    private static readonly CompressorBitDefinition[] VtWarning3 =
    {
        new(0, "Reserved"),
        new(1, "Low Discharge Superheat"),
        new(2, "Reserved"),
        new(3, "Reserved"),
        new(4, "Reserved"),
        new(5, "Reserved"),
        new(6, "Reserved"),
        new(7, "Reserved"),
        new(8, "Reserved"),
        new(9, "Reserved"),
        new(10, "Reserved"),
        new(11, "Reserved"),
        new(12, "Reserved"),
        new(13, "Reserved"),
        new(14, "Reserved"),
        new(15, "Reserved"),
    };

    /// <summary>
    /// Reached by "VtVfdFault1Low". Positions 0, 7, 8 and 15 are built with string.Empty, while the
    /// others carry text. This code passes every label through unchanged.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtVfdFault1Low =
    {
        new(0, string.Empty),
        new(1, "Heat Sink Temperature 1a"),
        new(2, "Earth Fault 2a"),
        new(3, "Control Card Temperature 3a"),
        new(4, "Control Word Timeout 4a"),
        new(5, "Over Current 5a"),
        new(6, "Torque Limit 6a"),
        new(7, string.Empty),
        new(8, string.Empty),
        new(9, "Inverter Overload 1b"),
        new(10, "DC Under Voltage 2b"),
        new(11, "DC Over Voltage 3b"),
        new(12, "Short Circuit 7a"),
        new(13, "Inrush Fault 8a"),
        new(14, "Mains Phase Loss 4b"),
        new(15, string.Empty),
    };

    /// <summary>
    /// Reached by "VtVfdFault1High". Positions 0, 2, 6, 10, 11, 12 and 15 are built with
    /// string.Empty; the remaining nine carry text.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtVfdFault1High =
    {
        new(0, string.Empty),
        new(1, "Internal Fault 9a"),
        new(2, string.Empty),
        new(3, "U Phase Loss 10a"),
        new(4, "V Phase Loss 11a"),
        new(5, "W Phase Loss 8b"),
        new(6, string.Empty),
        new(7, "24V Supply Low 5b"),
        new(8, "Mains Failure 6b"),
        new(9, "1.8 Volt Supply Low 9b"),
        new(10, string.Empty),
        new(11, string.Empty),
        new(12, string.Empty),
        new(13, "Drive Initialized 10b"),
        new(14, "Safe Stop 11b"),
        new(15, string.Empty),
    };

    /// <summary>
    /// Reached by "VtVfdFault2Low". Every label is string.Empty, but the key still returns sixteen
    /// entries rather than the zero-length list an unknown key gives. A caller checking only the
    /// list count will see this key as populated.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtVfdFault2Low =
    {
        new(0, string.Empty),
        new(1, string.Empty),
        new(2, string.Empty),
        new(3, string.Empty),
        new(4, string.Empty),
        new(5, string.Empty),
        new(6, string.Empty),
        new(7, string.Empty),
        new(8, string.Empty),
        new(9, string.Empty),
        new(10, string.Empty),
        new(11, string.Empty),
        new(12, string.Empty),
        new(13, string.Empty),
        new(14, string.Empty),
        new(15, string.Empty),
    };

    /// <summary>
    /// Reached by "VtVfdFault2High". Like VtVfdFault2Low, it has sixteen entries, all built with
    /// string.Empty.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtVfdFault2High =
    {
        new(0, string.Empty),
        new(1, string.Empty),
        new(2, string.Empty),
        new(3, string.Empty),
        new(4, string.Empty),
        new(5, string.Empty),
        new(6, string.Empty),
        new(7, string.Empty),
        new(8, string.Empty),
        new(9, string.Empty),
        new(10, string.Empty),
        new(11, string.Empty),
        new(12, string.Empty),
        new(13, string.Empty),
        new(14, string.Empty),
        new(15, string.Empty),
    };

    /// <summary>
    /// Reached by "VtVfdWarning1Low". Only position 1 carries text; the other fifteen labels are
    /// string.Empty.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtVfdWarning1Low =
    {
        new(0, string.Empty),
        new(1, "Heat Sink Temperature Warning"),
        new(2, string.Empty),
        new(3, string.Empty),
        new(4, string.Empty),
        new(5, string.Empty),
        new(6, string.Empty),
        new(7, string.Empty),
        new(8, string.Empty),
        new(9, string.Empty),
        new(10, string.Empty),
        new(11, string.Empty),
        new(12, string.Empty),
        new(13, string.Empty),
        new(14, string.Empty),
        new(15, string.Empty),
    };

    /// <summary>
    /// Reached by "VtVfdWarning1High". All sixteen labels are string.Empty, and the count is still
    /// sixteen.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtVfdWarning1High =
    {
        new(0, string.Empty),
        new(1, string.Empty),
        new(2, string.Empty),
        new(3, string.Empty),
        new(4, string.Empty),
        new(5, string.Empty),
        new(6, string.Empty),
        new(7, string.Empty),
        new(8, string.Empty),
        new(9, string.Empty),
        new(10, string.Empty),
        new(11, string.Empty),
        new(12, string.Empty),
        new(13, string.Empty),
        new(14, string.Empty),
        new(15, string.Empty),
    };

    /// <summary>
    /// Reached by "VtVfdWarning2Low". All sixteen labels are string.Empty.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtVfdWarning2Low =
    {
        new(0, string.Empty),
        new(1, string.Empty),
        new(2, string.Empty),
        new(3, string.Empty),
        new(4, string.Empty),
        new(5, string.Empty),
        new(6, string.Empty),
        new(7, string.Empty),
        new(8, string.Empty),
        new(9, string.Empty),
        new(10, string.Empty),
        new(11, string.Empty),
        new(12, string.Empty),
        new(13, string.Empty),
        new(14, string.Empty),
        new(15, string.Empty),
    };

    /// <summary>
    /// Reached by "VtVfdWarning2High". All sixteen labels are string.Empty, matching the other
    /// unlabelled VFD tables.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtVfdWarning2High =
    {
        new(0, string.Empty),
        new(1, string.Empty),
        new(2, string.Empty),
        new(3, string.Empty),
        new(4, string.Empty),
        new(5, string.Empty),
        new(6, string.Empty),
        new(7, string.Empty),
        new(8, string.Empty),
        new(9, string.Empty),
        new(10, string.Empty),
        new(11, string.Empty),
        new(12, string.Empty),
        new(13, string.Empty),
        new(14, string.Empty),
        new(15, string.Empty),
    };

    /// <summary>
    /// Reached by "VtBearingFault", a key distinct from the "BearingFaults" key for
    /// TtBearingFaults. Positions 1 to 4, 9 and 13 are string.Empty. The labelled positions group
    /// into axial, front radial and rear radial entries.
    /// </summary>
    private static readonly CompressorBitDefinition[] VtBearingFault =
    {
        new(0, "Bearing Calibration"),
        new(1, string.Empty),
        new(2, string.Empty),
        new(3, string.Empty),
        new(4, string.Empty),
        new(5, "Bearing Self Test"),
        new(6, "Axial Displacement Fault"),
        new(7, "Axial Static Load Fault"),
        new(8, "Front Radial Displacement Fault"),
        new(9, string.Empty),
        new(10, "Front Radial Static Load X Fault"),
        new(11, "Front Radial Static Load Y Fault"),
        new(12, "Rear Radial Displacement Fault"),
        new(13, string.Empty),
        new(14, "Rear Radial Static Load X Fault"),
        new(15, "Rear Radial Static Load Y Fault"),
    };
}
