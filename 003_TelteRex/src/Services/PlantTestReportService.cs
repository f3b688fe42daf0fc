/*
 * Saves a run's PDF report, defaulting to report.pdf in the evidence directory. It forces a .pdf
 * extension, creates the target directory, loads report evidence and hands everything to the
 * writer; it also reports the application version.
 */
using System.IO;
using System.Reflection;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class PlantTestReportService {
	public string SavePdf(
		PlantTestPlan plan,
		PlantTestRunResult result,
		string? outputPath = null) {
		ArgumentNullException.ThrowIfNull(plan);
		ArgumentNullException.ThrowIfNull(result);
		outputPath ??= Path.Combine(result.EvidenceDirectory, "report.pdf");
		// For example, "summary.txt" becomes "summary.pdf".
		if (!string.Equals(Path.GetExtension(outputPath), ".pdf", StringComparison.OrdinalIgnoreCase))
			outputPath = Path.ChangeExtension(outputPath, ".pdf");
		var fullPath = Path.GetFullPath(outputPath);
		var outputDirectory = Path.GetDirectoryName(fullPath);
		if (!string.IsNullOrWhiteSpace(outputDirectory))
			Directory.CreateDirectory(outputDirectory);
		var reportEvidence = PlantTestReportEvidence.Load(result);
		PlantTestPdfWriter.Save(fullPath, plan, result, reportEvidence);
		return fullPath;
	}

	/// <summary>
	/// Uses the informational version first, then the assembly version, else "unknown".
	/// </summary>
	public static string CurrentApplicationVersion() =>
		Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
		?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
		?? "unknown";
}
