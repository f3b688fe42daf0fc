using TelteRex.Models;

namespace TelteRex.DevicePoints;

public enum RawModbusAccess
{
    Read,
    Write
}

/// <summary>
/// Outcome of checking one request against a Modbus address table. A rejected request cannot be
/// served at all; a warning means it is served, but not in a single Modbus request.
/// </summary>
public sealed record ProtocolTableLimitResult(bool IsRejected, bool ProducesWarning, string? DiagnosticCode, string Reason);

/// <summary>
/// Modbus protocol limits for a request of <c>count</c> addresses starting at <c>address</c> in a
/// table of <c>capacity</c> addresses: a table spans at most 65536 addresses, a request stays
/// inside its table, and one request carries at most 125 registers or 2000 coils when reading and
/// 123 registers or 1968 coils when writing.
/// </summary>
public sealed class ProtocolTableLimitService
{
    public const int AddressSpace = 65536;

    private static readonly ProtocolTableLimitResult Within = new(false, false, null, "within Modbus limits");

    public ProtocolTableLimitResult Evaluate(RawModbusAccess access, RawModbusTable table, int address, int count, int capacity, ProtocolChannelMode mode)
    {
        // An empty request or table asks for nothing and so breaks no limit.
        if (count <= 0) return Within;
        if (capacity > AddressSpace)
            return new(true, false, "ProtocolTableAddressSpaceExceeded", $"exceeds the {AddressSpace}-address Modbus address space");
        if (address < 0 || (long)address + count > capacity)
            return new(true, false, "ProtocolTableRequestOutOfRange", $"cannot serve {count} address(es) from address {address}");
        int maximum = MaximumPerRequest(access, table);
        if (count <= maximum) return Within;
        int requests = (count + maximum - 1) / maximum;
        string reader = mode == ProtocolChannelMode.Client ? "this simulator polls it" : "a client reads it";
        return new(false, true, "ProtocolTableExceedsSingleRequest",
            $"is larger than one Modbus {(access == RawModbusAccess.Read ? "read" : "write")} of {maximum} address(es), so {reader} in {requests} requests");
    }

    public static string Message(ProtocolTableLimitResult result, string subject) => $"the {subject} {result.Reason}.";

    private static int MaximumPerRequest(RawModbusAccess access, RawModbusTable table) => (access, table) switch
    {
        (RawModbusAccess.Read, RawModbusTable.Coil) => 2000,
        (RawModbusAccess.Write, RawModbusTable.Coil) => 1968,
        (RawModbusAccess.Read, _) => 125,
        _ => 123
    };
}
