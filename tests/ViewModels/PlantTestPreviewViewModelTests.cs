/*
 * Reloads a Plant Test preview whose plan requires the project id "chiller", which matches the
 * project. This yields a draft that is not yet calculated. Inputs taken from the project design
 * are read-only, while lab inputs such as the scan period stay editable. Using lab assumptions
 * without engineering access fills nothing and keeps calculation disabled.
 */
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class PlantTestPreviewViewModelTests
{
    [Fact]
    public void A_loaded_draft_keeps_project_values_read_only_and_seeds_assumptions_only_with_engineering_access()
    {
        var project = new SystemIntegrationProjectPackage { SchemaVersion = "10.0", System = new() { Id = "chiller", Name = "Chiller" } };
        project.SystemDesign = new() { Basis = new() { CoolingCapacityKw = 2100, EvaporatorLeavingCelsius = 6.67 } };
        var plan = new PlantTestPlan { RequiredIntegrationProjectId = "chiller" };
        var preview = new PlantTestPreviewViewModel(new PlantTestPreviewService(new TestLicenseService()), () => project, () => plan);

        preview.ReloadCommand.Execute(null);

        Assert.True(preview.HasDraft);
        Assert.Equal("NotCalculated", preview.State);
        // The design load comes from the project's 2100 kW capacity, so the preview does not let
        // it be changed.
        var load = preview.Inputs.Single(f => f.Key == "DesignLoadKw");
        Assert.True(load.IsReadOnly);
        Assert.False(preview.Inputs.Single(f => f.Key == "ScanSeconds").IsReadOnly);
        // The target comes only from the project, so it gets no editor.
        Assert.DoesNotContain(preview.Inputs, f => f.Key == "TargetCelsius");

        // Without Engineering access no assumption is seeded and nothing can be calculated.
        preview.UseLabAssumptionsCommand.Execute(null);
        // The scan period stays empty because nothing was seeded.
        Assert.Equal("", preview.Inputs.Single(f => f.Key == "ScanSeconds").Text);
        Assert.False(preview.CanCalculate);
    }
}
