/*
 * Builds the workspace's starter examples and checks what each one produces. The signal example is
 * activated and stepped to show module delays. The water example's point map and the bundled
 * compressor behaviour are checked, and so is a cooling tower whose test inputs turn into named
 * constant nodes.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

/// <summary>The modular workspace's starters, built from the resources the program embeds.</summary>
public class ModularSignalWorkspaceServiceTests
{
    [Fact]
    public void The_signal_example_proves_water_flow_after_each_modules_delay()
    {
        var session = new ModularSignalWorkspaceService();
        session.CreateExample(2);
        var activation = session.ActivateTest();
        // Joins the diagnostics into the message so a failed activation shows why.
        Assert.True(activation.Succeeded, string.Join("; ", activation.Diagnostics.Select(item => item.Message)));
        // The activated generation is passed to every later call on this test.
        var generation = activation.ActiveGeneration!.Value;

        Assert.True(session.SubmitTestValue(generation, new("kiltech-1", "DO", 2), true, SystemPointQuality.Good).Accepted);
        // Four steps fall between the two modules' delays, so only the first module should have
        // proved flow.
        for (var second = 0; second < 4; second++) session.Step(generation);

        // Module 1 proves after 3 s, module 2 only after 5 s; both read kiltech-1 DO-2.
        bool Proof(string io) => Equals(true, session.Observations(generation)
            .Single(item => item.Source.Reference == new ProjectIoPointReference(io, "DI", 2)).Value);
        Assert.True(Proof("kiltech-1"));
        Assert.False(Proof("kiltech-2"));
        // Stopping the generation ends the activated test.
        session.Stop(generation);
    }

    [Fact]
    public void The_water_example_reads_its_temperature_feedback_from_the_point_maps()
    {
        var session = new ModularSignalWorkspaceService();

        session.CreateWaterExample(1);

        // The water example built with 1 has exactly one I/O instance.
        var io = Assert.Single(session.CaptureDraft().Program.IoInstances);
        // The model-feedback points must be indices 1 to 4, in that order.
        Assert.Equal([1, 2, 3, 4], io.Points.Where(point => point.Role == ProjectIoPointRole.ModelFeedback).Select(point => point.Index));
        // Only TI points up to index 4 must carry degC.
        Assert.All(io.Points.Where(point => point.Type == "TI" && point.Index <= 4), point => Assert.Equal("degC", point.UnitId));
    }

    [Fact]
    public void The_bundled_behavior_attaches_to_every_vtx_compressor()
    {
        var session = new ModularSignalWorkspaceService();
        session.CreateExample(1);
        session.AddVtxCompressor("module-1");

        session.AttachBundledVtxBehaviors();

        var module = Assert.Single(session.CaptureDraft().Program.Modules);
        var device = Assert.Single(module.Equipment);
        // Behaviours are keyed by the device's stable id, so a compressor without one would make
        // this lookup throw.
        var behavior = module.CompressorBehaviors[device.StableId];
        Assert.Equal(("VTX1600", "R134a"), (behavior.Model, behavior.Refrigerant));
        // Reading the attached behaviour against its device must yield at least one table.
        Assert.NotEmpty(ModularCompressorBehaviorService.Read(behavior, device).Tables);
    }

    [Fact]
    public void A_tower_test_input_can_be_changed_while_another_input_keeps_its_constant()
    {
        var session = new ModularSignalWorkspaceService();
        session.CreateWaterExample(1);
        session.AddModule(ModularSignalWorkspaceService.CoolingTowerTemplate(50, 500, 3), "tower-1", "Tower");
        var tower = Assert.Single(session.CoolingTowerDefinitions());
        session.SetCoolingTowerTestInput(tower.NodeId, "FanSpeed", 50);
        session.SetCoolingTowerTestInput(tower.NodeId, "Bypass", 10);

        // Setting FanSpeed again must update its constant, not add one. With a second FanSpeed
        // constant, the sorted values would be 10, 50, 60 instead of 10, 60.
        session.SetCoolingTowerTestInput(tower.NodeId, "FanSpeed", 60);

        var constants = session.CaptureDraft().Program.Modules.SelectMany(module => module.Graph.Nodes)
            .Where(node => node.Kind == VisualGraphNodeKind.Constant && node.DisplayName.StartsWith("tower-1 / ")).ToArray();
        Assert.Equal(new double?[] { 10, 60 }, constants.Select(node => node.Value).Order());
    }
}
