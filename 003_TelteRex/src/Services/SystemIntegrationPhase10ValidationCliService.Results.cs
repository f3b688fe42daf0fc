/*
 * Gathers the outcome of a phase 10 validation run: an overall pass flag, capture time, named
 * checks with evidence, failure messages, soak and thermal results and a screenshot string.
 */
using TelteRex.Models;
using TelteRex.ViewModels;
using PidLab.Core;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
}

public sealed class Phase10ValidationResult
{
  public bool Passed { get; set; }
  public DateTime CapturedUtc { get; set; }
  public List<Phase10ValidationCheck> Checks { get; set; } = [];
  public List<string> Failures { get; set; } = [];
  /// <summary>
  /// Defaults to a NotRun outcome with zeroed figures and empty text, so Soak holds a value before
  /// any soak is assigned.
  /// </summary>
  public Phase10SoakResult Soak { get; set; } =
    new(PlantTestOutcome.NotRun, 0d, 0, 0, 0L, 0d, false, false, 0L, 0L, string.Empty, string.Empty);
  public Phase10ThermalResult Thermal { get; set; } =
    new(false, false, 0, 0L, 0d, 0d, null, 0d, false, string.Empty);
  public string WorkspaceScreenshot { get; set; } = string.Empty;
}

public sealed record Phase10ValidationCheck(string Name, bool Passed, string Evidence);

public sealed record Phase10WaterConfirmationResult(bool Passed, string Evidence);
