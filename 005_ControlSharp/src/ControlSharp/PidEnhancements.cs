/*
 * Holds CPID's interval and derivative-filter settings and applies a first-order low-pass filter
 * to the raw derivative. The filter resets whenever the loop is not running, has just started
 * running, or has changed action direction.
 */
using System;

namespace ControlSharp;

internal sealed class PidEnhancements
{
    private double sampleSeconds = 1.0;
    private double filterSeconds = 1.0;
    private double filteredDerivative;
    private bool runningPreviously;
    private bool previousDirection;

    public bool AntiWindupEnabled { get; set; } = true;

    public double SampleTimeSeconds
    {
        get => sampleSeconds;
        set
        {
            ValidateInterval(value);
            sampleSeconds = value;
        }
    }

    public double DerivativeFilterSeconds
    {
        get => filterSeconds;
        set
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            filterSeconds = value;
        }
    }

    public static void ValidateInterval(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds));
        }
    }

    /// <summary>
    /// A reset returns 0, so the first running call contributes no derivative. A zero filter time
    /// passes the raw value through. Otherwise the filter moves by dt/(tau+dt) of the gap; for
    /// example, tau 1 s and dt 1 s move it halfway toward the raw value.
    /// </summary>
    public double Filter(double rawDerivative, double seconds, bool running, bool forward)
    {
        ValidateInterval(seconds);
        bool resetFilter = !running || !runningPreviously || previousDirection != forward;
        runningPreviously = running;
        previousDirection = forward;
        if (filterSeconds == 0 && !resetFilter)
        {
            filteredDerivative = rawDerivative;
            return rawDerivative;
        }
        if (resetFilter)
        {
            filteredDerivative = 0;
            return 0;
        }
        filteredDerivative += seconds / (filterSeconds + seconds) * (rawDerivative - filteredDerivative);
        return filteredDerivative;
    }
}
