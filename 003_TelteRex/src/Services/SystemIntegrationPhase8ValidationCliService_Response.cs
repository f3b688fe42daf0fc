/*
 * Runs three scenario-driven validations of the plant integration model and its editor. Each
 * outcome goes to Add with the shared checks and failures collections, a label, a pass condition
 * and a detail string. The circuit-level method inspects composed graphs, including graphs
 * composed from modified clones of the topology. It then drives a chain of reusable blocks
 * (actuator lag, valve flow, vessel inventory, sensor lag) through timed phases whose state
 * carries from one phase into the next. The presentation method changes selection, disclosure,
 * language and theme on a view model, renders screenshots into the work directory, and compares
 * configuration hashes taken before and after. The injection method calls one
 * CompressorInjectionResponse repeatedly and checks rate-limited settling, JSON round-trips of its
 * settings, and how a lag block starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Checks four things: the evaporator B level wiring of circuit 1 in the given graph, the same
    /// wiring in graphs composed from an air-cooled clone and a no-direct-route clone, the
    /// vessel-mode defaults, and a simulated level loop. The topology itself is only passed to
    /// Clone.
    /// </summary>
    private static void ValidateCircuitLevelResponse(
        VisualIntegrationGraphDocument graph,
        ProjectPlantTopologyDefinition topology,
        ICollection<Phase8ValidationCheck> checks,
        ICollection<string> failures)
    {
        // Single throws if this link id is missing or appears more than once, so a missing link or
        // a duplicate fails the whole validation instead of recording a failed check.
        var outlet = graph.Links.Single(link => link.Id == "link-evaporator-circuit-1-b-level-flow-out");
        // Collects every link that feeds the outlet's source node through its InflowKgPerSecond
        // port; these are the flows summed into the evaporator draw.
        var reverseFlow = graph.Links
            .Where(link => link.TargetNodeId == outlet.SourceNodeId && link.TargetPort == "InflowKgPerSecond")
            .ToArray();
        // Passes when the outlet comes straight from a suction-flow node. It also passes when it
        // comes from the evaporator outflow block, provided at least one link feeds that block and
        // every such link starts at a suction-flow node. With no feeding links the second branch
        // fails.
        Add(
            checks,
            failures,
            "Evaporator inventory excludes compressor interstage injection",
            outlet.SourceNodeId.EndsWith("-suction-flow", StringComparison.Ordinal)
                || (outlet.SourceNodeId == "block-circuit-1-evaporator-outflow"
                    && reverseFlow.Length > 0
                    && reverseFlow.All(link => link.SourceNodeId.EndsWith("-suction-flow", StringComparison.Ordinal))),
            string.Join(", ", reverseFlow.Select(link => link.SourceNodeId)));

        // Builds an air-cooled variant with every economizer and interstage liquid path removed,
        // so the recomposed graph cannot draw evaporator liquid for injection.
        var aircooled = Clone(topology);
        aircooled.CondenserType = PlantCondenserType.AirCooled;
        // Removes every water system whose Id is "Condenser"; RemoveAll simply removes nothing
        // when none match.
        aircooled.WaterSystems.RemoveAll(system => system.Id == "Condenser");
        foreach (var circuit in aircooled.Circuits)
        {
            circuit.Economizers.Clear();
            // Disables only the levels monitored at the condenser; the evaporator levels stay
            // enabled so the link checked below still exists.
            foreach (var condenserLevel in circuit.CondenserLevels.Where(
                         item => item.MonitoringLocation
                             == "Condenser"))
            {
                condenserLevel.Enabled = false;
            }
        }

        // Clears each compressor's economizer slot, main liquid path, direct liquid valves and
        // interstage source, solenoid and valves.
        foreach (var compressor in aircooled.Compressors)
        {
            compressor.EconomizerSlot = "None";
            compressor.MainLiquidPath = "NotUsed";
            compressor.DirectLiquidValveGroup.Valves.Clear();
            compressor.InterstageConnection.Source = "NotUsed";
            compressor.InterstageConnection.ModulatingValveGroup.Valves.Clear();
            compressor.InterstageConnection.HasSolenoidValve = false;
        }

        // Composes a new graph from the modified clone; the second argument is null here and in
        // the no-route case below.
        var airCooledGraph = new PlantIntegrationGraphComposer().Compose(aircooled, null);
        var airCooledDraw = airCooledGraph.Links.Single(link => link.Id == "link-evaporator-circuit-1-b-level-flow-out");
        // Besides the suction-flow source, at least one link id must end in "-eco-capacity": the
        // capacity link has to exist even when no economizer liquid is drawn.
        Add(
            checks,
            failures,
            "Air-cooled evaporator draw excludes economizer capacity uplift",
            airCooledDraw.SourceNodeId.EndsWith("-evaporator-suction-flow", StringComparison.Ordinal)
                && airCooledGraph.Links.Any(link => link.Id.EndsWith("-eco-capacity", StringComparison.Ordinal)),
            airCooledDraw.SourceNodeId);

        // Builds a variant in which circuit 1 level B has no valve routed directly to the
        // evaporator.
        var noRoute = Clone(topology);
        // Single requires exactly one side-B level in the first circuit; every one of its
        // downstream valves is sent to flash tank slot A.
        foreach (var valve in noRoute.Circuits[0].CondenserLevels.Single(level => level.Side == "B").DownstreamValveGroup.Valves)
        {
            valve.RouteDestination = PlantLiquidLineRouteDestinations.ForFlashTankSlot("A");
        }

        // First throws if side A has no enabled valve; that valve takes the direct evaporator
        // route instead.
        noRoute.Circuits[0].CondenserLevels.Single(item => item.Side == "A")
            .DownstreamValveGroup.Valves.First(item => item.Enabled).RouteDestination = "DirectEvaporator";
        var noRouteGraph = new PlantIntegrationGraphComposer().Compose(noRoute, null);
        // Passes only if the composer emits the explicit zero-feed constant node for level B and
        // every parameter value of every node is finite, so NaN or infinity from a zero divisor
        // fails. Nodes with null Parameters are skipped.
        Add(
            checks,
            failures,
            "No direct EXV route produces zero feed without division by zero",
            noRouteGraph.Nodes.Any(node => node.Id == "constant-evaporator-circuit-1-b-no-direct-feed")
                && noRouteGraph.Nodes.All(node => node.Parameters is null
                    || node.Parameters.Values.All(double.IsFinite)),
            "Empty direct route has an explicit zero position.");

        // New editor items for side A must default to the stateful inventory model, while a
        // freshly constructed saved-settings object keeps the equilibrium target.
        Add(
            checks,
            failures,
            "New circuit level editor uses inventory; saved legacy mode remains available",
            new PlantCondenserLevelConfigurationItem("A").VesselModelMode == "StatefulInventory"
                && new ProjectCondenserLevelSettings().VesselModelMode == "EquilibriumTarget",
            "New editor default is stateful; serialized legacy defaults are unchanged.");

        ReusableBlockLibrary library = new();
        // The valve block has a design flow of 8 kg/s; it is given a fresh state on every call in
        // Step, so it holds nothing between steps.
        var valveNode = Compile("ValveMassFlow", new Dictionary<string, double> { ["DesignMassFlowKgPerSecond"] = 8 }, "kg_s", "MassFlow");
        var actuator = Compile("SensorResponse", new Dictionary<string, double>(), "percent", "Ratio");
        var sensor = Compile("SensorResponse", new Dictionary<string, double>(), "percent", "Ratio");
        // The vessel holds a 100 kg liquid span starting at 50 percent and is bounded to 10 to 90
        // percent. The closing phase below expects the raw level to sit exactly at the 10 percent
        // floor.
        var vessel = Compile("RefrigerantVesselInventory",
            new Dictionary<string, double>
            {
                ["EffectiveLiquidMassSpanKg"] = 100,
                ["InitialLevelPercent"] = 50,
                ["MinimumLevelPercent"] = 10,
                ["MaximumLevelPercent"] = 90
            },
            "percent", "Ratio");
        // These three states persist across every Step call, so each test phase starts from where
        // the previous one stopped.
        ReusableNodeState actuatorState = new();
        ReusableNodeState sensorState = new();
        ReusableNodeState vesselState = new();
        // Shared simulation time and the last readings; Step updates them and the checks below
        // read them.
        var seconds = 0d;
        var level = 50d;
        var raw = 50d;
        var inflow = 4d;
        var residual = 0d;
        // All blocks are reset on activation with a reset value of zero, so the actuator and the
        // sensor start at their first input rather than at a fixed value.
        CompiledReusableNode Compile(string block, IReadOnlyDictionary<string, double> parameters, string unit, string dimension)
            => new CompiledReusableNode("component", "component", library.Get(block), [],
                new Dictionary<string, int>(), parameters, unit, dimension,
                ReusableBlockStatePolicy.ResetOnActivation, 0, null);
        // The EXV position reaches the valve through the actuator's 5 s response; the valve flow
        // fills the vessel against the suction draw, or drains it for a condenser outlet EXV.
        // Vessel outputs are read each call: LevelPercent is the raw inventory level and
        // BoundaryResidual the residual at the level bound; the inlet flow is the vessel's
        // MassFlowIn input. The published level is the raw level through the sensor block's 20 s
        // response.
        double Step(double position, double suction, bool outlet)
        {
            // Simulated time starts at the Unix epoch and advances 0.25 s per call, so 100 calls
            // cover 25 s.
            var time = DateTime.UnixEpoch.AddSeconds(seconds);
            // One dictionary is reused for all four evaluations; later entries are added or
            // overwritten in place, so the sensor call still sees the flow entries.
            var inputs = new Dictionary<string, ReusableSignalValue>
            {
                ["Input"] = ReusableSignalValue.Number(position, "percent", "Ratio"),
                ["TimeConstant"] = ReusableSignalValue.Number(5, "s", "Time")
            };
            var actual = ReusableBlockEvaluator.Evaluate(actuator, inputs, actuatorState, time).Value;
            inputs["ValvePosition"] = ReusableSignalValue.Number(actual, "percent", "Ratio");
            var flow = ReusableBlockEvaluator.Evaluate(valveNode, inputs, new ReusableNodeState(), time).Value;
            // For an evaporator feed the valve flow is the vessel inlet and suction the outlet.
            // For a condenser outlet EXV the roles swap, so the same position drives the level the
            // other way.
            inputs[outlet ? "MassFlowOut" : "MassFlowIn"] = ReusableSignalValue.Number(flow, "kg_s", "MassFlow");
            inputs[outlet ? "MassFlowIn" : "MassFlowOut"] = ReusableSignalValue.Number(suction, "kg_s", "MassFlow");
            var outcome = ReusableBlockEvaluator.EvaluateOutputs(vessel, inputs, vesselState, time);
            raw = outcome["LevelPercent"].Value;
            // Records whichever value fed MassFlowIn: the valve flow for feed EXVs, the suction
            // value for outlet EXVs.
            inflow = inputs.TryGetValue("MassFlowIn", out var feed) ? feed.Value : 0;
            residual = outcome["BoundaryResidual"].Value;
            // Overwrites the actuator's input with the raw level and a 20 s time constant, so the
            // sensor lags the inventory.
            inputs["Input"] = ReusableSignalValue.Number(raw, "percent", "Ratio");
            inputs["TimeConstant"] = ReusableSignalValue.Number(20, "s", "Time");
            var measured = ReusableBlockEvaluator.Evaluate(sensor, inputs, sensorState, time).Value;
            level = measured;
            seconds += 0.25;
            return actual;
        }

        // A first step at 50 percent starts the reset blocks before the 100-step balanced hold.
        Step(50, 4, false);
        for (var index = 0; index < 100; index++) Step(50, 4, false);
        // 25 s at a 50 percent position against 4 kg/s suction must leave the published level
        // within 1e-8 of 50, i.e. the feed exactly balances the draw.
        Add(checks, failures, "Balanced EXV feed holds evaporator level", Math.Abs(level - 50) < 0.00000001, $"level={level}; inlet={inflow}; suction=4 kg/s");
        // 50 s at 75 percent. The raw inventory must lead the lagged published value, and the
        // inlet must exceed 5.9 kg/s.
        for (var index = 0; index < 200; index++) Step(75, 4, false);
        var opened = level;
        Add(checks, failures, "Opening EXV raises inventory gradually", opened > 55 && raw > opened && inflow > 5.9, $"published={level}; inventory={raw}; inlet={inflow}");
        // 100 s fully closed with 4 kg/s still drawn; the raw inventory must reach exactly the 10
        // percent floor.
        for (var index = 0; index < 400; index++) Step(0, 4, false);
        Add(checks, failures, "Closing EXV lowers level under compressor draw", level < opened && raw == 10, $"published={level}; inventory={raw}; boundaryResidual={residual}");
        // 1500 s of proportional feedback on the published level. At 10 percent the position is 50
        // + 0.8 × 40 = 82; at 60 percent it is 50 − 8 = 42; Math.Clamp keeps it within 0 to 100.
        for (var index = 0; index < 6000; index++) Step(Math.Clamp(50 + 0.8 * (50 - level), 0, 100), 4, false);
        // Recovery must end within 0.1 of 50 percent with the inlet within 0.02 kg/s of the 4 kg/s
        // draw.
        Add(checks, failures, "External EXV feedback recovers a saturated evaporator to 50 percent", Math.Abs(level - 50) < 0.1 && Math.Abs(inflow - 4) < 0.02, $"level={level}; inlet={inflow}; suction=4 kg/s");
        // 50 s at 75 percent in outlet mode, starting from the recovered state. The valve now
        // drains while suction feeds, so both levels must fall.
        for (var index = 0; index < 200; index++) Step(75, 4, true);
        Add(checks, failures, "Condenser outlet EXV has opposite level direction", raw < 25 && level < 45, $"published={level}; inventory={raw}");
    }

    /// <summary>
    /// Changes the view model through selection, disclosure flags, language and theme. It checks
    /// that protocol drafts and the captured design survive, and writes screenshots into the work
    /// directory. It ends with both flags false and the language back on EN.
    /// </summary>
    private static void ValidateEditorPresentation(
        SystemIntegrationViewModel workflow,
        LocalizationService localization,
        List<Phase8ValidationCheck> checks,
        List<string> failures,
        string work)
    {
        // Only the first draft sets Firmware; the selection check later relies on the second
        // keeping its default value.
        var proof = new ProtocolMapProfileDraftItem
        {
            Id = "presentation-fan-map",
            DisplayName = "Condenser fan controller",
            Manufacturer = "Equipment manufacturer",
            ProductFamily = "Fan bank",
            Firmware = "1.0"
        };
        var second = new ProtocolMapProfileDraftItem
        {
            Id = "presentation-valve-map",
            DisplayName = "Suction isolation valves",
            Manufacturer = "Equipment manufacturer",
            ProductFamily = "Valve adapter"
        };
        workflow.ProtocolMapProfileDrafts.Add(proof);
        workflow.ProtocolMapProfileDrafts.Add(second);
        workflow.SelectedProtocolMapProfile = proof;
        // Hash of the protocol draft configuration with both disclosure sections collapsed,
        // compared after toggling them open and closed again.
        var expectedProtocol = ProjectSystemDesignService.Hash(workflow.BuildProtocolDraftConfiguration());
        workflow.IsProtocolProfileDetailsExpanded = true;
        workflow.IsEquipmentAdvancedExpanded = true;
        workflow.IsProtocolProfileDetailsExpanded = false;
        workflow.IsEquipmentAdvancedExpanded = false;
        Add(
            checks,
            failures,
            "Expanding advanced editor sections preserves all protocol draft values",
            expectedProtocol == ProjectSystemDesignService.Hash(workflow.BuildProtocolDraftConfiguration()),
            "Disclosure state is presentation-only and is not part of the saved project.");

        // Edits the selected profile, then selects away and back. Any selection logic that rebuilt
        // or reloaded profiles would lose this edit or swap the instance.
        proof.Firmware = "Customer calibration";
        workflow.SelectedProtocolMapProfile = second;
        workflow.SelectedProtocolMapProfile = proof;
        // The edit must stay on the same instance, must not leak to the other profile, and must
        // mark the draft as dirty.
        Add(
            checks,
            failures,
            "Profile card selection preserves per-profile metadata edits",
            ReferenceEquals(workflow.SelectedProtocolMapProfile, proof)
                && proof.Firmware == "Customer calibration"
                && second.Firmware == string.Empty
                && workflow.ProtocolDraftIsDirty,
            "Selecting another card does not recreate or overwrite the edited profile.");

        // Four renders at 1600×980 alternate dark and light and set one disclosure flag before
        // some of them, so each collapsed/expanded state is captured.
        RenderConfigurationWorkspaceScreenshot(
            workflow,
            Path.Combine(work, "ui-protocol-dark.png"),
            5,
            true,
            1600,
            980);
        workflow.IsProtocolProfileDetailsExpanded = true;
        RenderConfigurationWorkspaceScreenshot(
            workflow,
            Path.Combine(work, "ui-protocol-details-light.png"),
            5,
            false,
            1600,
            980);
        workflow.IsEquipmentAdvancedExpanded = false;
        RenderConfigurationWorkspaceScreenshot(
            workflow,
            Path.Combine(work, "ui-equipment-dark.png"),
            6,
            true,
            1600,
            980);
        workflow.IsEquipmentAdvancedExpanded = true;
        RenderConfigurationWorkspaceScreenshot(
            workflow,
            Path.Combine(work, "ui-equipment-advanced-light.png"),
            6,
            false,
            1600,
            980);
        // FileInfo.Length throws for a file that does not exist, so a missing screenshot stops
        // validation instead of failing this check. An empty file fails it.
        Add(
            checks,
            failures,
            "Shared editor cards and advanced sections render in dark and light themes",
            new[]
            {
                "ui-protocol-dark.png",
                "ui-protocol-details-light.png",
                "ui-equipment-dark.png",
                "ui-equipment-advanced-light.png"
            }.All(name => new FileInfo(Path.Combine(work, name)).Length > 0),
            work);
        // Collapses both sections before the locale sweep, so its screenshots and design hash
        // start from the default layout.
        workflow.IsEquipmentAdvancedExpanded = false;
        workflow.IsProtocolProfileDetailsExpanded = false;

        // EN renders four step values in two window sizes; every other locale renders two step
        // values at the default size only.
        int[] presentationSteps = [8, 6, 5, 7];
        int[] compactSteps = [8, 5];
        // Hash of the captured design editor before any language or theme change, compared after
        // all renders.
        var before = ProjectSystemDesignService.Hash(workflow.VisualDesigner.SystemDesignEditor.Capture());
        foreach (var locale in new[] { "EN", "FR", "DE", "ES", "ZH" })
        {
            localization.ApplyLanguage(locale);
            workflow.VisualDesigner.SystemDesignEditor.RefreshLabels();
            // FindResource throws when the key is absent. For every locale but EN, each review
            // item's translated DisplayState must differ from its stable State; for EN that part
            // always passes.
            Add(
                checks,
                failures,
                locale + ": design labels and review states use localized resources",
                workflow.VisualDesigner.SystemDesignEditor.CapacityLabel.StartsWith((string)Application.Current.FindResource("Integration_DesignCapacity"))
                    && workflow.VisualDesigner.SystemDesignEditor.ReviewItems.All(item => locale == "EN" || item.DisplayState != item.State),
                "Stable validation state is independent of translated labels.");
            foreach (var dark in new[] { false, true })
            {
                // Per locale and theme: EN writes 4 steps × 2 sizes = 8 files, others 2, for 32
                // screenshots over all five locales.
                var steps = locale == "EN" ? presentationSteps : compactSteps;
                foreach (var step in steps)
                {
                    RenderConfigurationWorkspaceScreenshot(
                        workflow,
                        Path.Combine(work, $"final-{locale}-{step}-{(dark ? "dark" : "light")}-default.png"),
                        step,
                        dark,
                        1106,
                        830);
                    if (locale == "EN")
                    {
                        RenderConfigurationWorkspaceScreenshot(
                            workflow,
                            Path.Combine(work, $"final-{locale}-{step}-{(dark ? "dark" : "light")}-max.png"),
                            step,
                            dark,
                            1660,
                            990);
                    }
                }
            }
        }

        // A single comparison covers all five languages, both themes and both sizes.
        Add(
            checks,
            failures,
            "Language, theme and window size changes preserve canonical design inputs",
            ProjectSystemDesignService.Hash(workflow.VisualDesigner.SystemDesignEditor.Capture()) == before,
            "Presentation changes never apply design values or start communications.");
        // Restores English labels so later validations see the default language.
        localization.ApplyLanguage("EN");
        workflow.VisualDesigner.SystemDesignEditor.RefreshLabels();
    }

    /// <summary>
    /// Uses one CompressorInjectionResponse instance throughout. Repeated calls with the same
    /// inputs are expected to move toward a target, so each phase depends on the state left by the
    /// previous one.
    /// </summary>
    private static void ValidateInjectionResponse(ICollection<Phase8ValidationCheck> checks, ICollection<string> failures)
    {
        var vapour = new Dictionary<string, double>
        {
            ["DischargePressure"] = 120d,
            ["DischargeTemperature"] = 65d,
            ["SuctionPressure"] = 50d
        };
        CompressorInjectionResponseSettings settings = new();
        CompressorInjectionResponse subject = new();
        // First call fully open with default settings; the last argument is 0.5 on every call in
        // this method.
        var gentle = subject.Apply(vapour, 1d, settings, 0.5);
        // Pressure must be untouched and temperature may drop by at most 0.125 on the first call.
        Add(
            checks,
            failures,
            "Default injection starts gently without replacing discharge pressure",
            gentle["DischargePressure"] == 120d
                && gentle["DischargeTemperature"] < 65d
                && gentle["DischargeTemperature"] >= 64.875d,
            $"P={gentle["DischargePressure"]}, T={gentle["DischargeTemperature"]}");

        var repeated = gentle;
        var rateBounded = true;
        for (var iteration = 0; iteration < 400; iteration++)
        {
            var next = subject.Apply(vapour, 1d, settings, 0.5);
            // Each call may move temperature by at most 0.125; the extra 1e-7 absorbs
            // floating-point error.
            rateBounded &= Math.Abs(next["DischargeTemperature"] - repeated["DischargeTemperature"]) <= 0.1250001d;
            repeated = next;
        }

        // Settles 2 degrees below 65 within 400 calls (16 are enough at 0.125 each). The input
        // dictionary must still read 65, so Apply must not write into it.
        Add(
            checks,
            failures,
            "Vapor cooling settles without cumulative drift",
            rateBounded && Math.Abs(repeated["DischargeTemperature"] - 63d) < 0.001d
                && vapour["DischargeTemperature"] == 65d,
            $"settled={repeated["DischargeTemperature"]}; rateBounded={rateBounded}");

        // Full liquid fraction deepens the target to 53, a 10-degree drop, while the first step is
        // still limited to about 0.125.
        settings.LiquidFraction = 1d;
        var liquid = subject.Apply(vapour, 1d, settings, 0.5);
        for (var iteration = 0; iteration < 400; iteration++) repeated = subject.Apply(vapour, 1d, settings, 0.5);
        Add(checks, failures, "Liquid carryover gives stronger cooling with the same rate limit",
            liquid["DischargeTemperature"] >= 62.8749d
                && Math.Abs(repeated["DischargeTemperature"] - 53d) < 0.001d,
            $"first={liquid["DischargeTemperature"]}; settled={repeated["DischargeTemperature"]}");

        // Closing from the settled 53 may rise by only about 0.125 at first and must return fully
        // to 65 within 400 calls.
        var closing = subject.Apply(vapour, 0d, settings, 0.5);
        for (var iteration = 0; iteration < 400; iteration++) repeated = subject.Apply(vapour, 0d, settings, 0.5);
        Add(checks, failures, "Closing injection restores the original temperature gradually",
            closing["DischargeTemperature"] < 53.126d
                && Math.Abs(repeated["DischargeTemperature"] - 65d) < 0.001d,
            $"closing={closing["DischargeTemperature"]}; recovered={repeated["DischargeTemperature"]}");

        // Asks for a 100 psi drop, which would give 20, below the 50 suction value. The 0.5 rate
        // limit lets the first call fall only to 119.75.
        settings.PressureChangePsig = -100d;
        settings.MaximumPressureRatePsiPerSecond = 0.5d;
        var firstPressure = subject.Apply(vapour, 1d, settings, 0.5);
        CompressorInjectionResponseSettings restoredSettings;
        for (var iteration = 0; iteration < 1600; iteration++) repeated = subject.Apply(vapour, 1d, settings, 0.5);
        // Round-trips the settings through System.Text.Json; the null-forgiving operator assumes
        // the deserializer returns an object.
        restoredSettings = JsonSerializer.Deserialize<CompressorInjectionResponseSettings>(
            JsonSerializer.Serialize(settings))!;
        Add(
            checks,
            failures,
            "Optional pressure response is gradual and cannot lower pressure below suction",
            firstPressure["DischargePressure"] >= 119.75d
                && repeated["DischargePressure"] >= 50.1d,
            $"first={firstPressure["DischargePressure"]}; final={repeated["DischargePressure"]}");
        // Copy is called on the deserialized instance, so the rate limit must survive both
        // serialization and copying.
        Add(
            checks,
            failures,
            "Injection tuning survives portable JSON and independent copies",
            restoredSettings.LiquidFraction == 1d
                && restoredSettings.PressureChangePsig == -100d
                && restoredSettings.Copy().MaximumPressureRatePsiPerSecond == 0.5d,
            "Liquid fraction, response, pressure and rate settings are portable.");

        // Runs the same lag check for a ratio output and a mass-flow output.
        var library = new ReusableBlockLibrary();
        foreach (var dimension in new[] { "Ratio", "MassFlow" })
        {
            var lag = new CompiledReusableNode(
                "injection-lag",
                "Injection response",
                library.Get("SensorResponse"),
                Array.Empty<CompiledReusableInput>(),
                new Dictionary<string, int> { ["Value"] = 0 },
                new Dictionary<string, double> { ["InitializeAtReset"] = 1d },
                dimension == "Ratio" ? "percent" : "kg_s",
                dimension,
                ReusableBlockStatePolicy.ResetOnActivation,
                0d,
                null);
            var lagState = new ReusableNodeState();
            var lagInputs = new Dictionary<string, ReusableSignalValue>
            {
                ["Input"] = ReusableSignalValue.Number(100d, "unitless", "None", SystemPointQuality.Good, string.Empty),
                ["TimeConstant"] = ReusableSignalValue.Number(10d, "s", "Time", SystemPointQuality.Good, string.Empty)
            };
            // Three evaluations one second apart share lagState: input 100 at 0 s and at 1 s, then
            // 0 at 2 s.
            var startValue = ReusableBlockEvaluator.Evaluate(
                lag,
                lagInputs,
                lagState,
                DateTime.UnixEpoch).Value;
            var openingValue = ReusableBlockEvaluator.Evaluate(
                lag,
                lagInputs,
                lagState,
                DateTime.UnixEpoch.AddSeconds(1)).Value;
            lagInputs["Input"] = ReusableSignalValue.Number(0d, "unitless", "None", SystemPointQuality.Good, string.Empty);
            var closingValue = ReusableBlockEvaluator.Evaluate(
                lag,
                lagInputs,
                lagState,
                DateTime.UnixEpoch.AddSeconds(2)).Value;
            // With a 10 s time constant, one second should move only about a tenth of the way
            // toward 100, hence the ceiling of 12. After the input drops to 0 the value must fall
            // but stay above zero.
            Add(
                checks,
                failures,
                $"{dimension}: injection response starts from zero and smooths opening and closure",
                startValue < 2 && openingValue > startValue && openingValue < 12
                    && closingValue > 0 && closingValue < openingValue,
                $"start={startValue}, open={openingValue}, closed={closingValue}");
        }
    }
}
