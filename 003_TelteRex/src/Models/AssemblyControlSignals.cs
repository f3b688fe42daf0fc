/*
 * Defines the string identifiers and a fixed, read-only catalogue of control signals. Each entry
 * carries a scope (module, water loop or water branch), a direction (request or observation), a
 * unit and a short note. It also declares the records that carry design review results: findings
 * with units, per-module design points, and per-loop summaries that group those points.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>Catalogue of the explicit assembly request and observation signals.</summary>
public static class AssemblyControlSignals
{
    /// <summary>
    /// Demand threshold behind the inclusive demand &gt;= 90% condition in the maximum-capacity
    /// note. A demand of 90 qualifies and 89.9 does not.
    /// </summary>
    public const double MaximumCapacityDemandPercent = 90;
    /// <summary>
    /// Identifiers are kebab-case strings passed as the first argument of the definitions below.
    /// Only some have constants; others such as "running" appear as literals in the catalogue.
    /// Editing a constant's value therefore changes the catalogue id as well.
    /// </summary>
    public const string EnableRequest = "enable-request";
    /// <summary>
    /// The observation that pairs with EnableRequest. Its note says it means a valid enable was
    /// applied, not that the module runs; the separate "running" signal reports running.
    /// </summary>
    public const string EnableActive = "enable-active";
    public const string MaximumCapacity = "maximum-capacity";
    /// <summary>
    /// Scoped to the water loop rather than a module. Its note says it is requested only after path
    /// proof and is absent for Independent water.
    /// </summary>
    public const string PumpEnableRequest = "pump-enable-request";
    /// <summary>
    /// Kept apart from PumpRunningProof so that an accepted command is never read as proof of
    /// operation. Both are observations, while PumpEnableRequest is the request.
    /// </summary>
    public const string PumpCommandApplied = "pump-command-applied";
    public const string PumpRunningProof = "pump-running-proof";

    /// <summary>Read-only, unit-bearing catalogue of request and observation signals.</summary>
    public static IReadOnlyList<AssemblyControlSignalDefinition> Definitions { get; } = Array.AsReadOnly(new[]
    {
        new AssemblyControlSignalDefinition(EnableRequest,"Module Enable Request",AssemblyControlSignalScope.Module,AssemblyControlSignalDirection.Request,"boolean","One selected writer; no automatic M2 staging."),
        new AssemblyControlSignalDefinition(EnableActive,"Module Enable Active",AssemblyControlSignalScope.Module,AssemblyControlSignalDirection.Observation,"boolean","Valid enable applied, not running proof."),
        new AssemblyControlSignalDefinition("running","Module Running",AssemblyControlSignalScope.Module,AssemblyControlSignalDirection.Observation,"boolean","Fresh running feedback."),
        new AssemblyControlSignalDefinition("available-compressor-count","Available Compressor Count",AssemblyControlSignalScope.Module,AssemblyControlSignalDirection.Observation,"count","Eligible members; unknown status is not an exclusion."),
        new AssemblyControlSignalDefinition("running-compressor-count","Running Compressor Count",AssemblyControlSignalScope.Module,AssemblyControlSignalDirection.Observation,"count","Available members in RUNNING, excluding STARTING."),
        new AssemblyControlSignalDefinition(MaximumCapacity,"Module Maximum Capacity",AssemblyControlSignalScope.Module,AssemblyControlSignalDirection.Observation,"boolean","Enabled, nonempty available set, valid state and demand, every member RUNNING at demand >= 90%; no rated-cooling prerequisite."),
        new AssemblyControlSignalDefinition(PumpEnableRequest,"Pump Enable Request",AssemblyControlSignalScope.WaterLoop,AssemblyControlSignalDirection.Request,"boolean","Requested after path proof; absent for Independent water."),
        new AssemblyControlSignalDefinition(PumpCommandApplied,"Pump Command Applied",AssemblyControlSignalScope.WaterLoop,AssemblyControlSignalDirection.Observation,"boolean","Accepted command, not proof of pump operation."),
        new AssemblyControlSignalDefinition(PumpRunningProof,"Pump Running Proof",AssemblyControlSignalScope.WaterLoop,AssemblyControlSignalDirection.Observation,"boolean","Separate modeled or supplied running feedback."),
        new AssemblyControlSignalDefinition("water-path-open-request","Water Path Open Request",AssemblyControlSignalScope.WaterBranch,AssemblyControlSignalDirection.Request,"boolean","Independent of cooling enable in a series path."),
        new AssemblyControlSignalDefinition("iso-position","ISO Valve Position",AssemblyControlSignalScope.WaterBranch,AssemblyControlSignalDirection.Observation,"percent","Physical/model position, not raw command."),
        new AssemblyControlSignalDefinition("iso-fully-open","ISO Valve Fully Open",AssemblyControlSignalScope.WaterBranch,AssemblyControlSignalDirection.Observation,"boolean","Valid position >= threshold or open-limit proof after delay."),
        new AssemblyControlSignalDefinition("water-flow","Water Flow",AssemblyControlSignalScope.WaterBranch,AssemblyControlSignalDirection.Observation,"kg_s","Prescribed or pressure-calculated flow, with provenance."),
        new AssemblyControlSignalDefinition("flow-proven","Water Flow Proven",AssemblyControlSignalScope.WaterBranch,AssemblyControlSignalDirection.Observation,"boolean","Module digital, analog or combined proof with its configured delay.")
    });
}

/// <summary>A design review finding for one loop, machine or field, with explicit units.</summary>
public sealed record AssemblyDesignFinding(string Code, AssemblyDesignSeverity Severity, string Loop,
    string? MachineId, string? Field, string? Current, string? Expected, string? Units, string Reason, string Recommendation);
/// <summary>
/// With Disallow, System.Text.Json deserialization throws a JsonException when the input has a
/// property that matches no member of this record. A misspelled field in design-point data
/// therefore fails the read instead of being silently dropped. Only this record carries the
/// attribute; the finding and loop-review records do not.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AssemblyDesignPoint(string MachineId, string Name, double InstalledDutyKw, double AllocatedDutyKw,
    double EnteringCelsius, double LeavingCelsius, double FlowKgPerSecond, double DensityKgPerM3, double CoolingSetpointCelsius);

/// <summary>Design review summary of one water loop and its modules.</summary>
public sealed record AssemblyDesignLoopReview(string Loop, string Arrangement, double TotalDutyKw, double TotalFlowKgPerSecond,
    double? MixedOrFinalLeavingCelsius, IReadOnlyList<AssemblyDesignPoint> Modules);
