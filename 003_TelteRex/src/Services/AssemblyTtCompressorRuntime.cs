/*
 * Emulates a TT compressor's native holding-register interface around a behavior runtime. The
 * constructor seeds registers, fault limits and idle boot values from the model profile, the
 * selection and the saved limits. BeforeStep handles fault-clear requests and fault timers before
 * each behavior step. AfterStep then applies the stop-assist ramp, derived thermodynamic values,
 * stepper positions, demand feedback and auto status. Read, ValidateWrite and CommitWrite serve
 * register traffic, and each of them first advances the steppers to the call time so positions
 * stay continuous between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TelteRex.Models;
namespace TelteRex.Services;
internal sealed class AssemblyTtCompressorRuntime
{
 private readonly CompressorBehaviorRuntime _runtime; private readonly int _number;
 private readonly RegisterBindingRegistry _bindings=new(); private readonly CompressorRegisterRuntime _registers=new();
 private readonly CompressorLimitRegisterSynchronizationService _limits=new();
 /// <summary>
 /// Only catalog points with a Modbus address are kept; ToDictionary throws if two points share an
 /// address, so construction would fail.
 /// </summary>
 private readonly HashSet<int> _limitAddresses; private readonly Dictionary<int,CompressorPointDefinition> _catalog=new TTPointCatalog().GetAllDefinitions().Where(p=>p.ModbusAddress.HasValue).ToDictionary(p=>p.ModbusAddress!.Value);
 /// <summary>
 /// Current and commanded positions for the two steppers, in percent; _motionTime stays null until
 /// the first move, so that move advances nothing.
 /// </summary>
 private readonly double[] _stepper=new double[2],_stepperTarget=new double[2]; private DateTime? _motionTime;
 /// <summary>
 /// _boot answers reads before any sample exists; the _assist fields hold the stop-assist countdown
 /// started in AfterStep.
 /// </summary>
 private readonly Dictionary<string,double> _boot; private DateTime? _assistStart; private double _assistEntrySpeed; private bool _assistHold; private ushort _autoStatus;
 private readonly CompressorExternalModbusRuntimeService _reset=new(); private readonly TtLegacyFaultResetRuntimeService _legacyReset=new(); private readonly CompressorStatusRuntimeService _status=new();
 public FaultManager Faults {get;} public int ResetCommandsProcessed {get;private set;}
 private readonly RefrigerantProperties.RefrigerantType _refrigerant;
 public AssemblyTtCompressorRuntime(CompressorBehaviorRuntime runtime,ProjectBehaviorAsset asset,CompressorSelectionSettings selection,IEnumerable<ProjectCompressorRuntimeLimit> savedLimits)
 {
  // Parsing ignores case and throws when the table metadata names no known refrigerant.
  _runtime=runtime;_number=selection.CompressorNumber;_refrigerant=Enum.Parse<RefrigerantProperties.RefrigerantType>(runtime.Tables.Metadata.Refrigerant,true);
  _boot=new Dictionary<string,double>(runtime.Engine.GetIdleDefaults(0));
  // TryAdd only fills keys the engine's idle defaults lack, so engine values win.
  foreach(var(k,v)in new Dictionary<string,double>{["ScrTemperature"]=25,["LiqTemperature"]=21.6,["SparePressure"]=51.4,["SpareTemperature"]=47.9,["EntryTemperature"]=18.7,["LeaveTemperature"]=16.3,["CoolingSolenoids"]=0}) _boot.TryAdd(k,v);
  // Derived roles are recomputed from the boot pressures and temperatures, overwriting any idle
  // default for them.
  foreach(var role in new[]{"SuctionSatTemperature","DischargeSatTemperature","SuctionSuperheat","DischargeSuperheat","PressureRatio"}) _boot[role]=Derived(role,_boot);
  Faults=new("TT",_number);
  var profile=asset.ModelProfile??throw new InvalidDataException("TT assembly execution requires the embedded model profile.");
  if(profile.Identity.BehaviorKey!=runtime.Engine.ActiveBehaviorIdentity.BehaviorKey)throw new InvalidDataException("TT model profile does not match its embedded behavior identity.");
  // Profile defaults are applied first so that saved limits below override them, and Default calls
  // further down keep any profile register value.
  foreach(var d in profile.RegisterDefaults)Set(d.ModbusAddress,d.Value);foreach(var pair in profile.LimitDefaults.AlarmLimits)Faults.UpdateAlarmLimit(pair.Key,pair.Value);foreach(var pair in profile.LimitDefaults.FaultLimits)Faults.UpdateFaultLimit(pair.Key,pair.Value);foreach(var pair in profile.LimitDefaults.AlarmFaultFactors)Faults.UpdateAlarmFaultFactor(pair.Key,pair.Value);
  foreach(var pair in profile.LimitDefaults.AlarmDelaysSeconds)Faults.UpdateAlarmDelay(pair.Key,pair.Value);foreach(var pair in profile.LimitDefaults.FaultDelaysSeconds)Faults.UpdateFaultDelay(pair.Key,pair.Value);
  // Only this compressor's saved limits apply; a single entry with another behavior key or a
  // non-finite value aborts construction.
  foreach(var limit in savedLimits.Where(l=>l.CompressorNumber==_number)){if(limit.Identity.BehaviorKey!=runtime.Engine.ActiveBehaviorIdentity.BehaviorKey||!double.IsFinite(limit.Value))throw new InvalidDataException("TT runtime limit identity/value differs from its selected behavior.");if(limit.IsAlarmLimit)Faults.UpdateAlarmLimit(limit.AlertId,limit.Value);else Faults.UpdateFaultLimit(limit.AlertId,limit.Value);}
  // Default keeps an existing register, while Set forces the access level to 1 and clears the
  // demand and reset-command registers.
  Default(40398,10800);Default(40399,20);Default(40414,30);Default(40416,0);Default(40058,850);Default(40059,60);Default(42044,17152);Default(42045,0);Set(40425,1); Set(40028,0);Set(41895,0);
  if(!TtModelRefrigerantRegisterMap.TryGetValue(selection.SelectedModel,selection.SelectedRefrigerant,out var nativeValue))throw new InvalidDataException("TT native model/refrigerant identity is not supported."); Set(40413,nativeValue);
  // Voltage and frequency are written only when configured; lift mode becomes 1 for "LowLift" in
  // any case, otherwise 0.
  if(selection.ConfiguredVoltage is{} voltage)Set(40330,CompressorStartupThresholdService.Normalize(voltage));if(selection.FrequencyHz is{} frequency)Set(41979,CompressorStartupThresholdService.Normalize(frequency));Set(40531,(ushort)(string.Equals(selection.LiftMode,"LowLift",StringComparison.OrdinalIgnoreCase)?1:0));
  foreach(var threshold in CompressorStartupThresholdService.GetDefinitions("TT"))Set(threshold.Register,CompressorStartupThresholdService.Resolve(threshold,runtime.Tables,profile));
  // This must run after all limit updates so SyncLimits copies the final fault-manager limits into
  // their registers.
  _limitAddresses=_bindings.GetLimitRegisterBindings(Faults.GetAllFaultDefinitions()).Select(b=>b.ModbusAddress).ToHashSet();SyncLimits();
 }
 private void Default(int address,ushort value){if(!_registers.TryGetValue(address-40001,out _))Set(address,value);}
 /// <summary>
 /// Registers are stored by offset from 40001, e.g. address 40028 is offset 27.
 /// </summary>
 private void Set(int address,ushort value)=>_registers.SetValue(address-40001,value,useStructuredTracking:false,source:RuntimePointSource.ActiveSimulationModeOutput);
 private ushort Get(int address)=>_registers.GetValueOrDefault(address-40001);
 private void SyncLimits()=>_limits.SyncLimitsToRegisters(Faults,_bindings,_registers,false,true,57,58,RuntimePointSource.ActiveSimulationModeOutput);
 /// <summary>
 /// Steppers are first moved to the session time so earlier motion counts, then all targets drop to
 /// zero so they travel back toward 0.
 /// </summary>
 public void BeginNativeSession(DateTime time){MoveSteppers(time);Array.Clear(_stepperTarget);Set(40028,0);Set(41895,0);_reset.Reset();_legacyReset.Reset();}
 /// <summary>
 /// Motor and bearing temperatures reuse the inverter and cavity readings; demand reads as zero
 /// while the interlock is open, and missing keys use the dictionary default.
 /// </summary>
 private CompressorSystemData Data(IReadOnlyDictionary<string,double> values,ModularCompressorTestInput command)=>new(){SuctionPressure=values.GetValueOrDefault("SuctionPressure"),DischargePressure=values.GetValueOrDefault("DischargePressure"),SuctionTemperature=values.GetValueOrDefault("SuctionTemperature"),DischargeTemperature=values.GetValueOrDefault("DischargeTemperature"),InverterTemperature=values.GetValueOrDefault("InverterTemperature"),CavityTemperature=values.GetValueOrDefault("CavityTemperature"),ScrTemperature=values.GetValueOrDefault("ScrTemperature"),MotorTemperature=values.GetValueOrDefault("InverterTemperature"),BearingTemperature=values.GetValueOrDefault("CavityTemperature"),RPM=values.GetValueOrDefault("ActualSpeedRPM"),PowerKW=values.GetValueOrDefault("ActualPowerKW"),MotorCurrent=values.GetValueOrDefault("Amps"),SuctionSuperheat=Derived("SuctionSuperheat",values),DischargeSuperheat=Derived("DischargeSuperheat",values),Demand=command.InterlockClosed?command.DemandPercent:0,IsStarting=_runtime.Frame?.State==CompressorState.STARTING};
 public void BeforeStep(ModularCompressorTestInput command,IReadOnlyDictionary<string,double> previous,DateTime time)
 {var data=Data(previous,command);
  // Offset 1894 is register 41895; each processed clear, external or legacy, increments
  // ResetCommandsProcessed.
  if(_reset.TryObserveClearFaultCommand(_registers,1894,_number)){_reset.ProcessFaultClearCommand(Faults,data,"Assembly TT controller",true,true,_registers,(offset,value,source,writer)=>_registers.SetValue(offset,value,useStructuredTracking:false,source:source,lastWriter:writer),_number);ResetCommandsProcessed++;}
  if(_legacyReset.TryConsumePendingResetRequest()){Faults.ProcessClearFaultsCommand(data);ResetCommandsProcessed++;}
  // With no frame or an IDLE state the condition timers restart, so alarm and fault delays count
  // only while the compressor is active.
  if(_runtime.Frame?.State is null or CompressorState.IDLE)Faults.ResetConditionTimers();else Faults.UpdateFaults(data,time);
 }
 public SimulationFrame AfterStep(SimulationFrame frame,ModularCompressorTestInput command,DateTime time)
 {MoveSteppers(time);var v=frame.Values;bool running=v["ActualSpeedRPM"]>100 || frame.State is CompressorState.STARTING or CompressorState.RUNNING;
  // Assist needs a nonzero duration in 40399, no faults, power available and a running compressor,
  // plus either demand at most 0.1 or an open interlock with setting 40416 enabled.
  bool eligible=Get(40399)>0 && !Faults.HasAnyActiveFault() && !command.FaultActive && command.OperatingPowerAvailable && running && (command.DemandPercent<=.1 || !command.InterlockClosed && Get(40416)!=0);
  // Hold mode applies only when the entry speed exceeds the 40398 speed by more than 0.5 rpm.
  if(eligible&&_assistStart is null){_assistStart=time;_assistEntrySpeed=v["ActualSpeedRPM"];_assistHold=_assistEntrySpeed>Get(40398)+.5;}
  // Remaining seconds count down by whole seconds, e.g. duration 20 and 7.4 s elapsed gives 13;
  // the frame is rebuilt as STOPPING but shares the same values dictionary, so later edits to v
  // appear in it.
  if(!eligible)_assistStart=null;int remaining=0;if(_assistStart is{} start){var elapsed=Math.Max(0,(time-start).TotalSeconds);remaining=Math.Max(0,Get(40399)-(int)Math.Floor(elapsed));frame=new SimulationFrame{Timestamp=frame.Timestamp,Mode=frame.Mode,State=CompressorState.STOPPING,TimeInStateSeconds=frame.TimeInStateSeconds,TableOrigin=frame.TableOrigin,DiagnosticInfo=frame.DiagnosticInfo,Values=v,ValuesWithMetadata=frame.ValuesWithMetadata,Playback=frame.Playback};
  // Speed ramps from entry to the 40398 speed over 2 s without going below it, e.g. entry 12000,
  // target 10800, 1 s elapsed gives 11400; power scales by target/entry (0.9 here), floored at
  // 0.15.
  if(_assistHold){v["ActualSpeedRPM"]=Math.Max(Get(40398),_assistEntrySpeed+(Get(40398)-_assistEntrySpeed)*Math.Clamp(elapsed/2,0,1));v["ActualPowerKW"]*=Math.Max(Math.Clamp(Get(40398)/Math.Max(_assistEntrySpeed,1),0,1),.15);}
  if(remaining==0)_assistStart=null;}
  // Derived roles are recomputed after the assist edits so they match the returned speed and
  // power.
  Set(40400,(ushort)remaining);foreach(var role in new[]{"SuctionSatTemperature","DischargeSatTemperature","SuctionSuperheat","DischargeSuperheat","PressureRatio"})v[role]=Derived(role,v);
  // Demand feedback is the achieved share of requested power times demand, e.g. 45 of 60 kW at 80%
  // demand gives 60.
  v["Stepper1"]=_stepper[0];v["Stepper2"]=_stepper[1];double requested=v.GetValueOrDefault("RequestedPower");v["DemandFeedback"]=command.DemandPercent>0&&requested>0?Math.Clamp(v["ActualPowerKW"]/requested*command.DemandPercent,0,100):0;
  // Speed percent places the speed between surge and choke, e.g. surge 10000, choke 20000, speed
  // 15000 gives 50; it is 0 unless choke exceeds surge.
  double surge=v.GetValueOrDefault("SurgeSpeed"),choke=v.GetValueOrDefault("ChokeSpeed"),speedPct=choke>surge?Math.Clamp((v["ActualSpeedRPM"]-surge)/(choke-surge)*100,0,100):0;
  // Power counts as on target when both values exceed 0.1 and differ by at most the larger of 2 kW
  // or 5% of requested, e.g. 3 kW at 60 kW requested.
  _autoStatus=_status.ComputeAutoStatus(new(true,(ushort)v.GetValueOrDefault("CompressorStatus",_autoStatus),frame.State.ToString(),command.InterlockClosed,command.DemandPercent,command.DemandPercent,requested>.1 && v["ActualPowerKW"]>.1 && Math.Abs(requested-v["ActualPowerKW"])<=Math.Max(2,requested*.05),speedPct,!command.FaultActive && Faults.IsFaultResetModeAvailable(Data(v,command)),Faults.HasAnyActiveFault()||command.FaultActive,Faults.HasAnyActiveLockoutFault()));
  // Demand is stored in tenths of a percent, e.g. 45.6% becomes 456.
  v["TtCompressorStatus"]=_autoStatus;SyncLimits();Set(40028,(ushort)Math.Round(command.DemandPercent*10));return frame;
 }
 private double Derived(string role,IReadOnlyDictionary<string,double> values)
 {var suction=values.GetValueOrDefault("SuctionPressure");var discharge=values.GetValueOrDefault("DischargePressure");return role switch{"SuctionSatTemperature"=>RefrigerantProperties.GetSaturatedTemperature(_refrigerant,suction*6.894757,101.325),"DischargeSatTemperature"=>RefrigerantProperties.GetSaturatedTemperature(_refrigerant,discharge*6.894757,101.325),"SuctionSuperheat"=>values.GetValueOrDefault("SuctionTemperature")-Derived("SuctionSatTemperature",values),"DischargeSuperheat"=>values.GetValueOrDefault("DischargeTemperature")-Derived("DischargeSatTemperature",values),"PressureRatio"=>(discharge+14.6959)/Math.Max(.0001,suction+14.6959),_=>0.0};}
 /// <summary>
 /// Each stepper moves at most 5 percent per elapsed second, e.g. from 30 toward 50 after 2 s it
 /// reaches 40.
 /// </summary>
 private void MoveSteppers(DateTime time){double max=(_motionTime is{} last?Math.Max(0,(time-last).TotalSeconds):0)*5;for(int i=0;i<2;i++)_stepper[i]+=Math.Clamp(_stepperTarget[i]-_stepper[i],-max,max);_motionTime=time;}
 /// <summary>
 /// Reads holding register 40001 + offset. Stepper positions are the steppers moved up to the read
 /// time; a stored register comes next; any other catalog point is encoded live from the plant
 /// graph's feedback when the graph produces that sensor, else from the compressor sample (idle
 /// boot values before the first sample). An address outside the map is an address error.
 /// </summary>
 public ushort Read(int address,ModularCompressorSnapshot snapshot,DateTime time,Func<CompressorPointDefinition,double?> feedback)
 {MoveSteppers(time);
  // Stepper addresses always report the live position and are never served from stored registers.
  if(address is 40063 or 40072)return NamedPointRegisterCodec.Encode(_stepper[address==40063?0:1],nameof(CompressorPointValueEncoding.ScaledBy10),null,0);
  // A stored register takes precedence over any live catalog point at the same address.
  if(_registers.TryGetValue(address-40001,out var stored))return stored;
  if(!_catalog.TryGetValue(address,out var point))throw new ModularNativeAddressException();
  return NamedPointRegisterCodec.Encode(feedback(point)??Sample(point.ChartVariableName??point.RuntimeId,snapshot),point.RegisterEncoding.ToString(),null,0);}
 private double Sample(string name,ModularCompressorSnapshot snapshot)
 {if(snapshot.TimestampUtc is null&&_boot.TryGetValue(name,out var initial))return initial;
  var values=snapshot.Values.ToDictionary(pair=>pair.Key,pair=>pair.Value.Value);
  if(snapshot.Quality==SystemPointQuality.Good&&values.TryGetValue(name,out var sample))return sample;
  // Derived roles absent from a good sample are computed from its pressures and temperatures; any
  // other miss or non-Good quality throws.
  if(snapshot.Quality==SystemPointQuality.Good&&name is "SuctionSatTemperature" or "DischargeSatTemperature" or "SuctionSuperheat" or "DischargeSuperheat" or "PressureRatio")return Derived(name,values);
  throw new InvalidOperationException("TT behavior measurement unavailable.");}
 /// <summary>
 /// Stores a validated write. Stepper commands (tenths of a percent) become stepper targets, a
 /// demand write feeds the legacy fault-reset motion, and a limit register is carried into the
 /// fault manager.
 /// </summary>
 public void CommitWrite(int address,ushort value,DateTime time)
 {MoveSteppers(time);
  // Stepper writes only set a target in percent, e.g. 455 becomes 45.5, and are not stored as
  // registers.
  if(address is 40063 or 40072){_stepperTarget[address==40063?0:1]=value/10d;return;}
  Set(address,value);
  if(address==40028)_legacyReset.ObserveDemandWrite(value/10d,Faults.HasAnyActiveFault(),_number,time);
  // Only the written offset is passed on, so only that limit changes in the fault manager.
  if(_limitAddresses.Contains(address))_limits.ApplyExternalLimitUpdates(Faults,_bindings,_registers,new Dictionary<int,ushort>{[address-40001]=value},false,externalWriteOffsets:new HashSet<int>{address-40001});}
 /// <summary>
 /// Range checks come first; only limit and setting addresses pass through the access-level check
 /// read from 40425.
 /// </summary>
 public void ValidateWrite(int address,ushort value,bool graphInterlock)
 {if(address==40080)
  {
   if(value>1)throw new ArgumentException("TT analog output mode must be 0/1.");return;
  }
  if(address==40081){if(value>1000)throw new ArgumentException("TT analog output must be 0–1000 (0–100.0%).");return;}
  // The access-level register itself accepts any value without further checks.
  if(address==40425)return;
  // The interlock register cannot be written while the plant graph supplies the interlock.
  if(address==40047&&graphInterlock)throw new ModularNativeAddressException();
  if(address is 40028 or 40063 or 40072){if(value>1000)throw new ArgumentException("TT percent command must be 0–1000.");return;}
  if(address is 40047 or 41895){if(value>1)throw new ArgumentException("TT Boolean command must be 0/1.");return;}
  if(!_limitAddresses.Contains(address)&&!Settings.Contains(address))throw new ModularNativeAddressException();
  if(!TtCompressorProtocolRules.CanApply(address-40001,(CompressorAccessLevel)Get(40425)))throw new InvalidOperationException("TT configuration access level is insufficient.");
  // The CAS range check runs only after the access-level check has passed.
  if(address==40416&&value>1)throw new ArgumentException("CAS setting must be 0/1.");
 }
 /// <summary>
 /// Writable configuration settings besides the limit registers; membership lets an address reach
 /// the access check.
 /// </summary>
 private static readonly HashSet<int> Settings=new(){40058,40059,40398,40399,40416};
}
/// <summary>
/// Pressure and flow results for one loop, with branch flows keyed by name and a quality flag.
/// </summary>
public sealed record AssemblyPressureSample(string Loop,double TotalFlowKgPerSecond,double HeaderPressureKpa,double PumpPressureKpa,double PressureResidualKpa,IReadOnlyDictionary<string,double> BranchFlows,SystemPointQuality Quality);
