/*
 * Computes a table-driven CRC over byte spans, writes it after an outgoing frame and checks it
 * against the last two bytes of an incoming one. The 256-entry table is built once, on the class's
 * first use, and all three operations share it.
 */
namespace SerialPorts.Modbus;

/// <summary>Modbus RTU CRC-16 (poly 0xA001, initialised 0xFFFF), appended low byte first.</summary>
public static class Crc16
{
    private static readonly ushort[] Table = BuildTable();

    private static ushort[] BuildTable()
    {
        ushort[] t = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            ushort crc = (ushort)i;
            for (int b = 0; b < 8; b++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            t[i] = crc;
        }
        return t;
    }

    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        // Each byte is XORed into the low byte of the running CRC, and one table lookup stands in
        // for the eight shift-and-XOR steps that built that entry.
        foreach (byte b in data) crc = (ushort)((crc >> 8) ^ Table[(crc ^ b) & 0xFF]);
        return crc;
    }

    /// <summary>Writes the CRC after the written region and returns the total frame length.</summary>
    public static int Append(Span<byte> frame, int length)
    {
        ushort crc = Compute(frame[..length]);
        // The caller must leave two free bytes after length, or these writes throw.
        frame[length] = (byte)crc;
        frame[length + 1] = (byte)(crc >> 8);
        return length + 2;
    }

    public static bool IsValidFrame(ReadOnlySpan<byte> frame)
    {
        // A span shorter than four bytes is rejected before any CRC is computed.
        if (frame.Length < 4) return false;
        ushort expected = (ushort)(frame[^2] | (frame[^1] << 8));
        return Compute(frame[..^2]) == expected;
    }
}
