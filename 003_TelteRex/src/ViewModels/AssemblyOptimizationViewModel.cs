/*
 * Lets a user load recorded assembly test evidence, pick a calibration run and a validation run
 * with a different activation, replay the recorded baseline or run a parameter study, and export
 * the chosen candidate as a plant draft. Evidence directories are loaded off the UI thread into
 * Runs, and their frame data is dropped once the duration is taken. Replay and study commands set
 * Busy, clear any earlier study and reload evidence from disk in the background. They then fill
 * Candidates and refresh the trend properties whether they succeed, fail or are cancelled.
 * Changing the calibration rebuilds the parameter list and module filter, and changing either run
 * discards the study.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using Microsoft.Win32;

namespace TelteRex.ViewModels;

public partial class AssemblyOptimizationViewModel : ObservableObject
{
    /// <summary>
    /// Called every time CanStudy or CanExport is read and before each study, so access can change
    /// at runtime; RefreshAccess re-announces both after such a change.
    /// </summary>
    private readonly Func<bool> _canTune;
    private readonly AssemblyReplayService _replay = new();
    private readonly AssemblyOptimizationService _optimizer = new();
    /// <summary>
    /// Paths whose load is still in flight, so a second add of the same path returns at once; it
    /// matches case-insensitively like the Runs check.
    /// </summary>
    private readonly HashSet<string> _loading = new(StringComparer.OrdinalIgnoreCase);
    private AssemblyTuningStudy? _study;
    /// <summary>
    /// The calibration evidence the current study was computed from; it is set and cleared together
    /// with _study, so Export pairs a study with its own source.
    /// </summary>
    private AssemblyReplayService.Evidence? _studySource;

    public ObservableCollection<AssemblyEvidenceItem> Runs { get; } = new();
    public ObservableCollection<AssemblyParameterItem> Parameters { get; } = new();
    public ObservableCollection<AssemblyTuningCandidate> Candidates { get; } = new();
    [ObservableProperty] private AssemblyEvidenceItem? _calibration;
    [ObservableProperty] private AssemblyEvidenceItem? _validation;
    [ObservableProperty] private AssemblyTuningCandidate? _selectedCandidate;
    [ObservableProperty] private string _status = "Finish an assembly test or add a saved evidence manifest. Choose calibration and a separate validation run.";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _showFrozen;
    [ObservableProperty] private bool _showValidation;
    [ObservableProperty] private string _moduleFilter = "All modules";
    [ObservableProperty] private string? _waterTrendModuleId;
    public ObservableCollection<string> Modules { get; } = new() { "All modules" };
    public ObservableCollection<AssemblyEnablePoint> WaterTrendModules { get; } = new();

    public AssemblyOptimizationViewModel(Func<bool> canTune)
    {
        _canTune = canTune;
    }

    /// <summary>
    /// Frozen parameters appear only with ShowFrozen, and the "All modules" string works as a
    /// sentinel that lets every module through.
    /// </summary>
    public IEnumerable<AssemblyParameterItem> VisibleParameters =>
        Parameters.Where(p => (ShowFrozen || p.IsTunable) && (ModuleFilter == "All modules" || p.Module == ModuleFilter));
    public bool CanEdit => !Busy;
    public bool CanStudy => !Busy && _canTune();
    /// <summary>
    /// Verify never sets _study, so a lone recorded baseline cannot be exported; only an eligible
    /// candidate from a finished study can.
    /// </summary>
    public bool CanExport => CanStudy && SelectedCandidate?.Eligible == true && _study != null;
    public void RefreshAccess()
    {
        OnPropertyChanged(nameof(CanStudy));
        OnPropertyChanged(nameof(CanExport));
    }

    public AssemblyReplayResult? BaselineTrend
    {
        get
        {
            // The reference line is the first candidate: the recorded baseline after Verify, or
            // the first entry a study returned.
            var candidate = Candidates.FirstOrDefault();
            return candidate is null ? null : ShowValidation ? candidate.Validation : candidate.Calibration;
        }
    }

    public AssemblyReplayResult? CandidateTrend
    {
        get
        {
            var candidate = SelectedCandidate;
            AssemblyReplayResult? result = candidate is null ? null : ShowValidation ? candidate.Validation : candidate.Calibration;
            // Unverified results are hidden, so the chart and summary show nothing for them.
            return result?.Verified == true ? result : null;
        }
    }

    public string ComparisonSummary
    {
        get
        {
            var result = CandidateTrend;
            return result is null
                ? ShowValidation ? "This candidate has not received independent validation." : ""
                : $"{(ShowValidation ? "Independent validation" : "Calibration")} · Mean error {result.MeanErrorKelvin:0.###} K · Peak {result.PeakErrorKelvin:0.###} K · Outside ±1 K: {result.OutsideBandSeconds:0.#} s · {result.EnergyKwh:0.###} kWh · {result.CompressorStarts} starts";
        }
    }

    public string ScopeSummary => Calibration is null ? "" : $"{Calibration.Evidence.Plant.Machines.Count} modules · {Calibration.Evidence.Plant.WaterAssembly?.Evaporator.Arrangement} chilled water · {Calibration.HistorySeconds:0.#} s activation history · {(Calibration.Evidence.Capture.ExternalCommands ? "recorded external commands" : "recorded manual commands")}";

    private void RefreshTrends()
    {
        var baseline = BaselineTrend;
        // Module ids come from the baseline's trend keys, or none when there is no baseline.
        var ids = baseline?.ModuleTrends.Keys.ToArray() ?? Array.Empty<string>();
        // The list is rebuilt only when the ids differ in content or order, so switching between
        // calibration and validation keeps the chosen module; a rebuild selects the first id, or
        // null when empty.
        if (!WaterTrendModules.Select(m => m.Id).SequenceEqual(ids))
        {
            WaterTrendModules.Clear();
            // The label is the calibration plant machine with the same instance id, falling back
            // to the id itself.
            foreach (var id in ids) WaterTrendModules.Add(new AssemblyEnablePoint(id, Calibration?.Evidence.Plant.Machines.FirstOrDefault(m => m.InstanceId == id)?.Name ?? id));
            WaterTrendModuleId = ids.FirstOrDefault();
        }
        OnPropertyChanged(nameof(BaselineTrend));
        OnPropertyChanged(nameof(CandidateTrend));
        OnPropertyChanged(nameof(ComparisonSummary));
    }

    private void ClearStudy()
    {
        _study = null;
        _studySource = null;
        Candidates.Clear();
        SelectedCandidate = null;
        RefreshTrends();
    }
    public async Task AddEvidenceDirectoryAsync(string directory)
    {
        var full = Path.GetFullPath(directory);
        // The path is normalised so relative and absolute forms match; it is skipped if already
        // listed or if _loading.Add reports it is already loading.
        if (Runs.Any(r => r.Directory.Equals(full, StringComparison.OrdinalIgnoreCase)) || !_loading.Add(full)) return;
        try
        {
            var evidence = await Task.Run(() => _replay.Load(full));
            // History length in seconds is frames × tick milliseconds / 1000, for example 3,600
            // frames at 500 ms give 1,800 s; it must be taken before the next line empties the
            // frames.
            var item = new AssemblyEvidenceItem(full, evidence, evidence.Capture.Frames.Count * evidence.Capture.TickMilliseconds / 1000d);
            // Only metadata stays in memory, which is why replay and study reload evidence from
            // the directory.
            evidence.Capture.Frames = new();
            Runs.Add(item);
            // Automatic assignment happens only when idle: the first run becomes calibration, and
            // a later one becomes validation only if its activation id differs from the
            // calibration's.
            if (!Busy && Calibration is null) Calibration = item;
            else if (!Busy && Validation is null && Calibration.Evidence.Capture.ActivationId != evidence.Capture.ActivationId) Validation = item;
        }
        catch (Exception ex) { Status = "Evidence could not be added: " + ex.Message; }
        finally { _loading.Remove(full); }
    }

    [RelayCommand]
    private async Task AddRun()
    {
        var dialog = new OpenFileDialog { Title = "Add assembly test evidence", Filter = "Assembly evidence manifest|assembly-evidence-manifest.json" };
        if (dialog.ShowDialog() == true) await AddEvidenceDirectoryAsync(Path.GetDirectoryName(dialog.FileName)!);
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task Verify(CancellationToken token)
    {
        if (Busy) return;
        if (Calibration is null) { Status = "Choose a calibration run."; return; }
        // The run chosen at the start is captured so the background replay uses it even if the
        // selection changes meanwhile.
        var selected = Calibration;
        Busy = true;
        ClearStudy();
        Status = "Replaying the complete activation and test history…";
        try
        {
            // Evidence is reloaded because the listed item's frames were emptied; the token
            // reaches both Task.Run and the replay.
            var result = await Task.Run(() => _replay.Replay(_replay.Load(selected.Directory), null, token), token);
            // Only Calibration is filled, so the validation view shows no result for the baseline.
            Candidates.Add(new AssemblyTuningCandidate { Name = "Recorded baseline", Calibration = result, Verdict = result.Status });
            SelectedCandidate = Candidates[0];
            ShowValidation = false;
            Status = result.Status;
        }
        catch (OperationCanceledException) { Status = "Replay cancelled. No draft was changed."; }
        catch (Exception ex) { Status = ex.Message; }
        finally { Busy = false; RefreshTrends(); }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private Task Screen(CancellationToken token) => RunStudy(false, token);
    [RelayCommand(IncludeCancelCommand = true)]
    private Task Evaluate(CancellationToken token) => RunStudy(true, token);

    private async Task RunStudy(bool explicitValues, CancellationToken token)
    {
        if (Busy) return;
        if (!_canTune()) { Status = "Engineering tuning and preparation authoring access are required for a candidate study."; return; }
        if (Calibration is null || Validation is null) { Status = "Choose calibration and a different activation for validation."; return; }
        // Directories are copied to locals so the background work does not read view model
        // properties off the UI thread.
        var calibrationDirectory = Calibration.Directory;
        var validationDirectory = Validation.Directory;
        // Only ticked parameters take part; the ids go to the optimizer in list order.
        var selected = Parameters.Where(p => p.Selected).ToArray();
        var ids = selected.Select(p => p.Source.Id).ToArray();
        var values = new Dictionary<string, double>();
        if (explicitValues)
        {
            foreach (var parameter in selected)
            {
                // Values are parsed in the current culture and must be finite and within inclusive
                // bounds; with bounds 0 to 10, "10" passes and "10.5" fails. The first failure
                // returns before Busy is set, so the existing study stays intact.
                if (!double.TryParse(parameter.CandidateValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value) || value < parameter.Minimum || value > parameter.Maximum)
                {
                    Status = parameter.Module + " / " + parameter.Name + ": enter a finite candidate within the displayed bounds.";
                    return;
                }
                values.Add(parameter.Source.Id, value);
            }
        }
        Busy = true;
        ClearStudy();
        // Progress is created on the UI thread, so messages reported from the background are
        // posted back to it before Status is set.
        var progress = new Progress<string>(message => Status = message);
        try
        {
            var prepared = await Task.Run(() =>
            {
                var calibrationEvidence = _replay.Load(calibrationDirectory);
                var validationEvidence = _replay.Load(validationDirectory);
                // The calibration evidence is returned with the study so a later export uses the
                // same loaded plant; Screen passes null values, Evaluate passes the parsed ones.
                return (calibrationEvidence, _optimizer.Study(calibrationEvidence, validationEvidence, ids, token, progress, explicitValues ? values : null));
            }, token);
            _study = prepared.Item2;
            _studySource = prepared.calibrationEvidence;
            foreach (var candidate in _study.Candidates) Candidates.Add(candidate);
            // The first eligible candidate is preferred, otherwise the first one listed, so the
            // export button is enabled where possible.
            SelectedCandidate = Candidates.FirstOrDefault(c => c.Eligible) ?? Candidates.FirstOrDefault();
            Status = _study.Status;
        }
        catch (OperationCanceledException) { Status = "Study cancelled. No draft was changed."; }
        catch (Exception ex) { Status = ex.Message; }
        finally { Busy = false; RefreshTrends(); }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Busy stops a second run from starting, so at most one of these three is active, and
        // calling every cancel command covers whichever one it is.
        VerifyCancelCommand.Execute(null);
        ScreenCancelCommand.Execute(null);
        EvaluateCancelCommand.Execute(null);
    }

    [RelayCommand]
    private void Export()
    {
        // These conditions are checked again because the command can be invoked without the bound
        // CanExport state.
        if (!CanExport || _studySource is null) return;
        var dialog = new SaveFileDialog { Title = "Export validated plant draft", Filter = "QuavoDor plant|*.modbusplant", DefaultExt = ".modbusplant", FileName = "Plant-candidate.modbusplant" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            _optimizer.ExportDraft(_studySource, _study, SelectedCandidate, dialog.FileName);
            Status = "Draft saved: " + dialog.FileName + ". Open it in System Setup, review the module changes, then validate and test with your controller.";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
    partial void OnCalibrationChanged(AssemblyEvidenceItem? value)
    {
        ClearStudy();
        // The parameter list and filter are reset for the new calibration; resetting ModuleFilter
        // also raises VisibleParameters.
        Parameters.Clear(); Modules.Clear(); Modules.Add("All modules"); ModuleFilter = "All modules";
        if (value != null)
        {
            try
            {
                // Parameters come from the in-memory evidence metadata, and an exception can leave
                // the list partly filled.
                foreach (var parameter in _replay.Parameters(value.Evidence)) Parameters.Add(new AssemblyParameterItem(parameter));
                foreach (var module in Parameters.Select(p => p.Module).Distinct()) Modules.Add(module);
                Status = $"{Parameters.Count(p => p.IsTunable)} bounded model parameters available. PID, start order and delays owned by the external controller require a controller-side change and a new test.";
            }
            catch (Exception ex) { Status = ex.Message; }
        }
        OnPropertyChanged(nameof(VisibleParameters)); OnPropertyChanged(nameof(ScopeSummary));
    }
    partial void OnValidationChanged(AssemblyEvidenceItem? value) => ClearStudy();
    /// <summary>
    /// CanExport depends on the selected candidate's eligibility, and the candidate trend follows
    /// the selection.
    /// </summary>
    partial void OnSelectedCandidateChanged(AssemblyTuningCandidate? value) { OnPropertyChanged(nameof(CanExport)); RefreshTrends(); }
    /// <summary>
    /// Busy gates editing, studying and exporting, so all three are re-announced together.
    /// </summary>
    partial void OnBusyChanged(bool value) { OnPropertyChanged(nameof(CanEdit)); RefreshAccess(); }
    partial void OnShowFrozenChanged(bool value) => OnPropertyChanged(nameof(VisibleParameters));
    partial void OnShowValidationChanged(bool value) => RefreshTrends();
    partial void OnModuleFilterChanged(string value) => OnPropertyChanged(nameof(VisibleParameters));
}
