/*
 * Builds a fixed, ordered list of point definitions for the TT compressor and hands it to the
 * CompressorPointCatalog base constructor, which is the only thing the class does besides exposing
 * three public constants. Each entry ties a key, display label, unit and point kind to an optional
 * holding-register address, a value encoding, writability flags, alarm and fault percentages, and
 * optionally a server binding, a note and threshold definitions. Two of the constants supply the
 * addresses of the first two entries, so the list and the constants move together when either is
 * changed.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Catalog of TT compressor presentation points.
/// </summary>
public sealed class TTPointCatalog : CompressorPointCatalog
{
    /// <summary>
    /// Register address of the analog output mode entry, the first element of the list passed to
    /// the base. Its note gives the allowed values as 0 for manual control and 1 for discharge
    /// pressure control, and the entry uses the Raw encoding and is writable and editable while
    /// connected. Because this is a public const, other assemblies that read it get the value
    /// copied in at their compile time, so changing it means rebuilding them too. The note text
    /// spells the address out as a literal and is not tied to this constant.
    /// </summary>
    public const int AnalogOutputModeAddress = 40080;
    /// <summary>
    /// Register address of the analog output control/status entry. Its note puts the raw range at 0
    /// to 1000 for 0 to 100.0 percent and says manual control needs a 0 written to the mode
    /// register above first. That ordering exists only as note text on the entry, so whatever code
    /// writes these two points has to apply it itself. Like the mode address, the note repeats the
    /// number as a literal, so editing this constant does not change what the note says.
    /// </summary>
    public const int AnalogOutputControlAddress = 40081;
    /// <summary>
    /// Raw counts per percent for the analog output entry, matching the 1:10 ratio in that entry's
    /// note. Worked example: 37.5 percent times 10.0 gives 375 raw, and 1000 raw divided by 10.0
    /// gives 100.0 percent. The entry itself is declared with the Raw encoding rather than
    /// ScaledBy10, so this constant is the only place in the code where that ratio is recorded.
    /// Being a double, a fractional percent multiplied by it keeps its tenths instead of being
    /// truncated as integer arithmetic would.
    /// </summary>
    public const double AnalogOutputRawPerPercent = 10.0;

    /// <summary>
    /// Entries go in as one collection expression and keep the order shown; each passes "TT" third.
    /// DischargeSuperheat, PressureRatio, BearingTemperature and MotorTemperature pass a null
    /// address, so have no register. In every threshold pair the alarm trips first in the direction
    /// of travel: rising points alarm lower (discharge pressure 350 then fault 362.6), while
    /// falling suction pressure alarms higher (35 then 29). Writability and editability while
    /// connected are set independently, so many measured points are writable yet not editable when
    /// connected. ActualPower passes null and false positionally to its thresholds.
    /// </summary>
    public TTPointCatalog()
        : base([
            new("AnalogOutputMode", "Analog Output Mode", "TT", "enum", CompressorPointKind.State, AnalogOutputModeAddress, CompressorPointValueEncoding.Raw, isWritable: true, isEditableWhenConnected: true, alarmPercent: 0.0, faultPercent: 0.0, notes: "40080: 0 = Manual Control Mode; 1 = Discharge Pressure Control Mode."),
            new("AnalogOutputRaw", "Analog Output Control/Status", "TT", "unitless", CompressorPointKind.State, AnalogOutputControlAddress, CompressorPointValueEncoding.Raw, isWritable: true, isEditableWhenConnected: true, alarmPercent: 0.0, faultPercent: 0.0, notes: "40081: 0–1000 represents 0–100.0% (1:10). For manual control, write 0 to 40080."),
            new("Demand", "Desired Speed Reference", "TT", "%", CompressorPointKind.State, 40028, CompressorPointValueEncoding.ScaledBy10, isWritable: true, isEditableWhenConnected: true, alarmPercent: 10.0, faultPercent: 10.0),
            new("DemandFeedback", "Demand Feedback", "TT", "%", CompressorPointKind.State, 40050, CompressorPointValueEncoding.ScaledBy10, isWritable: false, isEditableWhenConnected: false, isDerived: true, alarmPercent: 70.0, faultPercent: 90.0),
            new("SpeedFromDemand", "Actual Speed", "TT", "RPM", CompressorPointKind.Measured, 40100, serverBinding: "ActualSpeedRPM", isWritable: false, isEditableWhenConnected: false, alarmPercent: 100.0, faultPercent: 100.0),
            new("Interlock", "Interlock", "TT", "bool", CompressorPointKind.State, 40047, isWritable: true, isEditableWhenConnected: true, alarmPercent: 10.0, faultPercent: 20.0),
            new("Stepper1", "Stepper 1 Position", "TT", "%", CompressorPointKind.State, 40063, CompressorPointValueEncoding.ScaledBy10, isWritable: true, isEditableWhenConnected: true, serverBinding: "Stepper1", alarmPercent: 35.0, faultPercent: 60.0),
            new("Stepper2", "Stepper 2 Position", "TT", "%", CompressorPointKind.State, 40072, CompressorPointValueEncoding.ScaledBy10, isWritable: true, isEditableWhenConnected: true, alarmPercent: 20.0, faultPercent: 40.0),
            new("ControlMode", "Control Mode", "TT", "enum", CompressorPointKind.State, 40029, isWritable: true, isEditableWhenConnected: true, alarmPercent: 10.0, faultPercent: 30.0),
            new("SystemState", "System State", "TT", "enum", CompressorPointKind.State, 40007, isWritable: true, isEditableWhenConnected: true, alarmPercent: 10.0, faultPercent: 30.0),
            new("ChokeSpeed", "Choke Speed", "TT", "RPM", CompressorPointKind.State, 40056, isWritable: true, isEditableWhenConnected: true, alarmPercent: 15.0, faultPercent: 30.0),
            new("SurgeSpeed", "Surge Speed", "TT", "RPM", CompressorPointKind.State, 40055, isWritable: true, isEditableWhenConnected: true, alarmPercent: 15.0, faultPercent: 30.0),
            new("SuctionPressure", "Suction Pressure", "TT", "PSIG", CompressorPointKind.Measured, 40031, CompressorPointValueEncoding.PressurePsiToKpaAbsoluteTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 100.0, faultPercent: 100.0, serverBinding: "SuctionPressure", thresholds: [
                new CompressorPointThresholdDefinition(35.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Falling, "CCAlarm_SuctionPressureLow"),
                new CompressorPointThresholdDefinition(29.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Falling, "FaultWord1_Bit2"),
            ]),
            new("DischargePressure", "Discharge Pressure", "TT", "PSIG", CompressorPointKind.Measured, 40033, CompressorPointValueEncoding.PressurePsiToKpaAbsoluteTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 100.0, faultPercent: 100.0, serverBinding: "DischargePressure", thresholds: [
                new CompressorPointThresholdDefinition(350.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Rising, "CCAlarm_DischargePressureHigh"),
                new CompressorPointThresholdDefinition(362.6, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising, "FaultWord1_Bit3"),
            ]),
            new("SuctionTemperature", "Suction Temperature", "TT", "C", CompressorPointKind.Measured, 40034, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 90.0, faultPercent: 90.0, serverBinding: "SuctionTemperature"),
            new("DischargeTemperature", "Discharge Temperature", "TT", "C", CompressorPointKind.Measured, 40036, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 90.0, faultPercent: 90.0, serverBinding: "DischargeTemperature", thresholds: [
                new CompressorPointThresholdDefinition(250.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising, "FaultWord1_Bit1", IsPowerDependent: true),
            ]),
            new("ActualPower", "Actual Power", "TT", "kW", CompressorPointKind.Measured, 40104, CompressorPointValueEncoding.ScaledBy10, isWritable: false, isEditableWhenConnected: false, alarmPercent: 80.0, faultPercent: 100.0, serverBinding: "ActualPowerKW", thresholds: [
                new CompressorPointThresholdDefinition(60.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Rising, null, false),
                new CompressorPointThresholdDefinition(70.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising, null, false),
            ]),
            new("RequestedPower", "Requested Power", "TT", "kW", CompressorPointKind.State, 40021, CompressorPointValueEncoding.ScaledBy10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 70.0, faultPercent: 90.0, serverBinding: "RequestedPower"),
            new("ActualCurrent", "Actual Current", "TT", "A", CompressorPointKind.Measured, 40023, isWritable: false, isEditableWhenConnected: false, alarmPercent: 80.0, faultPercent: 100.0, serverBinding: "Amps", thresholds: [
                new CompressorPointThresholdDefinition(130.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Rising, "CCAlarm_ThreePhaseOvercurrent"),
                new CompressorPointThresholdDefinition(150.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising, "FaultWord1_Bit4"),
            ]),
            new("MainsVoltage", "Mains Voltage", "TT", "V", CompressorPointKind.Measured, 40022, isWritable: true, isEditableWhenConnected: false, alarmPercent: 40.0, faultPercent: 70.0, serverBinding: "MainVoltage"),
            new("IgvPosition", "IGV Position", "TT", "%", CompressorPointKind.State, 40030, CompressorPointValueEncoding.ScaledBy10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 45.0, faultPercent: 70.0, serverBinding: "IGV"),
            new("InverterTemperature", "Inverter Temperature", "TT", "C", CompressorPointKind.Protection, 40105, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 70.0, faultPercent: 90.0, serverBinding: "InverterTemperature", thresholds: [
                new CompressorPointThresholdDefinition(149.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Rising, "CCAlarm_InverterTemperatureHigh", IsPowerDependent: true),
                new CompressorPointThresholdDefinition(158.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising, "FaultWord1_Bit0", IsPowerDependent: true),
            ]),
            new("CavityTemperature", "Cavity Temperature", "TT", "C", CompressorPointKind.Protection, 40037, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 70.0, faultPercent: 90.0, serverBinding: "CavityTemperature", thresholds: [
                new CompressorPointThresholdDefinition(167.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Rising, "CCAlarm_CavityTemperatureHigh", IsPowerDependent: true),
                new CompressorPointThresholdDefinition(176.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising, "FaultWord1_Bit5", IsPowerDependent: true),
            ]),
            new("ScrTemperature", "SCR Temperature", "TT", "C", CompressorPointKind.Protection, 40035, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 60.0, faultPercent: 90.0),
            new("LiqTemperature", "Liquid Temperature", "TT", "C", CompressorPointKind.Measured, 40042, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 25.0, faultPercent: 60.0),
            new("SparePressure", "Spare Pressure", "TT", "PSIG", CompressorPointKind.Measured, 40048, CompressorPointValueEncoding.PressurePsiToKpaAbsoluteTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 25.0, faultPercent: 60.0),
            new("SpareTemperature", "Spare Temperature", "TT", "C", CompressorPointKind.Measured, 40049, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 25.0, faultPercent: 60.0),
            new("EntryTemperature", "Entry Temperature", "TT", "C", CompressorPointKind.Measured, 40044, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 25.0, faultPercent: 60.0),
            new("LeaveTemperature", "Leave Temperature", "TT", "C", CompressorPointKind.Measured, 40046, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: true, isEditableWhenConnected: false, alarmPercent: 25.0, faultPercent: 60.0),
            new("CoolingSolenoids", "Cooling Solenoids", "TT", "count", CompressorPointKind.State, 40088, isWritable: true, isEditableWhenConnected: false, alarmPercent: 15.0, faultPercent: 50.0),
            new("SuctionSatTemperature", "Suction Saturated Temperature", "TT", "C", CompressorPointKind.Derived, 40391, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: false, isEditableWhenConnected: false, isDerived: true, alarmPercent: 80.0, faultPercent: 80.0),
            new("DischargeSatTemperature", "Discharge Saturated Temperature", "TT", "C", CompressorPointKind.Derived, 40392, CompressorPointValueEncoding.TemperatureCelsiusToKelvinTimes10, isWritable: false, isEditableWhenConnected: false, isDerived: true, alarmPercent: 80.0, faultPercent: 80.0),
            new("SuctionSuperheat", "Suction Superheat", "TT", "K", CompressorPointKind.Derived, 40393, CompressorPointValueEncoding.ScaledBy10, isWritable: false, isEditableWhenConnected: false, isDerived: true, alarmPercent: 85.0, faultPercent: 85.0),
            new("DischargeSuperheat", "Discharge Superheat", "TT", "K", CompressorPointKind.Derived, null, CompressorPointValueEncoding.ScaledBy10, isWritable: false, isEditableWhenConnected: false, isDerived: true, alarmPercent: 50.0, faultPercent: 70.0, notes: "Not defined as a TT holding register in the current manual mapping."),
            new("PressureRatio", "Pressure Ratio", "TT", "ratio", CompressorPointKind.Derived, null, CompressorPointValueEncoding.ScaledBy10, isWritable: false, isEditableWhenConnected: false, isDerived: true, alarmPercent: 75.0, faultPercent: 90.0, thresholds: [
                new CompressorPointThresholdDefinition(8.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Rising, "CCAlarm_PressureRatioHigh"),
                new CompressorPointThresholdDefinition(9.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising, "FaultWord1_Bit7"),
            ]),
            new("BearingTemperature", "Bearing Temperature", "TT", "F", CompressorPointKind.Protection, null, isWritable: false, isEditableWhenConnected: false, isDerived: true, serverBinding: "BearingTemperature", alarmPercent: 30.0, faultPercent: 30.0, notes: "Display-only TT training reference.", thresholds: [
                new CompressorPointThresholdDefinition(170.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Rising),
                new CompressorPointThresholdDefinition(185.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising),
            ]),
            new("MotorTemperature", "Motor Temperature", "TT", "F", CompressorPointKind.Protection, null, isWritable: false, isEditableWhenConnected: false, isDerived: true, serverBinding: "MotorTemperature", alarmPercent: 30.0, faultPercent: 30.0, notes: "Display-only TT training reference.", thresholds: [
                new CompressorPointThresholdDefinition(220.0, CompressorPointThresholdKind.Alarm, ThresholdDirection.Rising),
                new CompressorPointThresholdDefinition(248.0, CompressorPointThresholdKind.Fault, ThresholdDirection.Rising),
            ]),

            new("BearingMotorControllerState", "BMC State Word", "TT", "word", CompressorPointKind.State, 40106, isWritable: false, isEditableWhenConnected: false, alarmPercent: 10.0, faultPercent: 80.0),
            new("ShutdownSpeed", "Shutdown Speed", "TT", "RPM", CompressorPointKind.State, 40398, isWritable: true, isEditableWhenConnected: true, alarmPercent: 10.0, faultPercent: 30.0),
            new("ShutdownTimerSetting", "Shutdown Timer Setting", "TT", "s", CompressorPointKind.State, 40399, isWritable: true, isEditableWhenConnected: true, alarmPercent: 10.0, faultPercent: 30.0),
            new("ShutdownTimeRemaining", "Shutdown Time Remaining", "TT", "s", CompressorPointKind.State, 40400, isWritable: false, isEditableWhenConnected: false, isDerived: true, alarmPercent: 10.0, faultPercent: 30.0),
            new("ControlledAssistShutdownOnInterlockOpen", "CAS On Interlock Open", "TT", "bool", CompressorPointKind.State, 40416, isWritable: true, isEditableWhenConnected: true, alarmPercent: 10.0, faultPercent: 20.0),
            new("AccessLevel", "Access Level", "TT", "enum", CompressorPointKind.State, 40425, isWritable: true, isEditableWhenConnected: true, alarmPercent: 10.0, faultPercent: 40.0),
            new("StartupFactor", "Startup Factor", "TT", "ratio", CompressorPointKind.State, 40058, CompressorPointValueEncoding.ScaledBy1000, isWritable: true, isEditableWhenConnected: true, alarmPercent: 20.0, faultPercent: 70.0),
            new("StartupDelay", "Startup Delay", "TT", "s", CompressorPointKind.State, 40059, isWritable: true, isEditableWhenConnected: true, alarmPercent: 20.0, faultPercent: 70.0),
        ])
    {
    }
}
