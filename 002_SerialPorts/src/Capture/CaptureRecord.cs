namespace SerialPorts.Capture;

public sealed record CaptureRecord(
    TimeSpan Offset,
    DateTime Utc,
    string Channel,             // "COM3" or "TCP:1502": which interface carried this.
    Direction Direction,
    byte[] Data)
{
    public long WriteId { get; init; }
    public ushort ChannelId { get; init; }
    public WriteResult? Result { get; init; }
}
