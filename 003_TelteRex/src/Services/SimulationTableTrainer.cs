/*
 * Builds a set of per-state compressor lookup tables from CSV logs, and saves or loads that set as
 * indented JSON. TrainFromCsvFiles first registers an empty table for each CompressorState value.
 * For each file it loads rows through SystemDataLoader and chooses a target state from the
 * file-name suffix. It then converts values to internal units and appends them as points. After
 * all files are read, each table is compacted into axis bins with median-based outlier rejection,
 * and empty FAULT or POWER_INTERRUPTING tables are seeded from populated ones. Metadata and
 * RUNNING ΔT regimes are then computed and a console summary is printed. _currentTrainingType is
 * instance state written by TrainFromCsvFiles and read later by ExtractDataPoints.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

public class SimulationTableTrainer
{
    private readonly SystemDataLoader _dataLoader;
    private readonly StateDetectionEngine _stateDetection;
    private readonly StateMachineConfig _config;
    /// <summary>
    /// Written at the start of each TrainFromCsvFiles call and read by ExtractDataPoints to choose
    /// column mappings, so it only holds a meaningful value during or after a training run on this
    /// instance.
    /// </summary>
    private string _currentTrainingType = "TT"; // Store current training type

    public SimulationTableTrainer(
        SystemDataLoader dataLoader,
        StateDetectionEngine stateDetection,
        StateMachineConfig? config = null)
    {
        // Both collaborators are required; a missing StateMachineConfig falls back to a default
        // instance, which is then attached to every table set this trainer builds.
        _dataLoader = dataLoader ?? throw new ArgumentNullException(nameof(dataLoader));
        _stateDetection = stateDetection ?? throw new ArgumentNullException(nameof(stateDetection));
        _config = config ?? new StateMachineConfig();
    }

    /// <summary>
    /// Train simulation tables from multiple CSV files
    /// </summary>
    /// <param name="csvFiles">List of CSV file paths</param>
    /// <param name="compressorNumber">Compressor number (1-4)</param>
    /// <param name="maxRowsPerFile">Maximum rows to read from each file</param>
    /// <param name="progressCallback">Progress callback (optional)</param>
    /// <param name="compressorType">TT or TM</param>
    public StateSimulationTableSet TrainFromCsvFiles(
        List<string> csvFiles,
        int compressorNumber = 1,
        int? maxRowsPerFile = null,
        Action<string>? progressCallback = null,
        string compressorType = "TT")
    {
        Console.WriteLine($"[SimulationTrainer] Training {compressorType} from {csvFiles.Count} CSV files...");
        progressCallback?.Invoke($"Starting {compressorType} training from {csvFiles.Count} CSV files");

        // Must be assigned before the file loop, because ProcessCsvFile reaches ExtractDataPoints,
        // which reads this field rather than taking the type as a parameter.
        _currentTrainingType = compressorType; // Store for use in ExtractDataPoints

        // The set-level TrainingDate uses local time, while the compaction and seeding steps below
        // stamp table-level dates with UTC.
        var tableSet = new StateSimulationTableSet
        {
            Configuration = _config,
            Metadata =
            {
                CompressorModel = compressorType,
                TrainingDate = DateTime.Now,
                TotalSourceFiles = csvFiles.Count
            }
        };

        // Initialize tables for ALL operational states
        foreach (CompressorState state in Enum.GetValues(typeof(CompressorState)))
        {
            // Only RUNNING is looked up by demand; every other state, including any value not
            // listed here, is looked up by time in state. This choice also decides the compaction
            // axis and whether FinalizeTableSet computes AverageDuration.
            var lookupMode = state switch
            {
                CompressorState.IDLE => LookupMode.TimeBasedInterpolation,
                CompressorState.STARTING => LookupMode.TimeBasedInterpolation,
                CompressorState.RUNNING => LookupMode.DemandBasedInterpolation,
                CompressorState.STOPPING => LookupMode.TimeBasedInterpolation,
                CompressorState.FAULT => LookupMode.TimeBasedInterpolation,
                CompressorState.POWER_INTERRUPTING => LookupMode.TimeBasedInterpolation,
                _ => LookupMode.TimeBasedInterpolation
            };

            // A table is registered for every enum value before any file is read, so states
            // without data still have an empty table that can be seeded or reported later.
            tableSet.SetTable(state, new StateSimulationTable
            {
                State = state,
                LookupMode = lookupMode,
                Metadata = { Description = $"{state} state simulation data" },
                Origin = TableOrigin.CsvTrained
            });
        }

        // Counts every file attempted, including those that fail, and the completion message
        // reports this count.
        int fileIndex = 0;
        foreach (var csvFile in csvFiles)
        {
            fileIndex++;
            // A failing file, including one whose name has no supported role suffix, becomes a
            // set-level warning and training moves on. Points that file added before the exception
            // stay in its table.
            try
            {
                progressCallback?.Invoke($"Processing file {fileIndex}/{csvFiles.Count}: {Path.GetFileName(csvFile)}");
                Console.WriteLine($"\n[SimulationTrainer] Processing file {fileIndex}/{csvFiles.Count}: {csvFile}");

                ProcessCsvFile(csvFile, compressorNumber, maxRowsPerFile, tableSet, progressCallback);
            }
            catch (Exception ex)
            {
                var warning = $"Error processing {csvFile}: {ex.Message}";
                Console.WriteLine($"[SimulationTrainer] {warning}");
                tableSet.Metadata.Warnings.Add(warning);
                progressCallback?.Invoke($"⚠ {warning}");
            }
        }

        // CSV logs can contain repeated one-second samples at each demand step.
        // Compact the high-rate source data into lookup bins before statistics
        // are calculated or the trainer's JSON artifact is exported.
        CompactTrainingPoints(tableSet, progressCallback);
        // Runs after compaction, so seeded tables copy points that are already binned and are not
        // compacted a second time. It also runs before FinalizeTableSet, so seeded tables get a
        // demand range and coverage entry instead of a "No training data" warning.
        SeedFaultAndPowerInterruptFallbacks(tableSet, progressCallback);

        // Finalize tables
        FinalizeTableSet(tableSet);
        // Metadata is completed with a generic identity built from the compressor type; no path is
        // passed because nothing has been written yet.
        BehaviorTableMetadataService.EnsureMetadata(
            tableSet,
            tablePath: null,
            identity: BehaviorTableMetadataService.CreateGenericIdentity(compressorType));
        progressCallback?.Invoke($"Training complete! Processed {fileIndex} files");

        // Print summary
        PrintTrainingSummary(tableSet);

        // The returned set is only in memory; SaveTables must be called to persist it.
        return tableSet;
    }

    /// <summary>
    /// Explicit roles keep behavior files governed by their CSV names. Table
    /// logs are RUNNING performance-map/history data even when the compressor
    /// passes briefly between operational phases during the recording.
    /// </summary>
    private static (HashSet<CompressorState> AllowedStates, CompressorState? ForcedState) GetFilePolicy(string csvFile)
    {
        // Matching is case-insensitive because the name is upper-cased first. For example,
        // "Unit3_Startup.csv" becomes "UNIT3_STARTUP" and maps to STARTING.
        var fileName = Path.GetFileNameWithoutExtension(csvFile).ToUpperInvariant();
        if (fileName.EndsWith("_STARTUP"))
        {
            return (new HashSet<CompressorState> { CompressorState.STARTING }, CompressorState.STARTING);
        }

        if (fileName.EndsWith("_SHUTDOWN"))
        {
            return (new HashSet<CompressorState> { CompressorState.STOPPING }, CompressorState.STOPPING);
        }

        if (fileName.EndsWith("_POWERLOSS"))
        {
            return (new HashSet<CompressorState> { CompressorState.POWER_INTERRUPTING }, CompressorState.POWER_INTERRUPTING);
        }

        if (fileName.EndsWith("_TABLE"))
        {
            // Table logs are forced into RUNNING, so any startup or shutdown rows they contain are
            // still treated as running data.
            return (new HashSet<CompressorState> { CompressorState.RUNNING }, CompressorState.RUNNING);
        }

        // Any other suffix throws; TrainFromCsvFiles catches this and records it as a warning for
        // that file.
        throw new InvalidDataException(
            $"Unsupported behavior log role for '{Path.GetFileName(csvFile)}'. " +
            "The file name must end with _Table.csv, _Startup.csv, _Shutdown.csv, or _PowerLoss.csv.");
    }

    /// <summary>
    /// Process a single CSV file and extract state data
    /// </summary>
    private void ProcessCsvFile(
        string csvFile,
        int compressorNumber,
        int? maxRows,
        StateSimulationTableSet tableSet,
        Action<string>? progressCallback)
    {
        // Load data
        var config = new SystemDataTableConfig
        {
            TimestampColumn = "Date Time",
            TimestampFormat = "M/d/yyyy H:mm:ss",
            MaxRows = maxRows
        };

        // Rows are parsed with the "Date Time" column in M/d/yyyy H:mm:ss format, and maxRows caps
        // how many rows are read from this single file.
        var dataTable = _dataLoader.LoadFromCsv(csvFile, config);

        // Extract compressor data
        var compressorData = _dataLoader.ExtractCompressorData(dataTable, compressorNumber);

        // Auto-detect unit from Discharge Temperature column header.
        bool isIp = SystemDataLoader.DetectCsvUnit(compressorData, 50);
        // The unit is detected separately for each file and passed down, so a session can mix IP
        // and SI files and still normalize each one correctly.
        progressCallback?.Invoke($"  Detected unit: {(isIp ? "IP (°F, PSIG, R)" : "SI (°C, kPag, K)")}");

        progressCallback?.Invoke($"  Loaded {compressorData.DataPoints.Count} data points");

        // The role is resolved only after the CSV has been loaded, so an unsupported name still
        // pays the cost of the load before it throws.
        var (allowedStates, forcedState) = GetFilePolicy(csvFile);
        var roleName = forcedState.HasValue ? $"forced {forcedState}" : string.Join("/", allowedStates);
        Console.WriteLine($"[SimulationTrainer] File role [{roleName}]: {Path.GetFileName(csvFile)}");

        // Detect states using existing state machine logic
        var detectedSegments = _stateDetection.DetectStates(compressorData);

        // In this branch every detected segment, whatever its label, feeds the single table chosen
        // by the file name.
        if (forcedState.HasValue)
        {
            // Behavior-specific file: route ALL data to the declared table,
            // regardless of how the state detection engine labelled individual
            // segments. A behavior capture can traverse states (brief stop,
            // restart or transport visit) but is still part of one behavior.
            var table = tableSet.GetTable(forcedState.Value);
            // If no table is registered for the forced state, the whole file contributes nothing
            // and no warning is raised.
            if (table == null)
                return;

            // Each path is recorded once per table, even if the same file appears twice in the
            // input list.
            if (!table.Metadata.SourceCsvFiles.Contains(csvFile))
                table.Metadata.SourceCsvFiles.Add(csvFile);

            // Segments are concatenated in detection order. DataPoints and Conditions are appended
            // together so that index i stays aligned between the two lists, which
            // ExtractDataPoints relies on.
            var merged = new StateSegment { State = forcedState.Value };
            foreach (var segment in detectedSegments)
            {
                merged.DataPoints.AddRange(segment.DataPoints);
                merged.Conditions.AddRange(segment.Conditions);
            }
            // Times are set only when there is data; an empty merge keeps default times and adds
            // no points. Start comes from the first segment and end from the last. For example,
            // segments 10:00:00–10:00:30 and 10:00:31–10:02:00 give a DurationSeconds of 120.
            if (merged.DataPoints.Count > 0)
            {
                merged.StartTime = detectedSegments.First().StartTime;
                merged.StartTimeSeconds = detectedSegments.First().StartTimeSeconds;
                merged.EndTime = detectedSegments.Last().EndTime;
                merged.DurationSeconds = (merged.EndTime - merged.StartTime).TotalSeconds;
            }

            // Mislabeled segments are only counted for logging; their points were already merged
            // above.
            var mislabeled = detectedSegments.Count(s => s.State != forcedState.Value);
            if (mislabeled > 0)
            {
                Console.WriteLine($"[SimulationTrainer]   Recovered {mislabeled} mis-detected segment(s) → merged into {forcedState}");
            }
            progressCallback?.Invoke($"  Forced [{forcedState}]: {merged.DataPoints.Count} pts total" +
                (mislabeled > 0 ? $", {mislabeled} transient segment(s) recovered" : ""));

            ExtractDataPoints(merged, table, isIp);
            return;
        }

        // RUNNING table files can still contain startup, off-normal, and
        // shutdown segments. They remain useful as running-data evidence when
        // the representative long RUNNING segments are extracted.
        // Refine for training (allow slightly larger gaps for full state transitions)
        var refinedSegments = _stateDetection.RefineDetection(detectedSegments, minDurationSeconds: 2);

        // Keep only the state requested by the log's role. This lets one file
        // contribute RUNNING data to many tables while still preventing a RUNNING
        // table from being polluted by compressor startup or shutdown data.
        var acceptedSegments = refinedSegments.Where(s => allowedStates.Contains(s.State)).ToList();
        // Skipped segments are dropped entirely; only the counts are reported.
        var skippedCount = refinedSegments.Count - acceptedSegments.Count;
        progressCallback?.Invoke($"  Role [{roleName}]: {acceptedSegments.Count} accepted, {skippedCount} skipped of {refinedSegments.Count} detected segments");
        Console.WriteLine($"[SimulationTrainer]   {acceptedSegments.Count} accepted, {skippedCount} skipped of {refinedSegments.Count} detected segments");

        foreach (var segment in acceptedSegments)
        {
            var table = tableSet.GetTable(segment.State);
            if (table == null)
                continue;

            // Records the source file once per receiving table, so a file feeding several tables
            // is listed in each of them.
            if (!table.Metadata.SourceCsvFiles.Contains(csvFile))
                table.Metadata.SourceCsvFiles.Add(csvFile);

            ExtractDataPoints(segment, table, isIp);
        }
    }

    /// <summary>
    /// Extract data points from a segment
    /// </summary>
    private void ExtractDataPoints(
        StateSegment segment,
        StateSimulationTable table,
        bool isIp)
    {
        // Get column mappings for current training type (TT or TM)
        var columnMappings = _dataLoader.GetColumnMappings(_currentTrainingType);

        // Assumes segment.Conditions has at least as many entries as DataPoints; the loop indexes
        // both lists with the same i.
        for (int i = 0; i < segment.DataPoints.Count; i++)
        {
            var dataPoint = segment.DataPoints[i];
            var conditions = segment.Conditions[i];

            // Calculate time in state
            double timeInState = i > 0
                ? (dataPoint.TimeSeconds - segment.StartTimeSeconds)
                : 0.0;

            var simPoint = new StateDataPoint
            {
                TimeInState = timeInState,
                Demand = conditions.Demand,
                Timestamp = dataPoint.Timestamp
            };

            // Extract mapped values
            foreach (var (columnName, register) in columnMappings)
            {
                var value = dataPoint.GetValue(columnName);
                if (value.HasValue)
                {
                    simPoint.Values[register] = value.Value;
                }
            }

            // Normalize all temperature/pressure/speed values to internal
            // units (°C / kPaG / RPM) BEFORE adding so any subsequent min/max,
            // bound clamping, or register writing all happen in one consistent
            // unit space. The detected unit applies to every file in this
            // training session.
            SystemDataLoader.NormalizeToInternalUnits(simPoint.Values, isIp);

            // Points are appended in the order they arrive, unsorted; ordering comes later from
            // CompactTrainingPoints.
            table.AddDataPoint(simPoint);
        }
    }

    /// <summary>
    /// Average repeated snapshots for each logical state bin and remove
    /// measurement-noise outliers using median absolute deviation.
    /// </summary>
    private static void CompactTrainingPoints(
        StateSimulationTableSet tableSet,
        Action<string>? progressCallback)
    {
        foreach (var (state, table) in tableSet.Tables)
        {
            // Tables with fewer than 4 points are kept untouched, with no binning or outlier
            // rejection.
            const int minPeriodicRowsToCompact = 4;
            if (table.DataPoints.Count < minPeriodicRowsToCompact)
                continue;

            var sourcePointCount = table.DataPoints.Count;
            // Demand tables use a 0.25 or 0.5 demand bin; time tables use 1-second bins.
            var binWidth = table.LookupMode == LookupMode.DemandBasedInterpolation
                ? GetDemandCompactionBinWidth(table)
                : 1.0;
            // Points whose axis value is NaN or infinite are dropped from the table. Groups are
            // sorted by bin key, so the compacted list ends up ordered along the lookup axis.
            var groups = table.DataPoints
                .Where(point => IsFinite(GetPointAxis(point, table.LookupMode)))
                .GroupBy(point => Quantize(GetPointAxis(point, table.LookupMode), binWidth))
                .OrderBy(group => group.Key)
                .ToList();
            // Reached only when every point had a non-finite axis value; the table is then left
            // unchanged.
            if (groups.Count == 0)
                continue;

            var compacted = new List<StateDataPoint>(groups.Count);
            int totalRejectedValues = 0;
            foreach (var group in groups)
            {
                compacted.Add(AveragePointGroup(group.ToList(), out var rejectedValues));
                totalRejectedValues += rejectedValues;
            }

            // Replaces the raw points with one averaged point per bin. Any later code that indexes
            // DataPoints, such as the RUNNING regimes, refers to these compacted positions.
            table.DataPoints = compacted;
            table.Metadata.DataPointCount = compacted.Count;
            table.Metadata.TrainingDate = DateTime.UtcNow;

            // A warning is raised only if binning merged points or some values were rejected as
            // outliers.
            if (compacted.Count != sourcePointCount || totalRejectedValues > 0)
            {
                var axisName = table.LookupMode == LookupMode.DemandBasedInterpolation ? "demand" : "time";
                var warning = $"{state} CSV points compacted from {sourcePointCount} to {compacted.Count} " +
                    $"by {axisName} bins; {totalRejectedValues} outlier value(s) ignored.";
                tableSet.Metadata.Warnings.Add(warning);
                progressCallback?.Invoke("  " + warning);
            }
        }
    }

    /// <summary>
    /// Merges one bin into a single point. TimeInState and Demand are the mean of their finite
    /// values, and Timestamp is the earliest non-null timestamp. Each register is averaged on its
    /// own after outlier rejection.
    /// </summary>
    private static StateDataPoint AveragePointGroup(
        IReadOnlyList<StateDataPoint> points,
        out int rejectedValues)
    {
        rejectedValues = 0;
        var averaged = new StateDataPoint
        {
            TimeInState = AverageFinite(points.Select(point => point.TimeInState)),
            Demand = AverageFinite(points.Select(point => point.Demand)),
            Timestamp = points
                .Where(point => point.Timestamp.HasValue)
                .OrderBy(point => point.Timestamp)
                .Select(point => point.Timestamp)
                .FirstOrDefault()
        };

        // Builds the union of register names across all points, in ordinal order, so a register
        // present in only some points is still averaged over the points that have it.
        var valueNames = points
            .SelectMany(point => point.Values.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal);

        foreach (var valueName in valueNames)
        {
            // Points missing the register contribute NaN, which the finite filter removes. A
            // register with no finite values is left out of the averaged point.
            var rawValues = points
                .Select(point => point.Values.TryGetValue(valueName, out var value) ? value : double.NaN)
                .Where(IsFinite)
                .ToList();
            if (rawValues.Count == 0)
                continue;

            var valuesAfterRejection = RejectOutliers(rawValues);
            rejectedValues += rawValues.Count - valuesAfterRejection.Count;
            // If rejection left nothing, the median of the raw values is used instead of dropping
            // the register.
            averaged.Values[valueName] = valuesAfterRejection.Count > 0
                ? valuesAfterRejection.Average()
                : Median(rawValues);
        }

        return averaged;
    }

    /// <summary>
    /// Uses median absolute deviation (MAD). Fewer than 5 values are returned unchanged, as the
    /// same list. Example: 10, 10, 11, 12, 40 has median 11 and deviations 1, 1, 0, 1, 29, so MAD
    /// is 1. The tolerance is then 4.4478, 40 is rejected, and the survivors average 10.75.
    /// </summary>
    private static List<double> RejectOutliers(List<double> values)
    {
        if (values.Count < 5)
            return values;

        var median = Median(values);
        var absoluteDeviation = Median(values.Select(value => Math.Abs(value - median)).OrderBy(value => value).ToList());
        // When MAD is effectively zero, the tolerance falls back to the larger of 5% of |median|
        // and 0.5. For example, 100, 100, 100, 100, 103 gives a tolerance of 5, so 103 is kept.
        var tolerance = absoluteDeviation > 1e-9
            ? 4.4478 * absoluteDeviation
            : Math.Max(Math.Abs(median) * 0.05, 0.5);

        return values.Where(value => Math.Abs(value - median) <= tolerance).ToList();
    }

    private static double GetPointAxis(StateDataPoint point, LookupMode lookupMode) =>
        lookupMode == LookupMode.DemandBasedInterpolation ? point.Demand : point.TimeInState;

    /// <summary>
    /// Returns 0.5 when no demand is finite. Otherwise a spread of 20 or less gets 0.25: demands
    /// from 40 to 55 have a range of 15 and get 0.25, while 20 to 90 gets 0.5.
    /// </summary>
    private static double GetDemandCompactionBinWidth(StateSimulationTable table)
    {
        var demands = table.DataPoints
            .Select(point => point.Demand)
            .Where(IsFinite)
            .ToList();
        if (demands.Count == 0)
            return 0.5;

        // Coarse unit-table demand points can exist only 1% apart.  Do not
        // round them onto a shared 1% grid; that misses coarse sweeps while
        // adjacent dense production sweeps can snap into a different bin.
        var demandRange = demands.Max() - demands.Min();
        return demandRange <= 20.0 ? 0.25 : 0.5;
    }

    /// <summary>
    /// Snaps a value to the nearest multiple of binWidth, with halves rounded away from zero. With
    /// width 1, 2.4 goes to 2 and 2.5 goes to 3. With width 0.25, 50.1 gives 200.4, which rounds to
    /// 200 and maps to 50.0.
    /// </summary>
    private static double Quantize(double value, double binWidth)
    {
        return Math.Round(value / binWidth, MidpointRounding.AwayFromZero) * binWidth;
    }

    /// <summary>
    /// Returns 0.0 when no value is finite, so an all-NaN axis averages to zero rather than NaN.
    /// </summary>
    private static double AverageFinite(IEnumerable<double> values)
    {
        var finiteValues = values.Where(IsFinite).ToList();
        return finiteValues.Count == 0 ? 0.0 : finiteValues.Average();
    }

    /// <summary>
    /// Sorts a copy, leaving the caller's list untouched, and returns 0.0 for an empty list. An
    /// even count averages the two middle values: for 1, 3, 5, 7 the midpoint is 2, giving (3 + 5)
    /// / 2 = 4.
    /// </summary>
    private static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
            return 0.0;

        var ordered = values.OrderBy(value => value).ToList();
        var midpoint = ordered.Count / 2;
        return ordered.Count % 2 == 1
            ? ordered[midpoint]
            : (ordered[midpoint - 1] + ordered[midpoint]) / 2.0;
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// The two cross-seeding checks are exclusive in practice: after FAULT is seeded from
    /// POWER_INTERRUPTING, both tables hold data, so the second check fails. The lifted comparison
    /// on a null table evaluates to false.
    /// </summary>
    private static void SeedFaultAndPowerInterruptFallbacks(
        StateSimulationTableSet tableSet,
        Action<string>? progressCallback)
    {
        var faultTable = tableSet.GetTable(CompressorState.FAULT);
        var powerInterruptingTable = tableSet.GetTable(CompressorState.POWER_INTERRUPTING);

        // Mutual fallback: when one of FAULT or POWER_INTERRUPTING has no data
        // but the other does, seed the empty table from the populated one.
        if (faultTable != null &&
            powerInterruptingTable?.DataPoints.Count > 0 &&
            faultTable.DataPoints.Count == 0)
        {
            SeedTableFromSource(
                powerInterruptingTable,
                faultTable,
                CompressorState.FAULT,
                "FAULT seeded from POWER_INTERRUPTING CSV points because no direct FAULT data was found.",
                tableSet,
                progressCallback);
        }

        if (powerInterruptingTable != null &&
            faultTable?.DataPoints.Count > 0 &&
            powerInterruptingTable.DataPoints.Count == 0)
        {
            SeedTableFromSource(
                faultTable,
                powerInterruptingTable,
                CompressorState.POWER_INTERRUPTING,
                "POWER_INTERRUPTING seeded from FAULT CSV points because no direct POWER_INTERRUPTING data was found.",
                tableSet,
                progressCallback);
        }

        // When neither state has direct data, use the closest available state
        // data instead of simulating the safety behavior as valueless silence.
        var stoppingTable = tableSet.GetTable(CompressorState.STOPPING);
        // Without STOPPING data, any table that is still empty stays empty and is reported by
        // FinalizeTableSet as having no training data.
        if (stoppingTable?.DataPoints == null || stoppingTable.DataPoints.Count == 0)
            return;

        // Only tables still empty after cross-seeding are filled from STOPPING.
        foreach (var targetState in new[] { CompressorState.FAULT, CompressorState.POWER_INTERRUPTING })
        {
            var targetTable = tableSet.GetTable(targetState);
            if (targetTable == null || targetTable.DataPoints.Count > 0)
                continue;

            SeedTableFromSource(
                stoppingTable,
                targetTable,
                targetState,
                $"{targetState} seeded from STOPPING CSV points because no direct {targetState} data was found.",
                tableSet,
                progressCallback);
        }
    }

    /// <summary>
    /// Overwrites the target's mode, points, metadata and origin, and clears Regimes and
    /// AnchorSets, so nothing from the target's previous contents survives. Seeded tables are
    /// always time-based, whatever the source's mode.
    /// </summary>
    private static void SeedTableFromSource(
        StateSimulationTable sourceTable,
        StateSimulationTable targetTable,
        CompressorState targetState,
        string note,
        StateSimulationTableSet tableSet,
        Action<string>? progressCallback)
    {
        targetTable.LookupMode = LookupMode.TimeBasedInterpolation;
        // Points are cloned with their own Values dictionaries, so later changes to one table's
        // points do not show up in the other table.
        targetTable.DataPoints = sourceTable.DataPoints
            .Select(CloneStateDataPoint)
            .ToList();
        targetTable.Metadata = BuildSeedMetadata(sourceTable, targetState);
        // A source of unknown origin is relabelled as CSV-trained; any other origin is carried
        // over.
        targetTable.Origin = sourceTable.Origin == TableOrigin.Unknown
            ? TableOrigin.CsvTrained
            : sourceTable.Origin;
        targetTable.Regimes = null;
        targetTable.AnchorSets = null;

        tableSet.Metadata.Warnings.Add(note);
        progressCallback?.Invoke("  " + note);
        Console.WriteLine($"[SimulationTrainer]   {note}");
    }

    /// <summary>
    /// The copied dictionary uses the default key comparer, whatever comparer the source dictionary
    /// had.
    /// </summary>
    private static StateDataPoint CloneStateDataPoint(StateDataPoint source)
    {
        return new StateDataPoint
        {
            TimeInState = source.TimeInState,
            Demand = source.Demand,
            Timestamp = source.Timestamp,
            Values = source.Values.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
        };
    }

    /// <summary>
    /// Demand range and average time in state are recomputed from the source points when there are
    /// any, and otherwise taken from the source metadata. The source file list is copied into a new
    /// list rather than shared.
    /// </summary>
    private static StateTableMetadata BuildSeedMetadata(
        StateSimulationTable sourceTable,
        CompressorState targetState)
    {
        var sourceMetadata = sourceTable.Metadata ?? new StateTableMetadata();
        var sourceData = sourceTable.DataPoints ?? new List<StateDataPoint>();

        var demandRange = sourceData.Count > 0
            ? (sourceData.Min(point => point.Demand), sourceData.Max(point => point.Demand))
            : sourceMetadata.DemandRange;

        double averageDuration = sourceData.Count > 0
            ? sourceData.Average(point => point.TimeInState)
            : sourceMetadata.AverageDuration;

        return new StateTableMetadata
        {
            SourceCsvFiles = sourceMetadata.SourceCsvFiles?.ToList() ?? new List<string>(),
            SourceType = sourceMetadata.SourceType,
            DataPointCount = sourceData.Count,
            TrainingDate = DateTime.UtcNow,
            AverageDuration = averageDuration,
            DemandRange = demandRange,
            Description = $"{targetState} state seeded from {sourceTable.State} behavior data for quick tuning."
        };
    }

    /// <summary>
    /// Finalize tables (sort data points, calculate metadata)
    /// </summary>
    private void FinalizeTableSet(StateSimulationTableSet tableSet)
    {
        Console.WriteLine("\n[SimulationTrainer] Finalizing tables...");

        int totalDataPoints = 0;

        foreach (var (state, table) in tableSet.Tables)
        {
            // Empty tables get a warning instead of a demand range or a coverage entry, so
            // StateCoverage lists only populated states.
            if (table.DataPoints.Count > 0)
            {
                // Calculate demand range
                var demands = table.DataPoints.Select(p => p.Demand).ToList();
                table.Metadata.DemandRange = (demands.Min(), demands.Max());

                // Calculate average duration for TIME-based mode
                if (table.LookupMode == LookupMode.TimeBasedInterpolation)
                {
                    // For time-based tables AverageDuration is the mean TimeInState across points:
                    // points at 0, 1, 2 and 3 s give 1.5. Demand-based tables keep whatever value
                    // they already had.
                    var durations = table.DataPoints.Select(p => p.TimeInState).ToList();
                    table.Metadata.AverageDuration = durations.Average();
                }

                totalDataPoints += table.DataPoints.Count;
                tableSet.Metadata.StateCoverage[state] = table.DataPoints.Count;

                Console.WriteLine($"  {state,-20}: {table.DataPoints.Count,6} data points");
            }
            else
            {
                var warning = $"No training data found for {state} state";
                tableSet.Metadata.Warnings.Add(warning);
                Console.WriteLine($"  ⚠ {warning}");
            }
        }

        // RUNNING operating regimes: split the RUNNING state into quartiles by
        // sorted ΔT = DischargeTemperature − SuctionTemperature.
        GenerateRunningRegimes(tableSet);

        tableSet.Metadata.TotalDataPoints = totalDataPoints;
    }

    /// <summary>
    /// Generate RUNNING operating regimes by binning RUNNING data points into
    /// four ΔT = DischargeTemperature − SuctionTemperature slices.
    /// </summary>
    private void GenerateRunningRegimes(StateSimulationTableSet tableSet)
    {
        // Needs at least 100 RUNNING points after compaction, which means bins rather than raw CSV
        // rows.
        var running = tableSet.GetTable(CompressorState.RUNNING);
        if (running == null || running.DataPoints.Count < 100)
            return;

        // Build a sortable index by ΔT
        var indexed = new List<(int Index, double DeltaT)>();
        for (int i = 0; i < running.DataPoints.Count; i++)
        {
            var p = running.DataPoints[i];
            // Only points that have both register keys are used, so these names must match the
            // register names produced by the column mappings.
            if (p.Values.TryGetValue("DischargeTemperature", out var discharge) &&
                p.Values.TryGetValue("SuctionTemperature", out var suction))
            {
                indexed.Add((i, discharge - suction));
            }
        }

        // Stops if fewer than 50 points carry both temperatures.
        if (indexed.Count < 50)
            return;

        indexed.Sort((a, b) => a.DeltaT.CompareTo(b.DeltaT));

        // Split into four ΔT axis regimes at the 25th, 50th, and 75th percentiles.
        const int binCount = 4;
        // Five boundaries mark the 0, 25, 50, 75 and 100 percent quantiles of ΔT, so regime b
        // covers the range from boundaries[b] to boundaries[b + 1].
        var boundaries = new double[binCount + 1];
        for (int b = 0; b <= binCount; b++)
            boundaries[b] = Quantile(indexed, b / (double)binCount);

        var bins = new List<int>[binCount];
        for (int b = 0; b < binCount; b++)
            bins[b] = new List<int>();

        foreach (var (idx, deltaT) in indexed)
        {
            // A point goes to the first bin whose upper boundary is strictly above its ΔT. A value
            // equal to a boundary therefore falls into the higher bin, and the maximum lands in
            // the last bin by default.
            int bin = binCount - 1;
            for (int b = 0; b < binCount - 1; b++)
            {
                if (deltaT < boundaries[b + 1])
                {
                    bin = b;
                    break;
                }
            }
            bins[bin].Add(idx);
        }

        var regimes = new List<RunningRegime>();
        // Only emit a regime if it has enough data points to be meaningful
        const int minPointsPerRegime = 25;
        for (int b = 0; b < binCount; b++)
        {
            // Bins with fewer than 25 points are left out, which can leave gaps in ΔT coverage
            // between the regimes that remain.
            if (bins[b].Count < minPointsPerRegime)
                continue;
            var name = $"Regime{b + 1}";
            // LoadIndexMin and LoadIndexMax hold ΔT bounds. PointIndexes are positions in
            // running.DataPoints and become wrong if that list is reordered or replaced.
            regimes.Add(new RunningRegime
            {
                Name = name,
                Weight = 1.0,
                LoadIndexMin = boundaries[b],
                LoadIndexMax = boundaries[b + 1],
                PointIndexes = bins[b],
                Description = "RUNNING regime binned by ΔT (DischargeTemperature - SuctionTemperature)"
            });
        }

        // Only set Regimes if we ended up with at least 3 populated regimes —
        // otherwise the runtime should keep the single-regime behavior.
        if (regimes.Count >= 3)
        {
            running.Regimes = regimes;
        }
    }

    /// <summary>
    /// Linear interpolation between neighbouring sorted ΔT values. For values 10, 20, 30, 40 and q
    /// = 0.5, the position is 1.5, giving 25. For q = 1 the last element is returned directly.
    /// </summary>
    private static double Quantile(List<(int Index, double DeltaT)> sortedByDeltaT, double q)
    {
        if (sortedByDeltaT.Count == 0) return 0.0;
        var qClamped = Math.Clamp(q, 0.0, 1.0);
        var position = (sortedByDeltaT.Count - 1) * qClamped;
        var lower = (int)Math.Floor(position);
        var fraction = position - lower;
        var lowerVal = sortedByDeltaT[lower].DeltaT;
        if (lower + 1 >= sortedByDeltaT.Count) return lowerVal;
        var upperVal = sortedByDeltaT[lower + 1].DeltaT;
        return lowerVal + (upperVal - lowerVal) * fraction;
    }

    /// <summary>
    /// Print training summary
    /// </summary>
    private void PrintTrainingSummary(StateSimulationTableSet tableSet)
    {
        Console.WriteLine("\n╔════════════════════════════════════════════════╗");
        Console.WriteLine("║      SIMULATION TABLE TRAINING SUMMARY         ║");
        Console.WriteLine("╠════════════════════════════════════════════════╣");
        Console.WriteLine($"║ Behavior Key:      {tableSet.Metadata.BehaviorKey,-27} ║");
        Console.WriteLine($"║ Total Source Files: {tableSet.Metadata.TotalSourceFiles,3}                        ║");
        Console.WriteLine($"║ Total Data Points:  {tableSet.Metadata.TotalDataPoints,6}                     ║");
        Console.WriteLine($"║ Training Date:      {tableSet.Metadata.TrainingDate:yyyy-MM-dd HH:mm}      ║");
        Console.WriteLine("╠════════════════════════════════════════════════╣");
        Console.WriteLine("║ STATE COVERAGE                                 ║");
        Console.WriteLine("╠════════════════════════════════════════════════╣");

        // States are listed by point count, highest first. A missing table or any mode other than
        // time-based is labelled "Demand".
        foreach (var (state, count) in tableSet.Metadata.StateCoverage.OrderByDescending(kvp => kvp.Value))
        {
            var status = count > 0 ? "✓" : "⚠";
            var mode = tableSet.GetTable(state)?.LookupMode == LookupMode.TimeBasedInterpolation
                ? "Time" : "Demand";
            Console.WriteLine($"║ {status} {state,-17} {count,6} pts  [{mode,-6}] ║");
        }

        if (tableSet.Metadata.Warnings.Count > 0)
        {
            Console.WriteLine("╠════════════════════════════════════════════════╣");
            Console.WriteLine("║ WARNINGS                                       ║");
            Console.WriteLine("╠════════════════════════════════════════════════╣");
            foreach (var warning in tableSet.Metadata.Warnings)
            {
                // Warnings are padded to 45 characters, but longer text is not cut short.
                Console.WriteLine($"║ ⚠ {warning,-45} ║");
            }
        }

        Console.WriteLine("╚════════════════════════════════════════════════╝\n");
    }

    /// <summary>
    /// Save trained tables to JSON file
    /// </summary>
    public void SaveTables(StateSimulationTableSet tableSet, string outputPath)
    {
        // Metadata is completed using the destination path before serialization, so the written
        // JSON carries it. Any existing file at that path is overwritten.
        BehaviorTableMetadataService.EnsureMetadata(tableSet, outputPath);
        var json = JsonSerializer.Serialize(tableSet, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(outputPath, json);
        Console.WriteLine($"[SimulationTrainer] Saved trained tables to: {outputPath}");
    }

    /// <summary>
    /// Load trained tables from JSON file
    /// </summary>
    public StateSimulationTableSet? LoadTables(string inputPath)
    {
        if (!File.Exists(inputPath))
        {
            Console.WriteLine($"[SimulationTrainer] File not found: {inputPath}");
            return null;
        }

        var json = File.ReadAllText(inputPath);
        // Malformed JSON makes the serializer throw. A JSON null literal returns null without any
        // metadata being completed.
        var tableSet = JsonSerializer.Deserialize<StateSimulationTableSet>(json);

        if (tableSet != null)
        {
            // Metadata is completed using the path the set was read from, the same step SaveTables
            // performs before writing.
            BehaviorTableMetadataService.EnsureMetadata(tableSet, inputPath);
            Console.WriteLine($"[SimulationTrainer] Loaded trained tables from: {inputPath}");
            Console.WriteLine($"  Behavior key: {tableSet.Metadata.BehaviorKey}");
            Console.WriteLine($"  Total data points: {tableSet.Metadata.TotalDataPoints}");
            Console.WriteLine($"  Training date: {tableSet.Metadata.TrainingDate}");
        }

        return tableSet;
    }
}
