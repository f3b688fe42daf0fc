/*
 * Loads a recorded assembly test from an evidence directory, re-runs it through a fresh
 * PlantAssemblyRunService, and scores either the recorded plant or a candidate with tuned
 * parameter values. Load checks the manifest hashes, the engine version and the run identity
 * before it returns an Evidence record. Parameters and CandidatePlant list the tunable graph
 * values and apply them to a deep copy of the plant. Replay feeds the recorded input changes and
 * test loads back tick by tick. For the baseline it compares full-assembly checkpoint digests; for
 * a candidate it only accumulates error, energy and trend figures.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TelteRex.Models;
namespace TelteRex.Services;
public sealed class AssemblyReplayService {
 /// <summary>
 /// Named float literals let NaN and Infinity round-trip, and enums are written as strings. Hashes
 /// and checkpoints are computed through these same options, so changing them changes every digest.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,NumberHandling=System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,Converters={new System.Text.Json.Serialization.JsonStringEnumConverter()}};
 public static string Digest(string value)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
 public static string ConfigurationHash(PlantCompositionProject plant)=>Digest(JsonSerializer.Serialize(plant,Json));
 /// <summary>
 /// Outputs are sorted ordinally so dictionary enumeration order cannot change the digest of an
 /// otherwise identical state.
 /// </summary>
 internal static string Checkpoint(PlantAssemblyRunService run)=>Digest(JsonSerializer.Serialize(new{run.Water,run.IndependentLoads,run.ControlSignals,Machines=run.Machines.Select(m=>new{m.InstanceId,Compressors=m.CaptureCompressors(),Outputs=m.Snapshot.Outputs.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new{p.Key,p.Value.Value,p.Value.Quality})})},Json));
 public sealed record Evidence(string Directory,PlantCompositionProject Plant,PlantTestPlan Plan,PlantTestRunResult Result,AssemblyReplayCapture Capture);
 public Evidence Load(string directory) {
  string root=Path.GetFullPath(directory);
  using JsonDocument manifest=JsonDocument.Parse(File.ReadAllText(Path.Combine(root,"assembly-evidence-manifest.json")));
  JsonElement[] files=manifest.RootElement.GetProperty("Files").EnumerateArray().ToArray();
  // All five artifacts must be listed in the manifest; runs without them can't be replayed.
  if(new[]{"assembly.modbusplant","assembly-replay.json","plan.modbustest","result.json","evidence-manifest.json"}.Any(name=>!files.Any(f=>f.GetProperty("Name").GetString()==name))) throw new InvalidDataException("This run has observation evidence only. Record a new assembly test to capture replay history.");
  // Names must be bare file names, so no entry can point outside root. Each file's byte length and
  // SHA-256 must match the manifest, with hex compared case-insensitively.
  foreach(JsonElement file in files){string name=file.GetProperty("Name").GetString()!;if(Path.GetFileName(name)!=name||string.IsNullOrWhiteSpace(name))throw new InvalidDataException("Invalid evidence artifact name.");using var stream=File.OpenRead(Path.Combine(root,name));if(stream.Length!=file.GetProperty("Bytes").GetInt64()||!Convert.ToHexString(SHA256.HashData(stream)).Equals(file.GetProperty("Sha256").GetString(),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Evidence changed: "+name);}
  // The 512 MiB cap is checked before the replay history is deserialized into memory.
  if(new FileInfo(Path.Combine(root,"assembly-replay.json")).Length>512L*1024*1024) throw new InvalidDataException("Replay history exceeds the supported size.");
  AssemblyReplayCapture replay=Read<AssemblyReplayCapture>(root,"assembly-replay.json");
  PlantCompositionProject plant=Read<PlantCompositionProject>(root,"assembly.modbusplant");
  PlantTestRunResult result=Read<PlantTestRunResult>(root,"result.json");
  PlantTestPlan plan=Read<PlantTestPlan>(root,"plan.modbustest");
  string engine=replay.EngineVersion;
  // Only engine versions 4 to 6 are replayable; Prepare switches on version 6.
  if(engine is not ("assembly-replay-4" or "assembly-replay-5" or "assembly-replay-6")) throw new InvalidDataException("This run used an earlier simulation engine. Its recorded results remain available; record a new plant test before replay or optimization.");
  if(!replay.Complete||replay.SchemaVersion!="1.0")throw new InvalidDataException("Replay unavailable. "+replay.UnavailableReason);
  // Requires 1 to 200000 frames, ticks numbered 1..n without gaps, a tick length of 10 to 10000
  // ms, and TestStartTick inside the frame range. The last frame must also carry a checkpoint, and
  // the plant and plan hashes must match the recorded ones.
  if(replay.RunId!=result.RunId||replay.ActivationId!=result.ActivationId||string.IsNullOrEmpty(replay.ActivationId)||replay.ConfigurationHash!=ConfigurationHash(plant)||replay.Frames.Count is<1 or>200000||replay.TickMilliseconds is<10 or>10000||replay.TestStartTick<0||replay.TestStartTick>=replay.Frames.Count||replay.Frames.Where((f,i)=>f.Tick!=i+1).Any()||replay.Frames[^1].Checkpoint.Length==0||result.PlanHash!=PlantTestPlanService.ComputeHash(plan))throw new InvalidDataException("Replay identity, configuration, plan or activation history is inconsistent.");
  return new(root,plant,plan,result,replay);
 }
 /// <summary>
 /// For each machine, descriptors whose node is missing from the graph are dropped. Constants are
 /// labelled with the display names of the nodes they feed. A tunable constant is frozen if any
 /// outgoing link goes anywhere other than the TimeConstant port of a SensorResponse, Lag or
 /// ThermalMass block. Labels number machines from 1 in run order.
 /// </summary>
 public IReadOnlyList<AssemblyTuningParameter> Parameters(Evidence evidence) {using var run=Prepare(evidence.Plant,evidence.Capture.EngineVersion);return run.Machines.SelectMany((m,i)=>{var graph=PlantCompositionService.ReadMachine(evidence.Plant.Machines.Single(g=>g.InstanceId==m.InstanceId).ProjectJson).Integration.Graph;var nodes=graph.Nodes.ToDictionary(n=>n.Id);var descriptors=new PlantTestParameterCatalogService().Build(graph,m.Plan).Where(h=>nodes.ContainsKey(h.NodeId)).ToArray();foreach(var p in descriptors.Where(k=>k.Kind==PlantTestTuningParameterKind.Constant)){var used=graph.Links.Where(l=>l.SourceNodeId==p.NodeId&&nodes.ContainsKey(l.TargetNodeId)).Select(l=>nodes[l.TargetNodeId].DisplayName).Distinct().ToArray();if(used.Length>0)p.DisplayName=string.Join(", ",used)+" / "+p.DisplayName;}foreach(var p in descriptors.Where(o=>o.IsTunable&&o.Kind==PlantTestTuningParameterKind.Constant))if(graph.Links.Where(l=>l.SourceNodeId==p.NodeId).Any(l=>!(l.TargetPort=="TimeConstant"&&nodes.TryGetValue(l.TargetNodeId,out VisualGraphNode? q)&&q.BlockType is "SensorResponse" or "Lag" or "ThermalMass"))){p.IsTunable=false;p.SafetyReason="Frozen: this constant also feeds a non-dynamic consumer. Review its shared uses in System Setup.";}return descriptors.Select(s=>new AssemblyTuningParameter(m.InstanceId,$"M{i+1} · {m.Name}",s));}).ToArray();}
 /// <summary>
 /// The validator passed to Prepare accepts every package. The run is disposed if Prepare throws,
 /// because the caller never receives it.
 /// </summary>
 static PlantAssemblyRunService Prepare(PlantCompositionProject plant,string engineVersion) {var run=new PlantAssemblyRunService{RecordReplay=false,UseStartupCapacityFeedback=engineVersion=="assembly-replay-6"};try{run.Prepare(plant,_=>new ProjectPackageValidationResult(true,Array.Empty<ProjectPackageDiagnostic>()));return run;}catch{run.Dispose();throw;}}
 public PlantCompositionProject CandidatePlant(Evidence evidence,IReadOnlyDictionary<string,double> values) {
  // A serialize/deserialize round trip gives a deep copy, so evidence.Plant is never modified.
  var plant=JsonSerializer.Deserialize<PlantCompositionProject>(JsonSerializer.Serialize(evidence.Plant,Json),Json)!;
  var catalog=Parameters(evidence).ToDictionary(p=>p.Id,StringComparer.Ordinal);
  // Values are grouped by owning machine so each machine project is read, edited and rewritten
  // once; an unknown id aborts the whole candidate.
  foreach(var group in values.GroupBy(v=>catalog.TryGetValue(v.Key,out var p)?p.ModuleId:throw new InvalidDataException("Unknown parameter: "+v.Key))){
   var machine=plant.Machines.Single(m=>m.InstanceId==group.Key);var project=PlantCompositionService.ReadMachine(machine.ProjectJson);
   // Bounds are inclusive; NaN and infinities are rejected before the range test.
   foreach(var (id,value) in group){var p=catalog[id].Parameter;if(!p.IsTunable||!double.IsFinite(value)||value<p.MinimumValue||value>p.MaximumValue)throw new InvalidDataException("Candidate is outside the allowed bounds: "+catalog[id].Display);
    var node=project.Integration.Graph.Nodes.Single(n=>n.Id==p.NodeId);
    // Only constants and block parameters can be written; any other kind, such as initial state,
    // aborts.
    if(p.Kind==PlantTestTuningParameterKind.Constant)node.Value=value; else if(p.Kind==PlantTestTuningParameterKind.BlockParameter)node.Parameters[p.MemberName]=value; else throw new InvalidDataException("Initial state cannot be optimized.");}
   var program=new PlantProgramService(new SystemPointRegistry(),new ReusableBlockLibrary());
   // The revision bump comes before the manifest and fingerprint so both describe the edited
   // graph.
   project.Integration.Graph.Revision++;project.Integration.Graph.Comments.Add("Offline assembly model candidate. Review and validate in System Setup before activation.");
   project.PlantProgram=program.CreateManifest(project.Integration.Graph,project.PlantProgram,project.PlantProgram?.IsLegacyWrapper==true);
   project.ActivationSafety=new ProjectActivationSafetyDefinition{ExpectedGraphRevision=project.Integration.Graph.Revision,GraphFingerprintSha256=SystemIntegrationProjectPackageService.ComputeGraphFingerprint(project.Integration.Graph),PreparedUtc=DateTime.UtcNow};
   // The candidate is marked not validated, so it still needs validation in System Setup.
   project.Validation=new ProjectValidationStatus{Passed=false,Diagnostics=["Offline model candidate: review and validate in System Setup; controller retest is required."]};
   project.PreparedSnapshot=ProjectPreparedSnapshotService.Create(project);
   // The content hash is taken over the final serialized JSON, after every edit above.
   machine.ProjectJson=JsonSerializer.Serialize(project,Json);machine.ContentSha256=Digest(machine.ProjectJson);machine.Revision++;}
  return plant;}
 public AssemblyReplayResult Replay(Evidence evidence,IReadOnlyDictionary<string,double>? values=null,CancellationToken cancellation=default) {
  // A null or empty dictionary runs the unmodified baseline.
  bool candidate=values is{Count:>0};
  PlantCompositionProject plant=candidate?CandidatePlant(evidence,values!):JsonSerializer.Deserialize<PlantCompositionProject>(JsonSerializer.Serialize(evidence.Plant,Json),Json)!;
  // Candidates inherit the captured tick length; a different clock would misalign every frame.
  using var run=Prepare(plant,evidence.Capture.EngineVersion);run.Activate(plant);if(run.TickMilliseconds!=evidence.Capture.TickMilliseconds)throw new InvalidDataException("Replay clock differs from captured clock.");
  // dt is in seconds, e.g. 500 ms gives 0.5. A generation of -1 means no shared test load is
  // active.
  var byId=run.Machines.ToDictionary(m=>m.InstanceId);var result=new AssemblyReplayResult{PhysicalChecksPassed=true};var dt=run.TickMilliseconds/1000.0;int compared=0;double sum=0;var previous=new HashSet<string>();long generation=-1;var loadGenerations=new Dictionary<string,long>();
  // An input may not be timestamped after its frame's start, measured from the Unix epoch: at tick
  // 3 with 500 ms ticks the limit is epoch plus 1000 ms.
  foreach(var frame in evidence.Capture.Frames){cancellation.ThrowIfCancellationRequested();foreach(var input in frame.Changes)if(!byId.TryGetValue(input.ModuleId,out var id)||input.TimestampUtc>DateTime.UnixEpoch.AddMilliseconds((frame.Tick-1)*run.TickMilliseconds))throw new InvalidDataException("Unknown module or future input observation in replay.");else id.RestoreReplayInput(input);
   var load=frame.Load;
   // A new load generation clears the previous test load first; the same generation is only
   // reconfigured.
   if(load is not null){if(generation!=load.Generation){run.ClearTestLoad();generation=load.Generation;}run.ConfigureTestLoad(load);}
   else if(generation!=-1){run.ClearTestLoad();generation=-1;}
   // Independent loads missing from this frame are cleared and forgotten.
   foreach(var removed in loadGenerations.Keys.Where(id=>frame.IndependentLoads.All(l=>l.MachineId!=id)).ToArray()){run.ClearIndependentTestLoad(removed);loadGenerations.Remove(removed);}
   foreach(var isolated in frame.IndependentLoads){if(loadGenerations.GetValueOrDefault(isolated.MachineId,-1)!=isolated.Generation)run.ClearIndependentTestLoad(isolated.MachineId);run.ConfigureIndependentLoad(isolated);loadGenerations[isolated.MachineId]=isolated.Generation;}
   // Baseline frames with a checkpoint must match the live digest exactly. A mismatch returns at
   // once, before Verified is set.
   run.AdvanceIsolatedReplay(plant);if(!candidate&&frame.Checkpoint.Length>0){if(Checkpoint(run)!=frame.Checkpoint){result.Status=$"Baseline differs at activation tick {frame.Tick}. Candidate study is blocked.";return result;}result.ComparedCheckpoints++;}
   // Keys combine instance and device ids so that Except on the previous set counts new starts.
   var current=run.Machines.SelectMany(m=>m.CaptureCompressors().Where(c=>c.State=="RUNNING").Select(c=>m.InstanceId+"/"+c.DeviceId)).ToHashSet();
   // Only frames after TestStartTick are scored. A missing residual counts as infinite and fails
   // the physical check, and once any frame fails, PhysicalChecksPassed stays false.
   if(frame.Tick>evidence.Capture.TestStartTick){result.CompressorStarts+=current.Except(previous).Count();var water=run.Water.Where(w=>w.Loop=="Evaporator").ToArray();var compressors=run.Machines.SelectMany(m=>m.CaptureCompressors()).ToArray();var flow=water.Sum(w=>w.FlowKgPerSecond);var physical=water.Length>0&&water.All(w=>w.Quality==SystemPointQuality.Good&&w.OutletCelsius.HasValue&&w.InletCelsius.HasValue&&w.FlowKgPerSecond>0&&Math.Abs(w.ResidualKw??double.PositiveInfinity)<.00001)&&compressors.All(c=>c.Quality==SystemPointQuality.Good&&c.PowerKw.HasValue&&c.State is not "FAULT" and not "POWER_INTERRUPTING");result.PhysicalChecksPassed&=physical;
    if(physical){var settings=plant.WaterAssembly.Evaporator;
     // In the independent arrangement each module is scored against its own setpoint, and every
     // module adds to the mean. The band test uses the worst module per frame. Trends are thinned
     // to about 2000 points: 10000 frames with start 2000 gives interval 4, so offsets 1, 5, 9 and
     // so on are kept, plus the last frame. continue skips the shared scoring below.
     if(settings.Arrangement=="Independent"&&frame.IndependentLoads.Count>0){double peak=0;foreach(var moduleWater in water){var own=frame.IndependentLoads.Single(l=>l.MachineId==moduleWater.MachineId);double moduleError=Math.Abs(moduleWater.OutletCelsius!.Value-own.LeavingSetpointCelsius);sum+=moduleError;compared++;peak=Math.Max(peak,moduleError);if(!result.ModuleTrends.TryGetValue(own.MachineId,out var trend))result.ModuleTrends[own.MachineId]=trend=new List<AssemblyReplayTrend>();long moduleInterval=Math.Max(1,(evidence.Capture.Frames.Count-evidence.Capture.TestStartTick)/2000);if((frame.Tick-evidence.Capture.TestStartTick-1)%moduleInterval==0||frame.Tick==evidence.Capture.Frames.Count){var moduleCompressors=run.Machines.Single(m=>m.InstanceId==own.MachineId).CaptureCompressors();trend.Add(new(((frame.Tick-evidence.Capture.TestStartTick)*dt),moduleWater.OutletCelsius!.Value,moduleWater.InletCelsius!.Value,own.LeavingSetpointCelsius,-moduleWater.HeatToWaterKw,moduleCompressors.Sum(c=>c.PowerKw.GetValueOrDefault()),moduleCompressors.Count(c=>c.State=="RUNNING")));}}result.PeakErrorKelvin=Math.Max(result.PeakErrorKelvin,peak);if(peak>1)result.OutsideBandSeconds+=dt;result.EnergyKwh+=compressors.Sum(c=>c.PowerKw!.Value)*dt/3600;previous=current;continue;}
     // Series uses the last machine's outlet and the first machine's inlet. Other arrangements
     // take flow-weighted means: 2 kg/s at 6 °C and 1 kg/s at 9 °C give 7 °C. An error over 1 K
     // adds dt to OutsideBandSeconds.
     double outletTemperature=settings.Arrangement=="Series"?water.Single(w=>w.MachineId==settings.MachineOrder.Last()).OutletCelsius!.Value:water.Sum(w=>w.OutletCelsius!.Value*w.FlowKgPerSecond)/flow;double inletTemperature=settings.Arrangement=="Series"?water.Single(w=>w.MachineId==settings.MachineOrder.First()).InletCelsius!.Value:water.Sum(w=>w.InletCelsius!.Value*w.FlowKgPerSecond)/flow;var setpoint=evidence.Plan.Design.EvaporatorLeavingCelsius;var error=Math.Abs(outletTemperature-setpoint);double power=compressors.Sum(c=>c.PowerKw!.Value);sum+=error;compared++;result.PeakErrorKelvin=Math.Max(result.PeakErrorKelvin,error);if(error>1)result.OutsideBandSeconds+=dt;result.EnergyKwh+=power*dt/3600;long interval=Math.Max(1,(evidence.Capture.Frames.Count-evidence.Capture.TestStartTick)/2000);if((frame.Tick-evidence.Capture.TestStartTick-1)%interval==0||frame.Tick==evidence.Capture.Frames.Count)result.Trend.Add(new(((frame.Tick-evidence.Capture.TestStartTick)*dt),outletTemperature,inletTemperature,setpoint,-water.Sum(w=>w.HeatToWaterKw),power,current.Count));
    }}
   previous=current;
  }
  // With no scored frames the mean is 0 and the physical checks fail.
  result.MeanErrorKelvin=compared>0?sum/compared:0;result.PhysicalChecksPassed&=compared>0;result.Verified=true;result.Status=candidate?"Candidate replay completed under recorded input commands.":$"Baseline reproduced: {result.ComparedCheckpoints} full-assembly checkpoints, including activation history.";return result;
 }
 /// <summary>
 /// A file that deserializes to null is reported as empty rather than returned.
 /// </summary>
 static T Read<T>(string root,string name)=>JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(root,name)),Json)??throw new InvalidDataException(name+" is empty.");
}
