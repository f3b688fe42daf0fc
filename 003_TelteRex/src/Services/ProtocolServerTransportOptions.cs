using System.IO.Ports;
using System.Net;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Validated Host-internal server endpoint selected from a protocol channel.</summary>
internal sealed record ProtocolServerTransportOptions(
    bool AutoStart,
    ProtocolKind Protocol,
    IPAddress? ListenAddress,
    int TcpPort,
    string SerialPortName,
    int BaudRate,
    int DataBits,
    Parity Parity,
    StopBits StopBits)
{
    /// <summary>Stable collision key independent of the protocol channel id.</summary>
    public string BindingKey => Protocol switch
    {
        ProtocolKind.ModbusRtu => "rtu:" + SerialPortName.ToUpperInvariant(),
        ProtocolKind.ModbusTcp => $"tcp:{ListenAddress}:{TcpPort}",
        _ => Protocol.ToString(),
    };
}
