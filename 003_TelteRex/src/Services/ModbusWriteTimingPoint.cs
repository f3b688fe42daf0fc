namespace TelteRex.Services;

/// <summary>
/// A configured timing point with the labels the timing grid shows; an empty Point falls back to
/// the Kind's name.
/// </summary>
public sealed record ModbusWriteTimingPoint(
    ModbusWriteTimingKey Key,
    string ChannelLabel,
    string Equipment,
    string Point,
    ModbusWritePointKind Kind,
    int WordCount);
