/*
 * Builds example chiller-plant projects for validation. CreateTopology lays out compressors,
 * circuits and economizer slots from a model, a count and a circuit assignment for each
 * compressor. ConfigureHeatInstance can then attach heat-exchanger economizer settings to one of
 * those compressors. CreateExamplePackage reads the topology's compressors, cooling towers and
 * circuits, together with a visual graph, and produces a full package: devices, the flattened
 * program, point ids, constants, output claims and layout. EnsureExampleDevices adds the extra
 * compressor and I/O devices the examples refer to, registering them in the validation
 * environment's registry and runtime when they are missing.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Channels;
using TelteRex.Models;
using TelteRex.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Assembles a complete package from a topology and a visual graph. Devices come from the
    /// topology, while points, constants, output claims and layout come from the flattened graph.
    /// Only the connections are taken from the reference package; nothing else in it is read.
    /// </summary>
    private static SystemIntegrationProjectPackage CreateExamplePackage(
        SystemIntegrationProjectPackage reference,
        ProjectPlantTopologyDefinition topology,
        VisualIntegrationGraphDocument graph,
        PlantProgramService programService,
        string name,
        string stableId,
        bool includeSecondIo)
    {
        // Read once, so that CreatedUtc and ModifiedUtc hold the same instant.
        var now = DateTime.UtcNow;
        // Adds one device per compressor. A model starting with "TTS" (in any case) selects the tt
        // profile and compressor type "TT"; any other model selects vt and "VT". For example,
        // "TTS350" gives tt and "VTX1600" gives vt. The checked cast throws OverflowException for
        // a compressor number outside 0..255 instead of wrapping.
        var devices = topology.Compressors.Select(compressor => new ProjectDeviceDefinition
        {
            StableId = compressor.StableDeviceId,
            ConnectionId = SystemPointFoundationService.CompressorConnectionId.Value,
            DisplayName = $"Compressor {compressor.Number}",
            DeviceKind = "Compressor",
            Capabilities = EquipmentDeviceClassificationService.InferCapabilities("Compressor").ToList(),
            EquipmentProfileId = compressor.Model.StartsWith("TTS", StringComparison.OrdinalIgnoreCase)
                ? "quavodor.compressor.tt"
                : "quavodor.compressor.vt",
            EquipmentProfileRevision = 1,
            Model = compressor.Model,
            UnitId = checked((byte)compressor.Number),
            BuiltInTemplateId = $"builtin:compressor/{compressor.Model}",
            BuiltInTemplateRevision = 1,
            DeviceMapOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["compressorType"] = compressor.Model.StartsWith("TTS", StringComparison.OrdinalIgnoreCase) ? "TT" : "VT",
                ["selectedModel"] = compressor.Model,
                ["selectedRefrigerant"] = compressor.Refrigerant,
                ["behaviorTableSourceMode"] = compressor.BehaviorMode
            }
        }).ToList();
        // The first I/O module is always added with unit id 1. Every I/O, tower and valve device
        // in this method uses the I/O connection.
        devices.Add(new ProjectDeviceDefinition
        {
            StableId = "water-loop-io",
            ConnectionId = SystemPointFoundationService.IoConnectionId.Value,
            DisplayName = "Plant I/O Module 1",
            DeviceKind = "IoModule",
            Capabilities = EquipmentDeviceClassificationService.InferCapabilities("IoModule").ToList(),
            EquipmentProfileId = "quavodor.io-bridge.generic",
            EquipmentProfileRevision = 1,
            Model = "Generic 12AO/12DO/8TI/8AI/24DI",
            UnitId = 1,
            BuiltInTemplateId = "builtin:iomodule/Generic 12AO/12DO/8TI/8AI/24DI",
            BuiltInTemplateRevision = 1
        });
        if (includeSecondIo)
        {
            // Uses the same stable id, "water-loop-io-2", that EnsureExampleDevices registers in
            // the environment.
            devices.Add(new ProjectDeviceDefinition
            {
                StableId = "water-loop-io-2",
                ConnectionId = SystemPointFoundationService.IoConnectionId.Value,
                DisplayName = "Plant I/O Module 2",
                DeviceKind = "IoModule",
                Capabilities = EquipmentDeviceClassificationService.InferCapabilities("IoModule").ToList(),
                EquipmentProfileId = "quavodor.io-bridge.generic",
                EquipmentProfileRevision = 1,
                Model = "Generic 12AO/12DO/8TI/8AI/24DI",
                UnitId = 2,
                BuiltInTemplateId = "builtin:iomodule/Generic 12AO/12DO/8TI/8AI/24DI",
                BuiltInTemplateRevision = 1
            });
        }

        // A null tower list is treated as empty, and disabled towers add no devices.
        foreach (var tower in (topology.CoolingTowers ?? new()).Where(item => item.Enabled))
        {
            // Each listed equipment id becomes its own cooling-tower device. All controllers of
            // one tower get unit id 20 plus the tower number, so tower 2 gives 22. The checked
            // cast throws when that sum exceeds 255.
            foreach (var equipmentId in tower.EquipmentDeviceIds ?? new())
            {
                devices.Add(new ProjectDeviceDefinition
                {
                    StableId = equipmentId,
                    ConnectionId = SystemPointFoundationService.IoConnectionId.Value,
                    DisplayName = tower.DisplayName + " Controller",
                    DeviceKind = "CoolingTower",
                    Capabilities = EquipmentDeviceClassificationService.InferCapabilities("CoolingTower").ToList(),
                    EquipmentProfileId = "quavodor.cooling-tower.generic",
                    EquipmentProfileRevision = 1,
                    Model = "Generic cooling-tower controller",
                    UnitId = checked((byte)(20 + tower.Number))
                });
            }
            // A bypass valve device is added only when the valve exists, is enabled and has a
            // non-blank device id. Its unit id is 30 plus the tower number, so tower 2 gives 32.
            if ((tower.BypassValve?.Enabled ?? false)
                && !string.IsNullOrWhiteSpace(tower.BypassValve.EquipmentDeviceId))
            {
                devices.Add(new ProjectDeviceDefinition
                {
                    StableId = tower.BypassValve.EquipmentDeviceId,
                    ConnectionId = SystemPointFoundationService.IoConnectionId.Value,
                    DisplayName = tower.DisplayName + " Bypass Valve",
                    DeviceKind = "Valve",
                    Capabilities = EquipmentDeviceClassificationService.InferCapabilities("Valve").ToList(),
                    EquipmentProfileId = "quavodor.modulating-valve.generic",
                    EquipmentProfileRevision = 1,
                    Model = "Generic modulating valve",
                    UnitId = checked((byte)(30 + tower.Number))
                });
            }
        }

        // The manifest is stored as the package's plant program. Its flattened form feeds the
        // point list, the control quality monitor, the integration graph, the constants, the
        // output claims and the layout.
        var manifest = programService.CreateManifest(graph, null, false);
        var flattened = programService.Flatten(manifest);
        // System point ids are the distinct, non-blank ids on flattened nodes, excluding any that
        // start with "system/". They are sorted ordinally, so the list does not depend on node
        // order.
        var points = flattened.Nodes
            .Where(item => !string.IsNullOrWhiteSpace(item.SystemPointId) && !item.SystemPointId.StartsWith("system/", StringComparison.Ordinal))
            .Select(item => item.SystemPointId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToList();
        // The system id is the stable id lowercased with underscores turned into hyphens, so
        // "Plant_A" becomes "plant-a". Water-cooled plants get a vessel-results protocol for every
        // circuit number; others get an empty configuration. Constant nodes without a value are
        // skipped, and ToDictionary throws ArgumentException if two constant nodes share an id.
        // Output claims use each output node's system point id, or its node id when that is null;
        // they are sorted but not de-duplicated. Layout holds one entry per flattened node.
        return new SystemIntegrationProjectPackage
        {
            SchemaVersion = "10.0",
            System = new ProjectSystemIdentity
            {
                Id = stableId.ToLowerInvariant().Replace('_', '-'),
                Name = name,
                Description = "Validated final-phase reference project. Configure physical endpoints after opening; activation remains a separate reviewed step.",
                CreatedUtc = now,
                ModifiedUtc = now
            },
            Connections = reference.Connections.Select(Clone).ToList(),
            Devices = devices,
            PlantTopology = topology,
            SystemModel = SystemIntegrationProjectPackageService.CreateSystemModel(topology),
            Protocol = topology.CondenserType == PlantCondenserType.WaterCooled
                ? WaterCooledProtocolConfigurationFactory.CreateVesselResultsConfiguration(
                    topology.Circuits.Select(item => item.Number),
                    null)
                : new ProjectProtocolConfiguration(),
            PlantProgram = manifest,
            ControlQualityMonitor = PlantControlQualityMonitorService.CreateRecommended(topology, flattened),
            SystemPointIdentities = points,
            Integration = new ProjectIntegrationDefinition
            {
                ProjectId = "complete-chiller-plant",
                Graph = flattened,
                Constants = flattened.Nodes
                    .Where(item => item.Kind == VisualGraphNodeKind.Constant && item.Value.HasValue)
                    .ToDictionary(item => item.Id, item => item.Value!.Value, StringComparer.Ordinal)
            },
            TimingPolicy = new ProjectTimingPolicy
            {
                CycleMilliseconds = 100,
                UsesSimulationTime = true,
                PhysicalDelaysRequireBlocks = true
            },
            Ownership = new ProjectOwnershipConfiguration
            {
                OwnerId = "SystemIntegration",
                OwnerKind = OutputOwnerKind.SystemIntegration,
                OutputClaims = flattened.Nodes
                    .Where(item => item.Kind == VisualGraphNodeKind.Output)
                    .Select(item => item.SystemPointId ?? item.Id)
                    .OrderBy(item => item, StringComparer.Ordinal)
                    .ToList()
            },
            VisualLayout = flattened.Nodes.Select(item => new ProjectVisualLayoutEntry
            {
                NodeId = item.Id,
                X = item.X,
                Y = item.Y,
                IsCollapsed = item.IsCollapsed
            }).ToList(),
            LegacySimulation = new ProjectLegacySimulationSelection { PersistedMode = "off" }
        };
    }

    /// <summary>
    /// Builds a topology in which every compressor shares one model and refrigerant.
    /// circuitAssignments gives each compressor's circuit by position, so it needs at least
    /// compressorCount entries or the indexing throws.
    /// </summary>
    private static ProjectPlantTopologyDefinition CreateTopology(
        string model,
        string refrigerant,
        int compressorCount,
        IReadOnlyList<int> circuitAssignments,
        string economizerType)
    {
        // The circuit count is the highest assignment. For example, [1, 2, 1] yields two circuits,
        // with compressors 1 and 3 on circuit 1. Circuits numbered from 1 up to the maximum are
        // created even when no compressor uses them. An empty list makes Max throw
        // InvalidOperationException.
        var circuitCount = circuitAssignments.Max();
        // Only the exact, case-sensitive value "FlashTank" makes the plant water-cooled and puts
        // every compressor on economizer slot A, with its liquid path via flash tank A. Any other
        // value gives an air-cooled plant with no economizer.
        return new ProjectPlantTopologyDefinition
        {
            CondenserType = economizerType == "FlashTank" ? PlantCondenserType.WaterCooled : PlantCondenserType.AirCooled,
            CircuitCount = circuitCount,
            Compressors = Enumerable.Range(1, compressorCount).Select(number => new ProjectPlantCompressorDefinition
            {
                Number = number,
                StableDeviceId = $"compressor-{number}",
                Model = model,
                Refrigerant = refrigerant,
                BehaviorMode = "SelectedModel",
                CircuitNumber = circuitAssignments[number - 1],
                EconomizerSlot = economizerType == "FlashTank" ? "A" : "None",
                MainLiquidPath = economizerType == "FlashTank" ? "ViaFlashTankA" : "NotUsed"
            }).ToList(),
            Circuits = Enumerable.Range(1, circuitCount).Select(number => new ProjectRefrigerantCircuitDefinition
            {
                Number = number,
                DisplayName = $"Circuit {number}",
                Economizers = new List<ProjectEconomizerDefinition>
                {
                    new ProjectEconomizerDefinition
                    {
                        // Slot A holds the flash tank when one is used; slot B is always empty.
                        Slot = "A",
                        Type = economizerType == "FlashTank" ? "FlashTank" : "None",
                        ControlStrategy = economizerType == "FlashTank" ? "MassFlowLevel" : "None"
                    },
                    new ProjectEconomizerDefinition { Slot = "B", Type = "None", ControlStrategy = "None" }
                }
            }).ToList()
        };
    }

    /// <summary>
    /// Replaces the compressor's heat-exchanger economizer with a new definition whose point ids
    /// are built from channel numbers. For example, analogOutputChannel 3 gives
    /// "water-loop-io/points/AnalogOutput3", while temperaturePoint is used as a whole point name
    /// rather than a channel. A solenoid valve is declared only when bypass is true, and the model
    /// settings take the same fixed values on every call.
    /// </summary>
    private static void ConfigureHeatInstance(
        ProjectPlantCompressorDefinition compressor,
        int analogOutputChannel,
        int pressureAnalogInputChannel,
        string temperaturePoint,
        int superheatAnalogInputChannel,
        bool bypass = false,
        int solenoidChannel = 1)
    {
        // Every point id here is fixed to the first I/O module ("water-loop-io"), even when a
        // second module exists. The solenoid command id is set even when bypass is false. The
        // superheat id is set but not published.
        compressor.HeatExchangerEconomizer = new ProjectCompressorHeatExchangerEconomizerDefinition
        {
            HasSolenoidValve = bypass,
            Settings = new ProjectHeatExchangerEconomizerSettings
            {
                StepperCommandPointId = $"water-loop-io/points/AnalogOutput{analogOutputChannel}",
                SolenoidCommandPointId = $"water-loop-io/points/DigitalOutput{solenoidChannel}",
                PublishPressureOutput = true,
                PressureOutputPointId = $"water-loop-io/points/AnalogInput{pressureAnalogInputChannel}",
                PublishTemperatureOutput = true,
                TemperatureOutputPointId = $"water-loop-io/points/{temperaturePoint}",
                PublishSuperheatOutput = false,
                SuperheatOutputPointId = $"water-loop-io/points/AnalogInput{superheatAnalogInputChannel}",
                DesignMassFlowKgPerSecond = 5,
                BaseInterstagePressurePsig = 45,
                MassFlowPressureGainPsig = 35,
                ValvePressureReliefPsig = 25,
                BaseSuperheatKelvin = 14,
                MassFlowSuperheatGainKelvin = 8,
                ValveCoolingGainKelvin = 16,
                SuperheatSetpointKelvin = 8,
                StepperResponseSeconds = 5,
                PressureFullScalePsig = 200,
                SuperheatFullScaleKelvin = 40
            }
        };
    }

    /// <summary>
    /// Registers compressor-3, compressor-4 and water-loop-io-2 in the validation environment when
    /// they are absent. Devices that are already present are left alone, so a repeat call adds
    /// nothing.
    /// </summary>
    private static void EnsureExampleDevices(Phase8Environment environment)
    {
        // The snapshot is taken once, before any registration, so each check sees only the devices
        // present on entry.
        var snapshot = environment.Registry.CreateSnapshot();
        // All three topologies also use compressor-3, which the validation environment lacks.
        if (snapshot.Devices.All(item => item.Id.Value != "compressor-3"))
            environment.Foundation.PublishCompressor(3, "VT", "VTX1600", 3, new VTPointCatalog(), new Dictionary<string, RuntimePointObservation>());
        // compressor-4 is registered by hand with a TT point catalog and model TTS350. The runtime
        // entry comes first, then the device definition on the compressor connection, then its
        // points and Modbus bindings from the adapter.
        if (snapshot.Devices.All(item => item.Id.Value != "compressor-4"))
        {
            var id = new SystemDeviceId("compressor-4");
            environment.Runtime.RegisterDevice(id, 10000);
            environment.Registry.RegisterDevice(new SystemDeviceDefinition(id, SystemPointFoundationService.CompressorConnectionId, "Compressor 4", "Compressor", "TTS350", 4));
            var adapter = new CompressorSystemPointAdapter(id, new TTPointCatalog());
            environment.Registry.RegisterPoints(adapter.Definitions);
            environment.Registry.RegisterModbusBindings(adapter.ModbusBindings);
        }
        // The second I/O module follows the same steps with the generic I/O point catalog on the
        // I/O connection. It matches the device CreateExamplePackage adds when includeSecondIo is
        // true.
        if (snapshot.Devices.All(item => item.Id.Value != "water-loop-io-2"))
        {
            var id = new SystemDeviceId("water-loop-io-2");
            environment.Runtime.RegisterDevice(id, 42);
            environment.Registry.RegisterDevice(new SystemDeviceDefinition(id, SystemPointFoundationService.IoConnectionId, "I/O Module 2", "IoModule", "Generic 12AO/12DO/8TI/8AI/24DI", 2));
            var adapter = new IoSystemPointCatalog(id);
            environment.Registry.RegisterPoints(adapter.Definitions);
            environment.Registry.RegisterModbusBindings(adapter.ModbusBindings);
        }
    }
}
