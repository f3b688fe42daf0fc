/*
 * Keeps an in-memory catalog of connections, devices and points, with each point's latest value
 * and optional Modbus binding, all guarded by one lock. Registration has to go in order:
 * connections, then devices, then points, then bindings, because each step checks the map filled
 * by the step before. Values arrive per device, keyed by device-local IDs that the per-device
 * index turns into stable point IDs. Each non-empty publication raises a shared version counter
 * and stamps it on every state it writes. Snapshots copy the maps out, and RestoreCatalog puts a
 * captured copy back whole, version included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Runtime identity, catalog and latest-value owner consumed by the Telterex adapters.
/// </summary>
public sealed class SystemPointRegistry
{
    /// <summary>
    /// The single lock every member takes. C# locks are reentrant, so ReplaceDevicePoints can call
    /// RegisterPoints and RegisterModbusBindings while already holding it.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly Dictionary<SystemConnectionId, SystemConnectionDefinition> _connections = new();
    private readonly Dictionary<SystemDeviceId, SystemDeviceDefinition> _devices = new();
    private readonly Dictionary<SystemPointId, SystemPointDefinition> _definitions = new();
    private readonly Dictionary<SystemPointId, SystemPointState> _states = new();
    private readonly Dictionary<SystemPointId, ModbusPointBinding> _modbusBindings = new();
    /// <summary>
    /// Maps each device's local point IDs, compared ordinally and so case-sensitively, to stable
    /// IDs. A device keeps an entry here even with no points, and the publish methods use that
    /// entry to decide whether the device is known.
    /// </summary>
    private readonly Dictionary<SystemDeviceId, Dictionary<string, SystemPointId>> _pointIdsByDevice = new();
    /// <summary>
    /// Raised by each non-empty publication and each ClearDevicePoints call. Registering
    /// connections, devices or points leaves it unchanged.
    /// </summary>
    private long _systemVersion;

    public long SystemVersion { get { lock (_syncRoot) return _systemVersion; } }

    public void RegisterConnection(SystemConnectionDefinition connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Registering an existing ID replaces its definition, and devices that point at that ID
        // stay registered.
        lock (_syncRoot) _connections[connection.Id] = connection;
    }

    public void RegisterDevice(SystemDeviceDefinition device)
    {
        ArgumentNullException.ThrowIfNull(device);
        lock (_syncRoot)
        {
            if (!_connections.ContainsKey(device.ConnectionId))
                throw new InvalidOperationException($"Device '{device.Id}' refers to unregistered connection '{device.ConnectionId}'.");

            _devices[device.Id] = device;
            // TryAdd keeps an existing index when a device is registered again, so its points
            // still resolve after its definition is replaced.
            _pointIdsByDevice.TryAdd(device.Id, new Dictionary<string, SystemPointId>(
                StringComparer.Ordinal));
        }
    }

    public void RegisterPoints(IEnumerable<SystemPointDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // Materialized once so that validation and insertion see the same items, even if the
        // sequence is lazy.
        var candidates = definitions.ToArray();
        // The validator sees only this batch and runs before the lock. The loop below checks the
        // batch against what is already registered.
        SystemPointCatalogValidator.ValidateAndThrow(candidates);
        lock (_syncRoot)
        {
            // All errors are gathered and thrown together before any insertion, so a rejected
            // batch adds nothing.
            var errors = new List<string>();
            foreach (var definition in candidates)
            {
                if (!_devices.ContainsKey(definition.DeviceId))
                    errors.Add($"Point '{definition.Id}' refers to unregistered device '{definition.DeviceId}'.");
                // Stable IDs occupy one namespace across every owning connection/device.
                if (_definitions.ContainsKey(definition.Id))
                    errors.Add($"Duplicate stable point ID '{definition.Id}'. Stable point IDs must be unique.");
            }
            if (errors.Count > 0) throw new SystemPointCatalogValidationException(errors);

            // One timestamp is shared by every point in the batch.
            var timestamp = DateTime.UtcNow;
            foreach (var definition in candidates)
            {
                _definitions.Add(definition.Id, definition);
                _pointIdsByDevice[definition.DeviceId].Add(definition.LocalPointId, definition.Id);
                // New points start with a null value, Disabled quality and Configuration source.
                // They carry the current version without raising it.
                _states.Add(definition.Id, new SystemPointState(definition.Id, null,
                    SystemPointQuality.Disabled, SystemPointValueSource.Configuration,
                    nameof(SystemPointRegistry), _systemVersion, timestamp));
            }
        }
    }

    /// <summary>Replaces one device's point catalog and its Modbus bindings under the registry lock.</summary>
    internal void ReplaceDevicePoints(SystemDeviceId deviceId,
        IReadOnlyList<SystemPointDefinition> definitions,
        IReadOnlyDictionary<SystemPointId, ModbusPointBinding> bindings)
    {
        // Validation and the ownership checks run before the lock, so a bad catalog throws before
        // anything is cleared. For example, a binding keyed to a point missing from the
        // definitions throws here.
        SystemPointCatalogValidator.ValidateAndThrow(definitions);
        var pointIds = definitions.Select(point => point.Id).ToHashSet();
        if (definitions.Any(point => point.DeviceId != deviceId) ||
            bindings.Keys.Any(id => !pointIds.Contains(id)))
            throw new InvalidOperationException($"Replacement catalog does not belong to device '{deviceId}'.");
        lock (_syncRoot)
        {
            if (!_devices.ContainsKey(deviceId))
                throw new InvalidOperationException($"Unknown system device '{deviceId}'.");
            // Clearing, re-registering and binding all happen under one lock hold, so readers
            // never see the device half-replaced. The clear raises the version, so the new points
            // carry the raised value.
            ClearDevicePoints(deviceId);
            RegisterPoints(definitions);
            RegisterModbusBindings(bindings);
        }
    }

    internal void RemoveDevice(SystemDeviceId deviceId)
    {
        lock (_syncRoot)
        {
            // A device with no index entry makes the clear a no-op, and the Remove calls on
            // missing keys simply return false.
            ClearDevicePoints(deviceId);
            _pointIdsByDevice.Remove(deviceId);
            _devices.Remove(deviceId);
        }
    }

    /// <summary>Clears a device's points, states and bindings while retaining connections/devices.</summary>
    private void ClearDevicePoints(SystemDeviceId deviceId)
    {
        // Returns early, without raising the version, when the device has no index.
        if (!_pointIdsByDevice.TryGetValue(deviceId, out var pointsByLocalId)) return;

        foreach (var pointId in pointsByLocalId.Values)
        {
            _definitions.Remove(pointId);
            _states.Remove(pointId);
            _modbusBindings.Remove(pointId);
        }
        // The index object is emptied but kept, so the device stays known and later publications
        // to it simply match nothing.
        pointsByLocalId.Clear();
        // Raised once per cleared device, even when it had no points.
        _systemVersion++;
    }

    public bool TryGetDefinition(SystemPointId pointId, out SystemPointDefinition definition)
    { lock (_syncRoot) return _definitions.TryGetValue(pointId, out definition!); }

    public bool TryGetDevice(SystemDeviceId deviceId, out SystemDeviceDefinition device)
    { lock (_syncRoot) return _devices.TryGetValue(deviceId, out device!); }

    /// <summary>
    /// Resolves one non-empty device-local identity to its stable catalog entry.
    /// No positional, display-order, or probabilistic fallback is attempted.
    /// </summary>
    public bool TryResolvePoint(SystemDeviceId deviceId, string localPointId,
        out SystemPointDefinition definition)
    {
        // Null, empty or whitespace IDs throw before the lock is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(localPointId);
        lock (_syncRoot)
        {
            // Returns false if the device is unknown, the local ID is unknown, or the stable ID
            // has no definition.
            if (_pointIdsByDevice.TryGetValue(deviceId, out var pointsByLocalId) &&
                pointsByLocalId.TryGetValue(localPointId, out var pointId) &&
                _definitions.TryGetValue(pointId, out definition!)) return true;
            // The out parameter has to be assigned even on failure, so null is forced through the
            // non-nullable type.
            definition = null!;
            return false;
        }
    }

    public bool TryGetState(SystemPointId pointId, out SystemPointState state)
    { lock (_syncRoot) return _states.TryGetValue(pointId, out state!); }

    internal void RegisterModbusBindings(
        IReadOnlyDictionary<SystemPointId, ModbusPointBinding> bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        lock (_syncRoot)
        {
            foreach (var binding in bindings)
            {
                // Transport layout is kept parallel to the stable catalog.
                if (!_definitions.ContainsKey(binding.Key))
                    throw new InvalidOperationException(
                        $"Transport metadata refers to unregistered point '{binding.Key}'.");
                // A later binding for the same point overwrites the earlier one.
                _modbusBindings[binding.Key] = binding.Value;
            }
        }
    }

    internal bool TryGetModbusBinding(SystemPointId pointId, out ModbusPointBinding binding)
    { lock (_syncRoot) return _modbusBindings.TryGetValue(pointId, out binding!); }

    public int PublishDeviceValues(
        SystemDeviceId deviceId,
        IReadOnlyDictionary<string, object> values,
        SystemPointValueSource source,
        string writer,
        SystemPointQuality quality = SystemPointQuality.Good,
        DateTime? timestampUtc = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Every stored state records a non-blank writer name.
        ArgumentException.ThrowIfNullOrWhiteSpace(writer);

        lock (_syncRoot)
        {
            // An unknown device throws here, whereas TryResolvePoint returns false for the same
            // case.
            if (!_pointIdsByDevice.TryGetValue(deviceId, out var idsByLocalPoint))
                throw new KeyNotFoundException($"Unknown system device '{deviceId}'.");

            // Keys that match no local ID are dropped without error, and the match is ordinal, so
            // "Temp" does not match "temp".
            var updates = values
                .Where(entry => idsByLocalPoint.ContainsKey(entry.Key))
                .Select(entry => (PointId: idsByLocalPoint[entry.Key], entry.Value))
                .ToArray();
            // When nothing matches, the method returns 0 and the version is not raised.
            if (updates.Length == 0) return 0;

            // Example: with the version at 7 and three matching keys, all three states get version
            // 8 and the method returns 3.
            var version = ++_systemVersion;
            // The caller's timestamp, or the current UTC time, is applied to the whole batch.
            var timestamp = timestampUtc ?? DateTime.UtcNow;
            foreach (var update in updates)
            {
                // The indexer relies on the device index and _definitions being kept in step.
                var definition = _definitions[update.PointId];
                // An incompatible value is still stored but marked invalid; the whole batch
                // shares one lock and one monotonic version.
                var effectiveQuality = IsCompatibleValue(definition.DataType, update.Value)
                    ? quality
                    : SystemPointQuality.Invalid;
                // The whole state record is replaced, not just its value.
                _states[update.PointId] = new SystemPointState(
                    update.PointId, update.Value, effectiveQuality,
                    source, writer, version, timestamp);
            }
            return updates.Length;
        }
    }

    /// <summary>
    /// Sets one point's value from the given source through its device, as a batch of one, so it
    /// takes the next system version like any other publication.
    /// </summary>
    public void SetSimulationValue(SystemPointId pointId, object value, SystemPointValueSource source)
    {
        SystemPointDefinition definition;
        // Reads the definition under the lock, then releases it before PublishDeviceValues takes
        // it again. An unknown pointId throws KeyNotFoundException from the indexer.
        lock (_syncRoot) definition = _definitions[pointId];
        // The writer is fixed as "Simulation", and the quality and timestamp use
        // PublishDeviceValues' defaults of Good and the current time.
        PublishDeviceValues(definition.DeviceId,
            new Dictionary<string, object> { [definition.LocalPointId] = value }, source, "Simulation");
    }

    /// <summary>
    /// Publishes a device-owned observation batch with a per-point quality/source/timestamp.
    /// Incompatible values are stored with an invalid quality without blocking other points.
    /// Publication is atomic per device.
    /// </summary>
    public int PublishDeviceObservations(
        SystemDeviceId deviceId,
        IReadOnlyDictionary<string, SystemPointValueObservation> observations)
    {
        // Each observation carries its own quality, source, writer and timestamp, and no writer
        // check is made here.
        ArgumentNullException.ThrowIfNull(observations);
        lock (_syncRoot)
        {
            if (!_pointIdsByDevice.TryGetValue(deviceId, out var idsByLocalPoint))
                throw new KeyNotFoundException($"Unknown system device '{deviceId}'.");

            var updates = observations
                .Where(entry => idsByLocalPoint.ContainsKey(entry.Key))
                .Select(entry => (PointId: idsByLocalPoint[entry.Key], entry.Value))
                .ToArray();
            if (updates.Length == 0) return 0;

            // One version is shared by every point in the batch, so readers can tell which states
            // were published together.
            var version = ++_systemVersion;
            foreach (var update in updates)
            {
                var observation = update.Value;
                // Example: a null value reported as Stale stays Stale. A null reported with any
                // quality other than Good, Stale or Uncertain becomes Invalid, because
                // IsCompatibleValue rejects null. An int reported Good for a Boolean point also
                // becomes Invalid.
                var definition = _definitions[update.PointId];
                // A missing value keeps its reported quality for these qualities, while an
                // incompatible value is stored but marked invalid.
                var effectiveQuality =
                    observation.Value == null &&
                    observation.Quality is SystemPointQuality.Good or SystemPointQuality.Stale
                        or SystemPointQuality.Uncertain ||
                    IsCompatibleValue(definition.DataType, observation.Value)
                        ? observation.Quality
                        : SystemPointQuality.Invalid;
                // Unlike PublishDeviceValues, each state takes the observation's own timestamp
                // rather than the time of publication.
                _states[update.PointId] = new SystemPointState(
                    update.PointId, observation.Value, effectiveQuality,
                    observation.Source, observation.LastWriter, version,
                    observation.TimestampUtc);
            }
            return updates.Length;
        }
    }

    public SystemPointSnapshot CreateSnapshot()
    {
        lock (_syncRoot)
        {
            // Every list is sorted ordinally by ID text, so snapshot order does not depend on
            // insertion order. The _states indexer relies on every definition having a state.
            var timestamp = DateTime.UtcNow;
            return new SystemPointSnapshot(
                _systemVersion,
                timestamp,
                Array.AsReadOnly(_connections.Values.OrderBy(item => item.Id.Value, StringComparer.Ordinal).ToArray()),
                Array.AsReadOnly(_devices.Values.OrderBy(item => item.Id.Value, StringComparer.Ordinal).ToArray()),
                Array.AsReadOnly(_definitions.Values
                    .OrderBy(item => item.Id.Value, StringComparer.Ordinal)
                    .Select(definition => new SystemPointSnapshotEntry(definition, _states[definition.Id]))
                    .ToArray()));
        }
    }

    /// <summary>Captures current catalog ownership and latest service/source state.</summary>
    internal SystemPointRegistryCatalogSnapshot CaptureCatalog()
    {
        lock (_syncRoot)
        {
            // Each map, and each per-device inner index, is copied so that later registry changes
            // do not alter the snapshot. The definition and state values themselves are not
            // cloned.
            return new SystemPointRegistryCatalogSnapshot(
                new Dictionary<SystemConnectionId, SystemConnectionDefinition>(_connections),
                new Dictionary<SystemDeviceId, SystemDeviceDefinition>(_devices),
                new Dictionary<SystemPointId, SystemPointDefinition>(_definitions),
                new Dictionary<SystemPointId, SystemPointState>(_states),
                new Dictionary<SystemPointId, ModbusPointBinding>(_modbusBindings),
                _pointIdsByDevice.ToDictionary(
                    item => item.Key,
                    item => new Dictionary<string, SystemPointId>(item.Value,
                        StringComparer.Ordinal)),
                _systemVersion);
        }
    }

    /// <summary>Restores an exact catalog snapshot, including its registry version.</summary>
    internal void RestoreCatalog(SystemPointRegistryCatalogSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_syncRoot)
        {
            // All six maps and the version are replaced under one lock hold. The inner indexes are
            // copied again so the same snapshot can be restored more than once.
            _connections.Clear();
            foreach (var entry in snapshot.Connections)
                _connections[entry.Key] = entry.Value;
            _devices.Clear();
            foreach (var entry in snapshot.Devices)
                _devices[entry.Key] = entry.Value;
            _definitions.Clear();
            foreach (var entry in snapshot.Definitions)
                _definitions[entry.Key] = entry.Value;
            _states.Clear();
            foreach (var entry in snapshot.States)
                _states[entry.Key] = entry.Value;
            _modbusBindings.Clear();
            foreach (var entry in snapshot.ModbusBindings)
                _modbusBindings[entry.Key] = entry.Value;
            _pointIdsByDevice.Clear();
            foreach (var entry in snapshot.PointIdsByDevice)
                _pointIdsByDevice[entry.Key] = new Dictionary<string, SystemPointId>(entry.Value,
                    StringComparer.Ordinal);
            // The version is set to the captured value, so it can go back to a number that was
            // already issued after the capture.
            _systemVersion = snapshot.SystemVersion;
        }
    }

    // Compatibility intentionally errs on the side of an invalid quality over an implicit conversion.
    private static bool IsCompatibleValue(SystemPointDataType dataType, object? value)
    {
        // Null is never compatible, so both publish paths deal with null values before or through
        // this result.
        if (value == null) return false;
        // Examples: FloatingPoint accepts int 3, while Boolean rejects 1. SignedInteger rejects
        // uint 5 and UnsignedInteger rejects int 5, even though 5 is positive. Enumeration also
        // accepts strings. Any other data type is incompatible.
        return dataType switch
        {
            SystemPointDataType.Boolean => value is bool,
            SystemPointDataType.SignedInteger => value is sbyte or short or int or long,
            SystemPointDataType.UnsignedInteger => value is byte or ushort or uint or ulong,
            SystemPointDataType.FloatingPoint => value is byte or sbyte or short or ushort or int or
                uint or long or ulong or float or double or decimal,
            SystemPointDataType.Enumeration => value is Enum or string or byte or sbyte or short or
                ushort or int or uint or long or ulong,
            SystemPointDataType.Bitfield => value is byte or sbyte or short or ushort or int or uint or
                long or ulong,
            _ => false
        };
    }
}
