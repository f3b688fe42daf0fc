/*
 * Computes a shared operating proposal for a connected evaporator or condenser loop and writes it
 * into the project returned by ProjectSystemDesignService.Copy. DefaultRequest seeds a request
 * from the current loop points. Propose checks membership, fluids and request values, then derives
 * each module's flow, duty and temperatures in loop order. BuildModule then regenerates each
 * member's embedded package, and the loop stores the allocation with its fingerprints. Every
 * rejected step throws InvalidDataException with a user-facing message.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public static partial class AssemblyDesignReviewService
{
    /// <summary>
    /// Runs Review without validation. Entering comes from the first point and final leaving from
    /// the last point, which in a parallel loop is the last branch rather than a mixed value. Flow
    /// is the loop's common flow, or else the first point's.
    /// </summary>
    public static AssemblyDesignRequest DefaultRequest(PlantCompositionProject project, string loopId)
    {
        // A loop absent from the results and a loop with no points give the same message.
        var loopReview = Review(project).Loops.SingleOrDefault(l => l.Loop == loopId) ?? throw new InvalidDataException("There are no applicable, complete module designs in this loop.");
        if (loopReview.Modules.Count == 0) throw new InvalidDataException("There are no applicable, complete module designs in this loop.");
        return new()
        {
            Loop = loopId,
            EnteringCelsius = loopReview.Modules[0].EnteringCelsius,
            FinalLeavingCelsius = loopReview.Modules[^1].LeavingCelsius,
            CommonFlowKgPerSecond = Loop(project, loopId).CommonFlowKgPerSecond ?? loopReview.Modules[0].FlowKgPerSecond,
            DutiesKw = loopReview.Modules.ToDictionary(m => m.MachineId, m => m.AllocatedDutyKw),
            BranchFlowsKgPerSecond = loopReview.Modules.ToDictionary(m => m.MachineId, m => m.FlowKgPerSecond)
        };
    }

    /// <summary>
    /// The proposal carries the hash of the input project, the request, the changed copy, the
    /// points as saved, the new points, a validated run of Review on the copy, and a summary text.
    /// </summary>
    public static AssemblyDesignProposal Propose(PlantCompositionProject project, AssemblyDesignRequest request, Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult> validate)
    {
        var p = ProjectSystemDesignService.Copy(project); var loop = Loop(p, request.Loop);
        if (loop.Arrangement is not ("Series" or "Parallel")) throw new InvalidDataException("Independent water keeps each module's design. Select a connected loop to calculate a shared operating proposal.");
        if (!Enum.IsDefined(request.Strategy) || !Finite(request.EnteringCelsius) ||
            !Finite(request.FinalLeavingCelsius)) throw new InvalidDataException("Select a supported calculation and finite temperatures.");
        bool condenser = request.Loop == "Condenser";
        // Packages are read directly, without Review's hash and identity checks. A repeated
        // instance id makes ToDictionary throw.
        var packages = p.Machines.ToDictionary(m => m.InstanceId, m => PlantCompositionService.ReadMachine(m.ProjectJson));
        var eligible = p.Machines.Where(m => !condenser || packages[m.InstanceId].PlantTopology.CondenserType == PlantCondenserType.WaterCooled).Select(m => m.InstanceId).ToHashSet();
        // The loop order must match the applicable members exactly, and an empty set is rejected
        // too.
        if (eligible.Count == 0 || loop.MachineOrder.Count != eligible.Count || !eligible.SetEquals(loop.MachineOrder)) throw new InvalidDataException("Select every applicable module exactly once before proposing a connected design.");
        ProjectDesignBasis first = packages[loop.MachineOrder[0]].SystemDesign?.Basis ?? throw new InvalidDataException("Module design is missing.");
        foreach (var id in loop.MachineOrder)
        {
            var b = packages[id].SystemDesign?.Basis ?? throw new InvalidDataException("Module design is missing.");
            if (!SameFluid(first, b) || !Positive(b.Fluid.HeatCapacityKjPerKgK) || !Positive(b.FluidDensityKgPerM3)) throw new InvalidDataException("Connected modules must have the same valid fluid, heat capacity and density. Correct these definitions first.");
            if (!Positive(Duty(b, condenser))) throw new InvalidDataException("Installed module duty must be positive and finite.");
            // Every member needs a positive duty entry. Under KeepFlowsAndTargets in series it
            // only weights the split of heat.
            if (!request.DutiesKw.TryGetValue(id, out var weight) || !Positive(weight)) throw new InvalidDataException("Enter a positive duty/weight for every module.");
        }
        // Entries for modules outside the loop are rejected rather than ignored.
        if (request.DutiesKw.Keys.Any(id => !eligible.Contains(id)) || request.BranchFlowsKgPerSecond.Keys.Any(id => !eligible.Contains(id))) throw new InvalidDataException("The proposed module allocation contains an unknown member.");
        double c = first.Fluid.HeatCapacityKjPerKgK;
        // thermalSign makes drop positive in normal operation. Evaporator 12 → 7 °C gives −1 × (7
        // − 12) = 5 K; condenser 30 → 35 °C gives +1 × 5 = 5 K.
        double thermalSign = condenser ? 1 : -1;
        double drop = thermalSign * (request.FinalLeavingCelsius - request.EnteringCelsius);
        // KeepDutiesAndFlows derives the leaving temperatures itself, so the entered final target
        // may have any sign.
        if (request.Strategy != AssemblyDesignStrategy.KeepDutiesAndFlows && !Positive(drop)) throw new InvalidDataException("Enter a positive cooling drop or condenser-water temperature rise.");
        double total = request.DutiesKw.Values.Sum();
        if (!Positive(total)) throw new InvalidDataException("Total allocated duty must remain positive and finite.");
        // KeepDutiesAndTargets derives the flow from total heat, for example 300 kW / (4.18 × 5) ≈
        // 14.35 kg/s. Other strategies use the requested common flow, which only a series loop
        // requires to be positive.
        double commonFlow = request.Strategy == AssemblyDesignStrategy.KeepDutiesAndTargets ? total / (c * drop) : request.CommonFlowKgPerSecond;
        if (loop.Arrangement == "Series" && !Positive(commonFlow)) throw new InvalidDataException("Enter a positive common series flow.");
        var points = new List<AssemblyDesignPoint>();
        double currentEntering = request.EnteringCelsius;
        foreach (var id in loop.MachineOrder)
        {
            var basis = packages[id].SystemDesign!.Basis;
            double duty = request.DutiesKw[id];
            // Series stages all carry the common flow. Parallel branches derive flow from duty
            // under KeepDutiesAndTargets, or else take the requested branch flow; a missing entry
            // gives 0 and is rejected.
            double flow = loop.Arrangement == "Series" ? commonFlow : request.Strategy == AssemblyDesignStrategy.KeepDutiesAndTargets ? duty / (c * drop) : request.BranchFlowsKgPerSecond.GetValueOrDefault(id);
            if (!Positive(flow)) throw new InvalidDataException("Enter a finite, positive flow for every branch.");
            // KeepFlowsAndTargets derives duty from flow and drop. In series, the loop heat is
            // split by the requested duties as weights: 10 × 4.18 × 5 = 209 kW, and weights 100
            // and 50 give about 139.3 and 69.7 kW. Other strategies keep the requested duty.
            double allocated = request.Strategy == AssemblyDesignStrategy.KeepFlowsAndTargets ? (loop.Arrangement == "Series" ? commonFlow * c * drop * duty / total : flow * c * drop) : duty;
            // Parallel branches each start at the loop entering temperature, while series stages
            // start at the previous stage's leaving temperature.
            if (loop.Arrangement == "Parallel") currentEntering = request.EnteringCelsius;
            // Example: evaporator entering 12 °C, 104.5 kW at 5 kg/s and cp 4.18 gives 12 − 104.5
            // / 20.9 = 7 °C.
            double leaving = currentEntering + thermalSign * allocated / (flow * c);
            if (!Positive(allocated) || !Finite(leaving)) throw new InvalidDataException("The selected values exceed the finite thermal calculation range.");
            var limits = FlowLimits(packages[id], request.Loop, id, flow).ToArray();
            if (limits.Any(f => f.Severity == AssemblyDesignSeverity.ConfigurationInvalid)) throw new InvalidDataException("Correct invalid manufacturer flow metadata first.");
            // A flow outside the envelope is accepted only when the request both allows it and
            // gives a non-blank reason.
            if (limits.Any(f => f.Code == "FlowEnvelope") && (!request.AllowOutsideFlowLimits || string.IsNullOrWhiteSpace(request.DeviationReason))) throw new InvalidDataException("Proposed flow violates a supplied manufacturer limit. Correct the design, or explicitly select reviewed off-design operation and enter its reason.");
            points.Add(new(id, p.Machines.Single(m => m.InstanceId == id).Name, Duty(basis, condenser), allocated, currentEntering, leaving, flow, basis.FluidDensityKgPerM3, condenser ? basis.EvaporatorLeavingCelsius ?? throw new InvalidDataException("The module cooling target is missing.") : leaving));
            currentEntering = leaving;
        }
        // Taken before any module or loop is rewritten, so it holds the operating points as saved.
        var resolved = Review(p).Loops.Single(l => l.Loop == request.Loop).Modules;
        foreach (var point in points)
        {
            var member = p.Machines.Single(m => m.InstanceId == point.MachineId);
            var original = packages[point.MachineId];
            var package = BuildModule(original, point, request);
            var blocking = ProjectSystemDesignService.CheckTopologyConsistency(package).Where(d => d.Severity == ProjectDiagnosticSeverity.Error).ToArray();
            if (blocking.Length != 0) throw new InvalidDataException(member.Name + ": " + string.Join("; ", blocking.Select(d => d.Message)));
            var validation = validate(package);
            if (!validation.Succeeded) throw new InvalidDataException(member.Name + ": " + string.Join("; ", validation.Diagnostics.Where(d => d.Severity == ProjectDiagnosticSeverity.Error).Select(d => d.Message)));
            // The module is re-serialized, and its hash is recomputed from that exact text so
            // Review's hash check accepts it; the revision counts the change.
            member.ProjectJson = JsonSerializer.Serialize(package, PlantJson);
            member.ContentSha256 = Digest(member.ProjectJson);
            member.Revision++;
        }
        if (loop.Arrangement == "Series") loop.CommonFlowKgPerSecond = commonFlow;
        // Series branches clear their own prescribed value and rely on the loop's common flow.
        // Parallel branches take their computed flow.
        if (loop.Service?.FlowMode == AssemblyFlowMode.Prescribed)
            foreach (var branch in loop.Service.Branches)
                branch.PrescribedFlowKgPerSecond = loop.Arrangement == "Series" ? null : points.Single(p => p.MachineId == branch.MachineId).FlowKgPerSecond;
        double finalLeaving = loop.Arrangement == "Series" ? points[^1].LeavingCelsius : points.Sum(p => p.FlowKgPerSecond * p.LeavingCelsius) / points.Sum(p => p.FlowKgPerSecond);
        // Fingerprints are taken after the flows and module hashes are updated, so
        // AppliedDesignChanged reflects only later edits.
        loop.Design = new()
        {
            Arrangement = loop.Arrangement, Strategy = request.Strategy, EnteringCelsius = request.EnteringCelsius,
            FinalLeavingCelsius = finalLeaving, HeatCapacityKjPerKgK = c, DeviationReason = request.DeviationReason.Trim(), AppliedUtc = DateTime.UtcNow, Modules = points,
            ModuleFingerprints = p.Machines.Where(m => eligible.Contains(m.InstanceId)).ToDictionary(m => m.InstanceId, m => m.ContentSha256),
            WaterConfigurationFingerprint = WaterFingerprint(loop)
        };
        AssemblyControlContractService.PromoteDraft(p);
        // Throws if the stored record fails its version, membership or physical checks.
        ValidateStoredDesign(p);
        string summary = "Installed module/compressor ratings and behavior assets are retained. Allocated duty and stage targets are assembly operating values. External controller setpoints must be entered separately; no controller write or capacity calibration is performed. " + (request.Strategy == AssemblyDesignStrategy.KeepDutiesAndFlows ? "The selected duties and flows produce a final temperature of " + N(finalLeaving) + " °C; the entered target " + N(request.FinalLeavingCelsius) + " °C is not held fixed." : "The entered boundary temperatures are held fixed.");
        return new(ProjectSystemDesignService.Hash(project), request, p, resolved, points, Review(p, validate), summary);
    }

    /// <summary>
    /// Serialization options for embedded module JSON. ContentSha256 hashes the resulting text, so
    /// changing these options changes every newly written hash.
    /// </summary>
    static readonly JsonSerializerOptions PlantJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    /// <summary>
    /// Rebuilds one module for its allocated point. When allocated and installed duty match, the
    /// point becomes the module's nominal water design. Otherwise the nominal design is kept, and
    /// the allocation is recorded only as a setup answer. Prior reviews, reference tests and
    /// validation are cleared, and the graph and data derived from it are regenerated.
    /// </summary>
    static SystemIntegrationProjectPackage BuildModule(SystemIntegrationProjectPackage original, AssemblyDesignPoint point, AssemblyDesignRequest request)
    {
        var basis = ProjectSystemDesignService.Copy(original.SystemDesign!.Basis);
        bool unchangedInstalled = Near(point.AllocatedDutyKw, point.InstalledDutyKw, 1e-9);
        if (unchangedInstalled)
        {
            // Only the evaporator side also updates volume flow, as mass flow over density: 14.35
            // / 998 ≈ 0.01438 m³/s.
            if (request.Loop == "Evaporator") { basis.EvaporatorEnteringCelsius = point.EnteringCelsius; basis.EvaporatorLeavingCelsius = point.LeavingCelsius; basis.EvaporatorFlowKgPerSecond = point.FlowKgPerSecond; basis.EvaporatorVolumeFlowM3PerSecond = point.FlowKgPerSecond / basis.FluidDensityKgPerM3; }
            else { basis.CondenserEnteringCelsius = point.EnteringCelsius; basis.CondenserLeavingCelsius = point.LeavingCelsius; basis.CondenserFlowKgPerSecond = point.FlowKgPerSecond; }
        }
        var setupRequest = EngineeringSetupService.CreateAnswers(original);
        setupRequest.CalibratePressures = false;
        // Automatic flow is requested only when the basis has no positive evaporator volume flow.
        setupRequest.AutomaticFlow = basis.EvaporatorVolumeFlowM3PerSecond <= 0;
        var preview = EngineeringSetupService.Preview(original, basis, setupRequest, null, null);
        // FlowEnvelope decisions are waived under the same rule as in Propose; every other
        // blocking decision stops the build.
        var blocking = preview.Decisions.Where(d => d.BlocksApply &&
            (d.Code != "FlowEnvelope" || !request.AllowOutsideFlowLimits || request.DeviationReason.Trim().Length == 0)).ToArray();
        if (blocking.Length != 0) throw new InvalidDataException(string.Join("; ", blocking.Select(b => b.Message)));
        // Equipment environment and original behavior assets are copied back from the original
        // package after the preview.
        var package = preview.Package;
        package.EquipmentEnvironment = ProjectSystemDesignService.Copy(original.EquipmentEnvironment);
        package.SystemDesign!.EngineeringSetup!.OriginalBehaviorAssets = ProjectSystemDesignService.Copy(original.SystemDesign.EngineeringSetup?.OriginalBehaviorAssets ?? []);
        package.SystemDesign.EngineeringSetup.Answers.Add(new("Assembly " + request.Loop + " operating allocation", $"{N(point.AllocatedDutyKw)} kW; {N(point.EnteringCelsius)} → {N(point.LeavingCelsius)} °C; {N(point.FlowKgPerSecond)} kg/s", unchangedInstalled ? "Water design updated at retained installed rating; behavior calibration unchanged" : "Separate part-load allocation; installed nominal design and compressor rating retained"));
        package.SystemDesign.Revision = Math.Max(package.SystemDesign.Revision, original.SystemDesign.Revision + 1);
        package.SystemDesign.Reviews.Clear(); package.ReferenceTest = null; package.ComparisonReference = null; package.Validation.Passed = false;
        package.Validation.Diagnostics = ["Assembly water design changed; prior module validation/reference results are invalidated. Review controller targets and test at the allocated operating point."];
        var services = new PlantProgramService(new SystemPointRegistry(), new ReusableBlockLibrary());
        services.Load(package.PlantProgram);
        var oldGraph = package.Integration.Graph;
        // The graph is recomposed from the new topology while keeping detached modules of the old
        // graph. Constants, output claims (ordinal-sorted, each a raw device:table:address, else a
        // system point id, else a node id), layout, the activation fingerprint and the prepared
        // snapshot are all derived from it afterwards.
        var graph = services.PreserveDetachedModules(new PlantIntegrationGraphComposer().Compose(package.PlantTopology, oldGraph), oldGraph);
        package.Integration.Graph = graph;
        package.PlantProgram = services.CreateManifest(graph, package.PlantProgram, false);
        package.Integration.Constants = graph.Nodes.Where(n => n.Kind == VisualGraphNodeKind.Constant && n.Value is not null).ToDictionary(n => n.Id, n => n.Value!.Value);
        package.Ownership.OutputClaims = graph.Nodes.Where(n => n.Kind is VisualGraphNodeKind.Output or VisualGraphNodeKind.RawRegisterOutput)
            .Select(n => n.RawBinding is { } b ? $"{b.StableDeviceId}:{b.Table}:{b.Address}" : n.SystemPointId ?? n.Id).OrderBy(s => s, StringComparer.Ordinal).ToList();
        package.VisualLayout = graph.Nodes.Select(n => new ProjectVisualLayoutEntry { NodeId = n.Id, X = n.X, Y = n.Y, IsCollapsed = n.IsCollapsed }).ToList();
        package.ActivationSafety.ExpectedGraphRevision = graph.Revision;
        package.ActivationSafety.GraphFingerprintSha256 = SystemIntegrationProjectPackageService.ComputeGraphFingerprint(graph);
        package.ActivationSafety.PreparedUtc = DateTime.UtcNow;
        package.System.ModifiedUtc = DateTime.UtcNow;
        package.PreparedSnapshot = ProjectPreparedSnapshotService.Create(package);
        // Not validated here; Propose checks topology errors and runs validate on it before
        // storing.
        return package;
    }
}
