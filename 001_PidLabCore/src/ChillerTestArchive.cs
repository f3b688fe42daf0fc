/*
 * Turns a chiller simulation's state into an immutable recording and bundles recordings into a ZIP
 * archive that holds a single test.json entry. Restore rebuilds a simulation from the recorded
 * case, checks the samples and totals against that run, and then hands the recording to the
 * simulation. Save writes the whole archive record as JSON, and Load rejects archives that fail
 * version, shape or size checks.
 */
using System.IO.Compression;
using System.Text.Json;
namespace PidLab.Core;
public sealed record ChillerRecording(ChillerCase Applied, ChillerSample[] Samples, double Elapsed, double Temperature, double Iae, bool Finished)
{
 public static ChillerRecording Capture(ChillerSimulation simulation) =>
  new(simulation.CaptureCase(), simulation.Samples.ToArray(), simulation.Time, simulation.Temperature, simulation.Iae, simulation.Finished);
 /// <summary>Validates the recording and reconstructs the simulation state from it.</summary>
 public ChillerSimulation Restore()
 {
  if(Applied is null) throw new InvalidDataException("Missing applied test settings.");
  var result=ChillerSimulation.FromCase(Applied);
  // Samples are 0.05 s apart, so a 10 s run holds at most ceil(10/0.05)+1 = 201 of them; Elapsed
  // must also be a whole number of steps, within 1e-6.
  if(Samples is null||Samples.Length>Math.Ceiling(result.RunDuration/Seconds)+1||!double.IsFinite(Elapsed)||Elapsed<0||Elapsed>result.RunDuration+Seconds||!double.IsFinite(Temperature)||!double.IsFinite(Iae)||Iae<0||Math.Abs(Elapsed/Seconds-Math.Round(Elapsed/Seconds))>1e-6)throw new InvalidDataException("Invalid recorded test duration or samples.");
  for(var i=0;i<Samples.Length;i++)
  {
   var s=Samples[i];
   // Sample i must sit at i*0.05 s, and its compressors must be numbered 1..N in order, each with
   // a defined phase.
   if(s is null||!double.IsFinite(s.Time)||Math.Abs(s.Time-i*Seconds)>1e-7||s.Compressors is null||s.Compressors.Length!=Applied.Settings.Compressors||s.Compressors.Where((u,n)=>u is null||u.Number!=n+1||!Enum.IsDefined(u.Phase)).Any())throw new InvalidDataException("Invalid recorded sample sequence.");
  }
  // Elapsed runs one step past the last sample unless that sample is Complete; a last sample at
  // 2.0 s gives 2.05.
  var expectedElapsed=Samples.Length==0?0:Samples[^1].Time+(Samples[^1].TestPhase==ChillerTestPhase.Complete?0:Seconds);
  // Finished must match whether Elapsed reached the run duration.
  if(Math.Abs(Elapsed-expectedElapsed)>1e-7||Finished!=Elapsed>=result.RunDuration)throw new InvalidDataException("Recording elapsed time does not match its samples.");
  result.RestoreRecording(this);
  return result;
 }
 const double Seconds=0.05;
}
public sealed record ChillerRecordedRun(string Id,string Name,ChillerRecording Recording,KiltechComparisonMetrics Metrics);
public sealed record ChillerRecordedComparison(ChillerCase Inputs,ChillerRecordedRun[] Runs);
/// <summary>Versioned ZIP archive containing the main run, optional preview, metrics, inputs, and UI workspace.</summary>
public sealed record ChillerTestArchive(int Version,string Application,string EngineVersion,DateTimeOffset SavedUtc,ChillerRecording Main,ChillerRecording? Preview,ChillerRecordedComparison? Comparison,JsonElement Workspace)
{
 public void Save(string path)
 {
  // Writing to a uniquely named temp file before moving it over path leaves any existing file
  // untouched if serialization fails; finally deletes the temp when the move did not happen.
  var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{using(var file=File.Create(temp)){using var zip=new ZipArchive(file,ZipArchiveMode.Create);using var entry=zip.CreateEntry("test.json",CompressionLevel.Optimal).Open();JsonSerializer.Serialize(entry,this);}File.Move(temp,path,true);}
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
 public static ChillerTestArchive Load(string path)
 {
  using var file=File.OpenRead(path);using var zip=new ZipArchive(file,ZipArchiveMode.Read);
  var entry=zip.GetEntry("test.json")??throw new InvalidDataException("Missing or oversized test recording.");
  // Length is the uncompressed size of the entry, capped here at 1 GiB before the entry is read.
  if(entry.Length>1_073_741_824)throw new InvalidDataException("Missing or oversized test recording.");
  using var stream=entry.Open();
  var result=JsonSerializer.Deserialize<ChillerTestArchive>(stream);
  // A comparison may hold at most three runs.
  if(result is null||result.Version!=1||
   result.Main?.Applied is null||result.Workspace.ValueKind!=JsonValueKind.Object||
   result.Comparison is not null&&(result.Comparison.Runs is null||result.Comparison.Runs.Length>3||
   result.Comparison.Inputs is null))throw new InvalidDataException("Unsupported or incomplete saved test.");
  return result;
 }
}
