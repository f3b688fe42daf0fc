/*
 * Renders WPF pages off-screen into PNG files for a validation command. It also supplies the small
 * helpers that validation uses: JSON deep copies, cleanup of a generated project, valve-group
 * builders, check recording, argument lookup and a Markdown report. Each render method works the
 * same way. It keeps the application alive until an explicit shutdown, applies a theme, hosts the
 * page in a borderless window, lays it out at a fixed size, then encodes a 96-dpi Pbgra32 bitmap
 * of it as PNG, closes the window and returns the absolute path. RenderScreenshot builds its own
 * view models from a Phase8Environment and may also save a portable project beside the image. The
 * other render methods reuse a caller's view model or resolve the page from the service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TelteRex.Views;
using TelteRex.Views.Controls;
namespace TelteRex.Services;
public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// At most one scroll or focus step runs, because they form an else-if chain: the first true of
    /// heat exchanger, flash tank, refrigerant level, pressure ratio relief, cooling tower,
    /// scroll-to-end, then explicit offset. Expanding the economizer and checking focusActionKey
    /// happen independently of that chain. Throws InvalidOperationException when the topology fails
    /// to apply or the named action is missing or clipped.
    /// </summary>
    private static string RenderScreenshot(Phase8Environment environment, string path,
        bool openPlantConfiguration = false, ProjectPlantTopologyDefinition? topology = null,
        string? logicViewId = null, bool scrollConfigurationToEnd = false,
        double? configurationOffset = null, bool expandFirstHeatExchanger = false,
        bool focusFirstCoolingTower = false, bool focusFirstFlashTankLiquidLines = false,
        bool focusFirstCircuitRefrigerantLevel = false,
        bool focusFirstPressureRatioRelief = false, bool darkTheme = true,
        bool focusFirstHeatExchanger = false,
        int width = 1600, int height = 980,
        string? focusActionKey = null)
    {
        // Under WPF's default OnLastWindowClose mode, closing the only hidden window at the end
        // would shut the application down and block any later render.
        if (System.Windows.Application.Current is not null)
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        var theme = new ThemeService();
        theme.ApplyTheme(darkTheme);
        EnsureEnglishResources();
        var graph = environment.Graph;
        PlantIntegrationTopologyService topologyService;
        // Without a topology, the service is built from the environment settings. With one, a
        // fresh service applies it, and any failure aborts with diagnostics joined as "Code:
        // Message; Code: Message".
        if (topology is null)
            topologyService = new PlantIntegrationTopologyService(environment.Settings);
        else
        {
            topologyService = new PlantIntegrationTopologyService();
            var applied = topologyService.Apply(topology);
            if (!applied.Succeeded)
                throw new InvalidOperationException(string.Join("; ",
                    applied.Diagnostics.Select(item => item.Code + ": " + item.Message)));
        }
        // Packages are only passed when no explicit topology is given. The same null check later
        // decides whether a portable project is saved.
        var totalModifications = topology is null ? environment.Packages : null;
        var design = new VisualIntegrationDesignerViewModel(
            graph,
            environment.Library,
            totalModifications,
            topologyService,
            new PlantIntegrationGraphComposer(),
            environment.Registry)
        {
            PortableProjectName = environment.Packages.PendingPackage?.System.Name ?? "Mixed Model Chiller Plant",
            PortableProjectDescription = environment.Packages.PendingPackage?.System.Description
                ?? "VTX1600 + TTS500 + water-loop I/O"
        };

        if (!string.IsNullOrWhiteSpace(logicViewId))
        {
            // Searches the flattened logic tree by exact ordinal id. When nothing matches,
            // FirstOrDefault yields null and that null is what gets selected.
            var logicView = design.LogicViewRoots
                .SelectMany(FlattenPlantLogicItems)
                .FirstOrDefault(item => string.Equals(item.Id, logicViewId, StringComparison.Ordinal));
            design.SelectLogicView(logicView);
        }
        if (openPlantConfiguration)
            design.OpenPlantConfiguration();

        if (totalModifications is not null)
        {
            // The project is written into the screenshot's folder. Any earlier file and its backup
            // are removed first, so the save starts with neither present.
            var generatedPath = Path.Combine(Path.GetDirectoryName(path)!,
                "Phase8RenderedProject.quavodor");
            DeleteGeneratedProject(generatedPath);
            design.SavePortableProjectToPath(generatedPath);
        }
        var viewModel = new SystemIntegrationViewModel(
            environment.Registry,
            new ValidationLicense(),
            new ValidationNavigation(),
            environment.Water,
            design)
        { WorkspaceIndex = 2 };
        var page = new SystemIntegrationPage(viewModel)
        {
            Width = width,
            Height = height
        };
        // Placing the window at -32000 with no activation or taskbar entry keeps it out of sight.
        // Showing it still gives the page a live visual tree, so templates and resources apply
        // before the explicit layout pass.
        var window = new System.Windows.Window
        {
            Content = page,
            Width = width,
            Height = height,
            WindowStyle = System.Windows.WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -32000,
            Top = -32000
        };
        window.Show();
        // Measuring and arranging at the exact bitmap size makes the rendered layout match the
        // image dimensions.
        page.Measure(new System.Windows.Size(width, height));
        page.Arrange(new System.Windows.Rect(0, 0, width, height));
        page.UpdateLayout();
        if (openPlantConfiguration)
        {
            // ToArray finishes the tree walk before any expander opens and adds new content to the
            // tree.
            foreach (var expander in FindDescendants<System.Windows.Controls.Expander>(page)
                .Where(item => item.Name.EndsWith("Section", StringComparison.Ordinal)).ToArray())
                expander.IsExpanded = true;
            page.UpdateLayout();
        }
        // With no injection view model, the panel's Grid parent is collapsed so the empty area
        // takes no space. Panels whose parent is not a Grid stay as they are.
        if (viewModel.Injection is null)
            foreach (var panel in FindDescendants<AlarmFaultInjectionPanel>(page))
            {
                if (System.Windows.Media.VisualTreeHelper.GetParent(panel) is System.Windows.Controls.Grid parent)
                    parent.Visibility = System.Windows.Visibility.Collapsed;
            }
        if (expandFirstHeatExchanger)
        {
            // Matches an expander whose item is a heat-exchanger economizer and whose content is
            // bound to a heat-exchanger item. If none exists, nothing is expanded.
            var economizer = FindDescendants<System.Windows.Controls.Expander>(page)
                .FirstOrDefault(item => item.DataContext
                    is PlantCompressorConfigurationItem { IsHeatExchangerEconomizer: true } &&
                    item.Content is System.Windows.FrameworkElement
                    { DataContext: PlantCompressorHeatExchangerConfigurationItem });
            if (economizer is not null)
            {
                economizer.IsExpanded = true;
                page.UpdateLayout();
            }
        }
        if (focusFirstHeatExchanger)
        {
            FindDescendants<System.Windows.Controls.Expander>(page)
                .FirstOrDefault(item => item.DataContext
                    is PlantCompressorConfigurationItem { IsHeatExchangerEconomizer: true } &&
                    item.Content is System.Windows.FrameworkElement
                    { DataContext: PlantCompressorHeatExchangerConfigurationItem })
                ?.BringIntoView();
            page.UpdateLayout();
        }
        else if (focusFirstFlashTankLiquidLines)
        {
            FindDescendants<System.Windows.FrameworkElement>(page)
                .FirstOrDefault(item => item.DataContext is PlantEconomizerConfigurationItem
                { IsFlashTank: true })
                ?.BringIntoView();
            page.UpdateLayout();
        }
        else if (focusFirstCircuitRefrigerantLevel)
        {
            FindDescendants<System.Windows.FrameworkElement>(page)
                .FirstOrDefault(item => item.DataContext is PlantCondenserLevelConfigurationItem)
                ?.BringIntoView();
            page.UpdateLayout();
        }
        else if (focusFirstPressureRatioRelief)
        {
            FindDescendants<System.Windows.FrameworkElement>(page)
                .FirstOrDefault(item => item.DataContext is PlantPressureRatioReliefConfigurationItem)
                ?.BringIntoView();
            page.UpdateLayout();
        }
        else if (focusFirstCoolingTower)
        {
            FindDescendants<System.Windows.FrameworkElement>(page)
                .FirstOrDefault(item => item.DataContext is PlantCoolingTowerConfigurationItem)
                ?.BringIntoView();
            page.UpdateLayout();
        }
        else if (scrollConfigurationToEnd)
        {
            page.ScrollPlantConfigurationToEnd();
            page.UpdateLayout();
        }
        else if (configurationOffset is not null)
        {
            page.ScrollPlantConfigurationToVerticalOffset(configurationOffset.Value);
            page.UpdateLayout();
        }
        if (focusActionKey is not null)
        {
            // Finds a visible button whose content equals the resource stored under
            // focusActionKey. FindResource itself throws when the key is unknown.
            var action = FindDescendants<System.Windows.Controls.Button>(page)
                .FirstOrDefault(button => button.IsVisible &&
                    Equals(button.Content, System.Windows.Application.Current.FindResource(focusActionKey)))
                ?? throw new InvalidOperationException("Missing visible section action: " + focusActionKey);
            action.BringIntoView();
            page.UpdateLayout();
            // BringIntoView can leave scroll viewers shifted sideways. Resetting every horizontal
            // offset to zero makes the bounds check measure the normal left-aligned layout.
            foreach (var scrollViewer in FindDescendants<System.Windows.Controls.ScrollViewer>(page))
                scrollViewer.ScrollToHorizontalOffset(0);
            page.UpdateLayout();
            var bounds = action.TransformToAncestor(page).TransformBounds(
                new System.Windows.Rect(0, 0, action.ActualWidth, action.ActualHeight));
            // Bounds are in page coordinates. For example, at 1600x980 a button spanning 1520 to
            // 1612 horizontally fails, because its Right of 1612 exceeds 1600.
            if (bounds.Left < 0 || bounds.Right > width || bounds.Top < 0 || bounds.Bottom > height)
                throw new InvalidOperationException(
                    $"Section action {focusActionKey} is clipped at {width}x{height}: {bounds}");
        }
        // At 96 dpi one device-independent unit is one pixel, so a 1600x980 page fills a 1600x980
        // image exactly.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(page);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create overwrites any existing file at the path.
        using (var stream = System.IO.File.Create(path))
            encoder.Save(stream);
        window.Close();
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// Sets WorkspaceIndex on the caller's view model, and the change remains after the method
    /// returns. The window is shown off-screen in the same way as in RenderScreenshot.
    /// </summary>
    private static string RenderConfigurationWorkspaceScreenshot(
        SystemIntegrationViewModel viewModel,
        string path,
        int workspaceIndex,
        bool useDarkTheme = true,
        int width = 1600,
        int height = 980)
    {
        if (System.Windows.Application.Current is not null)
            System.Windows.Application.Current.ShutdownMode =
                System.Windows.ShutdownMode.OnExplicitShutdown;
        new ThemeService().ApplyTheme(useDarkTheme);
        EnsureEnglishResources();
        // Page and window get an explicit background, falling back to black. Otherwise unpainted
        // areas would stay transparent in the Pbgra32 bitmap.
        System.Windows.Media.Brush pageBackground = System.Windows.Application.Current
            ?.TryFindResource("ApplicationPageBackgroundBrush") as System.Windows.Media.Brush
            ?? System.Windows.Media.Brushes.Black;
        viewModel.WorkspaceIndex = workspaceIndex;
        var page = new SystemIntegrationPage(viewModel)
        {
            Width = width,
            Height = height,
            Background = pageBackground
        };
        var window = new System.Windows.Window
        {
            Content = page,
            Width = width,
            Height = height,
            Background = pageBackground,
            WindowStyle = System.Windows.WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -32000,
            Top = -32000
        };
        window.Show();
        // Invoking an empty action at Loaded priority returns only after queued work at higher
        // priority, such as layout and Loaded handling, has run.
        window.Dispatcher.Invoke(
            () => { },
            System.Windows.Threading.DispatcherPriority.Loaded);
        page.Measure(new System.Windows.Size(width, height));
        page.Arrange(new System.Windows.Rect(0, 0, width, height));
        page.UpdateLayout();
        // Workspace 8 is the Design workspace, going by the messages below. Its action pin is
        // opened so the Continue button becomes visible before it is checked.
        if (workspaceIndex == 8)
        {
            var pin = page.FindName("ConfiguratorActionsPin")
                as System.Windows.Controls.Primitives.ToggleButton
                ?? throw new InvalidOperationException(
                    "The Design workspace has no action disclosure.");
            pin.IsChecked = true;
            page.UpdateLayout();
            // The button is identified by its bound command, not by its text, so the check does
            // not depend on the language.
            var continueButton = Buttons(page)
                .FirstOrDefault(button => button.Command == viewModel.ContinueDesignCommand)
                ?? throw new InvalidOperationException(
                    "The Design workspace has no visible Continue action.");
            var location = continueButton.TranslatePoint(new System.Windows.Point(0, 0), page);
            // A one-pixel tolerance applies on the right and bottom edges. At width 1600, a button
            // at X 1500 that is 101 wide ends at 1601 and passes, while 102 wide fails.
            if (location.X < 0 || location.Y < 0 ||
                location.X + continueButton.ActualWidth > width + 1 ||
                location.Y + continueButton.ActualHeight > height + 1)
                throw new InvalidOperationException(
                    "The Design Continue action is outside the viewport.");
        }
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(page);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path))
            encoder.Save(stream);
        window.Close();
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// Uses a single known key as a probe. If there is no Application or the key is absent, English
    /// is applied; otherwise the loaded language is left alone.
    /// </summary>
    private static void EnsureEnglishResources()
    {
        // Never replace the global language resources once they are present.
        if (System.Windows.Application.Current?.TryFindResource("Integration_OpenProject") is null)
            new LocalizationService().ApplyLanguage("EN");
    }

    /// <summary>
    /// Resolves the theme service, quality service and monitor page from the container and renders
    /// at a fixed 1600x980. The page's DataContext must be a SystemMonitorViewModel, or the cast
    /// throws.
    /// </summary>
    private static string RenderControlQualityMonitor(IServiceProvider services, string path)
    {
        if (System.Windows.Application.Current is not null)
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        services.GetRequiredService<IThemeService>().ApplyTheme(isDarkMode: true);
        var quality = services.GetRequiredService<PlantControlQualityMonitorService>();
        // Resetting to recommended settings makes the screenshot show defaults rather than
        // whatever state the service already held.
        quality.ResetToRecommended();
        var page = services.GetRequiredService<SystemMonitorPage>();
        ((SystemMonitorViewModel)page.DataContext).IsPlantMonitorExpanded = true;
        page.Width = 1600;
        page.Height = 980;
        // This window sets no off-screen position or ShowActivated, so it opens with WPF's default
        // placement and activation.
        var window = new System.Windows.Window
        {
            Content = page,
            Width = 1600,
            Height = 980,
            WindowStyle = System.Windows.WindowStyle.None,
            ShowInTaskbar = false
        };
        window.Show();
        page.Measure(new System.Windows.Size(1600, 980));
        page.Arrange(new System.Windows.Rect(0, 0, 1600, 980));
        page.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            1600,
            980,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(page);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path))
            encoder.Save(stream);
        window.Close();
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// Deep copy by JSON round trip with the shared JsonOptions, so only members the serializer
    /// handles survive. A null input serializes to "null" and comes back null despite the
    /// suppression operator.
    /// </summary>
    private static T Clone<T>(T value)
    {
        var json = JsonSerializer.Serialize(value, JsonOptions);
        return JsonSerializer.Deserialize<T>(json, JsonOptions)!;
    }
    private static VisualIntegrationGraphDocument Clone(VisualIntegrationGraphDocument value) =>
        Clone<VisualIntegrationGraphDocument>(value);
    /// <summary>
    /// Missing files are skipped. The backup location comes from the package service's BackupPath
    /// for the same path.
    /// </summary>
    private static void DeleteGeneratedProject(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
        var backup = SystemIntegrationProjectPackageService.BackupPath(path);
        if (File.Exists(backup))
            File.Delete(backup);
    }
    /// <summary>
    /// Every valve becomes an enabled EXV with capacity weight 1, a 5-second response and a 100%
    /// maximum position. PointConfigFunction takes the first ordinal, case-sensitive match: id with
    /// "direct-liquid", then id with "interstage", then a display name with "to Evaporator", else
    /// "EXV VTT 1A". For example, id "c1-interstage" named "Valve to Evaporator" gets "Interstage
    /// Injection Valve", because ids are checked first.
    /// </summary>
    private static ProjectValveActuatorGroupDefinition ValveGroup(string id, string displayName,
        params (string Id, string DisplayName, string Point)[] valves) => new()
    {
        Id = id,
        DisplayName = displayName,
        Valves = valves.Select(valve => new ProjectPhysicalExvDefinition
        {
            Id = valve.Id,
            DisplayName = valve.DisplayName,
            Enabled = true,
            CommandPointId = valve.Point,
            CapacityWeight = 1,
            ResponseSeconds = 5,
            MaximumPositionPercent = 100,
            PointConfigFunction = valve.Id.Contains("direct-liquid", StringComparison.Ordinal)
                ? "EXV TT 1"
                : valve.Id.Contains("interstage", StringComparison.Ordinal)
                    ? "Interstage Injection Valve"
                    : valve.DisplayName.Contains("to Evaporator", StringComparison.Ordinal)
                        ? "EXV VTT FTE 1A"
                        : "EXV VTT 1A"
        }).ToList()
    };
    /// <summary>
    /// Every check is recorded, but only failed ones add their name to failures. Repeating a
    /// failing name adds it again.
    /// </summary>
    private static void Add(ICollection<Phase8ValidationCheck> checks, ICollection<string> failures,
        string name, bool passed, string evidence)
    {
        checks.Add(new Phase8ValidationCheck(name, passed, evidence));
        if (!passed)
            failures.Add(name);
    }
    /// <summary>
    /// Takes the first exact, case-sensitive occurrence and returns the next argument. For example,
    /// with ["--out", "x.json"], "--out" gives "x.json", while ["--out"] alone gives null because
    /// no value follows. The next argument is returned even if it is another option.
    /// </summary>
    private static string? GetOptionValue(string[] args, string option)
    {
        var index = Array.IndexOf(args, option);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
    /// <summary>
    /// Pipes in check names and evidence are escaped as \| so they don't split table cells. The
    /// Failures section is written only when at least one check failed.
    /// </summary>
    private static string Markdown(Phase8ValidationResult result)
    {
        var text = new StringBuilder();
        text.AppendLine("# System Integration Phase 8 Project Package Validation");
        text.AppendLine();
        text.AppendLine($"- Result: **{(result.Passed ? "PASS" : "FAIL")}**");
        text.AppendLine($"- Schema: `{result.SchemaVersion}`");
        text.AppendLine($"- Sample project: `{result.SampleProjectPath}`");
        text.AppendLine($"- Dark-theme screenshot: `{result.ScreenshotPath}`");
        text.AppendLine($"- Plant-configuration screenshot: `{result.ConfigurationScreenshotPath}`");
        text.AppendLine($"- Control Quality screenshot: `{result.ControlQualityScreenshotPath}`");
        text.AppendLine($"- Protocol-configuration screenshot: `{result.ProtocolConfigurationScreenshotPath}`");
        text.AppendLine($"- Equipment-binding screenshot: `{result.EquipmentBindingScreenshotPath}`");
        text.AppendLine();
        text.AppendLine("| Check | Result | Evidence |");
        text.AppendLine("|---|---|---|");
        foreach (var item in result.Checks)
            text.AppendLine($"| {item.Name.Replace("|", "\\|")} | {(item.Passed ? "PASS" : "FAIL")} | {item.Evidence.Replace("|", "\\|")} |");
        if (result.Failures.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("## Failures");
            foreach (var failure in result.Failures)
                text.AppendLine($"- {failure}");
        }
        return text.ToString();
    }
}
