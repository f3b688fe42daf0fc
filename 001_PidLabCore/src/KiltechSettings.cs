/*
 * Holds a controller's tuning, output-limit and start settings as an immutable record and checks
 * them against fixed ranges. WithGains turns plain kp/ki/kd gains into band-and-gain form on a
 * copy, then calls Normalize. Normalize validates, passes each value through the matching point of
 * a new CPID, reads back what the point holds, and validates that result again.
 */
using ControlSharp;
using SharedTypes;

namespace PidLab.Core;

public sealed record KiltechSettings
{
    public KiltechRecoveryMode RecoveryMode { get; init; }
    public KiltechRecoveryTest? RecoveryTest { get; init; }
    public string Implementation { get; init; } = "CPID-workspace-v1";
    public double PBand { get; init; } = 12.5;
    public double IntegralGain { get; init; } = 4166.67;
    public double DerivativeGain { get; init; } = 100.0;
    public bool ProportionalEnabled { get; init; } = true;
    public bool IntegralEnabled { get; init; } = true;
    public bool DerivativeEnabled { get; init; }
    public double InputMultiplier { get; init; } = 10.0;
    public bool ForwardActing { get; init; } = true;
    public double DeadBand { get; init; }
    public double MinimumOutput { get; init; }
    public double MaximumOutput { get; init; } = 100.0;
    public double MaxSlewRate { get; init; } = 100.0;
    public double StartPosition { get; init; }
    public int StartTime { get; init; }
    public double DerivativeFilterSeconds { get; init; } = 1;
    public bool AntiWindupEnabled { get; init; } = true;
    public bool TrackSelectedOutput { get; init; } = true;

    /// <summary>
    /// Throws on the first failing check, so the order of checks decides which error is reported.
    /// Bounds are inclusive, and NaN or infinity fails every Range check.
    /// </summary>
    public void Validate()
    {
        void Range(double value, double min, double max, string name)
        {
            if (!double.IsFinite(value) || value < min || value > max)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }

        // Rejects numeric values cast into the enum that match no named member.
        if (!Enum.IsDefined(RecoveryMode))
        {
            throw new ArgumentException("Unknown Hand recovery mode.");
        }

        RecoveryTest?.Validate();

        if (Implementation is not "CPID-workspace-v1")
        {
            throw new ArgumentException("Unknown Kiltech implementation.");
        }

        Range(PBand, .0001, 10e6, nameof(PBand));
        Range(IntegralGain, .0001, 10e6, nameof(IntegralGain));
        Range(DerivativeGain, .0001, 10e6, nameof(DerivativeGain));
        Range(InputMultiplier, .01, 1000, nameof(InputMultiplier));
        Range(DeadBand, 0, 100, nameof(DeadBand));
        Range(MinimumOutput, 0, 100, nameof(MinimumOutput));
        Range(MaximumOutput, 0, 100, nameof(MaximumOutput));
        // Equal limits are rejected as well, so the output span is always above zero.
        if (MinimumOutput >= MaximumOutput)
        {
            throw new ArgumentException("Kiltech minimum must be below maximum.");
        }
        Range(MaxSlewRate, .01, 100, nameof(MaxSlewRate));
        // Uses the output limits as its bounds, so it must run after those limits have passed
        // their own checks.
        Range(StartPosition, MinimumOutput, MaximumOutput, nameof(StartPosition));
        // The int is widened to double, so the same inclusive check applies, here 0 to 600.
        Range(StartTime, 0, 600, nameof(StartTime));
        Range(DerivativeFilterSeconds, 0, 60, nameof(DerivativeFilterSeconds));
        if (TrackSelectedOutput && !AntiWindupEnabled)
        {
            throw new ArgumentException("Selected-output tracking requires enhanced anti-windup.");
        }
    }

    /// <summary>
    /// A gain of zero or below turns its term off and keeps the stored value. Example: with
    /// InputMultiplier 10 and kp 4, PBand = 50 * 10 / 4 = 125. With ki 0.5 and interval 0.1,
    /// IntegralGain = 500 / 0.05 = 10000.
    /// </summary>
    public KiltechSettings WithGains(double kp, double ki, double kd, double interval)
        => (this with
        {
            ProportionalEnabled = kp > 0,
            IntegralEnabled = ki > 0,
            DerivativeEnabled = kd > 0,
            PBand = kp > 0 ? 50 * InputMultiplier / kp : PBand,
            IntegralGain = ki > 0 ? 50 * InputMultiplier / (ki * interval) : IntegralGain,
            DerivativeGain = kd > 0 ? 50 * InputMultiplier * interval / kd : DerivativeGain
        }).Normalize();

    public KiltechSettings Normalize()
    {
        // Writes the value into the point in its existing unit and returns whatever the point then
        // holds.
        static double Point(CPoint point, double value)
        {
            point.SetValue(value, point.Unit);
            return point.Value;
        }

        // Validates first, so out-of-range input fails before any CPID is created.
        Validate();

        // Import concrete CPID's decimal boundaries before any PID construction.
        CPID field = new();

        KiltechSettings normalized = this with
        {
            PBand = Point(field.PBand, PBand),
            IntegralGain = Point(field.IntegralGain, IntegralGain),
            DerivativeGain = Point(field.DerivativeGain, DerivativeGain),
            DeadBand = Point(field.DeadBand, DeadBand),
            MinimumOutput = Point(field.MinimumOP, MinimumOutput),
            MaximumOutput = Point(field.MaximumOutput, MaximumOutput),
            MaxSlewRate = Point(field.MaxSlewRate, MaxSlewRate),
            StartPosition = new CPoint(StartPosition, enUnit.none, "", 0).Value
        };
        // Validates again because the values read back from the points may differ from the inputs.
        normalized.Validate();
        return normalized;
    }
}
