/*
 * Shows that a write a manual override denies leaves no claim on the register once the override is
 * released.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class OutputOwnershipRegistryTests
{
    [Fact]
    public void A_write_denied_by_a_higher_priority_owner_leaves_no_claim_behind()
    {
        var ownership = new OutputOwnershipRegistry();
        var target = new RegisterTarget(new SystemDeviceId("water-loop-io"), 4);
        var manual = new OutputOwner("commissioning-override", OutputOwnerKind.ManualOverride);
        Assert.True(ownership.Activate(target, manual, out _));

        // The manual override holds the target, so this external client is denied.
        Assert.False(ownership.TryAuthorizeWrite(target, new OutputOwner("modbus:a", OutputOwnerKind.ExternalModbusClient), out _));
        ownership.Release(target, manual.Id);

        // No owner is left after the release, so the denied write did not stay as a claim.
        Assert.Null(ownership.Resolve(target));
        Assert.True(ownership.TryAuthorizeWrite(target, new OutputOwner("modbus:b", OutputOwnerKind.ExternalModbusClient), out _));
    }
}
