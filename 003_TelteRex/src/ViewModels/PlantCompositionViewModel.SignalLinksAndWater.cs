/*
 * Maintains the plant composer's editable draft: signal links between machines, explicit water
 * paths, the evaporator and condenser water-assembly editors, the four-step page navigation and
 * the import of machine files. Each edit reads a fresh snapshot with Session.Capture(), sends the
 * change through a Session method, then calls Changed() or Refresh so the bound rows and command
 * states are rebuilt. Signal and water catalogs come from a short-lived PlantMachineLogicRuntime
 * built for each machine and disposed before the next one. The _loadingWaterAssembly flag stops
 * editor callbacks from writing back to the draft while RefreshWaterAssembly rebuilds the editors.
 */
using System.IO;
using System.Text.Json;
using Microsoft.VisualBasic.FileIO;
using TelteRex.Models;
using TelteRex.Services;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the link rows from the draft's links and the latest observations. When neither the
    /// draft nor the list has any links there is nothing to rebuild, so the list and the selection
    /// are left as they are.
    /// </summary>
    private void RefreshSignalLinkObservations(PlantCompositionProject draft)
    {
        // The id is read before the list is cleared so the same link can be reselected once the
        // rows are rebuilt.
        string? selected = SelectedSignalLink?.Id;
        if (draft.SignalLinks.Count == 0 && SignalLinks.Count == 0)
            return;
        SignalLinks.Clear();
        // Endpoints show their catalog label when one is listed, otherwise the machine and raw id.
        string Label(string machineId, string id) =>
            SignalSources.FirstOrDefault(s => s.MachineId == machineId && s.Output.Id == id)?.Label
            ?? SignalTargets.FirstOrDefault(t => t.MachineId == machineId && t.Input.Id.Value == id)?.Label
            ?? machineId + " / " + id;
        foreach (PlantMachineSignalLink link in draft.SignalLinks)
        {
            // Observations come from the assembly run once it is prepared and from the logic test
            // otherwise. They are matched to the link by LinkId, and a link with no match shows
            // the placeholder text.
            MachineSignalLinkObservation? observation =
                (AssemblyRun.IsPrepared ? AssemblyRun.SignalLinkObservations : LogicTest.SignalLinkObservations)
                .FirstOrDefault(o => o.LinkId == link.Id);
            // A value of 1.23456 prints as "1.235". The source timestamp prints as seconds since
            // the Unix epoch, so a time 90 seconds after the epoch shows "90 s".
            string observed = observation is null
                ? "Previous plant tick; no active sample"
                : $"{observation.Value?.ToString("0.###") ?? "unavailable"} · {observation.Quality} · applied tick {observation.AppliedPlantTick} · source {(observation.SourceTimestampUtc is { } sourceTime ? (sourceTime - DateTime.UnixEpoch).TotalSeconds.ToString("0.###") + " s" : "unavailable")}";
            SignalLinks.Add(new MachineSignalLinkRow(link.Id,
                Label(link.SourceMachineId, link.SourceOutputId), Label(link.TargetMachineId, link.TargetInputId), observed));
        }
        // The row with the earlier id is reselected if it still exists; otherwise the first row is
        // selected, or null when there are no rows.
        SelectedSignalLink = SignalLinks.FirstOrDefault(l => l.Id == selected) ?? SignalLinks.FirstOrDefault();
    }

    [RelayCommand]
    private void LoadAssemblySignalCatalog()
    {
        // The catalog can only be loaded while neither the assembly run nor the logic test is
        // active.
        if (!CanEditAssemblyDraft) return;
        Try(() =>
        {
            var sources = new List<MachineSignalSourceChoice>();
            var targets = new List<MachineSignalTargetChoice>();
            PlantCompositionProject draft = Session.Capture();
            foreach ((PlantMachineSnapshot machine, int index) in draft.Machines.Select((m,i) => (m,i)))
            {
                // The runtime is disposed at the end of each loop pass, so only one machine
                // runtime is open at a time.
                using var machineRuntime = new PlantMachineLogicRuntime(machine, true, draft.WaterAssembly, true);
                foreach (MachineSignalOutput output in machineRuntime.SignalOutputs)
                    sources.Add(new MachineSignalSourceChoice
                        (machineRuntime.InstanceId, output, $"M{index + 1} / {output.Name} [{output.Unit?.Id}]"));
                foreach (SystemPointDefinition input in machineRuntime.Inputs)
                    targets.Add(new MachineSignalTargetChoice
                        (machineRuntime.InstanceId, input, $"M{index + 1} / {input.DisplayName} [{input.EngineeringUnit?.Id}]"));
            }
            // OrderBy on a bool puts false first, so outputs whose id starts with
            // "assembly-module/" are listed first. OrderBy is stable, so the other outputs keep
            // their runtime order.
            _draftSignalSources = sources.OrderBy(s => !s.Output.Id.StartsWith("assembly-module/")).ToArray();
            _draftSignalTargets = targets.ToArray();
            RefreshSignalLinks();
        }, "Module and engineering signals loaded. Select SignalLink ownership when linking a module enable; validate before activation.");
    }

    [RelayCommand(CanExecute = nameof(CanAddSignalLink))]
    private void AddSignalLink()
    {
        // The guard is checked again inside the method, so a direct call does nothing when the
        // CanExecute condition is false.
        if (!CanAddSignalLink) return;
        Try(() =>
        {
            // The link stores the machine ids and raw point ids, not the labels; Label in
            // RefreshSignalLinkObservations turns them back into display text.
            Session.AddSignalLink(new PlantMachineSignalLink
            {
                SourceMachineId = SelectedSignalSource!.MachineId,
                SourceOutputId = SelectedSignalSource.Output.Id,
                TargetMachineId = SelectedSignalTarget!.MachineId,
                TargetInputId = SelectedSignalTarget.Input.Id!.Value
            });
            Changed();
        }, "Signal link added to the draft. Check machine logic again before activation."); 
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSignalLink))]
    private void RemoveSignalLink()
    {
        if (!CanRemoveSignalLink) return;
        Try(() =>
        {
            Session.RemoveSignalLink(SelectedSignalLink!.Id);
            Changed();
        }, "Signal link removed. Recheck before starting another local test.");
    }
    /// <summary>
    /// The draft is captured every time this is read. It is true only when no logic test is active
    /// and the draft has at least one machine.
    /// </summary>
    public bool CanConfigureWater => !LogicTest.IsActive && Session.Capture().Machines.Count > 0;

    private void RefreshWater()
    {
        PlantCompositionProject draft = Session.Capture();
        // The JSON text is replaced only when a different plant is loaded, so unsaved edits to
        // WaterConfigurationJson survive refreshes of the same plant.
        if (_waterEditorPlant != draft.Id)
        {
            _waterEditorPlant = draft.Id; WaterConfigurationJson = JsonSerializer.Serialize(draft.WaterPaths, CompressorJsonOptions);
            WaterCatalog = "Load the catalog for this plant.";
        }
        var paths = LogicTest.WaterPathSnapshots;
        // With no path snapshots from the logic test, only the configured count is shown.
        // Otherwise each path gets its own block listing its segments and source qualities, and
        // blocks are separated by blank lines.
        WaterResults = paths.Count == 0 ? $"{draft.WaterPaths.Count} water path(s) configured. Check and activate to view connected water execution."
            : string.Join("\n\n", paths.Select(w => $"{w.Name} | {w.FluidDescription} | cp {w.HeatCapacityKjPerKgK:0.###} kJ/kg/K; density {w.DensityKgPerM3:0.###} kg/m3\n" +
                $"Common through-flow (counted once): {CoolingNumber(w.CommonFlowKgS)} kg/s | {w.FlowQuality} @ {w.FlowSourceTimeUtc:O}\n" +
                $"Path delivered: {CoolingNumber(w.DeliveredCoolingKw)} kW / {CoolingNumber(w.DeliveredCoolingTr)} TR | {w.DeliveredQuality} @ {w.EvaluatedAtUtc:O}\n" +
                $"Applied: {CoolingNumber(w.AppliedCoolingKw)} kW | storage: {CoolingNumber(w.StoragePowerKw)} kW | series residual: {CoolingNumber(w.SeriesResidualKw)} kW\n" +
                string.Join("\n", w.Segments.Select(s => $"{s.MachineName} [{s.MachineId}] | {s.Gate} | {s.TemperatureQuality}\n" +
                    $"  {CoolingNumber(s.InletC)} -> {CoolingNumber(s.OutletC)} degC | requested {CoolingNumber(s.RequestedCoolingKw)} / applied {CoolingNumber(s.AppliedCoolingKw)} / delivered {CoolingNumber(s.Delivered.CoolingKw)} / storage {CoolingNumber(s.StoragePowerKw)} kW\n" +
                    $"  {s.CoolingBasis}: {s.CoolingDescription} | model sample {s.TemperatureTimeUtc:O}\n" +
                    string.Join("; ", s.Sources.Select(c => $"  {c.Id}: {c.Quality} @ {c.SourceTimeUtc:O}"))))));
        // CanConfigureWater is computed, so the binding and the two water commands must be told to
        // re-read it after each refresh.
        OnPropertyChanged(nameof(CanConfigureWater));
        LoadWaterConfigurationCommand.NotifyCanExecuteChanged(); ApplyWaterConfigurationCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanConfigureWater))]
    private void LoadWaterConfiguration() => Try(() =>
    {
        PlantCompositionProject draft = Session.Capture();
        WaterConfigurationJson = JsonSerializer.Serialize(draft.WaterPaths, CompressorJsonOptions);
        // For each machine, lists its captured points as input or feedback candidates and then its
        // signal outputs. Machines are separated by blank lines and each runtime is disposed once
        // its text is built.
        WaterCatalog = string.Join("\n\n", draft.Machines.Select(machine =>
        {
            using var runtime = new PlantMachineLogicRuntime(machine);
            return machine.Name + " | MachineId=" + machine.InstanceId + "\n" +
                string.Join("\n", runtime.CapturePoints().Points.Select(p =>
                    $"Input/feedback candidate | {p.Definition.Id.Value} | {p.Definition.DataType} | {p.Definition.EngineeringUnit?.Id}")) + "\n" +
                string.Join("\n", runtime.SignalOutputs.Select(o =>
                    $"Output | {o.Id} | {o.DataType} | {o.Unit?.Id}"));
        }));
    }, "Water configuration loaded. Validation rejects existing writers and incompatible sources; no points were chosen automatically.");

    [RelayCommand(CanExecute = nameof(CanConfigureWater))]
    private void ApplyWaterConfiguration() => Try(() =>
    {
        // Deserialize returns null for the literal "null", which is rejected here; "[]" gives an
        // empty list and turns water execution off.
        List<PlantWaterPath> paths = JsonSerializer.Deserialize<List<PlantWaterPath>>(WaterConfigurationJson, CompressorJsonOptions)
            ?? throw new InvalidOperationException("Enter a JSON list, or [] to disable water execution.");
        // SetWaterPaths is given the ValidateMachine delegate; when it is null the apply fails
        // before the draft is touched.
        Session.SetWaterPaths(paths, ValidateMachine ?? throw new InvalidOperationException("Machine validation is unavailable."));
        // Refresh receives the current machine id so the selection survives the rebuild.
        Refresh(SelectedMachine?.Id);
    }, "Explicit water paths validated and saved in the draft. Save, check and activate a new local test.");

    /// <summary>
    /// RefreshWaterAssembly adds the evaporator editor first and the condenser editor second, so
    /// the last entry is the condenser editor once both exist.
    /// </summary>
    public AssemblyWaterLoopEditor? CondenserAssemblyEditor => WaterAssemblyLoops.LastOrDefault();

    public string AssemblyOperatingStatus => "Operate complete TT/TTS and VT/VTX modules with independent, series or parallel water. Choose local commands or each module's saved compressor and I/O channels. Pressure flow and shared-tower recirculation use the settings on pages 2 and 3.";
    /// <summary>
    /// Modules are numbered from 1 in the same order as Machines.
    /// </summary>
    public string AssemblyChannelSummary => string.Join("\n\n", Machines.Select((m,i)=>$"Module {i+1} · {m.Provenance}\n{m.Channels}"));

    private void RefreshWaterAssembly()
    {
        // Set before the editors are built so PersistWaterAssembly ignores their callbacks. The
        // finally block clears it even when reading a machine throws.
        _loadingWaterAssembly = true;
        try
        {
            PlantCompositionProject draft = Session.Capture();
            WaterAssemblyLoops.Clear();
            var points = new List<AssemblyPointChoice>();
            var towers = new List<AssemblyTowerChoice>();
            foreach ((PlantMachineSnapshot machine, int index) in draft.Machines.Select((m,i)=>(m,i)))
            {
                SystemIntegrationProjectPackage source = PlantCompositionService.ReadMachine(machine.ProjectJson);
                // Each generic I/O bridge adds 24 choices, 12 digital and 12 analog outputs, with
                // ids such as StableId + "/points/DigitalOutput1".
                foreach (ProjectDeviceDefinition bridge in source.Devices.Where(d => d.EquipmentProfileId == "quavodor.io-bridge.generic"))
                    foreach (string kind in new[] { "DigitalOutput", "AnalogOutput" })
                        for (int channel = 1; channel <= 12; channel++)
                            points.Add(new AssemblyPointChoice(machine.InstanceId, bridge.StableId + "/points/" + kind + channel,
                                $"Module {index + 1} / {bridge.DisplayName} / {kind} {channel}"));
                // Only enabled towers are offered, each with its command points and design ratings
                // as the detail text.
                foreach (ProjectCoolingTowerDefinition t in source.PlantTopology.CoolingTowers.Where(t => t.Enabled))
                    towers.Add(new AssemblyTowerChoice(machine.InstanceId, t.Number, $"Module {index + 1} / {t.DisplayName}",
                        $"Enable: {t.EnableCommandPointId} · Speed: {t.CapacityCommandPointId} · Bypass: {t.BypassValve.CommandPointId}\nRated {t.RatedHeatRejectionKw:0.##} kW · wet bulb {t.DesignWetBulbTemperatureCelsius:0.##} °C · approach {t.DesignApproachKelvin:0.##} K"));
            }
            // The evaporator loop (false) is added first and the condenser loop second.
            // PersistWaterAssembly relies on this order through indexes 0 and 1.
            foreach (bool condenser in new[] { false, true })
            {
                var rows = new List<AssemblyWaterMachine>();
                foreach ((PlantMachineSnapshot machine, int index) in draft.Machines.Select((m,i)=>(m,i)))
                {
                    SystemIntegrationProjectPackage source = PlantCompositionService.ReadMachine(machine.ProjectJson);
                    // Only water-cooled machines join the condenser loop; every machine joins the
                    // evaporator loop.
                    if (condenser && source.PlantTopology.CondenserType != PlantCondenserType.WaterCooled) continue;
                    var basis = source.SystemDesign?.Basis;
                    double? entering = condenser ? basis?.CondenserEnteringCelsius : basis?.EvaporatorEnteringCelsius;
                    double? leaving = condenser ? basis?.CondenserLeavingCelsius : basis?.EvaporatorLeavingCelsius;
                    double? flow = condenser ? basis?.CondenserFlowKgPerSecond : basis?.EvaporatorFlowKgPerSecond;
                    rows.Add(new AssemblyWaterMachine(machine.InstanceId, $"Module {index + 1} · {machine.Name}",
                        $"{machine.SourceFileName}\nSaved design: {N(entering)} → {N(leaving)} °C · {N(flow)} kg/s"));
                }
                // A loop missing from the draft is edited as a new default loop.
                PlantAssemblyWaterLoop loop = (condenser ? draft.WaterAssembly?.Condenser : draft.WaterAssembly?.Evaporator)
                    ?? new PlantAssemblyWaterLoop();
                WaterAssemblyLoops.Add(new AssemblyWaterLoopEditor(condenser ? "Condenser / cooling-tower water" : "Evaporator / chilled water", condenser ? "Tower supply" : "Load return", loop, rows, PersistWaterAssembly, points, towers));
                // Adds one service entry for each listed row. Single throws unless exactly one
                // draft machine has the row's id.
                WaterAssemblyLoops.Last().InitializeService(loop, rows.Select(row => AssemblyWaterServiceEditor.Module(draft.Machines.Single(m=>m.InstanceId==row.Id), row.Label)).ToArray());
            }
            WaterDraftError = ""; OnPropertyChanged(nameof(CondenserAssemblyEditor)); UpdateAssemblyReview();
        }
        finally { _loadingWaterAssembly = false; }
        // Formats with the current culture, so 6.66666 shows as "6.667" and a missing value as
        // "unset".
        static string N(double? number)=>number?.ToString("0.###", CultureInfo.CurrentCulture)??"unset";
    }

    private void PersistWaterAssembly()
    {
        // Nothing is saved during a rebuild or unless both loop editors exist.
        if (_loadingWaterAssembly || WaterAssemblyLoops.Count != 2) return;
        // If capture or SetWaterAssembly throws, the message is shown in WaterDraftError and
        // Status and is not rethrown.
        try
        {
            // The editor at index 0 is the evaporator and the one at index 1 is the condenser,
            // matching the order RefreshWaterAssembly adds them.
            Session.SetWaterAssembly(new PlantAssemblyWaterPlan { Evaporator = WaterAssemblyLoops[0].Capture(), Condenser = WaterAssemblyLoops[1].Capture() });
            WaterDraftError = ""; Changed(); UpdateAssemblyReview();
            Status = "Water arrangement updated in the draft. Save plant preserves it. Validate and run local operation from Review.";
        }
        catch (Exception ex) { WaterDraftError = ex.Message; Status = ex.Message; }
    }

    private void UpdateAssemblyReview()
    {
        // The review lines are joined with blank lines. The two summary properties are computed,
        // so their change is raised here to refresh the bound text.
        WaterAssemblyReview = string.Join("\n\n", PlantCompositionService.ReviewWaterAssembly(Session.Capture()));
        OnPropertyChanged(nameof(AssemblyChannelSummary));
        OnPropertyChanged(nameof(AssemblyOperatingStatus));
    }

    public bool HasPreviousComposerPage => ComposerPage > 1;
    public bool HasNextComposerPage => ComposerPage < 4;
    public string ComposerPageTitle => ComposerPage switch
    {
        1 => "1 of 4 · Modules",
        2 => "2 of 4 · Water connections",
        3 => "3 of 4 · Shared equipment and signals",
        _ => "4 of 4 · Review & activate"
    };

    [RelayCommand]
    private void GoComposerPage(string? page)
    {
        // Text that is not a number, or a number outside 1 to 4 such as "5", leaves the page
        // unchanged.
        if (int.TryParse(page, out int number) && number is >= 1 and <= 4)
            ComposerPage = number;
    }

    [RelayCommand(CanExecute = nameof(HasPreviousComposerPage))]
    private void PreviousComposerPage() => ComposerPage = Math.Max(1, ComposerPage - 1);

    [RelayCommand(CanExecute = nameof(HasNextComposerPage))]
    private void NextComposerPage() => ComposerPage = Math.Min(4, ComposerPage + 1);
    public bool CanEditAssemblyDraft => !AssemblyRun.IsActive && !LogicTest.IsActive;
    [RelayCommand]
    private void EditModuleCommunications(PlantMachineCard? module)
    {
        // Does nothing for a null module or while a run or test locks the draft.
        if (module is null || !CanEditAssemblyDraft) return;
        SelectedMachine = module;
        // The event is raised only when a handler is attached.
        EditMachineCommunicationsRequested?.Invoke(module.Snapshot);
    }
    public bool AddMachineFiles(IEnumerable<string> paths) => Try(() =>
    {
        // Every file is read before any is checked, so an unreadable path fails before the session
        // changes.
        var documents = paths.Select(path => (path, File.ReadAllText(path))).ToArray();
        if (documents.Length == 0) throw new InvalidOperationException("Select at least one System Setup machine project.");
        // Every document is parsed first, so one invalid file stops the import before any machine
        // is added.
        foreach ((_,string json) in documents) PlantCompositionService.ReadMachine(json);
        string? added = null;
        // After the loop, added holds the last machine's id, and Refresh selects that machine.
        foreach ((string name,string json) in documents) added = Session.Add(json, name).InstanceId;
        ComposerPage = 1;
        Refresh(added);
    }, "Machines added as independent embedded copies. Their equipment and channel settings are retained. Source projects are unchanged.");
    public AssemblyPlantTestRunner? TestRunner { get; internal set; }
    public void PauseAssemblyClock() { _assemblyTimer?.Stop(); RefreshAssemblyCommands(false); }
    /// <summary>
    /// Restarts only while the assembly run is active and the timer is not already running, so a
    /// second resume does not start RunAssembly twice.
    /// </summary>
    public void ResumeAssemblyClock() { if (AssemblyRun.IsActive && _assemblyTimer?.IsEnabled != true) RunAssembly(); }
}
