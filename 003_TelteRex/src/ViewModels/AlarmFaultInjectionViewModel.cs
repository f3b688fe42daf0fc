using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// The Alarm / Fault Injection wizard: equipment and scenario (step 0), point (1), timing and
/// value (2), expected response and acceptance (3) and preview (4), then a plan draft or an
/// immediate manual run. Text fields keep what was typed until BuildDraft parses them, so closing
/// and reopening never loses edits. The project's context is read only on open and on availability
/// refreshes; bindings use that captured copy.
/// </summary>
public sealed partial class AlarmFaultInjectionViewModel : ObservableObject
{
    private const int PreviewStep = 4;
    private readonly ILicenseService _license;
    private readonly Func<AlarmFaultInjectionContext> _context;
    private readonly Func<IReadOnlyList<AlarmFaultInjectionDraft>> _drafts;
    private readonly Func<AlarmFaultInjectionDraft, string> _saveDraft;
    private readonly Func<string, bool> _removeDraft;
    private readonly Func<bool> _canEdit;
    private readonly Action _savePlan;
    private readonly Func<AlarmFaultInjectionDraft, string>? _pointName;
    private readonly Dictionary<string, bool> _allowed = new(StringComparer.Ordinal);
    private AlarmFaultInjectionContext _captured = new(string.Empty, string.Empty, false, []);
    private AlarmFaultInjectionRuntimeService? _runtime;
    private string _draftId = Guid.NewGuid().ToString("N");
    private bool _wasInjectionActive;
    private PlantFaultInjectionCoordinator? _coordinator;

    /// <summary>
    /// Resolved by the container: drafts live in the Plant Test plan, edits are allowed while the
    /// Plant Test may be edited, and the manual runtime is attached at once. The Plant Test process
    /// timeline follows this wizard's manual runs and the plant injection coordinator.
    /// </summary>
    public AlarmFaultInjectionViewModel(ILicenseService license, AlarmFaultInjectionDraftService drafts,
        AlarmFaultInjectionRuntimeService runtime, PlantTestWorkspaceViewModel plantTest,
        PlantFaultInjectionCoordinator? coordinator = null)
        : this(license, drafts.CaptureContext, () => plantTest.InjectionDrafts,
            draft => plantTest.InjectionDrafts.Any(item => item.Id == draft.Id)
                ? plantTest.ReplaceInjectionDraft(draft)
                : plantTest.AddInjectionDraft(draft),
            plantTest.RemoveInjectionDraft, () => plantTest.CanEdit, () => plantTest.SavePlanCommand.Execute(null))
    {
        AttachRuntime(runtime);
        plantTest.InjectionDraftsChanged += (_, _) => OnPropertyChanged(nameof(Drafts));
        plantTest.Process.Attach(this, runtime);
        _coordinator = coordinator;
        if (coordinator is not null)
            plantTest.Process.AttachCoordinator(coordinator);
    }

    /// <summary>
    /// saveDraft adds or replaces a draft by Id and returns an empty string or the reason it was
    /// refused; canEdit says whether plan drafts may change now; pointName, when given, names the
    /// draft's point on the graph.
    /// </summary>
    public AlarmFaultInjectionViewModel(
        ILicenseService license,
        Func<AlarmFaultInjectionContext> context,
        Func<IReadOnlyList<AlarmFaultInjectionDraft>> drafts,
        Func<AlarmFaultInjectionDraft, string> saveDraft,
        Func<string, bool> removeDraft,
        Func<bool> canEdit,
        Action savePlan,
        Func<AlarmFaultInjectionDraft, string>? pointName = null)
    {
        _license = license;
        _context = context;
        _drafts = drafts;
        _saveDraft = saveDraft;
        _removeDraft = removeDraft;
        _canEdit = canEdit;
        _savePlan = savePlan;
        _pointName = pointName;
        Graph = new InjectionGraphViewModel(BuildDraft, () => CanEdit, EditMarker, LoadDraft,
            () => _pointName?.Invoke(BuildDraft()) ?? SelectedPoint?.DisplayName ?? string.Empty);
        Results = new InjectionResultsViewModel(Graph, () => HasAccess);
        _license.LicenseChanged += (_, _) =>
        {
            // Losing the licence closes the wizard; its edits stay for the next licensed open.
            if (!HasAccess)
                IsOpen = false;
            RefreshAvailability();
        };
    }

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private int _step;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private int _selectedResultsTab;
    [ObservableProperty] private string _targetValue = string.Empty;
    [ObservableProperty] private string _startSeconds = "0";
    [ObservableProperty] private string _transitionInSeconds = "5";
    [ObservableProperty] private string _holdSeconds = "15";
    [ObservableProperty] private string _returnSeconds = "5";
    [ObservableProperty] private string _deadlineSeconds = "10";
    [ObservableProperty] private AlarmFaultTransitionShape _entryShape = AlarmFaultTransitionShape.Smooth;
    [ObservableProperty] private AlarmFaultTransitionShape _returnShape = AlarmFaultTransitionShape.Smooth;
    [ObservableProperty] private string _expectedResponse = string.Empty;
    [ObservableProperty] private string _seed = "1";
    [ObservableProperty] private string _repeatCount = "1";
    [ObservableProperty] private string _occurrencePercent = "100";
    [ObservableProperty] private string _jitterMilliseconds = "0";
    [ObservableProperty] private bool _evaluateResults;
    [ObservableProperty] private string _detectionPointId = string.Empty;
    [ObservableProperty] private string _protectionState = string.Empty;
    [ObservableProperty] private AlarmFaultInjectionTarget? _selectedTarget;
    [ObservableProperty] private InjectionScenarioOption? _selectedScenario;
    [ObservableProperty] private AlarmFaultInjectionPoint? _selectedPoint;
    [ObservableProperty] private EquipmentPowerProfileViewModel? _selectedPowerProfile;

    public InjectionGraphViewModel Graph { get; }
    public InjectionResultsViewModel Results { get; }
    public IReadOnlyList<AlarmFaultInjectionTarget> Targets => _captured.Targets;
    public IReadOnlyList<InjectionScenarioOption> Scenarios { get; private set; } = [];
    public IReadOnlyList<AlarmFaultInjectionPoint> Points { get; private set; } = [];
    public IReadOnlyList<InjectionAlarmAllowanceOption> AlarmAllowances { get; private set; } = [];
    public IReadOnlyList<InjectionTransitionOption> TransitionShapes { get; } =
        Enum.GetValues<AlarmFaultTransitionShape>().Select(shape => new InjectionTransitionOption(shape)).ToArray();
    public IReadOnlyList<InjectionEnumOption<BackupSupplyKind>> BackupKinds { get; } =
        Enum.GetValues<BackupSupplyKind>().Select(kind => new InjectionEnumOption<BackupSupplyKind>(kind, "Injection_Backup_" + kind)).ToArray();
    public ObservableCollection<EquipmentPowerProfileViewModel> PowerProfiles { get; } = [];
    public IReadOnlyList<InjectionDraftRow> Drafts => _drafts().Select(draft => new InjectionDraftRow(draft)).ToArray();

    public bool HasAccess => _license.HasFeature("EngineeringTuning");
    public bool CanEdit => HasAccess && _canEdit();
    /// <summary>
    /// False once the System Project was reactivated or changed after the wizard captured it; the
    /// preview then refuses to add until availability is refreshed.
    /// </summary>
    public bool ContextIsCurrent
    {
        get
        {
            var current = _context();
            return current.IsActive && current.ProjectId == _captured.ProjectId && current.PlanSignature == _captured.PlanSignature;
        }
    }
    public string PointDetails => SelectedPoint?.Details ?? string.Empty;
    /// <summary>Each profiled target's supply as the plant injection environment last published it.</summary>
    public IReadOnlyList<EquipmentSupplyState> LiveSupplies => PlantFaultInjectionBus.Shared.Supplies;
    /// <summary>The plant injection coordinator's events; empty without a coordinator.</summary>
    public IReadOnlyList<CoordinatedInjectionEventState> PlantEvents => _coordinator?.Events ?? [];
    public bool IsInjectionActive => _runtime?.IsActive == true;
    public bool CanStartNow => HasAccess && _runtime is { IsActive: false };
    /// <summary>
    /// The runtime's notice with the live engineering values and countdown, e.g. "Compressor 1 ·
    /// Discharge pressure · Entering · Effective 180 psig · Model 150 psig · 1.0 s".
    /// </summary>
    public string ManualStatus => _runtime is not { IsActive: true } runtime
        ? _runtime?.Status ?? string.Empty
        : string.Join(" · ", new[]
            {
                runtime.Target,
                runtime.Phase.ToString(),
                $"Effective {Format(runtime.EffectiveValue)} {runtime.Unit}".TrimEnd(),
                runtime.ModelValue is { } model ? $"Model {Format(model)} {runtime.Unit}".TrimEnd() : string.Empty,
                string.Create(CultureInfo.InvariantCulture, $"{runtime.RemainingSeconds:0.0} s")
            }.Where(part => part.Length > 0))
          + (runtime.Status.Length > 0 ? "\n" + runtime.Status : string.Empty);
    public string MonitorPhase => _runtime is { IsActive: true } runtime ? runtime.Phase.ToString() : "Inactive";
    /// <summary>
    /// The active injection's point and target with its effective and model values and its phase,
    /// for the monitor's injection traces; null while nothing is injected.
    /// </summary>
    public (string ObjectId, string ModuleId, double? EffectiveValue, double? ModelValue, string Visibility)? MonitorObservation =>
        _runtime is { IsActive: true } runtime && runtime.History.Current?.Metadata.Definition is { } definition
            ? (definition.PointId, definition.TargetId, runtime.EffectiveValue, runtime.ModelValue, runtime.Phase.ToString())
            : null;

    public void AttachRuntime(AlarmFaultInjectionRuntimeService runtime)
    {
        _runtime = runtime;
        Graph.Attach(runtime.History);
        runtime.Changed += (_, _) => RefreshRuntimeState();
        _wasInjectionActive = runtime.IsActive;
        RefreshRuntimeState();
    }

    public void Open()
    {
        if (!HasAccess)
            return;
        RefreshAvailability();
        IsOpen = true;
        Graph.RefreshDefinition();
        Results.Refresh();
    }

    /// <summary>
    /// Captures the project's context again and re-selects the chosen target, scenario and point by
    /// id; typed values are kept.
    /// </summary>
    public void RefreshAvailability()
    {
        _captured = _context();
        OnPropertyChanged(nameof(Targets));
        var target = SelectedTarget is null ? null : _captured.Targets.FirstOrDefault(item => item.Id == SelectedTarget.Id);
        if (!ReferenceEquals(target, SelectedTarget))
            SelectedTarget = target;
        else
            RebuildChoices();
        foreach (var name in new[] { nameof(PointDetails), nameof(Drafts), nameof(CanEdit), nameof(ContextIsCurrent), nameof(CanStartNow), nameof(HasAccess) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// A closed wizard only follows the active indicator; an open one also refreshes its live
    /// labels, graph and results.
    /// </summary>
    public void RefreshRuntimeState()
    {
        bool active = IsInjectionActive, changed = active != _wasInjectionActive;
        if (changed)
        {
            _wasInjectionActive = active;
            OnPropertyChanged(nameof(IsInjectionActive));
        }
        if (!IsOpen)
            return;
        foreach (var name in new[] { nameof(PointDetails), nameof(LiveSupplies), nameof(PlantEvents), nameof(ManualStatus), nameof(MonitorPhase), nameof(CanStartNow) })
            OnPropertyChanged(name);
        // One notification each redraws the graph and results; a run that just started or ended
        // is reviewed again.
        Graph.RefreshLive();
        if (changed) Results.Refresh();
        else Results.RefreshLive();
    }

    /// <summary>
    /// Unparsable numbers become NaN, which the draft service rejects with its own message. Kinds
    /// other than a point override switch at their boundaries, so their transitions are zero.
    /// </summary>
    public AlarmFaultInjectionDraft BuildDraft()
    {
        var kind = SelectedScenario?.Kind ?? AlarmFaultInjectionKind.PointOverride;
        bool ramps = kind == AlarmFaultInjectionKind.PointOverride;
        return new AlarmFaultInjectionDraft
        {
            Id = _draftId,
            ProjectId = _captured.ProjectId,
            PlanSignature = _captured.PlanSignature,
            TargetId = SelectedTarget?.Id ?? string.Empty,
            TargetName = SelectedTarget?.DisplayName ?? string.Empty,
            Kind = kind,
            PointId = SelectedPoint?.Id ?? string.Empty,
            Unit = SelectedPoint?.Unit ?? string.Empty,
            TargetValue = Number(TargetValue),
            StartSeconds = Number(StartSeconds),
            TransitionInSeconds = ramps ? Number(TransitionInSeconds) : 0,
            HoldSeconds = Number(HoldSeconds),
            ReturnSeconds = ramps ? Number(ReturnSeconds) : 0,
            EntryShape = EntryShape,
            ReturnShape = ReturnShape,
            ExpectedResponse = ExpectedResponse.Trim(),
            ResponseDeadlineSeconds = Number(DeadlineSeconds),
            Seed = int.TryParse(Seed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed) ? seed : 0,
            RepeatCount = int.TryParse(RepeatCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int repeats) ? repeats : 0,
            OccurrenceProbability = Number(OccurrencePercent) / 100,
            ResponseJitterMilliseconds = Number(JitterMilliseconds),
            Acceptance = EvaluateResults
                ? new InjectionAcceptanceCriteria
                {
                    DetectionPointId = DetectionPointId,
                    ProtectionState = ProtectionState,
                    AllowedAlarmPointIds = AlarmAllowances.Where(item => item.IsAllowed).Select(item => item.Point.Id).ToArray()
                }
                : null
        };
    }

    /// <summary>
    /// Each step checks what it collected before moving on: a target and scenario, a point where
    /// the scenario needs one, valid numbers and timing, and an expected response.
    /// </summary>
    [RelayCommand]
    private void Next()
    {
        string problem = Step switch
        {
            0 => SelectedTarget is null || SelectedScenario is null
                ? Text("Injection_SelectTarget", "Select configured equipment and a supported scenario.") : string.Empty,
            1 => NeedsPoint && SelectedPoint is null
                ? Text("Injection_SelectPoint", "Select a system point from this equipment.") : string.Empty,
            2 => TimingProblem(),
            3 => Validate(),
            _ => string.Empty
        };
        Status = problem;
        if (problem.Length == 0 && Step < PreviewStep)
            Step++;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private void AddDraft()
    {
        if (!CanEdit || Step != PreviewStep)
            return;
        if (!ContextIsCurrent)
        {
            Status = Text("Injection_SystemChanged", "The system changed. Refresh targets and review the scenario again.");
            return;
        }
        string problem = Validate();
        if (problem.Length == 0)
            problem = _saveDraft(BuildDraft());
        Status = problem;
        if (problem.Length == 0)
        {
            // The next draft gets a new identity; editing a saved row keeps its own.
            _draftId = Guid.NewGuid().ToString("N");
            OnPropertyChanged(nameof(Drafts));
        }
    }

    [RelayCommand]
    private void RemoveDraft(InjectionDraftRow? row)
    {
        if (row is null || !CanEdit)
            return;
        if (_removeDraft(row.Draft.Id))
            OnPropertyChanged(nameof(Drafts));
    }

    [RelayCommand]
    private void EditDraft(InjectionDraftRow? row)
    {
        if (row is null || !HasAccess)
            return;
        LoadDraft(row.Draft);
        Step = 2;
    }

    [RelayCommand]
    private void SavePlan()
    {
        if (HasAccess)
            _savePlan();
    }

    [RelayCommand]
    private void StartNow()
    {
        if (_runtime is null || !CanStartNow || Step != PreviewStep)
            return;
        Status = _runtime.StartNow(BuildDraft());
        RefreshRuntimeState();
    }

    [RelayCommand]
    private void ReleaseNow()
    {
        _runtime?.Release();
        RefreshRuntimeState();
    }

    [RelayCommand]
    private void OpenResults()
    {
        Open();
        SelectedResultsTab = 1;
        Graph.Actual();
    }

    partial void OnSelectedTargetChanged(AlarmFaultInjectionTarget? value) => RebuildChoices();

    partial void OnSelectedScenarioChanged(InjectionScenarioOption? value) => RebuildPoints();

    partial void OnSelectedPointChanged(AlarmFaultInjectionPoint? value)
    {
        OnPropertyChanged(nameof(PointDetails));
        Graph.RefreshDefinition();
    }

    private bool NeedsPoint => SelectedScenario?.Kind is AlarmFaultInjectionKind.PointOverride or AlarmFaultInjectionKind.AlarmBit;

    /// <summary>
    /// The scenario keeps its kind when the new target offers it, otherwise the first offered kind
    /// is taken.
    /// </summary>
    private void RebuildChoices()
    {
        var kind = SelectedScenario?.Kind;
        Scenarios = SelectedTarget is null
            ? []
            : AlarmFaultInjectionDraftService.KindsFor(SelectedTarget).Select(item => new InjectionScenarioOption(item)).ToArray();
        OnPropertyChanged(nameof(Scenarios));
        var scenario = Scenarios.FirstOrDefault(item => item.Kind == kind) ?? Scenarios.FirstOrDefault();
        if (!ReferenceEquals(scenario, SelectedScenario))
            SelectedScenario = scenario;
        else
            RebuildPoints();
        foreach (var allowance in AlarmAllowances)
            _allowed[allowance.Point.Id] = allowance.IsAllowed;
        AlarmAllowances = SelectedTarget?.Points.Where(point => point.IsBoolean)
            .Select(point => new InjectionAlarmAllowanceOption(point) { IsAllowed = _allowed.GetValueOrDefault(point.Id) })
            .ToArray() ?? [];
        OnPropertyChanged(nameof(AlarmAllowances));
    }

    /// <summary>
    /// Point overrides list numeric points and bit scenarios boolean ones. The chosen point is kept
    /// by its local name, so "compressor-1/points/DischargePressure" becomes
    /// "compressor-2/points/DischargePressure" on another compressor.
    /// </summary>
    private void RebuildPoints()
    {
        var previous = SelectedPoint;
        Points = SelectedTarget is null || !NeedsPoint
            ? []
            : SelectedTarget.Points.Where(point => point.IsBoolean == (SelectedScenario!.Kind == AlarmFaultInjectionKind.AlarmBit)).ToArray();
        OnPropertyChanged(nameof(Points));
        SelectedPoint = previous is null
            ? Points.FirstOrDefault()
            : Points.FirstOrDefault(point => point.Id == previous.Id)
              ?? Points.FirstOrDefault(point => LocalName(point.Id) == LocalName(previous.Id))
              ?? Points.FirstOrDefault();
        Graph.RefreshDefinition();
    }

    private string TimingProblem()
    {
        var draft = BuildDraft();
        var numbers = new[] { draft.TargetValue, draft.StartSeconds, draft.TransitionInSeconds, draft.HoldSeconds, draft.ReturnSeconds, draft.ResponseDeadlineSeconds };
        return numbers.All(double.IsFinite) && draft.HoldSeconds > 0 && draft.ResponseDeadlineSeconds > 0
            && numbers.Skip(1).All(value => value >= 0)
            ? string.Empty
            : Text("Injection_InvalidTiming", "Use finite times within a 24-hour scenario; hold and response deadline must be greater than zero.");
    }

    private string Validate() => AlarmFaultInjectionDraftService.Validate(BuildDraft(), _captured, HasAccess);

    /// <summary>
    /// Applies a graph marker drag: each marker sets the duration that ends at it, never below
    /// zero, and the hold never below a millisecond.
    /// </summary>
    private void EditMarker(InjectionGraphMarker marker, double seconds)
    {
        var draft = BuildDraft();
        double entered = draft.StartSeconds + draft.TransitionInSeconds;
        switch (marker)
        {
            case InjectionGraphMarker.Start:
                StartSeconds = Text(seconds);
                break;
            case InjectionGraphMarker.TargetReached:
                TransitionInSeconds = Text(Math.Max(0, seconds - draft.StartSeconds));
                break;
            case InjectionGraphMarker.HoldEnd:
                HoldSeconds = Text(Math.Max(.001, seconds - entered));
                break;
            case InjectionGraphMarker.End:
                ReturnSeconds = Text(Math.Max(0, seconds - entered - draft.HoldSeconds));
                break;
            default:
                DeadlineSeconds = Text(Math.Max(.001, seconds - entered));
                break;
        }
        Graph.RefreshDefinition();
    }

    /// <summary>
    /// Puts a saved draft back into the wizard under its own identity, so saving it again replaces
    /// the saved row.
    /// </summary>
    private void LoadDraft(AlarmFaultInjectionDraft draft)
    {
        _draftId = draft.Id;
        SelectedTarget = _captured.Targets.FirstOrDefault(item => item.Id == draft.TargetId) ?? SelectedTarget;
        SelectedScenario = Scenarios.FirstOrDefault(item => item.Kind == draft.Kind) ?? SelectedScenario;
        SelectedPoint = Points.FirstOrDefault(item => item.Id == draft.PointId) ?? SelectedPoint;
        TargetValue = Text(draft.TargetValue);
        StartSeconds = Text(draft.StartSeconds);
        TransitionInSeconds = Text(draft.TransitionInSeconds);
        HoldSeconds = Text(draft.HoldSeconds);
        ReturnSeconds = Text(draft.ReturnSeconds);
        DeadlineSeconds = Text(draft.ResponseDeadlineSeconds);
        EntryShape = draft.EntryShape;
        ReturnShape = draft.ReturnShape;
        ExpectedResponse = draft.ExpectedResponse;
        Seed = draft.Seed.ToString(CultureInfo.InvariantCulture);
        RepeatCount = draft.RepeatCount.ToString(CultureInfo.InvariantCulture);
        OccurrencePercent = Text(draft.OccurrenceProbability * 100);
        JitterMilliseconds = Text(draft.ResponseJitterMilliseconds);
        EvaluateResults = draft.Acceptance is not null;
        DetectionPointId = draft.Acceptance?.DetectionPointId ?? string.Empty;
        ProtectionState = draft.Acceptance?.ProtectionState ?? string.Empty;
        foreach (var allowance in AlarmAllowances)
            allowance.IsAllowed = draft.Acceptance?.AllowedAlarmPointIds.Contains(allowance.Point.Id) == true;
        Graph.RefreshDefinition();
    }

    private static string LocalName(string pointId) => pointId[(pointId.IndexOf('/') + 1)..];

    private static double Number(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN;

    private static string Text(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Format(double? value) => value is { } number && double.IsFinite(number)
        ? number.ToString("0.##", CultureInfo.InvariantCulture)
        : "—";

    private static string Text(string key, string fallback) => LocalizationResourceHelper.GetString(key, fallback);
}
