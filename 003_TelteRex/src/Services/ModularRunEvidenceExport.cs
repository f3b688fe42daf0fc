/*
 * Packages a captured simulation run into a zip of evidence files: a JSON manifest, the activated
 * program, an HTML report, signal, sample and event CSVs, and a README. The archive is built in a
 * uniquely named temporary file beside the destination and only then moved over it, so a failure
 * while building leaves any earlier file untouched. Write opens one entry at a time, and Row
 * formats each CSV line.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public static class ModularRunEvidenceExport
{
    public static void Save(string path, ModularRunCapture capture)
    {
        // An empty capture is refused because the manifest reads the first and last frame.
        if (capture.Frames.Count == 0)
            throw new InvalidOperationException("Run at least one simulation cycle before exporting evidence.");
        string destination = Path.GetFullPath(path);
        // The random suffix avoids clashing with another export, and CreateNew fails rather than
        // overwriting if the name exists anyway.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Both are disposed at the end of this block so the zip's central directory is written
            // before the file is moved; moving earlier would leave a truncated archive.
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Create))
            {
                // First and last cycle and seconds come from the ends of the frame list, and
                // manualValues counts the values in every frame that carry a manual owner.
                Write(zip, "manifest.json", w => w.Write(JsonSerializer.Serialize(new
                {
                    format = "quavodor-run-evidence", formatVersion = "1.1",
                    applicationVersion = typeof(ModularRunEvidenceExport).Assembly.GetName().Version?.ToString(),
                    generation = capture.Generation, projectName = capture.ProjectName,
                    programSha256 = capture.ProgramSha256, activatedUtc = capture.ActivatedUtc,
                    exportedUtc = DateTime.UtcNow, state = capture.State, mode = capture.Mode,
                    firstCycle = capture.Frames[0].Cycle, lastCycle = capture.Frames[^1].Cycle,
                    firstSeconds = capture.Frames[0].Seconds, lastSeconds = capture.Frames[^1].Seconds,
                    frames = capture.Frames.Count, signals = capture.Signals.Count,
                    droppedFrames = capture.DroppedFrames, droppedEvents = capture.DroppedEvents,
                    timestampSemantics = 1, timestampEpochUtc = DateTime.UnixEpoch,
                    manualValues = capture.Frames.Sum(f => f.Values.Count(v => v.ManualOwner is not null)),
                    limits = "Committed simulation samples and observed lifecycle/state changes. Not raw wire traces, replay state or proof of autonomous controller acceptance."
                }, new JsonSerializerOptions { WriteIndented = true })));
                Write(zip, "active-program.json", w => w.Write(capture.ProgramJson));
                Write(zip, "report.html", w => w.Write(ModularCapacityReport.Html(capture)));
                Write(zip, "signals.csv", w =>
                {
                    Row(w, "signal_id", "module_id", "component_id", "name", "unit");
                    foreach (var s in capture.Signals) Row(w, s.Id, s.ModuleId, s.ComponentId, s.Name, s.Unit);
                });
                Write(zip, "samples.csv", w =>
                {
                    Row(w, "cycle", "simulation_seconds", "signal_id", "value", "quality", "source",
                        "writer", "source_simulation_timestamp_utc", "manual_owner", "underlying_value", "underlying_quality");
                    // Writes one row per value per frame, so a frame with n values produces n rows
                    // sharing its cycle and seconds.
                    foreach (var f in capture.Frames) foreach (var v in f.Values)
                        Row(w, f.Cycle, f.Seconds, v.SignalId, v.Value, v.Quality, v.Source, v.Writer,
                            v.SourceTimestampUtc?.ToString("O", CultureInfo.InvariantCulture), v.ManualOwner,
                            v.UnderlyingValue, v.UnderlyingQuality);
                });
                Write(zip, "events.csv", w =>
                {
                    Row(w, "simulation_seconds", "kind", "component", "detail");
                    foreach (var e in capture.Events) Row(w, e.Seconds, e.Kind, e.Component, e.Detail);
                });
                Write(zip, "README.txt", w => w.Write("QuavoDor modular run evidence\n\n" +
                    "report.html inspects temperatures, delivered cooling, compressor state and explicit test phases at the same recorded cycle. It is self-contained and reads no network resources.\n" +
                    "Water-side estimate from committed model ports, not a calibrated physical measurement. Configured constant fluid properties are a reporting basis; the existing scoped thermal solver assumes water (cp 4.186 kJ/kg/K). Storage, transport delay and transients can separate delivered-water cooling from modeled refrigerant cooling. Demand is a command, not delivered capacity. No design-capacity or controller acceptance is inferred. Manual inputs and proof faults remain explicit in the same run. Condenser piping, CH01 water-enable scope and CH01-to-CH02 staging are not qualified here.\n" +
                    "active-program.json is the activated configuration, including embedded behavior/I/O assets and channel assignments. Later draft edits are excluded.\n" +
                    "Use signals.csv stable IDs to join samples.csv. Every frame is one committed plant cycle; simulation_seconds is elapsed model time, not wall-clock UTC. Source timestamps use the simulation epoch in manifest.json.\n" +
                    "Values with non-Good quality must not be treated as valid measurements. Blank means unavailable, never zero. A manual_owner marks overridden samples; underlying value/quality remain visible. Local scenarios also use explicit manual claims.\n" +
                    "Trends show only Good values and leave gaps for invalid/stale/disabled values. Events report observed transitions and accepted manual actions, not every Modbus message.\n" +
                    "Retention is bounded by 3600 frames and 500000 values (at least the newest complete frame), and 2000 events. Manifest counts disclose dropped history. A successful new activation starts a new record; stopping retains the last record until then.\n" +
                    "This archive is evidence, not a resumable project or replay checkpoint. It does not certify real-controller operation or autonomous control during overridden intervals.\n"));
            }
            // An existing destination is swapped with File.Replace, which keeps the old file as
            // .bak and replaces any earlier .bak. Otherwise the temp file is simply renamed.
            if (File.Exists(destination)) File.Replace(temp, destination, destination + ".bak");
            else File.Move(temp, destination);
        }
        finally
        {
            // After a successful replace or move the temp file is gone, so this removes it only
            // when building or moving failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void Write(System.IO.Compression.ZipArchive zip, string name, Action<StreamWriter> write)
    {
        // Each entry's stream and writer are disposed before the next entry is created, because a
        // zip archive in Create mode allows only one open entry at a time.
        using var stream = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open();
        // UTF8Encoding(false) writes no byte-order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        write(writer);
    }

    /// <summary>
    /// Every cell is quoted, with embedded quotes doubled and null written as an empty string. For
    /// example, 1.5, null and say "hi" become "1.5","","say ""hi""", and invariant culture keeps
    /// the decimal point regardless of locale.
    /// </summary>
    private static void Row(TextWriter writer, params object?[] cells) =>
        writer.WriteLine(string.Join(",", cells.Select(value => '"' + (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Replace("\"", "\"\"") + '"')));
}
