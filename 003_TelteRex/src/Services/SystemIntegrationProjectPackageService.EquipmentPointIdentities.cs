/*
 * Keeps a package's list of system point identity strings in step with its devices, builds a
 * standalone point registry for the package, merges it into the service's live registry and
 * runtime, and compiles the package's equipment bindings into a plan.
 * CreatePackageEquipmentRegistry is shared by the merge and the compile steps. It builds points
 * from two sources: points already in the live registry whose ids appear in the package's identity
 * list, and points generated from each device's equipment profile roles. Because the compile step
 * checks bound points against that same identity list, the refreshed list decides which bindings
 * count as packaged.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// Rebuilds SystemPointIdentities from existing entries that still belong to a packaged device,
    /// plus the point id of every role in each device's resolvable profile. The result is
    /// deduplicated and sorted ordinally.
    /// </summary>
    private void RefreshPackagedEquipmentPointIdentities(SystemIntegrationProjectPackage package)
    {
        var devices = package.Devices.Select(item => item.StableId).ToHashSet(StringComparer.Ordinal);
        var identities = (package.SystemPointIdentities ?? new()).Where(item =>
        {
            // For "pump1/points/flow" the separator is at 5, so the entry is kept only if "pump1"
            // is a device StableId. "/points/x" is dropped because the separator must be above
            // zero, and an entry with no "/points/" gives -1 and is dropped too.
            var separator = item.IndexOf("/points/", StringComparison.Ordinal);
            return separator > 0 && devices.Contains(item[..separator]);
        }).ToHashSet(StringComparer.Ordinal);
        foreach (var device in package.Devices)
        {
            // A device without both a profile id and a revision adds nothing, but any of its
            // existing identities kept above stay in the list.
            if (string.IsNullOrWhiteSpace(device.EquipmentProfileId)
                || !device.EquipmentProfileRevision.HasValue)
                continue;
            // An ArgumentException skips the rest of this device only; roles already added before
            // it stay in the set.
            try
            {
                var reference = new EquipmentProfileReference(
                    new EquipmentProfileId(device.EquipmentProfileId),
                    device.EquipmentProfileRevision.Value);
                if (!_equipmentProfiles.TryGet(reference, out var profile))
                    continue;
                var deviceId = new SystemDeviceId(device.StableId);
                foreach (var role in profile.PointRoles)
                    identities.Add(SystemPointId.Create(deviceId, role.Role).Value);
            }
            catch (ArgumentException)
            {
            }
        }
        package.SystemPointIdentities = identities.OrderBy(item => item, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Builds a new registry, separate from _registry, holding the package's connections, devices,
    /// selected points and Modbus bindings.
    /// </summary>
    private SystemPointRegistry CreatePackageEquipmentRegistry(SystemIntegrationProjectPackage package)
    {
        var registry = new SystemPointRegistry();
        foreach (var connection in package.Connections)
            registry.RegisterConnection(new SystemConnectionDefinition(
                new SystemConnectionId(connection.StableId), connection.DisplayName, connection.Transport));
        var existingPoints = _registry.CreateSnapshot().Points.Select(item => item.Definition)
            .ToDictionary(item => item.Id, item => item);
        foreach (var device in package.Devices)
        {
            // The profile reference stays null when either profile field is missing, and the
            // device is still registered without it.
            EquipmentProfileReference? reference = null;
            if (!string.IsNullOrWhiteSpace(device.EquipmentProfileId)
                && device.EquipmentProfileRevision.HasValue)
                reference = new EquipmentProfileReference(
                    new EquipmentProfileId(device.EquipmentProfileId), device.EquipmentProfileRevision.Value);
            registry.RegisterDevice(new SystemDeviceDefinition(
                new SystemDeviceId(device.StableId), new SystemConnectionId(device.ConnectionId),
                device.DisplayName, device.DeviceKind, device.Model, device.UnitId, reference));
        }

        var selectedPoints = new Dictionary<SystemPointId, SystemPointDefinition>();
        var selectedBindings = new Dictionary<SystemPointId, ModbusPointBinding>();
        // Identities that fail to parse, or that name no point in the live registry, are skipped
        // here; profile roles below may still supply them.
        foreach (var identity in package.SystemPointIdentities ?? new())
        {
            SystemPointId id;
            try { id = new SystemPointId(identity); }
            catch (ArgumentException) { continue; }
            if (!existingPoints.TryGetValue(id, out var point))
                continue;
            selectedPoints[point.Id] = point;
            if (_registry.TryGetModbusBinding(point.Id, out var binding))
                selectedBindings[point.Id] = binding;
        }
        foreach (var device in package.Devices)
        {
            if (string.IsNullOrWhiteSpace(device.EquipmentProfileId)
                || !device.EquipmentProfileRevision.HasValue)
                continue;
            var reference = new EquipmentProfileReference(
                new EquipmentProfileId(device.EquipmentProfileId), device.EquipmentProfileRevision.Value);
            if (!_equipmentProfiles.TryGet(reference, out var profile))
                continue;
            var deviceId = new SystemDeviceId(device.StableId);
            foreach (var role in profile.PointRoles)
            {
                var pointId = SystemPointId.Create(deviceId, role.Role);
                // TryAdd lets a definition copied from the live registry win over the one
                // generated from the profile role.
                selectedPoints.TryAdd(pointId, new SystemPointDefinition(
                    pointId, deviceId, role.Role, role.DisplayName, role.Category,
                    role.DataType, role.EngineeringUnit, role.Access, role.Description));
                var native = role.NativeRegister;
                // Only a native register in the holding register table yields a default binding;
                // roles in other tables get no binding unless the live registry had one.
                if (native is not null
                    && native.Table == RawModbusTable.HoldingRegister)
                    selectedBindings.TryAdd(pointId, new ModbusPointBinding(
                        native.Address, native.Encoding, native.BitIndex));
            }
        }
        registry.RegisterPoints(selectedPoints.Values);
        registry.RegisterModbusBindings(selectedBindings);
        return registry;
    }

    /// <summary>
    /// Merges the generated registry into _registry. Connections and devices are registered every
    /// time, points only when their id is not yet present, and bindings for every generated point
    /// are registered again. Devices the runtime does not host yet are then registered with a
    /// computed size.
    /// </summary>
    private void EnsurePackageEquipmentCatalogRegistered(SystemIntegrationProjectPackage package)
    {
        var generated = CreatePackageEquipmentRegistry(package);
        var snapshot = generated.CreateSnapshot();
        foreach (var connection in snapshot.Connections)
            _registry.RegisterConnection(connection);
        foreach (var device in snapshot.Devices)
            _registry.RegisterDevice(device);
        var existingPointIds = _registry.CreateSnapshot().Points.Select(item => item.Definition.Id).ToHashSet();
        var missingPoints = snapshot.Points.Select(item => item.Definition)
            .Where(item => !existingPointIds.Contains(item.Id)).ToArray();
        if (missingPoints.Length > 0) _registry.RegisterPoints(missingPoints);
        // Bindings are collected for every snapshot point, including points that were already in
        // _registry.
        var bindings = new Dictionary<SystemPointId, ModbusPointBinding>();
        foreach (var point in snapshot.Points)
            if (generated.TryGetModbusBinding(point.Definition.Id, out var binding))
                bindings[point.Definition.Id] = binding;
        _registry.RegisterModbusBindings(bindings);
        var hosted = _runtime.CaptureRegisterSnapshot().Devices.Keys.ToHashSet();
        // Groups bindings by the device id text before "/points/" in each point id.
        foreach (var group in bindings.GroupBy(item => item.Key.Value[..item.Key.Value.IndexOf("/points/", StringComparison.Ordinal)]))
        {
            var deviceId = new SystemDeviceId(group.Key);
            // Devices the runtime already hosts keep their existing registration.
            if (hosted.Contains(deviceId)) continue;
            // For addresses 40001 and 40010 this gives 1 and 10, so highest is 10. An address of
            // 30005 gives a negative value and is ignored, and when no value is positive highest
            // is 0.
            var highest = group.Select(item => item.Value.RegisterAddress - 40000).Where(item => item > 0).DefaultIfEmpty(0).Max();
            var definition = snapshot.Devices.First(item => item.Id == deviceId);
            // These device kinds are raised to at least their fixed floor; other kinds keep the
            // computed value.
            if (definition.DeviceKind == "Compressor") highest = Math.Max(highest, 10000);
            if (definition.DeviceKind == "IoModule") highest = Math.Max(highest, 42);
            // A device whose value is still 0 is not registered with the runtime.
            if (highest > 0) _runtime.RegisterDevice(deviceId, highest);
        }
    }

    /// <summary>
    /// Each stage returns as soon as it finds errors: incomplete bindings, then definition parsing,
    /// then the compiler, then the package and graph checks.
    /// </summary>
    private EquipmentBindingCompileResult CompileEquipmentBindings(SystemIntegrationProjectPackage package, ProjectSystemModelDefinition? suppliedModel = null)
    {
        // Every binding missing a signal or a point gets its own error, so all of them are
        // reported together.
        var incomplete = (package.EquipmentBindings ?? new())
            .Where(item => string.IsNullOrWhiteSpace(item.SignalId) || string.IsNullOrWhiteSpace(item.EquipmentPointId))
            .Select(item => new EquipmentBindingDiagnostic(
                EquipmentBindingDiagnosticSeverity.Error,
                "IncompleteEquipmentBinding",
                $"Binding '{item.Id}' requires both a System Signal and an equipment point. Complete or remove the binding before continuing.",
                item.Id))
            .ToArray();
        if (incomplete.Length > 0)
            return new EquipmentBindingCompileResult(false, null, incomplete);
        // The model comes from the caller if given, otherwise from the package, otherwise an empty
        // one.
        var model = suppliedModel ?? package.SystemModel ?? new();
        EquipmentBindingDefinition[] definitions;
        // The first invalid id or transform stops parsing, and the exception message becomes one
        // diagnostic with no binding id.
        try
        {
            definitions = (package.EquipmentBindings ?? new())
            .Select(item => new EquipmentBindingDefinition(
                item.Id,
                new SystemSignalId(item.SignalId),
                new SystemPointId(item.EquipmentPointId),
                item.Direction,
                new EquipmentSignalTransform(item.Scale, item.Offset),
                item.Priority,
                item.Enabled,
                item.Description))
            .ToArray();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return new EquipmentBindingCompileResult(false, null, new[]
            {
                new EquipmentBindingDiagnostic(EquipmentBindingDiagnosticSeverity.Error,
                    "InvalidEquipmentBinding", ex.Message, null)
            });
        }
        // With no bindings the result succeeds with an empty plan stamped with the current UTC
        // time.
        if (definitions.Length == 0)
            return new EquipmentBindingCompileResult(true,
                new CompiledEquipmentBindingPlan(string.Empty, DateTime.UtcNow,
                    Array.Empty<CompiledEquipmentBinding>(), Array.Empty<CompiledEquipmentBinding>()),
                Array.Empty<EquipmentBindingDiagnostic>());
        try
        {
            // Builds the signal catalog from the model. A blank ParentId makes a root object, and
            // every signal starts with Disabled quality.
            var signals = new SystemSignalRegistry();
            signals.ReplaceCatalog(
                model.Objects.Select(item => new SystemObjectDefinition(
                    new SystemObjectId(item.Id), item.DisplayName, item.Kind,
                    string.IsNullOrWhiteSpace(item.ParentId) ? null : new SystemObjectId(item.ParentId),
                    item.Description, item.PhysicalMemberCount)),
                model.Signals.Select(item => new SystemSignalDefinition(
                    new SystemSignalId(item.Id), new SystemObjectId(item.OwnerId), item.DisplayName,
                    item.Kind, item.Category, item.DataType,
                    new EngineeringUnitDefinition(item.UnitId, item.UnitSymbol, item.Dimension, true),
                    item.Access, item.ProducerPolicy, item.CommandPolicy,
                    SystemPointQuality.Disabled, item.Description, item.LogicalRole)),
                model.CompatibilityAliases.Select(item => new SystemSignalCompatibilityAlias(
                    new SystemPointId(item.LegacyPointId), new SystemSignalId(item.SignalId),
                    item.Direction, item.Description)));
            // Uses the same package registry that catalog registration merges, so the compiler
            // resolves points the same way.
            var equipmentMap = CreatePackageEquipmentRegistry(package);
            var result = new EquipmentBindingCompiler(signals, equipmentMap).Compile(definitions);
            // A failed compile is returned unchanged, without the package and graph checks below.
            if (!result.Succeeded || result.Plan is null)
                return result;
            var diagnostics = result.Diagnostics.ToList();
            // Any bound point in either direction that is missing from the package's identity list
            // becomes an error.
            var packagedPointIds = (package.SystemPointIdentities ?? new()).ToHashSet(StringComparer.Ordinal);
            foreach (var binding in result.Plan.ToSystem.Concat(result.Plan.FromSystem)
                         .Where(item => !packagedPointIds.Contains(item.Definition.EquipmentPointId.Value)))
                diagnostics.Add(new EquipmentBindingDiagnostic(EquipmentBindingDiagnosticSeverity.Error,
                    "UnpackagedEquipmentPoint",
                    $"Binding '{binding.Definition.Id}' refers to equipment point '{binding.Definition.EquipmentPointId}' that is not packaged.",
                    binding.Definition.Id));
            // Collects the non-blank SystemPointId of every graph node that IsOutputNode accepts;
            // with no integration or graph the set is empty.
            var graphOutputs = package.Integration?.Graph?.Nodes
                    .Where(IsOutputNode)
                    .Select(item => item.SystemPointId)
                .Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item!)
                .ToHashSet(StringComparer.Ordinal)
                ?? new HashSet<string>(StringComparer.Ordinal);
            // A FromSystem binding that writes an equipment point the graph also writes is a
            // conflict.
            foreach (var binding in result.Plan.FromSystem.Where(item => graphOutputs.Contains(item.Definition.EquipmentPointId.Value)))
                diagnostics.Add(new EquipmentBindingDiagnostic(EquipmentBindingDiagnosticSeverity.Error,
                    "GraphEquipmentOutputConflict",
                    $"Equipment point '{binding.Definition.EquipmentPointId}' is written by both the integration graph and binding '{binding.Definition.Id}'.",
                    binding.Definition.Id));
            // A ToSystem binding whose signal id appears among the graph's output ids is a
            // conflict.
            foreach (var binding in result.Plan.ToSystem.Where(item => graphOutputs.Contains(item.Definition.SignalId.Value)))
                diagnostics.Add(new EquipmentBindingDiagnostic(EquipmentBindingDiagnosticSeverity.Error,
                    "GraphSystemProducerConflict",
                    $"System Signal '{binding.Definition.SignalId}' is produced by both the integration graph and binding '{binding.Definition.Id}'.",
                    binding.Definition.Id));
            // Any error fails the whole result and drops the plan but keeps every diagnostic;
            // warnings alone still return the plan.
            return diagnostics.Any(item => item.Severity == EquipmentBindingDiagnosticSeverity.Error)
                ? new EquipmentBindingCompileResult(false, null, diagnostics.AsReadOnly())
                : new EquipmentBindingCompileResult(true, result.Plan, diagnostics.AsReadOnly());
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Errors from building the signal catalog or from compiling become one diagnostic
            // carrying the exception message.
            return new EquipmentBindingCompileResult(false, null, new[]
            {
                new EquipmentBindingDiagnostic(EquipmentBindingDiagnosticSeverity.Error,
                    "InvalidEquipmentBinding", ex.Message, null)
            });
        }
    }
}
