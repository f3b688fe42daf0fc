/*
 * Picks which behavior table JSON file a compressor selection should use, and builds the paths
 * used to save and list such tables. Resolve first consults the portable project environment. A
 * table embedded in the opened project beats local files, and a project that requires an embedded
 * table but lacks one gets an empty result rather than local data. Otherwise ResolveLibrary probes
 * per-model folders under BehaviorModels in priority order or, in global-fallback mode, a chain of
 * type-wide trained-state tables. Each result carries the level it matched and the warnings
 * gathered along the way.
 */
namespace TelteRex.Services;

using System.IO;
using TelteRex.Models;

public sealed class CompressorBehaviorTableResolver
{
    /// <summary>
    /// Folder under ConfigPaths.Dir that holds one subfolder per compressor type, each holding one
    /// folder per model/refrigerant, lift or series.
    /// </summary>
    private const string BehaviorModelsDirectoryName = "BehaviorModels";
    private const string BehaviorTableFileName = "behavior-table.json";

    public CompressorBehaviorTableResolution Resolve(
        CompressorBehaviorIdentity identity,
        string configuredFallbackPath = null,
        CompressorBehaviorTableSourceMode sourceMode = CompressorBehaviorTableSourceMode.SelectedModel,
        int? compressorNumber = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // A non-null result means the project has an entry for this selection even when its
        // TableJson is null, and in that case local tables are never consulted.
        var embedded = ProjectPortableEnvironment.Find(identity, sourceMode, compressorNumber);
        if (embedded is not null)
        {
            // When the local file at the preferred save path already holds the embedded JSON
            // character for character, that local path is returned and nothing has to be
            // materialized. This shortcut applies only in SelectedModel mode.
            var savePath = GetPreferredSavePath(identity);
            if (sourceMode == CompressorBehaviorTableSourceMode.SelectedModel
                && embedded.TableJson is not null
                && MatchesEmbeddedTable(savePath, embedded.TableJson))
            {
                // LowLift selections report ExactModelRefrigerantLift; every other lift mode
                // reports ExactModelRefrigerant.
                return new CompressorBehaviorTableResolution
                {
                    Identity = identity,
                    SourceMode = sourceMode,
                    TablePath = savePath,
                    Level = identity.LiftMode == CompressorLiftMode.LowLift
                        ? CompressorBehaviorTableResolutionLevel.ExactModelRefrigerantLift
                        : CompressorBehaviorTableResolutionLevel.ExactModelRefrigerant,
                    IsFallback = false,
                    IsEmbeddedProject = true,
                    ProjectFileName = Path.GetFileName(ProjectPortableEnvironment.SourceProjectPath),
                    ContentSha256 = embedded.TableSha256
                };
            }
            // Otherwise the embedded JSON goes to Materialize and the path it returns is used.
            // With no JSON, TablePath stays null, Level is None and a warning explains that no
            // local table was tried.
            return new CompressorBehaviorTableResolution
            {
                Identity = identity,
                SourceMode = sourceMode,
                TablePath = embedded.TableJson is null ? null : ProjectPortableEnvironment.Materialize(embedded.TableJson, ".json"),
                Level = embedded.TableJson is null
                    ? CompressorBehaviorTableResolutionLevel.None
                    : CompressorBehaviorTableResolutionLevel.EmbeddedProject,
                IsFallback = false,
                IsEmbeddedProject = true,
                ProjectFileName = Path.GetFileName(ProjectPortableEnvironment.SourceProjectPath),
                ContentSha256 = embedded.TableSha256,
                Warnings = embedded.TableJson is null
                    ? ["The saved project had no behavior table for this selection; local tables were not substituted."]
                    : []
            };
        }

        // No embedded entry was found, but the project still demands one for this selection. The
        // result has no path and leaves Level at its default, so the local library is not
        // searched.
        if (ProjectPortableEnvironment.RequiresEmbeddedTable(identity, sourceMode, compressorNumber))
        {
            return new CompressorBehaviorTableResolution
            {
                Identity = identity,
                SourceMode = sourceMode,
                Warnings = ["The saved selection has no matching embedded behavior. Local model data was not substituted."]
            };
        }

        return ResolveLibrary(identity, configuredFallbackPath, sourceMode);
    }

    internal CompressorBehaviorTableResolution ResolveLibrary(
        CompressorBehaviorIdentity identity,
        string configuredFallbackPath,
        CompressorBehaviorTableSourceMode sourceMode)
    {
        var warnings = new List<string>();
        // GlobalFallback mode never looks at per-model folders. The bypass warning becomes the
        // first entry of the list that ResolveGlobalFallback keeps appending to.
        if (sourceMode == CompressorBehaviorTableSourceMode.GlobalFallback)
        {
            warnings.Add($"Selected model behavior table bypassed for {identity.BehaviorKey}; global fallback source is selected.");
            return ResolveGlobalFallback(identity, configuredFallbackPath, warnings, sourceMode);
        }

        // The candidates come in priority order and the first existing file wins. An unknown model
        // or refrigerant yields only the series or type folder candidate.
        foreach (var candidate in GetSelectedModelBehaviorTableCandidates(identity))
        {
            if (!File.Exists(candidate.Path))
            {
                continue;
            }

            // Series and type-folder matches are marked as fallbacks; exact matches, with or
            // without lift, are not.
            return new CompressorBehaviorTableResolution
            {
                Identity = identity,
                TablePath = candidate.Path,
                Level = candidate.Level,
                SourceMode = sourceMode,
                IsFallback = candidate.Level is CompressorBehaviorTableResolutionLevel.CompressorType or CompressorBehaviorTableResolutionLevel.Series,
                Warnings = warnings
            };
        }

        // Nothing matched, so Level is None with IsFallback false. A failed global fallback also
        // ends at None but has IsFallback true, which tells the two apart.
        warnings.Add($"No exact model/refrigerant behavior-table.json found for {identity.BehaviorKey}.");
        return new CompressorBehaviorTableResolution
        {
            Identity = identity,
            Level = CompressorBehaviorTableResolutionLevel.None,
            SourceMode = sourceMode,
            IsFallback = false,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Compares the file text with the embedded JSON by exact ordinal equality, so any whitespace
    /// or line-ending difference counts as a mismatch. A missing file, or an I/O or access error,
    /// yields false instead of throwing.
    /// </summary>
    private static bool MatchesEmbeddedTable(string path, string json)
    {
        try
        {
            return File.Exists(path) && string.Equals(File.ReadAllText(path), json, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static CompressorBehaviorTableResolution ResolveGlobalFallback(
        CompressorBehaviorIdentity identity,
        string configuredFallbackPath,
        List<string> warnings,
        CompressorBehaviorTableSourceMode sourceMode)
    {
        // Tries three sources in order and stops at the first existing file: the path from
        // GetGlobalFallbackTablePath, then the legacy ConfigPaths location, then the caller's
        // configured path. Each miss adds a warning, so a result found at the configured path also
        // carries the earlier not-found messages.
        var legacyRootPath = GetGlobalFallbackTablePath(identity.CompressorType);
        if (File.Exists(legacyRootPath))
        {
            return new CompressorBehaviorTableResolution
            {
                Identity = identity,
                TablePath = legacyRootPath,
                Level = CompressorBehaviorTableResolutionLevel.LegacyType,
                SourceMode = sourceMode,
                IsFallback = true,
                Warnings = warnings
            };
        }

        warnings.Add($"Global fallback behavior table was not found: {legacyRootPath}");

        var legacyConfigurationPath = GetLegacyGlobalFallbackTablePath(identity.CompressorType);
        // The PathsEqual checks stop one file that two sources map to from being probed or
        // reported twice. If both legacy paths are the same, the second probe and its warning are
        // skipped.
        if (!PathsEqual(legacyConfigurationPath, legacyRootPath) && File.Exists(legacyConfigurationPath))
        {
            warnings.Add("Using legacy root Configuration fallback table.");
            return new CompressorBehaviorTableResolution
            {
                Identity = identity,
                TablePath = legacyConfigurationPath,
                Level = CompressorBehaviorTableResolutionLevel.LegacyType,
                SourceMode = sourceMode,
                IsFallback = true,
                Warnings = warnings
            };
        }

        if (!PathsEqual(legacyConfigurationPath, legacyRootPath))
        {
            warnings.Add($"Legacy root fallback table was not found: {legacyConfigurationPath}");
        }

        var configuredPath = ResolveConfiguredFallbackPath(configuredFallbackPath);
        // The blank check must come first: PathsEqual calls Path.GetFullPath, which throws on
        // null, and ResolveConfiguredFallbackPath returns null for a blank setting. A configured
        // path equal to either earlier path was already probed, so it is ignored here.
        if (!string.IsNullOrWhiteSpace(configuredPath)
            && !PathsEqual(configuredPath, legacyConfigurationPath)
            && !PathsEqual(configuredPath, legacyRootPath)
            && File.Exists(configuredPath))
        {
            warnings.Add("Using configured trained-tables fallback path.");
            return new CompressorBehaviorTableResolution
            {
                Identity = identity,
                TablePath = configuredPath,
                Level = CompressorBehaviorTableResolutionLevel.ConfiguredFallback,
                SourceMode = sourceMode,
                IsFallback = true,
                Warnings = warnings
            };
        }

        if (!string.IsNullOrWhiteSpace(configuredPath)
            && !PathsEqual(configuredPath, legacyConfigurationPath)
            && !PathsEqual(configuredPath, legacyRootPath))
        {
            warnings.Add($"Configured behavior table fallback was not found: {configuredPath}");
        }

        // All sources missed. IsFallback stays true here, with Level None and TablePath unset.
        return new CompressorBehaviorTableResolution
        {
            Identity = identity,
            Level = CompressorBehaviorTableResolutionLevel.None,
            SourceMode = sourceMode,
            IsFallback = true,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Lists each behavior-table.json found recursively under BehaviorModels, with a level inferred
    /// from its folder. It then adds the TT and VT global fallback files that exist and are not
    /// already listed. The result sorts by the numeric order of the level enum, then by relative
    /// path ignoring case.
    /// </summary>
    public IReadOnlyList<CompressorBehaviorTableDescriptor> EnumerateAvailableTables()
    {
        var results = new List<CompressorBehaviorTableDescriptor>();
        var behaviorRoot = Path.Combine(ConfigPaths.Dir, BehaviorModelsDirectoryName);
        if (Directory.Exists(behaviorRoot))
        {
            foreach (var path in Directory.EnumerateFiles(behaviorRoot, BehaviorTableFileName, SearchOption.AllDirectories))
            {
                results.Add(new CompressorBehaviorTableDescriptor
                {
                    TablePath = path,
                    RelativePath = Path.GetRelativePath(ConfigPaths.Dir, path),
                    Level = InferBehaviorModelLevel(behaviorRoot, path)
                });
            }
        }

        foreach (var compressorType in new[] { "TT", "VT" })
        {
            foreach (var fallbackPath in GetGlobalFallbackCandidatePaths(compressorType))
            {
                if (!File.Exists(fallbackPath) || results.Any(result => PathsEqual(result.TablePath, fallbackPath)))
                {
                    continue;
                }

                results.Add(new CompressorBehaviorTableDescriptor
                {
                    TablePath = fallbackPath,
                    RelativePath = Path.GetRelativePath(ConfigPaths.Dir, fallbackPath),
                    Level = CompressorBehaviorTableResolutionLevel.LegacyType
                });
            }
        }

        return results
            .OrderBy(item => item.Level)
            .ThenBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// For every identity this path is one of the candidates that
    /// GetSelectedModelBehaviorTableCandidates yields, so a table saved here is found again by
    /// ResolveLibrary.
    /// </summary>
    public static string GetPreferredSavePath(CompressorBehaviorIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return Path.Combine(GetPreferredSaveDirectory(identity), BehaviorTableFileName);
    }

    /// <summary>
    /// Builds BehaviorModels/{type}/{folder}. For example, type TT, model M1 and refrigerant R1
    /// give TT/M1_R1, or TT/M1_R1_LowLift for LowLift; any other lift mode gets no suffix. If the
    /// model or refrigerant is unknown, the folder becomes the series (e.g. TT/S), or the type
    /// itself (TT/TT) when the series is unknown too.
    /// </summary>
    public static string GetPreferredSaveDirectory(CompressorBehaviorIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var typeRoot = Path.Combine(ConfigPaths.Dir, BehaviorModelsDirectoryName, SafePathSegment(identity.CompressorType));
        var model = SafePathSegment(identity.Model);
        var refrigerant = SafePathSegment(identity.Refrigerant);
        var seriesName = identity.LiftMode == CompressorLiftMode.LowLift
            ? $"{model}_{refrigerant}_{SafePathSegment(identity.LiftMode.ToString())}"
            : $"{model}_{refrigerant}";

        if (IsUnknown(identity.Model) || IsUnknown(identity.Refrigerant))
        {
            seriesName = IsUnknown(identity.Series)
                ? SafePathSegment(identity.CompressorType)
                : SafePathSegment(identity.Series);
        }

        return Path.Combine(typeRoot, seriesName);
    }

    /// <summary>
    /// For a known model and refrigerant this yields one candidate in Standard lift and two for any
    /// other lift mode: the lift folder, then the plain model_refrigerant folder. Because the
    /// sequence is lazy, ResolveLibrary stops building candidates once a file is found.
    /// </summary>
    private static IEnumerable<BehaviorTableCandidate> GetSelectedModelBehaviorTableCandidates(CompressorBehaviorIdentity identity)
    {
        var typeRoot = Path.Combine(ConfigPaths.Dir, BehaviorModelsDirectoryName, SafePathSegment(identity.CompressorType));
        var model = SafePathSegment(identity.Model);
        var refrigerant = SafePathSegment(identity.Refrigerant);
        var liftMode = SafePathSegment(identity.LiftMode.ToString());

        if (!IsUnknown(identity.Model)
            && !IsUnknown(identity.Refrigerant)
            && identity.LiftMode == CompressorLiftMode.Standard)
        {
            yield return new BehaviorTableCandidate(
                GetPreferredSavePath(identity),
                CompressorBehaviorTableResolutionLevel.ExactModelRefrigerant);
        }

        if (!IsUnknown(identity.Model)
            && !IsUnknown(identity.Refrigerant)
            && identity.LiftMode != CompressorLiftMode.Standard)
        {
            yield return new BehaviorTableCandidate(
                Path.Combine(typeRoot, $"{model}_{refrigerant}_{liftMode}", BehaviorTableFileName),
                CompressorBehaviorTableResolutionLevel.ExactModelRefrigerantLift);
        }

        // A lift-specific selection falls back to the plain model/refrigerant table, which is
        // still reported as an exact match rather than a fallback.
        if (!IsUnknown(identity.Model)
            && !IsUnknown(identity.Refrigerant)
            && identity.LiftMode != CompressorLiftMode.Standard)
        {
            yield return new BehaviorTableCandidate(
                Path.Combine(typeRoot, $"{model}_{refrigerant}", BehaviorTableFileName),
                CompressorBehaviorTableResolutionLevel.ExactModelRefrigerant);
        }

        if (IsUnknown(identity.Model) || IsUnknown(identity.Refrigerant))
        {
            yield return new BehaviorTableCandidate(
                GetPreferredSavePath(identity),
                IsUnknown(identity.Series)
                    ? CompressorBehaviorTableResolutionLevel.CompressorType
                    : CompressorBehaviorTableResolutionLevel.Series);
        }
    }

    /// <summary>
    /// Example: VT gives BehaviorModels/VT/TrainedStateTables_VT.json under ConfigPaths.Dir.
    /// </summary>
    public static string GetGlobalFallbackTablePath(string compressorType)
    {
        var normalized = NormalizeCompressorType(compressorType);
        return Path.Combine(ConfigPaths.Dir, BehaviorModelsDirectoryName, normalized, "TrainedStateTables_" + normalized + ".json");
    }

    /// <summary>
    /// Uses the same file name, placed wherever ConfigPaths.Get puts a bare name.
    /// </summary>
    public static string GetLegacyGlobalFallbackTablePath(string compressorType)
    {
        var normalized = NormalizeCompressorType(compressorType);
        return ConfigPaths.Get("TrainedStateTables_" + normalized + ".json");
    }

    /// <summary>
    /// Returns a single path when both locations resolve to the same full path; otherwise it
    /// returns the preferred path first, then the legacy one.
    /// </summary>
    public static IReadOnlyList<string> GetGlobalFallbackCandidatePaths(string compressorType)
    {
        var preferredPath = GetGlobalFallbackTablePath(compressorType);
        var legacyPath = GetLegacyGlobalFallbackTablePath(compressorType);
        return PathsEqual(preferredPath, legacyPath)
            ? [preferredPath]
            : [preferredPath, legacyPath];
    }

    /// <summary>
    /// Only VT, in any letter case, maps to VT; null, blank and every other value, e.g. xy, map to
    /// TT.
    /// </summary>
    public static string NormalizeCompressorType(string compressorType)
    {
        return string.Equals(compressorType, "VT", StringComparison.OrdinalIgnoreCase) ? "VT" : "TT";
    }

    /// <summary>
    /// Rooted paths pass through untrimmed. Relative ones are trimmed, get native separators, lose
    /// leading dots and separators, and lose one leading Configuration folder before
    /// ConfigPaths.Get resolves them. For example, ./Configuration/tables.json becomes tables.json,
    /// and because dots are stripped too, ../x.json becomes x.json.
    /// </summary>
    private static string ResolveConfiguredFallbackPath(string configuredFallbackPath)
    {
        if (string.IsNullOrWhiteSpace(configuredFallbackPath))
        {
            return null;
        }

        if (Path.IsPathRooted(configuredFallbackPath))
        {
            return configuredFallbackPath;
        }

        var normalizedRelativePath = configuredFallbackPath
            .Trim()
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimStart('.', Path.DirectorySeparatorChar);

        var legacyConfigurationPrefix = $"Configuration{Path.DirectorySeparatorChar}";
        if (normalizedRelativePath.StartsWith(legacyConfigurationPrefix, StringComparison.OrdinalIgnoreCase))
        {
            normalizedRelativePath = normalizedRelativePath[legacyConfigurationPrefix.Length..];
        }

        return ConfigPaths.Get(normalizedRelativePath);
    }

    /// <summary>
    /// Reads the level from folder depth and the last folder name. Zero or one segment below the
    /// root (the root itself or a type folder) means CompressorType. Otherwise TT/M1_R1_LowLift has
    /// two underscores and gives ExactModelRefrigerantLift, TT/M1_R1 has one and gives
    /// ExactModelRefrigerant, TT/S has no digit and gives Series, and TT/M1 gives ExactModel.
    /// Underscores written by SafePathSegment, or inside a model name, count too.
    /// </summary>
    private static CompressorBehaviorTableResolutionLevel InferBehaviorModelLevel(string behaviorRoot, string tablePath)
    {
        var relativeDir = Path.GetDirectoryName(tablePath) ?? behaviorRoot;
        var parts = Path.GetRelativePath(behaviorRoot, relativeDir)
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Where(part => !string.IsNullOrWhiteSpace(part) && part is not ".")
            .ToArray();

        if (parts.Length <= 1)
        {
            return CompressorBehaviorTableResolutionLevel.CompressorType;
        }

        var seriesName = parts[^1];
        if (seriesName.Count(ch => ch == '_') >= 2)
        {
            return CompressorBehaviorTableResolutionLevel.ExactModelRefrigerantLift;
        }

        if (seriesName.Count(ch => ch == '_') == 1)
        {
            return CompressorBehaviorTableResolutionLevel.ExactModelRefrigerant;
        }

        if (!seriesName.Any(char.IsDigit))
        {
            return CompressorBehaviorTableResolutionLevel.Series;
        }

        return CompressorBehaviorTableResolutionLevel.ExactModel;
    }

    /// <summary>
    /// Treats the same UNKNOWN placeholder that SafePathSegment writes for blank values as unknown,
    /// so a blank field and a literal UNKNOWN behave alike.
    /// </summary>
    private static bool IsUnknown(string value)
    {
        return string.IsNullOrWhiteSpace(value)
               || string.Equals(value, "UNKNOWN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank becomes UNKNOWN, and each character that is invalid in a file name becomes an
    /// underscore, so separators cannot split the value into nested folders. Example: model A/B
    /// yields A_B.
    /// </summary>
    private static string SafePathSegment(string value)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim();
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            text = text.Replace(invalidChar, '_');
        }

        return text;
    }

    /// <summary>
    /// Compares full paths ignoring case, so relative and absolute spellings of one file match.
    /// Path.GetFullPath throws on null, so callers check for blanks first.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }

    private sealed record BehaviorTableCandidate(string Path, CompressorBehaviorTableResolutionLevel Level);
}
