/*
 * Decides whether a protocol endpoint can use a map profile, and returns one state with a readable
 * message from the first check that fails. Analyze gathers the distinct enabled signal roles and
 * equipment point roles from the profile entries. It then checks the endpoint's System object
 * against the signal registry. When equipment roles exist, it also checks the equipment device
 * against the optional point registry and the profile's equipment profile contracts. The checks
 * run in a fixed order, so the earliest failure is the only one reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Evaluates reusable protocol map profiles against concrete runtime object identity.
/// </summary>
public sealed class ProtocolMapProfileCompatibilityService
{
    private readonly SystemSignalRegistry _signals;
    /// <summary>
    /// Optional. When it is null, every profile with equipment point roles ends as
    /// UnknownEquipmentDevice, while profiles without such roles are analyzed as usual.
    /// </summary>
    private readonly SystemPointRegistry? _points;

    public ProtocolMapProfileCompatibilityService(
        SystemSignalRegistry signals,
        SystemPointRegistry? points = null)
    {
        _signals = signals ?? throw new ArgumentNullException(nameof(signals));
        _points = points;
    }

    /// <summary>
    /// Returns Compatible only when every check passes. A null profile gives Unavailable instead of
    /// an exception, and only a null endpoint throws.
    /// </summary>
    public ProtocolEndpointMapCompatibilityAnalysis Analyze(
        ProjectProtocolEndpointDefinition endpoint,
        ProjectProtocolMapProfileDefinition? profile,
        ProjectDeviceDefinition? packagedEquipmentDevice = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (profile == null)
        {
            return Result(ProtocolEndpointMapCompatibilityState.Unavailable,
                "Map profile '" + endpoint.MapProfileId + "' is not present in this draft.");
        }

        // Roles are trimmed before deduplication, so " Flow" and "Flow" count once. Comparison is
        // ordinal and case-sensitive, so "flow" and "Flow" stay separate. Sorting makes the
        // resolution order, and so the first unresolved role reported, the same on every run.
        var signalRoles = (profile.Entries ?? new List<ProjectProtocolMapEntryDefinition>())
            .Where(item => item.Enabled && !string.IsNullOrWhiteSpace(item.SignalRole))
            .Select(item => item.SignalRole.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToArray();
        var equipmentRoles = (profile.Entries ?? new List<ProjectProtocolMapEntryDefinition>())
            .Where(item => item.Enabled && !string.IsNullOrWhiteSpace(item.EquipmentPointRole))
            .Select(item => item.EquipmentPointRole.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToArray();

        // With no target kind and no roles, the profile maps absolute signals, so the endpoint's
        // object and device fields are never read.
        if (!profile.TargetSystemObjectKind.HasValue && signalRoles.Length == 0 && equipmentRoles.Length == 0)
        {
            return Result(ProtocolEndpointMapCompatibilityState.AbsoluteMap,
                "This profile uses absolute System Signal identities and does not require an endpoint System object.");
        }

        SystemObjectId? objectId = null;
        // A profile with only equipment point roles skips this block, so it needs no System
        // object.
        if (profile.TargetSystemObjectKind.HasValue || signalRoles.Length > 0)
        {
            if (string.IsNullOrWhiteSpace(endpoint.SystemObjectId))
            {
                return Result(ProtocolEndpointMapCompatibilityState.MissingSystemObject,
                    "Select a System object compatible with " +
                    (profile.TargetSystemObjectKind?.ToString() ?? "a role-resolving scope") + ".");
            }
            // Malformed identifier text is reported as UnknownSystemObject with the constructor's
            // message instead of being thrown.
            try { objectId = new SystemObjectId(endpoint.SystemObjectId); }
            catch (ArgumentException ex) { return Result(ProtocolEndpointMapCompatibilityState.UnknownSystemObject, ex.Message); }

            if (!_signals.TryGetObjectDefinition(objectId.Value, out var objectDefinition))
            {
                return Result(ProtocolEndpointMapCompatibilityState.UnknownSystemObject,
                    $"System object '{objectId}' is not present in the current topology.");
            }
            if (profile.TargetSystemObjectKind.HasValue &&
                objectDefinition.Kind != profile.TargetSystemObjectKind.Value)
            {
                return Result(ProtocolEndpointMapCompatibilityState.TargetKindMismatch,
                    $"Profile '{profile.Id}' requires {profile.TargetSystemObjectKind.Value}; " +
                    $"'{objectDefinition.Id}' is {objectDefinition.Kind}.");
            }
            foreach (var role in signalRoles)
            {
                // The first role that fails ends the analysis. The resolver's own error is
                // preferred, and the generic text is used only when it gives none.
                if (!_signals.TryResolveLogicalRole(objectId.Value, role, out _, out var resolverError))
                {
                    return Result(ProtocolEndpointMapCompatibilityState.UnresolvedRole,
                        resolverError ?? $"Logical role '{role}' cannot be resolved in '{objectId}'.");
                }
            }
        }

        SystemDeviceId? equipmentDeviceId = null;
        if (equipmentRoles.Length > 0)
        {
            if (string.IsNullOrWhiteSpace(endpoint.EquipmentDeviceId))
            {
                return Result(ProtocolEndpointMapCompatibilityState.MissingEquipmentDevice,
                    "Select an equipment owner for this native point-role profile.");
            }
            try { equipmentDeviceId = new SystemDeviceId(endpoint.EquipmentDeviceId); }
            catch (ArgumentException ex) { return Result(ProtocolEndpointMapCompatibilityState.UnknownEquipmentDevice, ex.Message); }

            SystemDeviceDefinition? publishedDevice = null;
            // The device counts as present if it is either passed in as a packaged definition or
            // published in the point registry. Example: with no point registry but a packaged
            // device, the check below passes and analysis stops at the catalog check after it.
            _points?.TryGetDevice(equipmentDeviceId.Value, out publishedDevice);
            if (packagedEquipmentDevice == null && publishedDevice == null)
            {
                return Result(ProtocolEndpointMapCompatibilityState.UnknownEquipmentDevice,
                    $"Equipment device '{equipmentDeviceId}' is not present in the current topology.");
            }
            if (_points == null)
            {
                return Result(ProtocolEndpointMapCompatibilityState.UnknownEquipmentDevice,
                    "The native equipment point catalog is not available for compatibility analysis.");
            }
            foreach (var role in equipmentRoles)
            {
                // Point roles are always resolved through the registry by device id, even when the
                // device is known only from the packaged definition.
                if (!_points.TryResolvePoint(equipmentDeviceId.Value, role, out _))
                {
                    return Result(ProtocolEndpointMapCompatibilityState.UnresolvedEquipmentRole,
                        $"Equipment device '{equipmentDeviceId}' does not define point role '{role}'.");
                }
            }

            var compatibleProfiles = profile.CompatibleEquipmentProfiles ?? new List<ProjectEquipmentProfileCompatibilityDefinition>();
            // A null or empty contract list accepts any equipment profile, so the device's profile
            // reference is not required in that case.
            if (compatibleProfiles.Count > 0)
            {
                EquipmentProfileReference? reference = publishedDevice?.EquipmentProfile;
                // A packaged device with both a profile id and a revision replaces the published
                // device's reference. An invalid packaged id is reported as
                // IncompatibleEquipmentProfile.
                if (packagedEquipmentDevice != null &&
                    !string.IsNullOrWhiteSpace(packagedEquipmentDevice.EquipmentProfileId) &&
                    packagedEquipmentDevice.EquipmentProfileRevision is not null)
                {
                    try
                    {
                        reference = new EquipmentProfileReference(
                            new EquipmentProfileId(packagedEquipmentDevice.EquipmentProfileId),
                            packagedEquipmentDevice.EquipmentProfileRevision.Value);
                    }
                    catch (ArgumentException ex)
                    {
                        return Result(ProtocolEndpointMapCompatibilityState.IncompatibleEquipmentProfile, ex.Message);
                    }
                }
                if (reference == null)
                {
                    return Result(ProtocolEndpointMapCompatibilityState.MissingEquipmentProfile,
                        $"Equipment device '{equipmentDeviceId}' has no versioned equipment profile.");
                }
                // A contract entry that fails to parse counts as non-matching instead of stopping
                // the analysis, so one bad entry cannot hide a valid one. At least one contract
                // must accept the reference.
                if (!compatibleProfiles.Any(contract =>
                {
                    try
                    {
                        var parsed = new EquipmentProfileCompatibilityContract(
                            new EquipmentProfileId(contract.ProfileId),
                            contract.MinimumRevision,
                            contract.MaximumRevision);
                        return parsed.Accepts(reference);
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                }))
                {
                    return Result(ProtocolEndpointMapCompatibilityState.IncompatibleEquipmentProfile,
                        $"Map profile '{profile.Id}' is not compatible with equipment profile '{reference}'.");
                }
            }
        }

        // The counts are of distinct roles. For example, three enabled entries sharing two signal
        // roles report 2.
        return Result(ProtocolEndpointMapCompatibilityState.Compatible,
            $"The endpoint resolves {signalRoles.Length} System role(s) and {equipmentRoles.Length} equipment point role(s).");
    }

    private static ProtocolEndpointMapCompatibilityAnalysis Result(
        ProtocolEndpointMapCompatibilityState state,
        string message)
    {
        return new ProtocolEndpointMapCompatibilityAnalysis(state, message);
    }
}
