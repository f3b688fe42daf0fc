using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// Tools whose run reaches a WPF window, page, view model or screenshot before it writes a report,
/// so only the switch that App.OnStartup hands them can be checked here: each claims its own
/// switch and leaves the water-loop tool's to the tool tried after it.
/// </summary>
public class WpfBoundToolTests
{
    [Fact]
    public void Each_tool_claims_only_its_own_switch()
    {
        using var services = ToolServices.Create();
        var tools = new (Func<string[], bool> CanHandle, string Switch)[]
        {
            (services.GetRequiredService<ModbusSynchronizationValidationCliService>().CanHandle, "--validate-modbus-synchronization"),
            (services.GetRequiredService<SystemArchitectureValidationCliService>().CanHandle, "--validate-system-equipment-protocol-architecture"),
            (services.GetRequiredService<SystemPointExplorerValidationCliService>().CanHandle, "--validate-system-point-explorer"),
            (services.GetRequiredService<SystemIntegrationPhase5ValidationCliService>().CanHandle, "--validate-system-integration-visual-compiler"),
            (services.GetRequiredService<SystemIntegrationPhase6ValidationCliService>().CanHandle, "--validate-system-integration-block-library"),
            (services.GetRequiredService<SystemIntegrationPhase7ValidationCliService>().CanHandle, "--validate-system-integration-raw-modbus"),
            // These two take the Plant Test runner, which needs the licence service App builds on
            // WPF; CanHandle reads only the arguments.
            (((SystemIntegrationPhase10ValidationCliService)RuntimeHelpers.GetUninitializedObject(typeof(SystemIntegrationPhase10ValidationCliService))).CanHandle, "--validate-system-integration-phase10"),
            (((SystemIntegrationPhase11ValidationCliService)RuntimeHelpers.GetUninitializedObject(typeof(SystemIntegrationPhase11ValidationCliService))).CanHandle, "--validate-system-integration-phase11"),
        };

        Assert.All(tools, tool => Assert.True(tool.CanHandle([tool.Switch, "--output-prefix", "report"]), tool.Switch));
        Assert.All(tools, tool => Assert.False(tool.CanHandle(["--validate-system-integration-water-loop"]), tool.Switch));
    }
}
