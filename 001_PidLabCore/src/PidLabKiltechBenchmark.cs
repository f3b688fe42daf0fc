/*
 * Describes a timed capacity-limit test and gives helpers for PID presets. Validate rejects
 * out-of-range test settings, and Active and Remaining tell whether a time falls inside the limit
 * window. KiltechProfiles derives two presets from one set of settings and maps recovery modes and
 * controller states to display labels.
 */
using System;
using System.Security.Cryptography;

namespace PidLab.Core
{
    public sealed record KiltechRecoveryTest
    {
        public bool Enabled { get; init; } = true;
        public KiltechDemandEventMode Mode { get; init; } = KiltechDemandEventMode.HoldFixed;
        public double LimitStartSeconds { get; init; } = 900;
        public double LimitDurationSeconds { get; init; } = 120;
        public double LimitPercent { get; init; } = 45;
        public double HandRisePerScan { get; init; } = 0.125;
        public double LegacyReleaseBandCelsius { get; init; } = 1.11;
        public string MachineIdentity { get; init; } = "400 TR air cooled; four TT compressors";
        public string SourceProject { get; init; } = "SiteA_P1000_400_Redundant.quavodor";
        public string SourceSha256 { get; init; } = "";
        public string SourceNotes { get; init; } = "Capacity-equivalent Lab model; no fan communication feedback; not an OEM compressor map.";
        public double ReleaseSeconds => LimitStartSeconds + LimitDurationSeconds;

        /// <summary>
        /// The window includes its start but not its end, so with the defaults it is active from
        /// 900 up to 1020 seconds. It is never active when Enabled is false.
        /// </summary>
        public bool Active(double time) => Enabled && time >= LimitStartSeconds && time < ReleaseSeconds;
        /// <summary>
        /// At time 950 this gives 1020 − 950 = 70; outside the window, including exactly at
        /// release, it gives 0.
        /// </summary>
        public double Remaining(double time) => Active(time) ? ReleaseSeconds - time : 0;

        public void Validate()
        {
            // Each IsFinite check comes before its range test because comparisons with NaN are
            // false, so NaN would otherwise pass.
            if (!Enum.IsDefined(Mode) || !double.IsFinite(LimitStartSeconds) || LimitStartSeconds < 0
                || !double.IsFinite(LimitDurationSeconds) || LimitDurationSeconds <= 0
                || ReleaseSeconds > 7200 || !double.IsFinite(LimitPercent) || LimitPercent < 0 || LimitPercent > 100
                || !double.IsFinite(HandRisePerScan) || HandRisePerScan <= 0 || HandRisePerScan > 10
                || !double.IsFinite(LegacyReleaseBandCelsius) || LegacyReleaseBandCelsius < 0 || LegacyReleaseBandCelsius > 10)
                throw new ArgumentException("Invalid Kiltech recovery test.");
        }
    }
    public sealed record KiltechPidInterval(string State, string Reason, double Start, double End);

    public static class KiltechProfiles
    {
        /// <summary>
        /// The with-expression copies every other setting and changes only these four.
        /// </summary>
        public static KiltechSettings Legacy(KiltechSettings p) => p with { RecoveryMode = KiltechRecoveryMode.LegacyTemperatureGate, DerivativeFilterSeconds = 0, AntiWindupEnabled = false, TrackSelectedOutput = false };
        public static KiltechSettings Enhanced(KiltechSettings p) => p with { RecoveryMode = KiltechRecoveryMode.EnhancedAutoRelease, DerivativeFilterSeconds = 1, AntiWindupEnabled = true, TrackSelectedOutput = true };
        public static string Name(KiltechSettings p) => p.RecoveryMode switch { KiltechRecoveryMode.LegacyTemperatureGate => "Legacy", KiltechRecoveryMode.EnhancedAutoRelease => "Enhanced", _ => "Lab supervisor" };
        /// <summary>
        /// Any unmatched state string, including null, shows as a dash.
        /// </summary>
        public static string StateName(string state) => state switch
        {
            "Run" => "AUTO", "Hand" or "NoLimitHand" => "HAND", "Ramp" => "RAMP",
            "Pause" => "PAUSE", "Stop" => "STOP", _ => "—"
        };
    }
}
