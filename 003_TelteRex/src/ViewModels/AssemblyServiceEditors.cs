/*
 * View-models for editing one loop's system-owned water service. AssemblyWaterServiceEditor works
 * on a copy of the loop's plan, or on a default plan when the loop has none. It builds three point
 * editors for the pump signals and one branch editor per module choice, and each branch wraps its
 * valves in valve editors. Capture walks the same tree, copies every definition and turns blank
 * point ids into null, so the returned plan is detached from the editor state. Module builds a
 * module choice, with its selectable points, from a machine snapshot.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System.Collections.ObjectModel;

namespace TelteRex.ViewModels;

/// <summary>Represents one selectable deployed module and the points it exposes.</summary>
public sealed record AssemblyServiceModuleChoice(string Id, string Label, IReadOnlyList<AssemblyEnablePoint> Points, bool HasProtocolEnable = false);


/// <summary>Edits one explicitly named deployed module and generic machine point.</summary>
public sealed partial class AssemblyServicePointEditor : ObservableObject
{
    /// <summary>
    /// The selected module; changing it clears PointId and re-raises Points through OnOwnerChanged.
    /// </summary>
    [ObservableProperty]
    private AssemblyServiceModuleChoice? _owner;
    public IReadOnlyList<AssemblyServiceModuleChoice> Modules { get; }
    /// <summary>
    /// Computed from Owner, so it gets no change notification of its own; OnOwnerChanged raises it
    /// by hand.
    /// </summary>
    public IReadOnlyList<AssemblyEnablePoint> Points => Owner?.Points ?? Array.Empty<AssemblyEnablePoint>();

    [ObservableProperty]
    private string? _pointId;

    public AssemblyServicePointEditor(IReadOnlyList<AssemblyServiceModuleChoice> modules, AssemblyScopedPoint? point)
    {
        Modules = modules;
        // Falls back to the first module when there is no point or its MachineId matches no
        // module; with an empty module list Owner stays null.
        Owner = modules.FirstOrDefault(m => m.Id == point?.MachineId) ?? modules.FirstOrDefault();
        // Must come after Owner is set, because setting Owner runs OnOwnerChanged, which would
        // wipe PointId.
        PointId = point?.PointId;
    }

    /// <summary>
    /// Yields null unless both a module and a non-blank point are chosen, so the blank "—" entry
    /// (id "") captures as no point.
    /// </summary>
    public AssemblyScopedPoint? Capture() => Owner is { } m && !string.IsNullOrWhiteSpace(PointId) ? new AssemblyScopedPoint { MachineId = m.Id, PointId = PointId } : null;

    partial void OnOwnerChanged(AssemblyServiceModuleChoice? value)
    {
        PointId = null;
        OnPropertyChanged(nameof(Points));
    }

}


/// <summary>Edits one independently typed isolation valve and its generic point selectors.</summary>
public sealed class AssemblyValveEditor(AssemblyIsolationValveContract definition, IReadOnlyList<AssemblyEnablePoint> points)
{
    public AssemblyIsolationValveContract Definition { get; } = definition;
    public IReadOnlyList<AssemblyEnablePoint> Points { get; } = points;
    public Array CommandKinds => Enum.GetValues<AssemblyValveCommandKind>();
    public Array FeedbackOwners => Enum.GetValues<AssemblyValveFeedbackOwner>();
}


/// <summary>Edits one structured path definition and its valves.</summary>
public sealed partial class AssemblyWaterBranchEditor : ObservableObject
{
    public string Label { get; }
    public AssemblyWaterBranchContract Definition { get; }
    public IReadOnlyList<AssemblyEnablePoint> WaterRequests { get; }
    public bool IsSeries { get; }

    public IReadOnlyList<AssemblyEnablePoint> Points { get; }
    public Array PathKinds => Enum.GetValues<AssemblyWaterPathKind>();
    public ObservableCollection<AssemblyValveEditor> Valves { get; }
    public IRelayCommand AddValveCommand { get; }
    public IRelayCommand<AssemblyValveEditor> RemoveValveCommand { get; }

    public AssemblyWaterBranchEditor(AssemblyServiceModuleChoice module, AssemblyWaterBranchContract definition, bool isSeries = false)
    {
        Label = module.Label;
        Definition = definition;
        Points = module.Points;
        IsSeries = isSeries;
        // With a protocol enable, the module's enable signal is listed first, followed by all
        // module points, including the blank entry.
        WaterRequests = module.HasProtocolEnable
            ? [new AssemblyEnablePoint(ModuleEnableTcpEndpoint.Signal.Value, "Module Protocol Enable"), ..Points]
            : Points;
        // Valve editors share the module's plain Points list, which never includes the protocol
        // enable signal.
        Valves = new(definition.Valves.Select(v => new AssemblyValveEditor(v, Points)));
        AddValveCommand = new RelayCommand(() =>
        {
            // Adding a valve forces the path kind to IsolationValves, and raising Definition makes
            // bindings re-read it; removing valves does not reset it.
            Definition.PathKind = AssemblyWaterPathKind.IsolationValves;
            OnPropertyChanged(nameof(Definition));
            // The new id is "valve-" followed by the first eight hex digits of a fresh GUID.
            Valves.Add(new AssemblyValveEditor(new AssemblyIsolationValveContract { Id = "valve-" + Guid.NewGuid().ToString("N")[..8] }, Points));
        });
        RemoveValveCommand = new RelayCommand<AssemblyValveEditor?>(v => { if (v is not null) Valves.Remove(v); });
    }

    public AssemblyWaterBranchContract Capture()
    {
        // Copies the definition, then replaces its valve list with copies of the valves currently
        // in the editor, so adds and removes take effect.
        var path = ProjectSystemDesignService.Copy(Definition);
        path.Valves = Valves.Select(v => ProjectSystemDesignService.Copy(v.Definition)).ToList();
        // A leg that follows the series water request carries no request point of its own.
        path.WaterRequestPointId = path.FollowsSeriesWaterRequest ? null : Blank(path.WaterRequestPointId);
        // Blank maps the "" id of the "—" choice, or any whitespace, to null.
        path.WaterPathOpenRequestPointId = Blank(path.WaterPathOpenRequestPointId);
        foreach (var v in path.Valves)
        {
            v.CommandPointId = Blank(v.CommandPointId);
            v.PositionFeedbackPointId = Blank(v.PositionFeedbackPointId);
            v.OpenProofPointId = Blank(v.OpenProofPointId);
            v.StuckPointId = Blank(v.StuckPointId);
            v.FeedbackAvailablePointId = Blank(v.FeedbackAvailablePointId);
        }
        return path;
    }


    /// <summary>
    /// Returns null for null, empty or whitespace input, and the value unchanged otherwise.
    /// </summary>
    internal static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>Edits the system-owned water service of one loop.</summary>
public sealed partial class AssemblyWaterServiceEditor : ObservableObject
{
    [ObservableProperty]
    private bool _enabled;
    public AssemblyWaterServicePlan Definition { get; }
    public Array Authorities => Enum.GetValues<AssemblyPumpAuthority>();
    public Array StartPolicies => Enum.GetValues<AssemblyPumpStartPolicy>();
    public ObservableCollection<AssemblyWaterBranchEditor> Branches { get; } = new();
    public AssemblyServicePointEditor PumpRequest { get; }
    public AssemblyServicePointEditor PumpCommand { get; }
    public AssemblyServicePointEditor PumpProof { get; }

    public AssemblyWaterServiceEditor(PlantAssemblyWaterLoop loop, IReadOnlyList<AssemblyServiceModuleChoice> modules)
    {
        // Records whether the loop had a service. A default plan is still built when it has none,
        // so the sub-editors always have something to bind to.
        Enabled = loop.Service is not null;
        // Only an exact "Series" arrangement selects CompleteSeriesPath; any other value selects
        // AllRequestedBranches.
        Definition = loop.Service is not null
            ? ProjectSystemDesignService.Copy(loop.Service)
            : new AssemblyWaterServicePlan { StartPolicy = loop.Arrangement == "Series" ? AssemblyPumpStartPolicy.CompleteSeriesPath : AssemblyPumpStartPolicy.AllRequestedBranches };
        PumpRequest = new(modules, Definition.PumpEnableRequest);
        PumpCommand = new(modules, Definition.PumpCommandApplied);
        PumpProof = new(modules, Definition.PumpRunningProof);
        // One branch per module, in module order. A stored branch whose MachineId matches no
        // module gets no editor and is dropped on Capture.
        foreach (var module in modules)
            Branches.Add(new(module, Definition.Branches.FirstOrDefault(b => b.MachineId == module.Id) ?? new AssemblyWaterBranchContract { MachineId = module.Id }, loop.Arrangement == "Series"));
    }

    public AssemblyWaterServicePlan? Capture(bool pressure)
    {
        // Disabled yields no plan, but Definition is kept, so re-enabling brings the earlier edits
        // back.
        if (!Enabled) return null;
        var plan = ProjectSystemDesignService.Copy(Definition);
        // The caller's pressure flag overrides whatever flow mode the stored plan had.
        plan.FlowMode = pressure ? AssemblyFlowMode.PressureCalculated : AssemblyFlowMode.Prescribed;
        plan.PumpEnableRequest = PumpRequest.Capture();
        plan.PumpCommandApplied = PumpCommand.Capture();
        plan.PumpRunningProof = PumpProof.Capture();
        plan.Branches = Branches.Select(b => b.Capture()).ToList();
        return plan;
    }

    internal static AssemblyServiceModuleChoice Module(PlantMachineSnapshot machine, string label)
    {
        var project = PlantCompositionService.ReadMachine(machine.ProjectJson);
        // The first entry is the blank choice, with id "", which the Capture methods turn into
        // null.
        var points = new List<AssemblyEnablePoint> { new("", "—") };
        // Only devices with this exact profile id are used. A missing revision counts as 1, and a
        // device whose profile the catalog lacks adds no points.
        foreach (var device in project.Devices.Where(d => d.EquipmentProfileId == "quavodor.io-bridge.generic"))
            if (EquipmentProfileCatalog.Default.TryGet(new EquipmentProfileReference(new EquipmentProfileId(device.EquipmentProfileId), device.EquipmentProfileRevision ?? 1), out var definition))
                points.AddRange(definition.PointRoles.Select(p => new AssemblyEnablePoint(device.StableId + "/points/" + p.Role, device.DisplayName + " / " + p.DisplayName + (string.IsNullOrWhiteSpace(p.EngineeringUnit?.Symbol) ? "" : " [" + p.EngineeringUnit.Symbol + "]"))));
        // HasProtocolEnable is true when the machine's topology defines a protocol enable, which
        // adds that signal to the branch's water request choices.
        return new(machine.InstanceId, label, points, project.PlantTopology.ProtocolEnable is not null);
    }
}
