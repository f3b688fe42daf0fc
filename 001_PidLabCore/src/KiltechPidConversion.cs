/*
 * Converts gain-form PID settings into the point values the Kiltech controller takes. Each point
 * is 50 × inputMultiplier ÷ gain, scaled by 1 for kp, by 1/loopSeconds for ki and by loopSeconds
 * for kd. Example: kp 2, ki 0.2 and kd 2, with a 1 s loop and multiplier 1, give 25, 250 and 25.
 */
namespace PidLab.Core;

public static class KiltechPidConversion
{
    public static KiltechPidPoints Convert(double kp, double ki, double kd, double loopSeconds, double inputMultiplier, int direction)
    {
        double? Point(double gain, double timeFactor)
        {
            // A zero gain yields null, leaving that term without a point.
            if (gain == 0) return null;
            var value = 50 * inputMultiplier / gain * timeFactor;
            if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(nameof(kp), "Converted point exceeds the numeric range.");
            return value;
        }
        // Loop time, multiplier and direction are checked before any point is computed; direction
        // −1 sets the reverse flag.
        if (!double.IsFinite(loopSeconds) || loopSeconds <= 0 || !double.IsFinite(inputMultiplier) || inputMultiplier <= 0 || direction is not (1 or -1)) throw new ArgumentOutOfRangeException(nameof(loopSeconds));
        foreach (var gain in new[] { kp, ki, kd }) if (!double.IsFinite(gain) || gain < 0) throw new ArgumentOutOfRangeException(nameof(kp));
        return new KiltechPidPoints(Point(kp, 1), Point(ki, 1 / loopSeconds), Point(kd, loopSeconds), direction == -1, loopSeconds, inputMultiplier);
    }
}
