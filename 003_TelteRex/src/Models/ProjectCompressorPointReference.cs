/*
 * Record naming a compressor point by its device id and role.
 */
namespace TelteRex.Models;
public sealed record ProjectCompressorPointReference( string DeviceId, string Role);
