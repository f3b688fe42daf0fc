/*
 * Runs the two-plot monitor workspace: it filters the signal list, fills the upper and lower plots
 * from preset views, handles time zoom, pan and cursor, fits or locks each signal's Y range, and
 * saves or restores the layout as JSON. The flags _workspaceChanging and _workspaceRestoring make
 * SaveWorkspace return early while many properties change at once. Most actions end with
 * RefreshWorkspaceFrame, which updates ranges and readouts and raises change notifications,
 * followed by SaveWorkspace. Saved signals whose ids are not yet in the catalog wait in
 * _workspacePendingSignals, so capture and restore keep them. When the bound plant's activation id
 * changes, every assembly signal is dropped.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using System.Windows.Media;

namespace TelteRex.ViewModels;

public partial class SystemMonitorViewModel
{
    /// <summary>
    /// A signal is kept when it lies in the monitoring module and matches the equipment filter, and
    /// when selected-only is off or the signal is selected for plotting. Every space-separated
    /// search term must also appear, ignoring case, in the label, description and category joined
    /// together. For example, "suction temp" needs both words. An empty search gives no terms, so
    /// All is true.
    /// </summary>
    private void FilterWorkspaceSignals()
    {
        string[] terms = WorkspaceSearch.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        MonitorWorkspaceSignal[] filtered = _workspaceSignals.Values.Where(s =>
            InMonitoringModule(s) &&
            (WorkspaceEquipmentFilter == "All equipment" || s.Group == WorkspaceEquipmentFilter) &&
            (!WorkspaceSelectedOnly || s.IsSelectedForPlot) &&
            terms.All(t => (s.Label + " " + s.Description + " " + s.Category).Contains(t, StringComparison.OrdinalIgnoreCase))).ToArray();
        // When the result matches the current list, the method returns before Clear and Add, so
        // the bound collection raises no change notifications.
        if (WorkspaceSignals.SequenceEqual(filtered)) return;
        WorkspaceSignals.Clear();
        foreach (MonitorWorkspaceSignal s in filtered) WorkspaceSignals.Add(s);
    }

    [RelayCommand]
    private void ApplyWorkspaceView()
    {
        // The custom view and a workspace that is not ready are left alone. A preset replaces the
        // whole plot layout.
        if (!_workspaceReady || WorkspaceView == "custom") return;
        _workspaceHasProjectSelection = false;
        // Pending saved signals without a colour are dropped. Coloured ones are kept but made
        // hidden and unlocked, so their colour survives while the preset decides the layout.
        // ToArray lets the loop change the dictionary.
        foreach (ProjectMonitorSignal pending in _workspacePendingSignals.Values.ToArray())
        {
            if (pending.ColorHex is null) _workspacePendingSignals.Remove(pending.Id);
            else _workspacePendingSignals[pending.Id] = pending with { Visible = false, Locked = false };
        }
        _workspacePreset = WorkspaceView;
        // While this flag is true, SaveWorkspace returns early, so hiding and re-adding signals
        // does not write a half-built layout.
        _workspaceChanging = true;
        foreach (MonitorWorkspaceSignal signal in _workspaceSignals.Values) signal.IsVisible = false;
        UpperPlot.Signals.Clear(); LowerPlot.Signals.Clear();
        MonitorWorkspaceSignal[] scope = _workspaceSignals.Values.Where(InMonitoringModule).ToArray();
        // A preset view follows the equipment filter, so its picks come only from the chosen
        // equipment; the order of the given keys decides the order on the plot.
        MonitorWorkspaceSignal[] equipment = scope.Where(s => WorkspaceEquipmentFilter == "All equipment" || s.Group == WorkspaceEquipmentFilter).ToArray();
        // Results follow the order of the categories given, then the equipment order inside each
        // category.
        IEnumerable<MonitorWorkspaceSignal> Pick(params string[] categories) =>
            categories.SelectMany(category => equipment.Where(s => s.Category == category));
        // Take matches parts of the id, ignoring case, rather than whole categories.
        IEnumerable<MonitorWorkspaceSignal> Take(params string[] idParts) =>
            idParts.SelectMany(part => equipment.Where(s => s.Id.Contains(part, StringComparison.OrdinalIgnoreCase)));
        switch (WorkspaceView)
        {
            case "pressure":
                UpperPlot.Title = W("PressurePlot", "Pressure response"); LowerPlot.Title = W("SuperheatPlot", "Temperature & superheat");
                Fit(1, Pick("SP", "DP"), 4); Fit(2, Pick("SSH", "DSH", "ST", "DT"), 4); break;
            case "startup":
                UpperPlot.Title = W("CommandsPlot", "Commands & permissives"); LowerPlot.Title = W("StartupPlot", "Starting & staging response");
                // At most three enable, run-proof or proven signals come first, followed by the
                // Demand and Run categories.
                Fit(1, Take("enable-request", "run-proof", "proven").Take(3).Concat(Pick("Demand", "Run")), 4); Fit(2, Pick("Reference", "Speed", "Power", "TrackingError"), 4); break;
            case "protection":
                UpperPlot.Title = W("StimulusPlot", "Stimulus & protection limits"); LowerPlot.Title = W("RecoveryPlot", "Response & recovery");
                Fit(1, Pick("SP", "DP", "Current", "DT"), 4); Fit(2, Pick("Demand", "Speed", "State", "Power"), 4); break;
            // This branch covers "response" and any other key. The target and actual
            // leaving-water-temperature ids are taken from the whole module scope rather than the
            // equipment subset, followed by the first cooling-capacity match.
            default:
                UpperPlot.Title = W("ThermalPlot", "Plant demand & thermal response"); LowerPlot.Title = W("CompressorPlot", "Compressor command & response");
                Fit(1, scope.Where(s => s.Id == "plant:test-lwt-target").Concat(scope.Where(s => s.Id == "plant:test-lwt")).Concat(Take("cooling-capacity").Take(1)).Concat(Pick("Demand", "Power")).Concat(Take("leaving-temperature")), 4);
                Fit(2, Pick("Reference", "Speed", "Power"), 4); break;
        }
        _workspaceChanging = false;
        // With the flag cleared, the plots are synced to the new visibility, then the list is
        // refiltered, the frame refreshed and the layout saved.
        SyncWorkspacePlots(); FilterWorkspaceSignals(); RefreshWorkspaceFrame(); SaveWorkspace();
    }

    [RelayCommand]
    private void RestoreWorkspaceView()
    {
        // This returns to the last preset that was applied, for example after a manual edit has
        // left the view on custom.
        WorkspaceView = _workspacePreset;
        ApplyWorkspaceView();
    }

    [RelayCommand]
    private void ToggleWorkspaceFreeze()
    {
        // Unfreezing goes through WorkspaceLive, so the window end also jumps to now and any
        // cursor or pin is cleared.
        if (WorkspaceFrozen) WorkspaceLive();
        else WorkspaceFrozen = true;
    }

    [RelayCommand]
    private void WorkspaceLive()
    {
        WorkspaceFrozen = false;
        _workspaceEnd = CurrentNow;
        // NaN means no cursor and no pin. RefreshWorkspaceFrame tests both with double.IsFinite.
        _workspaceCursor = _workspacePin = double.NaN;
        RefreshWorkspaceFrame();
    }

    [RelayCommand]
    private void ToggleWorkspaceDrawer()
    {
        WorkspaceDrawerOpen = !WorkspaceDrawerOpen;
    }

    [RelayCommand]
    private void OpenWorkspaceInjection()
    {
        // While a plant assembly is active, the injection panel is not opened and a hint is shown
        // instead.
        if (_workspaceUnitSource?.PlantComposition?.IsAssemblyActive == true)
        {
            WorkspaceHint = "Select a module in Live Equipment to change its inputs. External controllers retain command ownership.";
            return;
        }
        Injection?.Open();
    }

    [RelayCommand]
    private void FitWorkspaceSignal() => FitWorkspace(false);

    [RelayCommand]
    private void FitWorkspaceLimits() => FitWorkspace(true);

    /// <summary>
    /// The signal is unlocked before the fit, then the new range is shared with same-unit signals
    /// when sharing is on. limits is passed straight to the signal's Fit.
    /// </summary>
    private void FitWorkspace(bool limits)
    {
        MonitorWorkspaceSignal? signal = WorkspaceSelectedSignal;
        if (signal is null) return;
        signal.IsLocked = false;
        signal.Fit(WorkspaceStart, WorkspaceEnd, limits);
        SynchronizeWorkspaceUnitRange(signal);
        OnWorkspaceSelectedSignalChanged(signal);
        RefreshWorkspaceFrame();
        SaveWorkspace();
    }

    [RelayCommand]
    private void ApplyWorkspaceRange()
    {
        MonitorWorkspaceSignal? signal = WorkspaceSelectedSignal;
        if (signal is null) return;
        // Both texts are parsed in the current culture. NaN, infinity and maximum less than or
        // equal to minimum are rejected, so "5" and "5" give the hint and change nothing.
        if (!double.TryParse(WorkspaceMinimumText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double minimum) ||
            !double.TryParse(WorkspaceMaximumText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double maximum) ||
            !double.IsFinite(minimum) || !double.IsFinite(maximum) || maximum <= minimum)
        {
            WorkspaceHint = "Enter finite minimum and maximum values, with maximum greater than minimum.";
            return;
        }
        // The entered values are in the display unit. FromDisplay converts them back before they
        // are stored.
        signal.Minimum = signal.FromDisplay(minimum);
        signal.Maximum = signal.FromDisplay(maximum);
        signal.HasRange = true;
        signal.IsLocked = true;
        SynchronizeWorkspaceUnitRange(signal);
        WorkspaceHint = $"{signal.Name}: {minimum:G6} to {maximum:G6} {signal.DisplayUnit} · scale locked";
        SaveWorkspace();
        RefreshWorkspaceFrame();
    }

    public void ZoomWorkspaceY(MonitorWorkspaceSignal s, double factor)
    {
        // The zoom keeps the centre fixed. Range 0 to 100 with factor 0.5 gives centre 50 and
        // half-width 25, so 25 to 75. The 1e-8 floor stops the range from shrinking to zero width.
        double center = (s.Minimum + s.Maximum) / 2d;
        double half = Math.Max(1e-8, (s.Maximum - s.Minimum) * factor / 2d);
        s.Minimum = center - half; s.Maximum = center + half; s.IsLocked = true; s.HasRange = true;
        SynchronizeWorkspaceUnitRange(s);
        WorkspaceSelectedSignal = s; OnWorkspaceSelectedSignalChanged(s); RefreshWorkspaceFrame(); SaveWorkspace();
    }

    /// <summary>
    /// When units are shared, every other visible signal on the same plot with the same display
    /// unit receives this range, converted through display values, along with its range and lock
    /// flags. The flag blocks a save for each assignment.
    /// </summary>
    private void SynchronizeWorkspaceUnitRange(MonitorWorkspaceSignal signal)
    {
        if (!WorkspaceShareUnits || string.IsNullOrEmpty(signal.DisplayUnit)) return;
        _workspaceChanging = true;
        foreach (MonitorWorkspaceSignal other in _workspaceSignals.Values.Where(s => s != signal && s.IsVisible && s.Plot == signal.Plot && s.DisplayUnit == signal.DisplayUnit))
        {
            other.Minimum = other.FromDisplay(signal.ToDisplay(signal.Minimum));
            other.Maximum = other.FromDisplay(signal.ToDisplay(signal.Maximum));
            other.HasRange = signal.HasRange;
            other.IsLocked = signal.IsLocked;
        }
        _workspaceChanging = false;
    }

    internal void RefreshWorkspaceLanguage()
    {
        _workspaceChanging = true;
        // Each choice key maps to a translation key, and unknown keys use "Custom". The current
        // label is passed as W's second argument.
        foreach (MonitorViewChoice choice in WorkspaceViews) choice.Refresh(W(choice.Key switch { "response" => "Response", "pressure" => "Pressure", "startup" => "Startup", "protection" => "Protection", _ => "Custom" }, choice.Label));
        OnPropertyChanged(nameof(WorkspaceRecordLabel));
        OnPropertyChanged(nameof(WorkspaceFreezeLabel));
        OnPropertyChanged(nameof(WorkspaceLanguage));
        UpperPlot.RefreshSelection(); LowerPlot.RefreshSelection();
        // Plot titles below are rebuilt from _workspacePreset rather than WorkspaceView, so a
        // custom view keeps the titles of its last preset.
        foreach (MonitorWorkspaceSignal signal in _workspaceSignals.Values) signal.RefreshSelection(WorkspaceTargetPlot);
        (UpperPlot.Title, LowerPlot.Title) = _workspacePreset switch
        {
            "pressure" => (W("PressurePlot", "Pressure response"), W("SuperheatPlot", "Temperature & superheat")),
            "startup" => (W("CommandsPlot", "Commands & permissives"), W("StartupPlot", "Starting & staging response")),
            "protection" => (W("StimulusPlot", "Stimulus & protection limits"), W("RecoveryPlot", "Response & recovery")),
            _ => (W("ThermalPlot", "Plant demand & thermal response"), W("CompressorPlot", "Compressor command & response"))
        };
        _workspaceChanging = false;
        // The catalog is rebuilt only once _compressors has been set.
        if (_compressors is not null) RefreshWorkspaceCatalog();
        RefreshWorkspaceFrame();
    }

    public void ZoomWorkspaceTime(double factor, double ratio)
    {
        // The anchor is the time under the pointer. With start 100, window 60 and ratio 0.5, the
        // anchor is 130. Factor 0.5 gives a 30 s window (clamped to 5 s up to retention), and a
        // frozen view ends at 130 + 0.5·30 = 145, so 130 stays under the pointer. A live view
        // keeps its end at now.
        double anchor = WorkspaceStart + Math.Clamp(ratio, 0, 1) * TimeWindowSeconds;
        bool follow = !WorkspaceFrozen;
        TimeWindowSeconds = Math.Clamp(TimeWindowSeconds * factor, 5, StateHistoryRetentionSeconds);
        _workspaceEnd = follow ? CurrentNow : Math.Clamp(anchor + (1 - ratio) * TimeWindowSeconds, 0, CurrentNow);
        RefreshWorkspaceFrame();
    }

    public void PanWorkspace(double fraction)
    {
        WorkspaceFrozen = true;
        // firstEnd is the earliest allowed window end: the oldest retained time plus the window,
        // capped at now. With now 500, retention 300 and window 60, the end is clamped to 260
        // through 500. Any pan freezes the view.
        double firstEnd = Math.Min(CurrentNow, Math.Max(0, CurrentNow - StateHistoryRetentionSeconds) + TimeWindowSeconds);
        _workspaceEnd = Math.Clamp(_workspaceEnd + fraction * TimeWindowSeconds, firstEnd, CurrentNow);
        RefreshWorkspaceFrame();
    }

    public void InspectWorkspace(double ratio, bool pin = false)
    {
        // A ratio outside 0 to 1 clears the cursor. Pinning also freezes the view and records the
        // cursor time as the pin.
        _workspaceCursor = ratio is >= 0 and <= 1 ? WorkspaceStart + ratio * TimeWindowSeconds : double.NaN;
        if (pin) { WorkspaceFrozen = true; _workspacePin = _workspaceCursor; }
        RefreshWorkspaceFrame();
    }

    public void ClearWorkspaceCursor() { _workspaceCursor = _workspacePin = double.NaN; RefreshWorkspaceFrame(); }

    private void RefreshWorkspaceFrame()
    {
        if (!_workspaceReady) return;
        double readoutTime = WorkspaceReadoutTime;
        foreach (MonitorWorkspaceSignal s in _workspaceSignals.Values.Where(s => s.IsVisible))
        {
            // A signal without a range is fitted once it has finite samples. While the view is
            // live and nothing is being inspected, the range grows to include the latest value.
            if (!s.HasRange && s.Samples.Any(x => double.IsFinite(x.Value))) s.Fit(WorkspaceStart, WorkspaceEnd, false);
            if (!WorkspaceFrozen && !WorkspaceHasInspection) s.ExpandRange(s.Latest);
            s.Readout = s.Format(MonitorTrendData.ValueAt(s.Samples, readoutTime, s.Discrete)) + " " + s.DisplayUnit;
        }
        // Δt is cursor minus pin, shown with a sign, and only when both are finite.
        WorkspaceInspection = WorkspaceHasInspection ? $"Cursor {readoutTime:0.000} s" + (double.IsFinite(_workspacePin) && double.IsFinite(_workspaceCursor) ? $" · Δt {_workspaceCursor - _workspacePin:+0.000;-0.000;0} s" : " · pinned")
            : WorkspaceFrozen ? "Frozen window · acquisition continues" : "Live values · real elapsed time";
        OnPropertyChanged(nameof(WorkspaceHistoryLabel)); OnPropertyChanged(nameof(WorkspaceZoom));
        OnPropertyChanged(nameof(WorkspaceWindowText));
        OnPropertyChanged(nameof(WorkspaceContextDisplay));
        // The frame event fires last, so handlers see the updated readouts and properties.
        WorkspaceFrame?.Invoke();
    }

    /// <summary>
    /// An explicit layout path wins. Otherwise the file goes under the local application-data
    /// folder.
    /// </summary>
    private string WorkspaceSettingsPath => _workspaceLayoutPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelteRex", "Monitor", "workspace.json");
    public ProjectMonitorWorkspace CaptureProjectWorkspace()
    {
        // Signals that are visible, locked or custom-coloured are saved, plus the pending ones.
        // DistinctBy keeps the first entry, so a live signal wins over a pending entry with the
        // same id.
        var saved = _workspaceSignals.Values.Where(s => s.IsVisible || s.IsLocked || s.CustomColorHex is not null).Select(s => new ProjectMonitorSignal(s.Id, s.Unit, s.Plot, s.IsVisible, s.Minimum, s.Maximum, s.IsLocked, s.CustomColorHex))
            .Concat(_workspacePendingSignals.Values).DistinctBy(s => s.Id).ToArray();
        return new ProjectMonitorWorkspace(WorkspaceView, WorkspaceEquipmentFilter, TimeWindowSeconds, WorkspaceShareUnits, saved, UpperPlot.Title, LowerPlot.Title, _workspacePreset, WorkspaceSeparation, WorkspaceShowAxes);
    }

    public void RestoreProjectWorkspace(ProjectMonitorWorkspace? state)
    {
        // This flag blocks saves for the whole restore, including those inside ApplyWorkspaceView
        // and WorkspaceLive. The finally block clears it even when an exception is thrown.
        _workspaceRestoring = true;
        try
        {
            _workspacePendingSignals.Clear();
            // Samples are cleared so that history from the previous project does not appear.
            foreach (MonitorWorkspaceSignal s in _workspaceSignals.Values) s.Samples.Clear();
            // A null state resets the workspace to defaults and applies the response preset.
            if (state is null)
            {
                _workspaceChanging = true;
                foreach (MonitorWorkspaceSignal s in _workspaceSignals.Values) { s.IsLocked = false; s.HasRange = false; ResetSignalColor(s); }
                WorkspaceView = "response"; WorkspaceEquipmentFilter = "All equipment"; TimeWindowSeconds = 60;
                WorkspaceShareUnits = false; WorkspaceSeparation = 15; WorkspaceShowAxes = false;
                UpperPlot.Title = string.Empty; LowerPlot.Title = string.Empty; _workspaceChanging = false;
                ApplyWorkspaceView();
            }
            else
            {
                RestoreWorkspaceState(state);
            }
            // This is set after ApplyWorkspaceView, which would otherwise clear it.
            _workspaceHasProjectSelection = state is not null;
            // Both branches end live, with no cursor or pin.
            WorkspaceLive();
        }
        finally { _workspaceRestoring = false; RefreshWorkspaceColorEditor(true); }
    }
    private void SaveWorkspace()
    {
        // No save happens before the workspace is ready or during batch changes and restores.
        if (!_workspaceReady || _workspaceChanging || _workspaceRestoring) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(WorkspaceSettingsPath)!);
            var state = CaptureProjectWorkspace();
            // The JSON is written to a .tmp file and then moved over the real file, so a failed
            // write leaves the previous layout in place. Any failure becomes a hint.
            File.WriteAllText(WorkspaceSettingsPath + ".tmp", System.Text.Json.JsonSerializer.Serialize(state)); File.Move(WorkspaceSettingsPath + ".tmp", WorkspaceSettingsPath, true);
        }
        catch (Exception ex) { WorkspaceHint = "Could not save monitor layout: " + ex.Message; }
    }
    private void RestoreWorkspace()
    {
        try
        {
            if (!File.Exists(WorkspaceSettingsPath)) return;
            var state = System.Text.Json.JsonSerializer.Deserialize<ProjectMonitorWorkspace>(File.ReadAllText(WorkspaceSettingsPath));
            // A missing or null Signals array leaves the current layout untouched.
            if (state?.Signals is null) return;
            RestoreWorkspaceState(state);
        }
        catch (Exception ex) { WorkspaceHint = "Could not restore monitor layout: " + ex.Message; }
    }

    private void RestoreWorkspaceState(ProjectMonitorWorkspace state)
    {
        try
        {
            _workspaceChanging = true;
            _workspacePendingSignals.Clear();
            // Unknown view keys and equipment names fall back to response and All equipment, and
            // the window is clamped to 5 s up to retention.
            WorkspaceView = WorkspaceViews.Any(v => v.Key == state.View) ? state.View : "response";
            _workspacePreset = state.Preset;
            UpperPlot.Title = state.UpperTitle; LowerPlot.Title = state.LowerTitle;
            WorkspaceEquipmentFilter = WorkspaceEquipment.Contains(state.Equipment) ? state.Equipment : "All equipment";
            TimeWindowSeconds = Math.Clamp(state.Window, 5, StateHistoryRetentionSeconds);
            WorkspaceShareUnits = state.ShareUnits; WorkspaceSeparation = state.Separation; WorkspaceShowAxes = state.ShowAxes;
            foreach (MonitorWorkspaceSignal s in _workspaceSignals.Values) { s.IsVisible = false; s.IsLocked = false; s.HasRange = false; ResetSignalColor(s); }
            UpperPlot.Signals.Clear(); LowerPlot.Signals.Clear();
            // Ids not yet in the catalog are kept pending until the signal appears.
            foreach (ProjectMonitorSignal saved in state.Signals)
            {
                if (_workspaceSignals.TryGetValue(saved.Id, out MonitorWorkspaceSignal? signal)) ApplyProjectMonitorSignal(signal, saved);
                else _workspacePendingSignals[saved.Id] = saved;
            }
            // Active/pinned state is runtime-only. A project opens live, unpinned, and follows real time.
        }
        catch (Exception ex) { WorkspaceHint = "Could not restore monitor layout: " + ex.Message; }
        finally { _workspaceChanging = false; RefreshWorkspaceColorEditor(true); SyncWorkspacePlots(); FilterWorkspaceSignals(); }
    }

    private void ApplyProjectMonitorSignal(MonitorWorkspaceSignal s, ProjectMonitorSignal saved)
    {
        ResetSignalColor(s);
        // An unparsable colour leaves the default colour set by ResetSignalColor.
        if (MonitorSignalColors.TryParse(saved.ColorHex, out SolidColorBrush? color, out string? normalized)) { s.CustomColorHex = normalized; s.Color = color; }
        // Plot is forced to 1 or 2.
        s.Plot = Math.Clamp(saved.Plot, 1, 2);
        // A saved signal is shown only while fewer than six other visible signals share its plot,
        // so each plot holds at most six.
        s.IsVisible = saved.Visible && _workspaceSignals.Values.Count(x => x != s && x.IsVisible && x.Plot == s.Plot) < 6;
        // The range is restored only for the same unit with finite values and maximum above
        // minimum. A lock needs such a range, and logging is switched on for visible signals but
        // never switched off here.
        bool range = s.Unit == saved.Unit && saved.Maximum > saved.Minimum && double.IsFinite(saved.Minimum) && double.IsFinite(saved.Maximum);
        if (range) { s.Minimum = saved.Minimum; s.Maximum = saved.Maximum; }
        s.IsLocked = saved.Locked && range; s.HasRange = s.IsLocked; s.Logging |= s.IsVisible;
    }
    public PlantCompositionViewModel? MonitoringPlant => _monitoringPlant;
    /// <summary>
    /// Without a monitoring module id, every signal counts. Otherwise the id must start with
    /// "assembly:&lt;module&gt;/", so for module "m1" the id "assembly:m1/x" is in and
    /// "assembly:m10/x" is out.
    /// </summary>
    private bool InMonitoringModule(MonitorWorkspaceSignal signal) => _monitoringPlant is not { MonitoringModuleId.Length: > 0 } plant || signal.Id.StartsWith("assembly:" + plant.MonitoringModuleId + "/", StringComparison.Ordinal);
    private void BindMonitoringPlant(PlantCompositionViewModel? plant)
    {
        // The scope-changed handler is moved over only when the plant instance changes.
        if (!ReferenceEquals(plant, _monitoringPlant))
        {
            if (_monitoringPlant is not null) _monitoringPlant.MonitoringScopeChanged -= MonitoringModuleChanged;
            _monitoringPlant = plant;
            if (plant is not null) plant.MonitoringScopeChanged += MonitoringModuleChanged;
            OnPropertyChanged(nameof(MonitoringPlant));
        }
        string activation = plant?.ActiveContext?.ActivationId ?? "";
        // Everything below runs only when the activation id changes. A missing plant or context
        // counts as "".
        if (_monitoringActivation == activation) return;
        _monitoringActivation = activation;
        // The change handler is removed before each assembly signal is removed. ToArray lets the
        // loop change the dictionary.
        foreach (string key in _workspaceSignals.Keys.Where(k => k.StartsWith("assembly:")).ToArray())
        {
            _workspaceSignals[key].PropertyChanged -= WorkspaceSignalChanged;
            _workspaceSignals.Remove(key);
        }
        _workspaceRetiredSignals.RemoveAll(s => s.Id.StartsWith("assembly:"));
        UpperPlot.Signals.Clear(); LowerPlot.Signals.Clear();
        WorkspaceSelectedSignal = null;
        _workspaceEvents.Clear();
        _workspaceCatalogAt = -10;
        WorkspaceEquipmentFilter = "All equipment";
    }
    private void MonitoringModuleChanged()
    {
        // The previous flag value is restored rather than set to false, so an outer batch keeps
        // its suppression.
        bool restore = _workspaceChanging; _workspaceChanging = true;
        WorkspaceEquipmentFilter = "All equipment"; _workspaceChanging = restore;
        RefreshMonitoringEquipment(); FilterWorkspaceSignals();
        // A preset view is reapplied so that its picks come from the new module's signals.
        if (WorkspaceView != "custom") ApplyWorkspaceView();
    }
}
