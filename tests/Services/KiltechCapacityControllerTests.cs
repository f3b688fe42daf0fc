/*
 * Drives the capacity controller's Scan with a fixed input, at chosen offsets from a fixed UTC
 * start, so that clock behaviour is repeatable. It checks recovery from a backward clock step, and
 * that an expired lease lets a new run acquire the controller.
 */
using PidLab.Core;
using TelteRex.Services;

namespace Tests.Services;

public class KiltechCapacityControllerTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static KiltechCapacityController Create() =>
        new("k1", "system", "scope", "project", "signature", KiltechProfiles.Enhanced(new KiltechSettings()), 1);

    /// <summary>
    /// Each scan passes the same 7, 7, 50 input with both flags false. Only the time changes
    /// between calls.
    /// </summary>
    private static TelteRex.Models.PlantTestCapacityReadback Scan(KiltechCapacityController controller, double seconds) =>
        controller.Scan(Start.AddSeconds(seconds), new KiltechCapacityControlInput(7, 7, 50, false, false), d => new(d, "test"));

    [Fact]
    public void A_backward_clock_step_leaves_the_readback_available_again_on_the_next_scan()
    {
        var controller = Create();
        Scan(controller, 100);
        // Moving from 100 s back to 0 s makes the readback unavailable for that scan. The next
        // step forward, to 1 s, makes it available again.
        Assert.False(Scan(controller, 0).Available);
        Assert.True(Scan(controller, 1).Available);
    }

    [Fact]
    public void An_expired_lease_frees_the_controller_for_a_new_run()
    {
        var controller = Create();
        Scan(controller, 0);
        controller.Acquire("run-1");
        // The lease is acquired at 0 s and no heartbeat follows, so the scan at 60 s reports the
        // expired heartbeat fault.
        Assert.Equal("Capacity lease heartbeat expired", Scan(controller, 60).Fault);
        Scan(controller, 61);
        // The test passes only if acquiring for a second run after the expiry does not throw.
        controller.Acquire("run-2");
    }
}
