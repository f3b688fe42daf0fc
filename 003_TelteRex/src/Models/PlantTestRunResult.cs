using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Semantic runtime relation value supplied by TestPlant for one raw signal observation. This carries no register,
/// bit, scaling, maximum or comparison decision.
/// </summary>
public sealed record PlantTestKeyedSignalValue(
    string SignalId,
    string DisplayName,
    string LogicalRole,
    string UnitId,
    object? Value,
    SystemPointQuality Quality,
    string Writer,
    DateTime SignalTimestampUtc);

/// <summary>
/// Keyed signal values observed at one point in the run, together with the elapsed time and timestamp of the sample.
/// </summary>
public sealed record PlantTestLiveSignalSample(
    double ElapsedSeconds,
    DateTime TimestampUtc,
    IReadOnlyList<PlantTestKeyedSignalValue> Signals);

/// <summary>
/// One criterion's judgement within a run. Outcome is the verdict; PassPercent and the sample
/// counters are interval accounting kept beside it for the report.
/// </summary>
public sealed class PlantTestCriterionResult
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public PlantTestCriterionKind Kind { get; set; }
    public PlantTestCriterionSeverity Severity { get; set; }
    public PlantTestOutcome Outcome { get; set; }
    public string Expected { get; set; } = string.Empty;
    public string Observed { get; set; } = string.Empty;
    // v8 scope is the explicit evidence boundary of the criterion. PassPercent is advisory interval accounting; it is
    // serialized but never used as the criterion outcome source.
    public string Scope { get; set; } = "";
    public List<string> ModuleIds { get; set; } = new();
    public List<string> SignalIds { get; set; } = new();
    /// <summary>
    /// PassedSamples is expected not to exceed EvaluatedSamples; with zero evaluated samples
    /// PassPercent has no meaningful ratio.
    /// </summary>
    public long EvaluatedSamples { get; set; }
    public long PassedSamples { get; set; }
    public double PassPercent { get; set; }
    /// <summary>
    /// Null when no evaluated sample failed; otherwise seconds from run start to the first failing
    /// sample.
    /// </summary>
    public double? FirstFailureElapsedSeconds { get; set; }
}

/// <summary>
/// Serializable record of one test session: identity, timing, overall outcome, evidence file
/// locations and per-criterion results.
/// </summary>
public sealed class PlantTestRunResult
{
    // v10 is the first shared TestPlantIntegration contract. A stable run/plan/test identity and immutable reference
    // and evidence paths are mandatory even for simulator-only validation runs.
    public string SchemaVersion { get; set; } = "10.0";
    /// <summary>
    /// Run, plan and plan hash together identify exactly which plan content produced this evidence,
    /// so the hash must change whenever the plan does.
    /// </summary>
    public string RunId { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public string PlanHash { get; set; } = string.Empty;
    public string IntegrationProjectId { get; set; } = string.Empty;
    public string IntegrationPlanSignature { get; set; } = string.Empty;
    public ProjectReferenceTest? ReferenceTest { get; set; }
    public string ApplicationVersion { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    /// <summary>
    /// Held alongside StartedUtc and EndedUtc rather than derived, so readers should not assume it
    /// equals their difference to the tick.
    /// </summary>
    public double DurationSeconds { get; set; }
    public PlantTestOutcome Outcome { get; set; }
    public string CompletionReason { get; set; } = string.Empty;
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string SamplesPath { get; set; } = string.Empty;
    public string EventsPath { get; set; } = string.Empty;
    // The keyed signal file is a sparse runtime ledger: a row is emitted for provisioned value changes or the
    // one-second timeline heartbeat, not for every fixed-rate Modbus poll whose semantic values are unchanged.
    public string KeyedSignalsPath { get; set; } = string.Empty;
    public string ModbusRequestsPath { get; set; } = string.Empty;
    public string ReportPath { get; set; } = string.Empty;
    // Assembly provisioning/verification revision is retained as immutable run evidence for traceability.
    public string ActivationId { get; set; } = "";
    public string AssemblyEvidencePath { get; set; } = "";
    /// <summary>
    /// Counts samples in the run; the keyed signal ledger is sparse, so its row count can be lower.
    /// </summary>
    public long SampleCount { get; set; }
    public List<PlantTestCriterionResult> Criteria { get; set; } = new();
    public List<CoordinatedInjectionEventState> InjectionResults { get; set; } = new();
    public List<EquipmentSupplyState> PowerSupplies { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();
}
