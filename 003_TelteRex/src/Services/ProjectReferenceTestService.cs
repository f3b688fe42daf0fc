/*
 * Creates and checks reference tests against the project they were recorded on. PreparationHash
 * fingerprints a copy of a package after clearing its references, revision counters and compressor
 * save times and after applying its plant test again. IntegrityHash hashes a reference with its
 * own integrity field blanked. Validate returns an error message or null, State compares a
 * completed reference with the current package, and BehaviorDataHash hashes state tables without
 * their metadata.
 */
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Creates and validates explicit reference tests over prepared portable snapshots.
/// </summary>
public static class ProjectReferenceTestService
{
    /// <summary>Hashes the prepared project while omitting its references.</summary>
    public static string PreparationHash(SystemIntegrationProjectPackage package)
    {
        // These fields are reset on the copy, so storing a reference or changing only a revision
        // or save time leaves the preparation hash unchanged.
        var copy = ProjectSystemDesignService.Copy(package);
        copy.ReferenceTest = null;
        copy.ComparisonReference = null;
        copy.Integration.Graph.Revision = 0;
        foreach (var compressor in copy.EquipmentEnvironment?.Compressors ?? [])
            compressor.SavedUtc = default;
        // When the copy holds a plant test, it is applied to the topology and captured back before
        // hashing. DesignRevision is zeroed afterwards, so whatever value capture leaves there
        // does not enter the hash.
        var test = ProjectSystemDesignService.RestoreTest(copy);
        if (test is not null)
        {
            PlantTestSystemDesign.Apply(test, copy.PlantTopology, false);
            ProjectSystemDesignService.CaptureTest(copy, test, false);
            copy.PlantTest.DesignRevision = 0;
        }
        return ProjectPreparedSnapshotService.Fingerprint(copy);
    }

    /// <summary>Computes the canonical hash of a reference test's semantic content.</summary>
    public static string IntegrityHash(ProjectReferenceTest reference)
    {
        var copy = ProjectSystemDesignService.Copy(reference);
        // The field holds this hash itself, so it is blanked first; otherwise a stored value could
        // never match a recomputed one.
        copy.IntegritySha256 = string.Empty;
        return ProjectSystemDesignService.Hash(copy);
    }

    /// <summary>Returns null when the snapshot is internally consistent.</summary>
    public static string? Validate(ProjectReferenceTest reference)
    {
        try
        {
            // Only the exact string "1.0" is accepted.
            if (reference.SchemaVersion != "1.0")
                return "Unsupported or recursive reference-test snapshot.";
            if (reference.TestedProject is { } tested)
            {
                // A tested project that carries its own reference is rejected, so references
                // cannot nest.
                if (tested.ReferenceTest is not null || tested.ComparisonReference is not null)
                    return "Unsupported or recursive reference-test snapshot.";
                // The snapshot must exist, its ContentSha256 must equal a fresh fingerprint, and
                // PreparationSha256 must equal PreparationHash. A missing tested project fails
                // with the same message.
                if (tested.PreparedSnapshot is not { } snapshot
                    || snapshot.ContentSha256 != ProjectPreparedSnapshotService.Fingerprint(tested)
                    || reference.PreparationSha256 != PreparationHash(tested))
                        return "The reference test or its tested preparation does not match its fingerprint.";
            }
            else
                return "The reference test or its tested preparation does not match its fingerprint.";
            // IntegrityHash blanks only IntegritySha256, so any change to other fields, including
            // InitialStateSha256, fails here.
            if (reference.InitialStateSha256 != ProjectSystemDesignService.Hash(reference.InitialState)
                || reference.IntegritySha256 != IntegrityHash(reference))
                return "The reference test or its tested preparation does not match its fingerprint.";
            // Each metric needs a Count from 1 to SampleCount and finite values with Minimum ≤
            // Mean ≤ Maximum. For example, with SampleCount 10, a Count of 12 fails, and Minimum
            // 1, Maximum 3 with Mean 4 fails.
            if (string.IsNullOrWhiteSpace(reference.RunId) || string.IsNullOrWhiteSpace(reference.PlanHash)
                || string.IsNullOrWhiteSpace(reference.ActiveGraphSignature) || reference.InitialState is null
                || reference.Criteria is null
                || !Enum.IsDefined(reference.Outcome)
                || reference.SampleCount < 1 || !(reference.DurationSeconds is >= 0 && double.IsFinite(reference.DurationSeconds))
                || reference.Metrics is null || reference.Metrics.Count == 0
                || reference.Metrics.Values.Any(m => m is null || m.Count < 1 || m.Count > reference.SampleCount
                    || (!double.IsFinite(m.Mean) || !double.IsFinite(m.Minimum)
                        || !double.IsFinite(m.Maximum) || m.Minimum > m.Maximum
                        || m.Mean < m.Minimum || m.Mean > m.Maximum)))
                return "The reference test contains invalid measurements.";
            return null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or NullReferenceException)
        {
            // Only the listed exception types become this message. Any other exception propagates
            // to the caller.
            return "The reference test contains an incomplete preparation or invalid data.";
        }
    }

    /// <summary>Classifies an included reference for an opened prepared project.</summary>
    public static string State(SystemIntegrationProjectPackage package, ProjectReferenceTest? reference)
    {
        if (reference is null) return "None";
        // An incomplete reference, or one whose PreparationUnchanged is false, is reported without
        // comparing hashes.
        if (!reference.Completed || !reference.PreparationUnchanged) return "Unverified";
        return PreparationHash(package) == reference.PreparationSha256 ? "Matches" : "Changed";
    }

    /// <summary>Computes the behavior-data hash of a state table set, ignoring table metadata.</summary>
    public static string BehaviorDataHash(StateSimulationTableSet tables)
    {
        // Each table's metadata is replaced with a new empty value, so metadata edits do not
        // change the hash.
        var copy = ProjectSystemDesignService.Copy(tables);
        foreach (var table in copy.Tables.Values)
            table.Metadata = new();
        // Overrides are hashed only when non-empty, so a null or empty override set gives the same
        // hash as tables without overrides.
        return copy.StartupRegisterOverrides is { Count: > 0 }
            ? ProjectSystemDesignService.Hash(new { copy.Tables, copy.Configuration, copy.StartupRegisterOverrides })
            : ProjectSystemDesignService.Hash(new { copy.Tables, copy.Configuration });
    }
}
