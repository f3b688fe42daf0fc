/*
 * Validates automatic refrigerant sizing for a two-circuit air-cooled plant and supplies helpers
 * that compile, seed and read named Modbus points. ValidateAirCooledRefrigerantSizing builds one
 * source topology and one plan, runs PlantTestDesignCalculator on them, and reports each check
 * through the supplied add callback as a name, a pass flag and a detail string. The checks share
 * the same plan, sizing result and view model, so their order matters. The point helpers pass a
 * PointContext by ref and use its registry, runtime and snapshot.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    /// <summary>
    /// Writes indented JSON and serializes enums as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// License stub for validation runs: it always reports a valid, full, non-trial license. Only
    /// the features passed to the constructor count as licensed.
    /// </summary>
    private sealed class ValidationLicense : ILicenseService
    {
        private readonly HashSet<string> _features;
        /// <summary>
        /// Feature lookups ignore case, so "Export" and "export" match the same entry.
        /// </summary>
        public ValidationLicense(params string[] features) => _features = features.ToHashSet(StringComparer.OrdinalIgnoreCase);
        public bool HasValidLicense => true;
        public bool IsTrial => false;
        public int DaysRemaining => int.MaxValue;
        public string CustomerName => "Phase 10";
        public string LicenseType => "Validation";
        public bool IsFullLicense => true;
        public event System.EventHandler? LicenseChanged;
        public bool HasFeature(string featureName) => _features.Contains(featureName);
        public List<string> GetLicensedFeatures() => _features.ToList();
        public List<string> GetUnlicensedFeatures() => new();
        public bool IsFeatureLocked(string featureName) => !HasFeature(featureName);
        public string GetLicenseStatusMessage() => "Validation";
        public bool DetectTimeManipulation() => false;
        public bool DetectDebugging() => false;
        public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The add callback receives the check name, whether it passed, and a detail message.
    /// </summary>
    private static void ValidateAirCooledRefrigerantSizing(Action<string, bool, string> add)
    {
        // Compressors 1 and 2 go on circuit 1 and compressors 3 and 4 on circuit 2. Each circuit's
        // evaporator uses AnalogOutput/AnalogInput n+2, and its condenser valve uses AnalogOutput
        // n.
        var topology = new ProjectPlantTopologyDefinition
        {
            CondenserType = PlantCondenserType.AirCooled,
            CircuitCount = 2,
            WaterSystems = [new ProjectWaterSystemDefinition { Id = "Evaporator" }],
            Compressors = Enumerable.Range(1, 4).Select(n => new ProjectPlantCompressorDefinition
            {
                Number = n,
                StableDeviceId = $"compressor-{n}",
                Model = "TTS300",
                Refrigerant = "R134a",
                CircuitNumber = n <= 2 ? 1 : 2,
                HeatExchangerEconomizer = new ProjectCompressorHeatExchangerEconomizerDefinition
                {
                    Settings = new ProjectHeatExchangerEconomizerSettings { CapacityGainAtFullOpenPercent = 10 }
                }
            }).ToList(),
            Circuits = Enumerable.Range(1, 2).Select(n => new ProjectRefrigerantCircuitDefinition
            {
                Number = n,
                Evaporator = new ProjectEvaporatorLevelSettings
                {
                    Enabled = true,
                    ValveCommandPointIds = [$"water-loop-io/points/AnalogOutput{n + 2}"],
                    LevelOutputPointId = $"water-loop-io/points/AnalogInput{n + 2}"
                },
                CondenserLevels =
                [
                    new ProjectCondenserLevelSettings
                    {
                        // The starting 8 kg/s is expected to be replaced by the calculated flow in
                        // the sizing result.
                        Enabled = true,
                        Side = "A",
                        MonitoringLocation = "Evaporator",
                        DesignMassFlowKgPerSecond = 8,
                        DownstreamValveGroup = new ProjectValveActuatorGroupDefinition
                        {
                            Valves = [new ProjectPhysicalExvDefinition
                            {
                                Id = "valve-1",
                                Enabled = true,
                                CommandPointId = $"water-loop-io/points/AnalogOutput{n}"
                            }]
                        }
                    }
                ]
            }).ToList()
        };
        // The hash is taken before calculation so a later check can confirm that Calculate did not
        // mutate its input.
        var source = topology;
        var plan = new PlantTestPlan
        {
            Design = new PlantTestDesignDefinition
            {
                FullLoadCapacityKw = 1406.74113682668,
                EvaporatorEnteringCelsius = 31.11111111111111,
                EvaporatorLeavingCelsius = 23.333333333333332,
                Sizing = new PlantTestDesignSizing { CalibrateCoolingCapacity = true }
            }
        };
        var sourceHash = ProjectSystemDesignService.Hash(source);
        var sizing = PlantTestDesignCalculator.Calculate(plan, source);
        // Per-circuit flow is full-load capacity split over two circuits, divided by 1.1 for the
        // 10% HX gain, then by 180: 1406.741 / 2 / 1.1 / 180 ≈ 3.5524 kg/s.
        double expectedFlow = plan.Design.FullLoadCapacityKw / 2 / 1.1 / 180;
        add("Air-cooled automatic sizing updates both evaporator liquid inventories",
            plan.Design.Sizing.Circuits.All(c => IsClose(c.DesignFlowKgPerSecond, expectedFlow) && c.RefrigeratingEffectKjPerKg == 0) &&
            sizing.Topology.Circuits.All(c => IsClose(c.CondenserLevels[0].DesignMassFlowKgPerSecond, expectedFlow) &&
                IsClose(c.Evaporator.DesignMassFlowKgPerSecond, expectedFlow)),
            $"400 TR, four TTS300, 10% HX gain: {expectedFlow:0.######} kg/s per circuit; no manual override.");

        // Each compressor's liquid flow must equal the graph node's RatedCapacityKw divided by the
        // suction node's SpecificRefrigerationEffectKjPerKg. Single throws if either node id is
        // missing or repeated.
        var graph = new PlantIntegrationGraphComposer().Compose(sizing.Topology);
        add("Air-cooled calculated liquid agrees with generated evaporator suction",
            sizing.Topology.Compressors.All(c => IsClose(c.MainLiquidDesignMassFlowKgPerSecond,
                graph.Nodes.Single(n => n.Id == $"block-contribution-{c.Number}").Parameters["RatedCapacityKw"] /
                graph.Nodes.Single(n => n.Id == $"block-c{c.Number}-evaporator-suction-flow").Parameters["SpecificRefrigerationEffectKjPerKg"])),
            "Economizer cooling gain is excluded from evaporator liquid flow.");

        // HX injection flow must stay equal to the source compressor at index Number - 1, which
        // relies on compressors being numbered from 1 in list order.
        add("Air-cooled calculation preserves source and independent HX settings",
            sourceHash == ProjectSystemDesignService.Hash(source) &&
            sizing.Topology.Compressors.All(c => c.HeatExchangerEconomizer.Settings.DesignMassFlowKgPerSecond ==
                source.Compressors[c.Number - 1].HeatExchangerEconomizer.Settings.DesignMassFlowKgPerSecond),
            "Only the calculated draft changes; HX injection scale is separate.");

        // The view model is loaded with the plan's design and the calculated topology in Imperial
        // units, then accepts the calculation. After that, every circuit review item should read
        // "Current".
        var vm = new SystemDesignEditorViewModel();
        vm.Load(ProjectSystemDesignService.FromPlan(plan), sizing.Topology, SystemPointDisplayUnitSystem.Imperial);
        vm.AcceptCalculation(plan, sizing.Topology, sizing.Summary);
        // Recalculating from the calculated topology must reproduce the same hash, so sizing is
        // idempotent.
        add("Air-cooled circuit review is current and recalculation is stable",
            vm.ReviewItems.Where(i => i.Key.StartsWith("circuit:")).All(i => i.State == "Current") &&
            ProjectSystemDesignService.Hash(sizing.Topology) == ProjectSystemDesignService.Hash(PlantTestDesignCalculator.Calculate(plan, sizing.Topology).Topology),
            vm.ReviewSummary);

        // 64.48839 Btu/lb × 2.326 gives 150 kJ/kg, so the override should reach the plan in SI
        // units.
        foreach (var review in vm.CircuitSizingDisplay) review.RefrigeratingEffect = 64.4883920894239;
        var imperial = vm.ToCalculationPlan();
        var imperialSizing = PlantTestDesignCalculator.Calculate(imperial, source);
        // With an explicit enthalpy, flow is 1406.741 / 2 / 150 ≈ 4.6891 kg/s, with no HX-gain
        // divisor.
        add("Imperial enthalpy override converts to SI and takes precedence",
            imperial.Design.Sizing.Circuits.All(c => IsClose(c.RefrigeratingEffectKjPerKg, 150)) &&
            imperialSizing.Topology.Circuits.All(c => IsClose(c.CondenserLevels[0].DesignMassFlowKgPerSecond,
                plan.Design.FullLoadCapacityKw / 2 / 150)),
            "150 kJ/kg entered as Btu/lb sizes each circuit from cooling duty divided by enthalpy difference.");

        // Edits a copy so the accepted sizing.Topology stays unchanged. Compressor 1 sits on
        // circuit 1, so only circuit:1 is checked for NeedsCalculation.
        var hxEdit = ProjectSystemDesignService.Copy(sizing.Topology);
        hxEdit.Compressors[0].HeatExchangerEconomizer.Settings.CapacityGainAtFullOpenPercent = 20;
        vm.RefreshTopology(hxEdit);
        add("Air-cooled HX gain edit invalidates circuit sizing",
            vm.ReviewItems.Single(i => i.Key == "circuit:1").NeedsCalculation, vm.ReviewSummary);

        // Mutates the shared plan, so this check must stay last. Without calibration, each circuit
        // is expected to size to 10/3 ≈ 3.3333 kg/s.
        plan.Design.Sizing.CalibrateCoolingCapacity = false;
        var uncalibrated = PlantTestDesignCalculator.Calculate(plan, source);
        add("Air-cooled uncalibrated sizing follows generated model ratings",
            uncalibrated.Topology.Circuits.All(c => IsClose(c.CondenserLevels[0].DesignMassFlowKgPerSecond, 10.0 / 3.0)),
            uncalibrated.Summary);
    }

    /// <summary>
    /// Converts Fahrenheit to Celsius, e.g. 212 gives (212 - 32) / 1.8 = 100.
    /// </summary>
    internal static double Fahrenheit(double value) => (value - 32) / 1.8;

    /// <summary>
    /// Absolute tolerance of 1e-8. An exact difference of 1e-8 fails because the comparison is
    /// strict.
    /// </summary>
    internal static bool Approximately(double actual, double expected) => Math.Abs(actual - expected) < 1e-8;

    internal static bool IsClose(double actual, double expected) => Math.Abs(actual - expected) < 1e-8;

    /// <summary>
    /// Resolves a point id to its definition and Modbus binding and throws if either is missing
    /// from the registry.
    /// </summary>
    private static CompiledPlantTestPoint Point(string value, ref PointContext a)
    {
        var id = new SystemPointId(value);
        if (!a.registry.TryGetDefinition(id, out var d) || !a.registry.TryGetModbusBinding(id, out var b))
        {
            throw new InvalidOperationException($"Phase 10 validation could not compile point '{value}'.");
        }

        // Addresses at or above 40001 are shifted to zero-based offsets, e.g. 40001 gives 0 and
        // 40010 gives 9. Lower addresses are used as given.
        var offset = b.RegisterAddress >= 40001 ? b.RegisterAddress - 40001 : b.RegisterAddress;
        return new CompiledPlantTestPoint(id, d.DisplayName,
            new RegisterTarget(d.DeviceId, offset), b.Encoding, b.BitIndex);
    }

    /// <summary>
    /// Blank or whitespace ids yield null instead of throwing. Seed skips such points.
    /// </summary>
    private static CompiledPlantTestPoint OptionalPoint(string value, ref PointContext a) =>
        string.IsNullOrWhiteSpace(value) ? null! : Point(value, ref a);

    /// <summary>
    /// Encodes the engineering value with the point's encoding and bit index, then queues it as an
    /// external write tagged "Phase10Seed". A rejected write throws.
    /// </summary>
    private static void Seed(CompiledPlantTestPoint point, double value, ref PointContext a)
    {
        if (point is null) return;
        var raw = NamedPointRegisterCodec.Encode(value, point.Encoding, point.BitIndex, 0);
        if (!a.runtime.QueueExternalWrite(point.Target.DeviceId, point.Target.RegisterOffset, raw, "Phase10Seed"))
        {
            throw new InvalidOperationException($"Could not seed {point.DisplayName}.");
        }
    }

    /// <summary>
    /// Decodes the raw register at the point's device and offset from the captured snapshot. The
    /// snapshot must hold that device and offset.
    /// </summary>
    private static double Read(CompiledPlantTestPoint point, ref PointContext a) =>
        NamedPointRegisterCodec.Decode(a.snapshot.Devices[point.Target.DeviceId][point.Target.RegisterOffset],
            point.Encoding, point.BitIndex);
}
