/*
 * Mutable request for an assembly design, carrying temperatures, a common flow and keyed duty and
 * branch-flow maps.
 */
namespace TelteRex.Models;

public sealed class AssemblyDesignRequest
{
    public string Loop { get; set; } = "Evaporator";
    public AssemblyDesignStrategy Strategy { get; set; }
    public double EnteringCelsius { get; set; }
    public double FinalLeavingCelsius { get; set; }
    public double CommonFlowKgPerSecond { get; set; }
    /// <summary>
    /// Both keyed maps start empty rather than null.
    /// </summary>
    public Dictionary<string, double> DutiesKw { get; set; } = new();
    public Dictionary<string, double> BranchFlowsKgPerSecond { get; set; } = new();
    public bool AllowOutsideFlowLimits { get; set; }
    public string DeviationReason { get; set; } = "";
}
