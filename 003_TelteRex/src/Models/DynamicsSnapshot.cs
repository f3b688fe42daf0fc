using System;
using System.Collections.Generic;

namespace TelteRex.Models;

/// <summary>
/// Snapshot of one signal's DynamicsState (rate tracker + optional filter).
/// </summary>
public sealed record DynamicsPipelineSnapshot(
    bool RateInitialized,
    double RateValue,
    bool FilterInitialized,
    double FilterValue);

/// <summary>
/// Snapshot of a DynamicsEngine. Profile references the configured DynamicsConfig (retained
/// separately for restore).
/// </summary>
public sealed record DynamicsSnapshot(
    string? Profile,
    Dictionary<string, DynamicsPipelineSnapshot> Pipelines);

/// <summary>
/// Snapshot of a SignalBlender. Start is nullable (not blending).
/// </summary>
public sealed record BlendSnapshot(
    DateTime? Start,
    Dictionary<string, double> Values);
