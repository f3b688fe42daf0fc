/*
 * Dialog that takes a license key, passes it to a LicenseManager for activation, and reports the
 * outcome inline before closing. Either constructor stores the manager and focuses the key box
 * once the window loads. ActivateButton_Click drives validation and sends each outcome through
 * ShowStatus, which restyles the shared status area. DialogResult tells the caller what happened:
 * true only after a successful activation and a 1.5-second pause, and false for Cancel or the
 * trial link.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TelteRex.Helpers;

namespace TelteRex.Licensing
{
    /// <summary>
    /// Window for entering or updating license keys
    /// </summary>
    public partial class LicenseEntryWindow : Window
    {
        /// <summary>
        /// Set once by a constructor and used by the activation handler for the key check, the
        /// status text and the last validation result.
        /// </summary>
        private readonly LicenseManager _licenseManager;
        private const string PURCHASE_URL = "https://yourwebsite.com/purchase";

        public LicenseEntryWindow()
        {
            InitializeComponent();
            
            // Get LicenseManager from App
            try
            {
                // Any exception raised while reading the App-level manager is replaced by an
                // InvalidOperationException that points to the overload taking the manager
                // directly.
                _licenseManager = App.LicenseManager;
            }
            catch
            {
                throw new InvalidOperationException("LicenseEntryWindow requires a LicenseManager. Either define App.LicenseManager as a static property or use the constructor overload: new LicenseEntryWindow(licenseManager)");
            }
            
            // Focus on the license key input
            Loaded += (s, e) => LicenseKeyTextBox.Focus();
        }

        /// <summary>
        /// Constructor that accepts a LicenseManager instance
        /// </summary>
        public LicenseEntryWindow(LicenseManager licenseManager)
        {
            InitializeComponent();
            // Stored as given, so the App lookup of the parameterless constructor is skipped
            // entirely.
            _licenseManager = licenseManager;
            
            // Focus on the license key input
            Loaded += (s, e) => LicenseKeyTextBox.Focus();
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding whitespace is dropped, so a key of only spaces counts as empty and shows
            // the warning instead of reaching validation.
            string licenseKey = LicenseKeyTextBox.Text.Trim();
            
            if (string.IsNullOrEmpty(licenseKey))
            {
                ShowStatus("Please enter a license key.", StatusType.Warning);
                return;
            }

            // Disable button during validation
            ActivateButton.IsEnabled = false;
            // On success the button stays disabled, so the key cannot be submitted again before
            // the timed close; only the failure paths restore it.
            ActivateButton.Content = "Validating...";

            try
            {
                bool success = _licenseManager.ActivateNewLicense(licenseKey);
                
                if (success)
                {
                    ShowStatus("License activated successfully!\n" + _licenseManager.GetStatusMessage(), StatusType.Success);
                    
                    // Close window after 1.5 seconds
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                    // The timer stops itself on its first tick, so the close runs once, and
                    // DialogResult is set before Close so the caller receives true.
                    timer.Tick += (s, args) =>
                    {
                        timer.Stop();
                        DialogResult = true;
                        Close();
                    };
                    timer.Start();
                }
                else
                {
                    // An expired result takes priority over its error text. If there is no last
                    // result or no message, the generic invalid-key text is shown; for example,
                    // IsExpired true with an ErrorMessage set still shows the renewal text.
                    var errorMsg = _licenseManager.LastValidationResult?.IsExpired == true
                        ? "This license has expired. Please renew your license."
                        : _licenseManager.LastValidationResult?.ErrorMessage ?? "Invalid license key.";
                    
                    ShowStatus(errorMsg, StatusType.Error);
                    ActivateButton.IsEnabled = true;
                    ActivateButton.Content = "Activate License";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from activation are shown in the status area instead of propagating,
                // and the button is restored so the user can retry.
                ShowStatus($"Error validating license: {ex.Message}", StatusType.Error);
                ActivateButton.IsEnabled = true;
                ActivateButton.Content = "Activate License";
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void PurchaseLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address with its default handler; if
                // launching throws, the address is shown in a message box instead.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = PURCHASE_URL,
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show("Please visit: https://yourwebsite.com/purchase", "Purchase License", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void TrialLink_Click(object sender, RoutedEventArgs e)
        {
            // Behaves the same as Cancel and returns false, so the caller cannot tell the two
            // apart from DialogResult alone.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Each call replaces the background, border, icon glyph and both foreground brushes, so no
        /// styling from a previous message carries over.
        /// </summary>
        private void ShowStatus(string message, StatusType type)
        {
            StatusBorder.Visibility = Visibility.Visible;
            StatusText.Text = message;

            switch (type)
            {
                case StatusType.Success:
                    StatusBorder.Background = new SolidColorBrush(Color.FromRgb(212, 237, 218));
                    StatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(195, 230, 203));
                    StatusIcon.Text = "\uE73E";
                    StatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(21, 87, 36));
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(21, 87, 36));
                    break;
                case StatusType.Error:
                    StatusBorder.Background = new SolidColorBrush(Color.FromRgb(248, 215, 218));
                    StatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 198, 203));
                    StatusIcon.Text = "\uE711";
                    StatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(114, 28, 36));
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(114, 28, 36));
                    break;
                case StatusType.Warning:
                // Any unlisted StatusType value also receives the warning styling.
                default:
                    StatusBorder.Background = new SolidColorBrush(Color.FromRgb(255, 243, 205));
                    StatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 238, 186));
                    StatusIcon.Text = "\uE7BA";
                    StatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(133, 100, 4));
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(133, 100, 4));
                    break;
            }
        }

        private enum StatusType
        {
            Success,
            Warning,
            Error
        }
    }
}
