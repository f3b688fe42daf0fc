/*
 * Provides the tolerances and numeric helpers shared by the checking and proposal code, the
 * structural check for a stored loop allocation, and the I/O and channel checks.
 * ReviewIoAndChannels first builds, per loaded module, a point catalog from equipment profiles and
 * a set of points that already have a producer, then checks each communication channel. It then
 * resolves every water-service role against those catalogs, adding ConfigurationInvalid findings
 * to the caller's list. The producer set grows as writer roles are mapped, so check order decides
 * which role is reported in a conflict.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;
namespace TelteRex.Services;

public static partial class AssemblyDesignReviewService
{
    /// <summary>
    /// Temperature tolerance is absolute in kelvin; flow and duty tolerances are relative fractions
    /// passed to Near.
    /// </summary>
    public const double TemperatureToleranceCelsius = 0.1, RelativeFlowTolerance = 0.01, RelativeDutyTolerance = 0.03;
    /// <summary>
    /// Conversion factors: kilowatts per refrigeration ton, and cubic metres per second per US
    /// gallon per minute.
    /// </summary>
    public const double KwPerTon = 3.5168528420667, CubicMetresPerSecondPerUsGpm = 6.30901964e-05;

    /// <summary>
    /// Invariant G9 keeps finding text the same in every culture. Null becomes "unspecified", and
    /// NaN prints as NaN.
    /// </summary>
    internal static string N(double? value) => value?.ToString("G9", System.Globalization.CultureInfo.InvariantCulture) ?? "unspecified";
    /// <summary>
    /// Rejects null, NaN, infinities, zero and negatives.
    /// </summary>
    internal static bool Positive(double? value) => value is { } v && double.IsFinite(v) && v > 0;
    internal static bool Finite(double? value) => value is { } v && double.IsFinite(v);
    /// <summary>
    /// The tolerance is relative to b only, with a 1e-6 floor, so Near(a, b) and Near(b, a) can
    /// differ. Example: Near(41.8, 40, 0.03) allows 1.2 and fails, while Near(0, 0) passes.
    /// </summary>
    internal static bool Near(double a, double b, double relative = RelativeFlowTolerance) => Math.Abs(a - b) <= Math.Max(1e-6, Math.Abs(b) * relative);
    /// <summary>
    /// Throws for any id other than the two loop names, and when the arrangement or that loop is
    /// absent.
    /// </summary>
    internal static PlantAssemblyWaterLoop Loop(PlantCompositionProject p, string loop) => (loop == "Evaporator" ? p.WaterAssembly?.Evaporator : loop == "Condenser" ? p.WaterAssembly?.Condenser : throw new InvalidDataException("Select Evaporator or Condenser water.")) ?? throw new InvalidDataException("Select water arrangements first.");
    /// <summary>
    /// Hashes a copy with Design cleared. Storing an allocation therefore leaves the fingerprint it
    /// records unchanged, while any other loop edit changes it.
    /// </summary>
    public static string WaterFingerprint(PlantAssemblyWaterLoop loop)
    {
        var stable = ProjectSystemDesignService.Copy(loop); stable.Design = null; return ProjectSystemDesignService.Hash(stable);
    }
    /// <summary>
    /// Evaporator duty is the cooling capacity. Condenser duty adds compressor input: 100 kW
    /// cooling, 30 kW total, 3 kW fan and 2 kW other give 125 kW. An unset capacity gives NaN,
    /// which Positive rejects.
    /// </summary>
    internal static double Duty(ProjectDesignBasis b, bool condenser) => condenser
        ? (b.CoolingCapacityKw ?? double.NaN) + b.TotalElectricalPowerKw - b.FanPowerKw - b.OtherAuxiliaryPowerKw
        : b.CoolingCapacityKw ?? double.NaN;
    /// <summary>
    /// Names are compared trimmed and case-insensitively. Glycol must agree within 1e-6 percentage
    /// points and cp within 1e-9 absolute, and density within 1e-6 relative to b's value.
    /// </summary>
    internal static bool SameFluid(ProjectDesignBasis a, ProjectDesignBasis b) =>
        string.Equals(a.Fluid.Name.Trim(), b.Fluid.Name.Trim(), StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(a.Fluid.GlycolPercent - b.Fluid.GlycolPercent) <= 1e-6 &&
            Math.Abs(a.Fluid.HeatCapacityKjPerKgK - b.Fluid.HeatCapacityKjPerKgK) <= 1e-9 &&
            Near(a.FluidDensityKgPerM3, b.FluidDensityKgPerM3, 1e-6);

    /// <summary>Strictly validates the saved physical design without blocking commissioning of an unanalyzed machine.</summary>
    public static void ValidateStoredDesign(PlantCompositionProject project)
    {
        // Absent loops and loops without an applied design are skipped. The first failing record
        // throws one generic message.
        foreach (var loop in new[] { project.WaterAssembly?.Evaporator, project.WaterAssembly?.Condenser })
        {
            var d = loop?.Design; if (d is null) continue;
            // The record must be schema 1.0 and a connected arrangement equal to the loop's
            // current one. It must list each module once, with exactly the ids in MachineOrder,
            // and carry finite temperatures and positive duties, flows, densities and heat
            // capacity.
            if (d.SchemaVersion != "1.0" || d.Arrangement is not ("Series" or "Parallel") || d.Arrangement != loop!.Arrangement ||
                !Enum.IsDefined(d.Strategy) || d.Modules is null || d.Modules.Count == 0 || d.Modules.Any(m => m is null) ||
                d.Modules.Select(m => m.MachineId).Distinct().Count() != d.Modules.Count ||
                !loop.MachineOrder.ToHashSet().SetEquals(d.Modules.Select(m => m.MachineId)) || d.ModuleFingerprints is null ||
                !Finite(d.EnteringCelsius) || !Finite(d.FinalLeavingCelsius) || !Positive(d.HeatCapacityKjPerKgK) || d.Modules.Any(m => !Positive(m.AllocatedDutyKw) ||
                !Positive(m.InstalledDutyKw) || !Positive(m.FlowKgPerSecond) || !Positive(m.DensityKgPerM3) || !Finite(m.EnteringCelsius) ||
                !Finite(m.LeavingCelsius) || !Finite(m.CoolingSetpointCelsius)))
                throw new InvalidDataException("Assembly design allocation has invalid version, membership or physical values.");
        }
    }

    static void ReviewIoAndChannels(PlantCompositionProject project, Dictionary<string, SystemIntegrationProjectPackage> packages, List<AssemblyDesignFinding> findings)
    {
        // catalogs maps each module to its profile-derived points. writers holds (module, point)
        // pairs that already have a producer: graph outputs, system-side bindings, signal-link
        // targets and roles mapped as writers.
        var catalogs = new Dictionary<string, Dictionary<string, SystemPointDefinition>>(); var writers = new HashSet<(string Module, string Point)>();
        // dynamicResources maps channel text to the first module using it, ignoring case.
        // activeEndpoints keeps the valid TCP endpoints seen so far.
        var dynamicResources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var activeEndpoints = new List<(string Module, System.Net.IPAddress Address, int Port)>();
        // Every finding from these checks is ConfigurationInvalid and carries no units.
        void Add(string code, string loop, string? id, string field, string current, string expected, string reason, string fix)
            => findings.Add(new(code, AssemblyDesignSeverity.ConfigurationInvalid, loop, id, field, current, expected, "", reason, fix));
        // Tells whether a point's value depends on water-flow state, following graphs, bindings
        // and signal links backward, across modules too. The visited sets stop cycles and make
        // each point or node count once per query.
        bool ReachesMachine(string machine, string point)
        {
            var source = new HashSet<(string Machine, string Point)>(); var nodes = new HashSet<(string Machine, string Node)>();
            bool PointReachesFlow(string owner, string id)
            {
                // An already visited point or a module that was not loaded ends that branch with
                // false.
                if (!source.Add((owner, id)) || !packages.TryGetValue(owner, out var p)) return false;
                // Assembly runtime points whose ids end in Flow or FlowPercent are the flow
                // sources that end the search.
                if (id.StartsWith("assembly-runtime/points/") && (id.EndsWith("Flow") || id.EndsWith("FlowPercent"))) return true;
                // A point is followed backward through graph outputs that write it, enabled
                // system-side bindings into it, and signal links targeting it from other modules.
                return p.Integration.Graph.Nodes.Where(n => n.Kind == VisualGraphNodeKind.Output && n.SystemPointId == id).Any(n => NodeReachesFlow(owner, n.Id)) ||
                    p.EquipmentBindings.Where(b => b.Enabled && b.Direction == EquipmentBindingDirection.FromSystem && b.EquipmentPointId == id).Any(b => PointReachesFlow(owner, b.SignalId)) ||
                    project.SignalLinks.Where(l => l.TargetMachineId == owner && l.TargetInputId == id).Any(l => PointReachesFlow(l.SourceMachineId, l.SourceOutputId));
            }
            bool NodeReachesFlow(string owner, string id)
            {
                if (!nodes.Add((owner, id))) return false;
                var g = packages[owner].Integration.Graph; var n = g.Nodes.FirstOrDefault(n => n.Id == id);
                // These proof-delay and flow-select blocks count as flow-dependent only when the
                // module is in that loop's order and the loop has a service.
                if ((id == "block-water-proof-delay" || id == "block-water-flow-select") && project.WaterAssembly?.Evaporator.Service is not null && project.WaterAssembly.Evaporator.MachineOrder.Contains(owner) ||
                    (id == "condenser-block-water-proof-delay" || id == "condenser-block-water-flow-select") && project.WaterAssembly?.Condenser.Service is not null && project.WaterAssembly.Condenser.MachineOrder.Contains(owner)) return true;
                // Otherwise a system-point node continues through its point, and any node follows
                // its incoming links.
                return n is { Kind: VisualGraphNodeKind.SystemPoint, SystemPointId: not null } && PointReachesFlow(owner, n.SystemPointId) ||
                    g.Links.Where(l => l.TargetNodeId == id).Any(l => NodeReachesFlow(owner, l.SourceNodeId));
            }
            return PointReachesFlow(machine, point);
        }
        // Checks one service role. The point must exist in the module catalog, have the expected
        // type and unit, and match its direction. Commands and water requests must not depend on
        // flow, and writer roles need a free input. A missing point ends the remaining checks.
        void MapRole(string loopId, string machine, string? point, string role, bool analog, bool writer = false, bool command = false, bool feedback = false)
        {
            // A water request on the module-enable TCP signal is accepted unchecked when the
            // module has protocol enable configured.
            if (role == "Service.WaterRequestPointId" && point == ModuleEnableTcpEndpoint.Signal.Value &&
                packages.GetValueOrDefault(machine)?.PlantTopology.ProtocolEnable is not null) return;
            if (point is null || !catalogs.TryGetValue(machine, out var points) || !points.TryGetValue(point, out var p)) { Add("ServicePointMissing", loopId, machine, role, point ?? "Unmapped", "Existing scoped equipment point", "This selected service role is unresolved.", "Map the module's existing functional point; add an explicit adapter for a custom canonical signal."); return; }
            // Analog roles need a floating-point percent point, and the others need a Boolean
            // point with the boolean unit.
            if (analog ? !(p.DataType == SystemPointDataType.FloatingPoint && p.EngineeringUnit?.Id == "percent") : !(p.DataType == SystemPointDataType.Boolean && p.EngineeringUnit?.Id == "boolean")) Add("ServicePointType", loopId, machine, role, point, analog ? "Engineering 0–100%" : "Boolean", "The role has an incompatible type/unit.", "Select a correctly typed point or add an explicit scaling adapter.");
            // Direction is read from the local point id prefix: inputs cannot serve as commands,
            // and outputs cannot serve as feedback.
            if (command && (p.LocalPointId.StartsWith("DigitalInput") || p.LocalPointId.StartsWith("AnalogInput"))) Add("ServicePointDirection", loopId, machine, role, point, "Controller output", "A feedback input is selected as a command.", "Map the actual DO/AO command.");
            if (feedback && (p.LocalPointId.StartsWith("DigitalOutput") || p.LocalPointId.StartsWith("AnalogOutput"))) Add("ServicePointDirection", loopId, machine, role, point, "Feedback input", "A command output cannot serve as physical feedback.", "Map a separate feedback input.");
            // A startup request that depends on flow proof can never establish that flow, so this
            // dependency is reported.
            if ((command || role == "Service.WaterRequestPointId") && ReachesMachine(machine, point)) Add("FlowStartupDependency", loopId, machine, role, point, "Startup request independent of established flow", "The saved graph waits for flow proof before requesting/establishing flow.", "Expose an independent startup request/command; retain flow proof as a compressor permissive.");
            // If the point is an output, it is reported without being claimed. Otherwise
            // HashSet.Add claims it, and the claim fails when a producer or an earlier writer role
            // already holds it.
            if (writer && (p.LocalPointId.StartsWith("DigitalOutput") || p.LocalPointId.StartsWith("AnalogOutput") || !writers.Add((machine, point)))) Add("ServiceWriterConflict", loopId, machine, role, point, "Free module feedback/request input", "An existing producer or controller output already owns this point.", "Reuse existing module feedback with ExistingModule ownership, or select a free input.");
        }
        foreach (var (machineId, package) in packages)
        {
            var catalog = new Dictionary<string, SystemPointDefinition>(); catalogs.Add(machineId, catalog);
            // Point ids are the device stable id, "/points/" and the role. Devices lacking a
            // profile id or revision, or whose profile is unknown, add nothing, and a repeated id
            // overwrites.
            foreach (var d in package.Devices)
                if (!string.IsNullOrEmpty(d.EquipmentProfileId) && d.EquipmentProfileRevision is { } r && EquipmentProfileCatalog.Default.TryGet(new(new(d.EquipmentProfileId!), r), out var pr))
                    foreach (var role in pr.PointRoles) { var id = d.StableId + "/points/" + role.Role; catalog[id] = new(new(id), new(d.StableId), role.Role, role.DisplayName, role.Category, role.DataType, role.EngineeringUnit, role.Access, null); }
            foreach (var n in package.Integration.Graph.Nodes.Where(n => n.Kind == VisualGraphNodeKind.Output && n.SystemPointId is not null)) writers.Add((machineId, n.SystemPointId!));
            foreach (var b in package.EquipmentBindings.Where(b => b.Enabled && b.Direction == EquipmentBindingDirection.FromSystem)) writers.Add((machineId, b.EquipmentPointId));
            // Only connections used by at least one device are checked.
            foreach (var connection in package.Connections.Where(c => package.Devices.Any(d => d.ConnectionId == c.StableId)))
            {
                // TCP channels are keyed by address and port, and other channels by serial port
                // name.
                var channel = connection.ConnectionType.Contains("Tcp", StringComparison.OrdinalIgnoreCase) ? $"TCP:{connection.IpAddress}:{connection.TcpPort}" : $"RTU:{connection.SerialPortName}";
                if (connection.ConnectionType.Contains("Tcp", StringComparison.OrdinalIgnoreCase))
                {
                    // Ports must lie between 1 and 65535, and the address must parse.
                    if (!System.Net.IPAddress.TryParse(connection.IpAddress, out var address) || connection.TcpPort is < 1 or > 65535)
                        Add("ChannelEndpoint", "Assembly", machineId, "Communications", channel, "Valid IP and TCP port", "Invalid native TCP endpoint.", "Correct the saved endpoint.");
                    else
                    {
                        // Each valid endpoint is compared with every earlier one, across modules
                        // too, and is then recorded.
                        if (activeEndpoints.Any(previous => CommunicationChannelResources.Overlaps(previous.Address, previous.Port, address!, connection.TcpPort)))
                            Add("ChannelOverlap", "Assembly", machineId, "Communications", channel, "Non-overlapping TCP listeners", "This endpoint overlaps another saved listener, including wildcard bindings.", "Give the active channels distinct endpoints.");
                        activeEndpoints.Add((machineId, address!, connection.TcpPort));
                    }
                }
                // The same channel text used twice, within one module or across modules,
                // conflicts; the finding names the first user.
                if (dynamicResources.TryGetValue(channel, out var existing)) Add("ChannelResourceConflict", "Assembly", machineId, "Communications", channel, "Distinct resources per active channel", $"Also assigned to module {existing}", "Change the saved channel endpoint in this embedded module; do not renumber unrelated compressors.");
                else dynamicResources.Add(channel, machineId);
                var devices = package.Devices.Where(d => d.ConnectionId == connection.StableId).ToArray();
                var ids = devices.Select(d => d.UnitId).ToArray();
                // Every device on the channel needs a unit id from 1 to 247, with no repeats; when
                // both hold, no finding is added.
                if (!devices.Any(d => d.UnitId is not (>= 1 and <= 247)) && ids.Distinct().Count() == ids.Length) continue;
                Add("ChannelUnitIdentity", "Assembly", machineId, "Communications.UnitId", connection.DisplayName, "Unique Unit IDs 1–247 on this channel", "Unit IDs may repeat across different channels, not within one channel.", "Correct only the conflicting device address.");
            }
        }
        // Signal-link targets are registered after all modules, before any role is mapped.
        foreach (var link in project.SignalLinks) writers.Add((link.TargetMachineId, link.TargetInputId));
        foreach (var loopId in new[] { "Evaporator", "Condenser" })
        {
            // A loop without a water service has no roles to check.
            var loop = Loop(project, loopId); var service = loop.Service; if (service is null) continue;
            // PressureCalculated must come with hydraulics, and every other mode must come without
            // them.
            if ((service.FlowMode == AssemblyFlowMode.PressureCalculated) != (loop.Hydraulics is not null)) Add("ServiceFlowMode", loopId, null, "Service.FlowMode", service.FlowMode.ToString(), "One consistent prescribed or pressure flow model", "Flow mode and hydraulic solver do not agree.", "Provide the pump curve for PressureCalculated, or remove it for Prescribed.");
            if (loop.Hydraulics is { } h && (service.PumpCommandApplied?.MachineId != h.PumpMachineId || service.PumpCommandApplied?.PointId != h.PumpPointId)) Add("HydraulicPumpOwner", loopId, null, "Hydraulics.PumpPointId", h.PumpPointId, "Same applied pump command as the water service", "Two different pump commands cannot define one shared circulation model.", "Select one applied pump owner/command for both settings.");
            if (service.PumpCommandApplied is { } pump)
            {
                // The pump command is checked as analog only when its catalog point is in percent.
                // An unknown point falls to Boolean, and MapRole reports it missing.
                var def = catalogs.GetValueOrDefault(pump.MachineId)?.GetValueOrDefault(pump.PointId)?.EngineeringUnit?.Id;
                MapRole(loopId, pump.MachineId, pump.PointId, "Service.PumpCommandApplied", def is "percent", command: true);
            }
            else Add("PumpOwnerMissing", loopId, null, "Service.PumpCommandApplied", "Unmapped", "Explicit applied command owner", "A request is not an applied pump command.", "Select the actual pump controller output or modeled/local command.");
            if (service.PumpEnableRequest is { } request) MapRole(loopId, request.MachineId, request.PointId, "Service.PumpEnableRequest", false, writer: true);
            if (service.PumpRunningProof is { } running) MapRole(loopId, running.MachineId, running.PointId, "Service.PumpRunningProof", false, feedback: true);
            // Each member in the saved order needs a branch. A member without one is reported once
            // and its other checks are skipped.
            foreach (var id in loop.MachineOrder)
            {
                var path = service.Branches.FirstOrDefault(b => b.MachineId == id);
                if (path is null) { Add("ServiceBranchMissing", loopId, id, "Service.Branches", "Missing", "One path contract per member", "This module has no declared water path.", "Map its valves or explicitly select PermanentlyOpen."); continue; }
                // Members that follow the series water request skip their own request mapping.
                if (!path.FollowsSeriesWaterRequest) MapRole(loopId, id, path.WaterRequestPointId, "Service.WaterRequestPointId", false);
                // Parallel branches need a positive prescribed flow. Series loops need a positive
                // common flow, and each branch value must be unset or equal to it within Near's
                // 1e-6 floor.
                if (service.FlowMode == AssemblyFlowMode.Prescribed && (loop.Arrangement == "Parallel" ? !Positive(path.PrescribedFlowKgPerSecond) : (!Positive(loop.CommonFlowKgPerSecond) || path.PrescribedFlowKgPerSecond != null && !Near(path.PrescribedFlowKgPerSecond.Value, loop.CommonFlowKgPerSecond.Value, 1e-9)))) Add("PrescribedFlowMissing", loopId, id, "Service.Branches.PrescribedFlowKgPerSecond", N(path.PrescribedFlowKgPerSecond), "Positive branch flow for Parallel or one common Series flow", "The runtime circulation contract has no consistent prescribed flow.", "Apply the selected branch/common flow or choose a complete pressure model.");
                if (path.PathKind == AssemblyWaterPathKind.Unspecified || (path.PathKind == AssemblyWaterPathKind.IsolationValves && path.Valves.Count == 0)) Add("ServicePathMissing", loopId, id, "Service.PathKind", path.PathKind.ToString(), "Declared path and required valves", "A usable water path has not been specified.", "Select actual isolation valves or explicitly declare a permanently open segment.");
                // In series with isolation valves, an idle module needs its own path-open request.
                if (loop.Arrangement == "Series" && path.PathKind == AssemblyWaterPathKind.IsolationValves && path.WaterPathOpenRequestPointId is null)
                    Add("SeriesPathRequest", loopId, id, "Service.WaterPathOpenRequestPointId", "Unmapped", "Separate water-path request", "An idle module must pass water without enabling its compressors.", "Expose a separate path-open input accepted by the module controller.");
                if (path.WaterPathOpenRequestPointId is not null) MapRole(loopId, id, path.WaterPathOpenRequestPointId, "Service.WaterPathOpenRequestPointId", false, writer: true);
                foreach (var valve in path.Valves)
                {
                    MapRole(loopId, id, valve.CommandPointId, "Valve." + valve.Id + ".Command", valve.CommandKind == AssemblyValveCommandKind.AnalogPercent, command: true);
                    if (valve.OpenProofPointId is null && valve.PositionFeedbackPointId is null) Add("ValveFeedbackMissing", loopId, id, "Valve." + valve.Id, "No feedback", "Position/open confirmation", "Open command is not proof.", "Map actual or modeled feedback; never reuse module enable as valve proof.");
                    if (valve.OpenProofPointId is not null) MapRole(loopId, id, valve.OpenProofPointId, "Valve." + valve.Id + ".OpenProof", false, writer: valve.FeedbackOwner == AssemblyValveFeedbackOwner.AssemblyModel, feedback: true);
                    if (valve.PositionFeedbackPointId is not null) MapRole(loopId, id, valve.PositionFeedbackPointId, "Valve." + valve.Id + ".Position", true, writer: valve.FeedbackOwner == AssemblyValveFeedbackOwner.AssemblyModel, feedback: true);
                    // ExistingModule feedback must already have a producer in writers, and
                    // SuppliedFeedback must not. AssemblyModel feedback was claimed as a writer
                    // just above and is not tested here.
                    foreach (var feedbackId in new[] { valve.OpenProofPointId, valve.PositionFeedbackPointId }.OfType<string>())
                        if (valve.FeedbackOwner == AssemblyValveFeedbackOwner.ExistingModule && !writers.Contains((id, feedbackId)) ||
                            valve.FeedbackOwner == AssemblyValveFeedbackOwner.SuppliedFeedback && writers.Contains((id, feedbackId)))
                            Add("ValveFeedbackOwner", loopId, id, "Valve." + valve.Id + ".FeedbackOwner", valve.FeedbackOwner.ToString(), "Owner matching the existing producer or free supplied input", "Feedback ownership does not match the saved graph/bindings/links.", "Select ExistingModule for an existing producer, or SuppliedFeedback for an external test input.");
                    // Pressure-calculated flow needs a valve position unless the assembly models
                    // the valve.
                    if (service.FlowMode == AssemblyFlowMode.PressureCalculated && valve.FeedbackOwner != AssemblyValveFeedbackOwner.AssemblyModel && valve.PositionFeedbackPointId is null)
                        Add("ValveHydraulicPosition", loopId, id, "Valve." + valve.Id + ".Position", "Only open-limit proof", "Measured or modeled valve position", "A Boolean limit does not define partial hydraulic opening.", "Map actual valve position or select an explicitly modeled valve.");
                    // Open proof may not reuse the module's water request or enable request point.
                    if (valve.OpenProofPointId is not null && (valve.OpenProofPointId == path.WaterRequestPointId || project.ModuleControls?.Modules.Any(m => m.MachineId == id && m.EnableRequestPointId == valve.OpenProofPointId) == true))
                        Add("ValveEnableAlias", loopId, id, "Valve." + valve.Id + ".OpenProof", valve.OpenProofPointId, "Separate physical feedback", "Water/module enable cannot prove a valve is open.", "Use a separate valve feedback point.");
                }
            }
        }
    }
}
