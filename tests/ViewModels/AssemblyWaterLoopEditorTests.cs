/*
 * Tests the water-loop editor for a two-machine assembly: how it rebuilds the machine order from a
 * saved plan and how moves change it. It also checks common-flow and pump checks on capture and
 * how a change of arrangement switches dependent options. Capture either returns a new plan or
 * throws InvalidOperationException with a message meant for the user.
 */
using System.Globalization;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class AssemblyWaterLoopEditorTests
{
    /// <summary>
    /// Machines a and b are labelled "Module 1 · Alpha" and "Module 2 · Beta". The topology line
    /// shows only the text before the middle dot.
    /// </summary>
    private static AssemblyWaterLoopEditor Editor(PlantAssemblyWaterLoop plan, Action changed) => new("Evaporator / chilled water", "Load return", plan,
        [new AssemblyWaterMachine("a", "Module 1 · Alpha", ""), new AssemblyWaterMachine("b", "Module 2 · Beta", "")], changed);

    [Fact]
    public void The_saved_series_order_is_edited_and_captured_as_a_detached_plan()
    {
        var changes = 0;
        // The saved order names b and a machine that is gone; a follows as it was not in the order.
        var editor = Editor(new PlantAssemblyWaterLoop { Arrangement = "Series", MachineOrder = ["b", "gone"] }, () => changes++);
        Assert.Equal(["b", "a"], editor.Order.Select(m => m.Id));
        Assert.Equal("Load return → Module 2 → Module 1 → Load supply", editor.TopologyLine);

        editor.SelectedMachine = editor.Order[1];
        editor.MoveUpCommand.Execute(null);
        // The first move puts a at the top. The second has nowhere to go, and the change count
        // shows it raises no change.
        editor.MoveUpCommand.Execute(null);
        Assert.Equal("Load return → Module 1 → Module 2 → Load supply", editor.TopologyLine);
        Assert.Equal(1, changes);

        // A flow of 0 is rejected, and the message starts with the editor's title.
        editor.CommonFlow = "0";
        Assert.Equal("Evaporator / chilled water: enter a positive common flow in kg/s, or leave it blank for an unfinished draft.",
            Assert.Throws<InvalidOperationException>(editor.Capture).Message);
        // The value is formatted in the current culture so the editor reads it as 2.5 on any
        // machine locale.
        editor.CommonFlow = 2.5.ToString(CultureInfo.CurrentCulture);
        var plan = editor.Capture();
        // The captured order follows the moves, and a series loop captures no hydraulics.
        Assert.Equal(["a", "b"], plan.MachineOrder);
        Assert.Equal(2.5, plan.CommonFlowKgPerSecond);
        Assert.Null(plan.Hydraulics);
    }

    [Fact]
    public void Pressure_flow_needs_a_pump_and_an_independent_arrangement_drops_shared_services()
    {
        var editor = Editor(new PlantAssemblyWaterLoop { Arrangement = "Series" }, () => { });
        Assert.False(editor.UsePressure);
        // Switching to parallel without a water service turns pressure-driven flow on.
        editor.Arrangement = "Parallel";
        Assert.True(editor.UsePressure);
        Assert.Equal("Select the pump command's machine and I/O output.", Assert.Throws<InvalidOperationException>(editor.Capture).Message);

        editor.UseSharedTower = true;
        // Independent loops clear pressure flow, the shared tower and the connection together.
        // Capture then leaves both hydraulics and the shared tower null.
        editor.Arrangement = "Independent";
        Assert.False(editor.UsePressure || editor.UseSharedTower || editor.IsConnected);
        var plan = editor.Capture();
        Assert.Null(plan.Hydraulics);
        Assert.Null(plan.SharedTower);
    }
}
