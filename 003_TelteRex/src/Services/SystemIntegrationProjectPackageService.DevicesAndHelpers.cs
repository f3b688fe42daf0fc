/*
 * Moves connection and compressor settings between the live settings store and the project
 * package, in both directions. It also rebuilds compressor device entries from the plant topology
 * and restores a saved equipment environment. Compressor devices are recognised by ids of the form
 * "compressor-N", and their per-compressor choices travel as string entries in DeviceMapOverrides.
 * The remaining helpers cover atomic file writes, stable-id and fingerprint generation, deep
 * cloning through JSON, diagnostic conversion, modular-project saving and the check for
 * transport-only protocol edits.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// Builds a package connection from a system connection definition. Identity and transport come
    /// from the definition; address and serial parameters come from live settings. Only the IO
    /// connection id reads the IO settings, and every other id reads the compressor connection
    /// settings.
    /// </summary>
    private ProjectConnectionDefinition CreateConnection(SystemConnectionDefinition definition)
    {
        var settings = definition.Id == SystemPointFoundationService.IoConnectionId
            ? _settings.GetIoConnectionSettings()
            : _settings.GetCompressorConnectionSettings();
        return new ProjectConnectionDefinition
        {
            StableId = definition.Id.Value,
            DisplayName = definition.DisplayName,
            Transport = definition.Transport,
            ConnectionType = settings.ConnectionType,
            IpAddress = settings.IpAddress,
            TcpPort = settings.TcpPort,
            SerialPortName = settings.SerialPortName,
            BaudRate = settings.BaudRate,
            DataBits = settings.DataBits,
            Parity = settings.Parity,
            StopBits = settings.StopBits
        };
    }

    /// <summary>
    /// Template ids follow "builtin:&lt;kind in lower case&gt;/&lt;model&gt;". For example, kind
    /// "Compressor" with model "M1" gives "builtin:compressor/M1".
    /// </summary>
    private ProjectDeviceDefinition CreateDevice(SystemDeviceDefinition definition)
    {
        var device = new ProjectDeviceDefinition
        {
            StableId = definition.Id.Value,
            ConnectionId = definition.ConnectionId.Value,
            DisplayName = definition.DisplayName,
            DeviceKind = definition.DeviceKind,
            EquipmentProfileId = definition.EquipmentProfile?.Id.Value ?? string.Empty,
            EquipmentProfileRevision = definition.EquipmentProfile?.Revision,
            Model = definition.Model,
            UnitId = definition.UnitId,
            BuiltInTemplateId = "builtin:" + definition.DeviceKind.ToLowerInvariant() + "/" + definition.Model,
            BuiltInTemplateRevision = 1,
            Capabilities = EquipmentDeviceClassificationService.InferCapabilities(definition.DeviceKind).ToList()
        };
        // Falls back to a built-in profile only when the definition carried none. Resolution uses
        // the kind, the model and whatever overrides the device holds before this method adds any
        // compressor entries.
        if (string.IsNullOrWhiteSpace(device.EquipmentProfileId)
            && _equipmentProfiles.TryResolveBuiltInReference(definition.DeviceKind, definition.Model, device.DeviceMapOverrides, out var reference))
        {
            device.EquipmentProfileId = reference.Id.Value;
            device.EquipmentProfileRevision = reference.Revision;
        }
        // For devices with ids like "compressor-2", overlays the saved selection for compressor 2.
        // The model and template id are replaced only when that selection names a non-blank model.
        if (TryGetCompressorNumber(definition.Id.Value, out var number))
        {
            var selection = _settings.GetCompressorSelection(number);
            if (!string.IsNullOrWhiteSpace(selection.SelectedModel))
            {
                device.Model = selection.SelectedModel;
                device.BuiltInTemplateId = "builtin:" + device.DeviceKind.ToLowerInvariant() + "/" + device.Model;
            }
            device.DeviceMapOverrides["compressorType"] = selection.CompressorType;
            device.DeviceMapOverrides["selectedModel"] = selection.SelectedModel;
            device.DeviceMapOverrides["selectedRefrigerant"] = selection.SelectedRefrigerant;
            device.DeviceMapOverrides["liftMode"] = selection.LiftMode;
            device.DeviceMapOverrides["behaviorTableSourceMode"] = selection.BehaviorTableSourceMode;
            // Numbers are written with the invariant culture so that, for example, 230.5 never
            // becomes "230,5". ImportCompressorSettings parses voltage back with the same culture.
            if (selection.ConfiguredVoltage.HasValue)
                device.DeviceMapOverrides["configuredVoltage"] = selection.ConfiguredVoltage.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (selection.FrequencyHz.HasValue) device.DeviceMapOverrides["frequencyHz"] = selection.FrequencyHz.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Resolves again using the final model and the overrides just written. A successful
            // match replaces any profile set above, including one taken from the definition.
            if (_equipmentProfiles.TryResolveBuiltInReference(definition.DeviceKind, device.Model, device.DeviceMapOverrides, out var compressorReference))
            {
                device.EquipmentProfileId = compressorReference.Id.Value;
                device.EquipmentProfileRevision = compressorReference.Revision;
            }
        }
        return device;
    }

    /// <summary>
    /// For each topology compressor, finds its package device and rewrites that device's model,
    /// template id, overrides and profile. Compressors with no matching device are skipped
    /// silently.
    /// </summary>
    private void SynchronizeCompressorDevicesFromTopology(SystemIntegrationProjectPackage package)
    {
        foreach (var compressor in package.PlantTopology.Compressors)
        {
            // A blank StableDeviceId means the device is assumed to be "compressor-<Number>".
            var stableDeviceId = string.IsNullOrWhiteSpace(compressor.StableDeviceId)
                ? $"compressor-{compressor.Number}"
                : compressor.StableDeviceId.Trim();
            // Looks up the device by exact id, ignoring case, and otherwise by the number parsed
            // from any "compressor-N" id. A renamed device can still be found this way.
            var device = package.Devices.FirstOrDefault(item => string.Equals(item.StableId, stableDeviceId, StringComparison.OrdinalIgnoreCase))
                         ?? package.Devices.FirstOrDefault(item => TryGetCompressorNumber(item.StableId, out var number) && number == compressor.Number);
            if (device == null) continue;

            var selection = _settings.GetCompressorSelection(compressor.Number);
            // Priority for each value is the trimmed topology value, then the device's existing
            // override, then the device model or the saved selection.
            var selectedModel = string.IsNullOrWhiteSpace(compressor.Model) ? GetOverride(device, "selectedModel", device.Model) : compressor.Model.Trim();
            var selectedRefrigerant = string.IsNullOrWhiteSpace(compressor.Refrigerant) ? GetOverride(device, "selectedRefrigerant", selection.SelectedRefrigerant) : compressor.Refrigerant.Trim();
            var behaviorMode = string.IsNullOrWhiteSpace(compressor.BehaviorMode) ? GetOverride(device, "behaviorTableSourceMode", selection.BehaviorTableSourceMode) : compressor.BehaviorMode.Trim();
            // The type comes from the model's series when it is recognised; otherwise the existing
            // override or saved selection is kept.
            var compressorType = InferCompressorType(selectedModel, GetOverride(device, "compressorType", selection.CompressorType));
            device.Model = selectedModel;
            device.BuiltInTemplateId = "builtin:" + device.DeviceKind.ToLowerInvariant() + "/" + selectedModel;
            device.DeviceMapOverrides["compressorType"] = compressorType;
            device.DeviceMapOverrides["selectedModel"] = selectedModel;
            device.DeviceMapOverrides["selectedRefrigerant"] = selectedRefrigerant;
            device.DeviceMapOverrides["behaviorTableSourceMode"] = behaviorMode;
            // Lift mode, voltage and frequency are written only when the saved selection has them,
            // so existing override entries otherwise stay as they were.
            if (!string.IsNullOrWhiteSpace(selection.LiftMode)) device.DeviceMapOverrides["liftMode"] = selection.LiftMode;
            if (selection.ConfiguredVoltage.HasValue) device.DeviceMapOverrides["configuredVoltage"] = selection.ConfiguredVoltage.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (selection.FrequencyHz.HasValue) device.DeviceMapOverrides["frequencyHz"] = selection.FrequencyHz.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // If no built-in profile matches the new model, the device keeps its previous profile
            // id and revision.
            if (_equipmentProfiles.TryResolveBuiltInReference(device.DeviceKind, device.Model, device.DeviceMapOverrides, out var reference))
            {
                device.EquipmentProfileId = reference.Id.Value;
                device.EquipmentProfileRevision = reference.Revision;
            }
            // Runs after the overrides are final, so staged behavior sees the updated model and
            // refrigerant.
            SynchronizeStagedCompressorBehavior(package, compressor.Number, device);
        }
    }
    /// <summary>
    /// Maps a model's series to a family code: "VTX" or "VTT" gives "VT", and "TTS", "TTH", "TGS"
    /// or "TGH" gives "TT". Any other series returns the fallback unchanged.
    /// </summary>
    private static string InferCompressorType(string model, string fallback)
    {
        var series = CompressorBehaviorIdentity.ResolveSeries(model, fallback);
        return series is "VTX" or "VTT" ? "VT" : series is "TTS" or "TTH" or "TGS" or "TGH" ? "TT" : fallback;
    }

    /// <summary>
    /// Restores portable settings, compressor selections and point configuration from a saved
    /// environment, persists them, and then raises EquipmentEnvironmentRestored. The behavior path
    /// falls back to projectPath when it is not given.
    /// </summary>
    private void RestoreEquipmentEnvironment(ProjectEquipmentEnvironment environment, string? projectPath = null, PointConfigSourceKind pointConfigSource = PointConfigSourceKind.Project, string? behaviorProjectPath = null)
    {
        ProjectPortableEnvironment.Restore(environment, _simulationSettings, behaviorProjectPath ?? projectPath);
        // Each selection is cloned so the settings store does not hold the same instances as the
        // environment object.
        foreach (var selection in environment.Compressors)
            _settings.SaveCompressorSelection(CloneValue(selection));
        // Set from the raw count, so an environment with no compressors gives 0 here.
        // ImportCompressorSettings instead never goes below 1.
        _settings.LiveCompressorCount = environment.Compressors.Count;
        _pointConfigFunctions.RestoreConfiguration(environment.IoPointConfiguration, pointConfigSource, projectPath);
        _settings.SaveSettings();
        // Raised only after SaveSettings, so handlers observe settings that are already persisted.
        EquipmentEnvironmentRestored?.Invoke(environment);
    }

    /// <summary>
    /// Connections are imported before compressor settings; both write into the same settings
    /// store.
    /// </summary>
    private void ImportSettings(SystemIntegrationProjectPackage package)
    {
        ImportConnections(package);
        ImportCompressorSettings(package);
    }

    /// <summary>
    /// Only the compressor and IO connection ids are imported; other connections are ignored. When
    /// an id appears more than once, the first entry wins, and a missing entry leaves its saved
    /// settings untouched.
    /// </summary>
    private void ImportConnections(SystemIntegrationProjectPackage package)
    {
        var compressor = package.Connections.FirstOrDefault(item => item.StableId == SystemPointFoundationService.CompressorConnectionId.Value);
        var io = package.Connections.FirstOrDefault(item => item.StableId == SystemPointFoundationService.IoConnectionId.Value);
        if (compressor != null) _settings.SaveCompressorConnectionSettings(ToConnectionSettings(compressor));
        if (io != null) _settings.SaveIoConnectionSettings(ToConnectionSettings(io));
    }

    /// <summary>
    /// Copies each compressor device's overrides back into its saved selection, then saves settings
    /// once. For example, three compressor devices set the live count to 3, and none sets it to 1.
    /// </summary>
    private void ImportCompressorSettings(SystemIntegrationProjectPackage package)
    {
        var devices = package.Devices.Where(item => TryGetCompressorNumber(item.StableId, out _)).ToArray();
        _settings.LiveCompressorCount = Math.Max(1, devices.Length);
        foreach (var device in devices)
        {
            // The filter above already guarantees this succeeds; it is called again only to
            // recover the number.
            TryGetCompressorNumber(device.StableId, out var number);
            var selection = _settings.GetCompressorSelection(number);
            selection.CompressorType = GetOverride(device, "compressorType", selection.CompressorType);
            // Unlike the other fields, the model falls back to the device's Model rather than to
            // the saved selection.
            selection.SelectedModel = GetOverride(device, "selectedModel", device.Model);
            selection.SelectedRefrigerant = GetOverride(device, "selectedRefrigerant", selection.SelectedRefrigerant);
            selection.LiftMode = GetOverride(device, "liftMode", selection.LiftMode);
            selection.BehaviorTableSourceMode = GetOverride(device, "behaviorTableSourceMode", selection.BehaviorTableSourceMode);
            // A missing or unparsable voltage or frequency leaves the saved value unchanged.
            if (device.DeviceMapOverrides.TryGetValue("configuredVoltage", out var voltage) && double.TryParse(voltage, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var savedVoltage))
                selection.ConfiguredVoltage = savedVoltage;
            if (device.DeviceMapOverrides.TryGetValue("frequencyHz", out var frequency) && int.TryParse(frequency, out var savedFrequency))
                selection.FrequencyHz = savedFrequency;
            // Every imported selection is stamped with the current UTC time before saving.
            selection.SavedUtc = DateTime.UtcNow;
            _settings.SaveCompressorSelection(selection);
        }
        _settings.SaveSettings();
    }

    /// <summary>
    /// Returns the stored simulation mode, or "off" when the mode is null or loading throws.
    /// </summary>
    private string LoadLegacyMode()
    {
        try { return _simulationSettings.LoadSimulationConfiguration(false).SimulationMode ?? "off"; }
        catch { return "off"; }
    }

    /// <summary>
    /// The modes "formula", "table" and "tableDriven" (any letter case) are flagged as needing a
    /// user choice. "formula" is labelled "Basic Calculated Model", and the other two are labelled
    /// "Machine Log Replay". Any other mode gets an empty message.
    /// </summary>
    private static ProjectLegacySimulationSelection CreateLegacySelection(string mode)
    {
        var value = mode.Trim();
        var legacy = value.Equals("formula", StringComparison.OrdinalIgnoreCase)
                     || value.Equals("table", StringComparison.OrdinalIgnoreCase)
                     || value.Equals("tableDriven", StringComparison.OrdinalIgnoreCase);
        var label = value.Equals("formula", StringComparison.OrdinalIgnoreCase)
            ? "Basic Calculated Model"
            : "Machine Log Replay";
        return new ProjectLegacySimulationSelection
        {
            PersistedMode = value,
            RequiresUserChoice = legacy,
            MigrationMessage = legacy
                ? $"This project preserves the legacy {label} selection. No automatic conversion was performed. Choose Use Compressor Behavior Model or Turn simulation off when you are ready."
                : string.Empty
        };
    }

    /// <summary>
    /// Encodes as UTF-8 without a byte-order mark.
    /// </summary>
    private void AtomicWrite(string path, string content)
        => AtomicWrite(path, new UTF8Encoding(false).GetBytes(content));

    /// <summary>
    /// Writes to a uniquely named temporary file next to the target and forces it to disk, then
    /// swaps it in. An existing target is replaced with a backup copy kept at BackupPath; a new
    /// target is created by moving the temporary file. Exceptions propagate to the caller, and the
    /// finally block removes any temporary file left behind.
    /// </summary>
    private void AtomicWrite(string path, byte[] content)
    {
        var target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temporary = TemporaryPath(target);
        try
        {
            // CreateNew fails rather than overwrites if the temporary name already exists.
            // WriteThrough together with Flush(true) puts the bytes on disk before the swap.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }
            // The stage hook, when set, is called just before and just after the commit step, so a
            // caller can observe or interrupt each stage.
            _saveStageHook?.Invoke("BeforeCommit");
            // File.Replace requires an existing destination, which is why a new file is moved
            // instead.
            if (File.Exists(target)) File.Replace(temporary, target, BackupPath(target), ignoreMetadataErrors: true);
            else File.Move(temporary, target);
            _saveStageHook?.Invoke("AfterCommit");
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// For example, "plant.json" becomes "plant.json.tmp-" followed by 32 hexadecimal digits.
    /// Keeping it in the same directory keeps the replace or move on one volume.
    /// </summary>
    private static string TemporaryPath(string path) => $"{path}.tmp-{Guid.NewGuid():N}";

    /// <summary>
    /// Describes what an output node writes to. A raw binding gives "device:table:address";
    /// otherwise the system point id is used, or the node id when that is null.
    /// </summary>
    private static string FormatOutputClaim(VisualGraphNode node)
        => node.RawBinding is { } binding
            ? $"{binding.StableDeviceId}:{binding.Table}:{binding.Address}"
            : node.SystemPointId ?? node.Id;

    private static bool IsOutputNode(VisualGraphNode node)
        => node.Kind is VisualGraphNodeKind.Output or VisualGraphNodeKind.RawRegisterOutput;

    /// <summary>
    /// "compressor-" is 11 characters, so "compressor-3" yields 3. The prefix check is
    /// case-sensitive. Zero, negative or non-numeric suffixes return false, and number is
    /// meaningless whenever the result is false.
    /// </summary>
    private static bool TryGetCompressorNumber(string stableId, out int number)
    {
        number = 0;
        return stableId.StartsWith("compressor-", StringComparison.Ordinal)
               && int.TryParse(stableId[11..], out number)
               && number > 0;
    }

    /// <summary>
    /// Point ids are expected as "&lt;deviceId&gt;/points/...". The text before the first
    /// "/points/" must be non-empty and appear in the packaged set.
    /// </summary>
    private static bool PointBelongsToPackagedDevice(string pointId, IReadOnlySet<string> packagedDeviceIds)
    {
        var separator = pointId.IndexOf("/points/", StringComparison.Ordinal);
        return separator > 0 && packagedDeviceIds.Contains(pointId[..separator]);
    }

    /// <summary>
    /// A key that is present wins even when its value is empty; the fallback applies only when the
    /// key is absent.
    /// </summary>
    private static string GetOverride(ProjectDeviceDefinition device, string key, string fallback)
        => device.DeviceMapOverrides.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Copies the address and serial fields and stamps SavedUtc with the current UTC time.
    /// </summary>
    private static ModbusConnectionSettings ToConnectionSettings(ProjectConnectionDefinition connection)
        => new()
        {
            ConnectionType = connection.ConnectionType,
            IpAddress = connection.IpAddress,
            TcpPort = connection.TcpPort,
            SerialPortName = connection.SerialPortName,
            BaudRate = connection.BaudRate,
            DataBits = connection.DataBits,
            Parity = connection.Parity,
            StopBits = connection.StopBits,
            SavedUtc = DateTime.UtcNow
        };

    /// <summary>
    /// Produces a lower-case slug. For example, "  My Plant #2 " becomes "my plant #2", then
    /// "my-plant--2", then "my-plant-2". Input that is blank or contains no letters or digits
    /// yields "my-chiller-plant".
    /// </summary>
    private static string CreateStableId(string name)
    {
        var value = string.IsNullOrWhiteSpace(name) ? "my-chiller-plant" : name.Trim().ToLowerInvariant();
        var buffer = value.Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray();
        var compact = new string(buffer).Trim('-');
        while (compact.Contains("--", StringComparison.Ordinal))
            compact = compact.Replace("--", "-", StringComparison.Ordinal);
        return string.IsNullOrWhiteSpace(compact) ? "my-chiller-plant" : compact;
    }

    /// <summary>
    /// Deep copy through a JSON round trip; only members that JsonOptions serializes survive.
    /// </summary>
    private static VisualIntegrationGraphDocument Clone(VisualIntegrationGraphDocument document)
        => JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(
               JsonSerializer.Serialize(document, JsonOptions),
               JsonOptions)!;

    private static T CloneValue<T>(T value)
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;

    /// <summary>
    /// Returns 64 lower-case hex characters, the SHA-256 of the graph's UTF-8 JSON. Any change to
    /// JsonOptions or to the graph's serialized shape changes the fingerprint.
    /// </summary>
    public static string ComputeGraphFingerprint(VisualIntegrationGraphDocument graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var bytes = JsonSerializer.Serialize(graph, JsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bytes))).ToLowerInvariant();
    }

    /// <summary>
    /// Captures the graph revision and fingerprint at preparation time, so activation can check
    /// that the graph has not changed since.
    /// </summary>
    private static ProjectActivationSafetyDefinition CreateActivationSafety(VisualIntegrationGraphDocument graph, DateTime preparedUtc)
        => new()
        {
            PolicyVersion = "1.0",
            RequireCurrentCompiledDraft = true,
            RevalidateBeforeActivation = true,
            PreserveActivePlanOnFailure = true,
            ExpectedGraphRevision = graph.Revision,
            GraphFingerprintSha256 = ComputeGraphFingerprint(graph),
            PreparedUtc = preparedUtc
        };

    /// <summary>
    /// Severities other than Warning and Error map to Information.
    /// </summary>
    private static ProjectPackageDiagnostic ToPackageDiagnostic(VisualGraphDiagnostic diagnostic)
        => new(diagnostic.Severity switch
            {
                VisualGraphDiagnosticSeverity.Warning => ProjectDiagnosticSeverity.Warning,
                VisualGraphDiagnosticSeverity.Error => ProjectDiagnosticSeverity.Error,
                _ => ProjectDiagnosticSeverity.Information
            },
            diagnostic.Code,
            diagnostic.Message);

    /// <summary>
    /// Logic-text diagnostics always become errors, with the message prefixed by "Line N: ".
    /// </summary>
    private static ProjectPackageDiagnostic ToPackageDiagnostic(IntegrationLogicTextDiagnostic diagnostic)
        => new(ProjectDiagnosticSeverity.Error, diagnostic.Code, $"Line {diagnostic.Line}: {diagnostic.Message}");

    /// <summary>
    /// Builds a failed load result: no package, a single error diagnostic, and the full path of the
    /// file.
    /// </summary>
    private static ProjectPackageLoadResult Failure(string path, string code, string message)
        => new(false,
            null,
            new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, code, message) },
            Path.GetFullPath(path),
            false);

    /// <summary>
    /// Yields only valve groups that have at least one enabled valve and whose owning feature is in
    /// use. For compressors, that means the direct liquid path or a used interstage connection; for
    /// circuits, enabled condenser levels and flash-tank economizers. Null compressor, circuit and
    /// condenser-level lists are treated as empty.
    /// </summary>
    private static IEnumerable<ProjectValveActuatorGroupDefinition> ActiveValveGroups(ProjectPlantTopologyDefinition topology)
    {
        foreach (var compressor in topology.Compressors ?? [])
        {
            if (compressor.MainLiquidPath == "DirectCondenserToEvaporator"
                && compressor.DirectLiquidValveGroup is { } group && group.Valves.Any(item => item.Enabled))
                yield return group;
            if (compressor.InterstageConnection?.Source != "NotUsed"
                && compressor.InterstageConnection?.ModulatingValveGroup is { } interstageGroup
                && interstageGroup.Valves.Any(item => item.Enabled))
                yield return interstageGroup;
        }
        foreach (var circuit in topology.Circuits ?? [])
        {
            foreach (var level in (circuit.CondenserLevels ?? []).Where(item => item.Enabled))
                if (level.DownstreamValveGroup is { } group && group.Valves.Any(item => item.Enabled))
                    yield return group;
            foreach (var economizer in circuit.Economizers.Where(item => item.Type == "FlashTank"))
                if (economizer.FlashTank.EvaporatorFeedValveGroup is { } group && group.Valves.Any(item => item.Enabled))
                    yield return group;
        }
    }

    /// <summary>
    /// Blocks until the runtime has stopped, then deactivates each optional runtime that exists.
    /// </summary>
    public void SuspendForModularPlant()
    {
        _runtime.StopAsync().GetAwaiter().GetResult();
        _protocolEndpointTransport?.Deactivate();
        _protocolProjectionRuntime?.Deactivate();
        _equipmentBindingRuntime?.Deactivate();
    }

    /// <summary>
    /// Validates first, and returns without touching the file when validation fails. A write
    /// exception becomes an "AtomicSaveFailed" diagnostic instead of being thrown.
    /// </summary>
    private ProjectPackageOperationResult SaveModularProfile(string path, SystemIntegrationProjectPackage package)
    {
        var validation = ModularSignalPackageService.Validate(package);
        if (!validation.Succeeded)
            return new ProjectPackageOperationResult(false, "Modular project validation failed; no file was changed.", validation.Diagnostics);
        try
        {
            AtomicWrite(path, ModularSignalPackageService.Serialize(package));
            return new ProjectPackageOperationResult(true, "Saved the modular project. Open Modular project to review, test or operate the plant.", validation.Diagnostics);
        }
        catch (Exception exception)
        {
            return new ProjectPackageOperationResult(false, "Modular project save failed; the previous file was retained.",
            [
                new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "AtomicSaveFailed", exception.Message)
            ]);
        }
    }

    /// <summary>
    /// Fixed failure result returned when a modular project is opened through the non-modular path.
    /// </summary>
    private static ProjectPackageOperationResult ModularWorkspaceRequired()
        => new(false, "This modular project uses its scoped runtime. Open Modular project and select Operate plant to activate it.",
        [
            new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "ModularWorkspaceRequired",
                "Opening edits the draft only. Use Operate plant for application activation; controller listeners start explicitly.")
        ]);

    /// <summary>
    /// True only when a pending package exists, a fingerprint was recorded when it was opened, and
    /// the package still produces that same fingerprint.
    /// </summary>
    private bool PendingPreparationIsUnchanged
        => PendingPackage != null
           && _openedPreparationFingerprint != null
           && _openedPreparationFingerprint == ProjectPreparedSnapshotService.Fingerprint(PendingPackage);

    /// <summary>
    /// Decides whether a candidate protocol differs from the pending one only in local transport
    /// settings. Both sides are hashed with listener and serial keys removed and autoStart
    /// normalised. Differences in address, port or serial parameters then compare as equal, but a
    /// change to autoStart does not.
    /// </summary>
    private bool IsLocalTransportChange(ProjectProtocolConfiguration candidate)
    {
        static string Structure(ProjectProtocolConfiguration protocol)
        {
            // The protocol is cloned so removing keys does not alter the caller's configuration.
            var copy = CloneValue(protocol);
            foreach (var channel in copy.Channels)
            {
                // When no autoStart key exists, the lookup yields a null value and "true" is used.
                // A missing autoStart therefore compares equal to "true".
                var autoStart = channel.TransportSettings.FirstOrDefault(p => p.Key.Equals("autoStart", StringComparison.OrdinalIgnoreCase)).Value ?? "true";
                foreach (var key in channel.TransportSettings.Keys.Where(k => new[] { "listenAddress", "port", "serialPort", "baudRate", "dataBits", "parity", "stopBits", "autoStart" }.Contains(k, StringComparer.OrdinalIgnoreCase)).ToArray())
                    channel.TransportSettings.Remove(key);
                channel.TransportSettings["autoStart"] = autoStart.ToLowerInvariant();
            }
            return ProjectSystemDesignService.Hash(copy);
        }
        return PendingPreparationIsUnchanged && Structure(PendingPackage!.Protocol) == Structure(candidate);
    }
}
