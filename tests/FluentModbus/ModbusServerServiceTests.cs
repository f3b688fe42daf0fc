using System.Net;
using System.Net.Sockets;
using FluentModbus;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.FluentModbus;

/// <summary>
/// The I/O simulator's Modbus service on a free loopback port, reached by a Modbus TCP client.
/// </summary>
public sealed class ModbusServerServiceTests : IDisposable
{
    private readonly ModbusServerService _service = new();
    private readonly ModbusTcpClient _client = new();

    public ModbusServerServiceTests()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _service.StartTcp(IPAddress.Loopback, port, 1);
        _client.Connect(new IPEndPoint(IPAddress.Loopback, port), ModbusEndianness.BigEndian);
    }

    public void Dispose()
    {
        _client.Dispose();
        _service.Dispose();
    }

    [Fact]
    public void Client_writes_reach_the_service_and_service_writes_reach_the_client()
    {
        ModbusDataSnapshot? pushed = null;
        _service.SnapshotUpdated += (_, update) => pushed = update;

        // 460 of 920 is 50 %; register 12 carries DO1–8, here DO1 and DO3.
        _client.WriteSingleRegister(1, 0, 460);
        _client.WriteMultipleRegisters<ushort>(1, 12, [0b101, 0]);
        var snapshot = _service.ReadSnapshot();
        Assert.Equal(50, snapshot.AnalogOutputs[0]);
        Assert.Equal(new[] { true, false, true }, snapshot.DigitalOutputs.Take(3));
        // The service heard the last write before the client had its reply.
        Assert.True(pushed!.DigitalOutputs[2]);

        _service.WriteAnalogInput(0, 50);
        // 6.6631 × 50 + 166.51 rounds to 500.
        Assert.Equal(500, _client.ReadHoldingRegisters<ushort>(1, 25, 1)[0]);
    }

    [Fact]
    public void Rejected_requests_reach_the_client_as_ModbusException()
    {
        var pastTheEnd = Assert.Throws<ModbusException>(() => _client.ReadHoldingRegisters<ushort>(1, 65535, 2));
        Assert.Contains(nameof(ModbusExceptionCode.IllegalDataAddress), pastTheEnd.Message);

        // The disabled rule, switched on, answers the next request with ServerDeviceFailure.
        _service.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled with { IsEnabled = true });
        var injected = Assert.Throws<ModbusException>(() => _client.ReadHoldingRegisters<ushort>(1, 0, 1));
        Assert.Contains(nameof(ModbusExceptionCode.ServerDeviceFailure), injected.Message);
        _client.ReadHoldingRegisters<ushort>(1, 0, 1);
        Assert.Equal(1, _service.CaptureHealth().RejectedRequestCount);
    }
}
