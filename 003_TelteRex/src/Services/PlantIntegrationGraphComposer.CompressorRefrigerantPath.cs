/*
 * Builds the refrigerant mass-flow part of a plant integration graph by appending nodes and links
 * to a shared graph document. For each compressor, AddCompressorRefrigerantPath wires a suction
 * flow, an interstage injection flow, a discharge flow and a main-liquid return flow, and
 * publishes each one as a canonical system output. It returns those four signal sources as a
 * CompressorRefrigerantSignals value, and AddCircuitMassBalance later sums them per circuit to get
 * a mass-balance residual. Nodes and links refer to each other only through composed id strings,
 * so every id format here must match exactly between the node that produces a signal and the link
 * that reads it, including links to nodes added elsewhere in the graph. AddSignalSum folds any
 * number of signals into a tree of Sum blocks of limited width.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
    /// <summary>
    /// Adds one compressor's flow nodes under a single module id, with each sub-path offset from
    /// the (x, y) anchor. It returns the node and port pairs that downstream circuit accounting
    /// reads. The interstage and main-liquid branches always end in a node with the same id,
    /// whichever configuration is chosen, so the output links further down do not depend on the
    /// branch taken.
    /// </summary>
    private static CompressorRefrigerantSignals AddCompressorRefrigerantPath(
        VisualIntegrationGraphDocument graph,
        ProjectPlantTopologyDefinition topology,
        ProjectPlantCompressorDefinition compressor,
        IReadOnlyList<ProjectPlantCompressorDefinition> circuitCompressors,
        double x,
        double y)
    {
        // Every node added for this compressor, including the superheat nodes, carries this module
        // id so they are grouped together.
        var moduleId = $"compressor-{compressor.Number}-refrigerant-path";
        // Short prefix used in all node and link ids, for example compressor 3 gives "c3" and node
        // ids such as "block-c3-suction-flow".
        var source = $"c{compressor.Number}";
        // This is a reference to the MassFlow port of the suction block added just below, so the
        // node id here must equal that block's id.
        var suctionFlow = new SignalSource($"block-{source}-suction-flow", "MassFlow");
        // The compressor's single refrigerant is passed in as a one-element collection, and the
        // resolved value becomes the suction block's specific refrigeration effect parameter.
        var specificRefrigerationEffect = ResolveSpecificRefrigerationEffect([compressor.Refrigerant]);
        // The boolean constant of 1 only records the configured main-liquid path and interstage
        // source in its label. The suction mass-flow block is then placed 250 units to the right
        // of it.
        graph.Nodes.AddRange([
            Constant(
                $"constant-{source}-path-configured",
                $"C{compressor.Number} · {compressor.MainLiquidPath} · {compressor.InterstageConnection.Source}",
                1,
                "boolean",
                x,
                y,
                moduleId,
                "Explicit main-liquid and interstage assignments are independent and editable."),
            EconomizerBlock(
                $"block-{source}-suction-flow",
                $"C{compressor.Number} Suction Mass Flow",
                "RefrigerantMassFlow",
                x + 250,
                y,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["SpecificRefrigerationEffectKjPerKg"] = specificRefrigerationEffect
                },
                "Derived from base compressor cooling only; interstage capacity is not double-counted.")
        ]);
        // Feeds the suction block's Capacity input from the Cooling port of the compressor's
        // contribution block. That block must already exist in the graph under exactly
        // "block-contribution-{Number}".
        graph.Links.Add(Link(
            $"link-{source}-suction-flow",
            $"block-contribution-{compressor.Number}",
            "Cooling",
            suctionFlow.NodeId,
            "Capacity"));

        // The interstage source string is matched exactly against "NotUsed", so the comparison is
        // case-sensitive. Its slot is used in a label below and is returned with the signals.
        var interstage = compressor.InterstageConnection;
        var interstageSlot = PlantInterstageSourceTypes.Slot(interstage.Source);
        SignalSource interstageFlow;
        // These two stay null when the interstage is not used. solenoidState is assigned only when
        // a solenoid valve is configured.
        SignalSource? solenoidState = null;
        SignalSource? effectivePosition = null;
        if (interstage.Source == "NotUsed")
        {
            // An unused interstage is a constant 0 kg/s that takes the same id as the final
            // interstage flow node of the used branch. The discharge sum and the outputs therefore
            // link to one id in either case.
            graph.Nodes.Add(Constant(
                $"block-{source}-interstage-flow",
                $"C{compressor.Number} Interstage Not Used",
                0,
                "kg_s",
                x + 500,
                y + 90,
                moduleId));
            interstageFlow = new SignalSource($"block-{source}-interstage-flow", "Value");
        }
        else
        {
            // A solenoid command input is added only when the interstage has a solenoid valve. Its
            // value later drives either the 0/100% select or the flow permissive.
            if (interstage.HasSolenoidValve)
            {
                graph.Nodes.Add(RoleInput(
                    topology,
                    PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstageSolenoidCommand"),
                    $"point-{source}-interstage-solenoid",
                    $"C{compressor.Number} Interstage Solenoid",
                    interstage.SolenoidCommandPointId,
                    x,
                    y + 300,
                    moduleId));
                solenoidState = new SignalSource($"point-{source}-interstage-solenoid", "Value");
            }
            // Builds the modulating valve group's position signal. Per-index command and feedback
            // roles are created, for example index 2 gives "InterstageValveCommand2" and
            // "InterstageValvePositionFeedback2". A null result sends the code to the
            // solenoid-position branch below.
            effectivePosition = AddValveGroupPosition(
                graph,
                topology,
                interstage.ModulatingValveGroup,
                $"{source}-interstage",
                $"C{compressor.Number} Interstage",
                moduleId,
                x,
                y + 120,
                index => PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"InterstageValveCommand{index}"),
                index => PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"InterstageValvePositionFeedback{index}"));
            // With no modulating position available, the position is synthesised from the
            // solenoid. The Select block picks input A (100%) or input B (0%) according to its
            // Condition, so a true solenoid state yields 100% and a false one yields 0%.
            if (effectivePosition is null)
            {
                graph.Nodes.AddRange([
                    Constant($"constant-{source}-interstage-open", "Interstage Open · 100%", 100, "percent", x + 250, y + 300, moduleId),
                    Constant($"constant-{source}-interstage-closed", "Interstage Closed · 0%", 0, "percent", x + 250, y + 360, moduleId),
                    EconomizerBlock(
                        $"block-{source}-interstage-solenoid-position",
                        $"C{compressor.Number} Interstage Solenoid Position",
                        "Select",
                        x + 500,
                        y + 300,
                        moduleId,
                        comment: "Solenoid-only injection is exactly 0% closed or 100% open.")
                ]);
                // Condition comes from the solenoid point, A from the open constant and B from the
                // closed constant. The port names must match what the Select block expects.
                graph.Links.AddRange([
                    Link(
                        $"link-{source}-interstage-solenoid-condition",
                        solenoidState!.NodeId,
                        solenoidState.Port,
                        $"block-{source}-interstage-solenoid-position",
                        "Condition"),
                    Link(
                        $"link-{source}-interstage-solenoid-open",
                        $"constant-{source}-interstage-open",
                        "Value",
                        $"block-{source}-interstage-solenoid-position",
                        "A"),
                    Link(
                        $"link-{source}-interstage-solenoid-closed",
                        $"constant-{source}-interstage-closed",
                        "Value",
                        $"block-{source}-interstage-solenoid-position",
                        "B")
                ]);
                // From here on, the Select output stands in for the valve position. The raw-flow
                // link and the published position output both read it.
                effectivePosition = new SignalSource($"block-{source}-interstage-solenoid-position", "Value");
            }

            // Converts the effective valve position into an injection mass flow, scaled by the
            // configured design injection mass flow. The label shows that value to three decimals
            // together with the circuit number and interstage slot.
            graph.Nodes.Add(EconomizerBlock(
                $"block-{source}-interstage-raw-flow",
                $"C{compressor.Number} Interstage Injection Mass Flow",
                "ValveMassFlow",
                x + 1120,
                y + 120,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["DesignMassFlowKgPerSecond"] = interstage.DesignInjectionMassFlowKgPerSecond
                },
                $"Design injection {interstage.DesignInjectionMassFlowKgPerSecond:0.###} kg/s from FTE {compressor.CircuitNumber}{interstageSlot}."));
            graph.Links.Add(Link(
                $"link-{source}-interstage-valve-flow",
                effectivePosition.NodeId,
                effectivePosition.Port,
                $"block-{source}-interstage-raw-flow",
                "ValvePosition"));
            // The flow source is rebound in steps (raw, then optionally gated) so that only the
            // last stage feeds the final smoothing node.
            var interstageFlowSource = new SignalSource($"block-{source}-interstage-raw-flow", "MassFlow");
            // The permissive gate is inserted only when a solenoid exists and the modulating group
            // has at least one enabled valve. The analog flow then passes through a QualityGate
            // whose Enable input is the solenoid state.
            if (solenoidState is not null &&
                EnabledValveCount(interstage.ModulatingValveGroup) > 0)
            {
                graph.Nodes.Add(EconomizerBlock(
                    $"block-{source}-interstage-permissive",
                    $"C{compressor.Number} Interstage Solenoid Permissive",
                    "QualityGate",
                    x + 1340,
                    y + 120,
                    moduleId,
                    comment: "A closed solenoid forces injection mass flow to zero regardless of analog valve position."));
                graph.Links.AddRange([
                    Link(
                        $"link-{source}-interstage-permissive-flow",
                        interstageFlowSource.NodeId,
                        interstageFlowSource.Port,
                        $"block-{source}-interstage-permissive",
                        "Input"),
                    Link(
                        $"link-{source}-interstage-permissive-enable",
                        solenoidState.NodeId,
                        solenoidState.Port,
                        $"block-{source}-interstage-permissive",
                        "Enable")
                ]);
                // After gating, downstream nodes read the gate's Value port instead of the raw
                // MassFlow port.
                interstageFlowSource = new SignalSource($"block-{source}-interstage-permissive", "Value");
            }
            // Smooths the injection flow with a sensor-style response, with InitializeAtReset set
            // to 1. This node's id is the one shared with the NotUsed constant, so callers and
            // outputs always bind to it.
            graph.Nodes.Add(EconomizerBlock(
                $"block-{source}-interstage-flow",
                $"C{compressor.Number} Effective Interstage Flow",
                "SensorResponse",
                x + 1560,
                y + 120,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["InitializeAtReset"] = 1
                },
                "Stable final injection node used by compressor capacity, discharge flow, FTE balance, and canonical publication."));
            graph.Links.Add(Link(
                $"link-{source}-interstage-effective-flow",
                interstageFlowSource.NodeId,
                interstageFlowSource.Port,
                $"block-{source}-interstage-flow",
                "Input"));
            // The time constant comes from the compressor's injection response seconds and is
            // wired into the response block's TimeConstant input.
            graph.Nodes.Add(Constant(
                $"constant-{source}-injection-response",
                "Injection response",
                compressor.InjectionResponse.ResponseSeconds,
                "s",
                x + 1340,
                y + 210,
                moduleId));
            graph.Links.Add(Link(
                $"link-{source}-injection-response-time",
                $"constant-{source}-injection-response",
                "Value",
                $"block-{source}-interstage-flow",
                "TimeConstant"));
            // Downstream consumers read the smoothed value, not the raw or gated flow.
            interstageFlow = new SignalSource($"block-{source}-interstage-flow", "Value");
            // Publishes the effective interstage position, whether it comes from the valve group
            // or from the solenoid select, as the compressor's economizer stepper position system
            // signal.
            graph.Nodes.Add(CanonicalEconomizerOutput(
                $"output-system-{source}-interstage-position",
                $"System · C{compressor.Number} Interstage Valve Position",
                PlantSystemSignalIds.CompressorEconomizerStepperPosition(compressor.Number),
                x + 1810,
                y + 280,
                moduleId));
            graph.Links.Add(Link(
                $"link-system-{source}-interstage-position",
                effectivePosition.NodeId,
                effectivePosition.Port,
                $"output-system-{source}-interstage-position",
                "Value"));
            // Superheat nodes are placed 430 units below the anchor. They are added only for a
            // used interstage, and only when both measurement points are configured.
            AddMeasuredInterstageSuperheat(graph, topology, compressor, x, y + 430, moduleId);
        }

        // Discharge flow is computed as input A plus input B, with A being suction and B being
        // interstage. When the interstage is not used, B is the constant 0, so discharge equals
        // suction.
        graph.Nodes.Add(EconomizerBlock(
            $"block-{source}-discharge-flow",
            $"C{compressor.Number} Discharge Mass Flow",
            "Sum",
            x + 1810,
            y,
            moduleId,
            comment: "Discharge mass flow equals suction mass flow plus interstage injection mass flow."));
        graph.Links.AddRange([
            Link(
                $"link-{source}-discharge-suction",
                suctionFlow.NodeId,
                suctionFlow.Port,
                $"block-{source}-discharge-flow",
                "A"),
            Link(
                $"link-{source}-discharge-interstage",
                interstageFlow.NodeId,
                interstageFlow.Port,
                $"block-{source}-discharge-flow",
                "B")
        ]);
        var dischargeFlow = new SignalSource($"block-{source}-discharge-flow", "Value");

        // The main-liquid path string selects one of three cases: "NotUsed",
        // "DirectCondenserToEvaporator", or any other value, which is treated as a shared
        // economizer slot.
        SignalSource mainLiquidFlow;
        if (compressor.MainLiquidPath == "NotUsed")
        {
            // Same id as the other branches' main-liquid node. The constant 0 keeps the compressor
            // in the circuit sum without adding any return flow.
            graph.Nodes.Add(Constant(
                $"block-{source}-main-liquid-flow",
                $"C{compressor.Number} Main Liquid Path Not Used",
                0,
                "kg_s",
                x + 1120,
                y + 720,
                moduleId,
                "The compressor remains visible, but contributes zero liquid return until a main path is configured."));
            mainLiquidFlow = new SignalSource($"block-{source}-main-liquid-flow", "Value");
        }
        else if (compressor.MainLiquidPath == "DirectCondenserToEvaporator")
        {
            // The direct path gets its own valve group position, using per-index roles such as
            // "DirectValveCommand1", and its position feeds a valve mass-flow block.
            var directPosition = AddValveGroupPosition(
                graph,
                topology,
                compressor.DirectLiquidValveGroup,
                $"{source}-direct-liquid",
                $"C{compressor.Number} Direct Liquid",
                moduleId,
                x,
                y + 720,
                index => PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"DirectValveCommand{index}"),
                index => PlantIoRoles.CompressorRefrigerantPath(compressor.Number, $"DirectValvePositionFeedback{index}"));
            graph.Nodes.Add(EconomizerBlock(
                $"block-{source}-main-liquid-flow",
                $"C{compressor.Number} Direct Main-liquid Mass Flow",
                "ValveMassFlow",
                x + 1120,
                y + 720,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["DesignMassFlowKgPerSecond"] = compressor.MainLiquidDesignMassFlowKgPerSecond
                },
                "Individual TT condenser-to-evaporator liquid path."));
            graph.Links.Add(Link(
                $"link-{source}-main-liquid-direct",
                directPosition.NodeId,
                directPosition.Port,
                $"block-{source}-main-liquid-flow",
                "ValvePosition"));
            // The direct path exposes the MassFlow port, while the other two branches expose
            // Value. The returned SignalSource records which port to use.
            mainLiquidFlow = new SignalSource($"block-{source}-main-liquid-flow", "MassFlow");
        }
        else
        {
            // Any other path value is expected to map to a slot. The null-forgiving operator means
            // a null slot is not handled here.
            var slot = PlantMainLiquidPathTypes.Slot(compressor.MainLiquidPath)!;
            // Collects every compressor in the circuit whose main-liquid path resolves to the same
            // slot, so the shared feed flow can be split among them.
            var sharedCompressors = circuitCompressors
                .Where(item => PlantMainLiquidPathTypes.Slot(item.MainLiquidPath) == slot)
                .ToArray();
            // Splits the feed by rated capacity. For example, two compressors rated 100 kW and 300
            // kW on one slot get shares of 0.25 and 0.75. A total of zero or less gives a share of
            // 0 rather than dividing by zero.
            var capacityTotal = sharedCompressors.Sum(item => ResolveRatedCapacityKw(item.Model));
            var share = capacityTotal <= 0
                ? 0
                : ResolveRatedCapacityKw(compressor.Model) / capacityTotal;
            // A Scale block multiplies the common feed flow by this compressor's share. The label
            // shows the share as a percentage to one decimal.
            graph.Nodes.Add(EconomizerBlock(
                $"block-{source}-main-liquid-flow",
                $"C{compressor.Number} FTE {slot} Main-liquid Share",
                "Scale",
                x + 1120,
                y + 720,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["Scale"] = share },
                $"Capacity-based share {share:P1} of the common FTE {compressor.CircuitNumber}{slot} evaporator-feed flow."));
            // The source id lowercases the slot, so circuit 2 with slot "A" reads
            // "block-econ-2a-outlet-flow". That node must exist under this exact id.
            graph.Links.Add(Link(
                $"link-{source}-main-liquid-fte",
                $"block-econ-{compressor.CircuitNumber}{slot.ToLowerInvariant()}-outlet-flow",
                "MassFlow",
                $"block-{source}-main-liquid-flow",
                "A"));
            mainLiquidFlow = new SignalSource($"block-{source}-main-liquid-flow", "Value");
        }

        // Four canonical outputs are stacked 70 units apart at the right edge of the module, one
        // for each returned flow signal.
        graph.Nodes.AddRange([
            CanonicalEconomizerOutput(
                $"output-system-{source}-suction-flow",
                $"System · C{compressor.Number} Suction Mass Flow",
                PlantSystemSignalIds.CompressorSuctionMassFlow(compressor.Number),
                x + 2050,
                y,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{source}-interstage-flow",
                $"System · C{compressor.Number} Interstage Mass Flow",
                PlantSystemSignalIds.CompressorInterstageMassFlow(compressor.Number),
                x + 2050,
                y + 70,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{source}-discharge-flow",
                $"System · C{compressor.Number} Discharge Mass Flow",
                PlantSystemSignalIds.CompressorDischargeMassFlow(compressor.Number),
                x + 2050,
                y + 140,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{source}-main-liquid-flow",
                $"System · C{compressor.Number} Main-liquid Mass Flow",
                PlantSystemSignalIds.CompressorMainLiquidMassFlow(compressor.Number),
                x + 2050,
                y + 210,
                moduleId)
        ]);
        // Each output is linked from whichever node and port the branches above selected, so the
        // published ids stay the same across all configurations.
        graph.Links.AddRange([
            Link($"link-system-{source}-suction-flow", suctionFlow.NodeId, suctionFlow.Port, $"output-system-{source}-suction-flow", "Value"),
            Link($"link-system-{source}-interstage-flow", interstageFlow.NodeId, interstageFlow.Port, $"output-system-{source}-interstage-flow", "Value"),
            Link($"link-system-{source}-discharge-flow", dischargeFlow.NodeId, dischargeFlow.Port, $"output-system-{source}-discharge-flow", "Value"),
            Link($"link-system-{source}-main-liquid-flow", mainLiquidFlow.NodeId, mainLiquidFlow.Port, $"output-system-{source}-main-liquid-flow", "Value")
        ]);

        // Returns the compressor number, the four flow signals and the interstage slot for
        // circuit-level accounting.
        return new CompressorRefrigerantSignals(
            compressor.Number,
            suctionFlow,
            interstageFlow,
            dischargeFlow,
            mainLiquidFlow,
            interstageSlot);
    }

    /// <summary>
    /// Adds measured interstage temperature and pressure inputs, a saturation temperature
    /// calculated from pressure, the resulting superheat, and its error against the setpoint. All
    /// of these are also published as system outputs.
    /// </summary>
    private static void AddMeasuredInterstageSuperheat(
        VisualIntegrationGraphDocument graph,
        ProjectPlantTopologyDefinition topology,
        ProjectPlantCompressorDefinition compressor,
        double x,
        double y,
        string moduleId)
    {
        var interstage = compressor.InterstageConnection;
        // Without both a temperature point and a pressure point no superheat can be formed, so
        // nothing is added, not even the pressure or temperature outputs.
        if (string.IsNullOrWhiteSpace(interstage.TemperatureSourcePointId) ||
            string.IsNullOrWhiteSpace(interstage.PressureSourcePointId))
        {
            return;
        }

        // A separate prefix such as "c3-interstage-measured" keeps these ids apart from the main
        // interstage nodes.
        var source = $"c{compressor.Number}-interstage-measured";
        // The refrigerant's saturation curve supplies an offset in °C and a slope in °C per psig,
        // which are passed to the saturation block as parameters.
        var curve = ResolveSaturationCurve(compressor.Refrigerant);
        graph.Nodes.AddRange([
            RoleInput(
                topology,
                PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstageTemperatureSource"),
                $"point-{source}-temperature",
                $"C{compressor.Number} Interstage Temperature Source",
                interstage.TemperatureSourcePointId,
                x,
                y,
                moduleId),
            RoleInput(
                topology,
                PlantIoRoles.CompressorRefrigerantPath(compressor.Number, "InterstagePressureSource"),
                $"point-{source}-pressure",
                $"C{compressor.Number} Interstage Pressure Source",
                interstage.PressureSourcePointId,
                x,
                y + 70,
                moduleId),
            EconomizerBlock(
                $"block-{source}-saturation",
                $"C{compressor.Number} Interstage Saturation Temperature",
                "RefrigerantSaturationTemperature",
                x + 250,
                y + 70,
                moduleId,
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["TemperatureOffsetC"] = curve.OffsetC,
                    ["TemperaturePerPsigC"] = curve.SlopeCPerPsig
                },
                $"Configured {compressor.Refrigerant} saturation curve."),
            EconomizerBlock(
                $"block-{source}-superheat",
                $"C{compressor.Number} Measured Interstage Superheat",
                "Superheat",
                x + 500,
                y,
                moduleId,
                comment: "Measured temperature minus saturation temperature calculated from the selected pressure source."),
            Constant(
                $"constant-{source}-setpoint",
                $"Interstage Superheat Setpoint · {interstage.SuperheatSetpointKelvin:0.###} K",
                interstage.SuperheatSetpointKelvin,
                "deltaK",
                x + 500,
                y + 100,
                moduleId),
            EconomizerBlock(
                $"block-{source}-error",
                $"C{compressor.Number} Interstage Superheat Error",
                "Difference",
                x + 750,
                y,
                moduleId,
                comment: "Positive means measured superheat is above setpoint."),
            CanonicalEconomizerOutput(
                $"output-system-{source}-pressure",
                $"System · C{compressor.Number} Interstage Pressure",
                PlantSystemSignalIds.CompressorEconomizerInterstagePressure(compressor.Number),
                x + 1000,
                y + 60,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{source}-temperature",
                $"System · C{compressor.Number} Interstage Temperature",
                PlantSystemSignalIds.CompressorEconomizerInterstageTemperature(compressor.Number),
                x + 1000,
                y + 120,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{source}-superheat",
                $"System · C{compressor.Number} Interstage Superheat",
                PlantSystemSignalIds.CompressorEconomizerInterstageSuperheat(compressor.Number),
                x + 1250,
                y + 30,
                moduleId),
            CanonicalEconomizerOutput(
                $"output-system-{source}-error",
                $"System · C{compressor.Number} Interstage Superheat Error",
                PlantSystemSignalIds.CompressorEconomizerSuperheatError(compressor.Number),
                x + 1250,
                y + 100,
                moduleId)
        ]);
        // Pressure feeds saturation, and temperature minus saturation gives superheat. The error
        // is superheat (A) minus setpoint (B); for example, 8 K measured against a 5 K setpoint
        // gives +3. The raw pressure and temperature points are also published directly.
        graph.Links.AddRange([
            Link($"link-{source}-saturation-pressure", $"point-{source}-pressure", "Value", $"block-{source}-saturation", "Pressure"),
            Link($"link-{source}-superheat-temperature", $"point-{source}-temperature", "Value", $"block-{source}-superheat", "Temperature"),
            Link($"link-{source}-superheat-saturation", $"block-{source}-saturation", "Temperature", $"block-{source}-superheat", "SaturationTemperature"),
            Link($"link-{source}-error-value", $"block-{source}-superheat", "Superheat", $"block-{source}-error", "A"),
            Link($"link-{source}-error-setpoint", $"constant-{source}-setpoint", "Value", $"block-{source}-error", "B"),
            Link($"link-system-{source}-pressure", $"point-{source}-pressure", "Value", $"output-system-{source}-pressure", "Value"),
            Link($"link-system-{source}-temperature", $"point-{source}-temperature", "Value", $"output-system-{source}-temperature", "Value"),
            Link($"link-system-{source}-superheat", $"block-{source}-superheat", "Superheat", $"output-system-{source}-superheat", "Value"),
            Link($"link-system-{source}-error", $"block-{source}-error", "Value", $"output-system-{source}-error", "Value")
        ]);
    }

    /// <summary>
    /// Computes one circuit's residual as the circuit's compressor mass flow minus the sum of all
    /// main-liquid and interstage return flows of its compressors. Zero means the flows balance.
    /// </summary>
    private static void AddCircuitMassBalance(
        VisualIntegrationGraphDocument graph,
        int circuitNumber,
        IReadOnlyList<CompressorRefrigerantSignals> paths,
        double x,
        double y,
        string moduleId)
    {
        // Each compressor contributes its main-liquid signal followed by its interstage signal.
        // With no paths the sum is a constant 0, and with a single signal that signal is used
        // directly, without a Sum node.
        var returnFlow = AddSignalSum(
            graph,
            $"block-circuit-{circuitNumber}-return-flow",
            $"Circuit {circuitNumber} Main-liquid + Interstage Return Flow",
            paths.SelectMany(item => new[] { item.MainLiquid, item.Interstage }).ToArray(),
            x + 480,
            y,
            moduleId,
            "All evaporator-feed liquid and FTE interstage branches returning to compressor suction/discharge accounting.");
        graph.Nodes.AddRange([
            EconomizerBlock(
                $"block-circuit-{circuitNumber}-mass-balance-residual",
                $"Circuit {circuitNumber} Refrigerant Mass-balance Residual",
                "Difference",
                x + 730,
                y,
                moduleId,
                comment: "Compressor discharge minus main-liquid and interstage return flow; zero is balanced."),
            CanonicalEconomizerOutput(
                $"output-system-circuit-{circuitNumber}-mass-balance-residual",
                $"System · Circuit {circuitNumber} Mass-balance Residual",
                PlantSystemSignalIds.CircuitMassBalanceResidual(circuitNumber),
                x + 980,
                y,
                moduleId)
        ]);
        // Input A reads "block-circuit-{n}-mass-flow", which must exist in the graph under that
        // id. Input B reads whatever node AddSignalSum returned.
        graph.Links.AddRange([
            Link($"link-circuit-{circuitNumber}-residual-discharge", $"block-circuit-{circuitNumber}-mass-flow", "Value", $"block-circuit-{circuitNumber}-mass-balance-residual", "A"),
            Link($"link-circuit-{circuitNumber}-residual-return", returnFlow.NodeId, returnFlow.Port, $"block-circuit-{circuitNumber}-mass-balance-residual", "B"),
            Link($"link-system-circuit-{circuitNumber}-mass-balance-residual", $"block-circuit-{circuitNumber}-mass-balance-residual", "Value", $"output-system-circuit-{circuitNumber}-mass-balance-residual", "Value")
        ]);
    }

    /// <summary>
    /// Returns a signal equal to the sum of the sources, building a tree of Sum blocks that each
    /// take at most SumPorts.Length inputs. When a Sum node is needed, the final node carries the
    /// requested id; intermediate nodes get stage-numbered ids.
    /// </summary>
    private static SignalSource AddSignalSum(
        VisualIntegrationGraphDocument graph,
        string id,
        string displayName,
        IReadOnlyList<SignalSource> sources,
        double x,
        double y,
        string moduleId,
        string? comment = null)
    {
        // An empty input list still produces a real node, a constant 0 kg/s under the requested
        // id, so callers always get a signal to link to.
        if (sources.Count == 0)
        {
            graph.Nodes.Add(Constant(id, displayName + " · 0", 0, "kg_s", x, y, moduleId, comment));
            return new SignalSource(id, "Value");
        }

        // A single source is returned as is, so no node is added and the requested id and display
        // name are not used.
        if (sources.Count == 1)
        {
            return sources[0];
        }

        // Reduces layer by layer: each pass groups the current signals into chunks of
        // SumPorts.Length, sums each chunk, and repeats on the chunk results until one signal
        // remains.
        var layer = sources.ToList();
        var stage = 1;
        while (layer.Count > 1)
        {
            var next = new List<SignalSource>();
            // If SumPorts had four entries, ten sources would form chunks of 4, 4 and 2, giving
            // nodes "id-stage-1-1" to "id-stage-1-3". The next pass would then sum those three
            // into the node named "id".
            for (var offset = 0; offset < layer.Count; offset += SumPorts.Length)
            {
                var inputs = layer.Skip(offset).Take(SumPorts.Length).ToArray();
                // A lone leftover in a chunk is carried into the next layer unchanged instead of
                // getting a one-input Sum block.
                if (inputs.Length == 1)
                {
                    next.Add(inputs[0]);
                    continue;
                }

                // The requested id is used only when the whole layer fits in one block, which is
                // the final stage; earlier nodes are named by stage and chunk index. Each stage is
                // shifted 210 units right, and each chunk 80 units down.
                var nodeId = layer.Count <= SumPorts.Length && offset == 0
                    ? id
                    : $"{id}-stage-{stage}-{offset / SumPorts.Length + 1}";
                graph.Nodes.Add(EconomizerBlock(
                    nodeId,
                    displayName,
                    "Sum",
                    x + (stage - 1) * 210,
                    y + (offset / SumPorts.Length) * 80,
                    moduleId,
                    comment: comment));
                // Inputs are connected to the Sum ports in order, and the link ids number them
                // from 1.
                for (var index = 0; index < inputs.Length; index++)
                {
                    graph.Links.Add(Link(
                        $"link-{nodeId}-{index + 1}",
                        inputs[index].NodeId,
                        inputs[index].Port,
                        nodeId,
                        SumPorts[index]));
                }
                next.Add(new SignalSource(nodeId, "Value"));
            }
            layer = next;
            stage++;
        }

        // The loop ends with exactly one signal, which is either the final Sum node or a source
        // carried through.
        return layer[0];
    }

    /// <summary>
    /// A null group or a null valve list counts as zero enabled valves.
    /// </summary>
    private static int EnabledValveCount(ProjectValveActuatorGroupDefinition group)
        => (group?.Valves ?? []).Count(item => item.Enabled);
}
