/*
 * Derives design flows for a plant test from a test plan and writes them into a deep copy of the
 * topology. It returns that copy with a text summary of each result. The steps run in order: check
 * inputs, set evaporator and condenser water flows, rescale fan banks, size refrigerant flow per
 * circuit, balance flash tanks, then set condenser liquid outlet flow. That order matters because
 * circuit flows feed the flash tank balance, and flash tank injection feeds the condenser outlet.
 * The source topology is not edited, but the plan's sizing rows are added to and overwritten.
 */
using System.Text.Json;
using TelteRex.Models;
namespace TelteRex.Services;
internal static class PlantTestDesignCalculator
{
    /// <summary>
    /// Cubic metres per second in one US gallon per minute (3.785411784 L divided by 60 s).
    /// </summary>
    internal const double UsGpmToM3PerSecond = 0.0000630901964;
    public static PlantTestDesignCalculation Calculate(PlantTestPlan plan, ProjectPlantTopologyDefinition source)
    {
        // A JSON round trip makes a deep copy, so every later edit lands on the draft and not on
        // the caller's topology.
        var draft = JsonSerializer.Deserialize<ProjectPlantTopologyDefinition>(JsonSerializer.Serialize(source))!;
        var d = plan.Design; var s = d.Sizing; double cp = plan.Fluid.HeatCapacityKjPerKgK;
        Positive(d.FullLoadCapacityKw, "Cooling capacity"); Positive(cp, "Fluid heat capacity");
        // Limits heat capacity to 2–5 and glycol to 0–70%. The finiteness check also rejects a NaN
        // glycol value, which the range pattern alone would let through.
        if (cp is < 2 or > 5 || !double.IsFinite(plan.Fluid.GlycolPercent) || plan.Fluid.GlycolPercent is < 0 or > 70)
            throw new InvalidOperationException("Use a fluid heat capacity from 2 to 5 kJ/(kg·K) and a glycol concentration from 0 to 70%.");
        // Entering must be above leaving. For example, 12 °C in and 7 °C out gives 5 K.
        Positive(d.EvaporatorEnteringCelsius - d.EvaporatorLeavingCelsius, "Evaporator temperature difference");
        Positive(s.WaterDensityKgPerM3, "Fluid density");
        NonNegative(s.TotalElectricalPowerKw, "Total electrical power"); NonNegative(s.FanPowerKw, "Fan power"); NonNegative(s.OtherAuxiliaryPowerKw, "Other auxiliary power");
        NonNegative(s.EvaporatorFlowUsGpm, "Evaporator US GPM");
        // Compressor power is whatever remains after fans and auxiliaries. For example, 100 − 8 −
        // 2 = 90 kW.
        double compressorPower = s.TotalElectricalPowerKw - s.FanPowerKw - s.OtherAuxiliaryPowerKw;
        if (compressorPower < 0) throw new InvalidOperationException("Total electrical power must include fans and other auxiliaries.");
        // kW divided by kJ/(kg·K) times K gives kg/s. For example, 500 / (4.18 × 5) ≈ 23.92 kg/s.
        double evaporatorByDt = d.FullLoadCapacityKw / (cp * (d.EvaporatorEnteringCelsius - d.EvaporatorLeavingCelsius));
        // With no GPM entered, the capacity/ΔT flow is used directly, so the ratio check below
        // always passes.
        double evaporatorMassFlow = s.EvaporatorFlowUsGpm > 0
            ? s.EvaporatorFlowUsGpm * UsGpmToM3PerSecond * s.WaterDensityKgPerM3
            : evaporatorByDt;
        // Entered flow must stay within 10% of the heat balance. For example, 380 GPM × 6.309e-5 ×
        // 1000 ≈ 23.97 kg/s, a ratio of about 1.002, which is accepted.
        if (Math.Abs(evaporatorMassFlow / evaporatorByDt - 1) > .1)
            throw new InvalidOperationException($"Entered GPM implies {evaporatorMassFlow / evaporatorByDt * d.FullLoadCapacityKw:0.##} kW, more than 10% from design capacity. Correct flow, capacity, or temperatures.");
        // Throws if the draft has no evaporator water system or its minimum flow is above this
        // flow.
        Confirm("Evaporator", evaporatorMassFlow);
        // The top-level confirmation now refers to the evaporator's confirmation object.
        draft.WaterConfirmation = draft.WaterSystems.Single(w => w.Id == "Evaporator").Confirmation;
        var lines = new List<string> { $"Evaporator: {evaporatorMassFlow:0.###} kg/s; capacity/ΔT calculation: {evaporatorByDt:0.###} kg/s. Compressor electrical budget: {compressorPower:0.###} kW." };
        if (draft.CondenserType == PlantCondenserType.WaterCooled)
        {
            Positive(compressorPower, "Compressor electrical power for condenser heat balance");
            Positive(d.CondenserLeavingCelsius - d.CondenserEnteringCelsius, "Condenser temperature rise");
            // The condenser rejects cooling load plus compressor input, using the same cp and the
            // condenser rise. For example, (500 + 90) / (4.18 × 5) ≈ 28.23 kg/s.
            double q = (d.FullLoadCapacityKw + compressorPower) / (cp * (d.CondenserLeavingCelsius - d.CondenserEnteringCelsius));
            Confirm("Condenser", q); lines.Add($"Condenser: {q:0.###} kg/s, assuming compressor input heat enters the refrigerant and auxiliary heat is external.");
        }
        // With total power entered but fan power zero, every bank's rating is set to zero.
        if (s.TotalElectricalPowerKw > 0 || s.FanPowerKw > 0)
        {
            if (s.FanPowerKw > 0 && draft.FanBanks.Count == 0) throw new InvalidOperationException("Fan power was entered but the topology has no fan banks.");
            double original = draft.FanBanks.Sum(b => b.RatedBankPowerKw);
            // Keeps each bank's share of the old total, or splits evenly when all are zero. For
            // example, banks of 3 and 1 kW with 8 kW entered become 6 and 2 kW.
            foreach (var bank in draft.FanBanks) bank.RatedBankPowerKw = s.FanPowerKw * (original > 0 ? bank.RatedBankPowerKw / original : 1.0 / draft.FanBanks.Count);
            lines.Add($"Fan banks: {s.FanPowerKw:0.###} kW total.");
        }
        // This check applies only when some circuit has an entered refrigerating effect.
        if (s.Circuits.Any(r => r.RefrigeratingEffectKjPerKg > 0) && Math.Abs(s.Circuits.Sum(r => r.CoolingDutyKw) / d.FullLoadCapacityKw - 1) > .03)
            throw new InvalidOperationException("Circuit cooling duties must sum to the plant design capacity within 3%.");
        double compressorRated = draft.Compressors.Sum(c => PlantIntegrationGraphComposer.ResolveRatedCapacityKw(c.Model));
        // Zero means no calibration scale, either because it is off or because the compressors
        // report no rated capacity.
        double capacityScale = s.CalibrateCoolingCapacity && compressorRated > 0 ? d.FullLoadCapacityKw / compressorRated : 0;
        foreach (var circuit in draft.Circuits)
        {
            // Adds a blank sizing row for each topology circuit and flash tank slot that lacks
            // one. These rows are added to the plan itself.
            if (!s.Circuits.Any(r => r.CircuitNumber == circuit.Number)) s.Circuits.Add(new PlantTestCircuitSizing { CircuitNumber = circuit.Number });
            foreach (var tank in circuit.Economizers.Where(e => e.Type == "FlashTank")) if (!s.FlashTanks.Any(r => r.CircuitNumber == circuit.Number && r.Slot == tank.Slot)) s.FlashTanks.Add(new PlantTestFlashTankSizing { CircuitNumber = circuit.Number, Slot = tank.Slot });
        }
        foreach (var row in s.Circuits)
        {
            NonNegative(row.RefrigeratingEffectKjPerKg, "Refrigerating effect");
            // Throws if a sizing row names a circuit that is absent from the topology.
            var circuit = draft.Circuits.Single(c => c.Number == row.CircuitNumber);
            var compressors = draft.Compressors.Where(c => c.CircuitNumber == circuit.Number).ToArray();
            // Reset first, so circuits without compressors keep zero flow and are skipped by the
            // flash tank and condenser steps.
            row.DesignFlowKgPerSecond = 0;
            if (compressors.Length == 0) { lines.Add($"Circuit {circuit.Number}: unchanged; no compressors assigned."); continue; }
            double totalCircuitRated = compressors.Sum(c => PlantIntegrationGraphComposer.ResolveRatedCapacityKw(c.Model));
            if (row.RefrigeratingEffectKjPerKg > 0)
            {
                Positive(row.CoolingDutyKw, "Circuit cooling duty");
                // Splits duty divided by effect by rated-capacity share. For example, 250 kW / 160
                // kJ/kg = 1.5625 kg/s; compressors rated 2:1 get about 1.042 and 0.521.
                foreach (var c in compressors) c.MainLiquidDesignMassFlowKgPerSecond = row.CoolingDutyKw / row.RefrigeratingEffectKjPerKg * PlantIntegrationGraphComposer.ResolveRatedCapacityKw(c.Model) / totalCircuitRated;
            }
            else
            {
                // Without an entered effect, each compressor's flow is its model base capacity
                // divided by its refrigerant's specific refrigeration effect.
                foreach (var c in compressors) c.MainLiquidDesignMassFlowKgPerSecond = PlantIntegrationGraphComposer.ResolveDesignBaseCapacityKw(c, draft.CondenserType == PlantCondenserType.WaterCooled, capacityScale) / PlantIntegrationGraphComposer.ResolveSpecificRefrigerationEffect([c.Refrigerant]);
            }
            double totalCircuit = compressors.Sum(c => c.MainLiquidDesignMassFlowKgPerSecond);
            row.DesignFlowKgPerSecond = totalCircuit;
            // Enabled levels monitored at the evaporator are rescaled to the circuit total, in
            // proportion to their old flows or split evenly.
            var condenserValves = circuit.CondenserLevels.Where(l => l.Enabled && l.MonitoringLocation == "Evaporator").ToArray();
            double condenserInitial = condenserValves.Sum(l => l.DesignMassFlowKgPerSecond);
            foreach (var l in condenserValves) l.DesignMassFlowKgPerSecond = totalCircuit * (condenserInitial > 0 ? l.DesignMassFlowKgPerSecond / condenserInitial : 1.0 / condenserValves.Length);
            if (circuit.Evaporator.Enabled) circuit.Evaporator.DesignMassFlowKgPerSecond = totalCircuit;
            lines.Add($"Circuit {circuit.Number}: evaporator liquid {totalCircuit:0.###} kg/s ({(row.RefrigeratingEffectKjPerKg > 0 ? "entered enthalpy difference" : "configured simulation model at full load")}).");
        }
        foreach (var row in s.FlashTanks)
        {
            NonNegative(row.LiquidOutletKgPerSecond, "Flash tank liquid outlet flow");
            if (!double.IsFinite(row.VaporMassFraction) || row.VaporMassFraction < 0 || row.VaporMassFraction >= 1)
                throw new InvalidOperationException("Flash vapor mass fraction must be from 0 to less than 1; obtain it from the refrigerant enthalpy balance.");
            // Cleared results stay zero for tanks skipped below.
            row.InletKgPerSecond = row.CalculatedLiquidOutletKgPerSecond = row.CalculatedInjectionKgPerSecond = 0;
            var compressors = draft.Compressors.Where(c => c.CircuitNumber == row.CircuitNumber).ToArray();
            double liquid = row.LiquidOutletKgPerSecond;
            // A missing outlet flow is derived only when the circuit got a design flow above.
            if (liquid == 0 && s.Circuits.Any(c => c.CircuitNumber == row.CircuitNumber && c.DesignFlowKgPerSecond > 0))
            {
                // Sums the flows of compressors whose main liquid path maps to this tank's slot.
                liquid = compressors.Where(c => PlantMainLiquidPathTypes.Slot(c.MainLiquidPath) == row.Slot).Sum(c => c.MainLiquidDesignMassFlowKgPerSecond);
                var outputs = draft.Circuits.Single(c => c.Number == row.CircuitNumber).CondenserLevels
                    .Where(l => l.Enabled && l.MonitoringLocation == "Condenser")
                    .SelectMany(l => l.DownstreamValveGroup.Valves)
                    .Where(v => v.Enabled)
                    .Select(v => v.RouteDestination)
                    .Distinct().ToArray();
                // When every enabled condenser-level valve routes to this tank, flow from
                // compressors with path "NotUsed" also passes through it.
                if (outputs.Length == 1 && outputs[0] == "FlashTank" + row.Slot)
                    liquid += compressors.Where(c => c.MainLiquidPath == "NotUsed").Sum(c => c.MainLiquidDesignMassFlowKgPerSecond);
            }
            if (liquid <= 0) { lines.Add($"C{row.CircuitNumber} flash tank {row.Slot}: unchanged; assign its main liquid path or enter liquid outlet flow."); continue; }
            double injection = compressors.Where(c => PlantInterstageSourceTypes.Slot(c.InterstageConnection.Source) == row.Slot).Sum(c => c.InterstageConnection.DesignInjectionMassFlowKgPerSecond);
            NonNegative(injection, "Flash tank design injection flow");
            // With an entered outlet or a vapor fraction, inlet = liquid / (1 − x); for example, 2
            // / (1 − 0.2) = 2.5 kg/s. Otherwise inlet is liquid plus the compressors' design
            // injection.
            row.InletKgPerSecond = row.LiquidOutletKgPerSecond > 0 || row.VaporMassFraction > 0 ? liquid / (1 - row.VaporMassFraction) : liquid + injection;
            row.CalculatedLiquidOutletKgPerSecond = liquid;
            // Injection is the vapor share of the inlet, or the entered injection in the second
            // case.
            row.CalculatedInjectionKgPerSecond = row.InletKgPerSecond - liquid;
            draft.Circuits.Single(c => c.Number == row.CircuitNumber).Economizers.Single(e => e.Slot == row.Slot).FlashTank.DesignMassFlowKgPerSecond = row.InletKgPerSecond;
            lines.Add($"C{row.CircuitNumber} flash tank {row.Slot}: inlet {row.InletKgPerSecond:0.###} kg/s = liquid outlet {liquid:0.###} kg/s + injection {row.CalculatedInjectionKgPerSecond:0.###} kg/s. Shared valve design scale: {row.InletKgPerSecond:0.###} kg/s; downstream effective opening: {100 * liquid / row.InletKgPerSecond:0.##}%.");
        }
        foreach (var circuit in draft.Circuits)
        {
            // Only circuits with a positive design flow qualify. Duplicate rows for one circuit
            // throw.
            var row = s.Circuits.SingleOrDefault(r => r.CircuitNumber == circuit.Number && r.DesignFlowKgPerSecond > 0);
            var condenserValves = circuit.CondenserLevels.Where(l => l.Enabled && l.MonitoringLocation == "Condenser").ToArray();
            if (row is null || condenserValves.Length == 0) continue;
            var tanks = circuit.Economizers.Where(e => e.Type == "FlashTank").ToArray();
            // Skips the circuit if it has a heat-exchanger economizer or any flash tank without a
            // computed inlet.
            if (draft.Compressors.Any(c => c.CircuitNumber == circuit.Number && c.HeatExchangerEconomizer is not null) || tanks.Any(t => !s.FlashTanks.Any(f => f.CircuitNumber == circuit.Number && f.Slot == t.Slot && f.InletKgPerSecond > 0)))
            { lines.Add($"Circuit {circuit.Number} condenser inventory flow unchanged: economizer injection mass flow is needed in addition to evaporator refrigerant flow."); continue; }
            // The condenser must supply the evaporator flow plus the flash gas injected. For
            // example, 1.5625 + 0.5 = 2.0625 kg/s.
            double condensateOut = row.DesignFlowKgPerSecond + s.FlashTanks.Where(f => f.CircuitNumber == circuit.Number).Sum(f => f.CalculatedInjectionKgPerSecond);
            double initial = condenserValves.Sum(l => l.DesignMassFlowKgPerSecond);
            foreach (var l in condenserValves) l.DesignMassFlowKgPerSecond = condensateOut * (initial > 0 ? l.DesignMassFlowKgPerSecond / initial : 1.0 / condenserValves.Length);
            lines.Add($"Circuit {circuit.Number} condenser liquid outlet: {condensateOut:0.###} kg/s.");
        }
        // Cleared unless calibration is requested, so a copied value never carries over.
        draft.DesignCoolingCapacityKw = 0;
        if (s.CalibrateCoolingCapacity)
        {
            if (draft.Compressors.Count == 0) throw new InvalidOperationException("Add compressors before calibrating capacity.");
            draft.DesignCoolingCapacityKw = d.FullLoadCapacityKw;
            lines.Add($"Generated cooling model calibrated to {d.FullLoadCapacityKw:0.###} kW with all {draft.Compressors.Count} compressors at 100% and design economizer gain.");
        }
        return new(draft, string.Join(Environment.NewLine, lines));
        void Confirm(string id, double massFlow)
        {
            var water = draft.WaterSystems.SingleOrDefault(w => w.Id == id) ?? throw new InvalidOperationException("Configure the " + id + " water system first.");
            if (water.Confirmation.MinimumFlowKgPerSecond > massFlow) throw new InvalidOperationException(id + " minimum flow exceeds the calculated design flow. Correct its minimum-flow setting.");
            // The analog full scale is set equal to the design flow.
            water.Confirmation.NormalFlowKgPerSecond = massFlow; water.Confirmation.AnalogFullScaleKgPerSecond = massFlow; water.Confirmation.WaterHeatCapacityKjPerKgK = cp;
        }
    }
    /// <summary>
    /// Rejects NaN, infinities, zero and negatives, with the given name in the message.
    /// </summary>
    private static void Positive(double value, string name) { if (!double.IsFinite(value) || value <= 0) throw new InvalidOperationException(name + " must be finite and greater than zero."); }
    /// <summary>
    /// Rejects NaN, infinities and negatives, but allows zero.
    /// </summary>
    private static void NonNegative(double value, string name) { if (!double.IsFinite(value) || value < 0) throw new InvalidOperationException(name + " must be finite and non-negative."); }
}
