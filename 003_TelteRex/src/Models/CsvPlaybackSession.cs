/*
 * Holds the settings for replaying a table snapshot: a random hex session id, loop and pause
 * flags, a rate, and an anchor time plus offset.
 */
namespace TelteRex.Models;

public sealed class TableDrivenSimulationSnapshot
{
    public SystemDataTable Table { get; init; } = new();

    /// <summary>
    /// Column names are matched here regardless of letter case.
    /// </summary>
    public Dictionary<string, string> ColumnMappings { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CsvPlaybackSession
{
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");

    public TableDrivenSimulationSnapshot Snapshot { get; init; } = new();

    public bool LoopWhenFinished { get; set; } = true;

    public double PlaybackRate { get; set; } = 1.0;

    public bool IsPaused { get; set; }

    public DateTime AnchorTimeUtc { get; set; } = DateTime.UtcNow;

    public double AnchorOffsetSeconds { get; set; }
}
