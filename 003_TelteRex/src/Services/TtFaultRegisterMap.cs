using System.Collections.Frozen;

namespace TelteRex.Services;

/// <summary>
/// Register map for the Thermal Transfer software LTLV fault and alarm tables.
/// The matching LTLV labels live in <see cref="DeviceDefinitionCatalog"/>'s TT
/// fault/warning visibility tables, whose additions and removals follow the
/// per-model <c>TT*.xlsx</c> fault sheets.
/// </summary>
/// <param name="FaultWord1Offset"><c>Warnner_Fault_Word_1</c> — OPERATION FAULT bits 0–7, BTC FAULT bits 8–11.</param>
/// <param name="BearingFaultsOffset"><c>TT_430_Bearing_Faults</c> — 16-bit bearing fault word.</param>
/// <param name="MotorFaultsOffset"><c>TT_300_Motor_Faults</c> — 16-bit motor fault word.</param>
/// <param name="SensorFaultsOffset"><c>TT_500_Sensor_Faults</c> — 16-bit sensor fault word.</param>
/// <param name="CcAlarmsOffset"><c>TT_CC_Alarms_Word_1</c> — control-circular alarm bits 0–8.</param>
/// <param name="SensorAlarmsOffset"><c>TT_500_Sensor_Alarms</c> — 16-bit sensor alarm word.</param>
public readonly record struct TtFaultRegisterMap(
    int FaultWord1Offset,
    int BearingFaultsOffset,
    int MotorFaultsOffset,
    int SensorFaultsOffset,
    int CcAlarmsOffset,
    int SensorAlarmsOffset);
