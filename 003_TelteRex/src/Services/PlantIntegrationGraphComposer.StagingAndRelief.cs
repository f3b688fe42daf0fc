/*
 * Appends two kinds of control subgraphs to a visual integration graph: one per compressor with an
 * enabled staging valve, and one per refrigerant circuit with an active pressure-ratio relief.
 * Each subgraph is a set of system-point, constant, block and canonical-output nodes, plus links
 * that wire them into a signal chain running from measured ratio and command through valve
 * dynamics to published ratio-after and reduction signals. Both builders place their rows below
 * the lowest node already in the graph, so the order in which they are called decides vertical
 * layout. For staging-enabled compressors, the relief chain reads the canonical after-staging
 * ratio signal id instead of the raw device point. The remaining helpers turn text into id tokens,
 * derive a compressor's design base capacity and an averaged refrigeration-effect figure, and
 * build point and output nodes for the water-confirmation module.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
    /// <summary>
    /// Builds one staging subgraph per enabled compressor: the command point is clamped to 0–100 %,
    /// lagged through a SensorResponse block with the configured response time to give a valve
    /// position, and that position plus the measured pressure ratio feed a PressureRatioRelief
    /// block whose after-ratio is also differenced against the before-ratio; before, after,
    /// reduction, command and position are each published as canonical system signals.
    /// </summary>
    private static void AddCompressorStagingValves(VisualIntegrationGraphDocument graph, ProjectPlantTopologyDefinition topology)
    {
        // Only compressors whose staging valve exists and is enabled take part; ordering by number
        // makes the row order follow compressor numbers rather than topology order.
        var compressors = topology.Compressors
            .Where(item => item.StagingValve?.Enabled == true)
            .OrderBy(item => item.Number)
            .ToArray();
        // With no enabled staging valves the graph is left untouched, so no rows are reserved
        // below the existing nodes.
        if (compressors.Length == 0)
        {
            return;
        }

        // New rows start 190 units below the lowest existing node, or at 40 on an empty graph;
        // e.g. if the deepest node sits at Y = 500, the first compressor row starts at 690.
        double lowerY = graph.Nodes.Count == 0 ? 40 : graph.Nodes.Max(item => item.Y) + 190;
        for (int index = 0; index < compressors.Length; index++)
        {
            ProjectPlantCompressorDefinition compressor = compressors[index];
            // The filter above only lets through compressors whose StagingValve is non-null, so
            // the null-forgiving operator holds here.
            ProjectCompressorStagingValveDefinition settings = compressor.StagingValve!;
            // Every node, link and module id for this compressor derives from this prefix, so ids
            // stay distinct per compressor number and all nodes group under one module.
            string prefix = $"compressor-{compressor.Number}-staging-valve";
            string moduleId = prefix;
            // Each compressor gets a 430-unit band; e.g. the third enabled compressor (index 2)
            // starts at lowerY + 860.
            double y = lowerY + (index * 430);
            graph.Nodes.AddRange(
            [
                new()
                {
                    // Reads the compressor's own PressureRatio point, addressed by appending the
                    // point path to its stable device id; this is the ratio before staging takes
                    // effect.
                    Id = $"point-{prefix}-pressure-ratio",
                    Kind = VisualGraphNodeKind.SystemPoint,
                    DisplayName = $"C{compressor.Number} Pressure Ratio Before Staging",
                    ParentNodeId = $"equipment-c{compressor.Number}",
                    ModuleId = moduleId,
                    SystemPointId = compressor.StableDeviceId + "/points/PressureRatio",
                    X = 50,
                    Y = y
                },
                new()
                {
                    Id = $"point-{prefix}-command",
                    Kind = VisualGraphNodeKind.SystemPoint,
                    DisplayName = $"C{compressor.Number} Staging Valve Open Position · {PointLabel(settings.CommandPointId)}",
                    ParentNodeId = $"equipment-c{compressor.Number}",
                    ModuleId = moduleId,
                    SystemPointId = settings.CommandPointId,
                    Comment = "Staging-valve open-position command: I/O-module AO, TT Stepper1, or VT StagingTarget.",
                    X = 50,
                    Y = y + 90
                },
                Constant($"constant-{prefix}-minimum", "Minimum Position · 0%", 0, "percent", 300, y + 145, moduleId),
                Constant($"constant-{prefix}-maximum", "Maximum Position · 100%", 100, "percent", 300, y + 205, moduleId),
                BlockForModule($"block-{prefix}-command-limit", "LIMIT · Staging Command", "Clamp", 550, y + 90, moduleId),
                Constant($"constant-{prefix}-response", $"Valve Response · {settings.ResponseSeconds:0.###} s", settings.ResponseSeconds, "s", 550, y + 190, moduleId),
                BlockForModule($"block-{prefix}-position", "DYNAMIC · Staging-valve Position", "SensorResponse", 800, y + 90, moduleId, statePolicy: ReusableBlockStatePolicy.ResetOnActivation.ToString()),
                BlockForModule($"block-{prefix}-ratio-after", "CALCULATE · Compressor Staging Bypass", "PressureRatioRelief", 1050, y, moduleId, parameters: new(StringComparer.OrdinalIgnoreCase)
                {
                    ["MaximumReliefPercent"] = settings.MaximumReliefPercent,
                    ["ValveCapacityCoefficient"] = settings.ValveCapacityCoefficient
                }),
                BlockForModule($"block-{prefix}-ratio-reduction", "CALCULATE · Staging Pressure-ratio Reduction", "Difference", 1050, y + 105, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-command", $"System · C{compressor.Number} Staging Command",
                    PlantSystemSignalIds.CompressorStagingValveCommand(compressor.Number), 1300, y + 185, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-position", $"System · C{compressor.Number} Staging Position",
                    PlantSystemSignalIds.CompressorStagingValvePosition(compressor.Number), 1300, y + 250, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-ratio-before", $"System · C{compressor.Number} Ratio Before Staging",
                    PlantSystemSignalIds.CompressorPressureRatioBeforeStaging(compressor.Number), 1300, y, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-ratio-after", $"System · C{compressor.Number} Ratio After Staging",
                    PlantSystemSignalIds.CompressorPressureRatioAfterStaging(compressor.Number), 1550, y, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-ratio-reduction", $"System · C{compressor.Number} Staging Ratio Reduction",
                    PlantSystemSignalIds.CompressorStagingPressureRatioReduction(compressor.Number), 1550, y + 75, moduleId)
            ]);
            // Wiring order of the chain: command → clamp (fixed 0 and 100 bounds) → position lag
            // (response-time constant) → relief calculation (with the before-ratio) → difference
            // (before on A, after on B); the clamped command, lagged position and three ratio
            // values are then tapped into the canonical outputs.
            graph.Links.AddRange(
            [
                Link($"link-{prefix}-command", $"point-{prefix}-command", "Value", $"block-{prefix}-command-limit", "Input"),
                Link($"link-{prefix}-minimum", $"constant-{prefix}-minimum", "Value", $"block-{prefix}-command-limit", "Minimum"),
                Link($"link-{prefix}-maximum", $"constant-{prefix}-maximum", "Value", $"block-{prefix}-command-limit", "Maximum"),
                Link($"link-{prefix}-position-input", $"block-{prefix}-command-limit", "Value", $"block-{prefix}-position", "Input"),
                Link($"link-{prefix}-position-time", $"constant-{prefix}-response", "Value", $"block-{prefix}-position", "TimeConstant"),
                Link($"link-{prefix}-ratio-before", $"point-{prefix}-pressure-ratio", "Value", $"block-{prefix}-ratio-after", "PressureRatio"),
                Link($"link-{prefix}-ratio-position", $"block-{prefix}-position", "Value", $"block-{prefix}-ratio-after", "ValvePosition"),
                Link($"link-{prefix}-reduction-before", $"point-{prefix}-pressure-ratio", "Value", $"block-{prefix}-ratio-reduction", "A"),
                Link($"link-{prefix}-reduction-after", $"block-{prefix}-ratio-after", "PressureRatioAfter", $"block-{prefix}-ratio-reduction", "B"),
                Link($"link-system-{prefix}-command", $"block-{prefix}-command-limit", "Value", $"output-system-{prefix}-command", "Value"),
                Link($"link-system-{prefix}-position", $"block-{prefix}-position", "Value", $"output-system-{prefix}-position", "Value"),
                Link($"link-system-{prefix}-ratio-before", $"point-{prefix}-pressure-ratio", "Value", $"output-system-{prefix}-ratio-before", "Value"),
                Link($"link-system-{prefix}-ratio-after", $"block-{prefix}-ratio-after", "PressureRatioAfter", $"output-system-{prefix}-ratio-after", "Value"),
                Link($"link-system-{prefix}-ratio-reduction", $"block-{prefix}-ratio-reduction", "Value", $"output-system-{prefix}-ratio-reduction", "Value")
            ]);
        }
    }

    /// <summary>
    /// Builds one relief subgraph per circuit: the circuit's compressor ratios are reduced to their
    /// maximum, compared against open and close thresholds feeding a latch for hysteresis, and the
    /// latch selects a 100 % or 0 % automatic command; that command, optionally replaced or
    /// combined with a clamped external command, drives a lagged valve position that computes the
    /// ratio after relief, the ratio reduction and a capacity effect, all published as canonical
    /// signals.
    /// </summary>
    private static void AddPressureRatioRelief(VisualIntegrationGraphDocument graph, ProjectPlantTopologyDefinition topology)
    {
        // Circuits with no relief definition, or whose relief type is "NotUsed", are excluded.
        var circuits = topology.Circuits.Where(item => item.PressureRatioRelief != null && item.PressureRatioRelief.Type != "NotUsed").OrderBy(item => item.Number).ToArray();
        // No qualifying circuit means nothing is added and no layout space is reserved.
        if (circuits.Length == 0)
        {
            return;
        }

        // Same placement rule as staging: below the deepest existing node, so if staging ran first
        // these rows fall under the staging rows.
        double lowerY = graph.Nodes.Count == 0 ? 40 : graph.Nodes.Max(item => item.Y) + 190;
        for (int circuitIndex = 0; circuitIndex < circuits.Length; circuitIndex++)
        {
            ProjectRefrigerantCircuitDefinition circuit = circuits[circuitIndex];
            // The filter excludes circuits without a relief definition, so the null-forgiving
            // operator is safe to rely on here.
            ProjectPressureRatioReliefDefinition settings = circuit.PressureRatioRelief!;
            string prefix = $"circuit-{circuit.Number}-pressure-relief";
            string moduleId = $"circuit-{circuit.Number}-pressure-relief";
            // Each circuit gets a 520-unit band indexed by its position among qualifying circuits,
            // so a circuit skipped below for having no compressors still leaves its band empty.
            double y = lowerY + (circuitIndex * 520);
            // Compressors are matched to the circuit by CircuitNumber; sorting by number fixes
            // which ratio enters the first MAX block.
            ProjectPlantCompressorDefinition[] compressors = topology.Compressors
                .Where(item => item.CircuitNumber == circuit.Number)
                .OrderBy(item => item.Number)
                .ToArray();
            var ratioSources = new List<SignalSource>();
            for (int compressorIndex = 0; compressorIndex < compressors.Length; compressorIndex++)
            {
                ProjectPlantCompressorDefinition compressor = compressors[compressorIndex];
                // When the compressor's staging valve is enabled, the relief reacts to the
                // canonical after-staging ratio published by the staging subgraph, i.e. the ratio
                // already reduced by staging; otherwise it reads the raw device PressureRatio
                // point.
                string ratioSignalId = compressor.StagingValve?.Enabled == true
                    ? PlantSystemSignalIds.CompressorPressureRatioAfterStaging(compressor.Number).Value
                    : compressor.StableDeviceId + "/points/PressureRatio";
                // Each compressor ratio point sits 62 units below the previous one in the circuit
                // band.
                string ratioNodeId = $"point-{prefix}-c{compressor.Number}-ratio";
                graph.Nodes.Add(new()
                {
                    Id = ratioNodeId,
                    Kind = VisualGraphNodeKind.SystemPoint,
                    DisplayName = compressor.StagingValve?.Enabled == true
                        ? $"C{compressor.Number} Pressure Ratio After Staging"
                        : $"C{compressor.Number} Pressure Ratio",
                    ParentNodeId = $"equipment-c{compressor.Number}",
                    ModuleId = moduleId,
                    SystemPointId = ratioSignalId,
                    X = 50,
                    Y = y + (compressorIndex * 62)
                });
                // Collects the port each ratio is read from so the MAX chain below can fold them.
                ratioSources.Add(new(ratioNodeId, "Value"));
            }
            // A circuit without compressors gets only its ratio points (none) and is skipped, so
            // no thresholds, blocks or outputs are created for it.
            if (ratioSources.Count == 0)
            {
                continue;
            }

            // Folds the ratios into a chain of two-input MAX blocks; with three compressors,
            // maximum-2 = max(C1, C2) and maximum-3 = max(maximum-2, C3), and pressureRatio ends
            // on the last block. With one compressor no block is added and the point itself is the
            // source.
            SignalSource pressureRatio = ratioSources[0];
            for (int compressorIndex = 1; compressorIndex < ratioSources.Count; compressorIndex++)
            {
                // Block numbering starts at 2 because the first ratio needs no MAX block, which
                // keeps the id suffix equal to the count of ratios combined so far.
                string maximumNodeId = $"block-{prefix}-maximum-{compressorIndex + 1}";
                graph.Nodes.Add(BlockForModule(maximumNodeId, $"MAX · Circuit {circuit.Number} Pressure Ratio {compressorIndex + 1}", "Maximum", 300 + (compressorIndex * 170), y, moduleId));
                graph.Links.AddRange(
                [
                    Link($"link-{prefix}-maximum-{compressorIndex + 1}-a", pressureRatio.NodeId, pressureRatio.Port, maximumNodeId, "A"),
                    Link($"link-{prefix}-maximum-{compressorIndex + 1}-b", ratioSources[compressorIndex].NodeId, ratioSources[compressorIndex].Port, maximumNodeId, "B")
                ]);
                // Each MAX output becomes input A of the next block, so the final source holds the
                // highest ratio of the circuit.
                pressureRatio = new(maximumNodeId, "Value");
            }
            // The position-response block's Input is deliberately not linked in this batch; it is
            // wired after the final command source is chosen below.
            graph.Nodes.AddRange(
            [
                Constant($"constant-{prefix}-open", $"Open Threshold · {settings.OpenPressureRatio:0.###}", settings.OpenPressureRatio, "ratio", 300, y + 170, moduleId),
                Constant($"constant-{prefix}-close", $"Close Threshold · {settings.ClosePressureRatio:0.###}", settings.ClosePressureRatio, "ratio", 300, y + 235, moduleId),
                BlockForModule($"block-{prefix}-open-compare", "COMPARE · Pressure Ratio High", "Compare", 550, y + 150, moduleId),
                BlockForModule($"block-{prefix}-close-compare", "COMPARE · Pressure Ratio Recovered", "Compare", 550, y + 220, moduleId, parameters: new(StringComparer.OrdinalIgnoreCase)
                {
                    ["Operator"] = 3
                }),
                BlockForModule($"block-{prefix}-hysteresis", "LATCH · Pressure-ratio Relief Hysteresis", "Latch", 800, y + 180, moduleId, statePolicy: ReusableBlockStatePolicy.ResetOnActivation.ToString()),
                Constant($"constant-{prefix}-automatic-open", "Automatic Open Command · 100%", 100, "percent", 800, y + 260, moduleId),
                Constant($"constant-{prefix}-automatic-closed", "Automatic Closed Command · 0%", 0, "percent", 800, y + 320, moduleId),
                BlockForModule($"block-{prefix}-automatic-command", "SELECT · Automatic Relief Command", "Select", 1050, y + 190, moduleId),
                Constant($"constant-{prefix}-response", $"Valve Response · {settings.ResponseSeconds:0.###} s", settings.ResponseSeconds, "s", 1300, y + 300, moduleId),
                BlockForModule($"block-{prefix}-position-response", "DYNAMIC · Pressure-relief Position", "SensorResponse", 1550, y + 180, moduleId, statePolicy: ReusableBlockStatePolicy.ResetOnActivation.ToString()),
                BlockForModule($"block-{prefix}-ratio-after", $"CALCULATE · {PlantPressureReliefTypes.DisplayName(settings.Type)}", "PressureRatioRelief", 1800, y, moduleId, parameters: new(StringComparer.OrdinalIgnoreCase)
                {
                    ["MaximumReliefPercent"] = settings.MaximumReliefPercent,
                    ["ValveCapacityCoefficient"] = settings.ValveCapacityCoefficient
                }),
                BlockForModule($"block-{prefix}-ratio-effect", "CALCULATE · Pressure-ratio Reduction", "Difference", 1800, y + 90, moduleId),
                new()
                {
                    Id = $"block-{prefix}-capacity-effect",
                    Kind = VisualGraphNodeKind.Block,
                    DisplayName = "CALCULATE · Relief Capacity Effect",
                    ModuleId = moduleId,
                    BlockType = "Formula",
                    Expression = "A * B * C / 100",
                    UnitId = "percent",
                    Comment = "Valve position multiplied by maximum relief and the configured capacity coefficient; reported separately from compressor pressure registers.",
                    X = 1800,
                    Y = y + 180
                },
                Constant($"constant-{prefix}-maximum-relief", $"Maximum Relief · {settings.MaximumReliefPercent:0.###}%", settings.MaximumReliefPercent, "percent", 1550, y + 330, moduleId),
                Constant($"constant-{prefix}-capacity-coefficient", $"Valve Capacity Coefficient · {settings.ValveCapacityCoefficient:0.###}", settings.ValveCapacityCoefficient, "ratio", 1550, y + 390, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-ratio-before", $"System · Circuit {circuit.Number} Pressure Ratio Before Relief",
                    PlantSystemSignalIds.CircuitPressureRatioBeforeRelief(circuit.Number), 2050, y, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-command", $"System · Circuit {circuit.Number} Relief Command",
                    PlantSystemSignalIds.PressureReliefCommand(circuit.Number), 2050, y + 65, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-position", $"System · Circuit {circuit.Number} Relief Position",
                    PlantSystemSignalIds.PressureReliefPosition(circuit.Number), 2050, y + 130, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-ratio-after", $"System · Circuit {circuit.Number} Pressure Ratio After Relief",
                    PlantSystemSignalIds.CircuitPressureRatioAfterRelief(circuit.Number), 2300, y, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-ratio-effect", $"System · Circuit {circuit.Number} Pressure-ratio Reduction",
                    PlantSystemSignalIds.PressureReliefEffect(circuit.Number), 2300, y + 75, moduleId),
                CanonicalModuleOutput($"output-system-{prefix}-capacity-effect", $"System · Circuit {circuit.Number} Relief Capacity Effect",
                    PlantSystemSignalIds.PressureReliefCapacityEffect(circuit.Number), 2300, y + 150, moduleId)
            ]);

            // Position defaults to the simulated lag output; when a feedback point is configured,
            // a Fallback block takes the measured feedback as Primary and the simulated value as
            // Fallback, and every later consumer of position reads that block instead.
            SignalSource position = new($"block-{prefix}-position-response", "Value");
            if (!string.IsNullOrWhiteSpace(settings.PositionFeedbackPointId))
            {
                graph.Nodes.AddRange(
                [
                    new()
                    {
                        // Feedback and external command points hang under the shared I/O equipment
                        // node rather than a compressor.
                        Id = $"point-{prefix}-position-feedback",
                        Kind = VisualGraphNodeKind.SystemPoint,
                        DisplayName = $"Circuit {circuit.Number} Relief Position Feedback · {PointLabel(settings.PositionFeedbackPointId)}",
                        ParentNodeId = "equipment-io",
                        ModuleId = moduleId,
                        SystemPointId = settings.PositionFeedbackPointId,
                        X = 1550,
                        Y = y + 450
                    },
                    BlockForModule($"block-{prefix}-position-fallback", "FALLBACK · Pressure-relief Position", "Fallback", 1800, y + 430, moduleId)
                ]);
                graph.Links.AddRange(
                [
                    Link($"link-{prefix}-position-feedback-primary", $"point-{prefix}-position-feedback", "Value", $"block-{prefix}-position-fallback", "Primary"),
                    Link($"link-{prefix}-position-feedback-simulated", position.NodeId, position.Port, $"block-{prefix}-position-fallback", "Fallback")
                ]);
                position = new($"block-{prefix}-position-fallback", "Value");
            }

            // Every consumer of the circuit ratio reads the final MAX source, and every consumer
            // of position reads the resolved position source; the capacity formula A * B * C / 100
            // takes position, maximum relief and coefficient, e.g. 50 % position, 20 % maximum
            // relief and coefficient 0.8 give 50 × 20 × 0.8 / 100 = 8 %.
            graph.Links.AddRange(
            [
                Link($"link-{prefix}-open-ratio", pressureRatio.NodeId, pressureRatio.Port, $"block-{prefix}-open-compare", "A"),
                Link($"link-{prefix}-open-threshold", $"constant-{prefix}-open", "Value", $"block-{prefix}-open-compare", "B"),
                Link($"link-{prefix}-close-ratio", pressureRatio.NodeId, pressureRatio.Port, $"block-{prefix}-close-compare", "A"),
                Link($"link-{prefix}-close-threshold", $"constant-{prefix}-close", "Value", $"block-{prefix}-close-compare", "B"),
                Link($"link-{prefix}-hysteresis-set", $"block-{prefix}-open-compare", "Value", $"block-{prefix}-hysteresis", "Set"),
                Link($"link-{prefix}-hysteresis-reset", $"block-{prefix}-close-compare", "Value", $"block-{prefix}-hysteresis", "Reset"),
                Link($"link-{prefix}-automatic-condition", $"block-{prefix}-hysteresis", "Value", $"block-{prefix}-automatic-command", "Condition"),
                Link($"link-{prefix}-automatic-open", $"constant-{prefix}-automatic-open", "Value", $"block-{prefix}-automatic-command", "A"),
                Link($"link-{prefix}-automatic-closed", $"constant-{prefix}-automatic-closed", "Value", $"block-{prefix}-automatic-command", "B"),
                Link($"link-{prefix}-position-time", $"constant-{prefix}-response", "Value", $"block-{prefix}-position-response", "TimeConstant"),
                Link($"link-{prefix}-ratio-after-before", pressureRatio.NodeId, pressureRatio.Port, $"block-{prefix}-ratio-after", "PressureRatio"),
                Link($"link-{prefix}-ratio-after-position", position.NodeId, position.Port, $"block-{prefix}-ratio-after", "ValvePosition"),
                Link($"link-{prefix}-effect-before", pressureRatio.NodeId, pressureRatio.Port, $"block-{prefix}-ratio-effect", "A"),
                Link($"link-{prefix}-effect-after", $"block-{prefix}-ratio-after", "PressureRatioAfter", $"block-{prefix}-ratio-effect", "B"),
                Link($"link-{prefix}-capacity-position", position.NodeId, position.Port, $"block-{prefix}-capacity-effect", "A"),
                Link($"link-{prefix}-capacity-maximum", $"constant-{prefix}-maximum-relief", "Value", $"block-{prefix}-capacity-effect", "B"),
                Link($"link-{prefix}-capacity-coefficient", $"constant-{prefix}-capacity-coefficient", "Value", $"block-{prefix}-capacity-effect", "C"),
                Link($"link-system-{prefix}-ratio-before", pressureRatio.NodeId, pressureRatio.Port, $"output-system-{prefix}-ratio-before", "Value"),
                Link($"link-system-{prefix}-position", position.NodeId, position.Port, $"output-system-{prefix}-position", "Value"),
                Link($"link-system-{prefix}-ratio-after", $"block-{prefix}-ratio-after", "PressureRatioAfter", $"output-system-{prefix}-ratio-after", "Value"),
                Link($"link-system-{prefix}-ratio-effect", $"block-{prefix}-ratio-effect", "Value", $"output-system-{prefix}-ratio-effect", "Value"),
                Link($"link-system-{prefix}-capacity-effect", $"block-{prefix}-capacity-effect", "Value", $"output-system-{prefix}-capacity-effect", "Value")
            ]);

            // The command source starts as the latched automatic selection and is replaced only
            // when the command mode involves an external command.
            SignalSource command = new($"block-{prefix}-automatic-command", "Value");
            // External mode clamps the external point to 0–100 % and uses that as the command; the
            // automatic nodes stay in the graph but no longer drive the valve unless automatic is
            // also in use.
            if (PlantPressureReliefCommandModes.UsesExternal(settings.CommandMode))
            {
                graph.Nodes.AddRange(
                [
                    new()
                    {
                        Id = $"point-{prefix}-external-command",
                        Kind = VisualGraphNodeKind.SystemPoint,
                        DisplayName = $"Circuit {circuit.Number} External Relief Command · {PointLabel(settings.ExternalCommandPointId)}",
                        ParentNodeId = "equipment-io",
                        ModuleId = moduleId,
                        SystemPointId = settings.ExternalCommandPointId,
                        X = 1050,
                        Y = y + 330
                    },
                    Constant($"constant-{prefix}-command-minimum", "Minimum Command · 0%", 0, "percent", 1050, y + 395, moduleId),
                    Constant($"constant-{prefix}-command-maximum", "Maximum Command · 100%", 100, "percent", 1050, y + 455, moduleId),
                    BlockForModule($"block-{prefix}-external-limit", "LIMIT · External Relief Command", "Clamp", 1300, y + 350, moduleId)
                ]);
                graph.Links.AddRange(
                [
                    Link($"link-{prefix}-external-command", $"point-{prefix}-external-command", "Value", $"block-{prefix}-external-limit", "Input"),
                    Link($"link-{prefix}-external-minimum", $"constant-{prefix}-command-minimum", "Value", $"block-{prefix}-external-limit", "Minimum"),
                    Link($"link-{prefix}-external-maximum", $"constant-{prefix}-command-maximum", "Value", $"block-{prefix}-external-limit", "Maximum")
                ]);
                command = new($"block-{prefix}-external-limit", "Value");
                // When both modes apply, the larger of the two commands wins; e.g. automatic 0 %
                // with external 40 % gives 40 %, and a latched automatic 100 % overrides any
                // external value.
                if (PlantPressureReliefCommandModes.UsesAutomatic(settings.CommandMode))
                {
                    graph.Nodes.Add(BlockForModule($"block-{prefix}-combined-command", "MAX · Automatic / External Relief Command", "Maximum", 1550, y + 270, moduleId));
                    graph.Links.AddRange(
                    [
                        Link($"link-{prefix}-combined-automatic", $"block-{prefix}-automatic-command", "Value", $"block-{prefix}-combined-command", "A"),
                        Link($"link-{prefix}-combined-external", command.NodeId, command.Port, $"block-{prefix}-combined-command", "B")
                    ]);
                    command = new($"block-{prefix}-combined-command", "Value");
                }
            }

            // The resolved command drives the position lag and the canonical command output, so
            // both always see the same command source.
            graph.Links.AddRange(
            [
                Link($"link-{prefix}-position-command", command.NodeId, command.Port, $"block-{prefix}-position-response", "Input"),
                Link($"link-system-{prefix}-command", command.NodeId, command.Port, $"output-system-{prefix}-command", "Value")
            ]);
            // A physical command output is created only when an output point is configured; the
            // canonical command is published either way.
            if (!string.IsNullOrWhiteSpace(settings.CommandOutputPointId))
            {
                graph.Nodes.Add(new()
                {
                    Id = $"output-{prefix}-physical-command",
                    Kind = VisualGraphNodeKind.Output,
                    DisplayName = $"Circuit {circuit.Number} Pressure-relief AO / Stepper Command",
                    ModuleId = moduleId,
                    SystemPointId = settings.CommandOutputPointId,
                    Comment = "Physical command publication; canonical command may alternatively be mapped through Equipment or Communication.",
                    X = 2050,
                    Y = y + 240
                });
                graph.Links.Add(Link($"link-{prefix}-physical-command", command.NodeId, command.Port, $"output-{prefix}-physical-command", "Value"));
            }
        }
    }

    /// <summary>
    /// Turns arbitrary text into an id fragment: every non-letter-or-digit character becomes '-',
    /// letters are lowercased, and leading and trailing dashes are trimmed; inner runs are not
    /// collapsed, so "Pump #2" yields "pump--2".
    /// </summary>
    private static string GraphToken(string value, int fallback)
    {
        // Null is treated as empty text so that null input reaches the fallback below.
        string token = new((value ?? string.Empty).Select(character => char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '-').ToArray());
        token = token.Trim('-');
        // If nothing usable remains (null, empty or only symbols), the numeric fallback is
        // returned as invariant-culture text, so the id does not depend on the current culture.
        return string.IsNullOrWhiteSpace(token) ? fallback.ToString(System.Globalization.CultureInfo.InvariantCulture) : token;
    }

    /// <summary>
    /// Derives a base capacity by removing the largest expected capacity gain from the scaled model
    /// rating, so that adding the gain back later reproduces the design capacity.
    /// </summary>
    internal static double ResolveDesignBaseCapacityKw(ProjectPlantCompressorDefinition compressor, bool waterCooled, double designCapacityScale)
    {
        // Starts from the rated capacity of the compressor's model.
        double modelCapacity = ResolveRatedCapacityKw(compressor.Model);
        // The gain percent comes from the economizer when one exists, regardless of cooling type;
        // otherwise, only for water-cooled plants whose interstage source is not "NotUsed", from
        // the interstage gain at design flow, with a missing interstage connection yielding 0.
        double maximumGainPercent = compressor.HeatExchangerEconomizer?.Settings.CapacityGainAtFullOpenPercent
            ?? (waterCooled && compressor.InterstageConnection?.Source != "NotUsed"
                ? compressor.InterstageConnection?.CapacityGainAtDesignFlowPercent ?? 0
                : 0);
        // A scale that is zero, negative or NaN fails the > 0 test and returns the plain model
        // rating; otherwise negative gains count as 0. E.g. 300 kW, scale 1.1, gain 10 % gives 300
        // × 1.1 / 1.10 = 300 kW.
        return !(designCapacityScale > 0)
            ? modelCapacity
            : modelCapacity * designCapacityScale / (1 + Math.Max(0, maximumGainPercent) / 100);
    }

    /// <summary>
    /// Averages a fixed per-refrigerant value over the given refrigerant names, matched
    /// case-insensitively after trimming.
    /// </summary>
    internal static double ResolveSpecificRefrigerationEffect(IEnumerable<string> refrigerants)
    {
        // Blank names are dropped; any unrecognised name counts as 180, the same as R134A.
        double[] values = refrigerants
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim().ToUpperInvariant() switch
            {
                "R134A" => 180d,
                "R513A" => 160d,
                "R1234ZE" => 150d,
                "R515B" => 150d,
                "R1234YF" => 165d,
                "R410A" => 190d,
                _ => 180d
            })
            .ToArray();
        // An input with no non-blank names returns 180; e.g. ["r134a", "R410A"] averages 180 and
        // 190 to 185.
        return values.Length == 0 ? 180 : values.Average();
    }

    /// <summary>
    /// Builds a system-point node for the water-confirmation module under the shared I/O equipment
    /// node, with the point's label appended to the display name.
    /// </summary>
    private static VisualGraphNode Point(string id, string name, string pointId, double x, double y) => new()
    {
        Id = id,
        Kind = VisualGraphNodeKind.SystemPoint,
        DisplayName = name + " · " + PointLabel(pointId),
        ParentNodeId = "equipment-io",
        ModuleId = "water-confirmation",
        SystemPointId = pointId,
        X = x,
        Y = y
    };

    /// <summary>
    /// Builds an output node under the shared I/O equipment node, defaulting to the
    /// water-confirmation module and carrying an optional logical role id; the point's label is
    /// appended to the display name.
    /// </summary>
    private static VisualGraphNode Output(
        string id,
        string name,
        string pointId,
        double x,
        double y,
        string? logicalRoleId = null,
        string moduleId = "water-confirmation") => new()
    {
        Id = id,
        Kind = VisualGraphNodeKind.Output,
        DisplayName = name + " · " + PointLabel(pointId),
        ParentNodeId = "equipment-io",
        ModuleId = moduleId,
        SystemPointId = pointId,
        LogicalRoleId = logicalRoleId,
        X = x,
        Y = y
    };
}
