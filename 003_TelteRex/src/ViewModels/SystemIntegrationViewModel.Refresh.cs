/*
 * Refresh reconciles cached explorer items with fresh snapshots of the point registry and, when
 * present, the system-signal registry. It updates existing items in place, adds items for new ids
 * and drops ids missing from the snapshot. It rebuilds the topology when a structural signature
 * changes, then reapplies filters and records timing. Last, it refreshes only the workspaces that
 * are currently shown. RefreshEquipmentDeviceInventory rebuilds the device inventory from the
 * pending project package, or from the registry when there is no package.
 */
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates a RefreshCommand property that wraps this method.
    /// </summary>
    [RelayCommand]
    public void Refresh()
    {
        // Stopped before the workspace refreshes at the end, so the recorded durations cover only
        // reconciliation, topology and filtering.
        var stopwatch = Stopwatch.StartNew();
        var snapshot = _registry.CreateSnapshot();
        // Null when no system-signal registry is present; the whole system-signal block is then
        // skipped and _systemItemsById keeps its previous contents.
        var systemSnapshot = _systemSignalRegistry?.CreateSnapshot();
        // ToDictionary throws on a duplicate id, so each snapshot id must be unique.
        var connections = snapshot.Connections.ToDictionary(item => item.Id);
        var devices = snapshot.Devices.ToDictionary(item => item.Id);
        // Collects the point ids kept in this pass; any cached id not in this set is pruned below.
        var seen = new HashSet<SystemPointId>();
        var topologyChanged = false;

        foreach (var point in snapshot.Points)
        {
            // A point whose device or connection is absent from the same snapshot is skipped and
            // never added to seen, so its cached item is removed below.
            if (!devices.TryGetValue(point.Definition.DeviceId, out var device) ||
                !connections.TryGetValue(device.ConnectionId, out var connection))
            {
                continue;
            }

            seen.Add(point.Definition.Id);
            // Existing items are reused and updated in place; only a new id counts as a topology
            // change.
            if (!_itemsById.TryGetValue(point.Definition.Id, out var item))
            {
                item = new SystemPointExplorerItem { Definition = point.Definition };
                _itemsById.Add(point.Definition.Id, item);
                topologyChanged = true;
            }

            item.Update(point, connection, device, SelectedUnitSystem, _registry);
        }

        // ToArray copies the ids first because removing from the dictionary while enumerating its
        // keys would throw.
        foreach (var removed in _itemsById.Keys.Where(id => !seen.Contains(id)).ToArray())
        {
            _itemsById.Remove(removed);
            topologyChanged = true;
        }

        if (systemSnapshot is not null)
        {
            // Builds one summary per signal from its bindings, ordered by binding id. For example,
            // binding "a" ToSystem on point P1 and binding "b" in the other direction on P2 give
            // "← P1 · → P2". With no binding runtime, the dictionary is empty.
            var equipmentBindingBySystemSignal = _equipmentBindingRuntime?.Snapshot.Bindings
                .GroupBy(item => item.SignalId)
                .ToDictionary(
                    group => group.Key,
                    group => string.Join(" · ", group
                        .OrderBy(item => item.BindingId, StringComparer.Ordinal)
                        .Select(item => item.Direction == EquipmentBindingDirection.ToSystem
                            ? $"← {item.EquipmentPointId.Value}"
                            : $"→ {item.EquipmentPointId.Value}")))
                ?? new Dictionary<SystemSignalId, string>();
            // Projections that target equipment points are excluded. An Ingress projection on
            // endpoint "plc1", holding register, display address 100 renders as "← plc1 HR 100".
            var projectionBySystemSignal = _protocolProjectionRuntime?.Snapshot.Projections
                .Where(item => !item.TargetsEquipmentPoint)
                .GroupBy(item => item.SignalId)
                .ToDictionary(
                    group => group.Key,
                    group => string.Join(" · ", group
                        .OrderBy(item => item.ProjectionId, StringComparer.Ordinal)
                        .Select(item =>
                        {
                            var direction = item.Flow == ProtocolProjectionFlow.Ingress ? "←" : "→";
                            // Tables other than the three named ones fall back to the enum's name.
                            var table = item.Table switch
                            {
                                RawModbusTable.HoldingRegister => "HR",
                                RawModbusTable.InputRegister => "IR",
                                RawModbusTable.Coil => "C",
                                _ => item.Table.ToString()
                            };
                            return $"{direction} {item.EndpointId.Value} {table} {item.DisplayAddress}";
                        })))
                ?? new Dictionary<SystemSignalId, string>();
            var systemObjects = systemSnapshot.Objects.ToDictionary(item => item.Id);
            var seenSystemSignals = new HashSet<SystemSignalId>();
            foreach (var point in systemSnapshot.Signals)
            {
                // A signal whose owner object is missing is skipped and therefore pruned below.
                if (!systemObjects.TryGetValue(point.Definition.OwnerId, out var owner))
                {
                    continue;
                }

                seenSystemSignals.Add(point.Definition.Id);
                if (!_systemItemsById.TryGetValue(point.Definition.Id, out var explorerItem))
                {
                    explorerItem = new SystemSignalExplorerItem { Definition = point.Definition };
                    _systemItemsById.Add(point.Definition.Id, explorerItem);
                }

                // On a miss, producer stays null. A blank producer falls back to the active
                // command writer, so writer "ui" with priority 5 shows "ui · priority 5".
                systemSnapshot.ActiveProducers.TryGetValue(point.Definition.Id, out var producer);
                if (string.IsNullOrWhiteSpace(producer) &&
                    systemSnapshot.ActiveCommandWriters.TryGetValue(point.Definition.Id, out var commandWriter))
                {
                    producer = $"{commandWriter.WriterId} · priority {commandWriter.Priority}";
                }

                // Signals without bindings or projections pass null summaries to Update.
                equipmentBindingBySystemSignal.TryGetValue(point.Definition.Id, out var bindingSummary);
                projectionBySystemSignal.TryGetValue(point.Definition.Id, out var projectionSummary);
                explorerItem.Update(point, owner, SelectedUnitSystem, producer, bindingSummary, projectionSummary);
            }

            // Pruning signals does not set topologyChanged; signal filters are still reapplied in
            // the else branch below.
            foreach (var removed in _systemItemsById.Keys.Where(id => !seenSystemSignals.Contains(id)).ToArray())
            {
                _systemItemsById.Remove(removed);
            }
        }

        // Holds only ids, device names, unit ids and point categories, in snapshot order. Value
        // changes therefore never trigger a rebuild, while a rename, reorder, addition or removal
        // does.
        var registrySignature = string.Join("|",
            snapshot.Connections.Select(item => item.Id.Value)
                .Concat(snapshot.Devices.Select(item => $"{item.Id.Value}:{item.DisplayName}:{item.UnitId}"))
                .Concat(snapshot.Points.Select(item => $"{item.Definition.Id.Value}:{item.Definition.Category}")));
        if (registrySignature != _topologySignature)
        {
            _topologySignature = registrySignature;
            RebuildTopology(snapshot);
            topologyChanged = true;
        }

        TotalPointCount = _itemsById.Count;
        TotalSystemSignalCount = _systemItemsById.Count;
        // A structural change needs a full ApplyFilters. Otherwise only the visible count is read
        // from the current Points and the system-signal filters rerun.
        if (topologyChanged)
        {
            ApplyFilters();
        }
        else
        {
            VisiblePointCount = Points.Count;
            ApplySystemSignalFilters();
        }
        // Clears the selection when its point was pruned in this pass.
        if (SelectedPoint is not null && !_itemsById.ContainsKey(SelectedPoint.Definition.Id))
        {
            SelectedPoint = null;
        }

        // Converts the snapshot's UTC timestamp to local time, shown as hours, minutes and
        // seconds.
        LastRefreshText = $"{Text("Integration_Updated", "Updated")} {snapshot.TimestampUtc.ToLocalTime():HH:mm:ss} · registry v{snapshot.SystemVersion}";
        stopwatch.Stop();
        LastRefreshDurationMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        // Keeps the largest duration observed so far.
        MaximumRefreshDurationMilliseconds = Math.Max(MaximumRefreshDurationMilliseconds, LastRefreshDurationMilliseconds);
        // Each workspace is refreshed only while shown, which avoids work for hidden views.
        if (ShowPointExplorer)
        {
            RefreshWaterLoopSummary();
            RefreshSupervisory();
        }

        if (ShowCommunicationWorkspace)
        {
            RefreshCommunication();
        }

        if (IsPhysicalSystemWorkspace || ShowEquipmentBindingConfigurationWorkspace)
        {
            RefreshEquipmentDeviceInventory();
        }

        if (ShowVisualDesigner)
        {
            VisualDesigner?.Refresh(false);
        }

        if (ShowPlantTest)
        {
            PlantTest?.Refresh();
        }

        if (ShowReviewActivateWorkspace)
        {
            VisualDesigner?.RefreshRuntimeStatus();
            RaiseGuidedWorkflowProperties();
        }
    }

    /// <summary>
    /// Publishes separated physical, aggregate, capability and native connection facts
    /// derived from the pending project package or, without one, the runtime device registry.
    /// </summary>
    private void RefreshEquipmentDeviceInventory()
    {
        // Cleared and fully repopulated on every call.
        EquipmentDeviceInventory.Clear();
        var project = _projectPackages?.PendingPackage;
        if (project is not null)
        {
            // Aggregate memberships are resolved from the package's plant topology and looked up
            // per device by stable id.
            var memberships = EquipmentDeviceClassificationService.ResolveAggregateMemberships(
                project.PlantTopology);
            // Groups endpoints that name a hosting device, using ordinal comparison. A device
            // hosting endpoints "b" and "a" gets "a · b". A null Protocol yields no entries.
            var hostedEndpoints = (project.Protocol?.Endpoints ?? new List<ProjectProtocolEndpointDefinition>())
                .Where(item => !string.IsNullOrWhiteSpace(item.EquipmentDeviceId))
                .GroupBy(item => item.EquipmentDeviceId!, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => string.Join(" · ",
                        group.OrderBy(item => item.Id, StringComparer.Ordinal).Select(item => item.Id)),
                    StringComparer.Ordinal);

            foreach (var device in project.Devices
                .OrderBy(item => item.StableId, StringComparer.Ordinal))
            {
                // Explicit capabilities are normalized; without any, they are inferred from the
                // device kind.
                var staged = device.Capabilities is { Count: > 0 }
                    ? EquipmentDeviceClassificationService.Normalize(device.Capabilities)
                    : EquipmentDeviceClassificationService.InferCapabilities(device.DeviceKind);
                // On failure, ProfileStatus shows the code of the first Error-severity diagnostic.
                // On success, it shows "Compatible" if a profile resolved and "Legacy /
                // unassigned" if not.
                var profileAnalysis = EquipmentProfileCatalog.Default.Analyze(device);
                memberships.TryGetValue(device.StableId, out var aggregateMemberships);
                EquipmentDeviceInventory.Add(new EquipmentDeviceInventoryItem
                {
                    Id = device.StableId,
                    DisplayName = device.DisplayName,
                    DeviceKind = device.DeviceKind,
                    EquipmentProfile = profileAnalysis.Reference?.ToString() ?? "—",
                    ProfileStatus = profileAnalysis.Succeeded
                        ? profileAnalysis.Profile is null ? "Legacy / unassigned" : "Compatible"
                        : profileAnalysis.Diagnostics.First(item =>
                            item.Severity == EquipmentProfileDiagnosticSeverity.Error).Code,
                    Capabilities = staged.Count == 0
                        ? "Unclassified"
                        : string.Join(" · ", staged.Select(item => SystemPointDisplayFormatter.Humanize(item.ToString()))),
                    AggregateMembership = aggregateMemberships is { Count: > 0 }
                        ? string.Join(" · ", aggregateMemberships)
                        : "—",
                    NativeConnection = $"{device.ConnectionId} · Unit {device.UnitId?.ToString(CultureInfo.InvariantCulture) ?? "—"}",
                    HostedEndpoints = hostedEndpoints.GetValueOrDefault(device.StableId, "—")
                });
            }

            // Returning here means the registry fallback runs only when no package is pending.
            return;
        }

        // Takes its own registry snapshot, separate from the one used in Refresh.
        var snapshot = _registry.CreateSnapshot();
        foreach (var device in snapshot.Devices
            .OrderBy(item => item.Id.Value, StringComparer.Ordinal))
        {
            // Registry devices carry no explicit capabilities here, so they are always inferred
            // from the kind.
            var staged = EquipmentDeviceClassificationService.InferCapabilities(device.DeviceKind);
            // Each device's profile is analyzed against every point definition in the snapshot.
            var profileAnalysis = EquipmentProfileCatalog.Default.Analyze(
                device,
                snapshot.Points.Select(point => point.Definition));
            // Aggregate membership and hosted endpoints come only from a project package, so
            // placeholders are shown instead.
            EquipmentDeviceInventory.Add(new EquipmentDeviceInventoryItem
            {
                Id = device.Id.Value,
                DisplayName = device.DisplayName,
                DeviceKind = device.DeviceKind,
                EquipmentProfile = profileAnalysis.Reference?.ToString() ?? "—",
                ProfileStatus = profileAnalysis.Succeeded
                    ? profileAnalysis.Profile is null ? "Legacy / unassigned" : "Compatible"
                    : profileAnalysis.Diagnostics.First(item =>
                        item.Severity == EquipmentProfileDiagnosticSeverity.Error).Code,
                Capabilities = staged.Count == 0
                    ? "Unclassified"
                    : string.Join(" · ", staged.Select(item => SystemPointDisplayFormatter.Humanize(item.ToString()))),
                AggregateMembership = "Pending project required",
                NativeConnection = $"{device.ConnectionId.Value} · Unit {device.UnitId?.ToString(CultureInfo.InvariantCulture) ?? "—"}",
                HostedEndpoints = "Pending project required"
            });
        }
    }
}
