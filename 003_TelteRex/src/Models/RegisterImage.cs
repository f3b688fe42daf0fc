using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace TelteRex.Models;

/// <summary>
/// Owner-published immutable register image for one system device.
/// Exactly one buffer owner may create an instance and, after publication, must never mutate its storage.
/// </summary>
public sealed class RegisterImage
{
    private readonly ushort[] _registers;
    private readonly ReadOnlyCollection<ushort> _readOnlyRegisters;

    /// <summary>Copies an owner-supplied image for callers that do not yet use pooled buffers.</summary>
    public RegisterImage(
        SystemDeviceId deviceId,
        long systemVersion,
        DateTime simulationTimestampUtc,
        IReadOnlyList<ushort> registers)
        : this(deviceId, systemVersion, simulationTimestampUtc, Copy(registers), takeOwnership: true)
    {
    }

    private RegisterImage(
        SystemDeviceId deviceId,
        long systemVersion,
        DateTime simulationTimestampUtc,
        ushort[] registers,
        bool takeOwnership)
    {
        DeviceId = deviceId;
        SystemVersion = systemVersion;
        // Non-UTC input is converted so that images from different sources compare on one clock;
        // an Unspecified kind is treated as local time by ToUniversalTime.
        SimulationTimestampUtc = simulationTimestampUtc.Kind == DateTimeKind.Utc
            ? simulationTimestampUtc
            : simulationTimestampUtc.ToUniversalTime();
        // Every caller shown passes takeOwnership true, so the array is adopted as is; the image
        // stays immutable only while no one else writes to that array.
        _registers = takeOwnership ? registers : (ushort[])registers.Clone();
        // The wrapper is built once and reused, so Registers hands out the same read-only view on
        // every call instead of allocating.
        _readOnlyRegisters = Array.AsReadOnly(_registers);
    }

    public SystemDeviceId DeviceId { get; }
    public long SystemVersion { get; }
    public DateTime SimulationTimestampUtc { get; }
    public int Count => _registers.Length;
    public IReadOnlyList<ushort> Registers => _readOnlyRegisters;
    public ushort this[int offset] => _registers[offset];

    /// <summary>
    /// Returns a fresh array, so callers may modify the result without touching the published
    /// image.
    /// </summary>
    public ushort[] CopyRegisters() => (ushort[])_registers.Clone();

    /// <summary>
    /// Transfers a pooled buffer whose sole owner is the snapshot publisher.
    /// The caller must release the previously published image only after this method returns.
    /// </summary>
    internal static RegisterImage FromOwnedBuffer(
        SystemDeviceId deviceId,
        long systemVersion,
        DateTime simulationTimestampUtc,
        ushort[] registers) =>
        new(deviceId, systemVersion, simulationTimestampUtc, registers, takeOwnership: true);

    /// <summary>Creates a same-content image under a new system version without copying untouched devices.</summary>
    internal RegisterImage WithVersion(long systemVersion, DateTime simulationTimestampUtc) =>
        new(DeviceId, systemVersion, simulationTimestampUtc, _registers, takeOwnership: true);

    private static ushort[] Copy(IReadOnlyList<ushort> registers)
    {
        // A null list throws here rather than producing an empty image.
        ArgumentNullException.ThrowIfNull(registers);
        var copy = new ushort[registers.Count];
        for (var i = 0; i < registers.Count; i++)
            copy[i] = registers[i];
        return copy;
    }
}

/// <summary>
/// Immutable state published after the runtime has quiesced behind an execution barrier.
/// Mixed per-device versions are representable only through explicit legacy snapshot adapters.
/// </summary>
public sealed record SystemRegisterSnapshot(
    long SnapshotVersion,
    DateTime SimulationTimestampUtc,
    IReadOnlyDictionary<SystemDeviceId, RegisterImage> Devices);
