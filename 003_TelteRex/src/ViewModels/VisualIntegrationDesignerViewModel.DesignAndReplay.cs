/*
 * Connects the plant configuration editor to the system design calculation, and runs the two
 * background checks on recorded Plant Tests: replay verification and run comparison. While the
 * Configure Plant editor is open, property changes on compressors, circuits, fan banks and their
 * parts rebuild the topology and push it into SystemDesignEditor, with a flag that blocks
 * re-entry. A design can be calculated from the editor, staged into the pending project package,
 * or calculated from a Plant Test plan and applied through the topology service, graph composer
 * and draft compiler. Replay and comparison results are tied to the integrity hashes of the tests
 * they used and are dropped when those hashes change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Views;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Returns the parsed integer, or -1 when the text is not a valid integer; for example "12"
    /// gives 12 and "abc" gives -1.
    /// </summary>
    private static int EnableNumber(string text)
    {
        if (!int.TryParse(text, out int number))
            return -1;
        return number;
    }

    /// <summary>
    /// Raised by StageConfiguratorDesign with the pending package, after its system design has been
    /// updated and its validation reset.
    /// </summary>
    public event Action<SystemIntegrationProjectPackage>? SystemDesignStaged;

    /// <summary>
    /// Detaches every old source before rebuilding the list, so a source kept across calls is never
    /// subscribed twice.
    /// </summary>
    private void WatchDesignDependencies()
    {
        foreach (INotifyPropertyChanged source in _designDependencySources)
            source.PropertyChanged -= DesignDependencyChanged;

        _designDependencySources.Clear();
        _designDependencySources.AddRange(PlantCompressors);
        _designDependencySources.AddRange(PlantCompressors.Select(c => c.HeatExchanger));
        _designDependencySources.AddRange(PlantCompressors.Select(c => c.Interstage));
        _designDependencySources.Add(WaterConfirmation);
        _designDependencySources.Add(CondenserWaterConfirmation);
        _designDependencySources.AddRange(PlantFanBanks);
        _designDependencySources.AddRange(PlantCircuits);
        _designDependencySources.AddRange(PlantCircuits.SelectMany(c => c.CondenserLevels));
        // Also watches the valves in each condenser level's downstream valve group, so a valve
        // edit refreshes the design too.
        _designDependencySources.AddRange(PlantCircuits
            .SelectMany(c => c.CondenserLevels)
            .SelectMany(l => l.DownstreamValveGroup.Valves));
        _designDependencySources.AddRange(PlantCircuits.SelectMany(c => c.Economizers));

        foreach (INotifyPropertyChanged source in _designDependencySources)
            source.PropertyChanged += DesignDependencyChanged;

        // The collection handlers are inline lambdas that are never stored, so they could not be
        // detached later; this flag attaches them only once, on the first call.
        if (_designCollectionHooksAdded)
            return;

        _designCollectionHooksAdded = true;
        PlantCompressors.CollectionChanged += (_, _) => DesignCollectionChanged();
        PlantFanBanks.CollectionChanged += (_, _) => DesignCollectionChanged();
        PlantCircuits.CollectionChanged += (_, _) => DesignCollectionChanged();
    }

    private void DesignCollectionChanged()
    {
        // Skipped while a topology refresh is running, so collection changes made during that
        // refresh cannot trigger another one.
        if (_loadingDesignDependencies)
            return;

        // Subscribes to items added to the collections before refreshing, and drops items that
        // were removed; the empty property name marks a change with no single property.
        WatchDesignDependencies();
        DesignDependencyChanged(null, new PropertyChangedEventArgs(string.Empty));
    }

    private void DesignDependencyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Changes are ignored while the Configure Plant editor is closed.
        if (_loadingDesignDependencies || !IsPlantConfigurationOpen)
            return;

        // Re-entry guard: RefreshTopology can change watched objects, and without the flag those
        // changes would call back into this method.
        _loadingDesignDependencies = true;
        try
        {
            SystemDesignEditor.RefreshTopology(CreatePlantTopologyFromEditor());
        }
        finally
        {
            // Cleared in finally, so a failed refresh does not leave later changes ignored.
            _loadingDesignDependencies = false;
        }
    }

    private void LoadSystemDesignEditor(ProjectPlantTopologyDefinition topology)
    {
        // Uses the pending package's stored design basis; if there is none, a new basis with
        // cooling capacity calibration turned on is used.
        ProjectDesignBasis basis = _projectPackages?.PendingPackage?.SystemDesign?.Basis
            ?? new ProjectDesignBasis { CalibrateCoolingCapacity = true };
        SystemDesignEditor.Load(basis, topology, SelectedUnitSystem);
        SystemDesignEditor.CalculateRequested = () =>
        {
            // Nothing is calculated when input validation fails.
            if (!ValidateDesignInputEntries())
                return;

            try
            {
                ProjectPlantTopologyDefinition calculated =
                    CalculateConfiguratorDesign(CreatePlantTopologyFromEditor());
                // Reloads the editor from the calculated topology, so the computed component
                // values replace the draft the user had.
                LoadPlantConfiguration(calculated);
                PlantConfigurationStatus =
                    "Design calculated. Component draft updated; finish the I/O assignments and Apply topology.";
            }
            catch (Exception ex)
            {
                // A calculation failure does not escape the callback: the message goes to the
                // design editor and to the diagnostics list, linked to the design basis section.
                SystemDesignEditor.SetError(ex.Message);
                PresentDesignErrors(
                [
                    new PlantTopologyDiagnostic(
                        PlantTopologyDiagnosticSeverity.Error,
                        "DesignCalculation",
                        ex.Message,
                        "DesignBasisSection")
                ]);
            }
        };
        SystemDesignEditor.CondenserTypeChanged = value => SelectedCondenserType = value;
    }

    private ProjectPlantTopologyDefinition CalculateConfiguratorDesign(
        ProjectPlantTopologyDefinition topology)
    {
        // The editor is refreshed with this topology first, so the plan it builds matches the same
        // component set that the calculator receives.
        SystemDesignEditor.RefreshTopology(topology);
        PlantTestPlan plan = SystemDesignEditor.ToCalculationPlan();
        PlantTestDesignCalculation calculation = PlantTestDesignCalculator.Calculate(plan, topology);
        // Stores the plan, topology and summary in the editor before the result is returned and
        // loaded by the caller.
        SystemDesignEditor.AcceptCalculation(plan, calculation.Topology, calculation.Summary);
        return calculation.Topology;
    }

    private void StageConfiguratorDesign()
    {
        // Does nothing unless the editor has design inputs and a pending package exists.
        if (!SystemDesignEditor.HasDesignInputs
            || _projectPackages?.PendingPackage is not { } package)
            return;

        package.SystemDesign ??= new ProjectSystemDesign();
        ProjectSystemDesignService.Update(
            package.SystemDesign, SystemDesignEditor.Capture(), "Configurator design");
        ProjectSystemDesignService.MarkReviewed(package.SystemDesign, "design");
        // Besides the design section, the water, electrical and refrigerant sections are also
        // marked reviewed.
        foreach (string section in new[] { "water", "electrical", "refrigerant" })
            ProjectSystemDesignService.MarkReviewed(package.SystemDesign, section);

        package.Validation.Passed = false;
        package.Validation.Diagnostics =
        [
            "System design and components were updated. Validate the project before activation."
        ];
        // Validation is marked as failed and given a message before the event, so the package
        // cannot pass as validated until it is checked again.
        SystemDesignStaged?.Invoke(package);
    }

    /// <summary>
    /// When stage is false, only the summary is returned and no state changes. When true, the
    /// calculated topology is applied, the graph draft is recomposed and compiled, and the design
    /// is recorded in the pending package.
    /// </summary>
    public string CalculatePlantTestDesign(PlantTestPlan plan, bool stage)
    {
        if (!CanEngineerIntegration)
            throw new InvalidOperationException("Engineering Tuning access is required.");
        if (IsPlantConfigurationOpen)
            throw new InvalidOperationException(
                "Finish the open Configure Plant editor before calculating design updates.");

        PlantTestDesignCalculation calculation =
            PlantTestDesignCalculator.Calculate(plan, ProjectTopologySource());
        if (!stage)
            return calculation.Summary + "\nPreview only. Stage design to update the System Configurator.";

        if (_projectPackages == null)
            throw new InvalidOperationException("A portable System project is required.");

        if (!IsEditMode)
            EnterEditModeCore();

        // A rejected topology throws with all diagnostic messages joined by spaces, before any
        // graph or package state is changed.
        PlantTopologyValidationResult applied = _topologyService.Apply(calculation.Topology);
        if (!applied.Succeeded)
            throw new InvalidOperationException(
                string.Join(" ", applied.Diagnostics.Select(d => d.Message)));

        // Continues with the topology the service now holds, not the one it was given, so graph
        // and package use the applied form.
        ProjectPlantTopologyDefinition topology = _topologyService.Current;
        VisualIntegrationGraphDocument draft = _service.GetDraftSnapshot();
        VisualIntegrationGraphDocument graph = _graphComposer.Compose(topology, draft);
        // Modules in the previous draft that are detached from the topology are carried into the
        // newly composed graph.
        if (_plantProgram != null)
            graph = _plantProgram.PreserveDetachedModules(graph, draft);

        _service.LoadPackagedDraft("complete-chiller-plant", graph, "Plant Test design calculation");
        _plantProgram?.UpdateFromGraph(graph);
        _projectPackages.StagePlantTopologyDraft(topology, "complete-chiller-plant", graph);

        SystemIntegrationProjectPackage? package = _projectPackages.PendingPackage;
        if (package != null)
        {
            PlantTestSystemDesign.Apply(plan, topology, false);
            // After the test plan is captured, the origin of the evaporator flow is set as
            // calculated and linked to the five inputs it depends on.
            ProjectSystemDesignService.CaptureTest(package, plan, true);
            package.SystemDesign.Origins["EvaporatorFlowKgPerSecond"] = new ProjectDesignValueOrigin
            {
                Kind = ProjectDesignValueKind.Calculated,
                Source = "Water design calculation",
                DependsOn =
                [
                    "EvaporatorVolumeFlowM3PerSecond",
                    "FluidDensityKgPerM3",
                    "CoolingCapacityKw",
                    "EvaporatorEnteringCelsius",
                    "EvaporatorLeavingCelsius"
                ]
            };
            ProjectSystemDesignService.MarkReviewed(package.SystemDesign, "design");
        }

        LoadPlantConfiguration(topology);
        RebuildLogicViews();
        VisualGraphCompileResult compiled = _service.CompileDraft();
        Refresh(true);
        // A failed compile does not throw; the design stays staged and the failure is added to the
        // returned text.
        if (!compiled.Succeeded)
            return calculation.Summary + "\nDesign staged, but compilation failed: "
                + string.Join(" ", compiled.Diagnostics.Select(d => d.Message));

        return calculation.Summary
            + "\nSystem design staged and compilation requested. Open Review, activate & start, validate the project, then Apply / Activate. Save project preserves the System design and Plant Test together.";
    }

    [RelayCommand]
    private void OpenEngineeringSetup()
    {
        if (!CanEngineerIntegration || _projectPackages == null)
            return;

        // No engineering draft is made while an embedded machine edit is in progress.
        if (IsEmbeddedMachineEdit)
        {
            PlantConfigurationStatus = "Finish the embedded machine edit before generating an engineering draft.";
            return;
        }

        SystemIntegrationProjectPackage package = _projectPackages.CaptureCurrent(
            PortableProjectName, PortableProjectDescription, null);
        // When the plant editor is open, its unapplied topology and design replace what was
        // captured, so the engineering draft starts from the current editor state.
        if (IsPlantConfigurationOpen)
        {
            package.PlantTopology = CreatePlantTopologyFromEditor();
            package.SystemDesign ??= new ProjectSystemDesign();
            ProjectSystemDesignService.Update(
                package.SystemDesign, SystemDesignEditor.Capture(), "Current design editor");
        }

        var vm = new EngineeringSetupViewModel(
            package,
            SelectedUnitSystem,
            _projectPackages.SaveEngineeringDraft,
            _projectPackages.ReviewEngineeringDraft);
        var window = new EngineeringSetupWindow
        {
            DataContext = vm,
            Owner = Application.Current?.MainWindow
        };
        // If the saved draft opens as a portable project, the dialog closes; otherwise the project
        // status text is shown inside the dialog and it stays open.
        vm.DraftSaved += path =>
        {
            if (OpenPortableProjectFromPath(path))
            {
                window.Close();
                return;
            }

            vm.Status = PortableProjectStatus;
        };
        window.ShowDialog();
    }

    public bool IsVerifyingReplay => _isVerifyingReplay;

    /// <summary>
    /// Requires that no verification is running, that the latest reference test completed with its
    /// preparation unchanged, and that it has a non-empty compressed replay payload.
    /// </summary>
    public bool CanVerifyReferenceReplay =>
        !_isVerifyingReplay
        && _projectPackages?.LatestReferenceTest is { Completed: true, PreparationUnchanged: true } reference
        && reference.Replay?.GzipBase64 is { Length: > 0 };

    public bool HasReplayReport =>
        _replayReportPath.Length > 0 && File.Exists(_replayReportPath);

    public string ReferenceReplayDetail
    {
        get
        {
            // Order of preference: verification detail, then the replay's unavailable reason, then
            // the localized help text.
            if (_replayVerification?.Detail is { } detail)
                return detail;

            string? unavailableReason = _projectPackages?.LatestReferenceTest?.Replay?.UnavailableReason;
            if (!string.IsNullOrEmpty(unavailableReason))
                return unavailableReason;

            return LocalizationResourceHelper.GetString(
                "Portable_ReplayHelp",
                "Replays recorded inputs in private engines without starting communications.");
        }
    }

    public string ReferenceReplaySummary
    {
        get
        {
            string state;
            if (_isVerifyingReplay)
                state = "Running";
            else if (_replayVerification?.Status is { } status)
                state = status;
            else if (!string.IsNullOrEmpty(_projectPackages?.LatestReferenceTest?.Replay?.UnavailableReason))
                state = "Unavailable";
            else
                state = CanVerifyReferenceReplay ? "Ready" : "Missing";

            // The localization key is built from the state, with the state itself as fallback; a
            // test that can be verified and has no result yet gives "Portable_ReplayReady".
            return LocalizationResourceHelper.GetString("Portable_Replay" + state, state);
        }
    }

    private void RefreshReplayAvailability()
    {
        // A verification whose reference hash no longer matches the latest reference test is
        // stale, so it is dropped together with its report path.
        if (_replayVerification != null
            && _replayVerification.ReferenceIntegritySha256
                != _projectPackages?.LatestReferenceTest?.IntegritySha256)
        {
            _replayVerification = null;
            _replayReportPath = "";
        }

        // Every derived replay property and both commands are notified, because each of them reads
        // the fields changed above.
        OnPropertyChanged(nameof(ReferenceReplaySummary));
        OnPropertyChanged(nameof(ReferenceReplayDetail));
        OnPropertyChanged(nameof(IsVerifyingReplay));
        OnPropertyChanged(nameof(CanVerifyReferenceReplay));
        OnPropertyChanged(nameof(HasReplayReport));
        VerifyReferenceReplayCommand.NotifyCanExecuteChanged();
        OpenReplayReportCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanVerifyReferenceReplay), IncludeCancelCommand = true)]
    private async Task VerifyReferenceReplay(CancellationToken cancellationToken)
    {
        ProjectReferenceTest? reference = _projectPackages?.LatestReferenceTest;
        if (reference == null)
            return;

        string folder = Path.Combine(_workspacePaths.SaveDirectory, "Reports", "PortableReplay");
        // The previous result is cleared and the running flag set before the refresh, so the
        // command is disabled and shows "Running" while the work runs.
        _replayVerification = null;
        _replayReportPath = "";
        _isVerifyingReplay = true;
        RefreshReplayAvailability();
        try
        {
            // Verification runs on a thread pool thread so the UI stays responsive, and the token
            // lets the cancel command stop it.
            PortableReplayVerification verification = await Task.Run(
                () => PortableReplayVerifier.Verify(reference, cancellationToken),
                cancellationToken);
            // If the latest reference test changed during verification, the result belongs to an
            // old test and is discarded; the finally block still runs.
            if (reference.IntegritySha256 != _projectPackages?.LatestReferenceTest?.IntegritySha256)
                return;

            _replayVerification = verification;
            string runDigest = ProjectPortableEnvironment.Digest(reference.RunId).Substring(0, 12);
            // The report name is a UTC timestamp down to milliseconds plus the first 12 characters
            // of the digest of the run id.
            string reportPath = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{runDigest}");
            _replayReportPath = PortableReplayReport.Save(reportPath, verification, reference);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are shown in the project status line in red.
            PortableProjectStatus = ex.Message;
            PortableProjectStatusBrush = "#C62828";
        }
        finally
        {
            _isVerifyingReplay = false;
            RefreshReplayAvailability();
        }
    }

    [RelayCommand(CanExecute = nameof(HasReplayReport))]
    private void OpenReplayReport()
    {
        // Opens the report with the shell's default handler for the path; the command is enabled
        // only while the report file exists.
        Process.Start(new ProcessStartInfo(_replayReportPath) { UseShellExecute = true });
    }

    public bool IsComparingRuns => _isComparingRuns;

    /// <summary>
    /// Needs both a comparison reference and a latest test, with different run ids, so a run is
    /// never compared with itself.
    /// </summary>
    public bool CanCompareRuns =>
        !_isComparingRuns
        && _projectPackages?.ComparisonReference is { } reference
        && _projectPackages.LatestReferenceTest is { } latest
        && reference.RunId != latest.RunId;

    public bool HasRunComparisonReport =>
        _runComparisonReportPath.Length > 0 && File.Exists(_runComparisonReportPath);

    /// <summary>
    /// Also true when there is no comparison reference yet, since the run id is then compared with
    /// null.
    /// </summary>
    public bool CanUseLatestComparisonReference =>
        CanEngineerIntegration
        && !_isComparingRuns
        && _projectPackages?.LatestReferenceTest is { Completed: true, PreparationUnchanged: true } latest
        && latest.RunId != _projectPackages.ComparisonReference?.RunId;

    public string ComparisonReferenceSummary
    {
        get
        {
            ProjectReferenceTest? reference = _projectPackages?.ComparisonReference;
            if (reference == null)
                return LocalizationResourceHelper.GetString(
                    "Portable_ComparisonNoReference",
                    "No comparison reference. Complete a Plant Test first.");

            string outcome = reference.Outcome.ToString();
            return string.Format(
                LocalizationResourceHelper.GetString(
                    "Portable_ComparisonReference", "Comparison reference: {0} · {1}"),
                reference.RunId.Substring(0, Math.Min(8, reference.RunId.Length)),
                LocalizationResourceHelper.GetString("Portable_Outcome" + outcome, outcome));
        }
    }

    public string RunComparisonSummary
    {
        get
        {
            string state = _isComparingRuns
                ? "Running"
                : _runComparison?.Status ?? (CanCompareRuns ? "Ready" : "Waiting");
            // The state picks the localization key, but the fallback is a fixed title, not the
            // state.
            return LocalizationResourceHelper.GetString("Portable_Comparison" + state, "Plant Test comparison");
        }
    }

    public string RunComparisonDetail =>
        _runComparison?.Detail
        ?? LocalizationResourceHelper.GetString(
            "Portable_ComparisonHelp",
            "Compares the latest Plant Test with the retained reference. Both recordings travel with Save tested project.");

    private void RefreshRunComparison()
    {
        // The comparison is stale if either the baseline hash or the latest test hash no longer
        // matches what the package holds.
        if (_runComparison != null
            && (_runComparison.BaselineIntegritySha256 != _projectPackages?.ComparisonReference?.IntegritySha256
                || _runComparison.LatestIntegritySha256 != _projectPackages?.LatestReferenceTest?.IntegritySha256))
        {
            _runComparison = null;
            _runComparisonReportPath = "";
        }

        OnPropertyChanged(nameof(IsComparingRuns));
        OnPropertyChanged(nameof(CanCompareRuns));
        OnPropertyChanged(nameof(ComparisonReferenceSummary));
        OnPropertyChanged(nameof(RunComparisonSummary));
        OnPropertyChanged(nameof(RunComparisonDetail));
        OnPropertyChanged(nameof(HasRunComparisonReport));
        OnPropertyChanged(nameof(CanUseLatestComparisonReference));
        CompareRunsCommand.NotifyCanExecuteChanged();
        OpenRunComparisonReportCommand.NotifyCanExecuteChanged();
        UseLatestComparisonReferenceCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanCompareRuns), IncludeCancelCommand = true)]
    private async Task CompareRuns(CancellationToken cancellationToken)
    {
        ProjectReferenceTest? baseline = _projectPackages?.ComparisonReference;
        ProjectReferenceTest? latest = _projectPackages?.LatestReferenceTest;
        if (baseline == null || latest == null)
            return;

        // Same order as replay verification: clear the old result, set the running flag, then
        // notify so the command is disabled.
        _runComparison = null;
        _runComparisonReportPath = "";
        _isComparingRuns = true;
        RefreshRunComparison();
        try
        {
            ProjectRunComparison comparison = await Task.Run(
                () => ProjectRunComparisonService.Compare(baseline, latest, cancellationToken),
                cancellationToken);
            // The result is kept only if neither the baseline nor the latest test changed while
            // the comparison ran.
            if (baseline.IntegritySha256 != _projectPackages?.ComparisonReference?.IntegritySha256
                || latest.IntegritySha256 != _projectPackages?.LatestReferenceTest?.IntegritySha256)
                return;

            _runComparison = comparison;
            string reportPath = Path.Combine(
                _workspacePaths.SaveDirectory,
                "Reports",
                "PlantTestComparison",
                $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{ProjectPortableEnvironment.Digest(latest.RunId).Substring(0, 12)}");
            // The report file is named after the latest run's digest, not the baseline's.
            _runComparisonReportPath = ProjectRunComparisonReport.Save(reportPath, comparison);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            PortableProjectStatus = ex.Message;
            PortableProjectStatusBrush = "#C62828";
        }
        finally
        {
            _isComparingRuns = false;
            RefreshRunComparison();
        }
    }

    [RelayCommand(CanExecute = nameof(HasRunComparisonReport))]
    private void OpenRunComparisonReport()
    {
        // Opens the saved comparison report with the shell's default handler for the path.
        Process.Start(new ProcessStartInfo(_runComparisonReportPath) { UseShellExecute = true });
    }

    [RelayCommand(CanExecute = nameof(CanUseLatestComparisonReference))]
    private void UseLatestComparisonReference()
    {
        if (_projectPackages == null)
            return;

        ProjectPackageOperationResult result = _projectPackages.UseLatestComparisonReference();
        // The package operation result is applied first; on success the status is replaced with
        // the localized text, using the result's own message as fallback.
        ApplyPackageResult(result);
        if (result.Succeeded)
            PortableProjectStatus = LocalizationResourceHelper.GetString(
                "Portable_ComparisonReferenceChanged", result.Message);
    }
}
