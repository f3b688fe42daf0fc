/*
 * Tunes Signal Logic parameters offline by replaying a recorded evidence bundle with candidate
 * values and scoring how closely the replayed evaporator capacity follows the scheduled load. Run
 * loads and gates the calibration bundle and any validation bundles, replays a baseline with no
 * changes, and moves each screened parameter one step up and one step down. In validated mode it
 * then searches the most sensitive parameters by coordinate passes with halving steps. The nested
 * Search keys every candidate with EvaluationKey and replays each key at most once, or reuses a
 * cached journal entry. It scores candidates relative to the baseline, which must be its first
 * evaluation. Complete ranks every evaluation and, in validated mode, turns the best improvement
 * into a draft proposal unless its validation RMSE regresses. Evidence that cannot be read ends up
 * as diagnostics, while cancellation throws.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Offline, draft-only tuning of the captured Signal Logic parameters against Evidence V2 bundles.
/// Every candidate is scored by replaying the captured inputs in an isolated engine: the replayed
/// leaving-water temperature gives a cooling capacity (flow × cp × ΔT) that is compared with the
/// scheduled load of each recorded sample. Nothing here changes a live graph, a test design or a
/// runtime value.
/// </summary>
public sealed class PlantTestTuningStudyService
{
    /// <summary>
    /// Copied into result.Objective and from there into every proposal.
    /// </summary>
    private const string ObjectiveText = "Replayed evaporator cooling capacity against the scheduled load (RMSE, kW).";
    /// <summary>
    /// The calibration run is cut into this many contiguous windows in sample order; every fifth
    /// window (the 5th and the 10th) is held out of calibration and scored as validation.
    /// </summary>
    private const int CalibrationWindowCount = 10;
    /// <summary>
    /// Used as the equality margin for parameter values, as the margin a score must beat, and as a
    /// floor for divisors.
    /// </summary>
    private const double Tolerance = 1e-12;
    /// <summary>
    /// Complete looks for this exact status to find the candidate to propose, so Candidate and
    /// Complete must share this constant.
    /// </summary>
    private const string ImprovedStatus = "Improves the objective over the baseline";
    /// <summary>
    /// Performs every replay that Evaluate requests.
    /// </summary>
    private readonly PlantTestReplayService _replay;

    /// <summary>
    /// The point foundation is taken so the I/O module points a captured graph names are
    /// registered before any replay compiles it, also in a worker process that builds no workspace.
    /// </summary>
    public PlantTestTuningStudyService(PlantTestReplayService replay, SystemPointFoundationService foundation)
    {
        _replay = replay ?? throw new ArgumentNullException(nameof(replay));
        ArgumentNullException.ThrowIfNull(foundation);
    }

    /// <summary>
    /// Stable identity of one set of candidate values: the values sorted by ordinal parameter id,
    /// written round-trip, hashed with SHA-256. The recorded values (no change) give the hash of the
    /// empty text.
    /// </summary>
    public static string EvaluationKey(IReadOnlyDictionary<string, double> values)
    {
        // Sorting makes the key independent of insertion order: {b=2, a=0.5} and {a=0.5, b=2} both
        // give "a=0.5\nb=2". Round-trip formatting keeps values that differ in the last bit on
        // different keys.
        var text = string.Join("\n", values.OrderBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => item.Key + "=" + item.Value.ToString("R", CultureInfo.InvariantCulture)));
        // Lowercase hex of SHA-256, the same form used for every other hash in this class.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>Quick screen: each tunable parameter moved one step up and down on its own.</summary>
    public PlantTestTuningStudyResult RunBoundedSingleParameterStudy(string evidenceDirectory)
        => Run(evidenceDirectory, [], new PlantTestTuningExecutionOptions(), PlantTestTuningStudyMode.SingleParameterScreen);

    /// <summary>
    /// Screens the tunable parameters, fits the most influential ones by bounded coordinate search,
    /// and checks every candidate against held-out calibration windows and the independent
    /// validation runs. Only a candidate that passes the physical gate, improves the objective and
    /// does not worsen validation becomes a draft proposal.
    /// </summary>
    public PlantTestTuningStudyResult RunValidatedCoordinateStudy(string calibrationEvidenceDirectory,
        IEnumerable<string> validationEvidenceDirectories, PlantTestTuningExecutionOptions? options = null)
        => Run(calibrationEvidenceDirectory, validationEvidenceDirectories, options ?? new PlantTestTuningExecutionOptions(),
            PlantTestTuningStudyMode.ValidatedCoordinateSearch);

    /// <summary>Writes the proposal as indented JSON and returns the full path written.</summary>
    public string ExportDraftProposal(PlantTestTuningProposal proposal, string path)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        // Refuses any proposal flagged as activating or as changing the test design, whatever
        // produced it.
        if (!proposal.DraftOnly || proposal.ActivationAllowed || proposal.ChangesTestDesign)
            throw new InvalidOperationException("Only a draft-only, non-activating proposal that preserves the Plant Test can be exported.");
        var fullPath = Path.GetFullPath(path);
        // The returned path is the absolute path, so callers can report where the file went.
        PlantTestTuningJobFileStore.WriteAtomic(fullPath, proposal);
        return fullPath;
    }

    private PlantTestTuningStudyResult Run(string calibrationDirectory, IEnumerable<string> validationDirectories,
        PlantTestTuningExecutionOptions options, PlantTestTuningStudyMode mode)
    {
        // Screening mode runs only the baseline and the screening probes; validation folders are
        // ignored.
        var validated = mode == PlantTestTuningStudyMode.ValidatedCoordinateSearch;
        // The weights are fixed for the whole study; they feed the score, the study id and the
        // proposal.
        var weights = new PlantTestTuningObjectiveWeights(options.ObjectiveProfile, options.CalibrationObjectiveWeight,
            options.ValidationObjectiveWeight, options.ParameterMovementObjectiveWeight);
        // Negative option counts are clamped to 0. Screening mode forces the coordinate counts to
        // 0, so its limits summary shows that no coordinate search ran.
        var limits = new PlantTestTuningSearchLimits(options.SearchProfile, Math.Max(0, options.MaximumScreenedParameters),
            validated ? Math.Max(0, options.MaximumCoordinateParameters) : 0, validated ? Math.Max(0, options.CoordinatePassCount) : 0);
        // Filled before anything can fail, so even an early return carries the mode, objective and
        // profiles.
        var result = new PlantTestTuningStudyResult
        {
            EvidenceDirectory = Path.GetFullPath(calibrationDirectory),
            Mode = mode,
            Objective = ObjectiveText,
            SearchProfile = options.SearchProfile,
            SearchSummary = limits.Summary,
            ObjectiveProfile = options.ObjectiveProfile,
            ObjectiveWeightSummary = weights.Summary
        };
        EvidenceRun calibration;
        // Any exception while loading the calibration bundle ends the study with one diagnostic
        // and no candidates.
        try { calibration = EvidenceRun.Load(result.EvidenceDirectory); }
        catch (Exception exception) { return Finish(result, "Calibration evidence could not be read: " + exception.Message); }
        var calibrationGate = PlantTestTuningRunSetPolicy.EvaluateCalibration(calibration.Summary);
        // A calibration run refused by the policy also ends the study before any replay.
        if (!calibrationGate.Compatible) return Finish(result, "Calibration refused: " + calibrationGate.Reason);

        var validation = new List<EvidenceRun>();
        if (validated)
        {
            // Blank entries are dropped, paths are made absolute, and duplicates are removed
            // case-insensitively before any bundle is loaded.
            foreach (var directory in validationDirectories.Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The calibration folder may be listed among the evidence folders; it is never its
                // own validation.
                if (string.Equals(directory, calibration.Directory, StringComparison.OrdinalIgnoreCase)) continue;
                EvidenceRun run;
                // A validation bundle that fails to load is noted and skipped; the study goes on
                // without it.
                try { run = EvidenceRun.Load(directory); }
                catch (Exception exception) { result.Diagnostics.Add($"Validation evidence '{directory}' could not be read: {exception.Message}"); continue; }
                // Folders with identical manifest bytes are treated as copies of the same run,
                // even when their paths differ.
                if (string.Equals(run.ManifestSha256, calibration.ManifestSha256, StringComparison.Ordinal))
                {
                    result.Diagnostics.Add($"Validation evidence '{directory}' is identical to the calibration evidence (same manifest SHA-256); a copied folder is not independent evidence.");
                    continue;
                }
                // The policy compares each validation summary with the calibration summary; an
                // incompatible run is skipped with its reason.
                var gate = PlantTestTuningRunSetPolicy.EvaluateValidation(calibration.Summary, run.Summary);
                if (!gate.Compatible) { result.Diagnostics.Add($"Validation evidence '{directory}' was not used: {gate.Reason}"); continue; }
                validation.Add(run);
                // Only runs that were actually used are listed on the result and in the proposal.
                result.ValidationEvidenceDirectories.Add(run.Directory);
            }
        }
        // Computed after the validation runs are filtered, so the id reflects only the runs that
        // were used.
        result.StudyId = StudyId(mode, calibration, validation, limits, weights);
        var search = new Search(this, calibration, validation, options, weights);

        // A parameter is tunable here only with a positive, finite step and finite bounds where
        // the maximum is above the minimum. Ordinal sorting by id fixes the screening order, and
        // so which parameters the screening limit keeps.
        var tunable = calibration.Catalog.Where(item => item.IsTunable && item.SuggestedStep > 0 && double.IsFinite(item.SuggestedStep)
                && double.IsFinite(item.MinimumValue) && double.IsFinite(item.MaximumValue) && item.MaximumValue > item.MinimumValue)
            .OrderBy(item => item.Id, StringComparer.Ordinal).ToList();
        // The first request always adds a new evaluation, so the baseline sits at Evaluations[0];
        // Score and Candidate rely on that.
        var baseline = search.Request("Baseline", new Dictionary<string, double>(StringComparer.Ordinal));
        // Without a baseline nothing can be scored, so screening and search are skipped. Complete
        // still reports the failed baseline as a candidate.
        if (!baseline.Succeeded)
        {
            result.Diagnostics.Add("The recorded baseline could not be replayed: " + baseline.Error);
            return Complete(result, search, calibration, weights, mode);
        }
        if (tunable.Count == 0) result.Diagnostics.Add("The evidence parameter catalog holds no tunable parameter.");

        // Only the first N parameters in ordinal id order are screened; a limit of 0 screens none.
        var screened = tunable.Take(limits.MaximumScreenedParameters).ToList();
        // Each probe changes exactly one parameter from its recorded value; Importance later finds
        // these single-value evaluations by that shape.
        foreach (var parameter in screened)
            foreach (var value in Probes(parameter, parameter.CurrentValue, parameter.SuggestedStep))
                search.Request("Screening", With(new Dictionary<string, double>(StringComparer.Ordinal), parameter, value));
        // Importance is computed before the coordinate search, so it sees only the baseline and
        // the screening probes.
        result.ParameterImportance = Importance(screened, search, baseline, result.Diagnostics);

        if (validated)
        {
            // Only observable parameters are fitted: the most sensitive first, with ties broken by
            // id, up to the coordinate limit. Each one is mapped back to its screened descriptor.
            var fitted = result.ParameterImportance.Where(item => item.IsObservable)
                .OrderByDescending(item => item.NormalizedSensitivity).ThenBy(item => item.ParameterId, StringComparer.Ordinal)
                .Take(limits.MaximumCoordinateParameters)
                .Select(item => screened.First(parameter => parameter.Id == item.ParameterId)).ToList();
            // The search starts from the baseline with no moved values; best only changes to a
            // candidate that beats it.
            var best = baseline;
            var bestValues = new Dictionary<string, double>(StringComparer.Ordinal);
            // Pass p scales the step by 1/2^(p-1), so pass 3 uses a quarter of the suggested step.
            // Capping the shift at 30 keeps 1 << n within the positive int range.
            for (var pass = 1; pass <= limits.CoordinatePassCount; pass++)
            {
                // The step halves on every pass: pass 1 uses the suggested step, pass 2 half of it.
                var scale = 1.0 / (1 << Math.Min(pass - 1, 30));
                foreach (var parameter in fitted)
                {
                    // A parameter continues from the value it reached in an earlier pass, or from
                    // its recorded value.
                    var current = bestValues.TryGetValue(parameter.Id, out var moved) ? moved : parameter.CurrentValue;
                    // Both probes of a parameter start from the same set of values. A better
                    // up-probe replaces bestValues with a new dictionary, but the down-probe is
                    // still built from start, not from the up-probe.
                    var start = bestValues;
                    foreach (var value in Probes(parameter, current, parameter.SuggestedStep * scale))
                    {
                        // A fresh dictionary for each probe, so a set already stored as bestValues
                        // is never changed by a later probe.
                        var values = With(new Dictionary<string, double>(start, StringComparer.Ordinal), parameter, value);
                        var snapshot = search.Request($"Coordinate pass {pass}", values);
                        // A move is accepted only if it replayed, passed the physical gate and
                        // lowers the total score by more than Tolerance. The total includes the
                        // weighted validation and movement parts, not only the calibration RMSE.
                        if (snapshot.Succeeded && snapshot.PhysicalGate.Passed
                            && search.Score(snapshot).Total < search.Score(best).Total - Tolerance)
                        {
                            best = snapshot;
                            bestValues = values;
                        }
                    }
                }
            }
        }
        return Complete(result, search, calibration, weights, mode);
    }

    /// <summary>One step up and one step down, clamped to the recorded bounds; a probe that lands on
    /// the starting value is dropped.</summary>
    private static IEnumerable<double> Probes(PlantTestTuningParameterDescriptor parameter, double current, double step)
    {
        // The up-probe comes first. With bounds 0 to 10 and a step of 2: from 9 the probes are 10
        // (clamped from 11) and 7; from 10, the clamped 10 is dropped and only 8 remains.
        foreach (var value in new[] { current + step, current - step })
        {
            var clamped = Math.Clamp(value, parameter.MinimumValue, parameter.MaximumValue);
            if (Math.Abs(clamped - current) > Tolerance) yield return clamped;
        }
    }

    /// <summary>A value equal to the recorded one is left out, so it shares the key of no change.</summary>
    private static Dictionary<string, double> With(Dictionary<string, double> values, PlantTestTuningParameterDescriptor parameter, double value)
    {
        // Changes and returns the dictionary it is given. Removing a value equal to the recorded
        // one keeps candidates equal in value on the same key.
        if (Math.Abs(value - parameter.CurrentValue) <= Tolerance) values.Remove(parameter.Id);
        else values[parameter.Id] = value;
        return values;
    }

    /// <summary>
    /// Each screening probe is also reported as a sensitivity check: PASS when it replays, passes
    /// the physical gate and lowers the calibration RMSE, FAIL otherwise.
    /// </summary>
    private static List<PlantTestParameterImportanceResult> Importance(IReadOnlyList<PlantTestTuningParameterDescriptor> screened,
        Search search, PlantTestTuningEvaluationSnapshot baseline, List<string> diagnostics)
    {
        // A baseline without calibration samples counts as RMSE 0; the divisor below then falls to
        // its 1e-9 floor.
        var baselineRmse = Rmse(baseline.Calibration) ?? 0;
        var output = new List<PlantTestParameterImportanceResult>();
        foreach (var parameter in screened)
        {
            var span = parameter.MaximumValue - parameter.MinimumValue;
            // Evaluations that change exactly this one parameter, which at this point are its
            // screening probes.
            var probes = search.Evaluations.Where(item => item.Values.Count == 1 && item.Values.ContainsKey(parameter.Id)).ToList();
            var usable = probes.Where(item => item.Succeeded && Rmse(item.Calibration) is not null).ToList();
            double sensitivity = 0;
            foreach (var probe in usable)
            {
                // The step is a fraction of the bound span, so parameters with different units can
                // be compared.
                var step = Math.Abs(probe.Values[parameter.Id] - parameter.CurrentValue) / span;
                // The RMSE change is relative to the baseline RMSE and taken as an absolute value,
                // so a worse fit also counts as influence.
                var change = Math.Abs(Rmse(probe.Calibration)!.Value - baselineRmse) / Math.Max(baselineRmse, 1e-9);
                // The largest ratio over the probes. For example, with a span of 10 and a move of
                // 1, the step is 0.1; an RMSE going from 100 to 90 is a change of 0.1, giving a
                // sensitivity of 1.
                sensitivity = Math.Max(sensitivity, change / Math.Max(step, Tolerance));
            }
            // The improvement test below does not check the physical gate. The PASS/FAIL text in
            // the diagnostic does.
            var bestProbe = usable.OrderBy(item => Rmse(item.Calibration)).FirstOrDefault();
            var improves = bestProbe is not null && Rmse(bestProbe.Calibration) < baselineRmse - Tolerance;
            // One line per parameter, with PASS or FAIL for each probe value, written into the
            // study diagnostics.
            diagnostics.Add($"Sensitivity check {parameter.DisplayName}: " + string.Join(", ", probes.Select(item =>
                $"{item.Values[parameter.Id]:0.####} {parameter.UnitId} {(item.Succeeded && item.PhysicalGate.Passed && Rmse(item.Calibration) < baselineRmse - Tolerance ? "PASS" : "FAIL")}"))
                + $" against calibration RMSE {baselineRmse:0.###} kW.");
            output.Add(new PlantTestParameterImportanceResult
            {
                ParameterId = parameter.Id,
                DisplayName = parameter.DisplayName,
                UnitId = string.IsNullOrWhiteSpace(parameter.UnitId) ? "unitless" : parameter.UnitId,
                BaselineValue = parameter.CurrentValue,
                NormalizedSensitivity = sensitivity,
                ConfidencePercent = probes.Count == 0 ? 0 : usable.Count(item => item.PhysicalGate.Passed) * 100.0 / probes.Count,
                Direction = !improves ? "Neither direction improved" : bestProbe!.Values[parameter.Id] > parameter.CurrentValue ? "Increase" : "Decrease",
                IsObservable = sensitivity > 1e-9,
                Interpretation = sensitivity > 1e-9
                    ? $"A probe of {parameter.SuggestedStep:0.###} {parameter.UnitId} changes calibration RMSE by up to {sensitivity:0.###}× per bound span."
                    : "The replayed capacity does not respond to this parameter within one probe step."
            });
        }
        var total = output.Sum(item => item.NormalizedSensitivity);
        // Importance is normalized to add up to 100. Sensitivities of 3 and 1 give 75% and 25%;
        // when all are zero, every parameter gets 0.
        foreach (var item in output) item.ImportancePercent = total > 0 ? item.NormalizedSensitivity * 100 / total : 0;
        return output;
    }

    private static PlantTestTuningStudyResult Complete(PlantTestTuningStudyResult result, Search search, EvidenceRun calibration,
        PlantTestTuningObjectiveWeights weights, PlantTestTuningStudyMode mode)
    {
        // The baseline is the evaluation with no changed values; when it is missing, both baseline
        // RMSE values stay null.
        var baseline = search.Evaluations.FirstOrDefault(item => item.Values.Count == 0);
        result.EvaluatedCandidateCount = search.Evaluations.Count;
        result.BaselineCalibrationRmseKw = baseline is null ? null : Rmse(baseline.Calibration);
        // The baseline validation RMSE pools the held-out windows and the independent runs, the
        // same measure candidates are judged by.
        result.BaselineValidationRmseKw = baseline is null ? null : Rmse(Validation(baseline));
        var candidates = search.Evaluations.Select(item => Candidate(item, search, calibration, result, mode)).ToList();
        // Gate rejections are counted by their status prefix, and the baseline is excluded.
        result.RejectedPhysicalCandidateCount = candidates.Count(item => !item.IsBaseline && item.Status.StartsWith("Rejected by the physical gate", StringComparison.Ordinal));
        // Replayed candidates come first, best objective first; the evaluation order breaks ties.
        var ranked = candidates.Select((item, index) => (item, index))
            .OrderBy(pair => pair.item.CalibrationRmseKw is null)
            .ThenBy(pair => pair.item.ObjectiveScore).ThenBy(pair => pair.index).Select(pair => pair.item).ToList();
        // Ranks are 1-based and follow the sorted order.
        for (var i = 0; i < ranked.Count; i++) ranked[i].Rank = i + 1;
        result.Candidates = ranked;
        // Only the best-ranked improvement is judged on the held-out evidence. When it regresses
        // there, the calibration gain did not carry over and nothing is proposed.
        if (mode == PlantTestTuningStudyMode.ValidatedCoordinateSearch && baseline is not null
            && ranked.FirstOrDefault(item => item.Status == ImprovedStatus) is { } chosen)
        {
            // Regression is checked only when both the candidate and the baseline have validation
            // samples; otherwise the candidate is accepted. A baseline of 12.0 kW against a
            // candidate of 12.5 kW is rejected.
            if (chosen.CrossRunValidationRmseKw is { } validation && result.BaselineValidationRmseKw is { } baselineValidation
                && validation > baselineValidation + Tolerance)
            {
                chosen.Status = "Rejected by validation-window regression";
                result.RejectedValidationCandidateCount++;
                // A rejection here ends the study without a proposal; the next-ranked improvement
                // is not tried.
                result.Diagnostics.Add($"{chosen.Name}: held-out RMSE {validation:0.###} kW exceeds the baseline {baselineValidation:0.###} kW, so no proposal was made.");
            }
            else
            {
                chosen.IsAccepted = true;
                chosen.Status = "Accepted for a draft-only proposal";
                // Only an accepted candidate produces a proposal.
                result.Proposal = Proposal(result, chosen, calibration, weights, baseline);
            }
        }
        // Reported whether or not a proposal was made.
        if (mode == PlantTestTuningStudyMode.ValidatedCoordinateSearch && result.ValidationEvidenceDirectories.Count == 0)
            result.Diagnostics.Add("No independent validation run was used; validation rests on the held-out windows of the calibration run.");
        result.CompletedUtc = DateTime.UtcNow;
        return result;
    }

    private static PlantTestTuningCandidateResult Candidate(PlantTestTuningEvaluationSnapshot snapshot, Search search,
        EvidenceRun calibration, PlantTestTuningStudyResult result, PlantTestTuningStudyMode mode)
    {
        // Catalog ids must be unique, since ToDictionary throws on a duplicate key.
        var descriptors = calibration.Catalog.ToDictionary(item => item.Id, StringComparer.Ordinal);
        // The baseline is recognized by having no changed values.
        var baseline = snapshot.Values.Count == 0;
        var candidate = new PlantTestTuningCandidateResult
        {
            StudyId = result.StudyId,
            StudyMode = mode,
            EvidenceRunId = calibration.RunId,
            IsBaseline = baseline,
            PhysicalGate = snapshot.PhysicalGate,
            CalibrationRmseKw = Rmse(snapshot.Calibration),
            ValidationRmseKw = Rmse(snapshot.Validation),
            CrossRunValidationRmseKw = Rmse(Validation(snapshot)),
            CalibrationSampleCount = snapshot.Calibration.Count,
            ValidationSampleCount = snapshot.Validation.Count,
            ParameterValues = snapshot.Values.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item => new PlantTestTuningParameterValue
            {
                ParameterId = item.Key,
                OriginalValue = descriptors.TryGetValue(item.Key, out var descriptor) ? descriptor.CurrentValue : double.NaN,
                CandidateValue = item.Value
            }).ToList()
        };
        // Lists every changed parameter, for example "Gain 1.5 → 1.75", joined with " · ".
        candidate.Name = baseline ? "Baseline (recorded values)" : string.Join(" · ", candidate.ParameterValues.Select(item =>
            $"{(descriptors.TryGetValue(item.ParameterId, out var descriptor) ? descriptor.DisplayName : item.ParameterId)} {item.OriginalValue:0.####} → {item.CandidateValue:0.####}"));
        // The single-parameter fields are filled only for candidates that change exactly one
        // parameter.
        if (candidate.ParameterValues.Count == 1)
        {
            var only = candidate.ParameterValues[0];
            candidate.ParameterId = only.ParameterId;
            candidate.UnitId = descriptors.TryGetValue(only.ParameterId, out var descriptor) ? descriptor.UnitId : string.Empty;
            candidate.OriginalValue = only.OriginalValue;
            candidate.CandidateValue = only.CandidateValue;
        }
        // A failed replay is returned without a score; its null calibration RMSE sends it to the
        // end of the ranking.
        if (!snapshot.Succeeded || candidate.CalibrationRmseKw is null)
        {
            candidate.Status = "Replay failed: " + snapshot.Error;
            return candidate;
        }
        var score = search.Score(snapshot);
        // Evaluations[0] is the baseline in every study.
        var baselineScore = search.Score(search.Evaluations[0]);
        candidate.ObjectiveRmseKw = candidate.CalibrationRmseKw.Value;
        candidate.CalibrationObjectiveComponent = score.Calibration;
        candidate.ValidationObjectiveComponent = score.Validation;
        candidate.ParameterMovementObjectiveComponent = score.Movement;
        candidate.ObjectiveScore = score.Total;
        // The improvement relative to the baseline total: a baseline of 1.0 and a candidate of 0.9
        // give 10%.
        candidate.ImprovementPercent = baselineScore.Total > Tolerance ? (baselineScore.Total - score.Total) * 100 / baselineScore.Total : 0;
        // The status order matters: a baseline is never judged, and a gate failure is reported
        // before any score comparison.
        if (baseline) { candidate.Status = "Baseline: recorded parameter values"; return candidate; }
        if (!snapshot.PhysicalGate.Passed) { candidate.Status = "Rejected by the physical gate: " + snapshot.PhysicalGate.Summary; return candidate; }
        candidate.Status = score.Total >= baselineScore.Total - Tolerance ? "No objective improvement over the baseline" : ImprovedStatus;
        return candidate;
    }

    private static PlantTestTuningProposal Proposal(PlantTestTuningStudyResult result, PlantTestTuningCandidateResult chosen,
        EvidenceRun calibration, PlantTestTuningObjectiveWeights weights, PlantTestTuningEvaluationSnapshot baseline)
    {
        var descriptors = calibration.Catalog.ToDictionary(item => item.Id, StringComparer.Ordinal);
        // The key of the chosen values ties the proposal id to this exact candidate in this study.
        var key = EvaluationKey(chosen.ParameterValues.ToDictionary(item => item.ParameterId, item => item.CandidateValue, StringComparer.Ordinal));
        return new PlantTestTuningProposal
        {
            ProposalId = "proposal-" + Hash(result.StudyId + "\n" + key)[..16],
            GeneratedUtc = DateTime.UtcNow,
            StudyId = result.StudyId,
            SourceIntegrationPlanSignature = calibration.Summary.IntegrationPlanSignature,
            CalibrationRunId = calibration.RunId,
            ValidationRunIds = result.ValidationEvidenceDirectories.Select(directory => EvidenceRun.RunIdOf(directory)).ToList(),
            ObjectiveProfile = weights.Profile,
            Objective = result.Objective,
            ObjectiveWeightSummary = result.ObjectiveWeightSummary,
            CandidateObjectiveScore = chosen.ObjectiveScore,
            BaselineCalibrationRmseKw = Rmse(baseline.Calibration) ?? 0,
            CandidateCalibrationRmseKw = chosen.CalibrationRmseKw ?? 0,
            BaselineValidationRmseKw = result.BaselineValidationRmseKw,
            CandidateValidationRmseKw = chosen.CrossRunValidationRmseKw,
            Parameters = chosen.ParameterValues.Select(item => descriptors[item.ParameterId]).Select(descriptor => new PlantTestTuningProposalParameter
            {
                ParameterId = descriptor.Id,
                NodeId = descriptor.NodeId,
                MemberName = descriptor.MemberName,
                DisplayName = descriptor.DisplayName,
                UnitId = string.IsNullOrWhiteSpace(descriptor.UnitId) ? "unitless" : descriptor.UnitId,
                OriginalValue = descriptor.CurrentValue,
                ProposedValue = chosen.ParameterValues.First(item => item.ParameterId == descriptor.Id).CandidateValue,
                MinimumValue = descriptor.MinimumValue,
                MaximumValue = descriptor.MaximumValue
            }).ToList(),
            ReviewWarnings =
            [
                "Draft only: review and compile the changed Signal Logic explicitly; nothing was activated.",
                "The objective compares replayed capacity with the scheduled load; steady-state agreement does not prove transient controller behaviour.",
                result.ValidationEvidenceDirectories.Count == 0
                    ? "No independent validation run was used; only held-out windows of the calibration run checked this candidate."
                    : $"Checked against {result.ValidationEvidenceDirectories.Count} independent validation run(s)."
            ]
        };
    }

    private static string StudyId(PlantTestTuningStudyMode mode, EvidenceRun calibration, IReadOnlyList<EvidenceRun> validation,
        PlantTestTuningSearchLimits limits, PlantTestTuningObjectiveWeights weights)
    {
        // Validation runs are sorted, so listing the same folders in another order gives the same
        // study id. Weights are written round-trip, so any weight change gives a new id.
        var text = string.Join("\n", new[]
        {
            mode.ToString(), calibration.RunId, calibration.ManifestSha256,
            string.Join(",", validation.Select(item => item.RunId + ":" + item.ManifestSha256).OrderBy(item => item, StringComparer.Ordinal)),
            limits.Summary, weights.Profile.ToString(),
            string.Join(",", new[] { weights.CalibrationWeight, weights.ValidationWeight, weights.ParameterMovementWeight }
                .Select(item => item.ToString("R", CultureInfo.InvariantCulture)))
        });
        // The first 16 hex characters of the hash, that is its first 64 bits.
        return "study-" + Hash(text)[..16];
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Null when there are no samples. Errors of 3 and 4 kW give √(25/2) ≈ 3.54 kW.
    /// </summary>
    private static double? Rmse(PlantTestTuningScoreSnapshot score) => score.Count > 0 ? Math.Sqrt(score.SumSquaredError / score.Count) : null;

    /// <summary>Held-out calibration windows and independent runs pooled into one validation score.</summary>
    private static PlantTestTuningScoreSnapshot Validation(PlantTestTuningEvaluationSnapshot snapshot) => new()
    {
        SumSquaredError = snapshot.Validation.SumSquaredError + snapshot.CrossRunValidation.SumSquaredError,
        Count = snapshot.Validation.Count + snapshot.CrossRunValidation.Count
    };

    /// <summary>
    /// Used for early exits: the result keeps what was filled so far and gets a completion time.
    /// </summary>
    private static PlantTestTuningStudyResult Finish(PlantTestTuningStudyResult result, string diagnostic)
    {
        result.Diagnostics.Add(diagnostic);
        result.CompletedUtc = DateTime.UtcNow;
        return result;
    }

    private readonly record struct ObjectiveScore(double Calibration, double Validation, double Movement)
    {
        /// <summary>
        /// Lower is better; the baseline total equals the calibration weight plus the validation
        /// weight when validation samples exist.
        /// </summary>
        public double Total => Calibration + Validation + Movement;
    }

    /// <summary>
    /// The evaluations of one study in request order, each replayed once. A cached journal record
    /// with the same key is reused without replaying.
    /// </summary>
    private sealed class Search(PlantTestTuningStudyService owner, EvidenceRun calibration, IReadOnlyList<EvidenceRun> validation,
        PlantTestTuningExecutionOptions options, PlantTestTuningObjectiveWeights weights)
    {
        /// <summary>
        /// Keys already replayed in this study; a repeated request returns the stored snapshot.
        /// </summary>
        private readonly Dictionary<string, PlantTestTuningEvaluationSnapshot> _byKey = new(StringComparer.Ordinal);
        /// <summary>
        /// Progress counters: new keys requested, keys replayed, and keys taken from the journal.
        /// </summary>
        private int _requested, _completed, _reused;
        /// <summary>
        /// Holds each key only once, in request order, with the baseline at index 0.
        /// </summary>
        public List<PlantTestTuningEvaluationSnapshot> Evaluations { get; } = [];

        public PlantTestTuningEvaluationSnapshot Request(string stage, Dictionary<string, double> values)
        {
            // A repeated key returns at once: it is not counted, not added again and reports no
            // progress.
            var key = EvaluationKey(values);
            if (_byKey.TryGetValue(key, out var known)) return known;
            // Cancellation is checked only before new work; repeated keys are still answered after
            // cancellation.
            options.CancellationToken.ThrowIfCancellationRequested();
            _requested++;
            // Journal entries use the same key; a null entry counts as absent and is replayed.
            var reused = options.CachedEvaluations.TryGetValue(key, out var cached) && cached is not null;
            PlantTestTuningEvaluationSnapshot snapshot;
            if (reused)
            {
                snapshot = cached!;
                _reused++;
            }
            else
            {
                // Called only before a real replay, not for a journal hit.
                options.BeforeEvaluation?.Invoke(stage);
                snapshot = owner.Evaluate(key, stage, values, calibration, validation);
                _completed++;
                options.EvaluationCompleted?.Invoke(snapshot);
            }
            // Journal hits are stored and listed like replayed ones, so the ranking treats both
            // alike.
            _byKey[key] = snapshot;
            Evaluations.Add(snapshot);
            // Reported once for each new key, whether it was replayed or reused.
            options.ProgressChanged?.Invoke(new PlantTestTuningProgressUpdate
            {
                Stage = stage,
                EvaluationKey = key,
                RequestedEvaluationCount = _requested,
                CompletedEvaluationCount = _completed,
                ReusedEvaluationCount = _reused,
                ReusedFromJournal = reused,
                CalibrationRmseKw = Rmse(snapshot.Calibration),
                ValidationRmseKw = Rmse(Validation(snapshot)),
                PhysicalGatePassed = snapshot.PhysicalGate.Passed,
                PhysicalGateSummary = snapshot.PhysicalGate.Summary
            });
            return snapshot;
        }

        /// <summary>
        /// Lower is better. Calibration and validation RMSE are taken relative to the baseline, so
        /// the baseline scores the sum of the two weights; movement is the mean bound-span fraction
        /// of the changed values. Without validation samples the validation part stays zero.
        /// </summary>
        public ObjectiveScore Score(PlantTestTuningEvaluationSnapshot snapshot)
        {
            // Assumes the baseline was requested first.
            var baseline = Evaluations[0];
            // A candidate RMSE of 15 against a baseline of 20 gives 0.75, multiplied by the
            // weight. A missing RMSE counts as 0, and the divisor never falls below 1e-9.
            double Relative(PlantTestTuningScoreSnapshot score, PlantTestTuningScoreSnapshot reference)
                => (Rmse(score) ?? 0) / Math.Max(Rmse(reference) ?? 0, 1e-9);
            var validationScore = Validation(snapshot);
            var ranges = calibration.Catalog.ToDictionary(item => item.Id, StringComparer.Ordinal);
            // Movement is the mean of each change divided by its bound span. One parameter moved
            // by 1 over a span of 10 gives 0.1. A parameter missing from the catalog counts as a
            // full span.
            var movement = snapshot.Values.Count == 0 ? 0 : snapshot.Values.Average(item => ranges.TryGetValue(item.Key, out var descriptor)
                ? Math.Abs(item.Value - descriptor.CurrentValue) / Math.Max(descriptor.MaximumValue - descriptor.MinimumValue, Tolerance) : 1);
            return new ObjectiveScore(
                weights.CalibrationWeight * Relative(snapshot.Calibration, baseline.Calibration),
                validationScore.Count > 0 ? weights.ValidationWeight * Relative(validationScore, Validation(baseline)) : 0,
                weights.ParameterMovementWeight * movement);
        }
    }

    private PlantTestTuningEvaluationSnapshot Evaluate(string key, string stage, Dictionary<string, double> values,
        EvidenceRun calibration, IReadOnlyList<EvidenceRun> validation)
    {
        // Values are copied, so the stored snapshot does not share its dictionary with the search.
        var snapshot = new PlantTestTuningEvaluationSnapshot
        {
            EvaluationKey = key,
            Stage = stage,
            Values = new Dictionary<string, double>(values, StringComparer.Ordinal)
        };
        var gates = new List<PlantTestCandidatePhysicalGateResult>();
        var errors = new List<string>();
        // The calibration run is replayed first, then each validation run; each run's samples go
        // into its own score bucket.
        foreach (var run in validation.Prepend(calibration))
        {
            // The baseline passes null instead of an empty set of changes. Only the output ids
            // captured for this run are requested.
            var replay = _replay.Replay(run.Directory, values.Count == 0 ? null : values, run.CapturedOutputIds);
            if (!replay.Succeeded)
            {
                // A failed replay is recorded and that run is skipped; any such error marks the
                // whole snapshot as failed.
                errors.Add($"{run.RunId}: {replay.Status} {string.Join(" ", replay.Diagnostics)}".Trim());
                continue;
            }
            // A gate is added only for runs that replayed.
            gates.Add(PlantTestCandidatePhysicalGateService.Evaluate(run.RunId, replay, run.Plan, run.PhysicalSamples, run.Vessels));
            // Without a series for the leaving-water point, an empty series is used, so no rows
            // align.
            replay.OutputSeries.TryGetValue(run.Plan.PointMappings.EvaporatorLeavingTemperature, out var series);
            // Only good-quality, finite values are used. When several share the same elapsed time,
            // the last one wins.
            var leaving = (series ?? []).Where(item => item.Quality == SystemPointQuality.Good && double.IsFinite(item.Value))
                .GroupBy(item => item.ElapsedSeconds).ToDictionary(group => group.Key, group => group.Last().Value);
            var heatCapacity = run.Plan.Fluid.HeatCapacityKjPerKgK;
            // Rows are matched to the replay by exact elapsed seconds; a row without a replayed
            // value is skipped.
            foreach (var row in run.Rows)
            {
                if (!leaving.TryGetValue(row.ElapsedSeconds, out var replayedLeaving)) continue;
                // For example, 60 kg/s × 4.186 × (12 − 7) K = 1255.8 kW against a 1200 kW load
                // gives an error of 55.8 kW.
                var error = row.FlowKgPerSecond * heatCapacity * (row.EnteringCelsius - replayedLeaving) - row.LoadKw;
                // Rows with a missing CSV value read as NaN and are dropped here.
                if (!double.IsFinite(error)) continue;
                // All rows of independent runs go to cross-run validation. Calibration rows in
                // windows 4 and 9 (the 5th and 10th of 0 to 9) go to held-out validation, and the
                // rest to calibration.
                var score = !ReferenceEquals(run, calibration) ? snapshot.CrossRunValidation
                    : row.Window % 5 == 4 ? snapshot.Validation : snapshot.Calibration;
                score.SumSquaredError += error * error;
                score.Count++;
            }
        }
        // One gate for the whole candidate, combined from every run that replayed.
        snapshot.PhysicalGate = PlantTestCandidatePhysicalGateService.Combine(gates);
        // A candidate with no calibration samples cannot be scored, so it fails even when every
        // replay succeeded.
        if (snapshot.Calibration.Count == 0 && errors.Count == 0)
            errors.Add("No recorded sample aligned with a good replayed leaving-water temperature.");
        snapshot.Succeeded = errors.Count == 0;
        snapshot.Error = string.Join(" ", errors);
        snapshot.CompletedUtc = DateTime.UtcNow;
        return snapshot;
    }

    /// <summary>
    /// Window runs from 0 to 9 and decides which score bucket the row goes into.
    /// </summary>
    private sealed record SampleRow(int Window, double ElapsedSeconds, double LoadKw, double FlowKgPerSecond, double EnteringCelsius);

    /// <summary>The hashed artefacts of one evidence bundle that a study reads.</summary>
    private sealed class EvidenceRun
    {
        public string Directory { get; private init; } = string.Empty;
        public string RunId => Summary.RunId;
        public string ManifestSha256 { get; private init; } = string.Empty;
        public PlantTestEvidenceRunSummary Summary { get; private init; } = new();
        public PlantTestPlan Plan { get; private init; } = new();
        public List<PlantTestTuningParameterDescriptor> Catalog { get; private init; } = [];
        public List<SampleRow> Rows { get; private init; } = [];
        public List<PlantTestCandidatePhysicalSample> PhysicalSamples { get; private init; } = [];
        public List<PlantTestCandidateVesselGateDefinition> Vessels { get; private init; } = [];
        /// <summary>
        /// Case-insensitive, matching the comparison used for published point ids.
        /// </summary>
        public HashSet<string> CapturedOutputIds { get; private init; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads only the manifest, which is enough to name a run in a proposal.
        /// </summary>
        public static string RunIdOf(string directory)
            => PlantTestTuningJobFileStore.Read<PlantTestEvidenceManifest>(Path.Combine(directory, "evidence-manifest.json")).RunId;

        public static EvidenceRun Load(string directory)
        {
            var root = Path.GetFullPath(directory);
            var manifestPath = Path.Combine(root, "evidence-manifest.json");
            var manifest = PlantTestTuningJobFileStore.Read<PlantTestEvidenceManifest>(manifestPath);
            // Each of the four files is passed to VerifyArtifact with the manifest before any of
            // them is read.
            foreach (var name in new[] { "samples.csv", "plan.modbustest", "parameter-catalog.json", "active-graph.json" })
                PlantTestTuningTrendService.VerifyArtifact(root, manifest, name);
            var plan = PlantTestTuningJobFileStore.Read<PlantTestPlan>(Path.Combine(root, "plan.modbustest"));
            var graph = PlantTestTuningJobFileStore.Read<VisualIntegrationGraphDocument>(Path.Combine(root, "active-graph.json"));
            var (rows, physical) = ReadSamples(Path.Combine(root, "samples.csv"));
            var vessels = VesselGates(graph);
            // The leaving-water point is always captured, and each vessel gate adds its level and
            // residual outputs.
            var outputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { plan.PointMappings.EvaporatorLeavingTemperature };
            foreach (var vessel in vessels) { outputs.Add(vessel.LevelOutputId); outputs.Add(vessel.BoundaryResidualOutputId); }
            return new EvidenceRun
            {
                Directory = root,
                ManifestSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(manifestPath))).ToLowerInvariant(),
                Summary = PlantTestAnalysisService.ReadRunIdentity(root),
                Plan = plan,
                Catalog = PlantTestTuningJobFileStore.Read<List<PlantTestTuningParameterDescriptor>>(Path.Combine(root, "parameter-catalog.json")),
                Rows = rows,
                PhysicalSamples = physical,
                Vessels = vessels,
                CapturedOutputIds = outputs
            };
        }

        private static (List<SampleRow> Rows, List<PlantTestCandidatePhysicalSample> Physical) ReadSamples(string path)
        {
            // Each line is parsed on its own, so a field containing a line break is not supported.
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            var rows = new List<SampleRow>();
            var physical = new List<PlantTestCandidatePhysicalSample>();
            // An empty file gives no rows, which later fails the candidate for lack of aligned
            // samples.
            if (lines.Length == 0) return (rows, physical);
            // Header names are matched case-insensitively; duplicate names make ToDictionary
            // throw.
            var header = PlantTestTuningTrendService.ParseCsv(lines[0]).Select((name, index) => (name, index))
                .ToDictionary(item => item.name, item => item.index, StringComparer.OrdinalIgnoreCase);
            // Counts every data line, blank ones included, so the windows follow line positions.
            var count = lines.Length - 1;
            for (var i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var fields = PlantTestTuningTrendService.ParseCsv(lines[i]);
                // A missing column or a short row reads as empty text, which Number turns into
                // NaN.
                string Text(string name) => header.TryGetValue(name, out var index) && index < fields.Count ? fields[index] : string.Empty;
                double Number(string name) => double.TryParse(Text(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
                var elapsed = Number("ElapsedSeconds");
                // A row is kept only with a finite elapsed time; other missing numbers are handled
                // later, when the error becomes non-finite.
                if (!double.IsFinite(elapsed)) continue;
                var index = i - 1;
                var sample = new PlantTestCandidatePhysicalSample(index, elapsed, Number("LoadKw"),
                    bool.TryParse(Text("ChillerReady"), out var ready) && ready, Number("EvaporatorFlowKgPerSecond"), Number("EvaporatorEnteringCelsius"));
                physical.Add(sample);
                // Integer division spreads the rows over 10 windows. With 100 data lines, index 37
                // falls in window 3 and index 99 in window 9.
                rows.Add(new SampleRow(index * CalibrationWindowCount / Math.Max(1, count), elapsed, sample.LoadKw, sample.FlowKgPerSecond, sample.EnteringCelsius));
            }
            return (rows, physical);
        }

        /// <summary>
        /// One gate per stateful vessel whose boundary residual is published: the level output is
        /// the sibling signal of the residual (".../boundary-residual" → ".../level").
        /// </summary>
        private static List<PlantTestCandidateVesselGateDefinition> VesselGates(VisualIntegrationGraphDocument graph)
        {
            // Node ids must be unique for this lookup.
            var nodes = graph.Nodes.ToDictionary(item => item.Id, StringComparer.Ordinal);
            // The point ids published by output nodes; a vessel is gated only when its level point
            // is among them.
            var published = graph.Nodes.Where(item => item.Kind == VisualGraphNodeKind.Output && !string.IsNullOrWhiteSpace(item.SystemPointId))
                .Select(item => item.SystemPointId!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var output = new List<PlantTestCandidateVesselGateDefinition>();
            // Vessel blocks are found by block type, ignoring case.
            foreach (var vessel in graph.Nodes.Where(item => string.Equals(item.BlockType, "RefrigerantVesselInventory", StringComparison.OrdinalIgnoreCase)))
            {
                // Takes the first link from the vessel's BoundaryResidual port that ends at an
                // output node, and reads that node's point id.
                var residual = graph.Links.Where(link => link.SourceNodeId == vessel.Id && string.Equals(link.SourcePort, "BoundaryResidual", StringComparison.OrdinalIgnoreCase))
                    .Select(link => nodes.GetValueOrDefault(link.TargetNodeId)).FirstOrDefault(node => node?.Kind == VisualGraphNodeKind.Output)?.SystemPointId;
                const string suffix = "boundary-residual";
                if (string.IsNullOrWhiteSpace(residual) || !residual.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                // "plant/vessel-1/boundary-residual" becomes "plant/vessel-1/level".
                var level = residual[..^suffix.Length] + "level";
                if (!published.Contains(level)) continue;
                // A missing vessel parameter falls back to 0 and 100 for the level limits, and to
                // 100 kg for the liquid mass span.
                output.Add(new PlantTestCandidateVesselGateDefinition(vessel.DisplayName, level, residual,
                    vessel.Parameters.GetValueOrDefault("MinimumLevelPercent", 0), vessel.Parameters.GetValueOrDefault("MaximumLevelPercent", 100),
                    vessel.Parameters.GetValueOrDefault("EffectiveLiquidMassSpanKg", 100)));
            }
            return output;
        }
    }
}
