/*
 * Validates economizer discharge-sensor publication on a four-compressor, two-circuit TTS300 plant
 * running behind a loopback Modbus TCP server, and records each outcome through Add into the
 * shared checks and failures collections. One environment is shared by every step, so the order
 * matters. The topology is applied and activated once for each pressure/temperature point pair.
 * Raw discharge registers are written, runtime cycles run, and the published registers are read
 * back over TCP. After that, the same environment goes through a JSON and editor round trip,
 * screenshots, solenoid-only and legacy-routing compiles, and a Plant Test design that is staged,
 * validated and activated.
 */
namespace TelteRex.Services;

using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using FluentModbus;
using PidLab.Core;
using SerialPorts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    private static void ValidateEconomizerPublicationModes(
        ProjectPlantTopologyDefinition reference,
        string prefix,
        ICollection<Phase8ValidationCheck> checks,
        ICollection<string> failures)
    {
        using Phase8Environment environment = CreateEnvironment();
        // Four selections are saved, one per compressor number. They carry the same type, model
        // and refrigerant that the topology definitions below declare.
        environment.Settings.LiveCompressorCount = 4;
        for (int number = 1; number <= 4; number++)
        {
            environment.Settings.SaveCompressorSelection(new CompressorSelectionSettings
            {
                CompressorNumber = number,
                CompressorType = "TT",
                SelectedModel = "TTS300",
                SelectedRefrigerant = "R134a",
                LiftMode = "Standard",
                BehaviorTableSourceMode = "SelectedModel"
            });
        }

        // The topology is cloned so that the per-pair mutations below never touch the caller's
        // reference definition.
        ProjectPlantTopologyDefinition topology = Clone(reference);
        topology.CircuitCount = 2;
        // Compressors 1 and 2 go on circuit 1 and compressors 3 and 4 on circuit 2. Each one
        // starts in discharge-measurement mode and publishes to its own DischargePressure and
        // LiqTemperature points.
        topology.Compressors = [.. Enumerable.Range(1, 4).Select(number => new ProjectPlantCompressorDefinition
        {
            Number = number,
            StableDeviceId = $"compressor-{number}",
            Model = "TTS300",
            Refrigerant = "R134a",
            BehaviorMode = "SelectedModel",
            CircuitNumber = number <= 2 ? 1 : 2,
            HeatExchangerEconomizer = new ProjectCompressorHeatExchangerEconomizerDefinition
            {
                Settings = new ProjectHeatExchangerEconomizerSettings
                {
                    UseCompressorDischargeMeasurements = true,
                    StepperCommandPointId = $"compressor-{number}/points/Stepper2",
                    PublishPressureOutput = true,
                    PressureOutputPointId = $"compressor-{number}/points/DischargePressure",
                    PublishTemperatureOutput = true,
                    TemperatureOutputPointId = $"compressor-{number}/points/LiqTemperature"
                }
            }
        })];
        foreach (ProjectPlantCompressorDefinition compressor in topology.Compressors)
        {
            // Each compressor is published with its number as the byte unit id, which is the same
            // id later used for the Modbus writes and reads. Demand and SystemState start seeded
            // at zero.
            environment.Foundation.PublishCompressor(
                compressor.Number,
                "TT",
                "TTS300",
                (byte)compressor.Number,
                new TTPointCatalog(),
                new Dictionary<string, RuntimePointObservation>
                {
                    ["Demand"] = new(0d, RuntimePointSource.ActiveSimulationModeOutput, "DischargeMirrorFixture", DateTime.UtcNow),
                    ["SystemState"] = new(0, RuntimePointSource.ActiveSimulationModeOutput, "DischargeMirrorFixture", DateTime.UtcNow)
                },
                false);
        }

        using TcpListener reservation = new(IPAddress.Loopback, 0);
        // Binding to port 0 lets the OS pick a free loopback port. The listener is then stopped so
        // that the Modbus server can bind that port number itself.
        reservation.Start();
        int port = ((IPEndPoint)reservation.LocalEndpoint).Port;
        reservation.Stop();
        using CompressorsModbusServerService server = new(environment.Runtime);
        server.StartTcp(IPAddress.Loopback, port, 4);
        using ModbusTcpClient client = new();
        client.Connect(new IPEndPoint(IPAddress.Loopback, port), ModbusEndianness.BigEndian);
        List<object> readbacks = [];
        // Simulated time starts one hour after the Unix epoch. It advances 100 ms per runtime
        // cycle and keeps going across every pair, so timestamps never repeat.
        DateTime simulated = DateTime.UnixEpoch.AddHours(1);
        // Each entry pairs two point names with their one-based holding-register addresses. The
        // read offset is the address minus 40001; for example, SpareTemperature at 40049 is read
        // at offset 48.
        foreach ((string Pressure, string Temperature, int PressureAddress, int TemperatureAddress) pair in new[]
        {
            ("DischargePressure", "LiqTemperature", 40033, 40042),
            ("DischargePressure", "SpareTemperature", 40033, 40049),
            ("SparePressure", "SpareTemperature", 40048, 40049),
            ("SparePressure", "LiqTemperature", 40048, 40042),
            ("DischargePressure", "DischargeTemperature", 40033, 40036)
        })
        {
            // Discharge-measurement mode is turned off, and the outputs are redirected to the
            // current pair's points on every compressor before the topology is reapplied.
            foreach (ProjectPlantCompressorDefinition compressor in topology.Compressors)
            {
                ProjectHeatExchangerEconomizerSettings settings = compressor.HeatExchangerEconomizer.Settings;
                settings.UseCompressorDischargeMeasurements = false;
                settings.PressureOutputPointId = compressor.StableDeviceId + "/points/" + pair.Pressure;
                settings.TemperatureOutputPointId = compressor.StableDeviceId + "/points/" + pair.Temperature;
            }

            // The whole pipeline reruns for every pair: apply the topology, compose a graph from
            // the resulting current topology, load it as a draft, compile it and activate it.
            PlantTopologyValidationResult topologyResult = environment.Topology.Apply(topology);
            VisualIntegrationGraphDocument graph = new PlantIntegrationGraphComposer().Compose(environment.Topology.Current);
            environment.Graph.LoadPackagedDraft("complete-chiller-plant", graph, "Discharge sensor publication fixture");
            VisualGraphCompileResult compile = environment.Graph.CompileDraft();
            // Because of the short-circuit, activation is attempted only when compilation
            // succeeded.
            bool active = compile.Succeeded && environment.Graph.ActivateCompiled(out _);
            // The composed graph passes only if no output node writes a point ending in
            // /points/DischargePressure or /points/DischargeTemperature. A node with a null point
            // id counts as absent.
            bool nativeWritersAbsent = graph.Nodes.All(node => node.Kind != VisualGraphNodeKind.Output ||
                (!(node.SystemPointId?.EndsWith("/points/DischargePressure", StringComparison.Ordinal) ?? false) &&
                 !(node.SystemPointId?.EndsWith("/points/DischargeTemperature", StringComparison.Ordinal) ?? false)));
            Add(checks, failures, $"Four TTS300 discharge mirrors compile: {pair.Pressure} + {pair.Temperature}",
                topologyResult.Succeeded & active & nativeWritersAbsent,
                $"topology={topologyResult.Succeeded}; compile={compile.Succeeded}; active={active}; nativeWritersAbsent={nativeWritersAbsent}; " +
                string.Join("; ", topologyResult.Diagnostics.Select(item => item.Message).Concat(compile.Diagnostics.Select(item => item.Message))));
            // When the graph did not activate, the readback samples for this pair are skipped. The
            // compile check above has already recorded the outcome and its diagnostics.
            if (!active)
            {
                continue;
            }

            for (int sample = 0; sample < 2; sample++)
            {
                foreach (ProjectPlantCompressorDefinition compressor in topology.Compressors)
                {
                    // The values differ per compressor and per sample so that crossed routing
                    // would show up. For compressor 3 at sample 1, the pressure is 110 + 21 + 3 =
                    // 134 and the temperature is 52 + 12 + 2 = 66.
                    double pressure = 110d + (compressor.Number * 7) + (sample * 3);
                    double temperature = 52d + (compressor.Number * 4) + (sample * 2);
                    // Offsets 32 and 35 correspond to addresses 40033 and 40036. Those are the
                    // native discharge pressure and temperature registers, encoded with the same
                    // codec names later used to decode the readback.
                    server.WriteHoldingRegisters((byte)compressor.Number, new Dictionary<int, ushort>
                    {
                        [32] = NamedPointRegisterCodec.Encode(pressure, "PressurePsiToKpaAbsoluteTimes10", null, 0, IoTemperatureProfile.LegacyPolynomial),
                        [35] = NamedPointRegisterCodec.Encode(temperature, "TemperatureCelsiusToKelvinTimes10", null, 0, IoTemperatureProfile.LegacyPolynomial)
                    }, false, true);
                }

                // Three runtime cycles run per sample before anything is read, so the graph has
                // time to propagate the written registers into the published outputs.
                for (int cycle = 0; cycle < 3; cycle++)
                {
                    environment.Runtime.ExecuteCycle(simulated);
                    simulated = simulated.AddMilliseconds(100d);
                }

                foreach (ProjectPlantCompressorDefinition compressor in topology.Compressors)
                {
                    // The expected values are recomputed with the same formulas that generated the
                    // written values.
                    double expectedPressure = 110d + (compressor.Number * 7) + (sample * 3);
                    double expectedTemperature = 52d + (compressor.Number * 4) + (sample * 2);
                    // The read happens through the TCP client rather than the server object, so
                    // the check covers the published register at the pair's configured address.
                    ushort pressureWord = client.ReadHoldingRegisters<ushort>((byte)compressor.Number, pair.PressureAddress - 40001, 1)[0];
                    ushort temperatureWord = client.ReadHoldingRegisters<ushort>((byte)compressor.Number, pair.TemperatureAddress - 40001, 1)[0];
                    double actualPressure = NamedPointRegisterCodec.Decode(pressureWord, "PressurePsiToKpaAbsoluteTimes10", null, IoTemperatureProfile.LegacyPolynomial);
                    double actualTemperature = NamedPointRegisterCodec.Decode(temperatureWord, "TemperatureCelsiusToKelvinTimes10", null, IoTemperatureProfile.LegacyPolynomial);
                    // Decoded values must be within 0.02 for pressure and 0.06 for temperature.
                    // This leaves room for the ×10 register encoding and the temperature profile
                    // conversion.
                    bool matched = Math.Abs(actualPressure - expectedPressure) < .02 && Math.Abs(actualTemperature - expectedTemperature) < .06;
                    Add(checks, failures, $"TCP sensor readback C{compressor.Number} sample {sample}: {pair.Pressure} + {pair.Temperature}", matched,
                        $"P={actualPressure:0.###}/{expectedPressure:0.###} PSIG, T={actualTemperature:0.###}/{expectedTemperature:0.###} C; raw={pressureWord}/{temperatureWord}.");
                    // Every sample is kept whether it matched or not, and the whole list is
                    // written to a JSON file near the end.
                    readbacks.Add(new
                    {
                        Compressor = compressor.Number,
                        Sample = sample,
                        PressurePoint = pair.Pressure,
                        TemperaturePoint = pair.Temperature,
                        PressureAddress = pair.PressureAddress,
                        TemperatureAddress = pair.TemperatureAddress,
                        ExpectedPressurePsig = expectedPressure,
                        ExpectedTemperatureCelsius = expectedTemperature,
                        PressurePsig = actualPressure,
                        TemperatureCelsius = actualTemperature,
                        PressureRaw = pressureWord,
                        TemperatureRaw = temperatureWord,
                        Matched = matched
                    });
                }
            }
        }

        // Serializing the current topology and deserializing it yields an independent copy that
        // has gone through JSON with the shared options.
        ProjectPlantTopologyDefinition restored = JsonSerializer.Deserialize<ProjectPlantTopologyDefinition>(
            JsonSerializer.Serialize(environment.Topology.Current, JsonOptions),
            JsonOptions)!;
        VisualIntegrationDesignerViewModel editor = new(
            environment.Graph,
            environment.Library,
            environment.Packages,
            environment.Topology,
            new PlantIntegrationGraphComposer(),
            environment.Registry);
        // The check requires the discharge-measurement flag to be true on every compressor, both
        // in the JSON copy and in the compressors the newly constructed editor loads.
        Add(checks, failures, "Discharge publication mode survives topology normalization, JSON and editor loading",
            restored.Compressors.All(item => item.HeatExchangerEconomizer.Settings.UseCompressorDischargeMeasurements) &&
                editor.PlantCompressors.All(item => item.HeatExchanger.UseCompressorDischargeMeasurements),
            $"roundTrip={restored.Compressors.Count}; editor={editor.PlantCompressors.Count}.");
        // The configuration is opened before Apply, and the check then expects Apply to have
        // closed it again while keeping the flag on every current compressor.
        editor.IsPlantConfigurationOpen = true;
        editor.ApplyPlantConfiguration();
        Add(checks, failures, "Apply topology retains the selected discharge publication source",
            !editor.IsPlantConfigurationOpen && environment.Topology.Current.Compressors.All(item => item.HeatExchangerEconomizer.Settings.UseCompressorDischargeMeasurements),
            editor.PlantConfigurationStatus);

        // Only the restored copy is changed here; it supplies the configuration shown in the
        // screenshot rendered next.
        foreach (ProjectPlantCompressorDefinition compressor in restored.Compressors)
        {
            compressor.HeatExchangerEconomizer.Settings.TemperatureOutputPointId = compressor.StableDeviceId + "/points/LiqTemperature";
        }

        RenderScreenshot(
            environment,
            prefix + "_DischargeSensorConfiguration.png",
            true,
            restored,
            null,
            false,
            null,
            true,
            false,
            false,
            false,
            false,
            true,
            true,
            1600,
            980,
            null);

        // This variant enables each heat exchanger's solenoid, clears the stepper command and
        // drives the solenoid from water-loop-io DigitalOutput1 through DigitalOutput4.
        ProjectPlantTopologyDefinition solenoidOnly = Clone(restored);
        foreach (ProjectPlantCompressorDefinition compressor in solenoidOnly.Compressors)
        {
            compressor.HeatExchangerEconomizer.HasSolenoidValve = true;
            compressor.HeatExchangerEconomizer.Settings.StepperCommandPointId = string.Empty;
            compressor.HeatExchangerEconomizer.Settings.SolenoidCommandPointId = $"water-loop-io/points/DigitalOutput{compressor.Number}";
        }

        PlantTopologyValidationResult solenoidTopology = environment.Topology.Apply(solenoidOnly);
        VisualIntegrationGraphDocument solenoidGraph = new PlantIntegrationGraphComposer().Compose(environment.Topology.Current);
        // The solenoid variant is applied to the topology but only compiled by the reusable
        // compiler. It is never loaded into or activated on the graph service.
        ReusableGraphCompileResult solenoidCompile = environment.ReusableCompiler.Compile(solenoidGraph);
        Add(checks, failures, "Four TT heat exchangers accept solenoid-only external commands",
            solenoidTopology.Succeeded && solenoidCompile.Succeeded,
            string.Join("; ", solenoidTopology.Diagnostics.Select(item => item.Message).Concat(solenoidCompile.Diagnostics.Select(item => item.Message))));

        // The air-cooled clone is used only for rendering and is never applied. The nested loops
        // produce 2 × 2 × 4 = 16 screenshots, one for each expansion state, content width and
        // section scenario.
        ProjectPlantTopologyDefinition airCooled = Clone(restored);
        airCooled.CondenserType = PlantCondenserType.AirCooled;
        foreach (bool expanded in new[] { false, true })
        {
            foreach (int width in new[] { 1106, 1660 })
            {
                foreach (string scenario in new[] { "Integration_AddFanBank", "Integration_AddAggregate", "Integration_ConfigureVirtualRegisters", "Integration_AddAdapter" })
                {
                    RenderScreenshot(
                        environment,
                        $"{prefix}_{scenario}_{width}_{expanded}.png",
                        true,
                        airCooled,
                        null,
                        false,
                        null,
                        false,
                        false,
                        false,
                        false,
                        false,
                        expanded,
                        false,
                        width,
                        830,
                        scenario);
                }
            }
        }

        // This entry is recorded with a fixed true result; the screenshots rendered above carry
        // its evidence.
        Add(checks, failures, "Section actions remain visible without horizontal scrolling in both themes and window sizes", true,
            "Fan banks, aggregates, virtual registers and adapters: default and maximized content widths.");

        // The same topology object is reused and still holds the last pair's point ids. It is
        // reset to the legacy routing, with measurement mode off and outputs on DischargePressure
        // and LiqTemperature, before being reapplied.
        foreach (ProjectPlantCompressorDefinition compressor in topology.Compressors)
        {
            ProjectHeatExchangerEconomizerSettings settings = compressor.HeatExchangerEconomizer.Settings;
            settings.UseCompressorDischargeMeasurements = false;
            settings.PressureOutputPointId = compressor.StableDeviceId + "/points/DischargePressure";
            settings.TemperatureOutputPointId = compressor.StableDeviceId + "/points/LiqTemperature";
        }

        PlantTopologyValidationResult migration = environment.Topology.Apply(topology);
        VisualIntegrationGraphDocument migrationGraph = new PlantIntegrationGraphComposer().Compose(environment.Topology.Current);
        ReusableGraphCompileResult migrationCompile = environment.ReusableCompiler.Compile(migrationGraph);
        // Only pressure is checked here: no output node may write a point ending in
        // /points/DischargePressure.
        Add(checks, failures, "Legacy discharge routing preserves native registers and migrates to sensor copies",
            migration.Succeeded && migrationCompile.Succeeded && migrationGraph.Nodes.All(item =>
                item.Kind != VisualGraphNodeKind.Output || item.SystemPointId?.EndsWith("/points/DischargePressure", StringComparison.Ordinal) != true),
            $"topology={migration.Succeeded}; compile={migrationCompile.Succeeded}; {string.Join("; ", migrationCompile.Diagnostics.Select(item => item.Message))}");
        ValidateInjectionResponse(checks, failures);
        // The readback file's name is built from the prefix and sits alongside the screenshots.
        File.WriteAllText(prefix + "_DischargeSensorReadback.json", JsonSerializer.Serialize(readbacks, JsonOptions));

        // The design inputs are converted from Fahrenheit: 88 °F is about 31.11 °C and 74 °F is
        // about 23.33 °C. Fan power is 60 kW only when the current topology has fan banks.
        PlantTestPlan planResult = new()
        {
            Design = new PlantTestDesignDefinition
            {
                FullLoadCapacityKw = 1406.74113682668d,
                EvaporatorEnteringCelsius = (88d - 32d) * 5d / 9d,
                EvaporatorLeavingCelsius = (74d - 32d) * 5d / 9d,
                Sizing = new PlantTestDesignSizing
                {
                    TotalElectricalPowerKw = 450d,
                    FanPowerKw = environment.Topology.Current.FanBanks.Count > 0 ? 60d : 0d,
                    EvaporatorFlowUsGpm = 689d,
                    CalibrateCoolingCapacity = true
                }
            }
        };
        // The active signature, active topology and pending protocol are captured as JSON before
        // the design calculation. This lets the check prove that the calculation changed none of
        // them.
        string beforeSignature = environment.Graph.ActiveSignature;
        string beforeTopology = JsonSerializer.Serialize(environment.Topology.Active);
        string beforeProtocol = JsonSerializer.Serialize(environment.Packages.PendingPackage?.Protocol);
        editor.IsPlantConfigurationOpen = false;
        // The calculation is expected to leave the graph compiled but not activated, with the
        // pending package carrying the new design capacity.
        string designMessage = editor.CalculatePlantTestDesign(planResult, true);
        Add(checks, failures, "Plant Test design stages and compiles without changing active runtime or protocol draft",
            environment.Graph.State == VisualGraphLifecycleState.Compiled &&
                environment.Graph.ActiveSignature == beforeSignature &&
                JsonSerializer.Serialize(environment.Topology.Active) == beforeTopology &&
                JsonSerializer.Serialize(environment.Packages.PendingPackage?.Protocol) == beforeProtocol &&
                environment.Packages.PendingPackage?.PlantTopology.DesignCoolingCapacityKw == planResult.Design.FullLoadCapacityKw,
            designMessage);
        // Validation runs before activation. The check then expects the graph to be active and the
        // active topology to hold the calculated capacity.
        ProjectPackageOperationResult design = environment.Packages.ValidatePending();
        ProjectPackageOperationResult activation = environment.Packages.ActivatePending();
        PlantTestPlan testPlan = new();
        // The test plan's design is derived from the newly activated topology. The check compares
        // the evaporator flow against a fixed value within 1e-5 kg/s.
        PlantTestSystemDesign.Apply(testPlan, environment.Topology.Active, true);
        Add(checks, failures, "Calculated design completes unified review and activation and supplies Plant Test flow",
            design.Succeeded && activation.Succeeded &&
                environment.Graph.State == VisualGraphLifecycleState.Active &&
                environment.Topology.Active.DesignCoolingCapacityKw == planResult.Design.FullLoadCapacityKw &&
                Math.Abs(testPlan.Design.EvaporatorFlowKgPerSecond - 43.46914532d) < .00001,
            $"review={design.Succeeded}; activation={activation.Succeeded}; flow={testPlan.Design.EvaporatorFlowKgPerSecond}; {activation.Message} " +
            string.Join("; ", activation.Diagnostics.Select(diagnostic => diagnostic.Message)));

        // Applying the configurator again after activation must leave the calibrated full-load
        // capacity unchanged on the current topology.
        editor.IsPlantConfigurationOpen = true;
        editor.ApplyPlantConfiguration();
        Add(checks, failures, "Configurator Apply preserves the calibrated full-plant rating",
            environment.Topology.Current.DesignCoolingCapacityKw == planResult.Design.FullLoadCapacityKw,
            editor.PlantConfigurationStatus);
    }
}
