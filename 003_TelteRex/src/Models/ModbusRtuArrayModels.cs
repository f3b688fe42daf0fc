/*
 * Immutable records that carry protocol transport state to callers: a register image for each
 * endpoint, a snapshot for each channel, one runtime snapshot that gathers the channels with their
 * diagnostics, and a classified listen failure. Each channel snapshot reports whether the channel
 * is running, how many endpoints it holds, how many external writes it has counted and when it
 * last synchronized. The failure record turns its Kind into operator text through two switch
 * properties.
 */
namespace TelteRex.Models;

/// <summary>
/// Register words for one endpoint and table, tagged with the system version and simulation
/// timestamp so a reader can tell which state they came from.
/// </summary>
public sealed record ProtocolEndpointRegisterImage(
    ProtocolEndpointId EndpointId,
    RawModbusTable Table,
    long SystemVersion,
    DateTime SimulationTimestampUtc,
    IReadOnlyList<ushort> Registers);

public sealed record ProtocolTransportChannelSnapshot(
    ProtocolChannelId ChannelId,
    ProtocolKind Protocol,
    string Binding,
    bool IsRunning,
    int EndpointCount,
    long ExternalWriteEvents,
    DateTime? LastSynchronizedUtc);

public sealed record ProtocolTransportRuntimeSnapshot(
    string ActiveSignature,
    IReadOnlyList<ProtocolTransportChannelSnapshot> Channels,
    IReadOnlyList<ProtocolProjectionDiagnostic> Diagnostics)
{
    /// <summary>
    /// One shared instance with an empty signature and empty channel and diagnostic lists.
    /// </summary>
    public static ProtocolTransportRuntimeSnapshot Empty { get; } =
        new(string.Empty, [], []);

    /// <summary>
    /// This property is outside the positional constructor, so it is set only through an object
    /// initializer; Empty and any snapshot built without it hold an empty string.
    /// </summary>
    public string ModuleEnableReadback { init; get; } = string.Empty;
}

/// <summary>Classified outcome of opening a server listen address or port, for operator guidance.</summary>
public sealed record ProtocolTransportFailure(
    ProtocolTransportFailureKind Kind,
    string? ChannelId,
    string Binding,
    int? SocketErrorCode,
    string TechnicalMessage)
{
    /// <summary>
    /// Binding is inserted into the message chosen by Kind; any kind other than the four Tcp kinds,
    /// including a future one, falls to the serial message.
    /// </summary>
    public string Summary => Kind switch
    {
        ProtocolTransportFailureKind.TcpAddressInUse =>
            $"TCP server could not open {Binding}: the local address and port are already in use.",
        ProtocolTransportFailureKind.TcpAccessDenied =>
            $"TCP server could not open {Binding}: Windows denied access to this local address and port.",
        ProtocolTransportFailureKind.TcpAddressUnavailable =>
            $"TCP server could not open {Binding}: this listen address is not available on this PC.",
        ProtocolTransportFailureKind.TcpOther =>
            $"TCP server could not open {Binding}.",
        _ => $"Serial server could not open {Binding}."
    };

    /// <summary>
    /// AddressInUse and AccessDenied share one text; AccessDenied adds a sentence on Windows port
    /// reservations, and AddressInUse adds an empty string, so the shared text ends at "update the
    /// client destination.".
    /// </summary>
    public string Recovery => Kind switch
    {
        ProtocolTransportFailureKind.TcpAddressInUse or ProtocolTransportFailureKind.TcpAccessDenied =>
            "Disconnect the PLC/client application on this PC if it holds this local port, or stop the other server using it (including another QuavoDor server). For a same-PC client, choose Automatic (0) for the local/source port and this server port for the destination. Apply / Activate, then reconnect. " +
            "Or choose a free server port in Protocol and update the client destination." +
            (Kind == ProtocolTransportFailureKind.TcpAccessDenied
                ? " If no application holds the port, check Windows port reservations and security restrictions."
                : string.Empty),
        ProtocolTransportFailureKind.TcpAddressUnavailable =>
            "In Protocol, select an IP address assigned to this PC. Reconnect the network adapter if needed, then select Apply / Activate.",
        ProtocolTransportFailureKind.TcpOther =>
            "Review the listen address and port in Protocol, then select Apply / Activate. Expand Technical details for the socket error.",
        _ =>
            "Disconnect any other application using this serial port. Check the selected COM port, adapter connection, and serial settings in Protocol, then select Apply / Activate."
    };
}
