using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;

namespace TelteRex.Services;

/// <summary>
/// Headless-but-real validation of the project-local Test Plans and Evidence workspace.
/// </summary>
public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    /// <summary>
    /// Renders one workspace screenshot to the PNG file at path and returns that file's absolute
    /// path. Substrings of path pick the fixture: "design_sizing" swaps in an air-cooled sizing
    /// topology and renders the system design editor, and "_building_" loads a campus flow fixture
    /// and scrolls to the building environment section. Width and height drive both layout and a 96
    /// DPI bitmap, so one device-independent unit maps to one pixel.
    /// </summary>
    private string RenderWorkspace(string path, int selectedStageIndex, string languageCode = "EN", SystemPointDisplayUnitSystem unitSystem = SystemPointDisplayUnitSystem.Engineering, bool dark = true, int width = 1500, int height = 940)
    {
        if (Application.Current is not null)
        {
            // With explicit shutdown, closing the hidden host window at the end does not end the
            // application.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }
        new ThemeService().ApplyTheme(dark);
        _localization.ApplyLanguage(languageCode);
        var renderTopology = _topology;
        // The sizing fixture has two circuits, four compressors and four fan banks. The `n <= 2 ?
        // 1 : 2` split puts units 1–2 on circuit 1 and units 3–4 on circuit 2. The edited topology
        // is applied to a separate service, and later calculations for this render read from that
        // service.
        if (path.Contains("design_sizing", StringComparison.Ordinal))
        {
            var sizingTopology = _topology.Current;
            sizingTopology.CondenserType = PlantCondenserType.AirCooled;
            sizingTopology.CircuitCount = 2;
            sizingTopology.WaterSystems.RemoveAll(w => w.Id == "Condenser");
            sizingTopology.CoolingTowers.Clear();
            sizingTopology.Circuits = Enumerable.Range(1, 2).Select(n => new ProjectRefrigerantCircuitDefinition { Number = n }).ToList();
            sizingTopology.Compressors = Enumerable.Range(1, 4).Select(n => new ProjectPlantCompressorDefinition { Number = n, StableDeviceId = $"compressor-{n}", CircuitNumber = n <= 2 ? 1 : 2, Model = "TTS300", Refrigerant = "R134a" }).ToList();
            sizingTopology.FanBanks = Enumerable.Range(1, 4).Select(n => new ProjectFanBankDefinition { Number = n, CircuitNumber = n <= 2 ? 1 : 2 }).ToList();
            renderTopology = new PlantIntegrationTopologyService();
            // A fixture that the topology service rejects aborts the render instead of producing a
            // misleading image.
            if (!renderTopology.Apply(sizingTopology).Succeeded)
            {
                throw new InvalidOperationException("Invalid sizing render fixture.");
            }
            renderTopology.MarkCurrentActive();
        }
        var viewModel = new PlantTestWorkspaceViewModel(_plans, _runner, new ValidationLicense(["SystemIntegration", "EngineeringTuning", "ReportExport"]), _localization, renderTopology, null);
        viewModel.SelectedUnitSystem = unitSystem;
        if (_runner.HasActivatedSystem)
        {
            // Full-load capacity is flow × heat capacity × temperature drop. For example, 10 ×
            // 4.186 × (12 − 7) = 209.3. The plan is then validated with that capacity.
            viewModel.FullLoadCapacityKw = viewModel.EvaporatorFlowKgPerSecond * viewModel.HeatCapacity * (viewModel.EvaporatorEnteringCelsius - viewModel.EvaporatorLeavingCelsius);
            viewModel.ValidatePlanCommand.Execute(null);
        }
        viewModel.SelectedStageIndex = selectedStageIndex;
        // Building renders capture the campus fixture into a fresh project package and load it.
        // Flows are then estimated so the building environment section shows computed values.
        if (path.Contains("_building_", StringComparison.Ordinal))
        {
            var flowFixture = CreateCampusFlowFixture();
            var flowProject = new SystemIntegrationProjectPackage { SystemDesign = new ProjectSystemDesign() };
            ProjectSystemDesignService.CaptureTest(flowProject, flowFixture, true);
            viewModel.LoadProjectPlan(flowProject, string.Empty, true);
            viewModel.EstimateBuildingFlowsCommand.Execute(null);
        }
        if (path.Contains("design_sizing", StringComparison.Ordinal))
        {
            // The design-sizing render uses fixed inputs. The calculation delegate is bound to
            // renderTopology, so the command sizes against the air-cooled fixture rather than the
            // shared topology.
            viewModel.FullLoadCapacityKw = 1406.74113682668;
            viewModel.EvaporatorEnteringCelsius = 31.11111111111111;
            viewModel.EvaporatorLeavingCelsius = 23.333333333333332;
            viewModel.HeatCapacity = 4.186;
            viewModel.DesignSizing = new PlantTestDesignSizing { TotalElectricalPowerKw = 450, FanPowerKw = 60, EvaporatorFlowUsGpm = 689, CalibrateCoolingCapacity = true };
            viewModel.CondenserType = PlantTestCondenserType.AirCooled;
            viewModel.DesignCalculationRequested = (plan, _) => PlantTestDesignCalculator.Calculate(plan, renderTopology.Current).Summary;
            viewModel.CalculateDesignCommand.Execute(null);
        }
        // This is typed as FrameworkElement so the design-sizing branch can replace it with the
        // editor control.
        FrameworkElement workspace = new PlantTestWorkspace { DataContext = viewModel, Width = width, Height = height };
        if (path.Contains("design_sizing", StringComparison.Ordinal))
        {
            var editor = new SystemDesignEditorViewModel();
            // The editor is seeded from the workspace's captured plan, calculated once and
            // accepted, so it opens with results already in place.
            var design = ProjectSystemDesignService.FromPlan(viewModel.CaptureProjectPlan());
            editor.Load(design, renderTopology.Current, unitSystem);
            var plan = editor.ToCalculationPlan();
            var result = PlantTestDesignCalculator.Calculate(plan, renderTopology.Current);
            editor.AcceptCalculation(plan, result.Topology, result.Summary);
            workspace = new SystemDesignEditor { DataContext = editor, Width = width, Height = height };
        }
        // The theme brush is set on both the control and the window so uncovered areas render
        // themed rather than transparent in the Pbgra32 capture. Black is the fallback when the
        // resource is missing.
        var theme = Application.Current?.TryFindResource("ApplicationPageBackgroundBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
        if (workspace is Control workspaceControl) workspaceControl.Background = theme;
        // The window is placed far off-screen, hidden from the taskbar and not activated. It still
        // gets real template application and layout without appearing to the user.
        var host = new Window
        {
            Content = workspace,
            Width = width,
            Height = height,
            Background = theme,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -32000,
            Top = -32000,
        };
        host.Show();
        // Layout is forced at the exact capture size. The empty Invoke at ApplicationIdle returns
        // only after higher-priority queued work, such as bindings and loaded handlers, has run.
        workspace.Measure(new Size(width, height));
        workspace.Arrange(new Rect(0, 0, width, height));
        workspace.UpdateLayout();
        host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        if (path.Contains("_building_", StringComparison.Ordinal) &&
            workspace is PlantTestWorkspace renderedWorkspace)
        {
            var expander = (FrameworkElement)renderedWorkspace.FindName("BuildingEnvironmentExpander");
            var scrollViewer = (ScrollViewer)renderedWorkspace.FindName("PlanScrollViewer");
            // Adding the expander's offset inside the viewer to the current offset, minus 80,
            // leaves the expander 80 units below the viewport top. For example, offset 100 with
            // the expander at 600 gives 620.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + expander.TransformToAncestor(scrollViewer).Transform(new Point(0, 0)).Y - 80);
            host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        if (workspace is SystemDesignEditor designEditor && designEditor.DataContext is SystemDesignEditorViewModel designViewModel)
        {
            // This is a round-trip check through the real binding. Invalid text must raise the
            // error count and stay visible, and restoring the previous text must clear every
            // error.
            var capacity = (TextBox)designEditor.FindName("DesignCapacityInput");
            var previousText = capacity.Text;
            capacity.Text = "invalid-number";
            capacity.GetBindingExpression(TextBox.TextProperty)!.UpdateSource();
            designViewModel.OtherPower = designViewModel.OtherPower;
            if (designViewModel.InputErrorCount == 0 || capacity.Text != "invalid-number") throw new InvalidOperationException("Invalid WPF design input was silently replaced with its old value.");
            capacity.Text = previousText;
            capacity.GetBindingExpression(TextBox.TextProperty)!.UpdateSource();
            if (designViewModel.InputErrorCount != 0) throw new InvalidOperationException("Corrected WPF design input did not clear its validation error.");
            // The restored input is recalculated and accepted so the captured editor shows a valid
            // result, not the transient error state.
            var capacityPlan = designViewModel.ToCalculationPlan();
            var accepted = PlantTestDesignCalculator.Calculate(capacityPlan, renderTopology.Current);
            designViewModel.AcceptCalculation(capacityPlan, accepted.Topology, accepted.Summary);
            host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        Thread.Sleep(150);
        host.Dispatcher.Invoke(workspace.UpdateLayout, System.Windows.Threading.DispatcherPriority.Render);
        // RenderTargetBitmap draws the element's visual tree directly, so the capture does not
        // depend on the window being visible on screen.
        var target = new RenderTargetBitmap(width, height, 96d, 96d, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(workspace);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        // File.Create overwrites any existing file. The stream is closed before the window is.
        using (var stream = System.IO.File.Create(path))
        {
            encoder.Save(stream);
        }
        host.Close();
        // A relative path is resolved against the current directory.
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// This deep-copies through a JSON round trip, so only members that JsonOptions serializes
    /// survive the copy.
    /// </summary>
    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;

    private static string? GetOptionValue(string[] args, string option)
    {
        // Only the first occurrence of the option counts. For args ["-x", "4"], "-x" yields "4".
        // The result is null when the option is absent or is the last argument.
        var index = Array.IndexOf(args, option);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private static double ParseSoakHours(string? value)
    {
        // Parsing uses the invariant culture, and NumberStyles.Float does not allow thousands
        // separators, so "2,5" fails. Null or unparseable input falls back to 8. "0" clamps to
        // 0.01 and "200" clamps to 168.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var hours) ? Math.Clamp(hours, 0.01, 168) : 8;
    }

    private static string Markdown(Phase10ValidationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# System Integration Phase 10 — Test Plans and Evidence Validation\n");
        // The trailing two spaces before \n force a Markdown line break inside the blockquote. The
        // :O format writes the timestamp in round-trip form.
        builder.AppendLine($"> Captured: {result.CapturedUtc:O}  \n> Result: **{(result.Passed ? "PASS" : "FAIL")}**\n");
        builder.AppendLine("| Check | Result | Evidence |\n|---|---|---|");
        foreach (var check in result.Checks)
        {
            builder.AppendLine($"| {Escape(check.Name)} | {(check.Passed ? "PASS" : "FAIL")} | {Escape(check.Evidence)} |");
        }
        // The memory delta is converted from bytes to MiB, so 3145728 becomes 3.
        builder.AppendLine($"\n## Unattended soak\n\n- Simulated duration: {result.Soak.SimulatedHours:0.###} hours\n- Samples: {result.Soak.Samples:N0}\n- Outcome: **{result.Soak.Outcome}**\n- Wall-clock validation time: {result.Soak.ElapsedSeconds:0.###} seconds\n- Managed-memory delta: {result.Soak.MemoryDeltaBytes / 1024d / 1024d:0.###} MiB\n- Evidence directory: `{result.Soak.EvidenceDirectory}`\n- Evidence report: `{result.Soak.ReportPath}`\n");
        if (!string.IsNullOrWhiteSpace(result.WorkspaceScreenshot))
        {
            builder.AppendLine($"## Workspace render\n\n`{result.WorkspaceScreenshot}`\n");
        }
        // The failures section appears only when failures exist.
        if (result.Failures.Count > 0)
        {
            builder.AppendLine("## Failures");
            foreach (var failure in result.Failures) builder.AppendLine($"- {failure}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Escaping pipes stops cell text from splitting table columns. Turning line breaks into spaces
    /// keeps each row on one line.
    /// </summary>
    private static string Escape(string value) => value.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
}
