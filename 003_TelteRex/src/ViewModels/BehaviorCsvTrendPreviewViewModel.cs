/*
 * Holds the state behind a CSV trend preview panel: it loads a CSV through
 * BehaviorCsvTrendCsvReader into groups of channels, keeps the selected channels in
 * SelectedTrendPanels, and turns them into pixel polylines in OverlayTrendSeries for one shared
 * overlay chart. Two percent-based windows over the file's full X range drive everything else: the
 * visible window (XZoomLevel plus VisibleStartPercent) and the selected region
 * (SelectionStartPercent and SelectionEndPercent). The selected region can be saved as a region
 * CSV, cleaned and reloaded, or the selected trends exported to PDF. Most setters funnel into
 * RefreshOverlayTrendPanel and the Raise*Properties helpers, which recompute the derived bindings.
 * LoadCsv must run before the viewport, selection and export members do anything useful.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace TelteRex.ViewModels;

public partial class BehaviorCsvTrendPreviewViewModel : ViewModelBase
{
    /// <summary>
    /// Point limit passed to the CSV reader when it loads channel data.
    /// </summary>
    private const int MaxChartPoints = 900;
    /// <summary>
    /// Point limit passed to each channel when it builds its overlay polyline.
    /// </summary>
    private const int MaxOverlayChartPoints = 1000;
    /// <summary>
    /// Zoom 1 shows the whole X range, and zoom N shows 1/N of it, so 400 shows 0.25% of the range.
    /// </summary>
    private const int MinXZoomLevel = 1;
    private const int MaxXZoomLevel = 400;
    /// <summary>
    /// Overlay layout in pixels: the plot starts 54 px from the left and spans 18 to 190 px
    /// vertically, so the plot is 172 px tall inside a 246 px chart. The plot's right edge follows
    /// the live chart width minus a 24 px margin.
    /// </summary>
    private const double OverlayChartWidthValue = 760;
    private const double OverlayMinChartWidthValue = 420;
    private const double OverlayPlotRightMarginValue = 24;
    private const double OverlayChartHeightValue = 246;
    private const double OverlayPlotLeftValue = 54;
    private const double OverlayPlotTopValue = 18;
    private const double OverlayPlotBottomValue = 190;

    /// <summary>
    /// These three collections are exposed to the view and are only ever cleared and refilled,
    /// never replaced, so bindings to them stay attached.
    /// </summary>
    private readonly ObservableCollection<BehaviorCsvTrendGroupVm> _trendGroups = new();
    private readonly ObservableCollection<BehaviorCsvTrendChannelVm> _selectedTrendPanels = new();
    private readonly ObservableCollection<BehaviorCsvTrendOverlaySeriesVm> _overlayTrendSeries = new();
    /// <summary>
    /// The compressor number and type are read through these delegates at each use, so the latest
    /// value from the owner is taken rather than one fixed at construction.
    /// </summary>
    private readonly Func<int> _getCompressorNumber;
    private readonly Func<string> _getCompressorType;

    /// <summary>
    /// One entry per CSV data row with its X value and original line text; region saves filter this
    /// list by X.
    /// </summary>
    private List<BehaviorCsvTrendRawRow> _rawRows = new();
    /// <summary>
    /// Header line kept from the loaded file so region exports can write it back out.
    /// </summary>
    private string _sourceHeaderLine = string.Empty;
    /// <summary>
    /// Set while many channels' IsSelected change in bulk, so OnTrendSelectionChanged skips its
    /// per-channel rebuild and a single refresh runs afterwards.
    /// </summary>
    private bool _suppressSelectionRefresh;
    /// <summary>
    /// Compressor number reported by the reader for the loaded file; used in region exports and the
    /// file summary.
    /// </summary>
    private int _loadedCompressorNumber = 1;
    /// <summary>
    /// Full X extent of the loaded file. Every percent value on this page is a fraction of this
    /// span.
    /// </summary>
    private double _xAxisMinimum;
    private double _xAxisMaximum = 1;
    /// <summary>
    /// Percent at which an overlay drag began; null when no drag is in progress.
    /// </summary>
    private double? _selectionDragStartPercent;
    /// <summary>
    /// Last status key, fallback and arguments, kept so NotifyLocalizedTextChanged can re-render
    /// the status in a new language.
    /// </summary>
    private string _statusResourceKey = "TrainedPage_CsvTrendInitialStatus";
    private string _statusFallback = "Open a CSV file from Configuration to review raw training trends.";
    private object[] _statusArgs = Array.Empty<object>();

    [ObservableProperty]
    private bool _isPanelOpen;

    [ObservableProperty]
    private bool _hasLoadedFile;

    [ObservableProperty]
    private int _rowCount;

    [ObservableProperty]
    private int _trendColumnCount;

    /// <summary>
    /// Left edge of the visible window as a percent of the full X range, kept within 0 to
    /// VisibleStartMaximum by OnVisibleStartPercentChanged.
    /// </summary>
    [ObservableProperty]
    private double _visibleStartPercent;

    /// <summary>
    /// The selection ends may be stored in either order; readers take the minimum and maximum of
    /// the pair.
    /// </summary>
    [ObservableProperty]
    private double _selectionStartPercent;

    [ObservableProperty]
    private string _selectedFilePath = string.Empty;

    [ObservableProperty]
    private string _selectedFileName = Text("TrainedPage_CsvTrendNoCsvSelected", "No CSV selected");

    [ObservableProperty]
    private string _statusMessage = Text("TrainedPage_CsvTrendInitialStatus", "Open a CSV file from Configuration to review raw training trends.");

    [ObservableProperty]
    private string _fileSummary = string.Empty;

    [ObservableProperty]
    private string _roleDisplay = string.Empty;

    [ObservableProperty]
    private string _xAxisTitle = string.Empty;

    [ObservableProperty]
    private string _lastExportPath = string.Empty;

    [ObservableProperty]
    private int _xZoomLevel = MinXZoomLevel;

    [ObservableProperty]
    private double _selectionEndPercent = 100;

    /// <summary>
    /// Base name offered for region CSV saves; LoadCsv replaces it with a role-based default or a
    /// caller-supplied name.
    /// </summary>
    [ObservableProperty]
    private string _regionFileName = "TT_Table";

    [ObservableProperty]
    private string _lastRegionExportPath = string.Empty;

    [ObservableProperty]
    private double _overlayChartWidth = OverlayChartWidthValue;

    [ObservableProperty]
    private bool _isEngineeringTuningEnabled = true;

    /// <summary>
    /// Built fresh on each read so the list includes the current RegionFileName.
    /// </summary>
    public IReadOnlyList<string> RegionFileNameOptions => BuildRegionFileNameOptions();
    public bool HasTrendGroups => TrendGroups.Count > 0;
    public bool HasSelectedTrends => SelectedTrendPanels.Count > 0;
    public bool HasOverlayTrendSeries => OverlayTrendSeries.Count > 0;
    public int SelectedTrendCount => SelectedTrendPanels.Count;
    public IReadOnlyList<BehaviorCsvTrendColorOption> TrendColorOptions { get; } =
        BehaviorCsvTrendColorOption.DefaultOptions;
    /// <summary>
    /// Picks singular or plural text by count, or a placeholder when nothing is selected.
    /// </summary>
    public string SelectedTrendSummary => HasSelectedTrends
        ? SelectedTrendCount == 1
            ? FormatResource("TrainedPage_CsvTrendOneTrendSelected", "{0:N0} trend selected", SelectedTrendCount)
            : FormatResource("TrainedPage_CsvTrendManyTrendsSelected", "{0:N0} trends selected", SelectedTrendCount)
        : Text("TrainedPage_CsvTrendNoTrendsSelected", "No trends selected");
    public string LastExportDisplay => string.IsNullOrWhiteSpace(LastExportPath)
        ? Text("TrainedPage_CsvTrendNoPdfExported", "No PDF exported")
        : FormatResource("TrainedPage_CsvTrendLastPdfFormat", "Last PDF: {0}", System.IO.Path.GetFileName(LastExportPath));
    public string LastRegionExportDisplay => string.IsNullOrWhiteSpace(LastRegionExportPath)
        ? Text("TrainedPage_CsvTrendNoRegionCsvSaved", "No region CSV saved")
        : FormatResource("TrainedPage_CsvTrendLastRegionCsvFormat", "Last region CSV: {0}", System.IO.Path.GetFileName(LastRegionExportPath));
    /// <summary>
    /// Region save and clean both need Engineering Tuning enabled and a loaded file.
    /// </summary>
    public bool IsEngineeringTuningLocked => !IsEngineeringTuningEnabled;
    public bool CanSaveBehaviorCsvRegionAction => IsEngineeringTuningEnabled && HasLoadedFile;
    public string EngineeringTuningLockedMessage => Text("TrainedPage_CsvTrendEngineeringLocked", "CSV region export is disabled. Activate Engineering Tuning to save or clean behavior-table CSV input files.");

    public double OverlayChartHeight => OverlayChartHeightValue;
    public double OverlayPlotLeft => OverlayPlotLeftValue;
    public double OverlayPlotTop => OverlayPlotTopValue;
    /// <summary>
    /// Kept at least 1 px right of the left edge so OverlayPlotWidth never drops to zero or below.
    /// At the 420 px minimum width, the plot runs from 54 to 396, 342 px wide.
    /// </summary>
    public double OverlayPlotRight => Math.Max(
        OverlayPlotLeftValue + 1,
        OverlayChartWidth - OverlayPlotRightMarginValue);
    public double OverlayPlotWidth => OverlayPlotRight - OverlayPlotLeftValue;
    public double OverlayPlotHeight => OverlayPlotBottomValue - OverlayPlotTopValue;
    public double OverlayPlotBottom => OverlayPlotBottomValue;
    /// <summary>
    /// Label positions are clamped so they never start left of the plot on narrow charts.
    /// </summary>
    public double OverlayXMaxLabelLeft => Math.Max(OverlayPlotLeftValue, OverlayPlotRight - 72);
    public double OverlayXAxisTitleLeft => Math.Max(OverlayPlotLeftValue, OverlayPlotLeftValue + (OverlayPlotWidth / 2) - 34);

    /// <summary>
    /// Highest allowed start so the window still fits inside 100%: at zoom 4 the window is 25%, so
    /// the start can go up to 75.
    /// </summary>
    public double VisibleStartMaximum => Math.Max(0, 100 - VisibleWindowPercent);
    public double VisibleWindowPercent => 100.0 / Math.Max(MinXZoomLevel, XZoomLevel);
    public string XZoomDisplay => $"{XZoomLevel}x";
    public string VisibleWindowSummary => HasLoadedFile
        ? FormatResource("TrainedPage_CsvTrendVisibleWindowSummaryFormat", "Visible {0} to {1} {2} · about {3:N0} rows", OverlayXMinLabel, OverlayXMaxLabel, XAxisTitleDisplay, VisibleWindowRowCount)
        : Text("TrainedPage_CsvTrendNoVisibleWindow", "No visible window");
    public string SelectedRegionSummary => HasLoadedFile
        ? FormatResource("TrainedPage_CsvTrendSelectedRegionSummaryFormat", "Selected {0} to {1} {2} · {3:N0} rows", SelectionXMinLabel, SelectionXMaxLabel, XAxisTitleDisplay, SelectedRegionRowCount)
        : Text("TrainedPage_CsvTrendNoRegionSelected", "No region selected");

    public string XAxisTitleDisplay => GetXAxisTitleDisplay(XAxisTitle);
    public string OverlayXMinLabel => FormatAxisValue(VisibleXAxisMinimum);
    public string OverlayXMaxLabel => FormatAxisValue(VisibleXAxisMaximum);
    public string SelectionXMinLabel => FormatAxisValue(SelectionXAxisMinimum);
    public string SelectionXMaxLabel => FormatAxisValue(SelectionXAxisMaximum);
    public string FullXMinLabel => FormatAxisValue(_xAxisMinimum);
    public string FullXMaxLabel => FormatAxisValue(_xAxisMaximum);
    public double OverlaySelectionLeft => CalculateOverlaySelectionBounds().Left;
    public double OverlaySelectionWidth => CalculateOverlaySelectionBounds().Width;
    /// <summary>
    /// Treats a band narrower than half a pixel as not visible.
    /// </summary>
    public bool HasVisibleSelection => OverlaySelectionWidth > 0.5;
    /// <summary>
    /// Row counts scan all raw rows on each read, with both bounds inclusive.
    /// </summary>
    public int VisibleWindowRowCount => CountRowsInRange(VisibleXAxisMinimum, VisibleXAxisMaximum);
    public int SelectedRegionRowCount => CountRowsInRange(SelectionXAxisMinimum, SelectionXAxisMaximum);
    /// <summary>
    /// Converts the clamped start percent to an X value. With X from 0 to 200, zoom 4 and a start
    /// of 50%, this gives 0 + 200 × 0.5 = 100.
    /// </summary>
    public double VisibleXAxisMinimum
    {
        get
        {
            var start = Math.Clamp(VisibleStartPercent, 0, VisibleStartMaximum);
            return _xAxisMinimum + (XAxisRange * (start / 100.0));
        }
    }
    /// <summary>
    /// Adds one window width to the visible minimum and caps it at the file maximum. In the 0 to
    /// 200, zoom 4 example the window is 50, so this gives 150.
    /// </summary>
    public double VisibleXAxisMaximum
    {
        get
        {
            var window = XAxisRange / Math.Max(MinXZoomLevel, XZoomLevel);
            return Math.Min(_xAxisMaximum, VisibleXAxisMinimum + window);
        }
    }
    public double SelectionXAxisMinimum => PercentToX(Math.Min(SelectionStartPercent, SelectionEndPercent));
    public double SelectionXAxisMaximum => PercentToX(Math.Max(SelectionStartPercent, SelectionEndPercent));
    /// <summary>
    /// A range of almost zero width is treated as 1, so percent conversions never divide by zero
    /// for a single-X file.
    /// </summary>
    private double XAxisRange => Math.Abs(_xAxisMaximum - _xAxisMinimum) < 0.000001
        ? 1
        : _xAxisMaximum - _xAxisMinimum;
    public ObservableCollection<BehaviorCsvTrendGroupVm> TrendGroups => _trendGroups;
    public ObservableCollection<BehaviorCsvTrendChannelVm> SelectedTrendPanels => _selectedTrendPanels;
    public ObservableCollection<BehaviorCsvTrendOverlaySeriesVm> OverlayTrendSeries => _overlayTrendSeries;

    /// <summary>
    /// The title is set here and set again in NotifyLocalizedTextChanged when the language changes.
    /// </summary>
    public BehaviorCsvTrendPreviewViewModel(Func<int> getCompressorNumber, Func<string> getCompressorType)
    {
        _getCompressorNumber = getCompressorNumber;
        _getCompressorType = getCompressorType;
        Title = Text("TrainedPage_CsvTrendTitle", "Open Trend of Selected CSV");
    }

    /// <summary>
    /// Ignores NaN, infinite and non-positive widths, floors to whole pixels and clamps to 420 to
    /// 6000. Changes under 1 px are dropped, since each accepted change rebuilds every overlay
    /// polyline through OnOverlayChartWidthChanged.
    /// </summary>
    public void SetOverlayChartWidth(double width)
    {
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            return;

        var normalized = Math.Clamp(Math.Floor(width), OverlayMinChartWidthValue, 6000);
        if (Math.Abs(OverlayChartWidth - normalized) < 1.0)
            return;

        OverlayChartWidth = normalized;
    }

    public void SetEngineeringTuningAccess(bool isEnabled)
    {
        IsEngineeringTuningEnabled = isEnabled;
    }

    [RelayCommand]
    private void OpenCsvTrendEstimate()
    {
        var initialDirectory = Directory.Exists(ConfigPaths.Dir)
            ? ConfigPaths.Dir
            : Directory.GetCurrentDirectory();

        var dialog = new OpenFileDialog
        {
            Title = Text("TrainedPage_CsvTrendOpenDialogTitle", "Open CSV Trend Estimate"),
            Filter = Text("Common_CsvAllFilesFilter", "CSV files (*.csv)|*.csv|All files (*.*)|*.*"),
            InitialDirectory = initialDirectory,
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
            return;

        LoadCsvTrendEstimate(dialog.FileName);
    }

    /// <summary>
    /// Public entry for callers that open a file directly. A preset selection is applied only when
    /// both X bounds are given; otherwise the whole file is selected and shown at zoom 1.
    /// </summary>
    public void LoadCsvTrendEstimate(
        string filePath,
        int? compressorNumberOverride = null,
        double? selectionXMinimum = null,
        double? selectionXMaximum = null,
        string? regionFileNameOverride = null)
    {
        LoadCsv(filePath, compressorNumberOverride, selectionXMinimum, selectionXMaximum, regionFileNameOverride);
    }

    [RelayCommand]
    private void ClosePanel()
    {
        IsPanelOpen = false;
    }

    [RelayCommand]
    private void SelectTrendGroup(BehaviorCsvTrendGroupVm? group)
    {
        if (group is null)
            return;

        SetGroupSelection(group, true);
    }

    [RelayCommand]
    private void ClearTrendGroup(BehaviorCsvTrendGroupVm? group)
    {
        if (group is null)
            return;

        SetGroupSelection(group, false);
    }

    [RelayCommand]
    private void ToggleTrendGroup(BehaviorCsvTrendGroupVm? group)
    {
        if (group is null)
            return;

        group.IsExpanded = !group.IsExpanded;
    }

    /// <summary>
    /// Steps by 1 below zoom 10 and by 5 from 10 up, so 9 goes to 10 and 10 goes to 15, capped at
    /// 400.
    /// </summary>
    [RelayCommand]
    private void ZoomInXAxis()
    {
        XZoomLevel = Math.Min(MaxXZoomLevel, XZoomLevel + (XZoomLevel < 10 ? 1 : 5));
    }

    /// <summary>
    /// Mirrors zoom in: at 10 or below it steps by 1, above 10 by 5, so 15 goes to 10 and 10 goes
    /// to 9, floored at 1.
    /// </summary>
    [RelayCommand]
    private void ZoomOutXAxis()
    {
        XZoomLevel = Math.Max(MinXZoomLevel, XZoomLevel - (XZoomLevel <= 10 ? 1 : 5));
    }

    /// <summary>
    /// The two setters already refresh through their change handlers when the values change; the
    /// explicit refresh covers the case where both were already at their reset values.
    /// </summary>
    [RelayCommand]
    private void FitFullXAxis()
    {
        XZoomLevel = MinXZoomLevel;
        VisibleStartPercent = 0;
        RefreshOverlayTrendPanel();
    }

    [RelayCommand]
    private void SetSelectedRegionToVisibleWindow()
    {
        if (!HasLoadedFile)
            return;

        SetSelectionByXRange(VisibleXAxisMinimum, VisibleXAxisMaximum);
        SetStatus("TrainedPage_CsvTrendStatusRegionMatchesVisible", "Selected region now matches the visible X window.");
    }

    [RelayCommand]
    private void ZoomToSelectedRegion()
    {
        if (!HasLoadedFile)
            return;

        ZoomToXRange(SelectionXAxisMinimum, SelectionXAxisMaximum);
        SetStatus("TrainedPage_CsvTrendStatusVisibleCentered", "Visible X window centered on the selected region.");
    }

    [RelayCommand]
    private void SelectFullCsvRegion()
    {
        if (!HasLoadedFile)
            return;

        SelectionStartPercent = 0;
        SelectionEndPercent = 100;
        SetStatus("TrainedPage_CsvTrendStatusFullCsvSelected", "Selected the full CSV region.");
    }

    [RelayCommand]
    private void SelectDefaultTrends()
    {
        if (TrendGroups.Count == 0)
            return;

        ApplyDefaultTrendSelection();
    }

    [RelayCommand]
    private void ClearSelectedTrends()
    {
        _suppressSelectionRefresh = true;
        foreach (var channel in TrendGroups.SelectMany(group => group.Channels))
            channel.IsSelected = false;
        _suppressSelectionRefresh = false;

        foreach (var group in TrendGroups)
            group.NotifySelectionChanged();

        RefreshSelectedTrendPanels();
    }

    [RelayCommand]
    private void ExportSelectedTrendsToPdf()
    {
        if (!HasLoadedFile || !HasSelectedTrends)
        {
            SetStatus("TrainedPage_CsvTrendStatusPdfNeedsCsvTrend", "Select a CSV file and at least one trend before exporting PDF.");
            return;
        }

        var initialDirectory = Path.GetDirectoryName(SelectedFilePath);
        if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory))
            initialDirectory = ConfigPaths.Dir;

        var defaultFileName = Path.GetFileNameWithoutExtension(SelectedFilePath) + ".pdf";
        var dialog = new SaveFileDialog
        {
            Title = Text("TrainedPage_CsvTrendSavePdfDialogTitle", "Save CSV Trend Estimate PDF"),
            Filter = Text("Common_PdfAllFilesFilter", "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*"),
            InitialDirectory = initialDirectory,
            FileName = defaultFileName,
            AddExtension = true,
            DefaultExt = ".pdf",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Passes a snapshot list of the selected channels, so later selection changes do not
            // alter what is being written.
            BehaviorCsvTrendPdfExporter.Save(
                dialog.FileName,
                SelectedFileName,
                SelectedFilePath,
                RoleDisplay,
                XAxisTitle,
                FileSummary,
                SelectedTrendPanels.ToList());

            LastExportPath = dialog.FileName;
            SetStatus("TrainedPage_CsvTrendStatusSavedPdfFormat", "Saved PDF trend estimate: {0}", Path.GetFileName(dialog.FileName));
            OnPropertyChanged(nameof(LastExportDisplay));
        }
        catch (Exception ex)
        {
            SetStatus("TrainedPage_CsvTrendStatusPdfFailedFormat", "PDF export failed: {0}", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveBehaviorCsvRegion))]
    private void SaveSelectedRegionToCsv()
    {
        if (!RequireEngineeringTuningAccess(Text("TrainedPage_CsvTrendActionSaveRegion", "Save selected CSV region")))
            return;

        if (!HasLoadedFile || _rawRows.Count == 0)
        {
            SetStatus("TrainedPage_CsvTrendStatusOpenBeforeSave", "Open a CSV file before saving a selected region.");
            return;
        }

        // The rows are materialised before the dialog opens, so an empty region is reported
        // without prompting for a file name.
        var rows = GetRowsInRange(SelectionXAxisMinimum, SelectionXAxisMaximum).ToList();
        if (rows.Count == 0)
        {
            SetStatus("TrainedPage_CsvTrendStatusSelectedRegionEmpty", "The selected region does not contain any CSV rows.");
            return;
        }

        var initialDirectory = Directory.Exists(ConfigPaths.Dir) ? ConfigPaths.Dir : Directory.GetCurrentDirectory();

        var dialog = new SaveFileDialog
        {
            Title = Text("TrainedPage_CsvTrendSaveRegionDialogTitle", "Save Selected CSV Region"),
            Filter = Text("Common_CsvAllFilesFilter", "CSV files (*.csv)|*.csv|All files (*.*)|*.*"),
            InitialDirectory = initialDirectory,
            FileName = EnsureCsvExtension(RegionFileName),
            AddExtension = true,
            DefaultExt = ".csv",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // The exporter receives the original header, the raw row lines and the loaded
            // compressor number, and returns the header and lines that are written.
            var export = BehaviorCsvTrendRegionExporter.Create(
                _sourceHeaderLine,
                rows.Select(row => row.RawLine),
                _loadedCompressorNumber);

            // Creates the target folder if needed, falling back to the initial directory when the
            // chosen path has no directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(dialog.FileName) ?? initialDirectory);
            // Overwrites any existing file and writes UTF-8 with a byte order mark.
            using var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            writer.WriteLine(export.HeaderLine);
            foreach (var line in export.Lines)
                writer.WriteLine(line);

            LastRegionExportPath = dialog.FileName;
            // The saved name, without extension, becomes the next default region name.
            RegionFileName = Path.GetFileNameWithoutExtension(dialog.FileName);
            SetStatus("TrainedPage_CsvTrendStatusSavedRowsFormat", "Saved {0:N0} selected CSV rows to {1}.", export.Lines.Count, Path.GetFileName(dialog.FileName));
            OnPropertyChanged(nameof(LastRegionExportDisplay));
        }
        catch (Exception ex)
        {
            SetStatus("TrainedPage_CsvTrendStatusSaveRegionFailedFormat", "Selected region CSV save failed: {0}", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveBehaviorCsvRegion))]
    private void CleanSelectedRegionNoise()
    {
        if (!RequireEngineeringTuningAccess(Text("TrainedPage_CsvTrendActionCleanRegion", "Clean selected CSV region")))
            return;

        if (!HasLoadedFile || _rawRows.Count == 0)
        {
            SetStatus("TrainedPage_CsvTrendStatusOpenBeforeClean", "Open a CSV file before cleaning trend noise.");
            return;
        }

        var rows = GetRowsInRange(SelectionXAxisMinimum, SelectionXAxisMaximum).ToList();
        if (rows.Count == 0)
        {
            SetStatus("TrainedPage_CsvTrendStatusCleanRegionEmpty", "The selected region does not contain any CSV rows to clean.");
            return;
        }

        var initialDirectory = Directory.Exists(ConfigPaths.Dir) ? ConfigPaths.Dir : Directory.GetCurrentDirectory();
        // An empty region name falls back to the loaded file's base name; BuildCleanCsvFileName
        // then adds a single _Clean suffix.
        var outputBaseName = string.IsNullOrWhiteSpace(RegionFileName)
            ? Path.GetFileNameWithoutExtension(SelectedFileName)
            : RegionFileName;
        var defaultFileName = BuildCleanCsvFileName(outputBaseName);
        // Demand is flagged for preservation when the X axis title mentions Demand or the base
        // name contains _Table, in either case.
        var preserveDemand = XAxisTitle.Contains("Demand", StringComparison.OrdinalIgnoreCase) ||
                             outputBaseName.Contains("_Table", StringComparison.OrdinalIgnoreCase);

        var dialog = new SaveFileDialog
        {
            Title = Text("TrainedPage_CsvTrendSaveCleanDialogTitle", "Save Cleaned CSV Region"),
            Filter = Text("Common_CsvAllFilesFilter", "CSV files (*.csv)|*.csv|All files (*.*)|*.*"),
            InitialDirectory = initialDirectory,
            FileName = defaultFileName,
            AddExtension = true,
            DefaultExt = ".csv",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var export = BehaviorCsvTrendRegionExporter.Create(
                _sourceHeaderLine,
                rows.Select(row => row.RawLine),
                _loadedCompressorNumber);

            // The cleaner also receives the raw column names of the currently selected trends.
            var cleanResult = BehaviorCsvTrendNoiseCleaner.Clean(
                export.HeaderLine,
                export.Lines,
                export.CompressorNumber,
                preserveDemand,
                SelectedTrendPanels.Select(channel => channel.RawColumnName));

            Directory.CreateDirectory(Path.GetDirectoryName(dialog.FileName) ?? initialDirectory);
            // The writer is scoped to a block so the file is closed before LoadCsv reads it back
            // below.
            using (var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)))
            {
                writer.WriteLine(cleanResult.HeaderLine);
                foreach (var line in cleanResult.Lines)
                    writer.WriteLine(line);
            }

            LastRegionExportPath = dialog.FileName;
            RegionFileName = Path.GetFileNameWithoutExtension(dialog.FileName);

            var savedFileName = Path.GetFileName(dialog.FileName);
            var importedPath = dialog.FileName;
            var importedRegionName = RegionFileName;
            // Reloading resets the selection to the whole file and keeps the saved region name
            // through the override. LoadCsv clears LastRegionExportPath, which is why it is set
            // again right after.
            LoadCsv(importedPath, regionFileNameOverride: importedRegionName);
            LastRegionExportPath = dialog.FileName;

            // Set after the reload so this message replaces the load status that LoadCsv sets.
            SetStatus(
                "TrainedPage_CsvTrendStatusCleanedFormat",
                "Cleaned {0:N0} rows to {1}; {2:N0} analog columns, {3:N0} values adjusted.",
                cleanResult.RowCount,
                savedFileName,
                cleanResult.ColumnCount,
                cleanResult.EditedValueCount);
            OnPropertyChanged(nameof(LastRegionExportDisplay));
        }
        catch (Exception ex)
        {
            SetStatus("TrainedPage_CsvTrendStatusCleanFailedFormat", "Noise cleanup failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Reads the file first and only then replaces the current state, so a read that throws leaves
    /// the old groups in place and falls to the catch below. The file role is detected from the
    /// path, and the compressor number is kept at 1 or above.
    /// </summary>
    private void LoadCsv(
        string filePath,
        int? compressorNumberOverride = null,
        double? selectionXMinimum = null,
        double? selectionXMaximum = null,
        string? regionFileNameOverride = null)
    {
        try
        {
            SetStatus("TrainedPage_CsvTrendStatusLoading", "Loading CSV trend estimate...");
            var role = BehaviorCsvTrendFileRole.Detect(filePath);
            var compressorNumber = Math.Max(1, compressorNumberOverride ?? _getCompressorNumber());
            var data = BehaviorCsvTrendCsvReader.Load(
                filePath,
                compressorNumber,
                _getCompressorType(),
                role,
                MaxChartPoints);

            // Detaches handlers from the outgoing channels before the collections are cleared, so
            // old channel objects no longer call into this view model.
            foreach (var group in _trendGroups)
            {
                foreach (var channel in group.Channels)
                {
                    channel.SelectionChanged -= OnTrendSelectionChanged;
                    channel.ColorChanged -= OnTrendColorChanged;
                }
            }

            _trendGroups.Clear();
            _selectedTrendPanels.Clear();

            foreach (var group in data.Groups)
            {
                foreach (var channel in group.Channels)
                {
                    channel.SelectionChanged += OnTrendSelectionChanged;
                    channel.ColorChanged += OnTrendColorChanged;
                }

                _trendGroups.Add(group);
            }
            // Panels are not refreshed here because HasLoadedFile and the X extents still describe
            // the previous file; RefreshSelectedTrendPanels runs once near the end after they are
            // set.
            ApplyDefaultTrendSelection(refreshPanels: false);

            SelectedFilePath = filePath;
            SelectedFileName = System.IO.Path.GetFileName(filePath);
            XAxisTitle = data.XAxisTitle;
            RoleDisplay = FormatResource(
                "TrainedPage_CsvTrendRoleDisplayFormat",
                "{0} · {1}",
                GetRoleDisplay(role),
                data.UsesDemandAxis
                    ? Text("TrainedPage_CsvTrendXAxisUsesDemand", "X axis uses demand")
                    : Text("TrainedPage_CsvTrendXAxisUsesSeconds", "X axis uses seconds"));
            RowCount = data.RowCount;
            TrendColumnCount = data.TrendColumnCount;
            _loadedCompressorNumber = data.CompressorNumber;
            _sourceHeaderLine = data.HeaderLine;
            _rawRows = data.RawRows;
            // The X extents must be assigned before the selection and zoom below, since every
            // percent conversion is relative to them.
            _xAxisMinimum = data.XAxisMinimum;
            _xAxisMaximum = data.XAxisMaximum;

            if (selectionXMinimum.HasValue && selectionXMaximum.HasValue)
            {
                // Selection is set before zooming, and both take X values in file units that are
                // clamped into the new extents.
                SetSelectionByXRange(selectionXMinimum.Value, selectionXMaximum.Value);
                ZoomToXRange(selectionXMinimum.Value, selectionXMaximum.Value);
            }
            else
            {
                XZoomLevel = MinXZoomLevel;
                VisibleStartPercent = 0;
                SelectionStartPercent = 0;
                SelectionEndPercent = 100;
            }
            // A caller-supplied region name is sanitised; otherwise the name comes from the
            // compressor type and file role.
            RegionFileName = string.IsNullOrWhiteSpace(regionFileNameOverride)
                ? BuildDefaultRegionFileName(role)
                : SanitizeFileName(regionFileNameOverride);
            LastRegionExportPath = string.Empty;
            HasLoadedFile = true;
            RefreshFileSummary();
            IsPanelOpen = true;
            SetStatus("TrainedPage_CsvTrendStatusLoadedFormat", "Loaded {0}. Select trends to overlap, zoom the X axis, then save the selected CSV region or a PDF review.", SelectedFileName);
            OnPropertyChanged(nameof(RegionFileNameOptions));
            RefreshSelectedTrendPanels();
            RaisePanelStateProperties();
        }
        catch (Exception ex)
        {
            HasLoadedFile = false;
            IsPanelOpen = true;
            _rawRows = new List<BehaviorCsvTrendRawRow>();
            _sourceHeaderLine = string.Empty;
            OverlayTrendSeries.Clear();
            SetStatus("TrainedPage_CsvTrendStatusLoadFailedFormat", "CSV trend estimate failed: {0}", ex.Message);
            RaisePanelStateProperties();
        }
    }

    /// <summary>
    /// Applies one state to every channel in the group with per-channel refresh suppressed, then
    /// notifies that group and rebuilds the panels once.
    /// </summary>
    private void SetGroupSelection(BehaviorCsvTrendGroupVm group, bool isSelected)
    {
        _suppressSelectionRefresh = true;
        foreach (var channel in group.Channels)
            channel.IsSelected = isSelected;
        _suppressSelectionRefresh = false;

        group.NotifySelectionChanged();
        RefreshSelectedTrendPanels();
    }

    /// <summary>
    /// Runs for each single channel toggle from the view and notifies every group, since a group's
    /// summary depends on its channels.
    /// </summary>
    private void OnTrendSelectionChanged(object? sender, EventArgs e)
    {
        if (_suppressSelectionRefresh)
            return;

        foreach (var group in TrendGroups)
            group.NotifySelectionChanged();

        RefreshSelectedTrendPanels();
    }

    /// <summary>
    /// A colour change only needs the overlay rebuilt, because the brush is copied into each
    /// series.
    /// </summary>
    private void OnTrendColorChanged(object? sender, EventArgs e)
    {
        RefreshOverlayTrendPanel();
    }

    /// <summary>
    /// Selects exactly the channels flagged IsDefaultTrend and clears all others, which handles
    /// both resetting a selection and applying a first one.
    /// </summary>
    private void ApplyDefaultTrendSelection(bool refreshPanels = true)
    {
        _suppressSelectionRefresh = true;
        foreach (var channel in TrendGroups.SelectMany(group => group.Channels))
            channel.IsSelected = channel.IsDefaultTrend;
        _suppressSelectionRefresh = false;

        foreach (var group in TrendGroups)
            group.NotifySelectionChanged();

        if (refreshPanels)
            RefreshSelectedTrendPanels();
    }

    /// <summary>
    /// Rebuilds SelectedTrendPanels in group order and then channel order, so the overlay and PDF
    /// order follows the tree, not the order of clicks.
    /// </summary>
    private void RefreshSelectedTrendPanels()
    {
        var selectedChannels = TrendGroups
            .SelectMany(group => group.Channels)
            .Where(channel => channel.IsSelected)
            .ToList();

        SelectedTrendPanels.Clear();
        foreach (var channel in selectedChannels)
            SelectedTrendPanels.Add(channel);

        RefreshOverlayTrendPanel();

        RaisePanelStateProperties();
    }

    /// <summary>
    /// Clears and rebuilds every overlay series from the current visible X window and plot size.
    /// The view calls this after any zoom, scroll, width, colour or selection change.
    /// </summary>
    private void RefreshOverlayTrendPanel()
    {
        OverlayTrendSeries.Clear();

        if (!HasLoadedFile || SelectedTrendPanels.Count == 0)
        {
            OnPropertyChanged(nameof(HasOverlayTrendSeries));
            return;
        }

        foreach (var channel in SelectedTrendPanels)
        {
            // Each channel is told the visible range before it builds points, then maps its values
            // into the plot box with the 1000-point cap.
            channel.SetVisibleXRange(VisibleXAxisMinimum, VisibleXAxisMaximum);
            var points = channel.BuildNormalizedLinePoints(
                VisibleXAxisMinimum,
                VisibleXAxisMaximum,
                OverlayPlotLeftValue,
                OverlayPlotTopValue,
                OverlayPlotWidth,
                OverlayPlotBottomValue - OverlayPlotTopValue,
                MaxOverlayChartPoints);

            // Series with fewer than two points are left out, since they cannot draw a line.
            if (points.Count > 1)
                OverlayTrendSeries.Add(new BehaviorCsvTrendOverlaySeriesVm(
                    channel.DisplayName,
                    channel.GroupName,
                    channel.Summary,
                    channel.ChartBrush,
                    points));
        }

        OnPropertyChanged(nameof(HasOverlayTrendSeries));
    }


    /// <summary>
    /// Drag start: converts the canvas X to a full-range percent and collapses the selection to
    /// that point.
    /// </summary>
    public void BeginOverlayRegionSelection(double canvasX)
    {
        if (!HasLoadedFile)
            return;

        _selectionDragStartPercent = CanvasXToFullPercent(canvasX);
        SelectionStartPercent = _selectionDragStartPercent.Value;
        SelectionEndPercent = _selectionDragStartPercent.Value;
        RaiseSelectionProperties();
    }

    /// <summary>
    /// Writes the smaller percent to the start and the larger to the end, so dragging left or right
    /// yields the same ordered region. It is ignored unless a drag is in progress.
    /// </summary>
    public void UpdateOverlayRegionSelection(double canvasX)
    {
        if (!HasLoadedFile || _selectionDragStartPercent is null)
            return;

        var current = CanvasXToFullPercent(canvasX);
        SelectionStartPercent = Math.Min(_selectionDragStartPercent.Value, current);
        SelectionEndPercent = Math.Max(_selectionDragStartPercent.Value, current);
        RaiseSelectionProperties();
    }

    public void EndOverlayRegionSelection()
    {
        _selectionDragStartPercent = null;
    }
    /// <summary>
    /// Clamps canvas X into the plot, maps it to a fraction of the visible window, then to a
    /// percent of the full range. With a 760 px chart (plot 54 to 736, 682 px wide) and canvas X
    /// 395, the fraction is 0.5. With a visible window of 100 to 150 and a full range of 0 to 200,
    /// this gives X 125, or 62.5%.
    /// </summary>
    private double CanvasXToFullPercent(double canvasX)
    {
        var normalized = (Math.Clamp(canvasX, OverlayPlotLeftValue, OverlayPlotRight) - OverlayPlotLeftValue) / Math.Max(1, OverlayPlotWidth);
        var x = VisibleXAxisMinimum + ((VisibleXAxisMaximum - VisibleXAxisMinimum) * normalized);
        return XToPercent(x);
    }


    /// <summary>
    /// Inverse pair for full-range percent and X; both clamp to 0 to 100%.
    /// </summary>
    private double PercentToX(double percent)
    {
        return _xAxisMinimum + (XAxisRange * (Math.Clamp(percent, 0, 100) / 100.0));
    }

    private double XToPercent(double x)
    {
        return Math.Clamp(((x - _xAxisMinimum) / XAxisRange) * 100.0, 0, 100);
    }

    /// <summary>
    /// A positive delta moves the window left. Each notch moves one eighth of the window width, but
    /// never less than 0.02%: at zoom 1 that is 12.5%. Range clamping happens in
    /// OnVisibleStartPercentChanged.
    /// </summary>
    public void AdjustVisibleWindowByWheel(int wheelDelta)
    {
        if (!HasLoadedFile)
            return;

        var step = Math.Max(0.02, VisibleWindowPercent / 8.0);
        VisibleStartPercent = VisibleStartPercent + (wheelDelta > 0 ? -step : step);
    }

    /// <summary>
    /// Nudges the selection start by one twentieth of the visible window, at least 0.005%: 5% at
    /// zoom 1 and 0.25% at zoom 20. Out-of-range results are clamped by the change handler.
    /// </summary>
    public void AdjustSelectionStartByWheel(int wheelDelta)
    {
        if (!HasLoadedFile)
            return;

        var step = Math.Max(0.005, VisibleWindowPercent / 20.0);
        SelectionStartPercent += wheelDelta > 0 ? step : -step;
    }

    public void AdjustSelectionEndByWheel(int wheelDelta)
    {
        if (!HasLoadedFile)
            return;

        var step = Math.Max(0.005, VisibleWindowPercent / 20.0);
        SelectionEndPercent += wheelDelta > 0 ? step : -step;
    }

    /// <summary>
    /// Orders the two X values before converting, so callers can pass them either way round.
    /// </summary>
    private void SetSelectionByXRange(double xMinimum, double xMaximum)
    {
        SelectionStartPercent = XToPercent(Math.Min(xMinimum, xMaximum));
        SelectionEndPercent = XToPercent(Math.Max(xMinimum, xMaximum));
        RaiseSelectionProperties();
    }

    /// <summary>
    /// Picks the zoom whose window is about 1.08 times the selection, never smaller than range/400,
    /// then centres the selection. For X from 0 to 100 and a selection of 20 to 30: the desired
    /// window is 10.8, the zoom is round(9.26) = 9, and the window is 11.11. The start is 20 − 0.56
    /// = 19.44, which is within 0 to 88.89, so VisibleStartPercent becomes 19.44.
    /// </summary>
    private void ZoomToXRange(double xMinimum, double xMaximum)
    {
        var min = Math.Clamp(Math.Min(xMinimum, xMaximum), _xAxisMinimum, _xAxisMaximum);
        var max = Math.Clamp(Math.Max(xMinimum, xMaximum), _xAxisMinimum, _xAxisMaximum);
        // A zero-width selection is given a tiny width so the later arithmetic stays finite.
        var selectionWidth = Math.Max(0.000001, max - min);
        var desiredWindow = Math.Min(XAxisRange, Math.Max(selectionWidth * 1.08, XAxisRange / MaxXZoomLevel));
        var nextZoom = Math.Clamp((int)Math.Round(XAxisRange / desiredWindow), MinXZoomLevel, MaxXZoomLevel);
        XZoomLevel = nextZoom;

        var window = XAxisRange / Math.Max(MinXZoomLevel, XZoomLevel);
        var centeredStart = min - (Math.Max(0, window - selectionWidth) / 2.0);
        // Keeps the window inside the file so it never starts before the minimum or runs past the
        // maximum.
        centeredStart = Math.Clamp(centeredStart, _xAxisMinimum, Math.Max(_xAxisMinimum, _xAxisMaximum - window));

        VisibleStartPercent = Math.Clamp(((centeredStart - _xAxisMinimum) / XAxisRange) * 100.0, 0, VisibleStartMaximum);
        RefreshOverlayTrendPanel();
        RaiseViewportProperties();
    }

    /// <summary>
    /// Intersects the selection with the visible window and maps it to pixels. A selection fully
    /// outside the window yields zero width at the plot's left edge. With a visible range of 100 to
    /// 150 on a 682 px plot, a selection of 110 to 200 spans from 54 + 136.4 = 190.4 px to the
    /// right edge at 736.
    /// </summary>
    private (double Left, double Width) CalculateOverlaySelectionBounds()
    {
        if (!HasLoadedFile)
            return (OverlayPlotLeftValue, 0);

        var leftX = Math.Max(SelectionXAxisMinimum, VisibleXAxisMinimum);
        var rightX = Math.Min(SelectionXAxisMaximum, VisibleXAxisMaximum);

        if (rightX <= leftX)
            return (OverlayPlotLeftValue, 0);

        var axisSpan = Math.Max(0.000001, VisibleXAxisMaximum - VisibleXAxisMinimum);
        var left = OverlayPlotLeftValue + (((leftX - VisibleXAxisMinimum) / axisSpan) * OverlayPlotWidth);
        var right = OverlayPlotLeftValue + (((rightX - VisibleXAxisMinimum) / axisSpan) * OverlayPlotWidth);
        return (Math.Clamp(left, OverlayPlotLeftValue, OverlayPlotRight), Math.Max(0, right - left));
    }
    /// <summary>
    /// Both bounds are inclusive and may be passed in either order. The query is lazy, so callers
    /// that need the rows more than once materialise them.
    /// </summary>
    private IEnumerable<BehaviorCsvTrendRawRow> GetRowsInRange(double xMin, double xMax)
    {
        var min = Math.Min(xMin, xMax);
        var max = Math.Max(xMin, xMax);

        return _rawRows.Where(row => row.X >= min && row.X <= max);
    }

    private int CountRowsInRange(double xMin, double xMax)
    {
        return _rawRows.Count == 0 ? 0 : GetRowsInRange(xMin, xMax).Count();
    }

    /// <summary>
    /// Maps the file role to a label: Stopping becomes Shutdown, Fault shares PowerLoss, and any
    /// other key becomes Table. The prefix is the sanitised compressor type, or TT when the type is
    /// blank.
    /// </summary>
    private string BuildDefaultRegionFileName(BehaviorCsvTrendFileRole role)
    {
        var label = role.Key switch
        {
            "Startup" => "Startup",
            "Stopping" => "Shutdown",
            "PowerLoss" or "Fault" => "PowerLoss",
            _ => "Table"
        };

        return $"{(string.IsNullOrWhiteSpace(_getCompressorType()) ? "TT" : SanitizeFileName(_getCompressorType()))}_{label}";
    }

    /// <summary>
    /// Offers eight preset names (four labels, each with and without _Candidate). A current name
    /// not among them, compared without case, is put first so the picker can still show it.
    /// </summary>
    private IReadOnlyList<string> BuildRegionFileNameOptions()
    {
        var baseName = string.IsNullOrWhiteSpace(_getCompressorType()) ? "TT" : SanitizeFileName(_getCompressorType());
        var options = new List<string>
        {
            $"{baseName}_Table",
            $"{baseName}_Startup",
            $"{baseName}_Shutdown",
            $"{baseName}_PowerLoss",
            $"{baseName}_Table_Candidate",
            $"{baseName}_Startup_Candidate",
            $"{baseName}_Shutdown_Candidate",
            $"{baseName}_PowerLoss_Candidate"
        };

        if (!string.IsNullOrWhiteSpace(RegionFileName) && !options.Contains(RegionFileName, StringComparer.OrdinalIgnoreCase))
            options.Insert(0, RegionFileName);

        return options;
    }

    /// <summary>
    /// Blank input falls back to TT_Table, and .csv is added only when it is not already present,
    /// compared without case.
    /// </summary>
    private static string EnsureCsvExtension(string? fileName)
    {
        var safeFileName = SanitizeFileName(string.IsNullOrWhiteSpace(fileName) ? "TT_Table" : fileName.Trim());
        return safeFileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            ? safeFileName
            : safeFileName + ".csv";
    }

    /// <summary>
    /// Strips .csv and any number of trailing _Clean suffixes before adding one, so cleaning an
    /// already-cleaned file does not stack suffixes. Both TT_Table_Clean.csv and
    /// TT_Table_Clean_Clean give TT_Table_Clean.csv.
    /// </summary>
    private static string BuildCleanCsvFileName(string? fileName)
    {
        var safeFileName = SanitizeFileName(string.IsNullOrWhiteSpace(fileName) ? "TT_Table" : fileName.Trim());
        if (safeFileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            safeFileName = safeFileName[..^".csv".Length];

        while (safeFileName.EndsWith("_Clean", StringComparison.OrdinalIgnoreCase))
            safeFileName = safeFileName[..^"_Clean".Length].TrimEnd('_', ' ', '.');

        return safeFileName + "_Clean.csv";
    }

    /// <summary>
    /// Replaces each character the platform rejects in file names with an underscore, then trims
    /// spaces and dots from the ends. If nothing is left, TT_Table is used.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safeName = new string(fileName.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        safeName = safeName.Trim().Trim('.');
        return string.IsNullOrWhiteSpace(safeName) ? "TT_Table" : safeName;
    }

    /// <summary>
    /// Uses fewer decimals as the magnitude grows, with invariant culture: 1234.5 gives 1,235,
    /// 123.45 gives 123.5, 56.789 gives 56.79, and 0.5 gives 0.500. NaN and infinity show as a
    /// dash.
    /// </summary>
    private static string FormatAxisValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return "-";

        return Math.Abs(value) switch
        {
            >= 1000 => value.ToString("N0", CultureInfo.InvariantCulture),
            >= 100 => value.ToString("F1", CultureInfo.InvariantCulture),
            >= 10 => value.ToString("F2", CultureInfo.InvariantCulture),
            _ => value.ToString("F3", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Notifies every binding that depends on the visible window or plot width, then the selection
    /// bindings, since the selection's pixel band depends on the window.
    /// </summary>
    private void RaiseViewportProperties()
    {
        OnPropertyChanged(nameof(VisibleStartMaximum));
        OnPropertyChanged(nameof(VisibleWindowPercent));
        OnPropertyChanged(nameof(XZoomDisplay));
        OnPropertyChanged(nameof(VisibleXAxisMinimum));
        OnPropertyChanged(nameof(VisibleXAxisMaximum));
        OnPropertyChanged(nameof(VisibleWindowSummary));
        OnPropertyChanged(nameof(VisibleWindowRowCount));
        OnPropertyChanged(nameof(OverlayXMinLabel));
        OnPropertyChanged(nameof(OverlayXMaxLabel));
        OnPropertyChanged(nameof(FullXMinLabel));
        OnPropertyChanged(nameof(FullXMaxLabel));
        OnPropertyChanged(nameof(OverlayPlotRight));
        OnPropertyChanged(nameof(OverlayPlotWidth));
        OnPropertyChanged(nameof(OverlayXMaxLabelLeft));
        OnPropertyChanged(nameof(OverlayXAxisTitleLeft));
        RaiseSelectionProperties();
    }

    /// <summary>
    /// Notifies the selection bindings, including the row count and pixel band; the band is
    /// recomputed from the visible window on each read.
    /// </summary>
    private void RaiseSelectionProperties()
    {
        OnPropertyChanged(nameof(SelectionXAxisMinimum));
        OnPropertyChanged(nameof(SelectionXAxisMaximum));
        OnPropertyChanged(nameof(SelectionXMinLabel));
        OnPropertyChanged(nameof(SelectionXMaxLabel));
        OnPropertyChanged(nameof(SelectedRegionSummary));
        OnPropertyChanged(nameof(SelectedRegionRowCount));
        OnPropertyChanged(nameof(OverlaySelectionLeft));
        OnPropertyChanged(nameof(OverlaySelectionWidth));
        OnPropertyChanged(nameof(HasVisibleSelection));
    }

    /// <summary>
    /// Notifies the trend-count and export labels, then runs the viewport and selection
    /// notifications.
    /// </summary>
    private void RaisePanelStateProperties()
    {
        OnPropertyChanged(nameof(HasTrendGroups));
        OnPropertyChanged(nameof(HasSelectedTrends));
        OnPropertyChanged(nameof(SelectedTrendCount));
        OnPropertyChanged(nameof(SelectedTrendSummary));
        OnPropertyChanged(nameof(LastExportDisplay));
        OnPropertyChanged(nameof(LastRegionExportDisplay));
        OnPropertyChanged(nameof(HasOverlayTrendSeries));
        RaiseViewportProperties();
    }

    /// <summary>
    /// Re-renders text after a language change. The status is rebuilt from the stored key and
    /// arguments, and the file name placeholder is reset only when no file is loaded, since a real
    /// file name is not localised.
    /// </summary>
    public void NotifyLocalizedTextChanged()
    {
        Title = Text("TrainedPage_CsvTrendTitle", "Open Trend of Selected CSV");
        StatusMessage = FormatResource(_statusResourceKey, _statusFallback, _statusArgs);
        if (!HasLoadedFile)
        {
            SelectedFileName = Text("TrainedPage_CsvTrendNoCsvSelected", "No CSV selected");
        }

        RefreshFileSummary();
        OnPropertyChanged(nameof(SelectedTrendSummary));
        OnPropertyChanged(nameof(LastExportDisplay));
        OnPropertyChanged(nameof(LastRegionExportDisplay));
        OnPropertyChanged(nameof(EngineeringTuningLockedMessage));
        OnPropertyChanged(nameof(XAxisTitleDisplay));
        RaiseViewportProperties();

        foreach (var group in TrendGroups)
            group.NotifyLocalizedTextChanged();

        foreach (var channel in TrendGroups.SelectMany(group => group.Channels))
            channel.NotifyLocalizedTextChanged();

        foreach (var option in TrendColorOptions)
            option.NotifyLocalizedTextChanged();

        // The overlay is rebuilt so each series takes the re-localised channel names and
        // summaries.
        RefreshOverlayTrendPanel();
    }

    private void RefreshFileSummary()
    {
        FileSummary = HasLoadedFile
            ? FormatResource("TrainedPage_CsvTrendFileSummaryFormat", "{0:N0} rows · {1:N0} trend columns · Compressor {2} · X axis: {3}", RowCount, TrendColumnCount, _loadedCompressorNumber, XAxisTitleDisplay)
            : string.Empty;
    }

    /// <summary>
    /// CanExecute target for the save and clean commands; it is re-evaluated when HasLoadedFile or
    /// IsEngineeringTuningEnabled changes.
    /// </summary>
    private bool CanSaveBehaviorCsvRegion() => CanSaveBehaviorCsvRegionAction;

    private bool RequireEngineeringTuningAccess(string actionName)
    {
        if (IsEngineeringTuningEnabled)
            return true;

        SetStatus("TrainedPage_CsvTrendRequiresEngineeringFormat", "{0} requires the Engineering Tuning feature.", actionName);
        return false;
    }

    /// <summary>
    /// Stores the key, fallback and arguments before formatting, so the same message can be
    /// re-rendered later in another language.
    /// </summary>
    private void SetStatus(string resourceKey, string fallbackFormat, params object[] args)
    {
        _statusResourceKey = resourceKey;
        _statusFallback = fallbackFormat;
        _statusArgs = args;
        StatusMessage = FormatResource(resourceKey, fallbackFormat, args);
    }

    /// <summary>
    /// Role keys not listed here are shown as a timed CSV log.
    /// </summary>
    private static string GetRoleDisplay(BehaviorCsvTrendFileRole role)
    {
        return role.Key switch
        {
            "Table" => Text("TrainedPage_CsvTrendRoleTable", "Demand table CSV"),
            "Startup" => Text("TrainedPage_CsvTrendRoleStartup", "Startup CSV"),
            "PowerLoss" => Text("TrainedPage_CsvTrendRolePowerLoss", "Power loss CSV"),
            "Fault" => Text("TrainedPage_CsvTrendRoleFault", "Fault CSV"),
            "Stopping" => Text("TrainedPage_CsvTrendRoleStopping", "Stopping CSV"),
            _ => Text("TrainedPage_CsvTrendRoleTimed", "Timed CSV log")
        };
    }

    /// <summary>
    /// Only the two known titles are localised; any other title from the reader is shown as it is.
    /// </summary>
    private static string GetXAxisTitleDisplay(string xAxisTitle)
    {
        return xAxisTitle switch
        {
            "Demand (%)" => Text("TrainedPage_CsvTrendXAxisDemand", "Demand (%)"),
            "Seconds" => Text("TrainedPage_CsvTrendXAxisSeconds", "Seconds"),
            _ => xAxisTitle
        };
    }

    private static string Text(string key, string fallback) => TelteRex.Helpers.LocalizationResourceHelper.GetString(key, fallback);
    private static string FormatResource(string key, string fallbackFormat, params object[] args) => TelteRex.Helpers.LocalizationResourceHelper.Format(key, fallbackFormat, args);

    partial void OnHasLoadedFileChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSaveBehaviorCsvRegionAction));
        SaveSelectedRegionToCsvCommand.NotifyCanExecuteChanged();
        CleanSelectedRegionNoiseCommand.NotifyCanExecuteChanged();
    }

    partial void OnXAxisTitleChanged(string value)
    {
        OnPropertyChanged(nameof(XAxisTitleDisplay));
        RaiseViewportProperties();
        RefreshOverlayTrendPanel();
    }

    /// <summary>
    /// Out-of-range values are written back clamped. The handler then returns, because the nested
    /// change runs the refresh itself. A larger zoom shrinks the window, so a start that no longer
    /// fits is pulled back to the new maximum.
    /// </summary>
    partial void OnXZoomLevelChanged(int value)
    {
        var clamped = Math.Clamp(value, MinXZoomLevel, MaxXZoomLevel);
        if (value != clamped)
        {
            XZoomLevel = clamped;
            return;
        }

        if (VisibleStartPercent > VisibleStartMaximum)
            VisibleStartPercent = VisibleStartMaximum;

        RefreshOverlayTrendPanel();
        RaiseViewportProperties();
    }

    /// <summary>
    /// Same clamp-and-return pattern as the zoom handler. The 0.0001 tolerance stops tiny
    /// floating-point differences from setting the value again and again.
    /// </summary>
    partial void OnVisibleStartPercentChanged(double value)
    {
        var clamped = Math.Clamp(value, 0, VisibleStartMaximum);
        if (Math.Abs(value - clamped) > 0.0001)
        {
            VisibleStartPercent = clamped;
            return;
        }

        RefreshOverlayTrendPanel();
        RaiseViewportProperties();
    }

    /// <summary>
    /// Selection ends are clamped to 0 to 100 independently; their order is not enforced here.
    /// </summary>
    partial void OnSelectionStartPercentChanged(double value)
    {
        var clamped = Math.Clamp(value, 0, 100);
        if (Math.Abs(value - clamped) > 0.0001)
        {
            SelectionStartPercent = clamped;
            return;
        }

        RaiseSelectionProperties();
    }

    partial void OnSelectionEndPercentChanged(double value)
    {
        var clamped = Math.Clamp(value, 0, 100);
        if (Math.Abs(value - clamped) > 0.0001)
        {
            SelectionEndPercent = clamped;
            return;
        }

        RaiseSelectionProperties();
    }

    partial void OnRegionFileNameChanged(string value)
    {
        OnPropertyChanged(nameof(RegionFileNameOptions));
    }

    /// <summary>
    /// A new width changes the plot's right edge and width, so the polylines and the selection's
    /// pixel band are recomputed.
    /// </summary>
    partial void OnOverlayChartWidthChanged(double value)
    {
        OnPropertyChanged(nameof(OverlayPlotRight));
        OnPropertyChanged(nameof(OverlayPlotWidth));
        OnPropertyChanged(nameof(OverlayXMaxLabelLeft));
        OnPropertyChanged(nameof(OverlayXAxisTitleLeft));
        RefreshOverlayTrendPanel();
        RaiseSelectionProperties();
    }

    partial void OnIsEngineeringTuningEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsEngineeringTuningLocked));
        OnPropertyChanged(nameof(CanSaveBehaviorCsvRegionAction));
        OnPropertyChanged(nameof(EngineeringTuningLockedMessage));
        SaveSelectedRegionToCsvCommand.NotifyCanExecuteChanged();
        CleanSelectedRegionNoiseCommand.NotifyCanExecuteChanged();
    }
}
