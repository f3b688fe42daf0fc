/*
 * Eases outputs from the values captured at a state change toward new targets over a set duration,
 * timed by an injectable clock. BeginBlend records the start values and time, Apply mixes each key
 * every step, and the blend clears itself once complete. A seeded random generator counts its
 * draws so a saved position can be replayed.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class ReplayableRandom : Random
{
    public ReplayableRandom(int seed) : base(seed)
    {
    }

    public long Draws { get; private set; }

    public override double NextDouble()
    {
        Draws++;
        return base.NextDouble();
    }

    /// <summary>
    /// Only moves forward: it draws until the count reaches the target, and does nothing if already
    /// past it. Positions outside 0 to 1,000,000 throw.
    /// </summary>
    public void Restore(long draws)
    {
        if (draws < 0 || draws > 1_000_000)
            throw new InvalidOperationException("Invalid random-generator replay position.");
        while (Draws < draws)
            NextDouble();
    }
}

public sealed class StateBasedTransitionBlendService
{
    private DateTime? _blendStartTime;
    private Dictionary<string, double>? _blendFromValues;
    private readonly Func<DateTime> _clock;

    public StateBasedTransitionBlendService(Func<DateTime>? clock = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    internal BlendSnapshot CaptureState() =>
        new(_blendStartTime, _blendFromValues);

    internal void RestoreState(BlendSnapshot state)
    {
        _blendStartTime = state.Start;
        _blendFromValues = state.Values;
    }

    public void BeginBlend(Dictionary<string, double> fromValues)
    {
        _blendStartTime = _clock();
        // The values are copied case-insensitively, so later changes to the caller's dictionary do
        // not affect the blend.
        _blendFromValues = new Dictionary<string, double>(
            fromValues,
            StringComparer.OrdinalIgnoreCase);
    }

    public void Reset()
    {
        _blendStartTime = null;
        _blendFromValues = null;
    }

    /// <summary>
    /// Gives the elapsed fraction, clamped to 0..1; for example, 0.5 s into a 2 s blend gives 0.25.
    /// </summary>
    public double? GetBlendAlpha(double durationSeconds)
    {
        if (!_blendStartTime.HasValue || durationSeconds <= 0)
            return null;

        return Math.Clamp((_clock() - _blendStartTime.Value).TotalSeconds / durationSeconds, 0, 1);
    }

    public (Dictionary<string, double> Values, bool Blended, double Alpha) Apply(
        Dictionary<string, double> nextTarget,
        double actualDemand,
        bool enabled,
        double durationSeconds,
        HashSet<string> discreteKeys)
    {
        if (!enabled || durationSeconds <= 0 || !_blendStartTime.HasValue ||
            _blendFromValues == null || _blendFromValues.Count == 0)
        {
            return (nextTarget, false, 1.0);
        }

        var alpha = GetBlendAlpha(durationSeconds) ?? 1.0;
        // Once the duration has passed the blend state is cleared, so later calls pass nextTarget
        // through until BeginBlend is called again.
        if (alpha >= 1.0)
        {
            Reset();
            return (nextTarget, false, 1.0);
        }

        var blended = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var allKeys = new HashSet<string>(_blendFromValues.Keys, StringComparer.OrdinalIgnoreCase);
        allKeys.UnionWith(nextTarget.Keys);

        foreach (var key in allKeys)
        {
            if (string.Equals(key, "Demand", StringComparison.OrdinalIgnoreCase))
                continue;

            var hasOld = _blendFromValues.TryGetValue(key, out var oldValue);
            var hasNew = nextTarget.TryGetValue(key, out var newValue);

            // Keys on only one side pass through, discrete keys switch at alpha 0.5, and others
            // interpolate; for example, old 10 and new 20 at alpha 0.25 give 12.5.
            if (!hasOld && hasNew)
                blended[key] = newValue;
            else if (hasOld && !hasNew)
                blended[key] = oldValue;
            else if (discreteKeys.Contains(key))
                blended[key] = alpha < 0.5 ? oldValue : newValue;
            else
                blended[key] = oldValue + ((newValue - oldValue) * alpha);
        }

        // Demand is never blended; the caller's actual demand replaces both sides.
        blended["Demand"] = actualDemand;
        return (blended, true, alpha);
    }
}
