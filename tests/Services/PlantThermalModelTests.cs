/*
 * Checks that PlantThermalModel.FirstOrder returns its first argument unchanged when the elapsed
 * time is zero or negative.
 */
using TelteRex.Services;

namespace Tests.Services;

public class PlantThermalModelTests
{
    [Fact]
    public void A_first_order_step_with_no_elapsed_time_holds_the_value()
    {
        Assert.Equal(10.0, PlantThermalModel.FirstOrder(10.0, 20.0, 0.0, 30.0));
        Assert.Equal(10.0, PlantThermalModel.FirstOrder(10.0, 20.0, -1.0, 30.0));
    }
}
