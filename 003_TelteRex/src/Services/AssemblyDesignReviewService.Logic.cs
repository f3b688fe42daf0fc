/*
 * Checks a plant composition's embedded modules and its evaporator and condenser water loops, and
 * collects findings with one summary per evaluated loop. Review loads each module into a map keyed
 * by instance id. A module whose identity, hash, content or validation fails gets a finding
 * instead of stopping the run. For each loop in turn, every applicable module with usable design
 * numbers yields an operating point. ReviewRelations compares those points against the
 * arrangement, and loop totals are derived from them. FlowLimits turns supplied manufacturer flow
 * limits into findings, and Propose uses it too. The I/O and channel checks run last, on the
 * loaded packages only.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public static partial class AssemblyDesignReviewService
{
    /// <summary>
    /// Returns all findings plus one summary per loop that had applicable members. With validate
    /// null, only structural and physical checks run. testLeavingSetpointCelsius is only quoted in
    /// the evaporator CoolingTargets text. When WaterAssembly is null, the result holds the module
    /// findings and the missing-topology finding, with no loop summaries.
    /// </summary>
    public static AssemblyDesignReview Review(
        PlantCompositionProject project,
        Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult>? validate = null,
        double? testLeavingSetpointCelsius = null)
    {
        var findings = new List<AssemblyDesignFinding>();
        var loops = new List<AssemblyDesignLoopReview>();

        // Only modules that pass the identity, hash and read steps enter this map, and every later
        // loop and I/O check sees only these.
        var packages = new Dictionary<string, SystemIntegrationProjectPackage>();
        foreach (var member in project.Machines)
        {
            try
            {
                // A repeated instance id throws before anything else is read. The first module
                // with that id keeps its package, and each later duplicate is reported as
                // unavailable.
                if (packages.ContainsKey(member.InstanceId)) throw new InvalidDataException("Module identities must be unique.");
                // The stored hash must equal Digest of the exact embedded JSON text, uppercase hex
                // included, because the comparison is ordinal string equality.
                if (member.ContentSha256 != Digest(member.ProjectJson))
                    throw new InvalidDataException("Embedded module content does not match its saved hash.");
                var package = PlantCompositionService.ReadMachine(member.ProjectJson);
                // Family's return value is discarded. Only an exception of a caught type from it
                // affects the result, turning into a ModulePackage finding for this module.
                foreach (var compressor in package.Devices.Where(d => d.DeviceKind == "Compressor")) ModularCompressorBehaviorService.Family(compressor);
                // Topology mismatches are ReviewNeeded findings. They do not stop the package from
                // being stored on the next line.
                foreach (var diag in ProjectSystemDesignService.CheckTopologyConsistency(package))
                    Add(diag.Code, "Saved design/topology differ", "Consistent embedded design", "", diag.Message, "Review the module design and stage its calculated water settings before testing.", AssemblyDesignSeverity.ReviewNeeded, "Module", member.InstanceId, "DesignBasisSection");
                packages.Add(member.InstanceId, package);
                // Validation runs after the package is stored. A caught exception from validate
                // therefore adds a ModulePackage finding but leaves the module available to the
                // loop and I/O checks.
                if (validate is not null)
                    foreach (var diag in validate(package).Diagnostics.Where(d => d.Severity == ProjectDiagnosticSeverity.Error))
                        Add(diag.Code, "Invalid package", "Valid embedded module", "", diag.Message, "Open the affected module and correct its preparation.", AssemblyDesignSeverity.ConfigurationInvalid, "Module", member.InstanceId, "SystemSetup");
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException)
            {
                Add("ModulePackage", "Unavailable", "Valid embedded module", "", ex.Message, "Repair this embedded module; other modules are retained.", AssemblyDesignSeverity.ConfigurationInvalid, "Module", member.InstanceId, "SystemSetup");
            }
        }
        // An empty module list still continues into the water checks, which then find no
        // applicable members.
        if (project.Machines.Count == 0) Add("NoModules", "0", "At least one module", "", "There is no design to review.", "Add a prepared system project.", field: "Modules");

        // Without water arrangements no loop can be evaluated, so the run ends here. The I/O and
        // channel checks are skipped as well.
        if (project.WaterAssembly is null) { Add("WaterTopology", "Unselected", "Explicit topology", "", "Water arrangements are missing.", "Select Independent, Parallel or Series.", field: "WaterConnections"); return new(findings, loops); }
        // A water-contract problem is reported once for the whole assembly and does not stop the
        // per-loop checks below.
        try { PlantCompositionService.ReviewWaterAssembly(project); AssemblyControlContractService.ValidateDraft(project); }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException)
        { Add("WaterContract", "Incomplete", "Usable water contract", "", ex.Message, "Correct the indicated water/service field; the draft can still be reviewed.", field: "WaterConnections"); }
        // Default finding: ConfigurationInvalid, Assembly scope, no module id, and the Design
        // field.
        void Add(string code, string current, string expected, string units, string reason, string fix, AssemblyDesignSeverity sev = AssemblyDesignSeverity.ConfigurationInvalid, string loop = "Assembly", string? id = null, string field = "Design")
            => findings.Add(new(code, sev, loop, id, field, current, expected, units, reason, fix));

        // Evaporator is handled before Condenser, so loop summaries and their findings keep that
        // order.
        foreach (var loopId in new[] { "Evaporator", "Condenser" })
        {
            var condenser = loopId == "Condenser";
            var loop = Loop(project, loopId);
            // Applicable members are loaded modules, and for the condenser only water-cooled ones.
            // DistinctBy keeps the first entry when the project lists an instance id twice.
            var members = project.Machines.Where(m => packages.ContainsKey(m.InstanceId) && (!condenser || packages[m.InstanceId].PlantTopology.CondenserType == PlantCondenserType.WaterCooled)).DistinctBy(m => m.InstanceId).ToArray();
            // An evaporator loop with no applicable member adds nothing and gets no summary. For
            // the condenser, having no water-cooled member is informational, unless the loop still
            // carries an order, service, shared tower or applied design; then it is
            // ConfigurationInvalid.
            if (members.Length == 0)
            { if (condenser) Add("CondenserNotApplicable", "No water-cooled members", "Not applicable", "", "Air-cooled modules reject heat to air.", "Keep condenser water and tower assignments empty.", loop.MachineOrder.Count > 0 || loop.Service is not null || loop.SharedTower is not null || loop.Design is not null ? AssemblyDesignSeverity.ConfigurationInvalid : AssemblyDesignSeverity.Information, loopId, null, "WaterConnections.Condenser"); }
            else
            {
                // Any arrangement other than Independent counts as connected.
                var connected = loop.Arrangement != "Independent"; var requestedIds = members.Select(m => m.InstanceId).ToHashSet();
                // The count check catches repeats that SetEquals ignores. For example, order [A,
                // A, B] against members {A, B} is set-equal, but 3 ≠ 2 is still reported.
                if (connected && (loop.MachineOrder.Count != requestedIds.Count || !requestedIds.SetEquals(loop.MachineOrder))) Add("WaterMembership", string.Join(", ", loop.MachineOrder), "Every applicable module exactly once", "", "Connected flow needs a complete path/branch inventory.", "Correct water membership and order.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, null, "MachineOrder");
                if (!connected && (loop.Service is not null || loop.Hydraulics is not null || loop.SharedTower is not null || loop.Design is not null)) Add("IndependentOwnership", "Shared assignments", "Module-owned independent boundaries", "", "Independent waters cannot share a water service or operating allocation.", "Remove shared assignments from this candidate; preserve local module sequences.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, null, "WaterConnections");
                // Connected loops follow the saved order, dropping non-applicable ids and repeats.
                // Independent loops use project order. A member missing from a connected order
                // gets no point.
                string[] order = connected ? loop.MachineOrder.Where(requestedIds.Contains).Distinct().ToArray() : [.. members.Select(m => m.InstanceId)];
                var points = new List<AssemblyDesignPoint>();
                // Holds the basis of the first module that has a design; the connected fluid
                // comparison uses it as the reference.
                ProjectDesignBasis? first = null;
                foreach (var id in order)
                {
                    var package = packages[id];
                    var basis = package.SystemDesign?.Basis;
                    var water = package.PlantTopology.WaterSystems.SingleOrDefault(w => w.Id == loopId);
                    if (basis is null || water is null)
                    {
                        Add("MissingDesign", "Missing", "Design and water system", "", "The selected loop has no saved design.", "Complete the module's water design.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, id, "DesignBasisSection");
                        continue;
                    }
                    // Glycol concentration must be finite and between 0 and 70 %. This finding
                    // does not skip the module.
                    if (!Positive(basis.Fluid.HeatCapacityKjPerKgK) || !Positive(basis.FluidDensityKgPerM3) || !double.IsFinite(basis.Fluid.GlycolPercent) ||
                        basis.Fluid.GlycolPercent is < 0 or > 70 || string.IsNullOrWhiteSpace(basis.Fluid.Name))
                        Add("FluidInvalid", basis.Fluid.Name, "Known fluid, cp and density", "", "Invalid fluid definition.", "Enter finite, positive fluid properties and the actual concentration.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, id, "Basis.Fluid");
                    if (connected && first is not null && !SameFluid(first, basis))
                        Add("ConnectedFluidMismatch", $"{basis.Fluid.Name}; {N(basis.Fluid.GlycolPercent)}%; cp {N(basis.Fluid.HeatCapacityKjPerKgK)}; density {N(basis.FluidDensityKgPerM3)}", "Same fluid and properties throughout the connected loop", "kJ/(kg K), kg/m³", "Different unmodeled fluids cannot be connected.", "Correct fluid definitions or choose Independent water.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, id, "Basis.Fluid");
                    first ??= basis;
                    // Compares the heat capacity stored with the applied allocation against this
                    // module's current fluid, using a fixed absolute limit of 1e-9.
                    if (loop.Design is { } applied && Math.Abs(applied.HeatCapacityKjPerKgK - basis.Fluid.HeatCapacityKjPerKgK) > 1e-9)
                        Add("AllocatedFluidChanged", N(applied.HeatCapacityKjPerKgK), N(basis.Fluid.HeatCapacityKjPerKgK), "kJ/(kg K)", "The applied allocation uses different fluid properties.", "Recalculate the operating design with the actual common fluid.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, id, "Design.HeatCapacityKjPerKgK");
                    // Near with relative 1e-9 still admits up to 1e-6 absolute difference through
                    // its floor.
                    if (!Near(water.Confirmation.WaterHeatCapacityKjPerKgK, basis.Fluid.HeatCapacityKjPerKgK, 1e-9))
                        Add("WaterHeatCapacity", N(water.Confirmation.WaterHeatCapacityKjPerKgK), N(basis.Fluid.HeatCapacityKjPerKgK), "kJ/(kg K)", "Runtime and design fluid properties disagree.", "Stage the module design into its water settings.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, id, "WaterConfirmation.WaterHeatCapacityKjPerKgK");
                    // When the applied allocation lists this module, its entering, leaving, flow
                    // and duty replace the basis values. Otherwise the evaporator or condenser
                    // fields of the basis are used.
                    var saved = loop.Design?.Modules.SingleOrDefault(m => m.MachineId == id);
                    double? entering = saved is not null ? saved.EnteringCelsius : condenser ? basis.CondenserEnteringCelsius : basis.EvaporatorEnteringCelsius;
                    double? leaving = saved is not null ? saved.LeavingCelsius : condenser ? basis.CondenserLeavingCelsius : basis.EvaporatorLeavingCelsius;
                    double? flow = saved is not null ? saved.FlowKgPerSecond : condenser ? basis.CondenserFlowKgPerSecond : basis.EvaporatorFlowKgPerSecond;
                    double duty = saved?.AllocatedDutyKw ?? Duty(basis, condenser);
                    // The installed duty must be positive even when a saved allocation supplies
                    // the duty, because the point stores both. A module that fails here gets no
                    // point, so the series and parallel comparisons later skip over it.
                    if (!Finite(entering) || !Finite(leaving) || !Positive(flow) || !Positive(duty) || !Positive(Duty(basis, condenser)))
                    {
                        Add("DesignNumbers", $"{N(entering)} → {N(leaving)}; {N(flow)}; {N(duty)}", "Finite temperatures and positive flow/duty", "°C, kg/s, kW", "These values cannot define a thermal operating point.", "Complete/correct the selected design fields.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, id, "DesignBasisSection");
                        continue;
                    }
                    // Signed so that normal operation is positive: evaporator water cools
                    // (entering above leaving), while condenser water warms.
                    double difference = condenser ? leaving.Value - entering.Value : entering.Value - leaving.Value;
                    // flow (kg/s) × cp (kJ/(kg K)) × ΔT (K) gives kW. Example: 2 × 4.18 × (12 − 7)
                    // = 41.8 kW against a 40 kW duty. The limit is 40 × 0.03 = 1.2 kW, so the 1.8
                    // kW gap adds EnergyBalance.
                    double balance = flow.Value * basis.Fluid.HeatCapacityKjPerKgK * difference;
                    // Written as !(difference > 0) so that a NaN difference is reported as well.
                    if (!(difference > 0) || !Near(balance, duty, RelativeDutyTolerance))
                        Add("EnergyBalance", N(balance), N(duty), "kW", "Water flow and temperature difference do not match the selected duty within 3%.", "Choose which duty, flow and temperatures to hold fixed, then preview a corrected design.", AssemblyDesignSeverity.ReviewNeeded, loopId, id, "DesignBasisSection");
                    // The last argument is the cooling target. An evaporator point uses its own
                    // leaving temperature, while a condenser point takes the module's nominal
                    // evaporator leaving temperature, or NaN when that is unset.
                    points.Add(new(id, members.Single(m => m.InstanceId == id).Name, Duty(basis, condenser), duty, entering.Value, leaving.Value, flow.Value, basis.FluidDensityKgPerM3, condenser ? basis.EvaporatorLeavingCelsius ?? double.NaN : leaving.Value));
                    var proof = water.Confirmation;
                    // Every mode, digital included, needs a positive analog full scale and a
                    // minimum flow from 0 up to but below that full scale. Analog modes that pass
                    // get an informational scaling note instead.
                    if (proof.Mode is not ("DigitalSwitch" or "AnalogFlow" or "Combined") || !Positive(proof.AnalogFullScaleKgPerSecond) || !Finite(proof.MinimumFlowKgPerSecond) ||
                        proof.MinimumFlowKgPerSecond < 0 || proof.MinimumFlowKgPerSecond >= proof.AnalogFullScaleKgPerSecond)
                        Add("FlowProofConfiguration", proof.Mode, "Digital, analog or combined proof with a valid range/minimum", "", "The selected assembly cannot establish valid flow proof with these settings.", "Correct the proof mode and scaling in the module; preserve its actual I/O assignments.", AssemblyDesignSeverity.ConfigurationInvalid, loopId, id, "WaterConfirmation");
                    else if (PlantWaterConfirmationModes.HasAnalogFlow(proof.Mode))
                        Add("FlowProofScaling", N(proof.AnalogFullScaleKgPerSecond), "Operating flow " + N(flow) + "; proof minimum " + N(proof.MinimumFlowKgPerSecond), "kg/s", "Analog percent uses the saved engineering full scale; external instrumentation/controller scaling is separate.", "Review the module's flow sensor/controller range after applying a changed design. No unrelated AI channel is reassigned.", AssemblyDesignSeverity.Information, loopId, id, "WaterConfirmation.AnalogFullScaleKgPerSecond");
                    // In a series loop, limits are checked at the saved common flow when there is
                    // one, since every stage carries that flow.
                    double limitFlow = loop.Arrangement == "Series" ? loop.CommonFlowKgPerSecond ?? flow.Value : flow.Value;
                    foreach (var finding in FlowLimits(package, loopId, id, limitFlow)) findings.Add(finding);
                    // The condenser heat budget needs a positive compressor input, meaning the
                    // electrical total minus fan and other auxiliary power.
                    if (condenser && basis.TotalElectricalPowerKw - basis.FanPowerKw - basis.OtherAuxiliaryPowerKw <= 0)
                        Add("CondenserHeatInput", N(basis.TotalElectricalPowerKw), "Cooling plus compressor input heat", "kW", "The compressor electrical heat budget is missing or invalid.", "Enter compressor input separately from fan and external auxiliary power; review condenser heat rejection.", AssemblyDesignSeverity.ReviewNeeded, loopId, id, "Basis.TotalElectricalPowerKw");
                    // Every evaporator point gets this informational finding. The suggested
                    // controller value is the operating leaving temperature, which may come from
                    // the applied allocation.
                    if (!condenser)
                        Add("CoolingTargets", $"Module nominal design {N(basis.EvaporatorLeavingCelsius)}; assembly operating {N(leaving)}; test target {N(testLeavingSetpointCelsius)}; controller target unread", N(leaving), "°C", "Design, runtime/test target and external-controller setting are separate values.", "Set this module's external cooling controller to " + N(leaving) + " °C for this operating design; review the test target separately. No controller write is made.", AssemblyDesignSeverity.Information, loopId, id, "CoolingSetpoint");
                    // Reported only when an applied allocation exists and its duty differs from
                    // the installed duty.
                    if (saved is not null && !Near(duty, Duty(basis, condenser), 1e-9))
                        Add("AllocatedDuty", N(duty), "Installed duty retained: " + N(Duty(basis, condenser)), "kW", "Assembly operating allocation does not re-rate the module or compressor.", "Tune/test to the allocated duty; installed behavior and nominal design remain separately identified.", AssemblyDesignSeverity.Information, loopId, id, "Design.Modules.AllocatedDutyKw");
                }
                // The applied design is stale when the loop settings (hashed without the design)
                // differ from the saved fingerprint, or when any module with a point has a missing
                // or different content hash. Propose records both fingerprints.
                if (loop.Design is { } design && (design.WaterConfigurationFingerprint != WaterFingerprint(loop) ||
                    points.Any(p => !design.ModuleFingerprints.TryGetValue(p.MachineId, out var hash) || hash != members.Single(m => m.InstanceId == p.MachineId).ContentSha256)))
                    Add("AppliedDesignChanged", "Module or water settings changed since apply", "Current design review", "", "The saved allocation is retained, but its dependencies have changed.", "Preview/apply the allocation again or revert it; retain any deliberate off-design reason in the new proposal.", AssemblyDesignSeverity.ReviewNeeded, loopId, null, "Design");
                ReviewRelations(loopId, loop, points, findings);
                double totalDuty = points.Sum(p => p.AllocatedDutyKw);
                // Tower capacity is judged only when every applicable member produced a point, so
                // totalDuty is complete, and only when the owner package is loaded. The first
                // enabled tower with the selected number is used, and an unrated tower is skipped.
                if (condenser && connected && points.Count == members.Length && loop.SharedTower is { } shared && packages.TryGetValue(shared.OwnerMachineId, out var owner))
                {
                    var tower = owner.PlantTopology.CoolingTowers.FirstOrDefault(t => t.Enabled && t.Number == shared.TowerNumber);
                    if (tower is not null && Positive(tower.RatedHeatRejectionKw) && totalDuty > tower.RatedHeatRejectionKw)
                        Add("SharedTowerCapacity", N(tower.RatedHeatRejectionKw), N(totalDuty), "kW", "The connected condenser design duty exceeds the selected tower bank rating. The basin warms while incoming heat exceeds rejection.", "Check the bank rating in the owner module and the intended simultaneous load.", AssemblyDesignSeverity.ReviewNeeded, loopId, shared.OwnerMachineId, "RatedHeatRejectionKw");
                }
                // Series uses the common flow, else the first stage's flow, else 0. Other
                // connected arrangements use the sum of branch flows. Independent water has no
                // shared stream and gets 0.
                double totalFlow = loop.Arrangement == "Series"
                    ? loop.CommonFlowKgPerSecond ?? points.FirstOrDefault()?.FlowKgPerSecond ?? 0
                    : connected ? points.Sum(p => p.FlowKgPerSecond) : 0;
                // Series delivers the last stage's leaving water, while parallel branches mix by
                // mass flow. Example: 2 kg/s at 7 °C and 1 kg/s at 10 °C give (14 + 10) / 3 = 8
                // °C. The divisor is positive because every point passed the flow check.
                double? mixedLeaving = points.Count != 0 && connected
                    ? (loop.Arrangement == "Series" ? points[^1].LeavingCelsius : points.Sum(p => p.FlowKgPerSecond * p.LeavingCelsius) / points.Sum(p => p.FlowKgPerSecond))
                    : null;
                loops.Add(new(loopId, loop.Arrangement, totalDuty, totalFlow, mixedLeaving, points));
            }
        }
        ReviewIoAndChannels(project, packages, findings);
        return new(findings.AsReadOnly(), loops.AsReadOnly());
    }

    /// <summary>
    /// Lazy iterator, so nothing runs until the caller enumerates it. Incomplete data
    /// (ReviewNeeded) and invalid data (ConfigurationInvalid) can both be yielded, and the range
    /// test still runs after them. An out-of-range flow ends the sequence after FlowEnvelope.
    /// Propose depends on that code and on the ConfigurationInvalid severity.
    /// </summary>
    internal static IEnumerable<AssemblyDesignFinding> FlowLimits(SystemIntegrationProjectPackage p, string loop, string id, double flow)
    {
        var limits = ManufacturerWaterLimits.Read(p.SystemDesign?.EngineeringSetup, loop);
        if (!limits.Complete)
            yield return new AssemblyDesignFinding("HydraulicDataUnknown", AssemblyDesignSeverity.ReviewNeeded, loop, id, "EngineeringSetup", "Manufacturer data incomplete", "Review supplied pass count and minimum/maximum flow", "kg/s", "Hydraulic suitability requires the manufacturer's data for this heat exchanger.", "Enter the documented values for this module and water loop. Leave unknown values blank.");
        if (!limits.Valid)
            yield return new AssemblyDesignFinding("HydraulicDataInvalid", AssemblyDesignSeverity.ConfigurationInvalid, loop, id, "EngineeringSetup", "Invalid limits", "Finite ordered flow limits and positive pass count", "kg/s", "Supplied hydraulic metadata is invalid.", "Correct the entered limits.");
        // Both bounds are inclusive, so a flow exactly at the minimum or maximum passes.
        if (flow < limits.MinimumKgPerSecond || flow > limits.MaximumKgPerSecond)
        {
            yield return new AssemblyDesignFinding("FlowEnvelope", AssemblyDesignSeverity.ReviewNeeded, loop, id, "EngineeringSetup", N(flow), N(limits.MinimumKgPerSecond) + " … " + N(limits.MaximumKgPerSecond), "kg/s", "The operating flow violates a supplied manufacturer limit.", "Change duty/flow/temperature targets, or explicitly retain a reviewed off-design test with a reason. This is not hydraulic qualification.");
            yield break;
        }
        // The informational in-range note appears only when the data are both complete and valid.
        if (limits.Complete && limits.Valid)
            yield return new AssemblyDesignFinding("HydraulicDataSupplied", AssemblyDesignSeverity.Information, loop, id, "EngineeringSetup", N(flow), N(limits.MinimumKgPerSecond) + " … " + N(limits.MaximumKgPerSecond), "kg/s", $"The design flow is within the supplied range for this {limits.Passes}-pass exchanger.", "Review the manufacturer's pressure drop at the intended flow.");
    }

    /// <summary>
    /// Compares operating points in loop order, and every finding it adds is ReviewNeeded. Series
    /// points are checked against the common flow and the previous point's leaving temperature.
    /// Parallel points are checked against the first branch's entering and leaving temperatures. A
    /// module that got no point is absent, so its neighbours are compared directly.
    /// </summary>
    static void ReviewRelations(string loopId, PlantAssemblyWaterLoop loop, List<AssemblyDesignPoint> points, List<AssemblyDesignFinding> findings)
    {
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            // Captures the current point, so each finding names that module.
            void Add(string code, string field, double current, double expected, string unit, string reason, string fix)
                => findings.Add(new(code, AssemblyDesignSeverity.ReviewNeeded, loopId, p.MachineId, field, N(current), N(expected), unit, reason, fix));
            if (loop.Arrangement == "Series")
            {
                if (loop.CommonFlowKgPerSecond is { } common && !Near(p.FlowKgPerSecond, common, RelativeFlowTolerance))
                    Add("SeriesFlow", "Basis.FlowKgPerSecond", p.FlowKgPerSecond, common, "kg/s", "Every series stage carries one common flow.", "Preview common flow and stage temperature changes; review manufacturer limits.");
                // Example: a stage entering at 9.0 °C after one leaving at 8.85 °C differs by 0.15
                // K, more than 0.1, and is reported.
                if (i > 0 && Math.Abs(p.EnteringCelsius - points[i - 1].LeavingCelsius) > TemperatureToleranceCelsius)
                    Add("SeriesContinuity", "Basis.EnteringCelsius", p.EnteringCelsius, points[i - 1].LeavingCelsius, "°C", "The upstream leaving water enters this module.", "Allocate stage duties and recalculate intermediate temperatures.");
            }
            if (loop.Arrangement == "Parallel" && i > 0)
            {
                if (Math.Abs(p.EnteringCelsius - points[0].EnteringCelsius) > TemperatureToleranceCelsius)
                    Add("ParallelEntering", "Basis.EnteringCelsius", p.EnteringCelsius, points[0].EnteringCelsius, "°C", "Branches share an entering header.", "Choose one entering boundary and recompute branch operating points.");
                if (Math.Abs(p.LeavingCelsius - points[0].LeavingCelsius) > TemperatureToleranceCelsius)
                    Add("ParallelTarget", "CoolingSetpoint", p.LeavingCelsius, points[0].LeavingCelsius, "°C", "Different leaving targets mix by mass flow.", "Recommend a common leaving target and recalculate branch flow or duty.");
            }
            // Read only in Prescribed mode. A branch without an entry gives null and skips the
            // comparison below.
            double? prescribed = loop.Service?.FlowMode == AssemblyFlowMode.Prescribed
                ? loop.Service.Branches.FirstOrDefault(b => b.MachineId == p.MachineId)?.PrescribedFlowKgPerSecond
                : null;
            if (loop.Arrangement == "Parallel" && prescribed is { } branchFlow && !Near(branchFlow, p.FlowKgPerSecond, RelativeFlowTolerance))
                Add("PrescribedBranchFlow", "Service.Branches.PrescribedFlowKgPerSecond", branchFlow, p.FlowKgPerSecond, "kg/s", "Runtime prescribed flow differs from this operating design.", "Apply the selected branch flow or retain the deliberate off-design deviation.");
        }
    }

    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the UTF-8 bytes. Propose stores this after re-serializing a
    /// module, so Review's hash comparison matches.
    /// </summary>
    internal static string Digest(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
