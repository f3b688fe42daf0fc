/*
 * Defines what a plant test runner offers callers: preparing a plan for the active system,
 * validating it, starting it with optional reporting, pausing, resuming, stopping and exporting
 * the last report, plus read-only state.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public interface IPlantTestRunner
{
    ProjectWorkspacePaths WorkspacePaths { get; }
    PlantTestRunnerSnapshot Snapshot { get; }
    bool HasActivatedSystem { get; }
    bool TryPreparePlanForActiveSystem(PlantTestPlan source, out PlantTestPlan prepared, out string message);
    PlantTestPlanValidationResult Validate(PlantTestPlan plan);
    bool ClearFailedPreflightAfterValidation();
    bool Start(PlantTestPlan plan, bool reportEnabled, out string message);
    void Pause();
    void Resume();
    void Stop(string reason = "Stopped by operator");
    string ExportLastReport(string outputPath);

    /// <summary>
    /// The default body returns an empty list, so implementers override it only when they expose
    /// capacity controllers.
    /// </summary>
    IReadOnlyList<PlantTestCapacityControllerIdentity> CapacityControllers => Array.Empty<PlantTestCapacityControllerIdentity>();
}
