namespace TelteRex.Models;

/// <summary>Immutable per-adapter generation handle.</summary>
public sealed record ScopedIoAdapterHandle(Guid Generation, Guid SessionId, string WriterId);

/// <summary>Source-to-simulation time anchor.</summary>
public sealed record ScopedIoAdapterClock(TimeSpan SourceAnchor, DateTime SimulationAnchorUtc);

/// <summary>Typed result returned by the asynchronous start path.</summary>
public sealed record ScopedIoAdapterOpenResult(bool Accepted, string Code, string Message, ScopedIoAdapterHandle? Handle = null);

/// <summary>Immutable diagnostic snapshot of one instance-owned adapter generation.</summary>
public sealed record ScopedIoAdapterSnapshot(
    ScopedIoAdapterHandle Handle,
    ScopedIoAdapterClock? Clock,
    SystemPointValueSource Source,
    bool Connected,
    long LastSequence,
    TimeSpan? LastSourceElapsed,
    DateTime? LastSampleUtc,
    DateTime LastEventUtc,
    string? DisconnectReason,
    IReadOnlyList<ProjectIoPointReference> Points,
    IReadOnlyList<ProjectIoPointReference> AwaitingFreshSample);
