using TelteRex.Licensing;

namespace TelteRex.Services;

/// <summary>
/// Interface for license service - allows for easier testing and dependency injection
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Checks if current session has a valid license
    /// </summary>
    bool HasValidLicense { get; }
    
    /// <summary>
    /// Checks if current license is a trial
    /// </summary>
    bool IsTrial { get; }
    
    /// <summary>
    /// Gets the number of days remaining in license
    /// </summary>
    int DaysRemaining { get; }
    
    /// <summary>
    /// Gets the customer name from active license
    /// </summary>
    string CustomerName { get; }
    
    /// <summary>
    /// Gets the license type (Trial, Evaluation, Annual, Perpetual)
    /// </summary>
    string LicenseType { get; }
    
    /// <summary>
    /// Checks if the user has a full license (all features unlocked)
    /// </summary>
    bool IsFullLicense { get; }
    
    /// <summary>
    /// Checks if a specific feature is available in current license
    /// </summary>
    /// <param name="featureName">The exact feature name to check</param>
    /// <returns>True if licensed, false if locked</returns>
    bool HasFeature(string featureName);
    
    /// <summary>
    /// Gets list of all features currently licensed
    /// </summary>
    List<string> GetLicensedFeatures();
    
    /// <summary>
    /// Gets list of all features NOT licensed (locked features)
    /// </summary>
    List<string> GetUnlicensedFeatures();
    
    /// <summary>
    /// Checks if a specific feature is locked (not available) in current license
    /// </summary>
    /// <param name="featureName">The exact feature name to check</param>
    /// <returns>True if locked, false if licensed</returns>
    bool IsFeatureLocked(string featureName);
    
    /// <summary>
    /// Gets a user-friendly license status message
    /// </summary>
    string GetLicenseStatusMessage();
    
    /// <summary>
    /// Detects if system time was manipulated (basic anti-tampering)
    /// </summary>
    bool DetectTimeManipulation();
    
    /// <summary>
    /// Checks if a debugger is attached (basic anti-tampering)
    /// </summary>
    bool DetectDebugging();
    
    /// <summary>
    /// Event fired when license changes
    /// </summary>
    event EventHandler? LicenseChanged;

    /// <summary>
    /// Raises LicenseChanged right away after a license change the caller made itself, instead of
    /// waiting for a periodic check to notice it.
    /// </summary>
    void NotifyLicenseChanged();

    /// <summary>Active product tier (Starter / Professional / Standard / Enterprise).</summary>
    LicenseEdition Edition => LicenseEdition.Starter;

    /// <summary>
    /// The default members below all derive from Edition, so an implementation that overrides only
    /// Edition still gets a matching name, usage text and authoring permission.
    /// </summary>
    string EditionName => LicenseEditionPolicy.GetDisplayName(Edition);

    string UsageDescription => LicenseEditionPolicy.GetUsageDescription(Edition);

    /// <summary>
    /// Defaults to false, so implementations without legacy handling never grant the unrestricted
    /// legacy capabilities.
    /// </summary>
    bool IsLegacyLicense => false;

    /// <summary>
    /// Defaults to the edition policy alone; LicenseService also requires that the manager not
    /// demand a license for workspaces.
    /// </summary>
    bool CanAuthorPreparation => LicenseEditionPolicy.CanAuthorPreparation(Edition);
}
