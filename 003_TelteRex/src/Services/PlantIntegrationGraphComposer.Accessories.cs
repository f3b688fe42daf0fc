/*
 * Builds three kinds of accessory sub-graphs, each by appending nodes and links to a shared
 * VisualIntegrationGraphDocument. Nodes and links refer to each other only by string IDs and port
 * names, so every ID built from a prefix must match exactly between the node that declares it and
 * the links that use it. The economizer chain runs from the stepper command through a stepper
 * response, an interstage pressure model, a refrigerant saturation curve and an interstage
 * temperature model to a superheat error against a setpoint, then publishes canonical signals and
 * optional mirror points. Aggregate confirmations pass an equipment command, optionally
 * thresholded, through an on-delay timer to two confirmation outputs. Fan banks clamp a speed
 * reference, add a first-order response and derive power and run proof from the responded speed,
 * and they are placed below every node the graph already holds, so they stack beneath whatever
 * earlier builders added.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Builds visible configuration graphs for mechanical accessories.
/// </summary>
public sealed partial class PlantIntegrationGraphComposer
{
    /// <summary>
    /// Adds one compressor's heat-exchanger economizer model at vertical offset y, with
    /// assignedFlow as the upstream mass-flow signal that feeds both interstage models.
    /// </summary>
    private static void AddHeatExchangerEconomizer(
        VisualIntegrationGraphDocument graph,
        ProjectPlantTopologyDefinition topology,
        ProjectPlantCompressorDefinition compressor,
        ProjectCompressorHeatExchangerEconomizerDefinition instance,
        SignalSource assignedFlow,
        string? refrigerant,
        double y)
    {
        // Every node and link ID embeds the compressor number, so several compressors can share
        // one graph without ID collisions. moduleId groups the nodes, while prefix (with "econ-")
        // is what node and link IDs are built from.
        var moduleId = $"economizer-c{compressor.Number}-heat-exchanger";
        // A null Settings object is replaced by a default-constructed one, so every settings read
        // below can run without a null check.
        var settings = instance.Settings ?? new ProjectHeatExchangerEconomizerSettings();
        var prefix = $"econ-c{compressor.Number}-heat-exchanger";
        var label = $"C{compressor.Number} Heat Exchanger";
        // The resolved offset and slope become the saturation block's parameters, giving a linear
        // T = offset + pressure × slope.
        var refrigerantCurve = ResolveSaturationCurve(refrigerant);

        // All core nodes are added unconditionally. With a solenoid valve, the stepper time
        // constant becomes the larger of the stepper and compressor injection response times
        // (stepper 5 s, injection 12 s → 12 s), yet the constant's display name still prints the
        // configured stepper seconds. The Difference block receives superheat on A and the
        // setpoint on B (see the links below), so superheat 8 K against setpoint 5 K gives +3.
        graph.Nodes.AddRange(
        [
            RoleInput(
                topology,
                PlantIoRoles.CompressorEconomizer(compressor.Number, "StepperCommand"),
                $"point-{prefix}-stepper-command",
                $"{label} Stepper Command",
                settings.StepperCommandPointId,
                250,
                y + 70,
                moduleId),
            Constant(
                $"constant-{prefix}-stepper-response",
                $"Stepper Response · {settings.StepperResponseSeconds:0.###} s",
                instance.HasSolenoidValve
                    ? Math.Max(settings.StepperResponseSeconds, compressor.InjectionResponse.ResponseSeconds)
                    : settings.StepperResponseSeconds,
                "s",
                250,
                y + 145,
                moduleId),
            EconomizerBlock(
                $"block-{prefix}-stepper-response",
                $"{label} Actual Stepper Position",
                "SensorResponse",
                500,
                y + 70,
                moduleId,
                new Dictionary<string, double> { ["InitializeAtReset"] = 1 },
                comment: $"Stepper follows the AO command with a {settings.StepperResponseSeconds:0.###} s response time.",
                statePolicy: ReusableBlockStatePolicy.ResetOnActivation.ToString()),
            EconomizerBlock(
                $"block-{prefix}-interstage-pressure",
                $"{label} Interstage Pressure",
                "InterstagePressure",
                750,
                y,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["DesignMassFlowKgPerSecond"] = settings.DesignMassFlowKgPerSecond,
                    ["BasePressurePsig"] = settings.BaseInterstagePressurePsig,
                    ["MassFlowPressureGainPsig"] = settings.MassFlowPressureGainPsig,
                    ["ValvePressureReliefPsig"] = settings.ValvePressureReliefPsig
                },
                comment: $"Base {settings.BaseInterstagePressurePsig:0.###} PSIG; flow rise {settings.MassFlowPressureGainPsig:0.###} PSIG at design flow; valve relief {settings.ValvePressureReliefPsig:0.###} PSIG."),
            EconomizerBlock(
                $"block-{prefix}-saturation-temperature",
                $"{refrigerant ?? "Configured Refrigerant"} Saturation Temperature",
                "RefrigerantSaturationTemperature",
                1000,
                y,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["TemperatureOffsetC"] = refrigerantCurve.OffsetC,
                    ["TemperaturePerPsigC"] = refrigerantCurve.SlopeCPerPsig
                },
                comment: $"Simulation curve for {refrigerant ?? "the configured refrigerant"}: T = {refrigerantCurve.OffsetC:0.###} + pressure × {refrigerantCurve.SlopeCPerPsig:0.###}."),
            EconomizerBlock(
                $"block-{prefix}-interstage-temperature",
                $"{label} Interstage Temperature",
                "InterstageTemperature",
                1000,
                y + 92,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["DesignMassFlowKgPerSecond"] = settings.DesignMassFlowKgPerSecond,
                    ["BaseSuperheatKelvin"] = settings.BaseSuperheatKelvin,
                    ["MassFlowSuperheatGainKelvin"] = settings.MassFlowSuperheatGainKelvin,
                    ["ValveCoolingGainKelvin"] = settings.ValveCoolingGainKelvin
                },
                comment: $"Base superheat {settings.BaseSuperheatKelvin:0.###} K; flow gain {settings.MassFlowSuperheatGainKelvin:0.###} K; valve cooling {settings.ValveCoolingGainKelvin:0.###} K."),
            EconomizerBlock(
                $"block-{prefix}-superheat",
                $"{label} Calculated Superheat",
                "Superheat",
                1250,
                y + 92,
                moduleId,
                comment: "Calculated from interstage temperature minus refrigerant saturation temperature."),
            Constant(
                $"constant-{prefix}-superheat-setpoint",
                $"Superheat Setpoint · {settings.SuperheatSetpointKelvin:0.###} K",
                settings.SuperheatSetpointKelvin,
                "deltaK",
                1250,
                y + 170,
                moduleId),
            EconomizerBlock(
                $"block-{prefix}-superheat-error",
                $"{label} Superheat Error",
                "Difference",
                1500,
                y + 92,
                moduleId,
                comment: "Positive value means calculated superheat is above the configured target.")
        ]);

        // With a solenoid but no stepper command point, the role input is swapped for a 100%
        // constant under the same ID, so the links built below still resolve. The old node must be
        // removed first, or two nodes would share that ID.
        if (string.IsNullOrWhiteSpace(settings.StepperCommandPointId) && instance.HasSolenoidValve)
        {
            graph.Nodes.RemoveAll(node => node.Id == $"point-{prefix}-stepper-command");
            graph.Nodes.Add(Constant(
                $"point-{prefix}-stepper-command",
                "Solenoid-only open target",
                100,
                "percent",
                250,
                y + 70,
                moduleId));
        }

        // positionCommand and injectionFlow start as the raw sources and are reassigned only when
        // a solenoid is present. The main link block below reads them, so any reassignment has to
        // happen before it.
        var positionCommand = new SignalSource($"point-{prefix}-stepper-command", "Value");
        var injectionFlow = assignedFlow;
        // The solenoid command enables two QualityGate blocks: one gates the assigned refrigerant
        // flow and one gates the stepper position command.
        if (instance.HasSolenoidValve)
        {
            graph.Nodes.AddRange(
            [
                RoleInput(
                    topology,
                    PlantIoRoles.CompressorEconomizer(compressor.Number, "SolenoidCommand"),
                    $"point-{prefix}-solenoid-command",
                    $"{label} Interstage Solenoid",
                    settings.SolenoidCommandPointId,
                    250,
                    y + 225,
                    moduleId),
                EconomizerBlock(
                    $"block-{prefix}-solenoid-permissive",
                    $"{label} Solenoid Flow Permissive",
                    "QualityGate",
                    500,
                    y,
                    moduleId,
                    comment: "The optional solenoid must be commanded open before assigned refrigerant flow reaches the interstage model.")
            ]);
            // Assigned flow goes into the flow gate's Input and the solenoid command into its
            // Enable port.
            graph.Links.AddRange(
            [
                Link($"link-{prefix}-solenoid-flow", assignedFlow.NodeId, assignedFlow.Port, $"block-{prefix}-solenoid-permissive", "Input"),
                Link($"link-{prefix}-solenoid-enable", $"point-{prefix}-solenoid-command", "Value", $"block-{prefix}-solenoid-permissive", "Enable")
            ]);
            // The second gate uses the same solenoid command as Enable, but its Input is the
            // stepper command.
            graph.Nodes.Add(EconomizerBlock(
                $"block-{prefix}-position-permissive",
                "Injection position command",
                "QualityGate",
                500,
                y + 210,
                moduleId));
            graph.Links.Add(Link($"link-{prefix}-position-command", positionCommand.NodeId, positionCommand.Port, $"block-{prefix}-position-permissive", "Input"));
            graph.Links.Add(Link($"link-{prefix}-position-enable", $"point-{prefix}-solenoid-command", "Value", $"block-{prefix}-position-permissive", "Enable"));
            // From here on, the stepper response and both interstage models read the gated outputs
            // instead of the raw command and flow.
            positionCommand = new SignalSource($"block-{prefix}-position-permissive", "Value");
            injectionFlow = new SignalSource($"block-{prefix}-solenoid-permissive", "Value");
        }

        // Core wiring. The position command drives the stepper response, whose Value is the valve
        // position for both the pressure and temperature models. Both models also take the
        // (possibly gated) mass flow. Pressure drives the saturation temperature, which feeds both
        // the interstage temperature and the superheat block, and superheat minus setpoint gives
        // the error.
        graph.Links.AddRange(
        [
            Link($"link-{prefix}-stepper-command", positionCommand.NodeId, positionCommand.Port, $"block-{prefix}-stepper-response", "Input"),
            Link($"link-{prefix}-stepper-time", $"constant-{prefix}-stepper-response", "Value", $"block-{prefix}-stepper-response", "TimeConstant"),
            Link($"link-{prefix}-pressure-flow", injectionFlow.NodeId, injectionFlow.Port, $"block-{prefix}-interstage-pressure", "MassFlow"),
            Link($"link-{prefix}-pressure-valve", $"block-{prefix}-stepper-response", "Value", $"block-{prefix}-interstage-pressure", "ValvePosition"),
            Link($"link-{prefix}-saturation-pressure", $"block-{prefix}-interstage-pressure", "Pressure", $"block-{prefix}-saturation-temperature", "Pressure"),
            Link($"link-{prefix}-temperature-saturation", $"block-{prefix}-saturation-temperature", "Temperature", $"block-{prefix}-interstage-temperature", "SaturationTemperature"),
            Link($"link-{prefix}-temperature-flow", injectionFlow.NodeId, injectionFlow.Port, $"block-{prefix}-interstage-temperature", "MassFlow"),
            Link($"link-{prefix}-temperature-valve", $"block-{prefix}-stepper-response", "Value", $"block-{prefix}-interstage-temperature", "ValvePosition"),
            Link($"link-{prefix}-superheat-temperature", $"block-{prefix}-interstage-temperature", "Temperature", $"block-{prefix}-superheat", "Temperature"),
            Link($"link-{prefix}-superheat-saturation", $"block-{prefix}-saturation-temperature", "Temperature", $"block-{prefix}-superheat", "SaturationTemperature"),
            Link($"link-{prefix}-superheat-error-value", $"block-{prefix}-superheat", "Superheat", $"block-{prefix}-superheat-error", "A"),
            Link($"link-{prefix}-superheat-error-target", $"constant-{prefix}-superheat-setpoint", "Value", $"block-{prefix}-superheat-error", "B")
        ]);

        // Mechanical values remain instance-scoped in canonical signal space.
        graph.Nodes.AddRange(
        [
            CanonicalEconomizerOutput(
                $"output-system-{prefix}-stepper-position",
                $"System · C{compressor.Number} Economizer Stepper Position",
                PlantSystemSignalIds.CompressorEconomizerStepperPosition(compressor.Number),
                1750,
                y,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{prefix}-interstage-pressure",
                $"System · C{compressor.Number} Interstage Pressure",
                PlantSystemSignalIds.CompressorEconomizerInterstagePressure(compressor.Number),
                1750,
                y + 60,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{prefix}-interstage-temperature",
                $"System · C{compressor.Number} Interstage Temperature",
                PlantSystemSignalIds.CompressorEconomizerInterstageTemperature(compressor.Number),
                1750,
                y + 120,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{prefix}-interstage-superheat",
                $"System · C{compressor.Number} Interstage Superheat",
                PlantSystemSignalIds.CompressorEconomizerInterstageSuperheat(compressor.Number),
                2000,
                y + 60,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{prefix}-superheat-error",
                $"System · C{compressor.Number} Superheat Error",
                PlantSystemSignalIds.CompressorEconomizerSuperheatError(compressor.Number),
                2000,
                y + 120,
                moduleId)
        ]);
        // The canonical outputs always read the modelled blocks, whatever the publish or mirror
        // settings say.
        graph.Links.AddRange(
        [
            Link($"link-system-{prefix}-stepper-position", $"block-{prefix}-stepper-response", "Value", $"output-system-{prefix}-stepper-position", "Value"),
            Link($"link-system-{prefix}-interstage-pressure", $"block-{prefix}-interstage-pressure", "Pressure", $"output-system-{prefix}-interstage-pressure", "Value"),
            Link($"link-system-{prefix}-interstage-temperature", $"block-{prefix}-interstage-temperature", "Temperature", $"output-system-{prefix}-interstage-temperature", "Value"),
            Link($"link-system-{prefix}-interstage-superheat", $"block-{prefix}-superheat", "Superheat", $"output-system-{prefix}-interstage-superheat", "Value"),
            Link($"link-system-{prefix}-superheat-error", $"block-{prefix}-superheat-error", "Value", $"output-system-{prefix}-superheat-error", "Value")
        ]);

        // By default the mirror outputs copy the modelled pressure and temperature. If either
        // publish flag is set, both sources switch to the compressor's own discharge points, built
        // as StableDeviceId + "/points/DischargePressure" or "/points/DischargeTemperature".
        var pressure = new SignalSource($"block-{prefix}-interstage-pressure", "Pressure");
        var temperature = new SignalSource($"block-{prefix}-interstage-temperature", "Temperature");
        if (settings.PublishPressureOutput || settings.PublishTemperatureOutput)
        {
            graph.Nodes.AddRange(
            [
                RoleInput(
                    topology,
                    PlantIoRoles.CompressorEconomizer(compressor.Number, "DischargePressureSource"),
                    $"point-{prefix}-discharge-pressure",
                    $"{label} Native Discharge Pressure",
                    compressor.StableDeviceId + "/points/DischargePressure",
                    1250,
                    y + 260,
                    moduleId),
                RoleInput(
                    topology,
                    PlantIoRoles.CompressorEconomizer(compressor.Number, "DischargeTemperatureSource"),
                    $"point-{prefix}-discharge-temperature",
                    $"{label} Native Discharge Temperature",
                    compressor.StableDeviceId + "/points/DischargeTemperature",
                    1500,
                    y + 260,
                    moduleId)
            ]);
            pressure = new SignalSource($"point-{prefix}-discharge-pressure", "Value");
            temperature = new SignalSource($"point-{prefix}-discharge-temperature", "Value");
        }

        // The pressure mirror is built only when the settings report a pressure output for this
        // compressor's device ID.
        if (settings.WritesPressureOutput(compressor.StableDeviceId))
        {
            var source = pressure;
            // For a point that IsEngineeringPressureOutput rejects, the value first passes through
            // a RangeToPercent block set from 0 to PressureFullScalePsig. Otherwise the pressure
            // source is linked directly.
            if (!IsEngineeringPressureOutput(settings.PressureOutputPointId))
            {
                graph.Nodes.Add(EconomizerBlock(
                    $"block-{prefix}-pressure-percent",
                    $"Interstage Pressure · 0–{settings.PressureFullScalePsig:0.###} PSIG",
                    "RangeToPercent",
                    1250,
                    y,
                    moduleId,
                    new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Minimum"] = 0,
                        ["Maximum"] = settings.PressureFullScalePsig
                    }));
                graph.Links.Add(Link($"link-{prefix}-pressure-percent", source.NodeId, source.Port, $"block-{prefix}-pressure-percent", "Input"));
                // Switching source to the block's Percent port makes the output link below carry
                // the scaled value.
                source = new SignalSource($"block-{prefix}-pressure-percent", "Percent");
            }

            graph.Nodes.Add(EconomizerOutput(
                $"output-{prefix}-pressure",
                $"{label} Discharge Pressure Mirror",
                settings.PressureOutputPointId,
                1500,
                y,
                moduleId,
                PlantIoRoles.CompressorEconomizer(compressor.Number, "InterstagePressure")));
            graph.Links.Add(Link($"link-{prefix}-pressure-output", source.NodeId, source.Port, $"output-{prefix}-pressure", "Value"));
        }

        // The temperature mirror has no scaling step and links the chosen temperature source
        // straight to its output point.
        if (settings.WritesTemperatureOutput(compressor.StableDeviceId))
        {
            graph.Nodes.Add(EconomizerOutput(
                $"output-{prefix}-temperature",
                $"{label} Discharge Temperature Mirror",
                settings.TemperatureOutputPointId,
                1750,
                y + 92,
                moduleId,
                PlantIoRoles.CompressorEconomizer(compressor.Number, "InterstageTemperature")));
            graph.Links.Add(Link($"link-{prefix}-temperature-output", temperature.NodeId, temperature.Port, $"output-{prefix}-temperature", "Value"));
        }
    }

    /// <summary>
    /// Adds one confirmation row per aggregate in the topology, below commonY. A null list adds
    /// nothing.
    /// </summary>
    private static void AddAggregateConfirmations(
        VisualIntegrationGraphDocument graph,
        ProjectPlantTopologyDefinition topology,
        double commonY)
    {
        var definitions = topology.AggregateConfirmations ?? [];
        for (var index = 0; index < definitions.Count; index++)
        {
            var item = definitions[index];
            // Node and link IDs use the GraphToken result, while moduleId uses the raw item Id.
            // The second argument is the 1-based row number.
            var token = GraphToken(item.Id, index + 1);
            var prefix = $"aggregate-{token}";
            var moduleId = "aggregate-confirmation-" + item.Id;
            // Rows begin 760 below commonY and sit 170 apart, so the third entry (index 2) lands
            // at commonY + 1100.
            var y = commonY + 760 + index * 170;
            // A blank display name falls back to the 1-based position, so the first entry becomes
            // "Aggregate 1".
            var label = string.IsNullOrWhiteSpace(item.DisplayName) ? $"Aggregate {index + 1}" : item.DisplayName;

            // Each row holds the command input, an editable delay constant, an OnDelay timer that
            // resets on activation, an equipment confirmation output and a canonical confirmation
            // output.
            graph.Nodes.AddRange(
            [
                RoleInput(topology, PlantIoRoles.AggregateConfirmation(item.Id, "Command"),
                    $"point-{prefix}-command", $"{label} Energize Command", item.CommandPointId, 300, y, moduleId),
                Constant($"constant-{prefix}-confirmation-delay", $"Confirmation Time · {item.ConfirmationDelaySeconds:0.###} s", item.ConfirmationDelaySeconds, "s", 560, y + 80, moduleId,
                    "Editable time that the external aggregate command must remain energized."),
                new VisualGraphNode { Id = $"block-{prefix}-confirmation-delay", Kind = VisualGraphNodeKind.Block, DisplayName = label + " Energized Confirmation TON", ModuleId = moduleId, BlockType = "OnDelay", StatePolicy = ReusableBlockStatePolicy.ResetOnActivation.ToString(), Comment = "Publishes the selected DI confirmation after the canonical or equipment command remains energized for the configured time.", X = 820, Y = y },
                EconomizerOutput(
                    $"output-{prefix}-confirmed",
                    label + " Energized Confirmation",
                    item.ConfirmationOutputPointId,
                    1080,
                    y,
                    moduleId,
                    PlantIoRoles.AggregateConfirmation(item.Id, "Confirmed")),
                CanonicalEconomizerOutput(
                    $"output-system-{prefix}-confirmed",
                    "System · " + label + " Energized Confirmation",
                    PlantSystemSignalIds.AggregateEnergizedConfirmation(item.Id),
                    1320,
                    y,
                    moduleId)
            ]);
            // The timer's Value drives both outputs, so the equipment point and the canonical
            // signal always carry the same confirmation.
            graph.Links.AddRange(
            [
                Link($"link-{prefix}-command", $"point-{prefix}-command", "Value", $"block-{prefix}-confirmation-delay", "Input"),
                Link($"link-{prefix}-delay", $"constant-{prefix}-confirmation-delay", "Value", $"block-{prefix}-confirmation-delay", "Delay"),
                Link($"link-{prefix}-confirmed", $"block-{prefix}-confirmation-delay", "Value", $"output-{prefix}-confirmed", "Value"),
                Link($"link-system-{prefix}-confirmed", $"block-{prefix}-confirmation-delay", "Value", $"output-system-{prefix}-confirmed", "Value")
            ]);

            // With an analog threshold set, a GreaterThan Compare is inserted between the command
            // and the timer, so the timer sees a boolean "above threshold" instead of the raw
            // value.
            if (item.AnalogCommandThresholdPercent is double threshold)
            {
                // A command point ending in "/points/AnalogOutputRaw" gets the threshold
                // multiplied by 10 and marked unitless, so 40% becomes 400. The constant's name
                // still prints the percent figure.
                var analogAddressing = item.CommandPointId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal);
                graph.Nodes.Add(Constant(
                    $"constant-{prefix}-command-threshold",
                    $"Energized above {threshold:0.###}%",
                    analogAddressing ? threshold * 10d : threshold,
                    analogAddressing ? "unitless" : "percent",
                    300,
                    y + 110,
                    moduleId));
                // The command goes to the Compare block's A input and the threshold to B, so the
                // timer starts only while the command exceeds the threshold.
                graph.Nodes.Add(BlockForModule(
                    $"block-{prefix}-command-threshold",
                    label + " Command On",
                    "Compare",
                    560,
                    y,
                    moduleId,
                    null,
                    new Dictionary<string, double>
                    {
                        ["Operator"] = (double)FunctionBlockComparisonOperator.GreaterThan
                    }));
                // The direct command-to-timer link added above is removed, then re-added under the
                // same ID but sourced from the Compare block. Removing it first avoids a duplicate
                // link ID and a second timer input.
                graph.Links.RemoveAll(link => link.Id == $"link-{prefix}-command");
                graph.Links.AddRange(
                [
                    Link($"link-{prefix}-analog-command", $"point-{prefix}-command", "Value", $"block-{prefix}-command-threshold", "A"),
                    Link($"link-{prefix}-threshold", $"constant-{prefix}-command-threshold", "Value", $"block-{prefix}-command-threshold", "B"),
                    Link($"link-{prefix}-command", $"block-{prefix}-command-threshold", "Value", $"block-{prefix}-confirmation-delay", "Input")
                ]);
            }
        }
    }

    /// <summary>
    /// Adds one speed, power and run-proof chain per fan bank. Nothing is added when the topology
    /// lists none.
    /// </summary>
    private static void AddFanBanks(
        VisualIntegrationGraphDocument graph,
        ProjectPlantTopologyDefinition topology)
    {
        // Sorting by Number stacks the rows in numeric order, whatever order the topology lists
        // them in. A null list is treated as empty.
        var definitions = (topology.FanBanks ?? []).OrderBy(item => item.Number).ToArray();
        if (definitions.Length == 0) return;
        // Fan banks are not thermodynamic equipment, but they belong in the same
        // visible mechanical accessory area as the economizers instead of scattering
        // their configurable response constants and confirmation logic around the canvas.
        var commonY = graph.Nodes.Count == 0 ? 40d : graph.Nodes.Max(item => item.Y) + 190d;
        // Rows start 190 below the lowest existing node, or at 40 on an empty graph, and sit 210
        // apart. If the lowest node is at Y 900, the bank at index 1 sits at 900 + 190 + 210 =
        // 1300.
        for (var index = 0; index < definitions.Length; index++)
        {
            var item = definitions[index];
            // graphId and moduleId hold the same string. graphId is passed as each node's module,
            // and moduleId is used to build node and link IDs.
            var graphId = $"fan-bank-{item.Number}";
            var moduleId = $"fan-bank-{item.Number}";
            var y = commonY + index * 210;
            // A blank speed reference falls back to the water-loop analog output numbered after
            // the bank, so bank 3 uses "water-loop-io/points/AnalogOutput3".
            var targetPointId = string.IsNullOrWhiteSpace(item.SpeedReferencePointId)
                ? $"water-loop-io/points/AnalogOutput{item.Number}"
                : item.SpeedReferencePointId;
            // A blank display name falls back to "Condenser Fan Bank" plus the bank number.
            var name = string.IsNullOrWhiteSpace(item.DisplayName) ? $"Condenser Fan Bank {item.Number}" : item.DisplayName;
            // The command is a SystemPoint under "equipment-io", built directly rather than
            // through RoleInput. The power formula takes rated power as A and speed percent as B,
            // and 100³ = 1,000,000, so full speed returns the rated power. For a 30 kW bank at
            // 50%, 30 × 125,000 / 1,000,000 = 3.75 kW. A rated power of 0 keeps power at 0. Run
            // proof compares the speed against 1% with GreaterThan.
            graph.Nodes.AddRange(
            [
                new VisualGraphNode { Id = $"point-{moduleId}-command", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = name + " Speed Reference · " + PointLabel(targetPointId), ParentNodeId = "equipment-io", ModuleId = graphId, SystemPointId = targetPointId, X = 300, Y = y },
                Constant($"constant-{moduleId}-minimum", "Minimum Speed · 0%", 0, "percent", 300, y + 78, graphId),
                Constant($"constant-{moduleId}-maximum", "Maximum Speed · 100%", 100, "percent", 300, y + 138, graphId),
                BlockForModule($"block-{moduleId}-limit", "LIMIT · " + name + " Reference", "Clamp", 560, y, graphId),
                Constant($"constant-{moduleId}-response", $"Bank Response · {item.ResponseSeconds:0.###} s", item.ResponseSeconds, "s", 560, y + 105, graphId,
                    "Editable deterministic first-order response for the fan-bank speed."),
                BlockForModule($"block-{moduleId}-speed-response", "DYNAMIC · " + name + " Speed", "SensorResponse", 820, y, graphId, ReusableBlockStatePolicy.ResetOnActivation.ToString(), null),
                Constant($"constant-{moduleId}-rated-power", $"Rated Bank Power · {item.RatedBankPowerKw:0.###} kW", item.RatedBankPowerKw, "kW", 820, y + 105, graphId,
                    "Aggregate electrical input at 100% speed. Zero means not calibrated."),
                new VisualGraphNode { Id = $"block-{moduleId}-power", Kind = VisualGraphNodeKind.Block, DisplayName = "CALCULATE · " + name + " Power", ModuleId = graphId, BlockType = "Formula", Expression = "A * B * B * B / 1000000", UnitId = "kW", Comment = "Fan-law estimate: rated bank power multiplied by the cube of normalized speed.", X = 1080, Y = y + 72 },
                Constant($"constant-{moduleId}-proof-threshold", "Run Proof Threshold · 1%", 1, "percent", 1080, y + 150, graphId),
                BlockForModule($"block-{moduleId}-run-proof", "COMPARE · " + name + " Running", "Compare", 1320, y + 128, graphId, null,
                    new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["Operator"] = (double)FunctionBlockComparisonOperator.GreaterThan }),
                CanonicalModuleOutput($"output-system-{moduleId}-speed", "System · " + name + " Speed", PlantSystemSignalIds.FanBankSpeed(item.Number), 1570, y, graphId),
                CanonicalModuleOutput($"output-system-{moduleId}-power", "System · " + name + " Power", PlantSystemSignalIds.FanBankPower(item.Number), 1570, y + 72, graphId),
                CanonicalModuleOutput($"output-system-{moduleId}-run-proof", "System · " + name + " Run Proof", PlantSystemSignalIds.FanBankRunProof(item.Number), 1570, y + 136, graphId)
            ]);
            // The reference is clamped between the 0 and 100 constants before the response block.
            // Power, run proof and the speed output all read the responded speed, not the raw
            // command, so they lag a step change by the configured response time.
            graph.Links.AddRange(
            [
                Link($"link-{moduleId}-command", $"point-{moduleId}-command", "Value", $"block-{moduleId}-limit", "Input"),
                Link($"link-{moduleId}-minimum", $"constant-{moduleId}-minimum", "Value", $"block-{moduleId}-limit", "Minimum"),
                Link($"link-{moduleId}-maximum", $"constant-{moduleId}-maximum", "Value", $"block-{moduleId}-limit", "Maximum"),
                Link($"link-{moduleId}-limited-command", $"block-{moduleId}-limit", "Value", $"block-{moduleId}-speed-response", "Input"),
                Link($"link-{moduleId}-response", $"constant-{moduleId}-response", "Value", $"block-{moduleId}-speed-response", "TimeConstant"),
                Link($"link-{moduleId}-rated-power", $"constant-{moduleId}-rated-power", "Value", $"block-{moduleId}-power", "A"),
                Link($"link-{moduleId}-power-speed", $"block-{moduleId}-speed-response", "Value", $"block-{moduleId}-power", "B"),
                Link($"link-{moduleId}-proof-speed", $"block-{moduleId}-speed-response", "Value", $"block-{moduleId}-run-proof", "A"),
                Link($"link-{moduleId}-proof-threshold", $"constant-{moduleId}-proof-threshold", "Value", $"block-{moduleId}-run-proof", "B"),
                Link($"link-system-{moduleId}-speed", $"block-{moduleId}-speed-response", "Value", $"output-system-{moduleId}-speed", "Value"),
                Link($"link-system-{moduleId}-power", $"block-{moduleId}-power", "Value", $"output-system-{moduleId}-power", "Value"),
                Link($"link-system-{moduleId}-run-proof", $"block-{moduleId}-run-proof", "Value", $"output-system-{moduleId}-run-proof", "Value")
            ]);
        }
    }
}
