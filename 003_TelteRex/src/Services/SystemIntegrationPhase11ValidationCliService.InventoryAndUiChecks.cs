/*
 * Runs in-process checks of the stateful refrigerant-vessel block and the plant-test analysis
 * workspace, and prepares evidence fixtures for the wider validation run. The vessel check drives
 * ReusableBlockEvaluator and ReusableGraphExecutionEngine through fixed timestamps and compares
 * each level with a percentage derived by hand. The workspace check loads an evidence directory
 * into PlantTestAnalysisViewModel and walks the replay, study and draft commands. It then renders
 * each section to a PNG through RenderView, once in English and once in German with imperial
 * units. The remaining helpers copy evidence, rewrite one copy into a conflicting fixture with
 * refreshed manifest hashes, and build fingerprints and hashes for comparison.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;

namespace TelteRex.Services;

/// <summary>
/// Validates Phase 11 UI, study governance, stateful inventory, and compatibility behavior through the application command-line entry point.
/// </summary>
public sealed partial class SystemIntegrationPhase11ValidationCliService
{
    /// <summary>
    /// Returns one pass flag plus the measured levels, so a failing check can be diagnosed from the
    /// reported numbers.
    /// </summary>
    private static VesselInventoryValidation ValidateStatefulVesselInventory()
    {
        var library = new ReusableBlockLibrary();
        var definition = library.Get("RefrigerantVesselInventory");
        // The node reads mass flow in and out from slots 0 and 1 and writes its four outputs to
        // slots 2 to 5. With a 100 kg span, 1 kg of retained mass equals 1 percent of level, and
        // every expected value below relies on that.
        var node = new CompiledReusableNode(
            "stateful-vessel",
            "Stateful vessel",
            definition,
            new[] { new CompiledReusableInput("MassFlowIn", 0), new CompiledReusableInput("MassFlowOut", 1) },
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["LevelPercent"] = 2, ["RetainedMass"] = 3, ["NetMassFlow"] = 4, ["BoundaryResidual"] = 5 },
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["EffectiveLiquidMassSpanKg"] = 100.0,
                ["InitialLevelPercent"] = 50.0,
                ["MinimumLevelPercent"] = 10.0,
                ["MaximumLevelPercent"] = 90.0
            },
            "percent",
            "Ratio",
            ReusableBlockStatePolicy.PreserveOnReload,
            0d,
            null);

        // Each ReusableNodeState carries integration history between calls, so each scenario gets
        // its own state and its calls must run in increasing time order.
        var timestamp = DateTime.UnixEpoch;
        var firstState = new ReusableNodeState();
        // The expected 60 at ten seconds is the 50 % start plus a net 1 kg/s over 10 s, which is
        // 10 kg of the 100 kg span. The call at zero therefore only sets a baseline with no
        // elapsed time.
        _ = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), firstState, timestamp);
        var activeOutputs = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), firstState, timestamp.AddSeconds(10.0));
        // Equal flows hold the level at 60. At 30 s, a net −2 kg/s over 10 s removes 20 kg, which
        // gives the expected 40.
        var increased = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(1.0, 1.0, SystemPointQuality.Good), firstState, timestamp.AddSeconds(20.0));
        var decreased = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(0.0, 2.0, SystemPointQuality.Good), firstState, timestamp.AddSeconds(30.0));

        // Ten one-second steps at +1 kg/s must reach the same 60 as the single ten-second step, so
        // the level must not depend on step size.
        var clampedState = new ReusableNodeState();
        var beforeClamp = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), clampedState, timestamp);
        System.Collections.Generic.IReadOnlyDictionary<string, ReusableSignalValue> clamped = beforeClamp;
        for (var index = 1; index <= 10; index++)
        {
            clamped = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), clampedState, timestamp.AddSeconds(index));
        }

        // One 100 s step adds 100 kg and would reach 150 %. The expected level is the 90 %
        // maximum, and BoundaryResidual is expected to hold the 60 % that was cut off.
        var slowState = new ReusableNodeState();
        _ = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), slowState, timestamp);
        var sameInterval = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), slowState, timestamp.AddSeconds(100.0));
        // After the level reaches 60, an Invalid sample with a large inflow must leave it at 60
        // and carry Invalid quality. The following Good sample at 30 s is expected at 70, so only
        // 10 s of net flow counts across the gap, not 20.
        var qualityState = new ReusableNodeState();
        _ = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), qualityState, timestamp);
        _ = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), qualityState, timestamp.AddSeconds(10.0));
        var invalidInterval = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(100.0, 0.0, SystemPointQuality.Invalid), qualityState, timestamp.AddSeconds(20.0));
        var goodAfterGap = ReusableBlockEvaluator.EvaluateOutputs(node, InventoryInputs(2.0, 1.0, SystemPointQuality.Good), qualityState, timestamp.AddSeconds(30.0));

        // The plan feeds the node from two constants in slots 0 and 1 (2 and 1 kg/s) across six
        // slots. Engine steps therefore reproduce the evaluator scenario without external inputs.
        var plan = new CompiledReusableGraphPlan("Stateful vessel validation", 1, "stateful-vessel-validation", timestamp, 6, new CompiledReusablePointInput[0], new CompiledReusableRawInput[0], new[] { new CompiledReusableConstant("flow-in", "Flow in", 0, ReusableSignalValue.Number(2.0, "kg_s", "MassFlow", SystemPointQuality.Good)), new CompiledReusableConstant("flow-out", "Flow out", 1, ReusableSignalValue.Number(1.0, "kg_s", "MassFlow", SystemPointQuality.Good)) }, new[] { node }, new CompiledReusablePointOutput[0], new CompiledReusableSystemSignalInput[0], new CompiledReusableSystemSignalOutput[0], new[] { node.Id });
        var engine = new ReusableGraphExecutionEngine();
        engine.Activate(plan, false);
        Step(engine, timestamp);
        Step(engine, timestamp.AddSeconds(10.0));
        // The snapshot is taken at 60 % and restored into a fresh engine activated with the same
        // plan. The step at 20 s is expected to continue to 70, as if the same engine had kept
        // running.
        var snapshot = engine.CaptureState();
        var restored = new ReusableGraphExecutionEngine();
        restored.Activate(plan, false);
        restored.RestoreState(snapshot);
        Step(restored, timestamp.AddSeconds(20.0));
        var continuedLevel = restored.CaptureState()[node.Id].Value;

        var pausedEngine = new ReusableGraphExecutionEngine();
        pausedEngine.Activate(plan, false);
        Step(pausedEngine, timestamp);
        Step(pausedEngine, timestamp.AddSeconds(10.0));
        // The step taken while paused and the first step after resuming at 200 s are both expected
        // to leave the level at 60, so the gap is not integrated. Only the step at 210 s adds the
        // next 10 %.
        pausedEngine.Pause();
        Step(pausedEngine, timestamp.AddSeconds(100.0));
        pausedEngine.Resume();
        Step(pausedEngine, timestamp.AddSeconds(200.0));
        var resumedLevel = pausedEngine.CaptureState()[node.Id].Value;
        Step(pausedEngine, timestamp.AddSeconds(210.0));
        var afterContinuedExecution = pausedEngine.CaptureState()[node.Id].Value;

        // The stateless legacy block has no inputs wired. With equal flows it is expected to
        // return its 50 % nominal level.
        var legacy = library.Get("VesselLevelTarget");
        var legacyNode = new CompiledReusableNode("legacy-vessel", "Legacy vessel", legacy, Array.Empty<CompiledReusableInput>(), new Dictionary<string, int> { ["LevelTarget"] = 0 }, new Dictionary<string, double> { ["DesignMassFlowKgPerSecond"] = 8.0, ["NominalLevelPercent"] = 50.0, ["InletMassFlowGainPercent"] = 35.0, ["OutletMassFlowGainPercent"] = 35.0 }, "percent", "Ratio", ReusableBlockStatePolicy.Stateless, 0d, null);
        var legacyOutput = ReusableBlockEvaluator.Evaluate(legacyNode, InventoryInputs(2.0, 2.0, SystemPointQuality.Good), new ReusableNodeState(), timestamp).Value;

        // Declared after its uses, which C# allows for local functions. It sends every engine step
        // through ExecuteWithoutInputs.
        void Step(ReusableGraphExecutionEngine executionEngine, DateTime executionTimestamp)
        {
            ExecuteWithoutInputs(executionEngine, executionTimestamp);
        }

        // Sorting the output keys ordinally makes the comparison independent of dictionary
        // enumeration order. The check passes only when the output names are exactly these four.
        var executionOrder = sameInterval.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
        var executionOrderIsPhysical = executionOrder
            .SequenceEqual(new[] { "BoundaryResidual", "LevelPercent", "NetMassFlow", "RetainedMass" }, StringComparer.Ordinal);
        // Every numeric condition uses a 1e-6 tolerance. The trailing arguments carry the measured
        // values into the report.
        return new VesselInventoryValidation(
            Math.Abs(activeOutputs["LevelPercent"].Value - 60.0) < 0.000001 &&
            Math.Abs(increased["LevelPercent"].Value - 60.0) < 0.000001 &&
            Math.Abs(decreased["LevelPercent"].Value - 40.0) < 0.000001 &&
            Math.Abs(clamped["LevelPercent"].Value - activeOutputs["LevelPercent"].Value) < 0.000001 &&
            Math.Abs(sameInterval["LevelPercent"].Value - 90.0) < 0.000001 &&
            Math.Abs(sameInterval["BoundaryResidual"].Value - 60.0) < 0.000001 &&
            Math.Abs(invalidInterval["LevelPercent"].Value - 60.0) < 0.000001 &&
            invalidInterval["LevelPercent"].Quality == SystemPointQuality.Invalid &&
            Math.Abs(goodAfterGap["LevelPercent"].Value - 70.0) < 0.000001 &&
            Math.Abs(continuedLevel - 70.0) < 0.000001 &&
            Math.Abs(resumedLevel - 60.0) < 0.000001 &&
            Math.Abs(afterContinuedExecution - 70.0) < 0.000001 &&
            Math.Abs(legacyOutput - 50.0) < 0.000001 &&
            executionOrderIsPhysical &&
            sameInterval["RetainedMass"].UnitId == "kg" &&
            sameInterval["NetMassFlow"].UnitId == "kg_s",
            activeOutputs["LevelPercent"].Value,
            increased["LevelPercent"].Value,
            decreased["LevelPercent"].Value,
            clamped["LevelPercent"].Value,
            sameInterval["BoundaryResidual"].Value,
            invalidInterval["LevelPercent"].Value,
            continuedLevel,
            resumedLevel,
            legacyOutput,
            executionOrder);
    }

    /// <summary>
    /// Tuple elements are positional, so the values returned at the end must stay in this order.
    /// RenderView writes each PNG to the path passed with it, and the pass flags are gathered along
    /// the way.
    /// </summary>
    private (string WorkflowPath, string ModbusCorrelationPath, string CandidateAddressPath, string ProposalPreviewPath, string ResponseTrendPath, string ResponseEventPath, string ControllerPath, string ThermalPath, string VesselPath, string HistoricalPath, string LoadTimelinePath, string CandidateLightImperialPath, string CandidateLocateExpectedNodeId, string CandidateLocateRequestedNodeId, bool ProposalReadinessLockedBeforeReplay, bool ProposalReadinessEnabledAfterReplay, bool ProposalHandoffDraftRequested, bool LoadTimelineHandoffDraftRequested, bool LocalizationRendered, bool KeyboardNavigationVerified, bool ImperialLabelsRendered, bool LongTextRendered) RenderAnalysisWorkspace(string workflowPath, string modbusCorrelationPath, string candidatePath, string draftImportPath, string responsePath, string responseEventsPath, string controllerPath, string thermalPath, string vesselPath, string historyPath, string loadTimelinePath, string lightImperialPath, string evidenceDirectory)
    {
        // Opening the long-lived analysis workspace must not cause WPF to shut down the validation application.
        if (System.Windows.Application.Current is not null)
        {
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        }
        // The first pass uses theme flag true with English. The second pass later switches to
        // false, German and imperial units on the same view model.
        new ThemeService().ApplyTheme(true);
        var localization = new LocalizationService();
        localization.ApplyLanguage("EN");
        var viewModel = new PlantTestAnalysisViewModel(
            _analysis,
            _replay,
            _tuning,
            null,
            _tuningJobs,
            _trends,
            _responseEvents,
            _controllerEvidence,
            _thermalEvidence,
            _vesselTrends,
            _proposalImports,
            _loadTimelineDrafts);
        // Task.Run keeps the async continuations off the calling thread's synchronization context,
        // so blocking with GetResult does not wait on work queued to the blocked thread.
        Task.Run(() => viewModel.AddEvidenceDirectoryAsync(evidenceDirectory)).GetAwaiter().GetResult();
        // Read before replay verification, so true means tuning was still locked. The value read
        // after VerifyReplayCommand shows whether verification opened the gate.
        var tuningGateWasClosed = !viewModel.CanTuneSelected;
        Task.Run(() => viewModel.VerifyReplayCommand.ExecuteAsync(null)).GetAwaiter().GetResult();
        var replayVerifiedTuningGate = viewModel.CanTuneSelected;
        Task.Run(() => viewModel.RunValidatedStudyCommand.ExecuteAsync(null)).GetAwaiter().GetResult();
        viewModel.PreviewProposalDraftCommand.Execute(null);
        viewModel.GenerateLoadTimelineDraftCommand.Execute(null);
        // Polls every 25 ms for up to 10 s until all five visual data sets report ready. On
        // timeout, rendering proceeds with whatever has loaded.
        var visualDeadline = DateTime.UtcNow.AddSeconds(10.0);
        while ((!viewModel.HasCandidateTrend || !viewModel.HasResponseEvents || !viewModel.HasControllerEvidence || !viewModel.HasThermalEvidence || !viewModel.HasVesselTrend) && DateTime.UtcNow < visualDeadline)
        {
            Thread.Sleep(25);
        }

        viewModel.ResponseLoopVolumeCubicMeters = 20d;

        // The host is given the same 1500 × 900 size that RenderView measures, arranges and
        // captures.
        var view = new PlantTestAnalysisWorkspace { DataContext = viewModel, Width = 1500, Height = 900 };
        var host = new System.Windows.Window { Content = view, Width = 1500, Height = 900, WindowStyle = System.Windows.WindowStyle.None, ShowInTaskbar = false };
        host.Show();

        // Each Show call switches the visible section before its capture, and the capture is
        // written to the path passed with it.
        view.ShowWorkflow();
        RenderView(view, host, workflowPath);
        view.ShowModbusCorrelation();
        RenderView(view, host, modbusCorrelationPath);
        view.ShowCandidateComparison();
        RenderView(view, host, candidatePath);
        view.ShowDraftImport();
        RenderView(view, host, draftImportPath);
        view.ShowResponsePlots();
        RenderView(view, host, responsePath);
        view.ShowResponseEvents();
        RenderView(view, host, responseEventsPath);
        view.ShowControllerEvidence();
        RenderView(view, host, controllerPath);
        view.ShowThermalEvidence();
        RenderView(view, host, thermalPath);
        view.ShowVesselEvidence();
        RenderView(view, host, vesselPath);
        view.ShowStudyHistory();
        RenderView(view, host, historyPath);
        view.ShowLoadReferences();
        RenderView(view, host, loadTimelinePath);
        // If there are no parameter deltas, firstDelta is null and the expected node id becomes
        // empty.
        var firstDelta = viewModel.CandidateParameterDeltas.FirstOrDefault();
        var visibleNodeId = firstDelta?.NodeId ?? string.Empty;
        var requestedNode = string.Empty;
        // Handlers are attached before the commands run, so the raised node id and draft previews
        // land in these locals.
        viewModel.SignalLogicNodeFocusRequested += nodeId => requestedNode = nodeId;
        viewModel.LocateCandidateParameterCommand.Execute(firstDelta);
        TelteRex.Models.PlantTestTuningDraftImportPreview? proposalDraftRequest = null;
        TelteRex.Models.PlantLoadTimelineDraftPreview? loadTimelineDraftRequest = null;
        viewModel.TuningDraftOpenRequested += preview => proposalDraftRequest = preview;
        viewModel.LoadTimelineDraftOpenRequested += preview => loadTimelineDraftRequest = preview;
        viewModel.OpenProposalAsSystemDraftCommand.Execute(null);
        viewModel.OpenLoadTimelineAsPlanDraftCommand.Execute(null);
        // Closing the window does not end the application, because the shutdown mode was set to
        // explicit above.
        host.Close();

        // The resource check runs between the passes, and its result is combined with the German
        // rendered-text checks below.
        var localizationPassed = ValidateAnalysisLocalizationResources();

        new ThemeService().ApplyTheme(false);
        localization.ApplyLanguage("DE");
        viewModel.SetUnitSystem(SystemPointDisplayUnitSystem.Imperial);
        // A fresh view and window are created for the second pass. They reuse the same view model
        // and its loaded study.
        view = new PlantTestAnalysisWorkspace { DataContext = viewModel, Width = 1500, Height = 900 };
        host = new System.Windows.Window { Content = view, Width = 1500, Height = 900, WindowStyle = System.Windows.WindowStyle.None, ShowInTaskbar = false };
        host.Show();
        view.ShowCandidateComparison();
        RenderView(view, host, lightImperialPath);
        // Each candidate's RMSE display, multiplied by KwPerTon, must match its kW value within
        // 1e-9. Candidates without a kW RMSE pass, and an empty candidate list passes this part.
        var imperialSupervisoryDisplay = viewModel.AnalysisDisplayUnitName == "Imperial"
            && viewModel.CapacityDisplayUnit == "TR"
            && viewModel.TemperatureDisplayUnit == "°F"
            && viewModel.FlowDisplayUnit == "lb/s"
            && viewModel.TrendCapacityRange.Contains("TR", StringComparison.Ordinal)
            && viewModel.TuningCandidates.All(item => item.DisplayCapacityUnit == "TR"
                && (item.CalibrationRmseKw is null
                    || item.CalibrationRmseDisplay is { } display
                        && Math.Abs(display * AssemblyDesignReviewService.KwPerTon - item.CalibrationRmseKw.Value) < 1.0e-9))
            && viewModel.ProposalSummary.Contains(" TR", StringComparison.Ordinal);
        // The keyboard and long-text contract flags are read from the German, imperial view.
        var keyboardNavigationEveryView = view.HasKeyboardNavigationContract;
        localizationPassed = localizationPassed
            && view.RenderedTitle == "Nachweisanalyse und Entwurfsabstimmung"
            && view.RenderedStartJobText == "Gespeicherten Auftrag starten";
        var longTextContractPassed = view.HasLongTextLayoutContract;
        host.Close();

        return (
            Path.GetFullPath(workflowPath),
            Path.GetFullPath(modbusCorrelationPath),
            Path.GetFullPath(candidatePath),
            Path.GetFullPath(draftImportPath),
            Path.GetFullPath(responsePath),
            Path.GetFullPath(responseEventsPath),
            Path.GetFullPath(controllerPath),
            Path.GetFullPath(thermalPath),
            Path.GetFullPath(vesselPath),
            Path.GetFullPath(historyPath),
            Path.GetFullPath(loadTimelinePath),
            Path.GetFullPath(lightImperialPath),
            visibleNodeId,
            requestedNode,
            tuningGateWasClosed,
            replayVerifiedTuningGate,
            proposalDraftRequest?.Succeeded == true && proposalDraftRequest.DraftGraph is not null,
            loadTimelineDraftRequest?.Succeeded == true && loadTimelineDraftRequest.DraftPlan is not null,
            localizationPassed,
            keyboardNavigationEveryView,
            imperialSupervisoryDisplay,
            longTextContractPassed);
    }

    /// <summary>
    /// Loads each language dictionary straight from the assembly resources and stops at the first
    /// one that lacks a required key or maps it to a null or blank value. True means all five
    /// dictionaries passed.
    /// </summary>
    private static bool ValidateAnalysisLocalizationResources()
    {
        string[] requiredKeys =
        [
            "PlantTestAnalysis_Title",
            "PlantTestAnalysis_RunValidated",
            "PlantTestAnalysis_Objective",
            "PlantTestAnalysis_TabCandidates",
            "PlantTestAnalysis_TabController",
            "PlantTestAnalysis_TabLoadReferences",
            "PlantTestAnalysis_TabModbusCorrelation",
            "PlantTestAnalysis_ExportModbusReport",
            "PlantTestAnalysis_ModbusTuningGate"
        ];
        string[] languageResources =
        [
            "Strings.en.xaml",
            "Strings.fr.xaml",
            "Strings.de.xaml",
            "Strings.es.xaml",
            "Strings.zh.xaml"
        ];
        foreach (var resourceName in languageResources)
        {
            var dictionary = new System.Windows.ResourceDictionary
            {
                Source = new Uri("/TelteRex;component/Resources/" + resourceName, UriKind.Relative)
            };
            if (requiredKeys.Any(key => !dictionary.Contains(key)
                || string.IsNullOrWhiteSpace(dictionary[key]?.ToString())))
            {
                return false;
            }
        }
        return true;
    }

    private static void RenderView(System.Windows.FrameworkElement view, System.Windows.Window host, string path)
    {
        // Measure and Arrange at a fixed 1500 × 900 give a layout that does not depend on the host
        // window.
        view.Measure(new Size(1500d, 900d));
        view.Arrange(new Rect(0d, 0d, 1500d, 900d));
        view.UpdateLayout();
        // An empty Invoke at ApplicationIdle priority returns only after the dispatcher has
        // drained higher-priority work such as bindings and layout. The bitmap therefore captures
        // settled content.
        host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // At 96 DPI one device-independent unit is one pixel, so the PNG is exactly 1500 × 900.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(1500, 900, 96d, 96d, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(view);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create overwrites any earlier capture at the same path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Candidates and their parameters are sorted ordinally, and doubles use the R round-trip
    /// format. Two studies with the same numbers therefore give the same string whatever their list
    /// order.
    /// </summary>
    private static string CandidateFingerprint(PlantTestTuningStudyResult study)
    {
        return string.Join(";", study.Candidates
            .OrderBy(item => item.Name, StringComparer.Ordinal)
            .Select(item => $"{item.Name}|{item.ObjectiveScore:R}|{item.CalibrationRmseKw:R}|{item.ValidationRmseKw:R}|"
                + string.Join(",", item.ParameterValues
                    .OrderBy(value => value.ParameterId, StringComparer.Ordinal)
                    .Select(value => $"{value.ParameterId}={value.CandidateValue:R}"))));
    }

    /// <summary>
    /// Makes a deep copy by JSON round trip with the shared JsonOptions, so only members those
    /// options serialize survive.
    /// </summary>
    private static T CloneJson<T>(T value)
    {
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, unlike the lowercase form UpdateArtifactHash
    /// stores.
    /// </summary>
    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Copies only top-level files, overwriting any already present, and returns the absolute
    /// target path used for later path fields.
    /// </summary>
    private static string CopyEvidence(string sourceDirectory, string targetDirectory)
    {
        var target = Path.GetFullPath(targetDirectory);
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }
        return target;
    }

    /// <summary>
    /// Builds a conflicting fixture in which every data row's LoadKw is forced to 200 while all
    /// other columns stay as captured.
    /// </summary>
    private static string CreateConflictingValidationEvidence(string sourceDirectory, string targetDirectory)
    {
        var root = CopyEvidence(sourceDirectory, targetDirectory);
        var samplesPath = Path.Combine(root, "samples.csv");
        var lines = File.ReadAllLines(samplesPath).ToList();
        // The header must contain LoadKw. Otherwise FindIndex returns -1 and the assignment below
        // throws.
        var loadColumn = Array.FindIndex(lines[0].Split(','), value => string.Equals(value, "LoadKw", StringComparison.OrdinalIgnoreCase));
        for (var index = 1; index < lines.Count; index++)
        {
            var values = lines[index].Split(',');
            values[loadColumn] = "200";
            lines[index] = string.Join(',', values);
        }
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllLines(samplesPath, lines, new UTF8Encoding(false));

        // The first eight hex characters of a new GUID give this fixture its own run id, used in
        // both result.json and the manifest.
        var runId = "phase11-conflicting-validation-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var resultPath = Path.Combine(root, "result.json");
        var result = JsonSerializer.Deserialize<PlantTestRunResult>(File.ReadAllText(resultPath), JsonOptions)!;
        // Paths are repointed to the copy, so the result no longer refers to files in the source
        // directory.
        result.RunId = runId;
        result.EvidenceDirectory = root;
        result.SamplesPath = samplesPath;
        result.EventsPath = Path.Combine(root, "events.jsonl");
        result.KeyedSignalsPath = Path.Combine(root, "keyed-signals.jsonl");
        File.WriteAllText(resultPath, JsonSerializer.Serialize(result, JsonOptions), new UTF8Encoding(false));

        var manifestPath = Path.Combine(root, "evidence-manifest.json");
        var manifest = JsonSerializer.Deserialize<PlantTestEvidenceManifest>(File.ReadAllText(manifestPath), JsonOptions)!;
        manifest.RunId = runId;
        manifest.CompatibilityNotes.Add("Phase 11 adversarial validation fixture: scheduled capacity remains at 200 kW while the captured controller input steps higher.");
        // Hashes are refreshed after samples.csv and result.json are rewritten, because both now
        // differ from the copied manifest entries. The manifest is written last.
        UpdateArtifactHash(manifest, root, "samples.csv");
        UpdateArtifactHash(manifest, root, "result.json");
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, JsonOptions), new UTF8Encoding(false));
        return root;
    }

    /// <summary>
    /// Single throws unless exactly one artifact matches the name case-insensitively. The hash is
    /// stored as lowercase hex, together with the file's byte length.
    /// </summary>
    private static void UpdateArtifactHash(PlantTestEvidenceManifest manifest, string root, string name)
    {
        var artifact = manifest.Artifacts.Single(item => string.Equals(item.RelativePath, name, StringComparison.OrdinalIgnoreCase));
        var path = Path.Combine(root, name);
        using var stream = File.OpenRead(path);
        artifact.Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        artifact.ByteLength = new FileInfo(path).Length;
    }
}
