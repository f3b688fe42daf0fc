/*
 * Immutable records describing a compiled raw integration plan, the outcome of compiling a graph
 * into one, and per-node trace entries.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Models;

/// <summary>
/// Record equality compares the list members by reference, so two plans with equal contents in
/// separate lists are not equal.
/// </summary>
public sealed record CompiledRawIntegrationPlan(
    string Name,
    int SourceRevision,
    string Signature,
    DateTime CompiledUtc,
    int SlotCount,
    IReadOnlyList<CompiledRawRegisterInput> Inputs,
    IReadOnlyList<CompiledRawConstant> Constants,
    IReadOnlyList<CompiledRawOperation> Operations,
    IReadOnlyList<CompiledRawRegisterOutput> Outputs,
    IReadOnlyList<string> ExecutionOrder);

/// <summary>
/// Plan is nullable, so callers must check it before use.
/// </summary>
public sealed record RawGraphCompileResult(
    bool Succeeded,
    CompiledRawIntegrationPlan? Plan,
    IReadOnlyList<VisualGraphDiagnostic> Diagnostics);

/// <summary>
/// Quality and the two versions are kept next to the value.
/// </summary>
public sealed record RawGraphTraceEntry(
    int Order,
    string NodeId,
    string Element,
    string Value,
    SystemPointQuality Quality,
    long SnapshotVersion,
    long DeviceImageVersion,
    string Explanation);
