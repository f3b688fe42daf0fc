using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Stored record of one reference run: its hashes, timing, outcome, per-criterion results and
/// per-channel metrics.
/// </summary>
public sealed class ProjectReferenceTest
{
    public string SchemaVersion { get; set; } = "1.0";
    public string IntegritySha256 { get; set; } = string.Empty;
    public string PreparationSha256 { get; set; } = string.Empty;
    public string InitialStateSha256 { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string PlanHash { get; set; } = string.Empty;
    public string ActiveGraphSignature { get; set; } = string.Empty;
    public string ApplicationVersion { get; set; } = string.Empty;
    public string Limitation { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    public double DurationSeconds { get; set; }
    public long SampleCount { get; set; }
    public PlantTestOutcome Outcome { get; set; }
    public bool Completed { get; set; }
    public bool PreparationUnchanged { get; set; }
    public SystemIntegrationProjectPackage? TestedProject { get; set; }
    /// <summary>
    /// Omitted from the JSON when null rather than written as an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PortableReplayArchive? Replay { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProjectResultTrace? ResultTrace { get; set; }
    public JsonObject InitialState { get; set; } = [];
    public List<PlantTestCriterionResult> Criteria { get; set; } = [];
    /// <summary>
    /// Ordinal comparer, so metric keys differing only in case stay distinct.
    /// </summary>
    public Dictionary<string, ProjectReferenceMetric> Metrics { get; set; } = new(StringComparer.Ordinal);
}

public sealed class ProjectReferenceMetric
{
    public long Count { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; }
    public double Mean { get; set; }

    public void Observe(double value)
    {
        // Non-finite samples (NaN, infinities) are dropped entirely, so they neither count nor
        // disturb the range or mean.
        if (!double.IsFinite(value)) return;
        // The first accepted sample seeds both bounds; until then Minimum and Maximum stay 0 and
        // carry no meaning.
        if (Count == 0) Minimum = Maximum = value;
        else
        {
            Minimum = Math.Min(Minimum, value);
            Maximum = Math.Max(Maximum, value);
        }

        ++Count;
        // Running mean without a stored sum, so it cannot overflow on long runs. Samples 2, 4, 9
        // give 2, then 2 + (4 - 2) / 2 = 3, then 3 + (9 - 3) / 3 = 5.
        Mean += (value - Mean) / Count;
    }
}

/// <summary>
/// Inputs handed to a reference run; InitialState stays settable while Project and
/// PreparationRevision are fixed at construction. A context that could not be prepared has no
/// Project and says why in Limitation.
/// </summary>
public sealed class ProjectReferenceRunContext
{
    /// <summary>Exactly one prepared project snapshot; no live Equipment graph is queried.</summary>
    public SystemIntegrationProjectPackage? Project { get; init; }

    /// <summary>Prepared RHS revision observed before dependent project-local settings are applied.</summary>
    public long PreparationRevision { get; init; }
    public JsonObject InitialState { get; set; } = [];
    public string Limitation { get; init; } = string.Empty;
}
