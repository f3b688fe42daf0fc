/*
 * Holds the bindable state of the Plant Test analysis screen and the flags that decide which of
 * its actions are available. The state includes the lists shown in the view, status and axis-label
 * strings, load-profile and response inputs, and point collections and marker geometries for each
 * trend chart. The constructor rejects missing analysis, replay or tuning services and fills in
 * default instances for some optional services. Other optional services stay null, and the Can
 * flags that use them report false. The constructor then seeds the tuning profiles and load
 * references and, when a job service is present, restores the latest persisted tuning job and
 * starts a one-second poll. SetUnitSystem converts the displayed candidates and rebuilds the
 * trends for a new unit system, and the Can and Has properties combine the selected run, the busy
 * state and the job state to enable or disable commands.
 */
using System.Collections.ObjectModel;
using TelteRex.Services;
using TelteRex.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;   // PointCollection

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Run summaries keyed by evidence folder path, compared without regard to case, so two
    /// spellings of one folder share an entry. CanGenerateExternalControllerReport looks up the
    /// selected run here, and a run with no entry cannot produce a report.
    /// </summary>
    private readonly Dictionary<string, PlantTestEvidenceRunSummary> _summaries =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Compared without regard to case, so a folder added again with different casing counts once.
    /// </summary>
    private readonly HashSet<string> _verifiedReplayDirectories = new(StringComparer.OrdinalIgnoreCase);
    private string _lastExportedProposalPath = string.Empty;
    /// <summary>
    /// HasTuningJob is true whenever this is non-blank. The constructor fills it from the latest
    /// persisted job, so a job left over from an earlier session is visible at once.
    /// </summary>
    private string _activeJobDirectory = string.Empty;
    private string _loadedJobResultPath = string.Empty;
    private string _currentStudyEvidenceDirectory = string.Empty;
    /// <summary>
    /// SetUnitSystem rebuilds the vessel trend only when this is non-blank, which avoids a refresh
    /// before any vessel evidence is loaded.
    /// </summary>
    private string _vesselEvidenceDirectory = string.Empty;
    private string _controllerEvidenceDirectory = string.Empty;

    /// <summary>
    /// HasRuns is derived from this collection's count rather than stored.
    /// </summary>
    public ObservableCollection<PlantTestAnalysisRunItem> Runs { get; } = new();
    public ObservableCollection<PlantTestAnalysisFinding> Findings { get; } = new();
    public ObservableCollection<PlantTestExternalControllerCorrelationItem> ExternalControllerCorrelations { get; } = new();
    public ObservableCollection<PlantTestAnalysisMetricComparisonItem> MetricComparison { get; } = new();
    public ObservableCollection<PlantTestAnalysisParameterComparisonItem> ParameterComparison { get; } = new();
    public ObservableCollection<PlantTestParameterImportanceResult> ParameterImportance { get; } = new();
    public ObservableCollection<PlantTestTuningCandidateResult> TuningCandidates { get; } = new();
    public ObservableCollection<PlantTestCandidateParameterDeltaItem> CandidateParameterDeltas { get; } = new();
    public ObservableCollection<PlantLoadReferenceEstimate> LoadReferences { get; } = new();
    public ObservableCollection<PlantTestTuningJobHistoryItem> TuningJobHistory { get; } = new();
    public ObservableCollection<PlantTestVesselTrendOption> VesselOptions { get; } = new();
    public ObservableCollection<PlantTestTuningSearchLimits> TuningSearchProfiles { get; } = new();
    public ObservableCollection<PlantTestTuningObjectiveWeights> TuningObjectiveProfiles { get; } = new();
    public ObservableCollection<PlantTestResponseEventResult> ResponseEvents { get; } = new();
    public ObservableCollection<PlantTestControllerInputOption> ControllerInputOptions { get; } = new();
    public ObservableCollection<PlantTestControllerEventResult> ControllerEvents { get; } = new();
    public ObservableCollection<PlantTestThermalEventResult> ThermalEvents { get; } = new();
    public ObservableCollection<PlantTestAnalysisWorkflowStep> WorkflowSteps { get; } = new();
    public ObservableCollection<PlantTestTuningDraftChange> ProposalDraftChanges { get; } = new();
    public ObservableCollection<PlantTestPhaseDefinition> LoadTimelinePhases { get; } = new();

    /// <summary>
    /// Each status string starts as a hint for the next step the user should take, and the workflow
    /// code replaces it as work progresses.
    /// </summary>
    [ObservableProperty]
    private string _status = "Add one or more completed Plant Test evidence folders to compare behavior.";

    [ObservableProperty]
    private string _externalControllerStatus = "Select an evidence run, then attach its external controller Modbus CSV for timestamp correlation.";

    [ObservableProperty]
    private string _externalControllerAcceptanceState = "Not available";

    [ObservableProperty]
    private string _externalControllerAcceptanceSummary = "Attach an external controller log to evaluate three-compressor field acceptance.";

    [ObservableProperty]
    private string _externalControllerRecommendedAction = "Start controller logging before the Plant Test so cumulative counters have a baseline row.";

    /// <summary>
    /// The default text says the external-controller gate adds no restriction of its own until a
    /// log is evaluated.
    /// </summary>
    [ObservableProperty]
    private string _externalControllerTuningGate = "Not evaluated · existing evidence and replay gates apply.";

    [ObservableProperty]
    private string _externalControllerReportPath = string.Empty;

    [ObservableProperty]
    private string _replayStatus = "Replay has not been checked for the selected run.";

    [ObservableProperty]
    private string _objectiveSummary = "Tuning objective: water-side capacity follows scheduled load. Proposals remain draft-only.";

    [ObservableProperty]
    private string _proposalSummary = "Run a validated study to create a reviewable draft proposal.";

    [ObservableProperty]
    private string _workflowSummary = "Next gate: complete a Plant Test and add its Evidence V2 folder.";

    [ObservableProperty]
    private string _runSetSummary =
        "No calibration run is assigned. Add replay-compatible evidence, then assign explicit calibration and validation roles.";

    [ObservableProperty]
    private string _proposalImportStatus = "Preview a validated proposal before opening a separate System draft.";

    /// <summary>
    /// Load-profile inputs start at a 1000 m² floor, a 100 W/m² peak density, a 20% base, 15%
    /// steps, a 5%/min ramp and 300 s of observation per phase. All of these remain editable
    /// engineering assumptions.
    /// </summary>
    [ObservableProperty]
    private double _loadProfileFloorAreaSquareMeters = 1000d;

    [ObservableProperty]
    private double _loadProfilePeakDensityWattsPerSquareMeter = 100d;

    [ObservableProperty]
    private double _loadProfileBasePercent = 20d;

    [ObservableProperty]
    private double _loadProfileStepPercent = 15d;

    [ObservableProperty]
    private double _loadProfileRampPercentPerMinute = 5d;

    [ObservableProperty]
    private double _loadProfileObservationSeconds = 300d;

    [ObservableProperty]
    private string _loadTimelineStatus = "Select a reference and generate a new unsaved Plant Test timeline draft.";

    [ObservableProperty]
    private string _loadTimelineWarnings = "Every assumption remains an engineering input to review.";

    /// <summary>
    /// The 6 h default matches the "6 h budget" timing text below. CanStartTuningJob accepts only
    /// 0.05 h to 168 h, which is 3 minutes to 7 days.
    /// </summary>
    [ObservableProperty]
    private double _jobTimeBudgetHours = 6d;

    /// <summary>
    /// This default matches the Balanced search profile and CapacityTracking objective that the
    /// constructor selects. The constructor rebuilds the text from the stored request when an
    /// earlier job exists.
    /// </summary>
    [ObservableProperty]
    private string _tuningJobResourceSummary =
        "Balanced search · Capacity tracking objective · single-thread worker · no cooldown";

    [ObservableProperty]
    private string _tuningJobState = "No job";

    [ObservableProperty]
    private string _tuningJobStatus = "Select replay-compatible evidence to start a persisted offline tuning job.";

    /// <summary>
    /// Counters and timing hold placeholder text until ApplyJobProgress reports real progress.
    /// </summary>
    [ObservableProperty]
    private string _tuningJobCounters = "0 completed · 0 reused";

    [ObservableProperty]
    private string _tuningJobTiming = "6 h budget";

    [ObservableProperty]
    private string _tuningJobFolder = string.Empty;

    /// <summary>
    /// Trend lines are held as PointCollections. Assigning a new collection raises a property
    /// change, so the bound line redraws.
    /// </summary>
    [ObservableProperty]
    private PointCollection _scheduledLoadTrendPoints = new();

    [ObservableProperty]
    private PointCollection _recordedCapacityTrendPoints = new();

    [ObservableProperty]
    private PointCollection _candidateCapacityTrendPoints = new();

    [ObservableProperty]
    private PointCollection _candidateErrorTrendPoints = new();

    [ObservableProperty]
    private string _trendStatus = "Select a tuning candidate to build the time-response comparison.";

    [ObservableProperty]
    private string _trendCapacityRange = "Capacity (kW)";

    [ObservableProperty]
    private string _trendErrorRange = "Candidate error (kW)";

    [ObservableProperty]
    private string _trendTimeRange = "Elapsed time (s)";

    [ObservableProperty]
    private double _responseLiquidDensityKgPerCubicMeter = 1000d;

    [ObservableProperty]
    private double _responseAllowableTemperatureDeviationKelvin = 1d;

    [ObservableProperty]
    private string _responseEventStatus = "Select a tuning candidate to analyze scheduled load changes.";

    [ObservableProperty]
    private PointCollection _controllerScheduledPercentTrendPoints = new();

    [ObservableProperty]
    private PointCollection _controllerCommandPercentTrendPoints = new();

    [ObservableProperty]
    private PointCollection _controllerScheduledCapacityTrendPoints = new();

    [ObservableProperty]
    private PointCollection _controllerCommandCapacityTrendPoints = new();

    [ObservableProperty]
    private PointCollection _controllerRecordedCapacityTrendPoints = new();

    [ObservableProperty]
    private PointCollection _controllerCandidateCapacityTrendPoints = new();

    [ObservableProperty]
    private PointCollection _controllerQualityTrendPoints = new();

    /// <summary>
    /// Marker geometries start as Geometry.Empty, so marker paths draw nothing until events are
    /// found.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.Geometry _controllerEventMarkerGeometry = System.Windows.Media.Geometry.Empty;

    [ObservableProperty]
    private System.Windows.Media.Geometry _controllerStaleMarkerGeometry = System.Windows.Media.Geometry.Empty;

    [ObservableProperty]
    private System.Windows.Media.Geometry _controllerConflictMarkerGeometry = System.Windows.Media.Geometry.Empty;

    [ObservableProperty]
    private System.Windows.Media.Geometry _controllerOwnershipChangeMarkerGeometry = System.Windows.Media.Geometry.Empty;

    [ObservableProperty]
    private System.Windows.Media.Geometry _controllerSupersededClaimMarkerGeometry = System.Windows.Media.Geometry.Empty;

    [ObservableProperty]
    private string _controllerStatus = "Select a tuning candidate with replay-compatible controller-input evidence.";

    [ObservableProperty]
    private string _controllerCommandRange = "Scheduled load / controller command (%)";

    [ObservableProperty]
    private string _controllerCapacityRange = "Capacity (kW)";

    /// <summary>
    /// The quality trend plots each input-quality state as a level from 0 to 4, and this label
    /// gives the key for that axis.
    /// </summary>
    [ObservableProperty]
    private string _controllerQualityRange = "Quality: Config 0 · Disabled 1 · Invalid 2 · Stale 3 · Good 4";

    [ObservableProperty]
    private string _controllerOwnershipRange = "Selected-input ownership: not captured";

    [ObservableProperty]
    private string _controllerTimeRange = "Elapsed time (s)";

    [ObservableProperty]
    private PointCollection _thermalEnteringTrendPoints = new();

    [ObservableProperty]
    private PointCollection _thermalRecordedLeavingTrendPoints = new();

    [ObservableProperty]
    private PointCollection _thermalCandidateLeavingTrendPoints = new();

    [ObservableProperty]
    private PointCollection _thermalSetpointTrendPoints = new();

    [ObservableProperty]
    private PointCollection _thermalFlowTrendPoints = new();

    [ObservableProperty]
    private System.Windows.Media.Geometry _thermalEventMarkerGeometry = System.Windows.Media.Geometry.Empty;

    [ObservableProperty]
    private string _thermalStatus = "Select a tuning candidate to build synchronized water-side evidence.";

    [ObservableProperty]
    private string _thermalTemperatureRange = "Evaporator water temperature (°C)";

    [ObservableProperty]
    private string _thermalFlowRange = "Evaporator flow (kg/s)";

    [ObservableProperty]
    private string _thermalTimeRange = "Elapsed time (s)";

    [ObservableProperty]
    private PointCollection _vesselLevelTrendPoints = new();

    [ObservableProperty]
    private PointCollection _vesselMassFlowInTrendPoints = new();

    [ObservableProperty]
    private PointCollection _vesselMassFlowOutTrendPoints = new();

    [ObservableProperty]
    private PointCollection _vesselNetMassFlowTrendPoints = new();

    [ObservableProperty]
    private PointCollection _vesselBoundaryResidualTrendPoints = new();

    [ObservableProperty]
    private string _vesselStatus = "Select evidence containing canonical refrigerant-vessel signals.";

    [ObservableProperty]
    private string _vesselLevelRange = "Level 0–100%";

    [ObservableProperty]
    private string _vesselFlowRange = "Mass flow (kg/s)";

    [ObservableProperty]
    private string _vesselNetFlowRange = "Net mass flow (kg/s)";

    /// <summary>
    /// The default notes that the boundary residual has not been recorded, so an empty residual
    /// trace is expected.
    /// </summary>
    [ObservableProperty]
    private string _vesselBoundaryResidualRange = "Boundary residual (kg) · not recorded";

    [ObservableProperty]
    private string _vesselTimeRange = "Elapsed time (s)";

    /// <summary>
    /// Only analysis, replay and tuning are required. The remaining services default to null so the
    /// view model can be built with just the features that are available.
    /// </summary>
    public PlantTestAnalysisViewModel(
        PlantTestAnalysisService analysis,
        PlantTestReplayService replay,
        PlantTestTuningStudyService tuning,
        PlantLoadReferenceEstimatorService loadReferences = null,
        PlantTestTuningJobService jobs = null,
        PlantTestTuningTrendService trends = null,
        PlantTestResponseEventService responseEventAnalysis = null,
        PlantTestControllerEvidenceService controllerEvidence = null,
        PlantTestThermalEvidenceService thermalEvidence = null,
        PlantTestVesselTrendService vessels = null,
        PlantTestTuningProposalImportService proposalImports = null,
        PlantLoadTimelineDraftService loadTimelineDrafts = null,
        ExternalControllerModbusLogService externalControllerLogs = null,
        ExternalControllerModbusAcceptanceReportService externalControllerReports = null)
    {
        // A null required service throws ArgumentNullException before any state is set up. The
        // external-controller, response-event and thermal services fall back to new default
        // instances.
        _analysis = analysis ?? throw new ArgumentNullException(nameof(analysis));
        _externalControllerLogs = externalControllerLogs ?? new ExternalControllerModbusLogService();
        _externalControllerReports = externalControllerReports ?? new ExternalControllerModbusAcceptanceReportService();
        _replay = replay ?? throw new ArgumentNullException(nameof(replay));
        _tuning = tuning ?? throw new ArgumentNullException(nameof(tuning));
        // Jobs, trends, controller evidence, vessels, proposal imports and timeline drafts may
        // stay null. CanStartTuningJob, CanPreviewProposalDraft and CanGenerateLoadTimeline check
        // the ones they use and report false when they are null.
        _jobs = jobs;
        _trends = trends;
        _responseEventAnalysis = responseEventAnalysis ?? new PlantTestResponseEventService();
        _controllerEvidence = controllerEvidence;
        _thermalEvidence = thermalEvidence ?? new PlantTestThermalEvidenceService();
        _vessels = vessels;
        _proposalImports = proposalImports;
        _loadTimelineDrafts = loadTimelineDrafts;

        // The list is filled before a profile is selected, because First searches this collection.
        // First throws InvalidOperationException if the list has no Balanced profile, and the
        // objective selection below behaves the same way for CapacityTracking.
        foreach (var searchProfile in PlantTestTuningSearchProfiles.All)
            TuningSearchProfiles.Add(searchProfile);
        SelectedTuningSearchProfile = TuningSearchProfiles.First(
            item => item.Profile == PlantTestTuningSearchProfile.Balanced);

        foreach (var objectiveProfile in PlantTestTuningObjectiveProfiles.All)
            TuningObjectiveProfiles.Add(objectiveProfile);
        SelectedTuningObjectiveProfile = TuningObjectiveProfiles.First(
            item => item.Profile == PlantTestTuningObjectiveProfile.CapacityTracking);

        // A missing estimator is replaced by a default instance for this call only. If no
        // references are returned, SelectedLoadReference is null and CanGenerateLoadTimeline stays
        // false.
        foreach (var reference in (loadReferences ?? new PlantLoadReferenceEstimatorService())
                     .CreateScreeningReferences(1000d))
            LoadReferences.Add(reference);
        SelectedLoadReference = LoadReferences.FirstOrDefault();

        // The job poller exists only when a job service was supplied, so without one no timer
        // runs.
        if (_jobs != null)
        {
            // A DispatcherTimer ticks on the dispatcher of the thread that creates it.
            // RefreshTuningJob therefore runs there every second, at Background priority, and can
            // update the bound collections directly.
            _jobPoller = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1d)
            };
            _jobPoller.Tick += (_, _) => RefreshTuningJob();
            // This restores the most recent persisted job. The summary is rebuilt from that job's
            // request, for example "<search summary> · <objective summary> · single-thread worker
            // · cooldown 250 ms", and its stored progress is applied before polling starts.
            var latestJob = _jobs.FindLatestJob();
            if (latestJob != null)
            {
                _activeJobDirectory = latestJob.JobDirectory;
                TuningJobResourceSummary =
                    $"{PlantTestTuningSearchProfiles.Resolve(latestJob.Request.SearchProfile).Summary} · " +
                    $"{PlantTestTuningObjectiveProfiles.Resolve(latestJob.Request.ObjectiveProfile).Summary} · " +
                    $"single-thread worker · cooldown {latestJob.Request.InterEvaluationDelayMilliseconds} ms";
                ApplyJobProgress(latestJob.Progress);
            }
            RefreshTuningJobHistory();
            // The timer starts only after the history and any restored job are applied, so its
            // first tick refreshes a screen that is already filled in.
            _jobPoller.Start();
        }
        // This runs whether or not a job service exists, so the workflow steps are always filled
        // in at startup.
        RefreshWorkflow();
    }

    /// <summary>
    /// The fixed logical plot area is 1000 wide by 126 high.
    /// </summary>
    public double TrendPlotWidth => 1000d;
    public double TrendPlotHeight => 126d;
    public string AnalysisDisplayUnitName => _displayUnitSystem.ToString();
    public string CapacityDisplayUnit => SystemPointDisplayFormatter.PowerSymbol(
        _displayUnitSystem);
    public string TemperatureDisplayUnit => SystemPointDisplayFormatter.TemperatureSymbol(
        _displayUnitSystem);
    public string FlowDisplayUnit => SystemPointDisplayFormatter.MassFlowSymbol(
        _displayUnitSystem);
    /// <summary>
    /// The mass unit is chosen inline as lb for Imperial and kg for any other unit system.
    /// </summary>
    public string MassDisplayUnit => _displayUnitSystem == SystemPointDisplayUnitSystem.Imperial
        ? "lb"
        : "kg";

    public void SetUnitSystem(SystemPointDisplayUnitSystem unitSystem)
    {
        // The early return skips the rebuild of candidates, trends and the vessel chart when the
        // unit system is unchanged.
        if (_displayUnitSystem == unitSystem)
            return;
        _displayUnitSystem = unitSystem;
        // These unit properties have no backing field of their own, so their change notifications
        // are raised here after the shared unit field changes.
        OnPropertyChanged(nameof(AnalysisDisplayUnitName));
        OnPropertyChanged(nameof(CapacityDisplayUnit));
        OnPropertyChanged(nameof(TemperatureDisplayUnit));
        OnPropertyChanged(nameof(FlowDisplayUnit));
        OnPropertyChanged(nameof(MassDisplayUnit));
        // Convert ordinary candidate units and reselect the same candidate so
        // the retained private trace coordinates are regenerated immediately.
        var selected = SelectedTuningCandidate;
        // The list is copied before Clear so the same candidate instances can be converted and
        // added back. Re-adding them makes bound lists rebuild their rows with the converted
        // values.
        var candidates = TuningCandidates.ToArray();
        foreach (var candidate in candidates)
            ApplyCandidateDisplay(candidate);
        TuningCandidates.Clear();
        foreach (var candidate in candidates)
            TuningCandidates.Add(candidate);
        SelectedTuningCandidate = selected;
        UpdateProposalSummary();
        // Without a current trend, the charts are cleared back to the prompt text rather than left
        // in the old units.
        if (_currentTrend != null)
            ApplyCandidateTrend(_currentTrend);
        else
            ClearCandidateTrend("Select a tuning candidate to build the time-response comparison.");
        // The currently selected vessel signal id is passed so the same signal is shown again.
        // When no option is selected, null is passed.
        if (!string.IsNullOrWhiteSpace(_vesselEvidenceDirectory))
            RefreshVesselTrendAsync(SelectedVesselOption?.SignalId);
    }

    public bool HasRuns => Runs.Count > 0;
    public bool HasSelectedRun => SelectedRun != null;
    public bool IsIdle => !IsBusy;
    public bool CanRemoveSelected => SelectedRun != null && !IsBusy;
    public bool CanImportExternalControllerLog => SelectedRun != null && !IsBusy;

    /// <summary>
    /// The selected run must have a stored summary whose external-controller acceptance state is
    /// something other than NotAvailable. If the lookup fails, the result is false.
    /// </summary>
    public bool CanGenerateExternalControllerReport =>
        SelectedRun != null &&
        !IsBusy &&
        _summaries.TryGetValue(SelectedRun.EvidenceDirectory, out var summary) &&
        summary.ExternalControllerAcceptance.State !=
            PlantTestModbusAcceptanceState.NotAvailable;

    /// <summary>
    /// The run set is locked while a tuning job is active, so a running job's calibration and
    /// validation roles cannot change under it.
    /// </summary>
    public bool CanEditRunSet => SelectedRun != null && !IsBusy && !HasActiveTuningJob;
    public bool CanTuneSelected => IsStudyRunSetReady && !IsBusy && !HasActiveTuningJob;
    public bool CanExportProposal => _lastProposal != null && !IsBusy;

    public bool CanPreviewProposalDraft =>
        _proposalImports != null &&
        CalibrationRun != null &&
        !IsBusy;

    /// <summary>
    /// A draft can be opened only after a preview has succeeded and produced a graph. A failed
    /// preview, or one with no graph, keeps this false.
    /// </summary>
    public bool CanOpenProposalDraft =>
        _lastDraftImportPreview?.Succeeded == true &&
        _lastDraftImportPreview.DraftGraph != null &&
        !IsBusy;

    public bool CanGenerateLoadTimeline =>
        _loadTimelineDrafts != null &&
        CalibrationRun != null &&
        SelectedLoadReference != null &&
        !IsBusy;

    /// <summary>
    /// This follows the same rule for load timelines: the plan must come from a successful preview.
    /// </summary>
    public bool CanOpenLoadTimelineDraft =>
        _lastLoadTimelinePreview?.Succeeded == true &&
        _lastLoadTimelinePreview.DraftPlan != null &&
        !IsBusy;

    public bool HasTuningJob => !string.IsNullOrWhiteSpace(_activeJobDirectory);

    /// <summary>
    /// Only these five states count as active. Any other state, or no state at all, leaves the run
    /// set editable and lets a new job start.
    /// </summary>
    public bool HasActiveTuningJob => CurrentTuningJobState is
        PlantTestTuningJobState.Pending or
        PlantTestTuningJobState.Starting or
        PlantTestTuningJobState.Running or
        PlantTestTuningJobState.Paused or
        PlantTestTuningJobState.CancelRequested;

    /// <summary>
    /// All conditions must hold. The budget must be a finite 0.05 h to 168 h, the cooldown must be
    /// 0 ms to 5000 ms, and both profiles must be selected. For example, a budget of 0.04 h or a
    /// cooldown of 6000 ms disables the start action.
    /// </summary>
    public bool CanStartTuningJob =>
        _jobs != null &&
        CanTuneSelected &&
        !HasActiveTuningJob &&
        SelectedTuningSearchProfile != null &&
        double.IsFinite(JobTimeBudgetHours) &&
        SelectedTuningObjectiveProfile != null &&
        JobTimeBudgetHours is >= 0.05 and <= 168 &&
        JobInterEvaluationDelayMilliseconds is >= 0 and <= 5000;

    /// <summary>
    /// Pausing is offered only while a job is Running. Pending, Starting and Paused jobs cannot be
    /// paused.
    /// </summary>
    public bool CanPauseTuningJob => CurrentTuningJobState == PlantTestTuningJobState.Running;
}
