/*
 * Reads and writes System Overview recordings in three layouts: a single .overviewrun zip archive,
 * a recording folder with JSON header and JSON-lines samples, and an older folder layout built
 * from plan.modbustest and samples.csv. Load chooses the layout from the file extension and from
 * whether overview.json exists. Every header passes ValidateHeader, and JSON-lines samples pass
 * ReadSamples, before a run is returned. For folder recordings, missing header fields and campus
 * balances are filled from plan.modbustest and samples.csv, and modeled leaving-water temperatures
 * from replay-inputs.jsonl, in that order. Save writes an archive to a temporary file and then
 * replaces the destination.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.VisualBasic.FileIO;
using TelteRex.Models;

namespace TelteRex.Services;

public static class SystemOverviewRunFile
{
    /// <summary>
    /// Shared by Save and Load so both sides agree: property names match case-insensitively, and
    /// enums are written as names and read back through the same converter.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
    /// <summary>
    /// 512 MiB (536,870,912 bytes), the cap on zip entry sizes, file sizes and the running byte
    /// count of sample lines.
    /// </summary>
    private const long MaximumBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Takes an .overviewrun archive, a recording folder, or any file inside a folder. In the
    /// folder case the parent folder is used.
    /// </summary>
    public static OverviewRun Load(string path)
    {
        path = Path.GetFullPath(path);
        if (Path.GetExtension(path).Equals(".overviewrun", StringComparison.OrdinalIgnoreCase))
        {
            // Entry checks that both required entries exist and are within the size cap before any
            // parsing, so a missing entry fails with InvalidDataException naming it.
            using var archive = ZipFile.OpenRead(path);
            using var headerStream = Entry(archive, "overview.json").Open();
            using var sampleStream = Entry(archive, "overview-samples.jsonl").Open();
            var header = JsonSerializer.Deserialize<OverviewRunHeader>(headerStream, Json)
                ?? throw new InvalidDataException("Missing run header.");
            // An archive without a state entry loads as Aborted.
            var state = PlantTestRunState.Aborted;
            var stateEntry = archive.GetEntry("overview-state.json");
            if (stateEntry is not null)
            {
                // The state entry holds one enum value, so anything over 1024 bytes is rejected
                // before deserializing.
                if (stateEntry.Length > 1024) throw new InvalidDataException("Invalid run state.");
                using var stateStream = stateEntry.Open();
                state = JsonSerializer.Deserialize<PlantTestRunState>(stateStream, Json);
            }
            // An archive does not represent a live run, so in-progress states stored in it are
            // reported as Aborted.
            if (state is PlantTestRunState.Running or PlantTestRunState.Paused or PlantTestRunState.Stopping) state = PlantTestRunState.Aborted;
            // unfinished stays false here, so any unparsable sample line in an archive fails the
            // whole load.
            return new OverviewRun(header, ReadSamples(sampleStream, header), state, path);
        }

        // A path to a file inside a recording folder resolves to that folder.
        var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;
        var headerPath = Path.Combine(directory, "overview.json");
        if (!File.Exists(headerPath))
        {
            // A folder without overview.json is treated as the older CSV layout.
            return RestoreRecordedWaterModel(LoadLegacy(directory), directory);
        }

        var loadedHeader = Read<OverviewRunHeader>(headerPath);
        var samplePath = Path.Combine(directory, "overview-samples.jsonl");
        CheckSize(samplePath);
        // FileShare.ReadWrite lets this open succeed while another handle still has the sample
        // file open for writing.
        using var stream = new FileStream(samplePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // With neither a state file nor a result file, the recording was never closed. Only in
        // that case may ReadSamples drop a cut-off final line.
        var inactive = !File.Exists(Path.Combine(directory, "overview-state.json"))
            && !File.Exists(Path.Combine(directory, "result.json"));
        // The capacity context runs first, and the water model step then sees its header. The
        // water model returns early for runs that have modules.
        return RestoreRecordedWaterModel(RestoreRecordedCapacityContext(new OverviewRun(
            loadedHeader,
            ReadSamples(stream, loadedHeader, inactive),
            ReadState(directory),
            headerPath), directory), directory);
    }

    /// <summary>
    /// Validates before creating any file, so an invalid header leaves the destination untouched.
    /// </summary>
    public static void Save(string path, OverviewRun run)
    {
        ValidateHeader(run.Header);

        var destination = Path.GetFullPath(path);
        // The temporary file sits beside the destination so the final move stays in one folder.
        // The GUID keeps concurrent saves from sharing a temporary name.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The inner using block must close the archive before File.Move, because ZipArchive
            // writes its central directory only on dispose.
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                using (var header = archive.CreateEntry("overview.json").Open())
                {
                    JsonSerializer.Serialize(header, run.Header, Json);
                }

                using (var state = archive.CreateEntry("overview-state.json").Open())
                {
                    JsonSerializer.Serialize(state, run.State, Json);
                }

                // Samples are written one JSON object per line in UTF-8 without a BOM, the format
                // ReadSamples parses line by line.
                using var writer = new StreamWriter(
                    archive.CreateEntry("overview-samples.jsonl", CompressionLevel.Fastest).Open(),
                    new UTF8Encoding(false));
                foreach (var sample in run.Samples)
                {
                    writer.WriteLine(JsonSerializer.Serialize(sample, Json));
                }
            }

            // Overwrites an existing destination, so a reader sees either the old file or the
            // complete new one.
            File.Move(temporary, destination, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this removes only
            // what a failed write left behind.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Length is the uncompressed size, so the cap limits how much data would be inflated, not the
    /// compressed bytes.
    /// </summary>
    private static ZipArchiveEntry Entry(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name) ?? throw new InvalidDataException("Missing " + name);
        if (entry.Length > MaximumBytes)
            throw new InvalidDataException("This recording is too large to open.");
        return entry;
    }

    /// <summary>
    /// FileInfo.Length throws FileNotFoundException for a missing file, so this call also makes
    /// required files such as samples.csv fail early.
    /// </summary>
    private static void CheckSize(string path)
    {
        if (new FileInfo(path).Length > MaximumBytes)
            throw new InvalidDataException("This recording is too large to open.");
    }

    /// <summary>
    /// Size-checks, then deserializes the whole file. A JSON null becomes InvalidDataException
    /// naming the file.
    /// </summary>
    private static T Read<T>(string path)
    {
        CheckSize(path);
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Json)
            ?? throw new InvalidDataException("Invalid " + Path.GetFileName(path));
    }

    /// <summary>
    /// Shared by Save and every load path. Any violation throws the same InvalidDataException, so
    /// callers cannot tell which rule failed.
    /// </summary>
    private static void ValidateHeader(OverviewRunHeader header)
    {
        var pid = header.PidEstimateSettings;
        if (pid is not null && !pid.IsValid)
        {
            throw new InvalidDataException("Unsupported or invalid System Overview recording.");
        }

        // Examples: compressors numbered 1, 2, 2 give 2 distinct numbers against a length of 3 and
        // fail. SelectedModuleId "" passes with no modules, but "A" needs a module with Id "A". A
        // compressor with an empty ModuleId needs no module.
        if (header.Version != 1 || header.Compressors is null || header.Phases is null ||
            header.Compressors.Length > 256 || header.Phases.Length > 1000 || header.RunId is null ||
            header.Compressors.Any(c => c is null) || header.Phases.Any(p => p is null) ||
            (header.InstalledCapacityKw is { } installed && (!double.IsFinite(installed) || installed <= 0)) ||
            (header.DesignCapacityKw is { } design && (!double.IsFinite(design) || design <= 0)) ||
            (header.PhaseLoadBasisKw is { } basis && (!double.IsFinite(basis) || basis <= 0)) ||
            header.Phases.Any(p => !double.IsFinite(p.DurationSeconds) || p.DurationSeconds <= 0) ||
            header.Modules is null || header.Modules.Length > 256 ||
            header.Modules.Any(m => m is null || string.IsNullOrWhiteSpace(m.Id)) ||
            header.Modules.Any(m => m.DesignCapacityKw is { } value && (!double.IsFinite(value) || value <= 0)) ||
            header.Modules.Select(m => m.Id).Distinct().Count() != header.Modules.Length ||
            header.SelectedModuleId is null ||
            (header.SelectedModuleId.Length > 0 && header.Modules.All(m => m.Id != header.SelectedModuleId)) ||
            header.Compressors.Any(c => !string.IsNullOrEmpty(c.ModuleId) && header.Modules.All(m => m.Id != c.ModuleId)) ||
            header.Compressors.Select(c => c.Number).Distinct().Count() != header.Compressors.Length ||
            !double.IsFinite(header.SampleIntervalSeconds) || header.SampleIntervalSeconds <= 0 ||
            !Enum.IsDefined(header.TemperatureProfile))
        {
            throw new InvalidDataException("Unsupported or invalid System Overview recording.");
        }
    }

    /// <summary>
    /// Parses JSON-lines samples and checks each one against the header. When unfinished is true, a
    /// truncated last line ends reading instead of failing.
    /// </summary>
    private static List<OverviewSample> ReadSamples(
        Stream stream,
        OverviewRunHeader header,
        bool unfinished = false)
    {
        // Validated here because the sample checks below compare against header.Compressors and
        // header.Modules.
        ValidateHeader(header);
        // leaveOpen is true because the caller owns the stream and the catch below seeks it
        // directly.
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 65536, true);
        var samples = new List<OverviewSample>();
        string? line;
        long bytes = 0;
        // Starting at -1 lets the first sample sit at 0 seconds, while later samples must strictly
        // increase.
        var previous = -1d;
        while ((line = reader.ReadLine()) is not null)
        {
            // The +1 counts the newline that ReadLine strips, and a CRLF pair counts as one, so
            // the total approximates the bytes read.
            bytes += Encoding.UTF8.GetByteCount(line) + 1;
            if (bytes > MaximumBytes || line.Length > 4194304)
                throw new InvalidDataException("Oversized recording.");
            if (string.IsNullOrWhiteSpace(line))
                continue;
            OverviewSample sample;
            try
            {
                // A literal null line throws InvalidDataException, which the JsonException filter
                // does not catch, so it fails even at the end of an unfinished file.
                sample = JsonSerializer.Deserialize<OverviewSample>(line, Json)
                    ?? throw new InvalidDataException("Empty sample.");
            }
            catch (JsonException) when (unfinished && reader.EndOfStream)
            {
                // Reached only for an unfinished recording whose bad line is the last. If the file
                // ends in LF (10) or CR (13), the line was fully written and the error is
                // rethrown. Otherwise it is treated as a partial write, and the samples before it
                // are kept.
                stream.Seek(-1, SeekOrigin.End);
                var previousByte = stream.ReadByte();
                if (previousByte is 10 or 13) throw;
                break;
            }
            // Optional readings gathered so the check below can reject NaN or infinity while
            // allowing null.
            var values = new double?[]
            {
                sample.EnteringCelsius, sample.LeavingCelsius,
                sample.ModeledEnteringCelsius, sample.ModeledLeavingCelsius,
                sample.TargetCelsius, sample.LoadKw, sample.CoolingKw,
                sample.PowerKw, sample.ControllerInputs?.PvCelsius,
                sample.ControllerInputs?.EffectiveSetpointCelsius,
                sample.Campus?.LoadKw, sample.Campus?.OtherCoolingKw,
                sample.Campus?.PumpHeatKw, sample.Campus?.MachineCoolingKw
            };
            // Example: a sample at 5 seconds after one at 5 fails the ordering check. A compressor
            // number absent from the header also fails. So does TemperatureRaw with 7 entries, or
            // a write whose LastUtc precedes FirstUtc.
            if (!double.IsFinite(sample.Seconds) || sample.Seconds < 0 || sample.Seconds <= previous ||
                sample.Compressors is null || sample.Compressors.Length > header.Compressors.Length ||
                sample.Compressors.Any(c => c is null) ||
                sample.Compressors.Select(c => c.Number).Distinct().Count() != sample.Compressors.Length ||
                sample.Compressors.Any(c => header.Compressors.All(d => d.Number != c.Number)) ||
                sample.Modules is null || sample.Modules.Length > header.Modules.Length ||
                sample.Modules.Any(m => m is null || header.Modules.All(d => d.Id != m.Id) ||
                    !Enum.IsDefined(m.Quality)) ||
                sample.Modules.Select(m => m.Id).Distinct().Count() != sample.Modules.Length ||
                sample.Modules.SelectMany(m => new double?[]
                {
                    m.EnteringCelsius, m.LeavingCelsius, m.DeliveredCoolingKw,
                    m.CompressorPowerKw, m.FlowKgPerSecond
                }).Any(v => v.HasValue && !double.IsFinite(v.Value)) ||
                (sample.ControllerInputs?.TemperatureRaw is { Length: not 8 }) ||
                sample.OmittedWrites < 0 ||
                (sample.Writes is { Length: > 8192 } ||
                 sample.Writes?.Any(w => w is null || w.Count <= 0 ||
                     w.Address is < 40001 or > 50000 || w.Compressor is < 1 or > 255 ||
                     w.LastUtc < w.FirstUtc) == true ||
                 values.Concat(sample.Compressors.SelectMany(
                     c => new double?[] { c.Demand, c.Rpm, c.PowerKw, c.CoolingKw }))
                    .Any(v => v.HasValue && !double.IsFinite(v.Value))))
            {
                throw new InvalidDataException("Invalid values or sample ordering.");
            }
            samples.Add(sample);
            // Updated only after a sample passes, so the next sample must be later than this one.
            previous = sample.Seconds;
        }
        return samples;
    }

    /// <summary>
    /// Used only for folder recordings. Unlike the archive branch, a stored Running or Paused state
    /// is returned unchanged.
    /// </summary>
    private static PlantTestRunState ReadState(string directory)
    {
        var statePath = Path.Combine(directory, "overview-state.json");
        if (File.Exists(statePath))
        {
            return Read<PlantTestRunState>(statePath);
        }

        var resultPath = Path.Combine(directory, "result.json");
        if (!File.Exists(resultPath))
        {
            return PlantTestRunState.Aborted;
        }

        // Any outcome other than Incomplete counts as Completed. Without result.json the run is
        // Aborted.
        var result = Read<PlantTestRunResult>(resultPath);
        return result.Outcome != PlantTestOutcome.Incomplete
            ? PlantTestRunState.Completed
            : PlantTestRunState.Aborted;
    }

    /// <summary>
    /// Fills ModeledLeavingCelsius from recorded expected outputs, only for runs without modules
    /// that have samples but no modeled temperatures at all. ModeledEnteringCelsius stays null.
    /// </summary>
    private static OverviewRun RestoreRecordedWaterModel(OverviewRun run, string directory)
    {
        if (run.Header.Modules.Length != 0 ||
            run.Samples.Count == 0 ||
            run.Samples.Any(s => s.ModeledEnteringCelsius.HasValue || s.ModeledLeavingCelsius.HasValue))
        {
            return run;
        }
        var planPath = Path.Combine(directory, "plan.modbustest");
        var inputsPath = new FileInfo(Path.Combine(directory, "replay-inputs.jsonl"));
        // Missing or oversized inputs leave the run as loaded.
        if (!File.Exists(planPath) || !inputsPath.Exists || inputsPath.Length > MaximumBytes)
        {
            return run;
        }

        // Filled in place, so a failure partway through still keeps the matches made up to that
        // point.
        var samples = run.Samples.ToArray();
        try
        {
            var plan = Read<PlantTestPlan>(planPath);
            var leaving = plan.PointMappings?.EvaporatorLeavingTemperature;
            if (string.IsNullOrWhiteSpace(leaving))
            {
                return run;
            }
            using var stream = inputsPath.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Samples and input lines both move forward by time, so index only advances. Example:
            // samples at 0, 1 and 2 with an input at 1 fill sample 1 and move index to 2. An input
            // at 1.5 then stops at sample 2 and is skipped, since 2 is not 1.5.
            for (var index = 0; index < samples.Length && reader.ReadLine() is { } line;)
            {
                if (line.Length > 4194304)
                {
                    break;
                }
                try
                {
                    using var document = System.Text.Json.JsonDocument.Parse(line);
                    var root = document.RootElement;
                    if (!root.TryGetProperty(
                            "ElapsedSeconds",
                            out var seconds) ||
                        !seconds.TryGetDouble(out var time))
                    {
                        // Lines without a numeric ElapsedSeconds are skipped without moving index.
                        continue;
                    }

                    while (index < samples.Length && samples[index].Seconds < time)
                    {
                        index++;
                    }
                    if (index == samples.Length)
                    {
                        // No sample at or after this time remains, so later input lines cannot
                        // match.
                        break;
                    }
                    var sample = samples[index];
                    // A value is used only when time, timestamp and phase all match the sample
                    // exactly, and the mapped output is a finite number with quality Good.
                    if (sample.Seconds != time ||
                        !root.TryGetProperty("TimestampUtc", out var timestampProperty) ||
                        !timestampProperty.TryGetDateTime(out var timestamp) ||
                        sample.TimestampUtc != timestamp ||
                        !root.TryGetProperty("PhaseId", out var p) ||
                        p.GetString() != sample.PhaseId ||
                        !root.TryGetProperty(
                            "ExpectedOutputs",
                            out var values) ||
                        !values.TryGetProperty(leaving, out var value) ||
                        !value.TryGetProperty("Quality", out var q) ||
                        !q.ValueEquals("Good") ||
                        !value.TryGetProperty("Type", out var type) ||
                        !type.ValueEquals("Number") ||
                        !value.TryGetProperty("Value", out var recorded) ||
                        !recorded.TryGetDouble(out var water) ||
                        !double.IsFinite(water))
                    {
                        continue;
                    }

                    // Advancing past the filled sample keeps a later input line with the same time
                    // from overwriting it.
                    samples[index++] = sample with { ModeledLeavingCelsius = water };
                }
                catch (JsonException)
                {
                    continue;
                }
                catch (InvalidOperationException)
                {
                    // JsonElement methods such as GetString or TryGetProperty throw this when an
                    // element is a different JSON kind. Such lines are skipped.
                    continue;
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            JsonException or InvalidDataException)
        {
        }

        // The I/O and data errors listed above end the scan silently, keeping whatever was filled
        // before the error.
        return run with { Samples = samples };
    }

    /// <summary>
    /// Fills the header fields that are still null from plan.modbustest. For campus tests it also
    /// attaches load balances from samples.csv to samples without a Campus value.
    /// </summary>
    private static OverviewRun RestoreRecordedCapacityContext(OverviewRun run, string directory)
    {
        var planPath = Path.Combine(directory, "plan.modbustest");
        // Returns unchanged when there is no plan, or when all four fields it can fill are already
        // present.
        if (!File.Exists(planPath) ||
            (run.Header.DesignCapacityKw is not null &&
             run.Header.IsCampusTest is not null &&
             run.Header.PhaseLoadBasisKw is not null &&
             run.Header.PidEstimateSettings is not null))
        {
            return run;
        }

        // Unlike the water model step, a missing or invalid plan here fails the load.
        var plan = Read<PlantTestPlan>(planPath);
        var design = plan.Design.FullLoadCapacityKw;
        // Only null fields are replaced. The design capacity is taken from the plan only if it is
        // finite and above zero. The phase basis is copied as is, so a non-positive plan value
        // makes ValidateHeader throw.
        var header = run.Header with
        {
            DesignCapacityKw = run.Header.DesignCapacityKw is null &&
                double.IsFinite(design) && design > 0 ? design : run.Header.DesignCapacityKw,
            IsCampusTest = run.Header.IsCampusTest ?? plan.BuildingEnvironment.Enabled,
            PhaseLoadBasisKw = run.Header.PhaseLoadBasisKw ?? (plan.BuildingEnvironment.Enabled
                ? plan.BuildingEnvironment.DesignLoadKw
                : plan.Design.FullLoadCapacityKw),
            PidEstimateSettings = run.Header.PidEstimateSettings ??
                OverviewPidEstimate.FromPreview(
                    plan.PreviewPreparation,
                    OverviewPidEstimate.Defaults(run.Header.TemperatureProfile))
        };
        ValidateHeader(header);
        run = run with { Header = header };

        var samplePath = Path.Combine(directory, "samples.csv");
        // Balances are read only for campus tests that have samples.csv and at least one sample
        // still without Campus data.
        if (run.Header.IsCampusTest != true || !File.Exists(samplePath) || run.Samples.All(s => s.Campus is not null)) return run;
        CheckSize(samplePath);
        using var parser = new TextFieldParser(samplePath)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true
        };
        parser.SetDelimiters(",");
        var columns = parser.ReadFields() ?? Array.Empty<string>();
        // Keyed by elapsed seconds rounded to 3 decimals; a later row with the same key replaces
        // an earlier one.
        var balances = new Dictionary<double, OverviewCampusSample>();
        while (!parser.EndOfData)
        {
            var row = parser.ReadFields()!;
            // Looks the column up by name for each call. A missing column, a short row, or an
            // unparsable or non-finite cell gives null.
            double? Number(string name)
            {
                var index = Array.IndexOf(columns, name);
                return index >= 0 && index < row.Length && double.TryParse(row[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(
                    value)
                    ? value
                    : null;
            }

            // Rows missing any required figure are skipped. A non-finite pump heat in the plan
            // skips every row.
            if (Number("ElapsedSeconds") is not { } elapsed ||
                Number("LoadKw") is not { } load ||
                Number("OtherChillersCoolingKw") is not { } other ||
                Number("MachineCoolingKw") is not { } machine ||
                !double.IsFinite(plan.BuildingEnvironment.PumpHeatKw))
            {
                continue;
            }
            // Rounding both sides the same way lets 12.0004 in the CSV match a sample at 12.0,
            // since both become 12.
            balances[Math.Round(elapsed, 3)] = new OverviewCampusSample(
                load,
                other,
                plan.BuildingEnvironment.PumpHeatKw,
                machine);
        }
        // Samples that already carry Campus data, or that have no balance at their rounded time,
        // stay as they are.
        return run with
        {
            Samples = run.Samples.Select(s => s.Campus is not null ||
                !balances.TryGetValue(Math.Round(s.Seconds, 3), out var balance)
                ? s
                : s with { Campus = balance }).ToArray()
        };
    }

    /// <summary>
    /// Builds a run from the older folder layout. plan.modbustest and samples.csv are required,
    /// while topology and graph snapshots are optional.
    /// </summary>
    private static OverviewRun LoadLegacy(string directory)
    {
        var plan = Read<PlantTestPlan>(Path.Combine(directory, "plan.modbustest"));
        var topologyPath = Path.Combine(directory, "topology-snapshot.json");
        var topology = File.Exists(topologyPath)
            ? Read<ProjectPlantTopologyDefinition>(topologyPath)
            : new ProjectPlantTopologyDefinition();
        var graphPath = Path.Combine(directory, "active-graph.json");
        var graph = File.Exists(graphPath)
            ? Read<VisualIntegrationGraphDocument>(graphPath)
            : null;
        // Sums RatedCapacityKw over CoolingContribution nodes, counting a missing parameter as 0.
        // Without a graph the result is null, and a total of 0 or less is stored as null.
        var installed = graph?.Nodes.Where(n => n.BlockType == "CoolingContribution")
            .Sum(n => n.Parameters.GetValueOrDefault("RatedCapacityKw"));
        var header = new OverviewRunHeader
        {
            RunId = Path.GetFileName(directory),
            Name = plan.Name,
            PlantName = graph?.Name ?? "",
            InstalledCapacityKw = installed is > 0 ? installed : null,
            DesignCapacityKw = plan.Design.FullLoadCapacityKw > 0 &&
                double.IsFinite(plan.Design.FullLoadCapacityKw)
                ? plan.Design.FullLoadCapacityKw
                : null,
            IsCampusTest = plan.BuildingEnvironment.Enabled,
            PhaseLoadBasisKw = plan.BuildingEnvironment.Enabled
                ? plan.BuildingEnvironment.DesignLoadKw
                : plan.Design.FullLoadCapacityKw,
            SampleIntervalSeconds = Math.Max(0.1, plan.Evidence.SampleIntervalSeconds),
            Compressors = topology.Compressors.Select(c => new OverviewCompressorDefinition(c.Number, c.CircuitNumber, c.StableDeviceId, c.Model, c.Refrigerant)).ToArray(),
            Phases = plan.Phases.Select(p => new PlantTestProcessPhase(p.Id, p.Name, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent)).ToArray()
        };
        ValidateHeader(header);

        var samplePath = Path.Combine(directory, "samples.csv");
        CheckSize(samplePath);
        using var parser = new TextFieldParser(samplePath)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true
        };
        parser.SetDelimiters(",");
        // The first row names the columns. A file without it is rejected.
        var columns = parser.ReadFields() ?? throw new InvalidDataException("Missing sample columns.");
        var samples = new List<OverviewSample>();
        var previous = -1d;
        while (!parser.EndOfData)
        {
            var row = parser.ReadFields()!;

            string Get(string name)
            {
                var i = Array.IndexOf(columns, name);
                return i < 0 || i >= row.Length ? "" : row[i];
            }

            double? Number(string name)
            {
                return double.TryParse(Get(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                    ? value
                    : null;
            }

            // Every row needs a numeric time, and times must strictly increase from a first value
            // of 0 or more. These are the only sample checks on this path.
            if (Number("ElapsedSeconds") is not { } seconds)
                throw new InvalidDataException("Invalid sample time.");
            if (seconds <= previous || seconds < 0)
                throw new InvalidDataException("Invalid sample ordering.");
            previous = seconds;
            // The result of TryParse is ignored, so an unparsable timestamp leaves the default
            // DateTime.
            DateTime.TryParse(Get("TimestampUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stamp);
            // A legacy row provides only time, timestamp, phase, evaporator temperatures, setpoint
            // and load. The other positions get null, an empty compressor array and 0.
            samples.Add(new OverviewSample(
                seconds, stamp, Get("PhaseId"),
                Number("EvaporatorEnteringCelsius"), Number("EvaporatorLeavingCelsius"),
                Number("LeavingSetpointCelsius"), Number("LoadKw"), null, null,
                Array.Empty<OverviewCompressorSample>(), null, null, 0L, null));
        }
        // Clearing IsCampusTest keeps RestoreRecordedCapacityContext from returning early. It
        // refills the field from the plan, adds PID settings, and attaches campus balances from
        // this same samples.csv.
        return RestoreRecordedCapacityContext(new OverviewRun(header with { IsCampusTest = null },
            samples, ReadState(directory), samplePath, true), directory);
    }
}
