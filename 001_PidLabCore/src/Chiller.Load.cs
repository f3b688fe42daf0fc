using System;
using System.Collections.Generic;
using System.Linq;

namespace PidLab.Core;

/// <summary>Thermal-load setpoint path for a commissioning run.</summary>
public sealed record ChillerLoadProgram
{
    /// <summary>Longest allowed single phase in seconds.</summary>
    public const double MaximumPhaseSeconds = 3600;

    /// <summary>Longest allowed total of the four phases in seconds.</summary>
    public const double MaximumDuration = 7200;

    /// <summary>Load percent before the first phase.</summary>
    public double InitialPercent { get; init; }

    /// <summary>Starting phase.</summary>
    public ChillerLoadPhase Starting { get; init; }

    /// <summary>Increasing phase.</summary>
    public ChillerLoadPhase Increasing { get; init; }

    /// <summary>Running phase.</summary>
    public ChillerLoadPhase Running { get; init; }

    /// <summary>Shutting-down phase.</summary>
    public ChillerLoadPhase ShuttingDown { get; init; }

    /// <summary>Creates a standard commissioning profile.</summary>
    public ChillerLoadProgram()
    {
        InitialPercent = 20;
        Starting = new(60, 30, false);
        Increasing = new(300, 90, true);
        Running = new(600, 90, false);
        ShuttingDown = new(180, 0, true);
    }

    /// <summary>Ordered phases in execution order.</summary>
    public ChillerLoadPhase[] Phases => new[] { Starting, Increasing, Running, ShuttingDown };

    /// <summary>Total commissioning duration in seconds.</summary>
    public double Duration => Phases.Sum(x => x.Seconds);

    /// <summary>Checks bounded positive finite phase durations and percent targets.</summary>
    public void Validate()
    {
        // Each phase must last 1 to 3600 s and be a whole multiple of 0.05 s, within 1e-8; for
        // example, 60.05 passes and 60.03 fails. Null phases, non-finite values and percents
        // outside 0 to 125 are rejected.
        if (!double.IsFinite(InitialPercent) || InitialPercent < 0 || InitialPercent > 125 || Phases.Any(x => x == null || !double.IsFinite(x.Seconds) || x.Seconds < 1 || x.Seconds > MaximumPhaseSeconds || Math.Abs(x.Seconds / .05 - Math.Round(x.Seconds / .05)) > 1e-8 || !double.IsFinite(x.TargetPercent) || x.TargetPercent < 0 || x.TargetPercent > 125) || Duration > MaximumDuration)
            throw new ArgumentException("Invalid load program; four phases must total at most 7200 s with load targets from 0 to 125 percent.");
    }

    /// <summary>Evaluates the ramping profile at elapsed time.</summary>
    public (ChillerTestPhase Phase, double LoadPercent) At(double time)
    {
        // Phase numbers run from 1 to 4 in array order, so the enum values for Starting through
        // ShuttingDown must stay 1 to 4.
        var start = 0D; var initial = InitialPercent;
        for (var i = 0; i < 4; ++i)
        {
            var phase = Phases[i];
            // The 1e-8 tolerance puts a time sitting exactly on a boundary into the next phase, so
            // At(60) with the default profile reports the Increasing phase at 30 percent.
            if (time < start + phase.Seconds - 1e-8)
                return ((ChillerTestPhase)(i + 1), phase.Ramp ? initial + (phase.TargetPercent - initial) * Math.Clamp((time - start) / phase.Seconds, 0, 1) : phase.TargetPercent);
            start += phase.Seconds; initial = phase.TargetPercent;
        }
        // At or beyond the total duration, the final target is held, which is 0 percent by
        // default.
        return (ChillerTestPhase.Complete, ShuttingDown.TargetPercent);
    }

    /// <summary>Time-switched boundaries from Starting through Complete.</summary>
    public IReadOnlyList<ChillerPhasePoint> Markers()
    {
        var markers = new List<ChillerPhasePoint>(); var time = 0D;
        // With the default profile the markers fall at 0, 60, 360, 960 and 1140 s.
        for (var i = 0; i < 4; ++i) { markers.Add(new(time, (ChillerTestPhase)(i + 1))); time += Phases[i].Seconds; }
        markers.Add(new(time, ChillerTestPhase.Complete));
        return markers;
    }
}

/// <summary>Rendered phase position.</summary>
public sealed record ChillerPhasePoint(double Time, ChillerTestPhase Phase);

/// <summary>Recommended settings with load-schedule observations.</summary>
public sealed record ChillerRecommendation(
    ChillerSettings Settings,
    ChillerLoadProgram Program,
    double StartupSettledAt,
    double RunningSettledAt,
    double MeanTemperatureError = 0,
    double PeakTemperatureError = 0,
    int Starts = 0);
