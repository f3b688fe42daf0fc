/*
 * Checks that a system integration project package comes back unchanged after a JSON write and
 * read, and that the package service's validation reports problems as diagnostics instead of
 * throwing. The JSON options are read by reflection from the service's private static JsonOptions
 * field, so these tests follow whatever settings the service uses. Package() builds one fully
 * populated package. Each test starts from a fresh copy of it, and the validation tests change one
 * part and pass it to the service, which comes from a test service container.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Models;

public class ProjectPackageTests
{
    // The options SystemIntegrationProjectPackageService saves and opens packages with.
    private static readonly JsonSerializerOptions PackageOptions = (JsonSerializerOptions)typeof(SystemIntegrationProjectPackageService)
        .GetField("JsonOptions", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Returns a new object graph on each call, so a test can change it without affecting the
    /// others. It fills in the plant topology, a protocol channel, a map profile, an endpoint and a
    /// two-node visual graph joined by one link.
    /// </summary>
    private static SystemIntegrationProjectPackage Package()
    {
        // The same valve group instance is used twice: as the compressor's interstage modulating
        // group and as the circuit condenser level's downstream group. The saved JSON therefore
        // contains it in two places.
        var valves = new ProjectValveActuatorGroupDefinition { Id = "circuit-1a-condenser-outlet-liquid", DisplayName = "Outlet EXVs", Valves = [new() { Id = "valve-1", DisplayName = "EXV 1", CommandPointId = "io/points/AnalogOutput1", CapacityWeight = 0.5 }] };
        var topology = new ProjectPlantTopologyDefinition
        {
            CondenserType = PlantCondenserType.WaterCooled,
            StandaloneCondenserSupplyCelsius = 29.5,
            ProtocolEnable = new ModuleEnableTcpEndpoint("plant-controller"),
            Compressors = [new() { Number = 1, StableDeviceId = "compressor-1", Model = "TT300", Refrigerant = "R134a", EconomizerSlot = "A", InterstageConnection = new() { Source = "EconomizerA", ModulatingValveGroup = valves } }],
            Circuits = [new() { Number = 1, DisplayName = "Circuit 1", CondenserLevels = [new() { Side = "A", Enabled = true, DownstreamValveGroup = valves }], Economizers = [new() { Slot = "A", Type = "FlashTank" }], PressureRatioRelief = new() { OpenPressureRatio = 4.2 } }],
            CoolingTowers = [new() { Number = 2, Enabled = true, EquipmentDeviceIds = ["tower-fan-2"], BypassValve = new() { Enabled = true, CommandPointId = "io/points/AnalogOutput6" } }]
        };
        // The endpoint refers to the channel and the map profile by the ids "bms" and "plant-map",
        // and to the compressor by its stable device id "compressor-1", so these strings must stay
        // in step with the definitions above.
        var protocol = new ProjectProtocolConfiguration
        {
            Channels = [new() { Id = "bms", DisplayName = "BMS", Protocol = ProtocolKind.ModbusTcp, Mode = ProtocolChannelMode.Server, TransportSettings = { ["tcpPort"] = "1502" } }],
            MapProfiles = [new() { Id = "plant-map", DisplayName = "Plant map", Revision = 3, TargetSystemObjectKind = SystemObjectKind.CompressorAggregate, Provenance = new() { Manufacturer = "Maker" }, CompatibleEquipmentProfiles = [new() { ProfileId = "compressor.tt", MaximumRevision = 2 }], Entries = [new() { Id = "leaving", SignalId = "system/plant/leaving-temperature", Table = RawModbusTable.InputRegister, RegisterOffset = 7, Scale = 10 }] }],
            Endpoints = [new() { Id = "bms-plant", ChannelId = "bms", MapProfileId = "plant-map", UnitId = 5, InputRegisterCount = 16, EquipmentDeviceId = "compressor-1" }]
        };
        // Integration is not assigned here, so Integration.Graph and its lists must already exist
        // by default for the AddRange and Add calls below to work.
        var package = new SystemIntegrationProjectPackage { SchemaVersion = "10.0", System = new() { Id = "plant", Name = "Plant" }, PlantTopology = topology, Protocol = protocol };
        package.Integration.Graph.Nodes.AddRange([
            new() { Id = "setpoint", Kind = VisualGraphNodeKind.Constant, DisplayName = "Setpoint", Value = 6.5, UnitId = "degC", X = 40, Y = 80 },
            new() { Id = "limit", Kind = VisualGraphNodeKind.Block, BlockType = "Limit", Parameters = { ["Maximum"] = 12 }, ResetValue = 0 }]);
        package.Integration.Graph.Links.Add(new() { Id = "link-1", SourceNodeId = "setpoint", SourcePort = "Value", TargetNodeId = "limit", TargetPort = "Input" });
        return package;
    }

    [Fact]
    public void A_package_with_topology_protocol_map_and_graph_reads_back_as_saved()
    {
        string saved = JsonSerializer.Serialize(Package(), PackageOptions);
        var read = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(saved, PackageOptions)!;

        // Writing the read-back package again and comparing the two texts proves that nothing the
        // serializer writes is lost or reordered on the way through.
        Assert.Equal(saved, JsonSerializer.Serialize(read, PackageOptions));
        // The space after the colon shows that the options write indented JSON with camel-case
        // names. The value "WaterCooled" shows that enums are written by name, not by number.
        Assert.Contains("\"condenserType\": \"WaterCooled\"", saved);
        Assert.Equal("io/points/AnalogOutput6", read.PlantTopology!.CoolingTowers[0].BypassValve!.CommandPointId);
        Assert.Equal("valve-1", read.PlantTopology.Circuits[0].CondenserLevels[0].DownstreamValveGroup.Valves[0].Id);
        Assert.Equal(RawModbusTable.InputRegister, read.Protocol!.MapProfiles[0].Entries[0].Table);
        Assert.Equal(2, read.Protocol.MapProfiles[0].CompatibleEquipmentProfiles[0].MaximumRevision);
        Assert.Equal(6.5, read.Integration.Graph.Nodes[0].Value);
        // The Limit block node never set Value, so it reads back as null and is not turned into
        // zero.
        Assert.Null(read.Integration.Graph.Nodes[1].Value);
        Assert.Equal("limit", read.Integration.Graph.Links[0].TargetNodeId);
    }

    [Fact]
    public void Properties_this_build_does_not_know_are_written_back()
    {
        // Trims the trailing whitespace and closing brace from the saved text, then appends an
        // unknown member and a new brace. The result is still valid JSON, with one extra member on
        // the root object.
        string saved = JsonSerializer.Serialize(Package(), PackageOptions).TrimEnd().TrimEnd('}') + ", \"laterFeature\": { \"level\": 2 } }";
        var read = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(saved, PackageOptions)!;

        // The unknown member is carried through the read and appears again in the next write.
        Assert.Contains("\"laterFeature\"", JsonSerializer.Serialize(read, PackageOptions));
    }

    [Fact]
    public void A_circuit_without_a_pressure_relief_is_validated_rather_than_throwing()
    {
        var package = Package();
        package.PlantTopology!.Circuits[0].PressureRatioRelief = null;
        package.PlantTopology.WaterConfirmation = new();
        // ToolServices.Create returns a disposable provider, and the using statement disposes it
        // when the test ends.
        using var services = Tests.Tools.ToolServices.Create();

        var result = services.GetRequiredService<SystemIntegrationProjectPackageService>().Validate(package);

        // With no pressure-ratio relief on the circuit, Validate must return a result, and no
        // diagnostic may mention the missing relief.
        Assert.DoesNotContain(result.Diagnostics, item => item.Message.Contains("pressure-ratio relief"));
    }

    [Fact]
    public void A_binding_with_a_malformed_signal_id_is_reported_rather_than_thrown()
    {
        var package = Package();
        package.PlantTopology!.WaterConfirmation = new();
        package.EquipmentBindings = [new() { Id = "binding-1", SignalId = "pump-flow", EquipmentPointId = "compressor-1/flow" }];
        using var services = Tests.Tools.ToolServices.Create();

        var result = services.GetRequiredService<SystemIntegrationProjectPackageService>().Validate(package);

        Assert.Contains(result.Diagnostics, item => item.Code == "InvalidEquipmentBinding");
    }
}
