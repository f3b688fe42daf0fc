/*
 * Builds on disk one replay-compatible Plant Test evidence folder from a small simulated run,
 * together with the dependency-injection container that reads it. Write compiles the fixed graph
 * and steps a first-order model of the leaving water through 70 one-second samples. It writes the
 * same values both as CSV samples and as JSON Lines replay frames, adds the plan, graph, parameter
 * catalog and an empty initial state, and finishes with a manifest hashing the files. Graph node
 * ids key the frame inputs and the Leaving point keys the expected output, so the compiled graph
 * and the recorded data line up.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// A replay-compatible Plant Test evidence bundle for the offline tuning tests, and the services
/// that read it, registered as App.ConfigureServices registers them.
/// </summary>
internal static class PlantTestTuningEvidence
{
    /// <summary>
    /// Serves as the graph output node's point, the plan's evaporator-leaving mapping and the key
    /// of each frame's expected output, so all three name the same point.
    /// </summary>
    public const string Leaving = "water-loop-io/points/LeavingWaterTemperature";
    /// <summary>
    /// Indented, with enums written as names; the tool tests read final-result.json and the
    /// proposals back with these same options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Every service is a singleton, so all of them share one point registry. The more callback
    /// lets a test register extra services, such as the worker CLI, before the provider is built,
    /// and the caller disposes the provider.
    /// </summary>
    public static ServiceProvider Services(Action<ServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<SystemPointRegistry>();
        services.AddSingleton<SystemSignalRegistry>();
        services.AddSingleton<SystemIntegrationRuntimeService>();
        services.AddSingleton<SystemPointFoundationService>();
        services.AddSingleton<ReusableBlockLibrary>();
        services.AddSingleton<ReusableFormulaCompiler>();
        services.AddSingleton<ReusableIntegrationGraphCompiler>();
        services.AddSingleton<PlantTestParameterCatalogService>();
        services.AddSingleton<PlantTestReplayService>();
        services.AddSingleton<PlantTestTuningStudyService>();
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// A 70 s run: demand steps from 20 to 80% at 11 s, the entering water stays at 15 °C, and the
    /// leaving water the plant recorded follows the cooling through a 20 s sensor response. The
    /// study service must be resolved first, so the I/O points the graph names are registered.
    /// With a scheduled load given, the schedule claims that load throughout while the captured
    /// demand still steps: evidence that contradicts the calibration run.
    /// </summary>
    public static string Write(IServiceProvider provider, string directory, string runId, double? scheduledLoadKw = null)
    {
        var graph = Graph();
        // Compiling comes first because the compiled plan supplies both the parameter catalog and
        // the signature the manifest records.
        var compiled = provider.GetRequiredService<ReusableIntegrationGraphCompiler>().Compile(graph);
        Assert.True(compiled.Succeeded, string.Join("; ", compiled.Diagnostics.Select(item => item.Message)));
        Directory.CreateDirectory(directory);
        // EvaporatorLeavingCelsius 11.018 is 15 − 1000 / (60 × 4.186), the leaving temperature
        // that the 1000 kW full-load capacity gives at 60 kg/s.
        var plan = new PlantTestPlan
        {
            Id = "tuning-tool-test",
            Design = new PlantTestDesignDefinition { FullLoadCapacityKw = 1000, EvaporatorEnteringCelsius = 15, EvaporatorLeavingCelsius = 11.018, EvaporatorFlowKgPerSecond = 60 },
            Fluid = new PlantTestFluidDefinition { HeatCapacityKjPerKgK = 4.186 },
            PointMappings = new PlantTestPointMappings { EvaporatorLeavingTemperature = Leaving }
        };
        var samples = new StringBuilder("ElapsedSeconds,PhaseId,LoadPercent,LoadKw,ChillerReady,EvaporatorFlowKgPerSecond,EvaporatorEnteringCelsius,EvaporatorLeavingCelsius\n");
        var frames = new StringBuilder();
        // Unindented options keep each serialized frame on one line, as the JSON Lines file needs.
        var lineOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        // The modelled leaving water starts at 15 °C, the same value the sensor block resets to.
        var leaving = 15.0;
        for (var second = 1; second <= 70; second++)
        {
            var demand = second <= 10 ? 20.0 : 80.0;
            // Each second the reading moves a twentieth of the way toward 15 − demand × 10 / (60 ×
            // 4.186). At 20% the target is about 14.204 °C, so second 1 gives 15 + (14.204 − 15) /
            // 20 ≈ 14.960; at 80% the target is about 11.815 °C.
            leaving += (15 - demand * 10 / (60 * 4.186) - leaving) / 20;
            // InvariantCulture keeps the decimal point a dot in the CSV. LoadKw is demand × 10
            // unless a scheduled load is given, and the leaving value is rounded to three decimals
            // here while the replay frame keeps full precision.
            samples.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{second},\"{(second <= 10 ? "low" : "step")}\",{demand},{scheduledLoadKw ?? demand * 10},True,60,15,{leaving:0.###}"));
            // Timestamps count from the Unix epoch, so runs written with the same arguments
            // produce byte-identical frames.
            frames.AppendLine(JsonSerializer.Serialize(new PlantTestReplayFrame
            {
                TimestampUtc = DateTime.UnixEpoch.AddSeconds(second),
                ElapsedSeconds = second,
                Inputs =
                {
                    ["point-demand"] = Value(demand, "percent", "Ratio"),
                    ["point-entering"] = Value(15, "degC", "Temperature")
                },
                ExpectedOutputs = { [Leaving] = Value(leaving, "degC", "Temperature") }
            }, lineOptions));
        }
        File.WriteAllText(Path.Combine(directory, "samples.csv"), samples.ToString());
        File.WriteAllText(Path.Combine(directory, "replay-inputs.jsonl"), frames.ToString());
        File.WriteAllText(Path.Combine(directory, "plan.modbustest"), JsonSerializer.Serialize(plan, Json));
        File.WriteAllText(Path.Combine(directory, "active-graph.json"), JsonSerializer.Serialize(graph, Json));
        File.WriteAllText(Path.Combine(directory, "parameter-catalog.json"),
            JsonSerializer.Serialize(provider.GetRequiredService<PlantTestParameterCatalogService>().Build(graph, compiled.Plan), Json));
        File.WriteAllText(Path.Combine(directory, "initial-replay-state.json"), "{}");
        // Artifacts list every file then present in the directory, sorted ordinally, each with an
        // uppercase hex SHA-256. The manifest is written afterwards, so it does not list itself.
        var manifest = new PlantTestEvidenceManifest
        {
            RunId = runId,
            PlanId = plan.Id,
            IntegrationPlanSignature = compiled.Plan.Signature,
            Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
            Artifacts = Directory.GetFiles(directory).Order(StringComparer.Ordinal).Select(path => new PlantTestEvidenceArtifact
            {
                RelativePath = Path.GetFileName(path),
                Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
            }).ToList()
        };
        File.WriteAllText(Path.Combine(directory, "evidence-manifest.json"), JsonSerializer.Serialize(manifest, Json));
        return directory;
    }

    /// <summary>
    /// Every replayed value is a number with Good quality; only the value, unit and dimension vary.
    /// </summary>
    private static PlantTestReplaySignalValue Value(double value, string unit, string dimension)
        => new() { Value = value, Type = ReusableSignalType.Number, UnitId = unit, Dimension = dimension, Quality = SystemPointQuality.Good };

    /// <summary>Demand → cooling (×10 kW) → evaporator water balance → 20 s leaving-water sensor → leaving point.</summary>
    private static VisualIntegrationGraphDocument Graph() => new()
    {
        Name = "Tuning tool test",
        Nodes =
        [
            new() { Id = "point-demand", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = "Demand", SystemPointId = "water-loop-io/points/AnalogOutput1", UnitId = "percent" },
            new() { Id = "point-entering", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = "Entering water", SystemPointId = "water-loop-io/points/EnteringWaterTemperature", UnitId = "degC" },
            new() { Id = "constant-scale", Kind = VisualGraphNodeKind.Constant, DisplayName = "Capacity scale", Value = 10, UnitId = "unitless" },
            new() { Id = "block-cooling", Kind = VisualGraphNodeKind.Block, DisplayName = "Cooling", BlockType = "Formula", Expression = "A * B", UnitId = "kW" },
            new() { Id = "constant-flow", Kind = VisualGraphNodeKind.Constant, DisplayName = "Water flow", Value = 60, UnitId = "kg_s" },
            new() { Id = "block-water", Kind = VisualGraphNodeKind.Block, DisplayName = "Water balance", BlockType = "WaterLoop", Parameters = { ["HeatCapacity"] = 4.186 } },
            new() { Id = "constant-response", Kind = VisualGraphNodeKind.Constant, DisplayName = "Sensor response", Value = 20, UnitId = "s" },
            new() { Id = "block-response", Kind = VisualGraphNodeKind.Block, DisplayName = "Leaving-water sensor", BlockType = "SensorResponse", StatePolicy = nameof(ReusableBlockStatePolicy.ResetOnActivation), ResetValue = 15 },
            new() { Id = "output-leaving", Kind = VisualGraphNodeKind.Output, DisplayName = "Leaving water", SystemPointId = Leaving }
        ],
        Links =
        [
            Link("point-demand", "Value", "block-cooling", "A"),
            Link("constant-scale", "Value", "block-cooling", "B"),
            Link("point-entering", "Value", "block-water", "EnteringTemperature"),
            Link("block-cooling", "Value", "block-water", "Cooling"),
            Link("constant-flow", "Value", "block-water", "Flow"),
            Link("block-water", "LeavingTemperature", "block-response", "Input"),
            Link("constant-response", "Value", "block-response", "TimeConstant"),
            Link("block-response", "Value", "output-leaving", "Value")
        ]
    };

    /// <summary>
    /// The id joins source, target and target port, which stays unique because each target port in
    /// the graph has one incoming link.
    /// </summary>
    private static VisualGraphLink Link(string source, string sourcePort, string target, string targetPort)
        => new() { Id = $"{source}-{target}-{targetPort}", SourceNodeId = source, SourcePort = sourcePort, TargetNodeId = target, TargetPort = targetPort };
}
