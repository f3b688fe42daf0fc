/*
 * Owns a state detection engine, a table trainer and a simulation engine that are built on one
 * state-machine configuration, and replaces them as a set. Initialize builds new candidates from
 * the settings. It then either trains tables from the listed CSV files, saving them when a path is
 * given, or loads a saved table file. When loading, positive thresholds stored with the tables
 * override the requested ones and the candidates are rebuilt. The fields are swapped only after
 * loading and warning reporting finish, so a failed call leaves the previous objects in use.
 * ReloadTables loads a new file into the current engine, and the query methods read from whichever
 * engine is current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services
{
    public class StateBasedSimulationManager
    {
        /// <summary>
        /// Every trainer this class creates receives this loader, and it is the only field that is
        /// never replaced.
        /// </summary>
        private readonly SystemDataLoader _dataLoader;
        private StateDetectionEngine _stateDetection;
        private SimulationTableTrainer _trainer;
        private StateBasedSimulationEngine _engine;
        
        /// <summary>
        /// Builds defaults from a fresh StateMachineConfig so that GetEngine and the query methods
        /// have an engine, without tables, before Initialize succeeds. The detection engine,
        /// trainer and engine all receive the same config instance.
        /// </summary>
        public StateBasedSimulationManager()
        {
            _dataLoader = new SystemDataLoader();
            var config = new StateMachineConfig();
            _stateDetection = new StateDetectionEngine(config);
            _trainer = new SimulationTableTrainer(_dataLoader, _stateDetection, config);
            _engine = new StateBasedSimulationEngine(config);
        }

        /// <summary>
        /// Initialize with settings from configuration file
        /// </summary>
        public bool Initialize(StateBasedSimulationSettings settings, Action<string>? progressCallback = null)
        {
            try
            {
                progressCallback?.Invoke("Initializing state-based simulation...");
                
                // Convert settings to StateMachineConfig
                var config = ConvertConfig(settings.StateMachineConfig);
                // These are locals rather than fields: if anything below returns false or throws,
                // the fields keep the objects from the last successful call.
                var detection = new StateDetectionEngine(config);
                var trainer = new SimulationTableTrainer(_dataLoader, detection, config);
                var engine = CreateConfiguredEngine(config, settings);
                
                // Check if we should train from CSV or load pre-trained tables
                if (settings.AutoTrain && settings.TrainingCsvFiles.Count > 0)
                {
                    progressCallback?.Invoke($"Auto-training from {settings.TrainingCsvFiles.Count} CSV files...");
                    
                    // Filter to existing files only
                    var existingFiles = settings.TrainingCsvFiles.Where(File.Exists).ToList();
                    if (existingFiles.Count == 0)
                    {
                        progressCallback?.Invoke("⚠ No training CSV files found!");
                        return false;
                    }
                    
                    if (existingFiles.Count < settings.TrainingCsvFiles.Count)
                    {
                        // Except yields distinct entries, so a missing path listed twice is
                        // counted once in the warning.
                        var missingFiles = settings.TrainingCsvFiles.Except(existingFiles).ToList();
                        progressCallback?.Invoke($"⚠ Warning: {missingFiles.Count} CSV files not found: {string.Join(", ", missingFiles.Select(Path.GetFileName))}");
                    }
                    
                    // Train tables
                    var trainedTables = trainer.TrainFromCsvFiles(existingFiles, 
                        settings.CompressorNumber, 
                        settings.MaxRowsPerFile, 
                        progressCallback);
                    
                    // Save if requested
                    if (!string.IsNullOrEmpty(settings.TrainedTablesPath))
                    {
                        // The resolved path's directory is created first so SaveTables can write
                        // into a folder that does not exist yet. The progress message still shows
                        // the path as configured, not the absolute one.
                        var absoluteSavePath = Path.GetFullPath(settings.TrainedTablesPath);
                        var saveDirectory = Path.GetDirectoryName(absoluteSavePath);
                        if (!string.IsNullOrEmpty(saveDirectory) && !Directory.Exists(saveDirectory))
                            Directory.CreateDirectory(saveDirectory);

                        trainer.SaveTables(trainedTables, absoluteSavePath);
                        progressCallback?.Invoke($"Saved trained tables to: {settings.TrainedTablesPath}");
                    }
                    
                    // On this path the tables were trained with the requested config, so no
                    // threshold merge is done, unlike the loading branch below.
                    engine.LoadTables(trainedTables);
                    progressCallback?.Invoke($"✓ Training complete! {trainedTables.Metadata.TotalDataPoints} data points");
                }
                else if (!string.IsNullOrEmpty(settings.TrainedTablesPath))
                {
                    // Load pre-trained tables
                    progressCallback?.Invoke($"Loading pre-trained tables from: {settings.TrainedTablesPath}");
                    
                    if (!File.Exists(settings.TrainedTablesPath))
                    {
                        progressCallback?.Invoke($"⚠ Trained tables file not found: {settings.TrainedTablesPath}");
                        progressCallback?.Invoke($"  Hint: Set autoTrain=true to train from CSV files");
                        return false;
                    }

                    // The file is loaded through the candidate trainer, and a null result is
                    // reported as a failure instead of being thrown.
                    var trainedTables = trainer.LoadTables(settings.TrainedTablesPath);
                    if (trainedTables == null)
                    {
                        progressCallback?.Invoke($"⚠ Failed to load trained tables");
                        return false;
                    }

                    // Stored thresholds greater than zero replace the requested ones. For example,
                    // a requested MinimumRunningRPM of 500 with a stored 800 gives 800, while a
                    // stored 0 leaves 500. If any field differs, all three candidates are rebuilt
                    // on the merged config so that detection, later hot reloads through this
                    // trainer, and the engine all use the same thresholds.
                    var mergedConfig = MergeTrainedTableConfig(config, trainedTables.Configuration);
                    if (!ConfigsEquivalent(mergedConfig, config))
                    {
                        progressCallback?.Invoke(
                            $"Using trained-table state thresholds: " +
                            $"MinRPM={mergedConfig.MinimumRunningRPM:F0}, " +
                            $"Stability={mergedConfig.RPMStabilityDuration:F1}s, " +
                            $"StopDemand={mergedConfig.StopDemandThreshold:F1}%");
                        detection = new StateDetectionEngine(mergedConfig);
                        trainer = new SimulationTableTrainer(_dataLoader, detection, mergedConfig);
                        engine = CreateConfiguredEngine(mergedConfig, settings);
                    }
                    
                    engine.LoadTables(trainedTables);
                    progressCallback?.Invoke($"✓ Loaded {trainedTables.Metadata.TotalDataPoints} data points from trained tables");
                }
                else
                {
                    progressCallback?.Invoke("⚠ No training data source configured");
                    return false;
                }
                
                // Report coverage warnings
                var warnings = engine.GetDataWarnings();
                if (warnings.Count > 0)
                {
                    progressCallback?.Invoke($"\nData Coverage Warnings:");
                    foreach (var warning in warnings)
                    {
                        progressCallback?.Invoke($"  {warning}");
                    }
                }
                // Commit point: the engine, detection engine and trainer are replaced together,
                // and only once every earlier step has succeeded.
                _engine = engine;
                _stateDetection = detection;
                _trainer = trainer;

                progressCallback?.Invoke("\n✓ State-based simulation ready!");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from training, saving or loading ends here, and the previously
                // committed objects stay active.
                progressCallback?.Invoke($"⚠ Error initializing state-based simulation: {ex.Message}");
                Console.WriteLine($"[StateBasedSimulationManager] Error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Reload just the behavior table without rebuilding the engine.
        /// </summary>
        public bool ReloadTables(StateBasedSimulationSettings settings, Action<string>? progressCallback = null)
        {
            try
            {
                // Unlike Initialize, a path made only of whitespace is rejected here as well.
                if (string.IsNullOrWhiteSpace(settings.TrainedTablesPath))
                {
                    progressCallback?.Invoke("⚠ No trained table path configured for hot reload");
                    return false;
                }

                progressCallback?.Invoke($"Hot-reloading behavior table from: {settings.TrainedTablesPath}");

                if (!File.Exists(settings.TrainedTablesPath))
                {
                    progressCallback?.Invoke($"⚠ Trained tables file not found: {settings.TrainedTablesPath}");
                    return false;
                }

                // Uses the committed trainer and keeps the engine's existing state-machine
                // configuration. Thresholds stored in the new file are not merged; only the
                // settings copied by ConfigureEngine are reapplied, and then the tables are
                // loaded.
                var trainedTables = _trainer.LoadTables(settings.TrainedTablesPath);
                if (trainedTables == null)
                {
                    progressCallback?.Invoke("⚠ Failed to load trained tables");
                    return false;
                }

                ConfigureEngine(_engine, settings);
                _engine.LoadTables(trainedTables);
                var warnings = _engine.GetDataWarnings();
                if (warnings.Count > 0)
                {
                    progressCallback?.Invoke($"\nData Coverage Warnings:");
                    foreach (var warning in warnings)
                        progressCallback?.Invoke($"  {warning}");
                }

                progressCallback?.Invoke($"✓ Hot-reloaded {trainedTables.Metadata.TotalDataPoints} behavior points");
                return true;
            }
            catch (Exception ex)
            {
                progressCallback?.Invoke($"⚠ Error hot-reloading state-based simulation: {ex.Message}");
                Console.WriteLine($"[StateBasedSimulationManager] Reload error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Creates an engine for the given thresholds and applies the remaining runtime settings
        /// through the same method ReloadTables uses, so both paths set the same properties.
        /// </summary>
        private static StateBasedSimulationEngine CreateConfiguredEngine(
            StateMachineConfig config,
            StateBasedSimulationSettings settings)
        {
            var engine = new StateBasedSimulationEngine(config);
            ConfigureEngine(engine, settings);
            return engine;
        }

        private static void ConfigureEngine(
            StateBasedSimulationEngine engine,
            StateBasedSimulationSettings settings)
        {
            engine.EnableTransitionBlending = settings.TransitionBlendEnabled;
            engine.TransitionBlendDurationSeconds = settings.TransitionBlendDurationSeconds;
            engine.PointDynamicsSettings = settings.PointDynamics;
            engine.ActiveBehaviorIdentity = settings.ActiveBehaviorIdentity;
            engine.EnableRunningRegimes = settings.RunningRegimesEnabled;
            engine.RunningRegimeMinHoldSeconds = settings.RunningRegimeMinHoldSeconds;
            engine.RunningRegimeRandomSeed = settings.RunningRegimeRandomSeed;
            engine.SyntheticStartingEnabled = settings.SyntheticStartingEnabled;
            engine.SyntheticStartingDurationSeconds =
                settings.SyntheticStartingDurationSeconds;
        }

        public StateBasedSimulationEngine GetEngine()
        {
            return _engine;
        }

        /// <summary>
        /// Recomputes the configuration that the loading branch of Initialize would produce for
        /// these settings and tables, meaning the requested thresholds overlaid with the positive
        /// stored ones. It then compares that configuration's hash with the hash the current engine
        /// reports.
        /// </summary>
        internal bool MatchesPreparedConfiguration(
            StateBasedSimulationSettings settings,
            StateSimulationTableSet tables)
        {
            return _engine.StateMachineConfigurationHash ==
                ProjectSystemDesignService.Hash(
                    MergeTrainedTableConfig(ConvertConfig(settings.StateMachineConfig), tables.Configuration));
        }

        /// <summary>
        /// Convert StateMachineConfigSettings to StateMachineConfig
        /// </summary>
        private static StateMachineConfig ConvertConfig(StateMachineConfigSettings settings)
        {
            // Missing settings yield a default StateMachineConfig.
            if (settings == null)
                return new StateMachineConfig();
            
            var dwellTimes = new Dictionary<CompressorState, double>();
            if (settings.MinimumDwellTimesSeconds != null)
            {
                foreach (var kvp in settings.MinimumDwellTimesSeconds)
                {
                    // Dwell-time keys are matched to CompressorState names ignoring case. Keys
                    // that match no state are dropped without notice, and a null dictionary leaves
                    // the dwell times empty.
                    if (Enum.TryParse<CompressorState>(kvp.Key, true, out var state))
                        dwellTimes[state] = kvp.Value;
                }
            }
            
            return new StateMachineConfig
            {
                MinimumRunningRPM = settings.MinimumRunningRPM,
                RPMStabilityTolerance = settings.RPMStabilityTolerance,
                RPMStabilityDuration = settings.RPMStabilityDuration,
                RunningUnstableExitDuration = settings.RunningUnstableExitDuration,
                MinimumDwellTimesSeconds = dwellTimes,
                PowerInterruptVACThreshold = settings.PowerInterruptVACThreshold,
                StoppedRPMThreshold = settings.StoppedRPMThreshold,
                StopDemandThreshold = settings.StopDemandThreshold
            };
        }

        /// <summary>
        /// Works on a copy, so the requested config passed in is never modified. A stored value of
        /// zero or less counts as unset. Dwell times are taken from the trained config only when
        /// the requested config has none; the two sets are never merged key by key.
        /// </summary>
        private static StateMachineConfig MergeTrainedTableConfig(
            StateMachineConfig requestedConfig,
            StateMachineConfig? trainedConfig)
        {
            var merged = CloneConfig(requestedConfig);
            if (trainedConfig == null)
                return merged;

            if (trainedConfig.MinimumRunningRPM > 0)
                merged.MinimumRunningRPM = trainedConfig.MinimumRunningRPM;
            if (trainedConfig.RPMStabilityTolerance > 0)
                merged.RPMStabilityTolerance = trainedConfig.RPMStabilityTolerance;
            if (trainedConfig.RPMStabilityDuration > 0)
                merged.RPMStabilityDuration = trainedConfig.RPMStabilityDuration;
            if (trainedConfig.RunningUnstableExitDuration > 0)
                merged.RunningUnstableExitDuration = trainedConfig.RunningUnstableExitDuration;
            if (trainedConfig.PowerInterruptVACThreshold > 0)
                merged.PowerInterruptVACThreshold = trainedConfig.PowerInterruptVACThreshold;
            if (trainedConfig.StoppedRPMThreshold > 0)
                merged.StoppedRPMThreshold = trainedConfig.StoppedRPMThreshold;
            if (trainedConfig.StopDemandThreshold > 0)
                merged.StopDemandThreshold = trainedConfig.StopDemandThreshold;
            if (merged.MinimumDwellTimesSeconds.Count == 0 &&
                trainedConfig.MinimumDwellTimesSeconds.Count > 0)
                merged.MinimumDwellTimesSeconds = CloneMinimumDwellTimes(trainedConfig.MinimumDwellTimesSeconds);

            return merged;
        }

        /// <summary>
        /// Copies every threshold and gives the copy its own dwell-time dictionary, so later
        /// changes to the merged config cannot reach the source.
        /// </summary>
        private static StateMachineConfig CloneConfig(StateMachineConfig source)
        {
            return new StateMachineConfig
            {
                MinimumRunningRPM = source.MinimumRunningRPM,
                RPMStabilityTolerance = source.RPMStabilityTolerance,
                RPMStabilityDuration = source.RPMStabilityDuration,
                RunningUnstableExitDuration = source.RunningUnstableExitDuration,
                MinimumDwellTimesSeconds = CloneMinimumDwellTimes(source.MinimumDwellTimesSeconds),
                PowerInterruptVACThreshold = source.PowerInterruptVACThreshold,
                StoppedRPMThreshold = source.StoppedRPMThreshold,
                StopDemandThreshold = source.StopDemandThreshold
            };
        }

        /// <summary>
        /// A null source becomes an empty dictionary instead of null.
        /// </summary>
        private static Dictionary<CompressorState, double> CloneMinimumDwellTimes(
            Dictionary<CompressorState, double>? source)
        {
            return source?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                ?? new Dictionary<CompressorState, double>();
        }

        /// <summary>
        /// Uses double.Equals rather than ==, so two NaN thresholds count as equal and do not
        /// trigger a rebuild. All other values must match exactly, with no tolerance.
        /// </summary>
        private static bool ConfigsEquivalent(StateMachineConfig left, StateMachineConfig right)
        {
            if (!left.MinimumRunningRPM.Equals(right.MinimumRunningRPM) ||
                !left.RPMStabilityTolerance.Equals(right.RPMStabilityTolerance) ||
                !left.RPMStabilityDuration.Equals(right.RPMStabilityDuration) ||
                !left.RunningUnstableExitDuration.Equals(right.RunningUnstableExitDuration) ||
                !left.PowerInterruptVACThreshold.Equals(right.PowerInterruptVACThreshold) ||
                !left.StoppedRPMThreshold.Equals(right.StoppedRPMThreshold) ||
                !left.StopDemandThreshold.Equals(right.StopDemandThreshold))
            {
                return false;
            }

            // Equal counts, plus every left key present on the right with the same value, means
            // both dwell-time dictionaries hold the same entries.
            if (left.MinimumDwellTimesSeconds.Count != right.MinimumDwellTimesSeconds.Count)
                return false;

            foreach (var kvp in left.MinimumDwellTimesSeconds)
            {
                if (!right.MinimumDwellTimesSeconds.TryGetValue(kvp.Key, out var rightValue) ||
                    !rightValue.Equals(kvp.Value))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Train from CSV files
        /// </summary>
        public StateSimulationTableSet? TrainFromFiles(List<string> csvFiles, int compressorNumber = 1, int? maxRowsPerFile = null, Action<string>? progressCallback = null)
        {
            // Trains with the committed trainer and its configuration but does not load the result
            // into the engine. Exceptions are reported and turned into a null return.
            try
            {
                var tableSet = _trainer.TrainFromCsvFiles(csvFiles, compressorNumber, maxRowsPerFile, progressCallback);
                return tableSet;
            }
            catch (Exception ex)
            {
                progressCallback?.Invoke($"⚠ Training error: {ex.Message}");
                Console.WriteLine($"[StateBasedSimulationManager] Training error: {ex}");
                return null;
            }
        }
        
        /// <summary>
        /// Get current state information for monitoring
        /// </summary>
        public (CompressorState state, double timeInState, string description) GetCurrentStateInfo()
        {
            // Reads from the committed engine, which is the default table-less one until
            // Initialize succeeds.
            return (_engine.CurrentState, _engine.TimeInState, _engine.GetStateDescription());
        }
        
        /// <summary>
        /// Get current transition history
        /// </summary>
        public List<StateTransition> GetTransitionHistory()
        {
            // ToList gives the caller a new list, so changing it does not alter the sequence the
            // engine returned.
            return _engine.GetTransitionHistory().ToList();
        }
        
        /// <summary>
        /// Get table coverage info (entries per state)
        /// </summary>
        public Dictionary<CompressorState, int> GetTableCoverage()
        {
            return _engine.GetTableCoverage();
        }
    }
}
