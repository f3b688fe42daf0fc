/*
 * Decides whether a recorded evidence run may serve as a calibration source for tuning or as
 * independent validation of it. Each check returns a compatibility record holding a flag and a
 * readable reason, and the first failing check decides the reason. Validation first reruns the
 * calibration checks on the calibration run. It then requires the candidate to come from a
 * different folder, with a different run ID and the same compiled graph signature.
 */
using System;
using System.IO;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Local independence gate. It defines what a candidate run may prove before any tuning decision is made.
/// </summary>
internal sealed record PlantTestTuningRunCompatibility(bool Compatible, string Reason);

internal static class PlantTestTuningRunSetPolicy
{
    internal static PlantTestTuningRunCompatibility EvaluateCalibration(PlantTestEvidenceRunSummary candidate)
    {
        // Fault-injection evidence is checked first, so such a run gets this reason even when
        // later checks would also reject it.
        if (candidate.InjectionEvents.Count > 0) return new(false, "Intentional fault/recovery evidence is diagnostic; select a normal-operation run for tuning.");
        if (candidate.Compatibility != PlantTestEvidenceCompatibility.ReplayCompatible) return new(false, "Observation-only evidence cannot be a calibration source.");
        if (string.IsNullOrWhiteSpace(candidate.IntegrationPlanSignature)) return new(false, "Compiled graph signature is missing.");
        var modbus = EvaluateExternalControllerAcceptance(candidate);
        // On success the controller-acceptance reason is replaced with a calibration message; on
        // rejection the controller reason is passed through unchanged.
        return modbus with { Reason = modbus.Compatible ? "Replay-compatible calibration source." : modbus.Reason };
    }

    internal static PlantTestTuningRunCompatibility EvaluateValidation(
        PlantTestEvidenceRunSummary calibration,
        PlantTestEvidenceRunSummary candidate)
    {
        // The candidate's injection events are checked before the calibration run is judged, so
        // this reason takes precedence.
        if (candidate.InjectionEvents.Count > 0) return new(false, "Intentional fault/recovery evidence cannot validate a normal-operation tuning candidate.");
        var calibrationCompatibility = EvaluateCalibration(calibration);
        if (!calibrationCompatibility.Compatible) return new(false, "Calibration is invalid: " + calibrationCompatibility.Reason);
        if (candidate.Compatibility != PlantTestEvidenceCompatibility.ReplayCompatible)
            return new(false, "Observation-only evidence cannot validate a replayed candidate.");
        var modbus = EvaluateExternalControllerAcceptance(candidate);
        if (!modbus.Compatible) return modbus;
        // Both paths are normalized before a case-insensitive comparison, so "./runs/a" and
        // "runs/a" count as the same folder; two blank paths both map to empty and are also
        // treated as the same folder.
        if (string.Equals(PathKey(calibration.EvidenceDirectory), PathKey(candidate.EvidenceDirectory), StringComparison.OrdinalIgnoreCase))
            return new(false, "The calibration evidence folder cannot validate itself.");
        // This check is skipped when the calibration run ID is blank.
        if (!string.IsNullOrWhiteSpace(calibration.RunId) && string.Equals(calibration.RunId, candidate.RunId, StringComparison.Ordinal))
            return new(false, "The captured run ID matches calibration; a copied folder is not independent evidence.");
        if (string.IsNullOrWhiteSpace(candidate.IntegrationPlanSignature)) return new(false, "Compiled graph signature is missing.");
        // A non-blank calibration signature is already guaranteed by EvaluateCalibration, so this
        // is an exact ordinal match of two present signatures.
        if (!string.Equals(calibration.IntegrationPlanSignature, candidate.IntegrationPlanSignature, StringComparison.Ordinal))
            return new(false, "Compiled graph signature differs from calibration.");
        return new(true, "Independent run ID and compiled graph signature are compatible.");
    }

    private static PlantTestTuningRunCompatibility EvaluateExternalControllerAcceptance(PlantTestEvidenceRunSummary candidate)
    {
        PlantTestModbusAcceptanceState state = candidate.ExternalControllerAcceptance.State;
        // NotAvailable is accepted so runs without controller evidence still rely on the other
        // gates; every state other than NotAvailable or Pass rejects.
        if (state == PlantTestModbusAcceptanceState.NotAvailable)
            return new(true, "External controller communication was not evaluated; existing evidence gates apply.");
        if (state == PlantTestModbusAcceptanceState.Pass)
            return new(true, "External controller communication evidence passed.");
        return new(false, $"External controller communication acceptance is {state}; keep this run for diagnosis, not tuning.");
    }

    private static string PathKey(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // If GetFullPath throws for the path, the trimmed raw text is used as the comparison key
        // instead.
        try { return Path.GetFullPath(path); } catch { return path.Trim(); }
    }
}
