using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class PlantTestPreviewViewModelTests
{
    // No licence is installed for the tests, so the preview service refuses every calculation.
    private sealed class NoLicense : ILicenseService
    {
        public bool HasValidLicense => false;
        public bool IsTrial => false;
        public int DaysRemaining => 0;
        public string CustomerName => "";
        public string LicenseType => "";
        public bool IsFullLicense => false;
        public event EventHandler? LicenseChanged { add { } remove { } }
        public bool HasFeature(string featureName) => false;
        public List<string> GetLicensedFeatures() => [];
        public List<string> GetUnlicensedFeatures() => [];
        public bool IsFeatureLocked(string featureName) => true;
        public string GetLicenseStatusMessage() => "";
        public bool DetectTimeManipulation() => false;
        public bool DetectDebugging() => false;
        public void NotifyLicenseChanged() { }
    }

    [Fact]
    public void A_loaded_draft_keeps_project_values_read_only_and_seeds_assumptions_only_with_engineering_access()
    {
        var project = new SystemIntegrationProjectPackage { SchemaVersion = "10.0", System = new() { Id = "chiller", Name = "Chiller" } };
        project.SystemDesign = new() { Basis = new() { CoolingCapacityKw = 2100, EvaporatorLeavingCelsius = 6.67 } };
        var plan = new PlantTestPlan { RequiredIntegrationProjectId = "chiller" };
        var preview = new PlantTestPreviewViewModel(new PlantTestPreviewService(new NoLicense()), () => project, () => plan);

        preview.ReloadCommand.Execute(null);

        Assert.True(preview.HasDraft);
        Assert.Equal("NotCalculated", preview.State);
        var load = preview.Inputs.Single(f => f.Key == "DesignLoadKw");
        Assert.True(load.IsReadOnly);
        Assert.False(preview.Inputs.Single(f => f.Key == "ScanSeconds").IsReadOnly);
        // The target comes only from the project, so it gets no editor.
        Assert.DoesNotContain(preview.Inputs, f => f.Key == "TargetCelsius");

        // Without Engineering access no assumption is seeded and nothing can be calculated.
        preview.UseLabAssumptionsCommand.Execute(null);
        Assert.Equal("", preview.Inputs.Single(f => f.Key == "ScanSeconds").Text);
        Assert.False(preview.CanCalculate);
    }
}
