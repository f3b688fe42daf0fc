/*
 * Backs the home overview of the plant's compressors. It pages the shared compressor panels into
 * fixed-size cards sized from the viewport width, and filters them by circuit and by whether they
 * are running. It keeps the circuit and compressor selection in step with an optional shared
 * SystemContextViewModel. It also holds the state for the system trend window, event history,
 * saved runs and the PID estimate. Start and Stop bracket a one-second dispatcher timer whose
 * ticks call Refresh. Width changes, page commands and selection changes call Refresh directly.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelteRex.ViewModels;

public sealed partial class HomeSystemOverviewViewModel : ObservableObject
{
    /// <summary>
    /// The panel collection is supplied by the caller and only read here; filtering and paging pick
    /// from it without adding or removing items.
    /// </summary>
    private readonly ObservableCollection<HomeCompressorPanelViewModel> _panels;
    private readonly PlantIntegrationTopologyService _topology;
    private readonly SystemSignalRegistry _signals;
    private readonly PlantControlQualityMonitorService _monitor;
    private readonly VisualIntegrationGraphService _graph;
    private readonly SystemIntegrationRuntimeService _runtime;
    private readonly SystemIntegrationViewModel _integration;
    private readonly PlantTestRunnerService _tests;
    private readonly INavigationService _navigation;
    /// <summary>
    /// Runs at Background priority with a one-second interval; it ticks only between Start and
    /// Stop.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private ProjectPlantTopologyDefinition _plant = new();
    private VisualIntegrationGraphDocument? _document;
    private string? _signature;
    private int _page;
    /// <summary>
    /// Default of two matches the default _viewportWidth: floor((1136 + 16) / 576) = 2.
    /// </summary>
    private int _cardsPerPage = 2;
    private bool _refreshing;
    /// <summary>
    /// Null when the view model is built without a shared context; every use goes through a null
    /// check or the null-conditional operator.
    /// </summary>
    private readonly SystemContextViewModel? _context;
    /// <summary>
    /// Re-entrancy flag set only inside FollowContext, so InspectCompressor can tell a
    /// context-driven inspection from a user one.
    /// </summary>
    private bool _followingContext;

    public ObservableCollection<HomeCompressorPanelViewModel> VisiblePanels { get; } = [];
    public ObservableCollection<HomeCompressorPanelViewModel> CompactPanels { get; } = [];
    public ObservableCollection<HomeCircuitOption> Circuits { get; } = [];

    [ObservableProperty]
    private int _selectedCircuit;
    [ObservableProperty]
    private bool _showAllCompressors;
    [ObservableProperty]
    private int _selectedTrend;
    [ObservableProperty]
    private bool _isEventHistoryOpen;
    private bool _eventFiltersInitialized;
    private string? _eventRunId;
    private string? _recordedRunId;
    private OverviewRun? _loadedRun;
    private OverviewRun? _displayRun;
    private OverviewSample? _currentEquipmentSample;
    private bool _showLiveSystem;
    private bool _settingViewport;
    private double? _pinnedSeconds;
    private double? _hoverSeconds;
    private double _executionElapsed;
    private int _loadGeneration;
    private DateTime? _liveStart;
    private string? _liveSignature;
    private string? _rowsToken;
    private bool _presentingHistory;
    private bool _runsListed;
    [ObservableProperty]
    private OverviewSavedRun? _selectedSavedRun;
    [ObservableProperty]
    private WaterTraceMode _waterTraceMode;
    [ObservableProperty]
    private int _historyWindow;
    [ObservableProperty]
    private double _historyPosition;
    [ObservableProperty]
    private bool _isHistoryBusy;
    [ObservableProperty]
    private bool _isHistoryBrowserOpen;
    private PlantCompositionViewModel? _monitoringPlant;
    private bool _refreshingModuleChoices;
    private SystemPointDisplayUnitSystem? _lastEstimateDisplayUnits;
    private PlantTestPreviewPreparation? _observedPreviewPreparation;
    private string? _estimateRunId;
    private (OverviewPidSettings, bool)? _beforePreviewEstimate;
    private bool _applyingEstimateSettings;
    [ObservableProperty]
    private bool _isOverviewDetailsOpen;
    [ObservableProperty]
    private bool _isCompressorGroupOpen;
    [ObservableProperty]
    private bool _showPidEstimate;
    [ObservableProperty]
    private double _estimateDerivativeBand;
    [ObservableProperty]
    private double _estimateInitialIntegral;
    [ObservableProperty]
    private int _estimateControllerCurve;
    private double _estimateTemperatureOffsetCelsius;
    private double _estimateSetpointOffsetCelsius;
    private double? _estimateActiveSetpointCelsius;
    [ObservableProperty]
    private double _systemTrendZoom = Math.Log(6d) / Math.Log(360d) * 100d;
    public string PageText { get; private set; } = string.Empty;
    public string PlantName { get; private set; } = string.Empty;
    public string PlantDescription { get; private set; } = string.Empty;
    public string RuntimeText { get; private set; } = string.Empty;
    public string CoolingText { get; private set; } = "—";
    public string DesignCapacityText { get; private set; } = "—";
    public string PowerText { get; private set; } = "—";
    public string WaterText { get; private set; } = "—";
    public string TargetText { get; private set; } = "—";
    public string FlowText { get; private set; } = "—";
    public string EquipmentText { get; private set; } = "—";
    public string TestText { get; private set; } = string.Empty;
    public string TrendStatus { get; private set; } = string.Empty;
    public string TrendValue { get; private set; } = "—";
    public string TrendMaximum { get; private set; } = string.Empty;
    public string TrendMinimum { get; private set; } = string.Empty;
    public string TrendStart { get; private set; } = string.Empty;
    public string TrendEnd { get; private set; } = string.Empty;
    public Geometry TrendGeometry { get; private set; } = Geometry.Empty;
    /// <summary>
    /// The meter values start as NaN, meaning no reading; PowerMeterMaximum alone starts at 100.
    /// </summary>
    public PointCollection TrendAreaPoints { get; private set; } = [];
    public double CoolingMeterValue { get; private set; } = double.NaN;
    public double CoolingMeterMaximum { get; private set; } = double.NaN;
    public double PowerMeterValue { get; private set; } = double.NaN;
    public double PowerMeterMaximum { get; private set; } = 100d;
    public Geometry TargetGeometry { get; private set; } = Geometry.Empty;
    [ObservableProperty]
    private double _cardWidth = 560d;
    private double _trendWidth = 520d;
    private double _viewportWidth = 1136d;

    /// <summary>
    /// Built once when the instance is created, with one filter per OverviewEventKind value except
    /// ExternalWrite, in enum order.
    /// </summary>
    public IReadOnlyList<OverviewEventFilter> EventFilters { get; } =
        Enum.GetValues<OverviewEventKind>()
            .Where(kind => kind != OverviewEventKind.ExternalWrite)
            .Select(kind => new OverviewEventFilter(kind))
            .ToArray();
    public IReadOnlyList<OverviewEventItem> VisibleEvents { get; private set; } = [];
    public string EventCountText { get; private set; } = "";
    public string EventRecordingNote { get; private set; } = "";
    [ObservableProperty]
    private string _selectedEventDetail = "";
    private readonly List<OverviewSample> _recordedFrames = [];
    private readonly List<OverviewSample> _liveFrames = [];
    private string _historyMessageKey = "";
    private string _historyMessageDetail = "";
    public ObservableCollection<OverviewCompressorRow> CompressorRows { get; } = [];
    public ObservableCollection<OverviewSavedRun> SavedRuns { get; } = [];
    [ObservableProperty]
    private bool _followLive = true;
    [ObservableProperty]
    private bool _showEnteringWater = true;
    [ObservableProperty]
    private string _historyMessage = "";
    [ObservableProperty]
    private bool _isTrendFocus = true;
    private double _customHistorySeconds = 60d;
    public IReadOnlyList<OverviewPhaseItem> PhaseItems { get; private set; } = [];
    public string PhaseStatus { get; private set; } = "";
    public string TestProgressText { get; private set; } = "";
    public string RunCaption { get; private set; } = "";
    public string ValuesAtText { get; private set; } = "";
    public string UpperReadout { get; private set; } = "";
    public string LowerReadout { get; private set; } = "";
    public IReadOnlyList<OverviewTrendReadout> UpperSeriesReadouts { get; private set; } = [];
    public IReadOnlyList<OverviewTrendReadout> LowerSeriesReadouts { get; private set; } = [];
    public string CursorTimeText { get; private set; } = "";
    public string WindowRangeText { get; private set; } = "";
    public string CampusBalanceText { get; private set; } = "";
    public string DeliveredCoolingSummary { get; private set; } = "—";
    public string AppliedLoadSummary { get; private set; } = "—";
    public double AppliedLoadMeterValue { get; private set; } = double.NaN;
    public string AppliedLoadText { get; private set; } = "—";
    public ObservableCollection<PlantModuleChoice> OverviewModules { get; } = [];
    [ObservableProperty]
    private string _overviewModuleId = "";
    [ObservableProperty]
    private int _selectedLowerTrend = 1;
    [ObservableProperty]
    private bool _isTemperatureTrendOpen = true;
    [ObservableProperty]
    private bool _isDemandTrendOpen = true;
    [ObservableProperty]
    private bool _isPowerTrendOpen = true;
    [ObservableProperty]
    private bool _isPidTrendOpen = true;
    [ObservableProperty]
    private bool _isPhaseProgressOpen = true;
    [ObservableProperty]
    private bool _isCoolingSummaryOpen = true;
    [ObservableProperty]
    private double _estimatePBand = 12.5;
    [ObservableProperty]
    private double _estimateIntegralBand = 4166.67;
    [ObservableProperty]
    private double _estimateInputMultiplier = 1d;
    [ObservableProperty]
    private double _estimateLoopSeconds = 1d;
    [ObservableProperty]
    private bool _estimateProportionalEnabled = true;
    [ObservableProperty]
    private bool _estimateIntegralEnabled = true;
    [ObservableProperty]
    private bool _estimateDerivativeEnabled = true;
    [ObservableProperty]
    private bool _estimateForwardActing = true;
    [ObservableProperty]
    private bool _estimateUseControllerMeasurement = true;
    [ObservableProperty]
    private int _estimateTemperatureInput = 2;
    public IReadOnlyList<OverviewTrendReadout> PowerSeriesReadouts { get; private set; } = [];
    public IReadOnlyList<OverviewTrendReadout> PidSeriesReadouts { get; private set; } = [];

    public HomeSystemOverviewViewModel(
        ObservableCollection<HomeCompressorPanelViewModel> panels,
        PlantIntegrationTopologyService topology,
        SystemSignalRegistry signals,
        PlantControlQualityMonitorService monitor,
        VisualIntegrationGraphService graph,
        SystemIntegrationRuntimeService runtime,
        SystemIntegrationViewModel integration,
        PlantTestRunnerService tests,
        INavigationService navigation,
        SystemContextViewModel? context = null)
    {
        _panels = panels;
        _topology = topology;
        _signals = signals;
        _monitor = monitor;
        _graph = graph;
        _runtime = runtime;
        _integration = integration;
        _tests = tests;
        _navigation = navigation;
        _context = context;
        if (_context is not null)
            _context.SelectionChanged += (_, _) => FollowContext();
        // Both topology events only discard the stored signature; nothing is rebuilt in the
        // handler itself.
        topology.TopologyChanged += (_, _) => _signature = null;
        topology.ActiveTopologyChanged += (_, _) => _signature = null;
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1d)
        };
        // Each tick calls Refresh on the dispatcher thread, because DispatcherTimer raises Tick on
        // the thread that owns it.
        _timer.Tick += (_, _) => Refresh();
        InitializePreviewEstimate();
    }

    public HomeCircuitOption? SelectedCircuitOption
    {
        // Derived from Circuits on each read, so RefreshCircuitOptions raises its change
        // notification by hand after replacing the list.
        get => Circuits.FirstOrDefault(option => option.Number == SelectedCircuit);
        // A null assignment is ignored, so a bound selector clearing its selection while Circuits
        // is rebuilt does not reset SelectedCircuit.
        set { if (value is not null) SelectedCircuit = value.Number; }
    }

    /// <summary>
    /// Never below one, so a layout that divides by Columns still works when no panels are visible.
    /// </summary>
    public int Columns => Math.Max(1, VisiblePanels.Count);
    public bool HasVisiblePanels => VisiblePanels.Count > 0;
    public bool HasCompactPanels => CompactPanels.Count > 0;
    public bool HasPreviousPage => _page > 0;
    public bool HasNextPage { get; private set; }
    public string CoolingMeterUnit => SystemPointDisplayFormatter.PowerSymbol(Units);
    public bool ShowTarget => SelectedTrend == 0;
    private bool HasLivePlant => HasActivePlant && _runtime.IsRunning;
    /// <summary>
    /// The &amp;&amp; terms bind tighter than ||. The plant counts as active when the composition
    /// assembly is active. Otherwise all three graph conditions must hold: a revision above zero, a
    /// non-blank signature, and a signature other than "none".
    /// </summary>
    public bool HasActivePlant
        => _integration.PlantComposition?.IsAssemblyActive == true
        || _graph.ActiveRevision > 0
        && !string.IsNullOrWhiteSpace(_graph.ActiveSignature)
        && _graph.ActiveSignature != "none";
    internal SystemPointDisplayUnitSystem DisplayUnits => Units;
    /// <summary>
    /// Returns NaN unless the plant is active, the runtime is running, and the compressor's
    /// cooling-contribution signal exists with Good quality and a non-null value.
    /// </summary>
    internal double ReadCoolingKw(int number)
    {
        if (!HasLivePlant
            || !_signals.TryGetState(
                PlantSystemSignalIds.CompressorCoolingContribution(number),
                out SystemSignalState? state)
            || state.Quality != SystemPointQuality.Good
            || state.Value is null)
        {
            return double.NaN;
        }

        try
        {
            // A value that converts but is infinite or NaN is also reported as NaN. A format, cast
            // or overflow failure during conversion returns NaN instead of throwing.
            double value = Convert.ToDouble(state.Value);
            return double.IsFinite(value) ? value : double.NaN;
        }
        catch (Exception exception)
            when (exception is FormatException
                or InvalidCastException
                or OverflowException)
        {
            return double.NaN;
        }
    }
    private SystemPointDisplayUnitSystem Units => _integration.SelectedUnitSystem;
    /// <summary>
    /// Exponential zoom mapping: the clamped zoom 0..100 gives 10 * 360^(zoom/100) seconds, from 10
    /// s at 0 to 3600 s at 100, and 10 * sqrt(360), about 190 s, at 50. The window text shows whole
    /// seconds when the value rounded to two decimals is under 60. Otherwise it shows minutes, so
    /// 90 s reads "1.5 min".
    /// </summary>
    private double WindowSeconds
        => 10d * Math.Pow(360d, Math.Clamp(SystemTrendZoom, 0d, 100d) / 100d);
    /// <summary>Current width of the system trend window in a readable unit.</summary>
    public string SystemTrendWindowText
        => Math.Round(WindowSeconds, 2) < 60d
        ? $"{WindowSeconds:0} s"
        : $"{WindowSeconds / 60d:0.#} min";

    /// <summary>
    /// Looks up a string resource named "HomeOverview_" plus the key. If there is no application or
    /// the resource is not a string, it returns the bare key, so missing translations show the key
    /// itself.
    /// </summary>
    private static string Text(string key)
        => Application.Current?.TryFindResource("HomeOverview_" + key) as string ?? key;

    public ModbusWriteTimingViewModel? WriteTiming { get; internal set; }

    /// <summary>
    /// Clears the signature before the first Refresh, then applies the context selection, starts
    /// the timer and the optional write-timing view model. Saved runs are listed only while
    /// _runsListed is still false.
    /// </summary>
    public void Start()
    {
        _signature = null;
        Refresh();
        FollowContext();
        _timer.Start();
        WriteTiming?.Start();
        if (!_runsListed) RefreshSavedRuns();
    }
    /// <summary>
    /// Only stops the timer and write timing; all collected state is kept, so a later Start resumes
    /// with it.
    /// </summary>
    public void Stop()
    {
        _timer.Stop();
        WriteTiming?.Stop();
    }

    /// <summary>
    /// Fixed card height; only the width adapts to the viewport.
    /// </summary>
    public double CardHeight => 550;

    public void SetViewportWidth(double width)
    {
        // Non-finite or non-positive widths, which can arrive before layout completes, are
        // ignored.
        if (!double.IsFinite(width) || width <= 0) return;
        _viewportWidth = width;
        // 576 is one 560-pixel card plus a 16-pixel gap, and the extra 16 accounts for the last
        // card having no trailing gap. For example, 1136 gives floor(1152 / 576) = 2 cards, and
        // any width under 560 still yields one.
        int count = Math.Max(
            1,
            (int)Math.Floor((width + 16) / 576));
        SetCardsPerPage(count);
        UpdateCardWidth();
    }

    private void UpdateCardWidth()
    {
        // Divides the viewport only among cards that exist, so one visible panel on a two-card
        // page gets the full width. For example, 1136 with two cards gives (1136 - 16) / 2 = 560,
        // and the result is clamped to 280..880.
        int count = Math.Max(
            1,
            Math.Min(_cardsPerPage, VisiblePanels.Count));
        CardWidth = Math.Clamp(
            (_viewportWidth - ((count - 1) * 16)) / count,
            280,
            880);
    }

    public void SetTrendWidth(double width)
    {
        // Changes smaller than half a pixel are dropped so that layout jitter does not trigger a
        // full Refresh.
        if (!double.IsFinite(width) || width <= 0 || Math.Abs(width - _trendWidth) < 0.5)
            return;
        _trendWidth = width;
        Refresh();
    }

    public void SetCardsPerPage(int count)
    {
        // Resets to the first page because the old page index counts pages of the previous size.
        // FollowContext then moves back to the selected compressor's page.
        if (_cardsPerPage == count) return;
        _cardsPerPage = count;
        _page = 0;
        Refresh();
        FollowContext();
    }

    private void RefreshCircuitOptions(IEnumerable<int> circuitNumbers)
    {
        // Option 0 ("all circuits") is always first. It is followed by each distinct positive
        // circuit number in ascending order; zero and negative numbers from the input are
        // discarded.
        HomeCircuitOption[] options =
        [
            new(0, Text("AllCircuits")),
            .. circuitNumbers
                .Where(n => n > 0)
                .Distinct()
                .OrderBy(n => n)
                .Select(n => new HomeCircuitOption(n, $"{Text("Circuit")} {n}"))
        ];
        // Compares with the option type's equality, so a list equal to the current one leaves the
        // collection and its bindings untouched.
        if (Circuits.SequenceEqual(options)) return;
        int selected = SelectedCircuit;
        Circuits.Clear();
        foreach (HomeCircuitOption option in options) Circuits.Add(option);
        // Keeps the previous circuit when it is still offered and otherwise falls back to 0, the
        // all-circuits option.
        SelectedCircuit = options.Any(option => option.Number == selected) ? selected : 0;
        OnPropertyChanged(nameof(SelectedCircuitOption));
    }

    [RelayCommand]
    private void PreviousPage()
    {
        // Refresh runs even when the page does not move.
        if (_page > 0) _page--;
        Refresh();
    }

    [RelayCommand]
    private void NextPage()
    {
        // HasNextPage is only read here; it gates moving past the last page.
        if (HasNextPage) _page++;
        Refresh();
    }

    [RelayCommand]
    private void InspectCompressor(HomeCompressorPanelViewModel? panel)
    {
        if (panel is null) return;
        // Skipped while FollowContext is driving the call, so a selection that came from the
        // context is not written back into it.
        if (!_followingContext)
            _context?.SelectForOverview(
                $"compressor-{panel.Compressor.CompressorNumber}",
                HasActivePlant);
        // Shows idle compressors too, so the inspected panel is not filtered out for being
        // stopped.
        ShowAllCompressors = true;
        SelectedCircuit = CircuitOf(panel);
        HomeCompressorPanelViewModel[] ordered = [.. FilteredPanels()];
        // The page is the panel's index in the filtered order divided by the page size. For
        // example, index 5 with two cards per page lands on page 2. A panel not found gives
        // IndexOf -1, which the Max turns into page 0.
        _page = Math.Max(0, Array.IndexOf(ordered, panel)) / _cardsPerPage;
        Refresh();
    }

    private void FollowContext()
    {
        // While the composition assembly is active the context is ignored entirely, and even the
        // signature is left as is.
        if (_integration.PlantComposition?.IsAssemblyActive == true) return;
        _signature = null;
        // Returns when a saved run is loaded, when already following, when there is no context,
        // when the context's source does not match whether a plant is active, or when the context
        // has nothing selected.
        if (_loadedRun is not null
            || _followingContext
            || _context == null
            || _context.IsActiveSource != HasActivePlant
            || !_context.HasSelection)
        {
            return;
        }
        _followingContext = true;
        try
        {
            // The circuit is applied even when no panel matches the selected compressor.
            SelectedCircuit = _context.SelectedCircuit;
            HomeCompressorPanelViewModel? panel = _panels.FirstOrDefault(
                value => value.Compressor.CompressorNumber == _context.SelectedCompressor);
            if (panel is not null) InspectCompressor(panel);
        }
        finally
        {
            // Cleared in finally so that an exception from InspectCompressor cannot leave later
            // user inspections unable to update the context.
            _followingContext = false;
        }
    }

    [RelayCommand]
    private void OpenPlant()
    {
        // Falls back to workspace index 1 when the modular navigation reports false, then opens
        // the system integration page either way.
        if (!_integration.NavigateActiveModular("System"))
            _integration.WorkspaceIndex = 1;
        _navigation.NavigateTo<Views.SystemIntegrationPage>();
    }

    [RelayCommand]
    private void OpenPlantTest()
    {
        // Same pattern as OpenPlant, but with the "Plant" target and fallback workspace index 3.
        if (!_integration.NavigateActiveModular("Plant"))
            _integration.WorkspaceIndex = 3;
        _navigation.NavigateTo<Views.SystemIntegrationPage>();
    }

    /// <summary>
    /// Looks the compressor up in the current plant definition; a compressor missing from it, or an
    /// empty plant, counts as circuit 0.
    /// </summary>
    private int CircuitOf(HomeCompressorPanelViewModel panel)
        => _plant.Compressors.FirstOrDefault(item => item.Number == panel.Compressor.CompressorNumber)?.CircuitNumber ?? 0;

    /// <summary>
    /// Circuit 0 matches every panel. Without ShowAllCompressors, only panels that report running
    /// or an RPM above 0.5 pass. Results are ordered by circuit, then compressor number, so paging
    /// is stable between refreshes.
    /// </summary>
    private IEnumerable<HomeCompressorPanelViewModel> FilteredPanels()
        => _panels
            .Where(panel => (SelectedCircuit == 0 || CircuitOf(panel) == SelectedCircuit)
                && (ShowAllCompressors || panel.Compressor.IsRunning || panel.RpmValue > .5))
            .OrderBy(CircuitOf)
            .ThenBy(panel => panel.Compressor.CompressorNumber);
}
