/*
 * Keeps an editable working copy of a project's system design basis and exposes it to the view in
 * either metric or imperial display units, while every stored value stays in SI (kW, °C, kg/s,
 * m³/s, kg/m³, kJ/kg·K). Load or RefreshTopology fill the working copy and align its circuit and
 * flash-tank sizing rows with the topology. Each property setter writes through to the basis and
 * calls Changed, which resets the status and re-announces the dependent properties. Calculate only
 * raises CalculateRequested; the handler is expected to call ToCalculationPlan and then
 * AcceptCalculation or SetError. AcceptCalculation keeps copies of the accepted basis and
 * topology, and ReviewItems compares fingerprints of the current inputs against those copies to
 * decide which values are stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>Project-backed editor for the plant-level system design basis.</summary>
public sealed partial class SystemDesignEditorViewModel : ObservableObject
{
    /// <summary>
    /// Unit conversion factors: 1 m³/s is about 15850.3 US GPM, and 1 US GPM is about 6.309e-5
    /// m³/s. 1 kg/m³ is about 0.0624 lb/ft³, and 1 Btu/lb·°F equals 4.1868 kJ/kg·K.
    /// </summary>
    private const double GallonsPerMinutePerCubicMeterPerSecond = 15850.323141488903;
    private const double CubicMetersPerSecondPerGallonPerMinute = 6.30901964e-05;
    private const double PoundsPerCubicFootPerKilogramPerCubicMeter = 0.062427960576145;
    private const double KilojoulesPerKgKPerBtuPerLbF = 4.1868;

    /// <summary>
    /// Working copy edited by the setters and row callbacks, with every value in SI. Load and
    /// AcceptCalculation replace it, and Capture returns a copy of it.
    /// </summary>
    private ProjectDesignBasis _basis = new();
    private ProjectPlantTopologyDefinition _topology = new();
    /// <summary>
    /// Affects only display conversion and labels. Changing it never rewrites the stored SI values.
    /// </summary>
    private SystemPointDisplayUnitSystem _units;
    /// <summary>
    /// Copies of the basis and topology from the last accepted calculation. While _reviewBasis is
    /// null, which is the state after Load, no review item can be "Current".
    /// </summary>
    private ProjectDesignBasis? _reviewBasis;
    private ProjectPlantTopologyDefinition? _reviewTopology;

    /// <summary>Raised when the user asks for the system design to be calculated.</summary>
    public Action? CalculateRequested { get; set; }
    /// <summary>Raised when the condenser type changes.</summary>
    public Action<PlantCondenserType>? CondenserTypeChanged { get; set; }
    /// <summary>Human status and any sizing messages.</summary>
    public string Status { get; private set; } = "Enter the System design, then calculate to populate the component settings.";
    public bool HasCalculationError { get; private set; }
    /// <summary>Blocking numeric input errors. Unlike validation severities, this prevents Apply.</summary>
    public int InputErrorCount { get; private set; }
    /// <summary>
    /// A positive count reports an error through SetError. Zero clears the error flag but leaves
    /// Status unchanged. ToCalculationPlan refuses to build a plan while the count is positive.
    /// </summary>
    public void SetInputErrorCount(int count)
    {
        InputErrorCount = count;
        if (count > 0) SetError("Correct the highlighted numeric entries before calculating or applying topology.");
        else { HasCalculationError = false; OnPropertyChanged(nameof(HasCalculationError)); OnPropertyChanged(nameof(ReviewSummary)); }
    }
    /// <summary>Side-by-side design/component values that make advisory absorption explicit.</summary>
    public IReadOnlyList<SystemDesignReviewItem> ReviewItems
    {
        // The list is rebuilt on every read, and NeedsRecalculation and ReviewSummary each read it
        // again. The condenser row is added only for water-cooled plants. Circuit rows are added
        // one per circuit sizing row, and tank rows are added only when water-cooled.
        get
        {
            var items = new List<SystemDesignReviewItem>();
            void Add(string key, string title, string value, string detail, bool missing = false)
            {
                // An item is current only when its key's fingerprint over the live inputs equals
                // the fingerprint over the reviewed snapshot. An edit that touches none of the
                // fields hashed for that key therefore leaves the item current.
                bool current = _reviewBasis is not null && _reviewTopology is not null && Fingerprint(key, _basis, _topology) == Fingerprint(key, _reviewBasis, _reviewTopology);
                // "Not sized" takes precedence over staleness. The stale sentence is appended to
                // the detail only when the state is "Needs calculation".
                string state = missing ? "Not sized" : current ? "Current" : "Needs calculation";
                items.Add(new(key, title, value, state, detail + (state == "Needs calculation" ? Label("StaleDetail", " Displayed values have not been reviewed for the current inputs.") : "")));
            }
            Add("evaporator", Label("EvapWater", "Evaporator water"), Mass(_basis.EvaporatorFlowKgPerSecond), Label("EvapDetail", "Capacity, temperatures and fluid properties; supplied volume flow takes precedence."));
            if (IsWaterCooled) Add("condenser", Label("Condenser", "Condenser water"), Mass(_basis.CondenserFlowKgPerSecond), Label("CondDetail", "Cooling duty plus compressor input heat, divided by water heat capacity and temperature rise."));
            // The budget and rating rows read the reviewed snapshot when one exists, so they show
            // what was last calculated rather than live edits. The other rows read _basis.
            var calculationSource = _reviewBasis ?? _basis;
            // The compressor budget is total input minus fans minus other auxiliaries. For
            // example, 500 − 40 − 10 gives "450 kW".
            Add("electrical", Label("Budget", "Compressor electrical budget"), $"{calculationSource.TotalElectricalPowerKw - calculationSource.FanPowerKw - calculationSource.OtherAuxiliaryPowerKw:0.###} kW", Label("BudgetDetail", "Total input minus fans and other auxiliaries. This does not retrain compressor electrical behavior."));
            // With calibration off, the row shows the model-ratings text. With it on, the row
            // shows the capacity converted to display power units, or "Not calculated" when the
            // capacity is null.
            Add("capacity", Label("Rating", "Generated cooling rating"), _basis.CalibrateCoolingCapacity ? calculationSource.CoolingCapacityKw is not null ? $"{Power(calculationSource.CoolingCapacityKw):0.###} {SystemPointDisplayFormatter.PowerSymbol(_units)}" : Label("NotCalculated", "Not calculated") : Label("ModelRatings", "Compressor model ratings"), Label("RatingDetail", "Calibration applies to the full compressor set, including its design economizer gain."));
            // A circuit counts as "Not sized" only when both its design flow and its enthalpy
            // difference are zero or less. A positive enthalpy difference switches the detail text
            // to the duty-based sizing description.
            foreach (var r in _basis.Circuits) Add($"circuit:{r.CircuitNumber}", string.Format(Label("RefrigerantTitle", "Circuit {0} refrigerant"), r.CircuitNumber), r.DesignFlowKgPerSecond > 0 ? Mass(r.DesignFlowKgPerSecond) : Label("ExistingFlow", "Existing component flow"), r.RefrigeratingEffectKjPerKg > 0 ? Label("CircuitDetail", "Supply cooling duty and evaporator enthalpy difference to size refrigerant mass flow.") : Label("CircuitAutoDetail", "Evaporator liquid flow from the configured full-load simulation model. Enter an enthalpy difference to override this estimate."), r.DesignFlowKgPerSecond <= 0 && r.RefrigeratingEffectKjPerKg <= 0);
            // The effective opening is liquid outlet divided by inlet, as a percentage. For
            // example, 3 kg/s out of 4 kg/s inlet shows 75%. That division is reached only when
            // the inlet is positive.
            foreach (var t in _basis.FlashTanks.Where(_ => IsWaterCooled)) Add($"tank:{t.CircuitNumber}:{t.Slot}", string.Format(Label("TankTitle", "C{0} flash tank {1}"), t.CircuitNumber, t.Slot), t.InletKgPerSecond > 0 ? Mass(t.InletKgPerSecond) : Label("ExistingFlow", "Existing component flow"), t.InletKgPerSecond > 0 ? string.Format(Label("TankBalanceDetail", "Liquid outlet {0} + injection {1}. Shared valve design scale uses inlet flow; downstream effective opening {2:0.##}%."), Mass(t.CalculatedLiquidOutletKgPerSecond), Mass(t.CalculatedInjectionKgPerSecond), 100 * t.CalculatedLiquidOutletKgPerSecond / t.InletKgPerSecond) : Label("TankAutoDetail", "Leave liquid outlet and vapor fraction at zero to calculate from main liquid routes and configured interstage injection."), t.InletKgPerSecond <= 0 && t.LiquidOutletKgPerSecond <= 0);
            return items;
        }
    }
    /// <summary>
    /// True when any review item's NeedsCalculation flag is set.
    /// </summary>
    public bool NeedsRecalculation => ReviewItems.Any(i => i.NeedsCalculation);
    /// <summary>
    /// Priority order is calculation error, then any stale item, then any unsized item, then all
    /// current.
    /// </summary>
    public string ReviewSummary => HasCalculationError ? Label("ReviewFailed", "Calculation failed - correct the inputs below.") : NeedsRecalculation ? Label("ReviewNeeded", "Calculate to review the affected design values.") : ReviewItems.Any(i => i.State == "Not sized") ? Label("ReviewPartial", "Calculated values are current. Unsized refrigerant branches keep their existing component flows.") : Label("ReviewReady", "All calculated design values are current.");
    /// <summary>
    /// Converts kg/s to the display mass-flow unit and appends its symbol. Null becomes the
    /// localized "Not calculated" text.
    /// </summary>
    private string Mass(double? value) => value is null ? Label("NotCalculated", "Not calculated") : $"{Flow(value):0.###} {SystemPointDisplayFormatter.MassFlowSymbol(_units)}";
    /// <summary>
    /// Each review key hashes only the inputs that can change that value. "circuit:N" keys hash
    /// only circuit N's duty and enthalpy difference, together with the compressor set. Any other
    /// key, including "tank:…", falls to the last arm, which covers all circuits, flash-tank
    /// inputs, condenser levels and compressor routing.
    /// </summary>
    private static string Fingerprint(string key, ProjectDesignBasis b, ProjectPlantTopologyDefinition topology) => ProjectSystemDesignService.Hash<object>(key switch
    {
        // Only fluid, duty, temperatures and supplied volumetric flow can change
        // evaporator/condenser water rates before project-flow minimums are applied.
        "evaporator" => (b.CoolingCapacityKw, b.EvaporatorEnteringCelsius, b.EvaporatorLeavingCelsius, b.EvaporatorVolumeFlowM3PerSecond, b.FluidDensityKgPerM3, b.Fluid, topology.WaterSystems.FirstOrDefault(w => w.Id == "Evaporator")?.Confirmation.MinimumFlowKgPerSecond),
        "condenser" => (b.CoolingCapacityKw, b.CondenserType, b.CondenserEnteringCelsius, b.CondenserLeavingCelsius, b.TotalElectricalPowerKw, b.FanPowerKw, b.OtherAuxiliaryPowerKw, b.Fluid, topology.WaterSystems.FirstOrDefault(w => w.Id == "Condenser")?.Confirmation.MinimumFlowKgPerSecond),
        "electrical" => (b.TotalElectricalPowerKw, b.FanPowerKw, b.OtherAuxiliaryPowerKw, topology.FanBanks.Select(f => (f.Number, f.CircuitNumber, f.RatedBankPowerKw)).ToArray()),
        "capacity" => (b.CoolingCapacityKw, b.CalibrateCoolingCapacity, b.CondenserType, topology.Compressors.Select(c => (c.Number, c.Model, c.CircuitNumber, c.HeatExchangerEconomizer?.Settings.CapacityGainAtFullOpenPercent, c.InterstageConnection?.Source, c.InterstageConnection?.CapacityGainAtDesignFlowPercent)).ToArray()),
        var refrigerant when refrigerant.StartsWith("circuit:", StringComparison.Ordinal) => (b.CoolingCapacityKw, b.CalibrateCoolingCapacity, b.CondenserType, b.Circuits.Where(c => key == $"circuit:{c.CircuitNumber}").Select(c => (c.CoolingDutyKw, c.RefrigeratingEffectKjPerKg)).ToArray(), topology.Compressors.Select(c => (c.Number, c.Model, c.Refrigerant, c.CircuitNumber, c.InterstageConnection, c.HeatExchangerEconomizer)).ToArray()),
        _ => (b.CoolingCapacityKw, b.CalibrateCoolingCapacity, b.CondenserType, b.Circuits.Select(c => (c.CircuitNumber, c.CoolingDutyKw, c.RefrigeratingEffectKjPerKg)).ToArray(), b.FlashTanks.Select(t => (t.CircuitNumber, t.Slot, t.LiquidOutletKgPerSecond, t.VaporMassFraction)).ToArray(), topology.Circuits.Select(c => (c.Number, c.CondenserLevels.Select(l => (l.Enabled, l.MonitoringLocation, l.DownstreamValveGroup)).ToArray())).ToArray(), topology.Compressors.Select(c => (c.Number, c.Model, c.Refrigerant, c.CircuitNumber, c.MainLiquidPath, c.InterstageConnection, c.HeatExchangerEconomizer)).ToArray())
    });
    /// <summary>
    /// The snapshot is cleared so every item reads as stale until the next calculation. The
    /// incoming basis is copied before RefreshTopology aligns rows. An empty property name tells
    /// bindings that every property changed.
    /// </summary>
    public void Load(ProjectDesignBasis basis, ProjectPlantTopologyDefinition topology, SystemPointDisplayUnitSystem units)
    { _reviewBasis = null; _basis = ProjectSystemDesignService.Copy(basis); _units = units; RefreshTopology(topology); Status = "System design belongs to this project. Calculate updates component values; Validate & continue stages design and logic together."; OnPropertyChanged(string.Empty); }
    /// <summary>
    /// Only the display rows are rebuilt, because the sizing rows capture the unit system when they
    /// are constructed.
    /// </summary>
    public void SetUnits(SystemPointDisplayUnitSystem units) { _units = units; RebuildSizingRows(); OnPropertyChanged(string.Empty); }
    [RelayCommand] private void Calculate() => CalculateRequested?.Invoke();
    /// <summary>
    /// Splits the plant cooling capacity across circuits in proportion to the rated capacity of
    /// each circuit's compressors. For example, 900 kW with circuit ratings of 200 and 100 kW (300
    /// total) gives 600 and 300 kW. If the total rating is zero, every duty is set to 0.
    /// </summary>
    [RelayCommand] private void DistributeCapacity()
    {
        double total = _topology.Compressors.Sum(c => PlantIntegrationGraphComposer.ResolveRatedCapacityKw(c.Model));
        foreach (var row in _basis.Circuits) row.CoolingDutyKw = total > 0 ? _basis.CoolingCapacityKw.GetValueOrDefault() * _topology.Compressors.Where(c => c.CircuitNumber == row.CircuitNumber).Sum(c => PlantIntegrationGraphComposer.ResolveRatedCapacityKw(c.Model)) / total : 0;
        Changed(nameof(DistributeCapacity));
    }
    /// <summary>
    /// Makes the sizing rows match the new topology. Rows for existing circuits and tank slots keep
    /// their entered values, new ones start at their defaults, and rows whose circuit or flash-tank
    /// slot is gone are removed. The condenser type is copied from the topology without raising
    /// CondenserTypeChanged.
    /// </summary>
    public void RefreshTopology(ProjectPlantTopologyDefinition topology)
    {
        _topology = topology;
        _basis.CondenserType = topology.CondenserType == PlantCondenserType.WaterCooled ? PlantTestCondenserType.WaterCooled : PlantTestCondenserType.AirCooled;
        _basis.Circuits.RemoveAll(r => !topology.Circuits.Any(c => c.Number == r.CircuitNumber));
        foreach (var circuit in topology.Circuits)
        {
            if (!_basis.Circuits.Any(r => r.CircuitNumber == circuit.Number)) _basis.Circuits.Add(new PlantTestCircuitSizing { CircuitNumber = circuit.Number });
            foreach (var tank in circuit.Economizers.Where(e => e.Type == "FlashTank")) if (!_basis.FlashTanks.Any(r => r.CircuitNumber == circuit.Number && r.Slot == tank.Slot)) _basis.FlashTanks.Add(new PlantTestFlashTankSizing { CircuitNumber = circuit.Number, Slot = tank.Slot });
        }
        // Tank rows are pruned after the add loop, so a slot that moved to a different circuit is
        // dropped under its old circuit number and re-added under its new one.
        _basis.FlashTanks.RemoveAll(r => !topology.Circuits.Any(c => c.Number == r.CircuitNumber && c.Economizers.Any(e => e.Type == "FlashTank" && e.Slot == r.Slot)));
        RebuildSizingRows();
        OnPropertyChanged(string.Empty);
    }
    public ProjectDesignBasis Capture() => ProjectSystemDesignService.Copy(_basis);
    /// <summary>
    /// Validates the inputs, throwing InvalidOperationException for entry errors or missing
    /// capacity or temperatures. Condenser temperatures are required only when the plant is
    /// water-cooled.
    /// </summary>
    public PlantTestPlan ToCalculationPlan()
    {
        if (InputErrorCount > 0) throw new InvalidOperationException("Correct the highlighted numeric entries before calculating or applying topology.");
        if (_basis.CoolingCapacityKw is null || _basis.EvaporatorEnteringCelsius is null || _basis.EvaporatorLeavingCelsius is null) throw new InvalidOperationException("Enter cooling capacity and both evaporator design temperatures.");
        if (IsWaterCooled && (_basis.CondenserEnteringCelsius is null || _basis.CondenserLeavingCelsius is null)) throw new InvalidOperationException("Enter both condenser water design temperatures.");
        // When every circuit duty is zero, which includes the case of no circuits at all, capacity
        // is distributed automatically first. That step goes through Changed and so overwrites
        // Status with the "Design changed" text.
        if (_basis.Circuits.All(c => c.CoolingDutyKw == 0)) DistributeCapacity();
        return ProjectSystemDesignService.CreateDesignPlan(_basis);
    }
    /// <summary>
    /// The plan is applied to the topology before the basis is rebuilt from the plan. The topology
    /// snapshot is then copied after Apply, so later fingerprints compare against the applied
    /// component values. Clearing the error flag here lets ReviewSummary report current values
    /// again.
    /// </summary>
    public void AcceptCalculation(PlantTestPlan plan, ProjectPlantTopologyDefinition topology, string summary)
    {
        PlantTestSystemDesign.Apply(plan, topology, false);
        _basis = ProjectSystemDesignService.FromPlan(plan);
        _reviewBasis = ProjectSystemDesignService.Copy(_basis);
        _reviewTopology = ProjectSystemDesignService.Copy(topology);
        _topology = topology;
        HasCalculationError = false;
        RebuildSizingRows();
        Status = summary;
        OnPropertyChanged(string.Empty);
    }
    /// <summary>
    /// Marks the calculation as failed. The review snapshot is left as it was.
    /// </summary>
    public void SetError(string message) { HasCalculationError = true; Status = message; OnPropertyChanged(nameof(HasCalculationError)); OnPropertyChanged(nameof(DisplayStatus)); OnPropertyChanged(nameof(ReviewSummary)); }
    public string DisplayStatus => PlantTestWorkspaceViewModel.FormatSizingSummary(Status, _units);
    public IReadOnlyList<PlantCondenserType> CondenserTypes { get; } = Enum.GetValues<PlantCondenserType>();
    public IReadOnlyList<PlantTestCircuitSizingDisplayItem> CircuitSizingDisplay { get; private set; } = Array.Empty<PlantTestCircuitSizingDisplayItem>();
    public IReadOnlyList<PlantTestFlashSizingDisplayItem> FlashTankSizingDisplay { get; private set; } = Array.Empty<PlantTestFlashSizingDisplayItem>();
    /// <summary>
    /// Recomputes the error flag from InputErrorCount, so an edit made after a failed calculation
    /// clears that failure unless numeric input errors remain. CallerMemberName supplies the edited
    /// property's name. DistributeCapacity instead rebuilds the rows, because circuit duties
    /// changed underneath them.
    /// </summary>
    private void Changed([CallerMemberName] string? property = null)
    {
        HasCalculationError = InputErrorCount > 0;
        Status = HasCalculationError ? "Correct the highlighted numeric entries before calculating or applying topology." : "Design changed. Calculate to refresh component values before applying the topology.";
        if (property == nameof(DistributeCapacity)) { RebuildSizingRows(); OnPropertyChanged(nameof(CircuitSizingDisplay)); }
        else if (property is not null) OnPropertyChanged(property);
        // Raises change notifications for the derived properties that depend on any input,
        // including the review state and visibility flags such as IsWaterCooled and HasFlashTanks.
        foreach (string changed in new[] { nameof(HasCalculationError), nameof(DisplayStatus), nameof(ReviewSummary), nameof(ReviewItems), nameof(NeedsRecalculation), nameof(HasDesignInputs), nameof(IsWaterCooled), nameof(HasFlashTanks) }) OnPropertyChanged(changed);
    }
    /// <summary>True when any design input has been entered.</summary>
    public bool HasDesignInputs => _basis.CoolingCapacityKw is not null || _basis.EvaporatorEnteringCelsius is not null || _basis.EvaporatorLeavingCelsius is not null || _basis.TotalElectricalPowerKw > 0 || _basis.EvaporatorVolumeFlowM3PerSecond > 0;
    /// <summary>
    /// Creates new display rows over the same sizing objects. Each row's callback routes edits back
    /// through Changed, so row edits also mark review items stale.
    /// </summary>
    void RebuildSizingRows()
    {
        CircuitSizingDisplay = _basis.Circuits.Select(r => new PlantTestCircuitSizingDisplayItem(r, _units, () => Changed(nameof(RebuildSizingRows)))).ToArray();
        FlashTankSizingDisplay = _basis.FlashTanks.Select(r => new PlantTestFlashSizingDisplayItem(r, _units, () => Changed(nameof(RebuildSizingRows)))).ToArray();
    }
    private bool Imperial => _units == SystemPointDisplayUnitSystem.Imperial;
    public void RefreshLabels() => OnPropertyChanged(string.Empty);
    private static string Label(string key, string fallback) => LocalizationResourceHelper.GetString("Integration_Design" + key, fallback);
    public string CapacityLabel => Label("Capacity", "Cooling capacity") + $" ({SystemPointDisplayFormatter.PowerSymbol(_units)})";
    double? Power(double? value) => value is null ? null : SystemPointDisplayFormatter.PowerFromKilowatts(value.Value, _units);
    public string EnteringLabel => Label("Entering", "Entering") + $" ({(Imperial ? "°F" : "°C")})";
    public string LeavingLabel => Label("Leaving", "Leaving") + $" ({(Imperial ? "°F" : "°C")})";
    public string FlowLabel => Label("Flow", "Calculated design flow") + $" ({SystemPointDisplayFormatter.MassFlowSymbol(_units)})";
    public string VolumeLabel => LocalizationResourceHelper.GetString("Engineering_KnownFlow", "Entered evaporator flow") + $" ({(Imperial ? "US GPM" : "L/s")})";
    public string CalculatedVolumeLabel => LocalizationResourceHelper.GetString("Engineering_CalculatedFlow", "Calculated evaporator flow") + $" ({(Imperial ? "US GPM" : "L/s")})";
    /// <summary>
    /// Converts calculated mass flow to volume flow in L/s or US GPM. For example, 40 kg/s at 1000
    /// kg/m³ gives 0.04 m³/s, or 40 L/s. A density that is not positive yields null.
    /// </summary>
    public double? CalculatedVolumeFlow => !(_basis.FluidDensityKgPerM3 > 0) ? null : _basis.EvaporatorFlowKgPerSecond / _basis.FluidDensityKgPerM3 * (Imperial ? GallonsPerMinutePerCubicMeterPerSecond : 1000);
    public string DensityLabel => Label("Density", "Density") + $" ({(Imperial ? "lb/ft³" : "kg/m³")})";
    public string HeatCapacityLabel => Label("HeatCapacity", "Heat capacity") + $" ({(Imperial ? "Btu/lb·°F" : "kJ/kg·K")})";
    public string SizingDutyLabel => CapacityLabel;
    public string SizingEffectLabel => Label("Effect", "Enthalpy difference h(out) − h(in)") + $" ({(Imperial ? "Btu/lb" : "kJ/kg")})";
    public string SizingLiquidFlowLabel => Label("Liquid", "Liquid outlet") + $" ({SystemPointDisplayFormatter.MassFlowSymbol(_units)})";
    public bool IsWaterCooled => CondenserType == PlantCondenserType.WaterCooled;
    /// <summary>Air-cooled design never has the flash-tank sizing table, even if input-collection arrays retain old slots.</summary>
    public bool HasFlashTanks => _basis.FlashTanks.Count > 0 && IsWaterCooled;
    /// <summary>
    /// Maps between the view's enum and the basis enum. Any value other than water-cooled is stored
    /// as air-cooled. The setter runs Changed before notifying CondenserTypeChanged listeners.
    /// </summary>
    public PlantCondenserType CondenserType { get => _basis.CondenserType == PlantTestCondenserType.WaterCooled ? PlantCondenserType.WaterCooled : PlantCondenserType.AirCooled; set { _basis.CondenserType = value == PlantCondenserType.WaterCooled ? PlantTestCondenserType.WaterCooled : PlantTestCondenserType.AirCooled; Changed(); CondenserTypeChanged?.Invoke(value); } }
    public string FluidName { get => _basis.Fluid.Name; set { _basis.Fluid.Name = value; Changed(); } }
    public double GlycolPercent { get => _basis.Fluid.GlycolPercent; set { _basis.Fluid.GlycolPercent = value; Changed(); } }
    public double? Capacity { get => Power(_basis.CoolingCapacityKw); set { _basis.CoolingCapacityKw = value is null ? null : SystemPointDisplayFormatter.PowerToKilowatts(value.Value, _units); Changed(); } }
    public double? EvaporatorEntering { get => Temperature(_basis.EvaporatorEnteringCelsius); set { _basis.EvaporatorEnteringCelsius = Celsius(value); Changed(); } }
    public double? EvaporatorLeaving { get => Temperature(_basis.EvaporatorLeavingCelsius); set { _basis.EvaporatorLeavingCelsius = Celsius(value); Changed(); } }
    public double? CondenserEntering { get => Temperature(_basis.CondenserEnteringCelsius); set { _basis.CondenserEnteringCelsius = Celsius(value); Changed(); } }
    public double? CondenserLeaving { get => Temperature(_basis.CondenserLeavingCelsius); set { _basis.CondenserLeavingCelsius = Celsius(value); Changed(); } }
    public double? EvaporatorFlow => Flow(_basis.EvaporatorFlowKgPerSecond); public double? CondenserFlow => Flow(_basis.CondenserFlowKgPerSecond);
    public double TotalElectrical { get => _basis.TotalElectricalPowerKw; set { _basis.TotalElectricalPowerKw = value; Changed(); } }
    public double FanPower { get => _basis.FanPowerKw; set { _basis.FanPowerKw = value; Changed(); } }
    public double OtherPower { get => _basis.OtherAuxiliaryPowerKw; set { _basis.OtherAuxiliaryPowerKw = value; Changed(); } }
    public bool AutomaticFlow
    {
        // A stored volume flow of zero means the flow is derived from duty and temperatures, not
        // entered.
        get => _basis.EvaporatorVolumeFlowM3PerSecond == 0;
        set
        {
            // Switching to manual entry seeds the volume flow from the current mass flow, or from
            // 1 kg/s when none has been calculated yet, divided by density. For example, 40 kg/s
            // at 1000 kg/m³ gives 0.04 m³/s. An already-entered value is kept.
            if (value) _basis.EvaporatorVolumeFlowM3PerSecond = 0;
            else if (_basis.EvaporatorVolumeFlowM3PerSecond == 0) _basis.EvaporatorVolumeFlowM3PerSecond = (_basis.EvaporatorFlowKgPerSecond ?? 1) / _basis.FluidDensityKgPerM3;
            Changed();
            OnPropertyChanged(nameof(VolumeFlow));
        }
    }
    public double VolumeFlow
    {
        // Stored m³/s is multiplied by 1000 for L/s, or by the GPM factor for imperial. For
        // example, 0.05 m³/s shows as 50 L/s or about 792.5 GPM.
        get => _basis.EvaporatorVolumeFlowM3PerSecond * (Imperial ? GallonsPerMinutePerCubicMeterPerSecond : 1000);
        set { _basis.EvaporatorVolumeFlowM3PerSecond = value * (Imperial ? CubicMetersPerSecondPerGallonPerMinute : 0.001); Changed(); OnPropertyChanged(nameof(AutomaticFlow)); }
    }
    public double Density
    {
        // Stored kg/m³ is shown as lb/ft³ in imperial. For example, 1000 kg/m³ shows as about
        // 62.43.
        get => _basis.FluidDensityKgPerM3 * (Imperial ? PoundsPerCubicFootPerKilogramPerCubicMeter : 1);
        set { _basis.FluidDensityKgPerM3 = value / (Imperial ? PoundsPerCubicFootPerKilogramPerCubicMeter : 1); Changed(); }
    }
    public double HeatCapacity
    {
        // Stored kJ/kg·K is divided by 4.1868 for Btu/lb·°F. For example, 4.1868 shows as 1.
        get => _basis.Fluid.HeatCapacityKjPerKgK / (Imperial ? KilojoulesPerKgKPerBtuPerLbF : 1);
        set { _basis.Fluid.HeatCapacityKjPerKgK = value * (Imperial ? KilojoulesPerKgKPerBtuPerLbF : 1); Changed(); }
    }
    public bool CalibrateCapacity
    {
        get => _basis.CalibrateCoolingCapacity;
        set { _basis.CalibrateCoolingCapacity = value; Changed(); }
    }
    double? Flow(double? value) => value is null ? null : SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(value.Value, _units);
    /// <summary>
    /// Celsius to Fahrenheit and back; for example, 7 °C shows as 44.6 °F. Null passes through as
    /// null in both directions.
    /// </summary>
    double? Temperature(double? value) => value is null ? null : Imperial ? value.Value * 1.8 + 32 : value;
    double? Celsius(double? value) => value is null ? null : Imperial ? (value.Value - 32) / 1.8 : value;
}
