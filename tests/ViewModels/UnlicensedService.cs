using TelteRex.Services;

namespace Tests.ViewModels;

/// <summary>A licence that grants nothing, as the program has without a key.</summary>
internal sealed class UnlicensedService : ILicenseService
{
    public bool HasValidLicense => false;
    public bool IsTrial => false;
    public int DaysRemaining => 0;
    public string CustomerName => "";
    public string LicenseType => "";
    public bool IsFullLicense => false;
    public bool HasFeature(string featureName) => false;
    public List<string> GetLicensedFeatures() => [];
    public List<string> GetUnlicensedFeatures() => [];
    public bool IsFeatureLocked(string featureName) => true;
    public string GetLicenseStatusMessage() => "No licence";
    public bool DetectTimeManipulation() => false;
    public bool DetectDebugging() => false;
    public event EventHandler? LicenseChanged;
    public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
}
