using TelteRex.Models;

namespace TelteRex.Services;

public sealed record CompressorProtocolPropertyUpdate(string PropertyName, object Value);

/// <summary>
/// Snapshot of protocol-driven compressor runtime updates after standard-mode and
/// unit-model request processing. Callers decide when to apply these updates.
/// </summary>
public sealed class CompressorProtocolReadResult
{
    public List<CompressorProtocolPropertyUpdate> PropertyUpdates { get; } = [];

    /// <summary>
    /// When non-null, the Unit 1 stepper-1 target should be set to this value.
    /// A null result means no target update was needed.
    /// </summary>
    public double? TtStepper1Target { get; set; }

    /// <summary>
    /// When non-null, the Unit 1 stepper-2 target should be set to this value.
    /// A null result means no target update was needed.
    /// </summary>
    public double? TtStepper2Target { get; set; }

    public bool NotifyStepper1TargetChanged { get; set; }
    public bool NotifyStepper2TargetChanged { get; set; }

    /// <summary>
    /// When true, vt motion staging has been armed and actuator dynamics should
    /// be started on the next timer tick.
    /// </summary>
    public bool BeginVtStagingMotion { get; set; }

    public bool HasPropertyUpdate(string propertyName)
    {
        // Compares names with ordinal, case-sensitive string equality.
        return PropertyUpdates.Exists(update => update.PropertyName == propertyName);
    }

    /// <summary>
    /// Adds or replaces a queued property update so later reads in the same cycle
    /// can observe the value already decided by earlier reads.
    /// </summary>
    public void AddPropertyUpdate(string propertyName, object value)
    {
        // Replacing in place keeps each property's original queue position, so updates apply in
        // first-seen order with last-written values.
        var existingIndex = PropertyUpdates.FindIndex(update => update.PropertyName == propertyName);
        if (existingIndex >= 0)
        {
            PropertyUpdates[existingIndex] = new CompressorProtocolPropertyUpdate(propertyName, value);
            return;
        }

        PropertyUpdates.Add(new CompressorProtocolPropertyUpdate(propertyName, value));
    }
}

/// <summary>
/// Stores raw Modbus register words for the simulator's practical compressor registers.
/// <para>
/// <see cref="SetValue"/> with structured tracking enabled creates a
/// structure-aware <see cref="RuntimeRegisterValue"/> so compressor semantics can distinguish
/// descriptor-backed ingress from ordinary status metadata such as heartbeat.
/// </para>
/// </summary>
public sealed class CompressorRegisterRuntime
{
    private readonly Dictionary<int, ushort> _registerValues = [];
    private readonly Dictionary<int, RuntimeRegisterValue> _structuredRegisters = [];
    private readonly HashSet<int> _dirtyOffsets = [];

    public ushort this[int registerOffset]
    {
        get => _registerValues[registerOffset];
        set => _registerValues[registerOffset] = value;
    }

    public void SetValue(
        int registerOffset,
        ushort rawValue,
        bool useStructuredTracking,
        RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput,
        string? lastWriter = null)
    {
        if (useStructuredTracking)
        {
            SetStructuredValue(registerOffset, rawValue, source, lastWriter);
            return;
        }

        _registerValues[registerOffset] = rawValue;
    }

    /// <summary>
    /// Removes every stored register value, structured register metadata, and dirty
    /// tracking entry. Use before rebuilding registers from a fresh snapshot so no
    /// stale entries remain.
    /// </summary>
    public void Clear()
    {
        _registerValues.Clear();
        _structuredRegisters.Clear();
        _dirtyOffsets.Clear();
    }

    /// <summary>
    /// Removes structured register metadata and dirty tracking while preserving
    /// raw register values. Use during a full snapshot where the values dictionary
    /// will be rewritten entirely but structured tracking must restart cleanly.
    /// </summary>
    public void ResetStructuredState()
    {
        _structuredRegisters.Clear();
        _dirtyOffsets.Clear();
    }

    public ushort GetValueOrDefault(int registerOffset)
    {
        return _registerValues.GetValueOrDefault(registerOffset);
    }

    public bool TryGetValue(int registerOffset, out ushort rawValue)
    {
        return _registerValues.TryGetValue(registerOffset, out rawValue);
    }

    public void SetStructuredValue(
        int registerOffset,
        ushort rawValue,
        RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput,
        string? lastWriter = null)
    {
        // A missing offset reads as 0, so a first write of 0 to an untracked offset is not a raw
        // change; the new structured entry below still marks it dirty.
        var changed = _registerValues.GetValueOrDefault(registerOffset) != rawValue;
        _registerValues[registerOffset] = rawValue;

        var resolvedLastWriter = lastWriter ?? nameof(CompressorRegisterRuntime);
        if (_structuredRegisters.TryGetValue(registerOffset, out var existingRegister))
        {
            // The structured entry can hold a different raw value than the plain dictionary when
            // the indexer or an untracked SetValue wrote after it, so both are compared.
            changed = changed || existingRegister.RawValue != rawValue;
            // The existing entry is updated in place even when unchanged, so source and last
            // writer always reflect the latest call.
            existingRegister.ForceUpdate(rawValue, source, resolvedLastWriter);
        }
        else
        {
            _structuredRegisters[registerOffset] = new RuntimeRegisterValue(
                registerOffset,
                rawValue,
                source,
                resolvedLastWriter);
            // Every first structured write is dirty, whatever the previous raw value was.
            changed = true;
        }

        if (changed)
        {
            _dirtyOffsets.Add(registerOffset);
        }
    }

    public bool TryGetStructuredValue(int registerOffset, out RuntimeRegisterValue runtimeRegister)
    {
        return _structuredRegisters.TryGetValue(registerOffset, out runtimeRegister);
    }

    public ushort GetStructuredAwareValueOrDefault(int registerOffset)
    {
        // Structured entries take precedence over plain values; offsets with neither read as 0.
        return _structuredRegisters.TryGetValue(registerOffset, out var runtimeRegister)
            ? runtimeRegister.RawValue
            : _registerValues.GetValueOrDefault(registerOffset);
    }

    /// <summary>
    /// Creates a snapshot of the stored raw register values. Structured values remain excluded by
    /// default so existing Modbus read behavior does not change when structure metadata is added.
    /// Compressor runtime code can opt in when it explicitly wants structure-aware snapshots.
    /// </summary>
    public Dictionary<int, ushort> CreateSnapshot(bool includeStructuredValues = false)
    {
        var snapshot = new Dictionary<int, ushort>(_registerValues);
        if (!includeStructuredValues)
        {
            return snapshot;
        }

        // Structured values overwrite plain ones for the same offset, so the snapshot matches
        // GetStructuredAwareValueOrDefault.
        foreach (var register in _structuredRegisters)
        {
            snapshot[register.Key] = register.Value.RawValue;
        }

        return snapshot;
    }

    /// <summary>
    /// Returns the current raw value for each dirty offset. When an
    /// <paramref name="includeOffset"/> filter is applied, only matching offsets
    /// and their values are returned. The dirty set itself is NOT cleared here;
    /// callers should call <see cref="ClearDirtyTracking"/> explicitly after the
    /// batch write succeeds.
    /// </summary>
    public Dictionary<int, ushort> GetDirtyValues(Func<int, bool>? includeOffset = null)
    {
        var result = new Dictionary<int, ushort>();
        foreach (var offset in _dirtyOffsets)
        {
            if (includeOffset is not null && !includeOffset(offset))
                continue;

            // Dirty offsets always have a structured entry, since only SetStructuredValue adds
            // them and both are cleared together; the plain fallback covers any other path.
            if (_structuredRegisters.TryGetValue(offset, out var runtimeRegister))
            {
                result[offset] = runtimeRegister.RawValue;
            }
            else if (_registerValues.TryGetValue(offset, out var raw))
            {
                result[offset] = raw;
            }
        }

        return result;
    }

    /// <summary>
    /// Groups the current dirty holding-register offsets into contiguous write ranges.
    /// Each range can be written with one Modbus function 0x10 request instead of one
    /// request per row. The optional filter lets callers include only holding registers.
    /// </summary>
    public IReadOnlyList<RegisterWriteRange> GetDirtyWriteRanges(Func<int, bool>? includeOffset = null)
    {
        // The dirty set is a HashSet, so Distinct changes nothing; sorting is what makes the
        // adjacency test below valid.
        var offsets = _dirtyOffsets
            .Where(offset => includeOffset is null || includeOffset(offset))
            .Distinct()
            .OrderBy(offset => offset)
            .ToArray();
        if (offsets.Length == 0)
        {
            return [];
        }

        var ranges = new List<RegisterWriteRange>();
        var startOffset = offsets[0];
        var previousOffset = startOffset;
        var values = new List<ushort> { GetStructuredAwareValueOrDefault(startOffset) };

        for (var index = 1; index < offsets.Length; index++)
        {
            var offset = offsets[index];
            // Example: dirty offsets 3, 4, 5, 9 give ranges (3, three values) and (9, one value).
            // No length cap is applied, so a long run yields a single range.
            if (offset == previousOffset + 1)
            {
                values.Add(GetStructuredAwareValueOrDefault(offset));
                previousOffset = offset;
                continue;
            }

            // A gap closes the current range; the offset that caused it starts a new one.
            ranges.Add(new RegisterWriteRange(startOffset, values.ToArray()));
            startOffset = offset;
            previousOffset = offset;
            values = [GetStructuredAwareValueOrDefault(offset)];
        }

        // The loop only emits a range when a gap appears, so the last open range is added here.
        ranges.Add(new RegisterWriteRange(startOffset, values.ToArray()));
        return ranges;
    }

    /// <summary>
    /// Clears dirty offset tracking after the changed offsets have been committed
    /// to the actual Modbus server.
    /// </summary>
    public void ClearDirtyTracking()
    {
        // Call only after every range from GetDirtyWriteRanges has been written; clearing earlier
        // loses changes that were never committed.
        _dirtyOffsets.Clear();
    }
}
