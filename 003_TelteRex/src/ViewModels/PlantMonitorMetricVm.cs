namespace TelteRex.ViewModels;

/// <summary>
/// One row of the plant control-quality table, already formatted for display.
/// </summary>
public sealed class PlantMonitorMetricVm
{
    public string GroupName { get; init; } = string.Empty;
    public string CommandToProof { get; init; } = string.Empty;
    public string Response { get; init; } = string.Empty;
    public string Overshoot { get; init; } = string.Empty;
    public string LimitTime { get; init; } = string.Empty;
    public string BadQuality { get; init; } = string.Empty;
}
