/*
 * Reads the simulation configuration from SimulationConfig.json in ConfigPaths.Dir, caches it, and
 * serves per-model lookups from it. A configuration supplied through UseProjectConfiguration takes
 * precedence: loads return it and saves replace it in memory without touching the file.
 * GetModelSettings and GetDefaultModelSettings both go through LoadSimulationConfiguration, so
 * they share the same cache and override rules. ValidateConfiguration is separate and checks any
 * configuration passed to it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services
{
    /// <summary>
    /// Loads and manages simulation settings for all compressor types from JSON configuration files.
    /// Provides centralized access to compressor-specific simulation parameters.
    /// </summary>
    public class SimulationSettingsLoader
    {
        /// <summary>
        /// Cache of the configuration read from disk; null means it has not been read yet, and the
        /// next load reads the file.
        /// </summary>
        private SimulationConfiguration _simulationConfig;
        /// <summary>
        /// When non-null, this overrides the file for every load and save until it is replaced.
        /// </summary>
        private SimulationConfiguration _projectConfiguration;
        private readonly string _configurationPath;

        /// <summary>Uses a project-scoped configuration instead of the global configuration file on disk.</summary>
        public void UseProjectConfiguration(SimulationConfiguration configuration)
        {
            _projectConfiguration = configuration;
            // Clearing the file cache means that if a null configuration is passed here later, the
            // next load rereads the file instead of reusing stale data.
            _simulationConfig = null; // Invalidate global cache
        }

        public SimulationSettingsLoader()
        {
            _configurationPath = ConfigPaths.Dir;
        }

        /// <summary>
        /// Loads the unified simulation configuration from SimulationConfig.json.
        /// </summary>
        public SimulationConfiguration LoadSimulationConfiguration(bool forceReload = false)
        {
            // The project configuration wins even when forceReload is true.
            if (_projectConfiguration != null)
                return _projectConfiguration;

            if (_simulationConfig != null && !forceReload)
                return _simulationConfig;

            var path = Path.Combine(_configurationPath, "SimulationConfig.json");

            try
            {
                if (!File.Exists(path))
                {
                    // Thrown inside the try block, so the general catch below wraps it; callers
                    // receive an InvalidOperationException with this as its inner exception.
                    throw new FileNotFoundException($"Simulation configuration file not found: {path}");
                }

                var json = File.ReadAllText(path);

                // Relaxed parsing accepts comments, trailing commas and property names in any
                // letter case.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                _simulationConfig = JsonSerializer.Deserialize<SimulationConfiguration>(json, options);

                // Deserialize returns null when the file holds the JSON literal null.
                if (_simulationConfig == null)
                {
                    throw new InvalidOperationException($"Failed to deserialize simulation configuration from {path}");
                }

                Console.WriteLine($"[SimulationSettingsLoader] Loaded simulation configuration: {_simulationConfig.CompressorModels.Count} compressor models");

                return _simulationConfig;
            }
            catch (JsonException ex)
            {
                // This catch comes before the general one, so parse errors get their own message.
                throw new InvalidOperationException($"Failed to parse JSON simulation configuration from {path}: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                // This also wraps the InvalidOperationException thrown above, so a null
                // deserialization result reaches callers wrapped twice.
                throw new InvalidOperationException($"Failed to load simulation configuration from {path}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Gets settings for a specific compressor model by name.
        /// </summary>
        public CompressorSimulationModel GetModelSettings(string modelName, bool forceReload = false)
        {
            var config = LoadSimulationConfiguration(forceReload);

            // An unknown model name returns null here, whereas GetDefaultModelSettings throws
            // instead.
            if (config.CompressorModels.TryGetValue(modelName, out var settings))
            {
                return settings;
            }

            return null;
        }

        /// <summary>
        /// Gets the default model for a compressor type (VSD or FIXED).
        /// </summary>
        public CompressorSimulationModel GetDefaultModelSettings(string compressorType, bool forceReload = false)
        {
            var config = LoadSimulationConfiguration(forceReload);
            // The input is uppercased before the key is built, so "vsd" looks up "VSD_Standard".
            var type = compressorType.ToUpperInvariant();

            // Try to find the default "Standard" model for the type
            string defaultModelName = $"{type}_Standard";
            if (config.CompressorModels.TryGetValue(defaultModelName, out var settings))
            {
                return settings;
            }

            // Fallback: Get any model of the matching type
            var anyModel = config.CompressorModels.FirstOrDefault(kvp =>
                kvp.Value.CompressorType.Equals(type, StringComparison.OrdinalIgnoreCase));

            // FirstOrDefault on key/value pairs returns a default pair with a null Value when no
            // model matches, hence this check. When several models match, the first one in
            // enumeration order is used.
            if (anyModel.Value != null)
            {
                return anyModel.Value;
            }

            // This is reached only when there is neither a "_Standard" model nor any model whose
            // CompressorType matches.
            throw new InvalidOperationException($"No simulation settings found for compressor type: {compressorType}");
        }

        /// <summary>
        /// Saves the simulation configuration to file.
        /// </summary>
        public void SaveSimulationConfiguration(SimulationConfiguration config)
        {
            // With a project configuration active, saving only swaps the in-memory object, and
            // nothing is written to disk.
            if (_projectConfiguration != null)
            {
                _projectConfiguration = config;
                _simulationConfig = config; // Keep cache consistent with the project configuration
                return;
            }

            var path = Path.Combine(_configurationPath, "SimulationConfig.json");

            try
            {
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    WriteIndented = true
                };

                // PropertyNameCaseInsensitive only affects reading; with no naming policy set, the
                // output uses the C# property names as declared.
                var json = JsonSerializer.Serialize(config, options);
                // This overwrites the whole file, and the cache is updated only after the write
                // succeeds.
                File.WriteAllText(path, json);

                // Update cache
                _simulationConfig = config;

                Console.WriteLine($"[SimulationSettingsLoader] Saved simulation configuration to {path}");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to save simulation configuration to {path}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Clears the configuration cache, forcing reload on next access.
        /// </summary>
        public void ClearCache()
        {
            // A project configuration is left in place, so loads keep returning it after this
            // call.
            _simulationConfig = null;
        }

        /// <summary>
        /// Validates that all required fields are present in the configuration.
        /// </summary>
        public bool ValidateConfiguration(SimulationConfiguration config)
        {
            // Every failure throws, so this method never returns false; true means all checks
            // passed.
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            if (config.CompressorModels == null || config.CompressorModels.Count == 0)
                throw new InvalidOperationException("Simulation configuration missing compressor models");

            foreach (var (modelName, model) in config.CompressorModels)
            {
                if (string.IsNullOrWhiteSpace(model.CompressorType))
                    throw new InvalidOperationException($"Model '{modelName}' missing compressorType");

                if (model.SpeedCalculation == null)
                    throw new InvalidOperationException($"Model '{modelName}' missing speedCalculation");

                if (model.PowerCalculation == null)
                    throw new InvalidOperationException($"Model '{modelName}' missing powerCalculation");

                // Validate power calculation method
                if (model.PowerCalculation.Method == "LookupTable")
                {
                    // Only the LookupTable method has its data checked, and models using other
                    // methods pass without further checks.
                    if (model.PowerCalculation.LookupTable == null || model.PowerCalculation.LookupTable.Count == 0)
                        throw new InvalidOperationException($"Model '{modelName}' uses LookupTable but has no lookup table data");

                    // Validate lookup table is sorted by speed
                    var speeds = model.PowerCalculation.LookupTable.Select(p => p.SpeedRPM).ToList();
                    for (int i = 1; i < speeds.Count; i++)
                    {
                        // Equal neighbouring speeds pass because only a decrease fails: [0, 1000,
                        // 1000, 2000] is accepted, while [0, 2000, 1000] fails at i = 2.
                        if (speeds[i] < speeds[i - 1])
                            throw new InvalidOperationException($"Model '{modelName}' lookup table must be sorted by speedRPM");
                    }
                }
            }

            return true;
        }
    }
}
