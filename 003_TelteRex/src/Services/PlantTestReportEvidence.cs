/*
 * Loads a plant test run's recorded evidence for a report from two files: a CSV of samples and a
 * JSON-lines file of keyed signals. Both are opened with shared read/write access, so files
 * another process still holds open for writing can be read. Load reads both files, then splits the
 * kept keyed signals into refrigerant-level series (percent unit, "level" in role or display name)
 * and aggregate power series (kilowatt unit, role ending in ".power"), each sorted by display
 * name. When no keyed level series exists, one level series is built from the CSV's
 * RefrigerantLevelPercent column instead. A missing path or an empty file gives empty collections
 * rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class PlantTestReportEvidence
{
    public static PlantTestReportEvidence Load(PlantTestRunResult result)
    {
        var textSamples = ReadSamples(result.SamplesPath);
        var keyed = ReadSignals(result.KeyedSignalsPath);
        // ReadSignals keeps only level or power series, so this filter and the one below separate
        // those two groups again using the same tests.
        var levels = keyed.Values.Where(static item =>
            string.Equals(item.UnitId, EngineeringUnits.Percent.Id, StringComparison.OrdinalIgnoreCase) &&
            (item.LogicalRole.Contains("level", StringComparison.OrdinalIgnoreCase) ||
             item.DisplayName.Contains("level", StringComparison.OrdinalIgnoreCase)))
            .Where(static item => item.Points.Count > 0)
            .OrderBy(static item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The CSV column is only a fallback: keyed level signals, when any exist, replace it
        // entirely.
        if (levels.Count == 0)
        {
            var text = new PlantTestReportSignalSeries
            {
                Id = "plant-test/mapped-refrigerant-level",
                DisplayName = "Mapped refrigerant level",
                LogicalRole = "plant-test.refrigerant-level",
                UnitId = EngineeringUnits.Percent.Id
            };
            // Rows whose RefrigerantLevelPercent is missing or unparseable carry NaN from
            // ReadSamples and are dropped here.
            text.Points.AddRange(textSamples.Where(static item => double.IsFinite(item.RefrigerantLevelPercent))
                .Select(static item => new PlantTestReportPoint(item.ElapsedSeconds, item.RefrigerantLevelPercent)));
            // Adding only a non-empty series means RefrigerantLevels can still end up empty.
            if (text.Points.Count > 0)
            {
                levels.Add(text);
            }
        }

        var power = keyed.Values.Where(static item =>
                string.Equals(item.UnitId, EngineeringUnits.Kilowatt.Id, StringComparison.OrdinalIgnoreCase) &&
                item.LogicalRole.EndsWith(".power", StringComparison.OrdinalIgnoreCase))
            .Where(static item => item.Points.Count > 0)
            .OrderBy(static item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        return new PlantTestReportEvidence { Samples = textSamples, RefrigerantLevels = levels, AggregatePower = power };
    }

    private static IReadOnlyList<PlantTestReportSample> ReadSamples(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { return Array.Empty<PlantTestReportSample>(); }
        using var reader = OpenEvidenceReader(path);
        var headerLine = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(headerLine)) { return Array.Empty<PlantTestReportSample>(); }
        var headers = ParseCsvLine(headerLine);
        // Columns are found by header name, not position, ignoring case; two headers equal apart
        // from case make ToDictionary throw.
        var index = headers.Select((name, valueIndex) => (name, valueIndex))
            .ToDictionary(static item => item.name, static item => item.valueIndex, StringComparer.OrdinalIgnoreCase);
        var ordered = new List<PlantTestReportSample>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) { continue; }
            var values = ParseCsvLine(line);
            // A column absent from the header, or a row too short to reach it, reads as an empty
            // string.
            string Text(string name) => index.TryGetValue(name, out var i) && i < values.Count ? values[i] : string.Empty;
            double Number(string name, double fallback = double.NaN)
                => double.TryParse(Text(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
            // Elapsed time, load, load kW and flow default to 0 when missing; all other numbers
            // default to NaN. For example, header "ElapsedSeconds,PhaseName" and row "12.5,Ramp"
            // give elapsed 12.5, phase "Ramp", load 0 and NaN temperatures.
            ordered.Add(new PlantTestReportSample(
                Number("ElapsedSeconds", 0d), Text("PhaseName"), Number("LoadPercent", 0d), Number("LoadKw", 0d),
                Number("EvaporatorFlowPercent", 0d), Number("RefrigerantLevelPercent"), Number("EvaporatorEnteringCelsius"),
                Number("EvaporatorLeavingCelsius"), Number("LeavingSetpointCelsius"), Number("CondenserEnteringCelsius"),
                Number("CondenserLeavingCelsius"), Number("AmbientCelsius"), Number("MonitoredPowerKw"),
                Number("BuildingSupplyCelsius"), Number("BuildingReturnCelsius"), Number("MachineCoolingKw"),
                Number("OtherChillersCoolingKw"), Number("NetHeatKw"), Number("StoredEnergyChangeKj"),
                Number("EnergyBalanceResidualKj")));
        }
        return ordered;
    }

    private static Dictionary<string, PlantTestReportSignalSeries> ReadSignals(string path)
    {
        // Series are keyed by signal id compared exactly, so ids differing only in case form
        // separate series.
        var series = new Dictionary<string, PlantTestReportSignalSeries>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { return series; }
        using var reader = OpenEvidenceReader(path);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) { continue; }
            // Each line must be a complete JSON object; a malformed line throws out of this method
            // rather than being skipped, except a partly written last line, which ends reading.
            JsonDocument parsed;
            try { parsed = JsonDocument.Parse(line); }
            catch (JsonException) when (reader.Peek() < 0) { break; }
            // Taking ownership here disposes each parsed document once its line has been
            // processed.
            using var document = parsed;
            var root = document.RootElement;
            // Lines without a numeric elapsedSeconds or a signals array are skipped, and every
            // point on a line shares that line's time.
            if (!TryGetProperty(root, "elapsedSeconds", out var timeElement) || !timeElement.TryGetDouble(out var time) ||
                !TryGetProperty(root, "signals", out var signals) || signals.ValueKind != JsonValueKind.Array) { continue; }
            foreach (var signal in signals.EnumerateArray())
            {
                // Only signals whose quality reads "Good", in any case, become points.
                if (!string.Equals(Text(signal, "quality"), "Good", StringComparison.OrdinalIgnoreCase)) { continue; }
                var id = Text(signal, "signalId");
                var unit = Text(signal, "unitId");
                var role = Text(signal, "logicalRole");
                var displayName = Text(signal, "displayName");
                var isLevel = string.Equals(unit, EngineeringUnits.Percent.Id, StringComparison.OrdinalIgnoreCase) &&
                    (role.Contains("level", StringComparison.OrdinalIgnoreCase) || displayName.Contains("level", StringComparison.OrdinalIgnoreCase));
                var isPlantPower = string.Equals(unit, EngineeringUnits.Kilowatt.Id, StringComparison.OrdinalIgnoreCase) &&
                    role.EndsWith(".power", StringComparison.OrdinalIgnoreCase);
                // Because && binds tighter than ||, this skips a signal that is neither level nor
                // power, or that has no id, or that lacks a finite numeric value.
                if (!isLevel && !isPlantPower || string.IsNullOrWhiteSpace(id) ||
                    !TryGetProperty(signal, "value", out var valueElement) || !TryNumber(valueElement, out var value)) { continue; }
                // The first point seen for an id fixes the series' name, role and unit; later
                // lines with different metadata only add points.
                if (!series.TryGetValue(id, out var plotted))
                {
                    plotted = new PlantTestReportSignalSeries { Id = id, DisplayName = string.IsNullOrWhiteSpace(displayName) ? id : displayName,
                        LogicalRole = role, UnitId = unit };
                    series.Add(id, plotted);
                }
                plotted.Points.Add(new PlantTestReportPoint(time, value));
            }
        }
        return series;
    }

    /// <summary>
    /// The final true makes the reader detect a byte order mark and use its encoding over UTF-8.
    /// </summary>
    private static StreamReader OpenEvidenceReader(string path) => new(
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8, true);

    /// <summary>
    /// A property that is missing or not a JSON string reads as an empty string.
    /// </summary>
    private static string Text(JsonElement element, string property)
        => TryGetProperty(element, property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// An exact-name match is tried first; otherwise the first property equal to the name ignoring
    /// case is used. The element must be a JSON object, or JsonElement throws
    /// InvalidOperationException.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string property, out JsonElement value)
    {
        if (element.TryGetProperty(property, out value)) { return true; }
        foreach (var candidate in element.EnumerateObject())
        {
            if (!string.Equals(candidate.Name, property, StringComparison.OrdinalIgnoreCase)) { continue; }
            value = candidate.Value;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings, but returns false for NaN or infinity even when
    /// parsing succeeds.
    /// </summary>
    private static bool TryNumber(JsonElement element, out double value)
    {
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out value)) { return double.IsFinite(value); }
        if (element.ValueKind == JsonValueKind.String &&
            double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { return double.IsFinite(value); }
        value = 0;
        return false;
    }

    /// <summary>
    /// A quote toggles quoted mode, and inside quotes a doubled quote becomes one literal quote;
    /// fields are not trimmed and cannot span lines. For example, a,"b,""c""",d gives a, then b,"c,
    /// then d.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; } else { quoted = !quoted; } continue; }
            if (ch == ',' && !quoted) { values.Add(current.ToString()); current.Clear(); continue; }
            current.Append(ch);
        }
        // The last field is always added, so an empty line yields one empty value and "a," yields
        // two.
        values.Add(current.ToString());
        return values;
    }

    /// <summary>
    /// All three lists default to empty and are set only through the initializer in Load.
    /// </summary>
    public IReadOnlyList<PlantTestReportSample> Samples { get; init; } = Array.Empty<PlantTestReportSample>();

    public IReadOnlyList<PlantTestReportSignalSeries> RefrigerantLevels { get; init; } = Array.Empty<PlantTestReportSignalSeries>();

    public IReadOnlyList<PlantTestReportSignalSeries> AggregatePower { get; init; } = Array.Empty<PlantTestReportSignalSeries>();
}
