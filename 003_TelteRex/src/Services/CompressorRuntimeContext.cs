using System.Collections.ObjectModel;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Session-local snapshot of the point-catalog facts the simulator currently knows.
/// The context is keyed by neutral runtime ids and can be projected onto protocol
/// offsets or chart variables at the edge of the system.
/// </summary>
public sealed class CompressorRuntimeContext
{
    private readonly Dictionary<string, RuntimePointValue> _runtimePointValues = new(StringComparer.Ordinal);

    public CompressorPointCatalog ActiveCatalog { get; private set; } = CompressorPointCatalog.Empty;

    public RuntimePointValue this[string runtimeId]
    {
        get => _runtimePointValues[runtimeId];
        set => _runtimePointValues[runtimeId] = value;
    }

    public void ActivateCatalog(CompressorPointCatalog? catalog)
    {
        ActiveCatalog = catalog ?? CompressorPointCatalog.Empty;
        // Points that are not in the new catalog are dropped; every catalog point is reseeded with
        // no value, so earlier values never carry over.
        _runtimePointValues.Clear();

        foreach (var definition in ActiveCatalog.GetAllDefinitions())
        {
            _runtimePointValues[definition.RuntimeId] = new RuntimePointValue(
                definition.RuntimeId,
                value: null,
                source: RuntimePointSource.DefaultIdleSeed);
        }
    }

    /// <summary>
    /// Removes every runtime point value and resets the active catalog to
    /// <see cref="CompressorPointCatalog.Empty"/>. Use before rebuilding the
    /// context from a fresh profile snapshot.
    /// </summary>
    public void Clear()
    {
        _runtimePointValues.Clear();
        ActiveCatalog = CompressorPointCatalog.Empty;
    }

    public bool TryGetValue(string runtimeId, out RuntimePointValue value)
    {
        // When the method returns false, value is null despite its non-nullable type.
        return _runtimePointValues.TryGetValue(runtimeId, out value!);
    }

    public void UpdatePoint(
        string runtimeId,
        object? value,
        RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput,
        string? lastWriter = null)
    {
        var resolvedLastWriter = lastWriter ?? nameof(CompressorRuntimeContext);

        // An existing entry is mutated rather than replaced, so references handed out earlier by
        // the indexer or TryGetValue observe the update.
        if (_runtimePointValues.TryGetValue(runtimeId, out var runtimePointValue))
        {
            runtimePointValue.ForceUpdate(value, source, resolvedLastWriter);
            return;
        }

        // Ids outside the active catalog are accepted and stored; they show up in snapshots but
        // never get a chart alias.
        _runtimePointValues[runtimeId] = new RuntimePointValue(
            runtimeId,
            value,
            source,
            resolvedLastWriter);
    }

    public Dictionary<string, object> CreateSnapshot(bool includeChartAliases)
    {
        var snapshot = new Dictionary<string, object>(StringComparer.Ordinal);

        foreach (var pair in _runtimePointValues)
        {
            // Seeded points with no value yet are left out, so an unwritten catalog point is
            // absent rather than null.
            if (!pair.Value.HasValue)
            {
                continue;
            }

            snapshot[pair.Key] = pair.Value.Value!;

            // Compatibility readers still want chart-era names in the latest-value snapshot,
            // but those aliases are an outward projection rather than the canonical runtime key.
            if (includeChartAliases &&
                ActiveCatalog.TryGetDefinition(pair.Key, out var definition) &&
                !string.IsNullOrWhiteSpace(definition.ChartVariableName))
            {
                // An alias equal to another runtime id, or to a key visited later, overwrites that
                // entry, so the result depends on dictionary iteration order.
                snapshot[definition.ChartVariableName!] = pair.Value.Value!;
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Exports runtime point values with source/writer metadata for diagnostic and
    /// conformance checks. Unlike <see cref="CreateSnapshot"/>, this does not emit
    /// chart aliases.
    /// </summary>
    public IReadOnlyDictionary<string, RuntimePointObservation> CreateObservationSnapshot()
    {
        var snapshot = new Dictionary<string, RuntimePointObservation>(StringComparer.Ordinal);

        foreach (var pair in _runtimePointValues)
        {
            if (!pair.Value.HasValue)
            {
                continue;
            }

            snapshot[pair.Key] = new RuntimePointObservation(
                pair.Value.Value!,
                pair.Value.Source,
                pair.Value.LastWriter ?? nameof(CompressorRuntimeContext),
                pair.Value.LastUpdatedUtc);
        }

        // Wrapped read-only so callers cannot alter the exported observations.
        return new ReadOnlyDictionary<string, RuntimePointObservation>(snapshot);
    }
}
