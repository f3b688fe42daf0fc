/*
 * Picks the keyed plant signals that count as test evidence and reads their current values. Build
 * filters the signal ids derived from a topology through IsEvidenceSignal, and Capture copies the
 * matching entries of a registry snapshot into value records, both ordered ordinally by id.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Lists and captures the stable keyed system signals used as plant test evidence.
/// </summary>
public static class PlantTestKeyedSignalCatalog
{
    public static IReadOnlyList<SystemSignalId> Build(ProjectPlantTopologyDefinition topology)
    {
        ArgumentNullException.ThrowIfNull(topology);

        // Distinct drops repeated ids before the ordinal sort, so the list has no duplicates and
        // its order does not depend on culture.
        return Array.AsReadOnly(PlantSystemSignalCatalogService
            .BuildSignals(topology)
            .Where(item => IsEvidenceSignal(item.Id.Value))
            .Select(item => item.Id)
            .Distinct()
            .OrderBy(item => item.Value, StringComparer.Ordinal)
            .ToArray());
    }

    public static IReadOnlyList<PlantTestKeyedSignalValue> Capture(
        IEnumerable<SystemSignalId> signalIds,
        SystemSignalRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(signalIds);
        ArgumentNullException.ThrowIfNull(registry);

        // Requested ids missing from the snapshot are left out without error, and duplicate ids in
        // the input collapse into one entry in the set.
        var requested = signalIds.ToHashSet();
        return Array.AsReadOnly(registry.CreateSnapshot().Signals
            .Where(item => requested.Contains(item.Definition.Id))
            .OrderBy(item => item.Definition.Id.Value, StringComparer.Ordinal)
            .Select(item => new PlantTestKeyedSignalValue(
                item.Definition.Id.Value,
                item.Definition.DisplayName,
                item.Definition.LogicalRole ?? string.Empty,
                item.Definition.EngineeringUnit.Id,
                item.State.Value,
                item.State.Quality,
                item.State.LastWriter,
                item.State.TimestampUtc))
            .ToArray());
    }

    /// <summary>
    /// An id qualifies if it is the module enable signal, starts with one of the listed prefixes,
    /// or equals one of three exact plant ids, all compared case-sensitively.
    /// </summary>
    internal static bool IsEvidenceSignal(string id) =>
        id == ModuleEnableTcpEndpoint.Signal.Value ||
        id.StartsWith("system/water-systems/", StringComparison.Ordinal) ||
        id.StartsWith("system/cooling-towers/", StringComparison.Ordinal) ||
        id.StartsWith("system/compressors/", StringComparison.Ordinal) ||
        id.StartsWith("system/circuits/", StringComparison.Ordinal) ||
        id.StartsWith("system/plant/heat-rejection", StringComparison.Ordinal) ||
        id is "system/plant/power-interruption" or
            "system/plant/grid-input" or
            "system/plant/backup-input";
}
