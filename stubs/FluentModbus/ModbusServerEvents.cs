// Stand-in for the outside FluentModbus library: what a server reports about the requests it serves.
namespace FluentModbus;

/// <summary>
/// Registers holds the zero-based addresses a client wrote.
/// </summary>
public sealed class RegistersChangedEventArgs(byte unitIdentifier, int[] registers) : EventArgs
{
    public byte UnitIdentifier { get; } = unitIdentifier;
    public int[] Registers { get; } = registers;
}

/// <summary>
/// Coils holds the zero-based addresses a client wrote.
/// </summary>
public sealed class CoilsChangedEventArgs(byte unitIdentifier, int[] coils) : EventArgs
{
    public byte UnitIdentifier { get; } = unitIdentifier;
    public int[] Coils { get; } = coils;
}

/// <summary>
/// Values are the words as the client receives them, one per register, or 0/1 per coil.
/// </summary>
public sealed class ReadCompletedEventArgs(byte unitIdentifier, ModbusFunctionCode functionCode,
    ushort startingAddress, ushort[] values) : EventArgs
{
    public byte UnitIdentifier { get; } = unitIdentifier;
    public ModbusFunctionCode FunctionCode { get; } = functionCode;
    public ushort StartingAddress { get; } = startingAddress;
    public ushort[] Values { get; } = values;
}

/// <summary>
/// What the transport does with one request before the unit sees it. DropRequest loses the request
/// and its reply; ExecuteWithoutReply runs it but loses the reply; otherwise the reply waits
/// DelayMilliseconds, and a code other than OK replaces it with that exception. A write that waited
/// is run only while WriteStillApplies (when given) holds. Completed hears the disposition.
/// </summary>
public readonly record struct ServerRequestInterception(bool DropRequest, bool ExecuteWithoutReply,
    int DelayMilliseconds, ModbusExceptionCode ExceptionCode, Func<bool>? WriteStillApplies,
    Action<string>? Completed);
