/*
 * Records alarm and fault injection test observations as JSON lines, either in a per-run folder or
 * in memory, and reads them back for display. The store allows one active run at a time: Begin
 * opens it, each Record call appends a sample (plus an index entry every 128 samples), and End
 * closes the files and saves the end reason. The sparse offset index lets ReadWindow seek close to
 * a time window and reduce it to a bounded set of representative points. On construction, the
 * store rebuilds runs from existing folders and recounts samples written after the last indexed
 * offset.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using System.IO;
using TelteRex.Models;
namespace TelteRex.Services;
/// <summary>
/// Holds one run's metadata and either its folder or, when Folder is null, its samples in memory;
/// _sync guards the two lists and the count update in Append against concurrent readers.
/// </summary>
public sealed class InjectionHistoryRun{public InjectionHistoryMetadata Metadata{get;internal set;}public string Folder{get;}public Task<InjectionEventResult>? ResultTask{get;internal set;}public string DisplayName=>$"{Metadata.StartedUtc.ToLocalTime():g} · {Metadata.Definition.TargetName} · {Metadata.PointName}";
readonly object _sync=new();
/// <summary>
/// Sparse index with one entry per 128 samples (numbers 0, 128, 256…), each holding that sample's
/// time and byte offset in samples.jsonl.
/// </summary>
readonly List<InjectionHistoryIndex> _indices=new();
readonly List<InjectionHistorySample> _memory=new();
public string RecordingError{get;internal set;}=string.Empty;
public string ResultError{get;internal set;}=string.Empty;
/// <summary>
/// Folder is null for an in-memory run; the null-forgiving operator only silences the warning. On
/// recovery, SampleCount and Duration are re-derived from the files because run.json is rewritten
/// only every 100 samples and may lag.
/// </summary>
internal InjectionHistoryRun(InjectionHistoryMetadata metadata,string? folder,bool recover=false){Metadata=metadata;Folder=folder!;
 if(!recover||folder is null)return;
 var indices=Path.Combine(folder,"index.jsonl");
 // Parsing stops at the first malformed index line, keeping the entries read before it.
 if(File.Exists(indices))foreach(var line in File.ReadLines(indices))try{if(JsonSerializer.Deserialize<InjectionHistoryIndex>(line) is {} index)_indices.Add(index);}catch(JsonException){RecordingError="Incomplete history index.";break;}
 // A missing samples file throws an IOException, which the store constructor catches, so that run
 // is skipped.
 using var samples=new FileStream(Path.Combine(folder,"samples.jsonl"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
 // Number is the zero-based position of the indexed sample, so the count ends as Number plus lines
 // read: last entry 256 with 40 lines from its offset gives 296. The clamp keeps the seek inside a
 // truncated file.
 var start=_indices.LastOrDefault()??new InjectionHistoryIndex(0,0,0);
 samples.Seek(Math.Clamp(start.Offset,0,samples.Length),SeekOrigin.Begin);
 using var reader=new StreamReader(samples);var count=start.Number;double duration=0;
 while(reader.ReadLine() is {} line){try{if(JsonSerializer.Deserialize<InjectionHistorySample>(line) is {} sample){count++;duration=sample.Seconds;}}catch(JsonException){RecordingError="Incomplete last observation.";break;}}
 // An empty end reason means End never ran, so the run is marked interrupted.
 Metadata=metadata with{SampleCount=count,Duration=duration,EndReason=string.IsNullOrEmpty(metadata.EndReason)?"RecordingInterrupted":metadata.EndReason};}
/// <summary>
/// Uses the same %128 rule as Record, so in-memory and on-disk indices hold the same entries.
/// </summary>
internal void Append(InjectionHistorySample sample,InjectionHistoryIndex index){lock(_sync){if(index.Number%128==0)_indices.Add(index);if(Folder is null)_memory.Add(sample);Metadata=Metadata with{SampleCount=Metadata.SampleCount+1,Duration=sample.Seconds};}}
/// <summary>
/// Writing a temporary file and moving it over run.json means readers see either the old or the new
/// complete file.
/// </summary>
internal void SaveMetadata(){if(Folder is null)return;var path=Path.Combine(Folder,"run.json");File.WriteAllText(path+".tmp",JsonSerializer.Serialize(Metadata));File.Move(path+".tmp",path,true);}
internal IEnumerable<InjectionHistorySample> ReadAll(CancellationToken cancellation=default){
 // The copy under the lock keeps enumeration unaffected by a concurrent Append.
 if(Folder is null){InjectionHistorySample[] values;lock(_sync)values=_memory.ToArray();foreach(var value in values){cancellation.ThrowIfCancellationRequested();yield return value;}yield break;}
 using var samples=new FileStream(Path.Combine(Folder,"samples.jsonl"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
 using var reader=new StreamReader(samples);
 while(reader.ReadLine() is {} line){cancellation.ThrowIfCancellationRequested();yield return JsonSerializer.Deserialize<InjectionHistorySample>(line)??throw new JsonException("Null observation.");}}
/// <summary>
/// Keeps at most 12 samples per bin, with bins = maximumPoints/12 (at least 1); the default 1200
/// gives 100 bins and at most 1200 points. Returns empty when cancelled.
/// </summary>
public IReadOnlyList<InjectionHistorySample> ReadWindow(double start,double end,int maximumPoints=1200,CancellationToken cancellation=default){
 if(cancellation.IsCancellationRequested)return Array.Empty<InjectionHistorySample>();
 InjectionHistoryIndex index;long count;InjectionHistorySample[]? memory;
 // The last index entry strictly before start is a seek point at or before the window, given
 // time-ordered writes. The count snapshot stops the file read at samples already counted,
 // ignoring lines written later.
 lock(_sync){index=_indices.LastOrDefault(x=>x.Seconds<start)??new(0,0,0);count=Metadata.SampleCount;memory=Folder is null?_memory.ToArray():null;}
 var result=new List<InjectionHistorySample>();var bins=Math.Max(1,maximumPoints/12);var bucket=new List<InjectionHistorySample>();var bucketNumber=-1;
 // Per bucket, keeps the first and last sample, the Effective and Model extremes, the first and
 // last with an event, the first and last with a missing value, the first alarm and the first
 // fault, deduplicated and in bucket order.
 InjectionHistorySample[] Compact()=>new InjectionHistorySample?[]{
   bucket[0],
   bucket[^1],
   bucket.MinBy(x=>x.Effective??double.PositiveInfinity)!,
   bucket.MaxBy(x=>x.Effective??double.NegativeInfinity)!,
   bucket.MinBy(x=>x.Model??double.PositiveInfinity)!,
   bucket.MaxBy(x=>x.Model??double.NegativeInfinity)!,
   bucket.FirstOrDefault(x=>x.Event.Length>0)!,
   bucket.LastOrDefault(x=>x.Event.Length>0)!,
   bucket.FirstOrDefault(x=>!x.Effective.HasValue||!x.Model.HasValue)!,
   bucket.LastOrDefault(x=>!x.Effective.HasValue||!x.Model.HasValue)!,
   bucket.FirstOrDefault(x=>x.Alarm)!,
   bucket.FirstOrDefault(x=>x.Fault)!}
   .OfType<InjectionHistorySample>().Distinct()
   .OrderBy(x=>bucket.IndexOf(x)).ToArray();
 void Flush(){if(bucket.Count==0)return;
  result.AddRange(Compact());
  bucket.Clear();}
 // Example: start 0, end 50 and 100 bins put a sample at 12.3 s at 24.6, so bin 24. The .001 floor
 // avoids dividing by zero when start equals end, and the clamp puts end itself into the last bin.
 void Add(InjectionHistorySample sample){var number=(int)Math.Clamp((sample.Seconds-start)/Math.Max(.001,end-start)*bins,0,bins-1);
  // A changed bin flushes the previous one, so each bin forms one group only when input is in time
  // order.
  if(number!=bucketNumber){Flush();bucketNumber=number;}
  bucket.Add(sample);
  // Compacting an oversized bucket in place bounds memory while keeping its representative points.
  if(bucket.Count>256){var compact=Compact();bucket.Clear();bucket.AddRange(compact);}}
 if(memory is not null)foreach(var sample in memory){if(cancellation.IsCancellationRequested)return Array.Empty<InjectionHistorySample>();if(sample.Seconds>=start&&sample.Seconds<=end)Add(sample);}
 else{
  if(cancellation.IsCancellationRequested)return Array.Empty<InjectionHistorySample>();
  using var samples=new FileStream(Path.Combine(Folder,"samples.jsonl"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
  samples.Seek(index.Offset,SeekOrigin.Begin);
  using var reader=new StreamReader(samples);for(var number=index.Number;number<count&&reader.ReadLine() is {} line;number++){
  if(cancellation.IsCancellationRequested)return Array.Empty<InjectionHistorySample>();
  // Stops at the first sample past end, again relying on time order.
  if(JsonSerializer.Deserialize<InjectionHistorySample>(line) is {} sample){if(sample.Seconds>end)break;if(sample.Seconds>=start)Add(sample);}
  }
 }
 Flush();return cancellation.IsCancellationRequested?new List<InjectionHistorySample>():result;}}
public sealed class AlarmFaultInjectionHistoryStore:IDisposable
{readonly string? _directory;
public static string DefaultDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TelteRex","InjectionHistory");FileStream? _samples;StreamWriter? _index;
public ObservableCollection<InjectionHistoryRun> Runs{get;}=new();public event EventHandler? Changed;public InjectionHistoryRun? Current{get;private set;}public string Error{get;private set;}=string.Empty;
/// <summary>
/// Runs load newest first because folder names begin with a sortable UTC timestamp. A failing
/// folder is skipped, and Error keeps only the last message.
/// </summary>
public AlarmFaultInjectionHistoryStore(string? directory=null){_directory=directory;if(directory is null||!Directory.Exists(directory))return;string[] folders;
 try{folders=Directory.GetDirectories(directory);}
 catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){Error=ex.Message;return;}
 foreach(var folder in folders.OrderByDescending(x=>x)){
  try
  {
     var metadata=JsonSerializer.Deserialize<InjectionHistoryMetadata>(File.ReadAllText(Path.Combine(folder,"run.json")));
     if(metadata is not null)Runs.Add(new(metadata,folder,true));
  }
  catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException){Error=ex.Message;}
 }}
/// <summary>
/// Only one recording may be active, so End must run before the next Begin.
/// </summary>
public void Begin(AlarmFaultInjectionDraft definition,string pointName,IReadOnlyList<string>? observedBitIds=null,string detectionPointName=""){if(Current is not null)throw new InvalidOperationException("An injection recording is already active.");
 Error=string.Empty;
 var id=$"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}";
 string? folder=null;
 try
 {
    folder=_directory is null?null:Path.Combine(_directory,id);
    if(folder is not null)Directory.CreateDirectory(folder);
 }
 catch(Exception ex)when(ex is IOException or UnauthorizedAccessException)
 {
    Error=ex.Message;
    throw;
 }
// Snapshot mutable evaluation collections so later UI edits cannot rewrite
// the persisted criteria for this recorded test.
 // AllowedAlarmPointIds is copied because a record copy shares the original array with the editor.
 var snapshot=definition with{Acceptance=definition.Acceptance is {}acceptance
    ? acceptance with{AllowedAlarmPointIds=acceptance.AllowedAlarmPointIds.ToArray()}
    : null!};
 definition=snapshot;
 var run=new InjectionHistoryRun(new(id,DateTime.UtcNow,definition,pointName,0,0,"", observedBitIds is null?null:[..observedBitIds], detectionPointName),folder);
 try
 {
    // run.json is written before the sample files are opened, and CreateNew fails if a file
    // already exists. On failure the streams are closed and the exception is rethrown, leaving
    // Current unset and the run out of Runs.
    run.SaveMetadata();
    if(folder is not null)
    {
       _samples=new(Path.Combine(folder,"samples.jsonl"),FileMode.CreateNew,FileAccess.Write,FileShare.Read);
       _index=new(new FileStream(Path.Combine(folder,"index.jsonl"),FileMode.CreateNew,FileAccess.Write,FileShare.Read),new UTF8Encoding(false)){AutoFlush=true};
    }
 }
 catch
 {
    _samples?.Dispose();
    _samples=null;
    _index?.Dispose();
    _index=null;
    throw;
 }
 Current=run;
 // Inserting at 0 keeps Runs in the same newest-first order as the constructor.
 Runs.Insert(0,run);
}
public void Record(InjectionHistorySample sample){var run=Current;if(run is null)return;
 try
 {
    // The offset is taken before the write, so the entry points at this sample's line, and sample
    // 0 is always indexed at offset 0.
    var offset=_samples?.Position??0;var index=new InjectionHistoryIndex(sample.Seconds,offset,run.Metadata.SampleCount);
    // Flushing every line makes it visible to readers opened with FileShare.ReadWrite. Writing
    // happens before Append, so a failed write does not advance the count.
    if(_samples is not null){var line=System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(sample)+"\n");_samples.Write(line);_samples.Flush();if(index.Number%128==0)_index!.WriteLine(JsonSerializer.Serialize(index));}
    run.Append(sample,index);
    if(run.Metadata.SampleCount%100==0)run.SaveMetadata();
 }
 catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException)
 {
    Error=ex.Message;
    run.RecordingError=ex.Message;
    run.Metadata=run.Metadata with{EndReason="RecordingInterrupted"};
    _samples?.Dispose();
    _samples=null;
    _index?.Dispose();
    _index=null;
    Current=null;
 }
 Changed?.Invoke(this,EventArgs.Empty);}
/// <summary>
/// Current is cleared and the streams are closed before saving, so a failed save still leaves the
/// store ready for Begin. Changed fires even when no run was active.
/// </summary>
public void End(string reason){var run=Current;Current=null;_samples?.Dispose();_samples=null;_index?.Dispose();_index=null;if(run is not null){run.Metadata=run.Metadata with{EndReason=reason};try{run.SaveMetadata();}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){Error=run.RecordingError=ex.Message;}}Changed?.Invoke(this,EventArgs.Empty);}
public void Dispose()=>End("RecordingClosed");}
/// <summary>
/// volatile makes a write to IsActive visible to reads on other threads without a lock.
/// </summary>
public sealed class AlarmFaultInjectionActivity{public volatile bool IsActive;}
