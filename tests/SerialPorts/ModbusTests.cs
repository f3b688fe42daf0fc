/*
 * Exercises a Modbus RTU server over an in-memory loopback pair, using both a hand-built frame and
 * the RTU client. It also tests a Modbus TCP server and client on a loopback socket, and how the
 * TCP client recovers after a reply that times out partway through. Each server runs until its
 * token is cancelled or it is disposed.
 */
using System.Net;
using SerialPorts;
using SerialPorts.Modbus;

namespace Tests.SerialPorts;

public class ModbusTests
{
    [Fact]
    public async Task Rtu_server_answers_crc_framed_reads_and_writes_and_reports_bad_addresses()
    {
        // The bank has 100 holding registers, addresses 0 to 99, and records writes from the
        // controller.
        var bank = new RegisterBank(holdingRegisters: 100) { TrackControllerWrites = true };
        var (master, slave) = LoopbackChannel.CreatePair();
        using var stop = new CancellationTokenSource();
        Task serving = Task.Run(() => new ModbusRtuServer(slave, new Dictionary<byte, RegisterBank> { [1] = bank }).RunAsync(stop.Token));

        // A hand-framed read of 2 registers at 10, after line noise the server must skip.
        bank.WriteRegisters(ModbusTable.HoldingRegisters, 10, [0x1234, 0xABCD]);
        // The 6 PDU bytes (unit 1, function 3, start 10, count 2) are followed by 2 CRC bytes that
        // Crc16.Append fills in.
        byte[] request = new byte[8];
        new byte[] { 1, 3, 0, 10, 0, 2 }.CopyTo(request, 0);
        Crc16.Append(request, 6);
        await master.WriteAsync(new byte[] { 0xFF, 0x00 }.Concat(request).ToArray());
        // The reply is 9 bytes: unit, function, byte count 4, four data bytes and two CRC bytes.
        byte[] reply = new byte[9];
        // The 2 s token stops the test from hanging if the server never answers.
        await master.ReadExactlyAsync(reply, new CancellationTokenSource(2000).Token);
        Assert.True(Crc16.IsValidFrame(reply));
        Assert.Equal(new byte[] { 1, 3, 4, 0x12, 0x34, 0xAB, 0xCD }, reply[..7]);

        var client = new ModbusRtuClient(master) { Timeout = TimeSpan.FromMilliseconds(300) };
        await client.WriteMultipleRegistersAsync(1, 20, new ushort[] { 7, 8, 9 });
        var read = new ushort[3];
        await client.ReadHoldingRegistersAsync(1, 20, read);
        Assert.Equal(new ushort[] { 7, 8, 9 }, read);
        // The first queued write is the client's three registers at 20, so the direct bank write
        // at 10 is not queued ahead of it.
        Assert.True(bank.TryDequeueWrite(out var write));
        Assert.Equal(new ControllerWrite(ModbusTable.HoldingRegisters, 20, 3), write);

        // Reading 2 registers from 99 would need register 100, which lies past the end of the
        // 100-register bank.
        var beyond = await Assert.ThrowsAsync<ModbusException>(() => client.ReadHoldingRegistersAsync(1, 99, new ushort[2]).AsTask());
        Assert.Equal(ModbusResponder.IllegalDataAddress, beyond.Code);
        // A unit the server does not hold gets no reply at all.
        await Assert.ThrowsAsync<TimeoutException>(() => client.ReadHoldingRegistersAsync(9, 0, new ushort[1]).AsTask());

        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
    }

    [Fact]
    public async Task Tcp_server_answers_the_tcp_client_and_refuses_unknown_units()
    {
        var bank = new RegisterBank();
        // Port 0 lets the operating system choose a free port, which is read back from
        // LocalEndPoint below.
        await using var server = new ModbusTcpServer(new IPEndPoint(IPAddress.Loopback, 0), new Dictionary<byte, RegisterBank> { [5] = bank });
        server.Start();
        await using var channel = await TcpByteChannel.ConnectAsync("127.0.0.1", server.LocalEndPoint.Port);
        var client = new ModbusTcpClient(channel);

        await client.WriteMultipleRegistersAsync(5, 40, new ushort[] { 400, 401 });
        // Register 41 holds the second value written starting at 40.
        Assert.Equal(401, bank.ReadRegister(ModbusTable.HoldingRegisters, 41));
        var read = new ushort[2];
        await client.ReadHoldingRegistersAsync(5, 40, read);
        Assert.Equal(new ushort[] { 400, 401 }, read);

        // Unlike the RTU server, which stays silent, the TCP server answers an unknown unit with
        // the GatewayTargetFailed exception code.
        var unknown = await Assert.ThrowsAsync<ModbusException>(() => client.ReadHoldingRegistersAsync(6, 0, new ushort[1]).AsTask());
        Assert.Equal(ModbusResponder.GatewayTargetFailed, unknown.Code);
    }

    [Fact]
    public async Task Tcp_client_does_not_read_the_tail_of_a_timed_out_reply_as_the_next_header()
    {
        var (master, slave) = LoopbackChannel.CreatePair();
        var client = new ModbusTcpClient(master) { Timeout = TimeSpan.FromMilliseconds(200) };
        // The reply to 3 registers stops after its function byte; the rest arrives after the timeout.
        var first = client.ReadHoldingRegistersAsync(1, 0, new ushort[3]).AsTask();
        // Consumes the client's request: a 7-byte MBAP header, then function, address and count,
        // 12 bytes in all.
        await slave.ReadExactlyAsync(new byte[12]);
        // The header gives transaction 1, protocol 0 and length 9, covering unit, function, byte
        // count and six data bytes. Only unit 1 and function 3 are sent before the timeout.
        await slave.WriteAsync(new byte[] { 0, 1, 0, 0, 0, 9, 1, 3 });
        await Assert.ThrowsAsync<TimeoutException>(() => first);
        // The late tail is byte count 6 and six zero-filled data bytes, 7 bytes in all. It is
        // still waiting in the channel when the next request starts.
        await slave.WriteAsync(new byte[] { 6, 0, 0, 0, 0, 12, 0 });

        var second = client.ReadHoldingRegistersAsync(1, 0, new ushort[1]).AsTask();
        await slave.WriteAsync(new byte[] { 0, 2, 0, 0, 0, 5, 1, 3, 2, 0, 99 });
        // The second read must fail with IOException instead of returning a value decoded from the
        // misaligned bytes.
        await Assert.ThrowsAsync<IOException>(() => second);
    }
}
