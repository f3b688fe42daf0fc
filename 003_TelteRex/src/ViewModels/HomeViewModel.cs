/*
 * Backs the home dashboard: it turns the state of the shared compressors view model into readiness
 * texts, status brushes and live readouts, keeps one panel per compressor in step with the
 * compressor collection, and carries per-compressor trend preferences into and out of a project.
 * Its handlers react to settings changes, changes to the compressor collection, and property
 * changes on the compressors view model, on each listed compressor and on the first compressor.
 * Most dashboard properties are computed getters, so each handler ends by raising change
 * notifications for them instead of storing values. The constructor builds the overview and the
 * category list, then subscribes, attaches the first compressor and builds the panels, in that
 * order. Commands move the user to other pages through the navigation service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Helpers;

namespace TelteRex.ViewModels;

public partial class HomeViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;
    private readonly ISettingsService _settingsService;
    private readonly CompressorsViewModel _compressorsViewModel;
    /// <summary>
    /// Trend preferences keyed by compressor number. Entries outlive their panels, so a compressor
    /// that is removed and later added again with the same number gets its old trend settings back.
    /// </summary>
    private readonly Dictionary<int, ProjectHomeTrendPreferences> _projectTrendPreferences = new();
    /// <summary>
    /// The first compressor in the collection. It is the only one whose property changes refresh
    /// the single-compressor readouts, and it is kept so its handler can be detached when another
    /// compressor becomes first.
    /// </summary>
    private CompressorInstanceViewModel? _primaryCompressor;
    /// <summary>
    /// The compressors currently subscribed for readiness changes. Keeping them lets the next sync
    /// detach handlers from compressors that have since left the collection.
    /// </summary>
    private readonly List<CompressorInstanceViewModel> _readinessObservedCompressors = new();

    /// <summary>
    /// Refreshes the stored entry for every compressor that has a panel, then returns a copy of all
    /// entries, including those for compressors that have no panel right now. Only signals marked
    /// visible are saved, by id.
    /// </summary>
    public Dictionary<int, ProjectHomeTrendPreferences> CaptureProjectTrends()
    {
        foreach (var panel in CompressorPanels)
            _projectTrendPreferences[panel.Compressor.CompressorNumber] = new ProjectHomeTrendPreferences
            {
                VisibleSignals = panel.TrendSignals.Where(signal => signal.IsVisible).Select(signal => signal.Id).ToList(),
                ShowAxes = panel.ShowTrendAxes,
                WindowSeconds = panel.TrendWindowSeconds
            };
        // Each entry and its signal list is copied, so a caller that edits the returned map cannot
        // change the stored preferences.
        return _projectTrendPreferences.ToDictionary(pair => pair.Key, pair => new ProjectHomeTrendPreferences
        {
            VisibleSignals = pair.Value.VisibleSignals.ToList(),
            ShowAxes = pair.Value.ShowAxes,
            WindowSeconds = pair.Value.WindowSeconds
        });
    }

    /// <summary>
    /// Replaces all stored preferences with the given map and applies them to the panels that exist
    /// now; panels created later pick them up in RebuildCompressorPanels. The incoming objects are
    /// stored as given, without copying.
    /// </summary>
    public void RestoreProjectTrends(IReadOnlyDictionary<int, ProjectHomeTrendPreferences> preferences)
    {
        _projectTrendPreferences.Clear();
        // A null map is treated as empty, which leaves every compressor on default preferences.
        foreach (var pair in preferences ?? new Dictionary<int, ProjectHomeTrendPreferences>()) _projectTrendPreferences[pair.Key] = pair.Value;
        foreach (var panel in CompressorPanels) RestoreProjectTrendPanel(panel);
    }

    /// <summary>
    /// Applies the stored preference for one panel's compressor number: signal visibility, axes,
    /// zoom, then returns the trend to live. It runs both on restore and when a new panel is
    /// created.
    /// </summary>
    private void RestoreProjectTrendPanel(HomeCompressorPanelViewModel panel)
    {
        // A compressor with no saved entry gets a fresh default preference object, which lists no
        // signal (null reads as no list), so its signals are hidden.
        var saved = _projectTrendPreferences.GetValueOrDefault(panel.Compressor.CompressorNumber) ?? new ProjectHomeTrendPreferences();
        foreach (var signal in panel.TrendSignals) signal.IsVisible = saved.VisibleSignals?.Contains(signal.Id) == true;
        panel.ShowTrendAxes = saved.ShowAxes;
        // Maps the saved window in seconds onto a 0 to 100 zoom on a log scale from 10 s to 3600
        // s. A non-finite value becomes 60; values outside the range are clamped. Examples: 10 s
        // gives log(1)/log(360)*100 = 0, 3600 s gives 100, and 60 s gives log(6)/log(360)*100,
        // about 30.4.
        panel.TrendZoom = Math.Log(Math.Clamp(double.IsFinite(saved.WindowSeconds) ? saved.WindowSeconds : 60, 10, 3600) / 10) / Math.Log(360) * 100;
        panel.ReturnTrendLive();
    }

    /// <summary>
    /// Built once in the constructor and shares the CompressorPanels collection, so it sees every
    /// panel added, moved or removed here.
    /// </summary>
    public HomeSystemOverviewViewModel Overview { get; }

    /// <summary>
    /// Kept in the same order as the compressors view model's Compressors collection by
    /// RebuildCompressorPanels, with one panel per compressor.
    /// </summary>
    public ObservableCollection<HomeCompressorPanelViewModel> CompressorPanels { get; } = new();

    [ObservableProperty]
    private ObservableCollection<SettingCategory> _categories = null!;

    [ObservableProperty]
    private string _dashboardActionMessage = string.Empty;

    public HomeViewModel(
        INavigationService navigationService,
        ISettingsService settingsService,
        CompressorsViewModel compressorsViewModel,
        PlantIntegrationTopologyService topology,
        SystemSignalRegistry signals,
        PlantControlQualityMonitorService monitor,
        VisualIntegrationGraphService graph,
        SystemIntegrationRuntimeService runtime,
        SystemIntegrationViewModel integration,
        PlantTestRunnerService tests,
        SystemContextViewModel context,
        CompressorsModbusServerService compressorServer,
        IoModbusServerService ioServer,
        ProtocolEndpointTransportService endpointTransport)
    {
        _navigationService = navigationService;
        _settingsService = settingsService;
        _compressorsViewModel = compressorsViewModel;
        // The overview receives the same panel collection instance, not a copy.
        Overview = new HomeSystemOverviewViewModel(CompressorPanels, topology, signals, monitor, graph, runtime, integration, tests, navigationService, context);
        Overview.WriteTiming = new ModbusWriteTimingViewModel(new[] { compressorServer.WriteTiming, ioServer.WriteTiming, endpointTransport.WriteTiming })
        {
            // Evaluated on each call, not once: the active plant topology is used while a plant is
            // active, otherwise the current one, and suction limits are reported available only
            // for an air-cooled condenser.
            SuctionLimitsAvailable = () => (Overview.HasActivePlant ? topology.Active : topology.Current).CondenserType == PlantCondenserType.AirCooled
        };

        // Read again in OnSettingsChanged, so a language change updates the title.
        Title = GetResourceString("Home_Title", "External Control Test Dashboard");
        // The Name strings are the values NavigateToCategory switches on, so renaming a category
        // needs the matching case label changed as well; a name with no case label navigates
        // nowhere.
        Categories = new ObservableCollection<SettingCategory>
        {
            new SettingCategory { Name = "Simulation Setup", Icon = "\uE770", Description = "Compressor behavior model, machine log replay, and calculated fallback" },
            new SettingCategory { Name = "Personalization", Icon = "\uE771", Description = "Background, colors, lock screen, themes" },
            new SettingCategory { Name = "Network and Internet", Icon = "\uE968", Description = "Wi-Fi, airplane mode, VPN" },
            new SettingCategory { Name = "IO Module", Icon = "\uE9D9", Description = "I/O points, field signals, and Modbus server" },
            new SettingCategory { Name = "Live System", Icon = "\uE7AD", Description = "External control test mode and live compressor response" },
            new SettingCategory { Name = "License", Icon = "\uE8D7", Description = "License activation and feature management" },
            new SettingCategory { Name = "Apps", Icon = "\uECAA", Description = "Uninstall, defaults, optional features" },
            new SettingCategory { Name = "Privacy and Security", Icon = "\uE72E", Description = "Location, camera, microphone" }
        };

        // Subscription comes before the first sync so later collection and property changes are
        // seen. Readiness subscriptions are set up before the primary compressor and the panels,
        // the same order the collection handler uses.
        _settingsService.SettingsChanged += OnSettingsChanged;
        _compressorsViewModel.Compressors.CollectionChanged += OnCompressorsCollectionChanged;
        _compressorsViewModel.PropertyChanged += OnCompressorsViewModelPropertyChanged;
        SyncReadinessCompressorSubscriptions();
        AttachPrimaryCompressor();
        RebuildCompressorPanels();
    }

    /// <summary>
    /// One column for zero or one panel, two columns for any larger count.
    /// </summary>
    public int PanelColumns => CompressorPanels.Count <= 1 ? 1 : 2;
    /// <summary>
    /// Smaller minimum height as the panel count grows: 0 or 1 panel gives 520, 2 gives 430, 3 or 4
    /// give 340, and 5 or more give 290.
    /// </summary>
    public double PanelMinHeight => CompressorPanels.Count switch
    {
        <= 1 => 520,
        2 => 430,
        <= 4 => 340,
        _ => 290
    };

    /// <summary>
    /// Three cases: server stopped, exactly one panel, or any other count. A running server with
    /// zero panels uses the plural text with 0.
    /// </summary>
    public string DashboardSubtitle
    {
        get
        {
            if (!_compressorsViewModel.IsServerRunning)
            {
                return GetResourceString("Home_DashboardSubtitleStopped", "Start Modbus and select a test mode to check compressor behavior before connecting or evaluating the external controller.");
            }

            if (CompressorPanels.Count == 1)
            {
                return GetResourceString("Home_DashboardSubtitleRunningSingular", "Live response view for 1 compressor. Use this dashboard to confirm the simulator is ready before testing an external controller.");
            }

            return FormatResource(
                "Home_DashboardSubtitleRunningPlural",
                "Live response view for {0} compressors. Use this dashboard to confirm the simulator is ready before testing an external controller.",
                CompressorPanels.Count);
        }
    }

    /// <summary>
    /// Checks in priority order: a stopped server wins over everything, then any dashboard notice,
    /// then whether any compressor card is enabled; only a running server with no notice and no
    /// enabled card reads "Ready to run".
    /// </summary>
    public string OverallReadinessText => !_compressorsViewModel.IsServerRunning
        ? GetResourceString("Common_Disabled", "Disabled")
        : HasDashboardNotice
            ? GetResourceString("Common_Review", "Review")
            : IsAnyCompressorEnabledForDashboard
                ? GetResourceString("Common_Enabled", "Enabled")
                : GetResourceString("Home_OverallReadyToRun", "Ready to run");

    /// <summary>
    /// These three flags follow the same chain as OverallReadinessText and are mutually exclusive;
    /// with the server stopped all three are false.
    /// </summary>
    public bool IsOverallReadinessEnabled => _compressorsViewModel.IsServerRunning && !HasDashboardNotice && IsAnyCompressorEnabledForDashboard;
    public bool IsOverallReadinessReadyToRun => _compressorsViewModel.IsServerRunning && !HasDashboardNotice && !IsAnyCompressorEnabledForDashboard;
    public bool IsOverallReadinessReview => _compressorsViewModel.IsServerRunning && HasDashboardNotice;

    /// <summary>
    /// With a notice present the hint is the notice text itself, so the hint and the test status
    /// detail show the same message.
    /// </summary>
    public string OverallReadinessHint => !_compressorsViewModel.IsServerRunning
        ? GetResourceString("Home_OverallDisabledHint", "Start Modbus to enable the external controller test.")
        : HasDashboardNotice
            ? DashboardNotice
            : IsAnyCompressorEnabledForDashboard
                ? GetResourceString("Home_OverallEnabledHint", "At least one compressor has active demand, speed, or a staging/stepper enable command.")
                : GetResourceString("Home_OverallReadyToRunHint", "Modbus is running and behavior data is ready. Waiting for compressor demand or staging/stepper enable command.");
    /// <summary>
    /// Enabled and ready-to-run both show green, review shows orange, and a stopped server falls
    /// through to gray.
    /// </summary>
    public Brush OverallReadinessBrush => GetStatusBrush(IsOverallReadinessEnabled || IsOverallReadinessReadyToRun ? "Green" : IsOverallReadinessReview ? "Orange" : "Gray");

    public string ConnectionReadinessLevel => !_compressorsViewModel.IsServerRunning
        ? GetResourceString("Common_Stopped", "Stopped")
        : GetResourceString("Common_Ready", "Ready");

    public string ConnectionReadinessTitle => !_compressorsViewModel.IsServerRunning
        ? GetResourceString("Home_ConnectionTitleStopped", "Modbus server is stopped")
        : GetResourceString("Home_ConnectionTitleRunning", "Modbus server is running");

    public string ConnectionReadinessDetail
    {
        get
        {
            // Any connection type other than the enum's default value is shown as RTU, the default
            // as TCP. The serial form packs data bits, the first letter of the parity name and the
            // stop bits, so 8 data bits, a parity named None and one stop bit read "8N1".
            var endpoint = _compressorsViewModel.ConnectionType != default
                ? $"RTU {_compressorsViewModel.SerialPortName}, {_compressorsViewModel.BaudRate} baud, {_compressorsViewModel.DataBits}{_compressorsViewModel.Parity.ToString()[0]}{FormatStopBits(_compressorsViewModel.StopBits)}"
                : $"TCP {_compressorsViewModel.IpAddress}:{_compressorsViewModel.TcpPort}";

            return _compressorsViewModel.IsServerRunning
                ? FormatResource("Home_ConnectionDetailRunningFormat", "{0}. External controller can read and write live registers.", endpoint)
                : FormatResource("Home_ConnectionDetailStoppedFormat", "{0}. Start Modbus before running the external controller test.", endpoint);
        }
    }

    public Brush ConnectionReadinessBrush => GetStatusBrush(_compressorsViewModel.IsServerRunning ? "Green" : "Gray");

    /// <summary>
    /// Same mapping as GetLocalizedStatusLevel; any unknown level reads as Review.
    /// </summary>
    public string ActiveModeLevel => _compressorsViewModel.SimulationCardStatusLevel switch
    {
        "Green" => GetResourceString("Common_Ready", "Ready"),
        "Orange" => GetResourceString("Common_Review", "Review"),
        "Red" => GetResourceString("Common_Missing", "Missing"),
        "Gray" => GetResourceString("Common_Off", "Off"),
        _ => GetResourceString("Common_Review", "Review")
    };

    /// <summary>
    /// Off and any unlisted mode both show the generic "Simulation" title; state-based mode splits
    /// by the primary behavior source.
    /// </summary>
    public string ActiveModeTitle => _compressorsViewModel.ActiveSimulationMode switch
    {
        SimulationModeType.Off => GetResourceString("Home_ActiveModeSimulation", "Simulation"),
        SimulationModeType.Formula => GetResourceString("Home_ModeFormulaTitle", "Basic Calculated Model"),
        SimulationModeType.TableDriven => GetResourceString("Home_ModeTableDrivenTitle", "Machine Log Replay"),
        SimulationModeType.StateBased => GetStateBasedModeTitle(),
        _ => GetResourceString("Home_ActiveModeSimulation", "Simulation")
    };

    /// <summary>
    /// Table-driven mode reports whether a log is loaded; state-based mode lists each compressor's
    /// behavior source; otherwise the text depends only on whether the formula mode is active.
    /// </summary>
    public string ActiveModeDetail
    {
        get
        {
            if (_compressorsViewModel.ActiveSimulationMode == SimulationModeType.TableDriven)
            {
                return _compressorsViewModel.IsCsvFileLoaded
                    ? FormatResource("Home_ModeSummaryTableDrivenLoadedFormat", "Machine log loaded - {0}", _compressorsViewModel.CsvPlaybackFileInfo)
                    : GetResourceString("Home_ModeSummaryTableDrivenMissing", "No machine log loaded");
            }

            if (_compressorsViewModel.ActiveSimulationMode == SimulationModeType.StateBased)
            {
                // Sorted by compressor number so the list is stable whatever the collection order,
                // for example "C1: Global fallback; C2: Selected model".
                var sources = string.Join("; ", _compressorsViewModel.Compressors
                    .OrderBy(compressor => compressor.CompressorNumber)
                    .Select(compressor => $"C{compressor.CompressorNumber}: {GetBehaviorSourceDisplayName(compressor.BehaviorTableSourceMode)}"));
                return FormatResource("Home_ModeSummaryStateBasedSourceFormat", "Behavior sources: {0}.", sources);
            }

            return _compressorsViewModel.ActiveSimulationMode == SimulationModeType.Formula
                ? GetResourceString("Home_ModeSummaryFormula", "Basic calculated response active")
                : GetResourceString("Home_ModeSummaryOff", "Simulation disabled");
        }
    }

    public Brush ActiveModeBrush => GetStatusBrush(_compressorsViewModel.SimulationCardStatusLevel);

    /// <summary>
    /// In state-based mode the level comes straight from the simulation card status. Otherwise: no
    /// TT and no VT compressors reads "No compressors", a present type without training reads
    /// Missing, any incomplete states read Review, and the rest reads Ready.
    /// </summary>
    public string BehaviorCoverageLevel
    {
        get
        {
            if (IsStateBasedBehaviorMode)
            {
                return GetLocalizedStatusLevel(_compressorsViewModel.SimulationCardStatusLevel);
            }

            if (!_compressorsViewModel.HasTtCompressors && !_compressorsViewModel.HasVtCompressors)
            {
                return GetResourceString("Home_BehaviorNoCompressors", "No compressors");
            }

            return IsBehaviorCoverageMissing()
                ? GetResourceString("Common_Missing", "Missing")
                : _compressorsViewModel.AnyIncompleteStates ? GetResourceString("Common_Review", "Review") : GetResourceString("Common_Ready", "Ready");
        }
    }

    public string BehaviorCoverageTitle
    {
        get
        {
            if (IsStateBasedBehaviorMode)
            {
                return _compressorsViewModel.SimulationCardStatusLevel switch
                {
                    "Green" => GetResourceString("Home_BehaviorSelectedTitleReady", "Selected behavior source is ready"),
                    "Orange" => GetResourceString("Home_BehaviorSelectedTitleReview", "Selected behavior source needs review"),
                    "Red" => GetResourceString("Home_BehaviorSelectedTitleMissing", "Selected behavior source is missing"),
                    _ => GetResourceString("Home_BehaviorTitleNone", "No compressor type selected")
                };
            }

            // Picks the title by comparing the level text with the same localized strings
            // BehaviorCoverageLevel returns, so both must keep using the same resource keys; "No
            // compressors" matches none of them and falls to the default title.
            return BehaviorCoverageLevel switch
            {
                var value when value == GetResourceString("Common_Ready", "Ready") => GetResourceString("Home_BehaviorTitleReady", "Global fallback coverage is ready"),
                var value when value == GetResourceString("Common_Review", "Review") => GetResourceString("Home_BehaviorTitleReview", "Global fallback coverage needs review"),
                var value when value == GetResourceString("Common_Missing", "Missing") => GetResourceString("Home_BehaviorTitleMissing", "Global fallback coverage is missing"),
                _ => GetResourceString("Home_BehaviorTitleNone", "No compressor type selected")
            };
        }
    }

    /// <summary>
    /// Outside state-based mode, builds one summary per compressor type and joins them; an absent
    /// type yields an empty string and is dropped, so a plant with only TT compressors shows just
    /// "TT: ready" or its other TT text.
    /// </summary>
    public string BehaviorCoverageDetail
    {
        get
        {
            if (IsStateBasedBehaviorMode)
            {
                return _compressorsViewModel.SimulationCardStatusSummary;
            }

            if (!_compressorsViewModel.HasTtCompressors && !_compressorsViewModel.HasVtCompressors)
            {
                return GetResourceString("Home_BehaviorDetailNone", "Add or select a TT or VT compressor before judging behavior coverage.");
            }

            var tt = BuildTypeCoverageSummary("TT", _compressorsViewModel.HasTtCompressors, _compressorsViewModel.TtTrainingExists, _compressorsViewModel.TtHasIncompleteStates);
            var vt = BuildTypeCoverageSummary("VT", _compressorsViewModel.HasVtCompressors, _compressorsViewModel.VtTrainingExists, _compressorsViewModel.VtHasIncompleteStates);
            return string.Join("  |  ", new[] { tt, vt }.Where(text => !string.IsNullOrWhiteSpace(text)));
        }
    }

    /// <summary>
    /// Same decision chain as BehaviorCoverageLevel, expressed as color names: gray for no
    /// compressors, red for missing training, orange for incomplete states, green otherwise.
    /// </summary>
    public Brush BehaviorCoverageBrush => GetStatusBrush(
        IsStateBasedBehaviorMode
            ? _compressorsViewModel.SimulationCardStatusLevel
            : !_compressorsViewModel.HasTtCompressors && !_compressorsViewModel.HasVtCompressors
                ? "Gray"
                : IsBehaviorCoverageMissing()
                    ? "Red"
                    : _compressorsViewModel.AnyIncompleteStates ? "Orange" : "Green");
    /// <summary>
    /// The test status group uses only two inputs, server running and dashboard notice present,
    /// giving gray not started, orange review or green ready.
    /// </summary>
    public string TestStatusLevel => !_compressorsViewModel.IsServerRunning
        ? GetResourceString("Common_NotStarted", "Not started")
        : HasDashboardNotice ? GetResourceString("Common_Review", "Review") : GetResourceString("Common_Ready", "Ready");
    public string TestStatusTitle => !_compressorsViewModel.IsServerRunning
        ? GetResourceString("Home_TestStatusTitleNotStarted", "Test not started")
        : HasDashboardNotice
            ? GetResourceString("Home_TestStatusTitleReview", "Review before testing")
            : GetResourceString("Home_TestStatusTitleReady", "Ready for external control test");
    public string TestStatusDetail => !_compressorsViewModel.IsServerRunning
        ? GetResourceString("Home_TestStatusDetailNotStarted", "Start Modbus to enable the external controller test.")
        : HasDashboardNotice
            ? DashboardNotice
            : GetResourceString("Home_TestStatusDetailReady", "Run the controller and watch demand, state, pressure, current, and alarms here.");
    public Brush TestStatusBrush => GetStatusBrush(!_compressorsViewModel.IsServerRunning ? "Gray" : HasDashboardNotice ? "Orange" : "Green");

    /// <summary>
    /// Checked in priority order. Table-driven mode with a log loaded, or state-based mode with a
    /// green or gray status, produces no notice, and so does any mode not listed here.
    /// </summary>
    public string DashboardNotice
    {
        get
        {
            if (_compressorsViewModel.ActiveSimulationMode == SimulationModeType.TableDriven && !_compressorsViewModel.IsCsvFileLoaded)
            {
                return GetResourceString("Home_NoticeTableDrivenMissing", "Machine Log Replay is active, but no machine log is loaded yet. Open Simulation Setup to load a machine log.");
            }

            if (IsStateBasedBehaviorMode)
            {
                // Only an orange or red card status becomes a notice; the card summary is then
                // reused as the notice text.
                return _compressorsViewModel.SimulationCardStatusLevel is "Orange" or "Red"
                    ? _compressorsViewModel.SimulationCardStatusSummary
                    : string.Empty;
            }

            if (_compressorsViewModel.ActiveSimulationMode == SimulationModeType.Formula)
            {
                return GetResourceString("Home_NoticeFormula", "Basic Calculated Model is active. Use it for connection checks; use Compressor Behavior Model for engineering quality review.");
            }

            if (_compressorsViewModel.ActiveSimulationMode == SimulationModeType.Off)
            {
                return GetResourceString("Home_NoticeOff", "Simulation is off. Live points will not answer as a compressor behavior model.");
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Recomputes DashboardNotice on every read; a whitespace-only notice counts as none.
    /// </summary>
    public bool HasDashboardNotice => !string.IsNullOrWhiteSpace(DashboardNotice);
    /// <summary>
    /// Gray only when simulation is off; any other notice shows orange.
    /// </summary>
    public Brush DashboardNoticeBrush => GetStatusBrush(_compressorsViewModel.ActiveSimulationMode == SimulationModeType.Off ? "Gray" : "Orange");

    /// <summary>
    /// Every primary compressor readout falls back to a placeholder while no compressor exists, so
    /// the view never reads from a null compressor.
    /// </summary>
    public string PrimaryCompressorLabel => _primaryCompressor is null
        ? "Compressor not configured"
        : $"Compressor {_primaryCompressor.CompressorNumber}";

    /// <summary>
    /// Uses the selected model name when it is set, otherwise the compressor type followed by
    /// "compressor".
    /// </summary>
    public string PrimaryCompressorModel => _primaryCompressor is null
        ? "Virtual compressor"
        : !string.IsNullOrWhiteSpace(_primaryCompressor.SelectedModel)
            ? _primaryCompressor.SelectedModel
            : $"{_primaryCompressor.CompressorType} compressor";

    public string PrimaryCompressorSubtitle => _primaryCompressor is null
        ? "Configure the Compressors page to drive live values here."
        : $"{_primaryCompressor.CompressorType}  |  {_primaryCompressor.SelectedRefrigerant}";

    /// <summary>
    /// An alarm takes precedence over the running state, so a running compressor with an alarm
    /// shows "Alarm active".
    /// </summary>
    public string PrimaryCompressorStatus => _primaryCompressor is null
        ? "No live data"
        : _primaryCompressor.HasAlarm
            ? "Alarm active"
            : _primaryCompressor.IsRunning
                ? "Running"
                : "Standby";

    public string PrimaryCompressorState => _primaryCompressor is not null
        ? $"State: {_primaryCompressor.CurrentStateName}"
        : "Waiting for compressor data";

    /// <summary>
    /// Speed is shown with no decimals and thousands separators, for example 3500 becomes "3,500
    /// RPM" in an English culture.
    /// </summary>
    public string RpmDisplay => _primaryCompressor is null
        ? "-- RPM"
        : $"{_primaryCompressor.SpeedFromDemand:N0} RPM";

    public string PowerDisplay => _primaryCompressor is null
        ? "-- kW"
        : $"{_primaryCompressor.ActualPower:N1} kW";

    public string SuctionPressureDisplay => _primaryCompressor is null
        ? "--"
        : $"{_primaryCompressor.SuctionPressureDisplay:N1} {_primaryCompressor.PressureUnit}";

    public string DischargePressureDisplay => _primaryCompressor is null
        ? "--"
        : $"{_primaryCompressor.DischargePressureDisplay:N1} {_primaryCompressor.PressureUnit}";

    public string CurrentDisplay => _primaryCompressor is null
        ? "-- A"
        : $"{_primaryCompressor.ActualCurrent:N1} A";

    public string VoltageDisplay => _primaryCompressor is null
        ? "-- VAC"
        : $"{_primaryCompressor.MainsVoltage:N0} VAC";

    public string DemandDisplay => _primaryCompressor is null
        ? "-- %"
        : $"{_primaryCompressor.Demand:N0} % demand";

    /// <summary>
    /// TT compressors show the IGV position and the rest show the staging position, both as whole
    /// percentages.
    /// </summary>
    public string CapacityDisplay => _primaryCompressor is null
        ? "No valve position"
        : _primaryCompressor.IsTtMode
            ? $"IGV {_primaryCompressor.IgvPosition:N0}%"
            : $"Stage {_primaryCompressor.StagingPosition:N0}%";

    /// <summary>
    /// Numeric values for gauges; both are 0 while no compressor is attached.
    /// </summary>
    public double PrimaryCompressorRpmValue => _primaryCompressor?.SpeedFromDemand ?? 0;
    public double PrimaryCompressorDemandValue => _primaryCompressor?.Demand ?? 0;
    public string CompressorCountLabel => FormatResource("Home_CompressorsCountFormat", "Compressors {0}", CompressorPanels.Count);

    /// <summary>
    /// True when at least one compressor card is enabled; an empty collection gives false.
    /// </summary>
    private bool IsAnyCompressorEnabledForDashboard => _compressorsViewModel.Compressors.Any(compressor => compressor.IsLiveCardEnabled);

    /// <summary>
    /// Re-subscribes readiness handlers before picking the primary compressor and rebuilding
    /// panels, so handlers for removed compressors are detached before anything reads the new
    /// collection.
    /// </summary>
    private void OnCompressorsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SyncReadinessCompressorSubscriptions();
        AttachPrimaryCompressor();
        RebuildCompressorPanels();
        RaiseDashboardPropertyChanges();
    }

    /// <summary>
    /// Re-reads the title and all dashboard texts so they follow the current localization
    /// resources.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        Title = GetResourceString("Home_Title", "External Control Test Dashboard");
        RaiseDashboardPropertyChanges();
    }

    /// <summary>
    /// A server start or stop also rebuilds the panels before refreshing texts. The other listed
    /// properties only refresh texts, and any property not listed is ignored.
    /// </summary>
    private void OnCompressorsViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CompressorsViewModel.IsServerRunning))
        {
            RebuildCompressorPanels();
            RaiseDashboardPropertyChanges();
            return;
        }

        if (e.PropertyName is nameof(CompressorsViewModel.CompressorCount)
            or nameof(CompressorsViewModel.IsCsvFileLoaded)
            or nameof(CompressorsViewModel.ConnectionType)
            or nameof(CompressorsViewModel.SerialPortName)
            or nameof(CompressorsViewModel.IpAddress)
            or nameof(CompressorsViewModel.TcpPort)
            or nameof(CompressorsViewModel.BaudRate)
            or nameof(CompressorsViewModel.DataBits)
            or nameof(CompressorsViewModel.StopBits)
            or nameof(CompressorsViewModel.Parity)
            or nameof(CompressorsViewModel.SelectedSimulationMode)
            or nameof(CompressorsViewModel.ActiveSimulationMode)
            or nameof(CompressorsViewModel.SimulationModeWarning)
            or nameof(CompressorsViewModel.TrainingStatusSummary)
            or nameof(CompressorsViewModel.TtHasIncompleteStates)
            or nameof(CompressorsViewModel.VtHasIncompleteStates)
            or nameof(CompressorsViewModel.SimulationCardTitle)
            or nameof(CompressorsViewModel.TrainingStatusLevel)
            or nameof(CompressorsViewModel.CsvPlaybackFileInfo)
            or nameof(CompressorsViewModel.SimulationCardStatusLevel)
            or nameof(CompressorsViewModel.PrimaryBehaviorSourceMode)
            or nameof(CompressorsViewModel.SimulationCardStatusSummary)
            or nameof(CompressorsViewModel.HasTtCompressors)
            or nameof(CompressorsViewModel.HasVtCompressors)
            or nameof(CompressorsViewModel.TtTrainingExists)
            or nameof(CompressorsViewModel.VtTrainingExists))
        {
            RaiseDashboardPropertyChanges();
        }
    }

    /// <summary>
    /// Detaches every previously observed compressor before attaching the current ones, so a
    /// compressor never carries two readiness handlers and removed compressors stop raising
    /// notifications here.
    /// </summary>
    private void SyncReadinessCompressorSubscriptions()
    {
        foreach (var compressor in _readinessObservedCompressors)
        {
            compressor.PropertyChanged -= OnCompressorReadinessPropertyChanged;
        }

        _readinessObservedCompressors.Clear();
        foreach (var compressor in _compressorsViewModel.Compressors)
        {
            compressor.PropertyChanged += OnCompressorReadinessPropertyChanged;
            _readinessObservedCompressors.Add(compressor);
        }
    }

    /// <summary>
    /// Only a change of a compressor's live card flag matters here, and it refreshes just the
    /// overall readiness group, not the whole dashboard.
    /// </summary>
    private void OnCompressorReadinessPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CompressorInstanceViewModel.IsLiveCardEnabled))
        {
            RaiseOverallReadinessPropertyChanges();
        }
    }

    /// <summary>
    /// Selects the first compressor as primary. If it is the same instance as before, handlers stay
    /// as they are and only the texts are refreshed; otherwise the old handler is detached before
    /// the new one is attached.
    /// </summary>
    private void AttachPrimaryCompressor()
    {
        var newPrimary = _compressorsViewModel.Compressors.FirstOrDefault();
        if (ReferenceEquals(_primaryCompressor, newPrimary))
        {
            RaiseDashboardPropertyChanges();
            return;
        }

        if (_primaryCompressor is not null)
        {
            _primaryCompressor.PropertyChanged -= OnPrimaryCompressorPropertyChanged;
        }

        _primaryCompressor = newPrimary;

        if (_primaryCompressor is not null)
        {
            _primaryCompressor.PropertyChanged += OnPrimaryCompressorPropertyChanged;
        }

        RaiseDashboardPropertyChanges();
    }

    /// <summary>
    /// Only the property names listed below refresh the dashboard; any other change returns early,
    /// which keeps frequent unrelated updates from raising every dashboard notification.
    /// </summary>
    private void OnPrimaryCompressorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CompressorInstanceViewModel.CompressorNumber):
            case nameof(CompressorInstanceViewModel.CurrentStateName):
            case nameof(CompressorInstanceViewModel.SelectedModel):
            case nameof(CompressorInstanceViewModel.ActualCurrent):
            case nameof(CompressorInstanceViewModel.CompressorType):
            case nameof(CompressorInstanceViewModel.SelectedRefrigerant):
            case nameof(CompressorInstanceViewModel.HasAlarm):
            case nameof(CompressorInstanceViewModel.IsRunning):
            case nameof(CompressorInstanceViewModel.SpeedFromDemand):
            case nameof(CompressorInstanceViewModel.SuctionPressure):
            case nameof(CompressorInstanceViewModel.StagingPosition):
            case nameof(CompressorInstanceViewModel.ActualPower):
            case nameof(CompressorInstanceViewModel.IgvPosition):
            case nameof(CompressorInstanceViewModel.DischargePressure):
            case nameof(CompressorInstanceViewModel.IsMetricUnit):
            case nameof(CompressorInstanceViewModel.MainsVoltage):
            case nameof(CompressorInstanceViewModel.Demand):
                break;
            default:
                return;
        }

        RaiseDashboardPropertyChanges();
    }

    /// <summary>
    /// The dashboard properties have no backing fields, so the view only sees new values when this
    /// raises their names; a new computed property must be added here or it will not update.
    /// </summary>
    private void RaiseDashboardPropertyChanges()
    {
        OnPropertyChanged(nameof(DashboardSubtitle));
        RaiseOverallReadinessPropertyChanges();
        OnPropertyChanged(nameof(ConnectionReadinessLevel));
        OnPropertyChanged(nameof(ConnectionReadinessTitle));
        OnPropertyChanged(nameof(ConnectionReadinessDetail));
        OnPropertyChanged(nameof(ConnectionReadinessBrush));
        OnPropertyChanged(nameof(ActiveModeLevel));
        OnPropertyChanged(nameof(ActiveModeTitle));
        OnPropertyChanged(nameof(ActiveModeDetail));
        OnPropertyChanged(nameof(ActiveModeBrush));
        OnPropertyChanged(nameof(BehaviorCoverageLevel));
        OnPropertyChanged(nameof(BehaviorCoverageTitle));
        OnPropertyChanged(nameof(BehaviorCoverageDetail));
        OnPropertyChanged(nameof(BehaviorCoverageBrush));
        OnPropertyChanged(nameof(TestStatusLevel));
        OnPropertyChanged(nameof(TestStatusTitle));
        OnPropertyChanged(nameof(TestStatusDetail));
        OnPropertyChanged(nameof(TestStatusBrush));
        OnPropertyChanged(nameof(DashboardNotice));
        OnPropertyChanged(nameof(HasDashboardNotice));
        OnPropertyChanged(nameof(DashboardNoticeBrush));
        OnPropertyChanged(nameof(PrimaryCompressorLabel));
        OnPropertyChanged(nameof(PrimaryCompressorModel));
        OnPropertyChanged(nameof(PrimaryCompressorSubtitle));
        OnPropertyChanged(nameof(PrimaryCompressorStatus));
        OnPropertyChanged(nameof(PrimaryCompressorState));
        OnPropertyChanged(nameof(RpmDisplay));
        OnPropertyChanged(nameof(PowerDisplay));
        OnPropertyChanged(nameof(SuctionPressureDisplay));
        OnPropertyChanged(nameof(DischargePressureDisplay));
        OnPropertyChanged(nameof(CurrentDisplay));
        OnPropertyChanged(nameof(VoltageDisplay));
        OnPropertyChanged(nameof(DemandDisplay));
        OnPropertyChanged(nameof(CapacityDisplay));
        OnPropertyChanged(nameof(PrimaryCompressorRpmValue));
        OnPropertyChanged(nameof(PrimaryCompressorDemandValue));
        OnPropertyChanged(nameof(CompressorCountLabel));
    }

    /// <summary>
    /// Kept separate so a compressor's live card change can refresh just this group;
    /// RaiseDashboardPropertyChanges calls it too.
    /// </summary>
    private void RaiseOverallReadinessPropertyChanges()
    {
        OnPropertyChanged(nameof(OverallReadinessText));
        OnPropertyChanged(nameof(IsOverallReadinessEnabled));
        OnPropertyChanged(nameof(IsOverallReadinessReadyToRun));
        OnPropertyChanged(nameof(IsOverallReadinessReview));
        OnPropertyChanged(nameof(OverallReadinessHint));
        OnPropertyChanged(nameof(OverallReadinessBrush));
    }

    /// <summary>
    /// Brings CompressorPanels in line with Compressors in two passes: remove panels whose
    /// compressor is gone, then insert or move panels so position i holds compressor i. Example:
    /// compressors [A, B, C] and panels [B, X] become [B], then [A, B], then [A, B, C].
    /// </summary>
    private void RebuildCompressorPanels()
    {
        var compressors = _compressorsViewModel.Compressors.ToArray();
        // Stale panels are collected into an array first because the collection is changed inside
        // the loop; each removed panel is disposed after removal.
        foreach (var stale in CompressorPanels.Where(panel => !compressors.Contains(panel.Compressor)).ToArray())
        {
            CompressorPanels.Remove(stale);
            stale.Dispose();
        }

        for (var index = 0; index < compressors.Length; index++)
        {
            var compressor = compressors[index];
            // Panels are matched to compressors by reference, not by compressor number.
            var panel = CompressorPanels.FirstOrDefault(item => ReferenceEquals(item.Compressor, compressor));
            if (panel is null)
            {
                // The lambdas read the compressor number and display units when called, so a later
                // change to either is seen without rebuilding the panel.
                panel = new HomeCompressorPanelViewModel(
                    _settingsService,
                    compressor,
                    () => Overview.ReadCoolingKw(compressor.CompressorNumber),
                    () => Overview.DisplayUnits);
                // Saved trend preferences are applied before the panel is inserted, so it appears
                // with its restored settings.
                RestoreProjectTrendPanel(panel);
                CompressorPanels.Insert(index, panel);
            }
            else if (CompressorPanels.IndexOf(panel) != index)
            {
                // Existing panels are moved rather than recreated, which keeps their trend state
                // and avoids disposing them.
                CompressorPanels.Move(CompressorPanels.IndexOf(panel), index);
            }
        }

        OnPropertyChanged(nameof(PanelColumns));
        OnPropertyChanged(nameof(PanelMinHeight));
        OnPropertyChanged(nameof(DashboardSubtitle));
        RaiseDashboardPropertyChanges();
    }
    /// <summary>
    /// True when a compressor type is present but has no training data; a type with no compressors
    /// never counts as missing.
    /// </summary>
    private bool IsBehaviorCoverageMissing()
    {
        return (_compressorsViewModel.HasTtCompressors && !_compressorsViewModel.TtTrainingExists) ||
               (_compressorsViewModel.HasVtCompressors && !_compressorsViewModel.VtTrainingExists);
    }

    private bool IsStateBasedBehaviorMode => _compressorsViewModel.ActiveSimulationMode == SimulationModeType.StateBased;

    /// <summary>
    /// Turns a color-named status level into the localized level word; unknown levels read as
    /// Review.
    /// </summary>
    private static string GetLocalizedStatusLevel(string statusLevel)
    {
        return statusLevel switch
        {
            "Green" => GetResourceString("Common_Ready", "Ready"),
            "Orange" => GetResourceString("Common_Review", "Review"),
            "Red" => GetResourceString("Common_Missing", "Missing"),
            "Gray" => GetResourceString("Common_Off", "Off"),
            _ => GetResourceString("Common_Review", "Review")
        };
    }

    /// <summary>
    /// Only GlobalFallback has its own text; every other source mode is shown as the selected
    /// model.
    /// </summary>
    private static string GetBehaviorSourceDisplayName(CompressorBehaviorTableSourceMode sourceMode)
    {
        return sourceMode switch
        {
            CompressorBehaviorTableSourceMode.GlobalFallback => GetResourceString("Compressor_BehaviorSourceGlobalFallback", "Global fallback"),
            _ => GetResourceString("Compressor_BehaviorSourceSelectedModel", "Selected model")
        };
    }

    private string GetStateBasedModeTitle()
    {
        return _compressorsViewModel.PrimaryBehaviorSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback
            ? GetResourceString("Home_ModeStateBasedTitleGlobalFallback", "Behavior Model - Global Fallback")
            : GetResourceString("Home_ModeStateBasedTitleSelectedModel", "Behavior Model - Selected Model");
    }

    /// <summary>
    /// Returns an empty string when the type has no compressors, so the caller can drop it;
    /// otherwise missing training takes precedence over incomplete states.
    /// </summary>
    private string BuildTypeCoverageSummary(string compressorType, bool hasCompressors, bool hasTraining, bool hasIncompleteStates)
    {
        if (!hasCompressors)
        {
            return string.Empty;
        }

        if (!hasTraining)
        {
            return FormatResource("Home_BehaviorTypeMissingFormat", "{0}: behavior data missing", compressorType);
        }

        return hasIncompleteStates
            ? FormatResource("Home_BehaviorTypeIncompleteFormat", "{0}: incomplete state coverage", compressorType)
            : FormatResource("Home_BehaviorTypeReadyFormat", "{0}: ready", compressorType);
    }

    /// <summary>
    /// Lists the present types that lack training, for example "VT" when only VT is missing, "TT,
    /// VT" when both are, and an empty string when none are.
    /// </summary>
    private string GetMissingBehaviorTypesText()
    {
        var missing = new List<string>();
        if (_compressorsViewModel.HasTtCompressors && !_compressorsViewModel.TtTrainingExists)
        {
            missing.Add("TT");
        }

        if (_compressorsViewModel.HasVtCompressors && !_compressorsViewModel.VtTrainingExists)
        {
            missing.Add("VT");
        }

        return string.Join(", ", missing);
    }

    /// <summary>
    /// Other stop-bit values fall back to their enum name.
    /// </summary>
    private static string FormatStopBits(System.IO.Ports.StopBits stopBits)
    {
        return stopBits switch
        {
            System.IO.Ports.StopBits.One => "1",
            System.IO.Ports.StopBits.Two => "2",
            System.IO.Ports.StopBits.OnePointFive => "1.5",
            _ => stopBits.ToString()
        };
    }

    /// <summary>
    /// Accepts either color names or English level words; any other string, including a localized
    /// word that differs from these, gives gray. A new brush is built on each call and frozen,
    /// which makes it read-only and usable from any thread.
    /// </summary>
    private static Brush GetStatusBrush(string statusLevel)
    {
        var color = statusLevel switch
        {
            "Green" or "Ready" => Color.FromRgb(46, 160, 89),
            "Orange" or "Review" => Color.FromRgb(216, 131, 22),
            "Red" or "Missing" => Color.FromRgb(200, 67, 63),
            _ => Color.FromRgb(115, 122, 130)
        };

        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Receives the category name from the view; "System" and "Compressors" are accepted as
    /// alternatives, and any name without a case label does nothing.
    /// </summary>
    [RelayCommand]
    private void NavigateToCategory(string category)
    {
        switch (category)
        {
            case "System":
            case "Simulation Setup":
                _navigationService.NavigateTo<Views.SystemPage>();
                break;
            case "Personalization":
                _navigationService.NavigateTo<Views.PersonalizationPage>();
                break;
            case "IO Module":
                _navigationService.NavigateTo<Views.IoPage>();
                break;
            case "Compressors":
            case "Live System":
                _navigationService.NavigateTo<Views.CompressorsPage>();
                break;
            case "License":
                _navigationService.NavigateTo<Views.LicensePage>();
                break;
            case "Privacy and Security":
                _navigationService.NavigateTo<Views.PrivacyPage>();
                break;
        }
    }

    [RelayCommand]
    private void OpenLiveSystem()
    {
        _navigationService.NavigateTo<Views.CompressorsPage>();
    }

    /// <summary>
    /// Without behavior model access the user is sent to the license page instead of the behavior
    /// setup page.
    /// </summary>
    [RelayCommand]
    private void OpenBehaviorSetup()
    {
        if (_compressorsViewModel.HasBehaviorModelAccess)
        {
            _navigationService.NavigateTo<Views.TrainedModelPage>();
            return;
        }

        _navigationService.NavigateTo<Views.LicensePage>();
    }

    [RelayCommand]
    private void OpenControlMonitor()
    {
        _navigationService.NavigateTo<Views.SystemMonitorPage>();
    }

    [RelayCommand]
    private void OpenMachineLogReplay()
    {
        _navigationService.NavigateTo<Views.CsvPlaybackPage>();
    }

    /// <summary>
    /// Sends the user to the page that can clear the current warning: the replay page when
    /// table-driven mode has no log loaded, behavior setup when state-based status is anything but
    /// green (gray included), and the compressors page otherwise.
    /// </summary>
    [RelayCommand]
    private void ReviewWarnings()
    {
        if (_compressorsViewModel.ActiveSimulationMode == SimulationModeType.TableDriven && !_compressorsViewModel.IsCsvFileLoaded)
        {
            _navigationService.NavigateTo<Views.CsvPlaybackPage>();
        }
        else if (_compressorsViewModel.ActiveSimulationMode == SimulationModeType.StateBased && _compressorsViewModel.SimulationCardStatusLevel != "Green")
        {
            OpenBehaviorSetup();
        }
        else
        {
            _navigationService.NavigateTo<Views.CompressorsPage>();
        }
    }

    /// <summary>
    /// The message is set before navigating, so it is already in place when the monitor page is
    /// shown.
    /// </summary>
    [RelayCommand]
    private void CreateReport()
    {
        DashboardActionMessage = GetResourceString(
            "Home_ReportActionMessage",
            "Open Control Quality Monitor, start a test session, run the external controller test, then export the Markdown report.");
        _navigationService.NavigateTo<Views.SystemMonitorPage>();
    }

    /// <summary>
    /// Every user-facing string goes through this helper with an English fallback used when the key
    /// cannot be resolved.
    /// </summary>
    private static string GetResourceString(string key, string fallback)
    {
        return LocalizationResourceHelper.GetString(key, fallback);
    }

    /// <summary>
    /// The fallback format uses the same placeholder numbering as the resource, so arguments must
    /// be passed in placeholder order.
    /// </summary>
    private static string FormatResource(string key, string fallbackFormat, params object[] args)
    {
        return LocalizationResourceHelper.Format(key, fallbackFormat, args);
    }
}
