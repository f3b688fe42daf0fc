using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using TelteRex.Helpers;
using TelteRex.Licensing;

namespace TelteRex.Services;

/// <summary>
/// Simple license service providing basic license access for features
/// </summary>
public class LicenseService : ILicenseService, IDisposable
{
    private readonly LicenseManager _licenseManager;
    private DateTime _lastKnownTime;
    private readonly DispatcherTimer? _expiryTimer;

    /// <summary>
    /// Event fired when license changes
    /// </summary>
    public event EventHandler? LicenseChanged;

    public LicenseService() : this(App.LicenseManager, true)
    {
    }

    internal LicenseService(TelteRex.Licensing.LicenseManager licenseManager, bool monitorExpiry = false)
    {
        _licenseManager = licenseManager;
        _lastKnownTime = DateTime.UtcNow;
        // Snapshot taken before the timer starts, so the first tick compares against the state at
        // construction and fires only on a real change.
        _lastLicenseState = GetLicenseState();

        // Monitor license expiry so a trial that lapses while the app is open locks
        // features without waiting for re-activation. Raises LicenseChanged.
        if (monitorExpiry && Application.Current != null)
        {
            // Only the public constructor turns monitoring on; the internal one leaves it off by
            // default, so tests can drive RefreshLicenseState directly without a dispatcher.
            _expiryTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            _expiryTimer.Tick += OnExpiryTick;
            _expiryTimer.Start();
        }
    }

    /// <summary>
    /// Overwritten in the constructor; the empty initializer never survives construction.
    /// </summary>
    private string _lastLicenseState = string.Empty;

    /// <summary>
    /// Checks if current session has a valid license
    /// </summary>
    public bool HasValidLicense => _licenseManager.HasValidLicense;

    /// <summary>
    /// Checks if current license is a trial
    /// </summary>
    public bool IsTrial => _licenseManager.IsTrial;

    /// <summary>
    /// Gets the number of days remaining in license
    /// </summary>
    public int DaysRemaining => _licenseManager.DaysRemaining;

    /// <summary>Active product tier (Starter / Professional / Standard / Enterprise).</summary>
    public LicenseEdition Edition => _licenseManager.Edition;

    /// <summary>Display label for the active edition.</summary>
    public string EditionName => LicenseEditionPolicy.GetDisplayName(Edition);

    /// <summary>
    /// Whether this session may author, edit, or save a data preparation workspace.
    /// </summary>
    public bool CanAuthorPreparation => !_licenseManager.RequiresLicenseForWorkspace &&
                                        LicenseEditionPolicy.CanAuthorPreparation(Edition);

    /// <summary>
    /// True when the active license predates the Starter/Professional/Standard/Enterprise
    /// edition model (no edition field in the license blob). Such licenses retain their
    /// previous unrestricted capabilities rather than being treated as Starter entitlement.
    /// </summary>
    public bool IsLegacyLicense =>
        HasValidLicense && (_licenseManager.CurrentLicense?.Edition == null) && !IsTrial;

    /// <summary>Edition/capability sentence for the About dialog and license surfaces.</summary>
    public string UsageDescription
    {
        get
        {
            // Legacy licenses have no edition, so Edition would fall back to a tier and understate
            // what they are entitled to.
            if (IsLegacyLicense)
                return LocalizationResourceHelper.GetString("License_UsageLegacy", "Existing license terms apply. All tools are available.");
            return LicenseEditionPolicy.GetUsageDescription(Edition);
        }
    }

    /// <summary>
    /// Gets the customer name from active license
    /// </summary>
    public string CustomerName
    {
        get
        {
            // The Starter tier shows in place of a customer name when no license is valid.
            if (!HasValidLicense)
                return "Starter";

            // Relies on HasValidLicense implying CurrentLicense is set.
            return _licenseManager.CurrentLicense!.CustomerName;
        }
    }

    /// <summary>
    /// Gets the license type (Trial, Evaluation, Annual, Perpetual)
    /// </summary>
    public string LicenseType
    {
        get
        {
            if (!HasValidLicense)
                return LocalizationResourceHelper.GetString("License_StarterIncluded", "Included · no expiry");

            return _licenseManager.CurrentLicense!.LicenseType switch
            {
                TelteRex.Licensing.LicenseType.Trial => "Trial",
                TelteRex.Licensing.LicenseType.Evaluation => "Evaluation",
                TelteRex.Licensing.LicenseType.OneYear => "Annual",
                TelteRex.Licensing.LicenseType.Unlimited => "Perpetual",
                _ => "Unknown"
            };
        }
    }

    /// <summary>
    /// Checks if the user has a full license (all visible features unlocked)
    /// </summary>
    public bool IsFullLicense => LicenseFeatures.VisibleFeatures.All(feature => HasFeature(feature.Name));

    /// <summary>
    /// Recomputes the state snapshot after a synchronous license change and raises
    /// <see cref="LicenseChanged"/>. The dispatcher monitor would catch this within
    /// half a minute; activation should feel immediate.
    /// </summary>
    public void NotifyLicenseChanged()
    {
        // Refresh the snapshot before raising, so a handler that calls RefreshLicenseState does
        // not raise again for the same change.
        _lastLicenseState = GetLicenseState();
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Includes DaysRemaining, so a trial raises LicenseChanged once a day as the count drops, not
    /// only on expiry. Example: "True|Professional|True|3|&lt;id&gt;" becomes "...|2|..." the next
    /// day.
    /// </summary>
    private string GetLicenseState() =>
        $"{HasValidLicense}|{Edition}|{IsTrial}|{DaysRemaining}|{_licenseManager.CurrentLicense?.LicenseId}";

    private void OnExpiryTick(object? sender, EventArgs e) => RefreshLicenseState();

    /// <summary>
    /// Re-evaluates whether the license snapshot changed (e.g. a trial expired) and,
    /// if so, raises <see cref="LicenseChanged"/>.
    /// </summary>
    internal void RefreshLicenseState()
    {
        if (GetLicenseState() != _lastLicenseState)
        {
            NotifyLicenseChanged();
        }
    }

    /// <summary>
    /// Disposes the license-expiry polling timer created by the constructor so the
    /// <see cref="System.Windows.Threading.DispatcherTimer"/> is stopped and its Tick
    /// handler no longer roots this instance for the application lifetime.
    /// </summary>
    public void Dispose()
    {
        // Only the public constructor with a running application creates a timer; otherwise there
        // is nothing to release.
        if (_expiryTimer == null)
            return;

        _expiryTimer.Stop();
        _expiryTimer.Tick -= OnExpiryTick;
    }

    /// <summary>
    /// Checks if a specific feature is available in current license
    /// </summary>
    /// <param name="featureName">The exact feature name to check</param>
    /// <returns>True if feature is licensed, false if locked</returns>
    public bool HasFeature(string featureName)
    {
        return _licenseManager.HasFeature(featureName);
    }

    /// <summary>
    /// Checks if a specific feature is locked (not available) in current license
    /// </summary>
    /// <param name="featureName">The exact feature name to check</param>
    /// <returns>True if feature is locked, false if licensed</returns>
    public bool IsFeatureLocked(string featureName)
    {
        return !HasFeature(featureName);
    }

    /// <summary>
    /// Gets list of all features currently licensed
    /// </summary>
    public List<string> GetLicensedFeatures()
    {
        return LicenseFeatures.VisibleFeatures.Where(f => HasFeature(f.Name)).Select(f => f.Name).ToList();
    }

    /// <summary>
    /// Gets list of all features NOT available in current license
    /// </summary>
    public List<string> GetUnlicensedFeatures()
    {
        // Unlicensed is computed as the complement of the licensed list, so the two lists always
        // partition VisibleFeatures.
        var licensedFeatures = GetLicensedFeatures();
        return LicenseFeatures.VisibleFeatures
            .Where(f => !LicenseFeatures.IsFeatureLicensed(licensedFeatures, f.Name))
            .Select(f => f.Name)
            .ToList();
    }

    /// <summary>
    /// Gets a user-friendly license status message
    /// </summary>
    public string GetLicenseStatusMessage()
    {
        return _licenseManager.GetStatusMessage();
    }

    /// <summary>
    /// Detects if system time was suspiciously manipulated (basic tampering detection)
    /// </summary>
    /// <returns>True if suspicious time jump detected</returns>
    public bool DetectTimeManipulation()
    {
        var currentTime = DateTime.UtcNow;

        // If current time is earlier than last known time,
        // someone turned back the system clock (trial bypass attempt)
        if (currentTime < _lastKnownTime.AddSeconds(-5))
        {
            return true; // Suspicious time manipulation detected
        }

        // The reference time is updated only when no jump is seen, so once the clock goes back
        // every later call keeps reporting it until time passes the old mark again.
        _lastKnownTime = currentTime;
        return false; // Normal operation
    }

    /// <summary>
    /// Checks if a debugger is attached to the current process
    /// </summary>
    /// <returns>True if suspicious debugging detected</returns>
    public bool DetectDebugging()
    {
        // Basic check: detect attached debugger
        return Debugger.IsAttached;
    }
}
