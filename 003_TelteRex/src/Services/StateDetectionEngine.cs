/*
 * Splits a time-ordered table of compressor samples into runs of one operating state, and can then
 * clean those runs up. DetectStates reads each point's demand, speed, power, voltage and fault
 * values through ExtractConditions, classifies the point with DetectState, and groups consecutive
 * points with the same state into StateSegment objects. It logs each segment and a per-state
 * summary to the console. RefineDetection is a separate, optional second pass: it drops short
 * segments and joins neighbours that end up with the same state.
 */
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteRex.Services;

/// <summary>
/// Detects compressor operating states from imported data
/// </summary>
public class StateDetectionEngine
{
    /// <summary>
    /// Thresholds read by DetectState; set once in the constructor and never reassigned.
    /// </summary>
    private readonly StateMachineConfig _config;

    public StateDetectionEngine(StateMachineConfig? config = null)
    {
        // A null argument gives a default StateMachineConfig, so _config is never null later.
        _config = config ?? new StateMachineConfig();
    }

    /// <summary>
    /// Detect state segments from a data table
    /// </summary>
    public List<StateSegment> DetectStates(SystemDataTable dataTable)
    {
        var segments = new List<StateSegment>();
        
        // Empty input returns an empty list before anything is logged, so the summary is never
        // printed for it.
        if (dataTable.DataPoints.Count == 0)
            return segments;

        Console.WriteLine($"[StateDetection] Analyzing {dataTable.DataPoints.Count} data points...");

        StateSegment? currentSegment = null;

        foreach (var dataPoint in dataTable.DataPoints)
        {
            var conditions = ExtractConditions(dataPoint);
            var detectedState = DetectState(conditions);

            // A new segment starts on the first point and on every point whose state differs from
            // the open segment's state.
            if (currentSegment == null || currentSegment.State != detectedState)
            {
                // State transition
                if (currentSegment != null)
                {
                    // A closed segment ends at the timestamp of the point that opened the next
                    // one, so consecutive segments share boundaries. Example: points at 0,1,2,3 s
                    // classed IDLE, IDLE, RUNNING, RUNNING give IDLE 0–2 s with 2 points.
                    currentSegment.EndTime = dataPoint.Timestamp;
                    currentSegment.DurationSeconds = (currentSegment.EndTime - currentSegment.StartTime).TotalSeconds;
                    segments.Add(currentSegment);
                    
                    Console.WriteLine($"[StateDetection] Segment: {currentSegment.State} " +
                                    $"({currentSegment.DurationSeconds:F1}s, {currentSegment.DataPoints.Count} points)");
                }

                // Start new segment
                currentSegment = new StateSegment
                {
                    State = detectedState,
                    StartTime = dataPoint.Timestamp,
                    StartTimeSeconds = dataPoint.TimeSeconds
                };
            }

            // DataPoints and Conditions are always appended together, so the same index in each
            // refers to the same sample.
            currentSegment.DataPoints.Add(dataPoint);
            currentSegment.Conditions.Add(conditions);
        }

        // Add final segment
        if (currentSegment != null)
        {
            // The last segment ends at its own last point. In the example above that gives RUNNING
            // 2–3 s, and a one-point final segment lasts 0 s.
            currentSegment.EndTime = dataTable.DataPoints.Last().Timestamp;
            currentSegment.DurationSeconds = (currentSegment.EndTime - currentSegment.StartTime).TotalSeconds;
            segments.Add(currentSegment);
            
            Console.WriteLine($"[StateDetection] Segment: {currentSegment.State} " +
                            $"({currentSegment.DurationSeconds:F1}s, {currentSegment.DataPoints.Count} points)");
        }

        Console.WriteLine($"[StateDetection] Found {segments.Count} state segments");
        PrintStateSummary(segments);

        return segments;
    }

    /// <summary>
    /// Determine compressor state from operating conditions
    /// </summary>
    private CompressorState DetectState(StateConditions conditions)
    {
        // Priority 1: Fault detection (highest priority)
        if (conditions.AnyFault)
        {
            // The checks run in a fixed order and the first match wins, so any active fault
            // outranks every speed, power or voltage reading.
            return CompressorState.FAULT;
        }

        // Priority 2: Power interrupt detection (line disturbance)
        if (conditions.VAC < _config.PowerInterruptVACThreshold && 
            conditions.RPM > _config.StoppedRPMThreshold)
        {
            // Low voltage counts as an interruption only while the rotor is still turning above
            // the stopped threshold.
            return CompressorState.POWER_INTERRUPTING;
        }

        // Priority 3: Idle detection (manual stop or low demand)
        if (conditions.Demand < _config.StopDemandThreshold && 
            conditions.RPM < _config.StoppedRPMThreshold &&
            conditions.PowerKW < 1.0)
        {
            // Idle needs all three of these at once: low demand, speed below the stopped threshold
            // and under 1 kW.
            return CompressorState.IDLE;
        }

        // Priority 4: Starting detection
        if (conditions.PowerKW >= 1.0 && conditions.RPM < _config.MinimumRunningRPM)
        {
            // The 1 kW power cut-off used here is a literal, not a _config value. Drawing power
            // below running speed is treated as spin-up.
            return CompressorState.STARTING;
        }

        // Priority 5: Running detection
        if (conditions.RPM >= _config.MinimumRunningRPM && conditions.PowerKW >= 1.0)
        {
            return CompressorState.RUNNING;
        }

        // Priority 6: Stopping detection (RPM decreasing after run)
        if (conditions.RPM > _config.StoppedRPMThreshold && conditions.PowerKW < 1.0)
        {
            // Turning above the stopped threshold while drawing under 1 kW is treated as
            // spin-down.
            return CompressorState.STOPPING;
        }

        // Default to idle
        return CompressorState.IDLE;
    }

    /// <summary>
    /// Extract operating conditions from a data point
    /// </summary>
    private StateConditions ExtractConditions(SystemDataPoint dataPoint)
    {
        // Extract all possible fault words (try multiple names for different file formats)
        // Try TSCC protocol names first, then fall back to IO file names
        var faultWord1 = (ushort)(dataPoint.GetValue("FaultWord1") ?? dataPoint.GetValue("COMP FAULT") ?? 0);
        // Each fault word tries one column name and then an alternative, so either naming of the
        // file works. A missing column counts as 0, meaning no fault.
        var bearingFaults = (ushort)(dataPoint.GetValue("BearingFaults") ?? dataPoint.GetValue("BRG FAULT") ?? 0);
        var motorFaults = (ushort)(dataPoint.GetValue("MotorFaults") ?? dataPoint.GetValue("MTR FAULT") ?? 0);
        var sensorFaults = (ushort)(dataPoint.GetValue("SensorFaults") ?? dataPoint.GetValue("SENSORS FAULT") ?? 0);
        // These fault words have a single column name each and read as 0 when that column is
        // absent.
        var vtVfdFault1Low = (ushort)(dataPoint.GetValue("VtTFault1") ?? 0);
        var vtVfdFault1High = (ushort)(dataPoint.GetValue("VtTFault2") ?? 0);
        var vtVfdFault2Low = (ushort)(dataPoint.GetValue("VtTFault3") ?? 0);
        var vtVfdFault2High = (ushort)(dataPoint.GetValue("VtVfdFault1Low") ?? 0);
        var vtVfdFault1Low2 = (ushort)(dataPoint.GetValue("VtVfdFault1High") ?? 0);
        var vtVfdFault1High2 = (ushort)(dataPoint.GetValue("VtVfdFault2Low") ?? 0);
        var vtVfdFault2High2 = (ushort)(dataPoint.GetValue("VtVfdFault2High") ?? 0);
        var vtBearingFault = (ushort)(dataPoint.GetValue("VtBearingFault") ?? 0);

        // Check if any fault is active
        var anyFault = faultWord1 != 0 || bearingFaults != 0 || motorFaults != 0 || 
                       sensorFaults != 0 || vtVfdFault1Low != 0 || vtVfdFault1High != 0 ||
                       vtVfdFault2Low != 0 || vtVfdFault2High != 0 || vtVfdFault1Low2 != 0 ||
                       vtVfdFault1High2 != 0 || vtVfdFault2High2 != 0 || vtBearingFault != 0;

        // A missing voltage column yields 480 rather than 0. The other missing values yield 0.
        return new StateConditions
        {
            // Try TSCC names first, then fall back to IO file names
            Demand = dataPoint.GetValue("Demand") ?? dataPoint.GetValue("DEMAND Actual") ?? 0,
            RPM = dataPoint.GetValue("ActualSpeedRPM") ?? dataPoint.GetValue("RPM") ?? 0,
            PowerKW = dataPoint.GetValue("ActualPowerKW") ?? dataPoint.GetValue("Actual Power") ?? 0,
            VAC = dataPoint.GetValue("MainVoltage") ?? dataPoint.GetValue("VAC") ?? 480,
            AnyFault = anyFault
        };
    }

    /// <summary>
    /// Print summary of detected states
    /// </summary>
    private void PrintStateSummary(List<StateSegment> segments)
    {
        // Each group has at least one segment, so Average never runs on an empty sequence. The
        // states with the most segments are listed first.
        var summary = segments
            .GroupBy(s => s.State)
            .Select(g => new
            {
                State = g.Key,
                Count = g.Count(),
                TotalDuration = g.Sum(s => s.DurationSeconds),
                AvgDuration = g.Average(s => s.DurationSeconds)
            })
            .OrderByDescending(x => x.Count);

        Console.WriteLine("\n[StateDetection] State Summary:");
        foreach (var item in summary)
        {
            Console.WriteLine($"  {item.State,-20}: {item.Count,4} occurrences, " +
                            $"Total: {item.TotalDuration,7:F1}s, Avg: {item.AvgDuration,6:F1}s");
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Refine state detection (merge adjacent segments, filter noise)
    /// </summary>
    public List<StateSegment> RefineDetection(List<StateSegment> segments, int minDurationSeconds = 2)
    {
        var refined = new List<StateSegment>();

        // Filter out very short segments (likely noise)
        foreach (var segment in segments)
        {
            // The comparison uses >=, so a segment exactly minDurationSeconds long is kept. With
            // 0, every segment passes.
            if (segment.DurationSeconds >= minDurationSeconds)
            {
                refined.Add(segment);
            }
            else
            {
                Console.WriteLine($"[StateDetection] Filtered out short {segment.State} segment ({segment.DurationSeconds:F1}s)");
            }
        }

        // Merge adjacent segments with same state
        var merged = new List<StateSegment>();
        // Holds the segment being extended. Segments in the input list are changed in place when
        // they are merged into.
        StateSegment? previous = null;

        foreach (var segment in refined)
        {
            if (previous == null)
            {
                previous = segment;
            }
            else if (previous.State == segment.State)
            {
                // Merge
                previous.EndTime = segment.EndTime;
                // After a short segment has been filtered out, the merged span includes the time
                // of that dropped gap. Example: RUNNING 0–10 s, IDLE 10–11 s (dropped), RUNNING
                // 11–20 s merge into RUNNING 0–20 s, 20 s long, with no IDLE points kept.
                previous.DurationSeconds = (previous.EndTime - previous.StartTime).TotalSeconds;
                previous.DataPoints.AddRange(segment.DataPoints);
                previous.Conditions.AddRange(segment.Conditions);
            }
            else
            {
                merged.Add(previous);
                previous = segment;
            }
        }

        // Pushes the last open segment. This is skipped only when every segment was filtered out
        // or the input was empty.
        if (previous != null)
        {
            merged.Add(previous);
        }

        Console.WriteLine($"[StateDetection] Refined: {segments.Count} → {merged.Count} segments");
        return merged;
    }
}

/// <summary>
/// Represents a continuous segment of a specific compressor state
/// </summary>
public class StateSegment
{
    public CompressorState State { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public double StartTimeSeconds { get; set; }
    public double DurationSeconds { get; set; }
    
    /// <summary>
    /// Filled in step with Conditions by the engine, one entry per sample.
    /// </summary>
    public List<SystemDataPoint> DataPoints { get; set; } = new();
    public List<StateConditions> Conditions { get; set; } = new();
    
    /// <summary>
    /// The averages return 0 for a segment with no conditions instead of letting Average throw.
    /// </summary>
    public double AverageDemand => Conditions.Count > 0 ? Conditions.Average(c => c.Demand) : 0;
    public double AverageRPM => Conditions.Count > 0 ? Conditions.Average(c => c.RPM) : 0;
    public double AveragePowerKW => Conditions.Count > 0 ? Conditions.Average(c => c.PowerKW) : 0;
}
