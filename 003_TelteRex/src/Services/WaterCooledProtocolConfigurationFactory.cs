/*
 * Builds a Modbus TCP protocol configuration for water-cooled vessel results. It creates a single
 * server channel on a loopback port and, for each circuit, a catalog map profile plus an endpoint
 * bound to that channel. Endpoints reference the channel through a literal id, so the channel id
 * and each endpoint's ChannelId must stay equal. Unit ids follow from the circuit number offset by
 * FirstUnitId. Signal availability can switch individual profile entries on or off.
 */
using System.Globalization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Creates the project-owned protocol boundary used by a standalone water-cooled viewer. The
/// server is disabled by default and every enabled vessel endpoint has a distinct Modbus unit id.
/// </summary>
public static class WaterCooledProtocolConfigurationFactory
{
    public const string ListenAddress = "127.0.0.1";
    public const int TcpPort = 15502;
    public const int FirstUnitId = 20;

    /// <summary>
    /// Transport settings are stored as strings, so the port is formatted with the invariant
    /// culture.
    /// </summary>
    public static ProjectProtocolChannelDefinition CreateVirtualAdapterChannel() =>
        new()
        {
            Id = "water-cooled-virtual-adapter",
            DisplayName = "Water-cooled Virtual Adapter",
            Protocol = ProtocolKind.ModbusTcp,
            Mode = ProtocolChannelMode.Server,
            TransportSettings = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["autoStart"] = "false",
                ["listenAddress"] = ListenAddress,
                ["port"] = TcpPort.ToString(CultureInfo.InvariantCulture)
            }
        };

    public static ProjectProtocolEndpointDefinition CreateVesselResultsEndpoint(int circuitNumber)
    {
        // Both the profile id and the endpoint id come from the catalog for the same circuit,
        // which pairs each endpoint with its profile.
        var profileId = EquipmentProtocolMapProfileCatalog.WaterCooledVesselResultsMapProfileIdFor(circuitNumber);
        return new ProjectProtocolEndpointDefinition
        {
            Id = EquipmentProtocolMapProfileCatalog.WaterCooledVesselResultsEndpointIdFor(circuitNumber),
            ChannelId = "water-cooled-virtual-adapter",
            DisplayName = $"Circuit {circuitNumber} Vessel Results",
            UnitId = checked((byte)(FirstUnitId + circuitNumber - 1)),
            MapProfileId = profileId,
            HoldingRegisterCount = 16,
            InputRegisterCount = 0,
            CoilCount = 0,
            Enabled = true
        };
    }

    public static ProjectProtocolConfiguration CreateVesselResultsConfiguration(
        IEnumerable<int> circuitNumbers,
        IEnumerable<string>? availableSignalIds = null)
    {
        ArgumentNullException.ThrowIfNull(circuitNumbers);
        // Duplicates are removed and the rest sorted ascending, so each circuit gets exactly one
        // profile and one endpoint. An input with no numbers throws.
        var orderedCircuits = circuitNumbers.Distinct().OrderBy(static number => number).ToArray();
        if (orderedCircuits.Length == 0)
        {
            throw new ArgumentException("At least one water-cooled circuit is required.", nameof(circuitNumbers));
        }

        // When no list is passed, entries keep the Enabled values from the catalog. When a list is
        // passed, blank ids are dropped and each entry is enabled only if its signal id matches
        // exactly, so an empty list disables every entry.
        var available = availableSignalIds?.Where(static id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        var profiles = orderedCircuits
            .Select(circuitNumber =>
            {
                var profile = EquipmentProtocolMapProfileCatalog.CreateWaterCooledVesselResultsProjectProfile(circuitNumber);
                if (available is not null)
                {
                    foreach (var entry in profile.Entries)
                    {
                        entry.Enabled = available.Contains(entry.SignalId);
                    }
                }
                return profile;
            })
            .ToList();

        // Profiles and endpoints are both built from orderedCircuits, so they appear in the same
        // circuit order.
        return new ProjectProtocolConfiguration
        {
            SchemaVersion = "1.0",
            Channels = [CreateVirtualAdapterChannel()],
            MapProfiles = profiles,
            Endpoints = orderedCircuits.Select(CreateVesselResultsEndpoint).ToList()
        };
    }
}
