using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

/// <summary>
/// One snapshot of the <c>TT_COMPRESSOR</c> protocol surface. It carries semantic
/// values (doubles, enums, the fault register snapshot and status word) rather than
/// raw protocol register values.
/// </summary>
public sealed record TtCompressorProtocolPublishData(
    double SpeedFromDemand,
    bool Interlock,
    double DemandFeedback,
    double Stepper1,
    double Stepper2,
    ControlModeType ControlMode,
    SystemStateType SystemState,
    double ChokeSpeed,
    double SurgeSpeed,
    double IgvPosition,
    double ShutdownSpeed,
    int ShutdownTimerSetting,
    int ShutdownTimerSettingMaxValue,
    int ShutdownTimeRemaining,
    bool ControlledAssistShutdownOnInterlockOpen,
    CompressorAccessLevel AccessLevel,
    double SuctionPressure,
    double SuctionTemperature,
    double SuctionSatTemperature,
    double SuctionSuperheat,
    double DischargePressure,
    double ActualCurrent,
    double ScrTemperature,
    double DischargeTemperature,
    double DischargeSatTemperature,
    double MainsVoltage,
    double InverterTemperature,
    double ActualPower,
    double RequestedPower,
    double CavityTemperature,
    int CoolingSolenoids,
    double LiqTemperature,
    double SparePressure,
    double SpareTemperature,
    double EntryTemperature,
    double LeaveTemperature,
    TtFaultRegisterSnapshot FaultSnapshot,
    ushort CompressorStatus,
    ushort? ModelRefrigerantValue,
    int CcMajor,
    int CcMinor,
    int CcRevision);
