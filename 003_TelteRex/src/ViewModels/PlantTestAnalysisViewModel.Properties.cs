/*
 * Holds the view model's bindable state: selections, busy flag, status texts, load-profile inputs
 * and tuning-job readouts. Each [ObservableProperty] field makes the CommunityToolkit source
 * generator emit a public property named without the underscore and with a capital first letter
 * (_isBusy becomes IsBusy). That property's setter raises PropertyChanging and PropertyChanged
 * only when the new value differs, so bound views refresh just on real changes. The class must
 * stay partial and derive from ObservableObject for the generated members to compile.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public partial class PlantTestAnalysisViewModel : ObservableObject
{
    /// <summary>
    /// Nullable, so the generated SelectedLoadReference can be cleared, and clearing it still
    /// notifies bindings.
    /// </summary>
    [ObservableProperty]
    private Models.PlantLoadReferenceEstimate? _selectedLoadReference;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private string _externalControllerStatus;

    [ObservableProperty]
    private string _externalControllerAcceptanceState;

    [ObservableProperty]
    private string _externalControllerAcceptanceSummary;

    [ObservableProperty]
    private string _externalControllerRecommendedAction;

    [ObservableProperty]
    private string _externalControllerTuningGate;

    [ObservableProperty]
    private string _externalControllerReportPath;

    [ObservableProperty]
    private string _replayStatus;

    [ObservableProperty]
    private string _objectiveSummary;

    [ObservableProperty]
    private string _proposalSummary;

    [ObservableProperty]
    private string _workflowSummary;

    [ObservableProperty]
    private string _runSetSummary;

    [ObservableProperty]
    private string _proposalImportStatus;

    /// <summary>
    /// For each of these load-profile fields the generator also emits partial
    /// OnXChanging/OnXChanged hooks, which another part of this partial class can implement to
    /// react to edits.
    /// </summary>
    [ObservableProperty]
    private double _loadProfileFloorAreaSquareMeters;

    [ObservableProperty]
    private double _loadProfilePeakDensityWattsPerSquareMeter;

    [ObservableProperty]
    private double _loadProfileBasePercent;

    [ObservableProperty]
    private double _loadProfileStepPercent;

    [ObservableProperty]
    private double _loadProfileRampPercentPerMinute;

    [ObservableProperty]
    private double _loadProfileObservationSeconds;

    [ObservableProperty]
    private string _loadTimelineStatus;

    [ObservableProperty]
    private string _loadTimelineWarnings;

    [ObservableProperty]
    private double _jobTimeBudgetHours;

    [ObservableProperty]
    private Models.PlantTestTuningSearchLimits? _selectedTuningSearchProfile;

    [ObservableProperty]
    private Models.PlantTestTuningObjectiveWeights? _selectedTuningObjectiveProfile;

    /// <summary>
    /// Being an int, this delay is set in whole milliseconds only.
    /// </summary>
    [ObservableProperty]
    private int _jobInterEvaluationDelayMilliseconds;

    [ObservableProperty]
    private string _tuningJobResourceSummary;

    [ObservableProperty]
    private string _tuningJobState;

    [ObservableProperty]
    private string _tuningJobStatus;

    [ObservableProperty]
    private string _tuningJobCounters;

    [ObservableProperty]
    private string _tuningJobTiming;

    [ObservableProperty]
    private string _tuningJobFolder;
}
