/*
 * Part of the plant composer view model that turns the session's captured plant into display rows
 * and runs the file and machine commands. It also drives the assembly design input form. Most
 * commands run through Try, which turns exceptions into the Status text, and end with Refresh so
 * the machine list matches the session. Design inputs are stored in SI units and shown in SI or US
 * units. A copy of the last loaded request lets unedited text map back to the exact stored values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace TelteRex.ViewModels;

/// <summary>
/// Composes independent embedded machine packages into a larger configuration draft.
/// </summary>
public sealed partial class PlantCompositionViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds Machines from a fresh session snapshot and then refreshes the dependent water
    /// assembly, change state and module controls. The selection is kept by id when that machine
    /// still exists; otherwise the first machine is selected, or none when the plant is empty.
    /// </summary>
    public void Refresh(string? selectedId = null)
    {
        var plant = Session.Capture();
        _name = plant.Name;
        OnPropertyChanged(nameof(Name));
        // The current selection id is read before Machines is cleared, so a call with no argument
        // keeps the same machine selected.
        selectedId ??= SelectedMachine?.Id;

        Machines.Clear();
        foreach (var snapshot in plant.Machines)
        {
            var project = PlantCompositionService.ReadMachine(snapshot.ProjectJson);
            // Groups compressors by model into counts; for example two "A" and one "B" give "2 ×
            // A, 1 × B", followed by circuit count, flash economizer count and condenser type.
            var pieces = string.Join(", ", project.PlantTopology.Compressors
                .GroupBy(c => c.Model).Select(g => $"{g.Count()} × {g.Key}"));
            var topology = pieces + $" · {project.PlantTopology.CircuitCount} circuits · {project.PlantTopology.Circuits.SelectMany(c => c.Economizers).Count(e => e.Type.Contains("Flash", StringComparison.OrdinalIgnoreCase))} flash tanks · {project.PlantTopology.CondenserType}";
            // Connections whose type contains "Tcp" in any case show address:port, and all others
            // show serial settings. The indented second line lists the devices whose ConnectionId
            // matches that connection's StableId.
            var links = string.Join("\n", project.Connections.Select(c => c.DisplayName + ": " + (c.ConnectionType.Contains("Tcp", StringComparison.OrdinalIgnoreCase)
                ? $"{c.IpAddress}:{c.TcpPort}"
                : $"{c.SerialPortName} · {c.BaudRate}/{c.DataBits}/{c.Parity}/{c.StopBits}") + "\n  " + string.Join(" · ", project.Devices.Where(d => d.ConnectionId == c.StableId).Select(d => $"{d.DisplayName} (Unit ID {d.UnitId})"))));
            // A null Validation counts as not passed, so such machines get the review message.
            var status = project.Validation?.Passed == true
                ? "Saved machine validation recorded; plant integration still requires review." : "Machine preparation needs review in System Setup.";
            Machines.Add(new(snapshot, topology, links, status));
        }
        SelectedMachine = Machines.FirstOrDefault(m => m.Id == selectedId) ?? Machines.FirstOrDefault();
        RefreshWaterAssembly();
        Changed();
        RefreshModuleControls();
    }

    /// <summary>
    /// Returns false and puts the read or add error in Status instead of throwing.
    /// </summary>
    public bool AddMachineFile(string path) => Try(() =>
    {
        AddMachineJson(File.ReadAllText(path), path);
    }, "Machine added as an independent embedded copy. Its source file is unchanged.");

    /// <summary>
    /// Not wrapped in Try, so failures reach the caller. On success the newly added instance
    /// becomes the selection.
    /// </summary>
    public void AddMachineJson(string json, string source)
    {
        var added = Session.Add(json, source);
        Refresh(added.InstanceId);
    }

    public bool OpenFile(string path)
    {
        // If the user declines to discard unsaved work, nothing is opened and the method returns
        // false.
        if (!ConfirmDiscard()) return false;
        return Try(() => { Session.Open(path); ComposerPage = 1; Refresh(); }, "Plant opened as a draft. Review machines before editing or testing them.");
    }

    public bool SaveFile(string path) => Try(() =>
    {
        // A pending water assembly error blocks saving. The throw ends up in Status through Try,
        // and the method returns false.
        if (WaterDraftError.Length > 0) throw new InvalidOperationException(WaterDraftError);
        Session.Save(path);
        // Unsaved state and file status are re-raised after the save so bindings pick up the new
        // path and the cleared change flag.
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(FileStatus));
    }, "Plant saved with all embedded machines. You can continue configuring and save again.");

    public bool ReplaceMachine(string id, string json) => Try(() =>
    {
        Session.Replace(id, json);
        Refresh(id);
    }, "Machine changes applied to the plant copy. Save the plant to keep them.");

    /// <summary>
    /// Runs an action and reports the result. On success it shows the success message and returns
    /// true. Any exception sets Status to the exception's message and returns false, and nothing is
    /// rethrown.
    /// </summary>
    public bool Try(Action action, string message)
    { try { action(); Status = message; return true; } catch (Exception ex) { Status = ex.Message; return false; } }

    [RelayCommand]
    private void NewPlant()
    {
        if (!ConfirmDiscard()) return;
        Session.New(); ComposerPage = 1; Refresh(); Status = "Empty plant created. Add any saved System Setup machine.";
    }

    [RelayCommand]
    private void AddMachine()
    {
        // Multiselect is on, so every chosen file name is passed on in a single call.
        var dialog = new OpenFileDialog { Title = "Add tested System Setup machines", Filter = "QuavoDor machine (*.quavodor)|*.quavodor", Multiselect = true };
        if (dialog.ShowDialog() == true) AddMachineFiles(dialog.FileNames);
    }

    [RelayCommand]
    private void Open()
    {
        var dialog = new OpenFileDialog { Title = "Open modular plant", Filter = "QuavoDor plants (*.modbusplant;*.quavodor)|*.modbusplant;*.quavodor|Plant packages (*.modbusplant)|*.modbusplant|Legacy plant packages (*.quavodor)|*.quavodor" };
        if (dialog.ShowDialog() == true) OpenFile(dialog.FileName);
    }

    [RelayCommand]
    private void Save()
    {
        // A session with no plant extension, including a new one or one opened from a .quavodor
        // file, is always sent to Save As. This keeps plants from being saved over a machine file.
        if (!PlantCompositionService.HasPlantExtension(Session.Path)) { SaveAs(); return; }
        SaveFile(Session.Path);
    }

    [RelayCommand]
    private void SaveAs()
    {
        // Suggests the current file name with a .modbusplant extension in the current file's
        // folder. For example, "plants\A.quavodor" proposes "A.modbusplant" in "plants". A new
        // session with an empty path gets a default name and no initial folder.
        var dialog = new SaveFileDialog { Title = "Save modular plant", Filter = "QuavoDor plant (*.modbusplant)|*.modbusplant", FileName = Session.Path.Length == 0 ? "Modular plant.modbusplant" : Path.GetFileName(Path.ChangeExtension(Session.Path, ".modbusplant")), InitialDirectory = Session.Path.Length == 0 ? "" : Path.GetDirectoryName(Session.Path), AddExtension = true, DefaultExt = ".modbusplant", OverwritePrompt = true };
        if (dialog.ShowDialog() == true) SaveFile(dialog.FileName);
    }

    [RelayCommand]
    private void Duplicate()
    {
        if (SelectedMachine is null) return;
        // The duplicate's new instance id is passed to Refresh, so the copy becomes the selection.
        Try(() => Refresh(Session.Duplicate(SelectedMachine.Id).InstanceId), "Independent copy added. Set its own channel resources before a combined run.");
    }

    [RelayCommand]
    private void Remove()
    {
        if (SelectedMachine is null) return;
        // Refresh runs with no id after the removal, so the remembered id belongs to the removed
        // machine and the selection falls back to the first remaining machine.
        Try(() => { Session.Remove(SelectedMachine.Id); Refresh(); }, "Machine and its attached signal links removed from this plant draft. Source file retained.");
    }

    [RelayCommand] private void RenameMachine()
    { if (SelectedMachine is not null) Try(() => { Session.RenameMachine(SelectedMachine.Id, MachineName); Refresh(SelectedMachine.Id); }, "Plant machine name updated."); }
    /// <summary>
    /// These commands only raise the host's callbacks and do nothing when none is attached.
    /// </summary>
    [RelayCommand] private void EditMachine() { if (SelectedMachine is not null) EditMachineRequested?.Invoke(SelectedMachine.Snapshot); }
    [RelayCommand] private void UseCurrent() => UseCurrentRequested?.Invoke();
    [RelayCommand] private void CreateMachine() => CreateMachineRequested?.Invoke();
    [RelayCommand] private void AdvancedWorkspace() => AdvancedWorkspaceRequested?.Invoke();

    [RelayCommand]
    private void ExportMachine()
    {
        if (SelectedMachine is null) return;
        var dialog = new SaveFileDialog { Title = "Export independent machine copy", Filter = "QuavoDor machine (*.quavodor)|*.quavodor", FileName = "Machine.quavodor", DefaultExt = ".quavodor", AddExtension = true };
        if (dialog.ShowDialog() == true) Try(() => Session.Export(SelectedMachine.Id, dialog.FileName), "Independent machine exported for System Setup or another PC.");
    }

    [RelayCommand]
    private void ReviewMachines() => Try(() =>
    {
        // Validation is supplied from outside. Without it the command fails, and Try reports this
        // message.
        if (ValidateMachine is null) throw new InvalidOperationException("Machine validation requires the main application System Setup services.");
        var reports = Machines.Select(m =>
        {
            var result = ValidateMachine(PlantCompositionService.ReadMachine(m.Snapshot.ProjectJson));
            return m.Name + ": " + (result.Succeeded ? "machine package checks passed" : "needs correction") + string.Concat(result.Diagnostics.Select(d => $"\n  {d.Severity}: {d.Message}"));
        }).ToArray();
        // An empty plant produces a prompt instead of an empty review. Reports are separated by
        // blank lines, and each diagnostic is indented under its machine.
        Review = reports.Length == 0 ? "Add at least one machine." : string.Join("\n\n", reports);
        UpdateAssemblyReview();
    }, "Machine review complete. No communications or simulation were started.");

    public Action<PlantMachineSnapshot, string>? EditDesignSectionRequested { get; set; }
    /// <summary>
    /// The Condenser loop is offered only when the condenser editor exists and has at least one
    /// entry in its order. A null editor makes the comparison false.
    /// </summary>
    public string[] DesignLoopChoices => CondenserAssemblyEditor?.Order.Count > 0 ? ["Evaporator", "Condenser"] : ["Evaporator"];
    private bool _designUseUsUnits;
    public bool DesignUseUsUnits
    {
        get => _designUseUsUnits;
        set
        {
            // Entries are read while the old unit flag is still set, because ReadDesignRequest
            // converts from the currently shown units. If any entry fails to parse, the unit stays
            // unchanged and Status explains why.
            if (value == _designUseUsUnits) return;
            AssemblyDesignRequest? displayed = null;
            try { if (DesignInputs.Count > 0) displayed = ReadDesignRequest(); }
            catch (Exception ex) { Status = "Complete numeric entries before changing units: " + ex.Message; return; }
            SetProperty(ref _designUseUsUnits, value);
            OnPropertyChanged(nameof(DesignTemperatureUnit));
            OnPropertyChanged(nameof(DesignDutyUnit));
            OnPropertyChanged(nameof(DesignFlowUnit));
            // The values read in the old units are written back in the new units, and the shown
            // review is re-rendered in the new units.
            if (displayed is not null) LoadDesignInputs(displayed);
            InvalidateDesignProposal();
            if (_designReview is not null) PresentDesignReview(_designReview);
        }
    }
    public string DesignTemperatureUnit => DesignUseUsUnits ? "°F" : "°C";
    public string DesignDutyUnit => DesignUseUsUnits ? "TR" : "kW";
    public string DesignFlowUnit => DesignUseUsUnits ? "US GPM" : "kg/s";
    public bool CanApplyAssemblyDesign => _designProposal is not null && CanEditAssemblyDraft && WaterDraftError.Length == 0;
    public bool CanRevertAssemblyDesign => Session.CanRevertDesign && CanEditAssemblyDraft;
    public bool HasDesignComparison => DesignComparison.Count > 0;
    /// <summary>
    /// False when the plant has no water assembly. Otherwise it checks the arrangement of the
    /// selected loop, which is the evaporator unless Condenser is selected.
    /// </summary>
    public bool IsDesignConnected { get { var p = Session.Capture().WaterAssembly; return p is not null && (SelectedDesignLoop == "Condenser" ? p.Condenser : p.Evaporator).Arrangement != "Independent"; } }
    public bool IsDesignSeries { get { var p = Session.Capture().WaterAssembly; return p is not null && (SelectedDesignLoop == "Condenser" ? p.Condenser : p.Evaporator).Arrangement == "Series"; } }
    /// <summary>
    /// The default branch covers both KeepDutiesAndTargets and having no strategy selected.
    /// </summary>
    public string DesignFixedQuantities => SelectedDesignStrategy?.Value switch
    {
        AssemblyDesignStrategy.KeepFlowsAndTargets => "Hold entering/leaving targets and entered flow. For Series, the module duty entries define relative stage weights; allocated duties are calculated. Installed ratings stay unchanged.",
        AssemblyDesignStrategy.KeepDutiesAndFlows => "Hold entered duties and flow. Leaving temperatures are calculated; the entered final target is shown only for comparison.",
        _ => "Hold entering/final leaving targets and each module's allocated duty. Calculate common Series flow or each Parallel branch flow.",
    };
    private void InvalidateDesignProposal()
    {
        // Does nothing while LoadDesignInputs is filling the form. When a proposal existed, its
        // review and findings are cleared too, because they described the proposal rather than the
        // draft.
        if (_loadingDesign) return; if (_designProposal is not null) { _designReview = null; DesignFindings.Clear(); AssemblyDesignSummary = ""; AssemblyDesignStatus = "Proposal changed. Calculate again or review the current draft."; }
        _designProposal = null; DesignComparison.Clear(); DesignProposalExplanation = "";
        OnPropertyChanged(nameof(CanApplyAssemblyDesign)); OnPropertyChanged(nameof(HasDesignComparison));
        ApplyAssemblyDesignCommand.NotifyCanExecuteChanged();
    }
    private void InvalidateDesignReview()
    {
        HydraulicLimitsEditor = null;
        // Clears the inputs as well as the proposal, so a later review has to reload the form from
        // the changed draft.
        InvalidateDesignProposal(); _designReview = null; _displayedDesignRequest = null; DesignFindings.Clear(); DesignInputs.Clear(); AssemblyDesignSummary = ""; AssemblyDesignStatus = "Draft changed. Review assembly design before using a previous recommendation.";
        OnPropertyChanged(nameof(DesignLoopChoices)); OnPropertyChanged(nameof(IsDesignSeries)); OnPropertyChanged(nameof(IsDesignConnected)); OnPropertyChanged(nameof(CanRevertAssemblyDesign));
        RevertAssemblyDesignCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// G12 in the current culture is also the format that ReadDesignRequest compares against to
    /// detect unedited fields.
    /// </summary>
    private static string Number(double value) => value.ToString("G12", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Celsius to Fahrenheit; 20 °C shows as 68 °F.
    /// </summary>
    private double ShowTemperature(double value) => DesignUseUsUnits ? value * 1.8 + 32 : value;
    private double ShowDuty(double value) => DesignUseUsUnits ? value / SystemPointDisplayFormatter.KilowattsPerRefrigerationTon : value;
    /// <summary>
    /// Mass flow divided by density gives m³/s, then division by the m³/s in one US gallon per
    /// minute. For example, 1 kg/s at 1000 kg/m³ is about 15.85 US GPM.
    /// </summary>
    private double ShowFlow(double value, double density) => DesignUseUsUnits ? value / density / 6.30901964e-05 : value;
    /// <summary>
    /// Parses in the current culture and rejects NaN and infinities as well as unparsable text,
    /// naming the field in the message.
    /// </summary>
    private static double ParseDesign(string text, string label) { if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var v) || !double.IsFinite(v)) throw new InvalidOperationException("Enter a finite " + label + "."); return v; }
    private AssemblyDesignRequest ReadDesignRequest()
    {
        double Temperature(string value, double? original)
        {
            // When the text still equals the formatted original, the stored Celsius value is
            // returned unchanged. This avoids drift from G12 rounding and unit conversion; for
            // example, 7 °C shown as 44.6 °F reads back as exactly 7.
            if (original.HasValue && value == Number(ShowTemperature(original.Value))) return original.Value;
            var parsed = ParseDesign(value, "temperature");
            return DesignUseUsUnits ? (parsed - 32) / 1.8 : parsed;
        }
        return new()
        {
            Loop = SelectedDesignLoop,
            Strategy = SelectedDesignStrategy?.Value ?? AssemblyDesignStrategy.KeepDutiesAndTargets,
            EnteringCelsius = Temperature(DesignEntering, _displayedDesignRequest?.EnteringCelsius),
            FinalLeavingCelsius = Temperature(DesignLeaving, _displayedDesignRequest?.FinalLeavingCelsius),
            CommonFlowKgPerSecond = ParseDesignFlow(DesignCommonFlow, DesignInputs.FirstOrDefault()?.Density ?? 1000, _displayedDesignRequest?.CommonFlowKgPerSecond),
            DutiesKw = DesignInputs.ToDictionary(r => r.MachineId, row =>
            {
                // An unedited duty keeps its stored kW value. An edited one is parsed and, in US
                // units, multiplied from tons back to kW.
                if (_displayedDesignRequest?.DutiesKw.TryGetValue(row.MachineId, out var display) is true && row.Duty == Number(ShowDuty(display))) return display;
                return ParseDesign(row.Duty, "module duty") * (DesignUseUsUnits ? SystemPointDisplayFormatter.KilowattsPerRefrigerationTon : 1);
            }),
            BranchFlowsKgPerSecond = DesignInputs.ToDictionary(r => r.MachineId, r => ParseDesignFlow(r.Flow, r.Density, _displayedDesignRequest?.BranchFlowsKgPerSecond.TryGetValue(r.MachineId, out var single) == true ? single : null)),
            AllowOutsideFlowLimits = DesignAllowOutsideLimits,
            DeviationReason = DesignDeviationReason,
        };
    }
    /// <summary>
    /// Fills the form from a request in SI units and converts to the shown units. The loading flag
    /// keeps property setters from invalidating the proposal, and finally clears it even if loading
    /// throws.
    /// </summary>
    private void LoadDesignInputs(AssemblyDesignRequest request)
    {
        _loadingDesign = true;
        try
        {
            SelectedDesignLoop = request.Loop; SelectedDesignStrategy = DesignStrategies.Single(s => s.Value == request.Strategy);
            DesignEntering = Number(ShowTemperature(request.EnteringCelsius)); DesignLeaving = Number(ShowTemperature(request.FinalLeavingCelsius));
            DesignInputs.Clear();
            // Only machines present in DutiesKw get a row. Each of them also needs an entry in
            // BranchFlowsKgPerSecond.
            foreach (var snapshot in Session.Capture().Machines.Where(m => request.DutiesKw.ContainsKey(m.InstanceId)))
            {
                var density = PlantCompositionService.ReadMachine(snapshot.ProjectJson).SystemDesign.Basis.FluidDensityKgPerM3;
                var row = new AssemblyDesignInputRow(snapshot.InstanceId, snapshot.Name, density)
                {
                    Duty = Number(ShowDuty(request.DutiesKw[snapshot.InstanceId])),
                    Flow = Number(ShowFlow(request.BranchFlowsKgPerSecond[snapshot.InstanceId], density)),
                };
                // Once loading is done, any edit to a row's duty or flow discards the current
                // proposal.
                row.PropertyChanged += delegate { InvalidateDesignProposal(); };
                DesignInputs.Add(row);
            }
            DesignCommonFlow = Number(ShowFlow(request.CommonFlowKgPerSecond, DesignInputs.FirstOrDefault()?.Density ?? 1000));
            DesignAllowOutsideLimits = request.AllowOutsideFlowLimits;
            DesignDeviationReason = request.DeviationReason;
            // Stores a copy as the baseline that ReadDesignRequest compares text against.
            _displayedDesignRequest = ProjectSystemDesignService.Copy(request);
        }
        finally { _loadingDesign = false; }
        // Raised after the flag is cleared, because the selected loop may have changed.
        OnPropertyChanged(nameof(IsDesignSeries)); OnPropertyChanged(nameof(IsDesignConnected));
    }
    private void ResetDesignInputs()
    {
        // Reloads defaults from the current plant for the selected loop. A load failure is
        // reported through Status.
        InvalidateDesignProposal(); Try(() => LoadDesignInputs(AssemblyDesignReviewService.DefaultRequest(Session.Capture(), SelectedDesignLoop)), "Proposal inputs loaded from the current operating/nominal design.");
    }
    private string PointText(AssemblyDesignPoint p) => $"{ShowTemperature(p.EnteringCelsius):0.###} → {ShowTemperature(p.LeavingCelsius):0.###} {DesignTemperatureUnit} · {ShowFlow(p.FlowKgPerSecond, p.DensityKgPerM3):0.###} {DesignFlowUnit} · allocated {ShowDuty(p.AllocatedDutyKw):0.###} {DesignDutyUnit} · installed {ShowDuty(p.InstalledDutyKw):0.###} {DesignDutyUnit}";
    /// <summary>
    /// Only in US units, rewrites each number followed by " °C" as °F. The number is parsed in
    /// invariant format and written in the current culture, so "5 °C" becomes "41 °F".
    /// </summary>
    private string DisplayTemperatureText(string text) => !DesignUseUsUnits ? text : System.Text.RegularExpressions.Regex.Replace(text, @"([-+]?\d+(?:\.\d+)?(?:[Ee][-+]?\d+)?) °C", m => ShowTemperature(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " °F");
    private void PresentDesignReview(AssemblyDesignReview review)
    {
        // The "Proposed design" prefix appears only while a calculated proposal exists.
        _designReview = review; AssemblyDesignStatus = (_designProposal is null ? "" : "Proposed design · ") + review.Status; DesignFindings.Clear();
        foreach (var f in review.Findings)
        {
            var m = Machines.FirstOrDefault(m => m.Id == f.MachineId);
            // Uses the finding machine's module density from the review loops, or 1000 kg/m³ when
            // that machine has no module.
            var density = review.Loops.SelectMany(l => l.Modules).FirstOrDefault(p => p.MachineId == f.MachineId)?.DensityKgPerM3 ?? 1000;
            var unit = DesignUseUsUnits ? f.Units switch { "°C" => "°F", "kg/s" => "US GPM", "kW" => "TR", _ => f.Units } : f.Units;
            // Finding values are parsed as invariant text and converted by their unit. Values with
            // unrecognised units are shown as parsed, to three decimals.
            string Conv(string text) => (f.Units is "°C" or "°F" ? ShowTemperature(double.Parse(text, System.Globalization.CultureInfo.InvariantCulture)) : f.Units is "kg/s" or "cubic metres per second" ? ShowFlow(double.Parse(text, System.Globalization.CultureInfo.InvariantCulture), density) : f.Units is "kW" or "TR" ? ShowDuty(double.Parse(text, System.Globalization.CultureInfo.InvariantCulture)) : double.Parse(text, System.Globalization.CultureInfo.InvariantCulture)).ToString("0.###");
            DesignFindings.Add(new(f, m?.Name ?? "Assembly", $"Current: {Conv(f.Current)} · Expected: {Conv(f.Expected)} {unit}", DisplayTemperatureText(f.Recommendation)));
        }
        // Independent loops list each module's point on separate lines. Series loops report common
        // flow and final leaving temperature, while other arrangements report total flow and mixed
        // leaving temperature. A missing leaving temperature shows as "unknown".
        AssemblyDesignSummary = string.Join("\n\n", review.Loops.Select(l =>
            l.Arrangement == "Independent"
            ? l.Loop + " · Independent: " + string.Join("\n", l.Modules.Select(PointText))
            : $"{l.Loop} · {l.Arrangement}: {ShowDuty(l.TotalDutyKw):0.###} {DesignDutyUnit}; {(l.Arrangement == "Series" ? "common" : "total")} flow {ShowFlow(l.TotalFlowKgPerSecond, l.Modules.FirstOrDefault()?.DensityKgPerM3 ?? 1000):0.###} {DesignFlowUnit}; {(l.Arrangement == "Series" ? "final" : "mixed")} leaving {(l.MixedOrFinalLeavingCelsius is { } t ? ShowTemperature(t).ToString("0.###") : "unknown")} {DesignTemperatureUnit}"));
    }
}
