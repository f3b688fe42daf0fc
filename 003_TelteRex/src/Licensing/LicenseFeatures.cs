/*
 * Defines the feature names a license can grant and resolves historical names to the current ones.
 * Lookups pass through GetCanonicalFeatureName or GetAcceptedFeatureNames, which consult the alias
 * table, while AllFeatures rebuilds its localized display entries on every access.
 * IsFeatureLicensed checks a key's feature list, accepting the requested name or any of its
 * aliases and ignoring case. IsValidFeature and IsImplementedFeature separately report whether a
 * name is known at all and whether it is in the implemented set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Helpers;

namespace TelteRex.Licensing
{
    /// <summary>
    /// Feature flags for QuavoDor licensing.
    /// The old flag names remain as compatibility values for previously issued keys.
    /// </summary>
    public static class LicenseFeatures
    {
        /// <summary>
        /// These strings are compared against the feature names in a license's list, so changing a
        /// value changes which stored names match it.
        /// </summary>
        public const string IO_MODULE = "IOModule";
        public const string LIVE_SYSTEM = "LiveSystem";
        public const string PERSONALIZATION = "Personalization";
        public const string BEHAVIOR_MODEL = "BehaviorModel";
        public const string ENGINEERING_TUNING = "EngineeringTuning";
        public const string SYSTEM_INTEGRATION = "SystemIntegration";
        public const string REPORT_EXPORT = "ReportExport";
        public const string REMOTE_ACCESS = "RemoteAccess";
        public const string MULTI_INSTANCE = "MultiInstance";

        /// <summary>
        /// Historical constant names that map to the current module names.
        /// New code should use the current module names.
        /// </summary>
        public const string COMPRESSORS = LIVE_SYSTEM;
        /// <summary>
        /// These constants hold the current names rather than the historical strings, so a check
        /// made with them matches the new name plus its aliases.
        /// </summary>
        public const string SIMULATION = BEHAVIOR_MODEL;
        public const string ADVANCED_SETTINGS = ENGINEERING_TUNING;
        public const string DATA_EXPORT = REPORT_EXPORT;

        /// <summary>
        /// Maps each current name to the historical names it replaces, and the keys compare
        /// ignoring case. Only the current names are keys, and only four features have aliases.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> FeatureAliases =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                [LIVE_SYSTEM] = new[] { "Compressors" },
                [BEHAVIOR_MODEL] = new[] { "Simulation" },
                [ENGINEERING_TUNING] = new[] { "AdvancedSettings" },
                [REPORT_EXPORT] = new[] { "DataExport" }
            };

        /// <summary>
        /// Holds both current and historical names. RemoteAccess and MultiInstance are absent, so
        /// IsImplementedFeature returns false for them even though IsValidFeature returns true.
        /// </summary>
        private static readonly HashSet<string> ImplementedFeatureNames = new(StringComparer.OrdinalIgnoreCase)
        {
            IO_MODULE,
            LIVE_SYSTEM,
            PERSONALIZATION,
            BEHAVIOR_MODEL,
            ENGINEERING_TUNING,
            SYSTEM_INTEGRATION,
            REPORT_EXPORT,
            "Compressors",
            "Simulation",
            "AdvancedSettings",
            "DataExport"
        };

        /// <summary>
        /// All available features with their display information and description
        /// </summary>
        public static IReadOnlyList<FeatureInfo> AllFeatures => new List<FeatureInfo>
        {
            new FeatureInfo(IO_MODULE,
                GetString("LicenseFeature_IOModule_Name", "I/O Simulation"),
                GetString("LicenseFeature_IOModule_Description", "Configure digital and analog points and exchange values through Modbus.")),
            new FeatureInfo(LIVE_SYSTEM,
                GetString("LicenseFeature_LiveSystem_Name", "Compressor Simulation & Control"),
                GetString("LicenseFeature_LiveSystem_Description", "Run simulated compressors, exchange controller commands, and inspect equipment response.")),
            new FeatureInfo(PERSONALIZATION,
                GetString("LicenseFeature_Personalization_Name", "Preferences"),
                GetString("LicenseFeature_Personalization_Description", "Choose language, units, theme, and appearance.")),
            new FeatureInfo(BEHAVIOR_MODEL,
                GetString("LicenseFeature_BehaviorModel_Name", "Behavior Models & Log Replay"),
                GetString("LicenseFeature_BehaviorModel_Description", "Use and edit compressor behavior models, import operating data, and replay recorded sequences.")),
            new FeatureInfo(ENGINEERING_TUNING,
                GetString("LicenseFeature_EngineeringTuning_Name", "System Design & Logic"),
                GetString("LicenseFeature_EngineeringTuning_Description", "Design equipment topology, configure system parameters, and author integration logic.")),
            new FeatureInfo(SYSTEM_INTEGRATION,
                GetString("LicenseFeature_SystemIntegration_Name", "Project Runtime"),
                GetString("LicenseFeature_SystemIntegration_Description", "Open, validate, activate, and run portable HVAC simulation projects.")),
            new FeatureInfo(REPORT_EXPORT,
                GetString("LicenseFeature_ReportExport_Name", "Reports & Evidence"),
                GetString("LicenseFeature_ReportExport_Description", "Retain recorded results and export readable monitoring and test reports.")),
            new FeatureInfo(REMOTE_ACCESS,
                GetString("LicenseFeature_RemoteAccess_Name", "Remote Access"),
                GetString("LicenseFeature_RemoteAccess_Description", "Reserved for approved remote monitoring, support, or remote-control workflows")),
            new FeatureInfo(MULTI_INSTANCE,
                GetString("LicenseFeature_MultiInstance_Name", "Multi-Instance"),
                GetString("LicenseFeature_MultiInstance_Description", "Run more than one independent QuavoDor session at the same time"))
        };

        /// <summary>
        /// Features shown to users; remote access and multi-instance are hidden.
        /// </summary>
        public static IReadOnlyList<FeatureInfo> VisibleFeatures =>
            AllFeatures.Where(f => f.Name is not (REMOTE_ACCESS or MULTI_INSTANCE)).ToList();

        /// <summary>
        /// Wraps the localization helper and passes along the fallback text given for each
        /// feature's name and description.
        /// </summary>
        private static string GetString(string key, string fallback)
        {
            return LocalizationResourceHelper.GetString(key, fallback);
        }

        /// <summary>
        /// Get the display name for a feature
        /// </summary>
        public static string GetDisplayName(string featureName)
        {
            // Aliases resolve to the current name first, so "compressors" yields the LiveSystem
            // display name. An unknown name is returned unchanged as its own display name.
            string canonicalName = GetCanonicalFeatureName(featureName);
            return AllFeatures.FirstOrDefault(f => f.Name == canonicalName)?.DisplayName ?? featureName;
        }

        /// <summary>
        /// Get the description for a feature
        /// </summary>
        public static string GetDescription(string featureName)
        {
            string canonicalName = GetCanonicalFeatureName(featureName);
            // Unknown names give an empty description rather than null.
            return AllFeatures.FirstOrDefault(f => f.Name == canonicalName)?.Description ?? string.Empty;
        }

        public static bool IsValidFeature(string featureName)
        {
            // True for any listed feature, hidden ones included, or for any historical alias, all
            // ignoring case; it does not consult ImplementedFeatureNames.
            return AllFeatures.Any(f => f.Name.Equals(featureName, StringComparison.OrdinalIgnoreCase))
                || FeatureAliases.Values.Any(aliases => aliases.Any(alias => alias.Equals(featureName, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool IsImplementedFeature(string featureName)
        {
            // The set's comparer ignores case, so "iomodule" matches.
            return ImplementedFeatureNames.Contains(featureName);
        }

        public static bool IsFeatureLicensed(IEnumerable<string> licensedFeatures, string requestedFeature)
        {
            // Requesting LiveSystem against a key that lists "compressors" accepts LiveSystem and
            // Compressors and returns true. Requesting "Compressors" yields only that one name,
            // because aliases are looked up by current name, so a key listing only LiveSystem does
            // not satisfy it. An empty license list always gives false.
            IReadOnlyList<string> acceptedNames = GetAcceptedFeatureNames(requestedFeature);
            return licensedFeatures.Any(licensedFeature =>
                acceptedNames.Any(acceptedName => acceptedName.Equals(licensedFeature, StringComparison.OrdinalIgnoreCase)));
        }

        private static IReadOnlyList<string> GetAcceptedFeatureNames(string requestedFeature)
        {
            // The requested name always comes first, and the alias lookup ignores case, so
            // "liveSystem" still finds Compressors.
            var acceptedNames = new List<string> { requestedFeature };
            if (FeatureAliases.TryGetValue(requestedFeature, out string[]? aliases))
            {
                acceptedNames.AddRange(aliases);
            }

            return acceptedNames;
        }

        private static string GetCanonicalFeatureName(string featureName)
        {
            // A direct match against the current names ignores case and returns the name in its
            // declared casing.
            FeatureInfo? feature = AllFeatures.FirstOrDefault(f => f.Name.Equals(featureName, StringComparison.OrdinalIgnoreCase));
            if (feature != null)
            {
                return feature.Name;
            }

            // Otherwise the alias lists are searched, and a match returns the current name; for
            // example, "simulation" gives BehaviorModel.
            foreach (KeyValuePair<string, string[]> alias in FeatureAliases)
            {
                if (alias.Value.Any(alias => alias.Equals(featureName, StringComparison.OrdinalIgnoreCase)))
                {
                    return alias.Key;
                }
            }

            // Unknown names pass through unchanged, so GetDisplayName can fall back to showing
            // them as given.
            return featureName;
        }
    }

    /// <summary>
    /// Information about a single feature
    /// </summary>
    public record FeatureInfo(
        string Name,
        string DisplayName,
        string Description
    );
}
