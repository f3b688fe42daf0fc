/*
 * Provides the commands behind three project editors: equipment management, equipment bindings and
 * protocol configuration. Each editor keeps editable draft collections and a dirty flag. A Stage
 * command converts the drafts into definitions and passes them to the matching `_projectPackages`
 * staging call. A Load command rebuilds the drafts and their option lists from the pending
 * package. Staging is refused while another editor has unstaged edits whenever a later step would
 * reload that editor. Activation requires every editor to be clean, because `ActivatePending`
 * applies only what is already staged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel
{
    /// <summary>
    /// Turns every device row into both a device definition and an aggregate assignment, so there
    /// are as many aggregate assignments as device rows. Identifier and display-name text is
    /// trimmed before it is written into the draft.
    /// </summary>
    internal ProjectEquipmentManagementDraft BuildEquipmentManagementDraft()
    {
        return new ProjectEquipmentManagementDraft
        {
            Connections = EquipmentConnectionDrafts.Select(item => item.ToDefinition()).ToList(),
            Devices = EquipmentDeviceDrafts.Select(item => item.ToDefinition()).ToList(),
            AggregateAssignments = EquipmentDeviceDrafts.Select(item => new ProjectEquipmentAggregateAssignment
            {
                DeviceId = item.StableId.Trim(),
                AggregateId = item.AggregateId.Trim()
            }).ToList(),
            HostedEndpointAssignments = HostedEndpointAssignmentDrafts.Select(item => new ProjectHostedEndpointAssignment
            {
                EndpointId = item.EndpointId.Trim(),
                DisplayName = item.DisplayName.Trim(),
                EquipmentDeviceId = item.EquipmentDeviceId.Trim()
            }).ToList()
        };
    }

    [RelayCommand]
    private void StageEquipmentManagementDraft()
    {
        if (!CanEditEquipmentManagementDraft || _projectPackages is null)
            return;
        if (ProtocolDraftIsDirty || EquipmentBindingDraftIsDirty)
        {
            EquipmentManagementDraftStatus =
                "Stage or reload the protocol and equipment-binding editors before staging equipment relationships.";
            EquipmentManagementDraftStatusBrush = "#ED6C02";
            return;
        }
        // Checks only the equipment part of the communication setup, without local checks. On
        // failure it shows the issue and stops before anything reaches the package service.
        if (!ReviewCommunicationSetup(checkLocal: false, equipmentOnly: true))
        {
            ReviewCommunicationIssue();
            return;
        }

        var result = _projectPackages.StageEquipmentManagementDraft(BuildEquipmentManagementDraft());
        EquipmentManagementDraftStatus = ResultMessage(result);
        EquipmentManagementDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        // Only diagnostics with Error severity are counted. Warnings can appear in the result
        // message but leave the issue count at zero.
        EquipmentManagementIssueCount = result.Diagnostics.Count(item => item.Severity == ProjectDiagnosticSeverity.Error);
        // On failure the dirty flag stays set, so the user's edits remain in the editor and can be
        // corrected and staged again.
        if (!result.Succeeded)
        {
            RefreshEquipmentManagementSummary();
            return;
        }

        // After a successful stage the other editors are reloaded from the newly staged package.
        // Protocol device options are read from the pending package's devices, so they must be
        // rebuilt to reflect the new equipment relationships.
        EquipmentManagementDraftIsDirty = false;
        LoadProtocolDraft();
        LoadEquipmentBindingDraft();
        RefreshEquipmentDeviceInventory();
        // Staging may have created the first pending package, so bindings that depend on it are
        // notified.
        OnPropertyChanged(nameof(HasPendingProtocolProject));
    }

    [RelayCommand]
    private void ActivateEquipmentManagementDraft()
    {
        if (!CanEditEquipmentManagementDraft || _projectPackages is null)
            return;
        // All three editors must be clean. Activation applies only the staged package, so any
        // unstaged editor changes would be left out without any warning.
        if (EquipmentManagementDraftIsDirty || ProtocolDraftIsDirty || EquipmentBindingDraftIsDirty)
        {
            EquipmentManagementDraftStatus =
                "A project editor contains unstaged changes. Select Validate / Stage in that editor before Apply / Activate.";
            EquipmentManagementDraftStatusBrush = "#ED6C02";
            return;
        }
        var result = _projectPackages.ActivatePending();
        EquipmentManagementDraftStatus = ResultMessage(result);
        EquipmentManagementDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        if (result.Succeeded)
        {
            // The designer is optional, so it is refreshed only when one exists. The visible
            // workspace is refreshed so that it shows the newly activated runtime.
            VisualDesigner?.RefreshRuntimeStatus();
            RefreshVisibleWorkspace();
            OnPropertyChanged(nameof(HasPendingProtocolProject));
        }
    }

    [RelayCommand]
    private void LoadEquipmentBindingDraft()
    {
        // With no package service, only the status is set and the existing drafts are kept as they
        // are.
        if (_projectPackages is null)
        {
            EquipmentBindingDraftStatus = "Equipment-binding project editing is unavailable in this host.";
            EquipmentBindingDraftStatusBrush = "#C62828";
            return;
        }

        // The flag stays true while the collections are rebuilt. The finally block clears it even
        // if one of the capture calls throws.
        _loadingEquipmentBindingDraft = true;
        try
        {
            EquipmentBindingDrafts.Clear();
            EquipmentBindingSignalOptions.Clear();
            EquipmentBindingPointOptions.Clear();
            // When no signal registry exists, the signal option list stays empty. Options are
            // sorted with ordinal comparison so their order does not depend on culture.
            foreach (var signal in (_systemSignalRegistry?.CreateSnapshot().Signals ?? [])
                         .OrderBy(item => item.Definition.Id.Value, StringComparer.Ordinal))
            {
                EquipmentBindingSignalOptions.Add(new EquipmentBindingSignalOption
                {
                    Id = signal.Definition.Id.Value,
                    DisplayName = signal.Definition.DisplayName,
                    Kind = signal.Definition.Kind.ToString(),
                    Unit = signal.Definition.EngineeringUnit.Symbol
                });
            }
            foreach (var point in _projectPackages.CaptureEquipmentManagementPointDefinitions()
                         .OrderBy(item => item.Id.Value, StringComparer.Ordinal))
            {
                EquipmentBindingPointOptions.Add(new EquipmentBindingPointOption
                {
                    Id = point.Id.Value,
                    DisplayName = point.DisplayName,
                    DeviceId = point.DeviceId.Value,
                    Access = point.Access.ToString(),
                    Unit = point.EngineeringUnit?.Symbol ?? string.Empty
                });
            }
            foreach (var binding in _projectPackages.CaptureEquipmentBindingsDraft())
                EquipmentBindingDrafts.Add(EquipmentBindingDraftItem.FromDefinition(binding));
            // The freshly loaded state counts as clean. `CanStageLegacyRouteMigration` is
            // re-raised because it may depend on this flag.
            EquipmentBindingDraftIsDirty = false;
            OnPropertyChanged(nameof(CanStageLegacyRouteMigration));
            EquipmentBindingDraftStatus = _projectPackages.HasPendingPackage
                ? $"Loaded {EquipmentBindingDrafts.Count} pending equipment binding(s)."
                : "No pending project exists. Editing starts an empty binding draft; Validate / Stage will capture the current project without changing runtime.";
            EquipmentBindingDraftStatusBrush = "#607D8B";
        }
        finally
        {
            _loadingEquipmentBindingDraft = false;
        }
        // These refreshes run after the loading flag is cleared, and they work from the rebuilt
        // collections.
        RefreshEquipmentDeviceInventory();
        RefreshCompatibilityAliasMigrationPreview();
        RefreshLegacyRouteMigrationPreview();
    }

    [RelayCommand]
    private void AddEquipmentBindingDraft()
    {
        if (!CanEditEquipmentBindingDraft || _systemSignalRegistry is null)
            return;
        // Command signals sort first (key 0 versus 1), then by ordinal ID. A Command signal with a
        // compatible point is therefore chosen over any other kind of signal.
        var signals = _systemSignalRegistry.CreateSnapshot().Signals
            .Select(item => item.Definition)
            .OrderBy(item => item.Kind != SystemSignalKind.Command ? 1 : 0)
            .ThenBy(item => item.Id.Value, StringComparer.Ordinal)
            .ToArray();
        SystemSignalDefinition? selectedSignal = null;
        SystemPointDefinition? selectedPoint = null;
        var selectedDirection = EquipmentBindingDirection.FromSystem;
        // Takes the first signal for which a compatible point exists in its suggested direction.
        // The chosen direction is then stored together with that signal and point.
        foreach (var signal in signals)
        {
            var direction = SuggestedEquipmentBindingDirection(signal);
            if (FindCompatibleEquipmentPoint(signal, direction, null) is not { } point)
                continue;
            selectedSignal = signal;
            selectedPoint = point;
            selectedDirection = direction;
            break;
        }
        if (selectedSignal is null || selectedPoint is null)
        {
            EquipmentBindingDraftStatus =
                "No compatible System Signal and equipment-point pair is available in the live topology.";
            EquipmentBindingDraftStatusBrush = "#ED6C02";
            return;
        }
        // Builds the next free number from the existing IDs that carry this prefix. The new ID
        // uses the same prefix.
        var next = NextNumber(EquipmentBindingDrafts.Select(item => item.Id), "equipment-binding-");
        EquipmentBindingDrafts.Add(new EquipmentBindingDraftItem
        {
            Id = $"equipment-binding-{next}",
            SignalId = selectedSignal.Id.Value,
            EquipmentPointId = selectedPoint.Id.Value,
            Direction = selectedDirection,
            Scale = 1,
            Priority = selectedDirection == EquipmentBindingDirection.FromSystem
                && selectedSignal.Kind == SystemSignalKind.Command ? 100 : 0,
            Enabled = true,
            Description = "Typed System-to-equipment route"
        });
    }

    [RelayCommand]
    private void RemoveEquipmentBindingDraft(EquipmentBindingDraftItem? item)
    {
        // A null item can arrive from a command parameter and is ignored.
        if (!CanEditEquipmentBindingDraft || item is null)
            return;
        EquipmentBindingDrafts.Remove(item);
    }

    [RelayCommand]
    private void AddMissingCompatibilityAliasBindings()
    {
        if (!CanEditEquipmentBindingDraft)
            return;
        // Only analyses in the Ready state that also carry a suggested binding are taken. Analyses
        // in other states are left for manual review.
        var bindings = CompatibilityAliasMigrations
            .Where(item => item.Analysis.State == CompatibilityAliasMigrationState.Ready &&
                           item.Analysis.SuggestedBinding is not null)
            .Select(item => item.Analysis.SuggestedBinding!)
            .ToArray();
        if (bindings.Length == 0)
        {
            EquipmentBindingDraftStatus = "No conflict-free compatibility routes are waiting to be added.";
            EquipmentBindingDraftStatusBrush = "#607D8B";
            return;
        }
        // Each suggestion is copied field by field into a new editable row. A null description
        // becomes an empty string.
        foreach (var binding in bindings)
        {
            EquipmentBindingDrafts.Add(new EquipmentBindingDraftItem
            {
                Id = binding.Id,
                SignalId = binding.SignalId.Value,
                EquipmentPointId = binding.EquipmentPointId.Value,
                Direction = binding.Direction,
                Scale = binding.Transform.Scale,
                Offset = binding.Transform.Offset,
                Priority = binding.Priority,
                Enabled = binding.Enabled,
                Description = binding.Description ?? string.Empty
            });
        }
        // The preview is recomputed after the rows are added, so that the migration states reflect
        // the editor's new contents.
        RefreshCompatibilityAliasMigrationPreview();
        EquipmentBindingDraftStatus =
            $"Added {bindings.Length} compatibility migration binding(s) to the editor only. Review them, then select Validate / Stage; the active runtime is unchanged.";
        EquipmentBindingDraftStatusBrush = "#1565C0";
    }

    [RelayCommand]
    private void StageReviewedLegacyRouteMigration()
    {
        if (_projectPackages is null || !CanEditEquipmentBindingDraft)
            return;
        // All three editors must be clean, because success reloads the binding and protocol
        // editors and that would drop their unstaged edits.
        if (EquipmentBindingDraftIsDirty || ProtocolDraftIsDirty || EquipmentManagementDraftIsDirty)
        {
            EquipmentBindingDraftStatus =
                "Stage or reload the edited equipment-binding and protocol forms before reviewing the full legacy-route inventory.";
            EquipmentBindingDraftStatusBrush = "#ED6C02";
            return;
        }
        // `retainUnresolved` is true, so routes without a canonical replacement are kept, with the
        // given reason text recorded.
        var result = _projectPackages.StageReviewedLegacyRouteMigration(
            retainUnresolved: true,
            "Reviewed in the legacy-route closure workspace and retained because no unambiguous canonical replacement is currently available.");
        if (result.Succeeded)
        {
            LoadEquipmentBindingDraft();
            LoadProtocolDraft();
            RefreshLegacyRouteMigrationPreview();
        }
        // The status is written after the reloads on purpose. `LoadEquipmentBindingDraft` sets its
        // own status text, which would otherwise replace this result message.
        EquipmentBindingDraftStatus = ResultMessage(result);
        EquipmentBindingDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        OnPropertyChanged(nameof(HasPendingProtocolProject));
    }

    [RelayCommand]
    private void StageEquipmentBindingDraft()
    {
        if (!CanEditEquipmentBindingDraft || _projectPackages is null)
            return;
        // Only the equipment-management editor is checked here. Unlike management staging, this
        // path does not reload any other editor.
        if (EquipmentManagementDraftIsDirty)
        {
            EquipmentBindingDraftStatus =
                "Stage or reload the equipment-management editor before staging bindings.";
            EquipmentBindingDraftStatusBrush = "#ED6C02";
            return;
        }
        var result = _projectPackages.StageEquipmentBindings(BuildEquipmentBindingDraftDefinitions());
        EquipmentBindingDraftStatus = ResultMessage(result);
        EquipmentBindingDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        // The dirty flag is cleared only on success, so rejected edits stay marked as unstaged.
        if (result.Succeeded)
            EquipmentBindingDraftIsDirty = false;
    }

    [RelayCommand]
    private void ActivateEquipmentBindingDraft()
    {
        if (!CanEditEquipmentBindingDraft || _projectPackages is null)
            return;
        // The same all-clean rule as the management Activate command applies, since both commands
        // call the same `ActivatePending`.
        if (EquipmentBindingDraftIsDirty || ProtocolDraftIsDirty || EquipmentManagementDraftIsDirty)
        {
            EquipmentBindingDraftStatus =
                "A project editor contains unstaged changes. Select Validate / Stage in that editor before Apply / Activate.";
            EquipmentBindingDraftStatusBrush = "#ED6C02";
            return;
        }
        var result = _projectPackages.ActivatePending();
        EquipmentBindingDraftStatus = ResultMessage(result);
        EquipmentBindingDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        if (result.Succeeded)
        {
            VisualDesigner?.RefreshRuntimeStatus();
            RefreshVisibleWorkspace();
            OnPropertyChanged(nameof(HasPendingProtocolProject));
        }
    }

    [RelayCommand]
    private void LoadProtocolDraft()
    {
        if (_projectPackages is null)
        {
            ProtocolDraftStatus = "Protocol project editing is unavailable in this host.";
            ProtocolDraftStatusBrush = "#C62828";
            return;
        }

        // The selected endpoint ID is saved before the rebuild so that `RefreshProtocolBrowser`
        // can restore that selection afterwards.
        var selectedEndpointId = SelectedProtocolEndpoint?.Id;
        var draft = _projectPackages.CaptureProtocolConfigurationDraft();
        _loadingProtocolDraft = true;
        try
        {
            ProtocolChannelDrafts.Clear();
            ProtocolEndpointDrafts.Clear();
            ProtocolMapProfileDrafts.Clear();
            ProtocolSignalOptions.Clear();
            // Each option list starts with an empty entry so that a field can be left unassigned.
            // For signals, this entry is the localized "Not used" choice.
            ProtocolSignalOptions.Add(new ProtocolSignalOption(
                string.Empty,
                LocalizationResourceHelper.GetString("Integration_RegisterOnlySignal", "Not used")));
            ProtocolSystemObjectOptions.Clear();
            ProtocolSystemObjectOptions.Add(string.Empty);
            ProtocolEquipmentDeviceOptions.Clear();
            ProtocolEquipmentDeviceOptions.Add(string.Empty);
            var systemProjection = _projectPackages.CaptureSystemModelDraft();
            _protocolSystemObjects = systemProjection.Objects
                .OrderBy(item => item.Id, StringComparer.Ordinal)
                .ToArray();
            _protocolSystemSignals = systemProjection.Signals
                .OrderBy(item => item.Id, StringComparer.Ordinal)
                .ToArray();
            var explicitEquipmentDevices = _projectPackages.PendingPackage?.Devices;
            foreach (var signal in _protocolSystemSignals)
                ProtocolSignalOptions.Add(new ProtocolSignalOption(
                    signal.Id,
                    signal.DisplayName + " · " + signal.Id));
            foreach (var item in _protocolSystemObjects)
                ProtocolSystemObjectOptions.Add(item.Id);
            // If a pending package exists, its devices that explicitly list the ProtocolServer
            // capability are offered. Without a pending package, live registry devices are offered
            // instead, with their capabilities inferred from the device kind.
            var equipmentDeviceIds = explicitEquipmentDevices?
                .Where(item => (item.Capabilities ?? new List<EquipmentDeviceCapability>()).Contains(
                    EquipmentDeviceCapability.ProtocolServer))
                .Select(item => item.StableId)
                ?? _registry.CreateSnapshot().Devices
                    .Where(item => EquipmentDeviceClassificationService
                        .InferCapabilities(item.DeviceKind)
                        .Contains(EquipmentDeviceCapability.ProtocolServer))
                    .Select(item => item.Id.Value);
            // The same device ID can come from more than one device, so duplicates are removed
            // before the IDs are sorted ordinally.
            foreach (var deviceId in equipmentDeviceIds
                         .Distinct(StringComparer.Ordinal)
                         .OrderBy(item => item, StringComparer.Ordinal))
                ProtocolEquipmentDeviceOptions.Add(deviceId);

            // A null list in the draft is treated as empty.
            foreach (var channel in draft.Channels ?? new List<ProjectProtocolChannelDefinition>())
                ProtocolChannelDrafts.Add(ProtocolChannelDraftItem.FromDefinition(channel));
            foreach (var endpoint in draft.Endpoints ?? new List<ProjectProtocolEndpointDefinition>())
                ProtocolEndpointDrafts.Add(ProtocolEndpointDraftItem.FromDefinition(endpoint));
            var recoveredMaps = 0;
            var upgradedMaps = 0;
            foreach (var profile in draft.MapProfiles ?? new List<ProjectProtocolMapProfileDefinition>())
            {
                // This one profile ID, when it has entries, is loaded as stored and upgraded in
                // place. It skips the known-profile replacement below.
                if (profile.Id == "external-suction-iso-valves-coils-v1" &&
                    (profile.Entries?.Count ?? 0) > 0)
                {
                    var loadedItem = ProtocolMapProfileDraftItem.FromDefinition(profile);
                    if (loadedItem.UpgradeSuctionIsoValveSpares()) upgradedMaps++;
                    ProtocolMapProfileDrafts.Add(loadedItem);
                    continue;
                }
                var profileToLoad = profile;
                // A built-in known profile replaces the loaded one when the loaded one is empty or
                // has a lower revision. For example, a stored revision 2 with entries against a
                // known revision 3 is replaced and counted as upgraded. An empty stored profile is
                // counted as recovered, whatever its revision.
                if (TryCreateKnownProtocolMapProfile(profile.Id, out var known) &&
                    ((profile.Entries?.Count ?? 0) == 0 || profile.Revision < known.Revision))
                {
                    profileToLoad = known;
                    if ((profile.Entries?.Count ?? 0) == 0) recoveredMaps++;
                    else upgradedMaps++;
                }
                ProtocolMapProfileDrafts.Add(
                    ProtocolMapProfileDraftItem.FromDefinition(profileToLoad));
            }
            // Normalize the endpoint System-object relationship only after the
            // definitive map collection is known.
            var recoveredSystemObjects = 0;
            foreach (var endpoint in ProtocolEndpointDrafts)
            {
                // Runs after all map profiles are loaded, because each endpoint is checked against
                // the map collection that has just been settled. An endpoint counts as recovered
                // only when its System object ID actually changed.
                EnsureEndpointRegisterImageCoversSelectedMap(endpoint);
                var previousSystemObject = endpoint.SystemObjectId;
                EnsureEndpointSystemObjectForSelectedMap(endpoint);
                if (!string.Equals(previousSystemObject, endpoint.SystemObjectId, StringComparison.Ordinal))
                    recoveredSystemObjects++;
            }

            // The first profile is selected, or null when no profiles exist.
            SelectedProtocolMapProfile = ProtocolMapProfileDrafts.FirstOrDefault();
            LoadProtocolBrowserChoices();
            RefreshProtocolEndpointCompatibility();
            // Any automatic repair marks the draft dirty and shows an orange status. The repair
            // exists only in the editor until the user stages it.
            ProtocolDraftIsDirty = recoveredMaps > 0 ||
                upgradedMaps > 0 || recoveredSystemObjects > 0;
            OnPropertyChanged(nameof(CanStageLegacyRouteMigration));
            ProtocolDraftStatus = recoveredMaps > 0 || upgradedMaps > 0 || recoveredSystemObjects > 0
                ? $"Recovered protocol draft: restored {recoveredMaps} known empty map(s), upgraded {upgradedMaps} known map(s), and assigned {recoveredSystemObjects} missing System object(s). Review and select Validate / Stage to save the repair."
                : _projectPackages.HasPendingPackage
                ? $"Loaded pending protocol configuration: {ProtocolChannelDrafts.Count} channel(s), {ProtocolEndpointDrafts.Count} endpoint(s)."
                : "No pending project exists. Editing starts an empty protocol draft; Validate / Stage will capture the current project without changing runtime.";
            ProtocolDraftStatusBrush = recoveredMaps > 0 || upgradedMaps > 0 || recoveredSystemObjects > 0 ? "#ED6C02" : "#607D8B";
            OnPropertyChanged(nameof(HasPendingProtocolProject));
        }
        finally
        {
            _loadingProtocolDraft = false;
        }
        // The compatibility check runs again after the loading flag is cleared. The browser then
        // restores the selection saved at the start of the load.
        RefreshProtocolEndpointCompatibility();
        RefreshProtocolBrowser(selectedEndpointId, true);
    }

    [RelayCommand]
    private void AddProtocolChannelDraft()
    {
        if (!CanEditProtocolDraft)
            return;
        // New channels default to a Modbus TCP server that is not started automatically.
        var next = NextNumber(ProtocolChannelDrafts.Select(item => item.Id), "protocol-channel-");
        ProtocolChannelDrafts.Add(new ProtocolChannelDraftItem
        {
            Id = $"protocol-channel-{next}",
            DisplayName = $"Protocol Channel {next}",
            Protocol = ProtocolKind.ModbusTcp,
            Mode = ProtocolChannelMode.Server,
            AutoStart = false,
            TcpPort = (1500 + next + 1).ToString(CultureInfo.InvariantCulture)
        });
    }

    [RelayCommand]
    private void RemoveProtocolChannelDraft(ProtocolChannelDraftItem? item)
    {
        if (!CanEditProtocolDraft || item is null)
            return;
        ProtocolChannelDrafts.Remove(item);
    }

    [RelayCommand]
    private void AddProtocolMapProfileDraft()
    {
        if (!CanEditProtocolDraft)
            return;
        // The new map starts at revision 1 and is selected straight away so that it can be edited.
        var next = NextNumber(ProtocolMapProfileDrafts.Select(item => item.Id), "protocol-map-");
        var profile = new ProtocolMapProfileDraftItem {
            Id = $"protocol-map-{next}",
            DisplayName = $"Protocol Map {next}",
            Revision = 1
        };
        ProtocolMapProfileDrafts.Add(profile);
        SelectedProtocolMapProfile = profile;
    }
}
