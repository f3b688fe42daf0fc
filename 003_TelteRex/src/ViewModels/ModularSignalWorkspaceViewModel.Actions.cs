/*
 * Handles the workspace's actions and refresh routines for reusable assembly files, local I/O test
 * inputs, compressor behavior tables, the delivered-cooling reporting basis and scoped test
 * channels. Each refresh routine reads the session's current draft or active generation and
 * rebuilds its observable collections. It then restores the earlier selection by reference, or
 * falls back to the first item. Commands send session edits through Edit or Run together with a
 * status message, and the file dialogs pass their chosen paths to ExportAssemblyFile and
 * ImportAssemblyFile. Behavior and test-channel commands use the generation stored during the last
 * refresh, so they act on the run that refresh saw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;
namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Raised last in ShowAssemblyReuse, after the view flag, tab and readiness callback have been
    /// applied, so subscribers see the workspace already switched.
    /// </summary>
    public event Action? AssemblyReuseRequested;
    private void RefreshAssemblyDraft()
    {
        // The draft is captured once, so the choices, rows, summary and instance list all come
        // from the same snapshot.
        var program = Session.CaptureDraft().Program;
        // The selection is remembered before the choices are cleared and is restored by reference
        // further down.
        var selected = SelectedScenarioPoint?.Reference;
        // Source references must be distinct, because ToDictionary throws on a duplicate key.
        var sourcesByReference = Session.Sources().ToDictionary(source => source.Reference);
        LocalScenarioChoices.Clear();
        foreach (var io in program.IoInstances)
        {
            // Only model-feedback points qualify: any DO, or an AO whose unit is percent. An AO in
            // kW is skipped, and a qualifying point with no matching source is dropped at the
            // lookup below.
            foreach (var point in io.Points.Where(p => p.Role == ProjectIoPointRole.ModelFeedback && (p.Type == "DO" || (p.Type == "AO" && p.UnitId == "percent"))))
            {
                var reference = new ProjectIoPointReference(io.Id, point.Type, point.Index);
                if (sourcesByReference.TryGetValue(reference, out var source))
                    LocalScenarioChoices.Add(source);
            }
        }
        LocalScenarioRows.Clear();
        // A null stimulus list is treated as empty.
        foreach (var stimulus in program.LocalIoStimuli ?? [])
        {
            // When no source matches the stimulus point, the label falls back to the reference's
            // own text, so the stimulus still gets a row.
            LocalScenarioRows.Add(new ModularLocalStimulusRow(
                stimulus.Point,
                sourcesByReference.TryGetValue(stimulus.Point, out var source) ? source.DisplayPath : stimulus.Point.ToString(),
                stimulus.Value));
        }
        // Keeps the previous point if it is still offered, otherwise takes the first choice. The
        // result is null when the list is empty.
        SelectedScenarioPoint = LocalScenarioChoices.FirstOrDefault(source => source.Reference == selected) ?? LocalScenarioChoices.FirstOrDefault();
        // Compressors are the sum of equipment counts across modules, so modules with 3 and 2
        // items report 5. A null stimulus list reports 0 test commands.
        AssemblySummary = $"{program.Modules.Count} functional modules · {program.Modules.Sum(m => m.Equipment.Count)} compressors · {program.IoInstances.Count} embedded I/O maps · {program.WaterConnections.Count} water connections · {program.LocalIoStimuli?.Count ?? 0} local I/O test commands";
        AssemblyInstances.Clear();
        // Only modules created from an assembly are included, with one row per assembly instance
        // id. The name, definition and revision are taken from the first module in each group.
        foreach (var group in program.Modules.Where(module => module.AssemblyOrigin is not null).GroupBy(module => module.AssemblyOrigin!.InstanceId))
        {
            var origin = group.First().AssemblyOrigin!;
            var ids = group.Select(module => module.InstanceId).ToHashSet(StringComparer.Ordinal);
            // An I/O map counts toward a group if one of the group's modules owns it or its id
            // starts with the instance id plus "-io". For example, instance "assembly-ab" matches
            // "assembly-ab-io1". Count tests each map once, so a map that meets both conditions is
            // still counted only once.
            AssemblyInstances.Add(new ModularAssemblyRow(
                group.First().DisplayName,
                origin.DefinitionId,
                origin.Revision,
                group.Count(),
                group.Sum(module => module.Equipment.Count),
                program.IoInstances.Count(io => ids.Contains(io.OwnerModuleId) || io.Id.StartsWith(group.Key + "-io", StringComparison.Ordinal))));
        }
    }

    /// <summary>
    /// The steps run in order: compact view, workspace tab, readiness callback, then the reuse
    /// event.
    /// </summary>
    [RelayCommand] private void ShowAssemblyReuse()
    {
        CompactOperatorView = true;
        SelectedWorkspaceTab = 19;
        OpenReadinessView?.Invoke();
        AssemblyReuseRequested?.Invoke();
    }

    [RelayCommand] private void ExportAssembly()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Reusable QuavoDor assemblies|*.modbusassembly",
            DefaultExt = ".modbusassembly",
            AddExtension = true,
            FileName = "Chiller.modbusassembly"
        };
        // Export runs only when the dialog returns true. Cancelling does nothing.
        if (dialog.ShowDialog() == true)
            ExportAssemblyFile(dialog.FileName);
    }

    /// <summary>
    /// Import as a new project replaces the draft after asking to discard it, while adding an
    /// instance merges the assembly into the current draft.
    /// </summary>
    [RelayCommand] private void ImportAssemblyProject() => ChooseAssembly(true);
    [RelayCommand] private void AddAssemblyInstance() => ChooseAssembly(false);
    [RelayCommand] private void SaveScenarioValue()
    {
        var point = SelectedScenarioPoint;
        if (point is null)
            return;
        // The value is parsed with the current culture inside the lambda passed to Edit, not
        // beforehand. In a comma-decimal culture, "12,5" parses as 12.5.
        Edit(() => Session.SetLocalIoStimulus(point.Reference, double.Parse(ScenarioValue, CultureInfo.CurrentCulture)),
            "Local test input saved in the draft. Revalidate and activate before Run local uses it.");
    }

    [RelayCommand] private void RemoveScenarioValue()
    {
        var row = SelectedScenarioRow;
        if (row is not null)
            Edit(() => Session.RemoveLocalIoStimulus(row.Point), "Removed the local test input from the draft.");
    }

    private void ChooseAssembly(bool newProject)
    {
        var dialog = new OpenFileDialog { Filter = "Reusable QuavoDor assemblies|*.modbusassembly", CheckFileExists = true };
        if (dialog.ShowDialog() == true)
            ImportAssemblyFile(dialog.FileName, newProject);
    }

    /// <summary>
    /// Exports without a dialog. succeeded stays false unless the lambda runs through to its last
    /// statement after ExportAssembly returns.
    /// </summary>
    public bool ExportAssemblyFile(string path)
    {
        var succeeded = false;
        Run(() => { Session.ExportAssembly(path, AssemblyName); succeeded = true; }, "Exported the complete configured assembly with embedded assets and test inputs. IP/COM settings and live state are excluded.");
        return succeeded;
    }

    public bool ImportAssemblyFile(string path, bool newProject)
    {
        // Declining the discard prompt returns false before the session is touched. Adding an
        // instance never asks.
        if (newProject && !ConfirmDiscard())
            return false;
        var succeeded = false;
            Run(() =>
            {
                // A new id made of "assembly-" and 32 hex digits is passed on each call, so
                // importing the same file twice still gives two distinct ids.
                Session.ImportAssembly(path, "assembly-" + Guid.NewGuid().ToString("N"), AssemblyInstanceName, newProject);
                // The draft is flagged as edited before the draft and runtime views are refreshed
                // and the reuse view is shown. The success flag is set only after all of these
                // steps.
                _hasUserEdits = true;
                RefreshDraft();
                RefreshRuntime();
                ShowAssemblyReuse();
                succeeded = true;
            }, newProject
            ? "Created an independent project draft from the assembly. Configure controller channels, or Validate → Activate → Run local."
            : "Added an independent assembly instance. Its water boundaries and equipment remain separate until you explicitly connect them. Review I/O and channel assignments.");
        return succeeded;
    }

    private void RefreshBehaviorDraft()
    {
        // Energy and compressor signal views are refreshed first, before the behavior status is
        // built from a fresh draft capture.
        RefreshEnergyDraft();
        RefreshCompressorSignals();
        var program = Session.CaptureDraft().Program;
        var selected = SelectedModuleEquipment?.Id;
        // Looks up the selected equipment's table across all modules. When there is no match or no
        // selection, FirstOrDefault yields a default pair whose Value is null.
        var selectedBehavior = program.Modules
            .SelectMany(module => module.CompressorBehaviors)
            .FirstOrDefault(pair => pair.Key == selected).Value;
        var attachedCount = program.Modules.Sum(module => module.CompressorBehaviors.Count);
        BehaviorAssetStatus = selectedBehavior is null
            ? $"{attachedCount} attached behavior tables in this draft. Selected equipment has no behavior table."
            : $"{attachedCount} attached tables · selected: {selectedBehavior.Model} / {selectedBehavior.Refrigerant} · {selectedBehavior.SourceName}\nSHA-256 {selectedBehavior.Sha256}";
    }

    [RelayCommand] private void AttachBundledBehavior() => Edit(() => Session.AttachBundledVtxBehaviors(),
        "Attached bundled VTX1600/R134a behavior to all VTX1600 devices in the draft. Activate to use it; existing test state is retained.");

    [RelayCommand] private void ImportBehavior()
    {
        // Nothing happens without selected equipment. The file is read inside the Edit lambda,
        // after the dialog is confirmed, and only its text and file name are passed on.
        if (SelectedModuleEquipment is null)
            return;
        var dialog = new OpenFileDialog
        {
            Filter = "Compressor behavior table (*.json)|*.json",
            Title = "Attach behavior to selected module equipment"
        };
        if (dialog.ShowDialog() != true)
            return;
        Edit(() => Session.AttachCompressorBehavior(
            SelectedModuleEquipment.Id,
            File.ReadAllText(dialog.FileName),
            Path.GetFileName(dialog.FileName)), "Embedded the selected behavior table. Activate the draft to use it.");
    }

    [RelayCommand] private void RemoveBehavior()
    {
        if (SelectedModuleEquipment is not null)
            Edit(() => Session.RemoveCompressorBehavior(SelectedModuleEquipment.Id), "Removed the draft behavior asset. Existing test state is retained until activation.");
    }

    [RelayCommand]
    private void ApplyBehaviorInput()
    {
        // Needs the generation stored by the last RefreshBehaviorRuntime and a selected
        // compressor. The input is submitted against that stored generation, not a newly read one.
        if (_behaviorGeneration is not { } generation || SelectedBehaviorCompressor is null)
            return;
        Run(() =>
        {
            Session.SubmitCompressorTestInput(
                generation,
                SelectedBehaviorCompressor.Id,
                new ModularCompressorTestInput(
                    BehaviorDemand,
                    BehaviorInterlock,
                    BehaviorPowerAvailable,
                    double.Parse(BehaviorSupplyVoltage, NumberStyles.Float, CultureInfo.CurrentCulture),
                    BehaviorFault));
            // Refreshes straight after submitting, so the snapshots and command-source text
            // reflect the new input.
            RefreshBehaviorRuntime();
        }, "Applied logical compressor test input. Advance the shared simulation clock to evaluate it.");
    }

    [RelayCommand]
    private void AdvanceBehavior() => Run(() =>
    {
        if (_behaviorGeneration is { } generation)
            for (var i = 0; i < 10; i++)
                Session.Step(generation);
        RefreshRuntime();
    }, null);

    private void RefreshBehaviorRuntime()
    {
        var selected = SelectedBehaviorCompressor?.Id;
        BehaviorCompressors.Clear();
        // The active generation is re-read here. When there is none, the compressor list stays
        // empty.
        _behaviorGeneration = Session.ActiveGeneration;
        if (_behaviorGeneration is { } generation)
            foreach (var snapshot in Session.CompressorSnapshots(generation))
                BehaviorCompressors.Add(new ModularBehaviorRunChoice(snapshot.DeviceId, snapshot.DisplayPath, snapshot));
        SelectedBehaviorCompressor = BehaviorCompressors.FirstOrDefault(item => item.Id == selected) ?? BehaviorCompressors.FirstOrDefault();
        // Calls the change handler directly, so dependent state resets even when the selection was
        // already null.
        if (SelectedBehaviorCompressor is null)
            OnSelectedBehaviorCompressorChanged(null);
    }

    public string CapacityLimitations =>
        "Water-side estimate from committed model ports, not a calibrated physical measurement. Configured constant fluid properties are a reporting basis; the existing scoped thermal solver assumes water (cp 4.186 kJ/kg/K). Storage, transport delay and transients can separate delivered-water cooling from modeled refrigerant cooling. Demand is a command, not delivered capacity. No design-capacity or controller acceptance is inferred. Manual inputs and proof faults remain explicit in the same run. Condenser piping, CH01 water-enable scope and CH01-to-CH02 staging are not qualified here.";

    private void RefreshCapacityDraft()
    {
        // Without a stored basis, the fields show "water" and a maximum age of "2", while
        // description, heat capacity and density are left empty.
        var basis = Session.CaptureDraft().Program.DeliveredCoolingBasis;
        CapacityFluidId = basis?.FluidId ?? "water";
        CapacityFluidDescription = basis?.FluidDescription ?? "";
        CapacityHeatCapacity = basis?.HeatCapacityKjPerKgK.ToString(CultureInfo.CurrentCulture) ?? "";
        CapacityDensity = basis?.DensityKgPerM3.ToString(CultureInfo.CurrentCulture) ?? "";
        CapacityMaximumAge = basis?.MaximumAgeSeconds.ToString(CultureInfo.CurrentCulture) ?? "2";
    }

    [RelayCommand]
    private void ApplyCapacityBasis() => Edit(() =>
    {
        Session.ConfigureDeliveredCooling(new ProjectDeliveredCoolingBasis
        {
            FluidId = CapacityFluidId.Trim(),
            FluidDescription = CapacityFluidDescription.Trim(),
            HeatCapacityKjPerKgK = double.Parse(CapacityHeatCapacity, CultureInfo.CurrentCulture),
            DensityKgPerM3 = double.Parse(CapacityDensity, CultureInfo.CurrentCulture),
            MaximumAgeSeconds = double.Parse(CapacityMaximumAge, CultureInfo.CurrentCulture)
        });
    }, "Stored the reporting basis in the draft. Validate and activate to use it in a new run.");

    private void AppendDeliveredCoolingRows(List<ModularOperatingRow> rows)
    {
        // Only the last frame of the captured run evidence is used. No rows are added without a
        // capture or a frame.
        var capture = Session.CaptureRunEvidence();
        var frame = capture?.Frames.LastOrDefault();
        if (capture is null || frame is null)
            return;
        // A signal qualifies only if its id starts with "delivered/", ends with "/kW" and its unit
        // is kW.
        foreach (var signal in capture.Signals.Where(s => s.Id.StartsWith("delivered/", StringComparison.Ordinal) && s.Id.EndsWith("/kW", StringComparison.Ordinal) && s.Unit == "kW"))
        {
            // Single requires exactly one frame value for each such signal, and throws if one is
            // missing or duplicated.
            var value = frame.Values.Single(v => v.SignalId == signal.Id);
            // A Good value shows kW, the tonnage from the formatter's conversion factor and the
            // frame time. Any other quality, or a missing number, shows "Unavailable" followed by
            // the value's source.
            rows.Add(new(signal.Name, "Delivered water (model)", value.Quality == SystemPointQuality.Good && value.Value is { } kw ? $"{kw:0.00} kW / {kw / SystemPointDisplayFormatter.KilowattsPerRefrigerationTon:0.00} TR at {frame.Seconds:0.###} s" : "Unavailable: " + value.Source, value.Quality.ToString()));
        }
    }

    /// <summary>
    /// With no selected channel, both flags are false.
    /// </summary>
    public bool CanDisconnectTestChannel => _selectedTestChannel?.Connected == true;
    public bool CanReconnectTestChannel => _selectedTestChannel?.Connected == false;

    private void RefreshTestChannels()
    {
        // The generation is stored for later use. With no active run, the channel list becomes
        // empty and the selection clears.
        _testGeneration = Session.ActiveGeneration;
        _testChannels = _testGeneration is { } generation
            ? Session.TestChannels(generation)
            : Array.Empty<ScopedIoAdapterSnapshot>();
        SelectTestChannel();
    }

    private void SelectTestChannel()
    {
        // SingleOrDefault throws if two channels list the selected point.
        _selectedTestChannel = SelectedTestInput is null
            ? null
            : _testChannels.SingleOrDefault(channel => channel.Points.Contains(SelectedTestInput.Reference));
        TestChannelStatus = _selectedTestChannel is null
            ? "No test input channel selected."
            : $"Test channel: {_selectedTestChannel.Handle.WriterId} · {(_selectedTestChannel.Connected ? "Connected" : "Disconnected")} · {_selectedTestChannel.Points.Count} assigned point(s) · {_selectedTestChannel.AwaitingFreshSample.Count} awaiting a new sample";
        // Both flags are computed from the selected-channel field, so the change notifications are
        // raised by hand here.
        OnPropertyChanged(nameof(CanDisconnectTestChannel));
        OnPropertyChanged(nameof(CanReconnectTestChannel));
    }

    [RelayCommand]
    private void DisconnectTestChannel()
    {
        if (_selectedTestChannel is not { } channel)
            return;
        Run(() =>
        {
            var result = Session.DisconnectTestChannel(channel.Handle);
            // A rejected request becomes an exception carrying the session's message, so
            // RefreshRuntime is skipped for that request.
            if (!result.Accepted)
                throw new InvalidOperationException(result.Message);
            RefreshRuntime();
        }, "Test channel disconnected. All its points retain their sample values and times; Good samples become Stale. Manual overrides remain independent.");
    }

    [RelayCommand]
    private void ReconnectTestChannel()
    {
        if (_selectedTestChannel is not { } channel)
            return;
        Run(() =>
        {
            var result = Session.ReconnectTestChannel(channel.Handle);
            if (!result.Accepted)
                throw new InvalidOperationException(result.Message);
            RefreshRuntime();
        }, "Test channel reconnected. Submit fresh samples for each point; reconnect does not restore old samples to Good.");
    }

    /// <summary>
    /// Manual behavior input is allowed only when the compressor has no native controller channel.
    /// </summary>
    public bool CanApplyBehaviorTestInput => SelectedBehaviorCompressor?.Snapshot.NativeCommandChannel is null;

    /// <summary>
    /// Demand is editable only when no command source is bound to the DemandPercent role.
    /// </summary>
    public bool CanEditBehaviorDemand =>
        CanApplyBehaviorTestInput &&
        SelectedBehaviorCompressor?.Snapshot.CommandSources.ContainsKey("DemandPercent") != true;

    public bool CanEditBehaviorInterlock =>
        CanApplyBehaviorTestInput &&
        SelectedBehaviorCompressor?.Snapshot.CommandSources.ContainsKey("InterlockClosed") != true;

    /// <summary>
    /// Builds one line per role. A native channel overrides every role, and unbound roles read
    /// "Manual test input". A final line shows the effective command, for example "45.0% ·
    /// interlock closed", or reports that none is available yet.
    /// </summary>
    public string BehaviorCommandSources =>
        SelectedBehaviorCompressor is { } selected
            ? string.Join("\n", new[] { "DemandPercent", "InterlockClosed" }
                .Select(role => role + ": " +
                    (selected.Snapshot.NativeCommandChannel is { } nativeChannel
                        ? $"Native controller channel {nativeChannel} (fresh commands required after reconnect)"
                        : selected.Snapshot.CommandSources.GetValueOrDefault(role, "Manual test input"))))
              + (selected.Snapshot.EffectiveCommand is { } command
                ? $"\nEffective command: {command.DemandPercent:0.0}% · interlock {(command.InterlockClosed ? "closed" : "open")}"
                : "\nEffective command unavailable until a valid cycle.")
            : "";

    private void RefreshCompressorSignalChoices()
    {
        var command = SelectedCompressorCommandSource?.Reference;
        var target = SelectedCompressorFeedbackTarget?.Reference;
        CompressorCommandSources.Clear();
        CompressorFeedbackTargets.Clear();
        // Command candidates must match the selected command point's data type and unit. Feedback
        // targets must also be integration outputs. Each list stays empty when its point is not
        // selected.
        foreach (var source in Session.Sources())
        {
            if (SelectedCompressorCommand is { } point &&
                source.Point.DataType == point.Point.DataType &&
                source.Point.EngineeringUnit == point.Point.EngineeringUnit)
                CompressorCommandSources.Add(source);
            if (SelectedCompressorFeedback is { } feedback &&
                source.Point.Access == SystemPointAccess.IntegrationOutput &&
                source.Point.DataType == feedback.Point.DataType &&
                source.Point.EngineeringUnit == feedback.Point.EngineeringUnit)
                CompressorFeedbackTargets.Add(source);
        }
        SelectedCompressorCommandSource = CompressorCommandSources.FirstOrDefault(item => item.Reference == command) ?? CompressorCommandSources.FirstOrDefault();
        SelectedCompressorFeedbackTarget = CompressorFeedbackTargets.FirstOrDefault(item => item.Reference == target) ?? CompressorFeedbackTargets.FirstOrDefault();
    }
}
