/*
 * Turns a calculated Preview into a new Plant Test plan, and checks preview content that is
 * already stored on plans. Prepare rejects the transfer unless the license, editability, project
 * and plan fingerprints, estimate identity and completed result all match. It then builds the new
 * plan from the target with the reviewed phases, recaptures the input to prove nothing drifted,
 * and stamps actions and an accepted preparation record. PlantTestPreviewContract keeps capacity
 * actions on the plan itself, never inside the preparation settings; PreparationFor puts them back
 * in. Diagnostics turns contract checks into warnings and errors, and ExecutionBlock turns any
 * error into a failed validation result.
 */
using System.IO;
using System.Collections.Immutable;
using PidLab.Core.Preview;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class PlantTestPreviewTransferService(ILicenseService license)
{
    public PlantTestPlan Prepare(SystemIntegrationProjectPackage project, PlantTestPlan target, string expectedProjectHash, string expectedPlanHash, PreviewInput input, PreviewResult result, IReadOnlyList<PlantTestPhaseDefinition> phases, bool targetEditable)
    {
        if (!license.HasValidLicense || license.Edition != TelteRex.Licensing.LicenseEdition.Engineering) throw new UnauthorizedAccessException("A valid Engineering license or Engineering trial is required to transfer.");
        if (!targetEditable) throw new InvalidOperationException("Stop the test and unlock the Plan before transferring.");
        // Both hashes were taken when Preview loaded, so any edit to the project or the target
        // plan since then blocks the transfer.
        if (PreviewFingerprint.Compute(project) != expectedProjectHash || PreviewFingerprint.Compute(target) != expectedPlanHash) throw new InvalidOperationException("System or Plan changed. Reload Preview and calculate a fresh comparison before transferring.");
        // A project without a SystemDesign is treated as revision 0.
        if (input.Identity.ProjectId != project.System.Id || input.Identity.PlanId != target.Id || input.Identity.DesignRevision != (project.SystemDesign?.Revision ?? 0) || input.Identity.ProjectFingerprint != expectedProjectHash) throw new InvalidOperationException("The estimate belongs to another System or Plan revision.");
        // The input fingerprint must equal both the result's fingerprint and a fresh recomputation
        // from the input, which catches input edited after the calculation.
        if (!input.InputsComplete || !result.Completed || result.Cancelled || result.InputFingerprint != input.Identity.InputFingerprint || input.Identity.InputFingerprint != PreviewFingerprint.ForInput(input) || result.ModelVersion != "telrirel-plant-preview-v2" || result.ControllerImplementation != "CPID-workspace-v1") throw new InvalidOperationException("Calculate a completed, current Preview before transferring.");
        var next = ProjectSystemDesignService.Copy(target); next.Phases = [.. phases.Select(ProjectSystemDesignService.Copy)];
        // Recapturing the input from the project and the new plan must reproduce the calculated
        // fingerprint, which proves the supplied phases and preparation are the ones that were
        // calculated.
        if (PlantTestPreviewProjectAdapter.Capture(project, next, input.Preparation).Identity.InputFingerprint != input.Identity.InputFingerprint) throw new InvalidOperationException("The reviewed phase schedule or settings changed. Recalculate Preview.");
        var scheduleDiagnostics = PreviewScheduleValidation.Validate(input.Phases, input.Preparation.CapacityActions, input.Identity.ControlGroupId, input.Parameters[PreviewParameter.ScanSeconds].Value);
        // Only errors stop the transfer; warnings from the schedule check are dropped here.
        if (scheduleDiagnostics.Any(d => d.Severity == PreviewDiagnosticSeverity.Error)) throw new InvalidDataException(string.Join("\n", scheduleDiagnostics.Select(d => d.Message)));
        next.SchemaVersion = PlantTestPreviewContract.SchemaVersion; next.CapacityActions = [.. input.Preparation.CapacityActions];
        // Settings are stored with empty CapacityActions because ValidateDraft rejects actions
        // inside the preparation. The schedule hash is taken only after the phases and actions are
        // set, so Diagnostics will find it current until the plan is edited.
        next.PreviewPreparation = new() { Source = input.Identity, Settings = input.Preparation with { CapacityActions = [] }, ScheduleFingerprint = PlantTestPreviewContract.ScheduleHash(next), AcceptedUtc = DateTime.UtcNow };
        PlantTestPreviewContract.ValidateDraft(next); return next;
    }
}
public static class PlantTestPreviewContract
{
    public const string SchemaVersion = "10.6";
    /// <summary>
    /// A null action list counts as no content.
    /// </summary>
    public static bool HasContent(PlantTestPlan plan) => plan.PreviewPreparation is not null || plan.CapacityActions?.Count > 0;
    /// <summary>
    /// Only phases, actions and the percent basis feed the hash, so edits to other plan fields
    /// never mark a preparation stale.
    /// </summary>
    public static string ScheduleHash(PlantTestPlan plan) => PreviewFingerprint.Compute(new { plan.Phases, plan.CapacityActions, plan.CapacityPercentBasis });
    public static void ValidateDraft(PlantTestPlan plan)
    {
        if (plan.CapacityActions is null || plan.CapacityActions.Count > 100 || plan.CapacityActions.Any(a => a is null)) throw new InvalidDataException("Capacity actions must be a list of at most 100 non-null definitions.");
        // IDs are compared ordinally across every scope, so "A" and "a" are distinct, while the
        // same ID in two scopes is rejected.
        if (plan.CapacityActions.Any(a => string.IsNullOrWhiteSpace(a.Id)) || plan.CapacityActions.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count() != plan.CapacityActions.Count) throw new InvalidDataException("Capacity action IDs must be nonempty and unique across all scopes.");
        // The schema version is enforced only when the plan carries preview content.
        if (HasContent(plan) && plan.SchemaVersion != SchemaVersion) throw new InvalidDataException("Preview preparation and capacity actions require Plant Test schema 10.6.");
        if (plan.CapacityPercentBasis != "scope-installed-capacity") throw new InvalidDataException("Unsupported capacity percentage basis.");
        var preparation = plan.PreviewPreparation;
        if (preparation is not null && (preparation.SchemaVersion != "1.0" || preparation.Source is null || preparation.Settings is null || preparation.Settings.SchemaVersion != "1.0" || preparation.Settings.Assumptions is null || preparation.Settings.Equipment is null || (!preparation.Settings.CapacityActions.IsEmpty || preparation.ControllerMatch != "Unverified"))) throw new InvalidDataException("Unsupported or incomplete Preview preparation; actions belong to the Plan schedule.");
    }
    /// <summary>
    /// Falls back to default settings when the plan has no preparation, then refills the actions
    /// from the plan.
    /// </summary>
    public static PreviewPreparation PreparationFor(PlantTestPlan plan) => (plan.PreviewPreparation?.Settings ?? new()) with { CapacityActions = [.. plan.CapacityActions] };
    public static PlantTestPlanValidationResult? ExecutionBlock(PlantTestPlan plan, IReadOnlyList<PlantTestDiagnostic>? capacityDiagnostics = null)
    { if (!HasContent(plan)) return null; var d = Diagnostics(plan, capacityDiagnostics); return d.Any(x => x.Severity == PlantTestDiagnosticSeverity.Error) ? new(false, 0, 0, 0, d) : null; }
    public static IReadOnlyList<PlantTestDiagnostic> Diagnostics(PlantTestPlan plan, IReadOnlyList<PlantTestDiagnostic>? capacityDiagnostics = null)
    {
        // A contract failure returns that single error at once, because the checks below assume a
        // structurally valid draft.
        var result = new List<PlantTestDiagnostic>(); try { ValidateDraft(plan); } catch (InvalidDataException ex) { add(PlantTestDiagnosticSeverity.Error, "PreviewContract", ex.Message); return result; }
        if (plan.CapacityActions.Count > 0)
        {
            // A null capacityDiagnostics adds one error for the whole plan, not one per action.
            if (capacityDiagnostics == null) add(PlantTestDiagnosticSeverity.Error, "CapacityActionExecutionUnavailable", "Preview only: capacity action unavailable. This runner has no supported controller binding. Retain it as a draft, or deliberately remove the actions in Preview and recalculate.");
            else result.AddRange(capacityDiagnostics);
            double time = 0;
            // The lambda advances the running time, giving cumulative start times: durations 60
            // and 120 give starts 0 and 60.
            var phases = ImmutableArray.ToImmutableArray(plan.Phases.Select(p => { double start = time; time += p.DurationSeconds; return new PreviewPhase(p.Id, p.Name, start, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent, null, null, p.Interpolation == PlantTestInterpolation.Step ? PreviewInterpolation.Step : PreviewInterpolation.Ramp, p.EnableRequest, p.OtherChillersStartPercent, p.OtherChillersEndPercent, p.AmbientStartCelsius, p.AmbientEndCelsius, p.CondenserEnteringStartCelsius, p.CondenserEnteringEndCelsius, p.Notes); }));
            // Each scope is validated separately. Scan seconds come from the preparation
            // assumptions, or are null when there is no preparation or no such key. Every
            // diagnostic is recorded as an error whatever its own severity, with its field
            // appended.
            foreach (var group in plan.CapacityActions.GroupBy(a => a.ScopeId)) foreach (var diagnostic in PreviewScheduleValidation.Validate(phases, ImmutableArray.ToImmutableArray(group), group.Key, plan.PreviewPreparation is null ? null : ImmutableDictionary.GetValueOrDefault(plan.PreviewPreparation.Settings.Assumptions, PreviewParameter.ScanSeconds)?.Value)) add(PlantTestDiagnosticSeverity.Error, diagnostic.Code, diagnostic.Message + " (" + diagnostic.Field + ")");
        }
        var preparation = plan.PreviewPreparation;
        if (preparation is not null)
        {
            if (preparation.Settings.ThermalPidProjection) add(PlantTestDiagnosticSeverity.Warning, "PreviewProtectionScope", "Accepted Preview estimates thermal/PID response. Native compressor protection trips and recovery are not simulated. Retain project limits and verify protection behavior in the full Plant Test.");
            add(PlantTestDiagnosticSeverity.Warning, "PreviewControllerUnverified", "Preview PID and startup/staging settings are reference settings. Actual controller profile and tuning are unverified.");
            if (preparation.ScheduleFingerprint != ScheduleHash(plan)) add(PlantTestDiagnosticSeverity.Warning, "PreviewPreparationStale", "Plan phases or capacity actions changed after the accepted estimate. Recalculate Preview.");
            foreach (var criterion in plan.AcceptanceCriteria.Where(c => c.Enabled))
            {
                if (criterion.PhaseIds.Any(id => plan.Phases.All(p => p.Id != id))) add(PlantTestDiagnosticSeverity.Error, "PreviewCriterionPhase", "Retained criterion '" + criterion.Name + "' references a missing phase.");
                // A criterion with no PhaseIds applies to all phases. For example, settling 120 s
                // against a 90 s phase warns.
                if (plan.Phases.Any(p => (criterion.PhaseIds.Count == 0 || criterion.PhaseIds.Contains(p.Id)) && criterion.SettlingSeconds >= p.DurationSeconds)) add(PlantTestDiagnosticSeverity.Warning, "PreviewCriterionTiming", "Review retained criterion '" + criterion.Name + "': settling time consumes a selected phase.");
            }
            // Every retained injection produces a diagnostic: an error when it ends after the
            // total schedule length, otherwise a warning.
            foreach (var injection in plan.InjectionDrafts) add(injection.EndSeconds > plan.Phases.Sum(p => p.DurationSeconds) ? PlantTestDiagnosticSeverity.Error : PlantTestDiagnosticSeverity.Warning, "PreviewInjectionTiming", "Retained injection '" + injection.Id + "' keeps its absolute timing. Review it against the transferred schedule.");
        }
        return result;
        void add(PlantTestDiagnosticSeverity severity, string code, string message) => result.Add(new(severity, code, message));
    }
}
