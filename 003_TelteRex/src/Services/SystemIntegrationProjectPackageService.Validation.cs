/*
 * Checks a non-modular system-integration project package and returns every problem found as an
 * ordered list of error, warning and information diagnostics, plus a validity flag. Modular-signal
 * packages are handed off whole to their own validator, and a non-modular package that asks for
 * scoped I/O is rejected at once. Before checking anything, the method fills a null point-identity
 * list, legacy-route migration and decision list with empty instances, so the package passed in is
 * changed. Checks then run in a fixed order: references, equipment environment, schema,
 * identities, connections, devices, endpoints, plant topology, system model, legacy routes,
 * compiled bindings and projections, system points, graph, timing, ownership and activation
 * safety. Most checks only append and carry on, so a single call reports every problem at once.
 */
using System.IO;
using TelteRex.DevicePoints;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// One table-limit evaluator per service instance, used by the local capacity check near the
    /// end of Validate for each compiled protocol endpoint.
    /// </summary>
    private readonly ProtocolTableLimitService _protocolTableLimitService = new();

    /// <summary>
    /// Only Error-severity diagnostics make the result invalid, so warnings and information entries
    /// are reported without blocking the package.
    /// </summary>
    public ProjectPackageValidationResult Validate(SystemIntegrationProjectPackage package)
    {
        // A null package throws here instead of becoming a diagnostic.
        ArgumentNullException.ThrowIfNull(package);
        // Modular packages return here, so none of the checks below run for them.
        if (ModularSignalPackageService.IsModular(package)) return ModularSignalPackageService.Validate(package);

        // A package with a ProjectKind, or with any plant-program I/O instances, returns a result
        // that holds only this one error; later checks are not run.
        if (package.ProjectKind is not null || package.PlantProgram?.IoInstances?.Count > 0)
            return new(false, [new(ProjectDiagnosticSeverity.Error, "UnsupportedProjectProfile", "Scoped I/O programs require the modular-signals project profile and workspace.")]);

        package.SystemPointIdentities ??= [];
        package.LegacyRouteMigration ??= new ProjectLegacyRouteMigrationDefinition();
        package.LegacyRouteMigration.Decisions ??= [];
        // Every check below appends to this list, so the order of the checks is the order of the
        // report.
        List<ProjectPackageDiagnostic> diagnostics = [];
        // A reference test is optional; when present, any message its validator returns becomes an
        // error.
        var referenceTest = package.ReferenceTest;
        if (referenceTest is not null)
        {
            if (ProjectReferenceTestService.Validate(referenceTest) is { } message)
            {
                diagnostics.Add(new(ProjectDiagnosticSeverity.Error, "InvalidReferenceTest",
                    message));
            }
        }
        // A retained comparison reference fails if its own validation fails or if it tested
        // another system. A null TestedProject yields a null id, which does not match the
        // package's system id, so that case is also reported as invalid.
        var comparisonReference = package.ComparisonReference;
        if (comparisonReference is not null)
        {
            if (ProjectReferenceTestService.Validate(comparisonReference) is not null
                || comparisonReference.TestedProject?.System.Id != package.System.Id)
            {
                diagnostics.Add(new(ProjectDiagnosticSeverity.Error, "InvalidComparisonReference",
                    "The retained comparison reference is invalid or belongs to a different system."));
            }
        }
        // Contract and operator-preference diagnostics are added with whatever severity their
        // producers assigned.
        diagnostics.AddRange(ProjectSystemDesignService.ValidateContract(package));
        diagnostics.AddRange(ValidateOperatorPreferences(package));
        if (package.EquipmentEnvironment is not null)
            diagnostics.AddRange(ProjectPortableEnvironment.Validate(package.EquipmentEnvironment));
        var equipmentEnvironment = package.EquipmentEnvironment;
        if (equipmentEnvironment is not null)
        {
            // Only the exact string "1.0" is accepted; "1.0.0" or "1" fail this comparison.
            if (equipmentEnvironment.SchemaVersion != "1.0")
                Add("UnsupportedEquipmentEnvironment", "The equipment environment version is not supported.");
            // The empty branch marks the accepted case: between one and eight entries, none null,
            // and the numbers sorted equal 1..Count. For example, numbers {2,1,3} sort to 1,2,3,
            // which matches Range(1,3) and passes. {1,3} sorts to 1,3, which does not match 1,2
            // and is reported, as is a null or empty list.
            if (equipmentEnvironment.Compressors is { Count: >= 1 and <= 8 } compressors
                && !compressors.Any(item => item is null)
                && compressors.Select(item => item.CompressorNumber).OrderBy(number => number)
                    .SequenceEqual(Enumerable.Range(1, compressors.Count)))
            {
            }
            else
                Add("InvalidEquipmentCompressors", "The equipment environment requires consecutive compressor numbers from 1 to 8.");
            // Argument, XML and invalid-data exceptions from point-configuration checks become a
            // diagnostic that carries the exception message; other exception types still propagate
            // out of Validate.
            try { PointConfigFunctionService.ValidateProjectConfiguration(equipmentEnvironment.IoPointConfiguration); }
            catch (Exception exception) when (exception is ArgumentException or System.Xml.XmlException or InvalidDataException)
            {
                Add("InvalidEquipmentPointConfiguration", exception.Message);
            }
        }

        // Version.TryParse needs at least a major and minor part, so "9.1" is accepted but a bare
        // "9" or "10" is not. Any major outside 8, 9 and 10 falls to the error branch.
        if (Version.TryParse(package.SchemaVersion, out var schemaVersion) &&
            schemaVersion.Major is 8 or 9 or 10)
        {
        }
        else
        {
            Add("UnsupportedSchema", $"Schema '{package.SchemaVersion}' is not supported. This build accepts " +
                "project schemas 8.x, 9.x and 10.x.");
        }

        // schemaVersion is null when parsing failed, so this check is skipped for an unparsable
        // schema. It applies only to schema-10 packages whose environment uses state-based
        // simulation but carries no behavior assets.
        if (schemaVersion?.Major == 10
            && equipmentEnvironment is not null
            && ProjectPortableEnvironment.UsesStateBased(equipmentEnvironment)
            && equipmentEnvironment.BehaviorAssets is null)
        {
            Add("MissingPortableBehavior", "Prepared projects require embedded behavior for state-based simulation. Review and save the preparation first.");
        }

        try
        {
            // The id object is built only to validate the format; its constructor's
            // ArgumentException message becomes the diagnostic text.
            _ = new SystemConnectionId(package.System.Id);
        }
        catch (ArgumentException exception)
        {
            Add("InvalidSystemIdentity", exception.Message);
        }

        if (string.IsNullOrWhiteSpace(package.System.Name))
        {
            Add("MissingSystemName", "The project requires a system name.");
        }

        // Grouping is ordinal and case-sensitive, so "Line-A" and "line-a" count as distinct. Each
        // duplicated id is reported once, however many copies exist.
        foreach (var duplicate in package.Connections
            .GroupBy(item => item.StableId, StringComparer.Ordinal)
            .Where(item => item.Count() > 1))
        {
            Add("DuplicateConnection", $"Connection '{duplicate.Key}' is duplicated.");
        }

        // This set of connection ids is what the device loop checks device connection references
        // against.
        var connectionIds = package.Connections.Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
        foreach (var connection in package.Connections)
        {
            try
            {
                _ = new SystemConnectionId(connection.StableId);
            }
            catch (ArgumentException exception)
            {
                Add("InvalidConnectionIdentity", exception.Message);
            }

            // The connection type matches case-insensitively; a TCP port must be in 1..65535, so 0
            // and 70000 both fail.
            if (connection.ConnectionType.Equals("Tcp", StringComparison.OrdinalIgnoreCase) &&
                (connection.TcpPort <= 0 || connection.TcpPort > 65535))
            {
                Add("InvalidTcpPort", $"Connection '{connection.StableId}' has invalid TCP port {connection.TcpPort}.");
            }

            // RTU connections need a positive baud rate; TCP connections are not checked for it.
            if (connection.ConnectionType.Equals("Rtu", StringComparison.OrdinalIgnoreCase) &&
                connection.BaudRate <= 0)
            {
                Add("InvalidBaudRate", $"Connection '{connection.StableId}' has invalid baud rate {connection.BaudRate}.");
            }
        }

        // Device ids are checked for duplicates the same ordinal way as connection ids.
        foreach (var duplicate in package.Devices
            .GroupBy(item => item.StableId, StringComparer.Ordinal)
            .Where(item => item.Count() > 1))
        {
            Add("DuplicateDevice", $"Device '{duplicate.Key}' is duplicated.");
        }

        // This device-id set is used again by the topology, system-point and graph checks further
        // down, not only by the loop below.
        var deviceIds = package.Devices.Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
        foreach (var device in package.Devices)
        {
            // A malformed device id is reported and the other checks for the device still run.
            try { _ = new SystemDeviceId(device.StableId); } catch (ArgumentException exception) { Add("InvalidDeviceIdentity", exception.Message); }
            // A device whose ConnectionId is not a packaged connection id is reported, matched
            // ordinally.
            if (!connectionIds.Contains(device.ConnectionId))
                Add("UnknownDeviceConnection", $"Device '{device.StableId}' refers to unknown connection '{device.ConnectionId}'.");
            // A null capability list is treated as empty, so it triggers neither the capability
            // checks here nor a failure.
            var capabilities = device.Capabilities ?? [];
            // Enum.IsDefined catches numeric values that have no named member, such as an
            // out-of-range number read from a file.
            foreach (var invalidCapability in capabilities.Where(item => !Enum.IsDefined(item)))
                Add("InvalidDeviceCapability", $"Device '{device.StableId}' declares unsupported capability '{invalidCapability}'.");
            // Each repeated capability is reported once per device, whatever its repeat count.
            foreach (var duplicate in capabilities.GroupBy(item => item).Where(group => group.Count() > 1))
                Add("DuplicateDeviceCapability", $"Device '{device.StableId}' declares capability '{duplicate.Key}' more than once.");
            // Revision 0 or below is invalid, 1 is accepted, and anything above 1 is also added as
            // an error, despite the message about keeping the active runtime.
            if (device.BuiltInTemplateRevision < 1)
                Add("InvalidTemplateRevision", $"Device '{device.StableId}' has invalid template revision {device.BuiltInTemplateRevision}.");
            else if (device.BuiltInTemplateRevision > 1)
                Add("UnsupportedTemplateRevision", $"Device '{device.StableId}' requires built-in template revision {device.BuiltInTemplateRevision}; " +
                    "this build supports revision 1. The active runtime will be retained.");
            // Equipment-profile findings are copied with their own code and message; any severity
            // other than Error or Warning becomes Information.
            foreach (var profileDiagnostic in _equipmentProfiles.Analyze(device).Diagnostics)
                diagnostics.Add(new(profileDiagnostic.Severity switch
                {
                    EquipmentProfileDiagnosticSeverity.Error => ProjectDiagnosticSeverity.Error,
                    EquipmentProfileDiagnosticSeverity.Warning => ProjectDiagnosticSeverity.Warning,
                    _ => ProjectDiagnosticSeverity.Information
                }, profileDiagnostic.Code, profileDiagnostic.Message));
        }

        // Devices without a Unit ID are left out; the rest clash only when both connection and
        // Unit ID match, so one Unit ID may be reused on different connections.
        foreach (var duplicate in package.Devices
            .Where(item => item.UnitId is not null)
            .GroupBy(item => (item.ConnectionId, item.UnitId))
            .Where(item => item.Count() > 1))
        {
            Add("DuplicateUnitId", $"Connection '{duplicate.Key.ConnectionId}' contains duplicate Unit ID {duplicate.Key.UnitId}.");
        }

        // A missing protocol section or endpoint list gives an empty loop; endpoints with no
        // equipment owner are skipped.
        foreach (var endpoint in package.Protocol?.Endpoints ?? [])
        {
            if (string.IsNullOrWhiteSpace(endpoint.EquipmentDeviceId)) continue;
            // The first matching device is used; duplicate device ids were already reported above.
            var owner = package.Devices.FirstOrDefault(item => string.Equals(item.StableId, endpoint.EquipmentDeviceId, StringComparison.Ordinal));
            if (owner is null)
            {
                Add("UnknownEndpointEquipmentDevice",
                    $"Protocol endpoint '{endpoint.Id}' refers to unknown equipment device '{endpoint.EquipmentDeviceId}'.");
                // With no owner, the capability and profile checks cannot run for this endpoint.
                continue;
            }
            if (!(owner.Capabilities ?? []).Contains(EquipmentDeviceCapability.ProtocolServer))
                Add("EndpointEquipmentRequiresProtocolServer",
                    $"Protocol endpoint '{endpoint.Id}' equipment owner '{owner.StableId}' does not declare the ProtocolServer capability.");
            // If the endpoint's map profile is not found, or lists no compatible equipment
            // profiles, the profile check below is skipped entirely.
            var mapProfile = (package.Protocol?.MapProfiles ?? [])
                .FirstOrDefault(item => string.Equals(item.Id, endpoint.MapProfileId, StringComparison.Ordinal));
            var compatibilityProfiles = mapProfile?.CompatibleEquipmentProfiles ?? [];
            if (compatibilityProfiles.Count > 0)
            {
                // A map profile that restricts equipment needs the owner to have both a profile id
                // and a revision; lacking either ends this endpoint's checks here.
                if (string.IsNullOrWhiteSpace(owner.EquipmentProfileId)
                    || owner.EquipmentProfileRevision is null)
                {
                    Add("EndpointEquipmentProfileRequired",
                        $"Protocol endpoint '{endpoint.Id}' map profile '{mapProfile!.Id}' requires an " +
                        $"explicit equipment profile on device '{owner.StableId}'.");
                    continue;
                }
                try
                {
                    // Building the profile reference or a contract can throw ArgumentException for
                    // bad ids or revision ranges; that is caught below as a contract diagnostic.
                    var actual = new EquipmentProfileReference(new(owner.EquipmentProfileId),
                        owner.EquipmentProfileRevision.Value);
                    // The owner passes if any single listed contract accepts its profile and
                    // revision; only when none does is an incompatibility reported.
                    if (!compatibilityProfiles.Any(contract =>
                        new EquipmentProfileCompatibilityContract(new(contract.ProfileId),
                            contract.MinimumRevision, contract.MaximumRevision).Accepts(actual)))
                        Add("EndpointEquipmentProfileIncompatible",
                            $"Protocol endpoint '{endpoint.Id}' map profile '{mapProfile!.Id}' is not compatible with equipment profile '{actual}'.");
                }
                catch (ArgumentException exception)
                {
                    Add("InvalidEndpointEquipmentProfileContract", exception.Message);
                }
            }
        }

        var topology = package.PlantTopology;
        // All topology checks below run only when the topology defines at least one compressor.
        if (topology is { Compressors.Count: > 0 })
        {
            // Topology-service findings are mapped to project severities the same way as profile
            // findings, with unknown severities becoming Information.
            foreach (var diagnostic in PlantIntegrationTopologyService.Validate(package.PlantTopology!).Diagnostics)
            {
                var severity = diagnostic.Severity switch
                {
                    PlantTopologyDiagnosticSeverity.Error => ProjectDiagnosticSeverity.Error,
                    PlantTopologyDiagnosticSeverity.Warning => ProjectDiagnosticSeverity.Warning,
                    _ => ProjectDiagnosticSeverity.Information
                };
                diagnostics.Add(new(severity, diagnostic.Code, diagnostic.Message));
            }
            // Compressor devices are picked by DeviceKind "Compressor", compared
            // case-insensitively.
            var compressorDeviceIds = package.Devices
                .Where(item => string.Equals(item.DeviceKind, "Compressor", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
            // Every topology compressor must point at a device of that kind; a fan or unknown
            // device id is reported the same way.
            foreach (var compressor in package.PlantTopology!.Compressors)
                if (!compressorDeviceIds.Contains(compressor.StableDeviceId))
                    Add("UnpackagedTopologyCompressor",
                        $"Topology compressor C{compressor.Number} refers to device '{compressor.StableDeviceId}', which is not a packaged compressor.");
            // The count compares distinct compressor devices with topology entries. For example,
            // three topology compressors and two compressor devices give a mismatch, even if every
            // reference resolves.
            if (package.PlantTopology.Compressors.Count != compressorDeviceIds.Count)
                Add("TopologyCompressorCountMismatch",
                    $"Topology defines {package.PlantTopology.Compressors.Count} compressor(s), but the package contains {compressorDeviceIds.Count} compressor device(s).");

            // Fan-bank members are checked in two steps: first whether the id is packaged at all,
            // then whether that device is a Fan, so each member gets at most one diagnostic.
            var fanDeviceIds = package.Devices
                .Where(item => string.Equals(item.DeviceKind, "Fan", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
            foreach (var bank in package.PlantTopology.FanBanks ?? [])
                foreach (var fanDeviceId in bank.EquipmentDeviceIds ?? [])
                {
                    if (!deviceIds.Contains(fanDeviceId))
                        Add("UnpackagedFanEquipment",
                            $"Fan bank {bank.Number} refers to equipment device '{fanDeviceId}', which is not packaged. " +
                            "Fan-bank membership uses stable equipment IDs (for example fan-1), not Modbus Unit IDs. " +
                            "Leave membership empty for an aggregate-only bank, or add and stage a matching DeviceKind Fan in Equipment management first.");
                    else if (!fanDeviceIds.Contains(fanDeviceId))
                        Add("InvalidFanEquipmentKind",
                            $"Fan bank {bank.Number} equipment device '{fanDeviceId}' is not packaged as DeviceKind Fan.");
                }

            // Pump ids are gathered the same way for the water-system checks below.
            var pumpDeviceIds = package.Devices.Where(item =>
                    string.Equals(item.DeviceKind, "Pump", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
            // When no water systems are listed, one synthetic "Evaporator" system wrapping the
            // topology's single water confirmation is checked instead, so its pump list is
            // validated in either layout.
            foreach (var water in package.PlantTopology.WaterSystems is { Count: > 0 } waterSystems ? waterSystems : [new()
            {
                Id = "Evaporator",
                DisplayName = "Evaporator Water System",
                Confirmation = package.PlantTopology.WaterConfirmation ?? new()
            }])
            {
                // Null confirmation or a null pump list gives nothing to check.
                foreach (var pumpDeviceId in water.Confirmation?.PumpEquipmentDeviceIds ?? [])
                {
                    if (!deviceIds.Contains(pumpDeviceId))
                        Add("UnpackagedPumpEquipment",
                            water.Id + "-water pump aggregate refers to equipment device '" + pumpDeviceId + "', which is not packaged.");
                    else if (!pumpDeviceIds.Contains(pumpDeviceId))
                        Add("InvalidPumpEquipmentKind",
                            water.Id + "-water pump equipment device '" + pumpDeviceId + "' is not packaged as DeviceKind Pump.");
                }
            }

            // Cooling-tower members follow the same two-step packaged-then-kind check as fans and
            // pumps.
            var towerDeviceIds = package.Devices.Where(item =>
                    string.Equals(item.DeviceKind, "CoolingTower", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
            foreach (var tower in package.PlantTopology.CoolingTowers ?? [])
                foreach (var towerDeviceId in tower.EquipmentDeviceIds ?? [])
                {
                    if (!deviceIds.Contains(towerDeviceId))
                        Add("UnpackagedCoolingTowerEquipment",
                            $"Cooling tower {tower.Number} refers to equipment device '{towerDeviceId}', which is not packaged.");
                    else if (!towerDeviceIds.Contains(towerDeviceId))
                        Add("InvalidCoolingTowerEquipmentKind",
                            $"Cooling tower {tower.Number} equipment device '{towerDeviceId}' is not packaged as DeviceKind CoolingTower.");
                }

            // Both "Valve" and "EXV" devices count as valves, for valve groups and for the
            // modulating valves further down.
            var valveDeviceIds = package.Devices.Where(item =>
                    string.Equals(item.DeviceKind, "Valve", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.DeviceKind, "EXV", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
            // Only groups returned by ActiveValveGroups are checked, and within them only enabled
            // valves that name a device.
            foreach (var group in ActiveValveGroups(package.PlantTopology!))
            {
                foreach (var valve in group.Valves.Where(item => item.Enabled && !string.IsNullOrWhiteSpace(item.EquipmentDeviceId)))
                {
                    if (!deviceIds.Contains(valve.EquipmentDeviceId!))
                        Add("UnpackagedValveEquipment",
                            $"Valve group '{group.DisplayName}' refers to equipment device '{valve.EquipmentDeviceId}', which is not packaged.");
                    else if (!valveDeviceIds.Contains(valve.EquipmentDeviceId!))
                        Add("InvalidValveEquipmentKind",
                            $"Valve group '{group.DisplayName}' equipment device '{valve.EquipmentDeviceId}' is not packaged as DeviceKind Valve or EXV.");
                }
            }
            // This gathers bypass valves of enabled towers and circuit relief valves into one list
            // of (label, device id) pairs. A circuit with a null relief is skipped, as is one of
            // type NotUsed. Blank device ids are dropped
            // afterwards.
            foreach (var reference in (package.PlantTopology!.CoolingTowers ?? [])
                .Where(item => item.Enabled && item.BypassValve?.Enabled == true)
                .Select(item => ($"Cooling tower {item.Number} bypass", item.BypassValve!.EquipmentDeviceId))
                .Concat((package.PlantTopology.Circuits)
                    .Where(item => item.PressureRatioRelief is not null && item.PressureRatioRelief.Type != "NotUsed")
                    .Select(item => ($"Circuit {item.Number} pressure-ratio relief", item.PressureRatioRelief!.EquipmentDeviceId)))
                .Where(item => !string.IsNullOrWhiteSpace(item.Item2)))
            {
                // Each gathered valve reference must be a packaged device and of kind Valve or
                // EXV; the first failing step decides the diagnostic.
                if (!deviceIds.Contains(reference.Item2))
                    Add("UnpackagedModulatingValveEquipment",
                        $"{reference.Item1} refers to equipment device '{reference.Item2}', which is not packaged.");
                else if (!valveDeviceIds.Contains(reference.Item2))
                    Add("InvalidModulatingValveEquipmentKind",
                        $"{reference.Item1} equipment device '{reference.Item2}' is not packaged as DeviceKind Valve or EXV.");
            }

            // Only adapters with a raw binding are checked, and only that their device id is
            // packaged.
            foreach (var adapter in package.PlantTopology.ProtocolAdapters ?? [])
            {
                if (adapter.RawBinding is not null && !deviceIds.Contains(adapter.RawBinding.StableDeviceId))
                    Add("UnpackagedProtocolAdapterDevice", $"Protocol adapter '{adapter.Id}' refers to device '{adapter.RawBinding.StableDeviceId}', which is not packaged.");
            }
        }

        // A missing system model falls back to a newly constructed definition, so the checks below
        // run against it instead of testing for null.
        var systemModel = package.SystemModel ?? new ProjectSystemModelDefinition();
        // Object and signal ids are checked for duplicates ordinally, each repeated id reported
        // once.
        foreach (var duplicate in systemModel.Objects.GroupBy(item => item.Id, StringComparer.Ordinal).Where(item => item.Count() > 1))
            Add("DuplicateSystemObject", $"System object '{duplicate.Key}' is duplicated.");
        foreach (var duplicate in systemModel.Signals.GroupBy(item => item.Id, StringComparer.Ordinal).Where(item => item.Count() > 1))
            Add("DuplicateSystemSignal", $"System Signal '{duplicate.Key}' is duplicated.");
        // Signals without a role are skipped; a role may repeat across owners but not twice under
        // the same owner.
        foreach (var duplicate in systemModel.Signals.Where(item => !string.IsNullOrWhiteSpace(item.LogicalRole))
            .GroupBy(item => (item.OwnerId, item.LogicalRole))
            .Where(item => item.Count() > 1))
        {
            Add("DuplicateSystemSignalRole", $"System object '{duplicate.Key.OwnerId}' has duplicate logical role '{duplicate.Key.LogicalRole}'.");
        }
        // A legacy point may be aliased to only one System Signal; two aliases for the same point
        // id are reported once.
        foreach (var duplicate in systemModel.CompatibilityAliases.GroupBy(item => item.LegacyPointId, StringComparer.Ordinal)
            .Where(item => item.Count() > 1))
        {
            Add("DuplicateCompatibilityAlias", $"Legacy point '{duplicate.Key}' has more than one System Signal alias.");
        }
        // Parent checks use this set, so a parent must be another packaged object; a blank
        // ParentId marks a root and passes.
        var objectIds = systemModel.Objects.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var objectDefinition in systemModel.Objects)
        {
            try { _ = new SystemObjectId(objectDefinition.Id); }
            catch (ArgumentException exception) { Add("InvalidSystemObjectIdentity", exception.Message); }
            if (!string.IsNullOrWhiteSpace(objectDefinition.ParentId) && !objectIds.Contains(objectDefinition.ParentId))
                Add("UnknownSystemObjectParent", $"System object '{objectDefinition.Id}' refers to missing parent '{objectDefinition.ParentId}'.");
        }
        // Aliases are checked against this signal-id set.
        var signalIds = systemModel.Signals.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var definition in systemModel.Signals)
        {
            try { _ = new SystemSignalId(definition.Id); }
            catch (ArgumentException exception) { Add("InvalidSystemSignalIdentity", exception.Message); }
            // A role is only format-checked when one is given.
            if (!string.IsNullOrWhiteSpace(definition.LogicalRole))
            {
                try { _ = StableIdentity.Validate(definition.LogicalRole, "LogicalRole"); }
                catch (ArgumentException exception) { Add("InvalidSystemSignalRole", exception.Message); }
            }
            // Each signal must name an owner that is a packaged system object.
            if (!objectIds.Contains(definition.OwnerId)) Add("UnknownSystemSignalOwner", $"System Signal '{definition.Id}' refers to missing owner '{definition.OwnerId}'.");
            // Both unit and dimension are required; missing either one yields the same single
            // diagnostic.
            if (string.IsNullOrWhiteSpace(definition.UnitId) || string.IsNullOrWhiteSpace(definition.Dimension))
                Add("MissingSystemSignalUnit", $"System Signal '{definition.Id}' requires unit and dimension metadata.");
            // Commands must accept writes, so a publish-only command is rejected.
            if (definition.Kind == SystemSignalKind.Command && definition.Access == SystemSignalAccess.Publish)
                Add("InvalidSystemCommandAccess", $"System Command '{definition.Id}' cannot be publish-only.");
            // Commands and arbitration go together both ways: a command needs a real policy, and
            // any non-command must leave it NotApplicable.
            if (definition.Kind == SystemSignalKind.Command && definition.CommandPolicy == SystemCommandArbitrationPolicy.NotApplicable)
                Add("MissingSystemCommandArbitration", $"System Command '{definition.Id}' requires an arbitration policy.");
            if (definition.Kind != SystemSignalKind.Command && definition.CommandPolicy != SystemCommandArbitrationPolicy.NotApplicable)
                Add("UnexpectedSystemCommandArbitration", $"Non-command System Signal '{definition.Id}' cannot declare command arbitration.");
            // A calculated result may not be consume-only, and its producer policy must be
            // SingleActiveProducer.
            if (definition.Kind == SystemSignalKind.CalculatedResult &&
                (definition.Access == SystemSignalAccess.Consume || definition.ProducerPolicy != SystemSignalProducerPolicy.SingleActiveProducer))
                Add("InvalidSystemResultOwnership", $"Calculated System Result '{definition.Id}' must publish through one active producer.");
        }
        foreach (var alias in systemModel.CompatibilityAliases)
        {
            // The legacy id must parse as a point id, and its signal must exist in the model.
            try { _ = new SystemPointId(alias.LegacyPointId); }
            catch (ArgumentException exception) { Add("InvalidCompatibilityPointIdentity", exception.Message); }
            if (!signalIds.Contains(alias.SignalId))
                Add("UnknownCompatibilitySignal", $"Compatibility alias '{alias.LegacyPointId}' refers to missing System Signal '{alias.SignalId}'.");
            // An alias for a point not listed in this package only warns, since the alias itself
            // may still be valid.
            if (!package.SystemPointIdentities.Contains(alias.LegacyPointId, StringComparer.Ordinal))
                AddWarning("UnpackagedCompatibilityPoint", $"Compatibility alias '{alias.LegacyPointId}' is not present in this package's equipment points.");
        }
        var legacyMigration = package.LegacyRouteMigration;
        // The migration schema must parse as a version with major 1, for example "1.0" or "1.4"; a
        // bare "1" does not parse.
        if (!Version.TryParse(legacyMigration.SchemaVersion, out var migrationSchemaVersion)
            || migrationSchemaVersion.Major != 1)
        {
            Add("UnsupportedLegacyRouteMigrationSchema",
                $"Legacy-route migration schema '{legacyMigration.SchemaVersion}' is not supported. This build accepts schema 1.x.");
        }
        // Each route may hold only one saved decision; repeats are reported once per route id.
        foreach (var duplicate in legacyMigration.Decisions.GroupBy(item => item.RouteId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            Add("DuplicateLegacyRouteDecision", $"Legacy route '{duplicate.Key}' has more than one saved review decision.");
        }
        foreach (var decision in legacyMigration.Decisions)
        {
            try { _ = StableIdentity.Validate(decision.RouteId, "RouteId"); }
            catch (ArgumentException exception) { Add("InvalidLegacyRouteIdentity", exception.Message); }
            // Both enum fields must hold named values; either failing gives one diagnostic.
            if (!Enum.IsDefined(decision.RouteKind) || !Enum.IsDefined(decision.Disposition))
                Add("InvalidLegacyRouteDecision", $"Legacy route '{decision.RouteId}' has an unsupported kind or disposition.");
            // The fingerprint must be exactly 64 hex characters; Uri.IsHexDigit accepts both
            // upper- and lower-case letters.
            if (decision.FingerprintSha256.Length != 64 || decision.FingerprintSha256.Any(
                character => !Uri.IsHexDigit(character)))
                Add("InvalidLegacyRouteFingerprint", $"Legacy route '{decision.RouteId}' requires a 64-character SHA-256 fingerprint.");
            if (string.IsNullOrWhiteSpace(decision.SourceId)
                || string.IsNullOrWhiteSpace(decision.LegacyTarget) || string.IsNullOrWhiteSpace(decision.Reason))
            {
                Add("IncompleteLegacyRouteDecision", $"Legacy route '{decision.RouteId}' requires source, target, and reviewed reason metadata.");
            }
            // Only decisions that keep the legacy route may leave the canonical signal and
            // replacement ids blank.
            if (decision.Disposition != LegacyRouteMigrationDisposition.RetainedLegacy
                && (string.IsNullOrWhiteSpace(decision.CanonicalSignalId)
                    || string.IsNullOrWhiteSpace(decision.ReplacementId)))
            {
                Add("IncompleteLegacyRouteReplacement",
                    $"Converted legacy route '{decision.RouteId}' requires canonical signal and replacement identities.");
            }
        }
        // An incomplete review only warns with its counts; a complete review adds information only
        // when there was at least one entry, so a package with no legacy routes adds nothing.
        var migrationAnalysis = _legacyRouteMigration.Analyze(package);
        if (!migrationAnalysis.IsComplete)
        {
            AddWarning("LegacyRouteMigrationIncomplete",
                $"Legacy-route review is incomplete: ready={migrationAnalysis.ReadyCount}, "
                + $"review-required={migrationAnalysis.ReviewRequiredCount}, stale={migrationAnalysis.StaleReviewCount}.");
        }
        else if (migrationAnalysis.Entries.Count > 0)
        {
            diagnostics.Add(new(ProjectDiagnosticSeverity.Information, "LegacyRouteMigrationComplete",
                $"Legacy-route review is complete: converted={migrationAnalysis.ConvertedCount}, "
                + $"retained={migrationAnalysis.RetainedCount}."));
        }
        // Binding and projection compilations report their own diagnostics, each mapped to project
        // severities with unknown ones becoming Information.
        var equipmentBindings = CompileEquipmentBindings(package, systemModel);
        foreach (var diagnostic in equipmentBindings.Diagnostics)
        {
            var severity = diagnostic.Severity switch
            {
                EquipmentBindingDiagnosticSeverity.Error => ProjectDiagnosticSeverity.Error,
                EquipmentBindingDiagnosticSeverity.Warning => ProjectDiagnosticSeverity.Warning,
                _ => ProjectDiagnosticSeverity.Information
            };
            diagnostics.Add(new(severity, diagnostic.Code, diagnostic.Message));
        }
        var protocolProjections = CompileProtocolProjections(package, systemModel);
        foreach (var diagnostic in protocolProjections.Diagnostics)
        {
            var severity = diagnostic.Severity switch
            {
                ProtocolProjectionDiagnosticSeverity.Error => ProjectDiagnosticSeverity.Error,
                ProtocolProjectionDiagnosticSeverity.Warning => ProjectDiagnosticSeverity.Warning,
                _ => ProjectDiagnosticSeverity.Information
            };
            diagnostics.Add(new(severity, diagnostic.Code, diagnostic.Message));
        }
        // Only a compiled projection plan has endpoints to measure; each endpoint's
        // holding-register, input-register and coil tables are checked separately.
        if (protocolProjections.Plan is { } compiledProtocolProjections)
        {
            foreach (var endpoint in compiledProtocolProjections.Endpoints)
            {
                AddProtocolTableCapacityDiagnostic(endpoint, RawModbusTable.HoldingRegister,
                    endpoint.HoldingRegisterCount, diagnostics);
                AddProtocolTableCapacityDiagnostic(endpoint, RawModbusTable.InputRegister,
                    endpoint.InputRegisterCount, diagnostics);
                AddProtocolTableCapacityDiagnostic(endpoint, RawModbusTable.Coil, endpoint.CoilCount, diagnostics);
            }
        }
        // Cross-layer conflicts can only be found when both the equipment binding plan and the
        // protocol projection plan compiled.
        if (equipmentBindings.Plan is { } compiledEquipmentBindings
            && protocolProjections.Plan is { } compiledProjectionPlan)
        {
            // The first signal per id is kept; duplicate signal ids were reported earlier.
            var packagedSignals = systemModel.Signals
                .GroupBy(item => item.Id, StringComparer.Ordinal).ToDictionary(
                    group => group.Key, group => group.First(), StringComparer.Ordinal);
            // Producers into the system model from both layers are tagged by source and grouped by
            // signal id; only signals fed by at least one equipment binding and at least one
            // protocol projection are kept.
            var candidatesBySignal = compiledEquipmentBindings.ToSystem
                .Select(item => (item.Definition.SignalId.Value, item.Definition.Priority,
                    Source: "equipment", Description: $"equipment binding '{item.Definition.Id}'"))
                .Concat(compiledProjectionPlan.Ingress.Where(item => item.Signal is not null)
                    .Select(item => (item.Signal!.Id.Value, item.Entry.Priority,
                        Source: "protocol", Description: $"protocol projection '{ProtocolProjectionRuntimeService.ProjectionId(item)}'")))
                .GroupBy(item => item.Value, StringComparer.Ordinal)
                .Where(group => group.Any(source => source.Source == "equipment")
                    && group.Any(source => source.Source == "protocol"));
            foreach (var group in candidatesBySignal)
            {
                // A signal with no packaged definition is skipped here.
                if (!packagedSignals.TryGetValue(group.Key, out var signal)) continue;
                var candidates = group.ToArray();
                // A non-command signal fed from both layers is a producer conflict, whatever the
                // priorities.
                if (signal.Kind != SystemSignalKind.Command)
                {
                    Add("CrossLayerSystemProducerConflict",
                        $"System Signal '{group.Key}' has producers in both equipment and protocol layers: " +
                        string.Join(", ", candidates.Select(item => item.Description)) + ".");
                    continue;
                }
                // A single-writer command allows no writers from two layers at all.
                if (signal.CommandPolicy == SystemCommandArbitrationPolicy.SingleWriter)
                {
                    Add("CrossLayerSingleWriterConflict",
                        $"Single-writer command '{group.Key}' has writers in both equipment and protocol layers: " +
                        string.Join(", ", candidates.Select(item => item.Description)) + ".");
                    continue;
                }
                // Other commands clash only where two or more candidates for the signal share a
                // priority. For example, equipment at 5 and protocol at 5 is reported, while
                // equipment at 5 and protocol at 3 is not.
                foreach (var priorityGroup in candidates.GroupBy(item => item.Priority)
                    .Where(item => item.Count() > 1))
                {
                    Add("CrossLayerCommandPriorityConflict",
                        $"Command '{group.Key}' has equipment and protocol writers at the same priority " +
                        $"{priorityGroup.Key}.");
                }
            }
            // Equipment points written by FromSystem bindings must not also be written by a
            // protocol ingress projection.
            var equipmentPointWriters = compiledEquipmentBindings.FromSystem.Select(item => item.EquipmentPoint.Id).ToHashSet();
            foreach (var projection in compiledProjectionPlan.Ingress.Where(item => item.EquipmentPoint is not null
                && equipmentPointWriters.Contains(item.EquipmentPoint.Id)))
            {
                Add("CrossLayerEquipmentPointWriterConflict",
                    $"Equipment point '{projection.EquipmentPoint!.Id}' is written by both a FromSystem equipment binding and " +
                    $"protocol projection '{ProtocolProjectionRuntimeService.ProjectionId(projection)}'.");
            }
        }
        // Later checks use this de-duplicated set, and duplicates are reported separately below.
        var pointIds = package.SystemPointIdentities.ToHashSet(StringComparer.Ordinal);
        foreach (var duplicate in package.SystemPointIdentities
            .GroupBy(item => item, StringComparer.Ordinal)
            .Where(item => item.Count() > 1))
        {
            Add("DuplicateSystemPoint", $"System point '{duplicate.Key}' is duplicated.");
        }
        var packagedDeviceIds = deviceIds;
        // A point id must have the form "<device id>/points/...", with a packaged device before
        // the first "/points/". For example, "pump-1/points/speed" passes only if pump-1 is
        // packaged. "/points/x" gives index 0, and an id with no separator gives -1; both are
        // invalid.
        foreach (var systemPointId in pointIds)
        {
            var deviceSeparator = systemPointId.IndexOf("/points/", StringComparison.Ordinal);
            if (deviceSeparator <= 0 || !packagedDeviceIds.Contains(systemPointId[..deviceSeparator]))
            {
                Add("InvalidSystemPointIdentity", $"System point '{systemPointId}' does not belong to a packaged stable device.");
            }
        }

        var integration = package.Integration;
        var graph = integration?.Graph;
        // With no graph, node checks, program checks, compilation, quality monitoring and the
        // fingerprint checks are all skipped.
        if (graph is null)
        {
            Add("MissingIntegrationGraph", "The package does not contain an integration graph.");
        }
        else
        {
            foreach (var node in graph.Nodes)
            {
                // A node's named signal may be either a packaged equipment point or a System
                // Signal id.
                if (!string.IsNullOrWhiteSpace(node.SystemPointId) &&
                    !pointIds.Contains(node.SystemPointId) &&
                    !signalIds.Contains(node.SystemPointId))
                {
                    Add("UnpackagedNamedSignal", $"Graph node '{node.Id}' refers to named signal '{node.SystemPointId}' that is neither a packaged equipment point nor a canonical System Signal.");
                }

                if (node.RawBinding is not null && !deviceIds.Contains(node.RawBinding.StableDeviceId))
                {
                    Add("UnpackagedRawDevice", $"Raw graph node '{node.Id}' refers to device '{node.RawBinding.StableDeviceId}' that is not listed in the package.");
                }
            }

            var assets = package.PlantProgram;
            // A program with modules is validated against the graph; module ids, when present,
            // prefix each message.
            if (assets?.Modules is { Count: > 0 })
            {
                foreach (var diagnostic in ValidatePackagedPlantProgram(package, package.PlantProgram, graph).Diagnostics)
                {
                    var severity = diagnostic.Severity switch
                    {
                        PlantTopologyDiagnosticSeverity.Error => ProjectDiagnosticSeverity.Error,
                        PlantTopologyDiagnosticSeverity.Warning => ProjectDiagnosticSeverity.Warning,
                        _ => ProjectDiagnosticSeverity.Information
                    };
                    var text = string.IsNullOrWhiteSpace(diagnostic.ModuleId) ? diagnostic.Message : $"{diagnostic.ModuleId}: {diagnostic.Message}";
                    diagnostics.Add(new(severity, diagnostic.Code, text));
                }
            }
            else
                AddWarning("MissingPlantProgramManifest", "This schema-8 project has a single compatibility graph and will be wrapped as legacy-main when opened.");

            // This compilation step appends its diagnostics straight into the list. integration
            // cannot be null here, since graph came from it.
            CompileForValidation(package, integration!.ProjectId, graph, diagnostics);
            // The package's own monitor is used only when it has groups; otherwise a recommended
            // one built from topology and graph is checked.
            var monitor = package.ControlQualityMonitor is { Groups.Count: > 0 }
                ? package.ControlQualityMonitor : PlantControlQualityMonitorService.CreateRecommended(package.PlantTopology, graph);
            foreach (var diagnostic in PlantControlQualityMonitorService.Validate(monitor, graph))
            {
                var severity = diagnostic.Severity switch
                {
                    PlantTopologyDiagnosticSeverity.Error => ProjectDiagnosticSeverity.Error,
                    PlantTopologyDiagnosticSeverity.Warning => ProjectDiagnosticSeverity.Warning,
                    _ => ProjectDiagnosticSeverity.Information
                };
                diagnostics.Add(new(severity, diagnostic.Code, diagnostic.Message));
            }
        }

        // Zero or negative cycle periods are rejected.
        if (package.TimingPolicy.CycleMilliseconds <= 0)
        {
            Add("InvalidCyclePeriod", "The deterministic cycle period must be greater than zero milliseconds.");
        }

        // Both simulation time and block-modelled physical delays are required; either one missing
        // gives this error.
        if (!package.TimingPolicy.UsesSimulationTime || !package.TimingPolicy.PhysicalDelaysRequireBlocks)
        {
            Add("NonDeterministicTimingPolicy", "Phase 8 projects must use simulation time and represent physical delays with explicit blocks.");
        }

        // Output ownership must be SystemIntegration.
        if (package.Ownership.OwnerKind != OutputOwnerKind.SystemIntegration)
        {
            Add("InvalidOwnershipKind", "Integration outputs must use the SystemIntegration owner kind.");
        }

        // A pending legacy simulation choice only warns, using the package's own migration
        // message.
        if (package.LegacySimulation.RequiresUserChoice)
        {
            AddWarning("LegacySimulationSelection", package.LegacySimulation.MigrationMessage);
        }

        // A missing activation policy is checked as a newly constructed default, and all three
        // flags must be true.
        var activation = package.ActivationSafety ?? new ProjectActivationSafetyDefinition();
        if (!activation.RequireCurrentCompiledDraft ||
            !activation.RevalidateBeforeActivation ||
            !activation.PreserveActivePlanOnFailure)
        {
            Add("UnsafeActivationPolicy", "Portable projects must require the current compiled draft, revalidation immediately before activation, and retention of the active plan on failure.");
        }

        if (graph is not null)
        {
            // The stored fingerprint is compared case-insensitively with one computed from the
            // current graph. A blank stored value only warns, while a differing one is an error.
            var currentFingerprint = ComputeGraphFingerprint(graph);
            if (string.IsNullOrWhiteSpace(activation.GraphFingerprintSha256))
            {
                AddWarning("MissingActivationFingerprint", "This older project has no activation fingerprint. Opening it will add safety metadata without changing runtime behavior.");
            }
            else if (!string.Equals(activation.GraphFingerprintSha256, currentFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                Add("ActivationFingerprintMismatch", "The integration graph does not match its activation safety fingerprint. The project may be incomplete or modified outside the application.");
            }

            // An expected revision of 0 means no revision is pinned, so the check is skipped.
            if (activation.ExpectedGraphRevision is not 0 && activation.ExpectedGraphRevision != graph.Revision)
            {
                Add("ActivationRevisionMismatch", $"Activation safety expects graph revision {activation.ExpectedGraphRevision}, but the package contains revision {graph.Revision}.");
            }
        }

        // The result is valid only when no diagnostic is an error, and the list is returned
        // read-only.
        return new(!diagnostics.Any(item => item.Severity == ProjectDiagnosticSeverity.Error), diagnostics.AsReadOnly());

        // Both helpers capture the shared diagnostics list; Add records errors and AddWarning
        // records warnings.
        void Add(string code, string message) => diagnostics.Add(new(ProjectDiagnosticSeverity.Error, code, message));
        void AddWarning(string code, string message) => diagnostics.Add(new(ProjectDiagnosticSeverity.Warning, code, message));

        // Called only inside the block where the projection plan is known to be non-null, which
        // the captured plan access below depends on. It adds an error, a warning or nothing for
        // one table of one endpoint.
        void AddProtocolTableCapacityDiagnostic(
            ProtocolEndpointDefinition definition,
            RawModbusTable table,
            int capacity,
            List<ProjectPackageDiagnostic> projectDiagnostics)
        {
            // The whole table is evaluated as a read from address 0 of its full capacity, in the
            // mode of the endpoint's channel.
            var result = _protocolTableLimitService.Evaluate(RawModbusAccess.Read, table,
                address: 0, count: capacity, capacity,
                protocolProjections.Plan!.Channels.FirstOrDefault(channel => channel.Id == definition.ChannelId)?.Mode ?? ProtocolChannelMode.Server);
            // Tables within every limit add no diagnostic.
            if (!result.IsRejected && !result.ProducesWarning)
                return;
            var request = $"endpoint '{definition.Id}' {TableName(table)}";
            // A rejected table is an error, and a table that is only near a limit is a warning; a
            // missing code falls back to "ProtocolProjectionTableLimit".
            projectDiagnostics.Add(new(
                result.IsRejected ? ProjectDiagnosticSeverity.Error : ProjectDiagnosticSeverity.Warning,
                result.DiagnosticCode ?? "ProtocolProjectionTableLimit",
                $"{request} has a {capacity}-address table capacity; "
                + ProtocolTableLimitService.Message(result, "YAML-defined Modbus address table")));
        }

        // Gives the table name used in capacity messages; any other table value reads as "protocol
        // table".
        static string TableName(RawModbusTable table) => table switch
        {
            RawModbusTable.Coil => "coil table",
            RawModbusTable.HoldingRegister => "holding-register table",
            RawModbusTable.InputRegister => "input-register table",
            _ => "protocol table"
        };
    }
}
