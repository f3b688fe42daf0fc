using TelteRex.Services;

namespace Tests;

/// <summary>
/// A licence that grants only the features a test names; with none it grants nothing, as the
/// program has without a key.
/// </summary>
internal sealed class TestLicenseService(params string[] features) : ILicenseService
{
    public bool HasValidLicense => features.Length > 0;
    public bool IsTrial => false;
    public int DaysRemaining => 0;
    public string CustomerName => "";
    public string LicenseType => "";
    public bool IsFullLicense => features.Length > 0;
    public bool HasFeature(string featureName) => features.Contains(featureName);
    public List<string> GetLicensedFeatures() => [.. features];
    public List<string> GetUnlicensedFeatures() => [];
    public bool IsFeatureLocked(string featureName) => !HasFeature(featureName);
    public string GetLicenseStatusMessage() => features.Length > 0 ? "" : "No licence";
    public bool DetectTimeManipulation() => false;
    public bool DetectDebugging() => false;
    public event EventHandler? LicenseChanged;
    public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
}
