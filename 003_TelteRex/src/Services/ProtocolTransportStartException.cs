/*
 * Wraps a transport startup failure in an InvalidOperationException that carries a
 * ProtocolTransportFailure. Create classifies the cause by searching the exception tree for a
 * SocketException. FindFailure searches the same tree for this exception type, so catchers can
 * recover the failure from wrapped or aggregated exceptions.
 */
using System.Net.Sockets;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Host-internal startup failure carrying a redacted user-facing diagnostic model.</summary>
internal sealed class ProtocolTransportStartException : InvalidOperationException
{
    /// <summary>
    /// The message joins the summary, channel id, recovery advice and technical text. The original
    /// exception is kept as the inner exception.
    /// </summary>
    private ProtocolTransportStartException(
        ProtocolTransportFailure failure,
        Exception innerException)
        : base($"{failure.Summary} Channel '{failure.ChannelId}'. {failure.Recovery} " +
               $"Technical details: {failure.TechnicalMessage}", innerException)
    {
        Failure = failure;
    }

    /// <summary>Redacted failure shared by the Host, syslog, support evidence, and Tool UI.</summary>
    public ProtocolTransportFailure Failure { get; }

    public static ProtocolTransportStartException Create(
        ProtocolChannelDefinition channel,
        ProtocolServerTransportOptions options,
        Exception exception)
    {
        SocketException? socket = FindException<SocketException>(exception);
        // For Modbus TCP the kind follows the socket error code, and a missing SocketException
        // gives TcpOther. Every other protocol is classed Serial, whatever the exception.
        ProtocolTransportFailureKind kind = channel.Protocol == ProtocolKind.ModbusTcp
            ? socket?.SocketErrorCode switch
            {
                SocketError.AddressAlreadyInUse => ProtocolTransportFailureKind.TcpAddressInUse,
                SocketError.AccessDenied => ProtocolTransportFailureKind.TcpAccessDenied,
                SocketError.AddressNotAvailable => ProtocolTransportFailureKind.TcpAddressUnavailable,
                _ => ProtocolTransportFailureKind.TcpOther
            }
            : ProtocolTransportFailureKind.Serial;
        // The technical text prefers socket details, such as the native code and error name, and
        // falls back to the top exception's own message.
        ProtocolTransportFailure failure = new(
            kind,
            channel.Id.Value,
            options.BindingKey,
            socket?.NativeErrorCode,
            socket is null ? exception.Message : $"Socket {socket.NativeErrorCode} ({socket.SocketErrorCode}): {socket.Message}");
        return new ProtocolTransportStartException(failure, exception);
    }

    /// <summary>Finds the typed cause without requiring smart handlers to parse exception text.</summary>
    public static ProtocolTransportFailure? FindFailure(Exception exception) =>
        FindException<ProtocolTransportStartException>(exception)?.Failure;

    /// <summary>
    /// Depth-first search: first the exception itself, then each child of an AggregateException in
    /// order, otherwise the InnerException chain. It returns null when nothing in the tree matches.
    /// </summary>
    private static T? FindException<T>(Exception exception) where T : Exception
    {
        if (exception is T typed)
        {
            return typed;
        }
        if (exception is AggregateException aggregate)
        {
            return aggregate.InnerExceptions
                .Select(FindException<T>)
                .FirstOrDefault(item => item is not null);
        }

        return exception.InnerException is null ? null : FindException<T>(exception.InnerException);
    }
}
