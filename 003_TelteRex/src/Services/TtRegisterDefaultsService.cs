/*
 * Builds the list of default register values for a given model and optional refrigerant, reading
 * them from a JSON configuration file that is written out with built-in values when it is missing.
 * GetDefaultsForModel loads the configuration on every call, puts the global entries into a map
 * keyed by register address, then lets each matching model override replace entries at the same
 * address, and returns the merged set sorted by address. GetMatchingOverrides decides which
 * overrides apply and in what order. LoadOrCreateConfiguration falls back to
 * CreateDefaultConfiguration whenever the file is absent, holds JSON null, or cannot be read or
 * parsed. The three classes at the end are the shape of that file.
 */
using static TelteRex.Services.RefrigerantProperties;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TelteRex.Services
{
    /// <summary>
    /// Holds no state of its own: there is no cache, so every call to GetDefaultsForModel reads the
    /// file again and builds fresh entry objects. Edits to the file therefore take effect on the
    /// next call, and a caller that changes the returned entries does not affect later calls.
    /// </summary>
    public sealed class TtRegisterDefaultsService
    {
        /// <summary>
        /// Only the file name is fixed here; ConfigPaths.Get turns it into the full path used for
        /// both the existence check and the read or write.
        /// </summary>
        private const string FileName = "TTRegisterDefaults.json";

        /// <summary>
        /// One shared options instance serves every serialize and deserialize call, so the reader
        /// and writer always agree on settings. Case-insensitive names let a hand-edited file use
        /// "modbusAddress" or "MODBUSADDRESS" and still bind. Indented output keeps the generated
        /// file readable for editing. No naming policy is set, so written property names match the
        /// C# names exactly.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// Merges defaults by register address, with later sources winning: global entries first,
        /// then overrides for the model without a refrigerant, then overrides for the model with
        /// the given refrigerant. For example, with the built-in configuration, the second
        /// override's model plus a refrigerant whose name matches its refrigerant string turns
        /// global 41813 from 0 into 2, 41979 from 50 into 60, and 40235 from 6600 into 3810. With a
        /// null refrigerant, that override is skipped and the global values stay. A null or blank
        /// model yields only the global entries.
        /// </summary>
        public IReadOnlyList<TtRegisterDefaultEntry> GetDefaultsForModel(string model, RefrigerantType? refrigerant = null)
        {
            // Loaded per call, not cached. This may create the file as a side effect, and a write
            // failure on that path is not caught here.
            var configuration = LoadOrCreateConfiguration();
            // Keyed by address, so each address appears at most once in the result. When two
            // entries share an address, whichever is stored last wins, including duplicates inside
            // a single list.
            var defaultsByAddress = new Dictionary<int, TtRegisterDefaultEntry>();

            // A file with no GlobalRegisters property deserializes to null here. The empty
            // fallback lets overrides still apply on their own.
            foreach (var entry in configuration.GlobalRegisters ?? new List<TtRegisterDefaultEntry>())
            {
                // The whole entry object is stored, so a later replacement also swaps Name and
                // Description, not just Value. Within this list, a repeated address keeps its last
                // occurrence.
                defaultsByAddress[entry.ModbusAddress] = entry;
            }

            // The iterator is lazy, so its null and blank-model checks run only when this loop
            // starts. The order it yields in sets the precedence: refrigerant-specific overrides
            // come last and so overwrite model-only ones at the same address.
            foreach (var modelOverride in GetMatchingOverrides(configuration.ModelOverrides, model, refrigerant))
            {
                // An override whose Registers property is missing or null contributes nothing but
                // is not an error.
                foreach (var entry in modelOverride.Registers ?? new List<TtRegisterDefaultEntry>())
                {
                    // Indexer assignment adds a new address or replaces an existing one. For
                    // example, with the built-in data the first override adds 42037, 42038 and
                    // 42039, none of which are global, giving 10 + 3 = 13 entries for that model.
                    defaultsByAddress[entry.ModbusAddress] = entry;
                }
            }

            // Dictionary value order is not something to rely on, so the result is sorted
            // ascending by address; in the 13-entry example above the first entry is 40064.
            // ToArray materialises the list so callers get a fixed snapshot.
            return defaultsByAddress.Values
                .OrderBy(entry => entry.ModbusAddress)
                .ToArray();
        }

        /// <summary>
        /// Yields in two passes over the same filtered set: first every override for the model
        /// whose Refrigerant is blank, then, only when a refrigerant is given, every override whose
        /// Refrigerant equals its name. Within each pass, overrides keep their file order, so a
        /// later override in the file beats an earlier one at the same address. An override whose
        /// refrigerant does not match is never yielded.
        /// </summary>
        private static IEnumerable<TtModelRegisterDefaults> GetMatchingOverrides(
            IEnumerable<TtModelRegisterDefaults>? overrides,
            string model,
            RefrigerantType? refrigerant)
        {
            // A missing ModelOverrides list, or a null, empty or whitespace model, ends the
            // sequence before any matching is tried, leaving the caller with global entries only.
            if (overrides is null || string.IsNullOrWhiteSpace(model))
            {
                yield break;
            }

            // Model names compare ordinally and ignore case, but without trimming, so a stored
            // model with a leading or trailing space never matches. An override whose Model is
            // null compares unequal and is dropped. The array is built once so both passes below
            // read the same filtered set instead of re-running the filter on the source.
            var modelOverrides = overrides
                .Where(item => string.Equals(item.Model, model, System.StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // A blank or whitespace-only Refrigerant marks an override as applying to the model
            // regardless of refrigerant, including when the caller passes none.
            foreach (var item in modelOverrides.Where(item => string.IsNullOrWhiteSpace(item.Refrigerant)))
            {
                yield return item;
            }

            // With no refrigerant supplied, refrigerant-specific overrides are never applied, even
            // if only one exists for the model.
            if (refrigerant is not null)
            {
                // Matching goes through the enum member's name as text, so a stored string matches
                // only if it spells that name, in any case. An enum value with no named member
                // would format as its number and match only a numeric string.
                var refrigerantName = refrigerant.Value.ToString();
                // Overrides matched in the first pass have a blank Refrigerant and cannot equal a
                // non-empty enum name, so no override is yielded twice.
                foreach (var item in modelOverrides.Where(item =>
                             string.Equals(item.Refrigerant, refrigerantName, System.StringComparison.OrdinalIgnoreCase)))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Returns the configuration to use for one call: the built-in defaults when the file is
        /// absent, the parsed file when it reads cleanly, and the built-in defaults again when the
        /// file is unusable. Only the absent case writes anything to disk.
        /// </summary>
        private static TtRegisterDefaultsConfiguration LoadOrCreateConfiguration()
        {
            // Both the existence check and the later read or write use this same path.
            var path = ConfigPaths.Get(FileName);
            // Only a missing file triggers creation. An existing but unreadable file is left
            // untouched and is read again, and falls back again, on every call.
            if (!File.Exists(path))
            {
                // The same object that is serialized is also returned, so the first call behaves
                // exactly as later calls that read the freshly written file.
                var configuration = CreateDefaultConfiguration();
                // This write sits outside the try block, so a failure to create the file, such as
                // a missing directory or denied access, propagates to the caller of
                // GetDefaultsForModel.
                File.WriteAllText(path, JsonSerializer.Serialize(configuration, JsonOptions));
                // Returning here skips the read, so the just-written file is not parsed on this
                // call.
                return configuration;
            }

            // Covers both the read and the parse, so an I/O error and malformed JSON are handled
            // the same way.
            try
            {
                // A file containing only the JSON literal null deserializes to null, which the
                // coalesce turns into the built-in defaults. Any Value outside 0 to 65535 makes
                // deserialization throw, because the property is a ushort.
                return JsonSerializer.Deserialize<TtRegisterDefaultsConfiguration>(File.ReadAllText(path), JsonOptions)
                       ?? CreateDefaultConfiguration();
            }
            catch
            {
                // Any failure, including one bad entry anywhere in the file, discards the whole
                // file for this call and uses the built-in defaults in full, not a partial merge.
                return CreateDefaultConfiguration();
            }
        }

        /// <summary>
        /// Builds a new object graph on each call. It seeds the file when it is missing and serves
        /// as the fallback when the file cannot be used, so changing values here changes both
        /// cases. It does not rewrite an existing file.
        /// </summary>
        private static TtRegisterDefaultsConfiguration CreateDefaultConfiguration()
        {
            // Holds one global list and two model overrides. The Description strings are carried
            // through to callers but are not read by any logic in this class.
            return new TtRegisterDefaultsConfiguration
            {
                GlobalRegisters = new List<TtRegisterDefaultEntry>
                {
                    new()
                    {
                        // Global entries apply to every model, and any override can replace them
                        // by address. The global list holds ten addresses with no duplicates.
                        ModbusAddress = 41813,
                        Value = 0,
                        Name = "Fast Restart Configuration",
                        Description = "0 = disabled, 1 = enabled."
                    },
                    new()
                    {
                        ModbusAddress = 41979,
                        Value = 50,
                        Name = "Frequency Selection",
                        Description = "Nominal line frequency in Hz."
                    },
                    new() { ModbusAddress = 40235, Value = 6600, Name = "Stepper 1 Maximum Steps" },
                    new() { ModbusAddress = 40236, Value = 6600, Name = "Stepper 1 Initialization Steps" },
                    new() { ModbusAddress = 40237, Value = 6600, Name = "Stepper 2 Maximum Steps" },
                    new() { ModbusAddress = 40238, Value = 6600, Name = "Stepper 2 Initialization Steps" },
                    new() { ModbusAddress = 40064, Value = 0, Name = "Stepper 1 Start Position" },
                    new() { ModbusAddress = 40065, Value = 90, Name = "Stepper 1 Stepper Delay" },
                    new() { ModbusAddress = 40072, Value = 0, Name = "Stepper 2 Start Position" },
                    new() { ModbusAddress = 40073, Value = 90, Name = "Stepper 2 Stepper Delay" }
                },
                ModelOverrides = new List<TtModelRegisterDefaults>
                {
                    new()
                    {
                        // This override has no Refrigerant, so the first pass of
                        // GetMatchingOverrides yields it for this model whatever refrigerant is
                        // passed, including none. Its three entries do not collide with any global
                        // address.
                        Model = "TTS300",
                        Registers = new List<TtRegisterDefaultEntry>
                        {
                            new()
                            {
                                // The second override also defines 42037 and 42039 with different
                                // values. Because the two overrides name different models, each
                                // model keeps its own values and neither overwrites the other.
                                ModbusAddress = 42037,
                                Value = 18000,
                                Name = "Motor Minimum Speed",
                                Description = "CMS stable-running threshold."
                            },
                            new() { ModbusAddress = 42038, Value = 25000, Name = "Motor Speed Range" },
                            new() { ModbusAddress = 42039, Value = 5000, Name = "Start Speed" }
                        }
                    },
                    new()
                    {
                        Model = "TTH375",
                        Refrigerant = "R513A",
                        Registers = new List<TtRegisterDefaultEntry>
                        {
                            new()
                            {
                                // This override names both a model and a refrigerant, so it is
                                // yielded only in the second pass, and only when the caller's
                                // refrigerant name matches. Its entries at 40235 to 40238, 41813
                                // and 41979 replace the global entries at those addresses, Name
                                // and Description included. The remaining addresses are added as
                                // new entries.
                                ModbusAddress = 40233,
                                Value = 9500,
                                Name = "Maximum IGV Steps",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40234,
                                Value = 10500,
                                Name = "IGV Initialization Steps",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40235,
                                Value = 3810,
                                Name = "EXV #1 Max Steps",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40236,
                                Value = 3962,
                                Name = "EXV #1 Start Offset",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40237,
                                Value = 2500,
                                Name = "EXV #2 Max Steps",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40238,
                                Value = 2600,
                                Name = "EXV #2 Start Offset",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40249,
                                Value = 10000,
                                Name = "Run Status Indication Speed",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40251,
                                Value = 1,
                                Name = "Modbus Slave Address",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40252,
                                Value = 19200,
                                Name = "RS-485 Baud Rate",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40253,
                                Value = 0,
                                Name = "RS-485 Parity",
                                Description = "0 = None. Captured display value: None."
                            },
                            new()
                            {
                                ModbusAddress = 40254,
                                Value = 1,
                                Name = "RS-485 Stopbits",
                                Description = "1 = One stop bit. Captured display value: One."
                            },
                            new()
                            {
                                ModbusAddress = 40255,
                                Value = 38400,
                                Name = "RS-232 Baud Rate",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40256,
                                Value = 0,
                                Name = "RS-232 Parity",
                                Description = "0 = None. Captured display value: None."
                            },
                            new()
                            {
                                ModbusAddress = 40257,
                                Value = 1,
                                Name = "RS-232 Stopbits",
                                Description = "1 = One stop bit. Captured display value: One."
                            },
                            new()
                            {
                                ModbusAddress = 40258,
                                Value = 0,
                                Name = "RS-232 Handshake",
                                Description = "0 = None. Captured display value: None."
                            },
                            new()
                            {
                                ModbusAddress = 40296,
                                Value = 0,
                                Name = "Connected To",
                                Description = "Captured display value: RS-232."
                            },
                            new()
                            {
                                ModbusAddress = 40297,
                                Value = 0,
                                Name = "Control Write Privilege",
                                Description = "Captured display value: Disabled."
                            },
                            new()
                            {
                                ModbusAddress = 40330,
                                Value = 460,
                                Name = "Configured Voltage",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40389,
                                Value = 8704,
                                Name = "BMC Version Major/Minor",
                                Description = "Packed BMC version seed for 2.2.2843."
                            },
                            new()
                            {
                                ModbusAddress = 40390,
                                Value = 2843,
                                Name = "BMC Version Revision",
                                Description = "Packed BMC version seed for 2.2.2843."
                            },
                            new()
                            {
                                ModbusAddress = 40398,
                                Value = 10800,
                                Name = "Shutdown Speed",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40399,
                                Value = 20,
                                Name = "Shutdown Timer Setting",
                                Description = "Seconds. Captured display value: 20 s."
                            },
                            new()
                            {
                                ModbusAddress = 40404,
                                Value = 1086,
                                Name = "BMCC Serial Number Part 1",
                                Description = "Seed for captured BMCC/DSP serial 1086-60703-0."
                            },
                            new()
                            {
                                ModbusAddress = 40405,
                                Value = 60703,
                                Name = "BMCC Serial Number Part 2",
                                Description = "Seed for captured BMCC/DSP serial 1086-60703-0."
                            },
                            new()
                            {
                                ModbusAddress = 40406,
                                Value = 0,
                                Name = "BMCC Serial Number Part 3",
                                Description = "Seed for captured BMCC/DSP serial 1086-60703-0."
                            },
                            new()
                            {
                                ModbusAddress = 40410,
                                Value = 314,
                                Name = "Software Part Number Major",
                                Description = "Seed for software part number 3141630."
                            },
                            new()
                            {
                                ModbusAddress = 40411,
                                Value = 1630,
                                Name = "Software Part Number Minor",
                                Description = "Seed for software part number 3141630."
                            },
                            new()
                            {
                                ModbusAddress = 40412,
                                Value = 443,
                                Name = "Configuration Revision",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40413,
                                Value = 35592,
                                Name = "Compressor Model and Refrigerant",
                                Description = "TTH375 R513A model/refrigerant identity."
                            },
                            new()
                            {
                                ModbusAddress = 40414,
                                Value = 30,
                                Name = "Shutdown Timer Max Limit",
                                Description = "Seconds. Captured display value: 30 s."
                            },
                            new()
                            {
                                ModbusAddress = 40416,
                                Value = 0,
                                Name = "Controlled Assist Shutdown on Interlock Open",
                                Description = "Captured display value: False."
                            },
                            new()
                            {
                                ModbusAddress = 40417,
                                Value = 0,
                                Name = "Reset Fault Demand Count",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40418,
                                Value = 5,
                                Name = "Reset Fault Demand Setting",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40422,
                                Value = 0,
                                Name = "Suction Superheat Fault Delay",
                                Description = "Seconds. Captured display value: 0 s."
                            },
                            new()
                            {
                                ModbusAddress = 40423,
                                Value = 180,
                                Name = "Start-up High Suction Superheat Fault Delay Timer Setting",
                                Description = "Seconds. Captured display value: 3 m 0 s."
                            },
                            new()
                            {
                                ModbusAddress = 40525,
                                Value = 23829,
                                Name = "Low Lift Choke Coefficient A",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40526,
                                Value = 6589,
                                Name = "Low Lift Choke Coefficient B",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40527,
                                Value = 64684,
                                Name = "Low Lift Choke Coefficient C",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40528,
                                Value = 32,
                                Name = "Low Lift Choke Coefficient D",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 40529,
                                Value = 5601,
                                Name = "Low Lift Demand Power Coefficient A",
                                Description = "Scaled seed for captured display value 0.56010."
                            },
                            new()
                            {
                                ModbusAddress = 40530,
                                Value = 2594,
                                Name = "Low Lift Demand Power Coefficient B",
                                Description = "Scaled seed for captured display value 0.25940."
                            },
                            new()
                            {
                                ModbusAddress = 40531,
                                Value = 0,
                                Name = "Enable Low Lift Configuration",
                                Description = "0 = Standard Lift. Captured display value: False."
                            },
                            new()
                            {
                                ModbusAddress = 41812,
                                Value = 1,
                                Name = "Skip IGV Initialization on Fault",
                                Description = "Captured display value: True."
                            },
                            new()
                            {
                                ModbusAddress = 41813,
                                Value = 2,
                                Name = "Fast Restart Configuration",
                                Description = "Captured display value: IGV Only."
                            },
                            new()
                            {
                                ModbusAddress = 41814,
                                Value = 1,
                                Name = "Open IGV to Start Position after Initialization",
                                Description = "Captured display value: True."
                            },
                            new()
                            {
                                ModbusAddress = 41817,
                                Value = 2804,
                                Name = "Minimum Motor Current",
                                Description = "Scaled seed for captured display value 28.04 A."
                            },
                            new()
                            {
                                ModbusAddress = 41818,
                                Value = 2000,
                                Name = "Start Speed Offset",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 41819,
                                Value = 900,
                                Name = "Part Vane Speed Compensation",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 41820,
                                Value = 1000,
                                Name = "Minimum Start Speed Percentage",
                                Description = "Scaled seed for captured display value 10.00%."
                            },
                            new()
                            {
                                ModbusAddress = 41821,
                                Value = 5000,
                                Name = "Motor Start IGV Percentage",
                                Description = "Scaled seed for captured display value 50.00%."
                            },
                            new()
                            {
                                ModbusAddress = 41822,
                                Value = 5,
                                Name = "Motor Ramp-Up Increment",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 41897,
                                Value = 12,
                                Name = "Inverter Switching Frequency",
                                Description = "Captured display value: 12 kHz."
                            },
                            new()
                            {
                                ModbusAddress = 41979,
                                Value = 60,
                                Name = "SCR Mains Frequency",
                                Description = "Captured display value: 60 Hz."
                            },
                            new()
                            {
                                ModbusAddress = 41997,
                                Value = 4096,
                                Name = "Calibration Steps per Increment",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 41998,
                                Value = 2,
                                Name = "Calibration Cycles",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42003,
                                Value = 43000,
                                Name = "Maximum System Speed",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42009,
                                Value = 3800,
                                Name = "Motor Speed Damping Ramp On",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42010,
                                Value = 6997,
                                Name = "Motor Speed Damping Ramp Off",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42027,
                                Value = 300,
                                Name = "Surge Recovery/Prevention Orbit Limit",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42028,
                                Value = 400,
                                Name = "Surge Warning Orbit Limit",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42030,
                                Value = 4205,
                                Name = "Envelope Coefficient A",
                                Description = "Scaled seed for captured display value 0.42050."
                            },
                            new()
                            {
                                ModbusAddress = 42031,
                                Value = 2292,
                                Name = "Envelope Coefficient B",
                                Description = "Scaled seed for captured display value 0.22920."
                            },
                            new()
                            {
                                ModbusAddress = 42032,
                                Value = 118,
                                Name = "Back EMF",
                                Description = "Scaled seed for captured display value 0.118."
                            },
                            new()
                            {
                                ModbusAddress = 42033,
                                Value = 50,
                                Name = "Part-Vane Speed Gain",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42034,
                                Value = 1,
                                Name = "Surge Offset",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42035,
                                Value = 0,
                                Name = "Hot Gas Bypass Gain",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42036,
                                Value = 30000,
                                Name = "IGV Gain",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42037,
                                Value = 9000,
                                Name = "Minimum Operating Speed",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42039,
                                Value = 12000,
                                Name = "Start Speed",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42044,
                                Value = 17152,
                                Name = "CC Version Major/Minor",
                                Description = "Packed CC version seed for 4.3.0."
                            },
                            new()
                            {
                                ModbusAddress = 42045,
                                Value = 0,
                                Name = "CC Version Revision",
                                Description = "Packed CC version seed for 4.3.0."
                            },
                            new()
                            {
                                ModbusAddress = 42046,
                                Value = 0,
                                Name = "Minimum IGV Steps",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42047,
                                Value = 0,
                                Name = "EXV #1 Min Steps",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42048,
                                Value = 0,
                                Name = "EXV #2 Min Steps",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42049,
                                Value = 0,
                                Name = "Analog Output Offset",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42050,
                                Value = 24586,
                                Name = "Surge Coefficient A",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42051,
                                Value = 2145,
                                Name = "Surge Coefficient B",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42052,
                                Value = 0,
                                Name = "Surge Coefficient C",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42053,
                                Value = 0,
                                Name = "Surge Coefficient D",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42054,
                                Value = 65092,
                                Name = "Choke Coefficient A",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42055,
                                Value = 22087,
                                Name = "Choke Coefficient B",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42056,
                                Value = 61532,
                                Name = "Choke Coefficient C",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42057,
                                Value = 240,
                                Name = "Choke Coefficient D",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42058,
                                Value = 65425,
                                Name = "IGV Coefficient A",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42059,
                                Value = 141,
                                Name = "IGV Coefficient B",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42061,
                                Value = 9500,
                                Name = "IGV Start Position",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            },
                            new()
                            {
                                ModbusAddress = 42063,
                                Value = 1,
                                Name = "Cooling Split Mode",
                                Description = "Captured display value: Split (Dual)."
                            },
                            new()
                            {
                                ModbusAddress = 42066,
                                Value = 7000,
                                Name = "Low Speed Acceleration Threshold",
                                Description = "Captured from TT_full_load.csv, SMT 3.6.2 TTH375 R513A."
                            }
                        }
                    }
                }
            };
        }
    }

    /// <summary>
    /// Root object of the JSON file. Both lists may be missing or null after deserialization, and
    /// every reader of this type in the class substitutes an empty list in that case.
    /// </summary>
    public sealed class TtRegisterDefaultsConfiguration
    {
        /// <summary>
        /// Base set of entries, applied before any override. Addresses here should be unique, since
        /// a repeated address keeps only its last entry.
        /// </summary>
        public List<TtRegisterDefaultEntry>? GlobalRegisters { get; set; }

        /// <summary>
        /// Searched by model and refrigerant on each call. Every matching entry is applied in list
        /// order, not just the first match.
        /// </summary>
        public List<TtModelRegisterDefaults>? ModelOverrides { get; set; }
    }

    /// <summary>
    /// One override block. Its entries replace global entries at the same address when Model
    /// matches the requested model, ignoring case, and Refrigerant is either blank or matches the
    /// requested refrigerant's name.
    /// </summary>
    public sealed class TtModelRegisterDefaults
    {
        /// <summary>
        /// Starts as an empty string, so an override with no Model in the file never matches, since
        /// blank requested models are rejected before matching.
        /// </summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// Null, empty or whitespace means this override applies to the model for any refrigerant.
        /// Otherwise it must equal the enum member's name, ignoring case.
        /// </summary>
        public string? Refrigerant { get; set; }

        /// <summary>
        /// A null list is treated as empty, so the override block is harmless but applies nothing.
        /// </summary>
        public List<TtRegisterDefaultEntry>? Registers { get; set; }
    }

    /// <summary>
    /// One register default. Entries are compared and replaced only by ModbusAddress; Name and
    /// Description travel with whichever entry wins.
    /// </summary>
    public sealed class TtRegisterDefaultEntry
    {
        /// <summary>
        /// Used as the merge key and the sort key. No range check is made here, so any int in the
        /// file is accepted and passed through.
        /// </summary>
        public int ModbusAddress { get; set; }

        /// <summary>
        /// Typed as ushort to hold one 16-bit register value, 0 to 65535. A larger or negative
        /// number in the file causes the whole file to fall back to the built-in defaults.
        /// </summary>
        public ushort Value { get; set; }

        /// <summary>
        /// Defaults to empty when absent from the file; the merge never reads it.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Optional free text. Null is kept as null and is written out as null when the defaults
        /// file is generated.
        /// </summary>
        public string? Description { get; set; }
    }
}
