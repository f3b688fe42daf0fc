/*
 * Runs one step of a PID controller per loop call, working on an internal -100..100 scale and
 * returning a 0..100 CPoint output. The current State chooses how the step is formed.
 * Minimum/maximum limits, slew limiting, optional post-slew limits and the ceiling are then
 * applied, in that order. The integral sum, last output, last error and ramp timer persist between
 * calls, and PidEnhancements keeps the derivative filter history and interval settings. Callers
 * set the tuning and State, then call loop once per interval.
 */
using System;
using SharedTypes;

namespace ControlSharp
{ 
public class CPID
{
    /// <summary>
    /// Stop forces 0% output and clears history. Ramp holds the start position for StartTime calls,
    /// then switches itself to Run. Pause holds the output and Hand overrides it. NoLimitHand also
    /// skips both limit stages.
    /// </summary>
    public enum enState
    {
        Stop=0,
        Ramp=1,
        Run=2,
        Pause=3,
        Hand=4,
        NoLimitHand=5
    }

    public bool ProportionalEnabled { get; set; } = true;
    public bool IntegralEnabled { get; set; } = true;
    public bool DerivativeEnabled { get; set; } = true;

    CPoint m_deadBand = new CPoint(2);
    private enState m_currState;
    CPoint m_pband = new CPoint(1);
    CPoint m_integral = new CPoint(2);
    CPoint m_derivative = new CPoint(2);
    CPoint m_maxslew = new CPoint(2, enUnit.percent);
    CPoint m_minop = new CPoint(2, enUnit.percent);
    CPoint m_maxop = new CPoint(2, enUnit.percent);
    CPoint m_startpos = new CPoint(2, enUnit.percent);
    CPoint m_starttime = new CPoint(0, enUnit.second);
    CPoint m_handop = new CPoint(2, enUnit.percent);

    private bool m_IsForwardAction;
    /// <summary>
    /// Integral accumulator on the internal scale. Ramp and Hand overwrite it so that a later Run
    /// continues from the current output.
    /// </summary>
    private double m_summedInt;
    /// <summary>
    /// Counts loop calls, not seconds, for the Ramp hold.
    /// </summary>
    private int m_timer;
    private double m_lasterror;
    /// <summary>
    /// On the internal scale -100 equals 0% output.
    /// </summary>
    double m_lastop = -100;
    CPoint m_output = new CPoint(2, enUnit.percent);
    private readonly PidEnhancements m_enhancements = new PidEnhancements();
    /// <summary>
    /// Both flags are written at the end of every loop call. A Run call that follows a non-Stop,
    /// non-Run call sees resumeBumpless true.
    /// </summary>
    private bool m_previousWasRun;
    private bool m_trackOnResume;
    private double? outputCeiling;

    public CPID()
    {
        // set up initial values
        ForwardActing = true;
        DeadBand.SetValue(0, enUnit.none);
        PBand.SetValue(150, enUnit.none);
        IntegralGain.SetValue(1500, enUnit.none);
        DerivativeGain.SetValue(4000, enUnit.none);
        MaxSlewRate.SetValue(100, enUnit.percent);
        m_minop.SetValue(0, enUnit.percent);
        MaximumOutput.SetValue(100, enUnit.percent);
        OverrideValue.SetValue(0, enUnit.percent);
        // The StartPosition setter clamps against m_minop and m_maxop, so both must already be
        // set, as they are above.
        StartPosition = new CPoint(0, enUnit.percent);
        StartTime.SetValue(0, enUnit.second);

        m_currState = enState.Stop;
        m_IsForwardAction = true;
        m_summedInt = 0;
        LastOp = -100;
    }

    public enState State
    {
        set => m_currState = value;
        get => m_currState;
    }

    public CPoint DeadBand
    {
        set => m_deadBand = value;
        get => m_deadBand;
    }

    public CPoint PBand
    {
        set => m_pband = value;
        get => m_pband;
    }

    public CPoint IntegralGain
    {
        set => m_integral = value;
        get => m_integral;
    }

    public CPoint DerivativeGain
    {
        set => m_derivative = value;
        get => m_derivative;
    }

    public CPoint MaxSlewRate
    {
        set => m_maxslew = value;
        get => m_maxslew;
    }
    /// <summary>
    /// Converts the slew limit from output percent to the internal scale, whose span is twice as
    /// wide. The default of 100 gives 200, a full-range move per call.
    /// </summary>
    double get_slewrate
    {
        get
        {
            return m_maxslew.Value * 2;
        }
    }
    public CPoint MinimumOP
    {
        set => m_minop = value;
        get => m_minop;
    }

    public CPoint MaximumOutput
    {
        set => m_maxop = value;
        get => m_maxop;
    }

    public CPoint StartPosition
    {
        // Copies only value_current into the existing m_startpos, clamped to the limits as they
        // stand now. Changing MinimumOP or MaximumOutput later does not re-clamp it.
        set
        {
            if (value.value_current < m_minop.value_current)
            {
                m_startpos.value_current = m_minop.value_current;
            }
            else if (value.value_current > m_maxop.value_current)
            {
                m_startpos.value_current = m_maxop.value_current;
            }
            else
            {
                m_startpos.value_current = value.value_current;
            }
        }
        get => m_startpos;
    }

    public CPoint StartTime
    {
        set => m_starttime = value;
        get => m_starttime;
    }

    public bool ForwardActing
    {
        set => m_IsForwardAction = value;
        get => m_IsForwardAction;
    }

    public CPoint OverrideValue
    {
        set => m_handop = value;
        get => m_handop;
    }

    public double LastOp
    {
        set => m_lastop = value;
        get => m_lastop;
    }

    /// <summary>
    /// Write-only. It lets a caller seed the integral accumulator in internal units.
    /// </summary>
    public double SummedInt
    {
        set => m_summedInt = value;
    }

    public double LastErrorCode
    {
        set => m_lasterror = value;
    }

    public CPoint Output
    {
        set => m_output = value;
        get => m_output;
    }

    public double SampleTimeSeconds
    {
        set => m_enhancements.SampleTimeSeconds = value;
        get => m_enhancements.SampleTimeSeconds;
    }

    public double DerivativeFilterSeconds
    {
        set => m_enhancements.DerivativeFilterSeconds = value;
        get => m_enhancements.DerivativeFilterSeconds;
    }

    public bool AntiWindupEnabled
    {
        set => m_enhancements.AntiWindupEnabled = value;
        get => m_enhancements.AntiWindupEnabled;
    }

    /// <summary>
    /// The term properties are halved so they read in output percent rather than on the internal
    /// scale.
    /// </summary>
    public double DerivativeTerm { get; private set; }

    public double IntegralTerm => m_summedInt * 0.5;

    public double AntiWindupCorrection { get; private set; }

    public double ProportionalTerm { get; private set; }

    public double RequestedOutput { get; private set; }

    /// <summary>
    /// When true, Ramp stops jumping m_lastop to the start position, so slew also limits the ramp
    /// start, and the limits are enforced again after slewing.
    /// </summary>
    public bool EnforceOutputLimitsAfterSlew { get; set; }

    /// <summary>Optional internal output clamp for strategies that must bound the PID before writing to equipment.</summary>
    public double? OutputCeiling
    {
        get => outputCeiling;
        set
        {
            if (value.HasValue &&
                (double.IsNaN(value.Value) ||
                 double.IsInfinity(value.Value) ||
                 value.Value < 0d ||
                 value.Value > 100d))
            {
                throw new System.ArgumentOutOfRangeException(nameof(OutputCeiling));
            }
            outputCeiling = value;
        }
    }

    public CPoint loop(double pv, double sp)
    {
        // Uses SampleTimeSeconds as the interval.
        return loop(pv, sp, SampleTimeSeconds);
    }

    public CPoint loop(double pv, double sp, double elapsedSeconds)
    {
        // Throws for a NaN, infinite, zero or negative interval before any state changes.
        PidEnhancements.ValidateInterval(elapsedSeconds);

        double op = 0;
        var state = m_currState;
        bool isRunning = state == enState.Run;
        bool resumeBumpless = isRunning && !m_previousWasRun && m_trackOnResume;
        double requestedOutput = double.NaN;

        double error_code = 0f;
        // With forward action the error is pv - sp, so a PV above setpoint drives the output up.
        // For example, pv 60 and sp 50 give 10, and with PBand 150 vp = 10/150*100 ≈ 6.67
        // internal.
        if (m_IsForwardAction)
        {
            error_code = pv - sp;
        }
        else
        {
            error_code = sp - pv;
        }

        double vp = ProportionalEnabled ? ((error_code / m_pband.Value) * 100) : 0;
        // This is a per-call increment that is not scaled by elapsedSeconds. For example, an error
        // of 10 with IntegralGain 1500 adds about 0.67.
        double vi = IntegralEnabled ? ((error_code) * 1 / m_integral.Value * 100f) : 0;
        if (!IntegralEnabled)
        {
            m_summedInt = 0;
        }
        double rawDerivative = DerivativeEnabled ? ((error_code - m_lasterror) * 1 / m_derivative.Value * 100f) : 0;
        // Filter runs on every call, so its running/direction history follows the state even when
        // vd goes unused.
        double vd = m_enhancements.Filter(rawDerivative, elapsedSeconds, isRunning, m_IsForwardAction);
        DerivativeTerm = vd * 0.5;

        //calculate
        switch (m_currState)
        {
            case enState.Stop:
                {
                    // -100 internal is 0% output. Setting m_lastop as well means slew limiting
                    // cannot hold Stop above 0%. Reloading the timer makes the next Ramp hold for
                    // StartTime calls.
                    op = -100;
                    m_lastop = -100;
                    m_summedInt = 0;
                    m_lasterror = 0;
                    m_timer = Convert.ToInt32(m_starttime.Value);//reset timer
                    break;
                }
            case enState.Ramp:
                {
                    // Percent-to-internal conversion, equal to 2p - 100; a 75% start position
                    // gives 50.
                    op = ((m_startpos.Value * 0.01) - 0.5) / 0.005;
                    if (!EnforceOutputLimitsAfterSlew)
                    {
                        m_lastop = op;
                    }
                    // When Run next adds vi back, vp + m_summedInt equals this ramp output,
                    // provided the error is unchanged, so Run starts from it.
                    m_summedInt = op - vp - vi;//calculate because we move to run loop
                    // With StartTime 3, Stop loads 3 and Ramp calls count 3, 2, 1, 0; the fourth
                    // Ramp call switches to Run.
                    if (m_timer == 0)
                    {
                        m_currState = enState.Run;
                        m_timer = Convert.ToInt32(m_starttime.Value);
                    }
                    else
                    {
                        m_timer--;
                    }
                    break;
                }
            case enState.Run:
                {
                    // Inside the deadband the last output is held and nothing accumulates.
                    if (System.Math.Abs(error_code) > System.Math.Abs(m_deadBand.Value))
                    {
                        // Anti-windup path: vp is clamped and the integral keeps accumulating,
                        // while back-calculation after the limits restrains it.
                        if (AntiWindupEnabled)
                        {
                            vp = System.Math.Max(-100, System.Math.Min(100, vp));
                            if (resumeBumpless && IntegralEnabled)
                            {
                                // On resume after Pause, Hand or Ramp, this seed plus the vi added
                                // next leaves m_summedInt = m_lastop - vp - vd, so op equals the
                                // previous output.
                                m_summedInt = m_lastop - vp - vd - vi;
                            }
                            m_summedInt += vi;
                        }
                        else if (vp > 100)
                        {
                            vp = 100;
                            m_summedInt = 0;
                        }
                        else if (vp < -100)
                        {
                            vp = -100;
                            m_summedInt = 0;
                        }
                        else
                        {
                            m_summedInt += vi;

                            if (m_summedInt > 100)
                            {
                                m_summedInt = 100;
                            }
                            if (m_summedInt < -100)
                            {
                                m_summedInt = -100;
                            }
                        }
                        op = vp + m_summedInt + vd;
                        // Kept from before clamping so that back-calculation can measure how much
                        // the limits removed.
                        requestedOutput = op;

                        if (op > 100)
                        {
                            op = 100;
                        }
                        else if (op < -100)
                        {
                            op = -100;
                        }
                    }
                    else
                    {
                        op = m_lastop;
                    }
                    m_timer = Convert.ToInt32(m_starttime.Value);//reset timer
                    break;
                }
            case CPID.enState.Pause:
                {
                    op = m_lastop;
                    break;
                }
            case CPID.enState.Hand:
            case CPID.enState.NoLimitHand:
                {
                    //fill it with just the input
                    double vh = ((m_handop.Value * 0.01) - 0.5) / 0.005;
                    m_summedInt = vh - vp;
                    op = vh;
                    break;
                }
            default:
                {
                    break;
                }
        }
        //limit checks
        switch (m_currState)
        {
            case enState.Stop:
            case enState.NoLimitHand:
                {
                    break;
                }
            default:
                {
                    // Limits are converted from percent to the internal scale; 0% and 100% give
                    // -100 and 100.
                    double minop = ((m_minop.value_current * 0.01) - 0.5) / 0.005; 
                    double maxop = ((m_maxop.value_current * 0.01) - 0.5) / 0.005;
                    if (op < minop)
                    {
                        op = minop;
                    }
                    else if (op > maxop)
                    {
                        op = maxop;
                    }
                    break;
                }
        }

        //caculate slew
        if ((op - m_lastop) > get_slewrate)
        {
            op = m_lastop + get_slewrate;
        }
        else if ((m_lastop - op) > get_slewrate)
        {
            op = m_lastop - get_slewrate;
        }

        //limit checks
        switch (m_currState)
        {
            case enState.Stop:
            case enState.NoLimitHand:
                {
                    break;
                }
            default:
                {
                    if (EnforceOutputLimitsAfterSlew)
                    {
                        // Uses the same conversion as x*2 - 100. The maximum is bounded to 0..100
                        // and the minimum to 0..maximum, so a minimum above the maximum collapses
                        // onto the maximum.
                        double alarmHigh = System.Math.Max(0, System.Math.Min(100, m_maxop.Value));
                        op = System.Math.Max(
                            (System.Math.Max(0, System.Math.Min(alarmHigh, m_minop.Value)) * 2) - 100,
                            System.Math.Min((alarmHigh * 2) - 100, op));
                    }
                    if (OutputCeiling.HasValue)
                    {
                        // For example, a ceiling of 80 caps op at 60 internal, which is 80%
                        // output.
                        op = System.Math.Min(op, (OutputCeiling.Value * 2) - 100);
                    }
                    break;
                }
        }

        AntiWindupCorrection = 0;
        if (!IntegralEnabled)
        {
            m_summedInt = 0;
        }
        ProportionalTerm = System.Math.Max(-100, System.Math.Min(100, vp)) * 0.5;
        // Output-scale value of the unclamped Run request, or of the final output when no request
        // was formed.
        RequestedOutput = double.IsNaN(requestedOutput) ? op * 0.5 + 50 : requestedOutput * 0.5 + 50;
        // In Run with a request, the integral absorbs what the limits, slew and ceiling removed.
        // In other states, or inside the deadband, the integral is set so that bounded vp + vd +
        // integral equals the actual output. The change is reported in output units.
        if (AntiWindupEnabled && IntegralEnabled && state != enState.Stop)
        {
            double previousIntegral = m_summedInt;
            if (isRunning && !double.IsNaN(requestedOutput))
            {
                m_summedInt += op - requestedOutput;
            }
            else
            {
                double boundedProportional = System.Math.Max(-100, System.Math.Min(100, vp));
                m_summedInt = op - boundedProportional - vd;
            }
            AntiWindupCorrection = (m_summedInt - previousIntegral) * 0.5;
        }
        m_previousWasRun = isRunning;
        m_trackOnResume = state != enState.Stop && !isRunning;

        // finish up
        m_lastop = op;
        m_lasterror = error_code;

        // shift op to output range
        op = ((op * 0.5) + 50);
        
        //op to point
        Output = new CPoint(op);
        return Output;
    }
}
}
