using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class PlantCompressorConfigurationItemTests
{
    [Fact]
    public void Choosing_the_direct_liquid_path_enables_only_the_first_valve_and_leaving_it_disables_all()
    {
        // Picking the direct condenser-to-evaporator liquid path enables only the first valve of
        // the direct group, switching off the second valve enabled beforehand. Setting the path to
        // NotUsed disables every valve.
        var compressor = new PlantCompressorConfigurationItem
        {
            Number = 2, StableDeviceId = "compressor-2", Model = "TT300", Refrigerant = "R134a", BehaviorMode = "StateBased"
        };
        var valves = compressor.DirectLiquidValveGroup.Valves;
        valves[1].Enabled = true;

        compressor.MainLiquidPath = "DirectCondenserToEvaporator";

        Assert.True(compressor.UsesDirectLiquidPath);
        Assert.Equal(new[] { true, false, false }, valves.Select(valve => valve.Enabled));

        compressor.MainLiquidPath = "NotUsed";

        Assert.False(compressor.UsesDirectLiquidPath);
        Assert.All(valves, valve => Assert.False(valve.Enabled));
    }
}
