namespace PidLab.Core;

/// <summary>Co-simulation projection of recorded conditions under candidate Kiltech gains.</summary>
public static class ChillerProjection {
    /// <summary>Projects recorded setpoint, load, power limit, and manual inputs under baseline + candidate gains.</summary>
    public static ChillerSimulation Replay(ChillerCase baseline, IReadOnlyList<ChillerSample> recorded, double kp, double ki, double kd,
        CancellationToken cancellation = default, KiltechSettings? kiltech = null) {
        // Without Kiltech settings, the candidate gains go straight into the plain PID settings.
        var s = baseline.Settings with { Kp = kp, Ki = ki, Kd = kd };
        // An imported Kiltech file supplies its independently declared candidate vector. Wholesale
        // replacement must not rewrite that configured sample interval behind its schedules and
        // bridge lockouts; intentional tuning applies user gains to the active Kiltech settings.
        if (baseline.Settings.Kiltech is not null)
            s = baseline.Settings with { Kiltech = kiltech ?? baseline.Settings.Kiltech.WithGains(kp, ki, kd, baseline.Settings.ScanSeconds) };
        var projection = ChillerSimulation.FromCase(baseline with { Settings = s });
        var planned = recorded.Count;
        // With no recorded samples, the loop runs until the simulation reports Finished, using the
        // case's own inputs. Otherwise it runs one scan per recorded sample, or stops earlier if
        // the simulation finishes.
        for (var n = 0; !projection.Finished && (planned == 0 || n < planned); n++) {
            // Between scan steps, not mid-step, so a cancel request never waits for the whole
            // projection to finish. Returns no partial replay.
            cancellation.ThrowIfCancellationRequested();
            // Ambient and condenser temperatures are not replayed: injecting them as though they
            // were inputs cannot be represented by the scan model and would silently fabricate a condition.
            if (planned > 0) {
                // Sample n drives scan n one-to-one. Recorded sample timing is not consulted, so
                // this alignment assumes the recording matches the projection scan interval.
                var item = recorded[n];
                projection.Setpoint = item.Setpoint;
                projection.LoadKw = item.LoadKw;
                projection.PowerLimitKw = item.PowerLimitKw;
                projection.Manual = item.Manual;
                projection.ManualCommand = item.ManualCommand;
            }
            projection.Step(true);
        }
        return projection;
    }
}
