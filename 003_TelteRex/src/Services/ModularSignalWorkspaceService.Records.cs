/*
 * Declares immutable positional records for cooling-tower, pump and flow-proof definitions, tower
 * observations and native channel snapshots, with value-based equality; the partial service class
 * here adds no members.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
}

public sealed record ModularCoolingTowerDefinition(
    string ModuleId,
    string NodeId,
    string DisplayPath,
    double Conductance,
    double MaximumRejection,
    double Approach);

/// <summary>
/// Pairs one tower definition with four signal readings; TimestampUtc is nullable, so consumers
/// must handle an observation with no time.
/// </summary>
public sealed record ModularCoolingTowerObservation(
    ModularCoolingTowerDefinition Definition,
    ReusableSignalValue EnteringTemperature,
    ReusableSignalValue LeavingTemperature,
    ReusableSignalValue Flow,
    ReusableSignalValue RejectedHeat,
    DateTime? TimestampUtc);

/// <summary>
/// Snapshots with identical field values compare equal.
/// </summary>
public sealed record ModularNativeChannelSnapshot(
    string Id,
    string Name,
    string Status,
    bool Running,
    long Requests,
    long Rejected,
    string LastRequest);

public sealed record ModularPumpDefinition(
    string ModuleId,
    string NodeId,
    string DisplayPath,
    double DesignFlow,
    double StartSeconds,
    double StopSeconds);

public sealed record ModularFlowProofDefinition(
    string ModuleId,
    string NodeId,
    string DisplayPath,
    double MinimumFlow,
    double DelaySeconds);
