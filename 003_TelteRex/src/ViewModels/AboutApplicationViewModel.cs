/*
 * Fills the properties an About view binds to. Display text comes from localized resources with
 * built-in English fallbacks, and version details come from a VERSION file or the assembly. The
 * constructor seeds every backing field and subscribes to the settings service's SettingsChanged
 * event when a service is given. It then runs RefreshLocalizedText before LoadVersionInfo, so
 * ReleaseType is first derived from the default version and then recomputed once the real version
 * is known. Later settings changes rerun only the text pass, which reuses the loaded Version.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Services;
using System;
using System.Reflection;
using System.IO;

namespace TelteRex.ViewModels
{
    public partial class AboutApplicationViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when built through the parameterless constructor, in which case the text is
        /// localized once and never refreshed.
        /// </summary>
        private readonly ISettingsService? _settingsService;

        [ObservableProperty]
        private string _applicationName;

        [ObservableProperty]
        private string _version;

        [ObservableProperty]
        private string _description;

        [ObservableProperty]
        private string _copyright;

        [ObservableProperty]
        private string _companyName;

        [ObservableProperty]
        private string _trademarkNotice;

        [ObservableProperty]
        private string _websiteUrl;

        [ObservableProperty]
        private string _supportEmail;

        [ObservableProperty]
        private string _paymentProcessorNotice;

        [ObservableProperty]
        private string _termsNotice;

        [ObservableProperty]
        private string _refundNotice;

        [ObservableProperty]
        private string _releaseDate;

        [ObservableProperty]
        private string _buildNumber;

        [ObservableProperty]
        private string _releaseNotes;

        [ObservableProperty]
        private string _releaseType;

        public AboutApplicationViewModel()
            : this(null)
        {
        }

        public AboutApplicationViewModel(ISettingsService? settingsService)
        {
            // Initialize with default values first
            _applicationName = "";
            // Backing fields are assigned directly so every non-nullable string starts set; this
            // raises no change notifications, and most of these values are overwritten by the two
            // calls at the end of the constructor.
            _version = "1.0.0";
            _description = "";
            // Replaced by RefreshLocalizedText with the resource's format string, so this value
            // only lasts until that call.
            _copyright = $"© {DateTime.Now.Year} QuavoDor.example";
            _companyName = "";
            _trademarkNotice = "";
            _websiteUrl = "https://quavodor.example";
            _supportEmail = "info@quavodor.example";
            _paymentProcessorNotice = "";
            _termsNotice = "";
            _refundNotice = "";
            _releaseDate = "";
            _buildNumber = "";
            _releaseNotes = "";
            _releaseType = "";

            _settingsService = settingsService;

            if (_settingsService != null)
            {
                _settingsService.SettingsChanged += OnSettingsChanged;
            }

            RefreshLocalizedText();
            LoadVersionInfo();
        }

        /// <summary>
        /// Reruns only the text pass when settings change; version data is not reloaded here.
        /// </summary>
        private void OnSettingsChanged(object? sender, EventArgs e)
        {
            RefreshLocalizedText();
        }

        /// <summary>
        /// Reassigns each user-facing string through the generated properties so bound views
        /// update; Title is inherited from the base class.
        /// </summary>
        private void RefreshLocalizedText()
        {
            Title = GetResourceString("About_Title", "About QuavoDor");
            ApplicationName = GetResourceString("About_ApplicationName", "QuavoDor™ — Modular HVAC Testing");
            Description = GetResourceString(
                "About_Description",
                "Test external control modules and support the optimization of modular HVAC systems. Evaluate dynamic system points against defined performance requirements, and inject disturbances to assess stability, recovery, and robustness. Use test results to review recommended control timings, improve module coordination, and refine control logic and overall system performance.");
            CompanyName = GetResourceString("About_CompanyName", "Systèmes QuavoDor Inc.");
            TrademarkNotice = GetResourceString("About_TrademarkNotice", "QuavoDor is a trademark of Systèmes QuavoDor Inc.");
            WebsiteUrl = GetResourceString("About_WebsiteUrl", "https://quavodor.example");
            SupportEmail = GetResourceString("About_SupportEmail", "info@quavodor.example");
            PaymentProcessorNotice = GetResourceString(
                "About_PaymentProcessorNotice",
                "Online purchases are planned to be processed by Paddle.com as the merchant of record for payment, tax, refund, and buyer payment-support handling.");
            TermsNotice = GetResourceString(
                "About_TermsNotice",
                "Product use is governed by the QuavoDor website terms and the license terms accepted during purchase or activation.");
            RefundNotice = GetResourceString(
                "About_RefundNotice",
                "Refund and return requests for Paddle orders should use the Paddle receipt, Paddle buyer portal, or support at paddle.net; product support remains available through info@quavodor.example.");
            // The resource value is a composite format string whose {0} receives the current year,
            // so a translated value must keep that single placeholder for string.Format to
            // succeed.
            Copyright = string.Format(
                GetResourceString("About_Copyright", "© {0} Systèmes QuavoDor Inc. All rights reserved."),
                DateTime.Now.Year);
            ReleaseType = DetermineReleaseType(Version);
            ReleaseNotes = GetReleaseNotes();
        }

        private void LoadVersionInfo()
        {
            // Any exception stops the remaining steps, but assignments already made, such as
            // Version, stay in place, and the later properties keep their previous values.
            try
            {
                // Prefer the release VERSION file so downloaded builds show their actual release tag.
                // Builds without this file fall back to the assembly version.
                string versionFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VERSION");
                // The file's whole text, trimmed, becomes Version as it stands, so content like
                // "2.1.0-beta" later yields the Beta release type.
                if (File.Exists(versionFilePath))
                {
                    string versionFromFile = File.ReadAllText(versionFilePath).Trim();
                    Version = versionFromFile;
                }
                else
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    var versionInfo = assembly.GetName().Version;
                    if (versionInfo != null)
                    {
                        Version = $"{versionInfo.Major}.{versionInfo.Minor}.{versionInfo.Build}";
                    }
                }

                // Get build number from assembly
                BuildNumber = GetBuildNumber();

                // Get release date from the license release info
                ReleaseDate = GetReleaseDate();

                // Determine release type based on version number
                ReleaseType = DetermineReleaseType(Version);

                // Generate release notes based on version
                ReleaseNotes = GetReleaseNotes();
            }
            catch
            {
                // Keep default values if version loading fails
            }
        }

        private string GetBuildNumber()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var versionInfo = assembly.GetName().Version;

            // A null version makes the lifted comparison false, and a build of -1 (undefined)
            // fails the test; both cases return "0".
            if (versionInfo?.Build >= 0)
            {
                return $"{versionInfo.Build}";
            }

            return "0";
        }

        private string GetReleaseDate()
        {
            // Formats the licensing release date as year-month-day with a four-digit year.
            return TelteRex.Licensing.LicenseReleaseInfo.CurrentReleaseDateUtc.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Checks run in order and match case-insensitively anywhere in the text, so "0.9.0-beta"
        /// is Beta rather than Development, and any version containing the letters "rc" counts as a
        /// release candidate.
        /// </summary>
        private string DetermineReleaseType(string version)
        {
            if (version.Contains("alpha", StringComparison.OrdinalIgnoreCase))
                return GetResourceString("About_ReleaseTypeAlpha", "Alpha");
            if (version.Contains("beta", StringComparison.OrdinalIgnoreCase))
                return GetResourceString("About_ReleaseTypeBeta", "Beta");
            if (version.Contains("rc", StringComparison.OrdinalIgnoreCase))
                return GetResourceString("About_ReleaseTypeReleaseCandidate", "Release Candidate");
            // Only versions without an earlier marker reach this check, e.g. "0.9.0" becomes
            // Development while "1.0.0" falls through to Stable Release.
            if (version.StartsWith("0.", StringComparison.OrdinalIgnoreCase))
                return GetResourceString("About_ReleaseTypeDevelopment", "Development");

            return GetResourceString("About_ReleaseTypeStable", "Stable Release");
        }

        private string GetReleaseNotes()
        {
            // Returns the same resource text whatever the version is, because the method takes no
            // input.
            return GetResourceString(
                "About_ReleaseNotesInitial",
                "Modular HVAC system testing focused on external control validation and optimization.\n\n• Evaluate dynamic system points against specified performance requirements.\n• Inject disturbances to assess control responses, stability, and recovery.\n• Review recommended response delays, equipment sequences, and staging intervals for external control modules.\n• Identify improvements to module coordination, control logic, and system performance.");
        }

        /// <summary>
        /// Each display string goes through this wrapper, which forwards the key together with the
        /// English fallback to the localization helper.
        /// </summary>
        private static string GetResourceString(string key, string fallback)
        {
            return Helpers.LocalizationResourceHelper.GetString(key, fallback);
        }
    }
}
