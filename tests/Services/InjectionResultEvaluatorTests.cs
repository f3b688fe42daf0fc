/*
 * Records a complete point-override injection into the history store, then runs the internal
 * evaluator on it through reflection. An alarm bit that is already set at baseline must make the
 * unexpected-alarm check, and with it the overall verdict, Incomplete.
 */
using System.Reflection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

/// <summary>The evaluator is internal, so it is reached through reflection.</summary>
public class InjectionResultEvaluatorTests
{
    /// <summary>
    /// Prefix for the alarm bit point ids. Bits 0 to 15 are passed to Begin as the monitored
    /// points, and bit 0 is the detection point.
    /// </summary>
    private const string Bits = "compressor-1/points/CCAlarms/bits/";

    [Fact]
    public void A_public_alarm_already_present_at_baseline_leaves_the_unexpected_alarm_check_incomplete()
    {
        using var store = new AlarmFaultInjectionHistoryStore();
        store.Begin(new AlarmFaultInjectionDraft
        {
            TargetId = "compressor-1", PointId = "compressor-1/points/DischargePressure", Kind = AlarmFaultInjectionKind.PointOverride,
            TargetValue = 200, TransitionInSeconds = 0, HoldSeconds = 2, ReturnSeconds = 0, ResponseDeadlineSeconds = 1,
            Acceptance = new InjectionAcceptanceCriteria { DetectionPointId = Bits + "0", ProtectionState = "FAULT", RecoverySeconds = 2 }
        }, "Discharge pressure", Enumerable.Range(0, 16).Select(bit => Bits + bit).ToArray());
        // The run is taken while it is current, and later handed to Evaluate after End.
        var run = store.Current!;
        // Target held from 0 to 2 s, detection from 0.5 s, release at 2 s, observed to 4 s; bit 1
        // is set before the start and stays set throughout.
        store.Record(new(0, AlarmFaultInjectionPhase.Entering, 100, 100, false, false, "IDLE", false, "BeforeStart", [Bits + "1"], []));
        // 41 samples, from 0.0 s to 4.0 s in 0.1 s steps.
        for (var i = 0; i <= 40; i++)
        {
            // Faulted covers 0.5 s up to, but not including, 2 s, which is samples 5 to 19.
            double time = i / 10d; bool faulted = time >= .5 && time < 2;
            store.Record(new(time, time >= 2 ? AlarmFaultInjectionPhase.Completed : AlarmFaultInjectionPhase.Holding, time < 2 ? 200 : 100, 100,
                faulted, false, faulted ? "FAULT" : "IDLE", time < 2, i == 0 ? "Started" : i == 20 ? "Released:Injection_Released" : "",
                faulted ? [Bits + "0", Bits + "1"] : [Bits + "1"], []));
        }
        store.End("Injection_Released");

        // Evaluate is a non-public static method that takes the run and a cancellation token.
        var result = (InjectionEventResult)typeof(AlarmFaultInjectionHistoryStore).Assembly.GetType("TelteRex.Services.InjectionResultEvaluator")!
            .GetMethod("Evaluate", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [run, CancellationToken.None])!;

        Assert.Equal(InjectionVerdict.Incomplete, result.Checks.Single(c => c.Check == "UnexpectedAlarms").Verdict);
        Assert.Equal(InjectionVerdict.Incomplete, result.Verdict);
    }
}
