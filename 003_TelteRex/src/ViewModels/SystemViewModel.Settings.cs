/*
 * Backs the system and simulation settings screen. General toggles are written to the settings
 * service as soon as they change. The table-simulation CSV settings are read once from a
 * simulation configuration object and written back into that same object on each edit. The
 * constructor connects three child view models (training visualizer, CSV trend preview and log
 * candidate builder) to the shared compressors view model through delegates and events. It also
 * keeps one selected behavior source compressor whose identity is pushed to the visualizer.
 * License checks decide which child tools get engineering-tuning access and which navigation
 * commands open their page or show a locked message.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
using TelteRex.Models;
using TelteRex.Views;

namespace TelteRex.ViewModels
{
    /// <summary>
    /// ViewModel for System - handles Notifications, General settings, and Display configuration
    /// </summary>
    public partial class SystemViewModel : ViewModelBase
    {
        public TrainingDataVisualizerViewModel Visualizer { get; }
        public BehaviorCsvTrendPreviewViewModel CsvTrendPreview { get; }
        public BehaviorLogCandidateBuilderViewModel LogCandidateBuilder { get; }
        /// <summary>
        /// Exposes the injected compressors view model itself, so bindings on this view model can
        /// reach the same instance the delegates below call into.
        /// </summary>
        public CompressorsViewModel TrainingVm => _compressorsViewModel;

        public string BehaviorModelLockedMessage =>
            "Behavior models require the Behavior Model feature. Activate it to edit compressor response in Live System.";

        public string SystemIntegrationLockedMessage =>
            "System Integration requires the Engineering Tuning feature. Activate Engineering Tuning to inspect live system points.";

        /// <summary>
        /// Evaluated on every read rather than stored, so RefreshLicensedFeatureAccess raises its
        /// change notification by hand when the license changes.
        /// </summary>
        public bool HasSystemIntegrationAccess => _licenseService.HasFeature("SystemIntegration");

        public string SystemIntegrationAccessToolTip => HasSystemIntegrationAccess
            ? "Open the read-only System Point Explorer."
            : SystemIntegrationLockedMessage;

        /// <summary>
        /// Has no backing field and reads through to the settings service. Settings are saved and
        /// the change is announced only when the new value differs, so binding echoes that set the
        /// same value do not trigger a save.
        /// </summary>
        public bool AdvancedMode
        {
            get => _settingsService.AdvancedMode;
            set
            {
                if (_settingsService.AdvancedMode != value)
                {
                    _settingsService.AdvancedMode = value;
                    _settingsService.SaveSettings();
                    OnPropertyChanged(nameof(AdvancedMode));
                }
            }
        }

        [ObservableProperty] private bool _isBehaviorDataToolsExpanded;

        [ObservableProperty]
        private bool _showNotifications;

        [ObservableProperty]
        private bool _autoStart;

        [ObservableProperty]
        private bool _minimizeToTray;

        [ObservableProperty]
        private string _selectedDisplay = "Display 1";

        [ObservableProperty]
        private string _selectedResolution = "1920 x 1080";

        [ObservableProperty]
        private int _brightness = 75;

        [ObservableProperty]
        private int _volume = 50;

        [ObservableProperty]
        private ObservableCollection<string> _displays;

        [ObservableProperty]
        private ObservableCollection<string> _resolutions;

        private readonly ISettingsService _settingsService;
        private readonly SimulationSettingsLoader _simulationSettingsLoader;
        private readonly SystemDataLoader _systemDataLoader;
        private readonly CompressorsViewModel _compressorsViewModel;
        private readonly INavigationService _navigationService;
        private readonly ILicenseService _licenseService;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Loaded once in LoadSimulationSettings. SaveSimulationSettings copies the
        /// table-simulation fields into this same object and writes the whole object back. If
        /// loading leaves it null or without a TableSimulation section, every save is silently
        /// skipped.
        /// </summary>
        private SimulationConfiguration _simulationConfig;
        /// <summary>
        /// True only inside LoadSimulationSettings. SaveSimulationSettings returns early while it
        /// is set.
        /// </summary>
        private bool _isLoadingSimulationSettings;

        // Table Simulation Settings
        [ObservableProperty]
        private bool _tableSimulationEnabled;

        [ObservableProperty]
        private string _csvFilePath = string.Empty;

        [ObservableProperty]
        private string _csvFileStatus = "No file loaded";

        [ObservableProperty]
        private int _compressorNumber = 1;

        [ObservableProperty]
        private bool _loopWhenFinished = true;

        /// <summary>
        /// Passed unchanged to the loader's row limit in LoadCsvFile and stored in the simulation
        /// configuration. TestCsvFile ignores it and always uses 10.
        /// </summary>
        [ObservableProperty]
        private int? _maxRows;

        [ObservableProperty]
        private int _loadedRows;

        [ObservableProperty]
        private int _loadedColumns;

        [ObservableProperty]
        private double _totalDurationSeconds;

        [ObservableProperty]
        private bool _isFileLoaded;

        /// <summary>
        /// Setting this runs OnSelectedBehaviorSourceCompressorChanged, which persists the
        /// compressor number and forwards the compressor's behavior identity to the visualizer.
        /// </summary>
        [ObservableProperty]
        private CompressorInstanceViewModel? _selectedBehaviorSourceCompressor;

        /// <summary>
        /// Written only by RefreshLicensedFeatureAccess. NavigateToCsvPlayback and
        /// NavigateToTrainedModel check it before navigating.
        /// </summary>
        [ObservableProperty]
        private bool _hasBehaviorModelAccess;

        /// <summary>
        /// True only when the EngineeringTuning feature is licensed and CanAuthorPreparation also
        /// holds. The same value is pushed to all three child view models.
        /// </summary>
        [ObservableProperty]
        private bool _hasEngineeringTuningAccess;

        public SystemViewModel(
            ISettingsService settingsService,
            SimulationSettingsLoader simulationSettingsLoader,
            SystemDataLoader systemDataLoader,
            CompressorsViewModel compressorsViewModel,
            INavigationService navigationService,
            ILicenseService licenseService,
            ILocalizationService localizationService)
        {
            _settingsService = settingsService;
            _simulationSettingsLoader = simulationSettingsLoader;
            _systemDataLoader = systemDataLoader;
            _compressorsViewModel = compressorsViewModel;
            _navigationService = navigationService;
            _licenseService = licenseService;
            _localizationService = localizationService;

            Visualizer = new TrainingDataVisualizerViewModel();
            // The delegates are evaluated each time the preview asks, so they follow later
            // selection changes. With no compressor selected, the number falls back to the saved
            // setting and the type falls back to "TT".
            CsvTrendPreview = new BehaviorCsvTrendPreviewViewModel(() =>
                SelectedBehaviorSourceCompressor?.CompressorNumber
                ?? _settingsService.SelectedBehaviorSourceCompressorNumber,
                () => SelectedBehaviorSourceCompressor?.CompressorType ?? "TT");
            LogCandidateBuilder = new BehaviorLogCandidateBuilderViewModel(
                () => Visualizer.SelectedCompressorType);
            // Opens a candidate's time range from its source file in the trend preview. The label
            // joins the visualizer's current compressor type and the candidate's role token with
            // an underscore, so type A and token B give "A_B".
            LogCandidateBuilder.OpenTrendRequested += candidate =>
                CsvTrendPreview.LoadCsvTrendEstimate(
                    candidate.SourceFilePath,
                    candidate.CompressorNumber,
                    candidate.StartSeconds,
                    candidate.EndSeconds,
                    $"{Visualizer.SelectedCompressorType}_{candidate.RoleFileToken}");
            // After the visualizer saves training data, the compressors view model is told so it
            // can react.
            Visualizer.OnTrainingSaved = () => _compressorsViewModel.HandleTrainingDataSaved();
            // Called once here to set the initial access flags before the subscription below keeps
            // them current.
            RefreshLicensedFeatureAccess();
            _licenseService.LicenseChanged += (_, _) => RefreshLicensedFeatureAccess();
            _localizationService.LanguageChanged += (_, _) => NotifyLocalizedTextChanged();
            // Wire up Fault Manager getter/setter and external algorithm change notification
            Visualizer.GetFaultManagerLimit = (type, alertId, isAlarm) =>
                _compressorsViewModel.GetFaultManagerLimit(type, alertId, isAlarm);
            Visualizer.SetFaultManagerLimit = (type, alertId, isAlarm, value) =>
                _compressorsViewModel.SetFaultManagerLimit(type, alertId, isAlarm, value);
            Visualizer.GetFaultManagerLimitSource = (type, alertId, isAlarm) =>
                _compressorsViewModel.GetFaultManagerLimitSource(type, alertId, isAlarm);
            Visualizer.ApplyBehaviorTableScenarioLimitOverrides = () =>
                _compressorsViewModel.ApplyScenarioLimitOverridesFromBehaviorTables();
            Visualizer.GetSelectedRefrigerant = (type) =>
                _compressorsViewModel.GetSelectedRefrigerant(type);
            // Reverse direction: limit changes made on the compressors side are pushed into the
            // visualizer so both views show the same limits.
            _compressorsViewModel.OnExternalLimitUpdate = (alertId, isAlarm, fmValue) =>
                Visualizer.ApplyExternalLimitUpdate(alertId, isAlarm, fmValue);
            _compressorsViewModel.BehaviorSetupRequested += OnBehaviorSetupRequested;
            // Subscribes to every compressor already present. The CollectionChanged handler adds
            // and removes subscriptions for compressors that come and go later.
            foreach (var compressor in _compressorsViewModel.Compressors)
            {
                compressor.PropertyChanged += OnBehaviorSourceCompressorPropertyChanged;
            }
            _compressorsViewModel.Compressors.CollectionChanged += OnBehaviorSourceCompressorsChanged;
            // Must run after Visualizer exists, because the setter's hook applies the identity to
            // it. If the saved number matches no compressor, the first one is chosen and its
            // number then overwrites the saved setting.
            SelectedBehaviorSourceCompressor = FindSavedBehaviorSourceCompressor();
            // Keep Training Visualizer unit toggle in sync with the application-wide IsApplicationMetricUnit
            Visualizer.IsMetric = _compressorsViewModel.IsApplicationMetricUnit;
            _compressorsViewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CompressorsViewModel.IsApplicationMetricUnit))
                    Visualizer.IsMetric = _compressorsViewModel.IsApplicationMetricUnit;
            };

            Title = "Simulation";
            // The generated hooks run only when a value differs from the field's current value. A
            // stored true therefore triggers one extra save of the same value, while a stored
            // false does not.
            ShowNotifications = _settingsService.ShowNotifications;
            AutoStart = _settingsService.AutoStart;
            MinimizeToTray = _settingsService.MinimizeToTray;

            // Initialize Display Options
            Displays = new ObservableCollection<string> { "Display 1", "Display 2" };
            Resolutions = new ObservableCollection<string>
            {
                "3840 x 2160",
                "2560 x 1440",
                "1920 x 1080",
                "1600 x 900",
                "1366 x 768"
            };

            // Load simulation settings
            LoadSimulationSettings();
        }

        /// <summary>
        /// Passes a language change on to every child view model and to the compressors view model
        /// so their text is rebuilt.
        /// </summary>
        private void NotifyLocalizedTextChanged()
        {
            Visualizer.NotifyLocalizedTextChanged();
            CsvTrendPreview.NotifyLocalizedTextChanged();
            LogCandidateBuilder.NotifyLocalizedTextChanged();
            _compressorsViewModel.NotifyLocalizedTrainingTextChanged();
        }

        /// <summary>
        /// Keeps PropertyChanged subscriptions matched to the collection's contents. It then
        /// re-resolves the selection: if the selected compressor was removed or none was selected,
        /// the saved-or-first compressor is chosen; otherwise the current one is applied again in
        /// case the change affected it.
        /// </summary>
        private void OnBehaviorSourceCompressorsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
            {
                foreach (var compressor in e.OldItems.OfType<CompressorInstanceViewModel>())
                {
                    compressor.PropertyChanged -= OnBehaviorSourceCompressorPropertyChanged;
                }
            }

            if (e.NewItems is not null)
            {
                foreach (var compressor in e.NewItems.OfType<CompressorInstanceViewModel>())
                {
                    compressor.PropertyChanged += OnBehaviorSourceCompressorPropertyChanged;
                }
            }

            if (SelectedBehaviorSourceCompressor is null ||
                !_compressorsViewModel.Compressors.Contains(SelectedBehaviorSourceCompressor))
            {
                SelectedBehaviorSourceCompressor = FindSavedBehaviorSourceCompressor();
            }
            else
            {
                ApplyBehaviorSourceCompressor(SelectedBehaviorSourceCompressor);
            }
        }

        /// <summary>
        /// Prefers the compressor whose number matches the saved setting, then the first
        /// compressor, and returns null for an empty collection. With compressors 1, 2 and 3: saved
        /// 2 gives #2, and saved 5 gives #1.
        /// </summary>
        private CompressorInstanceViewModel? FindSavedBehaviorSourceCompressor()
        {
            return _compressorsViewModel.Compressors.FirstOrDefault(compressor =>
                       compressor.CompressorNumber == _settingsService.SelectedBehaviorSourceCompressorNumber)
                   ?? _compressorsViewModel.Compressors.FirstOrDefault();
        }

        /// <summary>
        /// Only changes on the currently selected compressor, and only to identity-related
        /// properties, cause the visualizer to be updated. Changes on other compressors or to other
        /// properties are ignored.
        /// </summary>
        private void OnBehaviorSourceCompressorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not CompressorInstanceViewModel compressor ||
                compressor != SelectedBehaviorSourceCompressor ||
                !IsBehaviorSourceProperty(e.PropertyName))
            {
                return;
            }

            ApplyBehaviorSourceCompressor(compressor);
        }

        /// <summary>
        /// Lists the five properties that feed ApplyBehaviorSourceCompressor. A property added to
        /// the identity there must be added here too, or edits to it will not reach the visualizer.
        /// </summary>
        private static bool IsBehaviorSourceProperty(string? propertyName)
        {
            return propertyName == nameof(CompressorInstanceViewModel.BehaviorIdentity)
                || propertyName == nameof(CompressorInstanceViewModel.BehaviorTableSourceMode)
                || propertyName == nameof(CompressorInstanceViewModel.CompressorType)
                || propertyName == nameof(CompressorInstanceViewModel.SelectedModel)
                || propertyName == nameof(CompressorInstanceViewModel.SelectedRefrigerant);
        }

        /// <summary>
        /// A compressor not in the collection is swapped for the saved-or-first one. If the
        /// collection is empty, the requested compressor is kept as it is.
        /// </summary>
        private void OnBehaviorSetupRequested(CompressorInstanceViewModel compressor)
        {
            if (!_compressorsViewModel.Compressors.Contains(compressor))
            {
                compressor = FindSavedBehaviorSourceCompressor() ?? compressor;
            }

            SelectedBehaviorSourceCompressor = compressor;
            // Applied explicitly because the property setter does not run its hook when the same
            // compressor is requested again.
            ApplyBehaviorSourceCompressor(compressor);
        }

        /// <summary>
        /// Does nothing for null. When the stored identity's model is "UNKNOWN" in any letter case,
        /// a new identity is built from the compressor's type, selected model and refrigerant with
        /// an unknown lift mode. The visualizer is always told to use the SelectedModel table
        /// source mode, whatever the compressor's own BehaviorTableSourceMode is.
        /// </summary>
        private void ApplyBehaviorSourceCompressor(CompressorInstanceViewModel? compressor)
        {
            if (compressor is null) return;

            var identity = compressor.BehaviorIdentity;
            if (string.Equals(identity.Model, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                identity = CompressorBehaviorIdentity.Create(
                    compressor.CompressorType,
                    compressor.SelectedModel,
                    compressor.SelectedRefrigerant.ToString(),
                    CompressorLiftMode.Unknown);
            }

            Visualizer.SelectBehaviorIdentity(
                identity,
                CompressorBehaviorTableSourceMode.SelectedModel,
                compressor.CompressorNumber);
        }

        /// <summary>
        /// Runs at startup and on every license change. The two notifications are needed because
        /// the system-integration members are computed properties with no setter to raise them.
        /// </summary>
        private void RefreshLicensedFeatureAccess()
        {
            HasBehaviorModelAccess = _licenseService.HasFeature("BehaviorModel");
            HasEngineeringTuningAccess = _licenseService.HasFeature("EngineeringTuning") &&
                                         _licenseService.CanAuthorPreparation;
            OnPropertyChanged(nameof(SystemIntegrationAccessToolTip));
            OnPropertyChanged(nameof(HasSystemIntegrationAccess));
            Visualizer.SetEngineeringTuningAccess(HasEngineeringTuningAccess);
            CsvTrendPreview.SetEngineeringTuningAccess(HasEngineeringTuningAccess);
            LogCandidateBuilder.SetEngineeringTuningAccess(HasEngineeringTuningAccess);
        }

        /// <summary>
        /// Without the feature, an information box is shown and the current page stays open.
        /// </summary>
        [RelayCommand]
        private void NavigateToCsvPlayback()
        {
            if (!HasBehaviorModelAccess)
            {
                MessageBox.Show(BehaviorModelLockedMessage, "Feature Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _navigationService.NavigateTo<CsvPlaybackPage>();
        }

        [RelayCommand]
        private void NavigateToTrainedModel()
        {
            if (!HasBehaviorModelAccess)
            {
                MessageBox.Show(BehaviorModelLockedMessage, "Feature Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _navigationService.NavigateTo<TrainedModelPage>();
        }

        [RelayCommand]
        private void NavigateToSystemIntegration()
        {
            if (!HasSystemIntegrationAccess)
            {
                MessageBox.Show(SystemIntegrationLockedMessage, "Feature Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _navigationService.NavigateTo<SystemIntegrationPage>();
        }

        /// <summary>
        /// Opens without any license check, as do the next three commands.
        /// </summary>
        [RelayCommand]
        private void NavigateToMathModel()
        {
            _navigationService.NavigateTo<MathModelPage>();
        }

        [RelayCommand]
        private void NavigateBackToSimulation()
        {
            _navigationService.NavigateTo<SystemPage>();
        }

        [RelayCommand]
        private void NavigateToLiveSystem()
        {
            _navigationService.NavigateTo<CompressorsPage>();
        }

        [RelayCommand]
        private void NavigateToIo()
        {
            _navigationService.NavigateTo<IoPage>();
        }

        /// <summary>
        /// Saves whatever the settings service currently holds. The display, resolution, brightness
        /// and volume fields are not copied into it here.
        /// </summary>
        [RelayCommand]
        private void ApplyDisplaySettings()
        {
            _settingsService.SaveSettings();
        }

        /// <summary>
        /// The first three assignments go through their hooks and are saved at once. Brightness and
        /// Volume are reset in memory only, and the display and resolution choices are left
        /// unchanged.
        /// </summary>
        [RelayCommand]
        private void RestoreDefaults()
        {
            ShowNotifications = true;
            AutoStart = false;
            MinimizeToTray = false;
            Brightness = 75;
            Volume = 50;
        }

        /// <summary>
        /// Reads the configuration with false as the loader argument and copies its
        /// table-simulation values into the bound properties. A path to an existing file only
        /// refreshes the size status; the CSV is not parsed, and IsFileLoaded stays as it was.
        /// </summary>
        private void LoadSimulationSettings()
        {
            _isLoadingSimulationSettings = true;
            try
            {
                // Each table-simulation property set below also fires its changed hook, which
                // calls SaveSimulationSettings. Saving is skipped while loading, so fields not yet
                // assigned are not written back into this same config object.
                _simulationConfig = _simulationSettingsLoader.LoadSimulationConfiguration(false);
                if (_simulationConfig?.TableSimulation != null)
                {
                    TableSimulationEnabled = _simulationConfig.TableSimulation.Enabled;
                    CsvFilePath = _simulationConfig.TableSimulation.CsvFilePath;
                    CompressorNumber = _simulationConfig.TableSimulation.CompressorNumber;
                    LoopWhenFinished = _simulationConfig.TableSimulation.LoopWhenFinished;
                    MaxRows = _simulationConfig.TableSimulation.MaxRows;

                    // Update file status if path exists
                    if (!string.IsNullOrEmpty(CsvFilePath) && File.Exists(CsvFilePath))
                    {
                        UpdateFileStatus();
                    }
                }
            }
            catch (Exception ex)
            {
                // A load failure is logged and shown in the status text. The flag is still cleared
                // in finally, so later edits can save again.
                Console.WriteLine($"[SystemViewModel] Failed to load simulation settings: {ex.Message}");
                CsvFileStatus = $"Error: {ex.Message}";
            }
            finally
            {
                _isLoadingSimulationSettings = false;
            }
        }

        /// <summary>
        /// Copies all five bound values at once, so saving after any single change also writes the
        /// others' current values.
        /// </summary>
        private void SaveSimulationSettings()
        {
            if (_isLoadingSimulationSettings) return;
            try
            {
                if (_simulationConfig?.TableSimulation != null)
                {
                    _simulationConfig.TableSimulation.Enabled = TableSimulationEnabled;
                    _simulationConfig.TableSimulation.CsvFilePath = CsvFilePath;
                    _simulationConfig.TableSimulation.CompressorNumber = CompressorNumber;
                    _simulationConfig.TableSimulation.LoopWhenFinished = LoopWhenFinished;
                    _simulationConfig.TableSimulation.MaxRows = MaxRows;

                    _simulationSettingsLoader.SaveSimulationConfiguration(_simulationConfig);
                    Console.WriteLine("[SystemViewModel] Simulation settings saved");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SystemViewModel] Failed to save simulation settings: {ex.Message}");
                CsvFileStatus = $"Save Error: {ex.Message}";
            }
        }

        /// <summary>
        /// A cancelled dialog leaves the path and status unchanged.
        /// </summary>
        [RelayCommand]
        private void BrowseCsvFile()
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                Title = "Select CSV Data File"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                CsvFilePath = openFileDialog.FileName;
                // Saved explicitly right after the new path is assigned, so the chosen file is in
                // the configuration before the status refresh.
                SaveSimulationSettings();
                UpdateFileStatus();
            }
        }

        /// <summary>
        /// An empty path only sets the status and leaves IsFileLoaded as it was. A missing file
        /// also clears IsFileLoaded.
        /// </summary>
        [RelayCommand]
        private void LoadCsvFile()
        {
            if (string.IsNullOrEmpty(CsvFilePath))
            {
                CsvFileStatus = "No file path specified";
                return;
            }

            if (!File.Exists(CsvFilePath))
            {
                CsvFileStatus = $"File not found: {Path.GetFileName(CsvFilePath)}";
                IsFileLoaded = false;
                return;
            }

            try
            {
                CsvFileStatus = "Loading...";

                // Assumes the CSV has a "Date Time" column in month/day/year 24-hour form. The
                // user's MaxRows limits how many rows are read.
                var tableConfig = new SystemDataTableConfig
                {
                    TimestampColumn = "Date Time",
                    TimestampFormat = "M/d/yyyy H:mm:ss",
                    MaxRows = MaxRows
                };

                var table = _systemDataLoader.LoadFromCsv(CsvFilePath, tableConfig);

                LoadedRows = table.Metadata.RowCount;
                LoadedColumns = table.Metadata.ColumnCount;
                TotalDurationSeconds = table.Metadata.TotalDurationSeconds;
                IsFileLoaded = true;
                // The compressors view model's playback fields are filled only on success. With
                // 1200 rows over 3599.6 s, its info reads "1200 rows · 3600s" and the status ends
                // "3599.6s duration".
                _compressorsViewModel.IsCsvFileLoaded = true;
                _compressorsViewModel.CsvPlaybackFileName = Path.GetFileName(CsvFilePath);
                _compressorsViewModel.CsvPlaybackFileInfo = $"{LoadedRows} rows · {TotalDurationSeconds:F0}s";

                CsvFileStatus = $"Loaded: {LoadedRows} rows, {LoadedColumns} cols, {TotalDurationSeconds:F1}s duration";
                Console.WriteLine($"[SystemViewModel] CSV loaded successfully: {CsvFileStatus}");
            }
            catch (Exception ex)
            {
                // On failure both this view model and the compressors view model go back to the
                // not-loaded state, with cleared file name and info.
                CsvFileStatus = $"Error: {ex.Message}";
                IsFileLoaded = false;
                _compressorsViewModel.IsCsvFileLoaded = false;
                _compressorsViewModel.CsvPlaybackFileName = "";
                _compressorsViewModel.CsvPlaybackFileInfo = "";
                Console.WriteLine($"[SystemViewModel] Failed to load CSV: {ex.Message}");
            }
        }

        /// <summary>
        /// A dry run limited to 10 rows that changes only the status text. IsFileLoaded, the loaded
        /// counts and the compressors view model are left alone.
        /// </summary>
        [RelayCommand]
        private void TestCsvFile()
        {
            if (string.IsNullOrEmpty(CsvFilePath))
            {
                CsvFileStatus = "No file path specified";
                return;
            }

            if (!File.Exists(CsvFilePath))
            {
                CsvFileStatus = $"File not found: {Path.GetFileName(CsvFilePath)}";
                return;
            }

            try
            {
                CsvFileStatus = "Testing file (first 10 rows)...";

                var tableConfig = new SystemDataTableConfig
                {
                    TimestampColumn = "Date Time",
                    TimestampFormat = "M/d/yyyy H:mm:ss",
                    MaxRows = 10 // Only load first 10 rows for testing
                };

                var table = _systemDataLoader.LoadFromCsv(CsvFilePath, tableConfig);

                var status = $"Test OK: {table.Metadata.RowCount} rows, {table.Metadata.ColumnCount} cols";
                CsvFileStatus = status;
                Console.WriteLine($"[SystemViewModel] CSV test successful: {status}");
                // Logs at most the first five entries of the table's column list.
                Console.WriteLine($"[SystemViewModel] Columns: {string.Join(", ", table.Columns.Take(5))}...");
            }
            catch (Exception ex)
            {
                CsvFileStatus = $"Test Failed: {ex.Message}";
                Console.WriteLine($"[SystemViewModel] CSV test failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports the file name and size without parsing the file. A 51200-byte file shows as
        /// "50.0 KB". If reading the file information throws, only the name is shown.
        /// </summary>
        private void UpdateFileStatus()
        {
            if (string.IsNullOrEmpty(CsvFilePath))
            {
                CsvFileStatus = "No file selected";
                IsFileLoaded = false;
                return;
            }

            if (!File.Exists(CsvFilePath))
            {
                CsvFileStatus = $"File not found: {Path.GetFileName(CsvFilePath)}";
                IsFileLoaded = false;
                return;
            }

            try
            {
                var fileInfo = new FileInfo(CsvFilePath);
                var fileSizeKB = fileInfo.Length / 1024.0;
                CsvFileStatus = $"File: {Path.GetFileName(CsvFilePath)} ({fileSizeKB:F1} KB)";
            }
            catch
            {
                CsvFileStatus = $"File: {Path.GetFileName(CsvFilePath)}";
            }
        }

        // Auto-save when settings change
        partial void OnShowNotificationsChanged(bool value)
        {
            _settingsService.ShowNotifications = value;
            _settingsService.SaveSettings();
        }

        partial void OnAutoStartChanged(bool value)
        {
            _settingsService.AutoStart = value;
            _settingsService.SaveSettings();
        }

        partial void OnMinimizeToTrayChanged(bool value)
        {
            _settingsService.MinimizeToTray = value;
            _settingsService.SaveSettings();
        }

        /// <summary>
        /// The four table-simulation hooks all go through SaveSimulationSettings, so they do
        /// nothing while LoadSimulationSettings is running.
        /// </summary>
        partial void OnTableSimulationEnabledChanged(bool value)
        {
            SaveSimulationSettings();
        }

        partial void OnCompressorNumberChanged(int value)
        {
            SaveSimulationSettings();
        }

        partial void OnLoopWhenFinishedChanged(bool value)
        {
            SaveSimulationSettings();
        }

        partial void OnMaxRowsChanged(int? value)
        {
            SaveSimulationSettings();
        }

        /// <summary>
        /// A null selection saves nothing, and ApplyBehaviorSourceCompressor then returns at once.
        /// Otherwise the number is persisted so FindSavedBehaviorSourceCompressor can restore this
        /// compressor next time.
        /// </summary>
        partial void OnSelectedBehaviorSourceCompressorChanged(CompressorInstanceViewModel? value)
        {
            if (value is not null)
            {
                _settingsService.SelectedBehaviorSourceCompressorNumber = value.CompressorNumber;
                _settingsService.SaveSettings();
            }

            ApplyBehaviorSourceCompressor(value);
        }

    }
}
