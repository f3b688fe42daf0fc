/*
 * Holds the application license in memory, keeps it in step with what is stored on disk, and
 * describes which usage actions each edition allows. SetPublicKey must be called first; until it
 * creates the validator, loading and activation return false. LoadStoredLicense validates through
 * the release activation store when one exists, or straight from the key file.
 * ValidateAndStoreLicense validates a new key and writes it through a temp file. The current
 * license, the last result and the store's restricted flag drive derived properties such as
 * RequiresLicenseForWorkspace, Edition and the status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TelteRex.Licensing
{
    /// <summary>
    /// Loads, validates, stores and clears the application license
    /// </summary>
    public class LicenseManager
    {
        private static readonly string LocalData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);

        private readonly string _legacyLicenseFilePath;
        /// <summary>
        /// Created only when a legacy key path is given, so every use of the store depends on that
        /// path being set.
        /// </summary>
        private readonly ReleaseActivationStore _store;
        /// <summary>
        /// Filled by the store during LoadStoredLicense and read by CanRequestTrial.
        /// </summary>
        private SetupLicenseNotice _notice;
        /// <summary>
        /// Set when this instance has written a key, which points EffectiveKeyPath at the release
        /// key file; it is cleared on every load.
        /// </summary>
        private bool _activatedHere;
        private LicenseValidator? _validator = null;
        private LicenseData? _currentLicense = null;
        private LicenseValidationResult? _lastValidationResult = null;
        private readonly string _licenseFilePath;
        private readonly bool _enableTimeManipulationDetection;

        /// <summary>True when no valid license exists and no Starter/evaluation window remains.</summary>
        public bool RequiresLicenseForWorkspace =>
            !HasValidLicense && (_store?.Restricted ?? false);

        /// <summary>True once a standard release has started Starter.</summary>
        public bool HasUsedTrial => _store?.TrialUsed ?? false;
        /// <summary>
        /// Without a store, HasUsedTrial is false and RequiresLicenseForWorkspace is false, so this
        /// is always true.
        /// </summary>
        internal bool CanRequestTrial => !HasUsedTrial &&
            (!RequiresLicenseForWorkspace || _notice == SetupLicenseNotice.TrialAvailable);
        /// <summary>
        /// The conditional binds looser than ??. So after an activation here the path is the
        /// release key file; otherwise it is the store's selected path, and only when that is null
        /// the policy's choice between the release and legacy paths.
        /// </summary>
        internal string EffectiveKeyPath => _currentLicense != null && _activatedHere
            ? _licenseFilePath : _store?.SelectedPath
            ?? ReleaseLicensePolicy.EffectiveKeyPath(_licenseFilePath, _legacyLicenseFilePath);

        /// <summary>
        /// Unlike LastValidationResult, a failed activation does not overwrite this, so it keeps
        /// describing what was loaded or last saved. The info window falls back to its license
        /// data.
        /// </summary>
        public LicenseValidationResult? StoredValidationResult { get; private set; }

        /// <summary>
        /// Default constructor uses the release key path under %LocalAppData%
        /// </summary>
        public LicenseManager()
            : this(
                ReleaseLicensePolicy.ReleaseKeyPath(LocalData, LicenseReleaseInfo.CurrentProductVersion),
                enableTimeManipulationDetection: true,
                legacyLicenseFilePath: ReleaseLicensePolicy.KeyPath(LocalData))
        {
        }

        private string _publicKey = string.Empty;

        /// <summary>
        /// Constructor with explicit key paths
        /// </summary>
        internal LicenseManager(
            string licenseFilePath,
            bool enableTimeManipulationDetection,
            string? legacyLicenseFilePath = null)
        {
            _licenseFilePath = licenseFilePath;
            _legacyLicenseFilePath = legacyLicenseFilePath;
            // With no legacy path there is no store. The single given file is then read and
            // deleted directly, and the workspace is never restricted.
            if (legacyLicenseFilePath != null) _store = new ReleaseActivationStore(licenseFilePath, legacyLicenseFilePath);
            _enableTimeManipulationDetection = enableTimeManipulationDetection;
        }

        /// <summary>
        /// Sets the public key for validation
        /// </summary>
        public void SetPublicKey(string publicKey)
        {
            _publicKey = publicKey;
            // Rebuilds the validator with machine binding on and the time-detection setting chosen
            // at construction; a license already loaded is not re-validated.
            _validator = new LicenseValidator(publicKey, enableMachineBinding: true, 
                                              _enableTimeManipulationDetection);
        }

        /// <summary>
        /// Gets the currently active license
        /// </summary>
        public LicenseData? CurrentLicense => _currentLicense;

        /// <summary>
        /// Gets the last validation result
        /// </summary>
        public LicenseValidationResult? LastValidationResult => _lastValidationResult;

        /// <summary>
        /// Checks if a valid license is available
        /// </summary>
        public bool HasValidLicense => _currentLicense != null && _currentLicense.IsValid();

        /// <summary>Feature entitlement described by the active signed license.</summary>
        public LicenseEdition Edition => LicenseEditionPolicy.Resolve(_currentLicense);

        /// <summary>
        /// Checks if the current license is a trial
        /// </summary>
        public bool IsTrial => HasValidLicense && _currentLicense?.LicenseType == LicenseType.Trial;

        /// <summary>
        /// Gets days remaining on the license
        /// </summary>
        public int DaysRemaining => _currentLicense?.DaysRemaining() ?? 0;

        /// <summary>
        /// Load and validate the stored license
        /// </summary>
        public bool LoadStoredLicense()
        {
            if (_validator == null)
                return false;

            // These are reset before reading, so a failed load leaves no license and
            // EffectiveKeyPath no longer prefers a key activated by this instance.
            _currentLicense = null;
            _activatedHere = false;
            try
            {
                // With a store, Inspect receives Validate as a callback and also sets _notice;
                // without one, the file at EffectiveKeyPath is read and validated directly.
                _lastValidationResult = _store != null
                    ? _store.Inspect(Validate, true, out _notice)
                    : Validate(File.ReadAllText(EffectiveKeyPath));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only file access errors become an invalid result; other exceptions reach the
                // caller.
                _lastValidationResult = LicenseValidationResult.Invalid(ex.Message);
            }
            // Recorded whether valid or not, so callers can still show the data of a rejected
            // license.
            StoredValidationResult = _lastValidationResult;

            if (!_lastValidationResult.IsValid)
                return false;

            _currentLicense = _lastValidationResult.LicenseData;
            return true;
        }

        /// <summary>
        /// When the failure message mentions a forward time jump, the tracked time is reset and the
        /// key is validated once more, and that second result is returned as is.
        /// </summary>
        private LicenseValidationResult Validate(string key)
        {
            var result = _validator!.Validate(key);
            if (result.ErrorMessage?.Contains("time jump forward") == true)
            {
                TimeManipulationDetector.ResetTimeTracking();
                return _validator.Validate(key);
            }
            return result;
        }

        /// <summary>
        /// Activate a new license
        /// </summary>
        public bool ValidateAndStoreLicense(string licenseKey)
        {
            if (_validator == null)
                return false;

            // A rejected key returns false with _lastValidationResult giving the reason, and
            // leaves the current license and StoredValidationResult unchanged.
            _lastValidationResult = Validate(licenseKey);

            if (!_lastValidationResult.IsValid)
                return false;

            try
            {
                // The store is prepared before the key file is written. If either step throws a
                // file error, the key does not become current and the error replaces the last
                // result.
                _store?.PrepareActivation(licenseKey, _lastValidationResult.LicenseData!);
                WriteReleaseKey(licenseKey);
                _activatedHere = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _lastValidationResult = LicenseValidationResult.Invalid(
                    $"Could not save the license: {ex.Message}");
                return false;
            }
            StoredValidationResult = _lastValidationResult;
            _currentLicense = _lastValidationResult.LicenseData;
            return true;
        }

        /// <summary>
        /// Same as ValidateAndStoreLicense
        /// </summary>
        public bool ActivateNewLicense(string licenseKey)
        {
            return ValidateAndStoreLicense(licenseKey);
        }

        private void WriteReleaseKey(string text)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath)!);
            // The key is written to a uniquely named temp file and then moved over the target with
            // overwrite. The finally block removes the temp file if the move did not happen;
            // File.Delete ignores a path that no longer exists.
            var temp = _licenseFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, text);
                File.Move(temp, _licenseFilePath, true);
            }
            finally { File.Delete(temp); }
        }

        /// <summary>
        /// Checks if a specific feature is enabled.
        /// </summary>
        public bool HasFeature(string featureName)
        {
            // Allows any feature that LicenseFeatures marks as implemented unless the workspace is
            // restricted; the edition is not consulted.
            return !RequiresLicenseForWorkspace && LicenseFeatures.IsImplementedFeature(featureName);
        }

        /// <summary>
        /// Clear the current license.
        /// </summary>
        public void ClearLicense()
        {
            // Without a store, the key file is simply deleted. With a store, a valid or required
            // license marks the store required and overwrites the key with empty text; otherwise
            // nothing on disk changes. The in-memory license and both results are dropped in every
            // case.
            if (_legacyLicenseFilePath == null)
            {
                File.Delete(_licenseFilePath);
            }
            else if (HasValidLicense || RequiresLicenseForWorkspace)
            {
                _store.MarkRequired();
                WriteReleaseKey(string.Empty);
            }
            _currentLicense = null;
            _lastValidationResult = null;
            StoredValidationResult = null;
        }

        /// <summary>
        /// Gets the status message for display
        /// </summary>
        public string GetStatusMessage()
        {
            // Checks run in order of precedence: required, then no license, then expired, then
            // active. For example, a OneYear license with 40 days left ends with "(Annual - 40
            // days remaining)".
            if (RequiresLicenseForWorkspace)
                return "A license covering this release is required.";
            if (_currentLicense == null)
                return "Starter - learning and evaluation; all tools included";

            if (!_currentLicense.IsValid())
                return "License expired - Starter remains available with all tools";

            var typeText = _currentLicense.LicenseType switch
            {
                LicenseType.Trial => "Trial",
                LicenseType.Evaluation => "Evaluation",
                LicenseType.OneYear => "Annual",
                LicenseType.Unlimited => "Unlimited",
                _ => "Unknown"
            };

            if (_currentLicense.LicenseType == LicenseType.Unlimited)
            {
                return $"{Edition} · Licensed to: {_currentLicense.CustomerName} ({typeText})";
            }
            else
            {
                var daysRemaining = _currentLicense.DaysRemaining();
                return $"{Edition} · Licensed to: {_currentLicense.CustomerName} ({typeText} - {daysRemaining} days remaining)";
            }
        }
    }

    /// <summary>
    /// Fixed catalog of usage actions, each flagged by whether it changes the prepared project.
    /// </summary>
    public static class LicenseUsageActionCatalog
    {
        /// <summary>
        /// The expression body builds a new array on every access, so the localized text is looked
        /// up again each time. The first six actions use an existing preparation; the last four are
        /// authoring actions.
        /// </summary>
        public static IReadOnlyList<LicenseUsageAction> All => new[]
        {
            Row("Open", "Open, activate and run", "Use an existing .quavodor project.", false),
            Row("Connection", "Local connections", "Review TCP and serial transport settings for this computer.", false),
            Row("RunTests", "Run prepared tests", "Execute the project's prepared Plant Test and fault scenarios.", false),
            Row("Evidence", "Monitor and export results", "Record trends, inspect results and export test evidence.", false),
            Row("Copy", "Copy a prepared project", "Create an unchanged copy of the opened project file.", false),
            Row("TestedCopy", "Save a tested project", "Save completed test evidence with the unchanged tested preparation.", false),
            Row("Design", "Create or edit system design", "Change equipment, topology, mappings and system logic.", true),
            Row("Behavior", "Edit behavior models", "Create or change the models used by the prepared system.", true),
            Row("TestAuthoring", "Create or edit test scenarios", "Change test phases, criteria and scheduled fault scenarios.", true),
            Row("SaveDesign", "Save changed preparation", "Save a new or modified system into a .quavodor project.", true),
        };

        /// <summary>
        /// The Evaluation edition gets the evaluation-only text for every action. Otherwise,
        /// non-authoring actions are permitted, and authoring actions are permitted only where
        /// CanAuthorPreparation allows the edition.
        /// </summary>
        public static string GetStatusText(LicenseEdition edition, bool requiresAuthoring)
            => edition == LicenseEdition.Evaluation
                ? TelteRex.Helpers.LocalizationResourceHelper.GetString("License_EvaluationOnly", "Evaluation only")
                : !requiresAuthoring || LicenseEditionPolicy.CanAuthorPreparation(edition)
                    ? TelteRex.Helpers.LocalizationResourceHelper.GetString("License_Permitted", "Permitted")
                    : TelteRex.Helpers.LocalizationResourceHelper.GetString("License_EngineeringRequired", "Engineering required");

        /// <summary>
        /// Resource keys are built from the id: Design gives License_Action_Design and
        /// License_Action_Design_Description, with the English text passed as the default.
        /// </summary>
        private static LicenseUsageAction Row(string id, string name, string description, bool authoring)
            => new(id, TelteRex.Helpers.LocalizationResourceHelper.GetString("License_Action_" + id, name), TelteRex.Helpers.LocalizationResourceHelper.GetString("License_Action_" + id + "_Description", description), authoring);
    }
}
