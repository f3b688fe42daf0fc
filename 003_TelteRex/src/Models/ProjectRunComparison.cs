/*
 * Mutable result holder for a baseline-versus-latest run comparison, with outcomes, run ids,
 * integrity hashes, per-signal results, criterion differences and unconfigured channels; it
 * performs no comparison itself.
 */
namespace TelteRex.Models;

public sealed class ProjectRunComparison
{
    /// <summary>
    /// Stamped when the object is constructed, not when a comparison finishes.
    /// </summary>
    public DateTime ComparedUtc { get; set; } = DateTime.UtcNow;
    public bool Matched { get; set; }
    public bool CriteriaMatched { get; set; }
    public PlantTestOutcome BaselineOutcome { get; set; }
    public PlantTestOutcome LatestOutcome { get; set; }
    /// <summary>
    /// Starts as "Unavailable" with Matched false, so an unfilled comparison never reads as a
    /// match.
    /// </summary>
    public string Status { get; set; } = "Unavailable";
    public string Detail { get; set; } = "";
    public string BaselineRunId { get; set; } = "";
    public string LatestRunId { get; set; } = "";
    public string BaselineIntegritySha256 { get; set; } = "";
    public string LatestIntegritySha256 { get; set; } = "";
    public string EngineBuildSha256 { get; set; } = "";
    public long Samples { get; set; }
    public double AbsoluteTolerance { get; set; } = 1e-6;
    public double RelativeTolerance { get; set; } = 1e-6;
    public Dictionary<string, ReplaySignalComparison> Signals { get; set; } = new();
    public List<string> CriterionDifferences { get; set; } = new();
    public List<string> NotConfiguredChannels { get; set; } = new();
}
