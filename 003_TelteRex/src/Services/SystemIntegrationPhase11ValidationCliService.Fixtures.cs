/*
 * Builds the fixed inputs and helpers for the Phase 11 validation run. It creates a visual graph
 * and a plant test plan that share the same water-loop-io point ids. It also builds trend samples,
 * replay values and an output-ownership snapshot, projects a compiled plan into a manifest, and
 * renders the result as Markdown. The only shared state is the static JSON options. The graph
 * takes the demand point through a formula block, a water-loop block and two chained
 * sensor-response blocks to the leaving-water output.
 */
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase11ValidationCliService
{
    /// <summary>
    /// Output is indented, and the string enum converter writes enum values by name rather than by
    /// number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Cooling is demand × 10 kW, so a demand of 80 gives 800 kW. The water loop takes that cooling
    /// together with the entering temperature, a constant 60 kg/s flow and a heat capacity of
    /// 4.186. Its leaving temperature passes through a 20 s sensor response and then an 8 s one,
    /// and each resets to 15 on activation. Every link names node ids declared above, so renaming a
    /// node means renaming its links too.
    /// </summary>
    private static VisualIntegrationGraphDocument CreateValidationGraph() => new()
    {
        SchemaVersion = "11.0",
        Name = "Phase 11 isolated capacity response",
        Revision = 1,
        Nodes =
        [
            new VisualGraphNode { Id = "point-demand", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = "External load demand", SystemPointId = "water-loop-io/points/AnalogOutput1", UnitId = "percent" },
            new VisualGraphNode { Id = "point-entering", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = "Entering water", SystemPointId = "water-loop-io/points/EnteringWaterTemperature", UnitId = "degC" },
            new VisualGraphNode { Id = "constant-capacity-scale", Kind = VisualGraphNodeKind.Constant, DisplayName = "Capacity scale", Value = 10d, UnitId = "unitless" },
            new VisualGraphNode { Id = "block-cooling", Kind = VisualGraphNodeKind.Block, DisplayName = "Scheduled cooling", BlockType = "Formula", Expression = "A * B", UnitId = "kW" },
            new VisualGraphNode { Id = "constant-flow", Kind = VisualGraphNodeKind.Constant, DisplayName = "Water flow", Value = 60d, UnitId = "kg_s" },
            new VisualGraphNode { Id = "block-water-loop", Kind = VisualGraphNodeKind.Block, DisplayName = "Evaporator water balance", BlockType = "WaterLoop", Parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["HeatCapacity"] = 4.186d } },
            new VisualGraphNode { Id = "constant-response", Kind = VisualGraphNodeKind.Constant, DisplayName = "Leaving-water response", Value = 20d, UnitId = "s" },
            new VisualGraphNode { Id = "block-response", Kind = VisualGraphNodeKind.Block, DisplayName = "Leaving-water sensor response", BlockType = "SensorResponse", StatePolicy = ReusableBlockStatePolicy.ResetOnActivation.ToString(), ResetValue = 15d },
            new VisualGraphNode { Id = "constant-response-secondary", Kind = VisualGraphNodeKind.Constant, DisplayName = "Secondary water response", Value = 8d, UnitId = "s" },
            new VisualGraphNode { Id = "block-response-secondary", Kind = VisualGraphNodeKind.Block, DisplayName = "Secondary water sensor response", BlockType = "SensorResponse", StatePolicy = ReusableBlockStatePolicy.ResetOnActivation.ToString(), ResetValue = 15d },
            new VisualGraphNode { Id = "output-leaving", Kind = VisualGraphNodeKind.Output, DisplayName = "Leaving water", SystemPointId = "water-loop-io/points/LeavingWaterTemperature" }
        ],
        Links =
        [
            Link("demand", "point-demand", "Value", "block-cooling", "A"),
            Link("capacity-scale", "constant-capacity-scale", "Value", "block-cooling", "B"),
            Link("entering", "point-entering", "Value", "block-water-loop", "EnteringTemperature"),
            Link("cooling", "block-cooling", "Value", "block-water-loop", "Cooling"),
            Link("flow", "constant-flow", "Value", "block-water-loop", "Flow"),
            Link("response-input", "block-water-loop", "LeavingTemperature", "block-response", "Input"),
            Link("response-time", "constant-response", "Value", "block-response", "TimeConstant"),
            Link("response-secondary-input", "block-response", "Value", "block-response-secondary", "Input"),
            Link("response-secondary-time", "constant-response-secondary", "Value", "block-response-secondary", "TimeConstant"),
            Link("leaving-output", "block-response-secondary", "Value", "output-leaving", "Value")
        ]
    };

    /// <summary>
    /// The design leaving temperature is consistent with the other design values: 15 − 1000 / (60 ×
    /// 4.186) ≈ 15 − 3.982 ≈ 11.018 °C. The entering and leaving mappings use the same point ids
    /// the graph reads and writes. Both phases hold their load flat: 20 % for 10 s, then 80 % for
    /// 60 s. Evidence is sampled every second, flushed every 5 samples and capped at 1200 UI
    /// samples, and no report is generated automatically.
    /// </summary>
    private static PlantTestPlan CreateValidationPlan() => new()
    {
        Id = "phase11-capacity-response",
        Name = "Phase 11 capacity-response validation",
        RequiredIntegrationProjectId = "phase11-validation",
        Design = new PlantTestDesignDefinition
        {
            FullLoadCapacityKw = 1000d,
            EvaporatorEnteringCelsius = 15d,
            EvaporatorLeavingCelsius = 11.018d,
            EvaporatorFlowKgPerSecond = 60d,
            AmbientCelsius = 35d
        },
        Fluid = new PlantTestFluidDefinition { Name = "Water", HeatCapacityKjPerKgK = 4.186d },
        PointMappings = new PlantTestPointMappings
        {
            EvaporatorEnteringTemperature = "water-loop-io/points/EnteringWaterTemperature",
            EvaporatorLeavingTemperature = "water-loop-io/points/LeavingWaterTemperature",
            EvaporatorFlowPercent = "water-loop-io/points/AnalogInput1",
            RefrigerantLevelPercent = "water-loop-io/points/AnalogInput4",
            AmbientTemperature = "water-loop-io/points/TemperatureInput7",
            EnableRequest = "water-loop-io/points/DigitalInput1",
            ChillerReady = "water-loop-io/points/DigitalInput4"
        },
        Phases =
        [
            new PlantTestPhaseDefinition { Id = "low", Name = "Low load", DurationSeconds = 10d, LoadStartPercent = 20d, LoadEndPercent = 20d, Interpolation = PlantTestInterpolation.Step },
            new PlantTestPhaseDefinition { Id = "step", Name = "Load step", DurationSeconds = 60d, LoadStartPercent = 80d, LoadEndPercent = 80d, Interpolation = PlantTestInterpolation.Step }
        ],
        Evidence = new PlantTestEvidenceDefinition { SampleIntervalSeconds = 1d, FlushIntervalSamples = 5, MaximumUiSamples = 1200, AutoGenerateReport = false }
    };

    /// <summary>
    /// Prefixes the id, so "demand" becomes "link-demand". The node ids and port names are passed
    /// through unchanged.
    /// </summary>
    private static VisualGraphLink Link(string id, string source, string sourcePort, string target, string targetPort) =>
        new() { Id = $"link-{id}", SourceNodeId = source, SourcePort = sourcePort, TargetNodeId = target, TargetPort = targetPort };

    /// <summary>
    /// A sample counts as "baseline" only at exactly 0 s and as "step" at any other time. The error
    /// is candidate minus scheduled, so a candidate of 780 kW against 800 kW scheduled gives −20
    /// kW.
    /// </summary>
    private static PlantTestTuningTrendSample ResponseSample(double elapsedSeconds, double scheduledLoadKw, double recordedCapacityKw, double candidateCapacityKw) => new()
    {
        ElapsedSeconds = elapsedSeconds,
        PhaseId = elapsedSeconds == 0d ? "baseline" : "step",
        ScheduledLoadKw = scheduledLoadKw,
        RecordedCapacityKw = recordedCapacityKw,
        CandidateCapacityKw = candidateCapacityKw,
        CandidateErrorKw = candidateCapacityKw - scheduledLoadKw
    };

    /// <summary>
    /// Uses the same baseline/step rule as ResponseSample, fixes the leaving setpoint at 7 °C, and
    /// defaults the stale and conflict counts to zero unless a caller passes them.
    /// </summary>
    private static PlantTestTuningTrendSample ThermalSample(double elapsedSeconds, double scheduledLoadKw, double enteringCelsius, double flowKgPerSecond, double recordedLeavingCelsius, double candidateLeavingCelsius, double recordedCapacityKw, double candidateCapacityKw, int stale = 0, int conflicts = 0) => new()
    {
        ElapsedSeconds = elapsedSeconds,
        PhaseId = elapsedSeconds == 0d ? "baseline" : "step",
        ScheduledLoadKw = scheduledLoadKw,
        EvaporatorEnteringCelsius = enteringCelsius,
        EvaporatorFlowKgPerSecond = flowKgPerSecond,
        RecordedLeavingCelsius = recordedLeavingCelsius,
        CandidateLeavingCelsius = candidateLeavingCelsius,
        LeavingSetpointCelsius = 7d,
        RecordedCapacityKw = recordedCapacityKw,
        CandidateCapacityKw = candidateCapacityKw,
        CandidateErrorKw = candidateCapacityKw - scheduledLoadKw,
        StalePointCount = stale,
        ConflictCount = conflicts
    };

    /// <summary>
    /// A controller plot sample carrying the command, its quality and writer, and the ownership
    /// state the reduction must keep. Without resolved owners the writer owns the command, named
    /// as the ownership fixtures name owners: "External controller A" is "external-controller-a".
    /// </summary>
    private static PlantTestControllerTrendSample ControllerSample(double elapsedSeconds, double commandPercent, SystemPointQuality quality, string writer, OutputOwnerKind ownerKind, string source, OutputOwnershipClaimResult claimResult, int relevantClaimCount, string? resolvedOwners, int? resolvedPriority) => new()
    {
        ElapsedSeconds = elapsedSeconds,
        CommandPercent = commandPercent,
        Quality = quality,
        Writer = writer,
        Source = source,
        OwnershipClaims = ownerKind.ToString(),
        HasOwnershipSnapshot = relevantClaimCount > 0,
        RelevantClaimCount = relevantClaimCount,
        HasSupersededClaim = claimResult == OutputOwnershipClaimResult.Superseded,
        ResolvedOwners = resolvedOwners ?? writer.ToLowerInvariant().Replace(' ', '-'),
        HighestResolvedPriority = resolvedPriority ?? 0
    };

    /// <summary>
    /// How a controller plot sample's command stands against the ownership claims: no owner was
    /// active, or a higher-priority claim superseded the writer.
    /// </summary>
    private enum OutputOwnershipClaimResult { NoActiveOwner, Superseded }

    /// <summary>
    /// A vessel plot sample. At a full (100 %) level the vessel is still filling, 4.0 kg/s in
    /// against 0.2 kg/s out, and carries a 40 kg boundary residual; below full the flows balance at
    /// 1.0 kg/s and the residual is zero.
    /// </summary>
    private static PlantTestVesselTrendSample VesselSample(double elapsedSeconds, double levelPercent)
    {
        // Any level at or above 100 counts as full, so 120 % takes the same filling branch as 100
        // %.
        var full = levelPercent >= 100;
        var inflow = full ? 4.0 : 1.0;
        var outflow = full ? 0.2 : 1.0;
        // The net flow is inflow minus outflow: 4.0 − 0.2 = 3.8 kg/s when full, and 1.0 − 1.0 = 0
        // below full.
        return new()
        {
            ElapsedSeconds = elapsedSeconds,
            LevelPercent = levelPercent,
            MassFlowInKgPerSecond = inflow,
            MassFlowOutKgPerSecond = outflow,
            NetMassFlowKgPerSecond = inflow - outflow,
            BoundaryResidualKg = full ? 40.0 : 0.0
        };
    }

    /// <summary>
    /// Defaults to a Number signal of Good quality with no writer, source or ownership, so callers
    /// pass only what a case changes.
    /// </summary>
    private static PlantTestReplaySignalValue ReplayValue(double value, string unit, string dimension, ReusableSignalType type = ReusableSignalType.Number, SystemPointQuality quality = SystemPointQuality.Good, string? writer = null, string? source = null, PlantTestReplayOwnershipSnapshot? ownership = null) => new()
    {
        Value = value,
        UnitId = unit,
        Dimension = dimension,
        Type = type,
        Quality = quality,
        Writer = writer,
        Source = source,
        Ownership = ownership
    };

    /// <summary>
    /// Both claims target the same register with the full 16-bit mask. The external client at
    /// priority 400 resolves every bit. The system-integration claim at priority 300 is explicitly
    /// activated but resolves none, so the higher-priority external claim keeps the whole mask. The
    /// caller supplies the external claim's activation sequence; the system-integration claim is
    /// fixed at 1.
    /// </summary>
    private static PlantTestReplayOwnershipSnapshot ControllerOwnership(string externalOwnerId, long externalSequence) => new()
    {
        Target = "water-loop-io:40001",
        RequestedWriteMask = unchecked((int)0xffff),
        Claims =
        [
            new PlantTestReplayOwnershipClaim { OwnerId = externalOwnerId, OwnerKind = OutputOwnerKind.ExternalModbusClient, Priority = 400, WriteMask = unchecked((int)0xffff), RelevantWriteMask = unchecked((int)0xffff), ResolvedWriteMask = unchecked((int)0xffff), ExplicitlyActivated = false, ActivationSequence = externalSequence },
            new PlantTestReplayOwnershipClaim { OwnerId = "signal-logic-demand", OwnerKind = OutputOwnerKind.SystemIntegration, Priority = 300, WriteMask = unchecked((int)0xffff), RelevantWriteMask = unchecked((int)0xffff), ResolvedWriteMask = 0, ExplicitlyActivated = true, ActivationSequence = 1 }
        ]
    };

    /// <summary>
    /// Reduces the compiled plan to counts of its collections plus its identity fields. ToList
    /// copies the execution order into a new list, so the manifest does not hold the plan's own
    /// sequence.
    /// </summary>
    private static PlantTestCompiledPlanManifest ToManifest(CompiledReusableGraphPlan plan) => new()
    {
        Name = plan.Name,
        SourceRevision = plan.SourceRevision,
        Signature = plan.Signature,
        CompiledUtc = plan.CompiledUtc,
        SlotCount = plan.SlotCount,
        PointInputCount = plan.PointInputs.Count,
        RawInputCount = plan.RawInputs.Count,
        ConstantCount = plan.Constants.Count,
        BlockCount = plan.Nodes.Count,
        PointOutputCount = plan.Outputs.Count,
        SystemSignalInputCount = plan.SystemSignalInputs.Count,
        SystemSignalOutputCount = plan.SystemSignalOutputs.Count,
        ExecutionOrder = plan.ExecutionOrder.ToList()
    };

    /// <summary>
    /// Writes a heading, the overall verdict, one bullet per check with its name and evidence in
    /// list order, and then the evidence directory and screenshot path as code spans.
    /// </summary>
    private static string Markdown(Phase11ValidationResult result)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("# System Integration Phase 11 validation");
        builder.AppendLine();
        builder.AppendLine($"Overall: **{(result.Passed ? "PASS" : "FAIL")}**");
        builder.AppendLine();
        foreach (var check in result.Checks)
            builder.AppendLine($"- {(check.Passed ? "PASS" : "FAIL")} · {check.Name} — {check.Evidence}");
        builder.AppendLine();
        builder.AppendLine($"Evidence directory: `{result.EvidenceDirectory}`");
        builder.AppendLine($"Screenshot: `{result.ScreenshotPath}`");
        return builder.ToString();
    }

    private static string? GetOptionValue(string[] args, string option)
    {
        // Array.IndexOf finds only the first exact, case-sensitive match of the option.
        var index = Array.IndexOf(args, option);
        // Returns the argument after the option, or null when the option is missing or is the last
        // argument. For example, ["--out", "dir"] gives "dir" and ["--out"] gives null. A
        // following option name would be returned as the value.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// Keys are case-insensitive, and both flows carry the same kg_s unit, MassFlow dimension and
    /// quality, so one call sets both inputs to a single quality.
    /// </summary>
    internal static Dictionary<string, ReusableSignalValue> InventoryInputs(double flowIn, double flowOut, SystemPointQuality quality = SystemPointQuality.Good) =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["MassFlowIn"] = ReusableSignalValue.Number(flowIn, "kg_s", "MassFlow", quality, ""),
            ["MassFlowOut"] = ReusableSignalValue.Number(flowOut, "kg_s", "MassFlow", quality, "")
        };

    /// <summary>
    /// The point, raw and System Signal resolvers throw InvalidOperationException, so running a
    /// graph that asks for any of those inputs fails immediately instead of reading a default. The
    /// two remaining callbacks return null.
    /// </summary>
    internal static void ExecuteWithoutInputs(ReusableGraphExecutionEngine engine, DateTime timestamp) =>
        engine.Execute(timestamp, _ => throw new InvalidOperationException("No named point input is expected."), _ => throw new InvalidOperationException("No raw input is expected."), _ => throw new InvalidOperationException("No System Signal input is expected."), (_, _) => null, (_, _) => null);

    /// <summary>
    /// Collects one vessel-inventory validation run. It holds the overall verdict, the level
    /// reached under each scenario, the boundary residual in kg, and the output names the graph
    /// exposed.
    /// </summary>
    private sealed record VesselInventoryValidation(
        bool Passed,
        double PositiveLevel,
        double ZeroNetLevel,
        double NegativeLevel,
        double SubdividedLevel,
        double BoundaryResidualKg,
        double QualityHoldLevel,
        double RestoredLevel,
        double ResumedLevel,
        double LegacyLevel,
        IReadOnlyList<string> OutputNames);
}
