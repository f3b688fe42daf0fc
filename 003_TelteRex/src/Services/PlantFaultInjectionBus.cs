/*
 * Holds the current fault-injection picture for the simulated plant and applies it to Modbus
 * requests and graph signals. Publish, Update and Reset swap a whole immutable Image into a
 * volatile field, so each reader captures one consistent snapshot. Intercept routes a request to
 * an adapter or device target, draws a repeatable number per request and turns the matching rule
 * into a discard, unacknowledged execution, exception or delay. CaptureGraphFactors and ApplyGraph
 * scale graph values by power and flow policies. BeginRecording bumps a generation so that
 * closures from earlier decisions stop recording.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

using FluentModbus;

using TelteRex.Models;

namespace TelteRex.Services;

public sealed class PlantFaultInjectionBus
{
    /// <summary>
    /// Transport maps a target to its event id and rule, and Watched gives an event id when no rule
    /// exists. Each GraphTargets value is looked up in Power and the flow policies, and in Watched
    /// when recording.
    /// </summary>
    private sealed record Image(IReadOnlyDictionary<string,EquipmentSupplyState> Power,IReadOnlyDictionary<string,(string Event,AlarmFaultInjectionDraft Draft)> Transport,IReadOnlySet<string> LostFlows,IReadOnlyDictionary<string,string> Watched,IReadOnlyDictionary<string,string> GraphTargets);
    /// <summary>
    /// _generation is captured when a request is decided and compared again before evidence is
    /// recorded or a write is applied.
    /// </summary>
    private volatile Image _image=new(new Dictionary<string,EquipmentSupplyState>(),new Dictionary<string,(string,AlarmFaultInjectionDraft)>(),new HashSet<string>(),new Dictionary<string,string>(),new Dictionary<string,string>());private readonly ConcurrentDictionary<string,long> _requestNumbers=new();private long _generation;
    private volatile PlantInjectionPowerTotals _totals=new(null,null,null,0,0);
    internal event Action<string>? RestartAcknowledgementRequested;
    internal void RequestRestartAcknowledgement(string target)=>RestartAcknowledgementRequested?.Invoke(target);
    /// <summary>
    /// Incrementing first makes closures from earlier Intercept calls stop recording before the
    /// queues are emptied.
    /// </summary>
    internal void BeginRecording(){Interlocked.Increment(ref _generation);_requestNumbers.Clear();TransportEvidence.Clear();GraphEvidence.Clear();}
    public ConcurrentQueue<InjectionTransportObservation> TransportEvidence{get;}=new();
    public ConcurrentQueue<InjectionGraphObservation> GraphEvidence{get;}=new();
    public IReadOnlyList<EquipmentSupplyState> Supplies=>_image.Power.Values.ToArray();
    public PlantInjectionPowerTotals PowerTotals=>_totals;
    internal void SetPowerTotals(PlantInjectionPowerTotals totals)=>_totals=totals;
    public bool IsOperating(string target)=>!_image.Power.TryGetValue(target,out var s)||s.OperatingPowered;
    public bool IsCommunicating(string target)=>!_image.Power.TryGetValue(target,out var s)||s.Communicating;
    public EquipmentSupplyState? Supply(string target)=>_image.Power.GetValueOrDefault(target);
    /// <summary>
    /// A water flow whose prefixed target has no supply entry still counts as available unless it
    /// is in the lost set.
    /// </summary>
    public bool FlowAvailable(string water)=>!_image.LostFlows.Contains(water)&&IsOperating("water:"+water);
    private volatile IReadOnlyDictionary<string,AlarmFaultInjectionDraft> _flowPolicies=new Dictionary<string,AlarmFaultInjectionDraft>();
    private volatile ProjectProtocolAdapterDefinition[] _adapters=[];
    internal void SetAdapters(IEnumerable<ProjectProtocolAdapterDefinition>adapters)=>_adapters=adapters.ToArray();
    internal void SetFlowPolicies(IReadOnlyDictionary<string,AlarmFaultInjectionDraft> policies)=>_flowPolicies=policies;
    /// <summary>
    /// Reset empties the image, restarts recording and clears flow policies and totals; the adapter
    /// list stays as set.
    /// </summary>
    internal void Publish(IEnumerable<EquipmentSupplyState>power,IReadOnlyDictionary<string,(string Event,AlarmFaultInjectionDraft Draft)> transport,IEnumerable<string> lostFlows,IReadOnlyDictionary<string,string> watched,IReadOnlyDictionary<string,string> graphTargets){_image=new Image(power.ToDictionary(p=>p.TargetId),transport,lostFlows.ToHashSet(),watched,graphTargets);}internal void Reset(){_image=new Image(new Dictionary<string,EquipmentSupplyState>(),new Dictionary<string,(string,AlarmFaultInjectionDraft)>(),new HashSet<string>(),new Dictionary<string,string>(),new Dictionary<string,string>());BeginRecording();_flowPolicies=new Dictionary<string,AlarmFaultInjectionDraft>();_totals=new PlantInjectionPowerTotals(null,null,null,0,0);}
    /// <summary>
    /// Replaces only the transport rules: the draft becomes the one rule for its target, or null
    /// removes every rule; power, flows and graph targets stay as published.
    /// </summary>
    internal void Update(AlarmFaultInjectionDraft? draft)=>_image=_image with{Transport=draft is null?new Dictionary<string,(string,AlarmFaultInjectionDraft)>():new Dictionary<string,(string,AlarmFaultInjectionDraft)>{[draft.TargetId]=(draft.Id,draft)}};
    /// <summary>
    /// Hashes the seed, identity and ordinal text with SHA-256. The first eight bytes are read
    /// little-endian and shifted right 11 to keep 53 bits, and scaling by 2^-53 gives a repeatable
    /// value in [0,1).
    /// </summary>
    internal static double Draw(int seed,string identity,long ordinal){Span<byte>h=stackalloc byte[32];SHA256.HashData(Encoding.UTF8.GetBytes($"{seed}:{identity}:{ordinal}"),h);return(BinaryPrimitives.ReadUInt64LittleEndian(h)>>11)*(1d/(1ul<<53));}
    public ServerRequestInterception Intercept(string target,byte unit,ModbusFunctionCode function,ushort address,ushort count)
    {
        var image=_image;var generation=Interlocked.Read(in _generation);
        foreach(var adapter in _adapters.Where(a=>IsCommunicating(target)&&a.RawBinding.StableDeviceId==target))
        {
            // A device request is redirected to its adapter only when the adapter has a transport
            // rule or is not communicating.
            var logical="adapter:"+adapter.Id;if(image.Transport.TryGetValue(logical,out _)||!IsCommunicating(logical))
            {
                var binding=adapter.RawBinding;
                var table=function is ModbusFunctionCode.ReadCoils or ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteMultipleCoils?RawModbusTable.Coil:function==ModbusFunctionCode.ReadInputRegisters?RawModbusTable.InputRegister:RawModbusTable.HoldingRegister;
                // Converts the one-based register number to a zero-based offset: a holding
                // register at 40011 gives 10.
                var offset=binding.Address-(table==RawModbusTable.Coil?1:table==RawModbusTable.InputRegister?30001:40001);
                var readWidth=function is ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteSingleRegister?1:count;
                var width=binding.ValueType is RawRegisterValueType.Unsigned32 or RawRegisterValueType.Signed32 or RawRegisterValueType.Float32?2:1;
                // A Float32 at offset 10 covers 10 and 11. A read at 11 with count 1 overlaps and
                // is decided for the adapter, while a read at 12 is not.
                if(binding.Table==table&&address<offset+width&&address+readWidth>offset)return Intercept(logical,unit,function,address,count);
            }
        }
        // With no rule, no watched event and the supply communicating or absent, the request
        // passes untouched and takes no ordinal.
        image.Transport.TryGetValue(target,out var tuple);var eventId=tuple.Event??image.Watched.GetValueOrDefault(target)??"";var physicallyUnavailable=image.Power.TryGetValue(target,out var supply)&&!supply.Communicating;if(eventId.Length==0&&!physicallyUnavailable)return new(false,false,0,0,null,null);
        // Ordinals start at 1 per event/target key, so the same seed replays the same draws after
        // BeginRecording clears the counts.
        var ordinal=_requestNumbers.AddOrUpdate(eventId+"/"+target,1,(_,n)=>n+1);var d=tuple.Draft;var draw=Draw(d?.Seed??0,eventId+"/"+target,ordinal);
        // With ResponseLossPercent 25, a request is lost when its draw is below 0.25.
        var unavailable=physicallyUnavailable||d?.Kind==AlarmFaultInjectionKind.CommunicationLoss||draw<(d?.ResponseLossPercent??0)/100d;
        var isWrite=function is ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteSingleRegister or ModbusFunctionCode.WriteMultipleCoils or ModbusFunctionCode.WriteMultipleRegisters or ModbusFunctionCode.ReadWriteMultipleRegisters;
        // Only an injected loss on a write with ExecuteWithoutAcknowledgement escapes suppression:
        // the write runs but gets no reply. Physical outages always suppress.
        var suppress=unavailable&&(physicallyUnavailable||!isWrite||d?.WriteLossMode!=InjectionWriteLossMode.ExecuteWithoutAcknowledgement);
        // The jitter draw is mapped to -1..1: delay 100, jitter 50 and draw 0.75 give 125 ms.
        var delay=d==null||unavailable?0:(int)Math.Clamp(d.ResponseDelayMilliseconds+(Draw(d.Seed,eventId+"/jitter/"+target,ordinal)*2-1)*d.ResponseJitterMilliseconds,0,120000);
        var exceptionCode=unavailable||d==null?0:(int)d.ResponseExceptionCode;
        var outcome=suppress?"RequestDiscarded":unavailable?"ExecutedWithoutAcknowledgement":exceptionCode>0?"Exception":delay>0?"Delayed":"Normal";
        void Record(string o){if(generation==Interlocked.Read(in _generation))TransportEvidence.Enqueue(new(DateTime.UtcNow,target,eventId,ordinal,unit,(byte)function,address,count,o,delay,draw));}
        Record("Decision:"+outcome);
        // Reads the live image, so a caller can later check that recording has not restarted, the
        // same event's rule is still active and the target still communicates.
        bool WriteStillShouldApply()=>generation==Interlocked.Read(in _generation)&&_image.Transport.TryGetValue(target,out var fault)&&fault.Event==eventId&&IsCommunicating(target);
        return new(suppress,unavailable&&!suppress,delay,(ModbusExceptionCode)exceptionCode,WriteStillShouldApply,Record);
    }
    /// <summary>Physical power retains priority over an enabled transport/value rule sharing the observation.</summary>
    public ServerRequestInterception InterceptEndpoint(string equipment,string endpoint,byte unit,ModbusFunctionCode function,ushort address,ushort count)
        =>Intercept(!IsCommunicating(equipment)?equipment:(_image.Transport.ContainsKey(endpoint)||!IsCommunicating(endpoint)?endpoint:equipment),unit,function,address,count);
    /// <summary>
    /// Every result goes to RecordGraph, and a factor of 0 forces the value to zero.
    /// </summary>
    internal ReusableSignalValue ApplyGraph(string nodeId,ReusableSignalValue value){
        var factor=CaptureGraphFactors().GetValueOrDefault(nodeId,1);
        var outcome=factor==1?value:value with {Value=value.Value*factor,Explanation="Injected physical availability loss"};
        RecordGraph(nodeId,outcome);
        return outcome;
    }
    internal IReadOnlyDictionary<string,double> CaptureGraphFactors(){
        var image=_image;var policies=_flowPolicies;var factors=new Dictionary<string,double>();
        foreach(var(node,target)in image.GraphTargets){
            var operating=!image.Power.TryGetValue(target,out var s)||s.OperatingPowered;var factor=operating?1.0:0;
            if(operating&&policies.TryGetValue(target,out var p))
            {
                // Nodes whose id contains "proof" become 0 or 1, while the others carry the
                // percentage. FlowRemainingPercent 40 gives 1 and 0.4, and FlowProofOnly gives 0
                // and 1.
                factor=node.Contains("proof",StringComparison.Ordinal)?(p.FlowProofOnly||p.FlowRemainingPercent==0?0:1):(p.FlowProofOnly?1:p.FlowRemainingPercent/100.0);
            }
            factors[node]=factor;
        }return factors;
    }
    /// <summary>
    /// Only Good-quality values of mapped nodes whose mapped value is watched are kept.
    /// </summary>
    internal void RecordGraph(string nodeId,ReusableSignalValue actual){var image=_image;if(image.GraphTargets.TryGetValue(nodeId,out var eventId)&&image.Watched.ContainsKey(eventId)&&actual.Quality==SystemPointQuality.Good)GraphEvidence.Enqueue(new(DateTime.UtcNow,nodeId,eventId,actual.Value));}
    public static PlantFaultInjectionBus Shared{get;}=new();
}
