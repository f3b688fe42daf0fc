/*
 * Runs the refrigerant sizing calculation end to end on a water-cooled plant with five compressors
 * split two and three across two circuits. Each compressor passes liquid through its circuit's
 * flash tank and injects vapor from it. Every check reports a label, a pass flag and a detail text
 * through the supplied callback. One plan object is reused and changed as the method goes on, so
 * later expectations depend on the calibration flag being restored and on manual entries being set
 * only at the end.
 */
using System;
using System.Linq;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
/// <summary>
/// The air-cooled checks run first through the same callback.
/// </summary>
internal static void ValidateRefrigerantSizing(Action<string,bool,string> add)
{
 ValidateAirCooledRefrigerantSizing(add);
 // Compressors 1 and 2 sit on circuit 1 and compressors 3 to 5 on circuit 2. Each injects 1 kg/s
 // and gains 10% capacity, and every condenser level starts at a hand value of 8 kg/s that sizing
 // must replace.
 var topology=new ProjectPlantTopologyDefinition{CondenserType=PlantCondenserType.WaterCooled,CircuitCount=2,WaterSystems=[new ProjectWaterSystemDefinition{Id="Evaporator"},new ProjectWaterSystemDefinition{Id="Condenser"}],
  Compressors=Enumerable.Range(1,5).Select(n=>new ProjectPlantCompressorDefinition{Number=n,StableDeviceId=$"compressor-{n}",CircuitNumber=n<=2?1:2,Model="VTX1600",Refrigerant="R134a",MainLiquidPath="ViaFlashTankA",InterstageConnection=new(){Source="FlashTankA",DesignInjectionMassFlowKgPerSecond=1,CapacityGainAtDesignFlowPercent=10}}).ToList(),
  Circuits=Enumerable.Range(1,2).Select(n=>new ProjectRefrigerantCircuitDefinition{Number=n,Economizers=[new(){Slot="A",Type="FlashTank"}],CondenserLevels=[new(){Side="A",Enabled=true,MonitoringLocation="Condenser",DesignMassFlowKgPerSecond=8}],Evaporator=new(){Enabled=true}}).ToList()};
 // Hashed before sizing so that a later check can show the calculation leaves its input topology
 // unchanged.
 var before=ProjectSystemDesignService.Hash(topology);
 var plan=new PlantTestPlan{CondenserType=PlantTestCondenserType.WaterCooled,Design=new(){FullLoadCapacityKw=7033.7056841334,EvaporatorEnteringCelsius=14.4444444444,EvaporatorLeavingCelsius=4.4444444444,CondenserEnteringCelsius=30.5555555556,CondenserLeavingCelsius=36.6666666667,Sizing=new(){TotalElectricalPowerKw=1233,CalibrateCoolingCapacity=true}}};
 var result=PlantTestDesignCalculator.Calculate(plan,topology);
 // Expected liquid per compressor is the capacity over five compressors, with the 10% injection
 // gain removed, over 180: 7033.7056841334/5/1.1/180 ≈ 7.1048 kg/s.
 var liquid=plan.Design.FullLoadCapacityKw/5/1.1/180;
 // Circuit 1 has two injecting compressors. It expects evaporator liquid ≈ 14.2095 kg/s, and flash
 // tank inlet and condenser flow ≈ 16.2095 kg/s (liquid plus 2 kg/s injection). Circuit 2 expects
 // ≈ 21.3143 and ≈ 24.3143 kg/s.
 foreach(var row in plan.Design.Sizing.Circuits){var injections=row.CircuitNumber==1?2:3;var evapKg=injections*liquid;var condKg=evapKg+injections;var c=result.Topology.Circuits.Single(c=>c.Number==row.CircuitNumber);var tank=plan.Design.Sizing.FlashTanks.Single(t=>t.CircuitNumber==row.CircuitNumber);
 // The flash tank must also balance, with its inlet equal to the calculated liquid outlet plus the
 // injection.
 add($"Five VTX1600 C{row.CircuitNumber} automatic liquid and flash balance",Close(row.DesignFlowKgPerSecond,evapKg)&&Close(c.Evaporator.DesignMassFlowKgPerSecond,evapKg)&&Close(c.CondenserLevels[0].DesignMassFlowKgPerSecond,condKg)&&Close(c.Economizers[0].FlashTank.DesignMassFlowKgPerSecond,condKg)&&Close(tank.InletKgPerSecond,tank.CalculatedLiquidOutletKgPerSecond+tank.CalculatedInjectionKgPerSecond)&&Close(tank.CalculatedInjectionKgPerSecond,injections),$"liquid={evapKg:0.######}; injection={injections}; inlet={condKg:0.######} kg/s");}
 // The entered enthalpy, outlet and vapor fraction fields must stay zero, because nonzero values
 // there take precedence, as the final check shows.
 add("Sizing leaves source topology and automatic inputs unchanged",before==ProjectSystemDesignService.Hash(topology)&&plan.Design.Sizing.Circuits.All(c=>c.RefrigeratingEffectKjPerKg==0)&&plan.Design.Sizing.FlashTanks.All(t=>t.LiquidOutletKgPerSecond==0&&t.VaporMassFraction==0),"Automatic results never become manual overrides.");
 // Feeding the sized topology back in must reproduce the same hash; applying the injection gain or
 // scaling flows a second time would change it.
 var repeat=PlantTestDesignCalculator.Calculate(plan,result.Topology);add("Repeated calculation is stable",ProjectSystemDesignService.Hash(repeat.Topology)==ProjectSystemDesignService.Hash(result.Topology),"No gain double-counting or cumulative flow scaling.");
 // Drops every compressor liquid assignment and instead routes two parallel enabled EXVs from each
 // condenser level into flash tank A.
 var directFlash=ProjectSystemDesignService.Copy(topology);foreach(var c in directFlash.Compressors)c.MainLiquidPath="NotUsed";foreach(var circuit in directFlash.Circuits){var level=circuit.CondenserLevels[0];level.DownstreamValveGroup=new ProjectValveActuatorGroupDefinition{Valves=[new ProjectPhysicalExvDefinition{Enabled=true,RouteDestination="FlashTankA"},new ProjectPhysicalExvDefinition{Enabled=true,RouteDestination="FlashTankA"}]};}
 // The expected values equal the compressor-routed case, so two valves into one tank must not
 // count the circuit liquid twice.
 var physical=PlantTestDesignCalculator.Calculate(plan,directFlash);add("Circuit-owned parallel EXVs size the flash tank once without compressor liquid assignments",Close(physical.Topology.Circuits[0].Economizers[0].FlashTank.DesignMassFlowKgPerSecond,2*liquid+2)&&Close(physical.Topology.Circuits[1].Economizers[0].FlashTank.DesignMassFlowKgPerSecond,3*liquid+3),physical.Summary);
 var review=new SystemDesignEditorViewModel();review.Load(ProjectSystemDesignService.FromPlan(plan),result.Topology,SystemPointDisplayUnitSystem.Metric);review.AcceptCalculation(plan,result.Topology,result.Summary);
 add("Automatic flows appear as current in design review",review.ReviewItems.Where(i=>i.Key.StartsWith("circuit:")||i.Key.StartsWith("tank:")).All(i=>i.State=="Current")&&review.ReviewItems.Any(i=>i.Detail.Contains("injection")),review.ReviewSummary);
 // The captured and copied package must pass the consistency check with no diagnostics; any
 // diagnostic messages are appended to the detail.
 var saved=new SystemIntegrationProjectPackage{PlantTopology=result.Topology};ProjectSystemDesignService.CaptureTest(saved,plan,true);saved=ProjectSystemDesignService.Copy(saved);var roundTrip=ProjectSystemDesignService.CheckTopologyConsistency(saved);add("Saved design round trip agrees with calculated liquid components",roundTrip.Count==0,"Canonical design and automatic outputs survive serialization. "+string.Join("; ",roundTrip.Select(d=>d.Message)));
 // Putting the original 8 kg/s back on circuit 1's condenser level must be flagged.
 saved.PlantTopology.Circuits[0].CondenserLevels[0].DesignMassFlowKgPerSecond=8;add("Validation detects the reported 8 kg/s condenser regression",ProjectSystemDesignService.CheckTopologyConsistency(saved).Any(d=>d.Code=="SystemDesignNotStaged"),"Condenser line is checked in addition to compressor and FTE flows.");
 // Compressor 1 belongs to circuit 1, so raising its injection to 2 kg/s must mark that circuit's
 // flash tank review item as needing calculation.
 var changedInjection=ProjectSystemDesignService.Copy(result.Topology);changedInjection.Compressors[0].InterstageConnection.DesignInjectionMassFlowKgPerSecond=2;review.RefreshTopology(changedInjection);add("Injection changes invalidate flash review",review.ReviewItems.Single(i=>i.Key=="tank:1:A").NeedsCalculation,review.ReviewSummary);
 // Circuit 1 injection becomes 2 + 1 = 3 kg/s while its liquid stays 2 × 7.1048, giving ≈ 17.2095
 // kg/s at the flash tank.
 var changed=PlantTestDesignCalculator.Calculate(plan,changedInjection);add("Changed injection recalculates upstream flow without changing evaporator liquid",Close(changed.Topology.Circuits[0].Economizers[0].FlashTank.DesignMassFlowKgPerSecond,2*liquid+3),changed.Summary);
 // Absolute tolerance of 1e-8. As a local function, it can also be called by the lines above its
 // declaration.
 bool Close(double actual,double expected)=>Math.Abs(actual-expected)<1e-8;
 // The flag is set back to true because the remaining expectations are built on the calibrated
 // liquid value.
 plan.Design.Sizing.CalibrateCoolingCapacity=false;var uncalibrated=PlantTestDesignCalculator.Calculate(plan,topology);add("Uncalibrated model uses its generated compressor ratings",Close(uncalibrated.Topology.Circuits[0].CondenserLevels[0].DesignMassFlowKgPerSecond,19.77777777777778),uncalibrated.Summary);plan.Design.Sizing.CalibrateCoolingCapacity=true;
 var direct=ProjectSystemDesignService.Copy(topology);direct.Compressors[0].MainLiquidPath="DirectCondenserToEvaporator";
 // With compressor 1 going direct, only compressor 2's liquid passes the flash tank (≈ 7.1048 + 2
 // = 9.1048 kg/s), though both compressors still inject. The condenser level keeps the whole
 // circuit liquid plus injection, ≈ 16.2095 kg/s.
 var directResult=PlantTestDesignCalculator.Calculate(plan,direct);add("Mixed direct liquid route retains independent flash injection",Close(directResult.Topology.Circuits[0].Economizers[0].FlashTank.DesignMassFlowKgPerSecond,liquid+2)&&Close(directResult.Topology.Circuits[0].CondenserLevels[0].DesignMassFlowKgPerSecond,2*liquid+2),directResult.Summary);
 // A manual duty split and an enthalpy of 150 must override the automatic values. Circuit 1
 // expects 7033.7056841334 × 0.4 / 150 ≈ 18.7565 kg/s.
 foreach(var row in plan.Design.Sizing.Circuits){row.CoolingDutyKw=plan.Design.FullLoadCapacityKw*(row.CircuitNumber==1?.4:.6);row.RefrigeratingEffectKjPerKg=150;}
 // Sets a manual outlet of 4 kg/s and a vapor fraction of 0.2 on the first flash tank. The
 // expected circuit 1 inlet of 5 equals 4 / (1 − 0.2).
 var flashTank=plan.Design.Sizing.FlashTanks[0];flashTank.LiquidOutletKgPerSecond=4;flashTank.VaporMassFraction=.2;var manual=PlantTestDesignCalculator.Calculate(plan,topology);add("Entered enthalpy and flash split retain precedence",Close(manual.Topology.Circuits[0].Evaporator.DesignMassFlowKgPerSecond,plan.Design.FullLoadCapacityKw*.4/150)&&Close(manual.Topology.Circuits[0].Economizers[0].FlashTank.DesignMassFlowKgPerSecond,5),manual.Summary);
}}
