using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services
{
    /// <summary>
    /// Logs simulation data to CSV files with support for large datasets,
    /// file rotation, and comprehensive metadata tracking.
    /// </summary>
    public class SimulationDataLogger : IDisposable
    {
        private readonly string _baseOutputPath;
        private readonly int? _maxRowsPerFile;
        private readonly bool _includeMetadata;
        private readonly bool _timestampFilenames;

        private StreamWriter _currentWriter;
        private string _currentFilePath;
        /// <summary>
        /// Counts data rows in the current file only. The header is not counted, and the count
        /// resets with each new file.
        /// </summary>
        private int _currentRowCount;
        private int _fileIndex;
        private List<string> _columnNames = new List<string>();
        private readonly object _writeLock = new object();
        private DateTime _sessionStartTime;
        /// <summary>
        /// Cleared whenever a file closes. Columns persist across Stop and Start, so a restarted
        /// session writes the previous session's header on its first file and keeps those columns.
        /// </summary>
        private bool _headerWritten;

        /// <summary>
        /// Gets whether the logger is currently active and writing data.
        /// </summary>
        public bool IsLogging { get; private set; }

        /// <summary>
        /// Gets the path of the current CSV file being written.
        /// </summary>
        public string CurrentFilePath => _currentFilePath;

        /// <summary>
        /// Gets the list of all files created during this session.
        /// </summary>
        public List<string> CreatedFiles { get; } = new List<string>();

        /// <summary>
        /// Gets the total number of rows logged in this session.
        /// </summary>
        public int TotalRowsLogged { get; private set; }

        /// <summary>
        /// Initializes a new instance of the SimulationDataLogger.
        /// </summary>
        /// <param name="baseOutputPath">Base path for output files. Will be modified with timestamp if timestampFilenames is true.</param>
        /// <param name="maxRowsPerFile">Maximum rows per file before rotation. Null for unlimited (single file).</param>
        /// <param name="includeMetadata">If true, includes quality metadata columns for each value.</param>
        /// <param name="timestampFilenames">If true, appends timestamp to filename for continuous logging sessions.</param>
        public SimulationDataLogger(
            string baseOutputPath,
            int? maxRowsPerFile = null,
            bool includeMetadata = false,
            bool timestampFilenames = true)
        {
            _baseOutputPath = baseOutputPath ?? throw new ArgumentNullException(nameof(baseOutputPath));
            _maxRowsPerFile = maxRowsPerFile;
            _includeMetadata = includeMetadata;
            _timestampFilenames = timestampFilenames;
            _sessionStartTime = DateTime.Now;
        }

        /// <summary>
        /// Starts the logging session and creates the initial CSV file.
        /// </summary>
        public void StartLogging()
        {
            lock (_writeLock)
            {
                // A repeated Start is a no-op that keeps the open file and the counters.
                if (IsLogging) return;

                // Resets the session start so TimeSeconds and the timestamped filename both count
                // from this call.
                _sessionStartTime = DateTime.Now;
                _fileIndex = 0;
                _currentRowCount = 0;
                _headerWritten = false;
                TotalRowsLogged = 0;
                CreatedFiles.Clear();

                // The file is opened before IsLogging is set, under the same lock, so no row can
                // arrive without a writer.
                CreateNewFile();
                IsLogging = true;
            }
        }

        /// <summary>
        /// Stops the logging session and closes the current file.
        /// </summary>
        public void StopLogging()
        {
            lock (_writeLock)
            {
                if (!IsLogging) return;

                CloseCurrentFile();
                IsLogging = false;
            }
        }

        /// <summary>
        /// Logs a single data point with all simulated values.
        /// </summary>
        /// <param name="timestamp">The simulation timestamp.</param>
        /// <param name="values">Dictionary of parameter name to value.</param>
        /// <param name="currentState">Optional: Current compressor state (Running, Loading, etc.).</param>
        /// <param name="demand">Optional: Current demand percentage (0-100).</param>
        public void LogDataPoint(
            DateTime timestamp,
            Dictionary<string, double> values,
            CompressorState? currentState = null,
            double? demand = null)
        {
            lock (_writeLock)
            {
                // Points that arrive while not logging are dropped silently.
                if (!IsLogging || _currentWriter == null) return;

                // Initialize columns on first data point
                if (!_headerWritten)
                {
                    // The first point's keys fix the column set. Later keys not in it are ignored,
                    // and missing ones are written empty.
                    InitializeColumns(values.Keys);
                    WriteHeader();
                }

                // Check for file rotation
                if (_maxRowsPerFile.HasValue && _currentRowCount >= _maxRowsPerFile.Value)
                {
                    RotateFile();
                }

                // Write the data row
                WriteDataRow(timestamp, values, currentState, demand);
                _currentRowCount++;
                TotalRowsLogged++;
            }
        }

        /// <summary>
        /// Logs a data point with full metadata (source, interpolation method, etc.).
        /// </summary>
        /// <param name="timestamp">The simulation timestamp.</param>
        /// <param name="valuesWithMetadata">Dictionary of parameter name to SimulatedValue with metadata.</param>
        /// <param name="currentState">Optional: Current compressor state.</param>
        /// <param name="demand">Optional: Current demand percentage.</param>
        public void LogDataPointWithMetadata(
            DateTime timestamp,
            Dictionary<string, SimulatedValue> valuesWithMetadata,
            CompressorState? currentState = null,
            double? demand = null)
        {
            // Without metadata, Source and Method are discarded and the row goes through the plain
            // path.
            if (!_includeMetadata)
            {
                // Convert to simple dictionary and call regular method
                var simpleValues = valuesWithMetadata.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value);
                LogDataPoint(timestamp, simpleValues, currentState, demand);
                return;
            }

            lock (_writeLock)
            {
                if (!IsLogging || _currentWriter == null) return;

                if (!_headerWritten)
                {
                    InitializeColumnsWithMetadata(valuesWithMetadata.Keys);
                    WriteHeader();
                }

                if (_maxRowsPerFile.HasValue && _currentRowCount >= _maxRowsPerFile.Value)
                {
                    RotateFile();
                }

                WriteDataRowWithMetadata(timestamp, valuesWithMetadata, currentState, demand);
                _currentRowCount++;
                TotalRowsLogged++;
            }
        }

        private void InitializeColumns(IEnumerable<string> valueKeys)
        {
            _columnNames.Clear();
            _columnNames.Add("Timestamp");
            _columnNames.Add("TimeSeconds");

            if (_includeMetadata)
            {
                _columnNames.Add("CompressorState");
                _columnNames.Add("Demand");
            }

            // Keys are sorted so column order does not depend on dictionary order.
            _columnNames.AddRange(valueKeys.OrderBy(k => k));
        }

        private void InitializeColumnsWithMetadata(IEnumerable<string> valueKeys)
        {
            _columnNames.Clear();
            _columnNames.Add("Timestamp");
            _columnNames.Add("TimeSeconds");
            _columnNames.Add("CompressorState");
            _columnNames.Add("Demand");

            foreach (var key in valueKeys.OrderBy(k => k))
            {
                _columnNames.Add(key);
                _columnNames.Add($"{key}_Source");
                _columnNames.Add($"{key}_Method");
            }
        }

        private void WriteHeader()
        {
            if (_currentWriter == null) return;

            var header = string.Join(",", _columnNames);
            _currentWriter.WriteLine(header);
            _currentWriter.Flush();
            _headerWritten = true;
        }

        private void WriteDataRow(
            DateTime timestamp,
            Dictionary<string, double> values,
            CompressorState? currentState,
            double? demand)
        {
            if (_currentWriter == null) return;

            var row = new List<string>();

            // Timestamp (full date-time)
            row.Add(timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            // Time in seconds from session start
            row.Add((timestamp - _sessionStartTime).TotalSeconds.ToString("F3", CultureInfo.InvariantCulture));

            if (_includeMetadata)
            {
                row.Add(currentState?.ToString() ?? "");
                row.Add(demand?.ToString("F2", CultureInfo.InvariantCulture) ?? "");
            }

            // Add values in the same order as column names
            foreach (var col in _columnNames.Skip(_includeMetadata ? 4 : 2))
            {
                if (values.TryGetValue(col, out var value))
                {
                    // Invariant culture keeps the decimal separator a dot, so it never collides
                    // with the comma delimiter.
                    row.Add(value.ToString("F6", CultureInfo.InvariantCulture));
                }
                else
                {
                    row.Add(""); // Empty for missing values
                }
            }

            _currentWriter.WriteLine(string.Join(",", row));
            _currentWriter.Flush();
        }

        private void WriteDataRowWithMetadata(
            DateTime timestamp,
            Dictionary<string, SimulatedValue> valuesWithMetadata,
            CompressorState? currentState,
            double? demand)
        {
            if (_currentWriter == null) return;

            var row = new List<string>();

            row.Add(timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            row.Add((timestamp - _sessionStartTime).TotalSeconds.ToString("F3", CultureInfo.InvariantCulture));
            row.Add(currentState?.ToString() ?? "");
            row.Add(demand?.ToString("F2", CultureInfo.InvariantCulture) ?? "");

            // Process values with metadata
            var parameterNames = _columnNames.Skip(4).Where((c, i) => i % 3 == 0).ToList();
            foreach (var param in parameterNames)
            {
                if (valuesWithMetadata.TryGetValue(param, out var value))
                {
                    row.Add(value.Value.ToString("F6", CultureInfo.InvariantCulture));
                    row.Add(value.Source.ToString());
                    row.Add(value.InterpolationMethod.ToString());
                }
                else
                {
                    row.Add("");
                    row.Add("");
                    row.Add("");
                }
            }

            _currentWriter.WriteLine(string.Join(",", row));
            _currentWriter.Flush();
        }

        private void CreateNewFile()
        {
            // Ensure directory exists
            var directory = Path.GetDirectoryName(_baseOutputPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Build final filename
            var baseFileName = Path.GetFileNameWithoutExtension(_baseOutputPath);
            var extension = Path.GetExtension(_baseOutputPath);

            if (_timestampFilenames)
            {
                var timestamp = _sessionStartTime.ToString("yyyyMMdd_HHmmss");
                baseFileName = $"{baseFileName}_{timestamp}";
            }

            if (_fileIndex > 0)
            {
                // The first file has no suffix and the second becomes "_part2". For example,
                // data.csv becomes data_<stamp>.csv, then data_<stamp>_part2.csv.
                baseFileName = $"{baseFileName}_part{_fileIndex + 1}";
            }

            // A bare file name yields an empty directory, so the file lands in the current working
            // directory.
            _currentFilePath = Path.Combine(directory ?? "", baseFileName + extension);

            // Create the file
            _currentWriter = new StreamWriter(_currentFilePath, append: false, encoding: Encoding.UTF8);
            _currentRowCount = 0;
            CreatedFiles.Add(_currentFilePath);

            // Write header if columns are already defined
            if (_columnNames.Count > 0)
            {
                WriteHeader();
            }
        }

        private void RotateFile()
        {
            CloseCurrentFile();
            _fileIndex++;
            CreateNewFile();
        }

        private void CloseCurrentFile()
        {
            // Each call is a no-op when no file is open.
            _currentWriter?.Flush();
            _currentWriter?.Close();
            _currentWriter?.Dispose();
            _currentWriter = null;
            // Cleared so the next file gets its own header.
            _headerWritten = false;
        }

        public void Dispose()
        {
            // Disposing only stops logging. The object can be started again afterwards.
            StopLogging();
        }

        /// <summary>
        /// Gets a summary of the logging session.
        /// </summary>
        public string GetSessionSummary()
        {
            // The constructor also sets the session start, so before StartLogging the duration
            // counts from construction.
            return $"Logged {TotalRowsLogged:N0} rows across {CreatedFiles.Count} file(s). " +
                   $"Duration: {(DateTime.Now - _sessionStartTime).TotalMinutes:F1} minutes.";
        }
    }
}
