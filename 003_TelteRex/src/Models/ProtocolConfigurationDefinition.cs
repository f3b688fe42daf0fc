/*
 * Holds one protocol configuration as three read-only lists: channels, map profiles and endpoints.
 */
namespace TelteRex.Models;

public sealed record ProtocolConfigurationDefinition(
    IReadOnlyList<ProtocolChannelDefinition> Channels,
    IReadOnlyList<ProtocolMapProfileDefinition> MapProfiles,
    IReadOnlyList<ProtocolEndpointDefinition> Endpoints);
