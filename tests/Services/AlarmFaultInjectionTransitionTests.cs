/*
 * Drives the internal fault injection transition through reflection. It is built with a 200
 * target, no entry time and a 5 s return, and is asked to return right away. It is then advanced
 * ten ticks per second while the value passed in rises by 0.1 on each tick, and it must still
 * reach Completed.
 */
using System.Reflection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

/// <summary>The transition is internal, so it is driven through reflection.</summary>
public class AlarmFaultInjectionTransitionTests
{
    [Fact]
    public void A_return_toward_a_model_that_moves_every_tick_still_completes()
    {
        var type = typeof(AlarmFaultInjectionRuntimeService).Assembly.GetType("TelteRex.Services.AlarmFaultInjectionTransition")!;
        var transition = Activator.CreateInstance(type, new AlarmFaultInjectionDraft { TargetValue = 200, TransitionInSeconds = 0, ReturnSeconds = 5 }, 100d, 0d)!;
        type.GetMethod("RequestReturn")!.Invoke(transition, [0d, 100d]);

        // Ticks 1 to 60 cover 0.1 s to 6.0 s, which runs past the 5 s return time.
        for (var tick = 1; tick <= 60; tick++)
            type.GetMethod("Advance")!.Invoke(transition, [tick / 10d, 100d + tick / 10d]);

        Assert.Equal(AlarmFaultInjectionPhase.Completed, type.GetProperty("Phase")!.GetValue(transition));
    }
}
