/*
 * Validates modular plant projects and test plans that carry assembly control contracts: module
 * enable controls and shared evaporator or condenser water services. Every check goes through
 * Require, which throws InvalidDataException with its message at the first broken rule.
 * ValidateDraft walks the module controls, then each loop's service, branches and valves. Along
 * the way it gathers the points the assembly writes into one shared (machine, point) set, so a
 * destination cannot have two writers. Signal links are checked against that set only after the
 * set is complete. PromoteDraft raises the schema once contracts appear, and RequireExecutable
 * rejects contracts unless water services are allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public static class AssemblyControlContractService
{
    /// <summary>
    /// A project holding any contract must carry this schema; "1.0" is accepted only while
    /// HasContracts is false.
    /// </summary>
    public const string PlantSchemaVersion = "1.1";
    /// <summary>
    /// Test plans with assembly controls accept this version or "10.6".
    /// </summary>
    public const string TestSchemaVersion = "10.5";
    /// <summary>
    /// A Design object on either loop counts as a contract even though ValidateDraft never inspects
    /// it, so a Design alone still forces schema 1.1.
    /// </summary>
    public static bool HasContracts(PlantCompositionProject project)
        => project.ModuleControls != null
            || project.WaterAssembly?.Evaporator?.Service != null
            || project.WaterAssembly?.Condenser?.Service != null
            || project.WaterAssembly?.Evaporator?.Design != null
            || project.WaterAssembly?.Condenser?.Design != null;

    /// <summary>
    /// Upgrades only when contracts exist and never downgrades, so a 1.1 project whose contracts
    /// were removed stays 1.1.
    /// </summary>
    public static void PromoteDraft(PlantCompositionProject project)
    {
        Require(project.SchemaVersion is "1.0" or PlantSchemaVersion, "Unsupported modular plant schema.");
        if (HasContracts(project)) project.SchemaVersion = PlantSchemaVersion;
    }

    /// <summary>
    /// Validation runs before the contract check, so an invalid draft reports its own error first;
    /// with waterServices false, even a fully valid contract is rejected.
    /// </summary>
    public static void RequireExecutable(PlantCompositionProject project, bool waterServices = false)
    {
        Require(project.SchemaVersion is "1.0" or PlantSchemaVersion, "Unsupported modular plant schema.");
        ValidateDraft(project);
        if (!waterServices && HasContracts(project)) throw new InvalidDataException("Module controls and shared water services require complete assembly operation, not the machine logic test.");
    }

    public static void ValidateDraft(PlantCompositionProject project)
    {
        Require(project.SchemaVersion is "1.0" or PlantSchemaVersion, "Unsupported modular plant schema.");
        if (!HasContracts(project)) return;
        Require(project.SchemaVersion == PlantSchemaVersion, "Assembly control contracts require plant schema 1.1; use the draft setters to upgrade explicitly.");
        // The writers set is shared by module controls and both loops, so a point reserved by the
        // evaporator service cannot be reserved again by the condenser service.
        var ids = project.Machines.Select(m => m.InstanceId).ToHashSet(StringComparer.Ordinal);
        var writers = new HashSet<(string Machine,string Point)>();

        var modules = project.ModuleControls;
        if (modules != null)
        {
            Version(modules.SchemaVersion);
            Unique(modules.Modules, m => m.MachineId, "module controls");
            foreach (var m in modules.Modules)
            {
                // Enum.IsDefined rejects integer values that name no enum member.
                Require(ids.Contains(m.MachineId) && Enum.IsDefined(m.EnableAuthority), "Module enable needs an existing module and a supported authority.");
                Reserve(m.MachineId, m.EnableRequestPointId, writers);
                // The null-conditional combined with "== true" makes a null compressor map fail,
                // while an empty map passes because All on an empty sequence is true.
                Require(m.OutOfServiceCompressors?.All(c => !string.IsNullOrWhiteSpace(c.Key) && !string.IsNullOrWhiteSpace(c.Value)) == true, "Each out-of-service compressor needs an identity and reason.");
            }
        }

        // Pairs each loop with a condenser flag so that condenser-only checks run for the second
        // entry; a missing loop or service is skipped.
        foreach (var (loop, condenser) in (IEnumerable<(PlantAssemblyWaterLoop Loop, bool Condenser)>)
            [(project.WaterAssembly?.Evaporator, false), (project.WaterAssembly?.Condenser, true)])
        {
            var service = loop?.Service; if (service == null) continue;
            Version(service.SchemaVersion);
            // Arrangement is compared as an exact string, so any other spelling or arrangement
            // fails here.
            Require(loop!.Arrangement is "Parallel" or "Series", "Independent water remains module-owned and cannot contain a shared water service.");
            Require(Enum.IsDefined(service.FlowMode) && Enum.IsDefined(service.PumpAuthority) && Enum.IsDefined(service.StartPolicy), "Unsupported water service mode or authority.");
            // Compares two booleans, so a loop is Series exactly when the policy is
            // CompleteSeriesPath; for example, Parallel with CompleteSeriesPath gives false ==
            // true and throws.
            Require(loop.Arrangement == "Series" == (service.StartPolicy == AssemblyPumpStartPolicy.CompleteSeriesPath), "Series water requires CompleteSeriesPath; parallel water uses a branch-ready policy.");
            Nonnegative(service.PumpOverrunSeconds, "Pump overrun");
            Require(service.PumpAuthority != AssemblyPumpAuthority.ExternalController || service.PumpEnableRequest == null, "An external pump owner cannot also have an assembly-written pump request destination.");
            // Only the pump enable request is reserved as an assembly-written destination; the
            // applied command and the running proof are only checked for a known module and a
            // nonempty point id.
            Point(service.PumpEnableRequest, true, ids, writers); Point(service.PumpCommandApplied, false, ids, writers); Point(service.PumpRunningProof, false, ids, writers);
            // Proof counts as separate when the machine or the point differs; null request or
            // command entries are skipped.
            if (service.PumpRunningProof is { } proof)
                foreach (var point in new[] { service.PumpEnableRequest, service.PumpCommandApplied })
                    Require(point == null || point.MachineId != proof.MachineId || point.PointId != proof.PointId, "Pump running proof must be separate from a pump command/request.");
            if (condenser)
            {
                // At least one machine anywhere in the project must be water-cooled, and then each
                // machine in the loop order is checked on its own.
                Require(project.Machines.Any(m => PlantCompositionService.ReadMachine(m.ProjectJson).PlantTopology.CondenserType == PlantCondenserType.WaterCooled), "Air-cooled assemblies cannot have a condenser-water service.");
                foreach (var id in loop.MachineOrder)
                    Require(PlantCompositionService.ReadMachine(project.Machines.Single(m => m.InstanceId == id).ProjectJson).PlantTopology.CondenserType == PlantCondenserType.WaterCooled, "Air-cooled modules cannot have condenser-water services.");
            }
            Unique(service.Branches, b => b.MachineId, "water branches");
            // An empty branch list passes; otherwise at least one branch must not follow the
            // series request.
            Require(service.Branches.Count == 0 || service.Branches.Any(b => !b.FollowsSeriesWaterRequest), "Select at least one module to request water for the series loop.");
            foreach (var branch in service.Branches)
            {
                Require(ids.Contains(branch.MachineId) && loop.MachineOrder.Contains(branch.MachineId), "A water-service branch must belong to the selected water path.");
                if (condenser) Require(PlantCompositionService.ReadMachine(project.Machines.Single(m => m.InstanceId == branch.MachineId).ProjectJson).PlantTopology.CondenserType == PlantCondenserType.WaterCooled, "Air-cooled modules cannot have condenser-water services.");
                Require(Enum.IsDefined(branch.PathKind), "Unsupported water-path kind.");
                // A follower is allowed only in a Series loop and must leave its local request
                // point unset.
                Require(!branch.FollowsSeriesWaterRequest || (loop.Arrangement == "Series" && branch.WaterRequestPointId == null), "A series follower shares the common water request and has no local pump request mapping.");
                OptionalPoint(branch.WaterRequestPointId);
                Reserve(branch.MachineId, branch.WaterPathOpenRequestPointId, writers);
                if (branch.PrescribedFlowKgPerSecond is { } flow) Positive(flow, "Prescribed flow");
                Unique(branch.Valves, v => v.Id, "branch valves");
                // Valves are allowed only on an IsolationValves path.
                Require(branch.PathKind == AssemblyWaterPathKind.IsolationValves || branch.Valves.Count == 0, "Only an isolation-valve path can contain valve definitions.");
                foreach (var v in branch.Valves)
                {
                    // Fails when this machine's module enable request equals the valve's open
                    // proof or position feedback point.
                    Require(project.ModuleControls?.Modules.Any(m => m.MachineId == branch.MachineId && m.EnableRequestPointId != null && (m.EnableRequestPointId == v.OpenProofPointId || m.EnableRequestPointId == v.PositionFeedbackPointId)) != true, "Module enable cannot also be valve opening proof.");
                    Require(Enum.IsDefined(v.CommandKind) && Enum.IsDefined(v.FeedbackOwner), "Unsupported valve command or feedback owner.");
                    OptionalPoint(v.CommandPointId); OptionalPoint(v.PositionFeedbackPointId); OptionalPoint(v.OpenProofPointId); OptionalPoint(v.StuckPointId); OptionalPoint(v.FeedbackAvailablePointId);
                    // A null command skips the check; otherwise plain string equality keeps the
                    // command apart from both confirmation points.
                    Require(v.CommandPointId == null || (v.CommandPointId != v.PositionFeedbackPointId && v.CommandPointId != v.OpenProofPointId), "Valve command cannot also be its position/open confirmation.");
                    Require(v.CommandKind != AssemblyValveCommandKind.AnalogPercent || !v.InvertDigitalCommand, "Digital command inversion does not define analog scaling.");
                    // A threshold of 0 fails, while an initial position of 100 with a threshold of
                    // 100 passes.
                    Require(double.IsFinite(v.InitialPositionPercent) && v.InitialPositionPercent is >= 0 and <= 100 && double.IsFinite(v.FullyOpenThresholdPercent) && v.FullyOpenThresholdPercent is > 0 and <= 100, "Valve positions must be in 0–100%; fully-open threshold must be positive.");
                    Nonnegative(v.TravelSeconds, "Valve travel"); Nonnegative(v.ConfirmationDelaySeconds, "Valve confirmation delay");
                    // Only assembly-modelled feedback is written by the assembly, so only then are
                    // the feedback and proof points reserved; otherwise they remain module inputs.
                    if (v.FeedbackOwner == AssemblyValveFeedbackOwner.AssemblyModel) { Reserve(branch.MachineId, v.PositionFeedbackPointId, writers); Reserve(branch.MachineId, v.OpenProofPointId, writers); }
                }
            }
        }

        // A link may target a reserved point only when it is that module's enable request and the
        // module's authority is SignalLink. Unique already allows one module entry per machine, so
        // SingleOrDefault finds at most one match.
        foreach (var link in project.SignalLinks)
            Require(project.ModuleControls?.Modules.SingleOrDefault(m => m.MachineId == link.TargetMachineId && m.EnableRequestPointId == link.TargetInputId)?.EnableAuthority == AssemblyEnableAuthority.SignalLink
                || !writers.Contains((link.TargetMachineId, link.TargetInputId)), "A plant signal link already owns a contract destination.");
    }

    /// <summary>
    /// A null plan passes. Each enable schedule and load schedule must have strictly increasing
    /// times.
    /// </summary>
    public static void ValidateTestContract(AssemblyTestControlPlan? controls)
    {
        if (controls == null) return;
        Version(controls.SchemaVersion);
        Unique(controls.ModuleEnables, m => m.MachineId, "module enable schedules");
        Unique(controls.IndependentLoops, m => m.MachineId, "independent loop tests");
        // The null and null-entry check throws before Select touches the transitions.
        foreach (var m in controls.ModuleEnables) { Require(m.Transitions != null && m.Transitions.All(t => t != null), "Enable transitions must be a list."); Times(m.Transitions.Select(t => t.AtSeconds)); }
        foreach (var loop in controls.IndependentLoops)
        {
            Positive(loop.ReturnWaterMassKg, "Independent return-water mass");
            Require(double.IsFinite(loop.InitialReturnCelsius) && double.IsFinite(loop.LeavingSetpointCelsius), "Independent water temperatures must be finite.");
            Require(loop.Loads != null && loop.Loads.All(t => t != null), "Load transitions must be a list.");
            Times(loop.Loads.Select(t => t.AtSeconds));
            foreach (var t in loop.Loads) Nonnegative(t.LoadKw, "Independent load");
        }
    }

    /// <summary>
    /// Checks the contract before the version, and checks the version only when controls are
    /// present.
    /// </summary>
    public static void ValidateTestDraft(PlantTestPlan plan)
    {
        ValidateTestContract(plan.AssemblyTest?.Controls);
        if (plan.AssemblyTest?.Controls != null) Require(plan.SchemaVersion is TestSchemaVersion or "10.6", "Unsupported test schema for assembly controls; expected 10.5 or 10.6.");
    }

    /// <summary>
    /// last starts at -1, so a first time of 0 passes; the times 0, 5, 5 fail at the second 5, and
    /// NaN fails the finite check.
    /// </summary>
    private static void Times(IEnumerable<double> times)
    { double last = -1; foreach (var t in times) { Require(double.IsFinite(t) && t >= 0 && t > last, "Transition times must be finite, nonnegative and strictly increasing; no silent sorting or duplicate instants."); last = t; } }
    /// <summary>
    /// A null list or null entry fails. Keys are compared ordinally, so "A" and "a" are distinct,
    /// and blank keys are rejected.
    /// </summary>
    private static void Unique<T>(IReadOnlyList<T> values, Func<T,string> key, string label) where T : class
    {
        Require(values != null && values.All(v => v != null), label + " must be a list without null entries.");
        var keys = values.Select(key).ToArray(); Require(keys.All(id => !string.IsNullOrWhiteSpace(id)) && keys.Distinct(StringComparer.Ordinal).Count() == keys.Length, label + " need unique, nonempty identities.");
    }
    /// <summary>
    /// Null means unset; an empty or whitespace string is rejected rather than treated as unset.
    /// </summary>
    private static void OptionalPoint(string? point) => Require(point == null || !string.IsNullOrWhiteSpace(point), "An unset point is null, not an empty identity.");
    /// <summary>
    /// Version of the contract objects themselves, separate from the plant and test schema
    /// versions.
    /// </summary>
    private static void Version(string version) => Require(version == "1.0", "Unsupported assembly control contract schema; expected 1.0.");
    private static void Positive(double value, string label) => Require(double.IsFinite(value) && value > 0, label + " must be positive and finite.");
    private static void Nonnegative(double value, string label) => Require(double.IsFinite(value) && value >= 0, label + " must be nonnegative and finite.");
    private static void Require(bool valid, string message) { if (!valid) throw new InvalidDataException(message); }
    /// <summary>
    /// HashSet.Add returns false for a pair already present, which turns a second writer into an
    /// error; a null point reserves nothing.
    /// </summary>
    private static void Reserve(string machine, string? point, HashSet<(string,string)> writers)
    { OptionalPoint(point); if (point != null) Require(writers.Add((machine, point)), $"More than one contract writer targets {machine}/{point}."); }
    /// <summary>
    /// A null ids set skips the module membership check. Only writer points with a writers set are
    /// reserved.
    /// </summary>
    private static void Point(AssemblyScopedPoint? point, bool writer = false, HashSet<string>? ids = null, HashSet<(string,string)>? writers = null)
    {
        if (point == null) return;
        Require((ids == null || ids.Contains(point.MachineId)) && !string.IsNullOrWhiteSpace(point.PointId), "A scoped point needs an existing module and point identity.");
        if (writer && writers != null) Reserve(point.MachineId, point.PointId, writers);
    }
}
