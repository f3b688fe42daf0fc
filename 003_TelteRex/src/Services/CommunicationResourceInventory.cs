using System.Net;

namespace TelteRex.Services;

/// <summary>
/// One snapshot of this PC's serial ports, local addresses and TCP listeners. A source that could
/// not be read keeps its error text and an empty list.
/// </summary>
public sealed record CommunicationResourceInventory(
    IReadOnlyList<string> SerialPorts,
    IReadOnlyList<IPAddress> LocalAddresses,
    IReadOnlyList<IPEndPoint> TcpListeners,
    string SerialError,
    string NetworkError,
    string ListenerError);
