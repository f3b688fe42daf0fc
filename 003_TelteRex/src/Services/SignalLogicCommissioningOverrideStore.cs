/*
 * Keeps at most one commissioning override per point in a dictionary, guarding every access with
 * one lock so concurrent callers never see a half-done change.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed record SignalLogicCommissioningOverride(SystemPointId PointId, double Value, DateTime ActivatedUtc);

/// <summary>
/// Stores signal-logic commissioning override values, keyed by point.
/// </summary>
internal sealed class SignalLogicCommissioningOverrideStore
{
    private readonly object _syncRoot = new();
    private readonly Dictionary<SystemPointId, SignalLogicCommissioningOverride> _overrides = new();

    public void Set(SignalLogicCommissioningOverride value)
    {
        lock (_syncRoot)
        {
            // Indexer assignment replaces any earlier override for the same point, so the latest
            // Set wins.
            _overrides[value.PointId] = value;
        }
    }

    public bool TryGet(SystemPointId pointId, out SignalLogicCommissioningOverride value)
    {
        lock (_syncRoot)
        {
            // On a miss, value is left at default despite the non-null type, so check the result
            // first.
            return _overrides.TryGetValue(pointId, out value!);
        }
    }

    public bool Remove(SystemPointId pointId)
    {
        lock (_syncRoot)
        {
            return _overrides.Remove(pointId);
        }
    }

    public void Clear()
    {
        lock (_syncRoot)
        {
            _overrides.Clear();
        }
    }
}
