/*
 * Smooths simulated point values over time with per-point rate limits and time constants, tuned by
 * a configured dynamics profile that matches the running compressor. Apply resolves that profile
 * by building candidate keys from the active identity and table metadata and merging every
 * matching model profile from least to most specific. It then runs each filtered point through its
 * own PointDynamicsPipeline, keyed by point name. The pipelines persist between calls as shared
 * state and are dropped whenever the resolved profile summary changes. When a table asks for
 * coupled discharge dynamics, discharge temperature is rebuilt from filtered-pressure saturation
 * plus separately filtered superheat.
 */
using TelteRex.Models;

namespace TelteRex.Services
{
    public sealed class StateBasedPointDynamicsService
    {
        /// <summary>
        /// One filter per point key, compared case-insensitively, plus the synthetic
        /// "DischargeSuperheat:coupled" entry that exists only while discharge coupling is active;
        /// each keeps its history between Apply calls.
        /// </summary>
        private readonly Dictionary<string, PointDynamicsPipeline> _pipelines = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Summary of the profile the current pipelines were built under, which Apply compares
        /// against to decide when to discard them; null means none yet, so the first resolved
        /// profile always clears and logs.
        /// </summary>
        private string? _lastResolvedProfileSummary;

        /// <summary>
        /// Drops all filter history and the remembered profile, so the next Apply starts every
        /// point fresh and logs its profile again.
        /// </summary>
        public void Reset()
        {
            _pipelines.Clear();
            _lastResolvedProfileSummary = null;
        }

        /// <summary>
        /// Copies the profile summary and each pipeline's own captured state into a snapshot keyed
        /// case-insensitively like the live map.
        /// </summary>
        internal DynamicsSnapshot CaptureState()
        {
            return new DynamicsSnapshot(
                _lastResolvedProfileSummary,
                _pipelines.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.CaptureState(),
                    StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces the current state rather than merging into it: everything is reset first, then
        /// a new pipeline is built for each saved key and loaded from its captured state.
        /// </summary>
        internal void RestoreState(DynamicsSnapshot state)
        {
            Reset();
            _lastResolvedProfileSummary = state.Profile;
            foreach (var pipeline in state.Pipelines)
            {
                var restored = new PointDynamicsPipeline();
                restored.RestoreState(pipeline.Value);
                _pipelines[pipeline.Key] = restored;
            }
        }

        /// <summary>
        /// Returns filtered values for one step of dtSeconds. The input dictionary itself comes
        /// back untouched when dynamics are off, no models are configured, or no profile resolves;
        /// otherwise a new case-insensitive dictionary is built.
        /// </summary>
        public Dictionary<string, double> Apply(
            Dictionary<string, double> values,
            double dtSeconds,
            CompressorState state,
            StateSimulationTableSet tableSet,
            PointDynamicsSettings? settings,
            CompressorBehaviorIdentity? activeIdentity,
            HashSet<string> discreteKeys)
        {
            if (tableSet == null || settings?.Enabled != true || settings.Models.Count == 0)
            {
                return values;
            }

            var resolvedProfile = ResolveDynamicsProfile(settings, activeIdentity, tableSet);
            var matchedProfile = resolvedProfile.Profile;
            if (matchedProfile == null)
            {
                return values;
            }

            // A different profile means different tuning, so existing pipelines are thrown away
            // instead of carried over; the comparison ignores case.
            if (!string.Equals(_lastResolvedProfileSummary, resolvedProfile.Summary, StringComparison.OrdinalIgnoreCase))
            {
                _pipelines.Clear();
                _lastResolvedProfileSummary = resolvedProfile.Summary;
                Console.WriteLine($"[PointDynamics] Using dynamics profile: {resolvedProfile.Summary}");
            }

            // Per-state overrides are looked up by the state's enum name; a missing PerState map
            // or entry leaves the override null, and the model profile alone applies.
            PointDynamicsStateOverride? stateOverride = null;
            matchedProfile.PerState?.TryGetValue(state.ToString(), out stateOverride);

            // Coupling needs the table's flag, both raw discharge inputs, and a refrigerant name
            // (identity first, then metadata) that parses to a known refrigerant, since saturation
            // is computed from it below.
            var coupleDischargeSuperheat =
                (tableSet.GetTable(state)?.Metadata.CoupleDischargeSuperheatDynamics ?? false) &&
                values.ContainsKey("DischargePressure") &&
                values.ContainsKey("DischargeTemperature") &&
                Enum.TryParse<RefrigerantProperties.RefrigerantType>(
                    activeIdentity?.Refrigerant ?? tableSet.Metadata.Refrigerant,
                    ignoreCase: true,
                    out _);
            // Discards the coupled superheat filter while coupling is off, so if coupling returns,
            // its superheat starts again with no old history.
            if (!coupleDischargeSuperheat)
            {
                _pipelines.Remove("DischargeSuperheat:coupled");
            }

            var dynamicValues = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in values)
            {
                // These four outputs are written after the loop from the coupled calculation, so
                // anything computed for them here would be overwritten.
                if (coupleDischargeSuperheat &&
                    (kvp.Key == "DischargeTemperature" ||
                     kvp.Key == "DischargeSatTemperature" ||
                     kvp.Key == "DischargeSuperheat" ||
                     kvp.Key == "DSH"))
                {
                    continue;
                }

                var key = kvp.Key;
                // Demand and any caller-listed discrete keys are copied without filtering.
                if (string.Equals(key, "Demand", StringComparison.OrdinalIgnoreCase) || discreteKeys.Contains(key))
                {
                    dynamicValues[key] = kvp.Value;
                    continue;
                }

                var groupSettings = GetEffectiveGroupSettings(matchedProfile, stateOverride, key);
                // A group with no positive rate limit or time constant means no dynamics for this
                // point, so it passes through and no pipeline is created for it.
                if (!IsDynamicsEnabled(groupSettings))
                {
                    dynamicValues[key] = kvp.Value;
                    continue;
                }

                // Pipelines are created on first use per key and reused on later calls, which is
                // where each point's history lives.
                if (!_pipelines.TryGetValue(key, out var pipeline))
                {
                    pipeline = new PointDynamicsPipeline();
                    _pipelines[key] = pipeline;
                }

                dynamicValues[key] = pipeline.Update(
                    kvp.Value,
                    dtSeconds,
                    groupSettings.RateLimitUpPerSecond,
                    groupSettings.RateLimitDownPerSecond,
                    groupSettings.TauSeconds);
            }

            if (!coupleDischargeSuperheat)
            {
                return dynamicValues;
            }

            // Parse cannot fail here, because the same string already passed TryParse in the
            // coupling check.
            var refrigerant = Enum.Parse<RefrigerantProperties.RefrigerantType>(
                activeIdentity?.Refrigerant ?? tableSet.Metadata.Refrigerant, ignoreCase: true);
            // Scales the pressure by 6.894757, the psi-to-kPa factor, before the saturation
            // lookup, and passes 101.325 kPa (one standard atmosphere) with it.
            double Saturation(double pressure) =>
                RefrigerantProperties.GetSaturatedTemperature(refrigerant, pressure * 6.894757, 101.325);

            // The superheat target uses raw values: raw discharge temperature minus saturation at
            // the raw discharge pressure. For example, a raw 180 with saturation 120 gives a
            // target of 60.
            var targetSuperheat = values["DischargeTemperature"] - Saturation(values["DischargePressure"]);
            // Superheat borrows the Temperature group settings, because the DischargeTemperature
            // key falls in that group.
            var superheatGroup = GetEffectiveGroupSettings(matchedProfile, stateOverride, "DischargeTemperature");
            if (!_pipelines.TryGetValue("DischargeSuperheat:coupled", out var superheatPipeline))
            {
                _pipelines["DischargeSuperheat:coupled"] = superheatPipeline = new PointDynamicsPipeline();
            }

            // Superheat is filtered on its own instead of temperature directly, using one pipeline
            // kept under its synthetic key.
            var dynamicSuperheat = superheatPipeline.Update(
                targetSuperheat, dtSeconds,
                superheatGroup.RateLimitUpPerSecond,
                superheatGroup.RateLimitDownPerSecond,
                superheatGroup.TauSeconds);
            // Saturation comes from the already processed pressure, which always exists because
            // the coupling check required it and the loop never skips it. Continuing the example,
            // a saturation of 110 there and a filtered superheat of 55 give discharge temperature
            // 165, saturation 110, and 55 for both superheat keys.
            var dynamicSaturation = Saturation(dynamicValues["DischargePressure"]);
            dynamicValues["DischargeTemperature"] = dynamicSaturation + dynamicSuperheat;
            dynamicValues["DischargeSatTemperature"] = dynamicSaturation;
            dynamicValues["DischargeSuperheat"] = dynamicValues["DSH"] = dynamicSuperheat;

            // Re-seeds the plain DischargeTemperature pipeline, which the loop uses when coupling
            // is off, with the coupled result by resetting it and feeding that value with a
            // zero-length step and no limits or time constant.
            if (!_pipelines.TryGetValue("DischargeTemperature", out var displayTemperature))
            {
                _pipelines["DischargeTemperature"] = displayTemperature = new PointDynamicsPipeline();
            }
            displayTemperature.Reset();
            displayTemperature.Update(dynamicValues["DischargeTemperature"], 0, null, null, null);

            return dynamicValues;
        }

        /// <summary>
        /// Builds the effective profile for the current compressor. Candidate keys come most
        /// specific first, and each configured model is added once, however many candidates hit it.
        /// Matches are merged in reverse, so more specific profiles override field by field; for
        /// example, matches [A_R1, A, TT] merge TT, then A, then A_R1, and give the summary "A_R1
        /// (inherits TT -&gt; A -&gt; A_R1)".
        /// </summary>
        private static PointDynamicsProfileResolution ResolveDynamicsProfile(
            PointDynamicsSettings settings,
            CompressorBehaviorIdentity? activeIdentity,
            StateSimulationTableSet tableSet)
        {
            var resolvedIdentity = ResolveIdentity(activeIdentity, tableSet.Metadata);
            var matches = new List<(string Key, PointDynamicsModelProfile Profile)>();
            foreach (var key in GetDynamicsCandidateKeys(resolvedIdentity, tableSet.Metadata, settings.DefaultModel))
            {
                if (TryGetModelProfile(settings.Models, key, out var resolvedKey, out var profile) &&
                    matches.All(match => !string.Equals(match.Key, resolvedKey, StringComparison.OrdinalIgnoreCase)))
                {
                    matches.Add((resolvedKey, profile));
                }
            }

            // When no candidate matches, the first entry of the Models dictionary is used
            // unmerged; a blank key or null profile there yields None, which makes Apply return
            // its input unchanged.
            if (matches.Count == 0)
            {
                var firstConfigured = settings.Models.FirstOrDefault();
                return string.IsNullOrWhiteSpace(firstConfigured.Key) || firstConfigured.Value == null
                    ? PointDynamicsProfileResolution.None
                    : new PointDynamicsProfileResolution(
                        firstConfigured.Value,
                        firstConfigured.Key,
                        $"{firstConfigured.Key} (first configured fallback)");
            }

            // Merging starts from an empty profile, so any field that no match sets keeps its
            // default.
            var mergedProfile = new PointDynamicsModelProfile();
            foreach (var match in matches.AsEnumerable().Reverse())
            {
                mergedProfile = MergeModelProfile(mergedProfile, match.Profile);
            }

            var inheritedKeys = string.Join(" -> ", matches.Select(match => match.Key).Reverse());
            // The summary is also Apply's change-detection key, so a change in the inheritance
            // chain alone resets the pipelines.
            var summary = matches.Count == 1
                ? matches[0].Key
                : $"{matches[0].Key} (inherits {inheritedKeys})";
            return new PointDynamicsProfileResolution(mergedProfile, matches[0].Key, summary);
        }

        /// <summary>
        /// An active identity wins only if its compressor type is known. Otherwise an identity is
        /// built from metadata Model, then from CompressorModel, inferring the type from the model
        /// when metadata leaves it unknown. A bare "TT" or "VT" compressor model gets refrigerant
        /// "UNKNOWN" and an unknown lift mode, and null is returned when metadata names no model.
        /// </summary>
        private static CompressorBehaviorIdentity? ResolveIdentity(
            CompressorBehaviorIdentity? activeIdentity,
            TableSetMetadata metadata)
        {
            if (activeIdentity != null && !IsUnknown(activeIdentity.CompressorType))
            {
                return activeIdentity;
            }

            if (!IsUnknown(metadata.Model))
            {
                return CompressorBehaviorIdentity.Create(
                    IsUnknown(metadata.CompressorType) ? InferCompressorType(metadata.Model) : metadata.CompressorType,
                    metadata.Model,
                    metadata.Refrigerant,
                    ParseLiftMode(metadata.LiftMode));
            }

            if (!string.IsNullOrWhiteSpace(metadata.CompressorModel))
            {
                var model = metadata.CompressorModel.Trim();
                if (string.Equals(model, "TT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(model, "VT", StringComparison.OrdinalIgnoreCase))
                {
                    return CompressorBehaviorIdentity.Create(
                        model,
                        model,
                        "UNKNOWN",
                        CompressorLiftMode.Unknown);
                }

                return CompressorBehaviorIdentity.Create(
                    IsUnknown(metadata.CompressorType) ? InferCompressorType(model) : metadata.CompressorType,
                    model,
                    metadata.Refrigerant,
                    ParseLiftMode(metadata.LiftMode));
            }

            return null;
        }

        /// <summary>
        /// Lists profile keys to try, most specific first, trimmed and free of case-insensitive
        /// duplicates. For identity model M, refrigerant R and lift mode L the order is: the
        /// identity's behavior key, M_R_L, M_R, M, its series and its compressor type; then the
        /// metadata's behavior key, model, series, compressor type and compressor model; and
        /// finally the default model.
        /// </summary>
        private static IEnumerable<string> GetDynamicsCandidateKeys(
            CompressorBehaviorIdentity? identity,
            TableSetMetadata metadata,
            string? defaultModel)
        {
            var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<string>();

            void TryAdd(string? key)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return;
                }

                var trimmed = key.Trim();
                if (yielded.Add(trimmed))
                {
                    candidates.Add(trimmed);
                }
            }

            // Identity parts are combined or added only when known; an unknown lift mode skips
            // just the three-part key.
            if (identity != null)
            {
                TryAdd(identity.BehaviorKey);
                if (!IsUnknown(identity.Model) &&
                    !IsUnknown(identity.Refrigerant) &&
                    identity.LiftMode != CompressorLiftMode.Unknown)
                {
                    TryAdd($"{identity.Model}_{identity.Refrigerant}_{identity.LiftMode}");
                }

                if (!IsUnknown(identity.Model) && !IsUnknown(identity.Refrigerant))
                {
                    TryAdd($"{identity.Model}_{identity.Refrigerant}");
                }

                if (!IsUnknown(identity.Model))
                {
                    TryAdd(identity.Model);
                }

                if (!IsUnknown(identity.Series))
                {
                    TryAdd(identity.Series);
                }

                if (!IsUnknown(identity.CompressorType))
                {
                    TryAdd(identity.CompressorType);
                }
            }

            // Metadata keys are filtered only for blanks, so a literal "UNKNOWN" value can become
            // a candidate here.
            TryAdd(metadata.BehaviorKey);
            TryAdd(metadata.Model);
            TryAdd(metadata.Series);
            TryAdd(metadata.CompressorType);
            TryAdd(metadata.CompressorModel);
            TryAdd(defaultModel);

            return candidates;
        }

        /// <summary>
        /// Tries the dictionary's own lookup first, then a case-insensitive scan, so matching works
        /// whatever comparer the configured dictionary uses. resolvedKey returns the key as spelled
        /// in the dictionary, and that spelling is what ResolveDynamicsProfile dedupes on.
        /// </summary>
        private static bool TryGetModelProfile(
            Dictionary<string, PointDynamicsModelProfile> profiles,
            string key,
            out string resolvedKey,
            out PointDynamicsModelProfile profile)
        {
            if (profiles.TryGetValue(key, out profile!))
            {
                resolvedKey = key;
                return true;
            }

            foreach (var pair in profiles)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    resolvedKey = pair.Key;
                    profile = pair.Value;
                    return true;
                }
            }

            resolvedKey = string.Empty;
            profile = null!;
            return false;
        }

        /// <summary>
        /// Combines two profiles group by group, letting the override's non-null fields win, and
        /// merges per-state overrides by state name.
        /// </summary>
        private static PointDynamicsModelProfile MergeModelProfile(
            PointDynamicsModelProfile baseProfile,
            PointDynamicsModelProfile overrideProfile)
        {
            return new PointDynamicsModelProfile
            {
                RPM = MergeGroupSettings(baseProfile.RPM, overrideProfile.RPM),
                Power = MergeGroupSettings(baseProfile.Power, overrideProfile.Power),
                Pressure = MergeGroupSettings(baseProfile.Pressure, overrideProfile.Pressure),
                Temperature = MergeGroupSettings(baseProfile.Temperature, overrideProfile.Temperature),
                Electrical = MergeGroupSettings(baseProfile.Electrical, overrideProfile.Electrical),
                Other = MergeGroupSettings(baseProfile.Other, overrideProfile.Other),
                PerState = MergePerState(baseProfile.PerState, overrideProfile.PerState)
            };
        }

        /// <summary>
        /// Returns null only when both sides are null. Base entries are cloned first; each override
        /// entry is then merged onto the matching base state, matched case-insensitively, or cloned
        /// in as new.
        /// </summary>
        private static Dictionary<string, PointDynamicsStateOverride>? MergePerState(
            Dictionary<string, PointDynamicsStateOverride>? baseOverrides,
            Dictionary<string, PointDynamicsStateOverride>? overrideOverrides)
        {
            if (baseOverrides == null && overrideOverrides == null)
            {
                return null;
            }

            var merged = new Dictionary<string, PointDynamicsStateOverride>(StringComparer.OrdinalIgnoreCase);
            if (baseOverrides != null)
            {
                foreach (var pair in baseOverrides)
                {
                    merged[pair.Key] = CloneStateOverride(pair.Value);
                }
            }

            if (overrideOverrides != null)
            {
                foreach (var pair in overrideOverrides)
                {
                    merged[pair.Key] = merged.TryGetValue(pair.Key, out var existing)
                        ? MergeStateOverride(existing, pair.Value)
                        : CloneStateOverride(pair.Value);
                }
            }

            return merged;
        }

        private static PointDynamicsStateOverride MergeStateOverride(
            PointDynamicsStateOverride baseOverride,
            PointDynamicsStateOverride overrideOverride)
        {
            return new PointDynamicsStateOverride
            {
                RPM = MergeGroupSettings(baseOverride.RPM, overrideOverride.RPM),
                Power = MergeGroupSettings(baseOverride.Power, overrideOverride.Power),
                Pressure = MergeGroupSettings(baseOverride.Pressure, overrideOverride.Pressure),
                Temperature = MergeGroupSettings(baseOverride.Temperature, overrideOverride.Temperature),
                Electrical = MergeGroupSettings(baseOverride.Electrical, overrideOverride.Electrical),
                Other = MergeGroupSettings(baseOverride.Other, overrideOverride.Other)
            };
        }

        /// <summary>
        /// Copies each group by merging it onto fresh settings, so merged dictionaries never share
        /// a group object with the source override.
        /// </summary>
        private static PointDynamicsStateOverride CloneStateOverride(PointDynamicsStateOverride source)
        {
            return new PointDynamicsStateOverride
            {
                RPM = MergeGroupSettings(new DynamicsGroupSettings(), source.RPM),
                Power = MergeGroupSettings(new DynamicsGroupSettings(), source.Power),
                Pressure = MergeGroupSettings(new DynamicsGroupSettings(), source.Pressure),
                Temperature = MergeGroupSettings(new DynamicsGroupSettings(), source.Temperature),
                Electrical = MergeGroupSettings(new DynamicsGroupSettings(), source.Electrical),
                Other = MergeGroupSettings(new DynamicsGroupSettings(), source.Other)
            };
        }

        /// <summary>
        /// Null, empty or unrecognized text maps to Unknown; matching ignores case.
        /// </summary>
        private static CompressorLiftMode ParseLiftMode(string? value)
        {
            return Enum.TryParse<CompressorLiftMode>(value, ignoreCase: true, out var liftMode)
                ? liftMode
                : CompressorLiftMode.Unknown;
        }

        /// <summary>
        /// Only a "VT" prefix, after trimming and ignoring case, gives "VT"; every other model is
        /// treated as "TT".
        /// </summary>
        private static string InferCompressorType(string model)
        {
            return model.Trim().StartsWith("VT", StringComparison.OrdinalIgnoreCase) ? "VT" : "TT";
        }

        /// <summary>
        /// A point is filtered only if its up rate, down rate or time constant is set and positive;
        /// null, zero and negative values all count as off.
        /// </summary>
        private static bool IsDynamicsEnabled(DynamicsGroupSettings groupSettings)
        {
            return (groupSettings.RateLimitUpPerSecond is > 0) ||
                   (groupSettings.RateLimitDownPerSecond is > 0) ||
                   (groupSettings.TauSeconds is > 0);
        }

        /// <summary>
        /// Field-wise overlay in which each non-null override value replaces the base. A null
        /// override returns the base object itself, or fresh defaults if the base is null too. For
        /// example, base {up 5, tau 2} with override {tau 10} gives {up 5, tau 10}.
        /// </summary>
        private static DynamicsGroupSettings MergeGroupSettings(DynamicsGroupSettings? baseSettings, DynamicsGroupSettings? overrideSettings)
        {
            baseSettings ??= new DynamicsGroupSettings();
            if (overrideSettings == null)
            {
                return baseSettings;
            }

            return new DynamicsGroupSettings
            {
                RateLimitUpPerSecond = overrideSettings.RateLimitUpPerSecond ?? baseSettings.RateLimitUpPerSecond,
                RateLimitDownPerSecond = overrideSettings.RateLimitDownPerSecond ?? baseSettings.RateLimitDownPerSecond,
                TauSeconds = overrideSettings.TauSeconds ?? baseSettings.TauSeconds
            };
        }

        /// <summary>
        /// Assigns a group by checking, in order, for a key containing Temperature, Pressure,
        /// Power, or RPM or Speed, then an exact MainVoltage, DCBus or Amps, and otherwise Other.
        /// The order settles overlaps: DischargeSatTemperature is Temperature, and DCBusVoltage is
        /// Other because the electrical names must match exactly. The state override's group is
        /// laid over the model's group.
        /// </summary>
        private static DynamicsGroupSettings GetEffectiveGroupSettings(
            PointDynamicsModelProfile modelProfile,
            PointDynamicsStateOverride? stateOverride,
            string pointKey)
        {
            if (pointKey.Contains("Temperature", StringComparison.OrdinalIgnoreCase))
            {
                return MergeGroupSettings(modelProfile.Temperature, stateOverride?.Temperature);
            }

            if (pointKey.Contains("Pressure", StringComparison.OrdinalIgnoreCase))
            {
                return MergeGroupSettings(modelProfile.Pressure, stateOverride?.Pressure);
            }

            if (pointKey.Contains("Power", StringComparison.OrdinalIgnoreCase))
            {
                return MergeGroupSettings(modelProfile.Power, stateOverride?.Power);
            }

            if (pointKey.Contains("RPM", StringComparison.OrdinalIgnoreCase) ||
                pointKey.Contains("Speed", StringComparison.OrdinalIgnoreCase))
            {
                return MergeGroupSettings(modelProfile.RPM, stateOverride?.RPM);
            }

            if (string.Equals(pointKey, "MainVoltage", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pointKey, "DCBus", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pointKey, "Amps", StringComparison.OrdinalIgnoreCase))
            {
                return MergeGroupSettings(modelProfile.Electrical, stateOverride?.Electrical);
            }

            return MergeGroupSettings(modelProfile.Other, stateOverride?.Other);
        }

        /// <summary>
        /// A blank or whitespace value, or the word UNKNOWN in any case, all count as unknown.
        /// </summary>
        private static bool IsUnknown(string? value)
        {
            return string.IsNullOrWhiteSpace(value) || string.Equals(value, "UNKNOWN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds the merged profile (null in None), the most specific matched key, and the summary
        /// that Apply logs and compares.
        /// </summary>
        private sealed record PointDynamicsProfileResolution(
            PointDynamicsModelProfile? Profile,
            string ResolvedKey,
            string Summary)
        {
            public static PointDynamicsProfileResolution None { get; } = new(null, string.Empty, string.Empty);
        }
    }
}
