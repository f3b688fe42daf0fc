/*
 * Turns one tuning-parameter descriptor into display strings tagged with its run name, for a table
 * comparing parameters across runs.
 */
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed class PlantTestAnalysisParameterComparisonItem
{
    public PlantTestAnalysisParameterComparisonItem(string runName, PlantTestTuningParameterDescriptor parameter)
    {
        RunName = runName;
        ParameterId = parameter.Id;
        Name = parameter.DisplayName;
        BlockType = parameter.BlockType;
        // The culture is explicit here, and the interpolated strings below also format with the
        // current culture, so decimal separators match the user's locale.
        Current = parameter.CurrentValue.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        // Only tunable parameters show a range, such as "0.5–2 kW". Frozen parameters show
        // "Frozen" instead of their limits.
        Bounds = parameter.IsTunable
            ? $"{parameter.MinimumValue:0.###}–{parameter.MaximumValue:0.###} {parameter.UnitId}"
            : "Frozen";
        Tunable = parameter.IsTunable ? "Candidate" : "Frozen";
        SafetyReason = parameter.SafetyReason;
    }

    public string RunName { get; }
    public string ParameterId { get; }
    public string Name { get; }
    public string BlockType { get; }
    public string Current { get; }
    public string Bounds { get; }
    public string Tunable { get; }
    public string SafetyReason { get; }
}
