/*
 * Starts the WPF desktop application. The constructor registers every service, view model and page
 * in one dependency-injection container, and OnStartup then chooses between a command-line run and
 * the interactive workspace. When the license manager says the workspace needs a license, any
 * argument starting with "--" ends the process with code 3; otherwise an activation dialog must
 * produce a valid license. Command-line modes are tried in a fixed order, and the first match
 * runs, sets the exit code and shuts down. With no match, OnStartup wires the project package
 * service, test runner and view models together through provider delegates and events, applies
 * language and theme, and shows the main window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows; // Explicitly using WPF namespace
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Licensing;
using TelteRex.Services;
using TelteRex.ViewModels;
using TelteRex.Views;

namespace TelteRex;

public partial class App : Application
{
    /// <summary>
    /// Built once in the constructor and disposed in OnExit; OnStartup and OpenActivationWindow
    /// only resolve from it, so each singleton registered below is one shared instance for the
    /// whole process.
    /// </summary>
    private ServiceProvider? _serviceProvider;

    /// <summary>
    /// Created when the App type is first used and reached through static access. OnStartup reads
    /// RequiresLicenseForWorkspace and OpenActivationWindow reads HasValidLicense from this same
    /// instance, so InitializeLicenseManager has to run before either check.
    /// </summary>
    public static LicenseManager LicenseManager { get; } = new LicenseManager();

    /// <summary>
    /// The container is complete before OnStartup runs, so both the command-line modes and the UI
    /// can resolve from it.
    /// </summary>
    public App()
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
    }

    /// <summary>
    /// The container creates each singleton on its first resolve and reuses it afterwards. Pages
    /// are transient, so each resolve of a page builds a fresh one, while the main window and every
    /// view model stay shared. The order of registration does not decide construction order: a
    /// type's constructor dependencies are resolved when that type is first requested.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        // Services
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ProjectWorkspacePaths>();
        services.AddSingleton<PointConfigFunctionService>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IoModbusServerService>();
        services.AddSingleton<CompressorsModbusServerService>();
        services.AddSingleton<SimulationSettingsLoader>();
        services.AddSingleton<SystemDataLoader>();
        services.AddSingleton<EquationEngine>();
        services.AddSingleton<SimulationEngine>();
        services.AddSingleton<TableDrivenSimulationEngine>();
        services.AddSingleton<ChillerModelService>();
        services.AddSingleton<EngineeringValidationReportService>();
        services.AddSingleton<SimulationValidationCliService>();
        services.AddSingleton<ModbusSynchronizationValidationCliService>();
        services.AddSingleton<SystemIntegrationBaselineCliService>();
        services.AddSingleton<SystemPointRegistry>();
        // Registers an existing object rather than a type, so the container hands out
        // EquipmentProfileCatalog.Default itself. Unlike the instances the container constructs,
        // this one is not disposed when the provider is disposed in OnExit.
        services.AddSingleton(EquipmentProfileCatalog.Default);
        services.AddSingleton<SystemSignalRegistry>();
        services.AddSingleton<SystemIntegrationRuntimeService>();
        services.AddSingleton<EquipmentBindingCompiler>();
        services.AddSingleton<EquipmentBindingRuntimeService>();
        services.AddSingleton<ProtocolProjectionCompiler>();
        services.AddSingleton<ProtocolProjectionRuntimeService>();
        services.AddSingleton<ProtocolEndpointTransportService>();
        services.AddSingleton<SystemPointFoundationService>();
        services.AddSingleton<WaterLoopIntegrationService>();
        services.AddSingleton<VisualIntegrationGraphCompiler>();
        services.AddSingleton<ReusableBlockLibrary>();
        services.AddSingleton<ReusableFormulaCompiler>();
        services.AddSingleton<ReusableIntegrationGraphCompiler>();
        services.AddSingleton<ReusableIntegrationRuntimeService>();
        services.AddSingleton<PlantControlQualityMonitorService>();
        services.AddSingleton<PlantIntegrationTopologyService>();
        services.AddSingleton<CompressorEconomizerResponseService>();
        services.AddSingleton<AggregateCompressorCoolingService>();
        services.AddSingleton<PlantSystemSignalCatalogService>();
        services.AddSingleton<PlantIntegrationGraphComposer>();
        services.AddSingleton<PlantProgramService>();
        services.AddSingleton<RawIntegrationGraphCompiler>();
        services.AddSingleton<RawIntegrationRuntimeService>();
        services.AddSingleton<VisualIntegrationGraphService>();
        services.AddSingleton<SystemIntegrationProjectPackageService>();
        services.AddSingleton<IntegrationLogicCliService>();
        services.AddSingleton<SystemIntegrationSupervisoryService>();
        services.AddSingleton<PlantTestPlanService>();
        services.AddSingleton<PlantTestReportService>();
        services.AddSingleton<PlantTestParameterCatalogService>();
        services.AddSingleton<PlantTestEvidenceSnapshotService>();
        services.AddSingleton<PlantTestReplayService>();
        services.AddSingleton<ExternalControllerModbusLogService>();
        services.AddSingleton<ExternalControllerModbusAcceptanceReportService>();
        services.AddSingleton<PlantTestAnalysisService>();
        services.AddSingleton<PlantTestTuningStudyService>();
        services.AddSingleton<PlantTestTuningProposalImportService>();
        services.AddSingleton<PlantTestTuningTrendService>();
        services.AddSingleton<PlantTestResponseEventService>();
        services.AddSingleton<PlantTestControllerEvidenceService>();
        services.AddSingleton<PlantTestThermalEvidenceService>();
        services.AddSingleton<PlantTestVesselTrendService>();
        services.AddSingleton<PlantTestTuningWorkerCliService>();
        services.AddSingleton<PlantLoadReferenceEstimatorService>();
        services.AddSingleton<PlantLoadTimelineDraftService>();
        services.AddSingleton<PlantTestRunnerService>();
        services.AddSingleton<PlantTestCapacityControllerRegistry>();
        services.AddSingleton<PlantTestTuningJobService>();
        services.AddSingleton<SystemPointFoundationValidationCliService>();
        services.AddSingleton<SystemPointExplorerValidationCliService>();
        services.AddSingleton<SystemArchitectureValidationCliService>();
        services.AddSingleton<SystemIntegrationRuntimeValidationCliService>();
        services.AddSingleton<SystemIntegrationPhase4ValidationCliService>();
        services.AddSingleton<SystemIntegrationPhase5ValidationCliService>();
        services.AddSingleton<SystemIntegrationPhase6ValidationCliService>();
        services.AddSingleton<SystemIntegrationPhase7ValidationCliService>();
        services.AddSingleton<SystemIntegrationPhase8ValidationCliService>();
        services.AddSingleton<SystemIntegrationPhase9ValidationCliService>();
        services.AddSingleton<SystemIntegrationPhase10ValidationCliService>();
        services.AddSingleton<SystemIntegrationPhase11ValidationCliService>();
            
        // ViewModels
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<SystemContextViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<SystemViewModel>();
        services.AddSingleton<SystemIntegrationViewModel>();
        services.AddSingleton<PlantTestAnalysisViewModel>();
        services.AddSingleton<PlantTestWorkspaceViewModel>();
        // These fault-injection types sit among the view models but are registered the same way;
        // the grouping has no effect on resolution.
        services.AddSingleton<AlarmFaultInjectionDraftService>();
        services.AddSingleton<AlarmFaultInjectionActivity>();
        services.AddSingleton<AlarmFaultInjectionRuntimeService>();
        services.AddSingleton<PlantFaultInjectionCoordinator>();
        services.AddSingleton<AlarmFaultInjectionViewModel>();
        services.AddSingleton<VisualIntegrationDesignerViewModel>();
        services.AddSingleton<PersonalizationViewModel>();
        services.AddSingleton<NetworkViewModel>();
        services.AddSingleton<AppsViewModel>();
        services.AddSingleton<PrivacyViewModel>();
        services.AddSingleton<AboutApplicationViewModel>();
        services.AddSingleton<IoModuleViewModel>();
        services.AddSingleton<CompressorsViewModel>();
        services.AddSingleton<SystemMonitorViewModel>();

        // Views
        services.AddSingleton<MainWindow>();
        services.AddTransient<HomePage>();
        services.AddTransient<SystemPage>();
        services.AddTransient<SystemIntegrationPage>();
        services.AddTransient<PersonalizationPage>();
        services.AddTransient<LicensePage>();
        services.AddTransient<PrivacyPage>();
        services.AddTransient<AboutApplicationPage>();
        services.AddTransient<IoPage>();
        services.AddTransient<CompressorsPage>();
        services.AddTransient<SystemMonitorPage>();
        services.AddTransient<CsvPlaybackPage>();
        services.AddTransient<TrainedModelPage>();
        services.AddTransient<MathModelPage>();
    }

    /// <summary>
    /// The order of steps matters here. License handling comes first, argument handling second and
    /// UI wiring last, so a command-line run never builds or shows the main window; only the
    /// activation dialog can appear before it.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        PerformSecurityChecks();
        // Loads the stored license so that RequiresLicenseForWorkspace and HasValidLicense below
        // reflect it.
        InitializeLicenseManager();
        if (LicenseManager.RequiresLicenseForWorkspace)
        {
            // In a workspace that needs a license, any argument starting with "--" (for example
            // --check-portable-project) ends the process with exit code 3. This happens before any
            // command-line handler or dialog runs, so no command-line mode can be used there.
            if (e.Args.Any(arg => arg.StartsWith("--", StringComparison.Ordinal)))
            {
                Shutdown(3);
                return;
            }
            // A false result means the dialog closed without a valid license. Shutdown with no
            // argument exits with code 0, and the rest of OnStartup is skipped.
            if (!OpenActivationWindow()) { Shutdown(); return; }
        }

        // These four modes are matched by exact argument equality and call static entry points, so
        // they run without resolving anything from the container. Each returns an exit code that
        // becomes the process exit code.
        if (Array.Exists(
            e.Args,
            arg => arg == "--check-portable-project"))
        {
            int portableCheckExitCode =
                SystemIntegrationPhase8ValidationCliService.CheckPortableInstallation(e.Args);
            Environment.ExitCode = portableCheckExitCode;
            Shutdown(portableCheckExitCode);
            return;
        }
        if (Array.Exists(
            e.Args,
            arg => arg == "--compare-project-tests"))
        {
            int comparisonExitCode =
                ProjectRunComparisonReport.RunCli(e.Args);
            Environment.ExitCode = comparisonExitCode;
            Shutdown(comparisonExitCode);
            return;
        }
        if (Array.Exists(
            e.Args,
            arg => arg == "--verify-portable-reference"))
        {
            int replayExitCode =
                PortableReplayReport.RunCli(e.Args);
            Environment.ExitCode = replayExitCode;
            Shutdown(replayExitCode);
            return;
        }
        // The static lambda captures nothing; the match works exactly like the three checks above.
        if (Array.Exists(
            e.Args,
            static arg => arg == "--validate-alarm-fault-injection"))
        {
            int alarmValidationExitCode = AlarmFaultInjectionValidation.Run(e.Args);
            Environment.ExitCode = alarmValidationExitCode;
            Shutdown(alarmValidationExitCode);
            return;
        }

        // Resolved and tested on its own before the other command-line services, so a
        // tuning-worker run constructs this service without first constructing the sixteen
        // handlers below.
        var plantTestTuningWorkerCli =
            _serviceProvider!.GetRequiredService<PlantTestTuningWorkerCliService>();
        if (plantTestTuningWorkerCli.CanHandle(e.Args))
        {
            int workerExitCode = plantTestTuningWorkerCli.Run(e.Args);
            Environment.ExitCode = workerExitCode;
            Shutdown(workerExitCode);
            return;
        }

        // All sixteen handlers are resolved up front, which constructs each singleton even when
        // none of them accepts the arguments. If the UI path later resolves them again, it gets
        // the same instances.
        var validationCli = _serviceProvider
            .GetRequiredService<SimulationValidationCliService>();
        var synchronizationValidationCli = _serviceProvider
            .GetRequiredService<ModbusSynchronizationValidationCliService>();
        var integrationBaselineCli = _serviceProvider
            .GetRequiredService<SystemIntegrationBaselineCliService>();
        var pointFoundationValidationCli = _serviceProvider
            .GetRequiredService<SystemPointFoundationValidationCliService>();
        var pointExplorerValidationCli = _serviceProvider
            .GetRequiredService<SystemPointExplorerValidationCliService>();
        var architectureValidationCli = _serviceProvider
            .GetRequiredService<SystemArchitectureValidationCliService>();
        var runtimeValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationRuntimeValidationCliService>();
        var phase4ValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationPhase4ValidationCliService>();
        var phase5ValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationPhase5ValidationCliService>();
        var phase6ValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationPhase6ValidationCliService>();
        var phase7ValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationPhase7ValidationCliService>();
        var phase8ValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationPhase8ValidationCliService>();
        var phase9ValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationPhase9ValidationCliService>();
        var phase10ValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationPhase10ValidationCliService>();
        var phase11ValidationCli = _serviceProvider
            .GetRequiredService<SystemIntegrationPhase11ValidationCliService>();
        var integrationLogicCli = _serviceProvider
            .GetRequiredService<IntegrationLogicCliService>();
        // Handlers are asked in a fixed order, and the first whose CanHandle accepts e.Args runs;
        // the later ones are never asked. If two handlers would accept the same arguments,
        // reordering these blocks changes which one runs. Phases are checked from 11 down to 4,
        // and the simulation validation handler comes last.
        if (synchronizationValidationCli.CanHandle(e.Args))
        {
            int syncValidationExitCode = synchronizationValidationCli.Run(
                e.Args);
            Environment.ExitCode = syncValidationExitCode;
            Shutdown(syncValidationExitCode);
            return;
        }
        if (architectureValidationCli.CanHandle(e.Args))
        {
            int architectureExitCode = architectureValidationCli.Run(
                e.Args);
            Environment.ExitCode = architectureExitCode;
            Shutdown(architectureExitCode);
            return;
        }
        if (integrationLogicCli.CanHandle(e.Args))
        {
            int integrationLogicExitCode = integrationLogicCli.Run(
                e.Args);
            Environment.ExitCode = integrationLogicExitCode;
            Shutdown(integrationLogicExitCode);
            return;
        }
        if (phase11ValidationCli.CanHandle(e.Args))
        {
            int phase11ValidationExitCode = phase11ValidationCli.Run(
                e.Args);
            Environment.ExitCode = phase11ValidationExitCode;
            Shutdown(phase11ValidationExitCode);
            return;
        }
        if (phase10ValidationCli.CanHandle(e.Args))
        {
            int phase10ValidationExitCode = phase10ValidationCli.Run(
                e.Args);
            Environment.ExitCode = phase10ValidationExitCode;
            Shutdown(phase10ValidationExitCode);
            return;
        }
        if (phase9ValidationCli.CanHandle(e.Args))
        {
            int phase9ValidationExitCode = phase9ValidationCli.Run(
                e.Args);
            Environment.ExitCode = phase9ValidationExitCode;
            Shutdown(phase9ValidationExitCode);
            return;
        }
        if (phase8ValidationCli.CanHandle(e.Args))
        {
            int phase8ValidationExitCode = phase8ValidationCli.Run(
                e.Args);
            Environment.ExitCode = phase8ValidationExitCode;
            Shutdown(phase8ValidationExitCode);
            return;
        }
        if (phase7ValidationCli.CanHandle(e.Args))
        {
            int phase7ValidationExitCode = phase7ValidationCli.Run(
                e.Args);
            Environment.ExitCode = phase7ValidationExitCode;
            Shutdown(phase7ValidationExitCode);
            return;
        }
        if (phase6ValidationCli.CanHandle(e.Args))
        {
            int phase6ValidationExitCode = phase6ValidationCli.Run(
                e.Args);
            Environment.ExitCode = phase6ValidationExitCode;
            Shutdown(phase6ValidationExitCode);
            return;
        }
        if (phase5ValidationCli.CanHandle(e.Args))
        {
            int phase5ValidationExitCode = phase5ValidationCli.Run(
                e.Args);
            Environment.ExitCode = phase5ValidationExitCode;
            Shutdown(phase5ValidationExitCode);
            return;
        }
        if (phase4ValidationCli.CanHandle(e.Args))
        {
            int phase4ValidationExitCode = phase4ValidationCli.Run(
                e.Args);
            Environment.ExitCode = phase4ValidationExitCode;
            Shutdown(phase4ValidationExitCode);
            return;
        }
        if (runtimeValidationCli.CanHandle(e.Args))
        {
            int runtimeExitCode = runtimeValidationCli.Run(
                e.Args);
            Environment.ExitCode = runtimeExitCode;
            Shutdown(runtimeExitCode);
            return;
        }
        if (pointExplorerValidationCli.CanHandle(e.Args))
        {
            int pointExplorerExitCode = pointExplorerValidationCli.Run(
                e.Args);
            Environment.ExitCode = pointExplorerExitCode;
            Shutdown(pointExplorerExitCode);
            return;
        }
        if (pointFoundationValidationCli.CanHandle(e.Args))
        {
            int pointFoundationExitCode = pointFoundationValidationCli.Run(
                e.Args);
            Environment.ExitCode = pointFoundationExitCode;
            Shutdown(pointFoundationExitCode);
            return;
        }
        if (integrationBaselineCli.CanHandle(e.Args))
        {
            int integrationExitCode = integrationBaselineCli.Run(
                e.Args);
            Environment.ExitCode = integrationExitCode;
            Shutdown(integrationExitCode);
            return;
        }
        if (validationCli.CanHandle(e.Args))
        {
            int exitCode = validationCli.Run(e.Args);
            Environment.ExitCode = exitCode;
            Shutdown(exitCode);
            return;
        }

        // Apply theme and language before showing UI
        var themeService = _serviceProvider.GetRequiredService<IThemeService>();
        var settingsService = _serviceProvider.GetRequiredService<ISettingsService>();
        var localizationService = _serviceProvider
            .GetRequiredService<ILocalizationService>();
        localizationService.ApplyLanguage(settingsService.Language);
        // Resolving with a discard forces these singletons to be constructed now rather than on
        // their first use.
        _ = _serviceProvider.GetRequiredService<SystemMonitorViewModel>();
        _ = _serviceProvider.GetRequiredService<
            SystemPointFoundationService>();
        _ = _serviceProvider.GetRequiredService<
            PlantSystemSignalCatalogService>();
        _ = _serviceProvider.GetRequiredService<
            WaterLoopIntegrationService>();
        _ = _serviceProvider.GetRequiredService<
            VisualIntegrationGraphService>();
        var integrationPackageService = _serviceProvider
            .GetRequiredService<SystemIntegrationProjectPackageService>();
        // The delegate resolves the license service on every call, so the package service reads
        // CanAuthorPreparation at the moment it asks, not once at startup.
        integrationPackageService.CanAuthorPreparationProvider =
            () => _serviceProvider.GetRequiredService<
                ILicenseService>().CanAuthorPreparation;
        // Maps the compressor page's selected mode to the text the package service uses. For
        // example, TableDriven yields "table", and any value outside the three named cases yields
        // "off".
        integrationPackageService.SimulationModeProvider = () =>
            _serviceProvider
                .GetRequiredService<CompressorsViewModel>()
                .SelectedSimulationModeType switch
            {
                TelteRex.Models.SimulationModeType.StateBased =>
                    "state-based",
                TelteRex.Models.SimulationModeType.Formula =>
                    "formula",
                TelteRex.Models.SimulationModeType.TableDriven =>
                    "table",
                _ => "off"
            };
        // The Restoring handler lets both view models prepare, and the Restored handler passes the
        // restored environment on. Both handlers act on compressors first and then on I/O, and the
        // I/O view model receives only the IoInitialInputs part of the environment.
        integrationPackageService.EquipmentEnvironmentRestoring += () =>
        {
            _serviceProvider.GetRequiredService<CompressorsViewModel>()
                .PrepareForProjectEnvironmentRestore();
            _serviceProvider.GetRequiredService<IoModuleViewModel>()
                .PrepareForProjectEnvironmentRestore();
        };
        integrationPackageService.EquipmentEnvironmentRestored += environment =>
        {
            _serviceProvider.GetRequiredService<CompressorsViewModel>()
                .RestoreProjectEnvironment(environment);
            _serviceProvider.GetRequiredService<IoModuleViewModel>()
                .RestoreProjectEnvironment(environment.IoInitialInputs);
        };
        // The designer draft is seeded from the live system before the integration runtime is
        // started, two steps below.
        _serviceProvider.GetRequiredService<
            VisualIntegrationDesignerViewModel>()
            .InitializeDraftFromLiveSystem();
        _ = _serviceProvider.GetRequiredService<PlantTestRunnerService>();
        _ = _serviceProvider
            .GetRequiredService<PlantFaultInjectionCoordinator>();
        // Start is called only on the interactive path; every command-line mode returns earlier
        // without it.
        _serviceProvider.GetRequiredService<SystemIntegrationRuntimeService>()
            .Start();

        // Create and configure main window
        var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
        mainWindow.DataContext = _serviceProvider.GetRequiredService<MainWindowViewModel>();
        // Set explicitly rather than left to WPF's first-window rule, because an activation dialog
        // may have been the first window created in this process.
        MainWindow = mainWindow;
        var home = _serviceProvider.GetRequiredService<HomeViewModel>();
        var io = _serviceProvider.GetRequiredService<IoModuleViewModel>();
        var monitor = _serviceProvider
            .GetRequiredService<SystemMonitorViewModel>();
        monitor.BindWorkspaceUnits(_serviceProvider
            .GetRequiredService<SystemIntegrationViewModel>());
        // The hooks below are method groups and lambdas over the live view models. The package
        // service therefore captures I/O inputs, runtime limits and compressor state at the moment
        // it calls them, not at startup.
        integrationPackageService.IoInitialInputsProvider =
            io.CaptureProjectInitialInputs;
        var compressors = _serviceProvider
            .GetRequiredService<CompressorsViewModel>();
        integrationPackageService.RuntimeLimitsProvider =
            compressors.CaptureProjectRuntimeLimits;
        // Returns null when the prepared project matches the running compressors, and otherwise a
        // problem text. Counts are compared first: with 3 running and 2 prepared compressors, the
        // count message is returned without asking any compressor. With equal counts, each
        // compressor checks in order and FirstOrDefault stops at the first non-null text, so later
        // compressors are not checked.
        integrationPackageService.RuntimePreparationCheck = equipment =>
            compressors.Compressors.Count == equipment.Compressors.Count
                ? compressors.Compressors.Select(c =>
                    c.CheckReferencePreparation(equipment))
                    .FirstOrDefault(problem => problem != null)
                : "The running compressor count differs from the prepared project.";
        // Serializes one initial-state entry per compressor, in the order of the Compressors
        // collection, into a single JSON array node.
        integrationPackageService.RuntimeInitialStateProvider = () =>
            JsonSerializer.SerializeToNode(
                compressors.Compressors.Select(
                    c => c.CaptureReferenceInitialState()).ToArray());
        var plantTestRunnerService = _serviceProvider
            .GetRequiredService<PlantTestRunnerService>();
        // The runner reaches the package service only through these delegates and the
        // ReferenceTestRecorded event, so this is the one place where the two services are
        // connected.
        plantTestRunnerService.ReferencePreparationProvider =
            integrationPackageService.CaptureReferencePreparation;
        plantTestRunnerService.PreparedUsageBlockReasonProvider =
            integrationPackageService.PreparedTestRunBlockReason;
        plantTestRunnerService.ReferenceExecutionSignatureProvider =
            integrationPackageService.ReferenceExecutionSignature;
        // OfType drops every captured value that is null or not a CompressorReplaySource, so the
        // array can be shorter than the compressor list.
        plantTestRunnerService.ReferenceReplaySourcesProvider = () =>
            compressors.Compressors
                .Select(c => c.CaptureReplaySource())
                .OfType<CompressorReplaySource>()
                .ToArray();
        plantTestRunnerService.ReferenceTestRecorded +=
            integrationPackageService.RecordReferenceTest;
        // A null result means saving is allowed. With unsaved Behavior Editor changes, the text
        // comes from the Portable_UnsavedBehavior resource. TryFindResource returns null when the
        // key is missing, and the cast yields null when the value is not a string; in either case
        // the built-in English text is used.
        integrationPackageService.PreparationSaveBlockReasonProvider = () =>
            _serviceProvider.GetRequiredService<SystemViewModel>()
                .Visualizer.HasUnsavedChanges
                    ? TryFindResource("Portable_UnsavedBehavior") as string
                      ?? "Save Changes or Discard in the Behavior Editor before saving the portable project. The project file has not been changed."
                    : null;
        integrationPackageService.TrendPreferencesProvider = () =>
            new TelteRex.Models.ProjectTrendPreferences
            {
                HomeCompressors = home.CaptureProjectTrends(),
                ControlMonitor = monitor.CaptureProjectWorkspace()
            };
        // Both restore calls receive null when the opened package has no TrendPreferences, so the
        // home and monitor view models must accept null.
        integrationPackageService.ProjectDraftOpened += package =>
        {
            home.RestoreProjectTrends(
                package.TrendPreferences?.HomeCompressors);
            monitor.RestoreProjectWorkspace(
                package.TrendPreferences?.ControlMonitor);
        };

        // The theme is applied from the saved settings now that the window exists, because the
        // title bar call takes the window itself.
        themeService.ApplyTheme(settingsService.IsDarkMode);
        themeService.ApplyAccentColor(settingsService.AccentColor);
        themeService.ApplyAccentForegroundColor(settingsService.AccentForegroundColor);
        themeService.ApplyTitleBarTheme(mainWindow, settingsService.IsDarkMode);

        // Subscribe to settings changes to update theme dynamically
        settingsService.SettingsChanged += (s, args) =>
        {
            // On every settings change this handler reapplies the theme and both accent colors;
            // the title bar theme is set only once, above.
            themeService.ApplyTheme(settingsService.IsDarkMode);
            themeService.ApplyAccentColor(settingsService.AccentColor);
            themeService.ApplyAccentForegroundColor(settingsService.AccentForegroundColor);
        };

        var licenseService = _serviceProvider
            .GetRequiredService<ILicenseService>();
        // Subscribed only after the UI is fully wired. OnWorkspaceLicenseChanged decides whether a
        // given change restarts the application.
        licenseService.LicenseChanged += OnWorkspaceLicenseChanged;

        mainWindow.Show();
        // Not awaited, so OnStartup returns as soon as the call first yields, and the remaining
        // work continues after startup.
        mainWindow.CheckForReleaseAsync(settingsService);
    }

    /// <summary>
    /// Shows the license page in a modal window before any main window exists, and returns whether
    /// a valid license is present once that window closes. Language and theme are applied here
    /// because OnStartup has not applied them yet on this path.
    /// </summary>
    private bool OpenActivationWindow()
    {
        var settings = _serviceProvider
            .GetRequiredService<ISettingsService>();
        var theme = _serviceProvider
            .GetRequiredService<IThemeService>();
        var license = _serviceProvider
            .GetRequiredService<ILicenseService>();
        _serviceProvider.GetRequiredService<ILocalizationService>()
            .ApplyLanguage(settings.Language);
        theme.ApplyTheme(settings.IsDarkMode);
        theme.ApplyAccentColor(settings.AccentColor);
        theme.ApplyAccentForegroundColor(
            settings.AccentForegroundColor);
        // OnExplicitShutdown keeps the application alive when this dialog, the only window so far,
        // is closed. The previous mode is restored in the finally block.
        var oldShutdownMode = ShutdownMode;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Both dimensions are capped by the work area, so on a work area narrower than 960 units
        // the window takes the work-area width instead.
        var window = new Window
        {
            Title = $"QuavoDor {Licensing.LicenseReleaseInfo.CurrentProductVersion} · {FindResource("License_Header")}",
            Width = Math.Min(960, SystemParameters.WorkArea.Width),
            Height = Math.Min(760,
                SystemParameters.WorkArea.Height),
            WindowStartupLocation =
                WindowStartupLocation.CenterScreen,
            Content = new Frame
            {
                NavigationUIVisibility =
                    System.Windows.Navigation
                        .NavigationUIVisibility.Hidden,
                Content = new LicensePage(license,
                    settings)
            }
        };
        // SetResourceReference keeps the background tied to the resource key, so a later theme
        // change also updates this window.
        window.SetResourceReference(Control.BackgroundProperty,
            "ApplicationPageBackgroundBrush");
        // Applied on SourceInitialized, the first point at which the window has a native handle.
        window.SourceInitialized += (_, _) =>
            theme.ApplyTitleBarTheme(window,
                settings.IsDarkMode);
        // Closes the dialog only when a change leaves a valid license. BeginInvoke queues the
        // close, so it runs after the license event handlers return rather than inside them.
        void closeOnValidLicense(object? sender,
            EventArgs args)
        {
            if (!LicenseManager.HasValidLicense) return;
            window.Dispatcher.BeginInvoke(window.Close);
        }
        license.LicenseChanged += closeOnValidLicense;
        // ShowDialog blocks until the window closes, whether because a license became valid or
        // because the user closed it. The finally block undoes the subscription and resets
        // MainWindow and the shutdown mode, even if showing throws.
        try { window.ShowDialog(); }
        finally
        {
            license.LicenseChanged -=
                closeOnValidLicense;
            // WPF made this dialog the MainWindow because it was the first window created;
            // clearing the slot leaves it free for the real main window.
            MainWindow = null;
            ShutdownMode = oldShutdownMode;
        }
        // Read after the dialog has closed, so a user who closes the window without activating
        // gets false.
        return LicenseManager.HasValidLicense;
    }

    /// <summary>
    /// Runs for every license change after startup, but acts only when the workspace requires a
    /// license and the sender is the license service. It unsubscribes itself first, so at most one
    /// restart is queued even if further changes arrive.
    /// </summary>
    private void OnWorkspaceLicenseChanged(object? sender, EventArgs args)
    {
        if (!LicenseManager.RequiresLicenseForWorkspace
            || sender is not ILicenseService license)
        {
            return;
        }
        license.LicenseChanged -= OnWorkspaceLicenseChanged;
        // The restart is queued on the dispatcher, so it runs after the current event has
        // finished.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                string? programPath = Environment.ProcessPath;
                // A new process is started only when the current executable is not the dotnet
                // host, because starting the host's path with no arguments would not start this
                // application.
                if (programPath != null && Path.GetFileNameWithoutExtension(programPath) != "dotnet")
                {
                    Process.Start(new ProcessStartInfo(programPath) { UseShellExecute = false });
                }
            }
            finally
            {
                // Shutdown sits in finally, so the current instance exits even when Process.Start
                // throws.
                Shutdown();
            }
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the container also disposes the disposable objects it constructed. The
        // null-conditional call tolerates a provider that was never built.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static void PerformSecurityChecks()
    {
        // 1. Debugger Check
        if (Debugger.IsAttached)
        {
            // Debugger detected
        }

        try
        {
            // 2. Suspicious Process Check
            // Check if any debugging processes are running
            var processes = Process.GetCurrentProcess();
            var processName = processes.ProcessName.ToLower();
            
            string[] suspiciousProcesses = { "ollydbg", "x64dbg", "x32dbg", "windbg", "ida", "ida64", "idag", "idag64", "dnspy", "ilspy", "dotpeek" };
            
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    string name = p.ProcessName.ToLower();
                    if (Array.Exists(suspiciousProcesses, s => name.Contains(s)))
                    {
                        // Suspicious process detected
                    }
                }
                catch { }
            }
        }
        catch { }

        // 3. Environment Check (Standard .NET)
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var loc = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (loc.Length == 0)
            {
            }
        }
        catch { }

    }

    /// <summary>
    /// Runs once, from OnStartup, before RequiresLicenseForWorkspace and HasValidLicense are read,
    /// so those checks see the stored license whenever one loads.
    /// </summary>
    private static void InitializeLicenseManager()
    {
        // RSA public key
        LicenseManager.SetPublicKey(ReleaseLicensePolicy.PublicKey);
        
        // Attempt to load stored license
        LicenseManager.LoadStoredLicense();
    }
}
