/*
 * A snapshot holds a version, timestamp, connection and device definitions, and point entries that
 * pair a definition with a state.
 */
namespace TelteRex.Models;

public sealed record SystemPointSnapshotEntry(
    SystemPointDefinition Definition,
    SystemPointState State);

public sealed record SystemPointSnapshot(
    long SystemVersion,
    System.DateTime TimestampUtc,
    System.Collections.Generic.IReadOnlyList<SystemConnectionDefinition>
        Connections,
    System.Collections.Generic.IReadOnlyList<SystemDeviceDefinition> Devices,
    System.Collections.Generic.IReadOnlyList<SystemPointSnapshotEntry> Points);
