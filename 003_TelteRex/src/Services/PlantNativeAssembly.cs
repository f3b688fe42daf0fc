/*
 * Immutable records for assembly channels: a definition ties a machine and connection to native
 * settings, and a state holds a channel's runtime counters and status, with identity and activity
 * set through init.
 */
namespace TelteRex.Services;

public sealed record AssemblyChannelDefinition(
    string MachineId, string ConnectionId, string Name, ModularNativeChannelSettings Settings, string Devices);

public sealed record AssemblyChannelState(
    string Name, string Endpoint, bool Running, string Status, long Requests, long Rejected, string LastRequest)
{
    public string MachineId { get; init; } = "";
    public string ConnectionId { get; init; } = "";
    public string Devices { get; init; } = "";
    public DateTime? LastActivityUtc { get; init; }
    public bool? ClientConnected { get; init; }
}
