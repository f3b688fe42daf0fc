/*
 * Drives the guided setup workflow of the System Integration page: it builds the summary texts,
 * status brushes and enable conditions for validation and activation, and it moves between
 * workspaces through `WorkspaceIndex`. Validation and activation go through `_projectPackages`.
 * `ShowGuidedOperationResult` turns each result into status properties, and
 * `RaiseGuidedWorkflowProperties` then refreshes the bindings. The equipment management draft is
 * rebuilt from a captured snapshot while `_loadingEquipmentManagementDraft` is set. The add and
 * remove commands for connections and devices work on that draft, check
 * `CanEditEquipmentManagementDraft`, and refuse a removal that would leave a reference behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// Checks run in order: unstaged protocol edits win, then the pending package's protocol
    /// enable, then the plain counts. With an enable present and zero channel drafts, only the
    /// enable line is shown. With 2 channels, 1 endpoint and 0 map profiles and no enable, it reads
    /// "2 channel(s) · 1 endpoint(s) · 0 map profile(s)".
    /// </summary>
    public string GuidedCommunicationSummary
    {
        get
        {
            if (ProtocolDraftIsDirty)
                return Text("Integration_GuidedProtocolUnstaged", "Communication has unstaged changes. Return to Protocol configuration and select Validate / Stage.");

            var channelSummary = $"{ProtocolChannelDrafts.Count} channel(s) · {ProtocolEndpointDrafts.Count} endpoint(s) · {ProtocolMapProfileDrafts.Count} map profile(s)";
            if (_projectPackages?.PendingPackage?.PlantTopology.ProtocolEnable is { } communicationEnable)
            {
                var enableText = Text("ModuleEnable_Protocol", "Protocol enable · Modbus TCP client") + " · " + communicationEnable.Description;
                return ProtocolChannelDrafts.Count != 0
                    ? enableText + Environment.NewLine + channelSummary
                    : enableText;
            }

            return ProtocolChannelDrafts.Count != 0
                ? channelSummary
                : Text("Workspace_NoProtocolChannels", "No protocol channels configured. Review native equipment connections in Equipment.");
        }
    }
    /// <summary>
    /// An open plant configuration outranks the validation result. A missing designer or package
    /// falls through to the "validation required" text because both comparisons use `== true`.
    /// </summary>
    public string GuidedValidationSummary => VisualDesigner?.IsPlantConfigurationOpen == true
        ? Text("Integration_FlowDesignPending", "Continue from Design & configuration first to validate and stage the current System design.")
        : _projectPackages?.PendingPackage?.Validation.Passed == true
            ? Text("Integration_GuidedValidationPassed", "Unified project validation passed.")
            : Text("Integration_GuidedValidationRequired", "Select Validate project on this page before activation.");
    /// <summary>
    /// With no pending package, the join runs over an empty list and gives an empty string.
    /// </summary>
    public string GuidedValidationDiagnostics => string.Join(Environment.NewLine, _projectPackages?.PendingPackage?.Validation.Diagnostics ?? new List<string>());
    public string GuidedProjectReviewBrush => _projectPackages?.PendingPackage == null ? "#ED6C02" : "#2E7D32";
    /// <summary>
    /// A lifted comparison against a null count is false, so a missing package or model gives
    /// #ED6C02.
    /// </summary>
    public string GuidedTopologyReviewBrush => _projectPackages?.PendingPackage?.SystemModel.Objects.Count > 0 ? "#2E7D32" : "#ED6C02";
    /// <summary>
    /// A null lifecycle state matches neither pattern, so a missing designer gives #ED6C02.
    /// </summary>
    public string GuidedSignalLogicReviewBrush => VisualDesigner?.LifecycleState is "Compiled" or "Active" ? "#2E7D32" : "#ED6C02";
    /// <summary>
    /// Any dirty equipment draft or any reported issue gives #ED6C02; only a clean draft with zero
    /// issues gives #2E7D32.
    /// </summary>
    public string GuidedEquipmentReviewBrush => EquipmentManagementDraftIsDirty ? "#ED6C02" : EquipmentBindingDraftIsDirty ? "#ED6C02" : EquipmentManagementIssueCount > 0 ? "#ED6C02" : "#2E7D32";
    /// <summary>
    /// Order matters: a transport failure from the last activation gives #C62828 even when drafts
    /// are dirty. #8A949E appears only when nothing is dirty, there are no channel drafts, and
    /// there is no protocol enable.
    /// </summary>
    public string GuidedCommunicationReviewBrush => GuidedTransportActivationFailed ? "#C62828" : ProtocolDraftIsDirty ? "#ED6C02" : ProtocolChannelDrafts.Count != 0 || _projectPackages?.PendingPackage?.PlantTopology.ProtocolEnable != null ? "#2E7D32" : "#8A949E";
    public string GuidedValidationReviewBrush => _projectPackages?.PendingPackage?.Validation.Passed == true ? "#2E7D32" : "#ED6C02";

    /// <summary>
    /// Validation needs a pending package and no dirty drafts of any kind. An open plant
    /// configuration blocks it only for users who also hold engineering tuning access.
    /// </summary>
    public bool CanValidateGuidedSystem => HasSystemIntegrationAccess && _projectPackages?.PendingPackage != null && !EquipmentManagementDraftIsDirty && !EquipmentBindingDraftIsDirty && !ProtocolDraftIsDirty && (!HasEngineeringTuningAccess || VisualDesigner?.IsPlantConfigurationOpen != true);
    /// <summary>
    /// Activation adds two conditions to the validation ones: validation has passed, and the
    /// designer lifecycle is already Compiled or Active.
    /// </summary>
    public bool CanActivateGuidedSystem => HasSystemIntegrationAccess && _projectPackages?.PendingPackage is { Validation.Passed: true } && !EquipmentManagementDraftIsDirty && !EquipmentBindingDraftIsDirty && !ProtocolDraftIsDirty && (!HasEngineeringTuningAccess || VisualDesigner?.IsPlantConfigurationOpen != true) && VisualDesigner?.LifecycleState is "Compiled" or "Active";
    public bool GuidedSystemIsActive => VisualDesigner?.LifecycleState == "Active";
    public string WorkspaceNavigationChevron => IsWorkspaceNavigationExpanded ? "\uE70E" : "\uE70D";
    public string WorkspaceHeaderChevron => IsWorkspaceHeaderExpanded ? "\uE70E" : "\uE70D";

    /// <summary>
    /// Uses the same workspace index as `OpenSignalLogicWorkspace`, and switches to it before
    /// asking the designer to focus the node.
    /// </summary>
    private void FocusSignalLogicNodeFromPlantTest(string nodeId)
    {
        if (VisualDesigner == null || string.IsNullOrWhiteSpace(nodeId)) return;
        WorkspaceIndex = 2;
        IsWorkspaceNavigationExpanded = false;
        VisualDesigner.FocusElement("Node", nodeId);
    }
    /// <summary>
    /// The analysis is told the outcome and the reason whether or not the draft opened, so a
    /// refusal is still recorded there.
    /// </summary>
    private void OpenTuningDraftFromPlantTest(PlantTestTuningDraftImportPreview preview)
    {
        if (PlantTest?.Analysis == null || VisualDesigner == null) return;
        var opened = VisualDesigner.OpenTuningProposalAsSeparateDraft(preview, out var reason);
        PlantTest.Analysis.CompleteProposalDraftOpen(opened, reason);
        if (!opened) return;
        // Navigate only after the separate draft exists.
        WorkspaceIndex = 2;
        IsWorkspaceNavigationExpanded = false;
    }
    /// <summary>
    /// Workspace options are cleared and refilled so they follow the current culture. The computed
    /// title properties are raised explicitly because they have no setters that would notify.
    /// </summary>
    private void RefreshLocalizedText()
    {
        RefreshSetupNavigation();
        VisualDesigner?.SystemDesignEditor.RefreshLabels();
        RefreshEquipmentBrowser(null, true);
        RefreshProtocolBrowser(null, true);
        Title = Text("SimPage_SystemIntegrationTitle", "System Integration");
        WorkspaceOptions.Clear();
        foreach (string option in LocalizedWorkspaceOptions()) WorkspaceOptions.Add(option);
        OnPropertyChanged(nameof(LockedMessage));
        OnPropertyChanged(nameof(WorkspaceTitle));
        OnPropertyChanged(nameof(WorkspaceSubtitle));
        OnPropertyChanged(nameof(WorkspaceLeafTitle));
        OnPropertyChanged(nameof(WorkspaceBreadcrumbTail));
        OnPropertyChanged(nameof(GuidedStageTitle));
        RaiseGuidedWorkflowProperties();
        RefreshCompatibilityAliasMigrationPreview();

    }

    /// <summary>
    /// The order of these entries is the order of the `WorkspaceOptions` entries after a refresh.
    /// </summary>
    private static IEnumerable<string> LocalizedWorkspaceOptions()
    {
        yield return Text("Integration_SystemWorkspace", "System");
        yield return Text("PlantTest_Title", "Plant Test");
    }
    /// <summary>
    /// Every user-facing string in this file goes through this lookup. The fallback text is used
    /// when the resource key has no entry.
    /// </summary>
    private static string Text(string key, string fallback) => LocalizationResourceHelper.GetString(key, fallback);

    [RelayCommand]
    private void ToggleWorkspaceNavigation()
    {
        IsWorkspaceNavigationExpanded = !IsWorkspaceNavigationExpanded;
    }

    [RelayCommand]
    private void OpenSystemWorkspace()
    {
        OpenDesignWorkspace();
    }

    [RelayCommand]
    private void OpenPointExplorerWorkspace()
    {
        WorkspaceIndex = 0;
        IsWorkspaceNavigationExpanded = false;
    }

    [RelayCommand]
    private void OpenPhysicalSystemWorkspace()
    {
        WorkspaceIndex = 1;
        IsWorkspaceNavigationExpanded = false;
    }

    [RelayCommand]
    private void OpenEquipmentBindingConfigurationWorkspace()
    {
        // Drafts are reloaded only when clean, so reopening the workspace never discards unsaved
        // equipment or binding edits.
        WorkspaceIndex = 6;
        IsWorkspaceNavigationExpanded = false;
        if (!EquipmentManagementDraftIsDirty) LoadEquipmentManagementDraft();
        if (!EquipmentBindingDraftIsDirty) LoadEquipmentBindingDraft();
    }

    [RelayCommand]
    private void OpenSignalLogicWorkspace()
    {
        // Leaving an open plant configuration cancels it in read-only preparation and applies it
        // otherwise. If it is still open afterwards, for example because apply was refused,
        // navigation stops here.
        if (VisualDesigner?.IsPlantConfigurationOpen == true)
        {
            if (IsPreparationReadOnly) VisualDesigner.CancelPlantConfiguration();
            else VisualDesigner.ApplyPlantConfiguration();
            if (VisualDesigner.IsPlantConfigurationOpen) return;
        }

        WorkspaceIndex = 2;
        IsWorkspaceNavigationExpanded = false;
    }

    [RelayCommand]
    private void OpenPlantTestWorkspace()
    {
        WorkspaceIndex = 3;
        IsWorkspaceNavigationExpanded = false;
    }

    [RelayCommand]
    private void OpenResultsEvidenceWorkspace()
    {
        // Reuses the plant test navigation, then collapses the header and selects results view 1
        // and stage 3 when a plant test model exists.
        OpenPlantTestWorkspace();
        IsWorkspaceHeaderExpanded = false;
        if (PlantTest is not null)
        {
            PlantTest.SelectedResultsViewIndex = 1;
            PlantTest.SelectedStageIndex = 3;
        }
    }

    [RelayCommand]
    private void OpenCommunicationWorkspace()
    {
        WorkspaceIndex = 4;
        IsWorkspaceNavigationExpanded = false;
    }

    [RelayCommand]
    private void OpenProtocolConfigurationWorkspace()
    {
        WorkspaceIndex = 5;
        IsWorkspaceNavigationExpanded = false;
        // Same rule as for equipment: a dirty protocol draft is kept, not reloaded.
        if (!ProtocolDraftIsDirty) LoadProtocolDraft();
    }

    [RelayCommand]
    private void OpenReviewActivateWorkspace()
    {
        WorkspaceIndex = 7;
        IsWorkspaceNavigationExpanded = false;
        // Runtime status is refreshed first so the raised guided properties read the current
        // lifecycle state.
        VisualDesigner?.RefreshRuntimeStatus();
        RaiseGuidedWorkflowProperties();
    }


    [RelayCommand]
    private void OpenIoModuleSetup()
    {
        _navigationService.NavigateTo<TelteRex.Views.IoPage>();
    }

    [RelayCommand]
    private void OpenCompressorSetup()
    {
        _navigationService.NavigateTo<TelteRex.Views.CompressorsPage>();
    }

    [RelayCommand]
    private void OpenSystemMonitor()
    {
        _navigationService.NavigateTo<TelteRex.Views.SystemMonitorPage>();
    }

    [RelayCommand]
    private void OpenHome()
    {
        _navigationService.NavigateTo<TelteRex.Views.HomePage>();
    }
    [RelayCommand]
    private void ToggleWorkspaceHeader()
    {
        IsWorkspaceHeaderExpanded = !IsWorkspaceHeaderExpanded;
    }

    [RelayCommand(CanExecute = nameof(CanValidateGuidedSystem))]
    private void ValidateGuidedSystem()
    {
        // Rechecks the command guard because the method can be reached while the command's state
        // is stale.
        if (!CanValidateGuidedSystem || _projectPackages == null) return;
        var result = _projectPackages.ValidatePending();
        ShowGuidedOperationResult(result, activationAttempt: false);
        RaiseGuidedWorkflowProperties();
    }

    [RelayCommand(CanExecute = nameof(CanActivateGuidedSystem))]
    private void ActivateGuidedSystem()
    {
        if (_projectPackages == null) return;
        // Activation can change the designer lifecycle, so runtime status is refreshed after the
        // result is shown and before the properties are raised.
        var result = _projectPackages.ActivatePending();
        ShowGuidedOperationResult(result, activationAttempt: true);
        VisualDesigner?.RefreshRuntimeStatus();
        RaiseGuidedWorkflowProperties();
    }

    private void ShowGuidedOperationResult(ProjectPackageOperationResult result, bool activationAttempt)
    {
        // Only activation attempts can set the failure flags; a failed validation leaves both
        // false.
        GuidedActivationFailed = activationAttempt && !result.Succeeded;
        // A transport failure is flagged only when the result contains a diagnostic with code
        // "ProtocolTransportActivationFailed". That flag makes the communication brush #C62828.
        GuidedTransportActivationFailed = GuidedActivationFailed && result.Diagnostics.Any(item => item.Code == "ProtocolTransportActivationFailed");
        // A transport failure replaces the service message with the localized "activation
        // incomplete" text.
        GuidedActivationStatus = result.TransportFailure is null
            ? result.Message
            : Text("Integration_ProtocolActivationIncomplete", "Activation incomplete. Signal Logic is active, but the requested protocol servers could not start.");
        // The two resource keys are built from the failure kind: "Integration_Transport" plus the
        // kind for the summary, which is formatted with the binding as its first argument, and the
        // same key plus "Recovery" for the second line. The failure's own texts serve as
        // fallbacks.
        GuidedActivationRecovery = result.TransportFailure is { } failure
            ? string.Format(CultureInfo.CurrentCulture, Text($"Integration_Transport{failure.Kind}", failure.Summary), failure.Binding) + Environment.NewLine +
              Text($"Integration_Transport{failure.Kind}Recovery", failure.Recovery)
            : string.Empty;
        // Details list each diagnostic as "code: message", one per line, but only when the
        // operation failed.
        GuidedActivationDetails = result.Succeeded
            ? string.Empty
            : string.Join(Environment.NewLine, result.Diagnostics.Select(item => item.Code + ": " + item.Message));
        GuidedActivationStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        // The page-level workflow status mirrors the guided status line.
        WorkflowStatus = GuidedActivationStatus;
    }

    [RelayCommand]
    private void LoadEquipmentManagementDraft()
    {
        // Without a package service, only the status is set and the existing draft collections
        // stay untouched.
        if (_projectPackages == null)
        {
            EquipmentManagementDraftStatus = "Equipment management is unavailable in this host.";
            EquipmentManagementDraftStatusBrush = "#C62828";
            return;
        }

        // The selected device's id is saved before the collections are cleared, so the browser
        // refresh at the end can reselect it.
        var preferredSelection = SelectedEquipmentDevice?.StableId;
        var draft = _projectPackages.CaptureEquipmentManagementDraft();
        // The flag stays set for the whole rebuild and is cleared in `finally`, even if capture
        // processing throws part way through.
        _loadingEquipmentManagementDraft = true;
        try
        {
            SelectedEquipmentDevice = null;
            EquipmentDeviceDrafts.Clear();
            EquipmentConnectionDrafts.Clear();
            HostedEndpointAssignmentDrafts.Clear();
            EquipmentProfileOptions.Clear();
            EquipmentAggregateOptions.Clear();
            _equipmentConnectionIdentityCache.Clear();
            _equipmentDeviceIdentityCache.Clear();
            LoadEquipmentCircuitGroups(draft);
            // The empty-valued "No profile" entry always comes first, followed by every catalog
            // profile keyed by id and revision.
            EquipmentProfileOptions.Add(new EquipmentProfileOption(string.Empty, "No profile", "Other"));
            foreach (var profile in EquipmentProfileCatalog.Default.Definitions)
            {
                EquipmentProfileOptions.Add(new EquipmentProfileOption(
                    EquipmentProfileOption.ValueOf(profile.Id.Value, profile.Revision),
                    $"{profile.DisplayName} · {profile.Id} r{profile.Revision}",
                    string.Join(", ", profile.SupportedDeviceKinds)));
            }
            // A device whose profile id and revision are not in the catalog gets an "Unsupported"
            // option so its stored value still matches an entry. The check runs against the
            // growing list, so several devices sharing an unknown profile add it once.
            foreach (var device in draft.Devices.Where(device => !string.IsNullOrWhiteSpace(device.EquipmentProfileId) && device.EquipmentProfileRevision.HasValue))
            {
                var value = EquipmentProfileOption.ValueOf(device.EquipmentProfileId!, device.EquipmentProfileRevision!.Value);
                if (EquipmentProfileOptions.All(profile => !string.Equals(profile.Value, value, StringComparison.Ordinal)))
                {
                    EquipmentProfileOptions.Add(new EquipmentProfileOption(
                        value,
                        $"Unsupported · {device.EquipmentProfileId} r{device.EquipmentProfileRevision}",
                        device.DeviceKind));
                }
            }
            EquipmentAggregateOptions.Add(new EquipmentAggregateOption(string.Empty, "No functional aggregate", "Any"));
            foreach (var target in draft.AggregateTargets)
                EquipmentAggregateOptions.Add(new EquipmentAggregateOption(target.AggregateId, target.DisplayName + " · " + target.AggregateId, target.RequiredDeviceKind));
            foreach (var connection in draft.Connections)
                EquipmentConnectionDrafts.Add(EquipmentConnectionDraftItem.FromDefinition(connection));
            // If a device appears in several aggregate assignments, only the first is kept.
            // Devices with no assignment get an empty aggregate id.
            var aggregateByMember = draft.AggregateAssignments
                .GroupBy(item => item.DeviceId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().AggregateId, StringComparer.Ordinal);
            foreach (var device in draft.Devices)
                EquipmentDeviceDrafts.Add(EquipmentDeviceDraftItem.FromDefinition(
                    device,
                    aggregateByMember.GetValueOrDefault(device.StableId, string.Empty)));
            foreach (var endpoint in draft.HostedEndpointAssignments)
                HostedEndpointAssignmentDrafts.Add(new HostedEndpointAssignmentDraftItem
                {
                    EndpointId = endpoint.EndpointId,
                    DisplayName = endpoint.DisplayName,
                    EquipmentDeviceId = endpoint.EquipmentDeviceId
                });

            // The draft is marked clean only after every collection has been refilled from the
            // captured snapshot.
            EquipmentManagementDraftIsDirty = false;
            EquipmentManagementDraftStatus = _projectPackages.HasPendingPackage
                ? $"Loaded pending equipment management: {EquipmentConnectionDrafts.Count} connection(s), {EquipmentDeviceDrafts.Count} device(s), {HostedEndpointAssignmentDrafts.Count} endpoint assignment(s)."
                : "Captured the live equipment catalog for editing. Validate / Stage will create a pending project without changing runtime.";
            EquipmentManagementDraftStatusBrush = "#607D8B";
        }
        finally
        {
            _loadingEquipmentManagementDraft = false;
        }

        // The summary and browser refresh run after the loading flag is cleared.
        RefreshEquipmentManagementSummary();
        RefreshEquipmentBrowser(preferredSelection, true);
    }

    [RelayCommand]
    private void AddEquipmentConnectionDraft()
    {
        if (!CanEditEquipmentManagementDraft) return;
        // The new number gives the stable id, the display name and the TCP port. For example,
        // number 3 gives "equipment-connection-3" on port 1604.
        var number = NextNumber(EquipmentConnectionDrafts.Select(item => item.StableId), "equipment-connection-");
        EquipmentConnectionDrafts.Add(new EquipmentConnectionDraftItem
        {
            StableId = $"equipment-connection-{number}",
            DisplayName = $"Equipment Connection {number}",
            Transport = "Modbus",
            ConnectionType = "Tcp",
            IpAddress = "127.0.0.1",
            TcpPort = 1601 + number,
            BaudRate = 19200,
            DataBits = 8,
            Parity = "None",
            StopBits = "One"
        });
    }

    [RelayCommand]
    private void RemoveEquipmentConnectionDraft(EquipmentConnectionDraftItem? item)
    {
        if (!CanEditEquipmentManagementDraft || item == null) return;
        // Removal is refused while any device draft still names this connection. The blocking
        // device ids are listed in the status instead.
        var devices = EquipmentDeviceDrafts
            .Where(device => string.Equals(device.ConnectionId, item.StableId, StringComparison.Ordinal))
            .Select(device => device.StableId)
            .ToArray();
        if (devices.Length > 0)
        {
            EquipmentManagementDraftStatus = $"Connection '{item.StableId}' is still used by: {string.Join(", ", devices)}. Reassign those devices before removal.";
            EquipmentManagementDraftStatusBrush = "#ED6C02";
            IsEquipmentDraftStatusExpanded = true;
            return;
        }
        EquipmentConnectionDrafts.Remove(item);
    }

    [RelayCommand]
    private void AddEquipmentDeviceDraft()
    {
        // A new device must attach to a connection, so adding is refused when none exist.
        if (!CanEditEquipmentManagementDraft || EquipmentConnectionDrafts.Count == 0)
        {
            EquipmentManagementDraftStatus = "Add at least one connection before adding an equipment device.";
            EquipmentManagementDraftStatusBrush = "#ED6C02";
            IsEquipmentDraftStatusExpanded = true;
            return;
        }
        var number = NextNumber(EquipmentDeviceDrafts.Select(item => item.StableId), "equipment-device-");
        var device = new EquipmentDeviceDraftItem
        {
            StableId = $"equipment-device-{number}",
            DisplayName = $"Equipment Device {number}",
            ConnectionId = EquipmentConnectionDrafts[0].StableId,
            DeviceKind = "Fan",
            Model = "Generic",
            UnitId = (byte)Math.Clamp(number, 1, 247)
        };
        // The default profile is applied before the device is added and selected, so bindings see
        // a fully initialised item.
        ApplyDefaultEquipmentProfile(device);
        EquipmentDeviceDrafts.Add(device);
        SelectedEquipmentDevice = device;
    }

    [RelayCommand]
    private void RemoveEquipmentDeviceDraft(EquipmentDeviceDraftItem? item)
    {
        if (!CanEditEquipmentManagementDraft || item == null) return;
        // Collects every blocker: an aggregate membership, hosted endpoints assigned to the
        // device, and bindings whose point id starts with "<device id>/points/".
        var dependencies = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.AggregateId)) dependencies.Add("aggregate " + item.AggregateId);
        dependencies.AddRange(HostedEndpointAssignmentDrafts
            .Where(endpoint => string.Equals(endpoint.EquipmentDeviceId, item.StableId, StringComparison.Ordinal))
            .Select(endpoint => "endpoint " + endpoint.EndpointId));
        dependencies.AddRange(EquipmentBindingDrafts
            .Where(binding => binding.EquipmentPointId.StartsWith(item.StableId + "/points/", StringComparison.Ordinal))
            .Select(binding => "binding " + binding.Id));
        // A graph node blocks removal if its system point lies under the device's points prefix or
        // its raw binding names the device. A missing package or graph counts as no reference
        // because of `== true`.
        if (_projectPackages?.PendingPackage?.Integration?.Graph?.Nodes.Any(node =>
                (!string.IsNullOrWhiteSpace(node.SystemPointId) && node.SystemPointId.StartsWith(item.StableId + "/points/", StringComparison.Ordinal)) ||
                string.Equals(node.RawBinding?.StableDeviceId, item.StableId, StringComparison.Ordinal)) == true)
            dependencies.Add("Signal Logic graph");
        if (dependencies.Count > 0)
        {
            // `Distinct` removes the duplicate "Signal Logic graph" and binding entries before the
            // list is shown.
            EquipmentManagementDraftStatus = $"Device '{item.StableId}' is still referenced by {string.Join(", ", dependencies.Distinct())}. Detach those relationships before removal.";
            EquipmentManagementDraftStatusBrush = "#ED6C02";
            IsEquipmentDraftStatusExpanded = true;
            return;
        }
        EquipmentDeviceDrafts.Remove(item);
    }
}
