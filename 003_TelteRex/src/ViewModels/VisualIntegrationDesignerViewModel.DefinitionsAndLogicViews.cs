/*
 * Turns the designer's editable plant configuration items into project definition objects, and
 * builds the tree of logic views that filters the visual graph. The static Create helpers copy
 * fields one-for-one into new definitions. Some fields are forced to fixed values, and point ids
 * are cleared to empty when their enabling flag is off. RebuildLogicViews reads the topology
 * service's current program and the plant program's module list, and refills LogicViewRoots. It
 * then restores the previous selection by id and redraws the graph from the draft snapshot. When
 * the graph is redrawn, ResolveVisibleNodeIds asks NodeBelongsToView which nodes match the
 * selected view. For most views it then adds every upstream node reachable through links.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Moves the first enabled valve to the front of the group so that it leads the list. For
    /// example, [off, off, on] gives index 2, and Move(2, 0) puts the enabled valve first.
    /// </summary>
    private static void PromoteFirstEnabledValve(PlantValveGroupConfigurationItem group)
    {
        // When no valve is enabled, FirstOrDefault returns the default tuple, whose index is 0.
        // That is the same value as when the first valve is already enabled, so both cases leave
        // the order untouched.
        var sourceIndex = group.Valves
            .Select((valve, index) => (valve, index))
            .FirstOrDefault(item => item.valve.Enabled)
            .index;
        if (sourceIndex > 0)
            group.Valves.Move(sourceIndex, 0);
    }

    /// <summary>
    /// Copies a stored staging-valve definition into its editor item. A null source is replaced by
    /// a newly constructed definition, so the editor takes that type's default field values instead
    /// of keeping its old ones.
    /// </summary>
    private static void LoadCompressorStagingValveEditor(PlantCompressorStagingValveConfigurationItem target,
                                                         ProjectCompressorStagingValveDefinition? source)
    {
        source ??= new ProjectCompressorStagingValveDefinition();
        target.CommandPointId = source.CommandPointId;
        target.ResponseSeconds = source.ResponseSeconds;
        target.ValveCapacityCoefficient = source.ValveCapacityCoefficient;
        target.MaximumReliefPercent = source.MaximumReliefPercent;
        target.Enabled = source.Enabled;
    }

    /// <summary>
    /// Builds a compressor-owned heat-exchanger economizer definition.
    /// UseCompressorDischargeMeasurements is always true and PublishSuperheatOutput is always
    /// false. SuperheatOutputPointId is still copied, so an entered id is kept even though it is
    /// not published.
    /// </summary>
    private static ProjectCompressorHeatExchangerEconomizerDefinition CreateCompressorHeatExchangerDefinition(PlantCompressorHeatExchangerConfigurationItem source)
        => new()
        {
            HasSolenoidValve = source.HasSolenoidValve,
            Settings = new ProjectHeatExchangerEconomizerSettings
            {
                UseCompressorDischargeMeasurements = true,
                StepperCommandPointId = source.StepperCommandPointId,
                SolenoidCommandPointId = source.SolenoidCommandPointId,
                PublishPressureOutput = source.PublishPressureOutput,
                PressureOutputPointId = source.PressureOutputPointId,
                PublishTemperatureOutput = source.PublishTemperatureOutput,
                TemperatureOutputPointId = source.TemperatureOutputPointId,
                PublishSuperheatOutput = false,
                SuperheatOutputPointId = source.SuperheatOutputPointId,
                DesignMassFlowKgPerSecond = source.DesignMassFlowKgPerSecond,
                BaseInterstagePressurePsig = source.BaseInterstagePressurePsig,
                MassFlowPressureGainPsig = source.MassFlowPressureGainPsig,
                ValvePressureReliefPsig = source.ValvePressureReliefPsig,
                BaseSuperheatKelvin = source.BaseSuperheatKelvin,
                MassFlowSuperheatGainKelvin = source.MassFlowSuperheatGainKelvin,
                ValveCoolingGainKelvin = source.ValveCoolingGainKelvin,
                SuperheatSetpointKelvin = source.SuperheatSetpointKelvin,
                StepperResponseSeconds = source.StepperResponseSeconds,
                CapacityGainAtFullOpenPercent = source.CapacityGainAtFullOpenPercent,
                PressureFullScalePsig = source.PressureFullScalePsig,
                SuperheatFullScaleKelvin = source.SuperheatFullScaleKelvin
            }
        };

    /// <summary>
    /// Each optional point id is written only while its flag is set; otherwise it becomes
    /// string.Empty. An id left in the editor after the option was turned off therefore does not
    /// reach the definition. The modulating valve group is converted through
    /// CreateValveGroupDefinition.
    /// </summary>
    private static ProjectCompressorInterstageConnectionDefinition CreateCompressorInterstageDefinition(PlantCompressorInterstageConfigurationItem source)
        => new()
        {
            Source = source.Source,
            HasSolenoidValve = source.HasSolenoidValve,
            SolenoidCommandPointId = source.HasSolenoidValve ? source.SolenoidCommandPointId : string.Empty,
            ModulatingValveGroup = CreateValveGroupDefinition(source.ModulatingValveGroup),
            UseTemperatureSource = source.UseTemperatureSource,
            TemperatureSourcePointId = source.UseTemperatureSource ? source.TemperatureSourcePointId : string.Empty,
            UsePressureSource = source.UsePressureSource,
            PressureSourcePointId = source.UsePressureSource ? source.PressureSourcePointId : string.Empty,
            SuperheatSetpointKelvin = source.SuperheatSetpointKelvin,
            DesignInjectionMassFlowKgPerSecond = source.DesignInjectionMassFlowKgPerSecond,
            CapacityGainAtDesignFlowPercent = source.CapacityGainAtDesignFlowPercent
        };

    /// <summary>
    /// CommandPointId is emptied when the staging valve is disabled. The timing, coefficient and
    /// relief values are copied either way, so re-enabling the valve restores them.
    /// </summary>
    private static ProjectCompressorStagingValveDefinition CreateCompressorStagingValveDefinition(PlantCompressorStagingValveConfigurationItem source)
        => new()
        {
            Enabled = source.Enabled,
            CommandPointId = source.Enabled ? source.CommandPointId : string.Empty,
            ResponseSeconds = source.ResponseSeconds,
            ValveCapacityCoefficient = source.ValveCapacityCoefficient,
            MaximumReliefPercent = source.MaximumReliefPercent
        };

    /// <summary>
    /// Builds both the FlashTank and the HeatExchanger settings for every economizer whatever its
    /// Type, while ControlStrategy is derived from Type by the topology service. HasSolenoidValve
    /// and the flash solenoid point id take effect only for the exact string "HeatExchanger".
    /// </summary>
    private static ProjectEconomizerDefinition CreateEconomizerDefinition(PlantEconomizerConfigurationItem source)
        => new()
        {
            Slot = source.Slot,
            Type = source.Type,
            ControlStrategy = PlantIntegrationTopologyService.StrategyFor(source.Type),
            HasSolenoidValve = source.Type == "HeatExchanger" && source.HasSolenoidValve,
            FlashTank = new ProjectFlashTankEconomizerSettings
            {
                VesselModelMode = source.FlashVesselModelMode,
                EffectiveLiquidMassSpanKg = source.FlashEffectiveLiquidMassSpanKg,
                ValveCommandPointId = source.EvaporatorFeedValveGroup.Valves.FirstOrDefault(item => item.Enabled)?.CommandPointId ?? source.FlashValveCommandPointId,
                // Normal condenser outlet EXVs are circuit topology, not an economizer-owned liquid-line feed.
                // Keep a non-routing legacy group object only for old document/schema compatibility; it has zero valves.
                InletValveGroup = new ProjectValveActuatorGroupDefinition
                {
                    Id = $"fte-{source.CircuitNumber}{source.Slot.ToLowerInvariant()}-legacy-inlet",
                    DisplayName = "Migrated circuit-owned condenser outlet EXVs"
                },
                EvaporatorFeedValveGroup = CreateValveGroupDefinition(source.EvaporatorFeedValveGroup),
                SolenoidCommandPointId = source.Type == "HeatExchanger" ? source.FlashSolenoidCommandPointId : string.Empty,
                PublishLevelOutput = true,
                LevelOutputPointId = source.FlashLevelOutputPointId,
                PublishPressureOutput = source.SupportsPressureTemperatureOutputs && source.PublishFlashPressureOutput,
                PressureOutputPointId = source.SupportsPressureTemperatureOutputs && source.PublishFlashPressureOutput ? source.FlashPressureOutputPointId : string.Empty,
                PublishTemperatureOutput = source.SupportsPressureTemperatureOutputs && source.PublishFlashTemperatureOutput,
                TemperatureOutputPointId = source.SupportsPressureTemperatureOutputs && source.PublishFlashTemperatureOutput ? source.FlashTemperatureOutputPointId : string.Empty,
                DesignMassFlowKgPerSecond = source.FlashDesignMassFlowKgPerSecond,
                NominalLevelPercent = source.FlashNominalLevelPercent,
                MassFlowGainPercent = source.FlashMassFlowGainPercent,
                ValveGainPercent = source.FlashValveGainPercent,
                MinimumLevelPercent = source.FlashMinimumLevelPercent,
                MaximumLevelPercent = source.FlashMaximumLevelPercent,
                LevelResponseSeconds = source.FlashResponseSeconds,
                BasePressurePsig = source.FlashBasePressurePsig,
                MassFlowPressureGainPsig = source.FlashMassFlowPressureGainPsig,
                ValvePressureReliefPsig = source.FlashValvePressureReliefPsig,
                PressureFullScalePsig = source.FlashPressureFullScalePsig
            },
            HeatExchanger = new ProjectHeatExchangerEconomizerSettings
            {
                StepperCommandPointId = source.StepperCommandPointId,
                SolenoidCommandPointId = source.SolenoidCommandPointId,
                PublishPressureOutput = source.PublishPressureOutput,
                PressureOutputPointId = source.PressureOutputPointId,
                PublishTemperatureOutput = source.PublishTemperatureOutput,
                TemperatureOutputPointId = source.TemperatureOutputPointId,
                PublishSuperheatOutput = false,
                SuperheatOutputPointId = source.SuperheatOutputPointId,
                DesignMassFlowKgPerSecond = source.HeatDesignMassFlowKgPerSecond,
                BaseInterstagePressurePsig = source.BaseInterstagePressurePsig,
                MassFlowPressureGainPsig = source.MassFlowPressureGainPsig,
                ValvePressureReliefPsig = source.ValvePressureReliefPsig,
                BaseSuperheatKelvin = source.BaseSuperheatKelvin,
                MassFlowSuperheatGainKelvin = source.MassFlowSuperheatGainKelvin,
                ValveCoolingGainKelvin = source.ValveCoolingGainKelvin,
                SuperheatSetpointKelvin = source.SuperheatSetpointKelvin,
                StepperResponseSeconds = source.StepperResponseSeconds,
                CapacityGainAtFullOpenPercent = source.CapacityGainAtFullOpenPercent,
                PressureFullScalePsig = source.PressureFullScalePsig,
                SuperheatFullScaleKelvin = source.SuperheatFullScaleKelvin
            }
        };

    /// <summary>
    /// Copies condenser level settings field by field. Only the downstream valve group is
    /// transformed, through the shared valve-group converter.
    /// </summary>
    private static ProjectCondenserLevelSettings CreateCondenserLevelDefinition(PlantCondenserLevelConfigurationItem source)
        => new()
        {
            Side = source.Side,
            Enabled = source.Enabled,
            MonitoringLocation = source.MonitoringLocation,
            VesselModelMode = source.VesselModelMode,
            EffectiveLiquidMassSpanKg = source.EffectiveLiquidMassSpanKg,
            DownstreamValveGroup = CreateValveGroupDefinition(source.DownstreamValveGroup),
            PublishLevelOutput = source.PublishLevelOutput,
            LevelOutputPointId = source.LevelOutputPointId,
            DesignMassFlowKgPerSecond = source.DesignMassFlowKgPerSecond,
            NominalLevelPercent = source.NominalLevelPercent,
            InletMassFlowGainPercent = source.InletMassFlowGainPercent,
            OutletMassFlowGainPercent = source.OutletMassFlowGainPercent,
            MinimumLevelPercent = source.MinimumLevelPercent,
            MaximumLevelPercent = source.MaximumLevelPercent,
            LevelResponseSeconds = source.LevelResponseSeconds
        };

    /// <summary>
    /// Produces a new list with one new EXV definition per editor valve, in the same order.
    /// Disabled valves are included with Enabled copied as false rather than being filtered out.
    /// </summary>
    private static ProjectValveActuatorGroupDefinition CreateValveGroupDefinition(PlantValveGroupConfigurationItem source)
        => new()
        {
            Id = source.Id,
            DisplayName = source.DisplayName,
            Valves = source.Valves.Select(item => new ProjectPhysicalExvDefinition
            {
                Id = item.Id,
                DisplayName = item.DisplayName,
                Enabled = item.Enabled,
                CommandPointId = item.CommandPointId,
                PositionFeedbackPointId = item.PositionFeedbackPointId,
                RouteDestination = item.RouteDestination,
                CapacityWeight = item.CapacityWeight,
                ResponseSeconds = item.ResponseSeconds,
                MinimumPositionPercent = item.MinimumPositionPercent,
                MaximumPositionPercent = item.MaximumPositionPercent,
                FailPositionPercent = item.FailPositionPercent,
                PointConfigFunction = item.PointConfigFunction,
                Provenance = item.Provenance,
                EquipmentDeviceId = item.EquipmentDeviceId
            }).ToList()
        };

    /// <summary>
    /// Recreates the whole logic-view tree, so any item object held from before becomes detached.
    /// Selection is therefore restored by id rather than by reference.
    /// </summary>
    private void RebuildLogicViews()
    {
        // The id is read before LogicViewRoots is cleared. The tree is empty from the Clear
        // onwards until it is rebuilt.
        var preferredId = SelectedLogicView?.Id ?? "plant-overview";
        var program = _topologyService.Current;
        // Module definitions are indexed by InstanceId with ordinal comparison. ToDictionary
        // throws if two modules share an InstanceId. Without a plant program, the empty map makes
        // every view fall back to the Wizard case.
        var modules = _plantProgram?.Current.Modules.ToDictionary(item => item.InstanceId, StringComparer.Ordinal) ?? new Dictionary<string, ProjectPlantModuleDefinition>(StringComparer.Ordinal);
        static string Local(string value) => IntegrationDisplayText.Localize(value);
        // A view whose id has no matching module is labelled "Wizard" with the final flag false.
        // Otherwise the module's ManagementMode chooses the description suffix, and the flag is
        // true for every mode except "Legacy".
        PlantLogicViewItem ModuleView(string id, string name, string description)
        {
            if (!modules.TryGetValue(id, out var module))
                return new PlantLogicViewItem(id, name, description, "Wizard", false);
            var mode = module.ManagementMode;
            var suffix = mode == "Detached" ? " This module is detached and preserved by Configure Plant." : mode == "Legacy" ? " This module is a legacy compatibility wrapper." : " This module is wizard managed.";
            return new PlantLogicViewItem(id, name, description + suffix, mode, mode != "Legacy");
        }
        LogicViewRoots.Clear();
        // Root order here is the order shown: overview, water, aggregate confirmations, circuits,
        // then protocol adapters.
        LogicViewRoots.Add(new PlantLogicViewItem("plant-overview", Local("Plant Overview"), Local("Complete compiled plant program."), "Wizard", false));
        var water = new PlantLogicViewItem("water-system", Local("Water System"), Local("Water-loop response and confirmation logic."), "Wizard", false);
        water.Children.Add(ModuleView("water-loop", Local("Water Loop"), Local("Capacity sum, flow selection, and leaving-water response.")));
        water.Children.Add(ModuleView("water-confirmation", Local("Water Confirmation"), Local("Digital switch, analog flow, or combined proof; pump command is optional.")));
        LogicViewRoots.Add(water);
        var aggregates = new PlantLogicViewItem("aggregate-confirmations", Local("Aggregate Confirmations"), Local($"{program.AggregateConfirmations.Count} external command/confirmation handshake(s)."), "Wizard", false);
        // Children are ordered ordinally by Id. Each child id takes the "aggregate-confirmation-"
        // prefix that NodeBelongsToView matches for the aggregate page. The delay is formatted
        // with up to three decimals, so 2.5 shows as "2.5 s" and 1.23456 as "1.235 s".
        foreach (var aggregate in program.AggregateConfirmations.OrderBy(item => item.Id, StringComparer.Ordinal))
            aggregates.Children.Add(ModuleView("aggregate-confirmation-" + aggregate.Id, aggregate.DisplayName, $"Canonical or equipment command to delayed DI energized confirmation ({aggregate.ConfirmationDelaySeconds:0.###} s)."));
        LogicViewRoots.Add(aggregates);
        var circuitsView = new PlantLogicViewItem("circuits", Local("Circuits"), Local($"{program.CircuitCount} configured refrigerant circuit(s)."), "Wizard", false);
        // Circuits are listed in ascending number, and each circuit collects its evaporator,
        // flash-tank and compressor heat-exchanger children.
        foreach (var circuit in program.Circuits.OrderBy(item => item.Number))
        {
            var circuitView = ModuleView($"circuit-{circuit.Number}", $"Circuit {circuit.Number}", "Circuit capacity, mass flow, and configured refrigerant controls.");
            // The evaporator child is added only when an evaporator exists and is enabled; a null
            // evaporator counts as disabled.
            if (circuit.Evaporator?.Enabled == true)
                circuitView.Children.Add(ModuleView($"evaporator-circuit-{circuit.Number}", $"Circuit {circuit.Number} · Evaporator Level", "Parallel EXV average, refrigerant mass-flow draw, bounded response, physical AI, and canonical level output."));
            // Only FlashTank economizers get a circuit-level child. Circuit 1 with slot "B" yields
            // the id "economizer-1b".
            foreach (var economizer in circuit.Economizers.Where(item => item.Type == "FlashTank").OrderBy(item => item.Slot))
                circuitView.Children.Add(ModuleView($"economizer-{circuit.Number}{economizer.Slot.ToLowerInvariant()}", $"Economizer {circuit.Number}{economizer.Slot} · Flash Tank", "Shared circuit mass-flow level control."));
            // Heat-exchanger economizers are listed per compressor in this circuit, for example
            // "economizer-c3-heat-exchanger" for compressor 3.
            foreach (var compressor in program.Compressors.Where(item => item.CircuitNumber == circuit.Number && item.HeatExchangerEconomizer is not null).OrderBy(item => item.Number))
                circuitView.Children.Add(ModuleView($"economizer-c{compressor.Number}-heat-exchanger", Local($"C{compressor.Number} · Heat Exchanger"), Local("Per-compressor interstage pressure/temperature, superheat, stepper, optional solenoid, and valve-open TON proof.")));
            circuitsView.Children.Add(circuitView);
        }
        LogicViewRoots.Add(circuitsView);
        LogicViewRoots.Add(ModuleView("protocol-adapters", Local("Legacy Holding-register Adapters"), Local("Optional read-only 4xxxx decoding from existing equipment. Configure channels, endpoints, and coils in Physical System > Communication.")));
        // The flag is raised only for the programmatic reassignment below and lowered right after.
        // Code that checks it can tell this restore apart from a user choosing a view.
        _suppressLogicViewChange = true;
        // When the earlier view no longer exists, for example after a circuit was removed, the
        // selection falls back to the overview.
        SelectedLogicView = FindLogicView(preferredId) ?? FindLogicView("plant-overview");
        _suppressLogicViewChange = false;
        // The derived properties are raised by hand because the suppressed assignment above may
        // not have refreshed them.
        OnPropertyChanged(nameof(SelectedLogicViewTitle));
        OnPropertyChanged(nameof(CanDetachSelectedModule));
        OnPropertyChanged(nameof(CanRestoreWizardModule));
        // Runs last so the graph is filtered against the new tree and the restored selection.
        RebuildGraph(_service.GetDraftSnapshot());
    }

    /// <summary>
    /// Searches the roots in order and returns the first item whose subtree yields a match. A null,
    /// empty or whitespace id returns null without searching.
    /// </summary>
    private PlantLogicViewItem? FindLogicView(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        foreach (var root in LogicViewRoots)
        {
            var match = FindLogicViewItem(root, id);
            if (match is not null)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Computes the node ids shown for the selected view, treating a missing selection as the
    /// overview.
    /// </summary>
    private HashSet<string> ResolveVisibleNodeIds(VisualIntegrationGraphDocument document)
    {
        var moduleId = SelectedLogicView?.Id ?? "plant-overview";
        // The overview shows every node, with no filtering and no link traversal.
        if (moduleId == "plant-overview")
            return document.Nodes.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);

        // First select the native function block model.  Then follow upstream input
        // links so the inspector opens the complete source cone, not just the block
        // whose identifier happens to contain the module prefix.
        var visible = document.Nodes
            .Where(node => NodeBelongsToView(node, moduleId))
            .Select(node => node.Id)
            .ToHashSet(StringComparer.Ordinal);

        // Economizer views stop at their own module's nodes and do not pull in upstream sources.
        if (moduleId.StartsWith("economizer-", StringComparison.Ordinal))
            return visible;

        // Walks links backwards from every visible node. HashSet.Add returns false for a node
        // already seen, so each node is pushed at most once and cycles end. For example, with
        // links B→A and C→B and A visible, B and then C are added. Every pop scans all links, so
        // the cost grows with nodes times links.
        var pending = new Stack<string>(visible);
        while (pending.Count > 0)
        {
            var target = pending.Pop();
            foreach (var link in document.Links.Where(item => item.TargetNodeId == target))
            {
                if (visible.Add(link.SourceNodeId))
                    pending.Push(link.SourceNodeId);
            }
        }
        return visible;
    }

    /// <summary>
    /// An exact ModuleId match always wins. Container views are defined as the union of their child
    /// views. The remaining views are recognised by fixed tokens, prefixes or node kinds.
    /// </summary>
    private bool NodeBelongsToView(VisualGraphNode node, string viewId)
    {
        if (string.Equals(node.ModuleId, viewId, StringComparison.Ordinal))
            return true;
        // Aggregate, circuit, and water pages are module containers. Their operators
        // and IO endpoints must remain visible for inspection; block-level editing is
        // controlled separately and remains allow-listed by safety/topology rules.
        if (viewId == "water-system")
            return NodeBelongsToView(node, "water-loop") || NodeBelongsToView(node, "water-confirmation");
        // Uses the topology service's current circuit list, so a node belongs to "circuits" when
        // it belongs to any currently configured circuit.
        if (viewId == "circuits")
            return _topologyService.Current.Circuits.Any(circuit => NodeBelongsToView(node, $"circuit-{circuit.Number}"));

        // Matching is a case-insensitive substring test on id, display name and block type, so any
        // node whose text contains a token such as "water" or "flow-valid" belongs here.
        if (viewId == "water-loop")
            return NodeMatches(node, "water", "ti2", "measured-flow", "effective-flow", "flow-engineering", "flow-valid", "design-flow", "minimum-measured-flow", "cooling-permissive");
        // Because the test is by substring, any node containing "valve" or "pump" anywhere in its
        // id, name or block type is counted on the confirmation page.
        if (viewId == "water-confirmation")
            return NodeMatches(node, "chiller-enable", "valve", "pump", "flow-delay", "flow-proof", "chiller-ready", "ready-stage", "aux");
        if (viewId == "aggregate-confirmations")
            return node.ModuleId?.StartsWith("aggregate-confirmation-", StringComparison.Ordinal) == true;
        // Adapter nodes are picked by raw register input or output kind, or by one of the four bit
        // and scaling block types, whatever their module.
        if (viewId == "protocol-adapters")
            return node.Kind is VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput ||
                   node.BlockType is "BitExtract" or "BitCompose" or "RawToEngineering" or "EngineeringToRaw";

        // Economizer views accept only an exact module id, so none of the token rules below can
        // add nodes to them.
        if (viewId.StartsWith("economizer-", StringComparison.Ordinal))
            return string.Equals(node.ModuleId, viewId, StringComparison.Ordinal);

        // "circuit-" is eight characters, so "circuit-3" parses as 3. A suffix that is not a
        // number fails the parse and ends in false. "circuits" is handled earlier and does not
        // have this prefix anyway.
        if (viewId.StartsWith("circuit-", StringComparison.Ordinal) &&
            int.TryParse(viewId.AsSpan(8), out var circuitNumber))
        {
            var compressors = _topologyService.Current.Compressors
                .Where(item => item.CircuitNumber == circuitNumber)
                .Select(item => item.Number)
                .ToArray();
            // The dashes in "-c{n}-" keep compressor 1 from matching ids for compressor 12. The
            // system-point test requires the "compressor-{n}/" prefix in ordinal case.
            if (compressors.Any(number => node.Id.Contains($"-c{number}-", StringComparison.OrdinalIgnoreCase) ||
                                           (node.SystemPointId?.StartsWith($"compressor-{number}/", StringComparison.Ordinal) ?? false)))
            {
                return true;
            }

            // A node that is not tied to one of this circuit's compressors belongs to the circuit
            // only if it is in that circuit's evaporator module.
            return string.Equals(node.ModuleId, $"evaporator-circuit-{circuitNumber}", StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// True when at least one token occurs in the value, ignoring case. An empty token list gives
    /// false.
    /// </summary>
    private static bool ContainsAny(string value, params string[] tokens)
        => tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same case-insensitive test applied to a node's id, display name and block type. A null
    /// BlockType simply fails that part of the test.
    /// </summary>
    private static bool NodeMatches(VisualGraphNode node, params string[] tokens) => tokens.Any(token =>
        node.Id.Contains(token, StringComparison.OrdinalIgnoreCase) ||
        node.DisplayName.Contains(token, StringComparison.OrdinalIgnoreCase) ||
        (node.BlockType?.Contains(token, StringComparison.OrdinalIgnoreCase) ?? false));
}
