namespace TelteRex.Models;

/// <summary>
/// One transport channel; the transport settings are kept as named text values that the
/// transport parser reads.
/// </summary>
public sealed record ProtocolChannelDefinition(
    ProtocolChannelId Id,
    string DisplayName,
    ProtocolKind Protocol,
    ProtocolChannelMode Mode,
    IReadOnlyDictionary<string, string> TransportSettings);
