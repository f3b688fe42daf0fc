/*
 * Builds and checks two water-cooled validation fixtures, both derived from a mixed reference
 * topology. The first fixture has one circuit, with flash-tank economizer B and condenser level B
 * enabled. The second is cloned from the applied one-circuit result and adds a second circuit.
 * Each fixture goes through a fresh topology service's Apply, then the environment's signal
 * synchronization, graph composition, the shared compiler and the water-cooled protocol factory,
 * and its outcome is passed to Add as one check. The two-circuit fixture also validates a test
 * plan of keyed level criteria and counts graph links that cross between circuits. Because the
 * second fixture starts from oneReference, the one-circuit stage must run first.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Adds exactly two checks, one per fixture; a failed stage does not stop the method, it only
    /// makes that check's condition false and puts the diagnostics into the detail text.
    /// </summary>
    private static void AddWaterCooledFixtureMatrix(
        ICollection<Phase8ValidationCheck> checks,
        ICollection<string> failures,
        Phase8Environment environment,
        ProjectPlantTopologyDefinition mixedReference)
    {
        var oneCircuit = Clone(mixedReference);
        var circuit1 = oneCircuit.Circuits.Single(item => item.Number == 1);
        // Single throws if circuit 1 has no slot B economizer or more than one, so the reference
        // must hold exactly one economizer per slot.
        var economizerB = circuit1.Economizers.Single(item => item.Slot == "B");
        economizerB.Type = "FlashTank";
        economizerB.ControlStrategy = "MassFlowLevel";
        economizerB.HasSolenoidValve = false;
        // Flash tank 1B drives its evaporator feed EXV from AnalogOutput2, while condenser outlet
        // B below uses AnalogOutput1, so the two valves never share a command point.
        economizerB.FlashTank = CreateMatrixFlashTank(1, "B", "water-loop-io/points/AnalogOutput2");
        var condenserB = circuit1.CondenserLevels.Single(item => item.Side == "B");
        condenserB.Enabled = true;
        condenserB.PublishLevelOutput = false;
        // The level output is switched off and its point cleared together, so no condenser level
        // output point stays configured for side B.
        condenserB.LevelOutputPointId = string.Empty;
        condenserB.DownstreamValveGroup = ValveGroup("circuit-1b-condenser-outlet-liquid",
            "Circuit 1 Side B Condenser Outlet Liquid EXVs",
            ("circuit-1b-exv-1", "EXV 1", "water-loop-io/points/AnalogOutput1"));
        // Routing the condenser B outlet EXV into FlashTankB pairs with compressor 3 below, which
        // draws interstage gas from FlashTankB.
        condenserB.DownstreamValveGroup.Valves[0].RouteDestination = "FlashTankB";
        // Compressor 3 takes economizer slot B and stops using a main liquid path, so its liquid
        // and interstage flow go only through flash tank B.
        var compressorB = oneCircuit.Compressors.Single(item => item.Number == 3);
        compressorB.EconomizerSlot = "B";
        compressorB.MainLiquidPath = "NotUsed";
        compressorB.InterstageConnection.Source = "FlashTankB";

        var topologyService = new PlantIntegrationTopologyService();
        var oneApply = topologyService.Apply(oneCircuit);
        // If Apply fails, the unapplied topology is used instead, so that compose, compile and the
        // diagnostics in the detail text still run; the check still fails, because it requires
        // oneApply.Succeeded.
        var oneReference = oneApply.Succeeded ? topologyService.Current : oneCircuit;
        // Signals are synchronized before composing and compiling, so the graph compiles against
        // the signal set of this exact topology.
        environment.SynchronizeSystemSignals(oneReference);
        var oneGraph = new PlantIntegrationGraphComposer().Compose(oneReference, null);
        var oneCompile = environment.ReusableCompiler.Compile(oneGraph);
        var oneSignals = PlantSystemSignalCatalogService.BuildSignals(oneReference)
            .Select(item => item.Id.Value).ToArray();
        // Passing only circuit 1 should yield one map profile; Single throws if the factory
        // returns none or several.
        var oneMap = WaterCooledProtocolConfigurationFactory
            .CreateVesselResultsConfiguration([1], oneSignals).MapProfiles.Single();
        // Passes only if apply and compile succeed, the level-target blocks for condenser and
        // economizer sides A and B exist, both flash tank B flows use ValveMassFlow blocks, and
        // the map has exactly 13 entries, all enabled.
        Add(checks, failures,
            "One-circuit water-cooled fixture independently compiles FTE A/B and condenser level A/B",
            oneApply.Succeeded && oneCompile.Succeeded && oneGraph.Nodes.Any(item => item.Id == "block-condenser-1a-level-target") &&
                oneGraph.Nodes.Any(item => item.Id == "block-condenser-1b-level-target") &&
                oneGraph.Nodes.Any(item => item.Id == "block-econ-1a-level-target") &&
                oneGraph.Nodes.Any(item => item.Id == "block-econ-1b-level-target") &&
                oneGraph.Nodes.Any(item => item.Id == "block-econ-1b-inlet-b-flow" && item.BlockType == "ValveMassFlow") &&
                oneGraph.Nodes.Any(item => item.Id == "block-econ-1b-outlet-flow" && item.BlockType == "ValveMassFlow") &&
                oneMap.Entries.Count == 13 && oneMap.Entries.All(item => item.Enabled),
            $"applied={oneApply.Succeeded}; compiled={oneCompile.Succeeded}; " +
            $"enabledRegisters={oneMap.Entries.Count(item => item.Enabled)}/13; " +
            $"applyDiagnostics={string.Join(';', oneApply.Diagnostics.Select(item => item.Code + ":" + item.Message))}; " +
            $"compileDiagnostics={string.Join(';', oneCompile.Diagnostics.Select(item => item.Code + ":" + item.Message))}.");

        // Cloning oneReference carries the circuit 1 flash-tank and condenser-B edits into the
        // two-circuit fixture.
        var twoCircuit = Clone(oneReference);
        twoCircuit.CircuitCount = 2;
        var compressorC = twoCircuit.Compressors.Single(item => item.Number == 2);
        compressorC.EconomizerSlot = "B";
        compressorC.InterstageConnection.Source = "FlashTankB";
        // Compressor 2 now takes slot B and FlashTankB gas, and compressor 3 moves to circuit 2,
        // where the new compressor 4 uses slot A.
        twoCircuit.Compressors.Single(item => item.Number == 3).CircuitNumber = 2;
        // Compressor 4 feeds liquid straight from condenser to evaporator at a design 4 kg/s
        // through its own Stepper1 EXV, and injects gas from FlashTankA through its Stepper2 valve
        // at a design 1 kg/s.
        twoCircuit.Compressors.Add(new ProjectPlantCompressorDefinition
        {
            Number = 4,
            StableDeviceId = "compressor-4",
            Model = "TTS300",
            Refrigerant = "R134a",
            BehaviorMode = "SelectedModel",
            CircuitNumber = 2,
            EconomizerSlot = "A",
            MainLiquidPath = "DirectCondenserToEvaporator",
            MainLiquidDesignMassFlowKgPerSecond = 4,
            DirectLiquidValveGroup = ValveGroup("compressor-4-direct-liquid",
                "C4 Direct TT Liquid Line",
                ("c4-direct-exv", "C4 Direct TT EXV", "compressor-4/points/Stepper1")),
            InterstageConnection = new ProjectCompressorInterstageConnectionDefinition
            {
                Source = "FlashTankA",
                ModulatingValveGroup = ValveGroup("compressor-4-interstage",
                    "C4 Interstage Gas Valve",
                    ("c4-interstage-valve", "C4 Interstage Valve", "compressor-4/points/Stepper2")),
                UseTemperatureSource = true,
                TemperatureSourcePointId = "compressor-4/points/LeaveTemperature",
                UsePressureSource = true,
                PressureSourcePointId = "compressor-4/points/DischargePressure",
                DesignInjectionMassFlowKgPerSecond = 1,
                CapacityGainAtDesignFlowPercent = 10,
                SuperheatSetpointKelvin = 8
            }
        });

        // circuit1 is the already edited object from oneCircuit, so the clone starts with flash
        // tank B set; both of its economizers then get new flash tanks on their own command
        // points, AnalogOutput10 and AnalogOutput12.
        var circuit2 = Clone(circuit1);
        circuit2.Number = 2;
        circuit2.DisplayName = "Circuit 2";
        circuit2.Economizers.Single(item => item.Slot == "A").HasSolenoidValve = false;
        circuit2.Economizers.Single(item => item.Slot == "A").FlashTank = CreateMatrixFlashTank(2, "A", "water-loop-io/points/AnalogOutput10");
        circuit2.Economizers.Single(item => item.Slot == "B").HasSolenoidValve = false;
        circuit2.Economizers.Single(item => item.Slot == "B").FlashTank = CreateMatrixFlashTank(2, "B", "water-loop-io/points/AnalogOutput12");
        // Each side of condenser 2 gets its own outlet EXV; for side "B" this gives group id
        // "circuit-2b-condenser-outlet-liquid" and command AnalogOutput11, while side A uses
        // AnalogOutput9.
        foreach (var level in circuit2.CondenserLevels)
        {
            level.Enabled = true;
            level.PublishLevelOutput = false;
            level.LevelOutputPointId = string.Empty;
            var command = level.Side == "A"
                ? "water-loop-io/points/AnalogOutput9"
                : "water-loop-io/points/AnalogOutput11";
            level.DownstreamValveGroup = ValveGroup($"circuit-2{level.Side.ToLowerInvariant()}-condenser-outlet-liquid",
                $"Circuit 2 Side {level.Side} Condenser Outlet Liquid EXVs",
                ($"circuit-2{level.Side.ToLowerInvariant()}-exv-1", "EXV 1", command));
            // Each outlet routes into the flash tank on its own side, so vessel flow stays inside
            // circuit 2.
            level.DownstreamValveGroup.Valves[0].RouteDestination = level.Side == "A"
                ? "FlashTankA"
                : "FlashTankB";
        }
        twoCircuit.Circuits.Add(circuit2);

        var twoService = new PlantIntegrationTopologyService();
        var twoApply = twoService.Apply(twoCircuit);
        // Uses the same fallback as the one-circuit stage: the raw topology stands in when Apply
        // fails, and the check requires twoApply.Succeeded.
        var twoReference = twoApply.Succeeded ? twoService.Current : twoCircuit;
        environment.SynchronizeSystemSignals(twoReference);
        var twoGraph = new PlantIntegrationGraphComposer().Compose(twoReference, null);
        var twoCompile = environment.ReusableCompiler.Compile(twoGraph);
        var twoSignals = PlantSystemSignalCatalogService.BuildSignals(twoReference)
            .Select(item => item.Id.Value).ToArray();
        var protocol = WaterCooledProtocolConfigurationFactory
            .CreateVesselResultsConfiguration([1, 2], twoSignals);
        var plan = PlantTestPlanService.CreateDefaultPlan();
        plan.CondenserType = PlantTestCondenserType.WaterCooled;
        // Adds a condenser and an economizer criterion for every circuit and side; for circuit 2,
        // side "A" the ids are "matrix-condenser-2a" and "matrix-fte-2a".
        foreach (var circuit in new[] { 1, 2 })
        foreach (var side in PlantVesselSides.All)
        {
            plan.AcceptanceCriteria.Add(MatrixLevelCriterion(
                $"matrix-condenser-{circuit}{side.ToLowerInvariant()}",
                PlantSystemSignalIds.CondenserLevel(circuit, side)));
            plan.AcceptanceCriteria.Add(MatrixLevelCriterion(
                $"matrix-fte-{circuit}{side.ToLowerInvariant()}",
                PlantSystemSignalIds.EconomizerLevel(circuit, side)));
        }

        var planResult = new PlantTestPlanService(environment.Registry, null, null)
            .Validate(plan, "complete-chiller-plant", null, twoReference, true, null, null);
        // Nodes are assigned to a circuit by substrings of their ids, with ordinal comparison, so
        // correct isolation depends on the id naming the composer produces.
        var circuit1NodeIds = twoGraph.Nodes.Where(item =>
                item.Id.Contains("circuit-1", StringComparison.Ordinal) ||
                item.Id.Contains("econ-1", StringComparison.Ordinal) ||
                item.Id.Contains("condenser-1", StringComparison.Ordinal))
            .Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var circuit2NodeIds = twoGraph.Nodes.Where(item =>
                item.Id.Contains("circuit-2", StringComparison.Ordinal) ||
                item.Id.Contains("econ-2", StringComparison.Ordinal) ||
                item.Id.Contains("condenser-2", StringComparison.Ordinal))
            .Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // && binds tighter than ||, so this counts links from circuit 1 into circuit 2 plus links
        // from circuit 2 into circuit 1.
        var crossCircuitLinks = twoGraph.Links.Count(link =>
            circuit1NodeIds.Contains(link.SourceNodeId) &&
                circuit2NodeIds.Contains(link.TargetNodeId) ||
            circuit2NodeIds.Contains(link.SourceNodeId) &&
                circuit1NodeIds.Contains(link.TargetNodeId));
        // Also requires exactly one transport channel with autoStart "false", two map profiles of
        // 13 enabled entries each, endpoint Unit IDs 20 then 21 in that order, and a different map
        // profile for each endpoint.
        Add(checks, failures,
            "Two-circuit water-cooled fixture isolates vessel graphs, keyed criteria, maps, and Unit IDs",
            twoApply.Succeeded && twoCompile.Succeeded && planResult.Succeeded &&
                crossCircuitLinks == 0 &&
                protocol.Channels is [{ } transport] &&
                transport.TransportSettings.GetValueOrDefault("autoStart") == "false" &&
                protocol.MapProfiles.Count == 2 &&
                protocol.MapProfiles.All(profile => profile.Entries.Count == 13 &&
                    profile.Entries.All(item => item.Enabled)) &&
                protocol.Endpoints.Select(item => item.UnitId)
                    .SequenceEqual([(byte)20, (byte)21]) &&
                protocol.Endpoints.Select(item => item.MapProfileId).Distinct(StringComparer.Ordinal).Count() == 2,
            $"applied={twoApply.Succeeded}; compiled={twoCompile.Succeeded}; plan={planResult.Succeeded}; " +
            $"crossCircuitLinks={crossCircuitLinks}; maps={protocol.MapProfiles.Count}; " +
            $"units={string.Join(',', protocol.Endpoints.Select(item => item.UnitId))}; " +
            $"applyDiagnostics={string.Join(';', twoApply.Diagnostics.Select(item => item.Code + ":" + item.Message))}; " +
            $"compileDiagnostics={string.Join(';', twoCompile.Diagnostics.Select(item => item.Code + ":" + item.Message))}; " +
            $"planDiagnostics={string.Join(';', planResult.Diagnostics.Select(item => item.Code + ":" + item.Message))}.");

        // Local helper: the inlet valve group is left empty and no solenoid is used, and the level
        // band of 20–80 % around a nominal 50 % matches the criterion band below.
        ProjectFlashTankEconomizerSettings CreateMatrixFlashTank(
            int circuitNumber, string side, string downstreamCommand) => new()
        {
            ValveCommandPointId = downstreamCommand,
            InletValveGroup = new(),
            EvaporatorFeedValveGroup = ValveGroup(
                $"fte-{circuitNumber}{side.ToLowerInvariant()}-evaporator-feed",
                $"Circuit {circuitNumber} FTE {side} Downstream EXVs",
                ($"fte-{circuitNumber}{side.ToLowerInvariant()}-line-1-downstream",
                    $"Line 1 · FTE {circuitNumber}{side} to Evaporator", downstreamCommand)),
            SolenoidCommandPointId = string.Empty,
            PublishLevelOutput = false,
            LevelOutputPointId = $"water-loop-io/points/AnalogInput{(circuitNumber == 1 ? 1 : side == "A" ? 2 : 3)}",
            DesignMassFlowKgPerSecond = 8,
            NominalLevelPercent = 50,
            MassFlowGainPercent = 35,
            ValveGainPercent = 35,
            MinimumLevelPercent = 20,
            MaximumLevelPercent = 80,
            LevelResponseSeconds = 20
        };
        // Local helper building a keyed criterion that needs the signal within 20–80 with good
        // quality at a 95 % pass rate, after 180 s of settling, at loads of 20 % or more, in the
        // medium-load and design-load phases.
        PlantTestCriterionDefinition MatrixLevelCriterion(string id, SystemSignalId signalId) => new()
        {
            Id = id,
            Name = signalId.Value + " remains in its configured level band",
            Kind = PlantTestCriterionKind.KeyedSystemSignalWithinBand,
            SignalId = signalId.Value,
            Minimum = 20,
            Maximum = 80,
            RequireGoodQuality = true,
            RequiredPassPercent = 95,
            SettlingSeconds = 180,
            MinimumLoadPercent = 20,
            PhaseIds = ["medium-load", "design-load"]
        };
    }
}
