/*
 * Builds the display text, enable flags and commands for a WPF integration designer, and seeds
 * plant configuration from the Live System. Most members are computed properties over other
 * view-model state, so they are refreshed by raising change notifications: RefreshReferenceTest
 * and OnCompressorConfigurationChanged do this. Compile and InitializeDraftFromLiveSystem move the
 * Signal Logic draft forward. OpenPlantConfiguration and SyncPlantConfigurationFromLiveSystem load
 * topology into the plant editor, which blocks Compile while it is open. During sync,
 * AutoConfigureEmptyVtxCircuitRefrigerantRoutes fills empty water-cooled circuits with Flash Tank
 * A routes by matching PointConfig function names through FindFunctionOptions.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// True for an air-cooled condenser, or when any compressor is a heat-exchanger economizer;
    /// OnCompressorConfigurationChanged re-raises it when an EconomizerAssignment changes.
    /// </summary>
    public bool ShowHeatExchangerEconomizers =>
        IsAirCooledCondenser || PlantCompressors.Any(item => item.IsHeatExchangerEconomizer);

    public string LocalizedLifecycleState => IntegrationDisplayText.Localize(LifecycleState);
    public string LocalizedLastAction => IntegrationDisplayText.Localize(LastAction);
    public string LocalizedActivePlan => IntegrationDisplayText.Localize(ActivePlan);
    public string LocalizedDebuggerStatus => IntegrationDisplayText.Localize(DebuggerStatus);
    public string LocalizedProjectDescription => IntegrationDisplayText.Localize(ProjectDescription);
    public string LocalizedPortableProjectPath => IntegrationDisplayText.Localize(PortableProjectPath);

    /// <summary>
    /// A fully qualified path shows only its file name, so "C:\Plants\site.quavodor" shows as
    /// "site.quavodor"; anything else, such as the "Not saved" value tested in
    /// InitializeDraftFromLiveSystem, falls back to the localized path text.
    /// </summary>
    public string ModuleProjectFileName => Path.IsPathFullyQualified(PortableProjectPath)
        ? Path.GetFileName(PortableProjectPath)
        : LocalizedPortableProjectPath;
    public string LocalizedPortableProjectStatus => IntegrationDisplayText.Localize(PortableProjectStatus);

    /// <summary>
    /// The pattern fails, giving the no-snapshot text, when there is no package service, no pending
    /// package or no snapshot. Math.Min keeps the range slice in bounds, so a hash shorter than 12
    /// characters is shown whole instead of throwing.
    /// </summary>
    public string PreparedSnapshotSummary =>
        _projectPackages?.PendingPackage?.PreparedSnapshot is { } snapshot
            ? LocalizationResourceHelper.Format(
                "Portable_SnapshotFormat",
                "Saved preparation {0} · application {1}.",
                snapshot.ContentSha256[..Math.Min(12, snapshot.ContentSha256.Length)],
                snapshot.ApplicationVersion)
            : LocalizationResourceHelper.GetString(
                "Portable_NoSnapshot",
                "Save the prepared project to record its snapshot identity.");

    /// <summary>
    /// Requires a completed latest reference test whose preparation is unchanged; a null package
    /// service makes the pattern fail, so the result is false.
    /// </summary>
    public bool CanSaveTestedProject =>
        _projectPackages?.LatestReferenceTest is { Completed: true, PreparationUnchanged: true };

    public string ReferenceTestSummary
    {
        get
        {
            // With no recorded test, including when the package service is null, the summary is
            // the "none" text.
            if (_projectPackages?.LatestReferenceTest is not { } test)
                return LocalizationResourceHelper.GetString("Portable_ReferenceNone", "No reference test recorded.");
            // Without a pending package the test cannot be checked against a preparation, so it is
            // reported as "Changed". The state string serves as both the resource key suffix and
            // the fallback text.
            var state = _projectPackages.PendingPackage is { } package
                ? ProjectReferenceTestService.State(package, test)
                : "Changed";
            // The run id is cut to at most 8 characters. The duration "0.#" format gives 12.34 as
            // "12.3" and 12.0 as "12". The outcome falls back to its ToString text when no
            // resource exists.
            return LocalizationResourceHelper.Format(
                "Portable_ReferenceFormat",
                "Reference {0}: {1} · {2} s · {3}",
                test.RunId[..Math.Min(8, test.RunId.Length)],
                LocalizationResourceHelper.GetString("Portable_Outcome" + test.Outcome, test.Outcome.ToString()),
                test.DurationSeconds.ToString("0.#"),
                LocalizationResourceHelper.GetString("Portable_Reference" + state, state));
        }
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread it queues itself on the dispatcher and
    /// returns. When there is no Application or dispatcher, or the call is already on the
    /// dispatcher thread, it runs directly.
    /// </summary>
    private void RefreshReferenceTest()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(RefreshReferenceTest);
            return;
        }
        OnPropertyChanged(nameof(ReferenceTestSummary));
        OnPropertyChanged(nameof(CanSaveTestedProject));
        // The command's enabled state is read from CanSaveTestedProject, so it has to be told to
        // re-query it after a new test result.
        SaveTestedProjectCommand.NotifyCanExecuteChanged();
        RefreshReplayAvailability();
        RefreshRunComparison();
    }

    /// <summary>
    /// The button stays disabled until RefreshReferenceTest reports a completed, unchanged
    /// reference test.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveTestedProject))]
    private void SaveTestedProject()
    {
        // The suggested name is SafeFileName of the project name followed by "-tested.quavodor",
        // opened in the workspace save directory.
        var dialog = new SaveFileDialog
        {
            Title = LocalizationResourceHelper.GetString("Portable_SaveTested", "Save tested project"),
            Filter = "TelteRex project (*.quavodor)|*.quavodor",
            DefaultExt = ".quavodor",
            AddExtension = true,
            FileName = SafeFileName(PortableProjectName) + "-tested.quavodor",
            InitialDirectory = _workspacePaths.SaveDirectory
        };
        // ShowDialog returns a nullable bool, so only an explicit confirmation saves. Cancelling,
        // or a null package service, leaves everything unchanged.
        if (dialog.ShowDialog() == true && _projectPackages is not null)
            ApplyPackageResult(_projectPackages.SaveTestedProject(dialog.FileName));
    }

    public string LocalizedWorkspaceModeTitle => IntegrationDisplayText.Localize(WorkspaceModeTitle);
    public string LocalizedPathHighlightStatus => IntegrationDisplayText.Localize(PathHighlightStatus);

    public bool HasDiagnostics => Diagnostics.Count > 0;
    public bool HasPackageDiagnostics => PackageDiagnostics.Count > 0;
    public bool HasMigrationNotice => !string.IsNullOrWhiteSpace(MigrationNotice);
    public bool CanToggleSubsystem => SelectedNode?.IsEquipment ?? false;
    public bool CanEditProject => CanEngineerIntegration;
    /// <summary>
    /// Editing a constant needs both an editable selected constant and project edit rights, which
    /// come from CanEngineerIntegration.
    /// </summary>
    public bool CanEditSelectedConstant => HasEditableSelectedConstant && CanEditProject;

    /// <summary>
    /// Commissioning overrides are allowed only in run mode and only for a selected override
    /// target.
    /// </summary>
    public bool CanCommissionSelectedSignal =>
        HasCommissioningOverrideTarget && IsRunMode;

    /// <summary>
    /// Boolean override targets are excluded here, so numeric entry applies only to non-boolean
    /// signals.
    /// </summary>
    public bool CanApplySelectedNumericOverride =>
        CanCommissionSelectedSignal && !SelectedOverrideIsBoolean;

    /// <summary>
    /// Only a module instance in the "Wizard" mode can be detached, and only a "Detached" one can
    /// be restored. One view therefore never enables both commands.
    /// </summary>
    public bool CanDetachSelectedModule =>
        CanEditProject
        && SelectedLogicView is { IsModuleInstance: true, ManagementMode: "Wizard" };

    public bool CanRestoreWizardModule =>
        CanEditProject
        && SelectedLogicView is { IsModuleInstance: true, ManagementMode: "Detached" };

    /// <summary>
    /// The signal canvas is hidden whenever the plant configuration editor is open.
    /// </summary>
    public bool IsSignalCanvasVisible => !IsPlantConfigurationOpen;
    public string SelectedLogicViewTitle => SelectedLogicView?.DisplayName ?? "Plant Overview";
    /// <summary>
    /// P0 formats as a whole-number percentage in the current culture, so a scale of 1.25 shows as
    /// 125 percent.
    /// </summary>
    public string CanvasScaleLabel => $"{CanvasScale:P0}";

    /// <summary>
    /// Readiness text and brush are re-raised for every property change from any sender. Only
    /// compressor items go further: a circuit change refreshes flash-tank options and stops, while
    /// an economizer assignment change also re-raises both economizer visibility flags.
    /// </summary>
    private void OnCompressorConfigurationChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CompressorReadinessText));
        OnPropertyChanged(nameof(CompressorReadinessBrush));
        if (sender is not PlantCompressorConfigurationItem)
            return;
        if (e.PropertyName == nameof(PlantCompressorConfigurationItem.CircuitNumber))
        {
            RefreshFlashTankPointOptions();
            return;
        }
        if (e.PropertyName != nameof(PlantCompressorConfigurationItem.EconomizerAssignment))
            return;
        RefreshFlashTankPointOptions();
        OnPropertyChanged(nameof(ShowCircuitEconomizers));
        OnPropertyChanged(nameof(ShowHeatExchangerEconomizers));
    }

    /// <summary>
    /// Reruns ConfigureFlashTankPointOptions for every economizer in every circuit, because
    /// compressor circuit or economizer changes can alter which points apply.
    /// </summary>
    private void RefreshFlashTankPointOptions()
    {
        foreach (var economizer in PlantCircuits.SelectMany(circuit => circuit.Economizers))
            ConfigureFlashTankPointOptions(economizer);
    }

    /// <summary>
    /// Reconfigures the constant editor and the commissioning override, then the inspector, for the
    /// newly selected node. It also re-raises CanToggleSubsystem, which depends on whether that
    /// node is equipment.
    /// </summary>
    private void UpdateSelectedNodeContext()
    {
        ConfigureSelectedConstantEditor();
        ConfigureSelectedCommissioningOverride();
        UpdateInspector();
        OnPropertyChanged(nameof(CanToggleSubsystem));
    }

    [RelayCommand]
    public void Compile()
    {
        // Without edit rights Compile returns silently with no status message.
        if (!CanEditProject)
            return;
        // While the plant editor is open, compiling is blocked and the orange warning is copied
        // into both the plant and project status fields.
        if (IsPlantConfigurationOpen)
        {
            PlantConfigurationStatus = "Apply topology or return to the canvas before compiling Signal Logic.";
            PlantConfigurationStatusBrush = "#ED6C02";
            PortableProjectStatus = PlantConfigurationStatus;
            PortableProjectStatusBrush = "#ED6C02";
            return;
        }
        // Compiles the draft through the service, then refreshes the view model from the result.
        _service.CompileDraft();
        Refresh(true);
    }

    /// <summary>
    /// Adopts the Live System topology as the Signal Logic draft once, when no
    /// project file exists and no saved package is waiting; the running system
    /// is never touched.
    /// </summary>
    public bool InitializeDraftFromLiveSystem()
    {
        // Runs at most once, and only when there is no pending package and the path is exactly
        // "Not saved" (ordinal match). Otherwise it returns false without changing anything.
        if (_startupDraftInitialized || _projectPackages?.HasPendingPackage == true
            || !string.Equals(PortableProjectPath, "Not saved", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            // The Live System topology is composed with the current draft snapshot into a graph
            // document. That document becomes the packaged draft and, when a plant program exists,
            // updates it too.
            var topology = _topologyService.SyncFromLiveSystem();
            var document = _graphComposer.Compose(topology, _service.GetDraftSnapshot());
            _service.LoadPackagedDraft("complete-chiller-plant", document, "Live System startup topology");
            _plantProgram?.UpdateFromGraph(document);
            // The control quality monitor is optional; when present it is reset to its recommended
            // settings for the new draft.
            _controlQualityMonitor?.ResetToRecommended();
            LoadPlantConfiguration(topology);
            RebuildLogicViews();
            IsPlantConfigurationOpen = false;
            PlantConfigurationStatus = $"Loaded {topology.Compressors.Count} compressor(s) from Live System.";
            PortableProjectStatus =
                $"Initialized the Signal Logic draft from {topology.Compressors.Count} Live System compressor(s) and {topology.CircuitCount} refrigerant circuit(s). "
                + "The active runtime was not changed; Compile and Apply / Activate to run it, then Save project to persist it.";
            PortableProjectStatusBrush = "#1565C0";
            // The once-only flag is set only after every step succeeds, so a failed attempt can be
            // retried.
            _startupDraftInitialized = true;
            Refresh(true);
            return true;
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is turned into a status message; any other exception
            // propagates, and the flag stays unset.
            PortableProjectStatus =
                $"Signal Logic could not be initialized from Live System: {exception.Message} Open Configure plant to resolve the topology.";
            PortableProjectStatusBrush = "#ED6C02";
            return false;
        }
    }

    [RelayCommand]
    public void OpenPlantConfiguration()
    {
        // The same topology is loaded into both the plant configuration and the system design
        // editor before the status message reads their counts.
        var topology = ProjectTopologySource();
        LoadPlantConfiguration(topology);
        LoadSystemDesignEditor(topology);
        // The status names the opened project when a package is pending, otherwise the current
        // Signal Logic draft.
        var source = _projectPackages?.PendingPackage is not null
            ? $"opened project '{PortableProjectName}'"
            : "current Signal Logic draft";
        PlantConfigurationStatus =
            $"Loaded {PlantCompressors.Count} compressor(s), {ConfiguredCircuitCount} circuit(s), {PlantFanBanks.Count} fan bank(s), and {AggregateConfirmations.Count} aggregate(s) from the {source}. "
            + "Set the design values, confirm component and I/O mappings, then select Validate & continue: Equipment.";
        PlantConfigurationStatusBrush = "#2E7D32";
        // Setting this hides the signal canvas and makes Compile refuse to run until the editor is
        // closed.
        IsPlantConfigurationOpen = true;
    }

    [RelayCommand]
    public void SyncPlantConfigurationFromLiveSystem()
    {
        // Builds a draft topology from the editor, previews the Live System over it and loads the
        // preview back into the editor. Nothing is applied until Apply topology.
        if (!CanEditProject)
            return;
        var draft = CreatePlantTopologyFromEditor();
        var synced = _topologyService.PreviewFromLiveSystem(draft);
        LoadPlantConfiguration(synced);
        // Auto-configuration reads the freshly loaded editor collections, so it must follow
        // LoadPlantConfiguration.
        var autoLoaded = AutoConfigureEmptyVtxCircuitRefrigerantRoutes();
        // The message checks for a "VTX" model prefix, while auto-configuration requires every
        // model to start with "VT", both case-insensitive.
        PlantConfigurationStatus =
            $"Previewed model, refrigerant, and behavior mode for {PlantCompressors.Count} Live System compressor(s). "
            + (PlantCompressors.Any(item => item.Model.StartsWith("VTX", StringComparison.OrdinalIgnoreCase))
                ? "VTX was detected, so the draft condenser type is Water cooled. "
                : "Confirm the draft condenser type before continuing. ")
            + (autoLoaded.CircuitCount > 0
                ? $"Auto-loaded Flash Tank A and Circuit Refrigerant Level A for {autoLoaded.CircuitCount} empty circuit(s); "
                    + $"matched {autoLoaded.RouteSetCount} condenser/FTE route pair(s) and {autoLoaded.LevelOutputCount} physical level measurement(s) from PointConfig functions. "
                : string.Empty)
            + "Review the draft paths, vessels, water systems, towers, and I/O. Canonical System objects are unchanged until Apply topology.";
        PlantConfigurationStatusBrush = "#1565C0";
    }

    private (int CircuitCount, int RouteSetCount, int LevelOutputCount) AutoConfigureEmptyVtxCircuitRefrigerantRoutes()
    {
        // Runs only for a water-cooled condenser with at least one compressor whose models all
        // start with "VT"; otherwise it reports zero for every count.
        if (!IsWaterCooledCondenser || PlantCompressors.Count == 0
            || PlantCompressors.Any(item => !item.Model.StartsWith("VT", StringComparison.OrdinalIgnoreCase)))
        {
            return (0, 0, 0);
        }
        var circuitCount = 0;
        var routeSetCount = 0;
        var levelOutputCount = 0;
        // Seeded with command points already used by enabled condenser or flash-tank valves in any
        // circuit, so auto-loading never reassigns a point that is already in use.
        var usedCommandPointIds = new HashSet<string>(PlantCircuits
            .SelectMany(item => item.CondenserLevels.SelectMany(level => level.DownstreamValveGroup.Valves)
                .Concat(item.Economizers.SelectMany(economizer => economizer.EvaporatorFeedValveGroup.Valves)))
            .Where(item => item.Enabled && !string.IsNullOrWhiteSpace(item.CommandPointId))
            .Select(item => item.CommandPointId), StringComparer.Ordinal);
        // Circuits are processed in number order, so lower-numbered circuits claim matching points
        // first.
        foreach (var circuit in PlantCircuits.OrderBy(item => item.Number))
        {
            // Only circuits that have a compressor and are completely empty are touched: no
            // installed economizer, no enabled condenser level and no enabled downstream valve.
            if (PlantCompressors.All(item => item.CircuitNumber != circuit.Number)
                || circuit.Economizers.Any(item => item.IsInstalled)
                || circuit.CondenserLevels.Any(item => item.Enabled)
                || circuit.CondenserLevels.SelectMany(item => item.DownstreamValveGroup.Valves).Any(item => item.Enabled))
            {
                continue;
            }
            // First throws InvalidOperationException if the circuit has no side "A" condenser
            // level or no slot "A" economizer.
            var condenserLevelA = circuit.CondenserLevels.First(item => item.Side == "A");
            var flashTankA = circuit.Economizers.First(item => item.Slot == "A");
            flashTankA.Type = "FlashTank";
            // The flash tank type is set before its point options are configured, and both happen
            // before FlashLevelOutputPointOptions is searched below.
            ConfigureFlashTankPointOptions(flashTankA);
            condenserLevelA.Enabled = true;
            condenserLevelA.MonitoringLocation = "Condenser";
            // A physical level must mention "refrig" or "condenser" and not be a flash-tank (FTE)
            // function. The match is ordinal and case-sensitive, so it relies on
            // NormalizeFunctionName producing lowercase text.
            var physicalLevel = FindFunctionOption(
                condenserLevelA.LevelOutputPointOptions,
                circuit.Number,
                "A",
                function => IsLevelFunction(function)
                    && (function.Contains("refrig", StringComparison.Ordinal) || function.Contains("condenser", StringComparison.Ordinal))
                    && !IsFlashTankFunction(function),
                usedCommandPointIds);
            // A matched level is published and its point claimed. With no match, publishing is
            // turned off and the point id is cleared.
            if (physicalLevel is not null)
            {
                condenserLevelA.PublishLevelOutput = true;
                condenserLevelA.LevelOutputPointId = physicalLevel.Id;
                usedCommandPointIds.Add(physicalLevel.Id);
                levelOutputCount++;
            }
            else
            {
                condenserLevelA.PublishLevelOutput = false;
                condenserLevelA.LevelOutputPointId = string.Empty;
            }
            // The flash-tank level is the FTE counterpart, a level function of the flash tank,
            // unlike the physical condenser level above.
            var flashLevel = FindFunctionOption(
                flashTankA.FlashLevelOutputPointOptions,
                circuit.Number,
                "A",
                function => IsLevelFunction(function) && IsFlashTankFunction(function),
                usedCommandPointIds);
            // With no flash-tank level match the output id is cleared; only a found point is
            // claimed and counted.
            flashTankA.FlashLevelOutputPointId = flashLevel?.Id ?? string.Empty;
            if (flashLevel is not null)
            {
                usedCommandPointIds.Add(flashLevel.Id);
                levelOutputCount++;
            }
            // Both valve lists are looked up against the same used set before either is added to
            // it. The condenser valves exclude flash-tank functions and the flash valves require
            // them, so no function appears in both lists.
            var condenserValves = FindFunctionOptions(
                EconomizerAnalogCommandPointOptions,
                circuit.Number,
                "A",
                function => IsValveFunction(function)
                    && !IsFlashTankFunction(function),
                usedCommandPointIds);
            var flashValves = FindFunctionOptions(
                EconomizerAnalogCommandPointOptions,
                circuit.Number,
                "A",
                function => !IsLevelFunction(function)
                    && IsFlashTankFunction(function),
                usedCommandPointIds);
            // Every valve in both groups is disabled first, so slots beyond the paired count end
            // up off.
            foreach (var valve in condenserLevelA.DownstreamValveGroup.Valves)
                valve.Enabled = false;
            foreach (var valve in flashTankA.EvaporatorFeedValveGroup.Valves)
                valve.Enabled = false;
            // The pair count is the smallest of four sizes. For example, 3 condenser functions, 2
            // flash functions, 4 downstream slots and 2 feed slots give 2 routes.
            var count = Math.Min(Math.Min(condenserValves.Count, flashValves.Count),
                Math.Min(condenserLevelA.DownstreamValveGroup.Valves.Count,
                    flashTankA.EvaporatorFeedValveGroup.Valves.Count));
            // Condenser valve i and flash-tank feed valve i are filled together as one route pair,
            // and both points are claimed.
            for (var index = 0; index < count; index++)
            {
                var condenserValve = condenserLevelA.DownstreamValveGroup.Valves[index];
                var option = condenserValves[index];
                condenserValve.Enabled = true;
                condenserValve.CommandPointId = option.Id;
                condenserValve.PointConfigFunction = option.Function;
                condenserValve.Provenance = "PointConfig function discovery during Live System sync";
                condenserValve.RouteDestination = "FlashTankA";
                var flashValve = flashTankA.EvaporatorFeedValveGroup.Valves[index];
                var flashOption = flashValves[index];
                flashValve.Enabled = true;
                flashValve.CommandPointId = flashOption.Id;
                flashValve.PointConfigFunction = flashOption.Function;
                flashValve.Provenance = "PointConfig function discovery during Live System sync";
                usedCommandPointIds.Add(option.Id);
                usedCommandPointIds.Add(flashOption.Id);
                routeSetCount++;
            }
            // The first paired flash valve's point becomes the flash valve command, or empty when
            // no pair was made.
            flashTankA.FlashValveCommandPointId = count > 0 ? flashValves[0].Id : string.Empty;
            // Compressors on this circuit whose interstage source is "NotUsed" are switched to
            // Flash Tank A; other sources are kept.
            foreach (var compressor in PlantCompressors.Where(item => item.CircuitNumber == circuit.Number && item.Interstage.Source == "NotUsed"))
                compressor.Interstage.Source = "FlashTankA";
            // Condenser level options are reconfigured after the level and its valves have been
            // assigned.
            ConfigureCondenserLevelPointOptions(condenserLevelA);
            flashTankA.LiquidLineCapacitySummary = count == 0
                ? "Flash Tank A was auto-loaded; assign matching condenser-outlet and FTE-to-evaporator AO functions to complete the liquid route."
                : $"Auto-loaded {count} PointConfig-matched condenser-to-FTE-to-evaporator liquid route(s).";
            circuitCount++;
        }
        return (circuitCount, routeSetCount, levelOutputCount);
    }

    /// <summary>
    /// Returns the first match in input order, or null when nothing qualifies.
    /// </summary>
    private static PlantSystemPointOption? FindFunctionOption(
        IEnumerable<PlantSystemPointOption> options,
        int circuitNumber,
        string side,
        Func<string, bool> category,
        ISet<string> usedPointIds)
    {
        return FindFunctionOptions(options, circuitNumber, side, category, usedPointIds).FirstOrDefault();
    }

    /// <summary>
    /// Drops options with blank ids or functions and ids already used, then normalizes each
    /// function. It keeps those that fit the category and the circuit and side, and removes
    /// duplicate normalized functions, keeping the first in input order.
    /// </summary>
    private static List<PlantSystemPointOption> FindFunctionOptions(
        IEnumerable<PlantSystemPointOption> options,
        int circuitNumber,
        string side,
        Func<string, bool> category,
        ISet<string> usedPointIds)
    {
        // The side is lowercased with invariant culture before MatchesCircuitSide compares it with
        // the normalized function text.
        var normalizedSide = side.ToLowerInvariant();
        return options
            .Where(option => !string.IsNullOrWhiteSpace(option.Id)
                && !usedPointIds.Contains(option.Id)
                && !string.IsNullOrWhiteSpace(option.Function))
            .Select(option => (Option: option, Function: NormalizeFunctionName(option.Function)))
            .Where(item => category(item.Function) && MatchesCircuitSide(item.Function, circuitNumber, normalizedSide))
            .GroupBy(item => item.Function, StringComparer.Ordinal)
            .Select(group => group.First().Option)
            .ToList();
    }
}
