/*
 * Turns injection drafts into a time-ordered list of scheduled events and checks equipment power
 * profiles before a run. Expand validates each draft, places its repetitions either at fixed
 * spacing or at seeded exponential gaps after each counted window, and uses the bus's seeded draw
 * to decide whether each repetition occurs, so the same seeds and ids yield the same schedule.
 * ValidateProfiles returns an error message, or an empty string when the profiles pass.
 */
using System.Globalization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Expands seeded, bounded event definitions into deterministic scheduled injections.</summary>
internal static class PlantInjectionSchedule
{
    /// <summary>
    /// PointOverride and AlarmBit count recovery time only when the acceptance criteria require
    /// recovery; the other kinds always count RecoveryObservationSeconds.
    /// </summary>
    internal static double Window(AlarmFaultInjectionDraft d) => d.TransitionInSeconds + d.HoldSeconds + d.ReturnSeconds +
        ((d.Kind is AlarmFaultInjectionKind.PointOverride or AlarmFaultInjectionKind.AlarmBit) ? (d.Acceptance?.RequireRecovery == true ? d.Acceptance.RecoverySeconds : 0) : d.RecoveryObservationSeconds);

    internal static IReadOnlyList<ScheduledInjectionEvent> Expand(IEnumerable<AlarmFaultInjectionDraft> definitions, double duration)
    {
        var scheduled = new List<ScheduledInjectionEvent>();
        foreach (var d in definitions)
        {
            // Window must be finite and positive because it drives both the fit check and the
            // random gap below.
            if (!double.IsFinite(d.StartSeconds) || !double.IsFinite(d.OccurrenceProbability) || d.OccurrenceProbability is < 0 or > 1 ||
                d.RepeatCount is < 1 or > 1000 || !double.IsFinite(d.RepeatIntervalSeconds) || d.RepeatIntervalSeconds <= 0 || !double.IsFinite(d.EventsPerHour) ||
                d.EventsPerHour is < 0 or > 3600 || !double.IsFinite(Window(d)) || Window(d) <= 0)
                throw new ArgumentException("Use a probability from 0 to 1, 1–1000 repetitions, positive spacing and 0–3600 events/hour.");
            double when = d.StartSeconds;
            for (int i = 0; i < d.RepeatCount; i++)
            {
                if (i > 0)
                {
                    // A positive EventsPerHour overrides RepeatIntervalSeconds for every
                    // repetition after the first.
                    if (d.EventsPerHour > 0)
                    {
                        // A deterministic, seed-aware Poisson arrival gap; repeated counted windows have no overlap.
                        double seconds = Window(d);
                        // The clamp keeps the logarithm finite even if the draw reaches 1. At 6
                        // events per hour, a draw giving an exponential of 1 adds a 600 s gap
                        // after the previous window ends.
                        double exponential = -Math.Log(Math.Max(1e-12, 1 - PlantFaultInjectionBus.Draw(d.Seed, d.Id + "/arrival", i)));
                        when += seconds + exponential * 3600 / d.EventsPerHour;
                    }
                    else when += d.RepeatIntervalSeconds;
                }
                // The 1000-event cap is shared by all definitions and checked before adding, so
                // the list never exceeds it.
                if (when < 0 || when + Window(d) > duration || scheduled.Count >= 1000)
                    throw new ArgumentException("Every event and recovery window must fit in the test; at most 1000 events are allowed. Increase test duration or reduce repetitions.");
                string id = d.Id + "/" + i.ToString(CultureInfo.InvariantCulture);
                // Each repetition is scheduled even when its occurrence draw fails; the flag only
                // records whether the draw fell below OccurrenceProbability.
                scheduled.Add(new(id, d, when, PlantFaultInjectionBus.Draw(d.Seed, id + "/occurrence", 0) < d.OccurrenceProbability));
            }
        }
        // Ordinal id comparison breaks ties between equal start times, so the order does not
        // depend on culture.
        return [.. scheduled.OrderBy(e => e.ScheduledSeconds).ThenBy(e => e.Id, StringComparer.Ordinal)];
    }

    internal static string ValidateProfiles(IReadOnlyList<EquipmentPowerProfile> profiles)
    {
        // Target ids must be non-blank and unique, which lets the dictionary below be built
        // without duplicate-key failures.
        if (profiles.Count > 500 || profiles.Any(p => p == null || string.IsNullOrWhiteSpace(p.TargetId)) ||
            profiles.Select(p => p.TargetId).Distinct(StringComparer.Ordinal).Count() != profiles.Count)
            return "Power profiles need unique configured target identities (maximum 500).";
        var byId = profiles.ToDictionary(p => p.TargetId, StringComparer.Ordinal);
        foreach (var p in profiles)
        {
            // A null upstream id fails here, while an empty one marks a profile with no upstream
            // dependency and ends the walk below.
            if (p.UpstreamAdapterId == null || !Enum.IsDefined(typeof(BackupSupplyKind), p.Backup) || string.IsNullOrWhiteSpace(p.SupplyGroup) ||
                new[] { p.HoldUpSeconds, p.BootSeconds, p.RechargeSeconds }.Any(x => !double.IsFinite(x) || x < 0 || x > 86400) ||
                new[] { p.ControllerPowerKw, p.AuxiliaryOperatingPowerKw }.Any(x => !double.IsFinite(x) || x < 0 || x > 100000) ||
                (p.Backup != BackupSupplyKind.None && p.HoldUpSeconds <= 0) || (p.OperatingPowerOnBackup && p.Backup == BackupSupplyKind.None))
                return "Use finite power and times; backup requires positive autonomy and operating backup requires a backup supply.";
            var seen = new HashSet<string>();
            // Follows upstream ids from this profile; for A → B → A, A and B are recorded, then
            // adding A again fails and reports a cycle. An upstream id with no profile also fails.
            for (var current = p; !string.IsNullOrEmpty(current.UpstreamAdapterId);)
                if (!seen.Add(current.TargetId) || !byId.TryGetValue(current.UpstreamAdapterId, out current!))
                    return "An upstream communication dependency is missing or contains a cycle.";
        }
        return "";
    }
}
