/*
 * Builds the monitoring workspace's signal catalog and samples it. RefreshWorkspaceCatalog upserts
 * signals from one of two sources: an active plant assembly, or the local channels, compressors,
 * point and system snapshots and plant observations. It then drops any signal it did not re-add.
 * SampleWorkspace calls it at most once every 2 seconds, reads a value and quality for each
 * logging signal, and trims old events. The shared _workspaceChanging flag makes
 * WorkspaceSignalChanged ignore property edits that this code makes itself. User edits flow
 * through SelectWorkspaceSignal and WorkspaceSignalChanged, which allow six visible signals per
 * plot, switch the view to "custom" and resync both plots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System.Windows.Media;

namespace TelteRex.ViewModels;

public partial class SystemMonitorViewModel : ViewModelBase
{
    /// <summary>
    /// Each source upserts its signals and records their ids in retained. The cleanup loop at the
    /// end deletes every catalog entry not recorded, so a source that stops reporting a signal
    /// loses it on the next refresh.
    /// </summary>
    private void RefreshWorkspaceCatalog()
    {
        HashSet<string> retained = new(StringComparer.Ordinal);
        PlantCompositionViewModel? actualPlant = _workspaceUnitSource?.PlantComposition;
        // Assembly mode and local mode exclude each other: with an active assembly, only its
        // application signals are catalogued.
        if (actualPlant is { IsAssemblyActive: true })
        {
            foreach (AssemblyApplicationSignal signal in actualPlant.ApplicationSignals.Values)
            {
                var workspaceSignal = UpsertWorkspace(
                    signal.Id,
                    signal.Name,
                    signal.Group,
                    signal.Unit,
                    signal.Role,
                    signal.Discrete ? "Digital" : "Analog",
                    signal.Discrete);
                // Clears any reader left from local mode, because SampleWorkspace takes assembly
                // values by id from ApplicationSignals.
                workspaceSignal.Read = null;
                workspaceSignal.Logging = true;
                retained.Add(workspaceSignal.Id);
            }
        }
        else
        {
        foreach (MonitorChannel channel in AvailableChannels)
        {
            // The suffix is the text after the last underscore, for example "Demand" for an id
            // ending "_Demand", which gives the role "Command". An id without an underscore uses
            // the whole id as its suffix.
            string suffix = channel.Id.Split('_').Last();
            string id = channel.Id;
            string name = channel.DisplayName;
            string group = channel.GroupName;
            string unit = channel.Unit;
            string role = suffix == "Demand" ? "Command" : "Response";
            string subgroup = suffix;
            bool digital = suffix is "Run" or "State" or "Alarm" or "Fault";
            // A channel counts as digital if its suffix is Run, State, Alarm or Fault, or if its
            // id starts with "IO_DI_".
            var workspaceSignal = UpsertWorkspace(id, name, group, unit, role, subgroup, digital || channel.Id.StartsWith("IO_DI_"));
            workspaceSignal.Read = channel.GetValue;
            workspaceSignal.ReadLimits = channel.GetLimits;
            workspaceSignal.Logging = true;
            retained.Add(workspaceSignal.Id);
        }
        // Adds two calculated signals per compressor, keyed by compressor number, such as
        // "C1_Reference" and "C1_TrackingError".
        foreach (var compressor in _compressors.Compressors)
        {
            var speedReference = UpsertWorkspace(
                $"C{compressor.CompressorNumber}_Reference",
                $"C{compressor.CompressorNumber} Speed reference (from demand)",
                GetCompressorChannelGroupName(compressor),
                "RPM",
                "Reference",
                "Reference");
            // The lambda captures the compressor, so the reference is recomputed each time
            // SampleWorkspace reads it.
            speedReference.Read = () => GetDemandReferenceRpm(compressor);
            speedReference.Logging = true;
            retained.Add(speedReference.Id);
            speedReference.Source = "Calculated from demand and compressor speed envelope";
            var speedError = UpsertWorkspace(
                $"C{compressor.CompressorNumber}_TrackingError",
                $"C{compressor.CompressorNumber} Speed error",
                GetCompressorChannelGroupName(compressor),
                "RPM",
                "Error",
                "Tracking error");
            // Error is actual minus reference: a SpeedFromDemand of 3000 against a reference of
            // 2900 reads as +100 RPM.
            speedError.Read = () => compressor.SpeedFromDemand - GetDemandReferenceRpm(compressor);
            speedError.Logging = true;
            retained.Add(speedError.Id);
        }

        // The snapshot is stored in a field so that SampleWorkspace reads point values from the
        // same snapshot that defined the catalog.
        _workspacePointSnapshot = _workspacePoints?.CreateSnapshot();

        var pointSnapshot = _workspacePointSnapshot;
        if (pointSnapshot is not null)
        {
            // Device ids must be unique, since ToDictionary throws on a duplicate key. An unknown
            // device falls back to its raw id value as the group name.
            var devices = pointSnapshot.Devices.ToDictionary(d => d.Id, d => d.DisplayName);

            foreach (var entry in pointSnapshot.Points)
            {
                var definition = entry.Definition;
                // The "point:" prefix keeps these ids apart from other sources, and
                // SampleWorkspace builds the same keys to look up values. Unlike the other
                // sources, Logging is not set here; it is turned on when the signal is made
                // visible.
                var workspaceSignal = UpsertWorkspace(
                    $"point:{definition.Id.Value}", definition.DisplayName,
                    devices.GetValueOrDefault(definition.DeviceId, definition.DeviceId.Value),
                    definition.EngineeringUnit?.Symbol ?? "",
                    definition.Access.ToString(), definition.Category.ToString(),
                    definition.DataType is
                        SystemPointDataType.Boolean or
                        SystemPointDataType.Enumeration or
                        SystemPointDataType.Bitfield);
                retained.Add(workspaceSignal.Id);
            }
        }

        _workspaceSystemSnapshot = _workspaceSystem?.CreateSnapshot();

        var systemSnapshot = _workspaceSystemSnapshot;
        if (systemSnapshot is not null)
        {
            // Owner ids must be unique, for the same ToDictionary reason. A signal whose owner is
            // not listed is grouped under "Plant".
            var owners = systemSnapshot.Objects.ToDictionary(d => d.Id, d => d.DisplayName);
            foreach (var entry in systemSnapshot.Signals)
            {
                var definition = entry.Definition;
                var workspaceSignal = UpsertWorkspace(
                    $"system:{definition.Id.Value}", definition.DisplayName,
                    owners.GetValueOrDefault(definition.OwnerId, "Plant"),
                    definition.EngineeringUnit.Symbol, definition.Kind.ToString(),
                    definition.Category.ToString(), definition.DataType is
                        SystemPointDataType.Boolean or
                        SystemPointDataType.Enumeration or
                        SystemPointDataType.Bitfield);
                workspaceSignal.Logging = true;
                retained.Add(workspaceSignal.Id);
            }
        }

        _workspacePlantSnapshot = _plantControlQualityMonitor.LatestObservations();
        foreach (var lane in _workspacePlantSnapshot)
        {
            // Maps plant unit ids to display symbols. Boolean and unitless lanes show no unit, and
            // unknown ids pass through unchanged.
            string unit = lane.UnitId switch
            {
                "degC" => "°C",
                "degF" => "°F",
                "percent" => "%",
                "kg_s" => "kg/s",
                "boolean" or "unitless" => "",
                _ => lane.UnitId
            };
            // Only Boolean and Enumeration lanes count as digital here; other signal types are
            // treated as analog.
            var signal = UpsertWorkspace(
                $"plant:{lane.PointId}",
                lane.DisplayName,
                lane.GroupName,
                unit,
                lane.SemanticRole,
                lane.SignalType.ToString(),
                lane.SignalType is ReusableSignalType.Boolean or ReusableSignalType.Enumeration);
            signal.Logging = true;
            retained.Add(signal.Id);
        }
        }

        // ToArray copies the matching keys so the dictionary can be modified inside the loop.
        // Injection signals are kept unless an assembly is active, because SampleWorkspace adds
        // them rather than this method.
        foreach (string id in _workspaceSignals.Keys.Where(id =>
            !retained.Contains(id) && (!id.StartsWith("injection:")
            || _workspaceUnitSource?.PlantComposition?.IsAssemblyActive == true)).ToArray())
        {
            // During a test session, a removed signal is kept in the retired list with a NaN
            // latest value and an event is logged.
            if (IsTestSessionActive)
            {
                var removed = _workspaceSignals[id];
                removed.Latest = double.NaN;
                removed.Quality = "Removed from catalog";
                _workspaceRetiredSignals.Add(removed);
                AddWorkspaceEvent(CurrentNow, "Configuration", $"{removed.Name} removed from the source catalog", Brushes.Gray);
            }
            // Only signals with a custom colour have their display preferences parked in
            // _workspacePendingSignals under the same id. While that dictionary is not empty,
            // SampleWorkspace does not re-apply a preset view.
            if (_workspaceSignals[id].CustomColorHex is not null)
            {
                var preference = _workspaceSignals[id];
                _workspacePendingSignals[id] = new(
                    preference.Id, preference.Unit, preference.Plot,
                    preference.IsVisible, preference.Minimum, preference.Maximum,
                    preference.IsLocked, preference.CustomColorHex);
            }
            // Unsubscribes before removal so the dropped signal can no longer call the change
            // handler.
            _workspaceSignals[id].PropertyChanged -= WorkspaceSignalChanged;
            if (WorkspaceSelectedSignal == _workspaceSignals[id])
            {
                WorkspaceSelectedSignal = null;
            }
            _workspaceSignals.Remove(id);
        }
        // Updates run in this order: the equipment list first, then the filtered list, then the
        // plots built from the remaining signals.
        RefreshMonitoringEquipment();
        FilterWorkspaceSignals();
        SyncWorkspacePlots();
    }
    private void RefreshMonitoringEquipment()
    {
        // "All equipment" comes first, followed by the distinct group names of signals in the
        // monitoring module, sorted.
        string[] equipment = ["All equipment", .. _workspaceSignals.Values
            .Where(InMonitoringModule).Select(s => s.Group).Distinct().OrderBy(s => s)];
        // Returning when the list is unchanged avoids clearing the list and resetting the current
        // filter on every refresh.
        if (WorkspaceEquipment.SequenceEqual(equipment)) return;

        // Saves and restores the flag, not setting it to false, so a caller that already set
        // _workspaceChanging keeps it set.
        bool changingWas = _workspaceChanging;
        _workspaceChanging = true;
        string previous = WorkspaceEquipmentFilter;
        WorkspaceEquipment.Clear();
        foreach (string item in equipment) WorkspaceEquipment.Add(item);
        // Keeps the previous filter if its group still exists; otherwise falls back to "All
        // equipment".
        WorkspaceEquipmentFilter = equipment.Contains(previous) ? previous : "All equipment";
        _workspaceChanging = changingWas;
    }
    /// <summary>
    /// Does nothing until _workspaceReady is set. now is in seconds, the same scale as the event
    /// timestamps and StateHistoryRetentionSeconds.
    /// </summary>
    private void SampleWorkspace(double now)
    {
        if (!_workspaceReady) return;
        PlantCompositionViewModel? actualPlant = _workspaceUnitSource?.PlantComposition;
        PlantCompositionViewModel? inspectedWorkspacePlant =
            actualPlant is { IsAssemblyActive: true } ? actualPlant : null;
        BindMonitoringPlant(inspectedWorkspacePlant);
        // Refreshes the catalog at most every 2 seconds. With the last refresh at 10.0, a sample
        // at 11.5 skips it and one at 12.0 runs it.
        if (now - _workspaceCatalogAt >= 2)
        {
            int before = _workspaceSignals.Count;
            RefreshWorkspaceCatalog();
            _workspaceCatalogAt = now;
            // A preset view is re-applied only when the signal count changed and none of these
            // hold: a custom view, a late restore, a project selection or pending preferences.
            if (before != _workspaceSignals.Count && WorkspaceView != "custom" &&
                !_workspaceRestoredLate && !_workspaceHasProjectSelection &&
                _workspacePendingSignals.Count == 0) ApplyWorkspaceView();
            _workspaceRestoredLate = false;
        }
        else if (inspectedWorkspacePlant is null)
        {
            // Between catalog refreshes in local mode, the snapshots are still renewed so that
            // values stay current. The refresh path renews them itself.
            _workspacePointSnapshot = _workspacePoints?.CreateSnapshot();
            _workspaceSystemSnapshot = _workspaceSystem?.CreateSnapshot();
            _workspacePlantSnapshot = _plantControlQualityMonitor.LatestObservations();
        }

        var pointSnapshot = _workspacePointSnapshot;
        // Rebuilds the same prefixed keys the catalog used, so each signal id maps to its current
        // entry.
        var pointValues = pointSnapshot?.Points.ToDictionary(p => $"point:{p.Definition.Id.Value}", p => p);
        var systemSnapshot = _workspaceSystemSnapshot;
        var systemValues = systemSnapshot?.Signals.ToDictionary(p => $"system:{p.Definition.Id.Value}", p => p);
        var plantValues = _workspacePlantSnapshot.ToDictionary(l => $"plant:{l.PointId}");
        (string ObjectId, string ModuleId, double? EffectiveValue,
            double? ModelValue, string Visibility)? observation;
        // Injection observations are ignored while an assembly is active.
        if (inspectedWorkspacePlant is not null)
        {
            observation = null;
        }
        else
        {
            observation = Injection?.MonitorObservation;
        }
        if (observation is { } injectionObservation)
        {
            _workspaceChanging = true;
            foreach (string kind in new[] { "effective", "model" })
            {
                // Upserts an "effective" and a "model" signal for the observed object. Their group
                // is "Injection" and their unit field holds the module id.
                var signal = UpsertWorkspace($"injection:{kind}:{injectionObservation.ObjectId}",
                    $"{injectionObservation.ObjectId} · {kind}", "Injection",
                    injectionObservation.ModuleId, kind, "Injection");
                signal.Logging = true;
                // The reader returns NaN once the observation is gone or has moved to another
                // object, because a null latest makes the ObjectId comparison unequal.
                signal.Read = () =>
                {
                    (string ObjectId, string ModuleId, double? EffectiveValue,
                        double? ModelValue, string Visibility)? latest = Injection?.MonitorObservation;
                    if (latest?.ObjectId != injectionObservation.ObjectId) return double.NaN;
                    return (kind == "effective"
                        ? latest.Value.EffectiveValue : latest.Value.ModelValue) ?? double.NaN;
                };
                // In the protection view, if no injection signal is visible, every upper-plot
                // signal after the first two is hidden and this one is shown on plot 1. With the
                // flag set, those hides do not trigger the handler while the plot's list is being
                // enumerated.
                if (WorkspaceView == "protection" && !_workspaceSignals.Values.Any(x => x.IsVisible && x.Id.StartsWith("injection:")))
                {
                    _workspaceChanging = true;
                    foreach (var hidden in UpperPlot.Signals.Skip(2)) hidden.IsVisible = false;
                    signal.Plot = 1;
                    signal.IsVisible = true;
                }
            }
            if (WorkspaceView == "protection")
            {
                var model = _workspaceSignals[$"injection:model:{injectionObservation.ObjectId}"];
                // The model trace is shown next to the effective one. On the "model" pass the
                // check above finds a visible injection signal and skips, so this step is what
                // displays it.
                if (_workspaceSignals[$"injection:effective:{injectionObservation.ObjectId}"].IsVisible)
                {
                    model.Plot = 1; model.IsVisible = true;
                }
                SyncWorkspacePlots();
            }
            _workspaceChanging = false;
        }
        foreach (var signal in _workspaceSignals.Values.Where(s => s.Logging))
        {
            double value = double.NaN;
            try
            {
                // Sources are tried in a fixed priority: assembly application signals, then the
                // signal's own reader, then point, system and plant snapshots by id. A signal
                // found in none of these keeps a NaN value.
                if (inspectedWorkspacePlant is not null)
                {
                    var application = inspectedWorkspacePlant.ApplicationSignals.GetValueOrDefault(signal.Id);
                    value = application?.Value ?? double.NaN;
                    signal.Quality = application?.Quality.ToString() ?? "Unavailable";
                    signal.Source = application?.Source ?? "Unavailable";
                }
                else if (signal.Read is not null)
                {
                    value = signal.Read();
                    signal.Quality = "Local observation";
                }
                else if (pointValues?.TryGetValue(signal.Id, out var pointEntry) == true)
                {
                    value = WorkspaceNumber(pointEntry.State.Value, pointEntry.State.Quality);
                    signal.Quality = pointEntry.State.Quality.ToString();
                    signal.Source = $"{pointEntry.State.Source} · {pointEntry.State.LastWriter}";
                }
                else if (systemValues?.TryGetValue(signal.Id, out var systemEntry) == true)
                {
                    value = WorkspaceNumber(systemEntry.State.Value, systemEntry.State.Quality);
                    signal.Quality = systemEntry.State.Quality.ToString();
                    signal.Source = $"{systemEntry.State.Source} · {systemEntry.State.LastWriter}";
                }
                else if (plantValues.TryGetValue(signal.Id, out var plantLane))
                {
                    // Only the most recent sample of a plant lane is used; an empty lane gives NaN
                    // and "Unavailable".
                    var sample = plantLane.Samples.LastOrDefault();
                    value = sample == null ? double.NaN : WorkspaceNumber(sample.Value, sample.Quality);
                    signal.Quality = sample?.Quality.ToString() ?? "Unavailable";
                    signal.Source = $"Plant observation · {plantLane.SemanticRole}";
                }
                if (signal.IsVisible)
                {
                    // Limits are refreshed only for visible signals; a signal without ReadLimits
                    // gets an empty set.
                    signal.Limits = signal.ReadLimits?.Invoke() ?? [];
                }
            }
            catch { signal.Quality = "Unavailable"; }
            // A non-finite value is never left marked "Good" or "Local observation". NaN samples
            // are still added.
            if (!double.IsFinite(value) && (signal.Quality == "Good" || signal.Quality == "Local observation"))
                signal.Quality = "Unavailable";
            signal.Add(now, value);
        }
        // While frozen, the workspace end time stays fixed even though sampling continues.
        if (!WorkspaceFrozen) _workspaceEnd = now;
        UpdateWorkspaceContext(now);
        // The latest "Phase" event older than the retention window survives trimming, so the phase
        // in force at the start of the window is still known.
        ControlQualityEventVm? phaseBaseline = _workspaceEvents.LastOrDefault(e =>
            e.EventType == "Phase" && e.TimestampSeconds < now - StateHistoryRetentionSeconds);
        _workspaceEvents.RemoveAll(e => e.TimestampSeconds < now - StateHistoryRetentionSeconds &&
            !ReferenceEquals(e, phaseBaseline));
        RefreshWorkspaceFrame();
        RecordWorkspaceSamples(now);
    }
    /// <summary>
    /// Returns NaN for a quality other than Good, a null value, a failed conversion or a non-finite
    /// result. For example, true gives 1, "2.5" gives 2.5 under the invariant culture, and "abc"
    /// gives NaN.
    /// </summary>
    internal static double WorkspaceNumber(object value, SystemPointQuality quality)
    {
        if (quality != SystemPointQuality.Good || value is null) return double.NaN;
        try
        {
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsFinite(number) ? number : double.NaN;
        }
        catch { return double.NaN; }
    }
    /// <summary>
    /// In assembly mode, the phase text comes from the test runner's current sample or, without
    /// one, from the run status and the simulation seconds since the Unix epoch. This branch
    /// records no events.
    /// </summary>
    private void UpdateWorkspaceContext(double now)
    {
        PlantCompositionViewModel? plant = _workspaceUnitSource?.PlantComposition;
        if (plant is { IsAssemblyActive: true })
        {
            var run = plant.TestRunner?.Snapshot;
            var sample = run?.CurrentSample;
            WorkspacePhase = sample is null ? $"{plant.ApplicationRunStatus} · {(plant.AssemblyRun.SimulationTime - DateTime.UnixEpoch).TotalSeconds:0.0} s simulation"
                : $"{run!.State} · {sample.PhaseName} · {sample.ElapsedSeconds:0.0} s";
            WorkspaceProtection = "Module-qualified signals · quality retained";
            WorkspaceInjection = "Use Live Equipment to apply inputs to a selected module";
            return;
        }
        var context = _workspaceRunner?.MonitorContext;
        // Without an active runner context, the phase text lists each compressor's state, for
        // example "C1 Running · C2 Stopped". With no compressors this yields an empty string,
        // which is then replaced with "No active equipment".
        WorkspacePhase = context is { IsActive: true } ? $"{context.Value.State} · {context.Value.Phase} · {context.Value.Elapsed:0.0} s simulation" :
            string.Join(" · ", _compressors.Compressors.Select(c => $"C{c.CompressorNumber} {FormatStateName(c.CurrentStateName)}"));
        if (string.IsNullOrWhiteSpace(WorkspacePhase)) WorkspacePhase = "No active equipment";
        string phase = context is { IsActive: true } ? $"{context.Value.State} · {context.Value.Phase}" : WorkspacePhase;
        // A "Phase" event is added only when the phase text changes.
        if (phase != _workspaceLastPhase) { AddWorkspaceEvent(now, "Phase", phase, Brushes.SlateBlue); _workspaceLastPhase = phase; }
        int alarms = _compressors.Compressors.Count(c => c.HasAlarm);
        int faults = _compressors.Compressors.Count(HasCompressorFault);
        WorkspaceProtection = $"Live · {alarms} alarm(s) · {faults} fault(s)";
        WorkspaceInjection = Injection?.IsInjectionActive == true ? Injection.ManualStatus.Replace('\n', ' ') : "No active manual injection";
        string injectionState = Injection?.MonitorPhase ?? "Inactive";
        if (_workspaceLastInjection != injectionState)
        {
            // No event is logged while the previous injection state is empty, so the first
            // recorded state is silent.
            if (_workspaceLastInjection.Length > 0)
                AddWorkspaceEvent(now, "Injection", WorkspaceInjection, Brushes.DarkOrange);
            _workspaceLastInjection = injectionState;
        }
    }
    private void AddWorkspaceEvent(double time, string type, string message, Brush brush)
    {
        // TimeText shows the seconds as hours, minutes, seconds and milliseconds: 3725.5 becomes
        // "01:02:05.500".
        var entry = new ControlQualityEventVm
        {
            TimestampSeconds = time, EventType = type, Message = message,
            AccentBrush = brush, TimeText = TimeSpan.FromSeconds(time).ToString(@"hh\:mm\:ss\.fff")
        };
        _workspaceEvents.Add(entry);
        if (IsTestSessionActive)
            _workspacePendingEvents.Add(entry);
        // Newest events go first in the visible list, which is trimmed from the end to the 200
        // most recent. _workspaceEvents is trimmed separately by age in SampleWorkspace.
        ControlQualityEvents.Insert(0, entry);
        while (ControlQualityEvents.Count > 200) ControlQualityEvents.RemoveAt(ControlQualityEvents.Count - 1);
    }
    private void WorkspaceSignalChanged(object sender, PropertyChangedEventArgs e)
    {
        // Edits made while _workspaceChanging is set come from this view model itself and are
        // ignored.
        if (_workspaceChanging || sender is not MonitorWorkspaceSignal signal) return;
        if (e.PropertyName == nameof(MonitorWorkspaceSignal.Color))
        {
            if (signal == WorkspaceSelectedSignal) RefreshWorkspaceColorEditor(true);
            WorkspaceFrame?.Invoke();
        }
        if (e.PropertyName == nameof(MonitorWorkspaceSignal.IsVisible) ||
            e.PropertyName == nameof(MonitorWorkspaceSignal.Plot))
        {
            // Counts this signal too, so a seventh visible signal on one plot is hidden again and
            // a hint is shown.
            if (signal.IsVisible && _workspaceSignals.Values.Count(s => s.IsVisible && s.Plot == signal.Plot) > 6) { signal.IsVisible = false; WorkspaceHint = "Six signals fit in each plot. Hide a signal or use the other plot."; return; }
            // Making a signal visible turns on logging; hiding it leaves logging on.
            signal.Logging |= signal.IsVisible;
            _workspaceChanging = true;
            // Marks the layout as hand-edited, which stops SampleWorkspace from re-applying a
            // preset view after catalog changes.
            WorkspaceView = "custom";
            _workspaceChanging = false;
            SyncWorkspacePlots();
            SaveWorkspace();
            if (WorkspaceSelectedOnly) FilterWorkspaceSignals();
        }
        if (e.PropertyName == nameof(MonitorWorkspaceSignal.Minimum) ||
            e.PropertyName == nameof(MonitorWorkspaceSignal.Maximum) ||
            e.PropertyName == nameof(MonitorWorkspaceSignal.IsLocked))
        {
            if (signal == WorkspaceSelectedSignal) OnWorkspaceSelectedSignalChanged(signal);
            // Only the lock state is saved here; Minimum and Maximum changes just refresh the
            // editor and the frame.
            if (e.PropertyName == nameof(MonitorWorkspaceSignal.IsLocked)) SaveWorkspace();
            WorkspaceFrame?.Invoke();
        }
    }

    private void SelectWorkspaceSignal(MonitorWorkspaceSignal signal, bool selected)
    {
        // Counts only other signals on the target plot, so selecting is refused when six are
        // already there. Re-selecting an already visible signal is not counted against the limit.
        if (selected && _workspaceSignals.Values.Count(s => s != signal && s.IsVisible && s.Plot == WorkspaceTargetPlot) >= 6)
        {
            WorkspaceHint = W("SignalLimit", "Six signals fit in each plot. Hide a signal or use the other plot.");
            return;
        }
        // Deselecting acts only on a signal that sits on the target plot; a signal on the other
        // plot is left as it is.
        if (!selected && signal.Plot != WorkspaceTargetPlot) return;
        // The flag stops WorkspaceSignalChanged from also reacting to these edits, because this
        // method syncs, filters and saves on its own.
        _workspaceChanging = true;
        if (selected) signal.Plot = WorkspaceTargetPlot;
        signal.IsVisible = selected;
        signal.Logging |= selected;
        WorkspaceView = "custom";
        _workspaceChanging = false;
        WorkspaceHint = "";
        SyncWorkspacePlots();
        FilterWorkspaceSignals();
        SaveWorkspace();
        RefreshWorkspaceFrame();
    }

    private void SyncWorkspacePlots()
    {
        // Returns early while the plots are not created yet.
        if (UpperPlot is null) return;
        foreach (var plot in new[] { UpperPlot, LowerPlot })
        {
            var selected = _workspaceSignals.Values.Where(s => s.Plot == plot.Number && s.IsVisible).ToArray();
            // A plot's signal list is rebuilt only when its contents or their order differ, to
            // avoid needless collection resets.
            if (plot.Signals.SequenceEqual(selected)) continue;
            plot.Signals.Clear();
            foreach (var signal in selected) plot.Signals.Add(signal);
        }
        WorkspaceFrame?.Invoke();
    }
}
