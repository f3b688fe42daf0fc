/*
 * Serves a Modbus TCP server channel, compiled from a one-entry map, on a loopback port. It checks
 * that a client's register write, made while another task keeps re-activating the plan, is counted
 * exactly once as an external write.
 */
using System.Net;
using System.Net.Sockets;
using FluentModbus;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class ProtocolEndpointTransportServiceTests
{
    [Fact]
    public async Task A_client_write_served_while_the_simulation_publishes_reaches_the_simulation()
    {
        var topology = new ProjectPlantTopologyDefinition { CircuitCount = 1, WaterConfirmation = new() };
        var registry = new SystemSignalRegistry();
        registry.ReplaceCatalog(PlantSystemSignalCatalogService.BuildObjects(topology), PlantSystemSignalCatalogService.BuildSignals(topology), null);
        // A listener on port 0 is given a free port by the system, and it is stopped so that the
        // channel can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var channel = new ProtocolChannelDefinition(new("c"), "C", ProtocolKind.ModbusTcp, ProtocolChannelMode.Server,
            new Dictionary<string, string> { ["listenAddress"] = "127.0.0.1", ["port"] = port.ToString() });
        // The single entry maps holding register 0, read as an unsigned 16-bit big-endian word
        // with no codec, as an ingress write to the evaporator water pump speed command in
        // percent.
        var map = new ProtocolMapProfileDefinition(new("m"), "M", 1,
        [
            new("speed", PlantSystemSignalIds.EvaporatorWaterPumpSpeedCommand(), ProtocolProjectionFlow.Ingress, RawModbusTable.HoldingRegister, 0,
                RawRegisterValueType.Unsigned16, RawByteOrder.BigEndian, RawWordOrder.HighWordFirst, new RawCodecConfiguration { Kind = RawCodecKind.None },
                EngineeringUnits.Percent, ProtocolProjectionAccess.Write, 0, true, "Pump speed")
        ]);
        // Endpoint e ties channel c to map m under unit 7, which is the unit the client writes to
        // below.
        var compile = new ProtocolProjectionCompiler(registry, null).Compile(new([channel], [map], [new(new("e"), channel.Id, "E", 7, map.Id, 1, 0)]));
        Assert.True(compile.Succeeded, string.Join("; ", compile.Diagnostics.Select(d => d.Message)));
        using var runtime = new SystemIntegrationRuntimeService();
        using var projection = new ProtocolProjectionRuntimeService(runtime, registry);
        using var transports = new ProtocolEndpointTransportService(runtime, projection);
        projection.Activate(compile.Plan);
        transports.Activate(compile.Plan);
        using var client = new ModbusTcpClient();
        client.Connect(new IPEndPoint(IPAddress.Loopback, port), ModbusEndianness.BigEndian);

        // Activating the same plan again publishes the simulated image to the channel, as the
        // scheduler's publisher does, so the waiting client write is mostly served by one of those
        // publications rather than by the channel's request timer.
        var publishing = true;
        // The flag is read and written through Volatile so that the publisher loop sees it cleared
        // once the client write has returned.
        var publisher = Task.Run(() => { while (Volatile.Read(ref publishing)) transports.Activate(compile.Plan); });
        // The write blocks until the server replies or the client times out, so the loop publishes
        // for the whole time the request is pending.
        client.WriteSingleRegister(7, 0, 42);
        Volatile.Write(ref publishing, false);
        await publisher;

        // Exactly one event shows the write was neither lost nor counted again by the concurrent
        // activations.
        Assert.Equal(1, transports.Snapshot.Channels.Single().ExternalWriteEvents);
    }
}
