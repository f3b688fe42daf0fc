/*
 * Immutable records describing a compiled graph plan: system signal inputs, outputs and constants,
 * each tied to an integer slot, gathered into one plan with a slot count and an execution order of
 * node ids.
 */
using System.Buffers.Binary;
using System.Text.Json.Serialization;
using PidLab.Core;

namespace TelteRex.Models;



public sealed record CompiledReusableSystemSignalInput(
    string NodeId,
    string DisplayName,
    SystemSignalId SignalId,
    SystemSignalDefinition Definition,
    int Slot);

/// <summary>
/// Unlike the input and constant records, an output carries a SourceSlot rather than a Slot.
/// </summary>
public sealed record CompiledReusableSystemSignalOutput(
    string NodeId,
    string DisplayName,
    SystemSignalId SignalId,
    SystemSignalDefinition Definition,
    int SourceSlot);

public sealed record CompiledReusableConstant(
    string NodeId,
    string DisplayName,
    int Slot,
    ReusableSignalValue Value);

/// <summary>
/// Record equality compares these list properties with their default equality, which for ordinary
/// list types goes by reference, not by contents.
/// </summary>
public sealed record CompiledReusableGraphPlan(
    string Name,
    int SourceRevision,
    string Signature,
    DateTime CompiledUtc,
    int SlotCount,
    IReadOnlyList<CompiledReusablePointInput> PointInputs,
    IReadOnlyList<CompiledReusableRawInput> RawInputs,
    IReadOnlyList<CompiledReusableConstant> Constants,
    IReadOnlyList<CompiledReusableNode> Nodes,
    IReadOnlyList<CompiledReusablePointOutput> Outputs,
    IReadOnlyList<CompiledReusableSystemSignalInput> SystemSignalInputs,
    IReadOnlyList<CompiledReusableSystemSignalOutput> SystemSignalOutputs,
    IReadOnlyList<string> ExecutionOrder);
