/*
 * Replays a CSV table loaded by the engine against wall-clock time. A session stores an anchor,
 * meaning a UTC time and a table offset. The current position is the offset plus the elapsed real
 * time times the playback rate, worked out on each read, so no timer is needed. Every control call
 * re-anchors before it changes the pause state or rate, so the position does not jump.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class CsvPlaybackSimulationCoordinator
{
    private readonly TableDrivenSimulationEngine _tableDrivenSimulationEngine;

    public CsvPlaybackSimulationCoordinator(TableDrivenSimulationEngine tableDrivenSimulationEngine)
    {
        _tableDrivenSimulationEngine = tableDrivenSimulationEngine ?? throw new ArgumentNullException(nameof(tableDrivenSimulationEngine));
    }

    /// <summary>
    /// Loads the snapshot once; playback starts right away, unpaused, at rate 1.
    /// </summary>
    public CsvPlaybackSession CreateSession(string csvPath, int compressorNumber, int? maxRows, bool loopWhenFinished)
    {
        var snapshot = _tableDrivenSimulationEngine.LoadSnapshot(csvPath, compressorNumber, maxRows);

        return new CsvPlaybackSession
        {
            Snapshot = snapshot,
            LoopWhenFinished = loopWhenFinished,
            PlaybackRate = 1.0,
            IsPaused = false,
            AnchorTimeUtc = DateTime.UtcNow,
            AnchorOffsetSeconds = 0
        };
    }

    /// <summary>
    /// Returns to the start and unpauses; the playback rate is kept.
    /// </summary>
    public void Reset(CsvPlaybackSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.AnchorOffsetSeconds = 0;
        session.AnchorTimeUtc = DateTime.UtcNow;
        session.IsPaused = false;
    }

    /// <summary>
    /// Saves the current position into the offset before marking the session paused, so that
    /// position is kept.
    /// </summary>
    public void Pause(CsvPlaybackSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.AnchorOffsetSeconds = GetCurrentTimeSeconds(session);
        session.AnchorTimeUtc = DateTime.UtcNow;
        session.IsPaused = true;
    }

    /// <summary>
    /// Keeps the offset stored by Pause and moves the anchor to now, so time spent paused is not
    /// counted.
    /// </summary>
    public void Resume(CsvPlaybackSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.AnchorTimeUtc = DateTime.UtcNow;
        session.IsPaused = false;
    }

    /// <summary>
    /// The target is clamped to [0, total]. The pause state is left as it is, so a playing session
    /// carries on from the new point.
    /// </summary>
    public void Seek(CsvPlaybackSession session, double timeSeconds)
    {
        ArgumentNullException.ThrowIfNull(session);
        var total = session.Snapshot.Table.Metadata.TotalDurationSeconds;
        session.AnchorOffsetSeconds = Math.Clamp(timeSeconds, 0, total);
        session.AnchorTimeUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Re-anchors at the position reached under the old rate, then applies the new rate. A rate of
    /// zero or less becomes 1.0. Example: at 10 s with rate 2, switching to 0.5 gives 12 s four
    /// seconds later.
    /// </summary>
    public void SetPlaybackRate(CsvPlaybackSession session, double playbackRate)
    {
        ArgumentNullException.ThrowIfNull(session);
        var currentTime = GetCurrentTimeSeconds(session);
        session.AnchorOffsetSeconds = currentTime;
        session.AnchorTimeUtc = DateTime.UtcNow;
        session.PlaybackRate = playbackRate <= 0 ? 1.0 : playbackRate;
    }

    public SimulationFrame GetFrame(CsvPlaybackSession session, double currentDemand)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Computed once so the frame data and Playback.CurrentTimeSeconds match.
        var currentTime = GetCurrentTimeSeconds(session);
        var frame = _tableDrivenSimulationEngine.GetSimulationFrame(session.Snapshot, currentTime, currentDemand);

        return new SimulationFrame
        {
            Timestamp = frame.Timestamp,
            Mode = frame.Mode,
            State = frame.State,
            TimeInStateSeconds = frame.TimeInStateSeconds,
            TableOrigin = frame.TableOrigin,
            DiagnosticInfo = frame.DiagnosticInfo,
            Values = frame.Values,
            ValuesWithMetadata = frame.ValuesWithMetadata,
            Playback = new SimulationPlaybackInfo
            {
                SessionId = session.SessionId,
                CurrentTimeSeconds = currentTime,
                TotalDurationSeconds = session.Snapshot.Table.Metadata.TotalDurationSeconds,
                PlaybackRate = session.PlaybackRate,
                IsLooping = session.LoopWhenFinished,
                IsPaused = session.IsPaused
            }
        };
    }

    private double GetCurrentTimeSeconds(CsvPlaybackSession session)
    {
        var total = session.Snapshot.Table.Metadata.TotalDurationSeconds;
        // A zero or negative duration pins playback at 0, which also avoids a modulo by zero
        // below.
        if (total <= 0)
            return 0;

        var t = session.AnchorOffsetSeconds;
        if (!session.IsPaused)
        {
            var elapsedReal = (DateTime.UtcNow - session.AnchorTimeUtc).TotalSeconds;
            var advanced = elapsedReal * session.PlaybackRate;
            t += advanced;
        }

        // When looping, a time past the end wraps around: total 60 with t 135 gives 15. A time
        // exactly at total stays at total. Without looping, the time is clamped.
        if (session.LoopWhenFinished)
        {
            if (t < 0)
                t = 0;
            else if (t > total)
                t %= total;
        }
        else
        {
            t = Math.Clamp(t, 0, total);
        }

        return t;
    }
}
