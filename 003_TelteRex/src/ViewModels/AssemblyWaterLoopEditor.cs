/*
 * Edits one plant assembly water loop, covering its arrangement, machine order, common flow,
 * optional pump hydraulics and optional shared cooling tower, and builds a PlantAssemblyWaterLoop
 * from those fields in Capture. The constructor deep-copies the plan's service and design, so
 * edits stay inside the editor until captured. InitializePhysics seeds the pump and tower fields
 * by writing backing fields directly, so no change handlers run during setup. Each later edit goes
 * through NotifyChange, which refreshes TopologyLine and calls the caller's callback. Capture and
 * its helpers parse text in the current culture and throw InvalidOperationException with a
 * readable message on bad input.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class AssemblyWaterLoopEditor : ObservableObject
{
    /// <summary>
    /// Caller's callback, run by NotifyChange after every edit, including edits made on machine
    /// rows.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Working copy of the service plan. ApplyWaterService replaces it, choosing Independent clears
    /// it, and its FlowMode follows UsePressure.
    /// </summary>
    private AssemblyWaterServicePlan? _service;
    /// <summary>
    /// Working copy of the design, discarded as soon as the arrangement no longer matches the
    /// design's own arrangement.
    /// </summary>
    private AssemblyLoopDesign? _design;

    /// <summary>
    /// Starts null until InitializeService runs, which is why ApplyWaterService and
    /// OnArrangementChanged check it before use.
    /// </summary>
    public AssemblyWaterServiceEditor ServiceEditor
    { get; private set; } = null!;

    internal void InitializeService(PlantAssemblyWaterLoop loop, IReadOnlyList<AssemblyServiceModuleChoice> modules)
    { ServiceEditor = new AssemblyWaterServiceEditor(loop, modules); }

    [RelayCommand]
    private void ApplyWaterService()
    {
        // Only a connected loop with a service editor can capture a service plan; otherwise the
        // command does nothing.
        if (!IsConnected || ServiceEditor is null) return;
        _service = ServiceEditor.Capture(UsePressure);
        NotifyChange();
    }

    /// <summary>
    /// Makes a deep copy through a JSON round trip, so the editor and the plan never hold the same
    /// service instance.
    /// </summary>
    private static AssemblyWaterServicePlan? CopyService(AssemblyWaterServicePlan? service)
    { return service is null ? null : System.Text.Json.JsonSerializer.Deserialize<AssemblyWaterServicePlan>(System.Text.Json.JsonSerializer.Serialize(service)); }

    public AssemblyWaterLoopEditor(
        string title,
        string boundary,
        PlantAssemblyWaterLoop plan,
        IEnumerable<AssemblyWaterMachine> machines,
        Action changed,
        IEnumerable<AssemblyPointChoice>? points = null,
        IEnumerable<AssemblyTowerChoice>? towers = null)
    {
        Title = title;
        Boundary = boundary;
        _changed = changed;
        _arrangement = plan.Arrangement;
        _service = CopyService(plan.Service);
        _design = plan.Design is null ? null : ProjectSystemDesignService.Copy(plan.Design);
        // A missing common flow becomes blank text, which Capture treats as an unfinished draft
        // rather than an error.
        _commonFlow = plan.CommonFlowKgPerSecond?.ToString(CultureInfo.CurrentCulture) ?? "";
        var rows = machines.ToArray();
        // Machines named in MachineOrder come first, in that order, and ids with no matching
        // machine are dropped; the remaining machines follow in input order. Example: MachineOrder
        // [B, X] with machines [A, B, C] gives B, A, C.
        Order = new ObservableCollection<AssemblyWaterMachine>(
            plan.MachineOrder.Select(id => rows.FirstOrDefault(m => m.Id == id)).OfType<AssemblyWaterMachine>().Concat(rows.Where(m => !plan.MachineOrder.Contains(m.Id))));
        SelectedMachine = Order.FirstOrDefault();
        // Boundary is already set at this point, which matters because IsCondenser picks the
        // default pump output.
        InitializePhysics(plan, points ?? [], towers ?? []);
    }

    /// <summary>
    /// These exact strings are compared literally by IsSeries, IsConnected and
    /// OnArrangementChanged.
    /// </summary>
    public string[] Arrangements { get; } = ["Independent", "Series", "Parallel"];
    public string Title { get; }
    public string Boundary { get; }
    public ObservableCollection<AssemblyWaterMachine> Order { get; }
    public bool HasMachines => Order.Count > 0;
    public bool IsSeries => Arrangement == "Series";
    public bool IsConnected => Arrangement != "Independent";
    public bool CanPrescribeFlow => IsSeries && !UsePressure;
    public bool IsCondenser => Boundary == "Tower supply";
    /// <summary>
    /// Each label is cut at its first '·' and trimmed. Example: a series loop with boundary "Load
    /// return" and labels "CH1 · A" and "CH2" gives "Load return → CH1 → CH2 → Load supply"; any
    /// other series boundary ends in "→ Tower return".
    /// </summary>
    public string TopologyLine =>
        !IsSeries
            ? Arrangement == "Parallel"
                ? $"{Boundary} → [ {string.Join(" ∥ ", Order.Select(m => m.Label.Split('·')[0].Trim()))} ] → Mixed return"
                : "Each machine keeps its own water boundary."
            : Boundary + " → " + string.Join(" → ", Order.Select(m => m.Label.Split('·')[0].Trim())) +
              (Boundary == "Load return" ? " → Load supply" : " → Tower return");

    [ObservableProperty] private string _arrangement;
    [ObservableProperty] private string _commonFlow;
    [ObservableProperty] private AssemblyWaterMachine? _selectedMachine;
    [ObservableProperty] private bool _usePressure;
    [ObservableProperty] private AssemblyPointChoice? _selectedPump;
    /// <summary>
    /// These text defaults stay in place when the plan has no hydraulics or shared tower.
    /// </summary>
    [ObservableProperty] private string _shutoffPressure = "100";
    [ObservableProperty] private string _pumpResistance = "0.002";
    [ObservableProperty] private string _commonResistance = "0.002";
    [ObservableProperty] private string _minimumProofFlow = "0.1";
    [ObservableProperty] private bool _useSharedTower;
    [ObservableProperty] private AssemblyTowerChoice? _selectedTower;
    [ObservableProperty] private string _basinMass = "10000";
    [ObservableProperty] private string _basinInitial = "29.5";
    [ObservableProperty] private string _towerConductance = "200";
    public IReadOnlyList<AssemblyPointChoice> PumpChoices { get; private set; } = [];
    public IReadOnlyList<AssemblyTowerChoice> TowerChoices { get; private set; } = [];

    private void NotifyChange()
    {
        // TopologyLine is computed, so it has to be raised by hand after any change to the
        // arrangement or the machine order.
        OnPropertyChanged(nameof(TopologyLine));
        _changed();
    }

    [RelayCommand]
    private void MoveUp()
    {
        Move(-1);
    }

    [RelayCommand]
    private void MoveDown()
    {
        Move(1);
    }

    private void Move(int delta)
    {
        var machine = SelectedMachine; if (machine is null) return;
        var old = Order.IndexOf(machine); var next = old + delta;
        // A move past either end, such as moving the first machine up, is ignored.
        if (next < 0 || next >= Order.Count) return;
        Order.Move(old, next);
        // Sets the selection back to the moved machine before reporting the change.
        SelectedMachine = machine; NotifyChange();
    }

    public PlantAssemblyWaterLoop Capture()
    {
        double? flow = null;
        // Blank text is allowed for a draft; any other text must parse to a finite value greater
        // than zero.
        if (!string.IsNullOrWhiteSpace(CommonFlow))
        {
            if (!double.TryParse(CommonFlow, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ||
                !double.IsFinite(value) || value <= 0)
                throw new InvalidOperationException($"{Title}: enter a positive common flow in kg/s, or leave it blank for an unfinished draft.");
            flow = value;
        }

        // Service and design are copied again so the returned plan does not share instances with
        // the editor. The hydraulics and tower helpers may throw on invalid input.
        return new PlantAssemblyWaterLoop
        {
            Arrangement = Arrangement,
            MachineOrder = Order.Select(m => m.Id).ToList(),
            CommonFlowKgPerSecond = flow,
            Hydraulics = CaptureHydraulics(),
            SharedTower = CaptureTower(),
            Service = CopyService(_service),
            Design = _design is null ? null : ProjectSystemDesignService.Copy(_design)
        };
    }

    partial void OnArrangementChanged(string value)
    {
        if (_design?.Arrangement != value) _design = null;
        // A parallel loop with no service plan switches to pressure-calculated flow.
        if (value == "Parallel" && _service is null) UsePressure = true;
        if (value == "Independent")
        {
            // Setting UsePressure below runs OnUsePressureChanged, but the service is already null
            // by then, so no FlowMode is changed.
            _service = null;
            if (ServiceEditor is not null) ServiceEditor.Enabled = false;
            UsePressure = false;
            UseSharedTower = false;
        }

        OnPropertyChanged(nameof(IsSeries));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(CanPrescribeFlow));
        NotifyChange();
    }

    partial void OnSelectedPumpChanged(AssemblyPointChoice? value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnCommonFlowChanged(string value) => NotifyChange();

    partial void OnUsePressureChanged(bool value)
    {
        // Keeps the service plan's flow mode in step with the pressure toggle.
        if (_service is not null) _service.FlowMode = value ? AssemblyFlowMode.PressureCalculated : AssemblyFlowMode.Prescribed;
        OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange();
    }

    partial void OnShutoffPressureChanged(string value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnPumpResistanceChanged(string value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnCommonResistanceChanged(string value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnMinimumProofFlowChanged(string value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnUseSharedTowerChanged(bool value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnSelectedTowerChanged(AssemblyTowerChoice? value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnBasinMassChanged(string value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnBasinInitialChanged(string value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    partial void OnTowerConductanceChanged(string value)
    { OnPropertyChanged(nameof(CanPrescribeFlow)); NotifyChange(); }

    private void InitializePhysics(
        PlantAssemblyWaterLoop plan,
        IEnumerable<AssemblyPointChoice> points,
        IEnumerable<AssemblyTowerChoice> towers)
    {
        // Formats numbers in the current culture so that Number can parse them back.
        string N(double value) => value.ToString(CultureInfo.CurrentCulture);
        PumpChoices = points.ToArray();
        TowerChoices = towers.ToArray();
        var hydraulic = plan.Hydraulics;
        // Writing backing fields skips the generated setters, so neither the OnXChanged handlers
        // nor _changed run during construction.
        _usePressure = hydraulic is not null;
        // With no saved hydraulics, the default pump is the first point whose id ends in
        // DigitalOutput3 for a tower-supply loop, or DigitalOutput2 otherwise.
        _selectedPump = hydraulic is null
            ? PumpChoices.FirstOrDefault(p => p.PointId.EndsWith(IsCondenser ? "/DigitalOutput3" : "/DigitalOutput2"))
            : PumpChoices.FirstOrDefault(p => p.MachineId == hydraulic.PumpMachineId && p.PointId == hydraulic.PumpPointId);
        if (hydraulic is not null)
        {
            _shutoffPressure = N(hydraulic.ShutoffPressureKpa);
            _pumpResistance = N(hydraulic.PumpCurveResistance);
            _commonResistance = N(hydraulic.CommonResistance);
            _minimumProofFlow = N(hydraulic.MinimumProofFlowKgPerSecond);
        }

        foreach (var row in Order)
        {
            // The first choice has an empty point id and means no isolation valve; after it come
            // only the points that belong to this machine.
            row.ValveChoices = [new AssemblyPointChoice(row.Id, "", "Always open (no isolation command)"), ..PumpChoices.Where(p => p.MachineId == row.Id)];
            var branch = hydraulic?.Branches.FirstOrDefault(b => b.MachineId == row.Id);
            // A machine with no saved branch starts at a resistance of 0.004.
            row.Resistance = N(branch?.Resistance ?? 0.004);
            // An empty saved isolation id selects the always-open entry.
            row.SelectedValve = row.ValveChoices.FirstOrDefault(p => p.PointId == (branch?.IsolationPointId ?? ""));
            row.Changed = NotifyChange;
        }

        var tower = plan.SharedTower;
        _useSharedTower = tower is not null;
        // With no saved tower, the first choice is preselected even though UseSharedTower stays
        // false.
        _selectedTower = tower is null
            ? TowerChoices.FirstOrDefault()
            : TowerChoices.FirstOrDefault(c => c.MachineId == tower.OwnerMachineId && c.Number == tower.TowerNumber);
        if (tower is not null)
        {
            _basinMass = N(tower.BasinMassKg);
            _basinInitial = N(tower.InitialTemperatureCelsius);
            _towerConductance = N(tower.ConductanceKwPerKelvin);
        }
    }

    private static double Number(string text, string label, bool positive = false)
    {
        // Rejects text that does not parse, NaN and infinities, and also zero or negative values
        // when positive is requested.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ||
            !double.IsFinite(value) || (positive && value <= 0))
            throw new InvalidOperationException($"Enter a finite {(positive ? "positive " : "")}{label}.");
        return value;
    }

    private AssemblyHydraulicPlan? CaptureHydraulics()
    {
        // When pressure calculation is off, the loop carries no hydraulic plan.
        if (!UsePressure) return null;
        var pump = SelectedPump ?? throw new InvalidOperationException("Select the pump command's machine and I/O output.");
        // Shutoff pressure, minimum proof flow and each branch resistance must be positive, while
        // pump-curve and common resistance only need to be finite. Branches follow the current
        // machine order, and an empty isolation id means always open.
        return new()
        {
            PumpMachineId = pump.MachineId,
            PumpPointId = pump.PointId,
            ShutoffPressureKpa = Number(ShutoffPressure, "pump shutoff pressure", true),
            PumpCurveResistance = Number(PumpResistance, "pump curve resistance"),
            CommonResistance = Number(CommonResistance, "common pipe resistance"),
            MinimumProofFlowKgPerSecond = Number(MinimumProofFlow, "minimum proof flow", true),
            Branches = Order.Select(m => new AssemblyHydraulicBranch
            {
                MachineId = m.Id,
                Resistance = Number(m.Resistance, "machine resistance", true),
                IsolationPointId = m.SelectedValve?.PointId ?? ""
            }).ToList()
        };
    }

    private AssemblySharedTowerPlan? CaptureTower()
    {
        // When no shared tower is used, the loop carries no tower plan; otherwise a tower must be
        // selected and the basin mass and conductance must be positive.
        if (!UseSharedTower) return null;
        var tower = SelectedTower ?? throw new InvalidOperationException("Select a cooling tower from an imported machine.");
        return new()
        {
            OwnerMachineId = tower.MachineId,
            TowerNumber = tower.Number,
            BasinMassKg = Number(BasinMass, "basin mass", true),
            InitialTemperatureCelsius = Number(BasinInitial, "initial basin temperature"),
            ConductanceKwPerKelvin = Number(TowerConductance, "tower conductance", true)
        };
    }
}
