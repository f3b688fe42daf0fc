/*
 * Builds a project package with a two-node graph and runs the integration logic CLI on it. Export
 * must write text logic naming the project and both nodes. Compile must refuse the bare template,
 * and bad or missing arguments give nonzero exit codes.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// --export-integration-logic and --compile-integration-logic as App.OnStartup runs them. Export
/// reads a project as saved; compile validates its template first, so a bare project is refused.
/// </summary>
public class IntegrationLogicToolTests
{
    [Fact]
    public void A_project_graph_exports_to_text_logic_and_an_unvalidated_template_writes_no_compiled_project()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        string In(string name) => Path.Combine(directory, name);
        // Tool services come from the same provider the tool uses, which is disposed when the test
        // ends.
        using var services = ToolServices.Create();
        // The current topology from the topology service makes the package look like a project as
        // the program saves it.
        var package = new SystemIntegrationProjectPackage { System = new() { Id = "plant", Name = "Plant" }, PlantTopology = services.GetRequiredService<PlantIntegrationTopologyService>().Current };
        package.Integration.ProjectId = "water-loop";
        package.Integration.Graph.Nodes.AddRange([
            new() { Id = "setpoint", Kind = VisualGraphNodeKind.Constant, DisplayName = "Setpoint", Value = 6.5, UnitId = "degC" },
            new() { Id = "limit", Kind = VisualGraphNodeKind.Block, BlockType = "Limit", Parameters = { ["Maximum"] = 12 } }]);
        package.Integration.Graph.Links.Add(new() { Id = "link-1", SourceNodeId = "setpoint", SourcePort = "Value", TargetNodeId = "limit", TargetPort = "Input" });
        // The project file is the package serialized as plain JSON.
        File.WriteAllText(In("plant.quavodor"), JsonSerializer.Serialize(package));
        var tool = services.GetRequiredService<IntegrationLogicCliService>();
        string[] export = ["--export-integration-logic", "--project", In("plant.quavodor"), "--output", In("plant.modbuslogic")];

        Assert.True(tool.CanHandle(export));
        Assert.Equal(0, tool.Run(export));
        var logic = File.ReadAllText(In("plant.modbuslogic"));
        // The exported logic must name the project id and both node ids.
        Assert.Contains("PROJECT \"water-loop\"", logic);
        Assert.Contains("setpoint", logic);
        Assert.Contains("limit", logic);
        // A project file that does not exist makes export return 1.
        Assert.Equal(1, tool.Run(["--export-integration-logic", "--project", In("none.quavodor"), "--output", In("none.modbuslogic")]));
        Assert.Equal(1, tool.Run(["--compile-integration-logic", "--logic", In("plant.modbuslogic"), "--template", In("plant.quavodor"), "--output", In("compiled.quavodor")]));
        Assert.False(File.Exists(In("compiled.quavodor")));
        // Leaving out the template and output gives 2, which the tool keeps apart from the 1 of a
        // failed run.
        Assert.Equal(2, tool.Run(["--compile-integration-logic", "--logic", In("plant.modbuslogic")]));
    }
}
