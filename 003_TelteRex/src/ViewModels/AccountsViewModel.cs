/*
 * Backs the account page by exposing account and sign-in settings and a set of license display
 * strings as bindable properties, along with commands to copy the license key and open license
 * details. The constructor fills the license strings once through LoadLicenseInfo. That method
 * combines the license service's validity, customer name, type and features with the license
 * manager's current license, which supplies the expiry. ViewLicenseDetails shows a modal window
 * and then reloads, so the page reflects changes made while the window was open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Licensing;
using TelteRex.Services;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TelteRex.ViewModels
{
    public partial class AccountsViewModel : ViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private readonly ILicenseService _licenseService;
        
        /// <summary>
        /// The toolkit generates a public UserName property with change notification from this
        /// field, and every [ObservableProperty] field below follows the same pattern, which is why
        /// the class is partial.
        /// </summary>
        [ObservableProperty]
        private string _userName = "Jordan";
        
        [ObservableProperty]
        private string _userEmail = "jordan@mail.example";
        
        [ObservableProperty]
        private string _accountType = "Administrator";
        
        [ObservableProperty]
        private bool _syncEnabled = true;
        
        [ObservableProperty]
        private bool _passwordRequired = true;
        
        [ObservableProperty]
        private bool _pinEnabled;
        
        [ObservableProperty]
        private bool _windowsHelloEnabled;
        
        // License Information
        [ObservableProperty]
        private string _licenseStatus = string.Empty;
        
        /// <summary>
        /// Starts gray, and LoadLicenseInfo replaces it with green, red or yellow for a valid
        /// license, no license, or an exception.
        /// </summary>
        [ObservableProperty]
        private Brush _licenseStatusColor = Brushes.Gray;
        
        [ObservableProperty]
        private string _licensedTo = string.Empty;
        
        [ObservableProperty]
        private string _licenseTypeDisplay = string.Empty;
        
        [ObservableProperty]
        private string _licenseExpiration = string.Empty;
        
        [ObservableProperty]
        private string _licensedFeatures = string.Empty;
        
        /// <summary>
        /// Set as the first step of each load, before the license check, so it is filled even when
        /// no license is valid.
        /// </summary>
        [ObservableProperty]
        private string _machineId = string.Empty;
        
        /// <summary>
        /// License strings load here, so both services must be usable at construction. An exception
        /// during loading becomes an ERROR status instead of failing construction.
        /// </summary>
        public AccountsViewModel(ISettingsService settingsService, ILicenseService licenseService)
        {
            _settingsService = settingsService;
            _licenseService = licenseService;
            
            Title = "Account";
            
            // Load license information
            LoadLicenseInfo();
        }
        
        [RelayCommand]
        private void ChangePassword()
        {
        }
        
        [RelayCommand]
        private void SetupPin()
        {
            // Only flips the flag the view binds to, and no PIN is stored here.
            PinEnabled = true;
        }
        
        [RelayCommand]
        private void SetupWindowsHello()
        {
            WindowsHelloEnabled = true;
        }
        
        [RelayCommand]
        private void ManageAccount()
        {
        }
        
        /// <summary>
        /// Copies the raw text of the key file at the manager's effective path. A missing file
        /// gives a warning box, and any read or clipboard exception is caught and shown as an error
        /// box.
        /// </summary>
        [RelayCommand]
        private void CopyLicense()
        {
            try
            {
                var licensePath = App.LicenseManager.EffectiveKeyPath;
                if (File.Exists(licensePath))
                {
                    string keyContent = File.ReadAllText(licensePath);
                    Clipboard.SetText(keyContent);
                    MessageBox.Show("License key copied to clipboard!", "Success", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("No license file found.", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error copying license: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, after which the strings are reloaded so
        /// changes made in the window appear here.
        /// </summary>
        [RelayCommand]
        private void ViewLicenseDetails()
        {
            if (App.LicenseManager.CurrentLicense == null)
            {
                MessageBox.Show("No license is currently activated.", "No License", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            // Show the license info window
            var licenseInfoWindow = new LicenseInfoWindow(App.LicenseManager);
            licenseInfoWindow.ShowDialog();
            
            // Refresh license info when window closes
            LoadLicenseInfo();
        }
        
        /// <summary>
        /// If the service reports a valid license but the manager has no current license, expiry
        /// and features keep their earlier values, which are empty on the first load. In the catch
        /// branch only status, color and LicensedTo change, so the other fields keep their earlier
        /// values.
        /// </summary>
        private void LoadLicenseInfo()
        {
            try
            {
                // Get machine ID
                MachineId = HardwareFingerprint.GetMachineId();
                
                if (_licenseService.HasValidLicense)
                {
                    LicenseStatus = "ACTIVE";
                    LicenseStatusColor = new SolidColorBrush(Color.FromRgb(40, 167, 69)); // Green
                    LicensedTo = _licenseService.CustomerName;
                    LicenseTypeDisplay = _licenseService.LicenseType;
                    
                    var currentLicense = App.LicenseManager.CurrentLicense;
                    if (currentLicense != null)
                    {
                        if (currentLicense.ExpirationDate.HasValue)
                        {
                            // Converted to local time, then shown with the full month name, a
                            // two-digit day and a four-digit year.
                            var expDate = currentLicense.ExpirationDate.Value.ToLocalTime();
                            LicenseExpiration = expDate.ToString("MMMM dd, yyyy");
                            
                            var daysRemaining = currentLicense.DaysRemaining();
                            // The countdown is appended only within the last 30 days: 12 remaining
                            // adds " (12 days remaining)", while 45, 0 or a negative count leaves
                            // the date alone.
                            if (daysRemaining <= 30 && daysRemaining > 0)
                            {
                                LicenseExpiration += $" ({daysRemaining} days remaining)";
                            }
                        }
                        else
                        {
                            LicenseExpiration = "Never (Perpetual License)";
                        }
                        
                        // Show licensed features
                        var features = _licenseService.GetLicensedFeatures();
                        // An empty feature list is shown as all features enabled rather than as a
                        // blank field.
                        if (features.Count > 0)
                        {
                            LicensedFeatures = string.Join(", ", features.Select(f => LicenseFeatures.GetDisplayName(f)));
                        }
                        else
                        {
                            LicensedFeatures = "All features enabled";
                        }
                    }
                }
                else
                {
                    // Every license field is overwritten here, so nothing from an earlier licensed
                    // load remains.
                    LicenseStatus = "NO LICENSE";
                    LicenseStatusColor = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Red
                    LicensedTo = "Unlicensed User";
                    LicenseTypeDisplay = "None";
                    LicenseExpiration = "N/A";
                    LicensedFeatures = "Trial / Limited features";
                }
            }
            catch (Exception ex)
            {
                LicenseStatus = "ERROR";
                LicenseStatusColor = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // Yellow
                LicensedTo = $"Error: {ex.Message}";
            }
        }
    }
}
