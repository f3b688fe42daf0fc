using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TelteRex.Models;
using static TelteRex.Services.RefrigerantProperties;

namespace TelteRex.Services;

/// <summary>
/// Resolves the model profile for a compressor: a project-embedded profile wins, then library files
/// from most to least specific, then a profile built from legacy register defaults.
/// </summary>
public sealed class CompressorModelProfileService
{
    private const string BehaviorModelsDirectoryName = "BehaviorModels";
    private const string ProfileFileName = "model-profile.json";
    private const string UnknownValue = "UNKNOWN";
    private const string TtValue = "TT";
    private const string VtValue = "VT";
    private readonly TtRegisterDefaultsService _ttRegisterDefaultsService = new();
    private readonly VtRegisterDefaultsService _vtRegisterDefaultsService = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public CompressorModelProfileResolution Resolve(CompressorBehaviorIdentity identity, int? compressorNumber = null)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // A profile embedded in the project is copied so callers can change it without touching
        // the project's instance; it always reports the ExactModelRefrigerant level.
        if (ProjectPortableEnvironment.Find(identity, compressorNumber:compressorNumber)?.ModelProfile is { } selectedProjectProfile)
        {
            return new CompressorModelProfileResolution
            {
                Profile = ProjectSystemDesignService.Copy(selectedProjectProfile),
                Level = CompressorModelProfileResolutionLevel.ExactModelRefrigerant,
                ProfilePath = "Embedded in System project",
                IsFallback = false,
                Warnings = new List<string>()
            };
        }

        return ResolveLibrary(identity);
    }

    /// <summary>
    /// Returns the first candidate file that parses; empty or failing files add a warning and the
    /// search goes on, so an unreadable exact file falls through to a broader one.
    /// </summary>
    internal CompressorModelProfileResolution ResolveLibrary(CompressorBehaviorIdentity identity)
    {
        var warnings = new List<string>();

        foreach (var candidate in GetProfileCandidates(identity))
        {
            if (!File.Exists(candidate.Path))
            {
                continue;
            }

            try
            {
                // Deserialization errors and IO errors both land in the catch below as warnings
                // instead of ending resolution.
                var profile = JsonSerializer.Deserialize<CompressorModelProfile>(File.ReadAllText(candidate.Path), JsonOptions);
                if (profile is null)
                {
                    warnings.Add($"Model profile file was empty or invalid: {candidate.Path}");
                    continue;
                }

                NormalizeLoadedProfile(profile, identity);
                return new CompressorModelProfileResolution
                {
                    Profile = profile,
                    Level = candidate.Level,
                    ProfilePath = candidate.Path,
                    IsFallback = false,
                    Warnings = warnings
                };
            }
            catch (Exception ex)
            {
                warnings.Add($"Failed to load model profile '{candidate.Path}': {ex.Message}");
            }
        }

        // Reached when no candidate file existed or none loaded; earlier warnings are kept in the
        // fallback result.
        warnings.Add($"No model-profile.json found for {identity.BehaviorKey}; using legacy defaults.");
        return CreateLegacyFallback(identity, warnings);
    }

    /// <summary>
    /// Candidates are yielded from most to least specific: model_refrigerant, model, series, then
    /// type root, all under BehaviorModels/&lt;type&gt;. Segments equal to UNKNOWN (any case) are
    /// skipped.
    /// </summary>
    private static IEnumerable<ProfileCandidate> GetProfileCandidates(CompressorBehaviorIdentity identity)
    {
        // An empty or whitespace type becomes UNKNOWN, so the root is still a valid folder.
        var typeRoot = Path.Combine(ConfigPaths.Dir, BehaviorModelsDirectoryName, SafePathSegment(identity.CompressorType));
        var refrigerantSegment = SafePathSegment(identity.Refrigerant);

        if (!string.Equals(identity.Model, UnknownValue, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(identity.Refrigerant, UnknownValue, StringComparison.OrdinalIgnoreCase))
        {
            yield return new ProfileCandidate(
                Path.Combine(typeRoot, $"{SafePathSegment(identity.Model)}_{refrigerantSegment}", ProfileFileName),
                CompressorModelProfileResolutionLevel.ExactModelRefrigerant);
        }

        if (!string.Equals(identity.Model, UnknownValue, StringComparison.OrdinalIgnoreCase))
        {
            yield return new ProfileCandidate(
                Path.Combine(typeRoot, SafePathSegment(identity.Model), ProfileFileName),
                CompressorModelProfileResolutionLevel.ExactModel);
        }

        if (!string.Equals(identity.Series, UnknownValue, StringComparison.OrdinalIgnoreCase))
        {
            yield return new ProfileCandidate(
                Path.Combine(typeRoot, SafePathSegment(identity.Series), ProfileFileName),
                CompressorModelProfileResolutionLevel.Series);
        }

        if (!string.Equals(identity.CompressorType, UnknownValue, StringComparison.OrdinalIgnoreCase))
        {
            yield return new ProfileCandidate(
                Path.Combine(typeRoot, ProfileFileName),
                CompressorModelProfileResolutionLevel.CompressorType);
        }
    }

    /// <summary>
    /// Builds a profile from the TT or VT register default services; any other compressor type gets
    /// a profile with no register defaults and no limits.
    /// </summary>
    private CompressorModelProfileResolution CreateLegacyFallback(
        CompressorBehaviorIdentity identity,
        List<string> warnings)
    {
        var profile = new CompressorModelProfile
        {
            Identity = identity,
            Source = new CompressorModelProfileSource
            {
                Notes = "Generated from legacy register defaults and limit registries because no model profile file was found."
            }
        };

        if (string.Equals(identity.CompressorType, TtValue, StringComparison.OrdinalIgnoreCase))
        {
            // An unparseable refrigerant falls back to R134a, so the TT defaults and limits are
            // always looked up with some refrigerant.
            var refrigerant = ParseRefrigerant(identity.Refrigerant);
            foreach (var entry in _ttRegisterDefaultsService.GetDefaultsForModel(identity.Model, refrigerant))
            {
                profile.RegisterDefaults.Add(new CompressorProfileRegisterDefault
                {
                    ModbusAddress = entry.ModbusAddress,
                    Value = entry.Value,
                    Name = entry.Name,
                    Description = entry.Description,
                    Source = "TTRegisterDefaults.json"
                });
            }

            CopyLimitProfile(TTDefaultLimitRegistry.Resolve(identity.Model, refrigerant), profile.LimitDefaults);
        }
        else if (string.Equals(identity.CompressorType, VtValue, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var entry in _vtRegisterDefaultsService.GetDefaultsForModel(identity.Model))
            {
                profile.RegisterDefaults.Add(new CompressorProfileRegisterDefault
                {
                    ModbusAddress = entry.ModbusAddress,
                    Value = entry.Value,
                    Name = entry.Name,
                    Description = entry.Description,
                    Source = "VTRegisterDefaults.json"
                });
            }
        }

        return new CompressorModelProfileResolution
        {
            Profile = profile,
            Level = CompressorModelProfileResolutionLevel.LegacyFallback,
            IsFallback = true,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Entries are copied key by key with the indexer, so a key already in the target is
    /// overwritten rather than throwing.
    /// </summary>
    private static void CopyLimitProfile(TTDefaultLimitProfile source, CompressorProfileLimitDefaults target)
    {
        foreach (var item in source.AlarmLimits)
        {
            target.AlarmLimits[item.Key] = item.Value;
        }

        foreach (var item in source.FaultLimits)
        {
            target.FaultLimits[item.Key] = item.Value;
        }

        foreach (var item in source.AlarmFaultFactors)
        {
            target.AlarmFaultFactors[item.Key] = item.Value;
        }

        foreach (var item in source.AlarmDelaysSeconds)
        {
            target.AlarmDelaysSeconds[item.Key] = item.Value;
        }

        foreach (var item in source.FaultDelaysSeconds)
        {
            target.FaultDelaysSeconds[item.Key] = item.Value;
        }
    }

    private static RefrigerantProperties.RefrigerantType ParseRefrigerant(string value)
    {
        return Enum.TryParse<RefrigerantProperties.RefrigerantType>(value, ignoreCase: true, out var parsed)
            ? parsed
            : RefrigerantProperties.RefrigerantType.R134a;
    }

    /// <summary>
    /// A loaded profile with no identity, or with an UNKNOWN model, takes the requested identity;
    /// null collections are replaced so callers never see null.
    /// </summary>
    private static void NormalizeLoadedProfile(CompressorModelProfile profile, CompressorBehaviorIdentity fallbackIdentity)
    {
        if (profile.Identity is null || string.Equals(profile.Identity.Model, UnknownValue, StringComparison.OrdinalIgnoreCase))
        {
            profile.Identity = fallbackIdentity;
        }

        profile.RegisterDefaults ??= new List<CompressorProfileRegisterDefault>();
        profile.LimitDefaults ??= new CompressorProfileLimitDefaults();
        profile.Source ??= new CompressorModelProfileSource();
    }

    /// <summary>
    /// Trims the value and replaces every character that is invalid in a file name with '_'; a
    /// value such as "A/B" becomes "A_B", and null or blank becomes UNKNOWN.
    /// </summary>
    private static string SafePathSegment(string value)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? UnknownValue : value.Trim();
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalidChar, '_');
        }

        return safe;
    }

    private sealed record ProfileCandidate(string Path, CompressorModelProfileResolutionLevel Level);
}
