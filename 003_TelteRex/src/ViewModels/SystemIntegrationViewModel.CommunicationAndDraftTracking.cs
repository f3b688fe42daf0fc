/*
 * Keeps the communication explorer and the equipment-management drafts of the view model in step
 * with their sources. RefreshCommunication reads the projection and transport snapshots, folds
 * them into one signature string, and rebuilds the channel and endpoint-image collections only
 * when that string changes. The Track methods subscribe to each draft item's PropertyChanged:
 * renaming a connection or device rewrites references in dependent drafts through identity caches,
 * and every change then marks the draft dirty and refreshes summaries or selection.
 * RefreshEquipmentManagementSummary recomputes counts, per-device validation and a total issue
 * count. While _loadingEquipmentManagementDraft is set, dirty marking, summary refresh and
 * default-profile application are skipped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    private void RefreshCommunication()
    {
        // When a runtime service is absent, its Empty snapshot stands in, so the rest of the
        // method runs without null checks.
        var projectionRuntime = _protocolProjectionRuntime?.Snapshot ?? ProtocolProjectionRuntimeSnapshot.Empty;
        var endpointRuntime = _protocolEndpointTransport?.Snapshot ?? ProtocolTransportRuntimeSnapshot.Empty;
        // The readback is copied before the signature check, so it updates even when the explorer
        // collections are left alone.
        ModuleEnableReadback = endpointRuntime.ModuleEnableReadback;
        var endpointImages = _protocolProjectionRuntime?.CaptureEndpointImages() ?? Array.Empty<ProtocolEndpointRegisterImage>();
        // Channels render as "id:running:binding:endpoints:writes:time" and images as
        // "id:table:r1,r2,…", each list joined by ';' after ordinal sorting. Sorting keeps a
        // different enumeration order from looking like a change.
        var runtimeSignature = string.Join("|",
            projectionRuntime.ActiveSignature,
            endpointRuntime.ActiveSignature,
            string.Join(';', endpointRuntime.Channels.OrderBy(static channel => channel.ChannelId.Value, StringComparer.Ordinal).Select(static channel => $"{channel.ChannelId.Value}:{channel.IsRunning}:{channel.Binding}:{channel.EndpointCount}:{channel.ExternalWriteEvents}:{channel.LastSynchronizedUtc:O}")),
            string.Join(';', endpointImages.OrderBy(static image => image.EndpointId.Value, StringComparer.Ordinal).ThenBy(static image => image.Table).Select(static image => $"{image.EndpointId.Value}:{image.Table}:{string.Join(",", image.Registers)}")));
        // The signature covers both runtime snapshots, every channel's shown state and counters,
        // and every register image's values, each in ordinal order. When nothing visible has
        // changed, the collections are left untouched and the explorer keeps its selection and
        // scroll state.
        if (string.Equals(runtimeSignature, _communicationRuntimeSignature, StringComparison.Ordinal)) return;
        // The new signature is stored before rebuilding, so the next call compares against what is
        // about to be shown.
        _communicationRuntimeSignature = runtimeSignature;

        // Channels use the same ordinal order as the signature.
        Replace(ProtocolChannels, endpointRuntime.Channels
            .OrderBy(static channel => channel.ChannelId.Value, StringComparer.Ordinal)
            .Select(static channel => new ProtocolChannelExplorerItem { Snapshot = channel }));
        // ToDictionary throws on a repeated key, so endpoint ids within one projection snapshot
        // must be unique.
        var endpointsById = projectionRuntime.Endpoints.ToDictionary(static endpoint => endpoint.EndpointId);
        // Projections are keyed by the (endpoint, table) pair and each group is sorted by ordinal
        // ProjectionId. An image with no matching pair gets an empty list below.
        var projectionsByEndpoint = projectionRuntime.Projections
            .GroupBy(static projection => (projection.EndpointId, projection.Table))
            .ToDictionary(static group => group.Key, static group => (IReadOnlyList<ProtocolProjectionRuntimeLink>)group.OrderBy(static projection => projection.ProjectionId, StringComparer.Ordinal).ToArray());
        // Images whose endpoint is absent from the projection snapshot are dropped, so the
        // dictionary lookup below cannot miss. Two separately captured snapshots may disagree for
        // a moment.
        Replace(ProtocolEndpointImages, endpointImages
            .Where(image => endpointsById.ContainsKey(image.EndpointId))
            .OrderBy(static image => image.EndpointId.Value, StringComparer.Ordinal)
            .ThenBy(static image => image.Table)
            .Select(image => new ProtocolEndpointImageExplorerItem
            {
                Endpoint = endpointsById[image.EndpointId],
                Image = image,
                Projections = projectionsByEndpoint.TryGetValue((image.EndpointId, image.Table), out var linked) ? linked : Array.Empty<ProtocolProjectionRuntimeLink>()
            }));
        // Counts are read after Replace, so the image total reflects the filtered list, not the
        // raw capture.
        TotalProtocolChannelCount = ProtocolChannels.Count;
        TotalProtocolEndpointImageCount = ProtocolEndpointImages.Count;
    }

    /// <summary>
    /// ToArray materializes the list, so later additions or removals in the draft collection do not
    /// alter the returned list.
    /// </summary>
    internal IReadOnlyList<ProjectEquipmentBindingDefinition> BuildEquipmentBindingDraftDefinitions()
        => EquipmentBindingDrafts.Select(static item => item.ToDefinition()).ToArray();

    /// <summary>
    /// Accepts any observable draft, but only connection drafts get a cached identity for rename
    /// propagation.
    /// </summary>
    private void TrackEquipmentManagementDraftItem(ObservableObject item)
    {
        // PropertyChanged fires after the new value is set, so the old StableId must be remembered
        // here to find the devices that still point at it.
        if (item is EquipmentConnectionDraftItem connection)
            _equipmentConnectionIdentityCache[connection] = connection.StableId;

        item.PropertyChanged += (_, args) =>
        {
            if (item is EquipmentConnectionDraftItem renamedConnection
                && args.PropertyName == nameof(EquipmentConnectionDraftItem.StableId))
            {
                // For example, renaming a connection from "C1" to "C2" moves every device whose
                // ConnectionId is "C1" to "C2". A blank previous id is skipped, so devices with an
                // empty ConnectionId are not all attached to the renamed connection.
                var previous = _equipmentConnectionIdentityCache.GetValueOrDefault(renamedConnection, string.Empty);
                if (!string.IsNullOrWhiteSpace(previous))
                {
                    foreach (var device in EquipmentDeviceDrafts.Where(device => string.Equals(device.ConnectionId, previous, StringComparison.Ordinal)))
                        device.ConnectionId = renamedConnection.StableId;
                }
                // The cache is updated even when no devices were rewritten, so the next rename
                // starts from the current id.
                _equipmentConnectionIdentityCache[renamedConnection] = renamedConnection.StableId;
            }

            // Any property change, not only a rename, runs these three refreshes.
            MarkEquipmentManagementDraftDirty();
            RefreshEquipmentManagementSummary();
            RefreshEquipmentSelection();
        };
    }

    private void TrackEquipmentDeviceDraftItem(EquipmentDeviceDraftItem item)
    {
        // Device ids are cached for the same reason as connection ids, to retarget hosted endpoint
        // assignments on rename.
        _equipmentDeviceIdentityCache[item] = item.StableId;
        item.PropertyChanged += (_, args) =>
        {
            // These four properties are written by the summary refreshes themselves. Ignoring them
            // keeps the handler from re-running those refreshes in response to its own output.
            if (args.PropertyName is nameof(EquipmentDeviceDraftItem.ValidationStatus)
                or nameof(EquipmentDeviceDraftItem.ValidationDetail)
                or nameof(EquipmentDeviceDraftItem.ValidationBrush)
                or nameof(EquipmentDeviceDraftItem.HostedEndpoints))
                return;

            if (args.PropertyName == nameof(EquipmentDeviceDraftItem.StableId))
            {
                // A blank previous id is skipped, so unassigned endpoints are not captured by the
                // renamed device.
                var previous = _equipmentDeviceIdentityCache.GetValueOrDefault(item, string.Empty);
                if (!string.IsNullOrWhiteSpace(previous))
                {
                    foreach (var endpoint in HostedEndpointAssignmentDrafts.Where(endpoint => string.Equals(endpoint.EquipmentDeviceId, previous, StringComparison.Ordinal)))
                        endpoint.EquipmentDeviceId = item.StableId;
                }
                _equipmentDeviceIdentityCache[item] = item.StableId;
            }

            // Changing DeviceKind resets capabilities, profile and possibly aggregate to defaults,
            // except during loading, where stored values must survive.
            if (args.PropertyName == nameof(EquipmentDeviceDraftItem.DeviceKind) && !_loadingEquipmentManagementDraft)
                ApplyDefaultEquipmentProfile(item);
            MarkEquipmentManagementDraftDirty();
            RefreshHostedEndpointSummaries();
            RefreshEquipmentManagementSummary();
            // An aggregate change moves the device to another group, so the browser is rebuilt
            // with groups and the plain selection refresh is skipped.
            if (args.PropertyName == nameof(EquipmentDeviceDraftItem.AggregateId))
            {
                RefreshEquipmentBrowser(null, refreshGroups: true);
                return;
            }
            RefreshEquipmentSelection();
        };
    }

    private void ApplyDefaultEquipmentProfile(EquipmentDeviceDraftItem item)
    {
        // Each Has flag is set from the inferred capability set, so flags set earlier are
        // overwritten, not merged.
        var capabilities = EquipmentDeviceClassificationService.InferCapabilities(item.DeviceKind);
        item.HasBehavior = capabilities.Contains(EquipmentDeviceCapability.Behavior);
        item.HasCommand = capabilities.Contains(EquipmentDeviceCapability.Command);
        item.HasMeasurement = capabilities.Contains(EquipmentDeviceCapability.Measurement);
        item.HasBridge = capabilities.Contains(EquipmentDeviceCapability.Bridge);
        item.HasProtocolServer = capabilities.Contains(EquipmentDeviceCapability.ProtocolServer);

        // A built-in profile is looked up by kind and model; on a miss the selection is cleared to
        // an empty string.
        item.ProfileSelection = EquipmentProfileCatalog.Default.TryResolveBuiltInReference(item.DeviceKind, item.Model, null, out var reference)
            ? EquipmentProfileOption.ValueOf(reference.Id.Value, reference.Revision)
            : string.Empty;

        var assignedAggregate = EquipmentAggregateOptions.FirstOrDefault(option => string.Equals(option.Id, item.AggregateId, StringComparison.Ordinal));
        // An existing aggregate whose required kind differs from the new kind (compared ignoring
        // case) is cleared. An option with an empty Id is exempt from this check.
        if (assignedAggregate is not null && assignedAggregate.Id.Length > 0 && !string.Equals(assignedAggregate.RequiredDeviceKind, item.DeviceKind, StringComparison.OrdinalIgnoreCase))
            item.AggregateId = string.Empty;
        if (string.IsNullOrWhiteSpace(item.AggregateId))
        {
            // Picks the first option for this kind that no device draft already uses, so two
            // devices are not assigned the same aggregate automatically.
            var aggregateOption = EquipmentAggregateOptions.FirstOrDefault(option =>
                string.Equals(option.RequiredDeviceKind, item.DeviceKind, StringComparison.OrdinalIgnoreCase)
                && EquipmentDeviceDrafts.All(device => !string.Equals(device.AggregateId, option.Id, StringComparison.Ordinal)));
            if (aggregateOption is not null) item.AggregateId = aggregateOption.Id;
        }
    }

    private void RefreshHostedEndpointSummaries()
    {
        foreach (var device in EquipmentDeviceDrafts)
        {
            var hostedEndpointIds = HostedEndpointAssignmentDrafts
                .Where(endpoint => string.Equals(endpoint.EquipmentDeviceId, device.StableId, StringComparison.Ordinal))
                .Select(endpoint => endpoint.EndpointId)
                .OrderBy(static item => item, StringComparer.Ordinal)
                .ToArray();
            // For example, assignments "E2" and "E1" give "E1 · E2"; a device with none shows "—".
            device.HostedEndpoints = hostedEndpointIds.Length == 0 ? "—" : string.Join(" · ", hostedEndpointIds);
        }
    }

    private void RefreshEquipmentManagementSummary()
    {
        // Skipped during loading, so partially loaded collections produce no interim validation.
        if (_loadingEquipmentManagementDraft) return;
        EquipmentConnectionDraftCount = EquipmentConnectionDrafts.Count;
        EquipmentDeviceDraftCount = EquipmentDeviceDrafts.Count;
        EquipmentMembershipDraftCount = EquipmentDeviceDrafts.Count(item => !string.IsNullOrWhiteSpace(item.AggregateId));
        EquipmentHostedEndpointDraftCount = HostedEndpointAssignmentDrafts.Count(item => !string.IsNullOrWhiteSpace(item.EquipmentDeviceId));
        var connectionIds = EquipmentConnectionDrafts.Select(static item => item.StableId).ToHashSet(StringComparer.Ordinal);
        var duplicateIds = EquipmentDeviceDrafts
            .GroupBy(static item => item.StableId, StringComparer.Ordinal)
            .Where(static group => group.Count() > 1)
            .Select(static group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        // The issue count starts with connection-id problems counted per group: three connections
        // all named "C" count once, as does a group with a blank id.
        var reportedIssues = EquipmentConnectionDrafts
            .GroupBy(static item => item.StableId, StringComparer.Ordinal)
            .Count(static group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1);

        foreach (var device in EquipmentDeviceDrafts)
        {
            var invalid = new List<string>();
            // A blank id can also be a duplicate, so one device may receive both messages.
            if (string.IsNullOrWhiteSpace(device.StableId)) invalid.Add("Stable ID is required.");
            if (duplicateIds.Contains(device.StableId)) invalid.Add("Stable ID is duplicated.");
            if (!connectionIds.Contains(device.ConnectionId)) invalid.Add("Select an existing connection.");
            var aggregateOption = EquipmentAggregateOptions.FirstOrDefault(item => string.Equals(item.Id, device.AggregateId, StringComparison.Ordinal));
            // An AggregateId matching no option's Id is reported as stale; an option with an empty
            // Id skips the kind check.
            if (aggregateOption is null) invalid.Add("Aggregate selection is stale.");
            else if (aggregateOption.Id.Length > 0 && !string.Equals(aggregateOption.RequiredDeviceKind, device.DeviceKind, StringComparison.OrdinalIgnoreCase))
                invalid.Add($"Aggregate requires DeviceKind {aggregateOption.RequiredDeviceKind}.");
            // Profile errors become invalid messages, while warnings are kept separately and never
            // add to the issue count.
            var analysis = EquipmentProfileCatalog.Default.Analyze(device.ToDefinition(), null);
            invalid.AddRange(analysis.Diagnostics.Where(static item => item.Severity == EquipmentProfileDiagnosticSeverity.Error).Select(static item => item.Message));
            var warnings = analysis.Diagnostics.Where(static item => item.Severity == EquipmentProfileDiagnosticSeverity.Warning).Select(static item => item.Message).ToArray();

            // Any invalid message outranks warnings. Each message adds one issue, so a device with
            // a blank id and an unknown connection adds two.
            if (invalid.Count > 0)
            {
                device.ValidationStatus = "Invalid";
                device.ValidationBrush = "#C62828";
                device.ValidationDetail = string.Join(" ", invalid);
                reportedIssues += invalid.Count;
                continue;
            }
            if (warnings.Length > 0)
            {
                device.ValidationStatus = "Review";
                device.ValidationBrush = "#ED6C02";
                device.ValidationDetail = string.Join(" ", warnings);
            }
            else
            {
                device.ValidationStatus = "Compatible";
                device.ValidationBrush = "#2E7D32";
                device.ValidationDetail = analysis.Profile?.Description ?? "Device profile and capability contract are compatible.";
            }
        }
        // Every assigned endpoint whose device is missing or lacks a protocol server adds one
        // issue, without setting a status on any item.
        foreach (var endpoint in HostedEndpointAssignmentDrafts.Where(static item => !string.IsNullOrWhiteSpace(item.EquipmentDeviceId)))
        {
            var owner = EquipmentDeviceDrafts.FirstOrDefault(device => string.Equals(device.StableId, endpoint.EquipmentDeviceId, StringComparison.Ordinal));
            if (owner is null || !owner.HasProtocolServer) reportedIssues++;
        }
        EquipmentManagementIssueCount = reportedIssues;
    }

    private void MarkEquipmentManagementDraftDirty()
    {
        if (_loadingEquipmentManagementDraft) return;
        InvalidateCommunicationReview();
        EquipmentManagementDraftIsDirty = true;
        EquipmentManagementDraftStatus = "Equipment management draft changed. Validate / Stage to review all relationships without changing runtime.";
        EquipmentManagementDraftStatusBrush = "#1565C0";
        // CanStageLegacyRouteMigration gets an explicit change notification here, so bindings to
        // it re-read its value after the dirty state changes.
        OnPropertyChanged(nameof(CanStageLegacyRouteMigration));
    }

    private void TrackEquipmentBindingDraftItem(EquipmentBindingDraftItem item)
    {
        // A SignalId change syncs the selection and updates the direction, while a Direction
        // change syncs it without overriding the direction. Every change then marks the binding
        // draft dirty and refreshes the alias migration preview.
        item.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(EquipmentBindingDraftItem.SignalId))
                SynchronizeEquipmentBindingSelection(item, updateDirection: true);
            else if (args.PropertyName == nameof(EquipmentBindingDraftItem.Direction))
                SynchronizeEquipmentBindingSelection(item, updateDirection: false);
            MarkEquipmentBindingDraftDirty();
            RefreshCompatibilityAliasMigrationPreview();
        };
    }
}
