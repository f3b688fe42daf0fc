/*
 * Builds the migration previews and draft-editing helpers behind the system integration screen. It
 * rebuilds the compatibility-alias and legacy-route tables from the current drafts and services.
 * As the user edits, it fills in binding directions, equipment points, units, register counts and
 * system objects. Protocol draft items are wired through TrackProtocolDraftItem, whose handler
 * runs those fixers, marks the draft dirty, recomputes endpoint map compatibility and then
 * refreshes the browser or the selection. While _loadingEquipmentBindingDraft or
 * _loadingProtocolDraft is set, that work is skipped so loaded values are not rewritten.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using Microsoft.Win32;
using PidLab.Core;
using SerialPorts;
using FluentModbus;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds the alias preview from scratch on each call. The list and counts are reset first,
    /// so a host without a signal registry shows an empty preview with zero counts rather than
    /// stale rows.
    /// </summary>
    private void RefreshCompatibilityAliasMigrationPreview()
    {
        CompatibilityAliasMigrations.Clear();
        CompatibilityAliasReadyCount = 0;
        CompatibilityAliasCoveredCount = 0;

        if (_systemSignalRegistry is null)
        {
            // Raised on both exit paths, since clearing the list and counts can change whether
            // bindings can be added.
            OnPropertyChanged(nameof(CanAddCompatibilityAliasBindings));
            return;
        }

        // A draft whose constructor throws ArgumentException is left out of this list alone, so
        // one bad row does not blank the whole preview.
        var bindings = new List<EquipmentBindingDefinition>();
        foreach (var item in EquipmentBindingDrafts)
        {
            try
            {
                // Id and Description are trimmed, and a blank description becomes null.
                bindings.Add(new EquipmentBindingDefinition(
                    item.Id.Trim(),
                    new SystemSignalId(item.SignalId),
                    new SystemPointId(item.EquipmentPointId),
                    item.Direction,
                    new EquipmentSignalTransform(item.Scale, item.Offset),
                    item.Priority,
                    item.Enabled,
                    string.IsNullOrWhiteSpace(item.Description) ? null : item.Description.Trim()));
            }
            catch (ArgumentException)
            {
                // Invalid in-progress drafts are intentionally ignored by the
                // proposal diagnostics. Validate / Stage remains the authority.
            }
        }

        // Analysis pairs the registry's current compatibility aliases with the parsed draft
        // bindings, and each result becomes one row.
        var registrySnapshot = _systemSignalRegistry.CreateSnapshot();
        var analysis = new CompatibilityAliasMigrationService(_systemSignalRegistry, _registry)
            .Analyze(registrySnapshot.CompatibilityAliases, bindings);
        foreach (var item in analysis)
        {
            CompatibilityAliasMigrations.Add(new CompatibilityAliasMigrationItem { Analysis = item });
        }

        // Ready and Covered are both counted from the same analysis; items in any other state add
        // to neither count.
        CompatibilityAliasReadyCount = analysis.Count(item =>
            item.State == CompatibilityAliasMigrationState.Ready);
        CompatibilityAliasCoveredCount = analysis.Count(item =>
            item.State == CompatibilityAliasMigrationState.Covered);
        OnPropertyChanged(nameof(CanAddCompatibilityAliasBindings));
    }

    /// <summary>
    /// Every counter and the Complete flag are reset before the query, so an empty package service
    /// or a failed capture leaves them at zero and false.
    /// </summary>
    private void RefreshLegacyRouteMigrationPreview()
    {
        LegacyRouteMigrations.Clear();
        LegacyRouteCurrentCount = 0;
        LegacyRouteConvertedCount = 0;
        LegacyRouteRetainedCount = 0;
        LegacyRouteUnresolvedCount = 0;
        LegacyRouteMigrationComplete = false;

        if (_projectPackages is null)
        {
            OnPropertyChanged(nameof(CanStageLegacyRouteMigration));
            return;
        }

        try
        {
            var analysis = _projectPackages.CaptureLegacyRouteMigrationAnalysis();
            foreach (var entry in analysis.Entries)
            {
                LegacyRouteMigrations.Add(new LegacyRouteMigrationItem { Analysis = entry });
            }

            LegacyRouteCurrentCount = analysis.CurrentRouteCount;
            LegacyRouteConvertedCount = analysis.ConvertedCount;
            LegacyRouteRetainedCount = analysis.RetainedCount;
            // Unresolved sums three states, for example 2 ready plus 1 review-required plus 0
            // stale-review gives 3.
            LegacyRouteUnresolvedCount = analysis.ReadyCount +
                                         analysis.ReviewRequiredCount +
                                         analysis.StaleReviewCount;
            LegacyRouteMigrationComplete = analysis.IsComplete;
        }
        catch (Exception error)
        {
            // A failed capture is reported through the equipment binding draft status instead of
            // throwing, and the counts keep their reset values.
            EquipmentBindingDraftStatus = $"Legacy-route inventory is unavailable: {error.Message}";
            EquipmentBindingDraftStatusBrush = "#C62828";
        }

        // Raised after both success and failure so the stage command re-reads the new counts.
        OnPropertyChanged(nameof(CanStageLegacyRouteMigration));
    }

    /// <summary>
    /// Reacts to a binding's signal changing. An unparseable or unknown signal id returns and
    /// leaves the item untouched.
    /// </summary>
    private void SynchronizeEquipmentBindingSelection(EquipmentBindingDraftItem item, bool updateDirection)
    {
        if (_loadingEquipmentBindingDraft || _systemSignalRegistry is null)
        {
            return;
        }

        SystemSignalId signalId;
        try
        {
            signalId = new SystemSignalId(item.SignalId);
        }
        catch (ArgumentException)
        {
            return;
        }

        if (!_systemSignalRegistry.TryGetDefinition(signalId, out var signal))
        {
            return;
        }

        // Direction is rewritten only when asked; the point search below uses whatever direction
        // the item now has.
        if (updateDirection)
        {
            item.Direction = SuggestedEquipmentBindingDirection(signal);
        }

        // The current point is passed as preferred so a still-compatible choice is kept. With no
        // compatible point the existing id stays as it was.
        var compatiblePoint = FindCompatibleEquipmentPoint(signal, item.Direction, item.EquipmentPointId);
        if (compatiblePoint is not null)
        {
            item.EquipmentPointId = compatiblePoint.Id.Value;
        }
    }

    /// <summary>
    /// Candidates come from the package's management points when a package service exists, else
    /// from the registry snapshot. The preferred point wins if compatible; otherwise the first
    /// compatible one is taken, and null is returned when none fits.
    /// </summary>
    private SystemPointDefinition? FindCompatibleEquipmentPoint(
        SystemSignalDefinition signal,
        EquipmentBindingDirection direction,
        string? preferredPointId)
    {
        var pointsForManagement = _projectPackages?.CaptureEquipmentManagementPointDefinitions().ToArray();
        // pointsForManagement is null only when _projectPackages is null, which selects the
        // registry fallback.
        var points = pointsForManagement ?? _registry.CreateSnapshot().Points.Select(item => item.Definition).ToArray();
        if (!string.IsNullOrWhiteSpace(preferredPointId))
        {
            var preferred = points.FirstOrDefault(item =>
                string.Equals(item.Id.Value, preferredPointId, StringComparison.Ordinal));
            if (preferred is not null && IsCompatibleEquipmentBinding(signal, preferred, direction))
            {
                return preferred;
            }
        }

        // Ordering is ordinal by device id, then point id. If compatible points sit on devices "B"
        // and "A", the one on "A" is chosen.
        return points
            .Where(item => IsCompatibleEquipmentBinding(signal, item, direction))
            .OrderBy(item => item.DeviceId.Value, StringComparer.Ordinal)
            .ThenBy(item => item.Id.Value, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Commands, calculated results and published signals are produced by the system, so they
    /// default to FromSystem; every other signal defaults to ToSystem.
    /// </summary>
    private static EquipmentBindingDirection SuggestedEquipmentBindingDirection(SystemSignalDefinition signal)
        => signal.Kind == SystemSignalKind.Command ||
           signal.Kind == SystemSignalKind.CalculatedResult ||
           signal.Access == SystemSignalAccess.Publish
            ? EquipmentBindingDirection.FromSystem
            : EquipmentBindingDirection.ToSystem;

    /// <summary>
    /// Dimensions must match ordinally, and a point without an engineering unit compares as null.
    /// Data types must be equal unless both are numeric, so a SignedInteger signal may bind to a
    /// FloatingPoint point.
    /// </summary>
    private static bool IsCompatibleEquipmentBinding(
        SystemSignalDefinition signal,
        SystemPointDefinition point,
        EquipmentBindingDirection direction)
    {
        if (!string.Equals(
            signal.EngineeringUnit.Dimension,
            point.EngineeringUnit?.Dimension,
            StringComparison.Ordinal))
        {
            return false;
        }

        if (signal.DataType != point.DataType)
        {
            if (!IsNumericEquipmentBindingType(signal.DataType) ||
                !IsNumericEquipmentBindingType(point.DataType))
            {
                return false;
            }
        }

        // ToSystem needs a signal that can take input, so it must not be a calculated result or
        // published, and the point must not be a configuration point.
        if (direction == EquipmentBindingDirection.ToSystem)
        {
            return signal.Kind != SystemSignalKind.CalculatedResult &&
                   signal.Access != SystemSignalAccess.Publish &&
                   point.Access != SystemPointAccess.Configuration;
        }

        // FromSystem needs a point that can be written: Command, ReadWrite or IntegrationOutput.
        return point.Access is SystemPointAccess.Command or
            SystemPointAccess.ReadWrite or
            SystemPointAccess.IntegrationOutput;
    }

    private static bool IsNumericEquipmentBindingType(SystemPointDataType type)
        => type is SystemPointDataType.SignedInteger or
            SystemPointDataType.UnsignedInteger or
            SystemPointDataType.FloatingPoint;

    /// <summary>
    /// Ignored during a draft load. Otherwise it flags the draft, sets the status text and
    /// re-raises the stage command's availability.
    /// </summary>
    private void MarkEquipmentBindingDraftDirty()
    {
        if (_loadingEquipmentBindingDraft)
        {
            return;
        }

        EquipmentBindingDraftIsDirty = true;
        EquipmentBindingDraftStatus = "Equipment binding draft changed. Validate / Stage to compile it without changing runtime.";
        EquipmentBindingDraftStatusBrush = "#1565C0";
        OnPropertyChanged(nameof(CanStageLegacyRouteMigration));
    }

    /// <summary>
    /// Builds a schema "1.0" configuration from the three draft collections in their current order,
    /// converting each item with ToDefinition into new lists.
    /// </summary>
    internal ProjectProtocolConfiguration BuildProtocolDraftConfiguration() => new()
    {
        SchemaVersion = "1.0",
        Channels = ProtocolChannelDrafts.Select(item => item.ToDefinition()).ToList(),
        MapProfiles = ProtocolMapProfileDrafts.Select(item => item.ToDefinition()).ToList(),
        Endpoints = ProtocolEndpointDrafts.Select(item => item.ToDefinition()).ToList()
    };

    private void TrackProtocolDraftItem(ObservableObject item)
    {
        item.PropertyChanged += (_, args) =>
        {
            if (_loadingProtocolDraft)
            {
                return;
            }

            // These four properties are outputs written back by the compatibility refresh.
            // Reacting to them would re-enter the refresh and mark the draft dirty for a derived
            // change.
            if (item is ProtocolEndpointDraftItem &&
                args.PropertyName is nameof(ProtocolEndpointDraftItem.MapCompatibilityState) or
                    nameof(ProtocolEndpointDraftItem.MapCompatibility) or
                    nameof(ProtocolEndpointDraftItem.MapCompatibilityDetail) or
                    nameof(ProtocolEndpointDraftItem.MapCompatibilityBrush))
            {
                return;
            }

            // Changes that alter which signal or point an entry refers to re-derive its unit
            // before the draft is marked dirty.
            if (item is ProtocolMapEntryDraftItem changedEntry &&
                args.PropertyName is nameof(ProtocolMapEntryDraftItem.SignalId) or
                    nameof(ProtocolMapEntryDraftItem.SignalRole) or
                    nameof(ProtocolMapEntryDraftItem.EquipmentPointRole))
            {
                SynchronizeProtocolEntryUnit(changedEntry);
            }

            // A map change first grows the register counts, then picks a system object; those
            // setters raise this handler again for their own properties.
            if (item is ProtocolEndpointDraftItem endpointDraft &&
                args.PropertyName == nameof(ProtocolEndpointDraftItem.MapProfileId))
            {
                EnsureEndpointRegisterImageCoversSelectedMap(endpointDraft);
                EnsureEndpointSystemObjectForSelectedMap(endpointDraft);
            }

            MarkProtocolDraftDirty();
            RefreshProtocolEndpointCompatibility();
            // && binds tighter than ||, so this reads as endpoint-channel or channel-id changes.
            // Those rebuild the browser; any other change only refreshes the selection.
            if (item is ProtocolEndpointDraftItem &&
                    args.PropertyName == nameof(ProtocolEndpointDraftItem.ChannelId) ||
                item is ProtocolChannelDraftItem &&
                    args.PropertyName == nameof(ProtocolChannelDraftItem.Id))
            {
                RefreshProtocolBrowser(null, true);
            }
            else
            {
                RefreshProtocolSelection();
            }
        };
    }

    /// <summary>
    /// Only raises the endpoint's table sizes to fit the selected map, never lowers them. An
    /// unknown map id does nothing.
    /// </summary>
    private void EnsureEndpointRegisterImageCoversSelectedMap(ProtocolEndpointDraftItem endpoint)
    {
        var map = ProtocolMapProfileDrafts.FirstOrDefault(item =>
            string.Equals(item.Id, endpoint.MapProfileId, StringComparison.Ordinal));
        if (map is null)
        {
            return;
        }

        // Disabled entries are ignored. With holding entries at offset 10 with a 2-word type and
        // offset 4 with a 1-word type, RequiredCount gives max(12, 5) = 12. DefaultIfEmpty(0)
        // makes a table with no entries return 0 instead of throwing.
        var enabled = map.Entries.Where(item => item.Enabled).ToArray();
        // Each table needs room for the last word of its highest enabled entry.
        int RequiredCount(RawModbusTable table) => enabled
            .Where(item => item.Table == table)
            .Select(item => item.RegisterOffset + RawModbusCodec.WordCount(item.ValueType))
            .DefaultIfEmpty(0)
            .Max();
        var minimumHolding = RequiredCount(RawModbusTable.HoldingRegister);
        var minimumInput = RequiredCount(RawModbusTable.InputRegister);
        var minimumCoil = RequiredCount(RawModbusTable.Coil);

        // These two map ids carry fixed floor values that are merged with Math.Max on top of the
        // entry-derived counts.
        if (string.Equals(map.Id, "ebm-papst-fan-850rpm-v1", StringComparison.Ordinal))
        {
            minimumHolding = Math.Max(minimumHolding, 53670);
            minimumInput = Math.Max(minimumInput, 53289);
        }

        if (string.Equals(map.Id, "external-suction-iso-valves-coils-v1", StringComparison.Ordinal))
        {
            minimumCoil = Math.Max(minimumCoil, 22);
        }

        // Counts are only increased, so a larger value entered by the user survives.
        if (endpoint.HoldingRegisterCount < minimumHolding)
        {
            endpoint.HoldingRegisterCount = minimumHolding;
        }

        if (endpoint.InputRegisterCount < minimumInput)
        {
            endpoint.InputRegisterCount = minimumInput;
        }

        if (endpoint.CoilCount < minimumCoil)
        {
            endpoint.CoilCount = minimumCoil;
        }
    }

    /// <summary>
    /// A non-blank equipment point role takes precedence and never falls through to signal lookup,
    /// even when it yields no unit.
    /// </summary>
    private void SynchronizeProtocolEntryUnit(ProtocolMapEntryDraftItem entry)
    {
        if (_loadingProtocolDraft)
        {
            return;
        }

        IReadOnlyList<ProjectSystemSignalDefinition> candidateSignals;
        ProjectSystemSignalDefinition? selected;
        if (!string.IsNullOrWhiteSpace(entry.EquipmentPointRole))
        {
            var pointMatches = _registry.CreateSnapshot().Points
                .Select(item => item.Definition)
                .Where(item => string.Equals(item.LocalPointId, entry.EquipmentPointRole, StringComparison.Ordinal) &&
                               item.EngineeringUnit is not null)
                .ToArray();
            // A unit is chosen only if every registry point with that local id and a unit agrees
            // on unit id and dimension. Two "speed" points both in the same unit give that unit;
            // any disagreement or no match leaves the entry unchanged.
            var selectedUnit = pointMatches.Length > 0 &&
                pointMatches.All(item =>
                    string.Equals(item.EngineeringUnit!.Id, pointMatches[0].EngineeringUnit!.Id, StringComparison.Ordinal) &&
                    string.Equals(item.EngineeringUnit.Dimension, pointMatches[0].EngineeringUnit.Dimension, StringComparison.Ordinal))
                    ? pointMatches[0].EngineeringUnit
                    : null;
            if (selectedUnit is null)
            {
                return;
            }

            entry.UnitId = selectedUnit.Id;
            entry.UnitSymbol = selectedUnit.Symbol;
            entry.Dimension = selectedUnit.Dimension;
            return;
        }

        candidateSignals = _protocolSystemSignals;

        // An explicit signal id wins over the role. A role match must agree on unit id and
        // dimension across all candidates, or nothing is applied.
        if (!string.IsNullOrWhiteSpace(entry.SignalId))
        {
            selected = candidateSignals.FirstOrDefault(item =>
                string.Equals(item.Id, entry.SignalId, StringComparison.Ordinal));
        }
        else
        {
            var roleMatches = candidateSignals
                .Where(item => string.Equals(item.LogicalRole, entry.SignalRole, StringComparison.Ordinal))
                .ToArray();
            selected = roleMatches.Length > 0 && roleMatches.All(item =>
                    string.Equals(item.UnitId, roleMatches[0].UnitId, StringComparison.Ordinal) &&
                    string.Equals(item.Dimension, roleMatches[0].Dimension, StringComparison.Ordinal))
                ? roleMatches[0]
                : null;
        }

        // With no single match, the entry's unit fields keep their previous values.
        if (selected is null)
        {
            return;
        }

        entry.UnitId = selected.UnitId;
        entry.UnitSymbol = selected.UnitSymbol;
        entry.Dimension = selected.Dimension;
    }

    /// <summary>
    /// Tracks the profile and its current entries. Entries added later are tracked through
    /// CollectionChanged, which casts every new item to ProtocolMapEntryDraftItem.
    /// </summary>
    private void TrackProtocolMapProfile(ProtocolMapProfileDraftItem profile)
    {
        TrackProtocolDraftItem(profile);
        foreach (var entry in profile.Entries)
        {
            TrackProtocolDraftItem(entry);
        }

        // Any add, remove or reset marks the draft dirty and refreshes compatibility.
        // MarkProtocolDraftDirty and the compatibility refresh each return early during a load.
        profile.Entries.CollectionChanged += (_, args) =>
        {
            if (args.NewItems is not null)
            {
                foreach (ProtocolMapEntryDraftItem entry in args.NewItems)
                {
                    TrackProtocolDraftItem(entry);
                }
            }

            MarkProtocolDraftDirty();
            RefreshProtocolEndpointCompatibility();
            RefreshProtocolSelection();
        };
    }

    private void RefreshProtocolEndpointCompatibility()
    {
        if (_loadingProtocolDraft)
        {
            return;
        }

        // Without a signal registry, every endpoint gets the same Unavailable analysis.
        if (_systemSignalRegistry is null)
        {
            var unavailable = new ProtocolEndpointMapCompatibilityAnalysis(
                ProtocolEndpointMapCompatibilityState.Unavailable,
                "System Signal catalog is unavailable in this host.");
            foreach (var endpoint in ProtocolEndpointDrafts)
            {
                endpoint.UpdateMapCompatibility(unavailable);
            }

            return;
        }

        var service = new ProtocolMapProfileCompatibilityService(_systemSignalRegistry, _registry);
        // Profiles are keyed by ordinal id, with null treated as empty. For duplicate ids the
        // first profile wins, so endpoints are analyzed against the earlier one.
        var mapProfiles = ProtocolMapProfileDrafts
            .GroupBy(item => item.Id ?? string.Empty, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().ToDefinition(), StringComparer.Ordinal);
        foreach (var endpoint in ProtocolEndpointDrafts)
        {
            // A missing map leaves mapDefinition null, and that null is passed on for the analysis
            // to judge.
            mapProfiles.TryGetValue(endpoint.MapProfileId ?? string.Empty, out var mapDefinition);
            // The device is looked up by stable id in the pending package and is null when there
            // is no package service or pending package.
            var device = _projectPackages?.PendingPackage?.Devices.FirstOrDefault(item =>
                string.Equals(item.StableId, endpoint.EquipmentDeviceId, StringComparison.Ordinal));
            // When a package service exists it performs the analysis; the local service is used
            // only when _projectPackages is null.
            var analysis = _projectPackages is null
                ? service.Analyze(endpoint.ToDefinition(), mapDefinition, device)
                : _projectPackages.AnalyzeProtocolEndpointDraft(endpoint.ToDefinition(), mapDefinition, device);
            endpoint.UpdateMapCompatibility(analysis);
        }
    }

    private void MarkProtocolDraftDirty()
    {
        if (_loadingProtocolDraft)
        {
            return;
        }

        // Protocol IDs, endpoint pairing, maps and client addresses are exchanged
        // by external contracts. A draft identity edit invalidates review first,
        // independently of whether the later edited contract fields match it.
        InvalidateCommunicationReview();
        ProtocolDraftIsDirty = true;
        ProtocolDraftStatus = "Protocol draft changed. Validate / Stage to compile it without changing runtime.";
        ProtocolDraftStatusBrush = "#1565C0";
        // Raised here as in the equipment path, since staging availability follows the draft
        // state.
        OnPropertyChanged(nameof(CanStageLegacyRouteMigration));
    }

    /// <summary>
    /// Returns the first object of the map's target kind, by ordinal id, that no endpoint already
    /// uses; for example with A1 assigned and A2 free it returns A2. It returns empty when the map
    /// has no target kind or all such objects are taken. The endpoint being edited counts its own
    /// current id as assigned.
    /// </summary>
    private string SuggestedProtocolSystemObjectId(ProtocolMapProfileDraftItem profile)
    {
        if (profile.TargetSystemObjectKind is not { } targetKind)
        {
            return string.Empty;
        }

        var assigned = ProtocolEndpointDrafts
            .Select(item => item.SystemObjectId)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.Ordinal);
        return _protocolSystemObjects
            .Where(item => item.Kind == targetKind && !assigned.Contains(item.Id))
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .Select(item => item.Id)
            .FirstOrDefault() ?? string.Empty;
    }

    private void EnsureEndpointSystemObjectForSelectedMap(ProtocolEndpointDraftItem endpoint)
    {
        var map = ProtocolMapProfileDrafts.FirstOrDefault(item =>
            string.Equals(item.Id, endpoint.MapProfileId, StringComparison.Ordinal));
        if (map is null)
        {
            return;
        }

        // A map without a target kind clears the endpoint's object only when no entry uses a
        // signal role; otherwise the current object is kept.
        if (map.TargetSystemObjectKind is null)
        {
            if (map.Entries.All(item => string.IsNullOrWhiteSpace(item.SignalRole)))
            {
                endpoint.SystemObjectId = string.Empty;
            }

            return;
        }

        var current = _protocolSystemObjects.FirstOrDefault(item =>
            string.Equals(item.Id, endpoint.SystemObjectId, StringComparison.Ordinal));
        // A current object of the right kind is kept. An unknown id or a wrong kind is replaced by
        // the suggestion, which may be empty.
        if (current?.Kind == map.TargetSystemObjectKind)
        {
            return;
        }

        endpoint.SystemObjectId = SuggestedProtocolSystemObjectId(map);
    }
}
