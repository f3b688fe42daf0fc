/*
 * Packs a project's compressor behavior tables, simulation configuration and CSV inputs into a
 * portable environment, and later turns that snapshot back into active runtime state. Capture
 * reads the loader's configuration and the resolved table files into the environment. Validate
 * reports what would make the environment unusable. Restore rejects errors, writes embedded
 * content to content-addressed files under the configuration directory, points the configuration
 * at them and hands it to the loader. Restore also fills the static asset and selection lists that
 * Find, RequiresEmbeddedTable and the two table-update methods read and change afterwards.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public static class ProjectPortableEnvironment
{
    /// <summary>
    /// Active embedded assets. Null means no portable project is active, which makes
    /// RequiresEmbeddedTable false and Find return null.
    /// </summary>
    private static IReadOnlyList<ProjectBehaviorAsset>? _assets;
    /// <summary>
    /// Copy of the restored project's compressor selections, read only by RequiresEmbeddedTable.
    /// </summary>
    private static IReadOnlyList<CompressorSelectionSettings>? _selections;

    public static IReadOnlyList<ProjectBehaviorAsset>? ActiveAssets => _assets;
    public static string SourceProjectPath { get; private set; } = string.Empty;
    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters; used both as a
    /// checksum and as a content-addressed file name.
    /// </summary>
    public static string Digest(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    public static CompressorBehaviorIdentity Identity(CompressorSelectionSettings selection)
    {
        // A lift mode that fails to parse leaves lift at the enum's default value instead of
        // failing, so any selection still yields an identity.
        Enum.TryParse<CompressorLiftMode>(selection.LiftMode, true, out var lift);
        return CompressorBehaviorIdentity.Create(selection.CompressorType, selection.SelectedModel, selection.SelectedRefrigerant, lift,
            selection.ConfiguredVoltage, selection.FrequencyHz);
    }

    /// <summary>
    /// True only when a project is active and a restored selection with this identity has exactly
    /// the given table source mode; a null number matches any compressor, and unparsable source
    /// mode text never matches.
    /// </summary>
    public static bool RequiresEmbeddedTable(CompressorBehaviorIdentity identity, CompressorBehaviorTableSourceMode mode, int? number) =>
        _assets != null && _selections?.Any(s => (!number.HasValue || s.CompressorNumber == number.Value) && Identity(s) == identity &&
            Enum.TryParse<CompressorBehaviorTableSourceMode>(s.BehaviorTableSourceMode, true, out var source) && source == mode) == true;

    /// <summary>
    /// Case-sensitive exact match on the two spellings; a null mode does not match.
    /// </summary>
    public static bool UsesStateBased(ProjectEquipmentEnvironment environment) =>
        environment.SimulationMode is "state-based" or "statebased";
    public static ProjectBehaviorAsset? Find(CompressorBehaviorIdentity identity, CompressorBehaviorTableSourceMode? mode = null, int? compressorNumber = null)
    {
        // Lazy query, evaluated again by each FirstOrDefault below.
        var candidates = _assets?.Where(a => a.Identity == identity && (mode == null || a.SourceMode == mode.Value));
        // Fallback order: the asset for this compressor, then a shared asset with no compressor
        // number, then any candidate but only when no number was asked for. Example: asking for C2
        // when a C1 asset and a shared asset exist returns the shared one; if only the C1 asset
        // exists it returns null.
        return (compressorNumber.HasValue ? candidates?.FirstOrDefault(a => a.CompressorNumber == compressorNumber.Value) : null)
            ?? candidates?.FirstOrDefault(a => a.CompressorNumber == null)
            ?? (compressorNumber.HasValue ? null : candidates?.FirstOrDefault());
    }

    public static void UpdateEditedTable(CompressorBehaviorIdentity identity, CompressorBehaviorTableSourceMode mode, string json, int? compressorNumber = null)
    {
        // Signalled on every call, even when no asset ends up matching.
        PreparedSystemRevision.Changed();
        // A new list holding the same asset objects, so table changes to existing assets show
        // through the old list too; the reassignment at the end makes _assets non-null even when
        // no project was restored.
        var list = _assets?.ToList() ?? new();
        if (compressorNumber is { })
        {
            var asset = list.FirstOrDefault(a => a.Identity == identity && a.SourceMode == mode && a.CompressorNumber == compressorNumber.Value);
            if (asset == null)
            {
                // A per-compressor asset is created on the first edit, with its model profile
                // resolved for that compressor number.
                asset = new ProjectBehaviorAsset
                {
                    Identity = identity,
                    SourceMode = mode,
                    CompressorNumber = compressorNumber.Value,
                    ModelProfile = new CompressorModelProfileService().Resolve(identity, compressorNumber.Value).Profile
                };
                list.Add(asset);
            }

            asset.TableJson = json;
            // The checksum is recomputed with the JSON so Validate's checksum comparison keeps
            // passing.
            asset.TableSha256 = Digest(json);
        }
        else
        {
            // Without a compressor number every asset with this identity and mode is overwritten,
            // per-compressor ones included, and nothing is created when none match.
            foreach (var asset in list.Where(a => a.SourceMode == mode && a.Identity == identity))
            {
                asset.TableJson = json;
                asset.TableSha256 = Digest(json);
            }
        }
        _assets = list;
    }

    /// <summary>
    /// Example: compressor 3 in SelectedModel mode gives
    /// ProjectAssets/Edits/C3-SelectedModel-&lt;digest of the identity text&gt;.json under the
    /// configuration directory.
    /// </summary>
    public static string EditTablePath(CompressorBehaviorIdentity identity, CompressorBehaviorTableSourceMode mode, int compressorNumber) =>
        Path.Combine(ConfigPaths.Dir, "ProjectAssets", "Edits", $"C{compressorNumber}-{mode}-{Digest(identity.ToString())}.json");

    public static void UpdateSharedModelTable(CompressorBehaviorIdentity identity, string json)
    {
        PreparedSystemRevision.Changed();
        // Assets are matched by the file they would save to rather than by identity, so every
        // SelectedModel asset whose identity maps to the same save path, compared
        // case-insensitively, receives the new table.
        var target = CompressorBehaviorTableResolver.GetPreferredSavePath(identity);
        var checksum = Digest(json);
        // Assets are changed in place; with no active assets nothing happens.
        foreach (var asset in _assets ?? [])
            if (asset.SourceMode == CompressorBehaviorTableSourceMode.SelectedModel &&
                string.Equals(CompressorBehaviorTableResolver.GetPreferredSavePath(asset.Identity), target, StringComparison.OrdinalIgnoreCase))
            {
                asset.TableJson = json;
                asset.TableSha256 = checksum;
            }
    }

    public static string Materialize(string content, string extension)
    {
        var dir = Path.Combine(ConfigPaths.Dir, "ProjectAssets"); Directory.CreateDirectory(dir);
        // The file name is the content hash, so identical content always maps to the same file and
        // different content gets a different file.
        var path = Path.Combine(dir, Digest(content) + extension);
        // Rewrites only when the file is absent or its text hashes differently, writing UTF-8
        // without a byte order mark.
        if (!File.Exists(path) || Digest(File.ReadAllText(path)) != Digest(content)) File.WriteAllText(path, content, new UTF8Encoding(false));
        return path;
    }

    public static void Capture(ProjectEquipmentEnvironment environment, SimulationSettingsLoader loader)
    {
        // The value stored in the environment is the one returned here; later edits such as the
        // AutoTrain change below apply to it.
        var configuration = ProjectSystemDesignService.Copy(loader.LoadSimulationConfiguration(false));
        environment.SimulationConfiguration = configuration;
        // The asset list is rebuilt from scratch on every capture.
        environment.BehaviorAssets = [];
        foreach (var selection in environment.Compressors)
        {
            Enum.TryParse<CompressorLiftMode>(selection.LiftMode, true, out var lift);
            // A source mode that fails to parse falls back to the enum default, and that default
            // is what the asset records.
            Enum.TryParse<CompressorBehaviorTableSourceMode>(selection.BehaviorTableSourceMode, true, out var mode);
            var identity = CompressorBehaviorIdentity.Create(selection.CompressorType, selection.SelectedModel,
                selection.SelectedRefrigerant, lift, selection.ConfiguredVoltage, selection.FrequencyHz);
            var resolution = new CompressorBehaviorTableResolver().Resolve(identity,
                configuration.StateBasedSimulation?.TrainedTablesPath, mode,
                selection.CompressorNumber);
            // A missing table still becomes an asset with null JSON and an empty checksum; for
            // state-based projects Validate then reports the selection unless another matching
            // asset has JSON.
            var json = resolution.Exists ? File.ReadAllText(resolution.TablePath) : null;
            environment.BehaviorAssets.Add(new ProjectBehaviorAsset
            {
                CompressorNumber = selection.CompressorNumber,
                Identity = identity,
                SourceMode = mode,
                TableJson = json,
                TableSha256 = json == null ? string.Empty : Digest(json),
                ModelProfile = ProjectSystemDesignService.Copy(new CompressorModelProfileService()
                    .Resolve(identity, selection.CompressorNumber).Profile)
            });
            // Active assets for the same compressor and identity but another source mode are
            // carried over, so tables edited for the other mode survive a re-save.
            foreach (var previous in _assets is null ? [] : _assets
                .Where(a => a.CompressorNumber == selection.CompressorNumber && a.Identity == identity && a.SourceMode != mode))
                environment.BehaviorAssets.Add(ProjectSystemDesignService.Copy(previous));
        }

        if (configuration.TableSimulation is { } table && !string.IsNullOrWhiteSpace(table.CsvFilePath))
        {
            var path = ResolveSourcePath(table.CsvFilePath);
            // A missing CSV is fatal only when playback is enabled or the mode is "table" (any
            // case); otherwise it is silently left out.
            if (File.Exists(path)) environment.TableSimulationCsv = File.ReadAllText(path);
            else if (table.Enabled || environment.SimulationMode.Equals("table", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Cannot make the project portable: simulation CSV is missing: " + path);
        }

        environment.TrainingCsvFiles.Clear();
        foreach (var file in configuration.StateBasedSimulation?.TrainingCsvFiles ?? new List<string>())
        {
            var path = ResolveSourcePath(file);
            // Keyed by the path string as configured, not the resolved path, because Restore looks
            // entries up by that same string; missing files are skipped.
            if (File.Exists(path)) environment.TrainingCsvFiles[file] = File.ReadAllText(path);
        }

        // Opening a portable project is not "load a table" work.
        if (configuration.StateBasedSimulation is { } state) state.AutoTrain = false;
    }

    /// <summary>
    /// Rooted paths pass through; relative ones resolve under ConfigPaths.Dir after a leading
    /// Configuration folder is dropped. Example: Configuration/Sim/run.csv becomes Sim/run.csv
    /// under that directory.
    /// </summary>
    private static string ResolveSourcePath(string path)
    {
        if (Path.IsPathRooted(path)) return path;
        var normalized = path.Replace('/', Path.DirectorySeparatorChar);
        if (normalized.StartsWith("Configuration" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            normalized = normalized[("Configuration".Length + 1)..];
        return Path.Combine(ConfigPaths.Dir, normalized);
    }

    /// <summary>
    /// Lazy iterator: checks run as the caller enumerates, and a null behavior list stops
    /// enumeration right after the runtime limit checks.
    /// </summary>
    public static IEnumerable<ProjectPackageDiagnostic> Validate(ProjectEquipmentEnvironment environment)
    {
        // A null limit list, or any limit that is null, non-finite, lacks an alert id or matches
        // no selected compressor by number and identity, yields a single error.
        if (environment.RuntimeLimits == null || environment.RuntimeLimits.Any(limit =>
                limit == null || !double.IsFinite(limit.Value) || string.IsNullOrWhiteSpace(limit.AlertId) ||
                !(environment.Compressors ?? new List<CompressorSelectionSettings>()).Any(s =>
                    s != null && s.CompressorNumber == limit.CompressorNumber && Identity(s) == limit.Identity)))
        {
            yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "InvalidPortableRuntimeLimit",
                "Saved runtime limits must contain finite values and match a selected compressor.");
        }
        else if (environment.RuntimeLimits
            .GroupBy(l => (l.CompressorNumber, l.AlertId, l.IsAlarmLimit)).Any(g => g.Count() > 1))
        {
            // Duplicates by compressor number, alert id and alarm flag are checked only when every
            // limit passed the first test.
            yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "InvalidPortableRuntimeLimit",
                "Saved runtime limits contain duplicate entries.");
        }
        // Projects without an asset list get a warning only in state-based mode, and every later
        // check, CSV playback included, is skipped.
        if (environment.BehaviorAssets == null)
        {
            if (UsesStateBased(environment))
                yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Warning, "LegacyBehaviorDependency",
                    "This older project has no embedded behavior snapshot. Review the local model data and save a complete project before activation.");
            yield break;
        }

        var selections = environment.Compressors ?? new List<CompressorSelectionSettings>();
        if (UsesStateBased(environment))
        {
            var state = environment.SimulationConfiguration?.StateBasedSimulation;
            if (state == null || !state.Enabled)
                yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "MissingPortableSimulationConfiguration",
                    "State-based simulation requires its saved enabled simulation configuration.");
            foreach (var selection in selections.Where(s => s != null))
            {
                var identity = Identity(selection);
                // Each selection needs an asset with table JSON that matches its identity and
                // parsed mode, either for its own compressor or shared; an unparsable mode is
                // always an error here.
                if (!Enum.TryParse<CompressorBehaviorTableSourceMode>(selection.BehaviorTableSourceMode, true, out var mode) ||
                    !environment.BehaviorAssets.Any(a => a != null && a.Identity == identity && a.SourceMode == mode &&
                        (a.CompressorNumber == null || a.CompressorNumber == selection.CompressorNumber) && a.TableJson != null))
                    yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "MissingPortableBehavior",
                        $"C{selection.CompressorNumber} {selection.SelectedModel}: the selected behavior table is not embedded. Save the prepared behavior before sharing; local tables will not be substituted.");
            }
        }
        foreach (var asset in environment.BehaviorAssets)
        {
            if (asset?.Identity == null) yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                    "InvalidPortableBehavior", "Embedded behavior identity is missing.");
            else
            {
                // At most one error per asset, because later checks overwrite the message: a
                // missing profile beats a checksum mismatch, which beats an out-of-project
                // compressor number. Numbers of zero or below count as outside.
                string? message = asset.CompressorNumber.HasValue && (asset.CompressorNumber.Value <= 0 ||
                    !selections.Any(c => c != null && c.CompressorNumber == asset.CompressorNumber.Value))
                    ? "Embedded behavior refers to a compressor outside this project." : null;
                if (asset.TableJson != null)
                {
                    if (Digest(asset.TableJson) != asset.TableSha256)
                        message = "Embedded behavior table checksum does not match.";
                    // Table content is parsed only when nothing else is already wrong.
                    if (message == null)
                        message = ValidateTable(asset.TableJson);
                }
                if (asset.ModelProfile == null) message = "Embedded compressor model profile is missing.";
                if (message != null) yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                        "InvalidPortableBehavior", message);
            }
        }

        // The same compressor number, identity and source mode appearing twice is an error; shared
        // assets group together under a null number.
        if (environment.BehaviorAssets.Where(a => a != null)
            .GroupBy(a => (a.CompressorNumber, a.Identity, a.SourceMode)).Any(g => g.Count() > 1))
        {
            yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "InvalidPortableBehavior", "Embedded behavior selections are duplicated.");
        }

        if (environment.SimulationConfiguration?.TableSimulation is { Enabled: true } &&
            environment.TableSimulationCsv == null)
        {
            yield return new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "MissingPortablePlayback", "Enabled CSV playback requires embedded CSV data.");
        }
    }

    public static string? ValidateTable(string json)
    {
        try
        {
            var tables = JsonSerializer.Deserialize<StateSimulationTableSet>(json);
            // IDLE and RUNNING must both exist and each hold at least one point.
            if (tables?.Tables == null || new[] { CompressorState.IDLE, CompressorState.RUNNING }.Any(state =>
                    !tables.Tables.TryGetValue(state, out var table) || table?.DataPoints is not { Count: > 0 }))
            {
                return "Embedded behavior requires usable IDLE and RUNNING state data.";
            }

            // Every point of every table must be finite and carry values; this also ensures the
            // RUNNING lookup below meets no null Values.
            if (tables.Tables.Values.Any(t => t?.DataPoints == null || t.DataPoints.Any(p =>
                    p == null || !double.IsFinite(p.Demand) || !double.IsFinite(p.TimeInState) ||
                    p.Values == null || p.Values.Count == 0 || p.Values.Values.Any(v => !double.IsFinite(v)))))
            {
                return "Embedded behavior contains missing or non-finite point data.";
            }

            if (tables.Tables[CompressorState.RUNNING].DataPoints.Any(p => !p.Values.ContainsKey("ActualPowerKW")))
                return "Embedded RUNNING behavior requires the compressor electrical power point ActualPowerKW.";

            return null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Only JSON and unsupported-type errors become messages; other exceptions reach the
            // caller.
            return "Embedded behavior table cannot be loaded by the simulation engine: " + ex.Message;
        }
    }

    public static void Restore(ProjectEquipmentEnvironment environment, SimulationSettingsLoader loader, string? projectPath = null)
    {
        // Warnings are ignored. Any error aborts before files are written or active state changes,
        // and the messages of all errors are joined with spaces.
        var errors = Validate(environment).Where(d => d.Severity == ProjectDiagnosticSeverity.Error).ToArray();
        if (errors.Length > 0)
            throw new InvalidDataException(string.Join(" ", errors.Select(d => d.Message)));

        var assets = environment.BehaviorAssets == null
            ? null : ProjectSystemDesignService.Copy(environment.BehaviorAssets);
        // Writes each embedded table to its content-addressed file; the returned path is not kept
        // here.
        foreach (var asset in assets ?? [])
            if (asset.TableJson != null) Materialize(asset.TableJson, ".json");

        var configuration = environment.SimulationConfiguration == null
            ? null : ProjectSystemDesignService.Copy(environment.SimulationConfiguration);
        // Playback is pointed at the materialized CSV only when CSV data was embedded; otherwise
        // the saved path stays.
        if (configuration?.TableSimulation is { } table && environment.TableSimulationCsv is { } csv)
            table.CsvFilePath = Materialize(csv, ".csv");

        if (configuration?.StateBasedSimulation is { } state)
        {
            // Never automatically replace the embedded behavior during project load.
            if (assets != null) state.AutoTrain = false;
            // Training paths with embedded content are swapped for materialized files, using the
            // original path string as key; the others stay as saved.
            state.TrainingCsvFiles = state.TrainingCsvFiles.Select(path =>
                environment.TrainingCsvFiles.TryGetValue(path, out var csv) ? Materialize(csv, ".csv") : path).ToList();
        }

        // The loader receives the configuration, possibly null, before the static asset and
        // selection state is replaced.
        loader.UseProjectConfiguration(configuration);
        _assets = assets;
        _selections = ProjectSystemDesignService.Copy(environment.Compressors);
        SourceProjectPath = projectPath ?? string.Empty;
    }
}
