/*
 * Computes water-side delivered cooling for each chiller module from one committed set of
 * evaporator inlet and outlet temperature and flow samples, then combines the per-chiller results
 * into a plant result. Capture picks the modules that have a compressor and finds each one's
 * single evaporator inlet and its series outlet. It wraps their observations with ToSample and
 * passes them to Calculate, which runs ordered checks before computing m_dot * cp * (Tin - Tout).
 * Capture then verifies any chiller-to-chiller series links, detects a single chain, and reports
 * the sum of duties plus a chain-only figure.
 */
using TelteRex.Models;
namespace TelteRex.Services;
/// <summary>Calculates honest delivered cooling from committed water samples; it never copies calibration demand as actual cooling.</summary>
public static class ModularDeliveredCooling
{
  /// <summary>
  /// Kilowatts in one refrigeration ton; results divide kW by it, so 35.168528 kW reports as 10
  /// tons.
  /// </summary>
  public const double KilowattsPerTon = 3.5168528420667;
  public const string Limitations="Water-side estimate from committed model ports, not a calibrated physical measurement. Configured constant fluid properties are a reporting basis; the existing scoped thermal solver assumes water (cp 4.186 kJ/kg/K). Storage, transport delay and transients can separate delivered-water cooling from modeled refrigerant cooling. Demand is a command, not delivered capacity. No design-capacity or controller acceptance is inferred. Manual inputs and proof faults remain explicit in the same run. Condenser piping, CH01 water-enable scope and CH01-to-CH02 staging are not qualified here.";
  /// <summary>
  /// Calculate catches this ArgumentException and turns it into a ConfigurationError result, so an
  /// invalid basis never reaches the arithmetic.
  /// </summary>
  public static void ValidateBasis(ProjectDeliveredCoolingBasis basis){if(string.IsNullOrWhiteSpace(basis.FluidId)||string.IsNullOrWhiteSpace(basis.FluidDescription)||!Positive(basis.HeatCapacityKjPerKgK)||!Positive(basis.DensityKgPerM3)||!Positive(basis.MaximumAgeSeconds))throw new ArgumentException("Enter the fluid identity/description, positive finite heat capacity, density and maximum sample age.");}
  static bool Positive(double value)=>double.IsFinite(value)&&value>0d;
  /// <summary>
  /// Every numeric field and the timestamp are null; only the quality and the detail text carry the
  /// reason.
  /// </summary>
  public static WaterCoolingResult Unavailable(SystemPointQuality quality, string detail)=>new(null,null,null,null,null,quality,null,detail);
  /// <summary>
  /// The checks run in a fixed order and the first failure decides the returned quality. A Good
  /// result needs all four samples to pass every check.
  /// </summary>
  public static WaterCoolingResult Calculate(ProjectDeliveredCoolingBasis? basis,WaterCoolingSample? inlet,WaterCoolingSample? outlet,WaterCoolingSample? inletFlow,WaterCoolingSample? outletFlow,DateTime now){
    if(basis==null)return Unavailable(SystemPointQuality.ConfigurationError,"Fluid reporting basis has not been configured.");try{ValidateBasis(basis);}catch(ArgumentException ex){return Unavailable(SystemPointQuality.ConfigurationError,ex.Message);}
    // The pattern rejects both a null sample and a sample whose Value is null; either case yields
    // Disabled.
    var samples=new[]{inlet,outlet,inletFlow,outletFlow}; if(samples.Any(s=>s is not{Value:not null}||s.TimestampUtc==null))return Unavailable(SystemPointQuality.Disabled,"Missing water temperature, flow or source timestamp.");
    // The first non-Good input quality is passed through unchanged, so a Stale input stays Stale
    // rather than becoming Invalid.
    var bad=samples.FirstOrDefault(s=>s!.Quality!=SystemPointQuality.Good); if(bad!=null)return Unavailable(bad.Quality,"Water input quality: "+bad.Quality);
    if(now.Kind!=DateTimeKind.Utc||samples.Any(s=>s!.TimestampUtc!.Value.Kind!=DateTimeKind.Utc||s.TimestampUtc.Value>now||!double.IsFinite(s.Value!.Value)))return Unavailable(SystemPointQuality.Invalid,"Nonfinite value, non-UTC timestamp or future sample.");
    // The comparison is >=, so a sample exactly at the limit is already stale: with a 10 s
    // maximum, a sample 10 s old fails.
    if(samples.Any(s=>(now-s!.TimestampUtc!.Value).TotalSeconds>=basis.MaximumAgeSeconds))return Unavailable(SystemPointQuality.Stale,"Water sample exceeds the configured maximum age.");
    // All four timestamps must be exactly equal DateTime values; any difference gives more than
    // one distinct value.
    if(samples.Select(s=>s!.TimestampUtc).Distinct().Count()!=1)return Unavailable(SystemPointQuality.Invalid,"Water inputs are not from the same committed sample.");
    double Temperature(WaterCoolingSample sample)=>TemperatureC(sample.Value!.Value,sample.Unit);
    // An unknown unit converts to NaN, which the next check rejects.
    double tinC=Temperature(inlet!),toutC=Temperature(outlet!),inFlow=MassFlowKgS(inletFlow!.Value!.Value,inletFlow.Unit,basis.DensityKgPerM3),outFlow=MassFlowKgS(outletFlow!.Value!.Value,outletFlow.Unit,basis.DensityKgPerM3);
    if(!double.IsFinite(tinC)||!double.IsFinite(toutC)||!double.IsFinite(inFlow)||!double.IsFinite(outFlow)||inFlow<0||outFlow<0)return Unavailable(SystemPointQuality.Invalid,"Unsupported explicit unit, nonfinite conversion or reverse flow.");
    // The two flows are compared with the relative tolerance in Close. The cooling below uses the
    // inlet flow only, which is why flow is counted once.
    if(!Close(inFlow,outFlow))return Unavailable(SystemPointQuality.Invalid,"Inlet/outlet mass flow is not conserved; bypass or storage needs an explicit model.");
    // For example, 10 kg/s, cp 4.186 and Tin 12 degC, Tout 7 degC give 209.3 kW, about 59.5 tons.
    var kw=inFlow*basis.HeatCapacityKjPerKgK*(tinC-toutC); if(!double.IsFinite(kw))return Unavailable(SystemPointQuality.Invalid,"Water cooling exceeds the finite numeric range.");
    return new WaterCoolingResult(kw,kw/KilowattsPerTon,inFlow,tinC,toutC,SystemPointQuality.Good,inlet!.TimestampUtc,"m_dot * cp * (Tin - Tout); positive means cooling, negative means heating. Flow is counted once.");
  }
  /// <summary>
  /// 44.6 degF converts to 7 degC; any other unit string gives NaN.
  /// </summary>
  public static double TemperatureC(double value,string unit)=>unit switch{"degC"=>value,"degF"=>(value-32)*5/9,_=>double.NaN};
  public static double TemperatureFromC(double value,string unit)=>unit switch{"degC"=>value,"degF"=>value*9/5+32,_=>double.NaN};
  /// <summary>
  /// 6.30901964e-05 is m3/s per US gallon per minute. With density 1000, 100 US_gpm gives about
  /// 6.309 kg/s and 36 m3_h gives 10 kg/s.
  /// </summary>
  public static double MassFlowKgS(double value,string unit,double density)=>unit switch{"kg_s"=>value,"m3_s"=>value*density,"m3_h"=>value/3600*density,"L_s"=>value/1000*density,"US_gpm"=>value*6.30901964e-05*density,_=>double.NaN};
  /// <summary>
  /// Inverse of MassFlowKgS for the same unit strings; an unlisted unit gives NaN.
  /// </summary>
  public static double FlowFromKgS(double value,string unit,double density)=>unit switch{"kg_s"=>value,"m3_s"=>value/density,"m3_h"=>value/density*3600,"L_s"=>value/density*1000,"US_gpm"=>value/density/6.30901964e-05,_=>double.NaN};
  /// <summary>
  /// The tolerance is 1e-7 of the larger magnitude, and absolute for magnitudes below 1. For
  /// example, 1000 and 1000.00005 differ by 5e-5, which is within 1e-4, so they count as equal.
  /// </summary>
  static bool Close(double a,double b)=>Math.Abs(a-b)<=1e-7*Math.Max(1,Math.Max(Math.Abs(a),Math.Abs(b)));
  public static ModularDeliveredCoolingSnapshot Capture(ProjectPlantProgramDefinition program,IReadOnlyList<ModuleWaterPortObservation> water,DateTime now){
    var chillers=new List<ModuleDeliveredCooling>();
    foreach(var module in program.Modules.Where(m=>m.Equipment.Any(e=>e.DeviceKind=="Compressor"))){
      var chilledWaterInlets=module.WaterPorts.Where(p=>p.Side==ModuleWaterSide.Evaporator&&p.Direction=="Input"&&p.SeriesOutletPort!=null).ToArray();
      // Zero inlets or several inlets both produce an entry with empty port names. That entry's
      // non-Good quality later makes the whole plant result fail.
      if(chilledWaterInlets.Length!=1){chillers.Add(new(module.InstanceId,module.DisplayName,"","",Unavailable(SystemPointQuality.ConfigurationError,"Delivered cooling requires one explicit evaporator inlet/outlet pair per chiller module.")));continue;}
      var inlet=chilledWaterInlets[0]; var outlet=module.WaterPorts.SingleOrDefault(p=>p.Name==inlet.SeriesOutletPort&&p.Direction=="Output");
      // A missing observation leaves null samples, which Calculate reports as Disabled.
      var inletObservation=water.SingleOrDefault(w=>w.Reference==new ModuleWaterPortReference(module.InstanceId,inlet.Name)); var outletObservation=water.SingleOrDefault(w=>w.Reference==new ModuleWaterPortReference(module.InstanceId,inlet.SeriesOutletPort!));
      var basis=program.DeliveredCoolingBasis;
      // Both ports must carry the basis FluidId. With no basis, Calculate returns the
      // unconfigured-basis error itself.
      var cooling=outlet!=null&&(basis==null||inlet.FluidId==basis.FluidId&&outlet.FluidId==basis.FluidId)?Calculate(basis,ToSample(inletObservation?.Temperature,inletObservation?.TimestampUtc),ToSample(outletObservation?.Temperature,outletObservation?.TimestampUtc),ToSample(inletObservation?.MassFlow,inletObservation?.TimestampUtc),ToSample(outletObservation?.MassFlow,outletObservation?.TimestampUtc),now):Unavailable(SystemPointQuality.ConfigurationError,"Water port fluid identity does not match the configured reporting basis.");
      chillers.Add(new(module.InstanceId,module.DisplayName,inlet.Name,inlet.SeriesOutletPort!,cooling));
    }
    // With no chillers the plant result is Disabled. Otherwise the first failing chiller's result
    // becomes the plant result, with no series flag and no total.
    var firstBad=chillers.FirstOrDefault(m=>m.Result.Quality!=SystemPointQuality.Good); if(chillers.Count==0||firstBad!=null)return new(chillers.AsReadOnly(),firstBad?.Result??Unavailable(SystemPointQuality.Disabled,"No chiller evaporator ports."),false,null,Limitations);
    // Every chiller passed Calculate, so each has one source timestamp; these must also match
    // across all chillers.
    if(chillers.Select(c=>c.Result.SourceTimestampUtc).Distinct().Count()!=1)return new(chillers.AsReadOnly(),Unavailable(SystemPointQuality.Invalid,"Chiller samples are not synchronized to one committed time."),false,null,Limitations);
    // Only connections from one chiller's evaporator outlet to another chiller's evaporator inlet
    // count as series links.
    var byId=chillers.ToDictionary(m=>m.ModuleId); var links=program.WaterConnections.Where(c=>byId.ContainsKey(c.Source.ModuleId)&&byId.ContainsKey(c.Target.ModuleId)&&c.Source.PortName==byId[c.Source.ModuleId].Outlet&&c.Target.PortName==byId[c.Target.ModuleId].Inlet).ToArray();
    // Each link needs equal mass flow and an upstream outlet temperature that matches the
    // downstream inlet temperature within Close.
    foreach(var link in links) if(!Close(byId[link.Source.ModuleId].Result.MassFlowKgS!.Value,byId[link.Target.ModuleId].Result.MassFlowKgS!.Value)||!Close(byId[link.Source.ModuleId].Result.OutletC!.Value,byId[link.Target.ModuleId].Result.InletC!.Value))return new(chillers.AsReadOnly(),Unavailable(SystemPointQuality.Invalid,"Connected series ports disagree on flow or temperature."),false,null,Limitations);
    // Starts have no incoming link and ends have no outgoing link. The walk begins only when
    // exactly one start exists.
    var starts=chillers.Where(m=>links.All(c=>c.Target.ModuleId!=m.ModuleId)).ToArray(); var ends=chillers.Where(m=>links.All(c=>c.Source.ModuleId!=m.ModuleId)).ToArray(); var order=new HashSet<string>(); var current=starts.Length==1?starts[0].ModuleId:"";
    // The walk stops at a branch or a dead end (not exactly one outgoing link), or when it
    // revisits a module, because Add then returns false. A cycle therefore cannot loop forever.
    while(current.Length>0&&order.Add(current)){var next=links.Where(c=>c.Source.ModuleId==current).ToArray(); current=next.Length==1?next[0].Target.ModuleId:"";}
    // For the chain A to B to C there is one start (A) and one end (C), 2 links equal 3 - 1, and
    // all 3 modules are visited.
    var isSeries=starts.Length==1&&ends.Length==1&&links.Length==chillers.Count-1&&order.Count==chillers.Count;
    // Consecutive exchangers under the validated identical-fluid basis compose additively. This is an explicit assumption, not measured internal fluid energy.
    var rawTotal=chillers.Sum(m=>m.Result.CoolingKw!.Value); double? total=isSeries?rawTotal-starts[0].Result.MassFlowKgS!.Value*program.DeliveredCoolingBasis!.HeatCapacityKjPerKgK*(starts[0].Result.InletC!.Value-ends[0].Result.OutletC!.Value):null;
    // Plant flow and temperatures are reported only for a chain. The timestamp comes from the
    // first chiller, since all of them match.
    var result=double.IsFinite(rawTotal)?new WaterCoolingResult(rawTotal,rawTotal/KilowattsPerTon,isSeries?starts[0].Result.MassFlowKgS:null,isSeries?starts[0].Result.InletC:null,isSeries?ends[0].Result.OutletC:null,SystemPointQuality.Good,chillers[0].Result.SourceTimestampUtc,isSeries?"One conserved series through-flow; sum of each chiller's delivered cooling.":"Sum of distinct chiller duties; no plant flow inferred for separate/parallel paths."):Unavailable(SystemPointQuality.Invalid,"Aggregate cooling exceeds the finite numeric range.");
    return new(chillers.AsReadOnly(),result,isSeries,total,Limitations);
  }
  /// <summary>
  /// The observation's single timestamp is shared by its temperature and flow samples, and a null
  /// value yields a null sample.
  /// </summary>
  internal static WaterCoolingSample? ToSample(ReusableSignalValue? value,DateTime? time)=>value==null?null:new(value.Value,value.UnitId,value.Quality,time);
}
