/*
 * Runs a scripted end-to-end check of plant design sizing, reporting each result through the
 * supplied callback as a name, a pass flag and a detail string. It rebuilds the live topology as a
 * 400-ton, four-compressor, two-circuit air-cooled plant and runs the design calculator on it. It
 * then applies the calculated topology, validates it and compares it with the saved project design
 * basis. The same figures go through the Configurator design editor and the Plant Test workspace
 * to check unit conversion and review state. Later steps reuse objects mutated by earlier ones, so
 * the order of the statements matters.
 */
using TelteRex.Models;
using TelteRex.ViewModels;
using System.Text.Json;
namespace TelteRex.Services;
public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    /// <summary>
    /// Each call to add records one check: a label, whether it passed, and detail text for the
    /// report.
    /// </summary>
    private void ValidateDesignSizing(Action<string,bool,string> add)
    {
        // The refrigerant checks run first because everything below overwrites the shared topology
        // they would otherwise see.
        ValidateRefrigerantSizing(add);
        var topology=_topology.Current;
        // Starting air-cooled with no condenser water loop or towers keeps the condenser heat
        // balance out of the first calculation.
        topology.CondenserType=PlantCondenserType.AirCooled;
        topology.WaterSystems.RemoveAll(w=>w.Id=="Condenser");
        topology.CoolingTowers.Clear();
        topology.Compressors=Enumerable.Range(1,4).Select(n=>new ProjectPlantCompressorDefinition{Number=n,StableDeviceId=$"compressor-{n}",Model="TTS300",Refrigerant="R134a",CircuitNumber=n<=2?1:2,HeatExchangerEconomizer=new(){Settings=new(){CapacityGainAtFullOpenPercent=10,StepperCommandPointId=$"compressor-{n}/points/Stepper2"}}}).ToList();
        topology.CircuitCount=2;topology.Circuits=Enumerable.Range(1,2).Select(n=>new ProjectRefrigerantCircuitDefinition{Number=n}).ToList();
        topology.FanBanks=Enumerable.Range(1,4).Select(n=>new ProjectFanBankDefinition{Number=n,CircuitNumber=n<=2?1:2}).ToList();
        // 1406.741 kW is 400 TR, and 31.11→23.33 °C is 88→74 °F, a 14 °F evaporator drop.
        var plan=new PlantTestPlan{Design=new(){FullLoadCapacityKw=1406.74113682668,EvaporatorEnteringCelsius=31.11111111111111,EvaporatorLeavingCelsius=23.333333333333332,Sizing=new(){TotalElectricalPowerKw=450,FanPowerKw=60,EvaporatorFlowUsGpm=689,CalibrateCoolingCapacity=true}}};
        // The source topology is serialized before calculating so the check below can show that
        // Calculate leaves its input untouched and returns a separate topology.
        string before=JsonSerializer.Serialize(topology);var calculated=PlantTestDesignCalculator.Calculate(plan,topology);var evaporator=calculated.Topology.WaterSystems.Single(w=>w.Id=="Evaporator").Confirmation;
        // 689 US GPM of water must come out as 43.46914532 kg/s of evaporator flow.
        add("400 ton sizing converts 689 US GPM and preserves source topology",Math.Abs(evaporator.NormalFlowKgPerSecond-43.46914532)<.00001 && before==JsonSerializer.Serialize(topology),calculated.Summary);
        // The fan budget is split evenly, 60 kW / 4 banks = 15 kW, and the compressor share is 450
        // − 60 = 390 kW.
        add("450 kW includes 60 kW fans; four equal banks receive 15 kW",calculated.Topology.FanBanks.All(b=>b.RatedBankPowerKw==15)&&calculated.Summary.Contains("390 kW"),calculated.Summary);
        // The plan is validated against the original topology, which never received the calculated
        // values, so both "not applied" diagnostics are expected.
        var preflight=_plans.Validate(plan,null,null,topology,true);add("Preflight rejects unapplied cooling and fan design",preflight.Diagnostics.Any(d=>d.Code=="SystemCoolingDesignNotApplied")&&preflight.Diagnostics.Any(d=>d.Code=="SystemFanDesignNotApplied"),"A calculated preview alone is not activation.");
        // Only after Apply does validation against the calculated topology have to come back free
        // of sizing diagnostics.
        PlantTestSystemDesign.Apply(plan,calculated.Topology,true);
        var applied=_plans.Validate(plan,null,null,calculated.Topology,true);add("Applied design clears cooling, fan and water sizing diagnostics",!applied.Diagnostics.Any(d=>d.Code is "SystemCoolingDesignNotApplied" or "SystemFanDesignNotApplied" or "SystemWaterDesignNotApplied" or "SystemCoolingDesignMismatch"),"The activated values match the requested sizing inputs.");
        // The clone stands in for a save/load round trip; roundTrip is reused later as a clean
        // copy taken before the plan is edited.
        var roundTrip=_plans.Clone(plan);add("Test plan round trip retains design calculation inputs",roundTrip.Design.Sizing.TotalElectricalPowerKw==450&&roundTrip.Design.Sizing.FanPowerKw==60&&roundTrip.Design.Sizing.EvaporatorFlowUsGpm==689&&roundTrip.Design.Sizing.CalibrateCoolingCapacity,"450/60 kW, 689 US GPM, cooling calibration retained.");
        // Summing each cooling block's rated capacity × 1.1 (the 10% economizer gain) must give
        // exactly the design capacity. With one of four equal compressors off (×0.75) the plant
        // must fall below 95% of design. The second half applies the topology through a fresh
        // service to check that the calibrated rating is kept.
        var graph=new PlantIntegrationGraphComposer().Compose(calculated.Topology);var fourStaged=graph.Nodes.Where(n=>n.BlockType=="CoolingContribution").Sum(n=>n.Parameters["RatedCapacityKw"]*1.1);var threeStaged=fourStaged*.75;add("All four compressors are needed for calibrated design capacity",Math.Abs(fourStaged-plan.Design.FullLoadCapacityKw)<.000001&&threeStaged<plan.Design.FullLoadCapacityKw*.95,$"four={fourStaged}; three={threeStaged}");var applier=new PlantIntegrationTopologyService();var save=applier.Apply(calculated.Topology);add("Calibrated rating survives topology normalization and clone",save.Succeeded&&applier.Current.DesignCoolingCapacityKw==plan.Design.FullLoadCapacityKw,string.Join(";",save.Diagnostics.Select(d=>d.Message)));
        // sizing is the plan's own object, so these rows change plan directly; each circuit takes
        // half the duty.
        var sizing=plan.Design.Sizing;sizing.Circuits=[new(){CircuitNumber=1,CoolingDutyKw=plan.Design.FullLoadCapacityKw/2,RefrigeratingEffectKjPerKg=150},new(){CircuitNumber=2,CoolingDutyKw=plan.Design.FullLoadCapacityKw/2,RefrigeratingEffectKjPerKg=150}];
        topology.Circuits[0].Evaporator.Enabled=true;calculated=PlantTestDesignCalculator.Calculate(plan,topology);
        // Mass flow = duty / refrigerating effect: (1406.741/2) / 150 = 1406.741 / 300 ≈ 4.689
        // kg/s.
        add("Refrigerant sizing uses supplied enthalpy difference",Math.Abs(calculated.Topology.Circuits[0].Evaporator.DesignMassFlowKgPerSecond-(plan.Design.FullLoadCapacityKw/300))<.00000001,calculated.Summary);
        // sizingWithFlash is the same object as sizing, so the flash tank rows are added alongside
        // the circuit rows.
        topology.CondenserType=PlantCondenserType.WaterCooled;var flashCircuit=topology.Circuits[0];flashCircuit.Economizers=[new(){Slot="A",Type="FlashTank"}];var sizingWithFlash=plan.Design.Sizing;sizingWithFlash.FlashTanks=[new(){CircuitNumber=1,Slot="A",LiquidOutletKgPerSecond=4,VaporMassFraction=.2}];
        // Switching back to water-cooled needs condenser temperatures and a Condenser water
        // system; the system is added only if missing, so nothing is duplicated.
        plan.Design.CondenserEnteringCelsius=30;plan.Design.CondenserLeavingCelsius=35;if(!topology.WaterSystems.Any(w=>w.Id=="Condenser"))topology.WaterSystems.Add(new(){Id="Condenser"});
        calculated=PlantTestDesignCalculator.Calculate(plan,topology);
        // Water rejection flow × 4.186 × 5 K must equal cooling plus the 390 kW compressor power,
        // with fan power left out. The flash tank inlet is liquid outlet / (1 − vapor fraction) =
        // 4 / 0.8 = 5 kg/s.
        double rejectionFlow=calculated.Topology.WaterSystems.Single(w=>w.Id=="Condenser").Confirmation.NormalFlowKgPerSecond;add("Condenser heat balance excludes external fan power and flash inlet conserves mass",Math.Abs(rejectionFlow*4.186*5-plan.Design.FullLoadCapacityKw-390)<.000001&&calculated.Topology.Circuits[0].Economizers[0].FlashTank.DesignMassFlowKgPerSecond==5,calculated.Summary);
        // This leaves 60 GPM in plan; later steps use roundTrip or the calculated topology rather
        // than plan.
        plan.Design.Sizing.EvaporatorFlowUsGpm=60;bool invalid=false;try{_=PlantTestDesignCalculator.Calculate(plan,topology);}catch(InvalidOperationException){invalid=true;}
        add("Inconsistent GPM cannot be staged",invalid,"60 GPM rejected against 400 tons and 14°F delta.");
        // The hash of the captured SI basis is taken while Imperial is shown, so the next check
        // can show that a unit switch does not change it.
        var editor=new SystemDesignEditorViewModel();var basis=ProjectSystemDesignService.FromPlan(roundTrip);editor.Load(basis,calculated.Topology,SystemPointDisplayUnitSystem.Imperial);var basisHash=ProjectSystemDesignService.Hash(editor.Capture());
        // 1406.741 kW reads as 400 TR, 31.11 °C as 88 °F, and a density of 62.428 lb/ft³ equals
        // 1000 kg/m³.
        add("Configurator design editor converts Imperial inputs without changing stored SI values",Math.Abs(editor.Capacity!.Value-400)<.00001&&Math.Abs(editor.EvaporatorEntering!.Value-88)<.00001&&Math.Abs(editor.VolumeFlow-689)<.000001&&Math.Abs(editor.Density-62.427960576)<.000001,$"capacity={editor.Capacity}; inlet={editor.EvaporatorEntering}; GPM={editor.VolumeFlow}");
        editor.SetUnits(SystemPointDisplayUnitSystem.Metric);add("Configurator unit switching preserves the canonical design",basisHash==ProjectSystemDesignService.Hash(editor.Capture())&&Math.Abs(editor.VolumeFlow-43.4691453196)<.000001,"SI basis is unchanged.");
        // Condenser temperatures are entered here because the basis from roundTrip has none. After
        // AcceptCalculation nothing should need recalculating, yet at least one item stays "Not
        // sized".
        var reviewed=new SystemDesignEditorViewModel();reviewed.Load(ProjectSystemDesignService.FromPlan(roundTrip),calculated.Topology,SystemPointDisplayUnitSystem.Metric);reviewed.CondenserEntering=30;reviewed.CondenserLeaving=35;var calculationPlan=reviewed.ToCalculationPlan();var calculation=PlantTestDesignCalculator.Calculate(calculationPlan,calculated.Topology);reviewed.AcceptCalculation(calculationPlan,calculation.Topology,calculation.Summary);add("Calculation marks reviewed design results current without certifying unsized refrigerant branches",!reviewed.NeedsRecalculation&&reviewed.ReviewItems.Any(item=>item.State=="Not sized"),reviewed.ReviewSummary);
        // Compressor electrical power feeds the condenser heat balance, so only the electrical and
        // condenser reviews should be marked stale.
        reviewed.TotalElectrical=460;add("Electrical changes invalidate condenser and electrical results but retain evaporator and cooling reviews",reviewed.ReviewItems.Single(item=>item.Key=="electrical").NeedsCalculation&&reviewed.ReviewItems.Single(item=>item.Key=="condenser").NeedsCalculation&&!reviewed.ReviewItems.Single(item=>item.Key=="evaporator").NeedsCalculation&&!reviewed.ReviewItems.Single(item=>item.Key=="capacity").NeedsCalculation,reviewed.ReviewSummary);
        // The edit goes through the display row that the grid binds to. The collection instance
        // must stay the same so the grid's binding is not broken.
        var initialCircuitRows=reviewed.CircuitSizingDisplay;initialCircuitRows[0].RefrigeratingEffect=150;add("Refrigerant row edits invalidate review without replacing the active row collection",reviewed.ReviewItems.Single(item=>item.Key=="circuit:1").NeedsCalculation&&ReferenceEquals(initialCircuitRows,reviewed.CircuitSizingDisplay),"DataGrid edits notify the review immediately.");
        // The error count is reset to zero after the check so later steps are not blocked by the
        // simulated bad input.
        var reviewStates=string.Join(";",reviewed.ReviewItems.Select(item=>item.State));reviewed.SetUnits(SystemPointDisplayUnitSystem.Imperial);add("Unit changes preserve calculation review state",reviewStates==string.Join(";",reviewed.ReviewItems.Select(item=>item.State)),reviewed.ReviewSummary);reviewed.SetInputErrorCount(1);bool blockedInput=false;try{reviewed.ToCalculationPlan();}catch(InvalidOperationException){blockedInput=true;}reviewed.SetInputErrorCount(0);add("Invalid numeric entries cannot reuse an old parsed value for calculation",blockedInput,"The same prerequisite runs before Apply topology.");
        // Working on a clone keeps calculationPlan intact for the next step. The input topology
        // still carries 15 kW banks and a calibrated rating, and both must drop to zero.
        var zeroFan=_plans.Clone(calculationPlan);zeroFan.Design.Sizing.FanPowerKw=0;zeroFan.Design.Sizing.CalibrateCoolingCapacity=false;var withoutFans=PlantTestDesignCalculator.Calculate(zeroFan,calculation.Topology);add("Zero fan budget and disabled calibration clear previous derived ratings",withoutFans.Topology.FanBanks.All(f=>f.RatedBankPowerKw==0)&&withoutFans.Topology.DesignCoolingCapacityKw==0,withoutFans.Summary);
        // edited is a copy of the saved basis. Setting 60 kg/s makes the saved design disagree
        // with the components even though they still match 689 GPM.
        var staleProject=new SystemIntegrationProjectPackage{PlantTopology=calculation.Topology};PlantTestSystemDesign.Apply(calculationPlan,calculation.Topology,false);ProjectSystemDesignService.CaptureTest(staleProject,calculationPlan,true);var reviewedDiagnostics=ProjectSystemDesignService.CheckTopologyConsistency(staleProject);add("Unified design review accepts the calculated shared basis and component values",reviewedDiagnostics.Count==0,string.Join(";",reviewedDiagnostics.Select(d=>d.Message)));var edited=ProjectSystemDesignService.Copy(staleProject.SystemDesign.Basis);edited.EvaporatorFlowKgPerSecond=60;ProjectSystemDesignService.Update(staleProject.SystemDesign,edited,"Edited saved draft");add("Unified validation rejects stale saved flow even when component flow still matches GPM",ProjectSystemDesignService.CheckTopologyConsistency(staleProject).Any(d=>d.Code=="SystemDesignNotStaged"),"Saved design and components must agree.");
        // edited is changed cumulatively: fan power stays at zero when the entering temperature is
        // cleared, and the incomplete diagnostic must still be the one reported.
        edited.EvaporatorFlowKgPerSecond=calculationPlan.Design.EvaporatorFlowKgPerSecond;edited.FanPowerKw=0;ProjectSystemDesignService.Update(staleProject.SystemDesign,edited,"Zero fan input");add("Unified validation rejects old fan ratings after the budget becomes zero",ProjectSystemDesignService.CheckTopologyConsistency(staleProject).Any(d=>d.Code=="SystemDesignNotStaged"),"Zero is a real design value.");edited.EvaporatorEnteringCelsius=null;ProjectSystemDesignService.Update(staleProject.SystemDesign,edited,"Incomplete draft");add("Incomplete designs get an actionable prerequisite instead of a stale calculation",ProjectSystemDesignService.CheckTopologyConsistency(staleProject).Any(d=>d.Code=="SystemDesignIncomplete"),"Complete design temperatures in Configurator.");
        var testEditor=new PlantTestWorkspaceViewModel(_plans,_runner,new ValidationLicense("SystemIntegration","EngineeringTuning"),_localization,_topology);
        // Counts are read right after construction, before any plan or provider is set.
        add("New Plant Test starts without an internal example timeline",testEditor.Phases.Count==0&&testEditor.AcceptanceCriteria.Count==0,"No sample plan is loaded by the editor constructor.");
        // The provider supplies the project design to NewTest. AddPhase is the only source of
        // phases, so exactly one is expected.
        var scenarioPackage=new SystemIntegrationProjectPackage{SystemDesign=new()};ProjectSystemDesignService.CaptureTest(scenarioPackage,roundTrip,true);testEditor.SystemProjectProvider=()=>scenarioPackage;testEditor.NewTestCommand.Execute(null);testEditor.AddPhaseCommand.Execute(null);var captured=testEditor.CaptureProjectPlan();
        add("New test inherits project design and creates only user-added phases",captured.Phases.Count==1&&captured.AcceptanceCriteria.Count==0&&captured.Design.FullLoadCapacityKw==roundTrip.Design.FullLoadCapacityKw&&Math.Abs(captured.Design.EvaporatorFlowKgPerSecond-43.4691453196)<.000001,$"phases={captured.Phases.Count}; cooling={captured.Design.FullLoadCapacityKw}; flow={captured.Design.EvaporatorFlowKgPerSecond}");
        // Copy and Update change the saved basis, and RefreshSystemDesign must pull the new 1500
        // kW in without resetting the phases.
        var revised=ProjectSystemDesignService.Copy(scenarioPackage.SystemDesign.Basis);revised.CoolingCapacityKw=1500;ProjectSystemDesignService.Update(scenarioPackage.SystemDesign,revised,"Configurator edit");testEditor.RefreshSystemDesign(scenarioPackage);
        add("Revising Configurator design refreshes Plant Test while preserving its scenario",testEditor.FullLoadCapacityKw==1500&&testEditor.Phases.Count==1,$"cooling={testEditor.FullLoadCapacityKw}; phases={testEditor.Phases.Count}");
        // With the provider cleared, values are set directly in SI. 703.37 kW is half the design
        // capacity, and the summary text carries SI units so the display can be checked for
        // conversion.
        testEditor.SystemProjectProvider=null;testEditor.FullLoadCapacityKw=1406.74113682668;testEditor.EvaporatorEnteringCelsius=31.11111111111111;testEditor.EvaporatorLeavingCelsius=23.333333333333332;testEditor.HeatCapacity=4.186;testEditor.DesignSizing=new(){TotalElectricalPowerKw=450,FanPowerKw=60,EvaporatorFlowUsGpm=689,CalibrateCoolingCapacity=true};testEditor.CircuitSizing.Clear();testEditor.CircuitSizing.Add(new(){CircuitNumber=1,CoolingDutyKw=703.37056841334,RefrigeratingEffectKjPerKg=150});testEditor.FlashTankSizing.Add(new(){CircuitNumber=1,Slot="A",LiquidOutletKgPerSecond=4});testEditor.DesignCalculationSummary="Evaporator: 43.469 kg/s; capacity/ΔT calculation: 43.208 kg/s. Compressor electrical budget: 390 kW.\nGenerated cooling model calibrated to 1406.741 kW with all 4 compressors at 100% and design economizer gain.";testEditor.SelectedUnitSystem=SystemPointDisplayUnitSystem.Imperial;
        // Expected conversions: 703.37 kW = 200 TR, 150 kJ/kg ≈ 64.488 BTU/lb, 4 kg/s ≈ 8.818
        // lb/s, 4.186 kJ/kg·K ≈ 1 BTU/lb·°F, and 43.469 kg/s ≈ 95.833 lb/s. The 390 kW stays in
        // kW.
        var imperialCircuit=testEditor.CircuitSizingDisplay.Single();var imperialFlash=testEditor.FlashTankSizingDisplay.Single();add("Imperial calculator displays flow, density, enthalpy and cooling in Imperial units",Math.Abs(testEditor.SizingDensityDisplay-62.427960576)<0.000001&&testEditor.SizingVolumeFlowDisplay==689&&Math.Abs(imperialCircuit.CoolingDuty-200)<.00001&&Math.Abs(imperialCircuit.RefrigeratingEffect-64.48839209)<.00001&&Math.Abs(imperialFlash.LiquidOutlet-8.8184904874)<.00001&&Math.Abs(testEditor.HeatCapacityDisplay-1)<.001&&testEditor.DesignCalculationSummaryDisplay.Contains("95.833 lb/s")&&testEditor.DesignCalculationSummaryDisplay.Contains("400 TR")&&testEditor.DesignCalculationSummaryDisplay.Contains("390 kW")&&!testEditor.DesignCalculationSummaryDisplay.Contains("kg/s"),testEditor.DesignCalculationSummaryDisplay);
        // The snapshot holds the canonical collections after the Imperial edits, so the Metric
        // switch can be shown to leave them unchanged.
        imperialCircuit.CoolingDuty=210;imperialCircuit.RefrigeratingEffect=60;imperialFlash.LiquidOutlet=10;testEditor.SizingDensityDisplay=62;var imperialSnapshot=JsonSerializer.Serialize(new{testEditor.DesignSizing,testEditor.CircuitSizing,testEditor.FlashTankSizing});testEditor.SelectedUnitSystem=SystemPointDisplayUnitSystem.Metric;
        // Back in Metric, 210 TR ≈ 738.539 kW, 60 BTU/lb ≈ 139.56 kJ/kg and 10 lb/s = 4.5359237
        // kg/s.
        add("Imperial edits round-trip to canonical values and Metric refreshes without mutation",Math.Abs(testEditor.CircuitSizingDisplay.Single().CoolingDuty-738.539096834007)<.00001&&Math.Abs(testEditor.CircuitSizingDisplay.Single().RefrigeratingEffect-139.56)<.01&&Math.Abs(testEditor.FlashTankSizingDisplay.Single().LiquidOutlet-4.5359237)<.00001&&Math.Abs(testEditor.SizingVolumeFlowDisplay-43.4691453196)<.00001&&imperialSnapshot==JsonSerializer.Serialize(new{testEditor.DesignSizing,testEditor.CircuitSizing,testEditor.FlashTankSizing})&&testEditor.DesignCalculationSummaryDisplay.Contains("43.469 kg/s"),testEditor.DesignCalculationSummaryDisplay);
    }
}
