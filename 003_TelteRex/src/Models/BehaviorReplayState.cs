using System;
using System.Collections.Generic;

namespace TelteRex.Models;

/// <summary>
/// Behavior-runtime replay state for the state-based simulator.
/// 
/// Small by design. This avoids copying whole runtime graphs into checkpoints or scenario
/// segment expectations. Persisted optional fields keep older version 1 and 2 files readable.
/// 
/// V3 branded scenarios additionally preserve the selected branded regime identity and the
/// number of random draws consumed to initialize, select, or apply that regime. Those values let
/// hosts replay the deterministic parameter setup before advancing the state machine and dynamics.
/// </summary>
public sealed class BehaviorReplayState
{
    public DateTime Time { get; set; }
    public double LastDemand { get; set; }
    public double LastAboveStopDemand { get; set; }
    public StateBasedSimulationSettings Settings { get; set; } = new();
    public Models.CompressorStateMachineSnapshot Machine { get; set; } = new();
    public StateMachineConfig Configuration { get; set; } = new();
    public CompressorState? BlendFrom { get; set; }
    public CompressorState? BlendTo { get; set; }
    /// <summary>
    /// The entry and baseline maps have no initializer and stay null unless assigned, which lets
    /// older files without these fields still load.
    /// </summary>
    public Dictionary<string, double> FaultEntry { get; set; }
    public Dictionary<string, double> PowerInterruptEntry { get; set; }
    public Dictionary<string, double> StoppingEntry { get; set; }
    public Dictionary<string, double> StoppingBaseline { get; set; }
    public Dictionary<string, double> LastOutput { get; set; } = new();
    /// <summary>
    /// Values is passed as null through a null-forgiving operator, so a default snapshot has no
    /// value map until one is assigned or deserialized; callers must not read it unchecked.
    /// </summary>
    public BlendSnapshot Blend { get; set; } = new(null, null!);
    /// <summary>
    /// Unlike Blend, the default Dynamics snapshot starts with an empty pipeline map and no
    /// profile, so it can be enumerated without a null check.
    /// </summary>
    public DynamicsSnapshot Dynamics { get; set; } = new(null, new Dictionary<string, DynamicsPipelineSnapshot>());

    // V3 branded-parameter replay fields. They are optional for ordinary state-based snapshots
    // and checkpoint files.
    public int? RegimeIndex { get; set; }
    public string? RegimeName { get; set; }
    /// <summary>
    /// Not nullable, so a snapshot without a regime carries DateTime's default value here rather
    /// than null; check RegimeIndex or RegimeName to see whether a regime was selected.
    /// </summary>
    public DateTime RegimeSelectedAt { get; set; }
    public DateTime? LastStep { get; set; }
    /// <summary>
    /// Count of random draws already consumed, replayed so the generator resumes at the same
    /// position.
    /// </summary>
    public long RandomDraws { get; set; }
}

/// <summary>Optional diagnostic frame for deterministic behavior-runtime replay tests.</summary>
public sealed class BehaviorReplayFrame
{
    public DateTime TimestampUtc { get; set; }
    public double Demand { get; set; }
    public CompressorState State { get; set; }
    public double TimeInState { get; set; }
    public StateConditions Conditions { get; set; } = new();
    public Dictionary<string, double> Values { get; set; } = new();
}
