/*
 * Declares what a compressor popup needs from the compressor it shows. It exposes read-only live
 * state such as run status, Modbus codes, timers and loading settings, plus setters for values
 * edited in the UI and helpers for message codes. It also covers a debug intervention entry point,
 * alarm and fault resets, staging, and start/stop preparation. CompressorInstanceViewModel
 * implements it, so a popup can work against this contract without depending on that class.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
using TelteRex.ViewModels;
using PidLab.Core;

namespace TelteRex.Services;

public interface ICompressorPopupStateHost
{
    int CompressorNumber { get; }
    bool IsHighVoltage { get; }
    bool IsTestMode { get; }
    bool IsRunning { get; }
    double? ModbusStartRequest { get; }
    int RunStatusCode { get; }
    int ModbusAlarmCode { get; }
    int ModbusFaultCode { get; }
    int CommandStatus { get; }
    int ActiveMessageCode { get; }
    double PendingFaultCodeStoredValue { get; }
    double PendingAlarmCodeStoredValue { get; }
    double StartTimer { get; }
    double StartTimerRemaining { get; }
    double StopTimer { get; }
    double FaultTimer { get; }
    double BasePower { get; }
    double CpuUtilization { get; }
    bool IsCpuLoadingEnabled { get; }
    bool IsLoadingModeEnabled { get; }
    double LoadingShaftPower { get; }
    double LoadingSpeed { get; }
    bool SimulateFlowWithPower { get; }

    /// <summary>
    /// Declared here so a popup can listen for state changes through the interface alone; the
    /// implementing view model derives from ObservableObject, which raises this event.
    /// </summary>
    event PropertyChangedEventHandler? PropertyChanged;

    void SetCommandStatusFromUi(int commandStatus);
    void SetBasePowerFromUi(double basePower);
    void SetCpuUtilizationFromUi(double cpuUtilization);
    void SetIsCpuLoadingEnabledFromUi(bool isCpuLoadingEnabled);
    void SetIsLoadingModeEnabledFromUi(bool isLoadingModeEnabled);
    void SetCavityTemperatureFromUi(double value);
    void SetInverterTemperatureFromUi(double value);
    void SetLoadingShaftPowerFromUi(double loadingShaftPower);
    void SetLoadingSpeedFromUi(double loadingSpeed);
    void SetWindingTemperature1FromUi(double value);
    void SetWindingTemperature2FromUi(double value);
    void SetStopTimerFromUi(double stopTimer);
    void SetStartTimerFromUi(double startTimer);
    void SetFaultTimerFromUi(double faultTimer);
    void SetActiveMessageCodeFromUi(int activeMessageCode);
    void SetPendingFaultCodeStoredValueFromUi(double pendingFaultCodeStoredValue);
    void SetPendingAlarmCodeStoredValueFromUi(double pendingAlarmCodeStoredValue);
    void SetSimulateFlowWithPowerFromUi(bool simulateFlowWithPower);

    int GetMessageCodeFromAlertId(int alertId);
    int? GetSinglePassposCodeFromUpperBits(int rawValue);
    void WriteSinglePassposCodeValue(int codeValue);
    void LatchActiveSinglePassposCode(int codeInt);
    string? GetActiveChillerMessage();
    void ClearChillerMessage();
    /// <summary>
    /// The bool result says whether the override state was applied. Because message is an out
    /// parameter, every implementation must assign it on each return, so callers always get text to
    /// show.
    /// </summary>
    bool TryApplyDebugInterventionState(
        string? overrideDriveState,
        int overrideMessageCode,
        bool overridePinsPresent,
        bool overridePinRelayAlarm,
        bool overridePinRelayFault,
        bool overridePinNvramAlarm,
        bool overridePinNvramFault,
        bool clearLatchedFault,
        bool resetRunStatusCode,
        out string message);

    void TryClearLowSuctionPressureVfdCodeAfterPostStopCoolDown();

    void ApplyAlarmReset();
    void ApplyFaultReset();

    bool TryStageApply();
    bool TryStageAutoClear();

    void PrepareStartSequenceForPopupCommand();
    void PrepareStopSequenceForPopupCommand();

    /// <summary>
    /// Lets a caller hand work to the host to run; how and on which thread the action runs is up to
    /// the implementation.
    /// </summary>
    void InvokeUiAction(Action action);
}
