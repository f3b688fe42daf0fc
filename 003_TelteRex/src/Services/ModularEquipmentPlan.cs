/*
 * Checks a plant program definition for consistency and turns it into a read-only plan of
 * equipment members and native communication routes. Validate collects Error-severity diagnostics
 * and stops early only when a collection or record is null. Prepare runs Validate and throws if it
 * fails, then builds each member's points from its catalog profile and each assignment's route.
 * Prepare's unchecked lookups and null-forgiving accesses depend on that validation having passed.
 * The constructor indexes routes by channel ID and Unit ID so that Resolve can map an inbound
 * native address back to its route.
 */
using System.IO;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Provider-neutral admission plan for modular equipment. It owns no communication
/// runtime, validates immutable contracts before composition, and resolves inbound
/// native addresses without inventing a new point identity.
/// </summary>
public sealed class ModularEquipmentPlan
{
    /// <summary>
    /// Keyed by channel ID and Unit ID. The tuple's default equality compares the strings
    /// ordinally, so channel IDs match case-sensitively.
    /// </summary>
    private readonly IReadOnlyDictionary<(string ChannelId, int UnitId), ModularEndpointRoute> _routes;

    public IReadOnlyList<ModularEquipmentMember> Equipment { get; }
    public IReadOnlyList<ModularEndpointRoute> Routes { get; }

    private ModularEquipmentPlan(
        List<ModularEquipmentMember> equipment,
        List<ModularEndpointRoute> routes)
    {
        Equipment = equipment.AsReadOnly();
        Routes = routes.AsReadOnly();
        // ToDictionary throws on a repeated key, so construction relies on Validate having
        // rejected repeated channel/Unit ID pairs (DuplicateModuleChannelAddress). The result is
        // copied into a new dictionary and wrapped read-only.
        _routes = new Dictionary<(string, int), ModularEndpointRoute>(
            routes.ToDictionary(route => (route.ChannelId, route.UnitId))
        ).AsReadOnly();
    }

    /// <summary>
    /// Returns null when no assignment uses that channel and Unit ID.
    /// </summary>
    public ModularEndpointRoute? Resolve(string channelId, int unitId)
        => _routes.GetValueOrDefault((channelId, unitId));

    public static ModularEquipmentPlan Prepare(
        ProjectPlantProgramDefinition program)
    {
        // Validation must come first: the steps below ignore the catalog lookup result, force the
        // profile revision and Communication with `!`, and call Single, all assuming the checks in
        // Validate passed.
        PlantProgramValidationResult validation = Validate(program);
        if (!validation.Succeeded)
        {
            // All diagnostic messages are joined with newlines into a single exception message.
            throw new InvalidOperationException(string.Join(
                Environment.NewLine,
                validation.Diagnostics.Select(item => item.Message)
            ));
        }

        var equipment = new List<ModularEquipmentMember>();
        foreach (ProjectPlantModuleDefinition module in program.Modules)
        {
            foreach (ProjectDeviceDefinition definition in module.Equipment)
            {
                // The TryGet result is discarded because Validate reports
                // UnknownModuleEquipmentProfile for any reference the catalog cannot resolve.
                // Reaching this point therefore means the lookup succeeded.
                _ = EquipmentProfileCatalog.Default.TryGet(
                    new EquipmentProfileReference(
                        new EquipmentProfileId(definition.EquipmentProfileId),
                        definition.EquipmentProfileRevision!.Value),
                    out EquipmentProfileDefinition profile);
                var deviceId = new SystemDeviceId(definition.StableId);
                // Each profile role becomes one point, and its ID is built from the device's
                // stable ID and the role name.
                SystemPointDefinition[] points = profile.PointRoles
                    .Select(role => new SystemPointDefinition(
                        SystemPointId.Create(deviceId, role.Role),
                        deviceId,
                        role.Role,
                        role.DisplayName,
                        role.Category,
                        role.DataType,
                        role.EngineeringUnit,
                        role.Access,
                        role.Description))
                    .ToArray();
                equipment.Add(new ModularEquipmentMember(
                    module.InstanceId,
                    module.DisplayName,
                    definition.StableId,
                    definition.DisplayName,
                    definition.Model,
                    profile.Id.Value,
                    profile.Revision,
                    Array.AsReadOnly(points)
                ));
            }
        }

        var routes = new List<ModularEndpointRoute>();
        foreach (ProjectModuleEndpointAssignment assignment in program.Communication!.Assignments)
        {
            // Single cannot fail here: Validate rejects duplicate channel IDs and assignments that
            // name a missing channel.
            ProjectProtocolChannelDefinition channel = program.Communication.Channels
                .Single(item => item.Id == assignment.ChannelId);
            // The target kind is tested inside each predicate, so only one of member and io can be
            // non-null. For an Equipment assignment the I/O search yields null, and for an Io
            // assignment the equipment search yields null.
            ModularEquipmentMember? member = equipment.FirstOrDefault(item =>
                assignment.TargetKind == ModularEndpointTargetKind.Equipment
                && item.DeviceId == assignment.TargetId);
            ProjectIoInstanceDefinition? io = program.IoInstances.FirstOrDefault(item =>
                assignment.TargetKind == ModularEndpointTargetKind.Io
                && item.Id == assignment.TargetId);
            // For I/O targets the owner is the instance's OwnerModuleId, which Validate required
            // to name an existing module. Single relies on module instance IDs being unique.
            string ownerId = member?.ModuleId ?? io!.OwnerModuleId;
            ProjectPlantModuleDefinition module = program.Modules
                .Single(module => module.InstanceId == ownerId);
            // The label joins module and target names with their IDs. For example, module "Line A"
            // with ID "m1" and device "Comp 1" with ID "c1" gives "Line A [m1] / Comp 1 [c1]".
            routes.Add(new ModularEndpointRoute(
                assignment.Id,
                channel.Id,
                channel.DisplayName,
                channel.Protocol,
                channel.Mode,
                assignment.UnitId,
                assignment.TargetKind,
                assignment.TargetId,
                ownerId,
                $"{module.DisplayName} [{ownerId}] / {member?.DisplayName ?? io!.DisplayName} [{assignment.TargetId}]",
                member?.ProfileId ?? io!.ProfileId));
        }

        return new ModularEquipmentPlan(equipment, routes);
    }

    public static PlantProgramValidationResult Validate(
        ProjectPlantProgramDefinition program)
    {
        var diagnostics = new List<PlantProgramDiagnostic>();
        // Every diagnostic is recorded as an Error, so any single call makes the result
        // unsuccessful.
        void Add(string code, string text, string? module = null)
        {
            diagnostics.Add(new PlantProgramDiagnostic(
                PlantTopologyDiagnosticSeverity.Error,
                code,
                text,
                module));
        }

        // Null collections and null records are checked up front so that every later check can
        // dereference them freely. If any are found, only this one diagnostic is returned and no
        // other check runs.
        if (program.Modules == null
            || program.IoInstances == null
            || program.Communication?.Channels == null
            || program.Communication.Assignments == null
            || program.Modules.Any(module =>
            module == null
            || module.Equipment == null
            || module.CompressorBehaviors == null
            || module.Equipment.Any(device =>
            device == null
            || device.Capabilities == null
            || device.DeviceMapOverrides == null))
            || program.IoInstances.Any(io => io == null)
            || program.Communication.Channels.Any(channel =>
            channel == null || channel.TransportSettings == null)
            || program.Communication.Assignments.Any(assignment => assignment == null))
        {
            Add("InvalidModuleEquipmentRecords",
                "Module equipment and communication collections must contain complete records.");
            return new PlantProgramValidationResult(
                false,
                diagnostics.AsReadOnly());
        }

        (ProjectPlantModuleDefinition Module, ProjectDeviceDefinition Device)[] owned =
            program.Modules
                .SelectMany(module => module.Equipment.Select(device => (Module: module, Device: device)))
                .ToArray();
        foreach (ProjectPlantModuleDefinition module in program.Modules)
        {
            foreach (KeyValuePair<string, ProjectModularCompressorBehavior> behavior in
                     module.CompressorBehaviors)
            {
                // A behavior key must equal, ordinally, the stable ID of equipment in the same
                // module. Behaviors keyed to equipment in another module are reported as missing
                // owners.
                ProjectDeviceDefinition? owner = module.Equipment.FirstOrDefault(device =>
                    device.StableId == behavior.Key);
                if (owner == null)
                {
                    Add(
                        "MissingCompressorBehaviorOwner",
                        $"Behavior '{behavior.Key}' must belong to equipment in its module.",
                        module.InstanceId);
                    continue;
                }
                try
                {
                    // Read is called only to see whether it throws. Exceptions of the listed types
                    // become diagnostics, while any other exception propagates out of Validate.
                    _ = ModularCompressorBehaviorService.Read(behavior.Value, owner);
                }
                catch (Exception exception) when (
                    exception is InvalidDataException or
                    System.Text.Json.JsonException or ArgumentException)
                {
                    Add(
                        "InvalidCompressorBehavior",
                        $"{owner.DisplayName}: {exception.Message}",
                        module.InstanceId);
                }
            }
        }
        // Module instance IDs must be non-blank, free of leading or trailing whitespace, and
        // unique under ordinal comparison. For example, "m1 " fails the trim test, and two modules
        // both named "m1" fail the count test.
        if (program.Modules.Any(module => string.IsNullOrWhiteSpace(module.InstanceId)
            || module.InstanceId != module.InstanceId.Trim())
            || program.Modules.Select(module => module.InstanceId)
                .Distinct(StringComparer.Ordinal)
                .Count() != program.Modules.Count)
            Add("InvalidEquipmentModuleOwner", "Equipment ownership requires unique, valid module identities.");
        // Reports each stable ID used more than once, whether the repeats fall within one module
        // or across modules.
        foreach (var group in owned.GroupBy(item => item.Device.StableId, StringComparer.Ordinal)
                     .Where(group => group.Count() > 1))
            Add("DuplicateModuleEquipment", $"Equipment '{group.Key}' must have one owner and one stable identity.");
        foreach ((ProjectPlantModuleDefinition module, ProjectDeviceDefinition device) in owned)
        {
            if (!Identity(device.StableId) || string.IsNullOrWhiteSpace(device.DisplayName))
                Add("InvalidModuleEquipmentIdentity", "Equipment requires a stable ID and display name.", module.InstanceId);
            // A device ID equal to any I/O instance ID is rejected even though assignments also
            // carry a target kind.
            if (program.IoInstances.Any(io => io.Id == device.StableId))
                Add("ModuleDeviceIdentityCollision", $"Equipment '{device.StableId}' also identifies an I/O instance.", module.InstanceId);
            // Devices may not carry their own ConnectionId or UnitId. Addressing must come only
            // from channel assignments.
            if (!string.IsNullOrEmpty(device.ConnectionId) || device.UnitId.HasValue)
                Add("DuplicateEquipmentDeployment",
                    $"Equipment '{device.StableId}' must use project channel assignments, not embedded ConnectionId/UnitId.",
                    module.InstanceId);
            // `is not > 0` rejects both a missing revision and a non-positive one, and
            // short-circuiting means `.Value` is read only when a positive revision exists. The
            // kind and capability checks in the else-if branches run only once the profile has
            // resolved.
            if (!Identity(device.EquipmentProfileId) || device.EquipmentProfileRevision is not > 0 ||
                !EquipmentProfileCatalog.Default.TryGet(
                    new EquipmentProfileReference(new EquipmentProfileId(device.EquipmentProfileId),
                        device.EquipmentProfileRevision.Value),
                    out EquipmentProfileDefinition profile))
            {
                Add("UnknownModuleEquipmentProfile",
                    $"Equipment '{device.StableId}' requires a supported explicit profile and revision.", module.InstanceId);
            }
            else if (!profile.SupportedDeviceKinds.Contains(device.DeviceKind, StringComparer.OrdinalIgnoreCase))
                Add("ModuleEquipmentKindMismatch",
                    $"Profile '{profile.Id}' does not support '{device.DeviceKind}'.", module.InstanceId);
            else if (profile.RequiredCapabilities.Any(capability
                         => !device.Capabilities.Contains(capability)))
                Add("ModuleEquipmentCapabilityMismatch",
                    $"Equipment '{device.StableId}' lacks a capability required by '{profile.Id}'.", module.InstanceId);
            // Everything below applies only to devices whose kind is "Compressor", compared
            // case-insensitively.
            if (!string.Equals(device.DeviceKind, "Compressor", StringComparison.OrdinalIgnoreCase))
                continue;
            // A compressor's model, together with its map overrides, must resolve to a built-in
            // profile whose ID equals the declared profile ID. Only the IDs are compared, not the
            // revisions.
            if (string.IsNullOrWhiteSpace(device.Model) ||
                !EquipmentProfileCatalog.Default.TryResolveBuiltInReference(
                    device.DeviceKind,
                    device.Model,
                    device.DeviceMapOverrides,
                    out EquipmentProfileReference builtInProfile) ||
                builtInProfile.Id.Value != device.EquipmentProfileId)
            {
                Add("ModuleCompressorProfileMismatch",
                    $"Compressor '{device.StableId}' model and profile do not match.", module.InstanceId);
            }
        }

        foreach (var group in program.Communication.Channels.GroupBy(channel => channel.Id, StringComparer.Ordinal)
                     .Where(group => group.Count() > 1))
            Add("DuplicateModuleChannel", $"Channel '{group.Key}' is duplicated.");
        foreach (ProjectProtocolChannelDefinition channel in program.Communication.Channels)
        {
            if (!Identity(channel.Id) || string.IsNullOrWhiteSpace(channel.DisplayName) ||
                !Enum.IsDefined(channel.Protocol) || !Enum.IsDefined(channel.Mode))
                Add("InvalidModuleChannel", "Each channel needs a stable ID, name, protocol and operating role.");
            // Transport parsing is skipped when every setting is "autoStart" with a value that
            // parses to false. An empty settings dictionary is also skipped, because Any over no
            // entries is false. A single other key, or autoStart "true", triggers the check.
            if (channel.TransportSettings.Any(pair =>
                    pair.Key != "autoStart" ||
                    !bool.TryParse(pair.Value, out bool autoStart) ||
                    autoStart))
            {
                try
                {
                    _ = ModularNativeChannelSettings.FromChannel(channel);
                }
                catch (Exception exception) when (exception is ArgumentException 
                    or FormatException or OverflowException)
                {
                    Add("ModuleTransportNotAvailable", $"Channel '{channel.Id}': {exception.Message}");
                }
            }
        }
        // Assignment IDs must be unique under ordinal comparison.
        foreach (var group in program.Communication.Assignments.GroupBy(item => item.Id, StringComparer.Ordinal)
                     .Where(group => group.Count() > 1))
            Add("DuplicateModuleEndpoint", $"Endpoint assignment '{group.Key}' is duplicated.");
        // Two assignments on the same channel with the same Unit ID would make Resolve ambiguous.
        // This check is also what lets the constructor's ToDictionary succeed.
        foreach (var group in program.Communication.Assignments
                     .GroupBy(item => (item.ChannelId, item.UnitId))
                     .Where(group => group.Count() > 1))
            Add("DuplicateModuleChannelAddress", $"Channel '{group.Key.ChannelId}' repeats Unit ID {group.Key.UnitId}.");
        // Each target may have at most one native assignment, counted per kind and ID pair.
        foreach (var group in program.Communication.Assignments
                     .GroupBy(item => (item.TargetKind, item.TargetId))
                     .Where(group => group.Count() > 1))
            Add("DuplicateModuleDeviceEndpoint",
                $"Device '{group.Key.TargetId}' has multiple native assignments; select one native channel.");
        foreach (ProjectModuleEndpointAssignment assignment in program.Communication.Assignments)
        {
            // Unit IDs outside 1 to 247 are rejected, so 0 and 248 both fail.
            if (!Identity(assignment.Id) || !Enum.IsDefined(assignment.TargetKind) ||
                assignment.UnitId is < 1 or > 247)
                Add("InvalidModuleEndpoint",
                    "A native endpoint requires a stable ID, supported target kind and Unit ID 1–247.");
            if (!program.Communication.Channels.Any(channel => channel.Id == assignment.ChannelId))
                Add("MissingModuleEndpointChannel",
                    $"Endpoint '{assignment.Id}' references missing channel '{assignment.ChannelId}'.");
            // An I/O target must exist and its owning module must also exist. Any undefined target
            // kind counts as missing, which also produces a second diagnostic alongside
            // InvalidModuleEndpoint.
            bool exists = assignment.TargetKind switch
            {
                ModularEndpointTargetKind.Equipment => owned.Any(item => item.Device.StableId == assignment.TargetId),
                ModularEndpointTargetKind.Io => program.IoInstances.Any(
                    io => io.Id == assignment.TargetId &&
                        program.Modules.Any(module => module.InstanceId == io.OwnerModuleId)),
                _ => false
            };
            if (!exists)
                Add("MissingModuleEndpointTarget",
                    $"Endpoint '{assignment.Id}' references missing {assignment.TargetKind} '{assignment.TargetId}'.");
        }
        // Success means no diagnostic at all was recorded.
        return new PlantProgramValidationResult(
            diagnostics.Count == 0,
            diagnostics.AsReadOnly());
    }

    /// <summary>
    /// An identity must be non-blank, have no surrounding whitespace, and be accepted by the
    /// SystemDeviceId constructor. Only an ArgumentException from that constructor is turned into
    /// false.
    /// </summary>
    private static bool Identity(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value != value.Trim())
            return false;
        try
        {
            _ = new SystemDeviceId(value);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
