/*
 * Screens candidate parameter changes for an assembled plant by replaying recorded evidence
 * offline, then confirms the best one against a second, independent run before it can be exported.
 * ValidateRunSet guards both Study and ExportDraft: the two runs must differ in run, activation
 * and folder, and must share configuration hash and command mode. Each run must also be completed
 * and fault-free, and, with external commands, show accepted reads and writes. Study checks both
 * baselines, screens trials on calibration only, picks one winner and replays just that winner on
 * validation. ExportDraft reloads the evidence, repeats the checks and writes the plant draft plus
 * a study sidecar through temporary files.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Offline, bounded screening and independent replay for complete-plant outputs.
/// </summary>
public sealed class AssemblyOptimizationService
{
    /// <summary>
    /// Shape of each line in the request log; only its Request is read.
    /// </summary>
    private sealed record NativeLine(AssemblyNativeRequest Request);
    /// <summary>
    /// All parameter lookup, replay, loading and candidate-plant building goes through this one
    /// instance.
    /// </summary>
    private readonly AssemblyReplayService _replay = new();

    public static void ValidateRunSet( AssemblyReplayService.Evidence calibration,
                                       AssemblyReplayService.Evidence validation)
    {
        // Any single match rejects the pair, because a copied folder keeps its RunId and the
        // folder comparison ignores case.
        if (calibration.Capture.RunId == validation.Capture.RunId ||
            calibration.Capture.ActivationId == validation.Capture.ActivationId ||
            calibration.Directory.Equals(validation.Directory, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Validation must come from a different run and a fresh plant activation. " +
                                           "A copied folder or another window of this run is not independent evidence.");
        }

        // Differing configuration hash or ExternalCommands flag means the runs did not exercise
        // the same plant under the same command mode.
        if (calibration.Capture.ConfigurationHash != validation.Capture.ConfigurationHash ||
            calibration.Capture.ExternalCommands != validation.Capture.ExternalCommands)
        {
            throw new InvalidDataException("Calibration and validation must use the same prepared plant and command mode.");
        }

        foreach (var item in new[] { calibration, validation })
        {
            // The manifest is read from disk on every call, so ExportDraft sees the current file
            // rather than the state at study time.
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(item.Directory, "evidence-manifest.json")));
            if (manifest.RootElement.GetProperty("CompletionState").GetString() != "Completed" ||
                item.Result.Outcome == PlantTestOutcome.Incomplete)
            {
                throw new InvalidDataException("Use completed runs for a candidate study.");
            }
            // A null AssemblyTest makes the lifted comparison false, so only InjectionDrafts
            // decide in that case.
            if ( item.Plan.AssemblyTest?.Faults.Count > 0 || item.Plan.InjectionDrafts.Count > 0)
            {
                throw new InvalidDataException("Scheduled-fault runs can be replayed and reviewed, but cannot be used to optimize the normal operating model.");
            }
            if (item.Capture.ExternalCommands)
            {
                // Rejected requests are dropped before the coverage check, so they never count as
                // evidence.
                var requests = File.ReadLines(Path.Combine(item.Directory, "assembly-modbus-requests.jsonl"))
                                  .Select(line => JsonSerializer.Deserialize<NativeLine>(line, AssemblyReplayService.Json)!.Request)
                                  .Where(r => !r.Rejected).ToArray();
                foreach (var module in item.Plant.Machines)
                {
                    var package = PlantCompositionService.ReadMachine(module.ProjectJson);
                    // Only connections referenced by at least one device must show traffic; unused
                    // connections are skipped.
                    foreach (var channel in package.Connections.Where(c => package.Devices.Any(d => d.ConnectionId == c.StableId)))
                    {
                        // Uses Modbus function codes from the PDU prefix: each module/channel pair
                        // needs at least one accepted 03 read and at least one 06 or 10 write.
                        if (!requests.Any(r => r.ModuleId == module.InstanceId && r.ChannelId == channel.StableId && r.RequestPduHex.StartsWith("03", StringComparison.Ordinal)) ||
                            !requests.Any(r => r.ModuleId == module.InstanceId && r.ChannelId == channel.StableId &&
                                               (r.RequestPduHex.StartsWith("06", StringComparison.Ordinal) || r.RequestPduHex.StartsWith("10", StringComparison.Ordinal))))
                        {
                            throw new InvalidDataException($"{module.Name} / {channel.DisplayName}: independent evidence needs accepted reads and writes during the test.");
                        }
                    }
                }
            }
        }
    }

    public AssemblyTuningStudy Study( AssemblyReplayService.Evidence calibration,
                                      AssemblyReplayService.Evidence validation,
                                      IReadOnlyList<string> selectedParameters,
                                      CancellationToken cancellation = default,
                                      IProgress<string>? progress = null,
                                      IReadOnlyDictionary<string, double>? explicitCandidate = null)
    {
        ValidateRunSet(calibration, validation);
        // Keys are parameter Ids; duplicate Ids from the replay service would make ToDictionary
        // throw.
        var catalog = _replay.Parameters(calibration).ToDictionary(p => p.Id);
        // Requires 1 to 6 distinct Ids, each present in the catalog and tunable.
        if (selectedParameters.Count < 1 || selectedParameters.Count > 6 ||
            selectedParameters.Distinct().Count() != selectedParameters.Count ||
            selectedParameters.Any(id => !catalog.TryGetValue(id, out var p) || !p.Parameter.IsTunable))
        {
            throw new InvalidDataException("Select between one and six eligible module parameters.");
        }

        progress?.Report("Verifying calibration and independent validation baselines…");
        // Both replays use recorded settings with no overrides and form the reference for every
        // comparison below.
        var baseline = _replay.Replay(calibration, cancellation: cancellation);
        var independent = _replay.Replay(validation, cancellation: cancellation);
        // When both fail, the calibration status is reported.
        if (!baseline.Verified || !independent.Verified) throw new InvalidDataException(baseline.Verified ? independent.Status : baseline.Status);
        if (!baseline.PhysicalChecksPassed || !independent.PhysicalChecksPassed)
        {
            throw new InvalidDataException("Baseline contains unavailable water/flow, " +
                                           "compressor faults or a failed energy balance. " +
                                           "Correct the model or inputs and record a new run.");
        }
        var study = new AssemblyTuningStudy
        {
            CalibrationRunId = calibration.Capture.RunId,
            ValidationRunId = validation.Capture.RunId,
            ValidationEvidenceDirectory = validation.Directory,
            ConfigurationHash = calibration.Capture.ConfigurationHash 
        };
        // The baseline always sits at index 0, which the winner search skips.
        study.Candidates.Add(new AssemblyTuningCandidate
        { Name = "Recorded baseline", Calibration = baseline, Validation = independent, Verdict = "Reference · no changes" });

        var trials = new List<(string Name, Dictionary<string, double> Values)>();
        if (explicitCandidate is not null)
        {
            // Equal counts plus no extra keys, with selectedParameters already distinct, means
            // exactly the selected set; values are copied into a new dictionary.
            if (explicitCandidate.Count != selectedParameters.Count || explicitCandidate.Keys.Except(selectedParameters).Any())
                throw new InvalidDataException("Candidate selection changed. Review its values again.");
            trials.Add(("Reviewed candidate", explicitCandidate.ToDictionary(p => p.Key, p => p.Value)));
        }
        else
            foreach (var id in selectedParameters)
            {
                // Each trial changes one parameter by one step, clamped to its range; values equal
                // to current are dropped. Example: current 4, step 2, min 4, max 10 gives 2→4
                // (dropped) and 6.
                var p = catalog[id].Parameter;
                foreach (var value in new[] { Math.Max(p.MinimumValue, p.CurrentValue - p.SuggestedStep),
                                            Math.Min(p.MaximumValue, p.CurrentValue + p.SuggestedStep) }
                                            .Distinct().Where(v => Math.Abs(v - p.CurrentValue) > 1e-12))
                    trials.Add(($"{catalog[id].Display} = {value:0.###} {p.UnitId}", new() { [id] = value }));
            }

        // Trials are replayed on calibration only; their Validation stays unset.
        foreach (var (name, values) in trials)
        {
            cancellation.ThrowIfCancellationRequested();
            // Candidates.Count starts at 1 because of the baseline, so the first trial reports "1
            // of N".
            progress?.Report($"Calibration trial {study.Candidates.Count} of {trials.Count} · {name}");
            var calibrationResult = _replay.Replay(calibration, values, cancellation);
            study.Candidates.Add(new AssemblyTuningCandidate
            {
                Name = name, Values = values, Calibration = calibrationResult, Verdict = "Calibration screen only"
            });
        }
        // A winner must beat baseline mean error by more than 1e-8 and pass every guardrail. The
        // lowest mean error wins, and ties keep trial order.
        var winner = study.Candidates.Skip(1).Where(c => c.Calibration.Verified && c.Calibration.PhysicalChecksPassed &&
                                                               c.Calibration.MeanErrorKelvin < baseline.MeanErrorKelvin - 0.00000001 &&
                                                               NonRegressing(c.Calibration, baseline))
                                     .OrderBy(c => c.Calibration.MeanErrorKelvin).FirstOrDefault();
        if (winner is null)
        {
            // Returned with calibration results only; no validation replay runs.
            study.Status = "No candidate improved calibration without a guardrail regression. Keep the recorded settings.";
            return study;
        }
        progress?.Report("Testing the calibration winner on the independent run…");
        // Only the winner is replayed on validation, and it is judged against the independent
        // baseline, not the calibration one.
        winner.Validation = _replay.Replay(validation, winner.Values, cancellation);
        winner.Eligible = winner.Validation.Verified && winner.Validation.PhysicalChecksPassed && NonRegressing(winner.Validation, independent);
        winner.Verdict = winner.Eligible ? "Validated model candidate · external-controller retest required" :
                         "Rejected by independent validation";
        study.Status = winner.Eligible ? "One model candidate passed independent replay. Export a plant draft, review its changes and run the controller test again." :
                       "Calibration winner failed independent validation. No candidate is recommended.";
        return study;
    }

    /// <summary>
    /// Each metric may exceed baseline by 2% plus 1e-8; starts may not rise at all. Example:
    /// baseline mean 0.50 K allows up to 0.51 K, while a zero OutsideBandSeconds baseline allows
    /// only 1e-8.
    /// </summary>
    private static bool NonRegressing(AssemblyReplayResult value, AssemblyReplayResult baseline) =>
        value.MeanErrorKelvin <= baseline.MeanErrorKelvin * 1.02 + 0.00000001 &&
        value.PeakErrorKelvin <= baseline.PeakErrorKelvin * 1.02 + 0.00000001 &&
        value.OutsideBandSeconds <= baseline.OutsideBandSeconds * 1.02 + 0.00000001 &&
        value.EnergyKwh <= baseline.EnergyKwh * 1.02 + 0.00000001 &&
        value.CompressorStarts <= baseline.CompressorStarts;

    public void ExportDraft(AssemblyReplayService.Evidence source, AssemblyTuningStudy study,
                            AssemblyTuningCandidate candidate, string path)
    {
        // Export requires the eligible candidate from this study, and the source must match the
        // study's hash and calibration run.
        if (!candidate.Eligible || !study.Candidates.Contains(candidate) || study.ConfigurationHash != source.Capture.ConfigurationHash ||
            study.CalibrationRunId != source.Capture.RunId) throw new InvalidDataException("Only the independently validated candidate from this plant can be exported.");
        if (!PlantCompositionService.HasPlantExtension(path))
            throw new InvalidDataException("Save the candidate as a .modbusplant draft.");
        // Neither the plant nor its sidecar may already exist, so nothing is overwritten.
        if (File.Exists(path) || File.Exists(path + ".study.json"))
            throw new InvalidDataException("Choose a new filename for the candidate; an existing plant or study will not be replaced.");
        // Evidence is reloaded and rechecked so changes made on disk after the study are detected.
        var current = _replay.Load(source.Directory);
        if (current.Capture.ConfigurationHash != study.ConfigurationHash) throw new InvalidDataException("Source evidence changed.");
        var validation = _replay.Load(study.ValidationEvidenceDirectory);
        ValidateRunSet(current, validation);
        if (validation.Capture.RunId != study.ValidationRunId) throw new InvalidDataException("Independent validation evidence changed.");
        var project = _replay.CandidatePlant(current, candidate.Values);
        project.Name += " · candidate";
        // The temporary file sits in the target's directory with a random name, so the later
        // File.Move stays within one directory.
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, ".candidate-" + Guid.NewGuid().ToString("N") + ".modbusplant");
        var temporaryStudy = temporary + ".study.json";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(project, AssemblyReplayService.Json));
            var opened = new PlantCompositionService();
            // The draft is opened with a fresh service before anything is moved to the requested
            // name.
            opened.Open(temporary);
            File.WriteAllText(temporaryStudy, JsonSerializer.Serialize(study, AssemblyReplayService.Json));
            // overwrite false makes the move throw if the target appeared meanwhile.
            File.Move(temporary, path, false);
            // If the sidecar cannot be placed, the already moved plant is deleted so no draft
            // exists without its study; the error is rethrown.
            try { File.Move(temporaryStudy, path + ".study.json", false); }
            catch { File.Delete(path); throw; }
        }
        finally
        {
            // Cleans up leftovers on failure; after successful moves neither temporary file
            // exists.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (File.Exists(temporaryStudy)) File.Delete(temporaryStudy);
        }
    }
}
