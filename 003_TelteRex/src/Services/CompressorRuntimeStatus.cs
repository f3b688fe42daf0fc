namespace TelteRex.Services;

/// <summary>
/// The TT status bits whose limits have model defaults, each named by its alert id: the CC alarm
/// word's alarms and the first fault word's faults.
/// </summary>
public enum CompressorRuntimeStatus
{
    CCAlarm_InverterTemperatureHigh,
    CCAlarm_CavityTemperatureHigh,
    CCAlarm_ScrTemperatureHigh,
    CCAlarm_DischargePressureHigh,
    CCAlarm_SuctionPressureLow,
    CCAlarm_PressureRatioHigh,
    CCAlarm_ThreePhaseOvercurrent,
    FaultWord1_Bit0,
    FaultWord1_Bit1,
    FaultWord1_Bit2,
    FaultWord1_Bit3,
    FaultWord1_Bit4,
    FaultWord1_Bit5,
    FaultWord1_Bit7,
    FaultWord1_Bit10,
    FaultWord1_Bit12,
    FaultWord1_Bit13,
    FaultWord1_Bit14,
    FaultWord1_Bit15
}
