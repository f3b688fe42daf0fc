namespace TelteRex.ViewModels;

/// <summary>
/// Identifies which plant-owned economizer contributes a shared refill request.
/// </summary>
public static class PlantEconomizerAssignmentIds
{
    /// <summary>
    /// No plant economizer participates in refill.
    /// </summary>
    public const string None = "None";

    /// <summary>
    /// The independent heat-exchanger economizer participates in refill.
    /// </summary>
    public const string HeatExchanger = "HeatExchanger";
}
