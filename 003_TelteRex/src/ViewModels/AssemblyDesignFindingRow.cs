namespace TelteRex.ViewModels;

using TelteRex.Models;

/// <summary>
/// Display projection of an Assembly Working Design finding. The source
/// <see cref="AssemblyDesignFinding" /> remains the authorable value; the UI
/// binds the presentation commands below instead of enum or constant text.
/// </summary>
public sealed record AssemblyDesignFindingRow(
	AssemblyDesignFinding Finding,
	string Module,
	string Values,
	string Recommendation)
{
	/// <summary>
	/// Severities other than ReviewNeeded and ConfigurationInvalid, including any added later, read
	/// as "Information".
	/// </summary>
	public string Heading =>
		$"{Finding.Severity switch { AssemblyDesignSeverity.ReviewNeeded => "Review needed", AssemblyDesignSeverity.ConfigurationInvalid => "Configuration invalid", _ => "Information" }} · {Module} · {Finding.Loop}";
	public string Field => Finding.Field;
	/// <summary>
	/// Known finding fields map to an operator action; any other field falls back to its raw field
	/// path, so the label is never empty.
	/// </summary>
	public string ActionLabel => Field switch
	{
		"EngineeringSetup" => "Edit manufacturer hydraulic data",
		"Basis.FlowKgPerSecond" or "Basis.EnteringCelsius" => "Review water operating proposal",
		"RatedHeatRejectionKw" => "Open cooling tower rating",
		"CoolingSetpoint" => "Review cooling design target",
		_ => Field
	};
	public string Reason => Finding.Reason;
}

/// <summary>
/// Presentation projection for the reference-versus-authored design summary.
/// </summary>
public sealed record AssemblyDesignComparisonRow(string Name, string Before, string After, string Controller);
