/*
 * Assigns capability sets to equipment devices and maps device ids to the plant aggregates that
 * contain them. InferCapabilities derives a fixed capability set from a device kind string.
 * EnrichMissingCapabilities writes those sets onto devices that have none, and uses Normalize to
 * tidy devices that already list some. ResolveAggregateMemberships walks the topology section by
 * section, sends every membership through Add into one dictionary of ordinal string sets, then
 * turns it into sorted read-only lists.
 */
namespace TelteRex.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

/// <summary>
/// Resolves equipment devices into the aggregate objects they belong to.
/// </summary>
public static class EquipmentDeviceClassificationService
{
    /// <summary>
    /// Matches the kind case-insensitively after trimming, so " Fan " and "FAN" both give the fan
    /// set; null, blank or unrecognised kinds give an empty list rather than an error.
    /// </summary>
    public static IReadOnlyList<EquipmentDeviceCapability> InferCapabilities(string deviceKind)
    {
        var capabilities = (deviceKind ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "compressor" => new[]
            {
                EquipmentDeviceCapability.Behavior,
                EquipmentDeviceCapability.Command,
                EquipmentDeviceCapability.Measurement,
                EquipmentDeviceCapability.ProtocolServer
            },
            "fan" or "exv" or "pump" or "valve" or "coolingtower" => new[]
            {
                EquipmentDeviceCapability.Behavior,
                EquipmentDeviceCapability.Command,
                EquipmentDeviceCapability.Measurement
            },
            "iomodule" or "remoteio" or "iobridge" => new[]
            {
                EquipmentDeviceCapability.Command,
                EquipmentDeviceCapability.Measurement,
                EquipmentDeviceCapability.Bridge,
                EquipmentDeviceCapability.ProtocolServer
            },
            "gateway" => new[]
            {
                EquipmentDeviceCapability.Bridge,
                EquipmentDeviceCapability.ProtocolServer
            },
            "plcmirror" => new[]
            {
                EquipmentDeviceCapability.Command,
                EquipmentDeviceCapability.Measurement,
                EquipmentDeviceCapability.Bridge,
                EquipmentDeviceCapability.ProtocolServer
            },
            _ => Array.Empty<EquipmentDeviceCapability>()
        };
        // Each inferred array has no duplicates, so sorting by enum value gives the same order
        // that Normalize produces for existing lists.
        return Array.AsReadOnly(capabilities.OrderBy(item => item).ToArray());
    }

    /// <summary>
    /// Mutates each device in place. Only devices filled by inference are counted; devices that
    /// already list capabilities are deduplicated and sorted but not counted. Example: one empty
    /// "pump" device plus one already-populated device gives 1 enriched device and 3 added
    /// capabilities.
    /// </summary>
    public static EquipmentCapabilityEnrichmentResult EnrichMissingCapabilities(
        IEnumerable<ProjectDeviceDefinition> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var enrichedDevices = 0;
        var addedCapabilities = 0;
        foreach (var device in devices)
        {
            // A null list becomes empty, so the count check and later readers never see null.
            device.Capabilities ??= [];
            if (device.Capabilities.Count > 0)
            {
                device.Capabilities = Normalize(device.Capabilities).ToList();
                continue;
            }
            var inferred = InferCapabilities(device.DeviceKind);
            if (inferred.Count == 0)
            {
                continue;
            }
            device.Capabilities = inferred.ToList();
            enrichedDevices++;
            addedCapabilities += inferred.Count;
        }
        return new EquipmentCapabilityEnrichmentResult(enrichedDevices, addedCapabilities);
    }

    /// <summary>
    /// Returns a map from device id to aggregate ids, each list deduplicated and ordinal-sorted; a
    /// null topology yields an empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> ResolveAggregateMemberships(
        ProjectPlantTopologyDefinition topology)
    {
        var memberships = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        if (topology == null)
        {
            return new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        }

        foreach (var compressor in topology.Compressors ?? [])
        {
            Add(memberships, compressor.StableDeviceId, $"compressor-{compressor.Number}");
            // Includes only the valve groups active for this compressor: the direct liquid group
            // when the main path is direct, and the modulating group unless the interstage source
            // is "NotUsed". A null interstage connection yields a null group, which the Where
            // drops.
            foreach (var group in new[]
            {
                compressor.MainLiquidPath == "DirectCondenserToEvaporator"
                    ? compressor.DirectLiquidValveGroup
                    : null,
                compressor.InterstageConnection?.Source != "NotUsed"
                    ? compressor.InterstageConnection?.ModulatingValveGroup
                    : null
            }.Where(item => item != null))
            {
                foreach (var valve in group.Valves ?? [])
                {
                    if (valve.Enabled)
                    {
                        Add(memberships, valve.EquipmentDeviceId, group.Id);
                    }
                }
            }
        }

        foreach (var bank in topology.FanBanks ?? [])
        {
            foreach (var deviceId in bank.EquipmentDeviceIds ?? [])
            {
                Add(memberships, deviceId, $"fan-bank-{bank.Number}");
            }
        }

        foreach (var tower in topology.CoolingTowers ?? [])
        {
            if (!tower.Enabled)
            {
                continue;
            }
            foreach (var deviceId in tower.EquipmentDeviceIds ?? [])
            {
                Add(memberships, deviceId, $"cooling-tower-{tower.Number}");
            }
            if (tower.BypassValve?.Enabled == true)
            {
                Add(
                    memberships,
                    tower.BypassValve.EquipmentDeviceId,
                    $"cooling-tower-{tower.Number}-bypass");
            }
        }

        // When no water systems are listed, a single system with id "Evaporator" is built from the
        // topology-level water confirmation, so its pump ids are still mapped.
        List<ProjectWaterSystemDefinition> waterSystems = topology.WaterSystems is { Count: > 0 }
            ? topology.WaterSystems
            : [new ProjectWaterSystemDefinition
            {
                Id = "Evaporator",
                Confirmation = topology.WaterConfirmation ?? new ProjectWaterConfirmationDefinition()
            }];
        foreach (var water in waterSystems)
        {
            foreach (var deviceId in water.Confirmation?.PumpEquipmentDeviceIds ?? [])
            {
                Add(
                    memberships,
                    deviceId,
                    $"water-system-{PlantWaterSystemIds.ObjectToken(water.Id)}-pump");
            }
        }

        foreach (var circuit in topology.Circuits ?? [])
        {
            // A missing relief definition also passes this test, because null differs from
            // "NotUsed"; its device id then becomes an empty string, which Add ignores.
            if (circuit.PressureRatioRelief?.Type != "NotUsed")
            {
                Add(
                    memberships,
                    circuit.PressureRatioRelief?.EquipmentDeviceId ?? string.Empty,
                    $"circuit-{circuit.Number}-pressure-relief");
            }
            foreach (var stage in circuit.CondenserLevels ?? [])
            {
                var group = stage.DownstreamValveGroup;
                foreach (var valve in group?.Valves ?? [])
                {
                    if (valve.Enabled)
                    {
                        Add(memberships, valve.EquipmentDeviceId, group.Id);
                    }
                }
            }
            // Only flash-tank economizers contribute, through their evaporator feed valve group.
            foreach (var economizer in (circuit.Economizers ?? []).Where(item => item.Type == "FlashTank"))
            {
                var group = economizer.FlashTank?.EvaporatorFeedValveGroup;
                foreach (var valve in group?.Valves ?? [])
                {
                    if (valve.Enabled)
                    {
                        Add(memberships, valve.EquipmentDeviceId, group.Id);
                    }
                }
            }
        }

        // Example: a valve recorded under "grp-b" and then "grp-a" ends with ["grp-a", "grp-b"],
        // and a repeated group id appears only once.
        return memberships.ToDictionary(
            item => item.Key,
            item => (IReadOnlyList<string>)Array.AsReadOnly(item.Value.OrderBy(value => value, StringComparer.Ordinal).ToArray()),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Collapses duplicates and sorts by enum value, so a list holding Measurement twice keeps one
    /// Measurement; a null input throws.
    /// </summary>
    public static IReadOnlyList<EquipmentDeviceCapability> Normalize(
        IEnumerable<EquipmentDeviceCapability> capabilities) =>
        Array.AsReadOnly(capabilities.Distinct().OrderBy(item => item).ToArray());

    private static void Add(
        IDictionary<string, HashSet<string>> memberships,
        string deviceId,
        string aggregateId)
    {
        // Blank ids are skipped so unassigned devices never become keys; the aggregate id itself
        // is not checked.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }
        // The first sighting of a device creates its set, and later calls add to it; the set
        // ignores repeats.
        if (!memberships.TryGetValue(deviceId, out var aggregateIds))
        {
            aggregateIds = new HashSet<string>(StringComparer.Ordinal);
            memberships[deviceId] = aggregateIds;
        }
        aggregateIds.Add(aggregateId);
    }
}
