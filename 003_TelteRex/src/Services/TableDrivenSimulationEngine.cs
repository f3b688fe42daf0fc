/*
 * Plays back one compressor's CSV-recorded data as simulated register values, keyed to wall-clock
 * time since the last reset. LoadDataTable loads through SystemDataLoader via LoadSnapshot, keeps
 * the extracted table and its column-to-register mapping, and restarts the clock. The
 * parameterless-snapshot GetSimulationFrame measures elapsed time and wraps to zero past the
 * table's duration. It then copies the engine state into a snapshot and hands off to the stateless
 * overload, which looks up every mapped column at that time and adds the externally supplied
 * demand. GetPointValue and CurrentTimeSeconds read the time stored by the last frame request.
 * AnalyzeStartup scans the rows for the first demand rising edge and measures how long speed takes
 * to settle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services
{
    /// <summary>
    /// Simulator driven by CSV table data with interpolation
    /// </summary>
    public class TableDrivenSimulationEngine
    {
        private readonly SystemDataLoader _dataLoader;
        private SystemDataTable? _systemTable;
        /// <summary>
        /// Wall-clock instant that playback time is measured from. It is set by ResetSimulation.
        /// </summary>
        private DateTime _simulationStartTime;
        /// <summary>
        /// Playback position in seconds. It changes only when a frame is requested or the
        /// simulation resets, so between frames it holds the time of the last frame.
        /// </summary>
        private double _currentTimeSeconds;
        private int _lastRowIndex;
        /// <summary>
        /// Keys are CSV column names and values are register or point names. Several methods search
        /// this map by value, which is a linear scan.
        /// </summary>
        private Dictionary<string, string> _columnMappings = new(); // Maps table columns to Modbus regs

        public TableDrivenSimulationEngine(SystemDataLoader dataLoader)
        {
            // The loader is required: a null argument throws at construction, not at first load.
            _dataLoader = dataLoader ?? throw new ArgumentNullException(nameof(dataLoader));
        }

        /// <summary>
        /// Loads a system data table from CSV
        /// </summary>
        public void LoadDataTable(string csvPath, int compressorNumber = 1, int? maxRows = null)
        {
            Console.WriteLine($"[TableDrivenSimulation] Loading system data from: {csvPath}");

            // Loading replaces the whole table and mapping. The previous table is no longer
            // reachable from this engine.
            var snapshot = LoadSnapshot(csvPath, compressorNumber, maxRows);
            _systemTable = snapshot.Table;
            _columnMappings = snapshot.ColumnMappings;

            Console.WriteLine($"[TableDrivenSimulation] Loaded {_systemTable.DataPoints.Count} data points");
            Console.WriteLine($"[TableDrivenSimulation] Duration: {_systemTable.Metadata.TotalDurationSeconds:F1} seconds");
            Console.WriteLine($"[TableDrivenSimulation] Sample interval: {_systemTable.Metadata.SampleIntervalSeconds:F1} seconds");

            // Restarts playback at time zero, so elapsed time from a previously loaded table does
            // not carry over.
            ResetSimulation();
        }

        /// <summary>
        /// Resets the simulation to the beginning of the data
        /// </summary>
        public void ResetSimulation()
        {
            _simulationStartTime = DateTime.Now;
            _currentTimeSeconds = 0;
            _lastRowIndex = 0;

            Console.WriteLine("[TableDrivenSimulation] Simulation reset");
        }

        /// <summary>
        /// Gets complete simulated values based on elapsed time
        /// </summary>
        public Dictionary<string, double> GetSimulatedValues(double currentDemand)
        {
            // Returns only the values of the frame and drops its metadata and playback info.
            return GetSimulationFrame(currentDemand).Values;
        }

        public SimulationFrame GetSimulationFrame(double currentDemand)
        {
            // With nothing loaded, the method warns on every call and returns a frame with only
            // Mode set.
            if (_systemTable == null || _systemTable.DataPoints.Count == 0)
            {
                Console.WriteLine("[TableDrivenSimulation] Warning: No data table loaded");
                return new SimulationFrame
                {
                    Mode = SimulationModeType.TableDriven
                };
            }

            // Playback time is real elapsed time, so frames requested at irregular intervals still
            // land at the matching table time.
            _currentTimeSeconds = (DateTime.Now - _simulationStartTime).TotalSeconds;

            // Strict comparison, so a time exactly equal to the duration still plays the last
            // point. For a 600 s table, a request at 600.5 s resets the clock and this frame is
            // built at t = 0.
            if (_currentTimeSeconds > _systemTable.Metadata.TotalDurationSeconds)
            {
                Console.WriteLine("[TableDrivenSimulation] Reached end of data table, looping...");
                ResetSimulation();
                _currentTimeSeconds = 0;
            }

            // The mapping is copied into a new case-insensitive dictionary; the table reference is
            // shared, not copied.
            var snapshot = BuildSnapshot();
            return GetSimulationFrame(snapshot, _currentTimeSeconds, currentDemand);
        }

        /// <summary>
        /// Public and free of engine state: it only builds a table and mapping, so callers can load
        /// data without disturbing the current playback. The timestamp column and format are fixed.
        /// The mapping comes from the loader's standard set, not from the CSV headers.
        /// </summary>
        public TableDrivenSimulationSnapshot LoadSnapshot(string csvPath, int compressorNumber = 1, int? maxRows = null)
        {
            var config = new SystemDataTableConfig
            {
                TimestampColumn = "Date Time",
                TimestampFormat = "M/d/yyyy H:mm:ss",
                MaxRows = maxRows
            };

            var dataTable = _dataLoader.LoadFromCsv(csvPath, config);
            // Narrows the full CSV table to the columns of the chosen compressor.
            var compressorData = _dataLoader.ExtractCompressorData(dataTable, compressorNumber);

            return new TableDrivenSimulationSnapshot
            {
                Table = compressorData,
                ColumnMappings = _dataLoader.GetStandardTtColumnMappings()
            };
        }
        /// <summary>
        /// Stateless overload: the result depends only on the snapshot and the given time, so a
        /// caller can render any moment without moving the engine's clock. It throws on a null
        /// snapshot.
        /// </summary>
        public SimulationFrame GetSimulationFrame(TableDrivenSimulationSnapshot snapshot, double timeSeconds, double currentDemand)
        {
            ArgumentNullException.ThrowIfNull(snapshot);

            if (snapshot.Table.DataPoints.Count == 0)
            {
                return new SimulationFrame
                {
                    Mode = SimulationModeType.TableDriven
                };
            }

            // Case-insensitive keys, so register lookups on the frame ignore case.
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var metadata = new Dictionary<string, SimulatedValue>(StringComparer.OrdinalIgnoreCase);
            
            // Map table columns to simulator registers
            foreach (var (tableColumn, modbusReg) in snapshot.ColumnMappings)
            {
                // Columns with no value at this time are skipped, so the frame holds only
                // registers that resolved. If two columns map to the same register, the later one
                // in enumeration order wins.
                var value = snapshot.Table.GetValueAtTime(timeSeconds, tableColumn);
                if (value.HasValue)
                {
                    values[modbusReg] = value.Value;
                    metadata[modbusReg] = new SimulatedValue(
                        value.Value,
                        ValueSource.TableDrivenSimulation,
                        InterpolationMethod.TimeBased,
                        $"Time={timeSeconds:F1}s");
                }
            }

            // Use current demand as-is (controlled externally by Modbus)
            values["Demand"] = currentDemand;
            // Demand is written after the table loop, so it overrides any table column mapped to
            // Demand. Its metadata marks it as Modbus input with no interpolation.
            metadata["Demand"] = new SimulatedValue(
                currentDemand,
                ValueSource.ModbusInput,
                null,
                "External Controller");

            // Playback info lets callers show the position as the given time against the snapshot
            // table's total duration.
            return new SimulationFrame
            {
                Mode = SimulationModeType.TableDriven,
                Values = values,
                ValuesWithMetadata = metadata,
                DiagnosticInfo = $"CSVPlayback, Time={timeSeconds:F1}s",
                Playback = new SimulationPlaybackInfo
                {
                    CurrentTimeSeconds = timeSeconds,
                    TotalDurationSeconds = snapshot.Table.Metadata.TotalDurationSeconds
                }
            };
        }

        private TableDrivenSimulationSnapshot BuildSnapshot()
        {
            // An empty table stands in when nothing is loaded, so the snapshot's Table property is
            // not null.
            return new TableDrivenSimulationSnapshot
            {
                Table = _systemTable ?? new SystemDataTable(),
                ColumnMappings = new Dictionary<string, string>(_columnMappings, StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Gets all available data points at a specific time
        /// </summary>
        public Dictionary<string, double> GetValuesAtTime(double timeSeconds)
        {
            // Looks up an arbitrary time without changing the playback position. Unlike frames,
            // the result dictionary uses the default case-sensitive comparer.
            if (_systemTable == null || _systemTable.DataPoints.Count == 0)
                return new Dictionary<string, double>();

            var result = new Dictionary<string, double>();
            foreach (var mapping in _columnMappings)
            {
                var value = _systemTable.GetValueAtTime(timeSeconds, mapping.Key);
                if (value.HasValue)
                {
                    result[mapping.Value] = value.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a specific point value at current simulation time
        /// </summary>
        public double? GetPointValue(string pointName)
        {
            if (_systemTable == null)
                return null;

            // Reverse lookup by exact, case-sensitive point name. If no mapping matches, the
            // default pair's null key makes the method return null.
            var column = _columnMappings.FirstOrDefault(kvp => kvp.Value == pointName).Key;
            if (string.IsNullOrEmpty(column))
                return null;

            // Uses the time of the last frame request, not the current elapsed time.
            return _systemTable.GetValueAtTime(_currentTimeSeconds, column);
        }

        /// <summary>
        /// Gets the current loaded state
        /// </summary>
        public bool IsLoaded => _systemTable != null && _systemTable.DataPoints.Count > 0;

        /// <summary>
        /// Gets metadata about the loaded data
        /// </summary>
        public SystemDataMetadata? GetMetadata() => _systemTable?.Metadata;

        /// <summary>
        /// Gets current simulated time in seconds
        /// </summary>
        public double CurrentTimeSeconds => _currentTimeSeconds;

        /// <summary>
        /// Gets available register mappings
        /// </summary>
        public List<string> GetAvailablePoints()
        {
            // Register names in mapping order; a name appears twice if two columns map to it.
            return _columnMappings.Values.ToList();
        }

        /// <summary>
        /// Analyzes startup sequence from the loaded table
        /// </summary>
        public StartupAnalysis? AnalyzeStartup()
        {
            // Fewer than ten rows is treated as too little data to analyze, and the method returns
            // null.
            if (_systemTable == null || _systemTable.DataPoints.Count < 10)
                return null;

            var analysis = new StartupAnalysis();

            // Find demand signal (0 → non-zero transition)
            var demandColumn = _columnMappings.FirstOrDefault(kvp => kvp.Value == "Demand").Key;
            var speedColumn = _columnMappings.FirstOrDefault(kvp => kvp.Value == "ActualSpeedRPM").Key;

            // Both a Demand and an ActualSpeedRPM mapping are required; without either, the result
            // is null rather than an empty analysis.
            if (string.IsNullOrEmpty(demandColumn) || string.IsNullOrEmpty(speedColumn))
                return null;

            // Detect startup
            for (int i = 1; i < _systemTable.DataPoints.Count; i++)
            {
                // Missing cells count as 0, so a gap in demand looks like demand off.
                var prevDemand = _systemTable.DataPoints[i - 1].GetValue(demandColumn) ?? 0;
                var currDemand = _systemTable.DataPoints[i].GetValue(demandColumn) ?? 0;

                // Demand nonzero transition (start command)
                if (prevDemand < 1 && currDemand > 1)
                {
                    analysis.StartupDetected = true;
                    analysis.StartupTimeSeconds = _systemTable.DataPoints[i].TimeSeconds;
                    analysis.InitialDemand = currDemand;

                    // Find speed stabilization (when speed reaches ~95% of target)
                    var targetIndex = Math.Min(i + 5, _systemTable.DataPoints.Count - 1);
                    var targetSpeed = _systemTable.DataPoints[targetIndex].GetValue(speedColumn) ?? 0;
                    // Asks for three consecutive rows within ±5% of the target, beginning at the
                    // start row itself.
                    var stabilizationIdx = FindStabilization(speedColumn, i, targetSpeed, 0.05, 3);

                    // A return of -1 means speed never settled. The stabilization fields then stay
                    // 0, while StartupDetected remains true.
                    if (stabilizationIdx > i)
                    {
                        analysis.StabilizationTimeSeconds = 
                            _systemTable.DataPoints[stabilizationIdx].TimeSeconds - analysis.StartupTimeSeconds;
                        analysis.StabilizedRPM = 
                            _systemTable.DataPoints[stabilizationIdx].GetValue(speedColumn) ?? 0;
                    }

                    // Only the first rising edge is analyzed; later starts in the table are
                    // ignored.
                    break;
                }
            }

            return analysis;
        }

        /// <summary>
        /// Returns the index of the last row in the first run of consecutive in-tolerance rows, not
        /// the first row of that run. It returns -1 when no run is long enough.
        /// </summary>
        private int FindStabilization(string columnName, int startIndex, double targetValue, double tolerance, int consecutivePoints)
        {
            if (_systemTable == null)
                return -1;

            int stableCount = 0;
            for (int i = startIndex; i < _systemTable.DataPoints.Count; i++)
            {
                var value = _systemTable.DataPoints[i].GetValue(columnName) ?? 0;
                // Relative error, with the divisor floored at 1 so a zero target falls back to
                // absolute error. With target 3000 and value 2880: 120 / 3000 = 0.04, which counts
                // as stable at 0.05 tolerance.
                var error = Math.Abs(value - targetValue) / Math.Max(Math.Abs(targetValue), 1);

                if (error < tolerance)
                {
                    stableCount++;
                    if (stableCount >= consecutivePoints)
                        return i;
                }
                else
                {
                    // Any out-of-tolerance row restarts the count.
                    stableCount = 0;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// Startup sequence analysis results
    /// </summary>
    public class StartupAnalysis
    {
        public bool StartupDetected { get; set; }
        public double StartupTimeSeconds { get; set; }
        public double InitialDemand { get; set; }
        public double StabilizationTimeSeconds { get; set; }
        public double StabilizedRPM { get; set; }
    }
}
