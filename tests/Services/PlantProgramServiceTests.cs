/*
 * Checks two rules of PlantProgramService on hand-built plant programs. Validate must resolve a
 * connection's source port among the source module's outputs, even when one of its inputs has the
 * same name. ConnectCompressorEnergyToWater must refuse a compressor that has more than one energy
 * model.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class PlantProgramServiceTests
{
    [Fact]
    public void A_connection_from_an_output_sharing_its_name_with_an_input_compares_the_output()
    {
        // Builds a module whose graph is one Limit node named after the id, and sets each given
        // port's NodeId to that node, so the ports need no nodes of their own; the port objects
        // passed in are changed in place.
        ProjectPlantModuleDefinition Module(string id, params ProjectPlantModulePortDefinition[] ports) => new()
        {
            InstanceId = id, NodeNamespace = id, TemplateRevision = 1,
            Graph = new() { Nodes = [new() { Id = id + "/n", ModuleId = id, Kind = VisualGraphNodeKind.Block, BlockType = "Limit" }] },
            Ports = ports.Select(port => { port.NodeId = id + "/n"; return port; }).ToList()
        };
        // Every port gets Dimension None and is authored, so two ports can differ only in name,
        // direction and signal type.
        ProjectPlantModulePortDefinition Port(string name, string direction, string nodePort, string type) =>
            new() { Name = name, Direction = direction, NodePort = nodePort, SignalType = type, Dimension = "None", IsAuthored = true };
        // Module a has a Boolean input x and a Number output x, and b's input y is a Number. The
        // connection from a.x to b.y therefore matches only if the output is picked; picking the
        // input would compare Boolean with Number.
        var program = new ProjectPlantProgramDefinition
        {
            Modules =
            [
                Module("a", Port("x", "Input", "Input", "Boolean"), Port("x", "Output", "Value", "Number")),
                Module("b", Port("y", "Input", "Input", "Number"))
            ],
            Connections = [new() { LinkId = "a-b", SourceModuleId = "a", SourcePort = "x", TargetModuleId = "b", TargetPort = "y" }]
        };

        var result = new PlantProgramService(new SystemPointRegistry(), new ReusableBlockLibrary()).Validate(program);

        // Only the type-mismatch code is checked, so other diagnostics this bare program raises do
        // not fail the test.
        Assert.DoesNotContain(result.Diagnostics, item => item.Code == "ModuleConnectionTypeMismatch");
    }

    [Fact]
    public void Connecting_water_heat_refuses_two_energy_models_for_one_compressor()
    {
        const string id = "m";
        // Both e1 and e2 are CompressorHeatBalance nodes bound to compressor c1, which gives that
        // one compressor two energy models.
        VisualGraphNode Energy(string node) => new()
        {
            Id = node, ModuleId = id, Kind = VisualGraphNodeKind.Block, BlockType = "CompressorHeatBalance", CompressorEnergyDeviceId = "c1"
        };
        // The side name forms the port name, for example EvaporatorHeatToWater, and NodePort; both
        // ports feed the module's Limit node.
        ProjectPlantModulePortDefinition Heat(ModuleWaterSide side) =>
            new() { Name = side + "HeatToWater", Direction = "Input", NodeId = id + "/heat", NodePort = side.ToString(), SignalType = "Number", Dimension = "None" };
        var program = new ProjectPlantProgramDefinition
        {
            Modules =
            [
                new()
                {
                    InstanceId = id, NodeNamespace = id, TemplateId = ModularCompressorEnergyPhysics.TemplateId,
                    Equipment = [new() { StableId = "c1", DeviceKind = ModularCompressorEnergyPhysics.CompressorKindId }],
                    Graph = new()
                    {
                        Nodes = [Energy("e1"), Energy("e2"), new() { Id = id + "/heat", ModuleId = id, Kind = VisualGraphNodeKind.Block, BlockType = "Limit" }]
                    },
                    Ports = [Heat(ModuleWaterSide.Evaporator), Heat(ModuleWaterSide.Condenser)]
                }
            ]
        };

        // StartsWith checks only the opening of the message, so any detail that follows it does
        // not affect the test.
        var error = Assert.Throws<InvalidOperationException>(() =>
            new PlantProgramService(new SystemPointRegistry(), new ReusableBlockLibrary()).ConnectCompressorEnergyToWater(program, id));
        Assert.StartsWith("Configure one energy model for every compressor", error.Message);
    }
}
