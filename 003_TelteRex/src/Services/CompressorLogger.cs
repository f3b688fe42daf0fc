/*
 * Appends one CSV row per compressor snapshot to a file per compressor per day, opening each
 * writer lazily and switching files when the snapshot's date changes. WriteRow gets the writer
 * state from GetOrCreateWriter and compares the snapshot with the previous values kept there to
 * build a state-change marker and a list of flipped status bits. It then stores the new values,
 * writes the row and flushes. CloseAll only closes the files, so a later WriteRow opens them
 * again, while Dispose stops all further writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TelteRex.Services;

/// <summary>
/// Compact CSV logger for normal/idle compressor monitoring.
///
/// Preferred storage root is %LOCALAPPDATA%\TelteRex\Logs with a
/// Base-directory fallback, and one CSV file per compressor per calendar day.
/// </summary>
public sealed class CompressorLogger : IDisposable
{
    /// <summary>
    /// Only Dispose sets this; CloseAll leaves it false, so rows written after CloseAll reopen
    /// their files.
    /// </summary>
    private bool _disposed;

    /// <summary>Root directory for log files.</summary>
    public string LogDirectory { get; }

    // Per-compressor writer state (lazy: only open when first sample is written)
    private sealed class WriterState
    {
        /// <summary>
        /// Null before the first row and after CloseAll; GetOrCreateWriter treats null as a reason
        /// to open the file.
        /// </summary>
        public StreamWriter? Writer;
        /// <summary>
        /// Holds the full timestamp of the row that opened the file, but only its date is compared
        /// for rotation.
        /// </summary>
        public DateTime CurrentDate;
        /// <summary>
        /// The previous words start at zero, so the first row for a compressor reports every bit
        /// already set as rising. They are not reset at day rotation or CloseAll, so changes are
        /// tracked across files.
        /// </summary>
        public ushort PrevCompressorStatus;
        public ushort PrevFaultWord1;
        public ushort PrevBearingFaults;
        public ushort PrevMotorFaults;
        public ushort PrevSensorFaults;
        /// <summary>
        /// Starts empty, so the first row normally gets a StateChange such as "→Running".
        /// </summary>
        public string PrevStateName = string.Empty;
    }

    /// <summary>
    /// Keyed by compressor number only; the series affects the file name only when a file is
    /// opened, not which state is used.
    /// </summary>
    private readonly Dictionary<int, WriterState> _writers = new();

    public CompressorLogger()
    {
        // %LOCALAPPDATA%\TelteRex\Logs
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Falls back to a Logs folder beside the executable when no local application data folder
        // is reported.
        LogDirectory = string.IsNullOrEmpty(localAppData)
            ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")
            : Path.Combine(localAppData, "TelteRex", "Logs");
        // Does nothing if the folder exists; if it cannot be created, the constructor throws.
        Directory.CreateDirectory(LogDirectory);
    }

    /// <summary>Write one row for the given compressor snapshot.</summary>
    public void WriteRow(CompressorLogSnapshot snap)
    {
        if (_disposed) return;
        try
        {
            // May close yesterday's file and open or create today's before the row is written.
            var w = GetOrCreateWriter(snap.CompressorNumber, snap.Series, snap.Timestamp);

            // Derive state event string: non-empty only when the state actually changed
            string stateChange = snap.StateName != w.PrevStateName
                ? "→" + snap.StateName
                : string.Empty;
            w.PrevStateName = snap.StateName;

            // Bit-change summary (aggregated per compressor)
            string chgBits = BuildChangedBits(
                w.PrevCompressorStatus, snap.CompressorStatus,
                w.PrevFaultWord1,       snap.FaultWord1,
                w.PrevBearingFaults,    snap.BearingFaults,
                w.PrevMotorFaults,      snap.MotorFaults,
                w.PrevSensorFaults,     snap.SensorFaults);

            // The previous values are updated before the row is written, so if the write fails the
            // change is not reported again on the next row.
            w.PrevCompressorStatus = snap.CompressorStatus;
            w.PrevFaultWord1       = snap.FaultWord1;
            w.PrevBearingFaults    = snap.BearingFaults;
            w.PrevMotorFaults      = snap.MotorFaults;
            w.PrevSensorFaults     = snap.SensorFaults;

            // Numbers use the invariant culture so the decimal separator is always '.', which
            // keeps a comma culture from adding columns. The order of values must match Columns.
            w.Writer!.WriteLine(string.Join(",",
                snap.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                snap.CompressorNumber,
                snap.Series,
                Q(snap.Model),
                Q(snap.Refrigerant),
                snap.IsMetricUnit ? "SI" : "IP",
                snap.StateName,
                snap.StateDurationSeconds.ToString("F1", CultureInfo.InvariantCulture),
                Q(stateChange),
                snap.Demand.ToString("F2", CultureInfo.InvariantCulture),
                snap.ActualSpeedRPM.ToString("F0", CultureInfo.InvariantCulture),
                snap.ChokeSpeedRPM.ToString("F0", CultureInfo.InvariantCulture),
                snap.SurgeSpeedRPM.ToString("F0", CultureInfo.InvariantCulture),
                snap.ActualPowerKW.ToString("F2", CultureInfo.InvariantCulture),
                snap.ActualCurrentA.ToString("F2", CultureInfo.InvariantCulture),
                snap.SuctionPressurePSIG.ToString("F2", CultureInfo.InvariantCulture),
                snap.DischargePressurePSIG.ToString("F2", CultureInfo.InvariantCulture),
                snap.SuctionTemperature.ToString("F2", CultureInfo.InvariantCulture),
                snap.DischargeTemperature.ToString("F2", CultureInfo.InvariantCulture),
                snap.SuctionSuperheat.ToString("F2", CultureInfo.InvariantCulture),
                snap.DischargeSuperheat.ToString("F2", CultureInfo.InvariantCulture),
                snap.InverterTemperature.ToString("F2", CultureInfo.InvariantCulture),
                snap.CavityTemperature.ToString("F2", CultureInfo.InvariantCulture),
                snap.MainsVoltageV.ToString("F1", CultureInfo.InvariantCulture),
                snap.IGVPositionPct.ToString("F1", CultureInfo.InvariantCulture),
                snap.CompressorStatus,
                snap.FaultWord1,
                snap.BearingFaults,
                snap.MotorFaults,
                snap.SensorFaults,
                Q(chgBits)));

            // Flushing every row keeps the file current on disk even if the process ends without
            // Dispose.
            w.Writer.Flush();
        }
        catch (Exception ex)
        {
            // Failures are only printed; the row is lost and the caller is not told.
            Console.WriteLine($"[CompressorLogger] Write error C{snap.CompressorNumber}: {ex.Message}");
        }
    }

    /// <summary>Return the current log file path for a compressor.</summary>
    public string GetCurrentFilePath(int compressorNumber, string series)
    {
        // Uses the local date of today, while files are chosen by the snapshot timestamp, so this
        // path can differ from the file being written.
        var date = DateTime.Today;
        return Path.Combine(LogDirectory,
            $"Comp{compressorNumber}_{series}_{date:yyyy-MM-dd}.csv");
    }

    /// <summary>Flush and close all writers.</summary>
    public void CloseAll()
    {
        foreach (var entry in _writers.Values)
        {
            // Each writer has its own try so that one failing close does not stop the others from
            // closing.
            try
            {
                entry.Writer?.Flush();
                entry.Writer?.Close();
                entry.Writer?.Dispose();
            }
            catch { }
            // Entries stay in the dictionary, so the previous bit and state values survive a later
            // reopen.
            entry.Writer = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CloseAll();
    }

    // ── private helpers ──────────────────────────────────────────────────────

    private WriterState GetOrCreateWriter(int compressorNo, string series, DateTime now)
    {
        if (!_writers.TryGetValue(compressorNo, out var w))
        {
            w = new WriterState();
            _writers[compressorNo] = w;
        }

        // Rotate at day boundary
        if (w.Writer == null || now.Date != w.CurrentDate.Date)
        {
            // Errors while closing the old file are ignored so that rotation can still open the
            // new one.
            try { w.Writer?.Flush(); w.Writer?.Close(); w.Writer?.Dispose(); } catch { }
            w.Writer = null;

            string fileName = $"Comp{compressorNo}_{series}_{now:yyyy-MM-dd}.csv";
            string filePath = Path.Combine(LogDirectory, fileName);
            w.CurrentDate = now;

            // Checked before opening, because opening in append mode creates the file. For
            // example, reopening the same day's file after CloseAll appends without a second
            // header.
            bool isNew = !File.Exists(filePath);
            // UTF-8 is needed for the arrow characters in the StateChange and ChangedBits columns.
            w.Writer = new StreamWriter(filePath, append: true, encoding: Encoding.UTF8);
            if (isNew)
                w.Writer.WriteLine(string.Join(",", Columns));
        }

        return w;
    }

    /// <summary>Build a space-separated string of bits that changed since last sample.</summary>
    private static string BuildChangedBits(
        ushort prevCS, ushort currCS,
        ushort prevFW1, ushort currFW1,
        ushort prevBF, ushort currBF,
        ushort prevMF, ushort currMF,
        ushort prevSF, ushort currSF)
    {
        var parts = new StringBuilder();
        AppendBitChanges(parts, "CS",  prevCS,  currCS);
        AppendBitChanges(parts, "FW1", prevFW1, currFW1);
        AppendBitChanges(parts, "BF",  prevBF,  currBF);
        AppendBitChanges(parts, "MF",  prevMF,  currMF);
        AppendBitChanges(parts, "SF",  prevSF,  currSF);
        return parts.ToString();
    }

    private static void AppendBitChanges(StringBuilder sb, string prefix, ushort prev, ushort curr)
    {
        // XOR keeps only the flipped bits: prev 0x0005 and curr 0x0004 give 0x0001, which produces
        // "CS[0]:↓".
        ushort changed = (ushort)(prev ^ curr);
        if (changed == 0) return;
        // Bits are listed from 0 to 15 within a word, and the words appear in the order
        // BuildChangedBits calls them.
        for (int b = 0; b < 16; b++)
        {
            if (((changed >> b) & 1) != 0)
            {
                bool nowSet = ((curr >> b) & 1) == 1;
                // The builder is shared by all five words, so a space separates every entry,
                // including entries from different words.
                if (sb.Length > 0) sb.Append(' ');
                sb.Append($"{prefix}[{b}]:{(nowSet ? "↑" : "↓")}");
            }
        }
    }

    private static string Q(string value)
    {
        // Quotes only values containing a comma, a quote or a newline, doubling inner quotes:
        // a"b,c becomes "a""b,c".
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n'))
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Header row written once per new file; its 31 names must stay in the same order as the values
    /// in WriteRow.
    /// </summary>
    public static readonly string[] Columns =
    {
        "DateTime",
        "Compressor",
        "Series",
        "Model",
        "Refrigerant",
        "AppUnit",
        "State",
        "StateDuration_s",
        "StateChange",
        "Demand_%",
        "ActualSpeedRPM",
        "ChokeSpeed_RPM",
        "SurgeSpeed_RPM",
        "ActualPower_kW",
        "ActualCurrent_A",
        "SuctionPressure_PSIG",
        "DischargePressure_PSIG",
        "SuctionTemperature",
        "DischargeTemperature",
        "SuctionSuperheat",
        "DischargeSuperheat",
        "InverterTemperature",
        "CavityTemperature",
        "MainsVoltage_V",
        "IGVPosition_%",
        "CompressorStatus",
        "FaultWord1",
        "BearingFaults",
        "MotorFaults",
        "SensorFaults",
        "ChangedBits"
    };
}
