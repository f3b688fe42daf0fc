/*
 * Identifies one register by device and zero-based offset, and carries a contiguous run of values
 * written from a start offset; both constructors reject negative offsets.
 */
namespace TelteRex.Models;

/// <summary>Stable identity of one 16-bit register in a system device.</summary>
public readonly record struct RegisterTarget
{
    public RegisterTarget(SystemDeviceId deviceId, int registerOffset)
    {
        if (registerOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(registerOffset));
        DeviceId = deviceId;
        RegisterOffset = registerOffset;
    }

    public SystemDeviceId DeviceId { get; }
    public int RegisterOffset { get; }
    /// <summary>
    /// Turns the zero-based offset into a one-based number, pads it to four digits and prefixes it
    /// with 4: offset 0 gives "dev:40001", and offset 9999 gives "dev:410000".
    /// </summary>
    public override string ToString() => $"{DeviceId}:4{RegisterOffset + 1:D4}";
}

/// <summary>A contiguous ownership-transfer unit written by one block.</summary>
public sealed class RegisterWriteRange
{
    public RegisterWriteRange(int startOffset, ushort[] values)
    {
        if (startOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(startOffset));
        ArgumentNullException.ThrowIfNull(values);
        StartOffset = startOffset;
        Values = values;
    }

    public int StartOffset { get; }
    /// <summary>
    /// The array is stored as given, not copied, so later changes by the caller show through here
    /// and in Count.
    /// </summary>
    public ushort[] Values { get; }
    public int Count => Values.Length;
}
