/*
 * Records one plant test run into its own evidence directory. Snapshot JSON files are written at
 * once on the caller's thread. Streamed CSV and JSON-lines records go through a queue of typed
 * write requests, which one long-running background task drains in order. The public Write methods
 * enqueue requests and bump Interlocked counters, and the loop sends each request to the matching
 * StreamWriter, flushing every stream after a set number of samples. Flush, WriteResult and
 * Dispose all wait for the queue to reach a checkpoint. The first failure in the background loop
 * is kept and turns every later call into an IOException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class PlantTestEvidenceWriter : IDisposable
{
    /// <summary>
    /// Indented output with enum names as strings, used for the single-document snapshot files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// No indentation, so each serialized record stays on one line as the .jsonl files need.
    /// </summary>
    private static readonly JsonSerializerOptions JsonLineOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Created without a capacity, so it is unbounded and backed by a FIFO queue. Requests are
    /// written in the order they were added, and the Flush checkpoint relies on that order.
    /// </summary>
    private readonly BlockingCollection<EvidenceWriteRequest> _writeQueue = new();
    private readonly StreamWriter _samples;
    private readonly StreamWriter _events;
    private readonly StreamWriter _overview;
    private readonly StreamWriter _keyedSignals;
    private readonly StreamWriter _modbusRequests;
    /// <summary>
    /// Null unless the manifest is replay compatible. WriteReplayInputs returns early when it is
    /// null.
    /// </summary>
    private readonly StreamWriter? _replayInputs;
    /// <summary>
    /// Null when the plan has no capacity actions. Capacity requests queued in that case match no
    /// switch case in ProcessWriteQueue and are dropped.
    /// </summary>
    private readonly StreamWriter? _capacityActions;
    private readonly PlantTestEvidenceManifest? _manifest;
    private readonly string? _manifestPath;
    private readonly int _flushInterval;
    private readonly Task _writeTask;
    /// <summary>
    /// Touched only by the consumer thread, so it needs no Interlocked access. It counts samples
    /// written since the last FlushCore.
    /// </summary>
    private long _pendingFlushSamples;
    /// <summary>
    /// These counters are raised by callers when a record is queued, not when it is written. They
    /// are read through Interlocked by the count properties and by FinalizeManifest.
    /// </summary>
    private long _sampleCount;
    private long _keyedSignalSampleCount;
    private long _modbusRequestRecordCount;
    private long _replayInputCount;
    private long _replayInputAttemptCount;
    private long _replayInputFailureCount;
    /// <summary>
    /// Set once by the consumer through CompareExchange, so only the first exception is kept.
    /// </summary>
    private Exception? _writerFailure;
    private bool _disposed;

    public PlantTestEvidenceWriter(PlantTestPlan plan, string runId, string? evidenceRoot = null,
        PlantTestEvidenceCaptureContext? captureContext = null)
    {
        var safeName = SafeFileName(plan.Id);
        // The directory name joins the UTC start time, the cleaned plan id and the last six
        // characters of runId, for example "..._Load Step_456789". A runId shorter than six
        // characters makes the range slice throw.
        EvidenceDirectory = Path.GetFullPath(Path.Combine(
            evidenceRoot ?? new ProjectWorkspacePaths().PrepareEvidenceRoot(),
            $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{safeName}_{runId[^6..]}"));
        Directory.CreateDirectory(EvidenceDirectory);
        SamplesPath = Path.Combine(EvidenceDirectory, "samples.csv");
        EventsPath = Path.Combine(EvidenceDirectory, "events.jsonl");
        KeyedSignalsPath = Path.Combine(EvidenceDirectory, "keyed-signals.jsonl");
        ModbusRequestsPath = Path.Combine(EvidenceDirectory, "modbus-requests.jsonl");

        // A full copy of the plan is written before any stream is opened.
        File.WriteAllText(Path.Combine(EvidenceDirectory, "plan.modbustest"),
            JsonSerializer.Serialize(plan, JsonOptions), Encoding.UTF8);
        // FileMode.Create truncates any file of the same name, so a reused directory starts empty
        // for each stream.
        _samples = OpenEvidenceWriter(SamplesPath);
        _events = OpenEvidenceWriter(EventsPath);
        _overview = OpenEvidenceWriter(Path.Combine(EvidenceDirectory, "overview-samples.jsonl"));
        _keyedSignals = OpenEvidenceWriter(KeyedSignalsPath);
        _modbusRequests = OpenEvidenceWriter(ModbusRequestsPath);
        if (plan.CapacityActions.Count > 0)
        {
            _capacityActions = OpenEvidenceWriter(Path.Combine(EvidenceDirectory, "capacity-actions.jsonl"));
        }
        if (captureContext is not null)
        {
            _manifest = captureContext.Manifest;
            _manifestPath = Path.Combine(EvidenceDirectory, "evidence-manifest.json");
            // WriteSnapshot skips null parts of the context, so those files may be absent.
            WriteSnapshot("active-graph.json", captureContext.ActiveGraph);
            WriteSnapshot("compiled-plan-manifest.json", captureContext.CompiledPlan);
            WriteSnapshot("parameter-catalog.json", captureContext.ParameterCatalog);
            WriteSnapshot("initial-replay-state.json", captureContext.InitialState);
            WriteSnapshot("topology-snapshot.json", captureContext.Topology);
            // This first manifest is written now and rewritten by FinalizeManifest with the
            // outcome and artifact list.
            File.WriteAllText(_manifestPath, JsonSerializer.Serialize(_manifest, JsonOptions), Encoding.UTF8);
            if (_manifest.Compatibility == PlantTestEvidenceCompatibility.ReplayCompatible)
            {
                // ReplayInputsPath stays an empty string when replay capture is off.
                ReplayInputsPath = Path.Combine(EvidenceDirectory, "replay-inputs.jsonl");
                _replayInputs = OpenEvidenceWriter(ReplayInputsPath);
            }
        }
        // Values of zero or below become 1, which means all streams are flushed after every
        // sample.
        _flushInterval = Math.Max(1, plan.Evidence.FlushIntervalSamples);
        // Written synchronously before the consumer starts, so it is always the first line. Its
        // column order must match the values in WriteSampleCore.
        _samples.WriteLine("TimestampUtc,CapturedUtc,ElapsedSeconds,PhaseId,PhaseName,PhaseElapsedSeconds,LoadPercent,LoadKw,EnableRequested,ChillerReady,EvaporatorFlowPercent,EvaporatorFlowKgPerSecond,RefrigerantLevelPercent,EvaporatorEnteringCelsius,EvaporatorLeavingCelsius,LeavingSetpointCelsius,CondenserFlowPercent,CondenserEnteringCelsius,CondenserLeavingCelsius,AmbientCelsius,MonitoredPowerKw,ActiveAlarmCount,StalePointCount,ConflictCount,RuntimeFailedCycles,UsedEvaporatorDesignFlowFallback,UsedCondenserDesignFlowFallback,IoModbusServerRunning,IoModbusRequestCount,IoModbusRejectedRequestCount,IoModbusRequestAgeSeconds,CompressorModbusServerRunning,CompressorModbusRequestCount,CompressorModbusRejectedRequestCount,CompressorModbusRequestAgeSeconds,GridInputKw,BackupInputKw,BuildingSupplyCelsius,BuildingReturnCelsius,MachineCoolingKw,OtherChillersCoolingKw,TotalCoolingKw,NetHeatKw,StoredEnergyChangeKj,EnergyBalanceResidualKj,MachineHeatRejectionKw");
        // LongRunning gives the loop its own thread, because GetConsumingEnumerable blocks while
        // the queue is empty.
        _writeTask = Task.Factory.StartNew(ProcessWriteQueue, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // Queued only after the task starts, so RunStarted is the first event record.
        WriteEvent("RunStarted", $"Plant test '{plan.Name}' started.", 0);
    }

    public string EvidenceDirectory { get; }
    public string SamplesPath { get; }
    public string EventsPath { get; }
    public string KeyedSignalsPath { get; }
    public string ModbusRequestsPath { get; }
    public string ReplayInputsPath { get; } = string.Empty;
    public long SampleCount => Interlocked.Read(ref _sampleCount);
    public long KeyedSignalSampleCount => Interlocked.Read(ref _keyedSignalSampleCount);
    public long ModbusRequestRecordCount => Interlocked.Read(ref _modbusRequestRecordCount);
    public long ReplayInputCount => Interlocked.Read(ref _replayInputCount);
    public long ReplayInputAttemptCount => Interlocked.Read(ref _replayInputAttemptCount);
    public long ReplayInputFailureCount => Interlocked.Read(ref _replayInputFailureCount);

    public void WriteSample(PlantTestSample sample)
    {
        ThrowIfDisposed();
        Enqueue(new SampleWriteRequest(sample));
        // The counter is raised only after Enqueue succeeds, so a rejected sample is not counted.
        Interlocked.Increment(ref _sampleCount);
    }

    /// <summary>
    /// Snapshot writers run on the caller's thread, bypass the queue, and overwrite the file on
    /// each call.
    /// </summary>
    public void WriteOverviewHeader(OverviewRunHeader header)
        => WriteSnapshot("overview.json", header);

    public void WriteCapacityControllers(IReadOnlyList<PlantTestCapacityControllerIdentity> controllers)
        => WriteSnapshot("capacity-controllers.json", controllers);

    /// <summary>
    /// Has no disposed check of its own; Enqueue still throws once the writer has failed.
    /// </summary>
    public void WriteCapacityAction(PlantTestCapacityEvidence evidence)
        => Enqueue(new CapacityWriteRequest(evidence));

    public void WriteOverviewState(PlantTestRunState state)
        => WriteSnapshot("overview-state.json", state);

    public void WriteOverviewSample(OverviewSample sample)
        => Enqueue(new OverviewWriteRequest(sample));

    public void WriteKeyedSignals(PlantTestSample sample, IReadOnlyList<PlantTestKeyedSignalValue> signals)
    {
        ThrowIfDisposed();
        Enqueue(new KeyedSignalsWriteRequest(sample, signals));
        Interlocked.Increment(ref _keyedSignalSampleCount);
    }

    public void WriteReplayInputs(PlantTestReplayFrame frame)
    {
        ThrowIfDisposed();
        if (_replayInputs is null) return;
        // Every attempt is counted. A null frame counts as a failure and writes nothing, and
        // FinalizeManifest uses both counts to decide whether replay capture is complete.
        Interlocked.Increment(ref _replayInputAttemptCount);
        if (frame is null)
        {
            Interlocked.Increment(ref _replayInputFailureCount);
            return;
        }
        Enqueue(new ReplayInputWriteRequest(frame));
        Interlocked.Increment(ref _replayInputCount);
    }

    public void WriteEvent(string eventType, string message, double elapsedSeconds)
    {
        ThrowIfDisposed();
        Enqueue(new EventWriteRequest(DateTime.UtcNow, elapsedSeconds, eventType, message));
    }

    public void WriteModbusRequests(ModbusRequestDiagnosticBatch batch, double elapsedSeconds)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(batch);
        // A batch with no records and no drops writes nothing.
        if (batch.Records.Count == 0 && batch.DroppedRecordCount == 0) return;
        Enqueue(new ModbusRequestsWriteRequest(batch, elapsedSeconds));
        // One line per record, plus one CaptureGap line when records were dropped. For example, 5
        // records with 3 dropped add 6.
        Interlocked.Add(ref _modbusRequestRecordCount,
            batch.Records.Count + (batch.DroppedRecordCount > 0 ? 1 : 0));
    }

    public void WriteResult(PlantTestRunResult result)
    {
        ThrowIfDisposed();
        // Drains and flushes every queued record first, so the files FinalizeManifest hashes are
        // complete.
        Flush();
        File.WriteAllText(Path.Combine(EvidenceDirectory, "result.json"),
            JsonSerializer.Serialize(result, JsonOptions), Encoding.UTF8);
        FinalizeManifest(result);
    }

    public void Flush()
    {
        ThrowIfDisposed();
        // Asynchronous continuations keep the consumer thread from running waiter code inline when
        // the result is set.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(new FlushWriteRequest(completion));
        // Flush is an explicit checkpoint. Its completion also reports any
        // failure that occurred while earlier bounded batches were drained.
        completion.Task.GetAwaiter().GetResult();
        ThrowIfWriterFailed();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // If Flush throws, the finally blocks still close the queue, wait for the task and release
        // every file.
        try { Flush(); }
        finally
        {
            // Set before waiting, so a second Dispose call returns at once.
            _disposed = true;
            _writeQueue.CompleteAdding();
            // If the loop failed, waiting rethrows its exception. The inner finally still disposes
            // the writers.
            try { _writeTask.GetAwaiter().GetResult(); }
            finally
            {
                _samples.Dispose();
                _events.Dispose();
                _overview.Dispose();
                _keyedSignals.Dispose();
                _modbusRequests.Dispose();
                _replayInputs?.Dispose();
                _capacityActions?.Dispose();
                _writeQueue.Dispose();
            }
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ThrowIfWriterFailed();
    }

    private void Enqueue(EvidenceWriteRequest request)
    {
        // Fails early with the recorded failure instead of queuing a record that would never be
        // written.
        ThrowIfWriterFailed();
        try
        {
            _writeQueue.Add(request);
        }
        catch (InvalidOperationException exception)
        {
            // Add throws InvalidOperationException once CompleteAdding has run, either from
            // Dispose or from the failure handler. A recorded failure is reported first, since it
            // is the root cause.
            ThrowIfWriterFailed();
            throw new IOException("The Plant Test evidence writer is no longer accepting records.",
                exception);
        }
    }

    private void ProcessWriteQueue()
    {
        try
        {
            foreach (var request in _writeQueue.GetConsumingEnumerable())
            {
                switch (request)
                {
                    // The when guards mean capacity or replay requests with no open writer fall
                    // through every case and are ignored.
                    case CapacityWriteRequest capacity when _capacityActions is not null:
                        _capacityActions.WriteLine(JsonSerializer.Serialize(capacity.Evidence, JsonLineOptions));
                        break;
                    case OverviewWriteRequest overview:
                        _overview.WriteLine(JsonSerializer.Serialize(overview.Sample, JsonLineOptions));
                        break;
                    case SampleWriteRequest sample:
                        WriteSampleCore(sample.Sample);
                        // With an interval of 10, the tenth sample since the last flush flushes
                        // every stream, not only samples.csv, and resets the count.
                        if (++_pendingFlushSamples >= _flushInterval) FlushCore();
                        break;
                    case KeyedSignalsWriteRequest keyed:
                        _keyedSignals.WriteLine(JsonSerializer.Serialize(new
                        {
                            keyed.Sample.TimestampUtc,
                            keyed.Sample.ElapsedSeconds,
                            keyed.Sample.PhaseId,
                            keyed.Signals
                        }, JsonLineOptions));
                        break;
                    case ReplayInputWriteRequest replay when _replayInputs is not null:
                        _replayInputs.WriteLine(JsonSerializer.Serialize(replay.Frame, JsonLineOptions));
                        break;
                    case EventWriteRequest evt:
                        _events.WriteLine(JsonSerializer.Serialize(new
                        {
                            evt.TimestampUtc,
                            evt.ElapsedSeconds,
                            evt.EventType,
                            evt.Message
                        }));
                        break;
                    case ModbusRequestsWriteRequest modbus:
                        WriteModbusRequestsCore(modbus);
                        break;
                    case FlushWriteRequest flush:
                        try
                        {
                            FlushCore();
                            flush.Completion.TrySetResult();
                        }
                        catch (Exception exception)
                        {
                            // The waiting Flush caller gets the exception. The rethrow then
                            // reaches the outer handler, which records it and stops the loop.
                            flush.Completion.TrySetException(exception);
                            throw;
                        }
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            // Keeps only the first failure. Volatile.Read in ThrowIfWriterFailed sees it on
            // producer threads.
            Interlocked.CompareExchange(ref _writerFailure, exception, null);
            // Stops further Adds, so producers get an IOException from Enqueue instead of
            // blocking.
            _writeQueue.CompleteAdding();
            // Remaining records are discarded. Only flush requests are completed, with the
            // failure, so no Flush caller stays blocked.
            while (_writeQueue.TryTake(out var pending))
            {
                if (pending is FlushWriteRequest flush) flush.Completion.TrySetException(exception);
            }
            // Rethrowing faults the task, which Dispose observes when it waits.
            throw;
        }
    }

    /// <summary>
    /// Numbers use invariant culture. Most round to three decimals, so 12.34567 becomes "12.346".
    /// Building values use "R" so they round-trip exactly. A missing Building, or a default
    /// CapturedUtc, leaves those fields empty while keeping the column count.
    /// </summary>
    private void WriteSampleCore(PlantTestSample sample)
    {
        var invariant = CultureInfo.InvariantCulture;
        _samples.WriteLine(string.Join(',',
            sample.TimestampUtc.ToString("O", invariant),
            sample.CapturedUtc == default ? string.Empty : sample.CapturedUtc.ToString("O", invariant),
            sample.ElapsedSeconds.ToString("0.###", invariant),
            Csv(sample.PhaseId), Csv(sample.PhaseName),
            sample.PhaseElapsedSeconds.ToString("0.###", invariant),
            sample.LoadPercent.ToString("0.###", invariant), sample.LoadKw.ToString("0.###", invariant),
            sample.EnableRequested, sample.ChillerReady,
            sample.EvaporatorFlowPercent.ToString("0.###", invariant),
            sample.EvaporatorFlowKgPerSecond.ToString("0.###", invariant),
            sample.RefrigerantLevelPercent.ToString("0.###", invariant),
            sample.EvaporatorEnteringCelsius.ToString("0.###", invariant),
            sample.EvaporatorLeavingCelsius.ToString("0.###", invariant),
            sample.LeavingSetpointCelsius.ToString("0.###", invariant),
            sample.CondenserFlowPercent.ToString("0.###", invariant),
            sample.CondenserEnteringCelsius.ToString("0.###", invariant),
            sample.CondenserLeavingCelsius.ToString("0.###", invariant),
            sample.AmbientCelsius.ToString("0.###", invariant),
            sample.MonitoredPowerKw.ToString("0.###", invariant),
            sample.ActiveAlarmCount, sample.StalePointCount, sample.ConflictCount,
            sample.RuntimeFailedCycles,
            sample.UsedEvaporatorDesignFlowFallback, sample.UsedCondenserDesignFlowFallback,
            sample.IoModbusServerRunning, sample.IoModbusRequestCount,
            sample.IoModbusRejectedRequestCount,
            sample.IoModbusRequestAgeSeconds.ToString("0.###", invariant),
            sample.CompressorModbusServerRunning, sample.CompressorModbusRequestCount,
            sample.CompressorModbusRejectedRequestCount,
            sample.CompressorModbusRequestAgeSeconds.ToString("0.###", invariant),
            sample.GridInputKw.ToString("0.###", invariant),
            sample.BackupInputKw.ToString("0.###", invariant),
            sample.Building?.SupplyCelsius.ToString("R", invariant) ?? "",
            sample.Building?.ReturnCelsius.ToString("R", invariant) ?? "",
            sample.Building?.MachineCoolingKw.ToString("R", invariant) ?? "",
            sample.Building?.OtherCoolingKw.ToString("R", invariant) ?? "",
            sample.Building?.TotalCoolingKw.ToString("R", invariant) ?? "",
            sample.Building?.NetHeatKw.ToString("R", invariant) ?? "",
            sample.Building?.StoredEnergyChangeKj.ToString("R", invariant) ?? "",
            sample.Building?.EnergyBalanceResidualKj.ToString("R", invariant) ?? "",
            sample.Building?.MachineHeatRejectionKw.ToString("R", invariant) ?? ""));
    }

    /// <summary>
    /// Flushes every open writer, then resets the sample counter so the interval counts from this
    /// point.
    /// </summary>
    private void FlushCore()
    {
        _capacityActions?.Flush();
        _samples.Flush();
        _events.Flush();
        _overview.Flush();
        _keyedSignals.Flush();
        _modbusRequests.Flush();
        _replayInputs?.Flush();
        _pendingFlushSamples = 0;
    }

    private void ThrowIfWriterFailed()
    {
        // Volatile.Read makes the failure stored by the consumer thread visible here.
        var exception = Volatile.Read(ref _writerFailure);
        if (exception is not null)
            throw new IOException("Plant Test evidence could not be written.", exception);
    }

    private static StreamWriter OpenEvidenceWriter(string path)
        => new(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(false));

    private void WriteSnapshot<T>(string fileName, T? value)
    {
        // A null value writes no file and leaves any earlier file in place.
        if (value is null) return;
        File.WriteAllText(Path.Combine(EvidenceDirectory, fileName),
            JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8);
    }

    private void FinalizeManifest(PlantTestRunResult result)
    {
        // Does nothing when the writer was built without a capture context.
        if (_manifest is null || string.IsNullOrWhiteSpace(_manifestPath)) return;
        _manifest.FinalizedUtc = DateTime.UtcNow;
        _manifest.CompletionState = result.Outcome.ToString();
        // A replay-compatible bundle with no frames, or with any failed attempt, is downgraded.
        // For example, 120 frames with 1 failure becomes ObservationOnly with an explanatory note.
        if (_manifest.Compatibility == PlantTestEvidenceCompatibility.ReplayCompatible &&
            (ReplayInputCount == 0 || ReplayInputFailureCount > 0))
        {
            _manifest.Compatibility = PlantTestEvidenceCompatibility.ObservationOnly;
            _manifest.ReplayCaptureMode = "incomplete";
            _manifest.CompatibilityNotes.Add(
                $"Replay capture was incomplete ({ReplayInputCount} frames, {ReplayInputFailureCount} failed attempts); tuning is disabled for this bundle.");
        }
        // The manifest itself is left out, because it is rewritten after the list is built. The
        // other top-level files are sorted by name, ignoring case.
        _manifest.Artifacts = Directory.EnumerateFiles(EvidenceDirectory, "*", SearchOption.TopDirectoryOnly)
            .Where(path => !string.Equals(path, _manifestPath, StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .Select(DescribeArtifact)
            .ToList();
        File.WriteAllText(_manifestPath, JsonSerializer.Serialize(_manifest, JsonOptions), Encoding.UTF8);
    }

    private PlantTestEvidenceArtifact DescribeArtifact(string path)
    {
        // ReadWrite sharing is needed because the stream writers still hold these files open until
        // Dispose.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var sha256 = Convert.ToHexString(SHA256.HashData(stream));
        var fileName = Path.GetFileName(path);
        // Record counts exist only for the four counted streams, and other files get null. The
        // samples count excludes the CSV header line.
        var recordCount = fileName switch
        {
            "samples.csv" => SampleCount,
            "keyed-signals.jsonl" => KeyedSignalSampleCount,
            "modbus-requests.jsonl" => ModbusRequestRecordCount,
            "replay-inputs.jsonl" => ReplayInputCount,
            _ => (long?)null
        };
        return new PlantTestEvidenceArtifact
        {
            RelativePath = fileName,
            ContentType = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".json" => "application/json",
                ".jsonl" => "application/x-ndjson",
                ".csv" => "text/csv",
                ".pdf" => "application/pdf",
                ".modbustest" => "application/json",
                _ => "application/octet-stream"
            },
            ByteLength = stream.Length,
            Sha256 = sha256,
            RecordCount = recordCount
        };
    }

    /// <summary>
    /// Wraps the value in quotes and doubles any inner quote, so ab"c becomes "ab""c". A null value
    /// becomes "".
    /// </summary>
    private static string Csv(string value) => $"\"{(value ?? string.Empty).Replace("\"", "\"\"")}\"";

    private static string SafeFileName(string value)
    {
        // A blank id becomes "plant-test". Otherwise it is trimmed, and each invalid file-name
        // character becomes '_', so "A/B" becomes "A_B".
        var result = string.IsNullOrWhiteSpace(value) ? "plant-test" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
            result = result.Replace(invalid, '_');
        return result;
    }

    private void WriteModbusRequestsCore(ModbusRequestsWriteRequest request)
    {
        // The gap line is written ahead of the batch's records, so readers see the loss before the
        // records that followed the overflow.
        if (request.Batch.DroppedRecordCount > 0)
        {
            _modbusRequests.WriteLine(JsonSerializer.Serialize(new
            {
                recordType = "CaptureGap",
                elapsedSeconds = request.ElapsedSeconds,
                droppedRecordCount = request.Batch.DroppedRecordCount,
                lastSequence = request.Batch.LastSequence,
                description = "The bounded Modbus request journal overflowed before this evidence drain."
            }, JsonLineOptions));
        }

        // Every record in the batch shares the batch's elapsedSeconds, since that is the time the
        // batch was drained.
        foreach (var record in request.Batch.Records)
        {
            _modbusRequests.WriteLine(JsonSerializer.Serialize(new
            {
                recordType = "Request",
                sequence = record.Sequence,
                timestampUtc = record.TimestampUtc,
                elapsedSeconds = request.ElapsedSeconds,
                endpoint = record.Endpoint,
                connectionType = record.ConnectionType?.ToString() ?? "Unknown",
                unitId = record.UnitIdentifier,
                functionCode = record.FunctionCode.ToString(),
                functionCodeValue = (int)record.FunctionCode,
                startingAddressZeroBased = record.StartingAddress,
                displayRegister = DisplayRegister(record.FunctionCode, record.StartingAddress),
                quantity = record.Quantity,
                resultCode = record.ResultCode.ToString(),
                resultCodeValue = (int)record.ResultCode,
                accepted = record.ResultCode == FluentModbus.ModbusExceptionCode.OK,
                validatorDurationMicroseconds = record.ValidatorDurationMicroseconds,
                managedThreadId = record.ManagedThreadId,
                durationScope = "server request-validator callback; not controller round-trip latency"
            }, JsonLineOptions));
        }
    }

    /// <summary>
    /// Maps the zero-based address to the numbering shown to operators. Register functions listed
    /// first add 40001, input registers add 30001 and discrete inputs add 10001. So holding address
    /// 0 shows as 40001 and input address 99 as 30100. Coils and all other codes add 1.
    /// </summary>
    private static int DisplayRegister(FluentModbus.ModbusFunctionCode functionCode, ushort address)
        => functionCode switch
        {
            FluentModbus.ModbusFunctionCode.ReadHoldingRegisters
                or FluentModbus.ModbusFunctionCode.WriteSingleRegister
                or FluentModbus.ModbusFunctionCode.WriteMultipleRegisters
                or (FluentModbus.ModbusFunctionCode)0x16
                or FluentModbus.ModbusFunctionCode.ReadWriteMultipleRegisters
                => 40001 + address,
            FluentModbus.ModbusFunctionCode.ReadInputRegisters
                => 30001 + address,
            FluentModbus.ModbusFunctionCode.ReadDiscreteInputs
                => 10001 + address,
            FluentModbus.ModbusFunctionCode.WriteSingleCoil
                => 1 + address,
            _ => 1 + address
        };

    /// <summary>
    /// The consumer loop matches on these request types to choose a target stream.
    /// </summary>
    private abstract record EvidenceWriteRequest;
    private sealed record CapacityWriteRequest(PlantTestCapacityEvidence Evidence) : EvidenceWriteRequest;
    private sealed record OverviewWriteRequest(OverviewSample Sample) : EvidenceWriteRequest;
    private sealed record SampleWriteRequest(PlantTestSample Sample) : EvidenceWriteRequest;
    private sealed record KeyedSignalsWriteRequest(PlantTestSample Sample,
        IReadOnlyList<PlantTestKeyedSignalValue> Signals) : EvidenceWriteRequest;
    private sealed record ReplayInputWriteRequest(
        PlantTestReplayFrame Frame) : EvidenceWriteRequest;
    private sealed record EventWriteRequest(DateTime TimestampUtc, double ElapsedSeconds,
        string EventType, string Message) : EvidenceWriteRequest;
    private sealed record ModbusRequestsWriteRequest(ModbusRequestDiagnosticBatch Batch,
        double ElapsedSeconds) : EvidenceWriteRequest;
    /// <summary>
    /// Carries the completion that the blocked Flush caller waits on.
    /// </summary>
    private sealed record FlushWriteRequest(
        TaskCompletionSource Completion) : EvidenceWriteRequest;
}
