/*
 * Captures a simulation run as gzip-compressed, newline-separated JSON records: one header, then
 * Signal Logic graph frames and per-compressor behavior frames. When the run ends, it turns them
 * into a base64 archive with a digest, or records why it could not. The recorder hooks each
 * compressor engine's capture callback in its constructor and holds back frames that arrive before
 * the header is written. Every write goes through one lock. A shared JSON options object, whose
 * converters write identity types as plain strings, is reused to load project packages and save
 * verification results. A command-line entry verifies a package's reference test and writes JSON
 * and HTML reports.
 */
using TelteRex.Models;
using TelteRex.ViewModels;
using PidLab.Core;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
}

public sealed record CompressorReplaySource(int CompressorNumber, StateBasedSimulationEngine Engine);
public sealed class PortableReplayRecorder : IDisposable
{
    /// <summary>
    /// SHA-256 of the assembly file holding this type, computed on first access and stamped onto
    /// every archive this recorder creates.
    /// </summary>
    public static string EngineBuildSha256 { get { return BuildHash.Value; } }
   /// <summary>
   /// Guards the archive, pending list, gzip stream and both flags, since frames arrive both
   /// through engine callbacks and through RecordGraph.
   /// </summary>
   private readonly object _gate = new();
    private readonly MemoryStream _bytes=new(); private readonly PortableReplayArchive _archive=new(){EngineBuildSha256=EngineBuildSha256};
    private readonly List<CompressorReplaySource> _sources=[];
    private readonly List<PortableReplayRecord> _pending=[];
    private readonly GZipStream? _gzip;
    /// <summary>
    /// Stays false until the header line is written; until then Record queues frames in _pending
    /// instead of writing them.
    /// </summary>
    private bool _ready;
    private bool _finished;
    internal PortableReplayRecorder(PortableReplayHeader header,
        IReadOnlyList<CompressorReplaySource> sources)
    {
        // The gzip stream leaves _bytes open, so after Complete disposes it _bytes.Length and
        // ToArray can still read the finished output.
        _gzip = new GZipStream(_bytes,CompressionLevel.Fastest,true);
        try
        {
            foreach(var source in sources.OrderBy(s=>s.CompressorNumber))
            {
                _sources.Add(source);
                // Seeding each compressor's count with zero lets Complete detect a compressor that
                // never produced a frame.
                _archive.CompressorFrames[source.CompressorNumber]=0;
                // The value BeginReplayCapture returns is stored in the header, and each captured
                // frame is routed through Record, tagged with its compressor number.
                header.Compressors[source.CompressorNumber]=source.Engine.BeginReplayCapture(frame=>
                    Record(new PortableReplayRecord{CompressorNumber=source.CompressorNumber,Behavior=frame}));
            }
            // Setting _ready and flushing the queue in one locked block keeps the header as the
            // first line, followed by queued frames in arrival order. No callback can write
            // between them.
            lock(_gate)
            {
                _ready=true;
                Write(new PortableReplayRecord{Header=header});
                foreach(var record in _pending) Write(record);
                _pending.Clear();
            }
        }
        catch { Dispose(); throw; }
    }

    public void RecordGraph(PlantTestReplayFrame? frame)
    {
        // A missing frame marks the whole archive unavailable rather than leaving a silent gap in
        // the graph sequence.
        if(frame is null) { MarkUnavailable(
            "A scheduler cycle has no complete Signal Logic replay frame."); return; }
        Record(new PortableReplayRecord{Graph=frame});
    }

    public void MarkUnavailable(string reason)
    {
        // Only the first reason is kept; later reasons are ignored.
        lock(_gate) if(_archive.UnavailableReason.Length==0) _archive.UnavailableReason=reason;
    }

    private void Record(PortableReplayRecord record)
    {
        lock(_gate)
        {
            // After completion or once a reason is set, records are dropped silently.
            if(_finished || _archive.UnavailableReason.Length>0) return;
            try
            {
                if(!_ready)
                    _pending.Add(ProjectSystemDesignService.Copy(record));
                else
                    Write(record);
            }
            catch(Exception ex)
            {
                // A serialization or write error becomes the unavailable reason instead of
                // propagating into the engine callback that delivered the frame.
                _archive.UnavailableReason="Replay capture failed: "+ex.Message;
            }
        }
    }

    /// <summary>
    /// Callers must hold _gate; the constructor and Record both call this inside the lock.
    /// </summary>
    private void Write(PortableReplayRecord record)
    {
        var line=JsonSerializer.SerializeToUtf8Bytes(record,Json);
        // The +1 counts the newline separator. For example, with 268,435,000 bytes already
        // written, a 500-byte line gives 268,435,501, which exceeds the 268,435,456 limit, so it
        // is rejected. _bytes.Length only reflects what gzip has flushed so far, so Complete
        // checks it again.
        if(_archive.UncompressedBytes+line.Length+1>MaximumExpandedBytes ||
                _bytes.Length>MaximumCompressedBytes)
        {
            _archive.UnavailableReason="The portable replay size limit was reached; use the full evidence bundle.";
            return;
        }
        _gzip!.Write(line);
        _gzip.WriteByte((byte)'\n');
        _archive.UncompressedBytes+=line.Length+1;
        if(record.Graph is not null) _archive.GraphFrames++;
        if(record.Behavior is not null) _archive.CompressorFrames[record.CompressorNumber]++;
    }

    /// <summary>
    /// The unlocked check is a fast path; the check inside the lock makes a second caller get the
    /// same archive without closing the stream again.
    /// </summary>
    public PortableReplayArchive Complete()
    {
        if(_finished) return _archive;
        foreach(var source in _sources) source.Engine.EndReplayCapture();
        lock(_gate)
        {
            if(!_finished)
            {
                _finished=true;
                // Disposing gzip flushes the final block and trailer into _bytes.
                try { _gzip!.Dispose(); }
                catch(Exception ex) { _archive.UnavailableReason="Replay capture could not be completed: "+ex.Message; }
                // The archive needs at least one graph frame, at least one compressor and a
                // nonzero count for every compressor. This overrides any earlier reason.
                if(_archive.GraphFrames==0 || _archive.CompressorFrames.Count==0 ||
                        _archive.CompressorFrames.Values.Any(n=>n==0))
                    _archive.UnavailableReason="The run did not record both Signal Logic and every compressor behavior engine.";
                if(_bytes.Length>MaximumCompressedBytes)
                    _archive.UnavailableReason="The portable replay size limit was reached; use the full evidence bundle.";
                if(_archive.UnavailableReason.Length==0)
                {
                    // The payload and its digest are filled in only when no reason is set. The
                    // digest is taken over the base64 text, not the raw bytes.
                    _archive.GzipBase64=Convert.ToBase64String(_bytes.ToArray());
                    _archive.ContentSha256=ProjectPortableEnvironment.Digest(_archive.GzipBase64);
                }
                _bytes.Dispose();
            }
            return _archive;
        }
    }

    /// <summary>
    /// Disposing completes the archive, so a using block finishes capture even when a run throws.
    /// </summary>
    public void Dispose() => Complete();
    /// <summary>
    /// Limit of 256 MiB of JSON lines before compression.
    /// </summary>
    internal const long MaximumExpandedBytes=256L*1024*1024;
    internal const int MaximumCompressedBytes=32*1024*1024;    // inline artifact
    /// <summary>
    /// Enables case-insensitive property names, omits null properties, writes enums as names and
    /// writes each identity type as a bare string.
    /// </summary>
    internal static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,
        DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters=
        {
            new System.Text.Json.Serialization.JsonStringEnumConverter(),
            new ReplayIdentityConverter<SystemConnectionId>(v=>new SystemConnectionId(v),v=>v.Value),
            new ReplayIdentityConverter<SystemDeviceId>(v=>new SystemDeviceId(v),v=>v.Value),
            new ReplayIdentityConverter<SystemPointId>(v=>new SystemPointId(v),v=>v.Value),
            new ReplayIdentityConverter<SystemObjectId>(v=>new SystemObjectId(v),v=>v.Value),
            new ReplayIdentityConverter<SystemSignalId>(v=>new SystemSignalId(v),v=>v.Value)
        }};
    private static readonly Lazy<string> BuildHash=new(()=>Convert.ToHexString(
        SHA256.HashData(File.ReadAllBytes(typeof(PortableReplayRecorder).Assembly.Location))));
}

/// <summary>
/// Writes an identity as its string value. It reads either a bare string or an object with a
/// "Value" property, so both forms load.
/// </summary>
internal sealed class ReplayIdentityConverter<T>(Func<string,T> create,Func<T,string> value)
    : System.Text.Json.Serialization.JsonConverter<T>
{
    public override T Read(ref System.Text.Json.Utf8JsonReader reader,Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        if(reader.TokenType==System.Text.Json.JsonTokenType.String) return create(reader.GetString()!);
        using var document=System.Text.Json.JsonDocument.ParseValue(ref reader);
        return create(document.RootElement.GetProperty("Value").GetString()!);
    }
    public override void Write(System.Text.Json.Utf8JsonWriter writer,T id,System.Text.Json.JsonSerializerOptions options)
        =>writer.WriteStringValue(value(id));
}

public static class PortableReplayReport
{
    /// <summary>
    /// Writes an indented JSON copy of the result and an HTML page sharing the same prefix, and
    /// returns the HTML path.
    /// </summary>
    public static string Save(string prefix,PortableReplayVerification result,
        ProjectReferenceTest reference)
    {
        // E HTML-encodes every result-derived string. N formats with G8 in the invariant culture,
        // so 0.1234567891 becomes 0.12345679.
        static string E(string value)=>WebUtility.HtmlEncode(value);
        static string N(double value)=>value.ToString("G8",CultureInfo.InvariantCulture);
        prefix=Path.GetFullPath(prefix);
        Directory.CreateDirectory(Path.GetDirectoryName(prefix)!);
        File.WriteAllText(prefix+".json",JsonSerializer.Serialize(result,
            new JsonSerializerOptions(PortableReplayRecorder.Json){WriteIndented=true}));
        var html=new StringBuilder("<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>Portable simulation replay</title><style>body{font:16px system-ui;max-width:1200px;margin:32px auto;padding:0 20px;color:#173047}table{border-collapse:collapse;width:100%}td,th{padding:8px;border-bottom:1px solid #ddd;text-align:right}td:first-child,th:first-child{text-align:left}.different{background:#ffe8dd}code{overflow-wrap:anywhere}small{color:#526573}</style>");
        html.Append("<h1>Portable simulation replay: ").Append(E(result.Status)).Append("</h1><p>")
            .Append(E(result.Detail)).Append("</p>");
        html.Append("<p>Reference run: <code>").Append(E(result.RunId)).Append("</code> · Original Plant Test outcome: ")
            .Append(reference.Outcome).Append("</p>");
        html.Append("<p>").Append(result.GraphFrames)
            .Append(" Signal Logic cycles · ").Append(result.CompressorFrames)
            .Append(" compressor behavior steps</p>");
        html.Append("<p>Absolute tolerance: ").Append(N(result.AbsoluteTolerance))
            .Append(" · Relative tolerance: ").Append(N(result.RelativeTolerance)).Append("</p>");
        html.Append("<p><small>Recorded inputs and internal starting states are replayed in private engines. The controller program, protocol timing, and physical hardware are not executed. A matching replay does not change the original Plant Test acceptance outcome.</small></p>");
        html.Append("<table><thead><tr><th>Signal</th><th>Samples</th><th>Differences</th><th>Max error</th><th>Mean error</th><th>RMSE</th><th>First difference (s)</th></tr></thead><tbody>");
        // Signals with the most differences come first; ties are ordered by name using ordinal
        // comparison.
        foreach(var item in result.Signals.OrderByDescending(s=>s.Value.Differences).ThenBy(s=>s.Key,StringComparer.Ordinal))
        {
            var s=item.Value;
            html.Append(s.Differences>0?"<tr class=\"different\">":"<tr>").Append("<td>").Append(E(item.Key))
                .Append("</td><td>").Append(s.Samples).Append("</td><td>").Append(s.Differences)
                .Append("</td><td>").Append(N(s.MaximumAbsoluteError)).Append("</td><td>")
                .Append(N(s.MeanAbsoluteError)).Append("</td><td>").Append(N(s.RootMeanSquareError)).Append("</td><td>")
                .Append(s.FirstDifferenceSeconds is double v?N(v):"—").Append("</td></tr>");
        }
        html.Append("</tbody></table><p><small>Engine build: <code>").Append(E(result.EngineBuildSha256))
            .Append("</code><br>Reference fingerprint: <code>").Append(E(result.ReferenceIntegritySha256))
            .Append("</code></small></p></html>");
        File.WriteAllText(prefix+".html",html.ToString());return prefix+".html";
    }
    /// <summary>
    /// Exit code 0 means verification succeeded, 1 means it ran but did not succeed, and 2 means an
    /// exception, whose full text is written to the .failure.txt file.
    /// </summary>
    public static int RunCli(string[] args)
    {
        var output=Arg("--output-prefix",args)??Path.Combine("Reports","PortableReplay","Verification");
        try
        {
            var path=Arg("--verify-portable-reference",args)??throw new ArgumentException("A project filename is required.");
            // Uses the recorder's options so identity values load from either string or object
            // form.
            var package=JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(File.ReadAllText(path),PortableReplayRecorder.Json);
            var reference=package?.ReferenceTest??throw new InvalidDataException("This project has no reference test.");
            var result=PortableReplayVerifier.Verify(reference);
            Save(output,result,reference);
            Console.WriteLine("Portable replay: "+result.Status+". "+result.Detail);
            return result.Succeeded?0:1;
        }
        catch(Exception ex)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
            File.WriteAllText(output+".failure.txt",ex.ToString());
            return 2;
        }
    }
    /// <summary>
    /// Returns the value following the first occurrence of the key, or null when the key is absent
    /// or is the last argument.
    /// </summary>
    private static string? Arg(string key,string[] args)
    {
        int i=Array.IndexOf(args,key);return i<0||i+1>=args.Length?null:args[i+1];
    }
}
