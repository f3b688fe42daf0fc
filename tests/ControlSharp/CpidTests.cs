/*
 * Checks the PID controller under one shared configuration: output limits, slew limiting and
 * settling in both directions, the derivative term when the acting direction flips, and trend
 * records read back under a comma-decimal culture. Each test gets a fresh controller from
 * Configured.
 */
using ControlSharp;
using SharedTypes;

namespace Tests.ControlSharp;

public class CpidTests
{
    // Configured in the order PidLab.Core's KiltechChillerController uses: limits before the start position.
    private static CPID Configured(double minimum, double maximum)
    {
        var pid = new CPID { ForwardActing = true, SampleTimeSeconds = 1, AntiWindupEnabled = true };
        pid.PBand.SetValue(10, enUnit.none);
        pid.IntegralGain.SetValue(100, enUnit.none);
        pid.DerivativeGain.SetValue(4000, enUnit.none);
        pid.DeadBand.SetValue(0.1, enUnit.none);
        pid.MinimumOP.SetValue(minimum, enUnit.percent);
        pid.MaximumOutput.SetValue(maximum, enUnit.percent);
        pid.MaxSlewRate.SetValue(5, enUnit.percent);
        pid.StartPosition = new CPoint(minimum, enUnit.percent, "", 0);
        pid.StartTime.SetValue(0, enUnit.second);
        // One loop call runs before the state is set to Ramp, and the first test expects the
        // controller to reach Run on its own from there.
        pid.loop(0, 0, 1);
        pid.State = CPID.enState.Ramp;
        return pid;
    }

    [Fact]
    public void Output_moves_toward_the_setpoint_and_stays_within_the_configured_limits()
    {
        var pid = Configured(20, 70);
        var outputs = new List<double>();
        for (int i = 0; i < 60; i++) outputs.Add(pid.loop(12, 7, 1).Value);

        Assert.Equal(CPID.enState.Run, pid.State);
        Assert.True(outputs[5] > outputs[1]);
        Assert.All(outputs, o => Assert.InRange(o, 20, 70));
        Assert.Equal(70, outputs[^1], 1);
        // Only rises are bounded here: each step may climb at most the MaxSlewRate of 5, with a
        // small allowance for rounding, while falls are not checked.
        Assert.True(outputs.Zip(outputs.Skip(1)).All(p => p.Second - p.First <= 5.0001));

        // Changing the first input from 12 to 4 drives the output back down to the 20 minimum.
        for (int i = 0; i < 60; i++) outputs.Add(pid.loop(4, 7, 1).Value);
        Assert.Equal(20, outputs[^1], 1);
    }

    [Fact]
    public void A_direction_flip_gives_no_derivative_kick_with_a_zero_filter_time()
    {
        var pid = Configured(20, 70);
        pid.DerivativeFilterSeconds = 0;
        for (int i = 0; i < 5; i++) pid.loop(12, 7, 1);
        // The inputs stay the same, so only the direction changes between the last two calls.
        pid.ForwardActing = false;
        pid.loop(12, 7, 1);
        Assert.Equal(0, pid.DerivativeTerm);
    }

    [Fact]
    public void Trend_records_round_trip_under_a_comma_decimal_culture()
    {
        using var culture = new CultureScope("de-DE");
        var text = new TrendPoint(new System.Collections.ArrayList { 1.5, 2.0 }).getXMLrecords();
        Assert.Equal(new[] { 1.5, 2.0 }, new TrendPoint(text).trend);
    }
}
