/*
 * Turns the plan stored in a finalized, hash-checked evidence run into a new unsaved Plant Test
 * draft, with a load timeline computed from floor area, load density and percentage inputs.
 * Preview checks the request, reads the evidence manifest, and compares the stored plan's SHA-256
 * with the manifest before loading and cloning it through the injected plan service. It then
 * replaces the clone's phases with nine generated ones, capping loads at the source design
 * capacity and expressing them as percentages of it. The draft is validated against the run's
 * compiled-plan signature. Any failure inside the try block becomes the preview's Status text, and
 * Succeeded is not set to true.
 */
using System.IO;
using TelteRex.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Services;

/// <summary>
/// Builds an unsaved full Plant Test draft from a finalized V2 evidence root using explicit engineering screening inputs.
/// </summary>
public sealed class PlantLoadTimelineDraftService
{
    /// <summary>
    /// Plan service shared by every call: it loads the source plan, clones it and runs the
    /// structural preflight on the generated draft.
    /// </summary>
    private readonly PlantTestPlanService _plans;
    public PlantLoadTimelineDraftService(PlantTestPlanService plans) { _plans = plans ?? throw new ArgumentNullException(nameof(plans)); }

    /// <summary>
    /// Only a null request escapes as an exception, because that check runs before the try block;
    /// every later failure is returned as a preview whose Status holds the exception message.
    /// </summary>
    public PlantLoadTimelineDraftPreview Preview(string evidenceDirectory, PlantLoadTimelineDraftRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A blank directory becomes an empty string, which ReadManifest rejects because
        // Directory.Exists returns false for it.
        var root = string.IsNullOrWhiteSpace(evidenceDirectory) ? string.Empty : Path.GetFullPath(evidenceDirectory);
        // Created before the try so a failed preview still reports the resolved directory and any
        // warnings already added.
        var preview = new PlantLoadTimelineDraftPreview { EvidenceDirectory = root };
        try
        {
            Validate(request);
            var manifest = ReadManifest(root);
            // The hash is checked before the plan is loaded, so a plan file changed after the run
            // was recorded is rejected rather than used as the source.
            VerifyArtifact(root, manifest, "plan.modbustest");
            if (string.IsNullOrWhiteSpace(manifest.RunId) || string.IsNullOrWhiteSpace(manifest.IntegrationPlanSignature) || !manifest.FinalizedUtc.HasValue) throw new InvalidDataException("A finalized Evidence V2 run with a compiled-plan signature is required.");
            var sourcePath = Path.Combine(root, "plan.modbustest");
            var source = _plans.Load(sourcePath);
            // Every edit below goes to the object returned by Clone, never to source.
            var draft = _plans.Clone(source);
            var design = source.Design.FullLoadCapacityKw;
            if (!double.IsFinite(design) || design <= 0.0) throw new InvalidDataException("The source Plant Test design capacity must be a positive finite value.");
            // Example: 2000 m² at 100 W/m² gives a 200 kW peak; with 40% base, 10% step and 5% per
            // minute this gives 80 kW base, a 20 kW step and 10 kW/min.
            var estimatedPeak = request.FloorAreaSquareMeters * request.PeakLoadDensityWattsPerSquareMeter / 1000.0;
            var estimatedBase = estimatedPeak * request.BaseLoadPercentOfPeak / 100.0;
            var stepSize = estimatedPeak * request.ScreeningStepPercentOfPeak / 100.0;
            var rampRate = estimatedPeak * request.RampPercentOfPeakPerMinute / 100.0;
            // With a 150 kW design the example becomes peak 150, base 80, step 100 and rate 10,
            // which is 53.33%, 66.67% and 100% of design.
            var peak = Math.Min(estimatedPeak, design);
            var baseLoad = Math.Min(estimatedBase, peak);
            // The step is capped at peak. If the base already equals the peak, the step adds
            // nothing and the small-step warning below fires.
            var step = Math.Min(peak, baseLoad + stepSize);
            var safeRate = Math.Min(rampRate, design);
            var basePercent = Percent(baseLoad, design);
            var stepPercent = Percent(step, design);
            var peakPercent = Percent(peak, design);
            var hold = request.ObservationSeconds;
            // The tiny tolerance keeps a peak that equals the design, give or take floating-point
            // error, from raising a warning.
            if (estimatedPeak > design + 0.000000001) preview.Warnings.Add($"Estimated peak {estimatedPeak:0.#} kW exceeds the source Plant Test design capacity {design:0.#} kW; scheduled load is capped at 100%.");
            if (peak < design * 0.10) preview.Warnings.Add($"The scheduled peak is only {peakPercent:0.#}% of design capacity; this draft may not excite the plant sufficiently for tuning.");
            // The threshold is the larger of 1 kW and 0.5% of design. For a 150 kW design that is
            // 1 kW, so the example's 20 kW step passes.
            if (step - baseLoad < Math.Max(1.0, design * 0.005)) preview.Warnings.Add("The requested load step is less than 0.5% of design capacity after capping; increase area, density, or step size before using it for identification.");
            // Takes the lowest minimum load among enabled criteria that are scoped to at least one
            // phase. With no such criteria it falls back to 0, so the warning below cannot fire.
            var lowestCriterion = draft.AcceptanceCriteria.Where(item => item.Enabled && item.PhaseIds.Count > 0).Select(item => item.MinimumLoadPercent).DefaultIfEmpty(0.0).Min();
            if (peakPercent + 0.000000001 < lowestCriterion) preview.Warnings.Add($"The scheduled peak {peakPercent:0.#}% is below the lowest phase-scoped acceptance threshold {lowestCriterion:0.#}%; review the copied criteria in the new draft.");
            // Example: 0 to 80 kW at 10 kW/min takes 480 s, and 80 to 150 kW takes 420 s. Both
            // values are clamped to between 30 and 3600 s.
            var rampUp = RampSeconds(0.0, baseLoad, safeRate);
            var peakRamp = RampSeconds(baseLoad, peak, safeRate);
            var label = string.IsNullOrWhiteSpace(request.DisplayName) ? request.Archetype.ToString() : request.DisplayName.Trim();
            // The id joins the slugged source id and the lowercased archetype, and it also becomes
            // the suggested file name.
            draft.Id = $"{Slug(source.Id)}-{request.Archetype.ToString().ToLowerInvariant()}-load-draft";
            draft.Name = $"{source.Name} — {label} load draft";
            draft.Description = $"Generated as a new unsaved engineering draft from Evidence V2 run {manifest.RunId}. " +
                $"Reference: {request.FloorAreaSquareMeters:0.#} m² at {request.PeakLoadDensityWattsPerSquareMeter:0.#} W/m², {request.BaseLoadPercentOfPeak:0.#}% base, {request.ScreeningStepPercentOfPeak:0.#}% step and {request.RampPercentOfPeakPerMinute:0.###}% of peak per minute. {request.Assumptions} " +
                "This is a screening estimate, not a certified building or process load calculation; review every phase and criterion before saving or running.";
            // Binds the draft to the same compiled-plan signature as the evidence run, which the
            // preflight below also receives.
            draft.RequiredIntegrationPlanSignature = manifest.IntegrationPlanSignature;
            // Replaces the copied phases. Startup and shutdown have fixed lengths of 240 s and 180
            // s at 0% load, and shutdown alone clears the enable request. With a 300 s hold, the
            // example totals 240+480+5×300+420+180 = 2820 s.
            draft.Phases =
            [
                Phase("startup", "Startup and proof", 240.0, 0.0, 0.0, PlantTestInterpolation.Step, "Preserves the source startup/proof gate before applying the generated load timeline."),
                Phase("low-load", "Ramp to estimated base load", rampUp, 0.0, basePercent, PlantTestInterpolation.Ramp, $"Estimated base {estimatedBase:0.#} kW; scheduled {baseLoad:0.#} kW at {safeRate:0.#} kW/min."),
                Phase("base-load", "Estimated base-load hold", hold, basePercent, basePercent, PlantTestInterpolation.Step, $"Observe external-controller stability at the estimated {label} base load."),
                Phase("medium-load", "Screening load step", hold, basePercent, stepPercent, PlantTestInterpolation.Step, $"Step +{step - baseLoad:0.#} kW and observe direction, delay, t63, t90, overshoot, settling and final error."),
                Phase("step-recovery", "Return to estimated base load", hold, stepPercent, basePercent, PlantTestInterpolation.Step, "Provides the opposite load-change direction without changing mappings or acceptance definitions."),
                Phase("peak-ramp", "Ramp to estimated peak load", peakRamp, basePercent, peakPercent, PlantTestInterpolation.Ramp, $"Ramp {baseLoad:0.#} to {peak:0.#} kW at approximately {safeRate:0.#} kW/min."),
                Phase("design-load", "Estimated peak-load hold", hold, peakPercent, peakPercent, PlantTestInterpolation.Step, $"Hold the capped screening peak {peak:0.#} kW for response and acceptance review."),
                Phase("unload", "Unload and recovery", hold, peakPercent, basePercent, PlantTestInterpolation.Step, $"Unload to the estimated base {baseLoad:0.#} kW and observe recovery."),
                Phase("shutdown", "Shutdown", 180.0, 0.0, 0.0, PlantTestInterpolation.Step, "Remove the enable request and retain the source shutdown evidence boundary.", false)
            ];
            // Only diagnostics of Error severity block the draft; lower-severity diagnostics from
            // the plan service are not copied into the preview's warnings.
            var errors = _plans.Validate(draft, draft.RequiredIntegrationProjectId, manifest.IntegrationPlanSignature).Diagnostics.Where(item => item.Severity == PlantTestDiagnosticSeverity.Error).Select(item => item.Message).ToArray();
            if (errors.Length > 0) throw new InvalidDataException("Generated Plant Test draft failed structural preflight: " + string.Join("; ", errors));
            preview.SourceRunId = manifest.RunId;
            preview.SourcePlanId = source.Id;
            preview.SourcePlanSignature = manifest.IntegrationPlanSignature;
            preview.SuggestedFileName = draft.Id + ".modbustest";
            preview.DesignCapacityKw = design;
            preview.EstimatedBaseLoadKw = estimatedBase;
            preview.EstimatedPeakLoadKw = estimatedPeak;
            preview.ScheduledBaseLoadKw = baseLoad;
            preview.ScheduledStepLoadKw = step;
            preview.ScheduledPeakLoadKw = peak;
            preview.ScheduledRampKwPerMinute = safeRate;
            preview.TotalDurationSeconds = draft.Phases.Sum(item => item.DurationSeconds);
            // The phases are copied with ClonePhase, so editing the preview's phase list does not
            // change the objects in DraftPlan.
            preview.Phases = [.. draft.Phases.Select(ClonePhase)];
            preview.DraftPlan = draft;
            preview.Succeeded = true;
            preview.Status = $"Generated an unsaved {draft.Phases.Count}-phase {label} timeline draft from hashed run {manifest.RunId}; source plan unchanged. Estimated {estimatedBase:0.#}–{estimatedPeak:0.#} kW; scheduled {baseLoad:0.#}–{peak:0.#} kW of {design:0.#} kW design.";
        }
        catch (Exception exception) { preview.Status = exception.Message; }
        return preview;
    }

    /// <summary>
    /// All bounds are inclusive. Zero base load is allowed, but the step and ramp percentages must
    /// be strictly positive.
    /// </summary>
    private static void Validate(PlantLoadTimelineDraftRequest request)
    {
        RequireRange(request.FloorAreaSquareMeters, 1.0, 10_000_000.0, "Floor area");
        RequireRange(request.PeakLoadDensityWattsPerSquareMeter, 1.0, 5000.0, "Peak load density");
        RequireRange(request.BaseLoadPercentOfPeak, 0.0, 100.0, "Base-load percentage");
        RequireRange(request.ScreeningStepPercentOfPeak, 0.1, 100.0, "Screening-step percentage");
        RequireRange(request.RampPercentOfPeakPerMinute, 0.01, 100.0, "Ramp percentage per minute");
        RequireRange(request.ObservationSeconds, 30.0, 14_400.0, "Observation time");
    }
    /// <summary>
    /// The IsFinite check rejects NaN and infinities, which would otherwise slip past both
    /// comparisons.
    /// </summary>
    private static void RequireRange(double value, double minimum, double maximum, string name) { if (!double.IsFinite(value) || value < minimum || value > maximum) throw new InvalidDataException($"{name} must be between {minimum:0.###} and {maximum:0.###}."); }
    /// <summary>
    /// Deserializes with case-insensitive property names and with enums read as strings. A JSON
    /// null literal yields null, which is reported as an invalid manifest.
    /// </summary>
    private static PlantTestEvidenceManifest ReadManifest(string root)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"Evidence directory '{root}' does not exist.");
        var path = Path.Combine(root, "evidence-manifest.json");
        if (!File.Exists(path)) throw new FileNotFoundException("Evidence manifest is missing.", path);
        var json = File.ReadAllText(path);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new JsonStringEnumConverter());
        return JsonSerializer.Deserialize<PlantTestEvidenceManifest>(json, options) ?? throw new InvalidDataException("Evidence manifest is empty or invalid.");
    }
    private static void VerifyArtifact(string root, PlantTestEvidenceManifest manifest, string name)
    {
        // If two artifacts share the path, ignoring case, SingleOrDefault throws
        // InvalidOperationException, and Preview turns that into Status text.
        var artifact = manifest.Artifacts.SingleOrDefault(item => string.Equals(item.RelativePath, name, StringComparison.OrdinalIgnoreCase));
        // A length of 64 matches a hex-encoded SHA-256 digest. Any other length is treated as
        // having no usable hash.
        if (artifact == null || artifact.Sha256.Length != 64) throw new InvalidDataException($"Evidence manifest does not contain a hashed '{name}' artifact.");
        var path = Path.Combine(root, name);
        if (!File.Exists(path)) throw new FileNotFoundException($"Evidence artifact '{name}' is missing.", path);
        using var stream = File.OpenRead(path);
        // Hashes the file contents as a stream and lowercases the hex. The comparison below also
        // ignores case, so recorded uppercase hashes still match.
        var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        if (!string.Equals(actual, artifact.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Evidence artifact '{name}' does not match its recorded SHA-256 hash.");
    }
    /// <summary>
    /// Durations are rounded to 3 decimals and load percentages to 6, using banker's rounding.
    /// Properties not set here keep the phase type's defaults.
    /// </summary>
    private static PlantTestPhaseDefinition Phase(string id, string name, double durationSeconds, double loadStartPercent, double loadEndPercent, PlantTestInterpolation interpolation, string notes, bool enable = true) => new()
    {
        Id = id,
        Name = name,
        DurationSeconds = Math.Round(durationSeconds, 3, MidpointRounding.ToEven),
        LoadStartPercent = Math.Round(loadStartPercent, 6, MidpointRounding.ToEven),
        LoadEndPercent = Math.Round(loadEndPercent, 6, MidpointRounding.ToEven),
        EnableRequest = enable,
        Interpolation = interpolation,
        Notes = notes
    };
    /// <summary>
    /// Copies the listed scalar properties field by field, so the copy shares no phase object with
    /// the draft.
    /// </summary>
    private static PlantTestPhaseDefinition ClonePhase(PlantTestPhaseDefinition source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        DurationSeconds = source.DurationSeconds,
        LoadStartPercent = source.LoadStartPercent,
        LoadEndPercent = source.LoadEndPercent,
        OtherChillersStartPercent = source.OtherChillersStartPercent,
        OtherChillersEndPercent = source.OtherChillersEndPercent,
        EnableRequest = source.EnableRequest,
        Interpolation = source.Interpolation,
        Notes = source.Notes,
        CondenserEnteringStartCelsius = source.CondenserEnteringStartCelsius,
        CondenserEnteringEndCelsius = source.CondenserEnteringEndCelsius,
        AmbientStartCelsius = source.AmbientStartCelsius,
        AmbientEndCelsius = source.AmbientEndCelsius
    };
    /// <summary>
    /// Clamps to 0–100, so loads above design never schedule more than 100%. The divisor is already
    /// checked to be positive and finite.
    /// </summary>
    private static double Percent(double loadKw, double designCapacityKw) => Math.Clamp(loadKw / designCapacityKw * 100.0, 0.0, 100.0);
    /// <summary>
    /// The 0.001 floor prevents division by zero. The 30–3600 s clamp bounds each ramp phase even
    /// when the change is tiny or the rate is very slow.
    /// </summary>
    private static double RampSeconds(double startKw, double endKw, double rateKwPerMinute) => Math.Clamp(Math.Abs(endKw - startKw) / Math.Max(0.001, rateKwPerMinute) * 60.0, 30.0, 3600.0);
    private static string Slug(string value)
    {
        // Every character that is not a letter or digit becomes a hyphen. Splitting on hyphens and
        // dropping empty entries then collapses runs and trims the ends, so "Chiller Plant #2"
        // becomes "chiller-plant-2".
        var normalized = new string(value.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray());
        var slug = string.Join('-', normalized.Split('-', StringSplitOptions.RemoveEmptyEntries));
        // An id with no letters or digits falls back to a fixed prefix, so the draft id never
        // begins with a hyphen.
        return string.IsNullOrWhiteSpace(slug) ? "plant-test" : slug;
    }
}
