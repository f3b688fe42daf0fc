/*
 * Collects the commands behind the protocol draft editor. They seed reusable map profiles from the
 * equipment catalog or the water-cooled factory, import and export map-profile files, edit mapping
 * entries and endpoints, and then stage and activate the draft. Most add commands look for an
 * existing draft with the same ordinal ID, then refresh it, reselect it or append a new one, and
 * report the outcome through ProtocolDraftStatus and ProtocolDraftStatusBrush. The editing
 * commands and the file import/export methods do nothing while CanEditProtocolDraft is false.
 * Staging and activation are gated instead by CanConfigureLocalTransport and a non-null package
 * service. The expected order is edit, Validate / Stage (which clears ProtocolDraftIsDirty), then
 * Apply / Activate, which refuses while any editor still holds unstaged changes.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    [RelayCommand] private void AddFanReferenceMapDraft()
    {
        if (!CanEditProtocolDraft) return;
        // The role map is offered only when the applied topology has at least one fan-bank object,
        // because its endpoints must bind to one.
        if (!_protocolSystemObjects.Any(item => item.Kind == SystemObjectKind.FanBank))
        {
            ProtocolDraftStatus = "No fan bank is configured in the current System topology.";
            ProtocolDraftStatusBrush = "#ED6C02"; return;
        }

        var definition = EquipmentProtocolMapProfileCatalog.CreateFanBankRoleProjectProfile();
        ProtocolMapProfileDraftItem? existing = ProtocolMapProfileDrafts.FirstOrDefault(item =>
            string.Equals(item.Id, definition.Id, StringComparison.Ordinal));
        if (existing is not null)
        {
            // An existing draft is replaced from the catalog only when it has no entries or its
            // revision is older than the catalog's. For example, a stored revision 1 against a
            // catalog revision 2 is replaced, while an equal revision with entries is only
            // reselected.
            if (existing.Entries.Count == 0 || existing.Revision < definition.Revision)
            {
                ReplaceProtocolMapProfileDraft(existing, definition);
                ProtocolDraftStatus = $"Updated {definition.DisplayName} with full Dxxx hexadecimal PDU addresses.";
                ProtocolDraftStatusBrush = "#0078D4";
                return;
            }
            SelectedProtocolMapProfile = existing;
            ProtocolDraftStatus = "The reusable fan-bank role map is already present.";
            ProtocolDraftStatusBrush = "#ED6C02"; return;
        }
        var item = ProtocolMapProfileDraftItem.FromDefinition(definition);
        ProtocolMapProfileDrafts.Add(item); SelectedProtocolMapProfile = item;
        ProtocolDraftStatus = $"Added {definition.DisplayName}. Bind each endpoint to a Fan Bank System object, channel, and Unit ID.";
        ProtocolDraftStatusBrush = "#0078D4";
    }

    [RelayCommand] private void AddEbmpapstFanMapDraft()
    {
        if (!CanEditProtocolDraft) return;
        if (!_protocolSystemObjects.Any(item => item.Kind == SystemObjectKind.FanBank))
        {
            ProtocolDraftStatus = "No fan bank is configured in the current System topology.";
            ProtocolDraftStatusBrush = "#ED6C02"; return;
        }
        var definition = EquipmentProtocolMapProfileCatalog.CreateEbmpapstFanProjectProfile();
        ProtocolMapProfileDraftItem? existing = ProtocolMapProfileDrafts.FirstOrDefault(item =>
            string.Equals(item.Id, definition.Id, StringComparison.Ordinal));
        if (existing is not null)
        {
            // Unlike the role map, this profile is restored only when its entry list is empty.
            // Revision is not compared, so an older draft that still has entries is kept as it is.
            if (existing.Entries.Count == 0)
            {
                ReplaceProtocolMapProfileDraft(existing, definition);
                ProtocolDraftStatus = $"Restored the entries for {definition.DisplayName}.";
                ProtocolDraftStatusBrush = "#0078D4"; return;
            }
            SelectedProtocolMapProfile = existing;
            ProtocolDraftStatus = "The reusable EBM-PAPST fan map is already present.";
            ProtocolDraftStatusBrush = "#ED6C02"; return;
        }

        var item = ProtocolMapProfileDraftItem.FromDefinition(definition);
        ProtocolMapProfileDrafts.Add(item); SelectedProtocolMapProfile = item;
        // The register counts in the message are fixed literals interpolated into the text and are
        // not read from the definition.
        ProtocolDraftStatus = $"Added {definition.DisplayName}. Endpoints using it require at least {53670} holding and {53289} input registers.";
        ProtocolDraftStatusBrush = "#0078D4";
    }

    [RelayCommand] private void AddPumpReferenceMapDraft()
    {
        if (!CanEditProtocolDraft) return;
        // No topology check is made here, so the pump role map can be added even when no matching
        // system object exists.
        var definition = EquipmentProtocolMapProfileCatalog.CreateEvaporatorPumpRoleProjectProfile();
        ProtocolMapProfileDraftItem? existing = ProtocolMapProfileDrafts.FirstOrDefault(item =>
            string.Equals(item.Id, definition.Id, StringComparison.Ordinal));
        if (existing is not null)
        {
            if (existing.Entries.Count == 0)
            {
                ReplaceProtocolMapProfileDraft(existing, definition);
                ProtocolDraftStatus = $"Restored the entries for {definition.DisplayName}.";
                ProtocolDraftStatusBrush = "#0078D4"; return;
            }
            SelectedProtocolMapProfile = existing;
            ProtocolDraftStatus = "The reusable evaporator-water/pump role map is already present.";
            ProtocolDraftStatusBrush = "#ED6C02"; return;
        }

        var item = ProtocolMapProfileDraftItem.FromDefinition(definition);
        ProtocolMapProfileDrafts.Add(item); SelectedProtocolMapProfile = item;
        ProtocolDraftStatus = $"Added {definition.DisplayName}. Bind its endpoint to the Evaporator Water System object, channel, and Unit ID.";
        ProtocolDraftStatusBrush = "#0078D4";
    }

    [RelayCommand] private void AddWaterCooledVesselResultsMapDraft()
    {
        if (!CanEditProtocolDraft) return;
        // The ordinal set of applied signal IDs is used both to choose circuits here and, later,
        // by the factory to limit which vessel signals are mapped.
        var availableSignalIds = _protocolSystemSignals.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // Circuits 1 through 8 are probed, and a circuit qualifies only if both its side-A
        // condenser level and its mass-balance residual signal are applied. For example, if only
        // circuits 1 and 3 have both, the array is [1, 3] and two endpoints are prepared.
        int[] supportedCircuitNumbers = [.. Enumerable.Range(1, 8).Where(number =>
            availableSignalIds.Contains(PlantSystemSignalIds.CondenserLevel(number, "A").Value) &&
            availableSignalIds.Contains(PlantSystemSignalIds.CircuitMassBalanceResidual(number).Value))];
        if (supportedCircuitNumbers.Length == 0)
        {
            ProtocolDraftStatus = "The water-cooled vessel map requires at least one applied condenser side A. Return to Configure Plant, Apply the water-cooled topology, then reload this protocol draft.";
            ProtocolDraftStatusBrush = "#ED6C02";
            return;
        }
        ProjectProtocolConfiguration waterCooledConfiguration =
            WaterCooledProtocolConfigurationFactory.CreateVesselResultsConfiguration(
                supportedCircuitNumbers, availableSignalIds);
        // Single throws unless the factory returns exactly one channel.
        ProjectProtocolChannelDefinition channel = waterCooledConfiguration.Channels.Single();
        // The channel is looked up by this fixed ID. A draft already holding that ID is kept
        // unchanged, so repeated runs do not duplicate or overwrite the channel.
        ProtocolChannelDraftItem? existingChannel = ProtocolChannelDrafts.FirstOrDefault(item =>
            string.Equals(item.Id, "water-cooled-virtual-adapter", StringComparison.Ordinal));
        if (existingChannel is null)
        {
            existingChannel = ProtocolChannelDraftItem.FromDefinition(channel);
            ProtocolChannelDrafts.Add(existingChannel);
        }

        foreach (ProjectProtocolMapProfileDefinition definition in waterCooledConfiguration.MapProfiles)
        {
            ProtocolMapProfileDraftItem? mapDraft = ProtocolMapProfileDrafts.FirstOrDefault(item =>
                string.Equals(item.Id, definition.Id, StringComparison.Ordinal));
            if (mapDraft is null)
            {
                mapDraft = ProtocolMapProfileDraftItem.FromDefinition(definition);
                ProtocolMapProfileDrafts.Add(mapDraft);
            }
            else if (mapDraft.Entries.Count == 0 || mapDraft.Revision < definition.Revision)
            {
                ReplaceProtocolMapProfileDraft(mapDraft, definition);
                // The code takes the selected profile as the draft to continue with, so it depends
                // on ReplaceProtocolMapProfileDraft leaving the replacement selected.
                mapDraft = SelectedProtocolMapProfile!;
            }
            // The map is selected before each endpoint is checked, so when the loop ends the last
            // factory profile remains selected.
            SelectedProtocolMapProfile = mapDraft;

            // Single throws unless exactly one factory endpoint references this map profile.
            ProjectProtocolEndpointDefinition endpointDefinition = waterCooledConfiguration.Endpoints.Single(item =>
                string.Equals(item.MapProfileId, definition.Id, StringComparison.Ordinal));
            string endpointId = endpointDefinition.Id;
            ProtocolEndpointDraftItem? endpointDraft = ProtocolEndpointDrafts.FirstOrDefault(item =>
                string.Equals(item.Id, endpointId, StringComparison.Ordinal));
            // An existing endpoint with the same ID is reused as it is, and only its register
            // image is widened below.
            if (endpointDraft is null)
            {
                endpointDraft = ProtocolEndpointDraftItem.FromDefinition(endpointDefinition);
                ProtocolEndpointDrafts.Add(endpointDraft);
            }
            // This runs for new and reused endpoints alike, so the register counts still cover the
            // map after a profile refresh.
            EnsureEndpointRegisterImageCoversSelectedMap(endpointDraft);
        }

        ProtocolDraftStatus = $"Prepared {supportedCircuitNumbers.Length} water-cooled circuit virtual adapter endpoint(s): each uses read-only HR 40001-40013 for only the vessel signals present in the applied topology. The TCP channel does not auto-start. Review the map, then select Validate / Stage and Apply / Activate explicitly.";
        ProtocolDraftStatusBrush = "#0078D4";
    }

    [RelayCommand] private void AddSuctionIsoValveMapDraft()
    {
        if (!CanEditProtocolDraft) return;
        ProjectProtocolMapProfileDefinition definition =
            EquipmentProtocolMapProfileCatalog.CreateSuctionIsoValveProjectProfile();
        ProtocolMapProfileDraftItem? existing = ProtocolMapProfileDrafts.FirstOrDefault(item =>
            string.Equals(item.Id, definition.Id, StringComparison.Ordinal));
        if (existing is not null)
        {
            // For an existing draft, the return value reports whether UpgradeSuctionIsoValveSpares
            // changed anything, and that choice picks one of the two messages below.
            bool upgraded = existing.UpgradeSuctionIsoValveSpares();
            SelectedProtocolMapProfile = existing;
            // Every endpoint that already uses this profile gets its register image rechecked,
            // because an upgrade may add offsets beyond its current counts.
            foreach (ProtocolEndpointDraftItem endpoint in ProtocolEndpointDrafts.Where(
                item => item.MapProfileId == existing.Id))
            {
                EnsureEndpointRegisterImageCoversSelectedMap(endpoint);
            }
            ProtocolDraftStatus = upgraded
                ? "Upgraded the suction-ISO map while preserving its assignments. Unassigned coils 20 and 21 now retain writes for readback without System Signals. Review and Validate / Stage."
                : "The six-coil suction-ISO map is already present. Keep unused outputs as RegisterOnly for write/readback; assign signals only to outputs used by the plant.";
            ProtocolDraftStatusBrush = "#0078D4";
            return;
        }
        // The four aggregate energize-command signal IDs, aggregate-1 through aggregate-4, are
        // required. This check runs only when the profile is being added for the first time.
        var requiredSignalIds = Enumerable.Range(1, 4)
            .Select(number => PlantSystemSignalIds.AggregateEnergizeCommand(
                $"aggregate-{number}").Value)
            .ToArray();
        var availableSignalIds = _protocolSystemSignals.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // Each missing ID is listed in the status message so the user can see which aggregates
        // still need to be applied.
        string[] missing = [.. requiredSignalIds.Where(item => !availableSignalIds.Contains(item))];
        if (missing.Length > 0)
        {
            ProtocolDraftStatus = "The suction-ISO coil map requires four applied Aggregate Confirmations (aggregate-1 through aggregate-4). Return to Signal Logic, Apply topology, then reload this protocol draft. Missing: "
                + string.Join(", ", missing) + ".";
            ProtocolDraftStatusBrush = "#ED6C02";
            return;
        }
        var item = ProtocolMapProfileDraftItem.FromDefinition(definition);
        ProtocolMapProfileDrafts.Add(item); SelectedProtocolMapProfile = item;
        ProtocolDraftStatus = $"Added {definition.DisplayName}. Select it on one endpoint; Coil count will expand to {22} so offsets 16 through 21 are available. The last two rows retain writes for readback without a System Signal.";
        ProtocolDraftStatusBrush = "#0078D4";
    }

    [RelayCommand] private void ImportProtocolMapProfileDraft()
    {
        if (!CanEditProtocolDraft) return;
        // The dialog opens in the shared map-profile directory and restores the process working
        // directory afterwards. Cancelling leaves the drafts untouched.
        var dialog = new OpenFileDialog
        {
            Title = "Import Protocol Map Profile",
            Filter = "TelteRex map profile (*.modbusmap)|*.modbusmap|JSON files (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = GetProtocolMapProfileDirectory(),
            RestoreDirectory = true
        };
        if (dialog.ShowDialog() == true) ImportProtocolMapProfileFromPath(dialog.FileName);
    }

    [RelayCommand] private void ExportProtocolMapProfileDraft()
    {
        if (!CanEditProtocolDraft || SelectedProtocolMapProfile is null) return;
        // The suggested file name is taken from the selected profile's ID. Overwriting an existing
        // file requires confirmation.
        var dialog = new SaveFileDialog
        {
            Title = "Export Protocol Map Profile",
            Filter = "TelteRex map profile (*.modbusmap)|*.modbusmap",
            DefaultExt = ".modbusmap",
            AddExtension = true,
            FileName = $"{SelectedProtocolMapProfile.Id}.modbusmap",
            OverwritePrompt = true,
            InitialDirectory = GetProtocolMapProfileDirectory(),
            RestoreDirectory = true
        };
        if (dialog.ShowDialog() == true) ExportSelectedProtocolMapProfileToPath(dialog.FileName);
    }

    /// <summary>
    /// The method returns true only when the file loads, its ID is new and the whole draft still
    /// validates with it. Every failure sets a status message and returns false without changing
    /// the drafts.
    /// </summary>
    public bool ImportProtocolMapProfileFromPath(string path)
    {
        // The package service is needed for validation, so importing is refused without it.
        if (!CanEditProtocolDraft || _projectPackages is null) return false;
        ProtocolMapProfileFileOperationResult result = _protocolMapProfileFiles.Load(path);
        if (!result.Succeeded || result.Profile is null)
        {
            ProtocolDraftStatus = MapProfileFileResultMessage(result);
            ProtocolDraftStatusBrush = "#C62828"; return false;
        }
        // IDs are compared ordinally, so an ID that differs only in letter case counts as a
        // different profile.
        if (ProtocolMapProfileDrafts.Any(item => string.Equals(item.Id, result.Profile.Id, StringComparison.Ordinal)))
        {
            ProtocolDraftStatus = $"Map profile '{result.Profile.Id}' already exists. Change its stable ID or remove the existing draft before importing.";
            ProtocolDraftStatusBrush = "#ED6C02"; return false;
        }
        // A candidate configuration is built from the current drafts plus the imported profile and
        // validated as a whole. This catches conflicts with existing channels, endpoints and maps
        // before anything is added.
        ProjectProtocolConfiguration candidate = BuildProtocolDraftConfiguration();
        candidate.MapProfiles.Add(result.Profile);
        ProjectPackageOperationResult validation = _projectPackages.ValidateProtocolConfigurationDraft(candidate);
        if (!validation.Succeeded)
        {
            ProtocolDraftStatus = ResultMessage(validation);
            ProtocolDraftStatusBrush = "#C62828"; return false;
        }
        var item = ProtocolMapProfileDraftItem.FromDefinition(result.Profile);
        ProtocolMapProfileDrafts.Add(item); SelectedProtocolMapProfile = item;
        ProtocolDraftStatus = $"Imported {result.Profile.DisplayName} as an unstaged map-profile draft. Review provenance and mappings, then select Validate / Stage.";
        ProtocolDraftStatusBrush = "#0078D4"; return true;
    }

    public bool ExportSelectedProtocolMapProfileToPath(string path)
    {
        if (!CanEditProtocolDraft || SelectedProtocolMapProfile is null) return false;
        // The selected draft is converted back to a definition and saved. The status and brush
        // reflect the service's result, and its success flag is returned.
        ProtocolMapProfileFileOperationResult result = _protocolMapProfileFiles.Save(path, SelectedProtocolMapProfile.ToDefinition());
        ProtocolDraftStatus = MapProfileFileResultMessage(result);
        ProtocolDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        return result.Succeeded;
    }

    [RelayCommand] private void RemoveProtocolMapProfileDraft(ProtocolMapProfileDraftItem? item)
    {
        if (!CanEditProtocolDraft || item is null) return;
        // Endpoints that reference the removed profile's ID are not changed by this command.
        ProtocolMapProfileDrafts.Remove(item);
        // Selection moves to the first remaining profile, or to null when the list is now empty.
        SelectedProtocolMapProfile = ProtocolMapProfileDrafts.FirstOrDefault();
    }

    [RelayCommand] private void AddProtocolMapEntryDraft()
    {
        if (!CanEditProtocolDraft || SelectedProtocolMapProfile is null) return;
        // The number for the new entry ID comes from the existing entry IDs that carry the
        // "mapping-" prefix.
        int next = NextNumber(SelectedProtocolMapProfile.Entries.Select(item => item.Id), "mapping-");
        // A new entry starts as a RegisterOnly holding-register row at offset 0, with no signal,
        // unitless, ingress flow, write access and priority 100. It stays that way until a signal
        // is chosen.
        SelectedProtocolMapProfile.Entries.Add(new ProtocolMapEntryDraftItem
        {
            Id = $"mapping-{next}", ValueSource = ProtocolMapEntryValueSource.RegisterOnly, SignalId = string.Empty,
            Flow = ProtocolProjectionFlow.Ingress, Table = RawModbusTable.HoldingRegister, RegisterOffset = 0,
            UnitId = EngineeringUnits.Unitless.Id, UnitSymbol = string.Empty, Dimension = EngineeringUnits.Unitless.Dimension,
            Access = ProtocolProjectionAccess.Write, Priority = 100
        });
    }

    /// <summary>
    /// This copies unit, symbol and dimension from the chosen signal and derives the flow from its
    /// kind. A signal ID that is null or not applied leaves the entry unchanged.
    /// </summary>
    public void SelectProtocolMapSignal(ProtocolMapEntryDraftItem entry, string? signalId)
    {
        ProjectSystemSignalDefinition? signal = _protocolSystemSignals.FirstOrDefault(item => item.Id == signalId);
        if (signal is null) return;
        entry.SignalId = signal.Id;
        entry.UnitId = signal.UnitId;
        entry.UnitSymbol = signal.UnitSymbol;
        entry.Dimension = signal.Dimension;
        // Measurement signals flow into the system (ingress). Every other signal kind flows out
        // (egress).
        entry.Flow = signal.Kind == SystemSignalKind.Measurement
            ? ProtocolProjectionFlow.Ingress
            : ProtocolProjectionFlow.Egress;
        // Floating-point signals reset the codec to an unsigned 16-bit linear value with scale 1,
        // offset 0 and precision 1. Other data types keep their existing codec settings.
        if (signal.DataType == SystemPointDataType.FloatingPoint)
        {
            entry.ValueType = RawRegisterValueType.Unsigned16;
            entry.CodecKind = RawCodecKind.Linear;
            entry.Scale = 1; entry.Offset = 0; entry.Precision = 1;
        }
    }

    [RelayCommand] private void RemoveProtocolMapEntryDraft(ProtocolMapEntryDraftItem? item)
    {
        if (!CanEditProtocolDraft || SelectedProtocolMapProfile is null || item is null) return;
        SelectedProtocolMapProfile.Entries.Remove(item);
    }

    [RelayCommand] private void AddProtocolEndpointDraft()
    {
        if (!CanEditProtocolDraft) return;
        // An endpoint must reference both a channel and a map profile, so the command stops and
        // expands the status panel until both exist.
        if (ProtocolChannelDrafts.Count == 0 || ProtocolMapProfileDrafts.Count == 0)
        {
            ProtocolDraftStatus = "Add at least one channel and one map profile before adding an endpoint.";
            ProtocolDraftStatusBrush = "#ED6C02"; IsProtocolDraftStatusExpanded = true; return;
        }
        int next = NextNumber(ProtocolEndpointDrafts.Select(item => item.Id), "protocol-endpoint-");
        // The new endpoint uses the selected map, or the first map when none is selected. It is
        // always placed on the first channel.
        ProtocolMapProfileDraftItem selectedMap = SelectedProtocolMapProfile ?? ProtocolMapProfileDrafts[0];
        // The Modbus unit ID is the endpoint number clamped to the standard 1 to 247 range. For
        // example, endpoint 5 gets unit 5 and endpoint 300 gets unit 247.
        var endpoint = new ProtocolEndpointDraftItem
        {
            Id = $"protocol-endpoint-{next}", DisplayName = $"Protocol Endpoint {next}", ChannelId = ProtocolChannelDrafts[0].Id,
            UnitId = (byte)Math.Clamp(next, 1, 247), MapProfileId = selectedMap.Id,
            SystemObjectId = SuggestedProtocolSystemObjectId(selectedMap),
            HoldingRegisterCount = 32, InputRegisterCount = 0, CoilCount = 0, Enabled = true
        };
        // The default 32 holding registers and zero inputs and coils are widened here to cover the
        // chosen map before the endpoint is added and selected.
        EnsureEndpointRegisterImageCoversSelectedMap(endpoint);
        ProtocolEndpointDrafts.Add(endpoint);
        SelectedProtocolEndpoint = endpoint;
    }

    [RelayCommand] private void RemoveProtocolEndpointDraft(ProtocolEndpointDraftItem? item)
    {
        if (!CanEditProtocolDraft || item is null) return;
        ProtocolEndpointDrafts.Remove(item);
    }

    [RelayCommand] private void StageProtocolDraft()
    {
        // Staging is gated by transport configuration rights rather than by draft editing.
        if (!CanConfigureLocalTransport || _projectPackages is null) return;
        // Equipment-management edits must be staged or reloaded first, so protocol endpoints are
        // not staged against an outdated equipment draft.
        if (EquipmentManagementDraftIsDirty)
        {
            ProtocolDraftStatus = "Stage or reload the equipment-management editor before staging protocol endpoints."; ProtocolDraftStatusBrush = "#ED6C02"; return;
        }
        // When the communication setup review fails, the first issue is shown and nothing is sent
        // to the package service.
        if (!ReviewCommunicationSetup()) { ReviewCommunicationIssue(); return; }
        ProjectPackageOperationResult result = _projectPackages.StageProtocolConfiguration(BuildProtocolDraftConfiguration());
        ProtocolDraftStatus = ResultMessage(result);
        ProtocolDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        // Only a successful stage clears the dirty flag, refreshes the device inventory and raises
        // HasPendingProtocolProject. A failed stage leaves the draft dirty.
        if (result.Succeeded)
        {
            ProtocolDraftIsDirty = false;
            RefreshEquipmentDeviceInventory();
            OnPropertyChanged(nameof(HasPendingProtocolProject));
        }
    }

    [RelayCommand] private void ActivateProtocolDraft()
    {
        if (!CanConfigureLocalTransport || _projectPackages is null) return;
        // A draft whose built configuration matches the pending staged one is treated as clean.
        // This covers edits that were made and then reverted, and avoids forcing a second stage.
        if (ProtocolDraftIsDirty && _projectPackages.MatchesPendingProtocolConfiguration(BuildProtocolDraftConfiguration()))
            ProtocolDraftIsDirty = false;
        // Activation needs all three editors to be clean, and each dirty editor is named in the
        // message so the user knows where to stage.
        if (ProtocolDraftIsDirty || EquipmentBindingDraftIsDirty || EquipmentManagementDraftIsDirty)
        {
            List<string> dirty = [];
            if (ProtocolDraftIsDirty) dirty.Add("Protocol configuration");
            if (EquipmentManagementDraftIsDirty) dirty.Add("Equipment management");
            if (EquipmentBindingDraftIsDirty) dirty.Add("Equipment bindings");
            ProtocolDraftStatus = "Unstaged changes remain in: " + string.Join(", ", dirty)
                + ". Select Validate / Stage in the named editor, then return and select Apply / Activate.";
            ProtocolDraftStatusBrush = "#ED6C02"; return;
        }
        // Whatever is pending is activated as one package. On success, the designer runtime status
        // and the visible workspace are refreshed.
        ProjectPackageOperationResult result = _projectPackages.ActivatePending();
        ProtocolDraftStatus = ResultMessage(result);
        ProtocolDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        if (result.Succeeded)
        {
            VisualDesigner?.RefreshRuntimeStatus();
            RefreshVisibleWorkspace();
            OnPropertyChanged(nameof(HasPendingProtocolProject));
        }
    }
    public bool HasSelectedPoint => SelectedPoint is not null;
    /// <summary>
    /// The injection panel is refreshed first if it is open. Then only the workspace at
    /// WorkspaceIndex is refreshed, and an index with no case refreshes nothing.
    /// </summary>
    public void RefreshVisibleWorkspace()
    {
        if (Injection?.IsOpen == true) Injection.RefreshAvailability();
        switch (WorkspaceIndex)
        {
            case 0: Refresh(); break;
            case 1:
            case 2:
            // Workspaces 1, 2 and 8 share the designer refresh with the same false argument.
            case 8: VisualDesigner?.Refresh(false); break;
            case 3: PlantTest?.Refresh(); break;
            case 4: RefreshCommunication(); break;
            // Workspace 5 copies the transport's module-enable readback, or an empty string when
            // no transport exists.
            case 5: ModuleEnableReadback = _protocolEndpointTransport?.ModuleEnableReadback ?? ""; break;
            case 6: RefreshEquipmentDeviceInventory(); break;
            case 7: VisualDesigner?.RefreshRuntimeStatus(); break;
        }
    }
}
