/*
 * Re-executes a recorded run from its portable archive and checks that every recorded output is
 * reproduced. Verify checks the reference and archive metadata first, then streams
 * newline-delimited JSON records from ReadRecords. The first record is a header that rebuilds the
 * point and signal registries, the graph state and each compressor's engine state. Each later
 * record is one graph frame or one compressor behavior frame, and each is compared through
 * Compare. Compare accumulates per-signal error statistics in the shared result, and frame counts
 * are reconciled against the archive at the end.
 */
using TelteRex.Models;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace TelteRex.Services;

/// <summary>
/// Reexecutes a portable recording from its recorded input frames and initial state.
/// This requires no live PLC, plant, or synthetic input regeneration: it verifies
/// that the recorded graph and compressor behavior can reproduce their outputs.
/// </summary>
public static class PortableReplayVerifier
{
    /// <summary>
    /// Failures do not propagate: any exception becomes Status "Unavailable" with its message, and
    /// cancellation becomes "Cancelled". In both cases Succeeded keeps its default value.
    /// </summary>
    public static PortableReplayVerification Verify(ProjectReferenceTest reference, CancellationToken cancellationToken = default)
    {
        // The result is filled before validation so that a failed verification still reports which
        // run and engine build it concerned.
        var result = new PortableReplayVerification
        {
            RunId = reference.RunId,
            ReferenceIntegritySha256 = reference.IntegritySha256,
            EngineBuildSha256 = PortableReplayRecorder.EngineBuildSha256
        };
        try
        {
            // Validate returns a problem description, or a non-string when the reference is
            // acceptable.
            if (ProjectReferenceTestService.Validate(reference) is string problem) throw new InvalidDataException(problem);
            if (!reference.Completed || !reference.PreparationUnchanged) throw new InvalidDataException("The reference run was interrupted or its preparation changed.");
            var archive = reference.Replay ?? throw new InvalidDataException("This reference has no portable replay. Record a new Plant Test with this application.");
            if (archive.UnavailableReason.Length != 0) throw new InvalidDataException(archive.UnavailableReason);
            // Replay needs an exact schema string and the same engine build hash as the recording.
            if (archive.SchemaVersion != "1.0" || archive.EngineBuildSha256 != result.EngineBuildSha256)
                throw new InvalidDataException("Replay requires the same simulation-engine build that recorded this reference.");
            // The digest is taken over the Base64 text itself, so it is checked before anything is
            // decoded.
            if (archive.ContentSha256 != ProjectPortableEnvironment.Digest(archive.GzipBase64))
                throw new InvalidDataException("The portable replay fingerprint is invalid.");
            // Size limits are checked before Base64 decoding and decompression. The declared
            // uncompressed size must be positive and within the same 256 MiB cap that ReadRecords
            // enforces while streaming.
            if (archive.GzipBase64.Length > 44_739_244 || archive.UncompressedBytes <= 0 || archive.UncompressedBytes > 256 * 1024 * 1024)
                throw new InvalidDataException("The portable replay exceeds the supported size limit.");
            var package = reference.TestedProject;
            // ReadRecords is lazy, so records are decoded only as MoveNext is called. Disposing
            // the enumerator also disposes its streams if verification stops early.
            using var reader = ReadRecords(archive, cancellationToken).GetEnumerator();
            if (!reader.MoveNext() || reader.Current.Header is null) throw new InvalidDataException("The replay starting state is missing.");
            var header = reader.Current.Header;
            // The registries are rebuilt only from the header, so no live connection or device
            // configuration takes part.
            var points = new SystemPointRegistry();
            foreach (var connection in header.Connections) points.RegisterConnection(connection);
            foreach (var device in header.Devices) points.RegisterDevice(device);
            points.RegisterPoints(header.Points);
            points.RegisterModbusBindings(header.Bindings.ToDictionary(b => b.PointId, b => b.Binding));
            var signals = new SystemSignalRegistry();
            signals.ReplaceCatalog(header.Objects, header.Signals, header.Aliases);
            var compiler = new ReusableIntegrationGraphCompiler(points, new ReusableBlockLibrary(), new ReusableFormulaCompiler(), null, signals);
            var graph = compiler.Compile(package.Integration.Graph);
            // The plan's signature must equal the one recorded for the reference. A missing plan
            // also fails, because the null-conditional comparison is then unequal.
            if (!graph.Succeeded || graph.Plan?.Signature != reference.ActiveGraphSignature)
                throw new InvalidDataException("The captured graph cannot reproduce its recorded execution signature. " + string.Join("; ", graph.Diagnostics.Select(d => d.Message)));
            var runtime = new ReusableGraphExecutionEngine(null);
            // A fresh activation: no state is carried over, the recorded state is restored below.
            runtime.Activate(graph.Plan, false);
            runtime.RestoreState(header.GraphState);
            var environment = package.EquipmentEnvironment;
            // The header, the prepared environment and the archive's frame table must list the
            // same compressor numbers. Duplicates in the environment also fail: for example,
            // header {1,2} against environment [1,1,2].
            if (!header.Compressors.Keys.OrderBy(n => n).SequenceEqual(environment.Compressors.Select(c => c.CompressorNumber).OrderBy(n => n))
                || !header.Compressors.Keys.OrderBy(n => n).SequenceEqual(archive.CompressorFrames.Keys.OrderBy(n => n)))
                throw new InvalidDataException("The replay does not include every prepared compressor.");
            var engines = new Dictionary<int, StateBasedSimulationEngine>();
            // Per-compressor frame counters start at zero and are reconciled with the archive
            // after the loop.
            var frames = header.Compressors.Keys.ToDictionary(n => n, _ => 0L);
            foreach (var entry in header.Compressors)
            {
                // Single throws if a compressor has no behavior asset or more than one.
                var tables = JsonSerializer.Deserialize<StateSimulationTableSet>(environment.BehaviorAssets.Single(a => a.CompressorNumber == entry.Key).TableJson)!;
                engines[entry.Key] = StateBasedSimulationEngine.RestoreForReplay(tables, entry.Value);
            }
            DateTime? lastTimestamp = null;
            while (reader.MoveNext())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var record = reader.Current;
                // After the header, every record must carry exactly one of Graph or Behavior and
                // no further header.
                if ((record.Header is not null) || (record.Graph is null) == (record.Behavior is null))
                    throw new InvalidDataException("Invalid replay record ordering.");
                if (record.Graph is { } frame)
                {
                    // Strictly increasing timestamps are enforced only across graph frames;
                    // behavior frame timestamps are not checked here.
                    if (lastTimestamp is { } previous && frame.TimestampUtc <= previous)
                            throw new InvalidDataException("Replay scheduler timestamps are not strictly increasing.");
                    lastTimestamp = frame.TimestampUtc;
                    // All three read callbacks are answered from the frame's recorded inputs, and
                    // a missing input aborts verification. The two remaining callbacks return
                    // null, and the recorded injection factors are applied unchanged.
                    var snapshot = runtime.Execute(frame.TimestampUtc,
                        input => frame.Inputs.TryGetValue(input.NodeId, out var value)
                            ? new ReusablePointReadResult(new ReusableSignalValue(value.Value, value.Type, value.UnitId, value.Dimension, value.Quality, "Portable recorded input"), null)
                            : throw new InvalidDataException("Missing graph input: " + input.NodeId),
                        input => frame.Inputs.TryGetValue(input.NodeId, out var value)
                            ? new ReusablePointReadResult(new ReusableSignalValue(value.Value, value.Type, value.UnitId, value.Dimension, value.Quality, "Portable recorded input"), null)
                            : throw new InvalidDataException("Missing graph input: " + input.NodeId),
                        input => frame.Inputs.TryGetValue(input.NodeId, out var value)
                            ? new ReusablePointReadResult(new ReusableSignalValue(value.Value, value.Type, value.UnitId, value.Dimension, value.Quality, "Portable recorded input"), null)
                            : throw new InvalidDataException("Missing graph input: " + input.NodeId),
                        (_, _) => null, (_, _) => null, frame.InjectionFactors);
                    // The set of output keys must be non-empty and identical to what the engine
                    // produced.
                    if (frame.ExpectedOutputs.Count == 0 || !frame.ExpectedOutputs.Keys.OrderBy(k => k).SequenceEqual(snapshot.Outputs.Keys.OrderBy(k => k)))
                        throw new InvalidDataException("Replay graph output coverage differs from the recording.");
                    foreach (var expected in frame.ExpectedOutputs)
                    {
                        var actual = snapshot.Outputs[expected.Key];
                        // For graph outputs, any mismatch in quality, type, unit or dimension
                        // counts as a difference even when the values agree.
                        Compare(result, "graph/" + expected.Key, expected.Value.Value, actual.Value, frame.ElapsedSeconds,
                            expected.Value.Quality == actual.Quality && expected.Value.Type == actual.Type && expected.Value.UnitId == actual.UnitId
                            && expected.Value.Dimension == actual.Dimension);
                    }
                    result.GraphFrames++;
                }
                else if (record.Behavior is { } behavior)
                {
                    if (!engines.TryGetValue(record.CompressorNumber, out var engine)) throw new InvalidDataException("An unexpected compressor appears in the replay.");
                    var output = engine.GetSimulationFrame(behavior.Demand, behavior.Conditions, behavior.TimestampUtc);
                    // Elapsed time is measured from that compressor's restored header time, not
                    // from the graph timeline.
                    var elapsed = (behavior.TimestampUtc - header.Compressors[record.CompressorNumber].Time).TotalSeconds;
                    var prefix = $"compressor-{record.CompressorNumber}/";
                    // The state enum is compared as a number through the same tolerance check as
                    // other values. The null-forgiving operators assume the engine always reports
                    // a state and a time in state.
                    Compare(result, prefix + "state", (int)behavior.State, (int)output.State!.Value, elapsed);
                    Compare(result, prefix + "time-in-state", behavior.TimeInState, output.TimeInStateSeconds!.Value, elapsed);
                    if (!behavior.Values.Keys.OrderBy(k => k).SequenceEqual(output.Values.Keys.OrderBy(k => k)))
                        throw new InvalidDataException("Replay compressor output coverage differs from the recording.");
                    foreach (var expected in behavior.Values) Compare(result, prefix + expected.Key, expected.Value, output.Values[expected.Key], elapsed);
                    frames[record.CompressorNumber]++;
                    result.CompressorFrames++;
                }
            }
            // Counts must equal the archive's, there must be at least one graph frame, and every
            // compressor must have at least one frame.
            if (result.GraphFrames != archive.GraphFrames || result.GraphFrames == 0 || frames.Any(c => c.Value == 0 || c.Value != archive.CompressorFrames[c.Key]))
                throw new InvalidDataException("The replay is incomplete; recorded frame counts do not match.");
            // A replay that compared no signals is not a success, even though it has no
            // differences.
            result.Succeeded = result.Signals.Count > 0 && result.Signals.Values.All(s => s.Differences == 0);
            result.Status = result.Succeeded ? "Matched" : "Different";
            result.Detail = result.Succeeded
                ? "Every recorded Signal Logic and compressor behavior output matched within the reported tolerances. Controller commands were replayed as recorded inputs."
                : "The replay differs from the recorded simulation. Inspect per-signal errors and first-difference times.";
        }
        catch (OperationCanceledException) { result.Status = "Cancelled"; result.Detail = "Replay verification cancelled."; }
        catch (Exception ex) { result.Status = "Unavailable"; result.Detail = ex.Message; }
        return result;
    }

    /// <summary>
    /// Folds one expected/actual pair into the per-id statistics. A sample is different when its
    /// metadata differs or when its error exceeds the absolute tolerance plus the relative
    /// tolerance times the larger magnitude.
    /// </summary>
    private static void Compare(PortableReplayVerification result, string id, double expected, double actual, double seconds, bool metadataMatches = true)
    {
        // A non-finite value throws, which makes the whole verification Unavailable rather than
        // Different.
        if (!double.IsFinite(expected) || !double.IsFinite(actual)) throw new InvalidDataException("Non-finite replay output: " + id);
        if (!result.Signals.TryGetValue(id, out var item)) result.Signals[id] = item = new ReplaySignalComparison();
        var difference = Math.Abs(actual - expected);
        if (!double.IsFinite(difference)) throw new InvalidDataException("Replay error exceeds the numeric range: " + id);
        var different = !metadataMatches
            || difference > result.AbsoluteTolerance + result.RelativeTolerance * Math.Max(Math.Abs(expected), Math.Abs(actual));
        item.Samples++;
        // This is a running mean. For example, differences of 2 and then 4 give 2, then 2 + (4 −
        // 2) / 2 = 3.
        item.MeanAbsoluteError += (difference - item.MeanAbsoluteError) / item.Samples;
        // RMS is updated incrementally as sqrt(old² (n−1)/n + d²/n), with both terms scaled by the
        // larger value so that squaring cannot overflow. For example, old 2 with n = 2 and d = 4
        // gives 4 · sqrt(0.125 + 0.5) ≈ 3.162, which is sqrt((4 + 16) / 2).
        var magnitude = Math.Max(item.RootMeanSquareError, difference);
        // When both the old RMS and the new difference are zero, the RMS stays at zero.
        if (magnitude > 0)
            item.RootMeanSquareError = magnitude * Math.Sqrt(Math.Pow(item.RootMeanSquareError / magnitude, 2)
                * ((double)(item.Samples - 1) / item.Samples) + Math.Pow(difference / magnitude, 2) / item.Samples);
        item.MaximumAbsoluteError = Math.Max(item.MaximumAbsoluteError, difference);
        if (different)
        {
            item.Differences++;
            // Only the time of the first differing sample is kept.
            item.FirstDifferenceSeconds ??= seconds;
        }
    }

    /// <summary>
    /// Decodes Base64, gunzips, and yields one deserialized record per newline-terminated line.
    /// Expanded bytes are counted against the manifest as the stream is read.
    /// </summary>
    internal static IEnumerable<PortableReplayRecord> ReadRecords(PortableReplayArchive archive, CancellationToken token = default)
    {
        var raw = Convert.FromBase64String(archive.GzipBase64);
        using var input = new MemoryStream(raw);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        // Invalid UTF-8 throws instead of being replaced, and a byte-order mark is detected if
        // present.
        using var reader = new StreamReader(gzip, new UTF8Encoding(false, true), true);
        var line = new StringBuilder(); var buffer = new char[4096]; long read = 0; int count;
        while ((count = reader.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            for (var i = 0; i < count; i++)
                if (buffer[i] == '\n')
                {
                    // The byte count re-encodes the line as UTF-8 and adds one for the newline.
                    // For example, the line "{}" adds 3.
                    var text = line.ToString(); line.Clear(); read += Encoding.UTF8.GetByteCount(text) + 1;
                    // Checking while streaming stops decompression as soon as the output grows
                    // past the manifest or the fixed cap.
                    if (read > 256L * 1024 * 1024 || read > archive.UncompressedBytes) throw new InvalidDataException("Replay expanded size does not match its manifest.");
                    yield return JsonSerializer.Deserialize<PortableReplayRecord>(text, PortableReplayRecorder.Json) ?? throw new InvalidDataException("Empty replay record.");
                }
                else if (line.Length < 4_194_304) line.Append(buffer[i]);
                else throw new InvalidDataException("Replay record exceeds the size limit.");
        }
        // A final line without a newline, or a total that is short of the manifest, is treated as
        // truncation.
        if (line.Length != 0 || read != archive.UncompressedBytes) throw new InvalidDataException("Truncated replay recording.");
    }
}
