/*
 * Declares an immutable positional record that gathers one compressor's number, model, setpoints,
 * control and system state, access settings, suction and discharge readings, electrical and
 * thermal values, fault-register snapshot, status word and firmware version into a single value.
 * Because it is a record, two instances are equal when every field compares equal, and a changed
 * copy comes from a with-expression rather than from mutation.
 */
using System.IO.Ports;
using TelteRex.ViewModels;
using PidLab.Core;
using TelteRex.Models;

namespace TelteRex.Services
{
    /// <summary>
    /// Fields are set only through this constructor in this order, so adding or reordering a
    /// parameter changes every positional construction and deconstruction of the record.
    /// </summary>
    public sealed record VtCompressorProtocolPublishData(
        int CompressorNumber,
        string SelectedModel,
        double SpeedFromDemand,
        bool Interlock,
        double StagingPosition,
        double StagingMaxSteps,
        double StagingOpenSpeed,
        double StagingCloseSpeed,
        ControlModeType ControlMode,
        SystemStateType SystemState,
        double ChokeSpeed,
        double SurgeSpeed,
        double IgvPosition,
        double IfvPosition,
        CompressorAccessLevel AccessLevel,
        ushort ExistingUserIdentificationCode,
        int WritePrivilege,
        int ConnectedTo,
        double SuctionPressure,
        double SuctionTemperature,
        double SuctionSatTemperature,
        double SuctionSuperheat,
        double DischargePressure,
        double DischargeTemperature,
        double DischargeSatTemperature,
        double DischargeSuperheat,
        int LowDischargeSuperheatFaultDelayRemaining,
        double MainsVoltage,
        double ActualCurrent,
        double InverterTemperature,
        double ActualPower,
        double RequestedPower,
        double CavityTemperature,
        int CoolingSolenoids,
        double WindingTemperature1,
        double WindingTemperature2,
        VtFaultRegisterSnapshot FaultSnapshot,
        ushort CompressorStatus,
        RefrigerantProperties.RefrigerantType SelectedRefrigerant,
        int FirmwareMajor,
        int FirmwareMinor,
        int FirmwareRevision);
}
