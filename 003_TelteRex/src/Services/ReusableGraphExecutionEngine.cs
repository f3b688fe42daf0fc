/*
 * Runs a compiled graph plan one cycle at a time against caller-supplied read and publish
 * callbacks. Activate installs a plan and builds per-node state. Execute then fills a slot array
 * in a fixed order: constants, point inputs, raw inputs, system-signal inputs, memory nodes
 * (emitting last cycle's value), the remaining nodes in plan order, memory latching, and finally
 * point and system-signal outputs. Every produced value passes through an injection multiplier.
 * Pause, SingleStep and Resume gate Execute through _paused and _pendingSteps, while CaptureState
 * and RestoreState copy per-node state for replay.
 */
using TelteRex.Models; using System.Collections.ObjectModel;
namespace TelteRex.Services;
internal sealed class ReusableGraphExecutionEngine
{
    /// <summary>
    /// When the bus is null, factors come only from the Execute argument or default to empty, and
    /// nothing is recorded.
    /// </summary>
    private readonly PlantFaultInjectionBus? _injectionBus;
    internal ReusableGraphExecutionEngine(PlantFaultInjectionBus? injectionBus = null) => _injectionBus = injectionBus;
    /// <summary>
    /// _state holds one entry per non-Stateless node of the active plan, keyed by node id with
    /// ordinal comparison; _pendingSteps counts single-step cycles granted while paused.
    /// </summary>
    private CompiledReusableGraphPlan? _plan; private readonly Dictionary<string, ReusableNodeState> _state = new(StringComparer.Ordinal); private bool _paused; private int _pendingSteps; private ReusableGraphRuntimeSnapshot _snapshot = ReusableGraphRuntimeSnapshot.Empty;
    public ReusableGraphRuntimeSnapshot Snapshot => _snapshot;
    public CompiledReusableGraphPlan? Plan => _plan;
    /// <summary>
    /// Each entry is copied into a snapshot record, and ThermalValues is copied into a new
    /// read-only array, so later cycles mutating the live array do not alter a captured snapshot.
    /// </summary>
    public IReadOnlyDictionary<string,ReusableNodeStateSnapshot> CaptureState() => new ReadOnlyDictionary<string,ReusableNodeStateSnapshot>(_state.ToDictionary(pair=>pair.Key,pair=>new ReusableNodeStateSnapshot(pair.Value.Initialized,pair.Value.Value,pair.Value.Auxiliary,pair.Value.Boolean,pair.Value.TimestampUtc,pair.Value.MemoryValue,pair.Value.ThermalValues is null ? null : Array.AsReadOnly(pair.Value.ThermalValues.ToArray())),StringComparer.Ordinal));
    public void RestoreState(IReadOnlyDictionary<string,ReusableNodeStateSnapshot> state)
    {
        if (_plan is null) throw new InvalidOperationException("A reusable plan must be activated before replay state can be restored.");
        // Only nodes whose policy is not Stateless keep state. A replay entry for any other node
        // id fails the whole restore before _state is touched.
        var statefulNodeIds = _plan.Nodes.Where(node=>node.StatePolicy != ReusableBlockStatePolicy.Stateless).Select(node=>node.Id).ToHashSet(StringComparer.Ordinal);
        if (state.Keys.Any(nodeId=>!statefulNodeIds.Contains(nodeId))) throw new InvalidOperationException("Replay state contains a node that is not stateful in the active compiled plan.");
        _state.Clear();
        // Stateful nodes absent from the replay map start fresh with only Value set to their
        // ResetValue, leaving Initialized false and MemoryValue null.
        foreach (var node in _plan.Nodes.Where(node=>node.StatePolicy != ReusableBlockStatePolicy.Stateless))
        {
            if (state.TryGetValue(node.Id, out var snapshot))
                _state[node.Id]=new ReusableNodeState{Initialized=snapshot.Initialized,Value=snapshot.Value,Auxiliary=snapshot.Auxiliary,Boolean=snapshot.Boolean,TimestampUtc=snapshot.TimestampUtc,MemoryValue=snapshot.MemoryValue,ThermalValues=snapshot.ThermalValues?.ToArray()};
            else
                _state[node.Id]=new ReusableNodeState{Value=node.ResetValue};
        }
    }
    /// <summary>
    /// Replaces only the reported snapshot; node state is left untouched.
    /// </summary>
    internal void RestoreSnapshot(ReusableGraphRuntimeSnapshot snapshot) => _snapshot=snapshot;
    public void Activate(CompiledReusableGraphPlan plan, bool preserveCompatibleState)
    {
        // The old state is copied before the clear on this line, because the preserve branch below
        // reads from that copy.
        var previous=preserveCompatibleState?new Dictionary<string,ReusableNodeState>(_state,StringComparer.Ordinal):null; _state.Clear();
        foreach (var node in plan.Nodes.Where(node=>node.StatePolicy != ReusableBlockStatePolicy.Stateless))
        {
            // State survives a reload only for PreserveOnReload nodes whose id matches a previous
            // entry; the same state object is reused rather than copied. Every other stateful node
            // is reset.
            if (node.StatePolicy==ReusableBlockStatePolicy.PreserveOnReload && previous?.TryGetValue(node.Id,out var state)==true) _state[node.Id]=state;
            else _state[node.Id]=new ReusableNodeState { Value = node.ResetValue };
        }
        // Activation resets pause and pending steps, so a plan always starts running, with an
        // empty snapshot at zero cycles and no timestamp.
        _plan=plan; _paused=false; _pendingSteps=0; _snapshot=new ReusableGraphRuntimeSnapshot(plan.Signature,plan.SourceRevision,null,0,false,new ReadOnlyDictionary<string,ReusableSignalValue>(new Dictionary<string,ReusableSignalValue>()),new ReadOnlyDictionary<string,ReusableSignalValue>(new Dictionary<string,ReusableSignalValue>()),Array.Empty<ReusableBlockTraceEntry>(),new HashSet<string>(),$"Activated reusable plan {plan.Signature}; stateful blocks reset according to their declared policy.");
    }
    public ReusableGraphRuntimeSnapshot Execute(DateTime timestampUtc, Func<CompiledReusablePointInput, ReusablePointReadResult> readPoint, Func<CompiledReusableRawInput, ReusablePointReadResult> readRaw, Func<CompiledReusableSystemSignalInput, ReusablePointReadResult> readSystemSignal, Func<CompiledReusablePointOutput, ReusableSignalValue, string> publishOutput, Func<CompiledReusableSystemSignalOutput, ReusableSignalValue, string> publishSystemSignal, IReadOnlyDictionary<string,double>? injectionFactors = null, Func<string,ReusableSignalValue,ReusableSignalValue>? resolveBoundary=null)
    {
        // Factor source precedence: explicit argument, then the bus's current capture, then an
        // empty map where every factor defaults to 1.0.
        var factors=injectionFactors ?? _injectionBus?.CaptureGraphFactors() ?? new Dictionary<string,double>();
        // Multiplies by the node's factor and records the result on the bus even when unchanged.
        // Example: value 50 with factor 0.8 becomes 40, and its explanation is replaced.
        ReusableSignalValue Alter(string id,ReusableSignalValue value){ var m=factors.GetValueOrDefault(id,1.0); var applied=m==1.0?value:value with {Value=value.Value*m,Explanation="Injected physical availability"}; _injectionBus?.RecordGraph(id,applied); return applied; }
        // While paused with no step pending, no blocks run and ExecutedCycles does not advance;
        // only state timestamps and the snapshot time move forward.
        if (_plan is null) return _snapshot; if (_paused && _pendingSteps==0) { foreach(var item in _state.Values) item.TimestampUtc=timestampUtc; return _snapshot=_snapshot with {SimulationTimestampUtc=timestampUtc,IsPaused=true,LastAction="Paused; input snapshots remain available."}; }
        // Consumes one granted step; while running this count stays zero, because SingleStep only
        // adds while paused and Resume clears it.
        if (_pendingSteps>0) _pendingSteps--;
        // Each source writes to its plan-assigned slot index, and consumers later read by index,
        // so the array must be sized to the plan's SlotCount.
        var slots=new ReusableSignalValue[_plan.SlotCount]; var trace=new List<ReusableBlockTraceEntry>(); var active=new HashSet<string>(StringComparer.Ordinal); var nodeOutputs=new Dictionary<string,ReusableSignalValue>(StringComparer.Ordinal);
        foreach (var constant in _plan.Constants){ slots[constant.Slot]=Alter(constant.NodeId,constant.Value); nodeOutputs[constant.NodeId]=slots[constant.Slot]; if(IsActive(constant.Value)) active.Add(constant.NodeId); trace.Add(new(trace.Count + 1, constant.NodeId, constant.DisplayName,Format(constant.Value),constant.Value.Quality,constant.Value.Explanation)); }
        // Any raw detail from the reader is appended to the formatted value with a separator.
        foreach (var input in _plan.PointInputs){ var read=readPoint(input); slots[input.Slot]=Alter(input.NodeId,read.Value); nodeOutputs[input.NodeId]=slots[input.Slot]; if(IsActive(read.Value))active.Add(input.NodeId); var detail=Format(read.Value)+(string.IsNullOrWhiteSpace(read.RawDetail)?string.Empty:" · "+read.RawDetail); trace.Add(new(trace.Count+1,input.NodeId,input.DisplayName,detail,read.Value.Quality,read.Value.Explanation)); }
        foreach (var input in _plan.RawInputs){ var read=readRaw(input); slots[input.Slot]=Alter(input.NodeId,read.Value); nodeOutputs[input.NodeId]=slots[input.Slot]; if(IsActive(read.Value))active.Add(input.NodeId); var detail=Format(read.Value)+(string.IsNullOrWhiteSpace(read.RawDetail)?string.Empty:" · "+read.RawDetail); trace.Add(new(trace.Count+1,input.NodeId,input.DisplayName,detail,read.Value.Quality,read.Value.Explanation)); }
        foreach (var input in _plan.SystemSignalInputs){ var read=readSystemSignal(input); slots[input.Slot]=Alter(input.NodeId,read.Value); nodeOutputs[input.NodeId]=slots[input.Slot]; if(IsActive(read.Value))active.Add(input.NodeId); trace.Add(new(trace.Count+1,input.NodeId,input.DisplayName,Format(read.Value),read.Value.Quality,read.Value.Explanation)); }
        // Memory nodes are gathered up front because they are handled in two phases: they emit
        // before other nodes run and latch after.
        var ordered=_plan.Nodes.Where(node=>node.Definition.Type is "Memory" or "DelayMemory").ToArray();
        // A memory node emits its input latched on the previous cycle, or, on its first cycle,
        // ResetValue typed from UnitId ("boolean", "enumeration", otherwise number). This lets
        // downstream nodes read its slot before its own input is computed, which breaks feedback
        // loops.
        foreach (var node in ordered) { var state=_state[node.Id]; var unit=node.UnitId is "boolean"?ReusableSignalType.Boolean:node.UnitId is "enumeration"?ReusableSignalType.Enumeration:ReusableSignalType.Number; var previous=state.MemoryValue ?? new ReusableSignalValue(node.ResetValue,unit,node.UnitId,node.Dimension,SystemPointQuality.Good,"Explicit memory initial value."); var result=Alter(node.Id,previous with {Explanation=state.MemoryValue is null?previous.Explanation:"Explicit memory previous-cycle input."}); slots[node.OutputSlots["Value"]]=result; nodeOutputs[node.Id]=result; if(IsActive(result))active.Add(node.Id); trace.Add(new(trace.Count+1,node.Id,node.DisplayName,Format(result),result.Quality,result.Explanation)); }
        // Nodes run in plan order and read inputs from slots by case-insensitive port name, so
        // every source must precede its consumer. Stateless nodes get a throwaway state. The first
        // declared output is the primary. For delay-type blocks, elapsed time is clamped to the
        // delay; for example, Auxiliary 3.7 with Delay 2 shows "2.0/2.0 s".
        foreach(var node in _plan.Nodes.Where(node=>node.Definition.Type is not "Memory" and not "DelayMemory")){var inputs=node.Inputs.ToDictionary(input=>input.PortName,input=>slots[input.SourceSlot],StringComparer.OrdinalIgnoreCase);var state=_state.TryGetValue(node.Id,out var s)?s:new ReusableNodeState();var results=ReusableBlockEvaluator.EvaluateOutputs(node,inputs,state,timestampUtc).ToDictionary(p=>p.Key,p=>Alter(node.Id,p.Value));if(node.Definition.Type=="SignalBoundary"&&resolveBoundary!=null)results["Value"]=resolveBoundary(node.Id,results["Value"]);var primary=node.Definition.Outputs[0].Name;var output=results[primary];if(node.StatePolicy!=ReusableBlockStatePolicy.Stateless)_state[node.Id]=state;foreach(var port in node.OutputSlots)slots[port.Value]=results[port.Key];nodeOutputs[node.Id]=output;if(IsActive(output))active.Add(node.Id);var detail=results.Count==1?Format(output):string.Join(" · ",node.Definition.Outputs.Select(output=>output.Name+" "+Format(results[output.Name])));if(node.Definition.Type is "OnDelay" or "OffDelay" or "Debounce" && inputs.TryGetValue("Delay",out var delay))detail+=$" · {Math.Min(state.Auxiliary,delay.Value):0.0}/{delay.Value:0.0} s";trace.Add(new(trace.Count+1,node.Id,node.DisplayName,detail,output.Quality,output.Explanation));}
        // Latching runs only after every block has evaluated, so the next cycle sees this cycle's
        // input. Single throws unless exactly one port is named Input.
        foreach(var node in ordered){var state=_state[node.Id];state.MemoryValue=slots[node.Inputs.Single(input=>input.PortName.Equals("Input",StringComparison.OrdinalIgnoreCase)).SourceSlot];state.Initialized=true;state.TimestampUtc=timestampUtc;}
        var publishedOutputs=new Dictionary<string,ReusableSignalValue>(StringComparer.Ordinal);
        // Output values come straight from slots and are not passed through the injection
        // multiplier again. They replace the output node's entry in nodeOutputs, and any text
        // returned by the publish callback is appended to the trace.
        foreach (var output in _plan.Outputs){ var value=slots[output.SourceSlot]; publishedOutputs[output.PointId.Value]=value; nodeOutputs[output.NodeId]=value; var publish=publishOutput(output,value); if(IsActive(value))active.Add(output.NodeId); trace.Add(new(trace.Count+1,output.NodeId,output.DisplayName,Format(value)+(string.IsNullOrWhiteSpace(publish)?string.Empty:" · "+publish),value.Quality,$"Published by plan {_plan.Signature} to named point {output.PointId}."));}
        foreach (var output in _plan.SystemSignalOutputs){ var value=slots[output.SourceSlot]; publishedOutputs[output.SignalId.Value]=value; nodeOutputs[output.NodeId]=value; var publish=publishSystemSignal(output,value); if(IsActive(value))active.Add(output.NodeId); trace.Add(new(trace.Count+1,output.NodeId,output.DisplayName,Format(value)+(string.IsNullOrWhiteSpace(publish)?string.Empty:" · "+publish),value.Quality,$"Published by plan {_plan.Signature} to canonical System Signal {output.SignalId}."));}
        // The cycle count builds on the previous snapshot, and the message records whether this
        // cycle was a paused single step.
        return _snapshot=new ReusableGraphRuntimeSnapshot(_plan.Signature,_plan.SourceRevision,timestampUtc,_snapshot.ExecutedCycles+1,_paused,new ReadOnlyDictionary<string,ReusableSignalValue>(publishedOutputs),new ReadOnlyDictionary<string,ReusableSignalValue>(nodeOutputs),Array.AsReadOnly(trace.ToArray()),active,_paused?"Executed one deterministic single-step cycle.":"Executed reusable graph on deterministic simulation time."){InjectionFactors=factors};
    }
    /// <summary>
    /// Clearing timestamps here, and again in Resume, keeps state from carrying a timestamp from
    /// before the pause into the next executed cycle.
    /// </summary>
    public void Pause(){_paused=true;foreach(var item in _state.Values)item.TimestampUtc=null;_snapshot=_snapshot with {IsPaused=true,LastAction="Paused before the next reusable graph cycle."};}
    public void Resume(){_paused=false;_pendingSteps=0;foreach(var item in _state.Values)item.TimestampUtc=null;_snapshot=_snapshot with {IsPaused=false,LastAction="Continuous reusable graph execution resumed without integrating paused time."};}
    /// <summary>
    /// Returns false and grants nothing when not paused; each successful call allows exactly one
    /// more executed cycle.
    /// </summary>
    public bool SingleStep(){if(!_paused)return false;_pendingSteps++;return true;}
    /// <summary>
    /// Does nothing without an active plan; otherwise every stateful node returns to its ResetValue
    /// regardless of its policy.
    /// </summary>
    public void ResetState(){if(_plan is null)return;_state.Clear();foreach(var node in _plan.Nodes.Where(node=>node.StatePolicy != ReusableBlockStatePolicy.Stateless))_state[node.Id]=new ReusableNodeState{Value=node.ResetValue};}
    /// <summary>
    /// Booleans print as switch states; numbers use up to three decimals plus a unit symbol. For
    /// example, 12.5 in "degC" gives "12.5 °C", and a unitless 3 gives "3" after trimming.
    /// </summary>
    private static string Format(ReusableSignalValue value)=>value.Type==ReusableSignalType.Boolean?(value.BooleanValue?"CLOSED / ON":"OPEN / OFF"):$"{value.Value:0.###} {UnitSymbol(value.UnitId)}".TrimEnd();
    /// <summary>
    /// Only Good-quality values whose magnitude exceeds 1e-7 count as active, so near-zero noise
    /// and bad-quality values are excluded.
    /// </summary>
    private static bool IsActive(ReusableSignalValue value)=>value.Quality==SystemPointQuality.Good && Math.Abs(value.Value)>0.0000001;
    /// <summary>
    /// Unlisted unit ids are shown as-is, and "unitless" shows no symbol.
    /// </summary>
    private static string UnitSymbol(string unitId)=>unitId switch {"degC"=>"°C","kW"=>"kW","percent"=>"%","s"=>"s","kg_s"=>"kg/s","kg"=>"kg","deltaK"=>"K","psig"=>"psig",_=>unitId is "unitless"?string.Empty:unitId};
}
