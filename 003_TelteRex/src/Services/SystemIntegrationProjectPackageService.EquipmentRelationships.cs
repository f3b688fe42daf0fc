/*
 * Checks the equipment draft's device-to-aggregate assignments against the candidate package's
 * plant topology. It then writes the resulting device ids onto compressors, fan banks,
 * water-system pumps, enabled cooling towers, tower bypass valves, pressure-relief valves and
 * valve groups. Next it copies the Evaporator water system's confirmation to the topology level
 * and applies hosted endpoint owner assignments to protocol endpoints. Problems are returned as
 * error diagnostics rather than thrown, and the candidate is changed in place even when errors are
 * reported.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    private IReadOnlyList<ProjectPackageDiagnostic> ApplyEquipmentManagementRelationships(
        SystemIntegrationProjectPackage candidate,
        ProjectEquipmentManagementDraft draft)
    {
        var diagnostics = new List<ProjectPackageDiagnostic>();
        // Grouping before ToDictionary keeps the first device for each StableId, so repeated ids
        // do not break the lookup.
        var devices = candidate.Devices
            .GroupBy(item => item.StableId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // A null assignment list counts as empty, and entries with a blank DeviceId are dropped
        // before any check.
        var aggregates = (draft.AggregateAssignments ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.DeviceId))
            .ToArray();
        // Duplicates are only reported here; processing continues with the first entry per device.
        foreach (var duplicate in aggregates.GroupBy(item => item.DeviceId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            Error("DuplicateEquipmentAggregateAssignment",
                $"Device '{duplicate.Key}' has more than one aggregate assignment in the equipment draft.");
        }
        // The first assignment wins per device, with AggregateId trimmed and null turned into an
        // empty string. A device that has no aggregate therefore maps to "" and matches no
        // aggregate key below.
        var assignmentByDeviceId = aggregates.GroupBy(item => item.DeviceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().AggregateId?.Trim() ?? string.Empty, StringComparer.Ordinal);
        // Compressor number 2 becomes the key "compressor-2"; the other aggregate maps build their
        // keys the same way from their own prefixes.
        var compressorAggregates = candidate.PlantTopology.Compressors
            .ToDictionary(item => $"compressor-{item.Number}", StringComparer.Ordinal);
        var fanAggregates = (candidate.PlantTopology.FanBanks ?? [])
            .ToDictionary(item => $"fan-bank-{item.Number}", StringComparer.Ordinal);
        var pumpAggregates = (candidate.PlantTopology.WaterSystems ?? [])
            .ToDictionary(
                item => $"water-system-{PlantWaterSystemIds.ObjectToken(item.Id)}-pump",
                item => item,
                StringComparer.Ordinal);
        // Only enabled towers become aggregates, so an assignment to a disabled tower is reported
        // as unknown.
        var towerAggregates = (candidate.PlantTopology.CoolingTowers ?? [])
            .Where(item => item.Enabled)
            .ToDictionary(item => $"cooling-tower-{item.Number}", item => item, StringComparer.Ordinal);
        // A bypass aggregate needs both the tower and its bypass valve enabled; a null BypassValve
        // counts as disabled.
        var bypassAggregates = (candidate.PlantTopology.CoolingTowers ?? [])
            .Where(item => item.Enabled && (item.BypassValve?.Enabled ?? false))
            .ToDictionary(item => $"cooling-tower-{item.Number}-bypass", item => item.BypassValve!, StringComparer.Ordinal);
        // A circuit whose PressureRatioRelief is null is skipped by this filter, like one whose
        // Type is "NotUsed".
        var reliefAggregates = candidate.PlantTopology.Circuits
            .Where(item => item.PressureRatioRelief is not null && item.PressureRatioRelief.Type != "NotUsed")
            .ToDictionary(item => $"circuit-{item.Number}-pressure-relief", item => item.PressureRatioRelief!, StringComparer.Ordinal);
        var valveAggregates = ActiveValveGroups(candidate.PlantTopology)
            .ToDictionary(item => item.Id, item => item, StringComparer.Ordinal);
        // The union of every aggregate key is the set of ids an assignment may name.
        var knownAggregateIds = compressorAggregates.Keys
            .Concat(fanAggregates.Keys)
            .Concat(pumpAggregates.Keys)
            .Concat(towerAggregates.Keys)
            .Concat(bypassAggregates.Keys)
            .Concat(reliefAggregates.Keys)
            .Concat(valveAggregates.Keys)
            .ToHashSet(StringComparer.Ordinal);
        // This loops over every assignment, duplicates included, so each entry is validated
        // separately.
        foreach (var assignment in aggregates)
        {
            if (!devices.TryGetValue(assignment.DeviceId, out var device))
            {
                Error("UnknownEquipmentAggregateDevice",
                    $"Aggregate assignment refers to unknown device '{assignment.DeviceId}'.");
                continue;
            }
            // A blank aggregate id means the device is left unassigned and is not an error.
            var aggregateId = assignment.AggregateId?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(aggregateId))
            {
                continue;
            }
            if (!knownAggregateIds.Contains(aggregateId))
            {
                Error("UnknownEquipmentAggregate",
                    $"Device '{assignment.DeviceId}' refers to unknown aggregate '{aggregateId}'.");
                continue;
            }
            // Prefixes are tested first, then map membership. For example,
            // "cooling-tower-3-bypass" is not a tower key and lands on Valve. An id reaching the
            // last branch is known but in no other set, so it must be a pump aggregate.
            var requiredKind = aggregateId.StartsWith("compressor-", StringComparison.Ordinal) ? "Compressor"
                : aggregateId.StartsWith("fan-bank-", StringComparison.Ordinal) ? "Fan"
                : towerAggregates.ContainsKey(aggregateId) ? "CoolingTower"
                : valveAggregates.ContainsKey(aggregateId)
                    || bypassAggregates.ContainsKey(aggregateId)
                    || reliefAggregates.ContainsKey(aggregateId) ? "Valve"
                : "Pump";
            // Valve aggregates accept either a Valve or an EXV device, and every kind comparison
            // ignores case.
            var physicalKindMatches = requiredKind == "Valve"
                ? string.Equals(device.DeviceKind, "Valve", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(device.DeviceKind, "EXV", StringComparison.OrdinalIgnoreCase)
                : string.Equals(device.DeviceKind, requiredKind, StringComparison.OrdinalIgnoreCase);
            // The write-back below reads assignmentByDeviceId, so a mismatch reported here does
            // not stop that device being written.
            if (!physicalKindMatches)
            {
                Error("EquipmentAggregateKindMismatch",
                    $"Aggregate '{aggregateId}' requires DeviceKind {requiredKind}; device '{device.StableId}' is '{device.DeviceKind}'.");
            }
        }
        // Each compressor needs exactly one device. With zero or several, an error is added and
        // StableDeviceId keeps its previous value.
        foreach (var aggregate in compressorAggregates)
        {
            var selected = assignmentByDeviceId.Where(item => string.Equals(item.Value, aggregate.Key, StringComparison.Ordinal))
                .Select(item => item.Key).ToArray();
            if (selected.Length != 1)
            {
                Error("CompressorAggregateMembershipRequired",
                    $"Aggregate '{aggregate.Key}' requires exactly one Compressor device; selected={selected.Length}.");
            }
            else
            {
                aggregate.Value.StableDeviceId = selected[0];
            }
        }
        // When several devices pick the same compressor, this lists their ids alongside the count
        // error above.
        foreach (var duplicate in assignmentByDeviceId.Where(item => item.Value.StartsWith("compressor-", StringComparison.Ordinal))
            .GroupBy(item => item.Value, StringComparer.Ordinal).Where(group => group.Count() > 1))
        {
            Error("DuplicateCompressorAggregateMembership",
                $"Aggregate '{duplicate.Key}' has multiple Compressor devices: {string.Join(", ", duplicate.Select(item => item.Key))}.");
        }
        // The list is rebuilt in ordinal order, so a fan bank with no assigned devices ends up
        // with an empty list.
        foreach (var fan in candidate.PlantTopology.FanBanks ?? [])
        {
            var aggregateId = $"fan-bank-{fan.Number}";
            fan.EquipmentDeviceIds = assignmentByDeviceId
                .Where(item => string.Equals(item.Value, aggregateId, StringComparison.Ordinal))
                .Select(item => item.Key)
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToList();
        }
        foreach (var pumpAggregate in pumpAggregates)
        {
            var pump = pumpAggregate.Value;
            // A missing Confirmation is created first so the pump ids have an object to go into.
            pump.Confirmation ??= new();
            pumpAggregate.Value.Confirmation.PumpEquipmentDeviceIds = assignmentByDeviceId
                .Where(item => string.Equals(item.Value, pumpAggregate.Key, StringComparison.Ordinal))
                .Select(item => item.Key)
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToList();
        }
        foreach (var towerAggregate in towerAggregates)
        {
            towerAggregate.Value.EquipmentDeviceIds = assignmentByDeviceId
                .Where(item => string.Equals(item.Value, towerAggregate.Key, StringComparison.Ordinal))
                .Select(item => item.Key)
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToList();
        }
        // A bypass takes at most one device. None clears it to an empty string, and more than one
        // leaves it unchanged.
        foreach (var bypassAggregate in bypassAggregates)
        {
            var selected = assignmentByDeviceId.Where(item => string.Equals(item.Value, bypassAggregate.Key, StringComparison.Ordinal))
                .Select(item => item.Key).OrderBy(item => item, StringComparer.Ordinal).ToArray();
            if (selected.Length > 1)
            {
                Error("TooManyTowerBypassEquipmentMembers",
                    $"Tower bypass aggregate '{bypassAggregate.Key}' supports one physical Valve or EXV device; selected={selected.Length}.");
            }
            else
            {
                bypassAggregate.Value.EquipmentDeviceId = selected.FirstOrDefault() ?? string.Empty;
            }
        }
        foreach (var reliefAggregate in reliefAggregates)
        {
            var selected = assignmentByDeviceId.Where(item => string.Equals(item.Value, reliefAggregate.Key, StringComparison.Ordinal))
                .Select(item => item.Key).OrderBy(item => item, StringComparer.Ordinal).ToArray();
            if (selected.Length > 1)
            {
                Error("TooManyPressureReliefEquipmentMembers",
                    $"Pressure-relief aggregate '{reliefAggregate.Key}' supports one physical Valve or EXV device; selected={selected.Length}.");
            }
            else
            {
                reliefAggregate.Value.EquipmentDeviceId = selected.FirstOrDefault() ?? string.Empty;
            }
        }
        // Sorted device ids fill the enabled valves in order, and leftover valves are cleared. For
        // example, with 3 enabled valves and selected ["d1","d2"], the valves get d1, d2 and "".
        // If there are more devices than enabled valves, the group is left untouched.
        foreach (var valveAggregate in valveAggregates)
        {
            var selected = assignmentByDeviceId
                .Where(item => string.Equals(item.Value, valveAggregate.Key, StringComparison.Ordinal))
                .Select(item => item.Key)
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToArray();
            var activeValves = valveAggregate.Value.Valves.Where(item => item.Enabled).ToArray();
            if (selected.Length > activeValves.Length)
            {
                Error("TooManyValveEquipmentMembers",
                    $"Valve group '{valveAggregate.Key}' has {selected.Length} equipment members for {activeValves.Length} enabled physical valve entries.");
                continue;
            }
            for (var index = 0; index < activeValves.Length; index++)
            {
                activeValves[index].EquipmentDeviceId = index < selected.Length
                    ? selected[index]
                    : string.Empty;
            }
        }

        // This runs after the pump write-back, so the copied confirmation already holds the pump
        // ids assigned to the Evaporator system above.
        var evaporator = candidate.PlantTopology.WaterSystems?.FirstOrDefault(item =>
            string.Equals(item.Id, "Evaporator", StringComparison.Ordinal));
        if (evaporator is not null)
        {
            candidate.PlantTopology.WaterConfirmation =
                CloneValue(evaporator.Confirmation);
        }
        // A null list counts as empty, and entries without an EndpointId are ignored.
        var hostedEndpointAssignments = (draft.HostedEndpointAssignments ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.EndpointId)).ToArray();
        // Duplicates are reported, but all of them are still applied below, so the last one for an
        // endpoint decides its owner.
        foreach (var duplicate in hostedEndpointAssignments
            .GroupBy(item => item.EndpointId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            Error("DuplicateHostedEndpointAssignment",
                "Protocol endpoint '" + duplicate.Key + "' has more than one equipment owner assignment.");
        }
        // Repeated endpoint ids keep their first endpoint.
        var endpoints = candidate.Protocol.Endpoints
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        foreach (var assignment in hostedEndpointAssignments)
        {
            // An assignment naming an endpoint absent from the candidate's protocol is reported
            // and skipped.
            if (!endpoints.TryGetValue(assignment.EndpointId, out var endpoint))
            {
                Error("StaleHostedEndpointAssignment",
                    "Equipment draft refers to protocol endpoint '"
                    + assignment.EndpointId + "', which is no longer in the pending protocol configuration.");
                continue;
            }
            // A blank owner clears the endpoint's owner to null; otherwise the trimmed device id
            // is stored.
            endpoint.EquipmentDeviceId = string.IsNullOrWhiteSpace(assignment.EquipmentDeviceId)
                ? null
                : assignment.EquipmentDeviceId.Trim();
        }
        return diagnostics;

        // Every diagnostic this method produces has Error severity.
        void Error(string code, string message)
            => diagnostics.Add(new ProjectPackageDiagnostic(
                ProjectDiagnosticSeverity.Error,
                code,
                message));
    }
}
