/*
 * Immutable records hold one snapshot of a water loop's pump state at a UTC time, with one branch
 * sample per machine carrying its signals, flow and valves.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Record equality compares Branches by reference, so copies with equal branch contents differ.
/// </summary>
public sealed record AssemblyWaterServiceSample(
    string Loop,
    AssemblyFlowMode FlowMode,
    AssemblyPumpAuthority Authority,
    bool PumpEnableRequest,
    bool Overrunning,
    AssemblyWaterSignalSample PumpCommand,
    AssemblyWaterSignalSample PumpRunningProof,
    string Reason,
    DateTime TimestampUtc,
    IReadOnlyList<AssemblyWaterBranchSample> Branches);

/// <summary>
/// Valves is likewise compared by reference.
/// </summary>
public sealed record AssemblyWaterBranchSample(
    string MachineId,
    AssemblyWaterSignalSample Request,
    bool PathOpenRequest,
    bool OpenProven,
    bool Ready,
    double FlowKgPerSecond,
    SystemPointQuality Quality,
    IReadOnlyList<AssemblyValveSample> Valves);
