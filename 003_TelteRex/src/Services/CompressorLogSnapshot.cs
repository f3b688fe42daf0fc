using System;

namespace TelteRex.Services;

/// <summary>
/// Immutable data snapshot of one compressor's current state.
/// Maps directly to one CSV row.
/// </summary>
public record CompressorLogSnapshot(
    DateTime Timestamp,
    int      CompressorNumber,
    string   Series,
    string   Model,
    string   Refrigerant,
    bool     IsMetricUnit,
    string   StateName,
    double   StateDurationSeconds,
    double   Demand,
    double   ActualSpeedRPM,
    double   ChokeSpeedRPM,
    double   SurgeSpeedRPM,
    double   ActualPowerKW,
    double   ActualCurrentA,
    double   SuctionPressurePSIG,
    double   DischargePressurePSIG,
    double   SuctionTemperature,
    double   DischargeTemperature,
    double   SuctionSuperheat,
    double   DischargeSuperheat,
    double   InverterTemperature,
    double   CavityTemperature,
    double   MainsVoltageV,
    double   IGVPositionPct,
    ushort   CompressorStatus,
    ushort   FaultWord1,
    ushort   BearingFaults,
    ushort   MotorFaults,
    ushort   SensorFaults);
