namespace TelteRex.Models;

/// <summary>
/// Dataset exchanged between the simulation runtime and the Modbus master.
/// Carries the current simulated values plus optional diagnostics describing how
/// the frame was produced.
/// </summary>
public sealed class SimulationFrame
{
    /// <summary>
    /// Simulation mode that produced this frame.
    /// </summary>
    public SimulationModeType Mode { get; init; }

    /// <summary>
    /// Timestamp associated with the frame.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    /// <summary>
    /// Current simulated values keyed by variable name.
    /// </summary>
    public Dictionary<string, double> Values { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Simulated values with provenance metadata keyed by variable name.
    /// </summary>
    public Dictionary<string, SimulatedValue> ValuesWithMetadata { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// State-based mode only.
    /// </summary>
    public CompressorState? State { get; init; }

    /// <summary>
    /// Nullable because it only has a value when the frame carries a state.
    /// </summary>
    public double? TimeInStateSeconds { get; init; }

    /// <summary>
    /// Origin of the current state table.
    /// </summary>
    public TableOrigin TableOrigin { get; init; }

    /// <summary>
    /// Optional human-readable diagnostics for logging or UI display.
    /// </summary>
    public string? DiagnosticInfo { get; init; }

    /// <summary>
    /// Optional playback progress metadata for replay-oriented frames.
    /// </summary>
    public SimulationPlaybackInfo? Playback { get; init; }
}

/// <summary>
/// Playback position and rate for replayed frames; CurrentTimeSeconds is expected to lie within 0
/// to TotalDurationSeconds.
/// </summary>
public sealed class SimulationPlaybackInfo
{
    /// <summary>
    /// Identifier for the current replay session.
    /// </summary>
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// Current playback clock position in seconds.
    /// </summary>
    public double CurrentTimeSeconds { get; init; }

    /// <summary>
    /// Total playback duration in seconds.
    /// </summary>
    public double TotalDurationSeconds { get; init; }

    /// <summary>
    /// Multiplier applied to the recorded timeline.
    /// </summary>
    public double PlaybackRate { get; init; } = 1.0;

    /// <summary>
    /// Whether playback is currently looping.
    /// </summary>
    public bool IsLooping { get; init; }

    /// <summary>
    /// Whether playback is currently paused.
    /// </summary>
    public bool IsPaused { get; init; }
}
