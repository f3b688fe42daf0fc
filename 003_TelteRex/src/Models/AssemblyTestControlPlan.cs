using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Computer-built test script for one compiled assembly. Enables and loads are
/// independent: an enable must never imply a load state.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyTestControlPlan
{
    /// <summary>
    /// Strict JSON: a field this class does not declare makes the whole plan fail to load.
    /// </summary>
    public string SchemaVersion { get; set; } = "1.0";
    public List<AssemblyModuleEnableSchedule> ModuleEnables { get; set; } = [];
    public List<AssemblyIndependentLoopTest> IndependentLoops { get; set; } = [];
}

/// <summary>Time-based enable control for one selected module model.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyModuleEnableSchedule
{
    public string MachineId { get; set; } = "";
    public bool InitialEnabled { get; set; }
    /// <summary>
    /// The enabled state before the first transition applies from time zero; Transitions are keyed
    /// by AtSeconds only.
    /// </summary>
    public List<AssemblyEnableTransition> Transitions { get; set; } = [];
}

/// <summary>Time-based load control for one independent dynamic test loop.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyIndependentLoopTest
{
    public string MachineId { get; set; } = "";
    /// <summary>
    /// Load steps are scheduled separately from enables, so no enable transition changes LoadKw.
    /// </summary>
    public List<AssemblyLoadTransition> Loads { get; set; } = [];
    /// <summary>
    /// Mass, return temperature and setpoint default to 0 when absent from the JSON, so an omitted
    /// value reads as zero.
    /// </summary>
    public double ReturnWaterMassKg { get; set; }
    public double InitialReturnCelsius { get; set; }
    public double LeavingSetpointCelsius { get; set; }
}

/// <summary>
/// A step in a module's enable timeline: at AtSeconds the module switches to Enabled.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyEnableTransition
{
    public double AtSeconds { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>
/// A step in a loop's load timeline: at AtSeconds the applied load becomes LoadKw.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyLoadTransition
{
    public double AtSeconds { get; set; }
    public double LoadKw { get; set; }
}
