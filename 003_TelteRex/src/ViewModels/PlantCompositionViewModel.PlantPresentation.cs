/*
 * Builds what the plant composition screen shows: the schematic, the operator panel for the
 * selected machine, navigation from the schematic, and the signal-link choice lists.
 * RefreshPlantPresentation caches a captured draft, each machine's package, and IO function names
 * keyed by machine and point name, then redraws the schematic and calls the operator and
 * application refreshes. RefreshSelectedOperatingMachine reads those cached packages and names
 * together with the live assembly run to fill its collections and texts, and it guards itself
 * against re-entry. RefreshSignalLinks rebuilds source and target choices from the prepared run or
 * the logic test, falls back to draft-only lists, and restores earlier selections that still
 * exist.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    /// <summary>
    /// Pass rebuild true when the session content changed; otherwise the cached draft, packages and
    /// IO names are reused and only the schematic and panels are redrawn. The first call always
    /// rebuilds because the draft starts out null.
    /// </summary>
    void RefreshPlantPresentation(bool rebuild = false)
    {
        if (rebuild || _presentationDraft == null)
        {
            _presentationDraft = Session.Capture();
            _presentationPackages = _presentationDraft.Machines.ToDictionary(m => m.InstanceId,
                m => PlantCompositionService.ReadMachine(m.ProjectJson));
            _presentationIoNames.Clear();
            foreach (var (machineId, package) in _presentationPackages)
            {
                // Names are read only when the package holds exactly one device with this profile;
                // machines with none or several are skipped.
                if (package.Devices.Count(d => d.EquipmentProfileId == "quavodor.io-bridge.generic") != 1) continue;
                var point = package.EquipmentEnvironment?.IoPointConfiguration;
                if (point?.XmlContent is not { Length: > 0 }) continue;
                // An unreadable or malformed point map is ignored. Rows stored before the
                // exception stay in the dictionary, and rows without a name fall back to the local
                // point id when displayed.
                try
                {
                    // Keys have the form machineId/Type-Index, so a row with Type X and Index 3
                    // under machine m1 becomes "m1/X-3". The lookup later rebuilds the same key
                    // from the machine id and the point's display name. Rows with blank function
                    // text are not stored.
                    foreach (var row in PointConfigFunctionService.ReadPointMap(point))
                        if (!string.IsNullOrWhiteSpace(row.RawFunction))
                            _presentationIoNames[$"{machineId}/{row.Type}-{row.Index}"] = row.RawFunction;
                }
                catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException) { }
            }
        }
        PlantSchematic = PlantAssemblySchematic.Create(_presentationDraft, AssemblyRun, SelectedMachine?.Id,
            WaterDraftError, _presentationPackages);
        RefreshSelectedOperatingMachine();
        RefreshApplicationProjection();
    }

    void RefreshSelectedOperatingMachine()
    {
        // The flag makes any nested call that arrives while this one runs, such as from a
        // selection-change handler, return at once. The finally block clears it even if a step
        // throws.
        if (_refreshingSelectedOperatingMachine) return;
        _refreshingSelectedOperatingMachine = true;
        try
        {
            var id = SelectedMachine?.Id;
            var machine = AssemblyRun.Machines.FirstOrDefault(m => m.InstanceId == id);
            // The number is the machine's 1-based position in Machines. If the id is not found,
            // FindIndex returns -1 and the title reads "M0".
            OperatingMachineTitle = id is null ? "Select a machine"
                : $"M{Machines.ToList().FindIndex(m => m.Id == id) + 1} · {SelectedMachine!.Name}";
            OperatingAuthority = !AssemblyRun.IsActive ? "Draft / prepared · activate before applying commands."
                : AssemblyRun.UsesExternalControllers
                    ? "External controllers own output and compressor commands. Unowned simulated inputs remain editable."
                    : "Local operation · apply commands only to this machine. Its own interlocks and water proof remain in effect.";
            Synchronize(MachineOperatingCompressors, OperatingCompressors.Where(c => c.MachineId == id));
            Synchronize(MachineWaterRequests, OperatingWaterRequests.Where(c => c.MachineId == id));
            // The compressor selection is kept only if it belongs to this machine; otherwise it
            // moves to the first compressor, or null.
            if (SelectedOperatingCompressor?.MachineId != id)
                SelectedOperatingCompressor = MachineOperatingCompressors.FirstOrDefault();
            var oldIo = SelectedOperatingIo;
            var package = id is null ? null : _presentationPackages.GetValueOrDefault(id);
            Synchronize(OperatingIoDevices, package?.Devices.Where(d => d.EquipmentProfileId == "quavodor.io-bridge.generic")
                .Select(d => new AssemblyIoDeviceChoice(d.StableId, d.DisplayName + " · Unit " + d.UnitId)) ?? []);
            // The same IO device stays selected across refreshes if its id is still listed;
            // otherwise the first device is chosen.
            SelectedOperatingIo = OperatingIoDevices.FirstOrDefault(d => d.Id == oldIo?.Id) ?? OperatingIoDevices.FirstOrDefault();
            // Only inputs whose point id starts with "<deviceId>/points/" are shown. With no
            // device selected, the prefix starts with "\0" instead of being just "/points/".
            Synchronize(MachineOperatingInputs, OperatingInputs.Where(c => c.MachineId == id &&
                c.PointId.StartsWith((SelectedOperatingIo?.Id ?? "\0") + "/points/", StringComparison.Ordinal)));
            if (SelectedOperatingInput is not null && !MachineOperatingInputs.Contains(SelectedOperatingInput))
                SelectedOperatingInput = null;
            if (machine is not null && SelectedOperatingIo is not null)
            {
                // Points are ordered by the text before the first '-' in the display name, then by
                // the first run of digits, so "X-2" comes before "X-10". Names without digits
                // count as 0.
                var entries = machine.CapturePoints().Points
                    .Where(p => p.Definition.DeviceId.Value == SelectedOperatingIo.Id)
                    .OrderBy(p => p.Definition.DisplayName.Split('-')[0], StringComparer.Ordinal)
                    .ThenBy(p => int.TryParse(new string(p.Definition.DisplayName.SkipWhile(c => !char.IsDigit(c))
                        .TakeWhile(char.IsDigit).ToArray()), out var i) ? i : 0)
                    .ToArray();
                // Rows are recreated only when the point ids or their order change, so existing
                // row objects and the selected row survive plain value updates. The Zip below then
                // pairs rows with entries by position.
                if (!OperatingIoRows.Select(r => r.Id).SequenceEqual(entries.Select(p => p.Definition.Id.Value)))
                {
                    OperatingIoRows.Clear(); SelectedOperatingIoRow = null;
                    foreach (var p in entries)
                        OperatingIoRows.Add(new AssemblyIoOperatingRow(p.Definition.Id.Value,
                            p.Definition.DisplayName + " · " +
                            _presentationIoNames.GetValueOrDefault(id + "/" + p.Definition.DisplayName, p.Definition.LocalPointId),
                            p.Definition.EngineeringUnit?.Symbol ?? ""));
                }
                foreach (var (row, p) in OperatingIoRows.Zip(entries))
                {
                    // An inactive run or any quality other than Good shows "—". Bools show as "1 ·
                    // ON" or "0 · OFF". Formattable values use up to three decimals in the current
                    // culture, so 1.23456 shows as "1.235" and 2.5 as "2.5".
                    row.Value = AssemblyRun.IsActive && p.State.Quality == SystemPointQuality.Good
                        ? p.State.Value is bool on ? (on ? "1 · ON" : "0 · OFF")
                        : p.State.Value as IFormattable is { } f ? f.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)
                        : Convert.ToString(p.State.Value) ?? "—" : "—";
                    row.Quality = AssemblyRun.IsActive ? p.State.Quality.ToString() : "Not activated";
                    row.Owner = machine.AssemblyInputOwner(p.Definition.Id);
                    row.CanWrite = AssemblyRun.IsActive && machine.CanSetAssemblyInput(p.Definition.Id);
                }
            }
            else { OperatingIoRows.Clear(); SelectedOperatingIoRow = null; }
            // Shows one line per water loop of this machine, giving inlet → outlet temperatures,
            // flow, heat to water and quality.
            OperatingMachineWater = AssemblyRun.IsActive
                ? string.Join("\n", AssemblyRun.Water.Where(w => w.MachineId == id)
                    .Select(w => $"{w.Loop}: {WaterNumber(w.InletCelsius)} → {WaterNumber(w.OutletCelsius)} °C"
                        + $" · {w.FlowKgPerSecond:0.##} kg/s · {w.HeatToWaterKw:0.##} kW to water · {w.Quality}"))
                : "Activate to see water conditions.";
            OperatingMachineCompressors = AssemblyRun.IsActive
                ? string.Join("\n", machine?.CaptureCompressors().Select(c =>
                    $"{c.DeviceId} · {c.State ?? "unavailable"} · {WaterNumber(c.SpeedRpm)} RPM · {WaterNumber(c.PowerKw)} kW · {c.Quality}") ?? [])
                : "Activate to see compressor conditions.";
            var channels = AssemblyRun.CaptureChannels().Where(c => c.MachineId == id).ToArray();
            // Logic rows come from the machine snapshot's outputs, sorted ordinally by key. The
            // list is empty while the run is inactive or no machine matches.
            var logic = !AssemblyRun.IsActive ? Array.Empty<KeyValuePair<string, TelteRex.Models.ReusableSignalValue>>()
                : machine?.Snapshot.Outputs.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray() ?? [];
            // As with the IO rows, rows are recreated only when the keys change, and values are
            // then written onto the existing rows in order.
            if (!OperatingLogicRows.Select(r => r.Point).SequenceEqual(logic.Select(p => p.Key)))
            {
                OperatingLogicRows.Clear();
                foreach (var p in logic)
                    OperatingLogicRows.Add(new AssemblyLogicOperatingRow(p.Key));
            }
            foreach (var (row, p) in OperatingLogicRows.Zip(logic))
            {
                row.Value = p.Value.Quality == SystemPointQuality.Good
                    ? p.Value.Value.ToString("0.###") : "—";
                row.Quality = p.Value.Quality.ToString();
            }
            // When the run reports no channels for this machine, the machine's own Channels text
            // is shown instead, or an empty string with no selection.
            OperatingMachineChannels = channels.Length == 0 ? SelectedMachine?.Channels ?? ""
                : string.Join("\n\n", channels.Select(c => $"{c.Name}\n{c.Endpoint} · {c.Status}"
                    + $" · requests {c.Requests}, rejected {c.Rejected}\n{c.Devices}\n{c.LastRequest}"));
            // Selections and inputs may have changed above, so both commands re-evaluate whether
            // they can run.
            ApplyOperatingInputCommand.NotifyCanExecuteChanged();
            ApplyOperatingCompressorCommand.NotifyCanExecuteChanged();
        }
        finally { _refreshingSelectedOperatingMachine = false; }
    }

    [RelayCommand]
    void SelectSchematicElement(string? element)
    {
        // "machine:<id>" selects that machine. "tower" opens page 3. Any other value, including
        // null, opens page 2 with the water arrangement editors.
        if (element?.StartsWith("machine:", StringComparison.Ordinal) == true)
        {
            // element[8..] drops the eight-character "machine:" prefix, so "machine:abc" selects
            // id "abc". If no machine matches, the selection becomes null.
            SelectedMachine = Machines.FirstOrDefault(m => m.Id == element[8..]);
            // On page 4 the operator view stays open and only the focus moves; otherwise the
            // machine details page opens.
            if (ComposerPage == 4)
            {
                FocusAssemblyElementRequested?.Invoke("AssemblyOperatorControls");
                return;
            }
            ComposerPage = 1;
            FocusAssemblyElementRequested?.Invoke("MachineDetails");
        }
        else if (element == "tower") { ComposerPage = 3; FocusAssemblyElementRequested?.Invoke("SharedTowerSettings"); }
        else { ComposerPage = 2; FocusAssemblyElementRequested?.Invoke("WaterArrangementEditors"); }
    }

    [RelayCommand]
    void ShowOperatingMachine()
    {
        ComposerPage = 4;
        FocusAssemblyElementRequested?.Invoke("AssemblyOperatorControls");
    }

    public void NavigateOperating(string destination)
    {
        // Only "System" goes to page 1. Every other destination goes to page 4, and unknown ones
        // focus the operating schematic.
        ComposerPage = destination == "System" ? 1 : 4;
        FocusAssemblyElementRequested?.Invoke(destination switch
        {
            "Io" => "OperatingIoPanel",
            "Control" => "OperatingLogicPanel",
            "Compressors" => "AssemblyOperatorControls",
            "System" => "MachinesPage",
            _ => "OperatingSchematic"
        });
    }

    /// <summary>
    /// A link needs a selected source and target on different machines whose output and input are
    /// compatible, an editable draft, and no active logic test.
    /// </summary>
    public bool CanAddSignalLink => SignalSources.Count > 0 && CanEditAssemblyDraft && !LogicTest.IsActive
        && SelectedSignalSource is { } s && SelectedSignalTarget is { } t && s.MachineId != t.MachineId
        && PlantCompositionSignalLinks.Compatible(s.Output, t.Input);
    public bool CanRemoveSignalLink => CanEditAssemblyDraft && !LogicTest.IsActive && SelectedSignalLink is not null;

    void RefreshSignalLinks()
    {
        var selected = SelectedSignalSource;
        var target = SelectedSignalTarget;
        var selectedId = SelectedSignalLink?.Id;
        var draft = Session.Capture();
        // The previously selected link is looked up by id in the fresh capture; if it is gone, the
        // first link is used, or null.
        var selectedLink = draft.SignalLinks.FirstOrDefault(l => l.Id == selectedId) ?? draft.SignalLinks.FirstOrDefault();
        SignalSources.Clear(); SignalTargets.Clear();
        var available = new List<MachineSignalSourceChoice>();
        // Choices come from the prepared assembly run if there is one, otherwise from the logic
        // test machines.
        foreach (var machine in AssemblyRun.IsPrepared ? AssemblyRun.Machines : LogicTest.Machines)
        {
            // The label appends up to the first eight characters of the instance id; Math.Min
            // keeps shorter ids from throwing.
            var machineName = machine.Name + " [" + machine.InstanceId[..Math.Min(8, machine.InstanceId.Length)] + "]";
            foreach (var output in machine.SignalOutputs)
                available.Add(new MachineSignalSourceChoice(machine.InstanceId, output,
                    $"{machineName} / {output.Name} [{output.Unit?.Id}; {output.DataType}]"));
            foreach (var input in machine.Inputs)
                SignalTargets.Add(new MachineSignalTargetChoice(machine.InstanceId, input,
                    $"{machineName} / {input.DisplayName} [{input.EngineeringUnit?.Id}; {input.DataType}]"));
        }
        // OrderBy on a bool puts false first, so outputs whose id starts with "assembly-module/"
        // are listed before the rest. The sort is stable, so each group keeps its machine order.
        foreach (var source in available.OrderBy(s => !s.Output.Id.StartsWith("assembly-module/", StringComparison.Ordinal)))
            SignalSources.Add(source);
        // When no live machine offers outputs, the cached draft choices are used, but only for
        // machines still present in the current draft.
        if (SignalSources.Count == 0)
        {
            foreach (var source in _draftSignalSources.Where(s => draft.Machines.Any(m => m.InstanceId == s.MachineId)))
                SignalSources.Add(source);
            foreach (var t in _draftSignalTargets.Where(s => draft.Machines.Any(m => m.InstanceId == s.MachineId)))
                SignalTargets.Add(t);
        }
        // Earlier selections are restored by matching machine id plus output or input id;
        // otherwise the first entry is selected, or null if the list is empty.
        SelectedSignalSource = SignalSources.FirstOrDefault(s => s.MachineId == selected?.MachineId
            && s.Output.Id == selected.Output.Id) ?? SignalSources.FirstOrDefault();
        SelectedSignalTarget = SignalTargets.FirstOrDefault(s => s.MachineId == target?.MachineId
            && s.Input.Id == target.Input.Id) ?? SignalTargets.FirstOrDefault();
        RefreshSignalLinkObservations(draft);
        AddSignalLinkCommand.NotifyCanExecuteChanged(); RemoveSignalLinkCommand.NotifyCanExecuteChanged();
    }
}
