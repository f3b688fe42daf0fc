/*
 * Captures in one immutable record the compressor settings and flags that protocol reads depend
 * on, with stepper values kept beside their last written values.
 */
using TelteRex.Models;
using TelteRex.Services;
using static TelteRex.Services.RefrigerantProperties;

namespace TelteRex.Services;

/// <summary>
/// Record equality compares each field, but the CurrentPointValues dictionary compares by
/// reference, not by contents.
/// </summary>
public sealed record CompressorProtocolReadState(
    CompressorAccessLevel AccessLevel,
    string SelectedModel,
    IReadOnlyDictionary<string, double> CurrentPointValues,
    bool Interlock,
    RefrigerantType SelectedRefrigerant,
    bool IsVanePositionOverride,
    bool IsStepper1Override,
    bool IsStepper2Override,
    bool IsRunning,
    SimulationModeType ActiveSimulationMode,
    int ShutdownTimerSettingMaxValue,
    double Stepper1,
    double Stepper2,
    double Stepper1LastWrittenValue,
    double Stepper2LastWrittenValue,
    int TtOemAccessCode,
    int VtOemUserId,
    int VtOemAccessCode);
