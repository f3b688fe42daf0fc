/*
 * Tests the plant topology service: role bindings saved in a project are read back into it, and
 * role bindings are built from adapters, system signals and named points. It also checks that
 * validation reports duplicate circuits and that graph composition skips a circuit with no relief.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class PlantIntegrationTopologyServiceTests
{
    /// <summary>
    /// One compressor and one circuit whose hot-gas-bypass relief is commanded externally from
    /// AnalogInput1.
    /// </summary>
    private static ProjectPlantTopologyDefinition Topology() => new()
    {
        Compressors = [new() { Number = 1, StableDeviceId = "compressor-1", Model = "TT300", Refrigerant = "R134a" }],
        Circuits = [new() { Number = 1, PressureRatioRelief = new() { Type = PlantPressureReliefTypes.HotGasBypass, CommandMode = PlantPressureReliefCommandModes.External, ExternalCommandPointId = "io/points/AnalogInput1" } }]
    };

    [Fact]
    public void A_saved_role_binding_is_read_back_into_the_topology_and_bound_again()
    {
        var saved = Topology();
        // The saved binding names AnalogInput3, padded with spaces, so the test can tell it apart
        // from the definition's AnalogInput1.
        saved.IoRoleBindings = [new() { RoleId = PlantIoRoles.PressureRelief(1, "ExternalCommand"), Direction = "Input", SourceKind = "NamedPoint", PointId = " io/points/AnalogInput3 " }];

        var loaded = new PlantIntegrationTopologyService().PreviewFromLiveSystem(saved);

        // The saved binding wins over the definition, and its point id comes back trimmed.
        Assert.Equal("io/points/AnalogInput3", loaded.Circuits[0].PressureRatioRelief!.ExternalCommandPointId);
        // The role id built by PlantIoRoles.PressureRelief(1, "ExternalCommand") is the string
        // Circuit1.PressureRelief.ExternalCommand.
        var binding = Assert.Single(loaded.IoRoleBindings, item => item.RoleId == "Circuit1.PressureRelief.ExternalCommand");
        Assert.Equal(("Input", "NamedPoint", "io/points/AnalogInput3"), (binding.Direction, binding.SourceKind, binding.PointId));
    }

    [Fact]
    public void Role_bindings_name_their_source_by_adapter_system_signal_or_point()
    {
        var topology = Topology();
        topology.Circuits[0].PressureRatioRelief!.CommandOutputPointId = "system/plant/relief-command";
        topology.Circuits[0].PressureRatioRelief!.PositionFeedbackPointId = "io/points/AnalogInput2";
        // This adapter claims the external-command role that was bound to AnalogInput1 in
        // Topology.
        topology.ProtocolAdapters = [new() { Id = "relief-adapter", RoleId = "Circuit1.PressureRelief.ExternalCommand" }];

        // ToDictionary throws if two bindings share a role id, so this also checks that each role
        // gets only one binding.
        var bindings = PlantIntegrationTopologyService.BuildIoRoleBindings(topology).ToDictionary(item => item.RoleId);

        var external = bindings["Circuit1.PressureRelief.ExternalCommand"];
        // With an adapter on the role, the binding names the adapter and leaves the point id
        // empty.
        Assert.Equal(("ProtocolAdapter", "relief-adapter", ""), (external.SourceKind, external.ProtocolAdapterId, external.PointId));
        // The command output given as a system/ path is bound as a system signal.
        Assert.Equal(("SystemSignal", "system/plant/relief-command"), (bindings["Circuit1.PressureRelief.CommandPublication"].SourceKind, bindings["Circuit1.PressureRelief.CommandPublication"].PointId));
        // An io/points feedback is a named point with no adapter id.
        Assert.Equal(("NamedPoint", ""), (bindings["Circuit1.PressureRelief.PositionFeedback"].SourceKind, bindings["Circuit1.PressureRelief.PositionFeedback"].ProtocolAdapterId));
    }

    [Fact]
    public void Duplicate_circuit_numbers_are_reported_rather_than_thrown()
    {
        var topology = Topology();
        // A second circuit reuses number 1.
        topology.Circuits.Add(new() { Number = 1 });

        var result = PlantIntegrationTopologyService.Validate(topology);

        Assert.Contains(result.Diagnostics, item => item.Code == "DuplicateCircuit");
    }

    [Fact]
    public void A_circuit_without_a_relief_definition_composes_without_a_relief_module()
    {
        // Preview first, so the composer gets a fully loaded topology before the relief is
        // removed.
        var topology = new PlantIntegrationTopologyService().PreviewFromLiveSystem(Topology());
        topology.Circuits[0].PressureRatioRelief = null;

        var graph = new PlantIntegrationGraphComposer().Compose(topology);

        // No node may belong to the relief module of circuit 1.
        Assert.DoesNotContain(graph.Nodes, node => node.ModuleId == "circuit-1-pressure-relief");
    }
}
