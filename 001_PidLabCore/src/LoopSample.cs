/*
 * One loop's sample: value, measurement, output, PID terms and performance figures.
 */
namespace PidLab.Core;

public sealed record LoopSample(double Value, double Measured, double Output, double P, double I, double D,
    double Iae, double SaturationSeconds, double Travel, double Offset = 0);
