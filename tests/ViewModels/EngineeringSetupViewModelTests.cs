/*
 * Builds a package with one compressor and a design basis but no evaporator water system, and
 * previews it in the engineering setup. Its save delegate throws, so any save attempt fails the
 * test. A pending input error stops the preview. Without one, the preview gives exactly one
 * blocking decision and saving stays disabled. Focusing a decision switches to the tab that holds
 * its inputs. Changing an input afterwards marks the preview as stale.
 */
using TelteRex.Models;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class EngineeringSetupViewModelTests
{
    [Fact]
    public void A_preview_lists_the_decisions_and_a_blocking_one_keeps_the_draft_from_being_saved()
    {
        var package = new SystemIntegrationProjectPackage { SchemaVersion = "10.0", System = new() { Id = "chiller", Name = "Chiller" } };
        package.PlantTopology = new() { Compressors = [new() { Number = 1, StableDeviceId = "compressor-1", Model = "TT300", Refrigerant = "R134a" }] };
        package.SystemDesign = new() { Basis = new() { CoolingCapacityKw = 300, EvaporatorEnteringCelsius = 12, EvaporatorLeavingCelsius = 7 } };
        var setup = new EngineeringSetupViewModel(package, SystemPointDisplayUnitSystem.Metric, (_, _) => throw new InvalidOperationException("No save is expected."));

        // With a field still invalid, the preview lists no decisions at all.
        setup.SetInputErrorCount(1);
        setup.PreviewCommand.Execute(null);
        Assert.Equal("Correct the highlighted numeric fields.", setup.Status);
        Assert.Empty(setup.Decisions);

        setup.SetInputErrorCount(0);
        setup.PreviewCommand.Execute(null);
        // Single with a predicate also proves no second decision blocks.
        var blocking = Assert.Single(setup.Decisions, d => d.BlocksApply);
        Assert.Equal("Configure the Evaporator water system first.", blocking.Message);
        Assert.Equal("1 decision(s) require attention before saving.", setup.Status);
        Assert.False(setup.CanSave);
        // The blocking decision opens tab 1 and the hydraulic review opens tab 2.
        setup.FocusDecisionCommand.Execute(blocking);
        Assert.Equal(1, setup.SelectedTab);
        setup.FocusDecisionCommand.Execute(setup.Decisions.Single(d => d.Code == "HydraulicReview"));
        Assert.Equal(2, setup.SelectedTab);

        setup.Ambient = 30;
        Assert.Equal("Inputs changed. Preview to update the decisions and calculated values.", setup.Status);
    }
}
