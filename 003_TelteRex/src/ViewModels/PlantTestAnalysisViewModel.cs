/*
 * Holds the state of a WPF view model for analysing plant test runs: the analysis, replay, tuning,
 * trend, evidence and draft-import services, a dispatcher timer, request counters and suppression
 * flags, and the last proposal, trend and draft previews. The CommunityToolkit generator turns
 * each [ObservableProperty] field into a public property that raises change notifications for
 * bindings. Three events pass a node name or a draft preview to their subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;
using PidLab.Core;

namespace TelteRex.ViewModels
{
    /// <summary>
    /// Historian/run inventory and offline analysis boundary for plant test execution runs.
    /// </summary>
    public partial class PlantTestAnalysisViewModel : ObservableObject
    {
        private readonly PlantTestAnalysisService _analysis = new();
        private readonly ExternalControllerModbusLogService _externalControllerLogs = new();
        private readonly ExternalControllerModbusAcceptanceReportService _externalControllerReports = new();
        /// <summary>
        /// These services are readonly and have no initializer here, so they can only be set during
        /// construction; the others are created inline.
        /// </summary>
        private readonly PlantTestReplayService _replay;
        private readonly PlantTestTuningStudyService _tuning;
        private readonly PlantTestTuningJobService _jobs;
        private readonly PlantTestTuningTrendService _trends;
        private readonly PlantTestResponseEventService _responseEventAnalysis = new();
        private readonly PlantTestControllerEvidenceService _controllerEvidence = new();
        private readonly PlantTestThermalEvidenceService _thermalEvidence = new();
        private readonly PlantTestVesselTrendService _vessels = new();
        private readonly PlantTestTuningProposalImportService _proposalImports;
        private readonly PlantLoadTimelineDraftService _loadTimelineDrafts;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread it belongs to, so tick work can
        /// update bound properties without marshalling.
        /// </summary>
        private readonly DispatcherTimer _jobPoller;
        private PlantTestTuningProposal? _lastProposal;
        private bool _hasValidatedStudy;
        private int _lastIndependentValidationRunCount;
        private bool _autoLoadActiveJobResult;
        private int _trendRequestVersion;
        private int _controllerRequestVersion;
        private int _vesselRequestVersion;
        private bool _suppressControllerSelection;
        private bool _suppressVesselSelection;
        private PlantTestTuningTrendResult? _currentTrend;
        /// <summary>
        /// DateTime.MinValue is earlier than every real UTC time, so before the first refresh any
        /// elapsed-time check against it sees a very large gap.
        /// </summary>
        private DateTime _lastHistoryRefreshUtc = DateTime.MinValue;
        private PlantTestTuningDraftImportPreview? _lastDraftImportPreview;
        private bool _proposalDraftOpened;
        private PlantLoadTimelineDraftPreview? _lastLoadTimelinePreview;
        private SystemPointDisplayUnitSystem _displayUnitSystem = SystemPointDisplayUnitSystem.Metric;

        /// <summary>
        /// Each field below becomes a generated public property, for example selectedRun becomes
        /// SelectedRun, and it raises PropertyChanged only when the new value differs.
        /// </summary>
        [ObservableProperty] private PlantTestAnalysisRunItem? selectedRun;
        [ObservableProperty] private PlantTestTuningCandidateResult? selectedTuningCandidate;
        [ObservableProperty] private PlantTestTuningJobHistoryItem? selectedTuningJobHistory;
        [ObservableProperty] private PlantTestVesselTrendOption? selectedVesselOption;
        [ObservableProperty] private PlantTestControllerInputOption? selectedControllerInput;
        [ObservableProperty] private PlantLoadReferenceEstimate? selectedLoadReference;
        [ObservableProperty] private bool isBusy;
        /// <summary>
        /// The search limits and the objective weights both start from the Balanced profile, which
        /// is resolved once when the instance is created.
        /// </summary>
        [ObservableProperty] private PlantTestTuningSearchLimits selectedTuningSearchProfile = PlantTestTuningSearchProfiles.Resolve(PlantTestTuningSearchProfile.Balanced);
        [ObservableProperty] private PlantTestTuningObjectiveWeights selectedTuningObjectiveProfile = PlantTestTuningObjectiveProfiles.Resolve(PlantTestTuningObjectiveProfile.Balanced);
        /// <summary>
        /// The default pause between job evaluations is 25 milliseconds.
        /// </summary>
        [ObservableProperty] private int jobInterEvaluationDelayMilliseconds = 25;
        [ObservableProperty] private PlantTestTuningJobState? currentTuningJobState;
        [ObservableProperty] private bool hasCandidateTrend;
        [ObservableProperty] private double responseLoopVolumeCubicMeters;
        [ObservableProperty] private bool hasResponseEvents;
        [ObservableProperty] private bool hasControllerEvidence;
        [ObservableProperty] private bool isControllerCommandNormalized;
        [ObservableProperty] private bool hasThermalEvidence;
        [ObservableProperty] private bool hasVesselTrend;
        /// <summary>
        /// These events default to null, so nothing is notified until a handler subscribes.
        /// </summary>
        public event Action<string>? SignalLogicNodeFocusRequested;
        public event Action<PlantTestTuningDraftImportPreview>? TuningDraftOpenRequested;
        public event Action<PlantLoadTimelineDraftPreview>? LoadTimelineDraftOpenRequested;
    }
}
