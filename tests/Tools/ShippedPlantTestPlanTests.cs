using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The Phase 10 validation starts from the checked-in Plant Test plan, which ships in the
/// program's Configuration/PlantTests folder.
/// </summary>
public class ShippedPlantTestPlanTests
{
    [Fact]
    public void The_checked_in_plan_ships_and_passes_point_preflight_against_the_io_catalog()
    {
        using var runtime = new SystemIntegrationRuntimeService();
        var registry = new SystemPointRegistry();
        _ = new SystemPointFoundationService(registry, runtime);
        var plans = new PlantTestPlanService(registry);

        Assert.True(File.Exists(plans.DefaultPlanPath), plans.DefaultPlanPath);
        var validation = plans.Validate(plans.LoadDefaultOrCreate(), preflight: true);
        Assert.True(validation.Succeeded, string.Join("; ", validation.Diagnostics.Select(item => item.Code)));
    }
}
