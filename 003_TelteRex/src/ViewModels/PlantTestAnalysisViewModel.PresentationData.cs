/*
 * Adds one workflow step row, deriving its gate label from the sequence number.
 */
using TelteRex.Models;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel
{
    /// <summary>
    /// Sequences up to 2 map to Test, 3–4 to Evidence, 5–7 to Analyze, and anything higher, such as
    /// 8, to Draft review.
    /// </summary>
    private void AddWorkflowStep(int sequence, string stage, string status, string evidence, string nextAction) => WorkflowSteps.Add(new PlantTestAnalysisWorkflowStep
    {
        Sequence = sequence,
        Stage = stage,
        Gate = sequence is <= 2 ? "Test" : sequence is <= 4 ? "Evidence" : sequence is <= 7 ? "Analyze" : "Draft review",
        Status = status,
        Evidence = evidence,
        NextAction = nextAction
    });
}
