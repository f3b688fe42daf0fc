/*
 * Builds an acceptance report from the external-controller Modbus result in a plant test run
 * summary, and writes it as JSON and Markdown into an "external-controller" subfolder of an
 * existing evidence folder. Write checks its inputs and assembles one report document. It decides
 * tuning eligibility from whether the acceptance state is Pass. It then serializes that document
 * and renders Markdown from the same instance, so both files carry identical values. Each file is
 * first written to a temporary sibling and then moved over its target.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Writes a derived, non-mutating acceptance summary for external-controller evidence.</summary>
public sealed class ExternalControllerModbusAcceptanceReportService
{
    public const string JsonFileName = "acceptance-report.json";
    public const string MarkdownFileName = "acceptance-report.md";
    /// <summary>
    /// Shared across calls; the enum converter writes acceptance states by name rather than as
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Throws if summary is null, if the folder does not exist or if the acceptance state is
    /// NotAvailable, before anything is created on disk. Returns the full paths of both files and
    /// the timestamp they record.
    /// </summary>
    public ExternalControllerModbusAcceptanceReportResult Write(
        string evidenceDirectory,
        PlantTestEvidenceRunSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // Normalizes a relative path to an absolute one, so the report's EvidenceDirectory and the
        // returned paths are absolute.
        string evidence = Path.GetFullPath(evidenceDirectory);
        if (!Directory.Exists(evidence))
            throw new DirectoryNotFoundException("Plant Test evidence folder was not found: " + evidence);
        if (summary.ExternalControllerAcceptance.State == PlantTestModbusAcceptanceState.NotAvailable)
            throw new InvalidOperationException("Attach an external controller log before generating the Modbus acceptance report.");

        string output = Path.Combine(evidence, "external-controller");
        // Has no effect if the subfolder already exists, so a rerun replaces the earlier report
        // files.
        Directory.CreateDirectory(output);
        // Captured once so the JSON, the Markdown and the returned result all show the same
        // generation time.
        DateTime generated = DateTime.UtcNow;
        ExternalControllerModbusAcceptanceReportDocument document = new()
        {
            SchemaVersion = "1.1",
            GeneratedUtc = generated,
            EvidenceDirectory = evidence,
            RunId = summary.RunId,
            PlanName = summary.PlanName,
            StartedUtc = summary.StartedUtc,
            Acceptance = summary.ExternalControllerAcceptance,
            TuningEvidenceEligible = summary.ExternalControllerAcceptance.State == PlantTestModbusAcceptanceState.Pass,
            TuningEvidenceEligibility = summary.ExternalControllerAcceptance.State == PlantTestModbusAcceptanceState.Pass
                ? "Eligible: attached communication evidence passed."
                : "Blocked: " + summary.ExternalControllerAcceptance.State + " communication evidence is diagnostic only.",
            Correlations = summary.ExternalControllerCorrelations
        };
        string jsonPath = Path.Combine(output, JsonFileName);
        string markdownPath = Path.Combine(output, MarkdownFileName);
        // JSON is written before Markdown; if the Markdown write throws, the new JSON file remains
        // in place.
        AtomicWrite(jsonPath, JsonSerializer.Serialize(document, JsonOptions));
        AtomicWrite(markdownPath, BuildMarkdown(document));
        return new ExternalControllerModbusAcceptanceReportResult(jsonPath, markdownPath, generated);
    }

    private static string BuildMarkdown(ExternalControllerModbusAcceptanceReportDocument document)
    {
        PlantTestExternalControllerAcceptanceResult acceptance = document.Acceptance;
        StringBuilder markdown = new();
        markdown.AppendLine("# External Controller Modbus Acceptance");
        markdown.AppendLine();
        markdown.AppendLine($"- Result: **{acceptance.State}**");
        markdown.AppendLine($"- Tuning evidence: **{(document.TuningEvidenceEligible ? "Eligible" : "Blocked")}** — {Escape(document.TuningEvidenceEligibility)}");
        markdown.AppendLine($"- Run: `{Escape(document.RunId)}`");
        markdown.AppendLine($"- Plant Test: {Escape(document.PlanName)}");
        markdown.AppendLine($"- Test started UTC: `{document.StartedUtc:O}`");
        markdown.AppendLine($"- Generated UTC: `{document.GeneratedUtc:O}`");
        markdown.AppendLine("- Evidence boundary: derived report; the immutable Evidence V2 manifest was not changed");
        markdown.AppendLine();
        // Summary and RecommendedAction are appended without Escape, so any Markdown or pipes in
        // them pass through unchanged.
        markdown.AppendLine(acceptance.Summary);
        markdown.AppendLine();
        markdown.AppendLine($"**Recommended action:** {acceptance.RecommendedAction}");
        markdown.AppendLine();
        markdown.AppendLine("## Coverage and outcome");
        markdown.AppendLine();
        markdown.AppendLine("| Integrity | Request trace | Three-unit coverage | Detected units | Error changes | Simulator rejections | Accepted requests | No nearby request |");
        markdown.AppendLine("|---|---|---|---:|---:|---:|---:|---:|");
        markdown.AppendLine($"| {YesNo(acceptance.IntegrityValid)} | {YesNo(acceptance.RequestTraceAvailable)} | {YesNo(acceptance.ThreeUnitCoverage)} | {acceptance.DetectedUnitCount} | {acceptance.ErrorEventCount} | {acceptance.SimulatorRejectionCount} | {acceptance.SimulatorAcceptedCount} | {acceptance.MissingRequestCount} |");
        markdown.AppendLine();
        markdown.AppendLine("## Correlated controller error changes");
        markdown.AppendLine();
        // With no correlations, the correlation table and its header are omitted and a single
        // sentence ends the document.
        if (document.Correlations.Count == 0)
        {
            markdown.AppendLine("No controller error counter/code changes were detected after the baseline row.");
            return markdown.ToString();
        }

        markdown.AppendLine("| UTC time | Unit | Channel | Change | Classification | Offset | Function | Address | Quantity | Simulator result |");
        markdown.AppendLine("|---|---:|---|---|---|---:|---|---:|---:|---|");
        // Sorting by time and then by unit fixes the row order whatever order the summary listed
        // them in.
        foreach (PlantTestExternalControllerCorrelationItem correlation in document.Correlations
            .OrderBy(static value => value.TimestampUtc)
            .ThenBy(static value => value.UnitId))
        {
            // A missing starting address or quantity is shown as an em dash, matching what Escape
            // gives for empty text.
            markdown.AppendLine($"| `{correlation.TimestampUtc:O}` | {correlation.UnitId} | {Escape(correlation.Channel)} | {Escape(correlation.ErrorChange)} | {Escape(correlation.Classification)} | {correlation.RequestOffset} | {Escape(correlation.FunctionCode)} | {correlation.StartingAddress?.ToString() ?? "—"} | {correlation.Quantity?.ToString() ?? "—"} | {Escape(correlation.SimulatorResult)} |");
        }

        return markdown.ToString();
    }

    /// <summary>
    /// Keeps one value inside one table cell. Null or whitespace becomes an em dash, pipes are
    /// escaped, and line breaks become spaces. For example, "a|b\r\nc" becomes "a\|b  c".
    /// </summary>
    private static string Escape(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "—"
            : value.Replace("|", "\\|", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);
    }

    private static string YesNo(bool value)
    {
        return value ? "Yes" : "No";
    }

    private static void AtomicWrite(string path, string contents)
    {
        // The target is replaced only after the full text has been written to this ".writing"
        // file; if that write fails, the old report stays and the temporary file may remain.
        string temporary = path + ".writing";
        // UTF-8 without a byte-order mark.
        File.WriteAllText(temporary, contents, new UTF8Encoding(false));
        // overwrite: true lets the move replace a report from an earlier run.
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>Structured derived acceptance report payload.</summary>
public sealed class ExternalControllerModbusAcceptanceReportDocument
{
    public string SchemaVersion { get; set; } = string.Empty;
    public DateTime GeneratedUtc { get; set; }
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public PlantTestExternalControllerAcceptanceResult Acceptance { get; set; } = new();
    public bool TuningEvidenceEligible { get; set; }
    public string TuningEvidenceEligibility { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, which BuildMarkdown renders as the no-changes sentence.
    /// </summary>
    public List<PlantTestExternalControllerCorrelationItem> Correlations { get; set; } = [];
}

/// <summary>Result paths for the derived report, kept outside the manifest write boundary.</summary>
public sealed record ExternalControllerModbusAcceptanceReportResult(
    string JsonPath,
    string MarkdownPath,
    DateTime GeneratedUtc);
