namespace TelteRex.ViewModels;

/// <summary>
/// One row of the analysis workflow list: its place in the sequence, the gate it belongs to, and
/// what the engineer does next.
/// </summary>
public sealed class PlantTestAnalysisWorkflowStep
{
    public int Sequence { get; init; }
    public string Stage { get; init; } = string.Empty;
    public string Gate { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Evidence { get; init; } = string.Empty;
    public string NextAction { get; init; } = string.Empty;
}
