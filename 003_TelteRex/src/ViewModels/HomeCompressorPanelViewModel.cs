/*
 * Drives a dashboard panel for one compressor: formatted live readouts, health and state text,
 * threshold-coloured brushes, and a rolling one-hour trend of sampled values. A 500 ms background
 * DispatcherTimer appends a TrendSample while the compressor is in a trend-collecting state.
 * Property changes from the compressor, its Ui object and the settings service are coalesced into
 * one queued dispatcher callback that re-checks collection state and raises change notifications.
 * Hovering a trend point switches most readouts from live values to that sample. Pan, zoom and
 * hover move a window defined by _historyEnd and TrendZoom, and RefreshTrendFrame recomputes
 * readouts and raises TrendFrame for the drawing surface; Dispose stops the timer and detaches
 * every handler.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed class HomeCompressorPanelViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// DemandBrush switches to the accent brush only when Demand is strictly above this value; at
    /// exactly 0.05 the title brush is kept.
    /// </summary>
    private const double DashboardVisiblePercentThreshold = 0.05;

    private readonly ISettingsService _settingsService;
    private readonly CompressorInstanceViewModel _compressor;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _trendTimer;
    /// <summary>
    /// Samples are appended in capture order, so the code treats index 0 as the oldest and ^1 as
    /// the newest; CaptureTrendSample prunes anything older than 3600 s.
    /// </summary>
    private readonly List<TrendSample> _trendSamples = new();
    private readonly CompressorHomePanelPresentationService _presentationService = new();
    /// <summary>
    /// When set, the Displayed getters and the trend readouts show this sample's values instead of
    /// live compressor values.
    /// </summary>
    private TrendSample? _hoveredTrendSample;
    /// <summary>
    /// Last observed value of ShouldCollectTrend, used by UpdateTrendCollectionState to react only
    /// to transitions.
    /// </summary>
    private bool _wasTrendActive;
    /// <summary>
    /// Set while a panel refresh is posted to the dispatcher, so a burst of change events produces
    /// a single refresh.
    /// </summary>
    private bool _panelRefreshQueued;
    /// <summary>
    /// Checked by an already-posted refresh callback so it does nothing after Dispose.
    /// </summary>
    private bool _disposed;

    public IReadOnlyList<HomeTrendSignal> TrendSignals { get; private set; } = Array.Empty<HomeTrendSignal>();

    /// <summary>
    /// Values are clamped at capture time: speed, power and both superheats to zero or more, demand
    /// to 0–100; pressures are stored as read, and CoolingKw is NaN without a cooling source.
    /// </summary>
    internal readonly record struct TrendSample(DateTime TimestampUtc, double ActualRpm, double DemandPercent, double CoolingKw, double PowerKw, double DischargePressure, double SuctionPressure, double SuctionSuperheat, double DischargeSuperheat);

    /// <summary>
    /// coolingSource and coolingUnits are optional; without a source, cooling samples are NaN and
    /// show "—", and without a unit provider the default unit system is used.
    /// </summary>
    public HomeCompressorPanelViewModel(ISettingsService settingsService, CompressorInstanceViewModel compressor, Func<double>? coolingSource = null, Func<SystemPointDisplayUnitSystem>? coolingUnits = null)
    {
        _coolingSource = coolingSource;
        _coolingUnits = coolingUnits;
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _compressor = compressor ?? throw new ArgumentNullException(nameof(compressor));
        // Falls back to the current thread's dispatcher when there is no WPF Application, so the
        // timer and queued refreshes run on the constructing thread.
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _trendTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        _trendTimer.Tick += TrendTimer_Tick;

        _settingsService.SettingsChanged += OnSettingsChanged;
        _compressor.PropertyChanged += OnCompressorPropertyChanged;
        _compressor.Ui.PropertyChanged += OnCompressorUiPropertyChanged;

        // Signals must exist before any RefreshTrendFrame call, because readouts iterate
        // TrendSignals.
        InitializeTrends();
        var nowUtc = DateTime.UtcNow;
        // Seeding with the current state means the first tick does not see a false start
        // transition and wipe the sample just captured for an already-running compressor.
        _wasTrendActive = ShouldCollectTrend;
        if (_wasTrendActive)
        {
            CaptureTrendSample(nowUtc);
            RebuildTrendLines(nowUtc);
        }

        _trendTimer.Start();
    }

    public CompressorInstanceViewModel Compressor => _compressor;

    private string _coolingContributionDisplay = "—";
    public string CoolingContributionDisplay
    {
        get => _coolingContributionDisplay;
        set => SetProperty(ref _coolingContributionDisplay, value);
    }

    private string _circuitLabel = string.Empty;
    public string CircuitLabel
    {
        get => _circuitLabel;
        set => SetProperty(ref _circuitLabel, value);
    }

    /// <summary>
    /// Uses the selected model when it has non-whitespace text, otherwise a localized "{type}
    /// compressor" text.
    /// </summary>
    public string ModelName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_compressor.SelectedModel))
            {
                return _compressor.SelectedModel;
            }

            return FormatResource("HomePanel_CompressorFallbackFormat", "{0} compressor", _compressor.CompressorType);
        }
    }

    /// <summary>
    /// With the fallback format, compressor number 2 gives "C2".
    /// </summary>
    public string HeaderText => FormatResource("HomePanel_CompressorLabelFormat", "C{0}", _compressor.CompressorNumber);

    public string MetaText => $"{_compressor.CompressorType}  |  {_compressor.SelectedRefrigerant}";

    public string RefrigerantText => _compressor.SelectedRefrigerant.ToString();

    /// <summary>
    /// A fault takes precedence over an alarm, so the text shows Fault whenever both are present.
    /// </summary>
    public string HealthText
    {
        get
        {
            if (HasFault)
            {
                return GetResourceString("Common_Fault", "Fault");
            }

            if (HasAlarm)
            {
                return GetResourceString("Common_Alarm", "Alarm");
            }

            return GetResourceString("HomePanel_NoFault", "No Fault");
        }
    }

    public string StateText => LocalizeState(_compressor.CurrentStateName);

    /// <summary>
    /// N1 formatting, so a demand of 42.36 shows as "42.4%"; follows the hovered sample when one is
    /// set.
    /// </summary>
    public string DemandDisplay => $"{GetDisplayedDemandPercent():N1}%";

    /// <summary>
    /// N0 rounds to whole RPM with culture group separators, so 12345.6 shows as "12,346 RPM" in an
    /// English culture.
    /// </summary>
    public string RpmDisplay => $"{GetDisplayedActualRpm():N0} RPM";

    /// <summary>
    /// Always live: stepper position is not recorded in TrendSample, so hovering does not change
    /// this readout.
    /// </summary>
    public string StvDisplay => $"{GetDisplayedStepper1Position():N1}%";

    public string StvTrendLaneLabel => "STV";

    public string SecondaryValveLabel => _compressor.Ui.SecondaryValveLabel;

    /// <summary>
    /// Falls back to "IGV" when the Ui label is empty or whitespace.
    /// </summary>
    public string SecondaryValveTrendLaneLabel => string.IsNullOrWhiteSpace(SecondaryValveLabel) ? "IGV" : SecondaryValveLabel;

    public string SecondaryValveDisplay => $"{GetDisplayedSecondaryValvePosition():N1}%";

    public string PowerDisplay => $"{GetDisplayedPower():N1} kW";

    public string DischargePressureDisplay => $"{GetDisplayedDischargePressure():N1} {PressureUnitText}";

    public string SuctionPressureDisplay => $"{GetDisplayedSuctionPressure():N1} {PressureUnitText}";

    public string SuctionSuperheatValueDisplay => $"{GetDisplayedSuctionSuperheat():N1} {_compressor.SuperheatUnitLabel}";

    public string DischargeSuperheatValueDisplay => $"{GetDisplayedDischargeSuperheat():N1} {_compressor.SuperheatUnitLabel}";

    public string SuctionSuperheatLimitDisplay => SuctionSuperheatState.LimitDisplay;

    public string DischargeSuperheatLimitDisplay => DischargeSuperheatState.LimitDisplay;

    public string SuctionSuperheatStatusText => SuctionSuperheatState.StatusText;

    public string DischargeSuperheatStatusText => DischargeSuperheatState.StatusText;

    public Brush SuctionSuperheatValueBrush => SuctionSuperheatState.ValueBrush;

    public Brush DischargeSuperheatValueBrush => DischargeSuperheatState.ValueBrush;

    public Brush SuctionSuperheatStatusBrush => SuctionSuperheatState.StatusBrush;

    public Brush DischargeSuperheatStatusBrush => DischargeSuperheatState.StatusBrush;

    /// <summary>
    /// With no samples the start hint is shown; the live text needs both a live window and active
    /// collection, otherwise the history text is used.
    /// </summary>
    public string TrendLabel => _trendSamples.Count == 0
        ? GetResourceString("HomePanel_TrendStartsOnStart", "Trend starts on compressor start")
        : GetResourceString(IsFollowingLive && ShouldCollectTrend ? "HomeTrend_Live" : "HomeTrend_History", "History");

    public string TrendHoverTimestampDisplay => _hoveredTrendSample?.TimestampUtc.ToLocalTime().ToString("HH:mm:ss") ?? string.Empty;

    public bool IsTrendHoverActive => _hoveredTrendSample is not null;

    /// <summary>
    /// Negative speed is shown as zero.
    /// </summary>
    public double RpmValue => Math.Max(0, _compressor.SpeedFromDemand);

    /// <summary>
    /// Uses the larger of choke and surge speed when it exceeds 1000, otherwise 18000; choke 15000
    /// and surge 16500 give 16500, both zero give 18000.
    /// </summary>
    public double MaxRpmReference
    {
        get
        {
            var observedMax = Math.Max(_compressor.ChokeSpeed, _compressor.SurgeSpeed);
            return observedMax > 1000 ? observedMax : 18000;
        }
    }

    public Brush TitleBrush => GetResourceBrush("TextFillColorPrimaryBrush", Color.FromRgb(255, 255, 255));

    public Brush LabelForegroundBrush => GetResourceBrush("TextFillColorSecondaryBrush", Color.FromRgb(200, 200, 200));

    public bool IsCompressorEnabledForDashboard => _compressor.IsLiveCardEnabled;

    public Brush PanelBorderBrush => IsCompressorEnabledForDashboard
        ? GetResourceBrush("SystemAccentBrush", Color.FromRgb(0, 120, 212))
        : GetResourceBrush("CardStrokeColorDefaultBrush", Color.FromRgb(63, 63, 63));

    /// <summary>
    /// Fault beats alarm, and neither gives the accent brush; StatusDotBrush and HealthBrush reuse
    /// this.
    /// </summary>
    public Brush PanelAccentBrush
    {
        get
        {
            if (HasFault)
            {
                return GetResourceBrush("SystemFillColorCriticalBrush", Color.FromRgb(196, 43, 28));
            }

            if (HasAlarm)
            {
                return GetResourceBrush("SystemFillColorCautionBrush", Color.FromRgb(157, 93, 0));
            }

            return GetResourceBrush("SystemAccentBrush", Color.FromRgb(0, 120, 212));
        }
    }

    public Brush StatusDotBrush => PanelAccentBrush;

    public Brush HealthBrush => PanelAccentBrush;

    /// <summary>
    /// Reads live Demand, not the hovered sample, unlike DemandDisplay.
    /// </summary>
    public Brush DemandBrush => _compressor.Demand > DashboardVisiblePercentThreshold
        ? PanelAccentBrush
        : TitleBrush;

    /// <summary>
    /// Rising ramp towards the discharge thresholds, evaluated on the hovered value while hovering.
    /// </summary>
    public Brush DischargePressureBrush
    {
        get
        {
            var thresholds = _presentationService.GetDischargePressureThresholds(_compressor);
            return CreateHighLimitBrush(GetDisplayedDischargePressure(), thresholds.AlarmLimit, thresholds.FaultLimit);
        }
    }

    /// <summary>
    /// Falling ramp towards the suction thresholds, because low suction pressure is the limit side.
    /// </summary>
    public Brush SuctionPressureBrush
    {
        get
        {
            var thresholds = _presentationService.GetSuctionPressureThresholds(_compressor);
            return CreateLowLimitBrush(GetDisplayedSuctionPressure(), thresholds.AlarmLimit, thresholds.FaultLimit);
        }
    }

    /// <summary>
    /// Does nothing when nothing is hovered, avoiding redundant notifications; otherwise it reverts
    /// readouts to live values and recomputes the trend readouts.
    /// </summary>
    public void ClearTrendHover()
    {
        if (_hoveredTrendSample is null)
        {
            return;
        }

        _hoveredTrendSample = null;
        RaiseHoverDisplayPropertyChanges();
        RefreshTrendReadouts();
    }

    /// <summary>
    /// The flag is set first so a refresh already posted to the dispatcher returns without raising
    /// notifications.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _trendTimer.Stop();
        _trendTimer.Tick -= TrendTimer_Tick;
        _settingsService.SettingsChanged -= OnSettingsChanged;
        _compressor.PropertyChanged -= OnCompressorPropertyChanged;
        _compressor.Ui.PropertyChanged -= OnCompressorUiPropertyChanged;
    }

    /// <summary>
    /// The state name must equal "FAULT" exactly here, while ShouldCollectTrend compares it
    /// case-insensitively.
    /// </summary>
    private bool HasFault =>
        _compressor.CurrentStateName == "FAULT"
        || _compressor.IsFaultWord1Active
        || _compressor.IsBearingFaultsActive
        || _compressor.IsMotorFaultsActive
        || _compressor.IsSensorFaultsActive
        || _compressor.IsVtTFault1Active
        || _compressor.IsVtTFault2Active
        || _compressor.IsVtTFault3Active
        || _compressor.IsVtVfdFault1LowActive
        || _compressor.IsVtVfdFault1HighActive
        || _compressor.IsVtVfdFault2LowActive
        || _compressor.IsVtVfdFault2HighActive
        || _compressor.IsVtBearingFaultActive;

    private bool HasAlarm =>
        _compressor.HasAlarm
        || _compressor.IsCcAlarmsActive
        || _compressor.IsSensorAlarmsActive
        || _compressor.IsVtTWarning1Active
        || _compressor.IsVtTWarning2Active
        || _compressor.IsVtTWarning3Active
        || _compressor.IsVtVfdWarning1LowActive
        || _compressor.IsVtVfdWarning1HighActive
        || _compressor.IsVtVfdWarning2LowActive
        || _compressor.IsVtVfdWarning2HighActive;

    /// <summary>
    /// Raw demand; only the trend capture clamps it to 0–100.
    /// </summary>
    private double DisplayDemandPercent => _compressor.Demand;

    /// <summary>
    /// The Ui setting decides whether the secondary valve reading comes from the IFV or the IGV
    /// position.
    /// </summary>
    private double SecondaryValveValue => _compressor.Ui.UsesIfvPosition
        ? _compressor.IfvPosition
        : _compressor.IgvPosition;

    /// <summary>
    /// Only "PSIG" in any casing becomes "psig"; every other unit passes through unchanged. This
    /// text also forms part of the trend unit signature.
    /// </summary>
    private string PressureUnitText => string.Equals(_compressor.PressureUnit, "PSIG", StringComparison.OrdinalIgnoreCase)
        ? "psig"
        : _compressor.PressureUnit;

    /// <summary>
    /// FAULT and IDLE stop collection even if IsRunning is true; otherwise running, or any of the
    /// four active state names, enables it.
    /// </summary>
    private bool ShouldCollectTrend =>
        !string.Equals(_compressor.CurrentStateName, "FAULT", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(_compressor.CurrentStateName, "IDLE", StringComparison.OrdinalIgnoreCase)
        && (_compressor.IsRunning || IsTrendActiveState(_compressor.CurrentStateName));

    /// <summary>
    /// Recomputed on every access, so each of the four dependent properties fetches thresholds
    /// again.
    /// </summary>
    private SuperheatLimitState SuctionSuperheatState =>
        CreateSuperheatLimitState(
            GetDisplayedSuctionSuperheat(),
            _presentationService.GetSuctionSuperheatThresholds(_compressor));

    private SuperheatLimitState DischargeSuperheatState =>
        CreateSuperheatLimitState(
            GetDisplayedDischargeSuperheat(),
            _presentationService.GetDischargeSuperheatThresholds(_compressor));

    /// <summary>
    /// Collection state is updated before capturing, so a fresh start clears old samples before the
    /// first new one is appended.
    /// </summary>
    private void TrendTimer_Tick(object? sender, EventArgs e)
    {
        var nowUtc = DateTime.UtcNow;
        UpdateTrendCollectionState();
        if (!ShouldCollectTrend)
        {
            return;
        }

        CaptureTrendSample(nowUtc);
        RebuildTrendLines(nowUtc);
    }

    /// <summary>
    /// Acts only on transitions. A start clears samples, pan position and hover; a stop keeps
    /// samples so history can still be browsed. Both edges refresh the frame.
    /// </summary>
    private void UpdateTrendCollectionState()
    {
        var shouldCollectTrend = ShouldCollectTrend;
        if (shouldCollectTrend == _wasTrendActive)
        {
            return;
        }

        _wasTrendActive = shouldCollectTrend;
        if (shouldCollectTrend)
        {
            // Reset the whole state when trend collection becomes active.
            _trendSamples.Clear();
            _historyEnd = null;
            ClearTrendHover();
            ClearTrendLines();
        }
        RaiseTrendSelectionStatePropertyChanges();
    }

    /// <summary>
    /// Capturing and pruning happen together, so at the 500 ms timer interval the list holds at
    /// most about 7200 samples.
    /// </summary>
    private void CaptureTrendSample(DateTime nowUtc)
    {
        _trendSamples.Add(new TrendSample(
            nowUtc,
            Math.Max(0, _compressor.SpeedFromDemand),
            Math.Clamp(DisplayDemandPercent, 0, 100),
            ReadCoolingKw(),
            Math.Max(0, _compressor.ActualPower),
            _compressor.DischargePressureDisplay,
            _compressor.SuctionPressureDisplay,
            Math.Max(0, _compressor.SuctionSuperheatDisplay),
            Math.Max(0, _compressor.DischargeSuperheatDisplay)));

        // Samples strictly older than one hour before this capture are dropped; one exactly at the
        // cutoff is kept.
        var oldestAllowedUtc = nowUtc.AddSeconds(-3600);
        _trendSamples.RemoveAll(sample => sample.TimestampUtc < oldestAllowedUtc);
    }

    /// <summary>
    /// Delegates to RefreshTrendFrame; the actual drawing is left to TrendFrame subscribers.
    /// </summary>
    private void RebuildTrendLines(DateTime nowUtc)
    {
        RefreshTrendFrame();
    }

    private void ClearTrendLines()
    {
        RefreshTrendFrame();
    }

    private void RaiseTrendSelectionStatePropertyChanges()
    {
        RefreshTrendFrame();
    }

    private bool TryGetHoveredTrendSample(out TrendSample sample)
    {
        if (_hoveredTrendSample is { } hoveredTrendSample)
        {
            sample = hoveredTrendSample;
            return true;
        }

        sample = default;
        return false;
    }

    /// <summary>
    /// The hovered value is the clamped captured value, while the live fallback is the raw
    /// compressor value.
    /// </summary>
    private double GetDisplayedActualRpm()
    {
        return TryGetHoveredTrendSample(out var sample)
            ? sample.ActualRpm
            : _compressor.SpeedFromDemand;
    }

    private double GetDisplayedDemandPercent()
    {
        return TryGetHoveredTrendSample(out var sample)
            ? sample.DemandPercent
            : DisplayDemandPercent;
    }

    /// <summary>
    /// Never reads the hovered sample, since the stepper position is not captured.
    /// </summary>
    private double GetDisplayedStepper1Position()
    {
        return _compressor.Stepper1PositionValue;
    }

    private double GetDisplayedSecondaryValvePosition()
    {
        return SecondaryValveValue;
    }

    private double GetDisplayedPower()
    {
        return TryGetHoveredTrendSample(out var sample)
            ? sample.PowerKw
            : _compressor.ActualPower;
    }

    private double GetDisplayedDischargePressure()
    {
        return TryGetHoveredTrendSample(out var sample)
            ? sample.DischargePressure
            : _compressor.DischargePressureDisplay;
    }

    private double GetDisplayedSuctionPressure()
    {
        return TryGetHoveredTrendSample(out var sample)
            ? sample.SuctionPressure
            : _compressor.SuctionPressureDisplay;
    }

    private double GetDisplayedSuctionSuperheat()
    {
        return TryGetHoveredTrendSample(out var sample)
            ? sample.SuctionSuperheat
            : _compressor.SuctionSuperheatDisplay;
    }

    private double GetDisplayedDischargeSuperheat()
    {
        return TryGetHoveredTrendSample(out var sample)
            ? sample.DischargeSuperheat
            : _compressor.DischargeSuperheatDisplay;
    }

    /// <summary>
    /// Lists every property whose value depends on the hovered sample; a new hover-aware property
    /// must be added here or the view keeps showing the old value.
    /// </summary>
    private void RaiseHoverDisplayPropertyChanges()
    {
        OnPropertyChanged(nameof(IsTrendHoverActive));
        OnPropertyChanged(nameof(TrendHoverTimestampDisplay));
        OnPropertyChanged(nameof(DemandDisplay));
        OnPropertyChanged(nameof(RpmDisplay));
        OnPropertyChanged(nameof(StvDisplay));
        OnPropertyChanged(nameof(SecondaryValveDisplay));
        OnPropertyChanged(nameof(PowerDisplay));
        OnPropertyChanged(nameof(DischargePressureDisplay));
        OnPropertyChanged(nameof(SuctionPressureDisplay));
        OnPropertyChanged(nameof(SuctionSuperheatValueDisplay));
        OnPropertyChanged(nameof(DischargeSuperheatValueDisplay));
        OnPropertyChanged(nameof(SuctionSuperheatStatusText));
        OnPropertyChanged(nameof(DischargeSuperheatStatusText));
        OnPropertyChanged(nameof(SuctionSuperheatValueBrush));
        OnPropertyChanged(nameof(DischargeSuperheatValueBrush));
        OnPropertyChanged(nameof(SuctionSuperheatStatusBrush));
        OnPropertyChanged(nameof(DischargeSuperheatStatusBrush));
        OnPropertyChanged(nameof(DischargePressureBrush));
        OnPropertyChanged(nameof(SuctionPressureBrush));
    }

    /// <summary>
    /// The three handlers ignore which property changed, so any change triggers a full panel
    /// refresh.
    /// </summary>
    private void OnCompressorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        QueuePanelRefresh();
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        QueuePanelRefresh();
    }

    private void OnCompressorUiPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        QueuePanelRefresh();
    }

    /// <summary>
    /// Coalesces events: the first posts a Background-priority callback and later ones are dropped
    /// until it runs, then it reads current values. The flag is cleared inside the callback before
    /// notifications, so changes raised during them can queue another refresh.
    /// </summary>
    private void QueuePanelRefresh()
    {
        if (_disposed || _panelRefreshQueued)
        {
            return;
        }

        _panelRefreshQueued = true;
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_disposed)
            {
                return;
            }

            _panelRefreshQueued = false;
            UpdateTrendCollectionState();
            RaisePanelPropertyChanges();
        }));
    }

    /// <summary>
    /// Includes RaiseTrendSelectionStatePropertyChanges, which runs RefreshTrendFrame, so every
    /// compressor or settings change also redraws the trend and may clear it after a unit change.
    /// </summary>
    private void RaisePanelPropertyChanges()
    {
        OnPropertyChanged(nameof(ModelName));
        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(MetaText));
        OnPropertyChanged(nameof(RefrigerantText));
        OnPropertyChanged(nameof(HealthText));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(SecondaryValveLabel));
        OnPropertyChanged(nameof(SecondaryValveTrendLaneLabel));
        OnPropertyChanged(nameof(SuctionSuperheatLimitDisplay));
        OnPropertyChanged(nameof(DischargeSuperheatLimitDisplay));
        RaiseHoverDisplayPropertyChanges();
        RaiseTrendSelectionStatePropertyChanges();
        OnPropertyChanged(nameof(RpmValue));
        OnPropertyChanged(nameof(MaxRpmReference));
        OnPropertyChanged(nameof(TitleBrush));
        OnPropertyChanged(nameof(LabelForegroundBrush));
        OnPropertyChanged(nameof(IsCompressorEnabledForDashboard));
        OnPropertyChanged(nameof(PanelBorderBrush));
        OnPropertyChanged(nameof(PanelAccentBrush));
        OnPropertyChanged(nameof(StatusDotBrush));
        OnPropertyChanged(nameof(HealthBrush));
        OnPropertyChanged(nameof(DemandBrush));
    }

    /// <summary>
    /// With no limits configured the value uses the plain title brush; otherwise the ramp direction
    /// follows the threshold direction.
    /// </summary>
    private SuperheatLimitState CreateSuperheatLimitState(double value, CompressorDirectedThresholdDisplayPair thresholds)
    {
        var limitDisplay = FormatSuperheatLimitDisplay(thresholds);
        var severity = GetSuperheatSeverity(value, thresholds);
        var valueBrush = severity == SuperheatSeverity.NotConfigured
            ? TitleBrush
            : thresholds.Direction == ThresholdDirection.Falling
                ? CreateLowLimitBrush(value, thresholds.AlarmLimit, thresholds.FaultLimit)
                : CreateHighLimitBrush(value, thresholds.AlarmLimit, thresholds.FaultLimit);

        return new SuperheatLimitState(limitDisplay, GetSuperheatStatusText(severity), valueBrush, GetSuperheatStatusBrush(severity));
    }

    /// <summary>
    /// An alarm of 5 and a fault of 3 with direction Falling and unit label "K" produce "Alarm 5.0
    /// K | Fault 3.0 K (low limit)".
    /// </summary>
    private string FormatSuperheatLimitDisplay(CompressorDirectedThresholdDisplayPair thresholds)
    {
        var parts = new List<string>();
        if (thresholds.AlarmLimit is { } alarmLimit)
        {
            parts.Add($"{GetResourceString("Common_Alarm", "Alarm")} {FormatSuperheatValue(alarmLimit)}");
        }

        if (thresholds.FaultLimit is { } faultLimit)
        {
            parts.Add($"{GetResourceString("Common_Fault", "Fault")} {FormatSuperheatValue(faultLimit)}");
        }

        if (parts.Count == 0)
        {
            return GetResourceString("HomePanel_LimitsNotConfigured", "Limits not configured");
        }

        var direction = thresholds.Direction == ThresholdDirection.Falling
            ? GetResourceString("HomePanel_DirectionLowLimit", "low limit")
            : GetResourceString("HomePanel_DirectionHighLimit", "high limit");
        return $"{string.Join(" | ", parts)} ({direction})";
    }

    private string FormatSuperheatValue(double value)
    {
        return $"{value:N1} {_compressor.SuperheatUnitLabel}";
    }

    /// <summary>
    /// The fault limit is tested before the alarm limit, and Watch uses the alarm limit, or the
    /// fault limit when no alarm is set. Rising with alarm 50: 50 is Alarm, 45 is Watch (at least
    /// 41), 40 is Normal. Falling with alarm 5: 5.8 is Watch, 6 is Normal.
    /// </summary>
    private static SuperheatSeverity GetSuperheatSeverity(double value, CompressorDirectedThresholdDisplayPair thresholds)
    {
        if (thresholds.AlarmLimit is null && thresholds.FaultLimit is null)
        {
            return SuperheatSeverity.NotConfigured;
        }

        if (thresholds.FaultLimit is { } faultLimit && IsLimitReached(value, faultLimit, thresholds.Direction))
        {
            return SuperheatSeverity.Fault;
        }

        if (thresholds.AlarmLimit is { } alarmLimit && IsLimitReached(value, alarmLimit, thresholds.Direction))
        {
            return SuperheatSeverity.Alarm;
        }

        var nearestLimit = thresholds.AlarmLimit ?? thresholds.FaultLimit;
        if (nearestLimit is { } activeLimit && IsNearLimit(value, activeLimit, thresholds.Direction))
        {
            return SuperheatSeverity.Watch;
        }

        return SuperheatSeverity.Normal;
    }

    /// <summary>
    /// Inclusive: a value equal to the limit counts as reached.
    /// </summary>
    private static bool IsLimitReached(double value, double limit, ThresholdDirection direction)
    {
        return direction == ThresholdDirection.Falling
            ? value <= limit
            : value >= limit;
    }

    /// <summary>
    /// Near means within 18% on the safe side of the limit; a limit of zero or less never reports
    /// near.
    /// </summary>
    private static bool IsNearLimit(double value, double limit, ThresholdDirection direction)
    {
        if (limit <= 0)
        {
            return false;
        }

        return direction == ThresholdDirection.Falling
            ? value <= limit * 1.18
            : value >= limit * 0.82;
    }

    private static string GetSuperheatStatusText(SuperheatSeverity severity) => severity switch
    {
        SuperheatSeverity.NotConfigured => GetResourceString("HomePanel_NoLimit", "No limit"),
        SuperheatSeverity.Normal => GetResourceString("Common_Normal", "Normal"),
        SuperheatSeverity.Watch => GetResourceString("Common_Watch", "Watch"),
        SuperheatSeverity.Alarm => GetResourceString("HomePanel_AlarmLimit", "Alarm limit"),
        SuperheatSeverity.Fault => GetResourceString("HomePanel_FaultLimit", "Fault limit"),
        _ => GetResourceString("Common_Normal", "Normal")
    };

    /// <summary>
    /// Watch and Alarm share the caution brush; only the status text separates them.
    /// </summary>
    private static Brush GetSuperheatStatusBrush(SuperheatSeverity severity) => severity switch
    {
        SuperheatSeverity.NotConfigured => GetResourceBrush("TextFillColorSecondaryBrush", Color.FromRgb(200, 200, 200)),
        SuperheatSeverity.Normal => GetResourceBrush("SystemFillColorSuccessBrush", Color.FromRgb(16, 137, 62)),
        SuperheatSeverity.Watch or SuperheatSeverity.Alarm => GetResourceBrush("SystemFillColorCautionBrush", Color.FromRgb(157, 93, 0)),
        SuperheatSeverity.Fault => GetResourceBrush("SystemFillColorCriticalBrush", Color.FromRgb(196, 43, 28)),
        _ => GetResourceBrush("TextFillColorPrimaryBrush", Color.FromRgb(255, 255, 255))
    };

    private static bool IsTrendActiveState(string stateName)
    {
        return string.Equals(stateName, "STARTING", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stateName, "RUNNING", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stateName, "STOPPING", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stateName, "POWER_INTERRUPTING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive mapping to localized names; unknown names are returned unchanged and null
    /// becomes empty.
    /// </summary>
    private static string LocalizeState(string? stateName)
    {
        return stateName?.ToUpperInvariant() switch
        {
            "IDLE" => GetResourceString("SimPage_StateIdle", "IDLE"),
            "STARTING" => GetResourceString("SimPage_StateStarting", "STARTING"),
            "RUNNING" => GetResourceString("SimPage_StateRunning", "RUNNING"),
            "STOPPING" => GetResourceString("SimPage_StateStopping", "STOPPING"),
            "FAULT" => GetResourceString("SimPage_StateFault", "FAULT"),
            "POWER_INTERRUPTING" => GetResourceString("SimPage_StatePowerInt", "POWER_INT"),
            _ => stateName ?? string.Empty
        };
    }

    /// <summary>
    /// The colour ramps from 74% of the first configured limit up to it, and reaching the fault
    /// limit forces full severity. With alarm 200 the ramp starts at 148, so 174 gives (174−148)/52
    /// = 0.5.
    /// </summary>
    private static Brush CreateHighLimitBrush(double value, double? alarmLimit, double? faultLimit)
    {
        var limit = alarmLimit ?? faultLimit;
        if (limit is null or <= 0)
        {
            return GetResourceBrush("TextFillColorPrimaryBrush", Color.FromRgb(255, 255, 255));
        }

        var warningStart = limit.Value * 0.74;
        var severity = value <= warningStart ? 0 : (value - warningStart) / Math.Max(0.001, limit.Value - warningStart);
        if (faultLimit is not null && value >= faultLimit.Value)
        {
            severity = 1;
        }

        return CreateSeverityBrush(severity);
    }

    /// <summary>
    /// The colour ramps from 125% of the limit down to it, and reaching the fault limit or below
    /// forces full severity. With alarm 40 the ramp starts at 50, so 45 gives (50−45)/10 = 0.5.
    /// </summary>
    private static Brush CreateLowLimitBrush(double value, double? alarmLimit, double? faultLimit)
    {
        var limit = alarmLimit ?? faultLimit;
        if (limit is null or <= 0)
        {
            return GetResourceBrush("TextFillColorPrimaryBrush", Color.FromRgb(255, 255, 255));
        }

        var warningStart = limit.Value * 1.25;
        var severity = value >= warningStart ? 0 : (warningStart - value) / Math.Max(0.001, warningStart - limit.Value);
        if (faultLimit is not null && value <= faultLimit.Value)
        {
            severity = 1;
        }

        return CreateSeverityBrush(severity);
    }

    /// <summary>
    /// Blends primary text colour towards the critical colour; with the fallback colours, severity
    /// 0.5 gives RGB (226, 149, 142).
    /// </summary>
    private static Brush CreateSeverityBrush(double severity)
    {
        severity = Math.Clamp(severity, 0, 1);
        var startColor = GetResourceColor("TextFillColorPrimaryBrush", Color.FromRgb(255, 255, 255));
        var endColor = GetResourceColor("SystemFillColorCriticalBrush", Color.FromRgb(196, 43, 28));
        var color = BlendColor(startColor, endColor, severity);
        return CreateBrush(color.R, color.G, color.B);
    }

    /// <summary>
    /// Linear per channel; Math.Round uses midpoint-to-even, so 225.5 becomes 226 and 141.5 becomes
    /// 142.
    /// </summary>
    private static Color BlendColor(Color from, Color to, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        return Color.FromRgb(
            (byte)Math.Round(from.R + ((to.R - from.R) * amount)),
            (byte)Math.Round(from.G + ((to.G - from.G) * amount)),
            (byte)Math.Round(from.B + ((to.B - from.B) * amount)));
    }

    /// <summary>
    /// Freezing makes the brush read-only, which lets WPF share it and use it across threads.
    /// </summary>
    private static Brush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    /// <summary>
    /// Looks the key up in application resources on every call, so theme changes show at the next
    /// notification; a missing key yields a new frozen fallback brush.
    /// </summary>
    private static Brush GetResourceBrush(string resourceKey, Color fallbackColor)
    {
        if (Application.Current?.TryFindResource(resourceKey) is Brush brush)
        {
            return brush;
        }

        return CreateBrush(fallbackColor.R, fallbackColor.G, fallbackColor.B);
    }

    private static string GetResourceString(string key, string fallback)
    {
        return TelteRex.Helpers.LocalizationResourceHelper.GetString(key, fallback);
    }

    private static string FormatResource(string key, string fallbackFormat, params object?[] args)
    {
        return TelteRex.Helpers.LocalizationResourceHelper.Format(key, fallbackFormat, args);
    }

    /// <summary>
    /// Only a SolidColorBrush resource supplies a colour; any other brush type falls back.
    /// </summary>
    private static Color GetResourceColor(string resourceKey, Color fallbackColor)
    {
        if (Application.Current?.TryFindResource(resourceKey) is SolidColorBrush brush)
        {
            return brush.Color;
        }

        return fallbackColor;
    }

    private readonly record struct SuperheatLimitState(string LimitDisplay, string StatusText, Brush ValueBrush, Brush StatusBrush);

    private enum SuperheatSeverity
    {
        NotConfigured,
        Normal,
        Watch,
        Alarm,
        Fault
    }

    private readonly Func<double>? _coolingSource;
    private readonly Func<SystemPointDisplayUnitSystem>? _coolingUnits;
    /// <summary>
    /// Null means the window follows the newest sample; otherwise it is the fixed right edge of a
    /// paused window.
    /// </summary>
    private DateTime? _historyEnd;
    private bool _showTrendAxes;
    /// <summary>
    /// Pressure unit and superheat label in effect when the samples were recorded; when it changes,
    /// RefreshTrendFrame discards the samples because old values would be in other units.
    /// </summary>
    private string? _sampleUnitSignature;

    /// <summary>
    /// Raised after each frame refresh and hover change; subscribers read TrendStart, TrendEnd,
    /// TrendCursor and TrendSamples.
    /// </summary>
    public event Action? TrendFrame;

    public bool IsFollowingLive => _historyEnd is null;

    public bool ShowTrendAxes
    {
        get => _showTrendAxes;
        set { if (SetProperty(ref _showTrendAxes, value)) RefreshTrendFrame(); }
    }

    /// <summary>
    /// Solves 10·360^(z/100) = 60, giving z ≈ 30.4, so the initial window is 60 seconds.
    /// </summary>
    private double _trendZoom = Math.Log(60.0 / 10.0, 360.0) * 100;

    /// <summary>
    /// Non-finite values are ignored and others clamped to 0–100, which maps to a 10 s to 3600 s
    /// window. The hover is cleared because the hovered sample may fall outside the new window.
    /// </summary>
    public double TrendZoom
    {
        get => _trendZoom;
        set
        {
            if (double.IsFinite(value) && SetProperty(ref _trendZoom, Math.Clamp(value, 0, 100)))
            {
                ClearTrendHover();
                RefreshTrendFrame();
            }
        }
    }

    /// <summary>
    /// Exponential mapping: zoom 0 gives 10 s, 50 gives about 189.7 s, 100 gives 3600 s.
    /// </summary>
    public double TrendWindowSeconds => 10.0 * Math.Pow(360.0, TrendZoom / 100.0);

    /// <summary>
    /// Rounding before comparing sends 59.999 s to the minute branch ("1 min") rather than "60 s";
    /// 45 s shows "45 s" and 189.7 s shows "3.2 min".
    /// </summary>
    public string TrendWindowText => Math.Round(TrendWindowSeconds, 2) < 60
        ? $"{TrendWindowSeconds:0} s"
        : $"{TrendWindowSeconds / 60.0:0.#} min";

    /// <summary>
    /// A paused end wins; otherwise the newest sample's time, or now when there are no samples.
    /// </summary>
    internal DateTime TrendEnd => _historyEnd ?? (_trendSamples.Count == 0 ? DateTime.UtcNow : _trendSamples[^1].TimestampUtc);
    internal DateTime TrendStart => TrendEnd.AddSeconds(-TrendWindowSeconds);
    internal DateTime? TrendCursor => _hoveredTrendSample?.TimestampUtc;
    internal IReadOnlyList<TrendSample> TrendSamples => _trendSamples;

    private double ReadCoolingKw() => _coolingSource?.Invoke() ?? double.NaN;

    private void InitializeTrends()
    {
        TrendSignals = new[]
        {
            new HomeTrendSignal("cooling", "HomeOverview_CoolingContribution", "Cooling contribution", "#22B8AC", visible: true, RefreshTrendFrame),
            new HomeTrendSignal("demand", "Compressor_Demand", "Demand", "#398BE8", visible: true, RefreshTrendFrame),
            new HomeTrendSignal("rpm", "HomePanel_ActualRpm", "Actual RPM", "#A78BFA", visible: true, RefreshTrendFrame),
            new HomeTrendSignal("power", "HomePanel_ActualPower", "Actual power", "#E5A63D", visible: true, RefreshTrendFrame),
            new HomeTrendSignal("discharge", "Compressor_DischargePressure", "Discharge pressure", "#EF6666", visible: false, RefreshTrendFrame),
            new HomeTrendSignal("suction", "Compressor_SuctionPressure", "Suction pressure", "#40B8DF", visible: false, RefreshTrendFrame),
            new HomeTrendSignal("ssh", "Compressor_SuctionSuperheat", "Suction superheat", "#DD7CCD", visible: false, RefreshTrendFrame),
            new HomeTrendSignal("dsh", "Compressor_DischargeSuperheat", "Discharge superheat", "#ED986C", visible: false, RefreshTrendFrame)
        };
    }

    /// <summary>
    /// Cooling is converted from kW at read time, so switching its unit system relabels history
    /// without clearing it; unknown ids give NaN, which formats as "—".
    /// </summary>
    internal double TrendValue(TrendSample sample, string id) => id switch
    {
        "cooling" => SystemPointDisplayFormatter.PowerFromKilowatts(sample.CoolingKw, _coolingUnits?.Invoke() ?? default(SystemPointDisplayUnitSystem)),
        "demand" => sample.DemandPercent,
        "rpm" => sample.ActualRpm,
        "power" => sample.PowerKw,
        "discharge" => sample.DischargePressure,
        "suction" => sample.SuctionPressure,
        "ssh" => sample.SuctionSuperheat,
        "dsh" => sample.DischargeSuperheat,
        _ => double.NaN
    };

    /// <summary>
    /// Any id not listed, including superheat ids and unknown ones, gets the superheat unit label.
    /// </summary>
    internal string TrendUnit(string id) => id switch
    {
        "cooling" => SystemPointDisplayFormatter.PowerSymbol(_coolingUnits?.Invoke() ?? default(SystemPointDisplayUnitSystem)),
        "demand" => "%",
        "rpm" => "rpm",
        "power" => "kW",
        "discharge" or "suction" => PressureUnitText,
        _ => _compressor.SuperheatUnitLabel
    };

    /// <summary>
    /// NaN or infinite values show "—"; rpm uses no decimals and everything else one.
    /// </summary>
    internal string FormatTrendValue(double value, string id)
    {
        if (!double.IsFinite(value))
        {
            return "—";
        }
        return value.ToString(id == "rpm" ? "N0" : "N1") + " " + TrendUnit(id);
    }

    /// <summary>
    /// Uses the hovered sample, or else the newest sample inside the current window; the nullable
    /// cast lets an empty window give "—" instead of a zero-filled sample.
    /// </summary>
    private void RefreshTrendReadouts()
    {
        var sample = _hoveredTrendSample ?? _trendSamples.Where(s => s.TimestampUtc >= TrendStart && s.TimestampUtc <= TrendEnd).Select(s => (TrendSample?)s).LastOrDefault();
        foreach (var signal in TrendSignals)
        {
            signal.RefreshLabel();
            signal.ValueText = sample is { } selected ? FormatTrendValue(TrendValue(selected, signal.Id), signal.Id) : "—";
        }
        OnPropertyChanged(nameof(TrendHoverTimestampDisplay));
    }

    /// <summary>
    /// Order matters: a unit change wipes samples first, then a paused end is clamped, then
    /// readouts and notifications are refreshed, and only then is TrendFrame raised.
    /// </summary>
    private void RefreshTrendFrame()
    {
        var signature = PressureUnitText + "|" + _compressor.SuperheatUnitLabel;
        if (_sampleUnitSignature is not null && _sampleUnitSignature != signature)
        {
            _trendSamples.Clear();
            _hoveredTrendSample = null;
            _historyEnd = null;
        }
        _sampleUnitSignature = signature;
        // Pruning can remove the samples a paused window ended on, so the end is pulled forward to
        // the oldest remaining sample.
        if (_historyEnd is not null && _trendSamples.Count > 0 && _historyEnd < _trendSamples[0].TimestampUtc)
        {
            _historyEnd = _trendSamples[0].TimestampUtc;
        }
        RefreshTrendReadouts();
        OnPropertyChanged(nameof(TrendWindowText));
        OnPropertyChanged(nameof(TrendLabel));
        OnPropertyChanged(nameof(IsFollowingLive));
        TrendFrame?.Invoke();
    }

    public void ReturnTrendLive()
    {
        _historyEnd = null;
        ClearTrendHover();
        RefreshTrendFrame();
    }

    /// <summary>
    /// Positive seconds move the window later. Reaching the newest sample resumes live following,
    /// and going past the oldest pins the end there. With the window live at newest time t, panning
    /// by −30 sets the end to t−30 s.
    /// </summary>
    internal void PanTrend(double seconds)
    {
        if (_trendSamples.Count == 0 || !double.IsFinite(seconds))
        {
            return;
        }

        var latest = _trendSamples[^1].TimestampUtc;
        var next = TrendEnd.AddSeconds(seconds);
        _historyEnd = next >= latest ? null : next < _trendSamples[0].TimestampUtc ? _trendSamples[0].TimestampUtc : next;
        ClearTrendHover();
        RefreshTrendFrame();
    }

    /// <summary>
    /// Factor scales the window, clamped to 10–3600 s. When live, the end stays at the newest
    /// sample. When paused, the end shifts by the window change times (1−anchor), keeping the
    /// anchor point fixed: 60 s to 120 s with anchor 0.5 shifts the end 30 s later, so the centre
    /// stays 30 s before the old end.
    /// </summary>
    internal void ZoomTrend(double factor, double anchor)
    {
        var oldEnd = TrendEnd;
        var before = TrendWindowSeconds;
        TrendZoom = Math.Log(Math.Clamp(before * factor, 10, 3600) / 10, 360) * 100;
        if (!IsFollowingLive)
        {
            PanTrend((oldEnd - TrendEnd).TotalSeconds + ((TrendWindowSeconds - before) * (1 - Math.Clamp(anchor, 0, 1))));
        }
    }

    /// <summary>
    /// Ratio 0 is the window's left edge and 1 its right edge; in a 60 s window, 0.25 targets 45 s
    /// before the end. The nearest in-window sample wins, ties keep the earlier one, and with no
    /// sample in the window the hover is cleared.
    /// </summary>
    internal void HoverTrend(double ratio)
    {
        var end = TrendEnd;
        var start = end.AddSeconds(-TrendWindowSeconds);
        var target = start.AddSeconds(TrendWindowSeconds * Math.Clamp(ratio, 0, 1));
        TrendSample? nearest = null;
        var best = double.PositiveInfinity;
        foreach (var sample in _trendSamples)
        {
            if (sample.TimestampUtc < start || sample.TimestampUtc > end)
            {
                continue;
            }
            var distance = Math.Abs((sample.TimestampUtc - target).TotalSeconds);
            if (distance < best)
            {
                nearest = sample;
                best = distance;
            }
        }
        _hoveredTrendSample = nearest;
        RaiseHoverDisplayPropertyChanges();
        RefreshTrendReadouts();
        TrendFrame?.Invoke();
    }
}
