/*
 * Runs an end-to-end check that a saved project package opens, renders and runs on a machine where
 * none of its original external files exist. ValidatePortableIoProject rewrites every external
 * path in a copy of the package to point into a directory that is never created, and turns off
 * channel auto-start. It then wires the real view models into the package service's restore events
 * and opens, activates, runs a Plant Test, re-saves and tries several error paths, recording each
 * outcome through Add into shared checks and failures lists. RenderPortableIoSources draws the I/O
 * page off-screen in every theme and language, checks that the source labels are visible and
 * writes one PNG per combination, using PortableIoVisualChildren to walk the visual tree. The
 * order matters: later steps depend on the state left by each earlier open, Load or activation.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;
using TelteRex.ViewModels;
namespace TelteRex.Services;

/// <summary>Validates the Phase 8 compiled-project workflow headlessly and with side-effect-free rendering.</summary>
public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    // Opens a complete package through the real application services with
    // every source-PC path made unavailable, proving the CSV training data,
    // behavior table, and every function-block label are self-contained.
    private static Phase8ValidationResult ValidatePortableIoProject(string path, string prefix, bool validateReference = false,
        bool validateReplay = false, bool validateComparison = false)
    {
        // Both lists go to Add and to every helper below, and the final Passed flag is simply
        // whether failures stayed empty, so any failed step anywhere fails the whole validation.
        List<Phase8ValidationCheck> checks = []; List<string> failures = [];
        // Despite its name this holds the file's text, which the final check compares against a
        // fresh read to prove the user's file was not written.
        string originalBytes = File.ReadAllText(path);
        var source = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(originalBytes, JsonOptions)!;
        var project = source.EquipmentEnvironment
            ?? throw new InvalidDataException("Project has no saved equipment environment.");
        // Captured before any path is rewritten so it can serve as the reference snapshot for the
        // XML round-trip checks later on.
        string embeddedIoXml = project.IoPointConfiguration.XmlContent;
        // CreateDirectory does nothing if the folder already exists, so repeated runs with the
        // same prefix reuse and overwrite one artifacts folder.
        string root = prefix + "_artifacts"; Directory.CreateDirectory(root);
        string unavailable = Path.Combine(root, "UnavailableSourcePC"); // deliberately never created
        // If this folder existed, resolving a file from it could succeed and the test would no
        // longer prove that the source paths are unavailable.
        if (Directory.Exists(unavailable)) throw new IOException("The unavailable-source fixture must not exist.");

        project.IoPointConfiguration.SourceFilePath = Path.Combine(unavailable, "PointConfig.xml");
        var simulation = project.SimulationConfiguration?.StateBasedSimulation;
        if (simulation != null)
        {
            simulation.TrainedTablesPath = Path.Combine(unavailable, "trained-tables.json");
            var csvFiles = new Dictionary<string, string>();
            // Each training path becomes training-{index}.csv, and its embedded content is
            // re-keyed from the old path to the new one. For example, with paths A and B where
            // only A has embedded content, the result is training-0.csv and training-1.csv, but
            // the dictionary holds only training-0.csv, which the count check at materialization
            // then exposes.
            simulation.TrainingCsvFiles = [.. simulation.TrainingCsvFiles.Select((source, index) =>
            {
                string target = Path.Combine(unavailable, $"training-{index}.csv");
                if (project.TrainingCsvFiles.TryGetValue(source, out var content)) csvFiles[target] = content;
                return target;
            })];
            // Replaces the whole map, so embedded CSV entries that no training path refers to are
            // dropped from the relocated copy.
            project.TrainingCsvFiles = csvFiles;
        }
        var table = project.SimulationConfiguration?.TableSimulation;
        if (table != null) table.CsvFilePath = Path.Combine(unavailable, "playback.csv");
        // With autoStart off, opening and activating must leave both Modbus servers stopped, which
        // the draft-only check relies on.
        foreach (var channel in source.Protocol.Channels) channel.TransportSettings["autoStart"] = "false";

        // The relocated copy keeps the original file name, so the provenance check can look for
        // that name in the I/O page summary.
        string sourceCopy = Path.Combine(root, Path.GetFileName(path));
        // Preserve the original user's file; validate an exact relocated copy.
        File.WriteAllText(sourceCopy, JsonSerializer.Serialize(source, JsonOptions));
        // These using declarations dispose in reverse order when the method returns, after the
        // finally block has disposed the compressor view models.
        using var environment = CreateEnvironment();
        using var compressorService = new CompressorsModbusServerService(environment.Runtime);
        using var ioService = new IoModbusServerService(environment.Runtime);
        var localization = new LocalizationService(); localization.ApplyLanguage("EN");
        EquationEngine equationEngine = new();
        var compressors = new CompressorsViewModel(equationEngine, new SimulationEngine(equationEngine), environment.Simulation,
            new TableDrivenSimulationEngine(new SystemDataLoader()), compressorService, environment.Settings,
            new ValidationLicense(), localization, environment.Foundation);
        var functions = environment.PointConfigFunctions;
        var io = new IoModuleViewModel(ioService, environment.Settings, new ValidationLicense(), localization,
            environment.Foundation, functions);
        // The same restore hooks the application installs, so opening a package replaces the view
        // models' state: the Restoring handlers run before the environment is swapped and the
        // Restored handlers receive the new equipment afterwards.
        environment.Packages.EquipmentEnvironmentRestoring += () => { compressors.PrepareForProjectEnvironmentRestore(); io.PrepareForProjectEnvironmentRestore(); };
        environment.Packages.EquipmentEnvironmentRestored += equipment => { compressors.RestoreProjectEnvironment(equipment); io.RestoreProjectEnvironment(equipment.IoInitialInputs); };
        environment.Packages.IoInitialInputsProvider = io.CaptureProjectInitialInputs;
        // A direct CLI validation services needs the same snapshot provider wired
        // in ProjectSystemDesignService startup.
        environment.Packages.RuntimeLimitsProvider = compressors.CaptureProjectRuntimeLimits;
        // The lambda captures the relocated project, so every later capture reports that
        // simulation mode even after other packages are reopened.
        environment.Packages.SimulationModeProvider = () => project.SimulationMode;

        try
        {
            // Taken before opening so the draft-only check can prove that opening left the active
            // graph signature unchanged.
            string beforeFingerprint = environment.Graph.ActiveSignature;
            var opened = environment.Packages.OpenAsCompiledDraft(sourceCopy);
            // The check also confirms that opening did not create the unavailable folder, for
            // example while materializing files.
            Add(checks, failures, "Actual relocated project opens with all external source paths unavailable",
                opened.Succeeded && !Directory.Exists(unavailable), Describe(opened));
            if (opened.Succeeded)
            {
                // Resolve labels by the existing standalone XML format, not the project's internal serialization.
                var standalone = new PointConfigFunctionService(new MemorySettingsService());
                // A second service parses the same embedded XML independently, giving a reference
                // function list to compare against what the project restore produced.
                standalone.RestoreProjectConfiguration(new ProjectPointConfiguration { XmlContent = embeddedIoXml });
                Add(checks, failures, "Every embedded function and its XML snapshot is restored unchanged",
                    functions.IsLoaded && functions.Functions.SequenceEqual(standalone.Functions)
                    && functions.CaptureProjectConfiguration().XmlContent == embeddedIoXml,
                    $"functions={functions.FunctionCount}; XML SHA256={ProjectPortableEnvironment.Digest(embeddedIoXml)}");
                // Channel lists are zero-based while function IDs start at 1, so the channel at
                // index 0 in the DI group is compared with GetFunction("DI", 1). An empty group
                // passes because All over no items is true.
                bool allLabelsDisplay = new (string Prefix, IEnumerable<string> Values)[]
                {
                    ("AO", io.AnalogOutputs.Select(c => c.Function)), ("DO", io.DigitalOutputs.Select(c => c.Function)),
                    ("TI", io.TemperatureInputs.Select(c => c.Function)), ("AI", io.AnalogInputs.Select(c => c.Function)),
                    ("DI", io.DigitalInputs.Select(c => c.Function))
                }.All(group => group.Values.Select((value, index) => value == functions.GetFunction(group.Prefix, index + 1)).All(match => match));
                Add(checks, failures, "All five I/O channel groups display the saved assignments and project provenance",
                    allLabelsDisplay && functions.SourceKind == PointConfigSourceKind.Project && functions.LoadedProjectPath == sourceCopy
                    && io.PointConfigSourceSummary.Contains(Path.GetFileName(sourceCopy)) && io.PointConfigSourceDetail.Contains("not required"),
                    io.PointConfigSourceSummary + " / " + io.PointConfigSourceDetail);
                Add(checks, failures, "Project opening remains draft-only with communications stopped",
                    beforeFingerprint == environment.Graph.ActiveSignature && !io.IsServerRunning && !compressors.IsServerRunning,
                    $"active={environment.Graph.ActiveSignature}; I/O={io.IsServerRunning}; compressors={compressors.IsServerRunning}");

                // This locally stored value would make the next startup bypass the project's embedded XML.
                Add(checks, failures, "Next startup cannot reload the project's original XML path",
                    environment.Settings.LastPointConfigFilePath == string.Empty && !new PointConfigFunctionService(environment.Settings).IsLoaded,
                    "Remembered standalone XML selection is cleared.");
                // A missing asset list means no per-compressor checks. Each table is resolved
                // against a path in the unavailable folder, so only the embedded content can
                // satisfy it, and its digest must equal the recorded SHA-256.
                foreach (var definition in project.BehaviorAssets ?? [])
                {
                    CompressorBehaviorTableResolution resolution = new CompressorBehaviorTableResolver()
                        .Resolve(definition.Identity, Path.Combine(unavailable, "trained-tables.json"), definition.SourceMode, definition.CompressorNumber);
                    Add(checks, failures, $"C{definition.CompressorNumber}: behavior table resolves from embedded content",
                        resolution.Exists && definition.TableJson != null
                        && ProjectPortableEnvironment.Digest(File.ReadAllText(resolution.TablePath)) == definition.TableSha256,
                        resolution.TablePath ?? "No resolved table");
                }
                // Reloads the stored simulation configuration and compares it with the map rebuilt
                // earlier, so every embedded CSV must have been written out as an existing file.
                var materializedTraining = environment.Simulation.LoadSimulationConfiguration(false)
                    .StateBasedSimulation?.TrainingCsvFiles ?? [];
                Add(checks, failures, "Training data materializes from the project on this installation",
                    materializedTraining.Count == project.TrainingCsvFiles.Count && materializedTraining.All(File.Exists),
                    $"restored CSV files={materializedTraining.Count}");
                // Rendering uses the actual application theme, localization, and IoPage.
                RenderPortableIoSources(io, localization, prefix, checks, failures);
                // Activation promotes the pending draft, and the Plant Test below needs that.
                var activated = environment.Packages.ActivatePending();
                Add(checks, failures, "Relocated project activates with network auto-start disabled", activated.Succeeded, Describe(activated));
                if (activated.Succeeded)
                {
                    var planService = new PlantTestPlanService(environment.Registry, functions, environment.Topology);
                    var supervisoryService = new SystemIntegrationSupervisoryService(environment.Registry,
                        environment.Runtime, environment.Graph, environment.Water, ioService, compressorService);
                    var evidenceService = new PlantTestEvidenceSnapshotService(environment.Graph, environment.Topology,
                        new PlantTestParameterCatalogService(), environment.Registry, environment.SystemSignals, environment.Runtime);
                    using var runner = new PlantTestRunnerService(environment.Runtime, environment.Registry, supervisoryService,
                        environment.Graph, planService, new PlantTestReportService(), environment.Topology, environment.SystemSignals,
                        evidenceService, ioService, compressorService, null, null, environment.Packages.WorkspacePaths);
                    // The test plan is read back from the pending package rather than from the
                    // source file, proving it travelled inside the package.
                    var plan = ProjectSystemDesignService.RestoreTest(environment.Packages.PendingPackage);
                    Add(checks, failures, "Saved Plant Test scenario is included", plan != null && plan.Phases.Count > 0,
                        $"phases={plan?.Phases.Count ?? 0}");
                    if (plan != null)
                    {
                        // Cycles are driven with synthetic timestamps derived from one start time,
                        // so the 100-second run takes only as long as the cycles themselves.
                        DateTime start = DateTime.UtcNow;
                        environment.Runtime.ExecuteCycle(start);
                        bool started = runner.Start(plan, false, out string startMessage);
                        Add(checks, failures, "Saved Plant Test passes preflight and starts", started, startMessage);
                        if (started)
                        {
                            // 1000 steps of 100 ms end at start plus 100 seconds, so
                            // ElapsedSeconds of at least 99 leaves a one-second margin.
                            for (int step = 1; step <= 1000; step++)
                                environment.Runtime.ExecuteCycle(start.AddMilliseconds(step * 100));
                            var snapshot = runner.Snapshot;
                            Add(checks, failures, "Plant Test executes 100 seconds and records evidence without failed runtime cycles",
                                environment.Runtime.GetMetrics().FailedCycles == 0 && snapshot.ElapsedSeconds >= 99
                                && snapshot.RecentSamples.Count > 0 && snapshot.State == PlantTestRunState.Running,
                                $"elapsed={snapshot.ElapsedSeconds}; samples={snapshot.RecentSamples.Count}; state={snapshot.State}; " +
                                $"failed cycles={environment.Runtime.GetMetrics().FailedCycles}; evidence={snapshot.EvidenceDirectory}");
                            // Each sub-validation gets start plus 101 seconds, one second after
                            // the last cycle, so their timestamps keep moving forward.
                            runner.Stop("Portable project smoke test completed; external PLC not connected.");
                            if (validateComparison)
                                ValidatePortableRunComparison(environment, compressors, runner, plan, root, checks, failures,
                                    start.AddSeconds(101));
                            if (validateReplay)
                                ValidatePortableReplay(environment, compressors, runner, plan, root, checks, failures,
                                    start.AddSeconds(101));
                            if (validateReference)
                                ValidatePortableReferenceTests(environment, compressors, runner, plan, root, checks, failures,
                                    start.AddSeconds(101));
                        }
                    }
                }

                // A second save/open pass must retain the coherent product as well.
                var reSaved = environment.Packages.CaptureCurrent(source.System.Name, source.System.Description, source.System.Id);
                string secondPath = Path.Combine(root, "RoundTrip.quavodor");
                var saved2 = environment.Packages.Save(secondPath, reSaved);
                // If the save fails, the save result stands in for the reopen result, so Describe
                // reports the save error.
                var reopened = saved2.Succeeded ? environment.Packages.OpenAsCompiledDraft(secondPath) : saved2;
                Add(checks, failures, "Re-saving and reopening retains the loaded XML and behavior assets",
                    saved2.Succeeded && reopened.Succeeded
                    && functions.CaptureProjectConfiguration().XmlContent == embeddedIoXml
                    && reSaved.EquipmentEnvironment?.BehaviorAssets?.Count == project.BehaviorAssets?.Count
                    && functions.LoadedProjectPath == secondPath, Describe(reopened));

                // Arbitrary source PC installations and direct C# portability
                // consumers do not supply the application's ephemeral prepared
                // project path. Portable snapshot restore must still succeed.
                var portablePackage = Clone(reSaved);
                // The clone was taken before this helper receives reSaved, so the portable variant
                // starts from the re-saved state as it was captured.
                ValidatePreparedBehaviorGuards(environment, compressors, reSaved, secondPath, root, checks, failures);

                // Blanking the original XML path leaves only the embedded XML, which must still
                // load with an empty loaded file path.
                portablePackage.EquipmentEnvironment!.IoPointConfiguration.SourceFilePath = string.Empty;
                string portablePath = Path.Combine(root, "WithoutOriginalPath.quavodor");
                var savedPortable = environment.Packages.Save(portablePath, portablePackage);
                var openedPortable = savedPortable.Succeeded ? environment.Packages.OpenAsCompiledDraft(portablePath) : savedPortable;
                Add(checks, failures, "Original XML path is optional metadata for a portable project",
                    openedPortable.Succeeded && functions.IsLoaded && functions.LoadedFilePath == string.Empty
                    && functions.Functions.SequenceEqual(standalone.Functions), Describe(openedPortable));
                string manualPath = Path.Combine(root, "ManualPointConfig.xml");
                // A minimal file with a single DI entry whose ID is 1, so it appears on the first
                // digital input.
                File.WriteAllText(manualPath, "<Root><HdConfigParam><Type>DI</Type><ID>1</ID><Function>Manual load</Function></HdConfigParam></Root>");
                // An explicit Load must switch the source kind to File and clear the project path,
                // overriding the project that was opened just before.
                functions.Load(manualPath);
                Add(checks, failures, "Explicit XML Load replaces project provenance and function labels",
                    functions.SourceKind == PointConfigSourceKind.File && functions.LoadedProjectPath == string.Empty
                    && io.DigitalInputs[0].Function == "Manual load" && io.PointConfigSourceDetail == manualPath,
                    io.PointConfigSourceSummary);
                // After an explicit Load the in-memory snapshot is the user's
                // working configuration; the XML file is merely its source.
                File.WriteAllText(manualPath, "<Root />");
                // The file on disk is now empty, so finding Manual load in the capture proves the
                // capture comes from memory and not from rereading the file.
                var manualSnapshot = functions.CaptureProjectConfiguration();
                Add(checks, failures, "Saving captures the loaded functions even if the external XML changes",
                    manualSnapshot.XmlContent.Contains("Manual load") && functions.GetFunction("DI", 1) == "Manual load",
                    "The in-memory XML snapshot remains authoritative until explicit Load.");
                // Only the embedded XML is cleared and the source path is kept, so validation has
                // to reject the package rather than fall back to a local file.
                var source85 = Clone(reSaved);
                source85.EquipmentEnvironment!.IoPointConfiguration.XmlContent = string.Empty;
                var invalid = environment.Packages.Validate(source85);
                Add(checks, failures, "A source path without embedded XML is rejected instead of using a local file",
                    !invalid.Succeeded && invalid.Diagnostics.Any(d => d.Code == "InvalidEquipmentPointConfiguration"),
                    string.Join("; ", invalid.Diagnostics.Select(d => d.Message)));
                // A failed restore must discard the partial replacement.
                bool failOnce = true;
                // This handler is added after the existing one and throws only on its first call,
                // so exactly one open fails. The open that follows is expected to leave the manual
                // file state from the explicit Load, including the remembered settings path.
                environment.Packages.EquipmentEnvironmentRestored += _ =>
                {
                    if (!failOnce) return; failOnce = false; throw new InvalidOperationException("Injected restore failure");
                };
                var failedRestore = environment.Packages.OpenAsCompiledDraft(sourceCopy);
                Add(checks, failures, "Failed environment restore rolls back functions and their file provenance",
                    !failedRestore.Succeeded && functions.SourceKind == PointConfigSourceKind.File
                    && functions.LoadedFilePath == manualPath && functions.GetFunction("DI", 1) == "Manual load"
                    && environment.Settings.LastPointConfigFilePath == manualPath, Describe(failedRestore));

                // Clear must reset the source kind and project path as well as the labels, and
                // every digital input label must become empty.
                functions.Clear();
                Add(checks, failures, "Clear removes functions and source provenance",
                    !functions.IsLoaded && functions.SourceKind == PointConfigSourceKind.None && functions.LoadedProjectPath == string.Empty
                    && io.DigitalInputs.All(c => c.Function == string.Empty), io.PointConfigSourceSummary);
            }
        }
        finally
        {
            // Runs even when a check throws, so per-compressor view models are released before the
            // using declarations dispose the services and the environment.
            foreach (var vm in compressors.Compressors) vm.Dispose();
        }

        // The user's separately selected source file is never modified.
        Add(checks, failures, "The user's source project is unchanged", File.ReadAllText(path) == originalBytes, "SHA256=" + ProjectPortableEnvironment.Digest(originalBytes));
        // The screenshot path names the EN Dark image, which is the first combination the renderer
        // writes.
        return new Phase8ValidationResult { Passed = failures.Count == 0, TimestampUtc = DateTime.UtcNow, SchemaVersion = "10.0",
            ScreenshotPath = prefix + "_IoModule_EN_Dark.png", SampleProjectPath = Path.GetFullPath(path), Checks = checks, Failures = failures };
    }

    /// <summary>
    /// Joins the message with each diagnostic as code and message, for example "Opened. A: x; B:
    /// y".
    /// </summary>
    private static string Describe(ProjectPackageOperationResult result) =>
        result.Message + " " + string.Join("; ", result.Diagnostics.Select(d => d.Code + ": " + d.Message));

    private static void RenderPortableIoSources(IoModuleViewModel io, LocalizationService localization, string prefix,
                                                List<Phase8ValidationCheck> checks, List<string> failures)
    {
        // With explicit shutdown, closing the host window does not end the WPF application, so the
        // validation can continue afterwards.
        System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        var theme = new ThemeService(); theme.ApplyTheme(true);
        var page = new Views.IoPage(io, new ValidationLicense(), new ValidationNavigation());
        // The borderless, unactivated window at -32000 lies off-screen and stays out of the
        // taskbar, yet it is still laid out at the 1100 by 850 size the checks refer to.
        var host = new System.Windows.Window { Content = page, Width = 1100, Height = 850, ShowInTaskbar = false,
            ShowActivated = false, WindowStyle = System.Windows.WindowStyle.None, Left = -32000, Top = -32000 };
        // A resource reference, unlike a fixed brush, follows each theme switch in the loop.
        host.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ApplicationPageBackgroundBrush");
        try
        {
            // Showing the window produces real layout, so ActualWidth, ActualHeight and IsVisible
            // have meaningful values for the checks and the bitmap.
            host.Show();
            // Two themes times five languages give ten checks and ten PNG files.
            foreach (bool dark in new[] { true, false })
                foreach (string language in new[] { "EN", "FR", "DE", "ES", "ZH" })
                {
                    theme.ApplyTheme(dark); localization.ApplyLanguage(language);
                    // UpdateLayout plus an empty Invoke at ApplicationIdle lets pending bindings
                    // and resource changes finish before any text or sizes are read.
                    page.UpdateLayout(); page.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    // Single throws if no TextBlock or more than one shows the text, and the
                    // exception leaves through the finally blocks instead of becoming a failed
                    // check.
                    var summary = PortableIoVisualChildren<System.Windows.Controls.TextBlock>(page).Single(t => t.Text == io.PointConfigSourceSummary);
                    var detail = PortableIoVisualChildren<System.Windows.Controls.TextBlock>(page).Single(t => t.Text == io.PointConfigSourceDetail);
                    string mode = dark ? "Dark" : "Light";
                    // The summary brush must be the same object as the theme's primary text brush,
                    // and the bottom edge of the detail text, mapped into page coordinates, must
                    // lie above the page's height, meaning it is not cut off.
                    Add(checks, failures, $"{language} {mode}: project source and portability note are visible at 1100 px width",
                        summary.IsVisible && detail.IsVisible && summary.ActualHeight > 0 && detail.ActualHeight > 0
                        && (object)summary.Foreground == System.Windows.Application.Current.FindResource("TextFillColorPrimaryBrush")
                        && detail.TranslatePoint(new System.Windows.Point(0, detail.ActualHeight), page).Y < page.ActualHeight,
                        summary.Text + " / " + detail.Text);
                    // At 96 DPI device-independent units equal pixels, so the image is as large as
                    // the window, 1100 by 850.
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)host.ActualWidth,
                        (int)host.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(host);
                    System.Windows.Media.Imaging.PngBitmapEncoder encoder = new();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    // Files are named from the prefix, language and mode, for example
                    // prefix_IoModule_FR_Light.png.
                    using var stream = File.Create($"{prefix}_IoModule_{language}_{mode}.png"); encoder.Save(stream);
                }
        }
        finally { host.Close(); localization.ApplyLanguage("EN"); }
    }

    /// <summary>
    /// A lazy, depth-first pre-order walk that yields every descendant of type T but never the
    /// parent itself. Each enumeration walks the whole tree again, and the recursion depth equals
    /// the depth of the tree.
    /// </summary>
    private static IEnumerable<T> PortableIoVisualChildren<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed) yield return typed;
            foreach (var descendant in PortableIoVisualChildren<T>(child)) yield return descendant;
        }
    }
}
