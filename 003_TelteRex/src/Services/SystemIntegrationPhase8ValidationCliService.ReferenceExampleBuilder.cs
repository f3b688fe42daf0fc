/*
 * Builds a reference chiller-plant example project and its commissioning test plan, and provides
 * helpers that step the runtime and walk logic and visual trees. BuildReferenceExample applies the
 * topology, syncs system signals, composes and compiles a graph, then saves and reloads the
 * project package. It then derives a test plan from the default plan, adds criteria that depend on
 * the condenser type, saves the plan and validates it against the applied topology. A failed
 * topology throws, while compile, save and load failures only flow into the returned flags and
 * diagnostics text. The AdvanceCycles overloads and the tree walkers are independent utilities
 * that share no state with the builder.
 */
using TelteRex.Models;
using TelteRex.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Reads everything it needs from the by-ref context (environment, composer, program service,
    /// reference package, output directory, plan service). includeSecondIo only reaches
    /// CreateExamplePackage.
    /// </summary>
    private static ReferenceExampleResult BuildReferenceExample(
        string name,
        string fileStem,
        ProjectPlantTopologyDefinition topology,
        PlantTestCondenserType condenserType,
        double capacityKw,
        double evaporatorFlow,
        string flowPoint,
        string levelPoint,
        string readyPoint,
        bool includeSecondIo,
        ref ExampleContext context)
    {
        PlantIntegrationTopologyService topologyService = new();
        PlantTopologyValidationResult topologyResult = topologyService.Apply(topology);
        if (!topologyResult.Succeeded)
        {
            // The message joins every topology diagnostic as "code: message" separated by "; ", so
            // no project or plan file is written for a rejected topology.
            throw new InvalidOperationException(string.Join("; ",
                topologyResult.Diagnostics.Select(item => item.Code + ": " + item.Message)));
        }

        // Replaces the caller's topology with the service's applied copy. Signal sync,
        // composition, packaging, plan criteria and the returned result all use this applied
        // version.
        topology = topologyService.Current;
        context.environment.SynchronizeSystemSignals(topology);
        VisualIntegrationGraphDocument graph = context.composer.Compose(topology);
        ReusableGraphCompileResult compile =
            context.environment.ReusableCompiler.Compile(graph);
        SystemIntegrationProjectPackage package = CreateExamplePackage(
            context.referencePackage,
            topology,
            graph,
            context.programService,
            name,
            fileStem,
            includeSecondIo);
        string projectPath = Path.Combine(context.outputDirectory, fileStem + ".quavodor");
        // Clears any project left at the same path by an earlier run before a new one is saved and
        // reloaded.
        DeleteGeneratedProject(projectPath);
        // When compilation fails, saving is skipped and a failed result is made instead, with each
        // compile diagnostic re-raised at Error severity. Those diagnostics therefore appear under
        // both compile and save in the final text.
        ProjectPackageOperationResult save = compile.Succeeded
            ? context.environment.Packages.Save(projectPath, package)
            : new ProjectPackageOperationResult(
                false,
                "compile failed",
                compile.Diagnostics
                    .Select(item => new ProjectPackageDiagnostic(
                        ProjectDiagnosticSeverity.Error,
                        item.Code,
                        item.Message))
                    .ToArray());
        // Loading only follows a successful save; otherwise a failed load carries the save
        // diagnostics. load.Succeeded therefore reports compile, save and reload success together.
        ProjectPackageLoadResult load = save.Succeeded
            ? context.environment.Packages.Load(projectPath)
            : new ProjectPackageLoadResult(false, null, save.Diagnostics, projectPath);

        PlantTestPlan plan = PlantTestPlanService.CreateDefaultPlan();
        // The plan id is the lowercased stem with underscores turned into hyphens, e.g. "Plant_A"
        // becomes "plant-a".
        plan.Id = fileStem.ToLowerInvariant().Replace('_', '-');
        plan.Name = name + " commissioning test";
        plan.Description = "Reference sequence: safe startup, proof, low-load ramp, design-load hold, unload, shutdown, criteria evaluation, and evidence report.";
        plan.CondenserType = condenserType;
        plan.Design.FullLoadCapacityKw = capacityKw;
        plan.Design.EvaporatorFlowKgPerSecond = evaporatorFlow;
        plan.Design.EvaporatorLeavingCelsius = 6.67;
        // The entering temperature comes from Q = m·cp·ΔT. For example, 1000 kW at 40 kg/s with cp
        // 4.186 gives ΔT ≈ 5.97, so entering ≈ 12.64 °C. With a zero flow or heat capacity, the
        // double division yields infinity rather than throwing.
        plan.Design.EvaporatorEnteringCelsius = plan.Design.EvaporatorLeavingCelsius +
            capacityKw / (evaporatorFlow * plan.Fluid.HeatCapacityKjPerKgK);
        plan.PointMappings.EvaporatorFlowPercent = flowPoint;
        plan.PointMappings.RefrigerantLevelPercent = levelPoint;
        plan.PointMappings.ChillerReady = readyPoint;
        foreach (PlantTestCriterionDefinition criterion in
            plan.AcceptanceCriteria.Where(item =>
                item.Kind == PlantTestCriterionKind.CondenserDeltaWithinBand))
        {
            // Condenser-delta criteria are switched on for water-cooled plants and explicitly
            // switched off for any other condenser type.
            criterion.Enabled = condenserType == PlantTestCondenserType.WaterCooled;
        }

        if (condenserType == PlantTestCondenserType.AirCooled)
        {
            // Air-cooled plants have no condenser water points, so those mappings are blanked.
            plan.PointMappings.CondenserEnteringTemperature = string.Empty;
            plan.PointMappings.CondenserLeavingTemperature = string.Empty;
            plan.PointMappings.CondenserFlowPercent = string.Empty;
        }

        foreach (PlantTestCriterionDefinition criterion in
            plan.AcceptanceCriteria.Where(item =>
                item.Kind == PlantTestCriterionKind.RefrigerantLevelWithinBand))
        {
            // Refrigerant-level criteria run only when a non-blank level point was supplied.
            criterion.Enabled = !string.IsNullOrWhiteSpace(levelPoint);
        }
        // Everything added below (water proofs, condenser and flash-tank level bands, cooling
        // tower checks) applies only to water-cooled plants.
        if (condenserType == PlantTestCondenserType.WaterCooled)
        {
            // A null water-system list counts as empty. Systems without a confirmation, or whose
            // mode is exactly "Disabled" (ordinal, case-sensitive), get no criterion.
            foreach (ProjectWaterSystemDefinition water in
                (topology.WaterSystems ?? []).Where(item =>
                    item.Confirmation is not null &&
                    !string.Equals(
                        item.Confirmation.Mode,
                        "Disabled",
                        StringComparison.Ordinal)))
            {
                string waterObject = PlantWaterSystemIds.ObjectToken(water.Id);
                plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition
                {
                    Id = waterObject + "-water-proven",
                    Name = water.Id + " water system remains proven under load",
                    Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
                    SignalId = PlantSystemSignalIds.WaterProven(water.Id).Value,
                    Minimum = 1.0,
                    Maximum = 1.0,
                    RequireGoodQuality = true,
                    RequiredPassPercent = 100.0,
                    SettlingSeconds = Math.Max(
                        10.0,
                        water.Confirmation!.ProofDelaySeconds + 5.0),
                    MinimumLoadPercent = 20.0,
                    PhaseIds = ["medium-load", "design-load"]
                });
            }
            foreach (ProjectRefrigerantCircuitDefinition circuit in
                topology.Circuits)
            {
                foreach (ProjectCondenserLevelSettings condenser in
                    circuit.CondenserLevels.Where(item => item.Enabled))
                {
                    // The id puts the side straight after the circuit number, e.g. circuit 1 side
                    // "A" gives "condenser-1a-level-band". The band comes from the condenser's own
                    // min/max settings.
                    plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition
                    {
                        Id = $"condenser-{circuit.Number}" +
                             $"{condenser.Side.ToLowerInvariant()}-level-band",
                        Name = $"Circuit {circuit.Number} condenser " +
                               $"{condenser.Side} level remains in " +
                               "configured band",
                        Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
                        SignalId = PlantSystemSignalIds.CondenserLevel(
                            circuit.Number,
                            condenser.Side).Value,
                        Minimum = condenser.MinimumLevelPercent,
                        Maximum = condenser.MaximumLevelPercent,
                        RequireGoodQuality = true,
                        RequiredPassPercent = 95.0,
                        SettlingSeconds = 180.0,
                        MinimumLoadPercent = 20.0,
                        PhaseIds = ["medium-load", "design-load"]
                    });
                }

                // Only economizers whose type is exactly "FlashTank" get a level band; circuit 2
                // slot "B" gives "fte-2b-level-band".
                foreach (ProjectEconomizerDefinition economizer in
                    circuit.Economizers.Where(item => item.Type == "FlashTank"))
                {
                    plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition
                    {
                        Id = $"fte-{circuit.Number}" +
                             $"{economizer.Slot.ToLowerInvariant()}-level-band",
                        Name = $"FTE {circuit.Number}{economizer.Slot} level " +
                               "remains in configured band",
                        Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
                        SignalId = PlantSystemSignalIds.EconomizerLevel(
                            circuit.Number,
                            economizer.Slot).Value,
                        Minimum = economizer.FlashTank.MinimumLevelPercent,
                        Maximum = economizer.FlashTank.MaximumLevelPercent,
                        RequireGoodQuality = true,
                        RequiredPassPercent = 95.0,
                        SettlingSeconds = 180.0,
                        MinimumLoadPercent = 20.0,
                        PhaseIds = ["medium-load", "design-load"]
                    });
                }
            }

            // Only enabled towers count, and a null list counts as empty. The array feeds both the
            // per-tower criteria and the aggregate condenser-water bands below.
            ProjectCoolingTowerDefinition[] towers =
                (topology.CoolingTowers ??
                    new List<ProjectCoolingTowerDefinition>())
                .Where(item => item.Enabled)
                .ToArray();
            foreach (ProjectCoolingTowerDefinition tower in towers)
            {
                // Run proof must hold at exactly 1 for the whole window. Settling is four times
                // the response time with a 10 s floor: 2 s gives 10 s, 5 s gives 20 s.
                plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition
                {
                    Id = $"cooling-tower-{tower.Number}-run-proof",
                    Name = $"Cooling tower {tower.Number} remains proven while rejecting heat",
                    Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
                    SignalId = PlantSystemSignalIds.CoolingTowerRunProof(tower.Number).Value,
                    Minimum = 1.0,
                    Maximum = 1.0,
                    RequireGoodQuality = true,
                    RequiredPassPercent = 100.0,
                    SettlingSeconds = Math.Max(
                        10.0,
                        tower.ResponseSeconds * 4.0),
                    MinimumLoadPercent = 20.0,
                    PhaseIds = ["medium-load", "design-load"]
                });
                // Settling is four times the temperature response with a 60 s floor: 10 s gives 60
                // s, 30 s gives 120 s.
                plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition
                {
                    Id = $"cooling-tower-{tower.Number}-supply-temperature-band",
                    Name = $"Cooling tower {tower.Number} supply temperature " +
                           "follows its configured bounds",
                    Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
                    SignalId = PlantSystemSignalIds.CoolingTowerSupplyTemperature(
                        tower.Number).Value,
                    Minimum = tower.MinimumSupplyTemperatureCelsius,
                    Maximum = tower.MaximumSupplyTemperatureCelsius,
                    RequireGoodQuality = true,
                    RequiredPassPercent = 95.0,
                    SettlingSeconds = Math.Max(60.0,
                        tower.TemperatureResponseSeconds * 4.0),
                    MinimumLoadPercent = 20.0,
                    PhaseIds = ["medium-load", "design-load"]
                });
            }
            // Guards the Min/Max calls, which would throw on an empty sequence when no enabled
            // tower exists.
            if (towers.Length != 0)
            {
                // The aggregate band spans the widest range across towers: towers at 18–32 °C and
                // 20–35 °C give 18–35 °C.
                double minimumTowerSupply = towers.Min(item =>
                    item.MinimumSupplyTemperatureCelsius);
                double maximumTowerSupply = towers.Max(item =>
                    item.MaximumSupplyTemperatureCelsius);
                plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition
                {
                    Id = "condenser-water-entering-temperature-band",
                    Name = "Condenser entering-water temperature remains within " +
                           "tower supply limits",
                    Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
                    SignalId = PlantSystemSignalIds.WaterEnteringTemperature(
                        "Condenser").Value,
                    Minimum = minimumTowerSupply,
                    Maximum = maximumTowerSupply,
                    RequireGoodQuality = true,
                    RequiredPassPercent = 95.0,
                    SettlingSeconds = Math.Max(60.0,
                        towers.Max(item => item.TemperatureResponseSeconds) * 4.0),
                    MinimumLoadPercent = 20.0,
                    PhaseIds = ["medium-load", "design-load"]
                });
                // The leaving-water ceiling is the highest tower supply plus 20 °C, capped at 80
                // °C: 35 gives 55, 65 gives 80.
                plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition
                {
                    Id = "condenser-water-leaving-temperature-band",
                    Name = "Condenser leaving-water temperature remains physically " +
                           "bounded",
                    Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
                    SignalId = PlantSystemSignalIds.WaterLeavingTemperature(
                        "Condenser").Value,
                    Minimum = minimumTowerSupply,
                    Maximum = Math.Min(
                        80.0,
                        maximumTowerSupply + 20.0),
                    RequireGoodQuality = true,
                    RequiredPassPercent = 95.0,
                    SettlingSeconds = Math.Max(60.0,
                        towers.Max(item => item.TemperatureResponseSeconds) * 4.0),
                    MinimumLoadPercent = 20.0,
                    PhaseIds = ["medium-load", "design-load"]
                });
            }
        }
        string testPlanPath = Path.Combine(context.outputDirectory, fileStem + ".modbustest");
        // Removes both the plan file and any ".bak" beside it from an earlier run before saving.
        if (File.Exists(testPlanPath))
        {
            File.Delete(testPlanPath);
        }
        if (File.Exists(testPlanPath + ".bak"))
        {
            File.Delete(testPlanPath + ".bak");
        }
        // The plan is saved before validation, so a plan that fails validation is still written to
        // disk.
        context.planService.Save(testPlanPath, plan);
        // Validates against the "complete-chiller-plant" profile in preflight mode using the
        // applied topology. Only the Succeeded flag is kept; its diagnostics do not enter the
        // returned text.
        PlantTestPlanValidationResult planValidation = context.planService.Validate(
            plan,
            "complete-chiller-plant",
            null,
            topology,
            preflight: true);

        // Diagnostics are ordered compile, then save, then load. A failed compile therefore
        // repeats its entries through the synthesized save and load results.
        string diagnostics = string.Join("; ", compile.Diagnostics
            .Select(item => item.Code + ": " + item.Message)
            .Concat(save.Diagnostics.Select(item => item.Code + ": " + item.Message))
            .Concat(load.Diagnostics.Select(item => item.Code + ": " + item.Message)));
        return new ReferenceExampleResult(
            name,
            projectPath,
            testPlanPath,
            topology,
            graph,
            load.Succeeded,
            planValidation.Succeeded,
            diagnostics);
    }

    /// <summary>
    /// Each cycle runs at the current timestamp, then advances it by 100 ms, so 50 cycles simulate
    /// 5 s. The timestamp is written back through ref, and zero or negative counts do nothing.
    /// </summary>
    private static void AdvanceCycles(int cycles, ref ExampleRuntimeContext context)
    {
        for (int index = 0; index < cycles; index++)
        {
            context.environment.Runtime.ExecuteCycle(context.timestamp);
            context.timestamp = context.timestamp.AddMilliseconds(100);
        }
    }

    private static double SignalValue(SystemSignalId signalId, ref ExampleRuntimeContext context)
    {
        if (!context.environment.SystemSignals.TryGetState(signalId, out SystemSignalState state) ||
            state.Value is null)
        {
            return double.NaN;
        }
        return state.Value switch
        {
            true => 1,
            false => 0,
            _ => Convert.ToDouble(state.Value, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Same 100 ms stepping as the other overload, applied to the Phase23 scene context's
    /// environment and timestamp.
    /// </summary>
    private static void AdvanceCycles(int cycles, ref Phase23SceneContext context)
    {
        for (int index = 0; index < cycles; index++)
        {
            context.environment.Runtime.ExecuteCycle(context.timestamp);
            context.timestamp = context.timestamp.AddMilliseconds(100);
        }
    }

    /// <summary>
    /// Lazy depth-first pre-order walk: the root comes first, then each child's whole subtree in
    /// child order, using nested recursive iterators.
    /// </summary>
    internal static IEnumerable<PlantLogicViewItem> FlattenPlantLogicItems(PlantLogicViewItem root)
    {
        yield return root;
        foreach (PlantLogicViewItem child in root.Children)
        {
            foreach (PlantLogicViewItem descendant in FlattenPlantLogicItems(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Lazy depth-first walk of the visual tree that excludes the root itself. It keeps descending
    /// below a match, so nested matches are also returned, parent before child.
    /// </summary>
    internal static IEnumerable<T> FindDescendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < childCount; index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
            {
                yield return typed;
            }
            foreach (T descendant in FindDescendants<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Yields only buttons that are currently visible, but still descends into every child,
    /// including hidden buttons and non-button elements.
    /// </summary>
    internal static IEnumerable<Button> Buttons(DependencyObject parent)
    {
        int children = VisualTreeHelper.GetChildrenCount(parent);
        for (int index = 0; index < children; index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, index);
            if (child is Button button && button.IsVisible)
            {
                yield return button;
            }
            foreach (Button descendant in Buttons(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Result of BuildReferenceExample. ProjectValid is the reload outcome and TestPlanValid the
    /// preflight validation outcome; ProjectDiagnostics is the joined compile, save and load text.
    /// </summary>
    private sealed record ReferenceExampleResult(
        string Name,
        string ProjectPath,
        string TestPlanPath,
        ProjectPlantTopologyDefinition Topology,
        VisualIntegrationGraphDocument Graph,
        bool ProjectValid,
        bool TestPlanValid,
        string ProjectDiagnostics);
}
