/*
 * Turns one request PDU into one response PDU against a RegisterBank, with no knowledge of unit
 * ids, CRCs or headers. Process takes the function code from byte 0, then checks the request
 * length, then the count range, then the address range through bank.InRange, and only after all
 * three pass does it read or write the bank. Each failed check returns a two-byte exception PDU
 * from Exception, so a length or count error is reported as IllegalDataValue before any address is
 * looked at. The response is always written from index 0 of the caller's span.
 */
using System.Buffers.Binary;

namespace SerialPorts.Modbus;

/// <summary>
/// PDU → PDU dispatch: the slave's half of the protocol, independent of
/// framing.
/// </summary>
public static class ModbusResponder
{
    /// <summary>
    /// Exception codes, written by Exception as the second byte of an exception PDU.
    /// </summary>
    public const byte IllegalFunction = 0x01;
    public const byte IllegalDataAddress = 0x02;
    public const byte IllegalDataValue = 0x03;
    public const byte GatewayTargetFailed = 0x0B;

    /// <summary>
    /// Dispatches one request PDU into <paramref name="response"/> and returns
    /// the response length. A well-formed request never fails here — every
    /// problem is reported as a Modbus exception in-band, as the spec intends.
    /// </summary>
    /// <remarks>
    /// <paramref name="response"/> callers pass a span with at least 253 bytes
    /// free; the largest legal response is 252 (function 3, 125 registers).
    /// </remarks>
    public static int Process(RegisterBank bank, ReadOnlySpan<byte> request, Span<byte> response)
    {
        // An empty PDU has no function code to echo, so nothing is written and the response length
        // is 0.
        if (request.IsEmpty)
        {
            return 0;
        }
        var function = request[0];
        // The function code is written first so a normal response already starts with it;
        // Exception overwrites this byte with the high bit set.
        response[0] = function;

        switch (function)
        {
            case 1:     // read coils
            case 2:     // read discrete inputs
            {
                // Five bytes are exactly function, address and count.
                if (request.Length != 5)
                {
                    return Exception(response, function, IllegalDataValue);
                }
                var (address, count) = AddressAndCount(request);
                // The 2000 limit keeps the packed bits within 250 bytes, so 2 + 250 still fits the
                // response.
                if (count is < 1 or > 2000)
                {
                    return Exception(response, function, IllegalDataValue);
                }
                var table = function == 1 ? ModbusTable.Coils : ModbusTable.DiscreteInputs;
                if (!bank.InRange(table, address, count))
                {
                    return Exception(response, function, IllegalDataAddress);
                }
                // Bits are packed eight per byte and rounded up, e.g. count 10 gives (10 + 7) / 8
                // = 2 bytes and a 4-byte response.
                var bytes = (count + 7) / 8;
                response[1] = (byte)bytes;
                bank.CopyBitsToWire(table, address, count, response.Slice(2));
                return 2 + bytes;
            }

            case 3:     // read holding registers
            case 4:     // read input registers
            {
                if (request.Length != 5)
                {
                    return Exception(response, function, IllegalDataValue);
                }
                var (address, count) = AddressAndCount(request);
                // 125 registers give 250 data bytes, so the byte count at response[1] fits in one
                // byte and the PDU is 252 bytes.
                if (count is < 1 or > 125)
                {
                    return Exception(response, function, IllegalDataValue);
                }
                var table = function == 3
                    ? ModbusTable.HoldingRegisters : ModbusTable.InputRegisters;
                if (!bank.InRange(table, address, count))
                {
                    return Exception(response, function, IllegalDataAddress);
                }
                response[1] = (byte)(2 * count);
                bank.CopyRegistersToWire(table, address, count, response.Slice(2));
                return 2 + 2 * count;
            }

            case 5:     // write single coil
            {
                if (request.Length != 5)
                {
                    return Exception(response, function, IllegalDataValue);
                }
                var value = BinaryPrimitives.ReadUInt16BigEndian(request[3..]);
                // Only 0xFF00 (on) and 0x0000 (off) are accepted; the value is checked before the
                // address.
                if (value is not (0x0000 or 0xFF00))
                {
                    return Exception(response, function, IllegalDataValue);
                }
                if (!bank.InRange(ModbusTable.Coils, (ushort)(request[1] << 8 | request[2]), 1))
                {
                    return Exception(response, function, IllegalDataAddress);
                }
                // WriteCoilsFromWire takes packed bits, so the one coil becomes a single byte with
                // bit 0 set for on.
                Span<byte> coilByte = stackalloc byte[1] { (byte)(value == 0xFF00 ? 1 : 0) };
                bank.WriteCoilsFromWire((ushort)(request[1] << 8 | request[2]), 1, coilByte);
                // The reply to a single write is the request itself, all 5 bytes.
                request.CopyTo(response);    // echo
                return 5;
            }

            case 6:     // write single register
            {
                if (request.Length != 5)
                {
                    return Exception(response, function, IllegalDataValue);
                }
                var address = BinaryPrimitives.ReadUInt16BigEndian(request[1..]);
                if (!bank.InRange(ModbusTable.HoldingRegisters, address, 1))
                {
                    return Exception(response, function, IllegalDataAddress);
                }
                bank.WriteRegistersFromWire(address, 1, request[3..]);
                request.CopyTo(response);    // echo
                return 5;
            }

            case 15:    // write multiple coils
            {
                if (request.Length < 6)
                {
                    return Exception(response, function, IllegalDataValue);
                }
                var (address, count) = AddressAndCount(request);
                // The byte count at request[5] must match the coil count and the PDU must hold
                // exactly that many data bytes, e.g. count 10 needs request[5] = 2 and a total
                // length of 8.
                if (count is < 1 or > 1968 || request[5] != (count + 7) / 8 || request.Length != 6 + request[5])
                {
                    return Exception(response, function, IllegalDataValue);
                }
                if (!bank.InRange(ModbusTable.Coils, address, count))
                {
                    return Exception(response, function, IllegalDataAddress);
                }
                bank.WriteCoilsFromWire(address, count, request[6..]);
                // The reply echoes function, address and count only, not the data.
                request[..5].CopyTo(response);
                return 5;
            }

            case 16:    // write multiple registers
            {
                if (request.Length < 6)
                {
                    return Exception(response, function, IllegalDataValue);
                }
                var (address, count) = AddressAndCount(request);
                // As for coils, but two bytes per register, e.g. count 2 needs request[5] = 4 and
                // a total length of 10; 123 registers fill 246 data bytes.
                if (count is < 1 or > 123 || request[5] != 2 * count || request.Length != 6 + request[5])
                {
                    return Exception(response, function, IllegalDataValue);
                }
                if (!bank.InRange(ModbusTable.HoldingRegisters, address, count))
                {
                    return Exception(response, function, IllegalDataAddress);
                }
                bank.WriteRegistersFromWire(address, count, request[6..]);
                request[..5].CopyTo(response);
                return 5;
            }

            default:
                return Exception(response, function, IllegalFunction);
        }
    }

    /// <summary>Writes a two-byte exception PDU with the request's function code, high bit set.</summary>
    public static int Exception(Span<byte> response, byte function, byte code)
    {
        // The high bit marks an exception, e.g. function 3 becomes 0x83.
        response[0] = (byte)(function | 0x80);
        response[1] = code;
        return 2;
    }

    /// <summary>Bytes 1-4 of every request PDU are address then count, both big-endian.</summary>
    private static (int Address, int Count) AddressAndCount(ReadOnlySpan<byte> request) =>
        (BinaryPrimitives.ReadUInt16BigEndian(request[1..]),
         BinaryPrimitives.ReadUInt16BigEndian(request[3..]));
}
