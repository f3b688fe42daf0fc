/*
 * Checks that TryUpdate returns false and keeps the held value and writer when the new source does
 * not rank above the current one. It also checks that a register still accepts a later
 * DerivedValueCalculation update.
 */
using TelteRex.Models;

namespace Tests.Services;

public class RuntimePointSourceTests
{
    [Fact]
    public void An_equal_priority_source_does_not_overwrite_a_held_value()
    {
        var point = new RuntimePointValue("p", 1.0, RuntimePointSource.ActiveSimulationModeOutput, "first");
        var register = new RuntimeRegisterValue(0, 7);

        Assert.False(point.TryUpdate(2.0, RuntimePointSource.ActiveSimulationModeOutput, "second"));
        Assert.False(register.TryUpdate(9, RuntimePointSource.DefaultIdleSeed));
        Assert.Equal((1.0, "first"), ((double)point.Value!, point.LastWriter));
        Assert.Equal(7, register.RawValue);
        Assert.True(register.TryUpdate(9, RuntimePointSource.DerivedValueCalculation));
    }
}
