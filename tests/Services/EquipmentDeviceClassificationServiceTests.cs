/*
 * Checks that resolving aggregate memberships still returns a result when a circuit's Economizers
 * list is null, which is forced past nullable checks with null!.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class EquipmentDeviceClassificationServiceTests
{
    [Fact]
    public void A_circuit_without_an_economizer_list_still_resolves_memberships()
    {
        var topology = new ProjectPlantTopologyDefinition
        {
            Circuits = [new ProjectRefrigerantCircuitDefinition { Number = 1, Economizers = null! }]
        };

        Assert.NotNull(EquipmentDeviceClassificationService.ResolveAggregateMemberships(topology));
    }
}
