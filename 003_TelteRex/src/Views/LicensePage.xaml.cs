/*
 * Shows this computer's machine ID, the current license, the edition's permitted actions and a
 * form for requesting and activating a license. The constructor only hooks Loaded and Unloaded.
 * Loaded subscribes to settings and license change events, fills every section and starts a
 * five-second timer that checks for a backwards clock change. Unloaded removes those subscriptions
 * and drops the timer. Activating, clearing and the details window each refresh the page directly
 * and then call NotifyLicenseChanged on the license service. All user-visible text comes from
 * localization keys with English fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TelteRex.Licensing;
using TelteRex.Services;
using TelteRex.Views.Controls;

namespace TelteRex.Views
{
    /// <summary>
    /// Modern License Activation and Management Page
    /// Features modern UI design with comprehensive license information display
    /// </summary>
    public partial class LicensePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Created in StartSecurityChecks each time the page loads. Stopped and set to null on
        /// Unloaded, so a page that loads again gets a fresh timer.
        /// </summary>
        private DispatcherTimer? _securityCheckTimer;
        /// <summary>
        /// Supplies the edition-level view: trial state, edition name, authoring permission and
        /// time-manipulation detection. Its LicenseChanged event drives OnLicenseChanged.
        /// </summary>
        private readonly ILicenseService _licenseService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// May be null. LoadEditionInfo then hides the workspace button, and OpenWorkspace_Click
        /// does nothing.
        /// </summary>
        private readonly INavigationService? _navigationService;
        /// <summary>
        /// Holds the license data itself, the stored and last validation results, trial
        /// eligibility, and activation and clearing.
        /// </summary>
        private readonly LicenseManager _licenseManager;

        /// <summary>
        /// Initializes a new instance of the LicensePage
        /// </summary>
        public LicensePage(ILicenseService licenseService, ISettingsService settingsService, INavigationService? navigationService = null)
            : this(licenseService, settingsService, navigationService, App.LicenseManager)
        {
        }

        /// <summary>
        /// Takes the license manager directly. The public constructor passes App.LicenseManager
        /// through this overload.
        /// </summary>
        internal LicensePage(
            ILicenseService licenseService,
            ISettingsService settingsService,
            INavigationService? navigationService,
            LicenseManager licenseManager)
        {
            // Must run before any named element is touched. Service events are not subscribed
            // here; they are added in Loaded and removed in Unloaded, so they last only while the
            // page is loaded.
            InitializeComponent();

            _licenseService = licenseService;
            _settingsService = settingsService;
            _navigationService = navigationService;
            _licenseManager = licenseManager;

            Loaded += LicensePage_Loaded;
            Unloaded += LicensePage_Unloaded;
        }

        /// <summary>
        /// Lines up the machine-actions and activation-actions rows only when the panel is wide
        /// enough to put the two cards side by side. The null checks keep the handler from running
        /// before the named rows are set.
        /// </summary>
        private void ActivationCards_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not ResponsiveColumnsPanel panel
                || MachineActionsRow == null
                || ActivationActionsRow == null)
            {
                return;
            }

            // The two cards share a row when the width fits two minimum-width columns plus the
            // gap. For example, with MinimumColumnWidth 320 and Gap 16 the threshold is 656, so a
            // width of 700 gives a shared row and 600 stacks the cards.
            bool sameRow = e.NewSize.Width >= (2 * panel.MinimumColumnWidth) + panel.Gap;
            string? primaryActions = sameRow ? "LicensePrimaryActions" : null;
            // Both rows get the same group name, so they size together within the enclosing
            // shared-size scope. A null group lets each stacked card size on its own.
            MachineActionsRow.SharedSizeGroup = ActivationActionsRow.SharedSizeGroup = primaryActions;
        }

        #region Event Handlers

        /// <summary>
        /// Handles page loaded event
        /// </summary>
        private void LicensePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription even if Loaded fires again
            // without an Unloaded in between.
            _settingsService.SettingsChanged -= OnSettingsChanged;
            _settingsService.SettingsChanged += OnSettingsChanged;

            _licenseService.LicenseChanged -= OnLicenseChanged;
            _licenseService.LicenseChanged += OnLicenseChanged;

            // Machine info is loaded first, because CreateLicenseRequest later reads MachineIdText
            // for the request body.
            LoadMachineInfo();
            LoadLicenseInfo();
            LoadFeatureList();
            StartSecurityChecks();
        }

        /// <summary>
        /// Handles page unloaded event
        /// </summary>
        private void LicensePage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Undoes the Loaded subscriptions and stops the timer, so the services and the
            // dispatcher no longer call into this page after it leaves the visual tree.
            _settingsService.SettingsChanged -= OnSettingsChanged;
            _licenseService.LicenseChanged -= OnLicenseChanged;
            _securityCheckTimer?.Stop();
            _securityCheckTimer = null;
        }

        /// <summary>
        /// Handles settings change event
        /// </summary>
        private void OnSettingsChanged(object? sender, EventArgs e)
        {
            // A settings change refreshes the machine ID as well as the license sections.
            LoadMachineInfo();
            LoadLicenseInfo();
            LoadFeatureList();
        }

        /// <summary>
        /// A license change refreshes only the license sections; the machine ID is left as it is.
        /// </summary>
        private void OnLicenseChanged(object? sender, EventArgs e)
        {
            LoadLicenseInfo();
            LoadFeatureList();
        }

        /// <summary>
        /// Builds the edition header in two passes. First come values from the license service: a
        /// trial shows the edition with a trial suffix and the days left, a valid license shows its
        /// type, and otherwise the Starter message appears. Then two cases overwrite parts of that:
        /// the workspace requires a license, or a trial is running that was already used before.
        /// </summary>
        private void LoadEditionInfo()
        {
            // With IsTrial true, an edition name of "Engineering" becomes "Engineering trial"
            // through the format string.
            EditionNameText.Text = _licenseService.IsTrial
                ? FormatText("License_EditionTrialFormat", "{0} trial", _licenseService.EditionName)
                : _licenseService.EditionName;
            EditionUsageText.Text = _licenseService.UsageDescription;
            StarterPermissionsSummary.Visibility = _licenseService.Edition == LicenseEdition.Starter
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The test-permissions summary is shown whenever the edition cannot author
            // preparation, whatever the edition is.
            TestPermissionsSummary.Visibility = _licenseService.CanAuthorPreparation
                ? Visibility.Collapsed
                : Visibility.Visible;

            EditionPeriodText.Text = _licenseService.IsTrial
                ? FormatText("License_TrialPeriodFormat", "{0} days remaining. After the trial, Starter keeps every tool available.", _licenseService.DaysRemaining)
                : _licenseService.HasValidLicense
                    ? _licenseService.LicenseType
                    : GetText("License_StarterReady", "Starter is ready. No activation is needed to start working.");

            // When a license is required for the workspace, the workspace button, the same-tools
            // text and the features card are all hidden together.
            bool requiresLicense = _licenseManager.RequiresLicenseForWorkspace;
            WorkspaceButton.Visibility = requiresLicense || _navigationService == null
                ? Visibility.Collapsed
                : Visibility.Visible;
            SameToolsText.Visibility = FeaturesCard.Visibility = requiresLicense ? Visibility.Collapsed : Visibility.Visible;
            // Only used by the else-if below, to pick the trial-ends message.
            bool usedTrial = _licenseManager.HasUsedTrial;
            ((ComboBoxItem)LicenseRequestEdition.Items[0]).IsEnabled = _licenseManager.CanRequestTrial;
            // The first request option is the trial. When a trial can no longer be requested, that
            // option is disabled, and if it is still selected the selection moves to index 2 so a
            // disabled item is not left selected.
            if (!_licenseManager.CanRequestTrial && LicenseRequestEdition.SelectedIndex == 0)
            {
                LicenseRequestEdition.SelectedIndex = 2;
            }
            // Overrides the header, usage and period texts set above and hides both permission
            // summaries. The period text offers the trial only while the manager still allows one.
            if (requiresLicense)
            {
                EditionNameText.Text = GetText("License_RequiredHeading", "License required");
                StarterPermissionsSummary.Visibility = TestPermissionsSummary.Visibility = Visibility.Collapsed;
                EditionUsageText.Text = FormatText("License_OtherRelease", "A license covering QuavoDor {0} is required to run the simulation. You can continue using any older covered release.", LicenseReleaseInfo.CurrentProductVersion);
                EditionPeriodText.Text = !_licenseManager.CanRequestTrial
                    ? GetText("License_RequestPaid", "Request and activate a new license below.")
                    : GetText("License_RequestUpgrade", "Request a signed 14-day Engineering trial or a purchased license below.");
            }
            else if (_licenseService.IsTrial && usedTrial)
            {
                // A trial is running but was already used once. The period text then says a new
                // license will be needed when it ends, instead of the Starter wording set above.
                EditionPeriodText.Text = FormatText("License_UpgradeTrialPeriod", "{0} days remaining. When the trial ends, a new license is required for this release.", _licenseService.DaysRemaining);
            }
        }

        /// <summary>
        /// Does nothing when there is no navigation service; the button is hidden in that case
        /// anyway.
        /// </summary>
        private void OpenWorkspace_Click(object sender, RoutedEventArgs e)
            => _navigationService?.NavigateTo<SystemIntegrationPage>();

        /// <summary>
        /// Creates a pre-filled license request for the Machine ID on this computer.
        /// </summary>
        private (string Subject, string Body) CreateLicenseRequest()
        {
            // Reads the Tag of the selected request option. With no selection or a non-string tag
            // the audience defaults to "Trial".
            string? selectedAudience = (LicenseRequestEdition.SelectedItem as ComboBoxItem)?.Tag as string;
            string audience = selectedAudience ?? "Trial";
            // A tag such as "Team" gives "Team license" and the subject "QuavoDor Team license
            // request". "Trial" maps to the 14-day Engineering trial wording.
            string audienceName = audience == "Trial" ? "14-day Engineering trial" : $"{audience} license";
            string subject = $"QuavoDor {audienceName} request";
            // The body uses CRLF line breaks and takes the machine ID from the displayed text. If
            // LoadMachineInfo failed, the request carries whatever that text block held.
            string body = $"Hello, I would like to request a QuavoDor {audienceName}.\r\n\r\n" +
                          $"Machine ID: {MachineIdText.Text}\r\n" +
                          $"Installed version: {LicenseReleaseInfo.CurrentProductVersion}";
            return (subject, body);
        }

        /// <summary>
        /// Opens the default mail client with the license request.
        /// </summary>
        private void EmailLicenseRequest_Click(object sender, RoutedEventArgs e)
        {
            var (subject, body) = CreateLicenseRequest();
            try
            {
                // EscapeDataString encodes the spaces, colons and CRLF pairs, so the subject and
                // body keep their form inside the mailto URI.
                string uri = "mailto:sales@vendor.example?subject=" +
                             Uri.EscapeDataString(subject) +
                             "&body=" +
                             Uri.EscapeDataString(body);
                // UseShellExecute lets the shell pass the mailto URI to the registered mail
                // handler instead of trying to run it as a file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch
            {
                // Any failure to launch a mail client falls back to putting the same request on
                // the clipboard.
                CopyLicenseRequest_Click(sender, e);
            }
        }

        /// <summary>
        /// Copies the license request so it can be pasted into any mail client.
        /// </summary>
        private void CopyLicenseRequest_Click(object sender, RoutedEventArgs e)
        {
            // Builds the request again from the current selection, so it matches what the email
            // path would send.
            var (subject, body) = CreateLicenseRequest();
            try
            {
                // The clipboard text puts the recipient address first, then the subject, then the
                // body, so it can be pasted as a whole.
                Clipboard.SetText($"sales@vendor.example\r\n{subject}\r\n\r\n{body}");
                ShowStatus(GetText("Release_Copied", "Request copied for sales@vendor.example."), StatusType.Info);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Clipboard access raises ExternalException, for example when another process
                // holds the clipboard. The request is then shown in a dialog so the user can still
                // read it.
                ThemedMessageDialog.Show(Window.GetWindow(this), body, subject, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Starts periodic security checks
        /// </summary>
        private void StartSecurityChecks()
        {
            // A DispatcherTimer ticks on the UI thread, so CheckTimeManipulation can update
            // controls directly.
            _securityCheckTimer = new DispatcherTimer();
            _securityCheckTimer.Interval = TimeSpan.FromSeconds(5);
            _securityCheckTimer.Tick += SecurityCheckTimer_Tick;
            _securityCheckTimer.Start();

            // Initial check
            CheckTimeManipulation();
        }

        /// <summary>
        /// Periodic security check timer tick
        /// </summary>
        private void SecurityCheckTimer_Tick(object? sender, EventArgs e)
        {
            // Runs the same check every five seconds while the page is loaded.
            CheckTimeManipulation();
        }

        /// <summary>
        /// Checks for time manipulation and updates UI if detected
        /// </summary>
        private void CheckTimeManipulation()
        {
            // When detection reports a change, the error status is set. The warning dialog is
            // added only when the license manager reports a valid license.
            bool tampered = _licenseService.DetectTimeManipulation();

            if (tampered)
            {
                ShowStatus(GetText("License_TimeManipulationDetected", "Time manipulation detected: system time has been changed backwards."), StatusType.Error);

                // If license is valid but time was manipulated, show warning
                if (_licenseManager.HasValidLicense)
                {
                    ThemedMessageDialog.Show(
                        Window.GetWindow(this),
                        GetText("License_SecurityAlertMessage", "Time manipulation detected! License may be invalidated for security reasons.\n\nPlease restore your system time."),
                        GetText("License_SecurityAlertTitle", "Security Alert"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Loads and displays machine information
        /// </summary>
        private void LoadMachineInfo()
        {
            try
            {
                // If reading the fingerprint throws, MachineIdText keeps its previous content and
                // the exception message goes to the status bar.
                string machineId = HardwareFingerprint.GetMachineId();
                MachineIdText.Text = machineId;
            }
            catch (Exception ex)
            {
                ShowStatus(FormatText("License_ErrorLoadingMachineInfoFormat", "Error loading machine info: {0}", ex.Message), StatusType.Error);
            }
        }

        /// <summary>
        /// Loads and displays current license information
        /// </summary>
        private void LoadLicenseInfo()
        {
            // Edition info is refreshed first, so the header is current even when the early return
            // below hides the license card.
            LoadEditionInfo();
            // True only when a stored validation result exists and marks the license as outside
            // this release's coverage.
            bool otherReleaseCovered = _licenseManager.StoredValidationResult?.IsOutsideCoverage == true;
            // Falls back to the data in the stored validation result when no current license is
            // loaded, so a license that was read but not accepted can still be displayed.
            var license = _licenseManager.CurrentLicense ?? _licenseManager.StoredValidationResult?.LicenseData;

            // With no license data at all, the detail card is hidden and none of its fields are
            // touched.
            if (license == null)
            {
                // No license - hide license info card
                LicenseInfoCard.Visibility = Visibility.Collapsed;
                return;
            }

            // Show license info card
            LicenseInfoCard.Visibility = Visibility.Visible;

            // Check if license is valid
            bool isValid = license.IsValid();
            // Every detail field is reset to the theme's primary text brush before the
            // status-specific colors are applied, so a red or green from an earlier load does not
            // stay behind. White is used if the resource is missing.
            Brush primaryText = GetBrush("TextFillColorPrimaryBrush", Color.FromRgb(255, 255, 255));
            LicenseStatusText.Foreground = primaryText;
            CustomerNameText.Foreground = primaryText;
            LicenseTypeText.Foreground = primaryText;
            ExpirationText.Foreground = primaryText;
            DaysRemainingText.Foreground = primaryText;
            DurationText.Foreground = primaryText;
            ProductVersionText.Foreground = primaryText;
            ReleaseYearText.Foreground = primaryText;
            MaintenanceUntilText.Foreground = primaryText;
            FeaturesText.Foreground = primaryText;

            // Set status
            if (otherReleaseCovered)
            {
                // Being outside coverage takes precedence over valid or expired, and the status
                // keeps the primary color.
                LicenseStatusText.Text = GetText("License_OtherReleaseStatus", "Outside this release’s coverage");
            }
            else if (isValid)
            {
                LicenseStatusText.Text = GetText("License_StatusActive", "Active");
                LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69)); // Green
            }
            else
            {
                // License is expired
                LicenseStatusText.Text = GetText("License_StatusExpired", "Expired");
                LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Red
            }

            // Set license details
            CustomerNameText.Text = license.CustomerName;
            // Known license types map to localized names; any other value shows its enum name.
            LicenseTypeText.Text = GetLicenseTypeDisplay(license.LicenseType);
            DurationText.Text = GetDurationDisplay(license);
            // A blank or whitespace product version means the license is not tied to one version.
            ProductVersionText.Text = string.IsNullOrWhiteSpace(license.ProductVersion)
                ? GetText("License_ProductVersionAny", "Any compatible version")
                : license.ProductVersion;
            ReleaseYearText.Text = license.ReleaseYear is { } releaseYear
                ? releaseYear.ToString()
                : GetText("License_ReleaseYearAny", "Any release year");

            // MaintenanceDay converts the stored value into the day that is shown as yyyy-MM-dd.
            MaintenanceUntilText.Text = license.MaintenanceUntil is { } maintenanceUntil
                ? LicenseReleaseInfo.MaintenanceDay(maintenanceUntil).ToString("yyyy-MM-dd")
                : GetText("License_MaintenanceUntilUnavailable", "Not specified");

            // Expiration date
            if (license.ExpirationDate.HasValue)
            {
                // The expiration is converted to local time before only the date is formatted, so
                // the day shown follows the user's time zone.
                ExpirationText.Text = license.ExpirationDate.Value.ToLocalTime().ToString("yyyy-MM-dd");
            }
            else
            {
                ExpirationText.Text = GetText("License_ExpirationPerpetual", "Never (Perpetual)");
                ExpirationText.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69)); // Green
            }

            // Days remaining
            int daysRemaining = license.DaysRemaining();
            // DaysRemaining uses -1 for no limit and 0 for expired. For example, 1 shows "1 day
            // remaining" and 5 shows "5 days remaining" in yellow, while 30 keeps the primary
            // color.
            if (daysRemaining == -1)
            {
                DaysRemainingText.Text = GetText("License_DaysUnlimited", "Unlimited");
                DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69)); // Green
            }
            else if (daysRemaining == 0)
            {
                DaysRemainingText.Text = GetText("License_StatusExpired", "Expired");
                DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Red
            }
            else
            {
                DaysRemainingText.Text = daysRemaining == 1
                    ? FormatText("License_DaysRemainingSingularFormat", "{0} day remaining", daysRemaining)
                    : FormatText("License_DaysRemainingPluralFormat", "{0} days remaining", daysRemaining);

                // Warning color for expiring soon (within 7 days)
                if (daysRemaining <= 7)
                {
                    DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // Yellow/Orange
                }
            }

            // Features
            FeaturesText.Text = _licenseManager.RequiresLicenseForWorkspace
                ? GetText("License_RequiredHeading", "License required")
                : LicenseEditionPolicy.GetCoverageDescription(_licenseService.Edition);
        }

        #endregion

        #region Button Click Handlers

        /// <summary>
        /// Copies Machine ID to clipboard
        /// </summary>
        private void CopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            // Copies whatever the machine ID text currently shows, then confirms in both the
            // status bar and a dialog. Any exception only updates the status bar.
            try
            {
                string machineId = MachineIdText.Text;
                Clipboard.SetText(machineId);
                ShowStatus(FormatText("License_MachineIdCopiedStatusFormat", "Machine ID copied to clipboard: {0}", machineId), StatusType.Success);

                ThemedMessageDialog.Show(
                    Window.GetWindow(this),
                    FormatText("License_CopyDialogMessageFormat", "Machine ID copied to clipboard!\n\n{0}\n\nYou can now paste this into an email to your software vendor.", machineId),
                    GetText("License_CopyDialogTitle", "Copied"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowStatus(FormatText("License_ErrorCopyClipboardFormat", "Error copying to clipboard: {0}", ex.Message), StatusType.Error);
            }
        }

        /// <summary>
        /// Handles license activation
        /// </summary>
        private void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // The key is trimmed first, so input that is only whitespace is rejected by the empty
            // check below.
            string licenseKey = LicenseKeyInput.Text.Trim();

            // Validate input
            if (string.IsNullOrEmpty(licenseKey))
            {
                ShowStatus(GetText("License_PleaseEnterLicenseKey", "Please enter a license key."), StatusType.Warning);
                return;
            }

            try
            {
                // Validate and activate license
                bool success = _licenseManager.ActivateNewLicense(licenseKey);

                // On success the page reloads itself before showing the dialog. The license
                // service is notified after the dialog is closed.
                if (success)
                {
                    // The welcome text uses an empty name when the manager has no current license
                    // or the name is null.
                    ShowStatus(FormatText("License_ActivationSuccessStatusFormat", "License activated successfully! Welcome, {0}!", _licenseManager.CurrentLicense?.CustomerName ?? string.Empty), StatusType.Success);

                    // Clear input
                    LicenseKeyInput.Clear();

                    // Reload license info
                    LoadLicenseInfo();
                    LoadFeatureList();

                    // Success message with modern dialog
                    ThemedMessageDialog.Show(
                        Window.GetWindow(this),
                        GetText("License_ActivationSuccessMessage", "License activated successfully!\n\nYour application is now fully licensed."),
                        GetText("License_ActivationSuccessTitle", "Activation Successful"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    _licenseService.NotifyLicenseChanged();
                }
                else
                {
                    // A failed attempt still calls NotifyLicenseChanged before the error is
                    // reported.
                    _licenseService.NotifyLicenseChanged();

                    // An expired result takes precedence. Otherwise the validation error message
                    // is used, and if there is no result or no message the generic invalid-key
                    // text is shown.
                    string error = _licenseManager.LastValidationResult?.IsExpired == true
                        ? GetText("License_ActivationExpiredError", "This license has expired. Please contact your vendor for a new license.")
                        : _licenseManager.LastValidationResult?.ErrorMessage ?? GetText("License_ActivationInvalidError", "Invalid license key.");

                    ShowStatus(error, StatusType.Error);

                    ThemedMessageDialog.Show(
                        Window.GetWindow(this),
                        FormatText("License_ActivationFailedMessageFormat", "License activation failed:\n\n{0}", error),
                        GetText("License_ActivationFailedTitle", "Activation Failed"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown during activation reach only the status bar; no dialog is
                // shown.
                ShowStatus(FormatText("License_ErrorActivatingFormat", "Error activating license: {0}", ex.Message), StatusType.Error);
            }
        }

        /// <summary>
        /// Clears current license (with confirmation)
        /// </summary>
        private void ClearLicense_Click(object sender, RoutedEventArgs e)
        {
            var result = ThemedMessageDialog.Show(
                Window.GetWindow(this),
                GetText("License_ClearConfirmMessage", "Are you sure you want to remove the current license?\n\nYou will need to re-activate with a valid license key."),
                GetText("License_ClearConfirmTitle", "Clear License"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves the license and the input untouched.
            if (result == MessageBoxResult.Yes)
            {
                // After clearing, the page reloads, so LoadLicenseInfo falls back to the stored
                // validation data or hides the card.
                _licenseManager.ClearLicense();
                LicenseKeyInput.Clear();

                ShowStatus(GetText("License_ClearedStatus", "License cleared. Please activate a new license."), StatusType.Warning);
                LoadLicenseInfo();
                LoadFeatureList();
                _licenseService.NotifyLicenseChanged();
            }
        }

        /// <summary>
        /// Shows detailed license information window
        /// </summary>
        private void ViewDetailedInfo_Click(object sender, RoutedEventArgs e)
        {
            // Owner is set so the modal window belongs to the page's window. ShowDialog blocks
            // until it closes.
            var detailsWindow = new LicenseInfoWindow(_licenseManager)
            {
                Owner = Window.GetWindow(this)
            };
            detailsWindow.ShowDialog();
            // NotifyLicenseChanged is called after every close, whatever was done in the details
            // window.
            _licenseService.NotifyLicenseChanged();
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Loads and displays the permitted-action summary.
        /// </summary>
        private void LoadFeatureList()
        {
            // Rebuilds the whole list on each call from the action catalog.
            var features = new List<FeatureDisplayItem>();
            foreach (LicenseUsageAction action in LicenseUsageActionCatalog.All)
            {
                // An action is allowed when it does not need authoring, or when the edition can
                // author preparation.
                bool allowed = !action.RequiresAuthoring || _licenseService.CanAuthorPreparation;
                // The status badge uses the first color only for allowed actions outside the
                // Starter edition. Starter, and any locked action, gets the second color even when
                // the action is allowed.
                features.Add(new FeatureDisplayItem
                {
                    Name = action.Id,
                    DisplayName = action.Name,
                    Description = action.Description,
                    Icon = allowed ? "\uE73E" : "\uE72E", // Check / Lock
                    IsEnabled = allowed,
                    StatusText = LicenseUsageActionCatalog.GetStatusText(_licenseService.Edition, action.RequiresAuthoring),
                    StatusBackground = new SolidColorBrush(allowed && _licenseService.Edition != LicenseEdition.Starter ? Color.FromRgb(32, 115, 63) : Color.FromRgb(139, 88, 0)),
                    StatusForeground = Brushes.White
                });
            }

            // Assigning a new list replaces the previous items completely.
            FeaturesItemsControl.ItemsSource = features;
        }

        /// <summary>
        /// Email link click handler
        /// </summary>
        private void EmailLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // MouseButtonEventArgs derives from RoutedEventArgs, so the link can reuse the email
            // button handler and its clipboard fallback.
            EmailLicenseRequest_Click(sender, e);
        }

        /// <summary>
        /// Website link click handler
        /// </summary>
        private void WebsiteLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens the site through the shell. If that fails, the address is copied to the
            // clipboard and the error is shown in a dialog.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.vendor.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Clipboard.SetText("https://www.vendor.example");
                ThemedMessageDialog.Show(
                    Window.GetWindow(this),
                    FormatText("License_WebsiteFallbackFormat", "URL copied to clipboard.\n\nError opening browser: {0}", ex.Message),
                    GetText("License_WebsiteDialogTitle", "Website"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Gets display text for license type
        /// </summary>
        private static string GetLicenseTypeDisplay(LicenseType licenseType)
        {
            // The default branch keeps newer or unknown license types readable without a
            // localization key.
            return licenseType switch
            {
                LicenseType.Trial => GetText("License_TypeTrial", "Trial"),
                LicenseType.Evaluation => GetText("License_TypeEvaluation", "Evaluation"),
                LicenseType.OneYear => GetText("License_TypeOneYear", "One Year"),
                LicenseType.Unlimited => GetText("License_TypeUnlimited", "Unlimited (Perpetual)"),
                _ => licenseType.ToString()
            };
        }

        /// <summary>
        /// Gets display text for license duration
        /// </summary>
        private static string GetDurationDisplay(LicenseData license)
        {
            // Unlimited licenses skip DurationDays entirely. Otherwise a signed duration of 1
            // gives "1 day", 30 gives "30 days", and no duration gives the not-signed text.
            if (license.LicenseType == LicenseType.Unlimited)
            {
                return GetText("License_DurationUnlimited", "Unlimited");
            }

            int? duration = license.DurationDays;
            if (duration is { } days)
            {
                return days == 1
                    ? FormatText("License_DurationSingularFormat", "{0} day", days)
                    : FormatText("License_DurationPluralFormat", "{0} days", days);
            }

            return GetText("License_DurationUnavailable", "Not signed in this license");
        }

        /// <summary>
        /// Shows status message to user
        /// </summary>
        private void ShowStatus(string message, StatusType type)
        {
            // Makes the status border visible and overwrites the previous message. Nothing in this
            // method hides the border again.
            StatusMessageBorder.Visibility = Visibility.Visible;
            StatusMessageText.Text = message;

            // Set icon and colors based on status type
            var (icon, foregroundKey, backgroundKey) = type switch
            {
                StatusType.Success => ("\uE73E", "SystemFillColorSuccessBrush", "CardSurfaceBackgroundBrush"),
                StatusType.Error => ("\uE711", "SystemFillColorCriticalBrush", "SystemFillColorCriticalBackgroundBrush"),
                StatusType.Warning => ("\uE7BA", "SystemFillColorCautionBrush", "SystemFillColorCautionBackgroundBrush"),
                _ => ("\uE946", "SystemAccentBrush", "CardSurfaceBackgroundBrush")
            };

            StatusIcon.Text = icon;
            // Resource references, not fixed brushes, so the status colors follow a theme change
            // without ShowStatus being called again.
            StatusIcon.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
            StatusMessageText.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
            StatusMessageBorder.SetResourceReference(Border.BorderBrushProperty, foregroundKey);
            StatusMessageBorder.SetResourceReference(Border.BackgroundProperty, backgroundKey);
        }

        /// <summary>Resolves localized user-visible license text.</summary>
        private static string GetText(string key, string fallback)
            => Helpers.LocalizationResourceHelper.GetString(key, fallback);

        /// <summary>Formats localized user-visible license text.</summary>
        private static string FormatText(string key, string fallbackFormat, params object?[] args)
            => Helpers.LocalizationResourceHelper.Format(key, fallbackFormat, args);

        /// <summary>Returns a theme brush from the application resources, with a fallback.</summary>
        private static Brush GetBrush(string key, Color fallbackColor)
            => System.Windows.Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallbackColor);

        /// <summary>
        /// Status message types
        /// </summary>
        private enum StatusType
        {
            Success,
            Error,
            Warning,
            /// <summary>
            /// Info has no case of its own in ShowStatus; it takes the default branch and uses the
            /// accent brush.
            /// </summary>
            Info
        }

        #endregion
    }
}
