/*
 * Keeps one shared design basis per project package and keeps the saved Plant Test scenario and
 * the legacy topology in line with it. Update is the single path that changes the basis: it hashes
 * the basis as JSON into a fingerprint, records a per-field origin, stores a copy and bumps the
 * revision only when the content changes. SetOverride, ApplyCalculatedValues, CaptureTest and
 * Migrate all go through Update. CaptureTest saves a test without its design parts and stamps it
 * with the design revision and fingerprint, and RestoreTest rebuilds a full plan by merging the
 * basis back in. Reviews store per-section sub-fingerprints so they go stale only when their
 * inputs change. ValidateContract and CheckTopologyConsistency only report diagnostics and change
 * neither design nor topology.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Manages the durable contract between Configurator design basis and Plant Test scenario.</summary>
public static class ProjectSystemDesignService
{
    /// <summary>
    /// Shared by Copy, Hash and every node round-trip here, so any change to these options changes
    /// every stored fingerprint. Public fields are serialized too, and enums are written as their
    /// names, so renaming an enum member also changes hashes.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Deep copy by JSON round-trip: only members these options serialize survive, and the result
    /// shares no instances with the input.
    /// </summary>
    public static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options)!;

    /// <summary>
    /// Fingerprint is the uppercase hex SHA-256 (64 characters) of the UTF-8 JSON. JSON member
    /// order follows declaration order, so reordering or adding basis members changes every
    /// fingerprint and makes saved tests and reviews look stale.
    /// </summary>
    public static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        JsonSerializer.Serialize(value, Options))));

    /// <summary>
    /// The source text picks the origin kind: a source starting with "Legacy" (ordinal,
    /// case-sensitive) marks changed fields as Migrated, and any other source marks them as
    /// Calculated.
    /// </summary>
    public static void Update(ProjectSystemDesign design, ProjectDesignBasis basis, string source)
    {
        var fingerprint = Hash(basis);
        // An unchanged basis leaves the revision alone, so re-saving identical values does not
        // make a captured test report the design as changed.
        if (fingerprint == design.Fingerprint) return;
        var old = JsonSerializer.SerializeToNode(design.Basis, Options)!.AsObject();
        foreach (var field in JsonSerializer.SerializeToNode(basis, Options)!.AsObject())
        {
            // Compares whole top-level JSON properties, so one edit inside Fluid or a circuit row
            // marks the whole Fluid or Circuits field. While Revision is zero or less, every field
            // counts as changed and gets an origin.
            if (design.Revision <= 0 || !JsonNode.DeepEquals(old[field.Key], field.Value))
            {
                // A user override keeps its Overridden origin even when its value changes here.
                // Only SetOverride replaces it.
                if (!design.Origins.TryGetValue(field.Key, out var origin) ||
                    origin.Kind != ProjectDesignValueKind.Overridden)
                    design.Origins[field.Key] = new ProjectDesignValueOrigin
                        {
                            Kind = source.StartsWith("Legacy", StringComparison.Ordinal)
                                ? ProjectDesignValueKind.Migrated
                                : ProjectDesignValueKind.Calculated,
                            Source = source,
                        };
            }
        }
        // Stores a copy so that later edits to the caller's basis object cannot change the design
        // without going through Update.
        design.Basis = Copy(basis);
        design.Fingerprint = fingerprint;
        design.Revision++;
    }

    /// <summary>
    /// Hashes only the fields a section depends on. For example, editing Circuits changes the
    /// "refrigerant" and the fallback fingerprints but not "water" or "electrical". Any section
    /// name that is not listed hashes the whole basis. Anonymous-type member names become JSON
    /// keys, so renaming a member changes that section's hash.
    /// </summary>
    public static string DependencyFingerprint(ProjectSystemDesign design, string section)
    {
        var value = section switch
        {
            "water" => Hash(new
            {
                design.Basis.Fluid,
                design.Basis.FluidDensityKgPerM3,
                design.Basis.CoolingCapacityKw,
                design.Basis.EvaporatorEnteringCelsius,
                design.Basis.EvaporatorLeavingCelsius,
                design.Basis.EvaporatorFlowKgPerSecond,
                design.Basis.EvaporatorVolumeFlowM3PerSecond,
                design.Basis.CondenserType,
                design.Basis.CondenserEnteringCelsius,
                design.Basis.CondenserLeavingCelsius,
                design.Basis.CondenserFlowKgPerSecond,
                design.Basis.TotalElectricalPowerKw,
                design.Basis.FanPowerKw,
                design.Basis.OtherAuxiliaryPowerKw,
            }),
            "refrigerant" => Hash(new
            {
                design.Basis.CoolingCapacityKw,
                design.Basis.Circuits,
                design.Basis.FlashTanks,
            }),
            "electrical" => Hash(new
            {
                design.Basis.TotalElectricalPowerKw,
                design.Basis.FanPowerKw,
                design.Basis.OtherAuxiliaryPowerKw,
            }),
            _ => Hash(design.Basis),
        };
        return value;
    }

    /// <summary>
    /// False when the section was never reviewed. After MarkReviewed("electrical"), a change to
    /// FanPowerKw makes it stale, but a change to Circuits does not.
    /// </summary>
    public static bool IsReviewCurrent(ProjectSystemDesign design, string section) =>
        design.Reviews.TryGetValue(section, out var review) &&
        review.DependencyFingerprint == DependencyFingerprint(design, section);

    public static void MarkReviewed(ProjectSystemDesign design, string section)
    {
        // Replaces any earlier review for the section and captures the fingerprint of the current
        // basis, so call it after the design changes being reviewed.
        design.Reviews[section] = new ProjectDesignReview
        {
            DependencyFingerprint = DependencyFingerprint(design, section),
            ReviewedUtc = DateTime.UtcNow,
        };
    }

    public static void SetOverride(ProjectSystemDesign design, string field, JsonNode? value, string reason)
    {
        // Checked first, so a missing reason throws before the design is touched.
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("An override requires a reason.", nameof(reason));
        var node = JsonSerializer.SerializeToNode(design.Basis, Options)!.AsObject();
        // The field must be a top-level key of the serialized basis. Nested paths are not
        // accepted.
        if (!node.ContainsKey(field)) throw new ArgumentException("Unknown design field.", nameof(field));
        // The node is cloned because a JsonNode can have only one parent, and attaching the
        // caller's node here would fail if it already belonged to another tree. A null value
        // writes JSON null.
        node[field] = value?.DeepClone();
        // If the value's JSON type does not fit the field, deserialization throws before Update
        // runs, and the design stays unchanged. When the value equals the current one, Update
        // returns early without a new revision, but the origin below is still rewritten.
        Update(design, JsonSerializer.Deserialize<ProjectDesignBasis>(node, Options)!, "Explicit design override");
        // Set after Update so that it replaces the Calculated origin Update may have just given
        // this field. When the field was already overridden, this replaces the old reason.
        design.Origins[field] = new ProjectDesignValueOrigin
        {
            Kind = ProjectDesignValueKind.Overridden,
            Source = "User",
            Reason = reason,
        };
    }

    /// <summary>
    /// Copies only the fields named as keys of dependencies from the calculated basis. Values the
    /// user has overridden are kept. Each dependency list is recorded as the field's DependsOn.
    /// </summary>
    public static void ApplyCalculatedValues(
        ProjectSystemDesign design,
        ProjectDesignBasis calculated,
        IReadOnlyDictionary<string, List<string>> dependencies)
    {
        var node = JsonSerializer.SerializeToNode(design.Basis, Options)!.AsObject();
        var result = JsonSerializer.SerializeToNode(calculated, Options)!.AsObject();
        foreach (var name in dependencies.Keys)
        {
            // Throws on the first unknown name. Only the local node has changed by then, so the
            // design stays as it was.
            if (!node.ContainsKey(name)) throw new ArgumentException($"Unknown calculated field '{name}'.");
            if (!design.Origins.TryGetValue(name, out var origin) ||
                origin.Kind != ProjectDesignValueKind.Overridden)
                node[name] = result[name]?.DeepClone();
        }
        // Update labels changed fields with a plain Calculated origin, and the loop below then
        // rewrites every dependency field, even unchanged ones, so each one carries its DependsOn
        // list.
        Update(
            design,
            JsonSerializer.Deserialize<ProjectDesignBasis>(node, Options)!,
            "Design calculation");
        foreach (var field in dependencies)
            if (!design.Origins.TryGetValue(field.Key, out var origin) ||
                origin.Kind != ProjectDesignValueKind.Overridden)
                design.Origins[field.Key] = new ProjectDesignValueOrigin
                {
                    Kind = ProjectDesignValueKind.Calculated,
                    Source = "Design calculation",
                    DependsOn = field.Value.ToList(),
                };
    }

    /// <summary>
    /// Converts a plan's design section into a basis, copying the fluid, circuits and flash tanks
    /// so the two objects share no instances. Volume flow is US gallons per minute times
    /// 6.30901964e-5, so 100 gpm becomes 0.00630901964 m³/s. RestoreTest reverses this.
    /// </summary>
    public static ProjectDesignBasis FromPlan(PlantTestPlan plan)
    {
        var design = plan.Design;
        var sizing = design.Sizing;
        return new ProjectDesignBasis
        {
            CondenserType = plan.CondenserType,
            Fluid = Copy(plan.Fluid),
            CoolingCapacityKw = design.FullLoadCapacityKw,
            EvaporatorEnteringCelsius = design.EvaporatorEnteringCelsius,
            EvaporatorLeavingCelsius = design.EvaporatorLeavingCelsius,
            EvaporatorFlowKgPerSecond = design.EvaporatorFlowKgPerSecond,
            CondenserEnteringCelsius = design.CondenserEnteringCelsius,
            CondenserLeavingCelsius = design.CondenserLeavingCelsius,
            CondenserFlowKgPerSecond = design.CondenserFlowKgPerSecond,
            TotalElectricalPowerKw = sizing.TotalElectricalPowerKw,
            FanPowerKw = sizing.FanPowerKw,
            OtherAuxiliaryPowerKw = sizing.OtherAuxiliaryPowerKw,
            EvaporatorVolumeFlowM3PerSecond = sizing.EvaporatorFlowUsGpm * 6.30901964e-5,
            FluidDensityKgPerM3 = sizing.WaterDensityKgPerM3,
            CalibrateCoolingCapacity = sizing.CalibrateCoolingCapacity,
            Circuits = Copy(sizing.Circuits),
            FlashTanks = Copy(sizing.FlashTanks),
        };
    }

    public static void CaptureTest(
        SystemIntegrationProjectPackage package,
        PlantTestPlan plan,
        bool updateDesign = true)
    {
        // Validation runs before anything in the package changes, so a failing plan leaves both
        // design and test as they were.
        PlantTestPreviewContract.ValidateDraft(plan);
        package.SystemDesign ??= new ProjectSystemDesign();
        // With updateDesign false, the existing basis is kept, and the test is stamped with the
        // current revision and fingerprint as they stand.
        if (updateDesign) Update(package.SystemDesign, FromPlan(plan), "Design editor");
        // These keys are removed because design, fluid and condenser type live only in the shared
        // basis. ValidateContract reports an error if a stored scenario still contains them.
        var node = JsonSerializer.SerializeToNode(plan, Options)!.AsObject();
        node.Remove("design");
        node.Remove("fluid");
        node.Remove("condenserType");
        package.PlantTest = new ProjectPlantTest
        {
            SystemId = package.System.Id,
            DesignRevision = package.SystemDesign.Revision,
            DesignFingerprint = package.SystemDesign.Fingerprint,
            AmbientCelsius = plan.Design.AmbientCelsius,
            Scenario = node,
        };
    }

    /// <summary>
    /// Wraps the basis in a throwaway package so RestoreTest's mapping can be reused. The result is
    /// never null because both sections are set, but whatever scenario a new ProjectPlantTest
    /// carries must deserialize and pass ValidateDraft, or this throws.
    /// </summary>
    public static PlantTestPlan CreateDesignPlan(ProjectDesignBasis basis) =>
        RestoreTest(new SystemIntegrationProjectPackage
        {
            SystemDesign = new ProjectSystemDesign { Basis = Copy(basis) },
            PlantTest = new ProjectPlantTest(),
        })!;

    public static PlantTestPlan? RestoreTest(SystemIntegrationProjectPackage package)
    {
        // Returns null when the package lacks either the test or the design.
        if (package.PlantTest is not { } test || package.SystemDesign is not { } design) return null;
        var plan = test.Scenario.Deserialize<PlantTestPlan>(Options)!;
        // Validates the scenario as stored, before the shared design is merged in below.
        PlantTestPreviewContract.ValidateDraft(plan);
        var basis = design.Basis;
        plan.CondenserType = basis.CondenserType;
        plan.Fluid = Copy(basis.Fluid);
        // Replaces any design section the scenario might carry. Basis values that are unset become
        // 0, and the ambient temperature comes from the test, not the basis.
        plan.Design = new PlantTestDesignDefinition
        {
            FullLoadCapacityKw = basis.CoolingCapacityKw ?? 0,
            EvaporatorEnteringCelsius = basis.EvaporatorEnteringCelsius ?? 0,
            EvaporatorLeavingCelsius = basis.EvaporatorLeavingCelsius ?? 0,
            EvaporatorFlowKgPerSecond = basis.EvaporatorFlowKgPerSecond ?? 0,
            CondenserEnteringCelsius = basis.CondenserEnteringCelsius ?? 0,
            CondenserLeavingCelsius = basis.CondenserLeavingCelsius ?? 0,
            CondenserFlowKgPerSecond = basis.CondenserFlowKgPerSecond ?? 0,
            AmbientCelsius = test.AmbientCelsius,
            Sizing = new PlantTestDesignSizing
            {
                TotalElectricalPowerKw = basis.TotalElectricalPowerKw,
                FanPowerKw = basis.FanPowerKw,
                OtherAuxiliaryPowerKw = basis.OtherAuxiliaryPowerKw,
                EvaporatorFlowUsGpm = basis.EvaporatorVolumeFlowM3PerSecond / 6.30901964e-5,
                WaterDensityKgPerM3 = basis.FluidDensityKgPerM3,
                CalibrateCoolingCapacity = basis.CalibrateCoolingCapacity,
                Circuits = Copy(basis.Circuits),
                FlashTanks = Copy(basis.FlashTanks),
            },
        };
        // Older scenarios without a building environment get an unconfigured one, so the design
        // can always be applied to it.
        plan.BuildingEnvironment ??= PlantTestBuildingEnvironment.CreateUnconfigured();
        PlantTestBuildingDesignService.Apply(plan.BuildingEnvironment, plan.Design);
        return plan;
    }

    public static void Migrate(SystemIntegrationProjectPackage package)
    {
        // Runs only once: a package that already has a design is never migrated again.
        if (package.SystemDesign is not null) return;
        var topology = package.PlantTopology;
        // Prefers the water system with Id "Evaporator" and falls back to the older single
        // WaterConfirmation. The condenser confirmation may be absent, which leaves its flow
        // unset.
        var eva = topology.WaterSystems.FirstOrDefault(w => w.Id == "Evaporator")?.Confirmation ??
                  topology.WaterConfirmation;
        var con = topology.WaterSystems.FirstOrDefault(w => w.Id == "Condenser")?.Confirmation;
        package.SystemDesign = new ProjectSystemDesign();
        // A design capacity of zero or less becomes unspecified instead of 0. Flows use the analog
        // full scale when the mode has analog flow and the normal flow otherwise. Because the
        // source starts with "Legacy", each field that gets an origin is marked Migrated.
        Update(package.SystemDesign, new ProjectDesignBasis
        {
            CondenserType = topology.CondenserType == PlantCondenserType.WaterCooled
                ? PlantTestCondenserType.WaterCooled
                : PlantTestCondenserType.AirCooled,
            CoolingCapacityKw = topology.DesignCoolingCapacityKw > 0 ? topology.DesignCoolingCapacityKw : null,
            EvaporatorFlowKgPerSecond = TelteRex.Models.PlantWaterConfirmationModes.HasAnalogFlow(eva.Mode)
                ? eva.AnalogFullScaleKgPerSecond : eva.NormalFlowKgPerSecond,
            CondenserFlowKgPerSecond = con is null ? null :
                TelteRex.Models.PlantWaterConfirmationModes.HasAnalogFlow(con.Mode)
                ? con.AnalogFullScaleKgPerSecond
                : con.NormalFlowKgPerSecond,
            Fluid = new PlantTestFluidDefinition { HeatCapacityKjPerKgK = eva.WaterHeatCapacityKjPerKgK },
            FanPowerKw = topology.FanBanks.Sum(f => f.RatedBankPowerKw),
        }, "Legacy System topology; temperatures and electrical input require review");
        package.MigrationHistory.Add(new ProjectMigrationRecord
        {
            TimestampUtc = DateTime.UtcNow,
            FromSchema = package.SchemaVersion,
            ToSchema = "9.0",
            Message = "Created project-owned SI design from saved topology. Unknown design inputs remain unspecified; no test or activation was inferred.",
        });
        package.SchemaVersion = "9.0";
    }

    /// <summary>Validates duplicated System/test data before any executor can start.</summary>
    public static IEnumerable<ProjectPackageDiagnostic> ValidateContract(SystemIntegrationProjectPackage package)
    {
        // Lazy iterator: checks run only as the caller enumerates, and a null design produces no
        // diagnostics at all.
        var design = package.SystemDesign;
        if (design is null) yield break;
        if (design.Basis is null || design.Basis.Fluid is null || design.Basis.Circuits is null ||
            design.Basis.FlashTanks is null || design.Origins is null || design.Reviews is null)
        {
            yield return new ProjectPackageDiagnostic(
                ProjectDiagnosticSeverity.Error,
                "InvalidSystemDesignContract",
                "System design sections cannot be null.");
            // Stops here because the checks below would dereference these null sections.
            yield break;
        }
        // Recomputing the hash catches any edit to Basis made without going through Update.
        if (design.SchemaVersion != "1.0" || design.Revision < 1 || Hash(design.Basis) != design.Fingerprint)
            yield return new ProjectPackageDiagnostic(
                ProjectDiagnosticSeverity.Error,
                "InvalidSystemDesignContract",
                "System design version, revision or content fingerprint is invalid.");
        if (package.PlantTest is not { } test) yield break;
        if (test.Scenario is null)
        {
            yield return new ProjectPackageDiagnostic(
                ProjectDiagnosticSeverity.Error,
                "InvalidProjectPlantTest",
                "Plant Test scenario is missing.");
            yield break;
        }
        // Also reports an error when the test belongs to another System id, or when it still
        // carries the design, fluid or condenser type keys that CaptureTest removes.
        if (test.SchemaVersion != "1.0" || test.SystemId != package.System.Id ||
            test.Scenario.ContainsKey("design") || test.Scenario.ContainsKey("fluid") ||
            test.Scenario.ContainsKey("condenserType"))
            yield return new ProjectPackageDiagnostic(
                ProjectDiagnosticSeverity.Error,
                "InvalidProjectPlantTest",
                "The test must reference this System project and use its shared design.");
        // This is a warning, not an error. Any change that bumped the revision or fingerprint
        // after CaptureTest triggers it.
        if (test.DesignFingerprint != design.Fingerprint || test.DesignRevision != design.Revision)
            yield return new ProjectPackageDiagnostic(
                ProjectDiagnosticSeverity.Warning,
                "PlantTestDesignReviewRequired",
                "System design changed since the test was prepared. Review the test before running.");
        // The failure is kept in a variable because C# does not allow yield return inside a try
        // block that has a catch clause. Other exception types are not caught and escape to the
        // caller during enumeration.
        string? failure = null;
        try
        {
            var plan = RestoreTest(package);
            if (plan is null || plan.Phases is null || plan.AcceptanceCriteria is null ||
                plan.PointMappings is null || plan.ThermalResponse is null || plan.Evidence is null ||
                plan.InjectionDrafts is null) failure = "Plant Test scenario contains missing sections.";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or InvalidDataException)
        { failure = ex.Message; }
        if (failure is not null)
            yield return new ProjectPackageDiagnostic(
                ProjectDiagnosticSeverity.Error,
                "InvalidProjectPlantTest",
                failure);
    }

    /// <summary>Checks that legacy design fields still point to the saved Configurator design.</summary>
    public static IReadOnlyList<ProjectPackageDiagnostic> CheckTopologyConsistency(
        SystemIntegrationProjectPackage package)
    {
        var diagnostics = new List<ProjectPackageDiagnostic>();
        var design = package.SystemDesign;
        if (design is null) return diagnostics;
        var basis = design.Basis;
        var topology = package.PlantTopology;
        // Allows 3% of the expected value, with a floor of 0.000001. Expected 50 accepts 51.4 (a
        // difference of 1.4, within 1.5) but rejects 51.6. A negative or non-finite expected value
        // always fails, and so does a non-finite actual value.
        bool ApproximatelyEqual(double actual, double expected) =>
            double.IsFinite(actual) && double.IsFinite(expected) && expected >= 0 &&
            Math.Abs(actual - expected) <= Math.Max(Math.Abs(expected) * 0.03, 0.000001);
        void Require(string name, double actual, double expected)
        {
            if (!ApproximatelyEqual(actual, expected))
                diagnostics.Add(new ProjectPackageDiagnostic(
                    ProjectDiagnosticSeverity.Error,
                    "SystemDesignNotStaged",
                    $"The saved System design for {name} does not match its component settings. Calculate and stage the design before activation. The draft can still be saved."));
        }
        if (basis.CalibrateCoolingCapacity && basis.CoolingCapacityKw is > 0)
            Require("cooling capacity", topology.DesignCoolingCapacityKw, basis.CoolingCapacityKw.Value);
        if (basis.FanPowerKw > 0)
            Require("fan electrical budget", topology.FanBanks.Sum(f => f.RatedBankPowerKw), basis.FanPowerKw);
        // True when calibration is off, electrical power and volume flow are zero, and both
        // evaporator temperatures are unset. The calculator-based checks are then skipped, and
        // only the circuit and flash-tank checks at the end run.
        var explicitCooling = !basis.CalibrateCoolingCapacity && basis.TotalElectricalPowerKw == 0 &&
            basis.EvaporatorVolumeFlowM3PerSecond == 0 && basis.EvaporatorEnteringCelsius is null &&
            basis.EvaporatorLeavingCelsius is null;
        if (!explicitCooling)
        {
            // Returns early on missing inputs, which also skips the circuit and flash-tank checks
            // at the end.
            if (basis.CoolingCapacityKw is not { } capacity ||
                basis.EvaporatorEnteringCelsius is not { } evaporatorEntering ||
                basis.EvaporatorLeavingCelsius is not { } evaporatorLeaving ||
                (basis.CondenserType == PlantTestCondenserType.WaterCooled &&
                (basis.CondenserEnteringCelsius is null || basis.CondenserLeavingCelsius is null)))
            {
                diagnostics.Add(new ProjectPackageDiagnostic(
                    ProjectDiagnosticSeverity.Error,
                    "SystemDesignIncomplete",
                    "Complete the capacity and water temperatures in Configurator, calculate, then apply topology."));
                return diagnostics;
            }
            try
            {
                // Recalculates the topology from the basis against the current topology, then
                // compares stored values with the calculated ones. A loop missing from the stored
                // topology is compared as 0 and fails unless the calculated value is about 0.
                var calculatedTopology = PlantTestDesignCalculator.Calculate(CreateDesignPlan(basis), topology).Topology;
                foreach (var calculatedLoop in calculatedTopology.WaterSystems.Where(w =>
                             w.Id == "Evaporator" || (basis.CondenserType == PlantTestCondenserType.WaterCooled && w.Id == "Condenser")))
                {
                    var stored = topology.WaterSystems.FirstOrDefault(w => w.Id == calculatedLoop.Id)?.Confirmation;
                    Require($"{calculatedLoop.Id} normal flow", stored?.NormalFlowKgPerSecond ?? 0,
                        calculatedLoop.Confirmation.NormalFlowKgPerSecond);
                    Require($"{calculatedLoop.Id} analog full scale", stored?.AnalogFullScaleKgPerSecond ?? 0,
                        calculatedLoop.Confirmation.AnalogFullScaleKgPerSecond);
                    Require($"{calculatedLoop.Id} heat capacity", stored?.WaterHeatCapacityKjPerKgK ?? 0,
                        calculatedLoop.Confirmation.WaterHeatCapacityKjPerKgK);
                    Require($"{calculatedLoop.Id} saved design flow",
                        calculatedLoop.Id == "Evaporator"
                            ? basis.EvaporatorFlowKgPerSecond ?? 0
                            : basis.CondenserFlowKgPerSecond ?? 0,
                        calculatedLoop.Confirmation.NormalFlowKgPerSecond);
                }
                if (basis.TotalElectricalPowerKw > 0)
                    Require("fan electrical budget", topology.FanBanks.Sum(f => f.RatedBankPowerKw), basis.FanPowerKw);
                // With calibration off, the topology's design capacity must be about 0 (within
                // 0.000001).
                if (!basis.CalibrateCoolingCapacity)
                    Require("disabled cooling calibration", topology.DesignCoolingCapacityKw, 0);
                foreach (var row in basis.Circuits.Where(c => c.DesignFlowKgPerSecond > 0))
                {
                    // Single throws InvalidOperationException when a circuit, compressor, level
                    // side or economizer slot is missing or duplicated. The catch below turns that
                    // into one SystemDesignInvalid error and stops every later check.
                    var circuit = calculatedTopology.Circuits.Single(c => c.Number == row.CircuitNumber);
                    var stored = topology.Circuits.Single(c => c.Number == row.CircuitNumber);
                    var compressorFlow = calculatedTopology.Compressors
                        .Where(c => c.CircuitNumber == row.CircuitNumber)
                        .Sum(c => c.MainLiquidDesignMassFlowKgPerSecond);
                    Require($"circuit {row.CircuitNumber} saved refrigerant flow", row.DesignFlowKgPerSecond, compressorFlow);
                    foreach (var compressor in calculatedTopology.Compressors
                                 .Where(c => c.CircuitNumber == row.CircuitNumber))
                        Require($"compressor {compressor.Number} liquid flow",
                            topology.Compressors.Single(c => c.Number == compressor.Number).MainLiquidDesignMassFlowKgPerSecond,
                            compressor.MainLiquidDesignMassFlowKgPerSecond);
                    foreach (var level in circuit.CondenserLevels.Where(l => l.Enabled))
                        Require($"circuit {row.CircuitNumber} {level.MonitoringLocation} {level.Side} liquid flow",
                            stored.CondenserLevels.Single(l => l.Side == level.Side).DesignMassFlowKgPerSecond,
                            level.DesignMassFlowKgPerSecond);
                    if (circuit.Evaporator.Enabled)
                        Require($"circuit {row.CircuitNumber} evaporator flow",
                            stored.Evaporator.DesignMassFlowKgPerSecond, circuit.Evaporator.DesignMassFlowKgPerSecond);
                }
                foreach (var row in basis.FlashTanks.Where(t => t.InletKgPerSecond > 0))
                {
                    // Compares the flash-tank inlet flow with the calculated upstream flow twice:
                    // once against the saved basis row and once against the stored topology.
                    var upstream = calculatedTopology.Circuits.Single(c => c.Number == row.CircuitNumber)
                        .Economizers.Single(e => e.Slot == row.Slot).FlashTank.DesignMassFlowKgPerSecond;
                    Require($"circuit {row.CircuitNumber} flash tank {row.Slot} saved inlet",
                        row.InletKgPerSecond, upstream);
                    Require($"circuit {row.CircuitNumber} flash tank {row.Slot} inlet",
                        package.PlantTopology.Circuits.Single(c => c.Number == row.CircuitNumber).Economizers
                            .Single(e => e.Slot == row.Slot).FlashTank.DesignMassFlowKgPerSecond,
                        upstream);
                }
            }
            catch (InvalidOperationException ex)
            {
                diagnostics.Add(new ProjectPackageDiagnostic(
                    ProjectDiagnosticSeverity.Error,
                    "SystemDesignInvalid",
                    "Configurator design requires correction: " + ex.Message));
                return diagnostics;
            }
            var confirmation = topology.WaterSystems.FirstOrDefault(w => w.Id == "Evaporator")?.Confirmation ??
                               topology.WaterConfirmation;
            // Expected evaporator mass flow in kg/s. It is volume flow times density when volume
            // flow is set, for example 0.01 m³/s × 998 = 9.98. Otherwise it is capacity / (cp ×
            // ΔT), for example 350 / (4.186 × (12 − 7)) ≈ 16.72. A zero ΔT gives an infinite
            // result, which always fails the check.
            double expectedLoad = basis.EvaporatorVolumeFlowM3PerSecond > 0
                ? basis.EvaporatorVolumeFlowM3PerSecond * basis.FluidDensityKgPerM3
                : basis.CoolingCapacityKw!.Value / (basis.Fluid.HeatCapacityKjPerKgK *
                    (basis.EvaporatorEnteringCelsius!.Value - basis.EvaporatorLeavingCelsius!.Value));
            Require("evaporator water flow", TelteRex.Models.PlantWaterConfirmationModes.HasAnalogFlow(confirmation.Mode)
                ? confirmation.AnalogFullScaleKgPerSecond : confirmation.NormalFlowKgPerSecond, expectedLoad);
            // Checks only whether each side is water-cooled, so any two non-water-cooled types
            // count as matching.
            if ((topology.CondenserType == PlantCondenserType.WaterCooled) !=
                (basis.CondenserType == PlantTestCondenserType.WaterCooled))
                diagnostics.Add(new ProjectPackageDiagnostic(
                    ProjectDiagnosticSeverity.Error,
                    "SystemDesignNotStaged",
                    "System design and topology have different condenser types. Review and stage the design before activation."));
            if (basis.CondenserType == PlantTestCondenserType.WaterCooled)
            {
                var condenser = topology.WaterSystems.FirstOrDefault(w => w.Id == "Condenser")?.Confirmation;
                // Heat rejected is capacity plus electrical input minus fan and auxiliary power:
                // 350 + 80 − 6 − 4 = 420 kW. With leaving 35 and entering 30, the expected flow is
                // 420 / (4.186 × 5) ≈ 20.07 kg/s.
                double heat = basis.CoolingCapacityKw!.Value + basis.TotalElectricalPowerKw
                    - basis.FanPowerKw - basis.OtherAuxiliaryPowerKw;
                var expectedFlow = heat / (basis.Fluid.HeatCapacityKjPerKgK *
                    (basis.CondenserLeavingCelsius!.Value - basis.CondenserEnteringCelsius!.Value));
                Require("condenser water flow", condenser is null ? 0 :
                    TelteRex.Models.PlantWaterConfirmationModes.HasAnalogFlow(condenser.Mode)
                    ? condenser.AnalogFullScaleKgPerSecond
                    : condenser.NormalFlowKgPerSecond, expectedFlow);
            }
        }
        // Runs on every path that reaches this point, including explicit cooling. The expected
        // flow is duty / refrigerating effect, for example 175 kW / 150 kJ/kg ≈ 1.167 kg/s,
        // compared with the sum over that circuit's compressors.
        foreach (var row in basis.Circuits.Where(c => c.RefrigeratingEffectKjPerKg > 0))
            Require($"circuit {row.CircuitNumber} refrigerant flow",
                topology.Compressors.Where(c => c.CircuitNumber == row.CircuitNumber)
                    .Sum(c => c.MainLiquidDesignMassFlowKgPerSecond),
                row.CoolingDutyKw / row.RefrigeratingEffectKjPerKg);
        // Expected inlet is liquid outlet / (1 − vapor fraction), so 0.8 with a fraction of 0.2
        // gives 1.0. A fraction of 1 makes it infinite and always fails. A missing circuit or slot
        // is compared as 0 here instead of throwing.
        foreach (var row in basis.FlashTanks.Where(t => t.LiquidOutletKgPerSecond > 0))
            Require($"circuit {row.CircuitNumber} flash tank {row.Slot} inlet flow",
                topology.Circuits.FirstOrDefault(c => c.Number == row.CircuitNumber)
                     ?.Economizers.FirstOrDefault(e => e.Slot == row.Slot)?.FlashTank.DesignMassFlowKgPerSecond ?? 0,
                row.LiquidOutletKgPerSecond / (1 - row.VaporMassFraction));
        return diagnostics;
    }
}
