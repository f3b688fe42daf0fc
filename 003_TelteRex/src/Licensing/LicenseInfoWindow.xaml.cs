/*
 * Shows the application license in a WPF window: a status card with icon, colours and message, a
 * grid of license details, and a list of usage actions with whether the current edition permits
 * each. When the window loads, LoadLicenseInfo picks a license from the manager, runs one of three
 * status painters (no license, expired, valid) and then fills the detail fields. The order matters
 * because later steps overwrite text and visibility set by earlier ones. The change button opens a
 * modal entry dialog on the same manager and repeats the load when it succeeds.
 */
using TelteRex.Helpers;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TelteRex.Licensing
{
    /// <summary>
    /// Interaction logic for LicenseInfoWindow.xaml
    /// </summary>
    public partial class LicenseInfoWindow : Window
    {
        /// <summary>
        /// Source of every value shown. It is read again on each load, so a license changed through
        /// the entry dialog appears when the window reloads.
        /// </summary>
        private readonly LicenseManager _licenseManager;

        /// <summary>
        /// Parameterless form that takes the application-wide manager from App; the other
        /// constructor accepts one explicitly.
        /// </summary>
        public LicenseInfoWindow()
        {
            InitializeComponent();
            _licenseManager = App.LicenseManager;

            // Filling is deferred to Loaded, so it runs against the initialized named elements
            // when the window is shown.
            Loaded += (s, e) => LoadLicenseInfo();
        }

        public LicenseInfoWindow(LicenseManager licenseManager)
        {
            InitializeComponent();
            _licenseManager = licenseManager;

            Loaded += (s, e) => LoadLicenseInfo();
        }

        private void LoadLicenseInfo()
        {
            // Falls back to the license data of the stored validation result. A license that
            // failed validation can then still have its details shown, even though it is not the
            // current license.
            var license = _licenseManager.CurrentLicense
                ?? _licenseManager.StoredValidationResult?.LicenseData;

            // This case is checked first and wins over any license found above. It reuses the
            // no-license visuals, then replaces the heading and message with the required-license
            // text naming the current product version.
            if (_licenseManager.RequiresLicenseForWorkspace)
            {
                ShowNoLicenseState();
                StatusText.Text = LocalizationResourceHelper.GetString("License_RequiredHeading", "License required");
                StatusMessage.Text = string.Format(LocalizationResourceHelper.GetString("License_OtherRelease", "A license covering QuavoDor {0} is required to run the simulation."), LicenseReleaseInfo.CurrentProductVersion);
                // With a license, PopulateLicenseDetails replaces the Starter placeholders written
                // by ShowNoLicenseState. Without one, only name and type become a dash, and the
                // other fields keep their dash placeholders.
                if (license != null)
                {
                    PopulateLicenseDetails(license);
                }
                else
                {
                    CustomerNameText.Text = LicenseTypeText.Text = "—";
                }

                // Must come after both ShowNoLicenseState and PopulateLicenseDetails, because each
                // of them makes the features card visible.
                FeaturesCard.Visibility = Visibility.Collapsed;
                return;
            }

            if (license == null)
            {
                ShowNoLicenseState();
                return;
            }

            // Check if license is valid
            if (!license.IsValid())
            {
                // Either painter only sets the status card; the detail fields are filled
                // afterwards in both cases.
                ShowExpiredLicenseState(license);
            }
            else
            {
                ShowValidLicenseState(license);
            }

            // Populate license details
            PopulateLicenseDetails(license);
        }

        /// <summary>
        /// Paints the card green, then picks the message by license type. Each type has its own
        /// threshold: 7 days for Trial, 14 for Evaluation, 30 for the remaining timed types, and
        /// none for Unlimited.
        /// </summary>
        private void ShowValidLicenseState(LicenseData license)
        {
            StatusIcon.Text = "\uE73E"; // Checkmark icon
            StatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69)); // Green
            StatusText.Text = "License Active";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69));
            StatusCard.Background = new SolidColorBrush(Color.FromRgb(212, 237, 218)); // Light green
            StatusCard.BorderBrush = new SolidColorBrush(Color.FromRgb(195, 230, 203));

            if (license.LicenseType == LicenseType.Trial)
            {
                var daysRemaining = license.DaysRemaining();
                // At 7 days or fewer, the green styling just set is overwritten with amber warning
                // styling. For example, 3 days gives "expires in 3 days", and 1 gives "expires in
                // 1 day" through the plural check.
                if (daysRemaining <= 7)
                {
                    StatusMessage.Text = $"Trial license - expires in {daysRemaining} day{(daysRemaining != 1 ? "s" : "")}. Consider upgrading.";
                    StatusIcon.Text = "\uE7BA"; // Warning icon
                    StatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7));
                    StatusText.Text = "Trial Expiring Soon";
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(133, 100, 4));
                    StatusCard.Background = new SolidColorBrush(Color.FromRgb(255, 243, 205));
                    StatusCard.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 238, 186));
                }
                else
                {
                    StatusMessage.Text = $"Trial license is active. {daysRemaining} day{(daysRemaining != 1 ? "s" : "")} remaining.";
                }
            }
            else if (license.LicenseType == LicenseType.Evaluation)
            {
                var daysRemaining = license.DaysRemaining();
                // Above 14 days the message reads as active with a count. At 14 or fewer it is
                // phrased as an expiry notice, while the card stays green.
                StatusMessage.Text = daysRemaining > 14
                    ? $"Evaluation license is active. {daysRemaining} day{(daysRemaining != 1 ? "s" : "")} remaining."
                    : $"Evaluation license - expires in {daysRemaining} day{(daysRemaining != 1 ? "s" : "")}.";
            }
            else if (license.LicenseType == LicenseType.Unlimited)
            {
                StatusMessage.Text = "Your perpetual license is active. This license never expires.";
            }
            else
            {
                var daysRemaining = license.DaysRemaining();
                // Covers OneYear and any type not handled above; the day count appears only once
                // 30 or fewer days remain.
                StatusMessage.Text = daysRemaining > 30
                    ? "Your license is active and in good standing."
                    : $"Your license is active but expires in {daysRemaining} day{(daysRemaining != 1 ? "s" : "")}.";
            }
        }

        /// <summary>
        /// Paints the red state for a license that failed IsValid, labelled Starter. When an
        /// expiration date exists, the message says how long ago the license ended.
        /// </summary>
        private void ShowExpiredLicenseState(LicenseData license)
        {
            StatusIcon.Text = "\uE711"; // X icon
            StatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Red
            StatusText.Text = "Starter";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(114, 28, 36));
            StatusCard.Background = new SolidColorBrush(Color.FromRgb(248, 215, 218)); // Light red
            StatusCard.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 198, 203));

            if (license.ExpirationDate.HasValue)
            {
                // TimeSpan.Days counts whole days and drops the remainder, so a license that ended
                // 36 hours ago reads as 1 day.
                var daysSinceExpiration = (DateTime.UtcNow - license.ExpirationDate.Value).Days;
                StatusMessage.Text = $"This license expired {daysSinceExpiration} day{(daysSinceExpiration != 1 ? "s" : "")} ago. Starter permits learning and evaluation only; renew for commercial testing or project delivery.";
            }
            else
            {
                StatusMessage.Text = "This license has expired. Starter permits learning and evaluation only; renew for commercial testing or project delivery.";
            }
        }

        /// <summary>
        /// Paints the gray Starter state and resets every detail field to a placeholder, then lists
        /// usage actions for the manager's current edition. Callers that need other text overwrite
        /// fields after this call.
        /// </summary>
        private void ShowNoLicenseState()
        {
            StatusIcon.Text = "\uE7BA"; // Warning icon
            StatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(108, 117, 125)); // Gray
            StatusText.Text = "Starter";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(108, 117, 125));
            StatusCard.Background = new SolidColorBrush(Color.FromRgb(233, 236, 239)); // Light gray
            StatusCard.BorderBrush = new SolidColorBrush(Color.FromRgb(222, 226, 230));
            StatusMessage.Text = LocalizationResourceHelper.GetString("License_StarterReady", "Starter is ready. No activation is needed to start working.");

            // Clear all license details
            CustomerNameText.Text = "Starter";
            LicenseTypeText.Text = LocalizationResourceHelper.GetString("License_StarterIncluded", "Included · no expiry");
            IssueDateText.Text = "-";
            ExpirationDateText.Text = "-";
            LicenseIdText.Text = "-";
            DaysRemainingText.Text = "-";
            DurationText.Text = "-";
            ProductVersionText.Text = "-";
            ReleaseYearText.Text = "-";
            MaintenanceUntilText.Text = "-";

            FeaturesCard.Visibility = Visibility.Visible;
            // Each row reads as the action name, a dash and its permission text; for example, an
            // authoring action shows "Engineering required" when the edition cannot author.
            FeaturesListBox.ItemsSource = LicenseUsageActionCatalog.All
                .Select(c => c.Name + " — " + LicenseUsageActionCatalog.GetStatusText(
                    _licenseManager.Edition, c.RequiresAuthoring))
                .ToList();

            NoFeaturesText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Copies the license fields into the detail grid, substituting readable text for empty or
        /// missing values, and colours the days-remaining value by urgency. The status card is left
        /// untouched.
        /// </summary>
        private void PopulateLicenseDetails(LicenseData license)
        {
            // Customer Name
            CustomerNameText.Text = string.IsNullOrEmpty(license.CustomerName) 
                ? "Not specified" 
                : license.CustomerName;

            // License Type · edition
            var edition = license.Edition ?? LicenseEditionPolicy.GetDisplayName(_licenseManager.Edition);
            var typeText = license.LicenseType switch
            {
                LicenseType.Trial => "Trial",
                LicenseType.Evaluation => "Evaluation",
                LicenseType.OneYear => "One Year",
                LicenseType.Unlimited => "Unlimited (Perpetual)",
                _ => "Unknown"
            };
            // Joins the license's own edition name, or the display name of the manager's resolved
            // edition when the license has none, with the type label, separated by a middle dot.
            LicenseTypeText.Text = edition + " · " + typeText;

            // Issue Date
            IssueDateText.Text = license.IssueDate.ToLocalTime().ToString("MMMM dd, yyyy");

            // Expiration Date
            if (license.ExpirationDate.HasValue)
            {
                ExpirationDateText.Text = license.ExpirationDate.Value.ToLocalTime().ToString("MMMM dd, yyyy");
            }
            else
            {
                ExpirationDateText.Text = "Never (Perpetual)";
                ExpirationDateText.FontWeight = FontWeights.SemiBold;
                ExpirationDateText.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69));
            }

            // License ID
            LicenseIdText.Text = string.IsNullOrEmpty(license.LicenseId) 
                ? "Not available" 
                : license.LicenseId;

            // Duration
            DurationText.Text = GetDurationDisplay(license);
            ProductVersionText.Text = string.IsNullOrWhiteSpace(license.ProductVersion)
                ? "Any compatible version" : license.ProductVersion;
            // A blank product version or missing release year means the license is not tied to
            // one, so "Any" text is shown instead of a dash.
            ReleaseYearText.Text = license.ReleaseYear?.ToString() ?? "Any release year";
            MaintenanceUntilText.Text = license.MaintenanceUntil.HasValue
                ? LicenseReleaseInfo.MaintenanceDay(license.MaintenanceUntil.Value)
                    .ToString("MMMM dd, yyyy")
                : "Not specified";

            // Days Remaining
            var daysRemaining = license.DaysRemaining();
            // DaysRemaining uses -1 for no expiry and 0 for expired; any positive count is shown
            // with a plural-aware unit.
            if (daysRemaining == -1)
            {
                DaysRemainingText.Text = "Unlimited";
                DaysRemainingText.FontWeight = FontWeights.SemiBold;
                DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69));
            }
            else if (daysRemaining == 0)
            {
                DaysRemainingText.Text = "Expired";
                DaysRemainingText.FontWeight = FontWeights.SemiBold;
                DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(220, 53, 69));
            }
            else
            {
                // Urgency bands are 1 to 7 days amber, 8 to 30 orange, and default styling above
                // 30; for example, 20 days shows orange.
                DaysRemainingText.Text = $"{daysRemaining} day{(daysRemaining != 1 ? "s" : "")}";
                
                // Color code based on urgency
                if (daysRemaining <= 7)
                {
                    DaysRemainingText.FontWeight = FontWeights.SemiBold;
                    DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // Amber
                }
                else if (daysRemaining <= 30)
                {
                    DaysRemainingText.FontWeight = FontWeights.SemiBold;
                    DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange
                }
            }

            // Populate features - always show the feature list
            FeaturesCard.Visibility = Visibility.Visible;
            FeaturesListBox.ItemsSource = LicenseUsageActionCatalog.All
                .Select(c => c.Name + " — " + LicenseUsageActionCatalog.GetStatusText(
                    _licenseManager.Edition, c.RequiresAuthoring))
                .ToList();

            NoFeaturesText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Unlimited is tested first, so a signed duration on such a license is not shown.
        /// Otherwise it returns the signed day count, or a notice that the license carries none.
        /// </summary>
        private static string GetDurationDisplay(LicenseData license)
        {
            if (license.LicenseType == LicenseType.Unlimited)
            {
                return "Unlimited";
            }
            
            if (license.DurationDays.HasValue)
            {
                var days = license.DurationDays.Value;
                return $"{days} day{(days != 1 ? "s" : "")}";
            }
            
            return "Not signed in this license";
        }

        private void ChangeLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // Open license entry window
            var licenseWindow = new LicenseEntryWindow(_licenseManager)
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool, and only an explicit true reloads and confirms.
            // Cancelling or closing the dialog leaves the shown data as it was.
            if (licenseWindow.ShowDialog() == true)
            {
                // Reload the license information
                LoadLicenseInfo();
                MessageBox.Show(
                    "License updated successfully!",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
