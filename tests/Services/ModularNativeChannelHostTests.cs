/*
 * Runs a Modbus TCP channel host on a free loopback port and talks to it over raw sockets. A reply
 * ending in 7 shows the session answered. The tests check that a bad, finished or silent
 * controller does not keep the next controller from being served.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class ModularNativeChannelHostTests
{
    /// <summary>
    /// Always returns the request's function code, a byte count of 2 and register value 7, so any
    /// frame the host passes on gets a reply ending in 7.
    /// </summary>
    sealed class EchoSession : INativeRegisterSession
    {
        public bool HasUnit(byte unit) => true;
        public byte[] Process(byte unit, ReadOnlySpan<byte> pdu, DateTime time) => [pdu[0], 2, 0, 7];
        public string? LastRequest => "read";
        public void Dispose() { }
    }

    static ModularNativeChannelHost Host(out int port)
    {
        // Port 0 makes the OS pick a free port. The listener is stopped again so the host can bind
        // that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        return new ModularNativeChannelHost(new(ProtocolKind.ModbusTcp, "127.0.0.1", port, "", 0, Parity.None, StopBits.One), new object(), () => new EchoSession(), () => DateTime.UnixEpoch);
    }

    /// <summary>
    /// With the 10 s receive timeout, a read that never gets a reply fails instead of hanging the
    /// test.
    /// </summary>
    static TcpClient Connect(int port) { var client = new TcpClient { ReceiveTimeout = 10000 }; client.Connect(IPAddress.Loopback, port); return client; }

    static byte[] Request(TcpClient client, byte protocol = 0)
    {
        var stream = client.GetStream();
        // Modbus TCP header of transaction 1, the given protocol id and length 6, then unit 1 and
        // function 3 reading one register from address 0.
        stream.Write([0, 1, 0, protocol, 0, 6, 1, 3, 0, 0, 0, 1]);
        // Seven header bytes plus the four-byte PDU the session returns.
        var reply = new byte[11];
        stream.ReadExactly(reply);
        return reply;
    }

    [Fact]
    public void A_frame_with_a_foreign_protocol_id_closes_only_that_connection()
    {
        using var host = Host(out var port);
        // A read of 0 bytes means the host closed this socket after the frame with protocol id 1.
        using (var bad = Connect(port)) { bad.GetStream().Write([0, 1, 0, 1, 0, 6, 1, 3, 0, 0, 0, 1]); Assert.Equal(0, bad.GetStream().Read(new byte[1])); }
        using var next = Connect(port);
        Assert.Equal(7, Request(next)[^1]);
    }

    [Fact]
    public void A_second_controller_is_served_after_the_first_disconnects()
    {
        using var host = Host(out var port);
        using (var first = Connect(port)) Assert.Equal(7, Request(first)[^1]);
        using var second = Connect(port);
        Assert.Equal(7, Request(second)[^1]);
    }

    [Fact]
    public void A_silent_controller_is_dropped_so_another_can_be_served()
    {
        using var host = Host(out var port);
        using var silent = Connect(port);
        using var next = Connect(port);
        Assert.Equal(7, Request(next)[^1]);
    }
}
