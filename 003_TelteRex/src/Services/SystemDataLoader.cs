using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services
{
    /// <summary>
    /// Loads and processes system-level telemetry CSV files for compressor simulation.
    /// </summary>
    public class SystemDataLoader
    {
        /// <summary>
        /// Load system data from CSV file.
        /// </summary>
        public SystemDataTable LoadFromCsv(string filePath, SystemDataTableConfig? config = null)
        {
            // Without a config, the header must contain a column whose name includes "Date Time",
            // and timestamps must match "M/d/yyyy H:mm:ss" exactly.
            config ??= new SystemDataTableConfig
            {
                TimestampColumn = "Date Time",
                TimestampFormat = "M/d/yyyy H:mm:ss"
            };

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"System data file not found: {filePath}");
            }

            Console.WriteLine($"[SystemDataLoader] Loading from: {filePath}");

            var table = new SystemDataTable
            {
                Metadata =
                {
                    Source = filePath,
                    SystemId = Path.GetFileNameWithoutExtension(filePath)
                }
            };

            try
            {
                using var reader = new StreamReader(filePath);

                // Read header
                string? headerLine = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(headerLine))
                {
                    throw new InvalidOperationException("CSV file is empty or has no header");
                }

                var columns = ParseCsvLine(headerLine);
                table.Columns = columns;
                table.Metadata.ColumnCount = columns.Count;

                Console.WriteLine($"[SystemDataLoader] Found {columns.Count} columns");

                // Find timestamp column (case-insensitive)
                int timestampIndex = columns.FindIndex(c =>
                    c.Contains(config.TimestampColumn, StringComparison.OrdinalIgnoreCase));

                if (timestampIndex < 0)
                {
                    throw new InvalidOperationException(
                        $"Timestamp column containing '{config.TimestampColumn}' not found in CSV. " +
                        $"Available columns: {string.Join(", ", columns.Take(10))}...");
                }

                Console.WriteLine($"[SystemDataLoader] Using timestamp column: '{columns[timestampIndex]}' (matched '{config.TimestampColumn}')");

                // Skip initial rows if needed
                for (int i = 0; i < config.SkipRows; i++)
                {
                    // SkipRows counts lines after the header, so the header is always read from
                    // the first line of the file.
                    reader.ReadLine();
                }

                // Parse data rows
                DateTime? startTime = null;
                int rowCount = 0;
                string? line;

                while ((line = reader.ReadLine()) != null)
                {
                    // MaxRows limits accepted rows only; rows skipped for a bad width or timestamp
                    // do not count toward it.
                    if (config.MaxRows.HasValue && rowCount >= config.MaxRows.Value)
                    {
                        Console.WriteLine($"[SystemDataLoader] Reached max rows limit: {config.MaxRows}");
                        break;
                    }

                    var values = ParseCsvLine(line);
                    // A row whose field count differs from the header is dropped, so a stray comma
                    // outside quotes discards the whole row.
                    if (values.Count != columns.Count)
                    {
                        // rowCount + 1 is the index of the next accepted row, not the physical
                        // line number, so after skips this label does not match the file position.
                        Console.WriteLine($"[SystemDataLoader] Warning: Row {rowCount + 1} has {values.Count} columns, expected {columns.Count}. Skipping.");
                        continue;
                    }

                    // Parse timestamp
                    string timestampStr = values[timestampIndex];
                    if (!DateTime.TryParseExact(timestampStr, config.TimestampFormat,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime timestamp))
                    {
                        Console.WriteLine($"[SystemDataLoader] Warning: Could not parse timestamp '{timestampStr}' at row {rowCount + 1}. Skipping.");
                        continue;
                    }

                    // Calculate time offset
                    if (startTime == null)
                    {
                        startTime = timestamp;
                        table.Metadata.RecordingDate = startTime;
                    }

                    var dataPoint = new SystemDataPoint
                    {
                        Timestamp = timestamp,
                        TimeSeconds = (timestamp - startTime.Value).TotalSeconds
                    };

                    // Parse all columns
                    for (int i = 0; i < columns.Count; i++)
                    {
                        if (i == timestampIndex) continue;

                        string columnName = columns[i];
                        // Cells that fail to parse, including empty cells, are left unset rather
                        // than stored as 0, so GetValue reports them as missing.
                        if (double.TryParse(values[i], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out double value))
                        {
                            dataPoint.SetValue(columnName, value);
                        }
                    }

                    table.DataPoints.Add(dataPoint);
                    rowCount++;

                    if (rowCount % 1000 == 0)
                    {
                        Console.WriteLine($"[SystemDataLoader] Loaded {rowCount} rows...");
                    }
                }

                table.Metadata.RowCount = rowCount;
                // Duration is the offset of the last row, which equals the full span only when
                // rows are in time order.
                table.Metadata.TotalDurationSeconds = table.DataPoints.Count > 0
                    ? table.DataPoints[^1].TimeSeconds
                    : 0;

                // Calculate sample interval
                if (table.DataPoints.Count > 1)
                {
                    double totalDuration = table.Metadata.TotalDurationSeconds;
                    // This is the average spacing: 3 rows at 0, 10 and 30 seconds give 30 / 2 = 15
                    // seconds. With fewer than two rows SampleIntervalSeconds keeps its default.
                    double sampleInterval = totalDuration / (table.DataPoints.Count - 1);
                    table.Metadata.SampleIntervalSeconds = sampleInterval;
                }

                Console.WriteLine($"[SystemDataLoader] Loaded {rowCount} rows, {table.Metadata.TotalDurationSeconds:F1} seconds duration");
                Console.WriteLine($"[SystemDataLoader] Average sample interval: {table.Metadata.SampleIntervalSeconds:F1} seconds");

                return table;
            }
            catch (Exception ex)
            {
                // Every failure, including a missing timestamp column or an empty header, is
                // wrapped here, so callers see InvalidOperationException with the original as
                // InnerException. FileNotFoundException is thrown before this block and is not
                // wrapped.
                throw new InvalidOperationException($"Failed to load system data from {filePath}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Parse a single CSV line handling quoted values.
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            var values = new List<string>();
            var current = "";
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                // Quote characters toggle the quoted state and are dropped from the value, so a
                // doubled quote ("") does not produce a literal quote. Fields are trimmed after
                // splitting.
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    values.Add(current.Trim());
                    current = "";
                }
                else
                {
                    current += c;
                }
            }

            // The last field is always added, so an empty line yields one empty value and a
            // trailing comma yields a trailing empty field.
            values.Add(current.Trim());
            return values;
        }

        /// <summary>
        /// Extract data for a specific compressor (for multi-compressor panels).
        /// </summary>
        public SystemDataTable ExtractCompressorData(SystemDataTable fullTable, int compressorNumber)
        {
            var compressorTable = new SystemDataTable
            {
                Metadata = new SystemDataMetadata
                {
                    Source = fullTable.Metadata.Source,
                    RecordingDate = fullTable.Metadata.RecordingDate,
                    SystemId = $"{fullTable.Metadata.SystemId}_Comp{compressorNumber}",
                    CompressorModel = fullTable.Metadata.CompressorModel,
                    SampleIntervalSeconds = fullTable.Metadata.SampleIntervalSeconds,
                    TotalDurationSeconds = fullTable.Metadata.TotalDurationSeconds,
                    Description = $"Compressor {compressorNumber} data extracted from {fullTable.Metadata.SystemId}"
                }
            };

            // Filter columns for specific compressor
            // Most columns have "-1", "-2", etc. suffixes for multi-compressor systems
            string compressorSuffix = $"-{compressorNumber}";

            // Find columns that belong to this compressor
            var compressorColumns = fullTable.Columns
                .Where(c => c.EndsWith(compressorSuffix) || !c.Contains("-")) // Include shared columns
                .ToList();

            compressorTable.Columns = compressorColumns;

            // Extract data points
            foreach (var dp in fullTable.DataPoints)
            {
                var newDP = new SystemDataPoint
                {
                    Timestamp = dp.Timestamp,
                    TimeSeconds = dp.TimeSeconds
                };

                foreach (var col in compressorColumns)
                {
                    var value = dp.GetValue(col);
                    if (value.HasValue)
                    {
                        // Map "-1" columns to base name (for simulator compatibility)
                        string baseName = col.EndsWith(compressorSuffix)
                            ? col.Substring(0, col.Length - compressorSuffix.Length)
                            : col;

                        newDP.SetValue(baseName, value.Value);
                    }
                }

                // Every source row is kept, even when none of this compressor's columns have
                // values, so row count and timing match the full table.
                compressorTable.DataPoints.Add(newDP);
            }

            compressorTable.Metadata.RowCount = compressorTable.DataPoints.Count;
            compressorTable.Metadata.ColumnCount = compressorTable.Columns.Count;

            Console.WriteLine($"[SystemDataLoader] Extracted compressor {compressorNumber} data: {compressorTable.Metadata.ColumnCount} columns");

            return compressorTable;
        }

        /// <summary>
        /// Create column mappings for standard compressor CSV.
        /// Maps CSV column names to standard simulation variable names.
        /// </summary>
        public Dictionary<string, string> GetStandardTtColumnMappings()
        {
            return new Dictionary<string, string>
            {
                // Core control
                ["DEMAND Actual"] = "Demand",
                ["RPM"] = "ActualSpeedRPM",
                ["Actual Power"] = "ActualPowerKW",
                ["ActualPower_kW"] = "ActualPowerKW",          // Direct match

                ["Power Requested"] = "RequestedPower",

                // Speed limits
                ["SURGE RPM"] = "SurgeSpeed",
                ["SurgeSpeed_RPM"] = "SurgeSpeed",             // Direct match
                ["SURGE"] = "SurgeSpeed",       // Shortened form
                ["CHOKE RPM"] = "ChokeSpeed",
                ["ChokeSpeed_RPM"] = "ChokeSpeed",             // Direct match
                ["CHOKE"] = "ChokeSpeed",       // Shortened form

                ["IGV"] = "IGV",
                ["IGVPosition_%"] = "IGV",                     // Direct match

                // Pressures
                ["SUCT_PRESSURE"] = "SuctionPressure",
                ["SuctionPressure_PSIG"] = "SuctionPressure",      // Direct match
                ["DISCH_PRESSURE"] = "DischargePressure",
                ["DischargePressure_PSIG"] = "DischargePressure",  // Direct match

                // Temperatures
                ["SUCT_TEMP"] = "SuctionTemperature",
                ["SuctionTemperature"] = "SuctionTemperature",  // Direct match
                ["DISCH_TEMP"] = "DischargeTemperature",
                ["DischargeTemperature"] = "DischargeTemperature",  // Direct match

                ["SSH"] = "SSH",
                ["SuctionSuperheat"] = "SuctionSuperheat",      // Direct match

                ["DSH"] = "DSH",
                ["DischargeSuperheat"] = "DischargeSuperheat",  // Direct match

                ["VAC"] = "MainVoltage",
                ["MainsVoltage_V"] = "MainVoltage",             // Direct match

                ["Amps"] = "Amps",
                ["ActualCurrent_A"] = "Amps",                   // Direct match

                // Inverter
                ["DC Bus"] = "DCBus",
                ["Inverter Temp"] = "InverterTemperature",

                ["CavityTemp"] = "CavityTemperature",           // Direct match

                ["Stepper1_Position"] = "Stepper1",

                // Status
                ["COMP STATE"] = "CompressorState",
                ["Control Status"] = "CompressorStatus",

                ["INTERLOCK"] = "Interlock",

                // Faults
                ["COMP FAULT"] = "FaultWord1",
                ["BRG FAULT"] = "BearingFaults",
                ["MTR FAULT"] = "MotorFaults",
                ["SENSORS FAULT"] = "SensorFaults"
            };
        }

        /// <summary>
        /// Create column mappings for VT (Micro Turbine) CSV.
        /// VT CSV columns are prefixed with "VT_" but this mapping strips that prefix
        /// to match the InputPoint names in the microturbine.xml config.
        /// </summary>
        public Dictionary<string, string> GetStandardVtColumnMappings()
        {
            // These are lookup dictionaries from CSV header to simulator name, and several headers
            // map to the same target. If a file has more than one of them, which one wins depends
            // on the code that applies the mapping.
            return new Dictionary<string, string>
            {
                // Core control - VT prefixed versions
                ["VT_DEMAND"] = "Demand",
                ["DEMAND Actual"] = "Demand",          // Fallback without prefix
                ["VT_RPM"] = "ActualSpeedRPM",
                ["RPM"] = "ActualSpeedRPM",            // Fallback without prefix
                ["VT_Power"] = "ActualPowerKW",
                ["Actual Power"] = "ActualPowerKW",    // Fallback without prefix
                ["ActualPower_kW"] = "ActualPowerKW",  // Fallback without prefix
                ["VT_Power_Requested"] = "RequestedPower",
                ["Power Requested"] = "RequestedPower",// Fallback without prefix

                // Speed limits - VT prefixed
                ["VT_SURGE"] = "SurgeSpeed",
                ["SURGE RPM"] = "SurgeSpeed",          // Fallback without prefix
                ["SurgeSpeed_RPM"] = "SurgeSpeed",     // Fallback without prefix
                ["SURGE"] = "SurgeSpeed",              // Fallback (shortened)
                ["VT_CHOKE"] = "ChokeSpeed",
                ["CHOKE RPM"] = "ChokeSpeed",          // Fallback without prefix
                ["ChokeSpeed_RPM"] = "ChokeSpeed",     // Fallback without prefix
                ["CHOKE"] = "ChokeSpeed",              // Fallback (shortened)

                // IGV
                ["VT_IGV"] = "IGV",
                ["IGV"] = "IGV",                       // Fallback without prefix
                ["IGVPosition_%"] = "IGV",             // Fallback without prefix

                // Staging - VT specific
                ["STAGING_TARGET"] = "StagingTarget",
                ["STAGING_POSITION"] = "StagingPosition",
                ["STAGING_MAX_STEPS"] = "StagingMaxSteps",

                // Pressures - VT prefixed
                ["VT_SUCT_PRESSURE"] = "SuctionPressure",
                ["SUCT_PRESSURE"] = "SuctionPressure",      // Fallback without prefix
                ["SuctionPressure_PSIG"] = "SuctionPressure",// Fallback without prefix
                ["VT_DISCH_PRESSURE"] = "DischargePressure",
                ["DISCH_PRESSURE"] = "DischargePressure",   // Fallback without prefix
                ["DischargePressure_PSIG"] = "DischargePressure", // Fallback without prefix

                // Temperatures - VT prefixed
                ["VT_SUCT_TEMP"] = "SuctionTemperature",
                ["SUCT_TEMP"] = "SuctionTemperature",       // Fallback without prefix
                ["SuctionTemperature"] = "SuctionTemperature",  // Fallback without prefix
                ["VT_DISCH_TEMP"] = "DischargeTemperature",
                ["DISCH_TEMP"] = "DischargeTemperature",    // Fallback without prefix
                ["DischargeTemperature"] = "DischargeTemperature", // Fallback without prefix

                ["SSH"] = "SSH",
                ["SuctionSuperheat"] = "SuctionSuperheat",  // Fallback without prefix

                ["DSH"] = "DSH",
                ["DischargeSuperheat"] = "DischargeSuperheat", // Fallback without prefix

                // Electrical - VT
                ["VAC"] = "MainVoltage",
                ["VT_VAC"] = "MainVoltage",            // VT prefixed version
                ["MainsVoltage_V"] = "MainVoltage",    // Fallback without prefix

                ["Amps"] = "Amps",
                ["ActualCurrent_A"] = "Amps",       // Fallback without prefix

                // Inverter
                ["DC Bus"] = "DCBus",
                ["Inverter Temp"] = "InverterTemperature",
                ["CavityTemp"] = "CavityTemperature",

                // Status - VT state
                ["COMP STATE"] = "CompressorState",         // Primary state column
                ["VT_STATE"] = "CompressorState",           // Fallback without suffix
                ["Control Status"] = "CompressorStatus",
                ["INTERLOCK"] = "Interlock",

                // VT-specific faults/warnings
                ["VT_FAULT1"] = "VTFault1",
                ["VT_FAULT2"] = "VTFault2",
                ["VT_FAULT3"] = "VTFault3",
                ["VT_WARNING1"] = "VTWarning1",
                ["VT_WARNING2"] = "VTWarning2",
                ["VT_WARNING3"] = "VTWarning3",
                ["VFD_FAULT1_LOW"] = "VFDFault1Low",
                ["VFD_FAULT1_HIGH"] = "VFDFault1High"
            };
        }

        /// <summary>
        /// Get column mappings based on compressor type.
        /// VT and TT use different CSV columns for the same functions.
        /// </summary>
        public Dictionary<string, string> GetColumnMappings(string compressorType)
        {
            // Matching is case-insensitive. Any value other than "VT" or "TT" gets the TT map, and
            // a null compressorType throws.
            return compressorType.ToUpperInvariant() switch
            {
                "VT" => GetStandardVtColumnMappings(),
                "TT" => GetStandardTtColumnMappings(),
                _ => GetStandardTtColumnMappings() // Default to TT for backwards compatibility
            };
        }

        /// <summary>
        /// Validate loaded system data table.
        /// </summary>
        public bool ValidateTable(SystemDataTable table, List<string> requiredColumns)
        {
            // Matching is exact and case-sensitive against the header names, unlike the timestamp
            // lookup.
            var missingColumns = requiredColumns
                .Where(col => !table.Columns.Contains(col))
                .ToList();

            if (missingColumns.Count > 0)
            {
                Console.WriteLine($"[SystemDataLoader] Warning: Missing required columns: {string.Join(", ", missingColumns)}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Detect whether a CSV contains IP (°F/PSIG/R) or SI (°C/kPag/K) units.
        ///
        /// Uses pressure and temperature columns from the loaded data.  Each
        /// signal casts one vote for IP based on its median; three or more
        /// IP votes out of six classify the data as IP.
        /// </summary>
        /// <param name="compressorTable">Loaded compressor SystemDataTable.</param>
        /// <param name="sampleCount">Number of rows to sample from the start.</param>
        /// <returns>True if the data appears to be IP units.</returns>
        public static bool DetectCsvUnit(SystemDataTable compressorTable, int sampleCount = 50)
        {
            // Collect trimmed columns for each signal we care about.
            var suctPressures  = new List<double>();
            var dischPressures = new List<double>();
            var suctTemps      = new List<double>();
            var dischTemps     = new List<double>();
            var invTemps       = new List<double>();
            var cavityTemps    = new List<double>();

            // Only the first sampleCount rows are read (at most 50 by default); a table with fewer
            // rows is sampled whole, and an empty table casts no votes and so reports SI.
            int n = Math.Min(sampleCount, compressorTable.DataPoints.Count);
            for (int i = 0; i < n; i++)
            {
                var dp = compressorTable.DataPoints[i];
                void Add(List<double> lst, string key)
                {
                    double? v = dp.GetValue(key);
                    if (v.HasValue) lst.Add(v.Value);
                }
                // These keys are raw CSV column names, not mapped simulator names, so detection
                // must run on a table keyed by CSV headers. For a multi-compressor file that means
                // the output of ExtractCompressorData, where the "-N" suffix is already stripped.
                Add(suctPressures,  "SUCT_PRESSURE");
                Add(dischPressures, "DISCH_PRESSURE");
                Add(suctTemps,      "SUCT_TEMP");
                Add(dischTemps,     "DISCH_TEMP");
                // Reads "Inverter Temp" when this row has it and otherwise "VFD Temp", so one list
                // can mix both names across rows. When neither exists the row adds nothing.
                Add(invTemps,       dp.GetValue("Inverter Temp") is not null ? "Inverter Temp" : "VFD Temp");
                Add(cavityTemps,    "CavityTemp");
            }

            // Voting logic: each signal whose median looks like IP adds one vote.
            int ipVotes = 0;

            // PSIG values are numerically lower than the same pressure in kPag
            if (suctPressures.Count > 0  && Median(suctPressures)  < 200)  ipVotes++;
            // A signal missing from every sampled row casts no vote, so only the present signals
            // can reach the threshold. With just the two pressure columns present the result is
            // always SI.
            if (dischPressures.Count > 0 && Median(dischPressures) < 400)  ipVotes++;

            // °F values are numerically higher than the same temperature in °C
            if (suctTemps.Count > 0   && Median(suctTemps)   > 55)  ipVotes++;
            if (dischTemps.Count > 0  && Median(dischTemps)  > 80)  ipVotes++;
            if (invTemps.Count > 0    && Median(invTemps)    > 90)  ipVotes++;
            if (cavityTemps.Count > 0 && Median(cavityTemps) > 80)  ipVotes++;

            // Three of six is the threshold, so a 3–3 split counts as IP. Example: suction
            // pressure median 45 (<200), suction temp median 70 (>55) and discharge temp median
            // 150 (>80) give 3 votes, so the data is IP.
            bool isIp = ipVotes >= 3;

            Console.WriteLine($"[SystemDataLoader] CSV unit detection: {ipVotes}/6 IP votes → {(isIp ? "IP (°F, PSIG, R)" : "SI (°C, kPag, K)")}");
            if (suctPressures.Count > 0)  Console.WriteLine($"  SUCT_PRESSURE  median = {Median(suctPressures):F1}");
            if (dischPressures.Count > 0) Console.WriteLine($"  DISCH_PRESSURE median = {Median(dischPressures):F1}");
            if (suctTemps.Count > 0)      Console.WriteLine($"  SUCT_TEMP      median = {Median(suctTemps):F1}");
            if (dischTemps.Count > 0)     Console.WriteLine($"  DISCH_TEMP     median = {Median(dischTemps):F1}");
            if (invTemps.Count > 0)       Console.WriteLine($"  InvTemp        median = {Median(invTemps):F1}");
            if (cavityTemps.Count > 0)    Console.WriteLine($"  CavityTemp     median = {Median(cavityTemps):F1}");

            return isIp;
        }

        /// <summary>
        /// Normalise a dictionary of values from the loaded CSV to internal simulator units.
        /// For pressure: always output PSIG (regardless of input unit).
        /// For temperature: always output °C (regardless of input unit).
        ///
        /// Call this once when constructing ScriptedInputRow objects from the CSV.
        /// </summary>
        /// <param name="values">Raw column values from one CSV row (modified in place).</param>
        /// <param name="isIp">True  = IP CSV: °F→°C conversion, pressures already PSIG.
        ///                    False = SI CSV: kPag→PSIG conversion, temperatures already °C.</param>
        public static void NormalizeToInternalUnits(Dictionary<string, double> values, bool isIp)
        {
            // TEMPERATURE: IP CSV stores °F, SI CSV stores °C
            if (isIp)
            {
                // °F → °C: subtract 32, divide by 1.8
                ConvertIfPresent(values, "SuctionTemperature",   v => (v - 32.0) / 1.8);
                // Example: 212 °F becomes (212 − 32) / 1.8 = 100 °C.
                ConvertIfPresent(values, "DischargeTemperature", v => (v - 32.0) / 1.8);
                ConvertIfPresent(values, "InverterTemperature",  v => (v - 32.0) / 1.8);
                ConvertIfPresent(values, "CavityTemperature",    v => (v - 32.0) / 1.8);
                // Superheats are Δ°F or Δ°C.  Δ°F ≠ absolute °F, so the 32
                // offset must NOT be applied — only divide by 1.8.
                ConvertIfPresent(values, "SSH",                  v => v / 1.8);
                ConvertIfPresent(values, "DSH",                  v => v / 1.8);
                return;
            }

            // PRESSURE: SI CSV stores kPag, convert to PSIG
            ConvertIfPresent(values, "SuctionPressure",   v => v / 6.89476);
            ConvertIfPresent(values, "DischargePressure", v => v / 6.89476);
        }

        /// <summary>Replace a key in the dictionary with a converted value, if the key exists.</summary>
        private static void ConvertIfPresent(Dictionary<string, double> values, string key, Func<double, double> converter)
        {
            // Keys that are absent stay absent, so rows with missing signals pass through
            // unchanged.
            if (values.TryGetValue(key, out double raw))
                values[key] = converter(raw);
        }

        /// <summary>Simple median for a list of doubles (does not modify the original).</summary>
        private static double Median(List<double> values)
        {
            // An empty list returns 0. Callers check Count first, so a 0 here never casts a vote.
            if (values.Count == 0) return 0;
            var sorted = values.OrderBy(x => x).ToList();
            int mid = sorted.Count / 2;
            // An even count averages the two middle values: {1, 3, 5, 7} gives (3 + 5) / 2 = 4.
            return sorted.Count % 2 != 0
                ? sorted[mid]
                : (sorted[mid - 1] + sorted[mid]) / 2.0;
        }
    }
}
