/*
 * Holds the Apps page state: a list of installed applications filled in the constructor, three
 * default-application names, and commands the MVVM toolkit generates from the annotated methods.
 * Uninstalling only removes the entry from the bound collection, and the view updates through that
 * collection's change notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class AppsViewModel : ViewModelBase
    {
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// The generated InstalledApps property notifies only when the whole collection is
        /// replaced; adding or removing items notifies through the collection itself.
        /// </summary>
        [ObservableProperty] private ObservableCollection<AppInfo> _installedApps;
        [ObservableProperty] private string _defaultBrowser = "Microsoft Edge";
        [ObservableProperty] private string _defaultEmailClient = "Mail";
        [ObservableProperty] private string _defaultMediaPlayer = "Windows Media Player";

        public AppsViewModel(ISettingsService settingsService)
        {
            _settingsService = settingsService;
            Title = "Apps";
            
            InstalledApps = new ObservableCollection<AppInfo>
            {
                new AppInfo { Name = "Microsoft Edge", Size = "120 MB", InstallDate = "2024-01-15" },
                new AppInfo { Name = "Microsoft Office", Size = "2.5 GB", InstallDate = "2024-01-20" },
                new AppInfo { Name = "Visual Studio Code", Size = "350 MB", InstallDate = "2024-02-01" },
                new AppInfo { Name = "Spotify", Size = "150 MB", InstallDate = "2024-02-10" },
                new AppInfo { Name = "Discord", Size = "180 MB", InstallDate = "2024-02-15" }
            };
        }

        /// <summary>
        /// Generates UninstallAppCommand, whose parameter may be null when the view passes no
        /// selected item.
        /// </summary>
        [RelayCommand]
        private void UninstallApp(AppInfo? app)
        {
            // A null or absent item is ignored, so a repeated or stale command does nothing.
            if (app != null && InstalledApps.Contains(app))
            {
                InstalledApps.Remove(app);
            }
        }

        [RelayCommand]
        private void SetDefaultApps()
        {
        }

        [RelayCommand]
        private void ManageOptionalFeatures()
        {
        }
    }
}
