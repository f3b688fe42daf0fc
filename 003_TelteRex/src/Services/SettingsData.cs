/*
 * Holds the application's persisted user preferences as a plain property bag: appearance, main
 * window placement, notification and system toggles, Modbus connection settings, recently used
 * file and directory paths, compressor counts, per-compressor access codes and selections, and
 * monitor layouts. Its members have no logic of their own, so all reading and writing happens
 * elsewhere.
 */
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services
{
    internal class SettingsData
    {
        public bool IsDarkMode { get; set; }
        public string AccentColor { get; set; }
        public string AccentForegroundColor { get; set; }
        /// <summary>
        /// This flag and the next are nullable, so null is a third state distinct from false; code
        /// reading them must decide what an unset value means.
        /// </summary>
        public bool? UseAutomaticAccentForegroundColor { get; set; }
        public bool? IsLeftMenuExpandedByDefault { get; set; }
        public WindowPlacementSettings MainWindowPlacement { get; set; }

        // Notification and system settings
        public bool ShowNotifications { get; set; }
        public bool AutoStart { get; set; }
        public bool MinimizeToTray { get; set; }
        public string WallpaperPath { get; set; }
        public double Transparency { get; set; }
        public string Language { get; set; }
        public bool AutoConnect { get; set; }
        public bool MeteredConnection { get; set; }
        public bool TelemetryEnabled { get; set; }
        public bool LocationEnabled { get; set; }
        public bool CameraEnabled { get; set; }
        public bool MicrophoneEnabled { get; set; }
        public bool AdvancedMode { get; set; }

        // Modbus connection settings
        public ModbusConnectionSettings IoConnectionSettings { get; set; }
        public string LastPointConfigFilePath { get; set; }
        public string LastPointConfigDirectory { get; set; }
        public string LastSystemIntegrationDirectory { get; set; }
        public string LastSystemIntegrationApplicationDirectory { get; set; }
        public ModbusConnectionSettings CompressorConnectionSettings { get; set; }
        /// <summary>
        /// This property and the next start at 1 rather than 0 whenever nothing assigns them.
        /// </summary>
        public int LiveCompressorCount { get; set; } = 1;
        public int SelectedBehaviorSourceCompressorNumber { get; set; } = 1;

        /// <summary>
        /// None of these lists has an initializer, so each stays null until assigned; readers must
        /// handle null as well as empty.
        /// </summary>
        public List<CompressorAccessCodeSettings> CompressorAccessCodes { get; set; }
        public List<CompressorSelectionSettings> CompressorSelections { get; set; }
        public List<MonitorLayoutProfileSettings> MonitorLayouts { get; set; }
    }
}
