/*
 * Describes an equipment profile revision, plus a contract accepting profile references with the
 * matching id and a revision inside a range.
 */
using System.Collections.Generic;

namespace TelteRex.Models;

public sealed record EquipmentProfileDefinition(
    EquipmentProfileId Id,
    int Revision,
    string DisplayName,
    IReadOnlyList<string> SupportedDeviceKinds,
    IReadOnlyList<EquipmentDeviceCapability> RequiredCapabilities,
    IReadOnlyList<EquipmentPointRoleContract> PointRoles,
    string? Description = null);

public sealed record EquipmentProfileCompatibilityContract(
    EquipmentProfileId ProfileId,
    int MinimumRevision = 1,
    int? MaximumRevision = null)
{
    /// <summary>
    /// Both bounds are inclusive, and a null maximum leaves the range open, so a minimum of 2
    /// accepts revisions 2 and 9 but rejects 1.
    /// </summary>
    public bool Accepts(EquipmentProfileReference reference)
        => reference.Id == ProfileId
           && reference.Revision >= MinimumRevision
           && (MaximumRevision is null || reference.Revision <= MaximumRevision.Value);
}
