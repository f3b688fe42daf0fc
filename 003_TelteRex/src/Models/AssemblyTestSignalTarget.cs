/*
 * Immutable record tying a signal id to display text, module, channel and device.
 */
namespace TelteRex.Models;

public sealed record AssemblyTestSignalTarget(
    string SignalId,
    string Display,
    string ModuleId,
    string ChannelId,
    string DeviceId,
    bool IsBoolean);
