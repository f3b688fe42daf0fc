/*
 * Trains state-based simulation tables for one compressor type from a fixed list of four CSV
 * files, saves the result as JSON, and reports on what exists. RunTraining deletes any old output
 * and keeps only the CSVs that are present. It then builds one StateMachineConfig for the type and
 * hands it to both the detection engine and the trainer, trains, and saves to the resolver's
 * output path. The other static helpers let a UI check CSV availability, whether saved tables
 * exist, and per-state coverage read back from the saved JSON. Any type string other than "VT"
 * (case-insensitive) gets the TT file list and TT config.
 */
using System.IO;
using System.Text.Json;
using System.Linq;
using TelteRex.Models;

namespace TelteRex;

/// <summary>
/// Runner that trains the state-based simulation tables from CSV files.
/// </summary>
public class TrainStateTables
{
    /// <summary>
    /// Parameterless entry point that trains only the TT tables.
    /// </summary>
    public static void RunTraining()
    {
        RunTraining("TT");
    }

    /// <summary>
    /// Training state details for UI display
    /// </summary>
    public record StateDetail(
        TelteRex.Models.CompressorState State,
        string DisplayName,
        int DataPoints,
        TelteRex.Models.TableOrigin Origin,
        bool IsOptional,
        int MinimumPoints,
        double DemandMin,
        double DemandMax,
        double DurationSeconds,
        string SourceType = "");

    /// <summary>
    /// Run training for specific compression type (TT or VT)
    /// </summary>
    /// <param name="compressorType">"TT" or "VT"</param>
    public static void RunTraining(string compressorType)
    {
        // The `{compressorType,-6}` format left-aligns the type in a six-character field, so "TT"
        // and "VT" keep the banner's right border in the same column.
        Console.WriteLine($"╔═══════════════════════════════════════════════════════════╗");
        Console.WriteLine($"║  STATE-BASED SIMULATION TABLE TRAINER [{compressorType,-6}]             ║");
        Console.WriteLine($"╚═══════════════════════════════════════════════════════════╝\n");

        // CSV file paths depend on compressor type
        var csvPaths = GetTrainingFiles(compressorType);
        
        // Determine output path based on compressor type
        var outputPath = GetOutputPath(compressorType);
        // Both values are passed unchanged to TrainFromCsvFiles; this runner always trains profile
        // 1 with no timestamp offset.
        var profileId = 1; // Default profile
        int? baselineTimestampOffset = null;
        
        // Clear existing file before training
        if (File.Exists(outputPath))
        {
            // A failed delete only prints a warning and training continues; SaveTables later
            // writes to the same path anyway.
            try
            {
                File.Delete(outputPath);
                Console.WriteLine($"Cleared existing training data: {outputPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Could not delete existing training file: {ex.Message}");
            }
        }

        Console.WriteLine($"Checking {compressorType} CSV files...");

        var existingFiles = new List<string>();
        // Each expected path is reported as found or missing. Missing files do not stop training
        // as long as at least one of the four exists.
        foreach (var path in csvPaths)
        {
            if (File.Exists(path))
            {
                existingFiles.Add(path);
                Console.WriteLine($"  ✓ Found: {path}");
            }
            else
            {
                Console.WriteLine($"  ✗ Missing: {path}");
            }
        }

        // With no CSVs at all, the error names the first expected path (the main table file) and
        // lists every path checked. It waits for a key when interactive, then throws
        // FileNotFoundException, so RunAllTraining stops there too.
        if (existingFiles.Count == 0)
        {
            // Try to find actual file locations
            var suggestedPath = GetTrainingFiles(compressorType).FirstOrDefault() ?? TelteRex.Services.ConfigPaths.Get($"{compressorType}_Global_Table.csv");
            var msg = $"No {compressorType} CSV files found!\n" +
                      $"Expected location:\n{suggestedPath}\n\n" +
                      $"Checked {csvPaths.Count} path(s):\n" +
                      string.Join("\n", csvPaths.Select(f => $"  {f}"));
            Console.WriteLine($"\n⚠ ERROR: {msg}");
            TryWaitForKey();
            throw new System.IO.FileNotFoundException(msg);
        }

        Console.WriteLine($"\nTraining {compressorType} from {existingFiles.Count} CSV file(s)...\n");

        // Any failure while building the services, training or saving is printed with its stack
        // trace and then rethrown to the caller.
        try
        {
            var dataLoader = new TelteRex.Services.SystemDataLoader();
            // The same config instance goes to both the state engine and the trainer, so state
            // detection and table training use identical thresholds.
            var config = GetStateMachineConfig(compressorType);
            var stateEngine = new TelteRex.Services.StateDetectionEngine(config);
            var trainer = new TelteRex.Services.SimulationTableTrainer(dataLoader, stateEngine, config);

            // Trainer progress messages are echoed to the console indented by two spaces.
            var tableSet = trainer.TrainFromCsvFiles(
                existingFiles,
                profileId,
                baselineTimestampOffset,
                message => Console.WriteLine($"  {message}"),
                compressorType);

            // Ensure output directory exists and save
            var fullOutPath = Path.GetFullPath(outputPath);
            // GetDirectoryName can return null or empty for a root path, so the directory is
            // created only when a real, missing parent exists.
            var outDir = Path.GetDirectoryName(fullOutPath);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir)) 
                Directory.CreateDirectory(outDir);

            trainer.SaveTables(tableSet, fullOutPath);

            Console.WriteLine($"\n✓ SUCCESS!");
            Console.WriteLine($"✓ Trained tables saved to: {outputPath}");
            Console.WriteLine($"✓ Compressor type: {compressorType}");
            Console.WriteLine($"✓ Total data points: {tableSet.Metadata.TotalDataPoints:N0}");
            Console.WriteLine($"\nState Coverage:");
            
            // StateCoverage is deconstructed into (state, count) pairs. States with zero points
            // get a ⚠ marker, which matches step 2 of the printed next steps.
            foreach (var (state, count) in tableSet.Metadata.StateCoverage)
            {
                var status = count > 0 ? "✓" : "⚠";
                Console.WriteLine($"  {status} {state,-20}: {count,6:N0} points");
            }

            if (tableSet.Metadata.Warnings.Count > 0)
            {
                Console.WriteLine($"\nWarnings:");
                foreach (var warning in tableSet.Metadata.Warnings)
                {
                    Console.WriteLine($"  ⚠ {warning}");
                }
            }

            Console.WriteLine($"\nNext steps:");
            Console.WriteLine($"1. Review the training summary above");
            Console.WriteLine($"2. If any states have 0 or few points, add CSV files with that data");
            Console.WriteLine($"3. Update Configuration/StateBasedSimulationConfig.json to enable state-based simulation");
            Console.WriteLine($"4. Set \"autoTrain\": false to use the generated training tables");

            // On success the runner still pauses for a key in an interactive console, so the
            // summary stays visible.
            TryWaitForKey();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"\n⚠ ERROR during {compressorType} training: {ex.Message}");
            Console.WriteLine($"\nStack trace:\n{ex.StackTrace}");
            TryWaitForKey();
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Run training for both TT and VT compressors
    /// </summary>
    public static void RunAllTraining()
    {
        // TT is attempted before VT. A type is trained only if at least one of its CSVs exists. An
        // exception from TT training propagates out of this loop, so VT is then never attempted.
        var types = new[] { "TT", "VT" };
        
        foreach (var type in types)
        {
            var files = GetTrainingFiles(type);
            var hasFiles = false;
            foreach (var path in files)
            {
                if (File.Exists(path))
                {
                    hasFiles = true;
                    break;
                }
            }
            
            if (hasFiles)
            {
                Console.WriteLine($"\n" + new string('=', 60));
                Console.WriteLine($"  Training {type} compressor...");
                Console.WriteLine(new string('=', 60) + "\n");
                RunTraining(type);
            }
            else
            {
                Console.WriteLine($"\n  Skipping {type} training - no CSV files found");
            }
        }
    }

    /// <summary>
    /// Get CSV file paths for training based on compressor type
    /// </summary>
    public static List<string> GetTrainingFiles(string compressorType)
    {
        // The list order matters: index 0 is the main table file, which GetCsvFileStatus marks as
        // the only required file and the no-files error uses as its suggested location. The
        // remaining three are the startup, shutdown and power-loss files.
        if (compressorType.ToUpperInvariant() == "VT")
        {
            return new List<string>
            {
                TelteRex.Services.ConfigPaths.Get("VT_Global_Table.csv"),
                TelteRex.Services.ConfigPaths.Get("VT_Global_Startup.csv"),
                TelteRex.Services.ConfigPaths.Get("VT_Global_Shutdown.csv"),
                TelteRex.Services.ConfigPaths.Get("VT_Global_PowerLoss.csv")
            };
        }
        else // Default to TT
        {
            return new List<string>
            {
                TelteRex.Services.ConfigPaths.Get("TT_Global_Table.csv"),
                TelteRex.Services.ConfigPaths.Get("TT_Global_Startup.csv"),
                TelteRex.Services.ConfigPaths.Get("TT_Global_Shutdown.csv"),
                TelteRex.Services.ConfigPaths.Get("TT_Global_PowerLoss.csv")
            };
        }
    }

    /// <summary>
    /// Get output JSON file path based on compressor type
    /// </summary>
    public static string GetOutputPath(string compressorType)
    {
        // Output location is decided entirely by CompressorBehaviorTableResolver; this class only
        // forwards the type string.
        return TelteRex.Services.CompressorBehaviorTableResolver.GetGlobalFallbackTablePath(compressorType);
    }

    public static string GetLegacyOutputPath(string compressorType)
    {
        return TelteRex.Services.CompressorBehaviorTableResolver.GetLegacyGlobalFallbackTablePath(compressorType);
    }

    public static IReadOnlyList<string> GetOutputCandidatePaths(string compressorType)
    {
        return TelteRex.Services.CompressorBehaviorTableResolver.GetGlobalFallbackCandidatePaths(compressorType);
    }

    /// <summary>
    /// Returns the first candidate path that exists on disk. If none exists, it falls back to the
    /// primary output path, which may not exist, so callers still check File.Exists.
    /// GetTrainingInfo and GetStateDetails read through this, so they see whichever saved table is
    /// present.
    /// </summary>
    public static string GetExistingOutputPath(string compressorType)
    {
        return GetOutputCandidatePaths(compressorType).FirstOrDefault(File.Exists) ?? GetOutputPath(compressorType);
    }

    /// <summary>
    /// State machine config tuned for each compressor type
    /// </summary>
    public static TelteRex.Models.StateMachineConfig GetStateMachineConfig(string compressorType)
    {
        // TT compressor - tighter tolerance (0.05), shorter stability duration
        // VT compressor - slightly looser tolerance (0.06), longer stability duration
        if (compressorType.ToUpperInvariant() == "VT")
        {
            // The two configs differ only in MinimumRunningRPM (14000 vs 18000),
            // RPMStabilityTolerance (0.06 vs 0.05), RPMStabilityDuration (3.5 vs 3.0) and
            // StoppedRPMThreshold (80 vs 100). PowerInterruptVACThreshold 400 and
            // StopDemandThreshold 1.0 are shared.
            return new TelteRex.Models.StateMachineConfig
            {
                // VT compressor specifics
                MinimumRunningRPM = 14000.0,       // VT runs at 14k RPM (not 18k!)
                RPMStabilityTolerance = 0.06,      // 6% tolerance for VT
                RPMStabilityDuration = 3.5,        // Slightly longer for VT stability
                
                PowerInterruptVACThreshold = 400.0,
                StoppedRPMThreshold = 80.0,
                StopDemandThreshold = 1.0
            };
        }
        else
        {
            return new TelteRex.Models.StateMachineConfig
            {
                // TT compressor specifics  
                MinimumRunningRPM = 18000.0,       // TT runs at 18k RPM
                RPMStabilityTolerance = 0.05,      // 5% tolerance for TT
                RPMStabilityDuration = 3.0,        // 3 seconds for TT
                
                PowerInterruptVACThreshold = 400.0,
                StoppedRPMThreshold = 100.0,
                StopDemandThreshold = 1.0
            };
        }
    }

    /// <summary>
    /// Check if trained data exists for a compressor type
    /// </summary>
    public static bool HasTrainedData(string compressorType)
    {
        // True as soon as any candidate path, primary or legacy, exists on disk.
        return GetOutputCandidatePaths(compressorType).Any(File.Exists);
    }

    /// <summary>
    /// Get training status info
    /// </summary>
    public static (bool hasData, long fileSize, DateTime? lastModified) GetTrainingInfo(string compressorType)
    {
        // When no saved table exists the result is (false, 0, null). Otherwise it gives the file
        // size in bytes and its last write time in local time.
        var path = GetExistingOutputPath(compressorType);
        if (File.Exists(path))
        {
            var info = new FileInfo(path);
            return (true, info.Length, info.LastWriteTime);
        }
        return (false, 0, null);
    }

    /// <summary>
    /// Get CSV file availability status for a compressor type
    /// </summary>
    public static List<(string name, bool exists, bool isRequired)> GetCsvFileStatus(string compressorType)
    {
        var files = GetTrainingFiles(compressorType);
        var result = new List<(string, bool, bool)>();
        
        // Only the first entry (the main table CSV) is flagged required. Names are returned
        // without their directory, with existence checked on the full path.
        for (int i = 0; i < files.Count; i++)
        {
            var isRequired = (i == 0); // First file (main data) is required
            result.Add((Path.GetFileName(files[i]), File.Exists(files[i]), isRequired));
        }
        
        return result;
    }

    /// <summary>
    /// Get detailed state coverage for existing tables
    /// </summary>
    public static List<StateDetail> GetStateDetails(string compressorType)
    {
        var result = new List<StateDetail>();
        // Reads whichever saved table file exists and summarises five states for display. With no
        // file on disk, it returns an empty list.
        var path = GetExistingOutputPath(compressorType);
        
        if (!File.Exists(path))
            return result;

        try
        {
            var json = File.ReadAllText(path);
            // Case-insensitive matching lets the JSON property names differ in case from the
            // model's properties.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var tableSet = JsonSerializer.Deserialize<StateSimulationTableSet>(json, options);
            
            if (tableSet == null)
                return result;
            // The metadata service is given the loaded set and its path before any table is read,
            // since each detail later reads table.Metadata.SourceType.
            TelteRex.Services.BehaviorTableMetadataService.EnsureMetadata(tableSet, path);

            // Five states in display order, each with the minimum point count and optional flag
            // copied into its StateDetail. FAULT and POWER_INTERRUPTING are optional. The minimums
            // are only reported here, never compared against the counts.
            var mainStates = new[]
            {
                (state: CompressorState.STARTING, name: "Starting", minPoints: 5, optional: false),
                (state: CompressorState.RUNNING, name: "Running", minPoints: 10, optional: false),
                (state: CompressorState.STOPPING, name: "Stopping", minPoints: 5, optional: false),
                (state: CompressorState.FAULT, name: "Fault", minPoints: 3, optional: true),
                (state: CompressorState.POWER_INTERRUPTING, name: "Power Loss", minPoints: 3, optional: true)
            };

            foreach (var (state, name, minPoints, optional) in mainStates)
            {
                var table = tableSet.GetTable(state);
                // A state with no table, or a table with null DataPoints, counts as 0 points with
                // origin Unknown, but it is still added to the result.
                var points = table?.DataPoints?.Count ?? 0;
                var sourceType = table?.Origin ?? TelteRex.Models.TableOrigin.Unknown;
                
                var demandMin = 0.0;
                var demandMax = 0.0;
                var durationSeconds = 0.0;

                // RUNNING reports its demand range; every other state reports its longest
                // TimeInState as the duration. For example, STARTING points with TimeInState 0,
                // 1.5 and 4.2 give DurationSeconds 4.2. With zero points, all three values stay 0.
                if (points > 0 && table != null)
                {
                    if (state == CompressorState.RUNNING)
                    {
                        demandMin = table.DataPoints.Min(p => p.Demand);
                        demandMax = table.DataPoints.Max(p => p.Demand);
                    }
                    else
                    {
                        durationSeconds = table.DataPoints.Max(p => p.TimeInState);
                    }
                }

                // SourceType falls back to an empty string when the state has no table.
                result.Add(new StateDetail(
                    State: state,
                    DisplayName: name,
                    DataPoints: points,
                    Origin: sourceType,
                    IsOptional: optional,
                    MinimumPoints: minPoints,
                    DemandMin: demandMin,
                    DemandMax: demandMax,
                    DurationSeconds: durationSeconds,
                    SourceType: table?.Metadata.SourceType ?? ""));
            }
        }
        catch
        {
            // Return empty result on error
        }
        
        // If reading or parsing throws part-way through the loop, the catch swallows the error and
        // the list holds only the states added before the failure, possibly none.
        return result;
    }

    /// <summary>
    /// Pauses for a key only when a key is already waiting or the process is user-interactive;
    /// otherwise it just prints a completion line. InvalidOperationException is caught for consoles
    /// whose input cannot be read as keys, such as redirected input.
    /// </summary>
    private static void TryWaitForKey()
    {
        try
        {
            // Only wait if interactive console
            if (Console.KeyAvailable || Environment.UserInteractive)
            {
                Console.WriteLine("\nPress any key to exit...");
                _ = Console.ReadKey();
            }
            else
            {
                // When running from UI button, just log to console and return
                Console.WriteLine("\nTraining complete. Check console output above.");
            }
        }
        catch (InvalidOperationException)
        {
            // Console is in a mode where key reading isn't supported
            Console.WriteLine("\nTraining complete.");
        }
    }
}
