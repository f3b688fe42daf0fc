/*
 * Immutable bundle of one case's settings, setpoint, load, power limit and optional manual,
 * machine and program inputs.
 */
namespace PidLab.Core;

/// <summary>
/// Record equality compares all ten values; omitted trailing arguments leave manual mode and the
/// program off.
/// </summary>
public sealed record ChillerCase(
    int Version,
    ChillerSettings Settings,
    double Setpoint,
    double LoadKw,
    double PowerLimitKw,
    bool Manual = false,
    double ManualCommand = 35.0,
    ChillerMachine? Machine = null,
    ChillerLoadProgram? Program = null,
    bool ProgramEnabled = false);
