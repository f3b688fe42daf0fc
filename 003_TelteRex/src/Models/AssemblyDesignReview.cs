/*
 * Reduces design findings to validity, review and status flags by severity.
 */
namespace TelteRex.Models;

public sealed record AssemblyDesignReview(
    IReadOnlyList<AssemblyDesignFinding> Findings,
    IReadOnlyList<AssemblyDesignLoopReview> Loops)
{
    public bool ConfigurationValid =>
        Findings.All(f => f.Severity != AssemblyDesignSeverity.ConfigurationInvalid);

    public bool NeedsReview =>
        Findings.Any(f => f.Severity == AssemblyDesignSeverity.ReviewNeeded);

    /// <summary>
    /// Invalidity outranks review, so mixed severities report Configuration invalid; an empty
    /// findings list is valid and unreviewed, so it reports the unverified-runtime text.
    /// </summary>
    public string Status => !ConfigurationValid
        ? "Configuration invalid"
        : NeedsReview
            ? "Design review needed"
            : "Design relationships checked; runtime performance is unverified";
}
