using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.Models;

/// <summary>
/// Immutable snapshot of one runtime point's observed value and metadata. Snapshot objects
/// are used to publish runtime state to the UI and diagnostics without exposing the store's
/// mutable internal records.
/// </summary>
public sealed record RuntimePointObservation(
    object? Value,
    RuntimePointSource Source,
    string? LastWriter,
    DateTime TimestampUtc);

/// <summary>
/// Mutable runtime observation for a value-based point. The public setter is intentionally
/// absent: callers must go through <see cref="ForceUpdate"/> or <see cref="TryUpdate"/> so
/// every update carries attribution and timestamp metadata.
/// </summary>
public sealed class RuntimePointValue
{
    /// <summary>
    /// Creates an in-memory observation for one runtime point ID.
    /// </summary>
    /// <param name="runtimeId">Stable point runtime ID.</param>
    /// <param name="value">Initial value, or <see langword="null"/> when no provider has observed the point yet.</param>
    /// <param name="source">Provenance for <paramref name="value"/>.</param>
    /// <param name="lastWriter">Human-readable writer owner or route for diagnostics.</param>
    /// <param name="lastUpdatedUtc">Observation timestamp; defaults to <see cref="DateTime.UtcNow"/>.</param>
    public RuntimePointValue(
        string runtimeId,
        object? value = null,
        RuntimePointSource source = RuntimePointSource.DefaultIdleSeed,
        string? lastWriter = null,
        DateTime? lastUpdatedUtc = null)
    {
        // Only the ID is null-checked. Value, writer and timestamp may all be absent, and a
        // missing timestamp falls back to the construction time.
        RuntimeId = runtimeId ?? throw new ArgumentNullException(nameof(runtimeId));
        Value = value;
        Source = source;
        LastWriter = lastWriter;
        LastUpdatedUtc = lastUpdatedUtc ?? DateTime.UtcNow;
    }

    /// <summary>Stable owner-scoped runtime ID for the point.</summary>
    public string RuntimeId { get; }

    /// <summary>Latest value known to the runtime, or <see langword="null"/> when none has been observed.</summary>
    public object? Value { get; private set; }

    /// <summary>Priority/provenance class for the latest observation.</summary>
    public RuntimePointSource Source { get; private set; }

    /// <summary>Diagnostic owner/writer identity for the latest observation.</summary>
    public string? LastWriter { get; private set; }

    /// <summary>UTC timestamp associated with the latest observation.</summary>
    public DateTime LastUpdatedUtc { get; private set; }

    /// <summary>True when the store currently has a concrete value for the point.</summary>
    public bool HasValue => Value is not null;

    /// <summary>
    /// Applies an update only when no existing observation has equal or higher priority. This uses the
    /// priority ordering from <see cref="RuntimePointSourceExtensions"/>.
    /// </summary>
    public bool TryUpdate(object? value, RuntimePointSource source, string? lastWriter = null)
    {
        // An observation without a value never blocks an update, so any source, even a
        // lower-priority one, can fill a point that still holds null. Once a value exists, an
        // equal-priority source is rejected as well, because HasPriorityOver must hold strictly.
        if (HasValue && !source.HasPriorityOver(Source))
            return false;

        // Routing through ForceUpdate keeps the timestamp stamped at apply time and never taken
        // from the caller. A rejected update therefore leaves value, source, writer and time all
        // unchanged.
        ForceUpdate(value, source, lastWriter);
        return true;
    }

    /// <summary>
    /// Replaces the observation regardless of priority.
    /// </summary>
    public void ForceUpdate(object? value, RuntimePointSource source, string? lastWriter = null)
    {
        Value = value;
        Source = source;
        LastWriter = lastWriter;
        // Forced and accepted updates both take the current UTC clock, so LastUpdatedUtc reflects
        // when the store changed, not when the sample was taken at its source.
        LastUpdatedUtc = DateTime.UtcNow;
    }
}

/// <summary>
/// Mutable observation for a raw 16-bit Holding Register word.
/// </summary>
public sealed class RuntimeRegisterValue
{
    /// <summary>Creates a typed observation for one raw Holding word by stable register offset.</summary>
    public RuntimeRegisterValue(
        int registerOffset,
        ushort rawValue = 0,
        RuntimePointSource source = RuntimePointSource.DefaultIdleSeed,
        string? lastWriter = null,
        DateTime? lastUpdatedUtc = null)
    {
        // The offset is stored as given, with no range check against the 16-bit register map, so
        // callers must supply a valid zero-based offset.
        RegisterOffset = registerOffset;
        RawValue = rawValue;
        Source = source;
        LastWriter = lastWriter;
        LastUpdatedUtc = lastUpdatedUtc ?? DateTime.UtcNow;
    }

    /// <summary>Stable zero-based Holding offset.</summary>
    public int RegisterOffset { get; }

    /// <summary>Latest observed unsigned 16-bit raw register value.</summary>
    public ushort RawValue { get; private set; }

    /// <summary>Priority class for the latest observation.</summary>
    public RuntimePointSource Source { get; private set; }

    /// <summary>Diagnostic writer identity for the latest observation.</summary>
    public string? LastWriter { get; private set; }

    /// <summary>UTC timestamp associated with the latest observation.</summary>
    public DateTime LastUpdatedUtc { get; private set; }

    /// <summary>
    /// Applies a raw-register update only when the supplied source has priority over the
    /// existing observation.
    /// </summary>
    public bool TryUpdate(ushort rawValue, RuntimePointSource source, string? lastWriter = null)
    {
        // Unlike the value-based point, a register has no empty state, because a raw value of zero
        // is real data. A register seeded as DefaultIdleSeed therefore only accepts sources that
        // rank above that seed.
        if (!source.HasPriorityOver(Source))
            return false;

        ForceUpdate(rawValue, source, lastWriter);
        return true;
    }

    /// <summary>Replaces the raw-register value independent of priority.</summary>
    public void ForceUpdate(ushort rawValue, RuntimePointSource source, string? lastWriter = null)
    {
        RawValue = rawValue;
        Source = source;
        LastWriter = lastWriter;
        LastUpdatedUtc = DateTime.UtcNow;
    }
}
