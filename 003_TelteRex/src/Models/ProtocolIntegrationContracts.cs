namespace TelteRex.Models;

/// <summary>
/// Reusable live projection plane. Simulation, ports, runtime instances and system bindings are
/// deliberately absent so the same contract can honestly serve later RTU, TCP and Desigo MBT.
/// </summary>
public enum ProtocolProjectionAccess
{
    Read,
    Write
}

/// <summary>
/// Ingress carries writes into the simulator and Egress carries values out to clients.
/// </summary>
public enum ProtocolProjectionFlow
{
    Ingress,
    Egress
}

public enum ProtocolProjectionDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

/// <summary>
/// TCP bind failures are split by cause, while serial failures are grouped together.
/// </summary>
public enum ProtocolTransportFailureKind
{
    TcpAddressInUse,
    TcpAccessDenied,
    TcpAddressUnavailable,
    TcpOther,
    Serial
}
