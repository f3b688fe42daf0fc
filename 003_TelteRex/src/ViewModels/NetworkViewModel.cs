/*
 * View-model state for a network settings screen, exposed as observable properties and commands.
 * Only AutoConnect and MeteredConnection are loaded from and written back to the settings service;
 * the other values start as fixed defaults and live in memory only. The generated change hooks
 * persist each toggle immediately.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class NetworkViewModel : ViewModelBase
    {
        private readonly ISettingsService _settingsService;

        [ObservableProperty]
        private bool _wiFiEnabled = true;

        [ObservableProperty]
        private bool _bluetoothEnabled = true;

        [ObservableProperty]
        private bool _airplaneModeEnabled = false;

        [ObservableProperty]
        private bool _autoConnect;

        [ObservableProperty]
        private bool _meteredConnection;

        [ObservableProperty]
        private string _selectedNetwork = "Home Network";

        [ObservableProperty]
        private int _signalStrength = 85;

        [ObservableProperty]
        private ObservableCollection<string> _availableNetworks;

        public NetworkViewModel(ISettingsService settingsService)
        {
            _settingsService = settingsService;

            Title = "Network and Internet";
            // The generated setter calls OnAutoConnectChanged only when the value differs from the
            // field, so loading true here also triggers a save, while loading false does not.
            AutoConnect = _settingsService.AutoConnect;
            MeteredConnection = _settingsService.MeteredConnection;

            AvailableNetworks = new ObservableCollection<string>
            {
                "Home Network",
                "Office WiFi",
                "Guest Network",
                "Mobile Hotspot"
            };
        }

        [RelayCommand]
        private void ConnectToNetwork(string networkName)
        {
            // Accepts any name, including one not present in AvailableNetworks.
            SelectedNetwork = networkName;
        }

        [RelayCommand]
        private void ForgetNetwork(string networkName)
        {
            if (AvailableNetworks.Contains(networkName))
            {
                // Removes only the first matching entry if the list holds duplicates.
                AvailableNetworks.Remove(networkName);
            }
        }

        [RelayCommand]
        private void RefreshNetworks()
        {
            // The upper bound is exclusive, so the result falls between 60 and 99.
            SignalStrength = new Random().Next(60, 100);
        }

        partial void OnAutoConnectChanged(bool value)
        {
            _settingsService.AutoConnect = value;
            // Saves on every change, so each toggle is persisted without a separate save step.
            _settingsService.SaveSettings();
        }

        partial void OnMeteredConnectionChanged(bool value)
        {
            _settingsService.MeteredConnection = value;
            _settingsService.SaveSettings();
        }
    }
}
