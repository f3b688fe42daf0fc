/*
 * Builds the water-confirmation logic for one water system into a shared visual integration graph
 * and returns the signal that marks the water as proven. A request signal is chosen first: an
 * enable input or a constant true, optionally ANDed with a pump-enable input. That request drives
 * an on-delay timer, and the timer's output is the timed proof. The confirmation mode then adds a
 * digital proof output, a flow value compared against a minimum, or both ANDed together. The
 * result feeds the canonical system output and, when configured, a ready output. Every node is
 * placed relative to the caller's y offset.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
    /// <summary>
    /// Appends nodes and links to graph in place and returns the final proven signal, or null when
    /// the mode is "Disabled", in which case nothing is added.
    /// </summary>
    private static SignalSource AddWaterConfirmation(VisualIntegrationGraphDocument graph, ProjectPlantTopologyDefinition topology, ProjectWaterSystemDefinition waterSystem, double y)
    {
        // A missing Confirmation is replaced by a default definition, so its default Mode and
        // flags decide what gets built.
        var confirmation = waterSystem.Confirmation ?? new ProjectWaterConfirmationDefinition();
        if (confirmation.Mode == "Disabled")
        {
            // The null-forgiving operator hides that this result can be null, so callers must
            // check it before reading NodeId or Port.
            return null!;
        }

        // The comparison is ordinal and case-sensitive, so any Id other than exactly "Evaporator"
        // takes the condenser naming and labels.
        var isEvaporator = string.Equals(waterSystem.Id, "Evaporator", StringComparison.Ordinal);
        // Evaporator nodes keep the bare ids, and every other system gets a prefix, so
        // "point-water-enable" becomes "condenser-point-water-enable".
        string Id(string legacyId) => isEvaporator ? legacyId : "condenser-" + legacyId;
        string Role(string signal) => PlantIoRoles.WaterSystem(waterSystem.Id, signal);
        var systemLabel = isEvaporator ? "Evaporator" : "Condenser";
        var group = isEvaporator ? "water-confirmation" : "condenser-water-confirmation";
        // Holds the current end of the request chain; each optional stage reassigns it so the
        // timer link below attaches to the last node added.
        SignalSource requestSource;
        if (confirmation.UseEnableRequest)
        {
            graph.Nodes.Add(RoleInput(topology, Role("EnableRequest"), Id("point-water-enable"), systemLabel + " Water · Enable Request", ModuleEnableTcpEndpoint.WaterEnableInput(topology, waterSystem), 30, y, group));
            requestSource = new SignalSource(Id("point-water-enable"), "Value");
        }
        else
        {
            // A constant 1 keeps the timer input permanently high, so proof depends only on the
            // delay elapsing.
            graph.Nodes.Add(Constant(Id("constant-water-always-enabled"), systemLabel + " Water · Always Enabled", 1, "boolean", 30, y, group, null));
            requestSource = new SignalSource(Id("constant-water-always-enabled"), "Value");
        }

        if (confirmation.UsePumpEnable)
        {
            graph.Nodes.Add(RoleInput(topology, Role("PumpEnableRequest"), Id("point-pump-enable"), systemLabel + " Water · Optional Pump Enable", confirmation.PumpEnablePointId, 30, y + 75, group));
            // Both the enable request and the pump enable must be true; from here on,
            // requestSource points at this AND block.
            graph.Nodes.Add(BlockForModule(Id("block-water-request"), "AND · Enable + Pump", "AND", 285, y + 30, group, null, null));
            graph.Links.Add(Link(Id("link-water-request-enable"), requestSource.NodeId, requestSource.Port, Id("block-water-request"), "A"));
            graph.Links.Add(Link(Id("link-water-request-pump"), Id("point-pump-enable"), "Value", Id("block-water-request"), "B"));
            requestSource = new SignalSource(Id("block-water-request"), "Value");
        }

        // The "0.###" format keeps up to three decimals in the label, so 12.5 shows as "12.5" and
        // 3 as "3".
        graph.Nodes.Add(Constant(Id("constant-water-proof-delay"), systemLabel + " Water Proof Delay · " + confirmation.ProofDelaySeconds.ToString("0.###") + " s", confirmation.ProofDelaySeconds, "s", 285, y + 115, group, null));
        graph.Nodes.Add(BlockForModule(Id("block-water-proof-delay"), "TON · " + systemLabel + " Water Available", "OnDelay", 540, y + 30, group, "ResetOnActivation", null));
        graph.Links.Add(Link(Id("link-water-proof-request"), requestSource.NodeId, requestSource.Port, Id("block-water-proof-delay"), "Input"));
        graph.Links.Add(Link(Id("link-water-proof-delay"), Id("constant-water-proof-delay"), "Value", Id("block-water-proof-delay"), "Delay"));
        // The timer output is the base proof that every branch below uses, either directly or
        // through the flow logic.
        var timedProofSource = new SignalSource(Id("block-water-proof-delay"), "Value");
        if (PlantWaterConfirmationModes.HasDigitalProof(confirmation.Mode))
        {
            // The digital proof output mirrors the timed proof and is written with the FlowSwitch
            // role.
            graph.Nodes.Add(Output(Id("output-water-digital-proof"), systemLabel + " Water Digital Proof", confirmation.DigitalProofOutputPointId, 800, y, Role("FlowSwitch"), group));
            graph.Links.Add(Link(Id("link-water-digital-proof"), timedProofSource.NodeId, timedProofSource.Port, Id("output-water-digital-proof"), "Value"));
        }

        // Stays the timed proof unless the analog branch replaces it.
        var provenSource = timedProofSource;
        if (PlantWaterConfirmationModes.HasAnalogFlow(confirmation.Mode))
        {
            // Flow is expressed as a percentage of full scale and clamped to 0..100, so 30 of 40
            // kg/s gives 75 and 50 of 40 gives 125, clamped to 100.
            var normalPercent = Math.Clamp(confirmation.NormalFlowKgPerSecond / confirmation.AnalogFullScaleKgPerSecond * 100.0, 0, 100);
            var minimumPercent = Math.Clamp(confirmation.MinimumFlowKgPerSecond / confirmation.AnalogFullScaleKgPerSecond * 100.0, 0, 100);
            // The select block is wired with the timed proof as Condition, normal flow on A and 0%
            // on B, so the analog and system flow outputs follow the proof state.
            graph.Nodes.AddRange(
            [
                Constant(Id("constant-water-flow-on"), systemLabel + " Normal Flow · " + normalPercent.ToString("0.###") + "%", normalPercent, "percent", 540, y + 150, group, null),
                Constant(Id("constant-water-flow-off"), systemLabel + " No Flow · 0%", 0, "percent", 540, y + 215, group, null),
                BlockForModule(Id("block-water-flow-select"), "SELECT · Simulated " + systemLabel + " Water Flow", "Select", 800, y + 145, group, null, null),
                Output(Id("output-water-analog-flow"), systemLabel + " Analog Water Flow", confirmation.AnalogFlowOutputPointId, 1060, y + 145, Role("FlowSensor"), group),
                CanonicalOutput(Id("output-system-water-flow"), "System · " + systemLabel + " Water Flow", PlantSystemSignalIds.WaterFlowPercent(waterSystem.Id), 1580, y + 210, group),
                Constant(Id("constant-water-minimum-flow"), systemLabel + " Minimum Flow · " + minimumPercent.ToString("0.###") + "%", minimumPercent, "percent", 800, y + 235, group, null),
                BlockForModule(Id("block-water-flow-valid"), "COMPARE · Flow Above Minimum", "Compare", 1060, y + 235, group, null, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["Operator"] = 0 })
            ]);
            graph.Links.AddRange(
            [
                Link(Id("link-water-flow-condition"), timedProofSource.NodeId, timedProofSource.Port, Id("block-water-flow-select"), "Condition"),
                Link(Id("link-water-flow-on"), Id("constant-water-flow-on"), "Value", Id("block-water-flow-select"), "A"),
                Link(Id("link-water-flow-off"), Id("constant-water-flow-off"), "Value", Id("block-water-flow-select"), "B"),
                Link(Id("link-water-analog-output"), Id("block-water-flow-select"), "Value", Id("output-water-analog-flow"), "Value"),
                Link(Id("link-system-water-flow"), Id("block-water-flow-select"), "Value", Id("output-system-water-flow"), "Value"),
                Link(Id("link-water-flow-valid-value"), Id("block-water-flow-select"), "Value", Id("block-water-flow-valid"), "A"),
                Link(Id("link-water-flow-valid-minimum"), Id("constant-water-minimum-flow"), "Value", Id("block-water-flow-valid"), "B")
            ]);
            // Once analog flow is present, proof comes from the flow comparison against the
            // minimum rather than from the timer alone.
            provenSource = new SignalSource(Id("block-water-flow-valid"), "Value");
            // This check sits inside the analog branch, so Combined only takes effect when
            // HasAnalogFlow accepts that mode.
            if (confirmation.Mode == "Combined")
            {
                graph.Nodes.Add(BlockForModule(Id("block-water-combined-proof"), "AND · Digital + Analog " + systemLabel + " Water Proof", "AND", 1320, y + 100, group, null, null));
                graph.Links.Add(Link(Id("link-water-combined-digital"), timedProofSource.NodeId, timedProofSource.Port, Id("block-water-combined-proof"), "A"));
                graph.Links.Add(Link(Id("link-water-combined-analog"), provenSource.NodeId, provenSource.Port, Id("block-water-combined-proof"), "B"));
                provenSource = new SignalSource(Id("block-water-combined-proof"), "Value");
            }
        }
        else
        {
            // If full scale is not positive, normal flow is used as the scale: normal 20 with full
            // scale 0 gives 100%. If both are at or below zero, the percentage is 0.
            var analogDisplayFullScale = confirmation.AnalogFullScaleKgPerSecond > 0 ? confirmation.AnalogFullScaleKgPerSecond : confirmation.NormalFlowKgPerSecond;
            var configuredPercent = analogDisplayFullScale > 0
                ? Math.Clamp(confirmation.NormalFlowKgPerSecond / analogDisplayFullScale * 100.0, 0, 100)
                : 0;
            // Without analog mode, no device flow output is written; only the canonical system
            // flow is published, and its description states the kg/s basis.
            graph.Nodes.AddRange(
            [
                Constant(Id("constant-water-flow-on"), systemLabel + " Configured Flow · " + configuredPercent.ToString("0.###") + "%", configuredPercent, "percent", 800, y + 145, group, confirmation.NormalFlowKgPerSecond.ToString("0.###") + " kg/s of configured " + analogDisplayFullScale.ToString("0.###") + " kg/s design flow while digital proof is active."),
                Constant(Id("constant-water-flow-off"), systemLabel + " No Flow · 0%", 0, "percent", 800, y + 215, group, null),
                BlockForModule(Id("block-water-flow-select"), "SELECT · Configured " + systemLabel + " Water Flow", "Select", 1060, y + 145, group, null, null),
                CanonicalOutput(Id("output-system-water-flow"), "System · " + systemLabel + " Water Flow", PlantSystemSignalIds.WaterFlowPercent(waterSystem.Id), 1580, y + 210, group)
            ]);
            graph.Links.AddRange(
            [
                Link(Id("link-water-flow-condition"), timedProofSource.NodeId, timedProofSource.Port, Id("block-water-flow-select"), "Condition"),
                Link(Id("link-water-flow-on"), Id("constant-water-flow-on"), "Value", Id("block-water-flow-select"), "A"),
                Link(Id("link-water-flow-off"), Id("constant-water-flow-off"), "Value", Id("block-water-flow-select"), "B"),
                Link(Id("link-system-water-flow"), Id("block-water-flow-select"), "Value", Id("output-system-water-flow"), "Value")
            ]);
        }

        // The canonical proven output is added for every mode that reaches here, whichever branch
        // produced provenSource.
        graph.Nodes.Add(CanonicalOutput(Id("output-system-water-proven"), "System · " + systemLabel + " Water Proven", PlantSystemSignalIds.WaterProven(waterSystem.Id), 1580, y + 285, group));
        graph.Links.Add(Link(Id("link-system-water-proven"), provenSource.NodeId, provenSource.Port, Id("output-system-water-proven"), "Value"));
        // The ready output is optional and carries the same proven signal under the Proven role.
        if (confirmation.WriteReadyOutput)
        {
            graph.Nodes.Add(Output(Id("output-water-ready"), systemLabel + " Water Ready", confirmation.ReadyOutputPointId, 1580, y + 100, Role("Proven"), group));
            graph.Links.Add(Link(Id("link-water-ready"), provenSource.NodeId, provenSource.Port, Id("output-water-ready"), "Value"));
        }

        // Returned so the caller can wire other logic to this system's proven state.
        return provenSource;
    }
}
