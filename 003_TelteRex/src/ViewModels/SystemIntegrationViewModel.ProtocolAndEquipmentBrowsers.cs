/*
 * Drives the protocol endpoint browser, the equipment device browser and the review of
 * communication setup issues for the system integration view model. Endpoint and device drafts are
 * shown through lazily created, grouped collection views. The RefreshProtocolBrowser and
 * RefreshEquipmentBrowser methods choose a selection and then raise change notifications for the
 * computed properties that depend on it. ReviewCommunicationSetup clears the issues on every draft
 * row, rebuilds the issue list from the input validators and the resource checks, and hands each
 * issue back to its owning row by area and owner id. InvalidateCommunicationReview drops that
 * result after edits, and ReviewCommunicationIssue moves to the workspace and row behind a
 * selected issue.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using FluentModbus;
using System.IO.Ports;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
#pragma warning disable SYSLIB0058
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    private void DiscloseProtocolProblem()
    {
        // Error and warning statuses expand the collapsed status panel, except
        // while a protocol draft is being loaded.
        if (_loadingProtocolDraft)
        {
            return;
        }

        // Severity is read back from the brush string. Only these two exact literals expand the
        // panel; any other value, such as the one AddAdamMap sets for a newly added map, leaves
        // the panel as it is.
        string task = ProtocolDraftStatusBrush;
        if (task is "#C62828" or "#ED6C02")
        {
            IsProtocolDraftStatusExpanded = true;
        }
    }

    /// <summary>
    /// Raised only by OpenSelectedEndpointMap, after the map profile has been selected and bulk
    /// editing has been switched on.
    /// </summary>
    public event Action? ProtocolMapEditorRequested;
    /// <summary>
    /// Starts empty and is replaced as a whole by LoadProtocolBrowserChoices. The private
    /// auto-setter raises no notification, so that method raises it explicitly.
    /// </summary>
    public IReadOnlyList<ProtocolWorkspaceOption> ProtocolScopeChoices
    {
        get;
        private set;
    } = Array.Empty<ProtocolWorkspaceOption>();

    public IReadOnlyList<ProtocolWorkspaceOption> ProtocolOwnerChoices
    {
        get;
        private set;
    } = Array.Empty<ProtocolWorkspaceOption>();

    public bool HasProtocolEndpoints => ProtocolEndpointDrafts.Count > 0;
    public bool HasSelectedProtocolEndpoint => SelectedProtocolEndpoint is not null;
    /// <summary>
    /// Recomputed on every read by a linear search with an ordinal match on ChannelId. Bindings
    /// learn of changes only through RefreshProtocolSelection.
    /// </summary>
    public ProtocolChannelDraftItem? SelectedEndpointChannel => ProtocolChannelDrafts.FirstOrDefault(
        item => string.Equals(item.Id, SelectedProtocolEndpoint?.ChannelId, StringComparison.Ordinal));

    public ProtocolMapProfileDraftItem? SelectedEndpointMap => ProtocolMapProfileDrafts.FirstOrDefault(
        item => string.Equals(item.Id, SelectedProtocolEndpoint?.MapProfileId, StringComparison.Ordinal));

    public bool CanOpenSelectedEndpointMap => SelectedEndpointMap is not null;

    /// <summary>
    /// Counts endpoints whose ChannelId equals the selected channel's Id. For example, three
    /// endpoints on the selected channel give "3 endpoint(s) use this channel".
    /// </summary>
    public string ProtocolSharedChannelSummary =>
        string.Format(CultureInfo.CurrentCulture, Text("Workspace_CommsSharedChannel", "{0} endpoint(s) use this channel. Changes apply to all of them."),
            ProtocolEndpointDrafts.Count(item => item.ChannelId == SelectedEndpointChannel?.Id));

    /// <summary>
    /// Falls back to a prompt when no map is found. Otherwise it reports the map's entry count and
    /// how many endpoints reference it by MapProfileId, for example "12 entries · 2 endpoint(s) use
    /// this map."
    /// </summary>
    public string ProtocolSelectedMapSummary
    {
        get
        {
            ProtocolMapProfileDraftItem? map = SelectedEndpointMap;
            if (map is null)
            {
                return Text("Workspace_CommsMissingMap", "Select a map profile. Create or import maps in Advanced tables.");
            }

            return string.Format(CultureInfo.CurrentCulture, Text("Workspace_CommsMapSummary", "{0} entries · {1} endpoint(s) use this map."),
                map.Entries.Count, ProtocolEndpointDrafts.Count(item => item.MapProfileId == map.Id));
        }
    }

    /// <summary>
    /// Created on first read over ProtocolEndpointDrafts and grouped by ProtocolChannelGroup. Rows
    /// added to or removed from the collection show up by themselves, but regrouping after a
    /// channel edit needs the Refresh call in RefreshProtocolBrowser.
    /// </summary>
    public ICollectionView ProtocolBrowserEndpoints
    {
        get
        {
            if (_protocolBrowserEndpoints is null)
            {
                _protocolBrowserEndpoints = new ListCollectionView(ProtocolEndpointDrafts);
                _protocolBrowserEndpoints.GroupDescriptions.Add(new ProtocolChannelGroup(this));
            }

            return _protocolBrowserEndpoints;
        }
    }

    /// <summary>
    /// Every property named here is computed and has no setter, so this is the one place their
    /// change notifications are raised. The open-map command's CanExecute is re-evaluated along
    /// with them.
    /// </summary>
    private void RefreshProtocolSelection()
    {
        OnPropertyChanged(nameof(HasProtocolEndpoints));
        OnPropertyChanged(nameof(HasSelectedProtocolEndpoint));
        OnPropertyChanged(nameof(SelectedEndpointChannel));
        OnPropertyChanged(nameof(SelectedEndpointMap));
        OnPropertyChanged(nameof(ProtocolSharedChannelSummary));
        OnPropertyChanged(nameof(ProtocolSelectedMapSummary));
        OnPropertyChanged(nameof(CanOpenSelectedEndpointMap));
        OpenSelectedEndpointMapCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Does nothing while a protocol draft is loading. refreshGroups can be false when only the
    /// selection, not the grouping, needs updating.
    /// </summary>
    private void RefreshProtocolBrowser(string? selectedId = null, bool refreshGroups = true)
    {
        if (_loadingProtocolDraft)
            return;
        // Reassigned on every refresh, so the unassigned group takes its label from the current
        // Text lookup.
        _unassignedProtocolGroup.DisplayName = Text("Workspace_CommsUnassignedChannel", "Unassigned channel");
        // Keep the current selection while it is still in the list, even when
        // it belongs to a different channel. Otherwise fall back to the row
        // named by `selectedId`, then to the first row.
        ProtocolEndpointDraftItem? selected = SelectedProtocolEndpoint;
        if (selected is null || !ProtocolEndpointDrafts.Contains(selected))
            selected = ProtocolEndpointDrafts.FirstOrDefault(item => item.Id == selectedId)
                ?? ProtocolEndpointDrafts.FirstOrDefault();
        // The view is regrouped before the selection is assigned, so the chosen row is set against
        // the updated grouping.
        if (refreshGroups) _protocolBrowserEndpoints?.Refresh();
        SelectedProtocolEndpoint = selected;
        RefreshProtocolSelection();
    }

    private void LoadProtocolBrowserChoices()
    {
        // Ids already referenced by endpoints are merged into the option ids, so every endpoint's
        // current value appears as a choice. Distinct keeps the first occurrence, so option order
        // comes first, and an id with no matching system object shows as its raw id, e.g.
        // ("obj-9", "obj-9").
        ProtocolScopeChoices = ProtocolSystemObjectOptions
            .Concat(ProtocolEndpointDrafts.Select(item => item.SystemObjectId))
            .Distinct(StringComparer.Ordinal)
            .Select(id => new ProtocolWorkspaceOption(id, _protocolSystemObjects.FirstOrDefault(item => item.Id == id)?.DisplayName ?? id))
            .ToArray();
        // Pending devices are matched on StableId, while live registry devices are matched on
        // Id.Value.
        var pendingDevices = _projectPackages?.PendingPackage?.Devices;
        var liveDevices = _registry.CreateSnapshot().Devices;
        ProtocolOwnerChoices = ProtocolEquipmentDeviceOptions
            .Concat(ProtocolEndpointDrafts.Select(item => item.EquipmentDeviceId))
            .Distinct(StringComparer.Ordinal)
            .Select(id =>
            {
                // While a project package is pending, names come from its
                // devices; otherwise from the live registry.
                string display = pendingDevices is null
                    ? liveDevices.FirstOrDefault(item => item.Id.Value == id)?.DisplayName ?? id
                    : pendingDevices.FirstOrDefault(item => item.StableId == id)?.DisplayName ?? id;
                return new ProtocolWorkspaceOption(id, display);
            })
            .ToArray();
        OnPropertyChanged(nameof(ProtocolScopeChoices));
        OnPropertyChanged(nameof(ProtocolOwnerChoices));
    }

    /// <summary>
    /// The CanExecute guard mirrors the null check below. The check is repeated because the
    /// selection can change between evaluation and execution.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSelectedEndpointMap))]
    private void OpenSelectedEndpointMap()
    {
        ProtocolMapProfileDraftItem? map = SelectedEndpointMap;
        if (map is null)
        {
            return;
        }

        SelectedProtocolMapProfile = map;
        IsProtocolBulkEditing = true;
        ProtocolMapEditorRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenProtocolTables()
    {
        IsProtocolBulkEditing = true;
    }

    public IReadOnlyList<CommunicationSetupIssue> CommunicationSetupIssues => _communicationSetupIssues;
    public bool HasCommunicationSetupIssues => _communicationSetupIssues.Count > 0;
    /// <summary>
    /// Keyed by area. A review with equipmentOnly set runs only the validator under the "Equipment"
    /// key.
    /// </summary>
    internal Dictionary<string, Func<IReadOnlyList<CommunicationSetupIssue>>> CommunicationInputValidators { get; }
    internal Func<CommunicationResourceInventory>? CommunicationInventoryProvider { get; set; } = CommunicationChannelResources.Capture;
    /// <summary>
    /// Passed to the review only for local checks; when it is left null, none is passed.
    /// </summary>
    internal Func<string, string?>? SerialAvailabilityProbe { get; set; }
    public event Action<CommunicationDraftItem, IReadOnlyList<string>>? CommunicationIssueFocusRequested;

    [RelayCommand]
    private void CheckCommunicationResources()
    {
        ReviewCommunicationSetup(checkLocal: true);
    }

    /// <summary>
    /// Returns true only when the combined resource and input issue list is empty. checkLocal adds
    /// checks against this PC, and equipmentOnly skips both the protocol channels and every
    /// non-equipment validator.
    /// </summary>
    private bool ReviewCommunicationSetup(bool checkLocal = false, bool equipmentOnly = false)
    {
        // Clear every draft row's issues first; the complete scan below
        // recreates each row's current issue set.
        foreach (CommunicationDraftItem row in EquipmentConnectionDrafts.Cast<CommunicationDraftItem>().Concat(ProtocolChannelDrafts))
            row.SetCommunicationIssues(Array.Empty<CommunicationSetupIssue>());

        CommunicationSetupIssue[] input = CommunicationInputValidators
            .Where(pair => !equipmentOnly || pair.Key == "Equipment")
            .SelectMany(pair => pair.Value()).ToArray();

        // Bindings already held by running channels are passed along so the
        // runtime's own listener or serial port is not treated as an external
        // resource owner.
        Dictionary<string, string>? runningOwners = _protocolEndpointTransport?.Snapshot.Channels
            .Where(c => c.IsRunning)
            .ToDictionary(c => c.ChannelId.Value, c => c.Binding);

        // Local resource checks run only when checkLocal is set: the inventory, the TCP bind probe
        // and the serial probe are all null otherwise. CommunicationInventoryProvider captures this
        // PC unless a host replaces it. With equipmentOnly, no protocol channels are reviewed.
        // Input validator issues are appended after the resource issues, so resource issues come
        // first in the list.
        CommunicationSetupIssue[] resource = CommunicationSetupValidation.Review(
            EquipmentConnectionDrafts.Select(c => c.ToDefinition()),
            equipmentOnly ? Array.Empty<ProjectProtocolChannelDefinition>() : ProtocolChannelDrafts.Select(c => c.ToDefinition()),
            checkLocal ? CommunicationInventoryProvider!() : null,
            checkLocal ? (Func<IPEndPoint, string>)CommunicationSetupValidation.ProbeTcpBind : null,
            runningOwners,
            checkLocal ? SerialAvailabilityProbe : null)
            .Concat(input).ToArray();
        // The stored list includes the input validator issues, so they are shown and handed to
        // rows exactly like resource issues.
        _communicationSetupIssues = resource;
        // Equipment rows are matched on StableId and protocol channels on Id. An issue whose area
        // or owner matches no row stays in the list but is attached to no row.
        foreach (EquipmentConnectionDraftItem item in EquipmentConnectionDrafts)
            item.SetCommunicationIssues(resource.Where(i => i.Area == "Equipment" && i.OwnerId == item.StableId));
        foreach (ProtocolChannelDraftItem item in ProtocolChannelDrafts)
            item.SetCommunicationIssues(resource.Where(i => i.Area == "Communications" && i.OwnerId == item.Id));
        // With no issues this clears the selection to null.
        SelectedCommunicationIssue = resource.FirstOrDefault();
        // The status panel of each area that has issues is collapsed; areas without issues keep
        // their current state.
        if (resource.Any(i => i.Area == "Communications"))
        {
            IsProtocolDraftStatusExpanded = false;
        }

        if (resource.Any(i => i.Area == "Equipment"))
        {
            IsEquipmentDraftStatusExpanded = false;
        }

        _hasCommunicationReview = true;
        // Three outcomes: no issues with local checks, no issues without local checks, or a count
        // such as "2 connection issue(s)...". The local-check message is shown only after
        // CheckCommunicationResources.
        CommunicationReviewStatus = resource.Length == 0 ? checkLocal
            ? "Local checks passed: TCP and serial resources are available or already owned by the same running channel. Checked again at startup; availability can change."
            : "Connection assignments are valid. Use Check local ports to verify this PC before startup."
            : $"{resource.Length} connection issue(s). Select an issue to review its settings.";
        OnPropertyChanged(nameof(CommunicationSetupIssues));
        OnPropertyChanged(nameof(HasCommunicationSetupIssues));
        if (resource.Length > 0)
        {
            // Resource issues come before input issues, so a resource issue is reported here
            // whenever one exists.
            WorkflowStatus = resource[0].Display;
        }

        return resource.Length == 0;
    }

    /// <summary>
    /// Called after settings change. Once a review has been invalidated, later calls return early
    /// until the next review sets the flag again.
    /// </summary>
    private void InvalidateCommunicationReview()
    {
        // Only invalidate a review that existed; otherwise there is nothing
        // to clear and no status to report.
        if (!_hasCommunicationReview)
        {
            return;
        }

        _hasCommunicationReview = false;
        foreach (CommunicationDraftItem item in EquipmentConnectionDrafts.Cast<CommunicationDraftItem>().Concat(ProtocolChannelDrafts))
        {
            item.SetCommunicationIssues(Array.Empty<CommunicationSetupIssue>());
        }

        _communicationSetupIssues = Array.Empty<CommunicationSetupIssue>();
        SelectedCommunicationIssue = null;
        // Replaces any pass message, so a stale "valid" status is not left visible after an edit.
        CommunicationReviewStatus = "Settings changed. Validate or check local ports again.";
        OnPropertyChanged(nameof(CommunicationSetupIssues));
        OnPropertyChanged(nameof(HasCommunicationSetupIssues));
    }

    /// <summary>
    /// Any area other than "Equipment" is treated as a protocol channel issue.
    /// </summary>
    [RelayCommand]
    private void ReviewCommunicationIssue()
    {
        CommunicationSetupIssue? issue = SelectedCommunicationIssue;
        if (issue is null)
        {
            return;
        }

        CommunicationDraftItem? row;
        if (issue.Area == "Equipment")
        {
            // The device picked is the first one using the connection, so with several devices on
            // a shared connection only the first is shown.
            WorkspaceIndex = 6;
            row = EquipmentConnectionDrafts.FirstOrDefault(c => c.StableId == issue.OwnerId);
            SelectedEquipmentDevice = EquipmentDeviceDrafts.FirstOrDefault(d => d.ConnectionId == issue.OwnerId);
            // When no device uses this connection, open the connection
            // registry editor instead of an empty device detail.
            IsEquipmentBulkEditing = SelectedEquipmentDevice is null;
        }
        else
        {
            WorkspaceIndex = 5;
            row = ProtocolChannelDrafts.FirstOrDefault(c => c.Id == issue.OwnerId);
            // Selects the first endpoint on the channel. If none uses it, bulk editing opens so
            // the channel row itself can be edited.
            SelectedProtocolEndpoint = ProtocolEndpointDrafts.FirstOrDefault(e => e.ChannelId == issue.OwnerId);
            IsProtocolBulkEditing = SelectedProtocolEndpoint is null;
        }

        // The focus request is raised only when the owning row exists, and it passes the issue's
        // field names so the view can target them.
        if (row is not null) CommunicationIssueFocusRequested?.Invoke(row, issue.Fields);
    }

    /// <summary>
    /// Built on first read and grouped by EquipmentCircuitGroup, in the same way as the protocol
    /// endpoint browser.
    /// </summary>
    public ICollectionView EquipmentBrowserDevices
    {
        get
        {
            if (_equipmentBrowserDevices is null)
            {
                _equipmentBrowserDevices = new ListCollectionView(EquipmentDeviceDrafts);
                _equipmentBrowserDevices.GroupDescriptions.Add(new EquipmentCircuitGroup(this));
            }

            return _equipmentBrowserDevices;
        }
    }

    public bool HasSelectedEquipmentDevice => SelectedEquipmentDevice is not null;
    public bool HasEquipmentDevices => EquipmentDeviceDrafts.Count > 0;

    /// <summary>
    /// Connection ids are matched case-insensitively here and in the equipment browser, while the
    /// protocol side matches ordinally.
    /// </summary>
    public EquipmentConnectionDraftItem? SelectedEquipmentConnection => EquipmentConnectionDrafts.FirstOrDefault(item =>
        string.Equals(item.StableId, SelectedEquipmentDevice?.ConnectionId, StringComparison.OrdinalIgnoreCase));

    public string EquipmentSharedConnectionSummary =>
        string.Format(CultureInfo.CurrentCulture,
            Text("Workspace_EquipmentSharedConnection", "Connection shared by {0} device(s). Changes apply to every device on this connection."),
            EquipmentDeviceDrafts.Count(item => string.Equals(item.ConnectionId, SelectedEquipmentConnection?.StableId, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Unlike the protocol version, this has no command whose CanExecute needs re-evaluation.
    /// </summary>
    private void RefreshEquipmentSelection()
    {
        OnPropertyChanged(nameof(HasSelectedEquipmentDevice));
        OnPropertyChanged(nameof(HasEquipmentDevices));
        OnPropertyChanged(nameof(SelectedEquipmentConnection));
        OnPropertyChanged(nameof(EquipmentSharedConnectionSummary));
    }

    /// <summary>
    /// Follows the same selection fallback as RefreshProtocolBrowser: keep the current device, then
    /// the device whose StableId matches selectedId ignoring case, then the first device.
    /// </summary>
    private void RefreshEquipmentBrowser(string? selectedId = null, bool refreshGroups = true)
    {
        if (_loadingEquipmentManagementDraft)
        {
            return;
        }

        // Keep the current selection while it is still in the list; otherwise
        // fall back to the device named by `selectedId`, then to the first one.
        EquipmentDeviceDraftItem? selected = SelectedEquipmentDevice;
        if (selected is null || !EquipmentDeviceDrafts.Contains(selected))
        {
            selected = EquipmentDeviceDrafts.FirstOrDefault(item =>
                string.Equals(item.StableId, selectedId, StringComparison.OrdinalIgnoreCase))
                ?? EquipmentDeviceDrafts.FirstOrDefault();
        }

        if (refreshGroups)
        {
            _equipmentBrowserDevices?.Refresh();
        }

        SelectedEquipmentDevice = selected;
        RefreshEquipmentSelection();
    }

    /// <summary>
    /// The map is rebuilt from scratch on each load. If two targets share an AggregateId, the later
    /// one's circuit number wins, because the indexer overwrites. Targets A with circuit 1 and B
    /// with circuit 2 give {A: 1, B: 2}.
    /// </summary>
    private void LoadEquipmentCircuitGroups(ProjectEquipmentManagementDraft draft)
    {
        _equipmentCircuitGroups.Clear();
        // Targets with a circuit number form the user-visible refrigerant
        // circuit groups.
        foreach (ProjectEquipmentAggregateTarget target in draft.AggregateTargets.Where(item => item.CircuitNumber.HasValue))
        {
            _equipmentCircuitGroups[target.AggregateId] = target.CircuitNumber!.Value;
        }
    }

    /// <summary>
    /// Chooses among three group labels. An aggregate with a circuit number gives, for example,
    /// "Refrigerant circuit 2". A known aggregate without one goes to plant/shared equipment. An
    /// empty or unknown AggregateId goes to unassigned devices.
    /// </summary>
    private string EquipmentGroupName(EquipmentDeviceDraftItem item)
    {
        if (!string.IsNullOrEmpty(item.AggregateId)
            && _equipmentCircuitGroups.TryGetValue(item.AggregateId, out int circuit))
        {
            return string.Format(CultureInfo.CurrentCulture,
                Text("Workspace_EquipmentCircuit", "Refrigerant circuit {0}"), circuit);
        }

        return !string.IsNullOrEmpty(item.AggregateId)
            && EquipmentAggregateOptions.Any(option => option.Id == item.AggregateId)
                ? Text("Workspace_EquipmentPlantShared", "Plant / shared equipment")
                : Text("Workspace_EquipmentUnassigned", "Unassigned devices");
    }


    /// <summary>
    /// Each of the four Add…MapDraft commands passes a catalog profile to AddAdamMap, which keeps
    /// map ids unique.
    /// </summary>
    [RelayCommand]
    private void AddAdam6260MapDraft()
    {
        AddAdamMap(EquipmentProtocolMapProfileCatalog.CreateAdam6260ProjectProfile());
    }
    [RelayCommand]
    private void AddAdam6266MapDraft()
    {
        AddAdamMap(EquipmentProtocolMapProfileCatalog.CreateAdam6266ProjectProfile());
    }

    [RelayCommand]
    private void AddAdam6224MapDraft()
    {
        AddAdamMap(EquipmentProtocolMapProfileCatalog.CreateAdam6224ProjectProfile());
    }
    [RelayCommand]
    private void AddAdam6217MapDraft()
    {
        AddAdamMap(EquipmentProtocolMapProfileCatalog.CreateAdam6217ProjectProfile());
    }

    /// <summary>
    /// Does nothing when the protocol draft cannot be edited. When a map with the same Id already
    /// exists, that map is reselected instead of being duplicated, its endpoint assignments remain,
    /// and the status brush is left unchanged.
    /// </summary>
    private void AddAdamMap(ProjectProtocolMapProfileDefinition definition)
    {
        if (!CanEditProtocolDraft) return;
        ProtocolMapProfileDraftItem? existing = ProtocolMapProfileDrafts.FirstOrDefault(p => p.Id == definition.Id);
        if (existing is not null)
        {
            SelectedProtocolMapProfile = existing;
            ProtocolDraftStatus = $"Selected existing {definition.DisplayName}; its assignments are retained.";
            return;
        }
        // A new draft is both added and selected, and the status tells the user which assignments
        // are still needed.
        var draft = ProtocolMapProfileDraftItem.FromDefinition(definition);
        ProtocolMapProfileDrafts.Add(draft);
        SelectedProtocolMapProfile = draft;
        ProtocolDraftStatus = $"Added {definition.DisplayName}. Assign an endpoint, channel and Unit ID; select signal sources in the map as needed.";
        ProtocolDraftStatusBrush = "#0078D4";
    }

    /// <summary>
    /// Both flags are computed from other state; this code raises no change notification for either
    /// one.
    /// </summary>
    public bool IsPlantComposition => WorkspaceIndex == PlantCompositionWorkspaceIndex;
    public bool IsEditingPlantMachine => EditingPlantMachine.Length > 0;
}
