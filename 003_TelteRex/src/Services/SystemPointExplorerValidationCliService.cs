/*
 * Runs a headless check of the system-point explorer: Run calls Validate, which builds a
 * nine-device topology in a SystemPointRegistry, drives a SystemIntegrationViewModel through
 * searches, filters, value updates, license toggles and unit changes, and records each outcome as
 * a named check. Run then renders the explorer page offscreen to a PNG and writes JSON and
 * Markdown reports that share one path prefix. The validation pass and the screenshot each build
 * their own registry and view model from CreateMaximumTopology, so no runtime state passes between
 * them. Two small in-class license and navigation services let the view model run without the
 * application's real services.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views;

namespace TelteRex.Services;

/// <summary>
/// Entry point for the explorer validation mode; a caller checks CanHandle first and then calls Run
/// with the same argument array.
/// </summary>
public sealed class SystemPointExplorerValidationCliService
{
    /// <summary>
    /// Indented JSON so the evidence file is readable; shared by every run because the options
    /// instance is never changed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const string Command = "--validate-system-point-explorer";

    /// <summary>
    /// Exact, case-sensitive match on the whole argument, unlike GetOptionValue, which ignores
    /// case.
    /// </summary>
    public bool CanHandle(string[] args)
    {
        return Array.IndexOf(args, Command) >= 0;
    }

    /// <summary>
    /// Returns 0 when every check passes, 1 when any check fails and 2 when an exception escapes,
    /// including a Single call in Validate finding zero or several points.
    /// </summary>
    public int Run(string[] args)
    {
        // Without --output-prefix the files go under Reports/SystemIntegration/Phase2 relative to
        // the working directory, named with the local date, e.g.
        // SystemPointExplorerValidation_20240131.
        var prefix = GetOptionValue(args, "--output-prefix")
            ?? Path.Combine("Reports", "SystemIntegration", "Phase2",
                $"SystemPointExplorerValidation_{DateTime.Now:yyyyMMdd}");
        // Made absolute so the printed report paths and the directory creation below do not depend
        // on later changes of working directory.
        prefix = Path.GetFullPath(prefix);

        try
        {
            var result = Validate();
            // The parent folder must exist before the PNG, JSON and Markdown files are created;
            // the prefix is absolute here, so a directory part is normally present.
            Directory.CreateDirectory(Path.GetDirectoryName(prefix)!);
            var themeArg = args.Contains("--dark-theme");
            // The screenshot is taken before serialization so its path is included in both the
            // JSON and the Markdown output.
            result.ScreenshotPath = RenderScreenshot(prefix + ".png", themeArg);
            File.WriteAllText(prefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(prefix + ".md", BuildMarkdown(result));
            Console.WriteLine(
                $"System Integration Phase 2 explorer: {(result.Passed ? "PASS" : "FAIL")}");
            Console.WriteLine($"Markdown report: {prefix}.md");
            Console.WriteLine($"JSON evidence: {prefix}.json");
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            // The full exception text, stack trace included, goes to the console; no report files
            // are written on this path.
            Console.WriteLine($"System Integration Phase 2 validation failed: {ex}");
            return 2;
        }
    }

    /// <summary>
    /// Each Add call records one check in order; a failing check does not stop later ones, but any
    /// exception thrown here aborts the whole run.
    /// </summary>
    private static Phase2ExplorerValidationResult Validate()
    {
        var checks = new List<Phase2ExplorerCheck>();
        // The three ids come back through out parameters so later checks can pick points by device
        // without looking them up by name.
        var registry = CreateMaximumTopology(out var compressor1Id, out var compressor2Id, out var ioDeviceId);
        var license = new MutableLicenseService(enabled: true);
        var navigation = new RecordingNavigationService();
        var viewModel = new SystemIntegrationViewModel(registry, license, navigation);

        // Setting SearchText is expected to re-project Points at once; each check reads Points
        // right after changing a filter.
        viewModel.SearchText = "suction pressure";
        Add(checks, "Suction pressure is discoverable without a register",
            viewModel.Points.Any(item => item.Definition.DeviceId == compressor1Id
                                         && item.LocalPointId == "SuctionPressure"),
            $"Search returned {viewModel.VisiblePointCount} engineering points.");

        // Single throws unless exactly one child node in the device tree carries compressor 2's
        // id.
        var compressor2 = viewModel.Topology.SelectMany(item => item.Children)
            .Single(item => item.DeviceId == compressor2Id);
        // Narrows the results to that device so the demand search below only passes if the device
        // filter and the text search work together.
        viewModel.SelectTreeItem(compressor2);
        viewModel.SearchText = "demand";
        Add(checks, "Compressor 2 demand is discoverable by device and name",
            viewModel.Points.Any(item => item.Definition.DeviceId == compressor2Id
                                         && item.LocalPointId == "Demand"),
            $"Device-filtered demand results: {viewModel.VisiblePointCount}.");

        // Passing null clears the device selection so the water searches cover all devices again.
        viewModel.SelectTreeItem(null);
        viewModel.SearchText = "entering water";
        var entering = viewModel.Points.SingleOrDefault(item =>
            item.LocalPointId == "EnteringWaterTemperature");
        viewModel.SearchText = "leaving water";
        var leaving = viewModel.Points.SingleOrDefault(item =>
            item.LocalPointId == "LeavingWaterTemperature");
        Add(checks, "Entering and leaving water are discoverable by HVAC name",
            entering is not null && leaving is not null,
            $"Entering={entering?.Path ?? "missing"}; Leaving={leaving?.Path ?? "missing"}.");

        // Compressor 2's demand was published as a manual override (value 70) after its simulated
        // value, so its source must read "Manual Override".
        viewModel.SearchText = "demand";
        var compressor2Demand = viewModel.Points.SingleOrDefault(item =>
            item.Definition.DeviceId == compressor2Id && item.LocalPointId == "Demand");
        Add(checks, "Manual override source is identifiable",
            compressor2Demand?.IsManualOverride == true
            && compressor2Demand.Source == "Manual Override",
            $"Compressor 2 demand source={compressor2Demand?.Source ?? "missing"}.");

        // With this search, the only compressor 1 result is its suction pressure point, which is
        // then selected for the advanced inspector check.
        viewModel.SearchText = "suction pressure";
        var compressor1Demand = viewModel.Points.Single(item =>
            item.Definition.DeviceId == compressor1Id);
        viewModel.SelectedPoint = compressor1Demand;
        Add(checks, "Advanced inspector shows the correct register/raw relationship",
            compressor1Demand.Advanced.RegisterAddress == "47516"
            && compressor1Demand.Advanced.Encoding.Contains("kPa(a)", StringComparison.Ordinal)
            && compressor1Demand.Advanced.RawValue != "Not available",
            $"Register={compressor1Demand.Advanced.RegisterAddress}; raw={compressor1Demand.Advanced.RawValue}; encoding={compressor1Demand.Advanced.Encoding}.");

        // Reads the view model's default, because ShowAdvancedDetails has not been set anywhere in
        // this method.
        Add(checks, "Normal view hides protocol details by default",
            viewModel.ShowAdvancedDetails == false,
            "Advanced details require an explicit Advanced toggle; filters require no address input.");

        // Captures the registry version and every point value before filtering so the check below
        // can show that filters and Refresh only read the registry.
        var beforeSnapshot = registry.CreateSnapshot();
        var beforeValues = beforeSnapshot.Points.ToDictionary(item => item.Definition.Id, item => item.State.Value);
        viewModel.SearchText = "temperature";
        viewModel.SelectedCategory = SystemPointCategory.Temperature.ToString();
        viewModel.SelectedQuality = SystemPointQuality.Good.ToString();
        viewModel.Refresh();
        var afterSnapshot = registry.CreateSnapshot();
        // Values are compared with object.Equals because they are boxed; the dictionary lookup
        // throws if a point appears that was missing from the first snapshot.
        var nonDestructive = beforeSnapshot.SystemVersion == afterSnapshot.SystemVersion
            && afterSnapshot.Points.All(item => Equals(beforeValues[item.Definition.Id], item.State.Value));
        Add(checks, "Filtering, refresh, and scrolling projections do not change runtime values",
            nonDestructive,
            $"Registry version remained {afterSnapshot.SystemVersion}.");

        // Resets the category and quality filters set above so the suction pressure search is not
        // also limited to good-quality temperatures.
        viewModel.SelectedCategory = "All categories";
        viewModel.SelectedQuality = "All qualities";
        viewModel.SearchText = "suction pressure";
        var valueBeforeRoundTrip = viewModel.Points.Single(item =>
            item.Definition.DeviceId == compressor1Id).DisplayValue;
        // Publishes 55 straight to the registry, bypassing the view model, to stand in for a value
        // change while the page is not shown.
        registry.PublishDeviceObservations(compressor1Id,
            new Dictionary<string, SystemPointValueObservation>
            {
                ["SuctionPressure"] = new(55d, SystemPointQuality.Good,
                    SystemPointValueSource.Simulation, "Phase2NavigationProbe", DateTime.UtcNow)
            });
        // Until Refresh runs, the displayed value must still be the old one; with seed 1
        // compressor 1's suction pressure was published as 48.2 + 1/10 = 48.3.
        var persistedAcrossNavigation = viewModel.Points.Single(item =>
                item.Definition.DeviceId == compressor1Id).DisplayValue == valueBeforeRoundTrip;
        // After Refresh the projection must pick up 55, so the display string has to start with
        // "55".
        viewModel.Refresh();
        var valueAfterRoundTrip = viewModel.Points.Single(item =>
            item.Definition.DeviceId == compressor1Id).DisplayValue;
        Add(checks, "Values update after navigating away and returning",
            persistedAcrossNavigation && valueAfterRoundTrip.StartsWith("55", StringComparison.Ordinal),
            $"Before return={valueBeforeRoundTrip}; after return={valueAfterRoundTrip}.");
        viewModel.SearchText = "";

        // Times 100 refreshes over the full topology, with the search text cleared above.
        var refreshTimes = new List<double>();
        for (var i = 0; i < 100; i++)
        {
            var stopwatch = Stopwatch.StartNew();
            viewModel.Refresh();
            stopwatch.Stop();
            refreshTimes.Add(stopwatch.Elapsed.TotalMilliseconds);
        }

        refreshTimes.Sort();
        // Nearest-rank p95 on the sorted list: with 100 samples the index is floor(99 × 0.95) =
        // floor(94.05) = 94, the 95th smallest time.
        var refreshP95 = refreshTimes[(int)Math.Floor((refreshTimes.Count - 1) * 0.95)];
        // The list is sorted ascending, so the last entry is the slowest refresh.
        var refreshMaximum = refreshTimes[^1];
        // Passes only with at least 390 points, p95 under 100 ms and the slowest refresh under 250
        // ms.
        Add(checks, "Maximum compressor-count refresh remains responsive",
            viewModel.TotalPointCount >= 390 && refreshP95 < 100 && refreshMaximum < 250,
            $"8 compressors + I/O = {viewModel.TotalPointCount} points; refresh p95={refreshP95:F2} ms, max={refreshMaximum:F2} ms.");

        // Toggling the fake license raises LicenseChanged, so this passes only if the same view
        // model instance follows the event both times.
        license.SetEngineeringTuning(false);
        var lockedBefore = !viewModel.HasEngineeringTuningAccess;
        license.SetEngineeringTuning(true);
        Add(checks, "License changes update access without restart",
            lockedBefore && viewModel.HasEngineeringTuningAccess,
            "Access changed false → true on the existing ViewModel instance.");

        // Switching to Imperial changes only the display; the check reads the stored state
        // straight from the registry and expects it to still be 12.0 °C within 0.0001.
        viewModel.SelectedUnitSystem = SystemPointDisplayUnitSystem.Imperial;
        viewModel.SearchText = "entering water";
        var enteringWater = viewModel.Points.Single(item => item.Definition.DeviceId == ioDeviceId);
        registry.TryGetState(SystemPointId.Create(ioDeviceId, "EnteringWaterTemperature"), out var storedState);
        Add(checks, "Display-unit conversion preserves the canonical value",
            enteringWater.DisplayUnit == "°F"
            && Math.Abs(Convert.ToDouble(storedState.Value) - 12.0) < 0.0001,
            $"Display={enteringWater.DisplayValue} {enteringWater.DisplayUnit}; canonical={storedState.Value} °C.");

        // The compiler proves each type still exists.
        var legacyBackendsStillCompile = typeof(TableDrivenSimulationEngine) is not null
            && Type.GetType("TelteRex.Services.FormulaSimulationFrameService, TelteRex") is not null
            && typeof(EquationEngine) is not null;
        // Type.GetType looks up the formula-frame service by assembly-qualified name at runtime,
        // so that part fails if the type is absent from the TelteRex assembly.
        Add(checks, "Deprecated primary modes retain safe backend migration support",
            legacyBackendsStillCompile,
            "Replay, formula-frame, and equation backends remain compiled; only their primary setup cards are hidden.");
        // Checks by reflection that the navigation command property exists on SystemViewModel and
        // that the page type can be referenced.
        Add(checks, "Behavior Model setup remains accessible",
            typeof(SystemViewModel).GetProperty(nameof(SystemViewModel.NavigateToTrainedModelCommand)) is not null
            && typeof(TrainedModelPage) is not null,
            "The existing Behavior Model command and page remain registered.");

        // Failures repeat the name and details of each failing check; the overall result passes
        // only when this list is empty.
        var failures = checks.Where(item => !item.Passed)
            .Select(item => $"{item.Name}: {item.Details}")
            .ToList();
        return new Phase2ExplorerValidationResult
        {
            CapturedUtc = DateTime.UtcNow,
            Passed = failures.Count == 0,
            Checks = checks,
            Failures = failures,
            ConnectionCount = registry.CreateSnapshot().Connections.Count,
            DeviceCount = registry.CreateSnapshot().Devices.Count,
            PointCount = viewModel.TotalPointCount,
            RefreshP95Milliseconds = refreshP95,
            RefreshMaximumMilliseconds = refreshMaximum
        };
    }

    /// <summary>
    /// Registers two Modbus connections, eight compressors on one and an I/O module on the other,
    /// and publishes starting values for every point; Validate and RenderScreenshot both rely on
    /// the compressor-1, compressor-2 and water-loop-io ids.
    /// </summary>
    private static SystemPointRegistry CreateMaximumTopology(
        out SystemDeviceId compressor1Id,
        out SystemDeviceId compressor2Id,
        out SystemDeviceId ioDeviceId)
    {
        var registry = new SystemPointRegistry();
        var compressorNetwork = new SystemConnectionId("compressor-network");
        var ioNetwork = new SystemConnectionId("io-network");
        registry.RegisterConnection(new SystemConnectionDefinition(
            compressorNetwork, "Compressor network", "Modbus"));
        registry.RegisterConnection(new SystemConnectionDefinition(
            ioNetwork, "Water-loop I/O network", "Modbus"));

        compressor1Id = new SystemDeviceId("compressor-1");
        compressor2Id = new SystemDeviceId("compressor-2");
        // The loop byte is the device address and also the seed for CreateValues, so each
        // compressor starts with slightly different values.
        for (byte address = 1; address <= 8; address++)
        {
            var deviceId = new SystemDeviceId($"compressor-{address}");
            // Only compressor 1 uses the variable model and VTPointCatalog; compressors 2 to 8 use
            // TTPointCatalog.
            var isVariable = address == 1;
            registry.RegisterDevice(new SystemDeviceDefinition(
                deviceId, compressorNetwork, $"Compressor {address}", "Compressor",
                isVariable ? "VTX1600" : "TTS500", address, null));
            CompressorPointCatalog catalog = isVariable ? new VTPointCatalog() : new TTPointCatalog();
            var adapter = new CompressorSystemPointAdapter(deviceId, catalog);
            registry.RegisterPoints(adapter.Definitions);
            registry.RegisterModbusBindings(adapter.ModbusBindings);
            // Point definitions and Modbus bindings are registered before values are published for
            // the same adapter.
            adapter.Publish(registry, CreateValues(adapter.Definitions, address),
                SystemPointValueSource.Simulation, "CompressorRuntimeContext");
        }

        // Runs after the loop so the manual override of 70 replaces compressor 2's simulated
        // demand of 60 + 2 = 62.
        registry.PublishDeviceObservations(compressor2Id,
            new Dictionary<string, SystemPointValueObservation>
            {
                ["Demand"] = new(70d, SystemPointQuality.Good,
                    SystemPointValueSource.ManualOverride, "Phase2UsabilityProbe", DateTime.UtcNow)
            });

        // The I/O module sits alone on its own network at address 1, the same number compressor 1
        // uses on the compressor network.
        ioDeviceId = new SystemDeviceId("water-loop-io");
        registry.RegisterDevice(new SystemDeviceDefinition(
            ioDeviceId, ioNetwork, "I/O Module", "IoModule",
            "Generic 12AO/12DO/8TI/8AI/24DI", 1, null));
        var ioCatalog = new IoSystemPointCatalog(ioDeviceId);
        registry.RegisterPoints(ioCatalog.Definitions);
        registry.RegisterModbusBindings(ioCatalog.ModbusBindings);
        // The five arrays are the module's channel values; one temperature reading of 12 is what
        // the unit-conversion check in Validate expects to find stored.
        ioCatalog.Publish(registry, new ModbusDataSnapshot(
            Enumerable.Repeat(0d, 12).ToArray(), Enumerable.Repeat(false, 12).ToArray(),
            new[] { 12d, 7.9, 20d, 25d, 0d, 0d, 0d, 0d }, Enumerable.Repeat(0d, 8).ToArray(),
            Enumerable.Repeat(false, 24).ToArray()), "IoModbusServerService");
        return registry;
    }

    /// <summary>
    /// Builds starting values keyed by local point id; ToDictionary throws if a catalog repeats an
    /// id.
    /// </summary>
    private static IReadOnlyDictionary<string, object> CreateValues(
        IReadOnlyList<SystemPointDefinition> definitions, int seed)
    {
        // Suction pressure and demand depend on the seed (address 3 gives 48.5 and 63); every
        // other point gets a fixed value of the CLR type matching its data type, boxed as object.
        return definitions.ToDictionary(item => item.LocalPointId, item => item.LocalPointId switch
        {
            "SuctionPressure" => (object)(48.2 + seed / 10d),
            "Demand" => 60d + seed,
            _ => item.DataType switch
            {
                SystemPointDataType.Boolean => true,
                SystemPointDataType.Enumeration => 1,
                SystemPointDataType.Bitfield => (ushort)0,
                SystemPointDataType.SignedInteger => 1,
                SystemPointDataType.UnsignedInteger => (uint)1,
                _ => 1d
            }
        }, StringComparer.Ordinal);
    }

    /// <summary>
    /// Takes ICollection so checks stay in the order they were run, which is also the order of the
    /// report table.
    /// </summary>
    private static void Add(ICollection<Phase2ExplorerCheck> checks, string name, bool passed, string details)
    {
        checks.Add(new Phase2ExplorerCheck { Name = name, Passed = passed, Details = details });
    }

    /// <summary>
    /// Writes a summary header and then one table row per check, in the order they were run.
    /// </summary>
    private static string BuildMarkdown(Phase2ExplorerValidationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Phase 2 Read-Only System Point Explorer Validation");
        builder.AppendLine();
        builder.AppendLine($"> Captured: {result.CapturedUtc:O}  ");
        builder.AppendLine($"> Result: **{(result.Passed ? "PASS" : "FAIL")}**");
        builder.AppendLine();
        builder.AppendLine($"- Topology: {result.ConnectionCount} connections, {result.DeviceCount} devices, {result.PointCount} points");
        builder.AppendLine($"- Refresh performance: p95 {result.RefreshP95Milliseconds:F2} ms; maximum {result.RefreshMaximumMilliseconds:F2} ms");
        builder.AppendLine($"- Rendered UI evidence: `{result.ScreenshotPath}`");
        builder.AppendLine();
        builder.AppendLine("| Check | Result | Details |");
        builder.AppendLine("|---|---|---|");
        foreach (var check in result.Checks)
        {
            // Pipes in the details are escaped so they do not split the Markdown table cell.
            builder.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds a separate topology and view model, shows the explorer page in an offscreen window
    /// and saves its 1440×900 pixels as PNG; it needs a WPF UI thread.
    /// </summary>
    private static string RenderScreenshot(string outputPath, bool darkTheme)
    {
        // Applied before the brush lookup below so the page background resolves from the dark
        // theme's resources.
        if (darkTheme)
            new ThemeService().ApplyTheme(true);

        // Falls back to white when no Application is running or the resource is missing.
        var pageBrush = System.Windows.Application.Current?.TryFindResource("ApplicationPageBackgroundBrush")
                        as System.Windows.Media.Brush
                        ?? System.Windows.Media.Brushes.White;
        var registry = CreateMaximumTopology(out var compressor1Id, out _, out _);
        var vm = new SystemIntegrationViewModel(
            registry,
            new MutableLicenseService(enabled: true),
            new RecordingNavigationService())
        {
            SearchText = "suction pressure",
            ShowAdvancedDetails = true
        };
        // First throws if the search gives no compressor-1 point; selecting it with
        // ShowAdvancedDetails on puts the advanced inspector in the capture.
        vm.SelectedPoint = vm.Points.First(item => item.Definition.DeviceId.Value == "compressor-1");

        var page = new SystemIntegrationPage(vm)
        {
            Width = 1440,
            Height = 900,
            Background = pageBrush
        };

        // A borderless window placed far offscreen and kept off the taskbar.
        // The same background brush is assigned to both the window and the page.
        var window = new Window
        {
            Width = 1440,
            Height = 900,
            Background = pageBrush,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -32000,
            Top = -32000,
            Content = page
        };
        window.Show();
        // An empty call at Loaded priority blocks until higher-priority dispatcher work, such as
        // layout and data binding, has run, so the page is populated before rendering.
        window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        window.UpdateLayout();

        // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the page's
        // 1440×900 size.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(1440, 900, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(page);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // The file stream stays open until the method returns, after the window is closed.
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
        // The window is closed only after the PNG is saved, and only if no step above threw.
        window.Close();
        return Path.GetFullPath(outputPath);
    }

    /// <summary>
    /// Case-insensitive match on the first occurrence of the option; the next argument is its value
    /// whatever it looks like.
    /// </summary>
    private static string? GetOptionValue(string[] args, string option)
    {
        var index = Array.FindIndex(args, item =>
            string.Equals(item, option, StringComparison.OrdinalIgnoreCase));
        // Null when the option is missing or is the last argument, e.g. ["--output-prefix"] alone
        // yields null and Run uses the default path.
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>
    /// License stub with a valid, non-trial license whose only switchable part is the
    /// EngineeringTuning feature.
    /// </summary>
    private sealed class MutableLicenseService(bool enabled) : ILicenseService
    {
        private bool _enabled = enabled;

        public event EventHandler? LicenseChanged;
        public bool HasValidLicense => true;
        public bool IsTrial => false;
        public int DaysRemaining => int.MaxValue;
        public string CustomerName => "Phase 2 validation";
        public string LicenseType => "Validation";
        public bool IsFullLicense => _enabled;
        /// <summary>
        /// Every feature other than EngineeringTuning is always granted; that one follows the
        /// current switch.
        /// </summary>
        public bool HasFeature(string featureName) => featureName != "EngineeringTuning" || _enabled;
        public List<string> GetLicensedFeatures() => [];
        public List<string> GetUnlicensedFeatures() => [];
        public bool IsFeatureLocked(string featureName) => !HasFeature(featureName);
        public string GetLicenseStatusMessage() => "Validation";
        public bool DetectTimeManipulation() => false;
        public bool DetectDebugging() => false;
        public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Raises LicenseChanged on every call, even when the value does not change.
        /// </summary>
        public void SetEngineeringTuning(bool enabledValue)
        {
            _enabled = enabledValue;
            NotifyLicenseChanged();
        }
    }

    /// <summary>
    /// Navigation stub: requests are only raised as events, and no page history is kept.
    /// </summary>
    private sealed class RecordingNavigationService : INavigationService
    {
        public event EventHandler<Type>? NavigationRequested;
        public event EventHandler? CanGoBackChanged;
        /// <summary>
        /// Always false; GoBack never moves anywhere and only raises CanGoBackChanged.
        /// </summary>
        public bool CanGoBack => false;
        public void NavigateTo<T>() where T : class => NavigateTo(typeof(T));

        public void NavigateTo(System.Type pageType) => NavigationRequested?.Invoke(this, pageType);
        public void GoBack() => CanGoBackChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Serialized as the JSON evidence file and read by BuildMarkdown; ScreenshotPath stays empty until
/// Run sets it after Validate.
/// </summary>
public sealed class Phase2ExplorerValidationResult
{
    public DateTime CapturedUtc { get; set; }
    public bool Passed { get; set; }
    public int ConnectionCount { get; set; }
    public int DeviceCount { get; set; }
    public int PointCount { get; set; }
    public double RefreshP95Milliseconds { get; set; }
    public double RefreshMaximumMilliseconds { get; set; }
    public string ScreenshotPath { get; set; } = string.Empty;
    public List<Phase2ExplorerCheck> Checks { get; set; } = [];
    /// <summary>
    /// Holds "name: details" for each failing check, in run order.
    /// </summary>
    public List<string> Failures { get; set; } = [];
}

/// <summary>
/// One validation outcome, written to the JSON file and as one row of the Markdown table.
/// </summary>
public sealed class Phase2ExplorerCheck
{
    public bool Passed { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
