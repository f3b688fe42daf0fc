/*
 * Builds a PlantTestEvidenceRunSummary from the files of one evidence directory, reading each file
 * only when it exists. ReadRunIdentity fills the identity from the manifest, result and injection
 * files. Analyze then adds the parameter catalog and line counts and runs the integrity, sample,
 * vessel and Modbus request analyses, each of which appends metrics and findings to the summary
 * through the local Metric and Finding helpers. When a controller log service is supplied,
 * controller error changes are correlated with the simulator's request trace and an acceptance
 * state is chosen. Order matters where later steps read the summary: AnalyzeSamples fills the
 * sample count and duration only when result.json left them at zero.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Reads one finished Plant Test evidence bundle and summarises it for review and tuning: run
/// identity, run metrics, findings, the parameter catalog and, when a controller log is attached,
/// the external controller's Modbus field acceptance. The bundle is only read, never changed.
/// </summary>
public sealed class PlantTestAnalysisService
{
    /// <summary>A controller error and a simulator request this close in time are taken as one event.</summary>
    private const double CorrelationWindowSeconds = 1.5;
    /// <summary>
    /// Optional; without it Analyze skips the controller correlation and the acceptance fields keep
    /// their defaults.
    /// </summary>
    private readonly ExternalControllerModbusLogService? _externalControllerLogs;

    public PlantTestAnalysisService(ExternalControllerModbusLogService? externalControllerLogs = null)
    {
        _externalControllerLogs = externalControllerLogs;
    }

    /// <summary>
    /// The identity a run-set decision needs: manifest, result and any injection events. Files
    /// that are absent (a writer without capture context writes no manifest) leave their fields at their defaults.
    /// </summary>
    internal static PlantTestEvidenceRunSummary ReadRunIdentity(string evidenceDirectory)
    {
        // A relative path is resolved against the current directory, and the full path is stored
        // so every later step works from one absolute root.
        var root = Path.GetFullPath(evidenceDirectory);
        var manifestPath = Path.Combine(root, "evidence-manifest.json");
        // A missing manifest gives a default manifest, so RunId, plan name, signature and
        // compatibility take its defaults.
        var manifest = File.Exists(manifestPath) ? PlantTestTuningJobFileStore.Read<PlantTestEvidenceManifest>(manifestPath) : new PlantTestEvidenceManifest();
        var summary = new PlantTestEvidenceRunSummary
        {
            EvidenceDirectory = root,
            RunId = manifest.RunId,
            PlanName = manifest.PlanName,
            IntegrationPlanSignature = manifest.IntegrationPlanSignature,
            Compatibility = manifest.Compatibility,
            StartedUtc = manifest.CreatedUtc
        };
        var resultPath = Path.Combine(root, "result.json");
        if (File.Exists(resultPath))
        {
            var result = PlantTestTuningJobFileStore.Read<PlantTestRunResult>(resultPath);
            // When result.json exists, its start time replaces the manifest's creation time.
            summary.StartedUtc = result.StartedUtc;
            summary.DurationSeconds = result.DurationSeconds;
            summary.Outcome = result.Outcome;
            summary.SampleCount = result.SampleCount;
            summary.InjectionEvents = result.InjectionResults;
        }
        var injectionPath = Path.Combine(root, "injections", "results.json");
        // The separate injection file is read only when result.json supplied no events; it is a
        // fallback, not a merge.
        if (summary.InjectionEvents.Count == 0 && File.Exists(injectionPath))
            summary.InjectionEvents = PlantTestTuningJobFileStore.Read<List<CoordinatedInjectionEventState>>(injectionPath);
        return summary;
    }

    public PlantTestEvidenceRunSummary Analyze(string evidenceDirectory)
    {
        // Identity comes first: the later steps use its root and read Outcome, Compatibility,
        // SampleCount and DurationSeconds from it.
        var summary = ReadRunIdentity(evidenceDirectory);
        var root = summary.EvidenceDirectory;
        var catalogPath = Path.Combine(root, "parameter-catalog.json");
        if (File.Exists(catalogPath))
            summary.Parameters = PlantTestTuningJobFileStore.Read<List<PlantTestTuningParameterDescriptor>>(catalogPath);
        // Blank lines are not counted, and a missing file counts as zero.
        summary.KeyedSignalSampleCount = CountLines(Path.Combine(root, "keyed-signals.jsonl"));

        // Closures over summary, passed as delegates so the static analysis methods can add
        // metrics and findings to this run's summary.
        void Metric(string id, string name, double value, string unit, string interpretation)
            => summary.Metrics.Add(new PlantTestAnalysisMetric { Id = id, DisplayName = name, Value = value, UnitId = unit, Interpretation = interpretation });
        void Finding(PlantTestAnalysisSeverity severity, string code, string title, double? observed = null)
            => summary.Findings.Add(new PlantTestAnalysisFinding { Severity = severity, Code = code, Title = title, ObservedValue = observed });

        // Integrity failures become findings rather than exceptions, so the rest of the analysis
        // still runs on a bundle that failed verification.
        VerifyIntegrity(root, Finding);
        AnalyzeSamples(root, summary, Metric, Finding);
        AnalyzeVessels(root, Finding);
        Metric("keyed-signal-samples", "Keyed signal samples", summary.KeyedSignalSampleCount, "count", "Samples of the keyed system signal catalog.");
        Metric("replay-input-frames", "Replay input frames", CountLines(Path.Combine(root, "replay-inputs.jsonl")), "count", "Frames available for isolated replay.");
        if (summary.Compatibility != PlantTestEvidenceCompatibility.ReplayCompatible)
            Finding(PlantTestAnalysisSeverity.Warning, "ObservationOnlyEvidence", "Observation-only evidence: replay and tuning are unavailable for this run.");
        if (summary.Outcome == PlantTestOutcome.Fail)
            Finding(PlantTestAnalysisSeverity.Error, "RunFailed", "The run failed at least one acceptance criterion.");
        if (summary.InjectionEvents.Count > 0)
            Finding(PlantTestAnalysisSeverity.Information, "FaultInjectionEvidence", $"{summary.InjectionEvents.Count} intentional fault/recovery event(s): diagnostic evidence, not a tuning source.", summary.InjectionEvents.Count);

        // Gap lines are not returned as requests; their dropped counts are summed into
        // droppedRecords.
        var requests = ReadRequests(Path.Combine(root, "modbus-requests.jsonl"), out var droppedRecords);
        Metric("modbus-request-trace-records", "Modbus request trace records", requests.Count, "count",
            "Server request-validator records; overflowed drains are reported as a gap finding.");
        if (droppedRecords > 0)
            Finding(PlantTestAnalysisSeverity.Warning, "ModbusRequestEvidenceGap", $"The Modbus request journal overflowed; {droppedRecords} request record(s) are missing from the evidence.", droppedRecords);
        // Only rejections whose endpoint contains "compressor", in any case, are considered,
        // ordered by time for the one-second scan.
        var rejected = requests.Where(item => !item.Accepted && item.Endpoint.Contains("compressor", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.TimestampUtc).ToList();
        // Rejections of several units within one second point at a shared cause, such as one
        // synchronized controller write; the second runs from each rejection, not from a clock second.
        var synchronizedUnits = rejected.Select((first, index) => rejected.Skip(index).TakeWhile(item => item.TimestampUtc - first.TimestampUtc < TimeSpan.FromSeconds(1))
            .Select(item => item.UnitId).Distinct().Count()).DefaultIfEmpty().Max();
        // Example: rejections for unit 1 at 0.0 s, unit 2 at 0.4 s and unit 3 at 1.2 s give
        // windows of 2, 2 and 1 distinct units, so the maximum is 2 and the synchronized warning
        // is added. With no rejections DefaultIfEmpty makes the maximum 0. At most one of the two
        // compressor findings is added.
        if (synchronizedUnits > 1)
            Finding(PlantTestAnalysisSeverity.Warning, "CompressorModbusSynchronizedRejections", $"The compressor Modbus server rejected requests of {synchronizedUnits} units within one second.", synchronizedUnits);
        else if (rejected.Count > 0)
            Finding(PlantTestAnalysisSeverity.Warning, "CompressorModbusRejections", $"The compressor Modbus server rejected {rejected.Count} request(s).", rejected.Count);

        // The parsed request records are reused for the controller correlation rather than read
        // again.
        if (_externalControllerLogs is not null)
            AnalyzeExternalController(_externalControllerLogs.AnalyzeEvidenceDirectory(root), requests, summary, Metric, Finding);
        return summary;
    }

    private static void AnalyzeSamples(string root, PlantTestEvidenceRunSummary summary,
        Action<string, string, double, string, string> metric, Action<PlantTestAnalysisSeverity, string, string, double?> finding)
    {
        // A bundle without samples.csv adds no sample metrics and no stale, conflict or server
        // findings.
        var path = Path.Combine(root, "samples.csv");
        if (!File.Exists(path)) return;
        var planPath = Path.Combine(root, "plan.modbustest");
        // Heat capacity comes from the plan's fluid when plan.modbustest exists; otherwise 4.186
        // kJ/kg·K is used.
        var heatCapacity = File.Exists(planPath) ? PlantTestTuningJobFileStore.Read<PlantTestPlan>(planPath).Fluid.HeatCapacityKjPerKgK : 4.186;
        var lines = File.ReadAllLines(path);
        // For a header-only or empty file nothing is reported, not even a zero sample count.
        if (lines.Length < 2) return;
        // Column names map to indexes case-insensitively; a repeated column name makes
        // ToDictionary throw.
        var header = PlantTestTuningTrendService.ParseCsv(lines[0]).Select((name, index) => (name, index))
            .ToDictionary(item => item.name, item => item.index, StringComparer.OrdinalIgnoreCase);
        double absolute = 0, maximumStale = 0, maximumConflicts = 0, lastElapsed = 0;
        long compared = 0, rows = 0;
        var capacity = new List<PlantTestTuningTrendSample>();
        ModbusServerHealth[] servers = [new("IoModbus", "I/O module server"), new("CompressorModbus", "compressor server")];
        foreach (var line in lines.Skip(1).Where(item => !string.IsNullOrWhiteSpace(item)))
        {
            var fields = PlantTestTuningTrendService.ParseCsv(line);
            // A missing column or a short row reads as empty text, and Number turns empty or
            // unparsable text into NaN, so the checks below treat absent data as not finite.
            string Text(string name) => header.TryGetValue(name, out var index) && index < fields.Count ? fields[index] : string.Empty;
            double Number(string name) => double.TryParse(Text(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
            rows++;
            // Duration falls back to the last finite ElapsedSeconds in the file, not the largest
            // one.
            if (double.IsFinite(Number("ElapsedSeconds"))) lastElapsed = Number("ElapsedSeconds");
            // Stale and conflict counts keep their maxima over all rows; a NaN cell counts as 0.
            maximumStale = Math.Max(maximumStale, double.IsFinite(Number("StalePointCount")) ? Number("StalePointCount") : 0);
            maximumConflicts = Math.Max(maximumConflicts, double.IsFinite(Number("ConflictCount")) ? Number("ConflictCount") : 0);
            // Every row updates both servers, including rows that the capacity check below skips.
            foreach (var server in servers) server.Read(Text, Number);
            // Water-side capacity is flow × cp × (entering − leaving). Example: 2 kg/s × 4.186 ×
            // (12 − 7) = 41.86 kW, so against a LoadKw of 40 the error is 1.86 kW.
            var recorded = Number("EvaporatorFlowKgPerSecond") * heatCapacity * (Number("EvaporatorEnteringCelsius") - Number("EvaporatorLeavingCelsius"));
            var error = recorded - Number("LoadKw");
            // Any NaN input makes the error NaN, so such rows count in rows but are left out of
            // the mean absolute error and the step analysis.
            if (!double.IsFinite(error) || !double.IsFinite(Number("ElapsedSeconds"))) continue;
            absolute += Math.Abs(error);
            compared++;
            // The candidate capacity is set to the recorded value as well.
            capacity.Add(new PlantTestTuningTrendSample { ElapsedSeconds = Number("ElapsedSeconds"), PhaseId = Text("PhaseId"),
                ScheduledLoadKw = Number("LoadKw"), RecordedCapacityKw = recorded, CandidateCapacityKw = recorded });
        }
        // Fallbacks for a bundle without result.json: the row count and the last elapsed time
        // stand in for the result's figures.
        if (summary.SampleCount == 0) summary.SampleCount = rows;
        if (summary.DurationSeconds == 0) summary.DurationSeconds = lastElapsed;
        metric("samples", "Recorded samples", rows, "count", "Rows of samples.csv.");
        metric("duration", "Run duration", summary.DurationSeconds, "s", "Elapsed test time.");
        if (compared > 0)
            metric("water-capacity-mae", "WaterSide capacity", absolute / compared, "kW",
                "Mean absolute difference between the water-side cooling capacity (flow × cp × ΔT) and the scheduled load.");
        // The recorded capacity's response to the largest scheduled load change, as the response
        // event analysis measures it.
        var step = new PlantTestResponseEventService().Analyze(new PlantTestTuningTrendResult
            {
                Succeeded = true, FluidHeatCapacityKjPerKgK = heatCapacity, AnalysisSamples = capacity
            }, 0, 0, 0).Events.Where(item => item.RecordedTime63Seconds is not null)
            .OrderByDescending(item => Math.Abs(item.LoadDeltaKw)).FirstOrDefault();
        // Only events with a measured 63% time are considered, and the one with the largest
        // absolute load change wins; without such an event the metric is left out.
        if (step is not null)
            metric("capacity-step-response", "Capacity step response", step.RecordedTime63Seconds!.Value, "s",
                $"Time for the water-side capacity to cover 63% of the {step.LoadDeltaKw:0.#} kW load change at {step.StartElapsedSeconds:0.#} s.");
        if (maximumStale > 0) finding(PlantTestAnalysisSeverity.Warning, "StalePoints", $"Up to {maximumStale:0} stale point(s) were recorded during the run.", maximumStale);
        if (maximumConflicts > 0) finding(PlantTestAnalysisSeverity.Warning, "OwnershipConflicts", $"Up to {maximumConflicts:0} output ownership conflict(s) were recorded during the run.", maximumConflicts);

        // The health snapshots of the simulator's own Modbus servers, recorded with every sample.
        var requests = servers.Sum(item => item.Requests);
        // Request figures are the last finite cumulative counters of each server, summed over
        // both. Example: 1000 requests with 5 rejected give 99.5% success.
        if (requests > 0)
        {
            metric("modbus-request-success", "Modbus request success", (requests - servers.Sum(item => item.Rejected)) * 100.0 / requests, "%",
                "Requests the simulator's Modbus servers answered without an exception, from their cumulative health counters.");
            // A server counts as answering when its total requests exceed its rejections, that is,
            // when it accepted at least one.
            var answering = servers.Where(item => item.Requests > item.Rejected).ToList();
            metric("modbus-response-source", "Modbus response source", answering.Count, "count",
                "Simulator Modbus servers that answered requests: " + (answering.Count == 0 ? "none" : string.Join(", ", answering.Select(item => item.Name))) + ".");
            var ages = servers.Sum(item => item.AgeCount);
            // Latency is the mean RequestAgeSeconds over the rows in which a server was running,
            // pooled over both servers.
            if (ages > 0)
                metric("modbus-request-latency", "Average Modbus request latency", servers.Sum(item => item.AgeSum) / ages, "s",
                    "Mean age of the last request a running server answered, over all samples; the request interval the simulator sees, not controller round-trip latency.");
        }
        // This check sits outside the requests block, so a stopped server is reported even when no
        // requests were counted.
        foreach (var server in servers.Where(item => item.Stopped))
            finding(PlantTestAnalysisSeverity.Error, "ModbusProducerFailure", $"The simulator's Modbus {server.Name} stopped answering during the run.", null);
    }

    /// <summary>
    /// One simulator Modbus server's health columns in samples.csv: the request and rejection
    /// counts are cumulative from the run start, so the last finite value is the run total.
    /// </summary>
    private sealed class ModbusServerHealth(string prefix, string name)
    {
        public string Name { get; } = name;
        public double Requests { get; private set; }
        public double Rejected { get; private set; }
        public double AgeSum { get; private set; }
        public long AgeCount { get; private set; }
        /// <summary>The server was running in one sample and not running in a later one.</summary>
        public bool Stopped { get; private set; }
        /// <summary>
        /// Latches true once any row shows the server running; a later non-running row then marks
        /// Stopped, and a server that never ran is never marked stopped.
        /// </summary>
        private bool _running;

        public void Read(Func<string, string> text, Func<string, double> number)
        {
            // Anything but a parseable true, including a missing column, counts as not running.
            var running = bool.TryParse(text(prefix + "ServerRunning"), out var value) && value;
            if (_running && !running) Stopped = true;
            _running |= running;
            // A non-finite value keeps the previous figure, so a blank cell does not reset the
            // cumulative counts.
            if (double.IsFinite(number(prefix + "RequestCount"))) Requests = number(prefix + "RequestCount");
            if (double.IsFinite(number(prefix + "RejectedRequestCount"))) Rejected = number(prefix + "RejectedRequestCount");
            // Ages are summed only while the server is running and the cell is finite, and
            // AgeCount keeps the matching divisor.
            if (!running || !double.IsFinite(number(prefix + "RequestAgeSeconds"))) return;
            AgeSum += number(prefix + "RequestAgeSeconds");
            AgeCount++;
        }
    }

    /// <summary>
    /// Every artifact the manifest lists must still match its recorded SHA-256; a bundle without a
    /// manifest lists none.
    /// </summary>
    private static void VerifyIntegrity(string root, Action<PlantTestAnalysisSeverity, string, string, double?> finding)
    {
        var manifestPath = Path.Combine(root, "evidence-manifest.json");
        if (!File.Exists(manifestPath)) return;
        var manifest = PlantTestTuningJobFileStore.Read<PlantTestEvidenceManifest>(manifestPath);
        foreach (var artifact in manifest.Artifacts)
        {
            // Each listed artifact is checked separately; an I/O, data or access failure adds one
            // error finding with its message and the loop goes on, while other exception types
            // propagate out of Analyze.
            try { PlantTestTuningTrendService.VerifyArtifact(root, manifest, artifact.RelativePath); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                finding(PlantTestAnalysisSeverity.Error, "RunIntegrityError", exception.Message, null);
            }
        }
    }

    /// <summary>
    /// The canonical refrigerant vessels of the keyed signal catalog: a level resting on its 0 or
    /// 100% boundary, and a stateful vessel whose boundary residual moved (mass the inventory
    /// could not hold), are both reported.
    /// </summary>
    private static void AnalyzeVessels(string root, Action<PlantTestAnalysisSeverity, string, string, double?> finding)
    {
        // Build runs once with no signal id to list the vessels, then once more per vessel that
        // has a boundary residual, to get that vessel's residual change.
        var vessels = new PlantTestVesselTrendService();
        foreach (var vessel in vessels.Build(root, null).AvailableVessels)
        {
            if (vessel.SaturationPercent > 0)
                finding(PlantTestAnalysisSeverity.Warning, "EconomizerLevelSaturated",
                    $"{vessel.DisplayName} rests at its level boundary in {vessel.SaturationPercent:0.#}% of the samples.", vessel.SaturationPercent);
            if (!vessel.HasBoundaryResidual) continue;
            var residual = vessels.Build(root, vessel.SignalId).MaximumBoundaryResidualChangeKg;
            if (residual > 0)
                finding(PlantTestAnalysisSeverity.Warning, "RefrigerantBoundaryInventoryReconciliation",
                    $"{vessel.DisplayName}: the boundary residual moved by {residual:0.###} kg, so the vessel inventory does not reconcile.", residual);
        }
    }

    /// <summary>
    /// Each controller error change is matched to a simulator request of the same unit within the
    /// correlation window, the nearest rejected one first: a rejection explains it, an acceptance does not.
    /// </summary>
    private static void AnalyzeExternalController(ExternalControllerModbusLogAnalysis log, IReadOnlyList<RequestRecord> requests,
        PlantTestEvidenceRunSummary summary, Action<string, string, double, string, string> metric, Action<PlantTestAnalysisSeverity, string, string, double?> finding)
    {
        // Without a log file, neither the acceptance fields nor the correlations are set.
        if (!log.Exists) return;
        var acceptance = summary.ExternalControllerAcceptance;
        acceptance.IntegrityValid = log.IntegrityValid;
        acceptance.RequestTraceAvailable = requests.Count > 0;
        acceptance.DetectedUnitCount = log.DetectedUnitIds.Count;
        acceptance.ThreeUnitCoverage = log.DetectedUnitIds.Count >= 3;
        acceptance.ErrorEventCount = log.ErrorEvents.Count;
        metric("external-controller-log-rows", "External controller log rows", log.DataRowCount, "count", log.IntegrityMessage);
        metric("external-controller-error-events", "External controller error changes", log.ErrorEvents.Count, "count", "Increments of the controller's Modbus error counters.");
        // Errors are handled in time order, then unit order, so the correlation list comes out in
        // that order.
        foreach (var error in log.ErrorEvents.OrderBy(item => item.TimestampUtc).ThenBy(item => item.UnitId))
        {
            // Among requests of the same unit within ±1.5 s, rejected ones sort first because
            // false orders before true, then the nearest in time. Example: an error at 10.0 s with
            // an accepted request at 10.1 s and a rejected one at 11.2 s matches the rejection.
            var match = requests.Where(item => item.UnitId == error.UnitId
                    && Math.Abs((item.TimestampUtc - error.TimestampUtc).TotalSeconds) <= CorrelationWindowSeconds)
                .OrderBy(item => item.Accepted).ThenBy(item => Math.Abs((item.TimestampUtc - error.TimestampUtc).TotalSeconds)).FirstOrDefault();
            // A positive request offset means the simulator saw the request after the controller
            // logged the error.
            var item = new PlantTestExternalControllerCorrelationItem
            {
                TimestampUtc = error.TimestampUtc,
                UnitId = error.UnitId,
                Channel = error.Channel,
                ErrorChange = $"{error.PreviousValue:G} → {error.CurrentValue:G}",
                Classification = match is null ? "No matching request" : match.Accepted ? "Accepted by simulator" : "Simulator rejection",
                FunctionCode = match?.FunctionCode ?? string.Empty,
                SimulatorResult = match?.ResultCode ?? string.Empty,
                RequestTimestampUtc = match?.TimestampUtc,
                RequestOffsetMilliseconds = match is null ? null : (match.TimestampUtc - error.TimestampUtc).TotalMilliseconds,
                StartingAddress = match?.StartingAddress,
                Quantity = match?.Quantity,
                Explanation = match is null
                    ? "No simulator request of this unit was traced near the controller error."
                    : match.Accepted
                        ? "The simulator accepted the nearest request; look for the cause outside the simulator."
                        : "The simulator rejected a request of this unit within the correlation window."
            };
            summary.ExternalControllerCorrelations.Add(item);
        }
        // The counts are taken from the classification text, so these strings must match the ones
        // assigned when each item is built.
        acceptance.SimulatorRejectionCount = summary.ExternalControllerCorrelations.Count(item => item.Classification == "Simulator rejection");
        acceptance.SimulatorAcceptedCount = summary.ExternalControllerCorrelations.Count(item => item.Classification == "Accepted by simulator");
        acceptance.MissingRequestCount = summary.ExternalControllerCorrelations.Count(item => item.Classification == "No matching request");
        // Errors are grouped by exact timestamp, and a group with several units is a synchronized
        // window; unlike the request scan in Analyze, no tolerance is allowed between timestamps.
        var windows = log.ErrorEvents.GroupBy(item => item.TimestampUtc).ToList();
        metric("external-controller-synchronized-error-windows", "Synchronized controller error windows",
            windows.Count(group => group.Select(item => item.UnitId).Distinct().Count() > 1), "count", "Timestamps where several units' error counters rose together.");
        metric("external-controller-matched-rejection-windows", "Errors matched to simulator rejections", acceptance.SimulatorRejectionCount, "count", "Controller errors explained by a rejected simulator request.");
        // The acceptance tuple set after this metric takes the first case that holds: invalid log
        // integrity or no request trace gives Incomplete, any matched rejection gives Fail, other
        // errors give Watch, fewer than three units gives Incomplete, otherwise Pass. A log with
        // errors but only two units is therefore Watch, not Incomplete.
        metric("external-controller-matched-request-windows", "Errors after simulator acceptance", acceptance.SimulatorAcceptedCount, "count", "Controller errors although the simulator accepted the request.");

        (acceptance.State, acceptance.Summary, acceptance.RecommendedAction) =
            !log.IntegrityValid ? (PlantTestModbusAcceptanceState.Incomplete, log.IntegrityMessage, "Re-import the controller log so its hash is recorded.")
            : !acceptance.RequestTraceAvailable ? (PlantTestModbusAcceptanceState.Incomplete, "The run holds no Modbus request trace to correlate with.", "Repeat the run with request evidence capture enabled.")
            : acceptance.SimulatorRejectionCount > 0 ? (PlantTestModbusAcceptanceState.Fail, $"{acceptance.SimulatorRejectionCount} controller error(s) coincide with simulator rejections.", "Correct the rejected requests before using this run for tuning.")
            : acceptance.ErrorEventCount > 0 ? (PlantTestModbusAcceptanceState.Watch, $"{acceptance.ErrorEventCount} controller error(s) without a simulator rejection.", "Check the controller's network and timing outside the simulator.")
            : !acceptance.ThreeUnitCoverage ? (PlantTestModbusAcceptanceState.Incomplete, $"The log covers {acceptance.DetectedUnitCount} unit(s); three are required.", "Log every compressor unit of the controller.")
            : (PlantTestModbusAcceptanceState.Pass, "No controller Modbus error across all three units.", "None.");
        // DefaultIfEmpty makes the maximum 0 when there are no error events.
        var synchronizedUnits = windows.Select(group => group.Select(item => item.UnitId).Distinct().Count()).DefaultIfEmpty().Max();
        if (synchronizedUnits > 1)
            finding(PlantTestAnalysisSeverity.Warning, "ExternalControllerSynchronizedModbusErrors", "External controller Modbus errors rose on several units at the same time.", synchronizedUnits);
        if (acceptance.SimulatorRejectionCount > 0)
            finding(PlantTestAnalysisSeverity.Error, "ExternalControllerErrorsMatchSimulatorRejections", "External controller errors match simulator rejections.", acceptance.SimulatorRejectionCount);
        if (acceptance.SimulatorAcceptedCount > 0)
            finding(PlantTestAnalysisSeverity.Warning, "ExternalControllerErrorsAfterSimulatorAcceptance", "External controller errors occurred after the simulator accepted the request.", acceptance.SimulatorAcceptedCount);
    }

    /// <summary>
    /// Timestamp is the default value when missing or unparsable, and UnitId is 0 when absent; such
    /// records still take part in matching.
    /// </summary>
    private sealed record RequestRecord(DateTime TimestampUtc, string Endpoint, int UnitId, string FunctionCode, string ResultCode,
        int? StartingAddress, int? Quantity, bool Accepted);

    /// <summary>Reads the request lines of modbus-requests.jsonl and sums the dropped records of its gap lines.</summary>
    private static List<RequestRecord> ReadRequests(string path, out long droppedRecords)
    {
        droppedRecords = 0;
        var output = new List<RequestRecord>();
        if (!File.Exists(path)) return output;
        foreach (var line in File.ReadLines(path).Where(item => !string.IsNullOrWhiteSpace(item)))
        {
            // Each non-blank line must be one JSON document; a malformed line throws JsonException
            // out of Analyze.
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // A missing or non-string property reads as empty text, and Integer yields null for a
            // missing or non-int32 value.
            string Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
            int? Integer(string name) => root.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : null;
            if (Text("recordType") == "CaptureGap")
            {
                droppedRecords += root.TryGetProperty("droppedRecordCount", out var dropped) && dropped.TryGetInt64(out var count) ? count : 0;
                continue;
            }
            // Timestamps are converted to UTC before the comparisons in Analyze, and accepted is
            // true only for a JSON true literal.
            output.Add(new RequestRecord(root.TryGetProperty("timestampUtc", out var time) && time.TryGetDateTime(out var utc) ? utc.ToUniversalTime() : default,
                Text("endpoint"), Integer("unitId") ?? 0, Text("functionCode"), Text("resultCode"), Integer("startingAddressZeroBased"), Integer("quantity"),
                root.TryGetProperty("accepted", out var accepted) && accepted.ValueKind == JsonValueKind.True));
        }
        return output;
    }

    /// <summary>
    /// Counts non-blank lines only; a missing file gives zero.
    /// </summary>
    private static long CountLines(string path) => File.Exists(path) ? File.ReadLines(path).LongCount(line => !string.IsNullOrWhiteSpace(line)) : 0;
}
