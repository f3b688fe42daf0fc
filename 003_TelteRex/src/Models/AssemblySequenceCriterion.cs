/*
 * Mutable settings for one sequence check over a list of module ids, with a mode, a time window
 * and delay bounds.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class AssemblySequenceCriterion
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" form, 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Module start sequence";
    public List<string> ModuleIds { get; set; } = new();
    public AssemblySequenceMode Mode { get; set; }
    public double StartSeconds { get; set; }
    /// <summary>
    /// Unless set, the window runs from 0 to 120 seconds and delays range from 0 to 30 seconds.
    /// </summary>
    public double EndSeconds { get; set; } = 120;
    public double MinimumDelaySeconds { get; set; }
    public double MaximumDelaySeconds { get; set; } = 30;
    public PlantTestCriterionSeverity Severity { get; set; } = PlantTestCriterionSeverity.Fail;
}
