/*
 * Builds the engine-neutral preview input from a workspace project, a Plant Test plan and an
 * optional preview preparation. Structural nulls throw. Every other problem becomes a diagnostic,
 * so a single call reports all findings. Parameters start as Missing and are filled first from
 * project and plan records, then from preparation assumptions, which may fill only gaps. Each
 * compressor is then resolved from topology, equipment selection, graph rating and embedded
 * behavior table, and phases get cumulative start times. The result carries a fingerprint computed
 * over the assembled input.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using TelteRex.Models;
using PidLab.Core;
using PidLab.Core.Preview;

namespace TelteRex.Services;

/// <summary>Converts selected workspace records into the neutral Preview contract. It does not construct or run an engine session.</summary>
public static class PlantTestPreviewProjectAdapter
{
    /// <summary>
    /// Returns a PreviewInput even when it is full of errors; callers read its findings to decide
    /// whether an estimate may run. When no preparation is passed, the one derived from the plan is
    /// used.
    /// </summary>
    public static PreviewInput Capture(
        SystemIntegrationProjectPackage project,
        PlantTestPlan plan,
        PreviewPreparation? preparation = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(plan);
        // The default is resolved before the preparation's collections are null-checked, so those
        // checks apply to a supplied and a derived preparation alike.
        preparation ??= PlantTestPreviewContract.PreparationFor(plan);
        // A disk plan can contain null collection entries. Tell the user to
        // recover the selected records rather than surfacing a raw exception.
        ArgumentNullException.ThrowIfNull(plan.Design);
        ArgumentNullException.ThrowIfNull(plan.ThermalResponse);
        ArgumentNullException.ThrowIfNull(plan.Phases);
        ArgumentNullException.ThrowIfNull(project.Devices);
        ArgumentNullException.ThrowIfNull(preparation.Assumptions);
        ArgumentNullException.ThrowIfNull(preparation.Equipment);
        // Later loops dereference each phase and device without null checks, so null entries are
        // rejected here instead of failing midway.
        if (plan.Phases.Any(p => p is null) || project.Devices.Any(d => d is null))
            throw new ArgumentException("Load structurally valid project and phase records before capturing a preview.");

        // All local helpers append to this one builder, so findings keep the order in which the
        // checks run. It is frozen when the result is built, and nothing is added after that.
        var findings = ImmutableArray.CreateBuilder<PreviewDiagnostic>();
        void Add(PreviewDiagnosticSeverity severity, string code, string field, string message)
            => findings.Add(new PreviewDiagnostic(severity, code, field, message));
        void Error(string code, string field, string message) => Add(PreviewDiagnosticSeverity.Error, code, field, message);
        void Missing(string field, string message) => Add(PreviewDiagnosticSeverity.MissingInput, "MissingInput", field, message);

        // Both fingerprints are taken from the records as passed in, before any validation, so
        // they identify the source data whatever the diagnostics say.
        string projectFingerprint = PreviewFingerprint.Compute(project);
        string planFingerprint = PreviewFingerprint.Compute(plan);
        // An absent System yields an empty id. The check below reports it, and the empty value
        // still flows into the identity and the schedule validation.
        string projectId = project.System?.Id ?? "";
        if (string.IsNullOrWhiteSpace(projectId))
            Error("ProjectIdentity", "System.Id", "A stable selected-project identity is required.");

        // ProjectKind is empty in committed schema-8 chiller files. SchemaVersion
        // is the stable discriminator; the kind alone is not treated as proof of
        // a Kiltech chiller integration. Accept only current chiller major
        // versions and do not mistake a modular-signals assembly for a chiller.
        bool chillerSchemaMatches = string.IsNullOrEmpty(project.ProjectKind)
            && System.Version.TryParse(project.SchemaVersion, out Version? projectVersion)
            && projectVersion.Major is >= 8 and <= 10;
        // A schema outside 8 through 10, or any non-empty ProjectKind, is reported as unsupported. Capture
        // continues so the remaining diagnostics are still reported.
        if (!chillerSchemaMatches)
            Add(PreviewDiagnosticSeverity.Unsupported, "ProjectProfile", "ProjectKind",
                "Select a prepared .quavodor chiller project; modular-signals and plant assemblies require a separate adapter.");
        if (string.IsNullOrWhiteSpace(plan.Id))
            Error("PlanIdentity", "Plan.Id", "A stable test-plan identity is required.");
        // Accepts major 10 with minor 0 through 6; "10.7" or "11.0" is Unsupported.
        // Version.TryParse needs at least two components, so a bare "10" fails to parse and is
        // reported the same way. The project schema check above behaves alike.
        if (!Version.TryParse(plan.SchemaVersion, out Version? planVersion)
            || planVersion.Major != 10 || planVersion.Minor > 6)
            Add(PreviewDiagnosticSeverity.Unsupported, "PlanSchema", "Plan.SchemaVersion",
                "This capture adapter supports Plant Test schemas 10.0 through 10.6.");
        // The plan must name the selected project either by its integration project id or by its
        // system id. A blank reference is always an error.
        if (string.IsNullOrWhiteSpace(plan.RequiredIntegrationProjectId)
            || (plan.RequiredIntegrationProjectId != project.Integration?.ProjectId
                && plan.RequiredIntegrationProjectId != projectId))
            Error("PlanProjectMismatch", "RequiredIntegrationProjectId",
                "The test plan does not identify the selected project draft.");
        // This is an exact string comparison, so "1.0.0" is rejected as well.
        if (preparation.SchemaVersion != "1.0")
            Error("PreparationSchema", "Preparation", "Unsupported preview preparation version.");

        // Every enum member is seeded as Missing so later indexer reads never hit an absent key.
        // The required-parameter check reuses each Missing entry's Source text as its message.
        var parameters = ImmutableDictionary.CreateBuilder<PreviewParameter, PreviewValue>();
        foreach (PreviewParameter key in Enum.GetValues<PreviewParameter>())
            parameters[key] = PreviewValue.Missing("Not configured in the selected project or preview preparation.");
        // A null value leaves the current entry untouched. A non-null value is stored with Project
        // origin, and the assumption loop below refuses to replace that origin.
        void Project(PreviewParameter key, double? value, string source)
        {
            if (value is not null) parameters[key] = PreviewValue.Project(value.Value, source);
        }

        // A missing SystemDesign or Basis leaves all design-derived parameters Missing and skips
        // the mismatch check.
        var design = project.SystemDesign?.Basis;
        if (design is not null)
        {
            Project(PreviewParameter.DesignLoadKw, design.CoolingCapacityKw, "SystemDesign.Basis.CoolingCapacityKw (thermal load percentage basis)");
            Project(PreviewParameter.TargetCelsius, design.EvaporatorLeavingCelsius, "SystemDesign.Basis.EvaporatorLeavingCelsius (design target; controller target unverified)");
            Project(PreviewParameter.EvaporatorFlowKgPerSecond, design.EvaporatorFlowKgPerSecond, "SystemDesign.Basis.EvaporatorFlowKgPerSecond");
            Project(PreviewParameter.CondenserFlowKgPerSecond, design.CondenserFlowKgPerSecond, "SystemDesign.Basis.CondenserFlowKgPerSecond");
            Project(PreviewParameter.CondenserEnteringCelsius, design.CondenserEnteringCelsius, "SystemDesign.Basis.CondenserEnteringCelsius");
            Project(PreviewParameter.FluidHeatCapacityKjPerKgK, design.Fluid?.HeatCapacityKjPerKgK, "SystemDesign.Basis.Fluid.HeatCapacityKjPerKgK");
            Project(PreviewParameter.FluidDensityKgPerM3, design.FluidDensityKgPerM3, "SystemDesign.Basis.FluidDensityKgPerM3");
            // A zero or negative total electrical power is treated as not supplied and stays
            // Missing. The other design fields are stored as given and checked later by
            // ValidParameter.
            Project(PreviewParameter.TotalElectricalPowerKw,
                design.TotalElectricalPowerKw > 0 ? design.TotalElectricalPowerKw : null,
                "SystemDesign.Basis.TotalElectricalPowerKw");
            Project(PreviewParameter.FanPowerKw, design.FanPowerKw, "SystemDesign.Basis.FanPowerKw");
            Project(PreviewParameter.OtherAuxiliaryPowerKw, design.OtherAuxiliaryPowerKw, "SystemDesign.Basis.OtherAuxiliaryPowerKw");
            // Capacity and leaving temperature are compared only when the draft has them, using
            // exact equality; the condenser type is always compared. Example: a draft capacity of
            // 500 kW against a plan FullLoadCapacityKw of 480 gives PlanDesignMismatch.
            if ((design.CoolingCapacityKw is { } capacityKw && capacityKw != plan.Design.FullLoadCapacityKw)
                || (design.EvaporatorLeavingCelsius is { } leavingCelsius && leavingCelsius != plan.Design.EvaporatorLeavingCelsius)
                || design.CondenserType != plan.CondenserType)
                Error("PlanDesignMismatch", "Design",
                    "Refresh the Plan from the selected draft design before estimating; design values disagree.");
        }
        else
        {
            // Only a Missing finding is recorded, so capture goes on and the design-based
            // parameters are later reported one by one as required inputs.
            Missing("SystemDesign", "The selected draft has no design basis; no previous active design is substituted.");
        }

        // A null design yields Unknown through the discard arm, which triggers the CondenserType
        // missing finding.
        PreviewCoolingType cooling = design?.CondenserType switch
        {
            PlantTestCondenserType.WaterCooled => PreviewCoolingType.WaterCooled,
            PlantTestCondenserType.AirCooled => PreviewCoolingType.AirCooled,
            _ => PreviewCoolingType.Unknown
        };
        if (cooling == PreviewCoolingType.Unknown)
            Missing("CondenserType", "Select the project's cooling type.");
        // Plan-derived values also take Project origin, so a preview assumption cannot override
        // the plan's ambient or response times.
        Project(PreviewParameter.AmbientCelsius, plan.Design.AmbientCelsius, "PlantTest.Design.AmbientCelsius");
        Project(PreviewParameter.EvaporatorReturnResponseSeconds, plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds, "PlantTest.ThermalResponse.EvaporatorReturnTimeConstantSeconds");
        Project(PreviewParameter.CondenserLeavingResponseSeconds, plan.ThermalResponse.CondenserLeavingTimeConstantSeconds, "PlantTest.ThermalResponse.CondenserLeavingTimeConstantSeconds");
        // The flow minimum and flow response time are captured only when variable flow is enabled.
        // Otherwise they stay Missing unless an assumption supplies them.
        if (plan.ThermalResponse.UseVariableEvaporatorFlow)
        {
            Project(PreviewParameter.MinimumEvaporatorFlowPercent, plan.ThermalResponse.MinimumEvaporatorFlowPercent, "PlantTest.ThermalResponse.MinimumEvaporatorFlowPercent");
            Project(PreviewParameter.EvaporatorFlowResponseSeconds, plan.ThermalResponse.EvaporatorFlowTimeConstantSeconds, "PlantTest.ThermalResponse.EvaporatorFlowTimeConstantSeconds");
            // The flow values are still captured when variable flow is enabled. The unsupported note only
            // flags that the model does not use them yet.
            Add(PreviewDiagnosticSeverity.Unsupported, "VariableFlow", "ThermalResponse", "Variable flow is retained in the source fingerprint; its model adapter is not implemented in Phase 1.");
        }
        // These Unsupported findings record features the preview does not model. They do not stop
        // the capture.
        if (plan.BuildingEnvironment?.Enabled == true)
            Add(PreviewDiagnosticSeverity.Unsupported, "BuildingEnvironment", "BuildingEnvironment", "The enabled building/other-chiller model needs an explicit model adapter; do not replace its thermal inventory with the Lab water volume.");
        if (plan.InjectionDrafts is { Count: > 0 })
            Add(PreviewDiagnosticSeverity.Unsupported, "InjectionSchedule", "InjectionDrafts", "Injection definitions are retained in the plan fingerprint but are not yet modeled by Preview.");
        if (plan.AssemblyTest is not null)
            Add(PreviewDiagnosticSeverity.Unsupported, "AssemblyScenario", "AssemblyTest", "Assembly controls, faults and sequence checks require an assembly adapter.");

        // Preparation assumptions fill only parameters not supplied by the project.
        foreach (var value in preparation.Assumptions)
        {
            // IsDefined runs first because the builder's indexer throws for a key it does not
            // hold, such as an integer cast to the enum. TargetCelsius is refused even when the
            // project left it Missing, so the water target can come only from the design.
            if (!Enum.IsDefined(value.Key))
                Error("ParameterIdentity", value.Key.ToString(), "Unknown preview parameter.");
            else if (parameters[value.Key].Origin == PreviewValueOrigin.Project || value.Key == PreviewParameter.TargetCelsius)
                Error("ProjectOverride", value.Key.ToString(), "A preview assumption cannot replace a project-owned value or supply a manual water target.");
            else parameters[value.Key] = ExactAssumption(value.Value, value.Key.ToString());
        }
        // Validation runs after the assumptions are applied, so project and assumption values get
        // the same range rules. Missing entries have no value and are skipped here.
        foreach (var value in parameters)
        {
            double? raw = value.Value.Value;
            // NaN or infinity is always rejected, and ValidParameter then applies the range for
            // the key. For example, a DesignLoadKw of 0 is rejected, while a
            // TransferOverlapSeconds of 0 passes.
            if (raw.HasValue && (!double.IsFinite(raw.Value) || !ValidParameter(value.Key, raw.Value)))
                Error("ParameterValue", value.Key.ToString(), "Invalid value for the parameter's canonical units.");
        }

        // The preview never chooses a Legacy or Enhanced default; missing state is an error.
        if (preparation.NativePid is null)
            Missing("NativePid", "No project-native PID snapshot is available. Supply an explicitly described Legacy/Enhanced preview assumption.");
        else
        {
            // Only ArgumentException from Validate becomes a diagnostic. Any other exception type
            // propagates out of Capture.
            try { preparation.NativePid.Validate(); }
            catch (ArgumentException ex) { Error("NativePid", "NativePid", ex.Message); }
            if (string.IsNullOrWhiteSpace(preparation.PidAssumptionReason))
                Error("PidProvenance", "NativePid", "Describe the preview PID assumption; it is not deployed-controller telemetry.");
            // LabSupervisor is rejected because the integrated preview must run one of the two
            // named recovery profiles.
            if (preparation.NativePid.RecoveryMode == KiltechRecoveryMode.LabSupervisor)
                Error("PidProfile", "NativePid", "Choose Legacy or Enhanced recovery for the integrated Kiltech preview.");
            if (preparation.NativePid.RecoveryTest?.Enabled == true)
                Error("EmbeddedDemandEvent", "NativePid", "Declare demand holds/caps in CapacityActions so they cannot be lost on phase transfer.");
        }

        // compressors collects one entry per topology row. Rows that fail their checks are still
        // added, so later counts and order checks include them.
        var compressors = ImmutableArray.CreateBuilder<PreviewCompressor>();
        // Without topology the loop does nothing and the NoCompressors error below fires.
        var compressorTopology = project.PlantTopology?.Compressors ?? new List<ProjectPlantCompressorDefinition>();
        // deviceIds also scopes the equipment assumptions after the loop; knownEquipment detects
        // repeated compressor numbers.
        var deviceIds = new HashSet<string>(StringComparer.Ordinal);
        var knownEquipment = new HashSet<int>();
        // Ordering by Number makes the compressor array and its diagnostics follow compressor
        // numbering, whatever the order in the file.
        foreach (var compressor in compressorTopology.OrderBy(c => c.Number))
        {
            string id = compressor.StableDeviceId;
            // The condition short-circuits. A blank id never reaches the set, and a duplicate id
            // stops before its number is recorded, so one row yields at most one
            // CompressorIdentity error.
            if (string.IsNullOrWhiteSpace(id) || !deviceIds.Add(id) || compressor.Number < 1 || !knownEquipment.Add(compressor.Number))
                Error("CompressorIdentity", id, "Compressor numbers and stable device IDs must be nonempty and unique.");
            // Zero or several matching device definitions give an error. definition is then the
            // first match or null, and the checks that need it are skipped when it is null.
            var definitions = project.Devices.Where(d => d.StableId == id).ToArray();
            if (definitions.Length != 1) Error("EquipmentIdentity", id, "Exactly one project equipment definition must match this compressor.");
            var definition = definitions.FirstOrDefault();
            // Selections are matched by compressor number. A missing EquipmentEnvironment gives an
            // empty array, so equipment becomes null.
            var selection = project.EquipmentEnvironment?.Compressors.Where(c => c.CompressorNumber == compressor.Number).ToArray()
                ?? Array.Empty<CompressorSelectionSettings>();
            if (selection.Length > 1)
                Error("EquipmentSelection", id, "Duplicate equipment selections cannot be resolved silently.");
            var equipment = selection.FirstOrDefault();
            // The family comes from the equipment selection first, then from the device's
            // compressorType override, else an empty string, which maps to Unknown.
            var type = equipment?.CompressorType
                ?? (definition?.DeviceMapOverrides.TryGetValue("compressorType", out var rawType) == true ? rawType : "");
            string? normalizedType = type?.ToUpperInvariant();
            // Matching is case-insensitive through the invariant upper-casing, so "vt" maps to VT;
            // any other text maps to Unknown.
            var family = normalizedType switch
            {
                "TT" => PreviewCompressorFamily.TT,
                "VT" => PreviewCompressorFamily.VT,
                _ => PreviewCompressorFamily.Unknown
            };
            // A conflict is reported only when both sources declare a type and they differ,
            // ignoring case.
            if (equipment?.CompressorType is not null
                && definition?.DeviceMapOverrides.TryGetValue("compressorType", out var duplicateType) == true
                && !string.Equals(equipment.CompressorType, duplicateType, StringComparison.OrdinalIgnoreCase))
                Error("EquipmentFamilyConflict", id, "Selected equipment and device compressor families disagree.");
            // An Unknown family is Unsupported rather than an error, and the compressor is still
            // captured with that family.
            if (family == PreviewCompressorFamily.Unknown)
                Add(PreviewDiagnosticSeverity.Unsupported, "CompressorFamily", id, "Explicit TT/VT family identity is required; filenames and model capacity numbers are not used.");
            // The topology model must agree with the device definition, and the model and
            // refrigerant must agree with the selection, all ignoring case. Absent sources are not
            // compared.
            if ((definition is not null
                    && !string.Equals(definition.Model, compressor.Model, StringComparison.OrdinalIgnoreCase))
                || (equipment is not null
                    && (!string.Equals(equipment.SelectedModel, compressor.Model, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(equipment.SelectedRefrigerant, compressor.Refrigerant, StringComparison.OrdinalIgnoreCase))))
                Error("EquipmentConflict", id, "Topology and selected equipment model/refrigerant identities disagree.");
            // An absent or unparsable lift mode falls back to Standard for the identity. Behavior
            // matching below then uses that Standard identity.
            var identity = CompressorBehaviorIdentity.Create(type, compressor.Model, compressor.Refrigerant,
                Enum.TryParse<CompressorLiftMode>(equipment?.LiftMode, true, out var lift) ? lift : CompressorLiftMode.Standard,
                equipment?.ConfiguredVoltage, equipment?.FrequencyHz);
            // Skipped for an Unknown family. Otherwise the declared type must equal the type held
            // by the behavior identity just created, ignoring case.
            if (family != PreviewCompressorFamily.Unknown
                && !string.Equals(type, identity.CompressorType, StringComparison.OrdinalIgnoreCase))
                Error("EquipmentFamilyConflict", id, "The model identity conflicts with its declared compressor family.");
            // The compressor's demand point is looked up by id plus "/points/Demand"; for id "C1"
            // that is "C1/points/Demand". Only distinct non-blank parent ids count.
            var graphNodes = project.Integration?.Graph?.Nodes ?? new List<VisualGraphNode>();
            var parents = graphNodes.Where(n => n.SystemPointId == id + "/points/Demand" && !string.IsNullOrWhiteSpace(n.ParentNodeId))
                .Select(n => n.ParentNodeId).Distinct().ToArray();
            // A rating is used only when exactly one parent exists and exactly one Equipment node
            // has that id. Any other case leaves capacity Missing unless an assumption fills it.
            var ratings = parents.Length == 1
                ? graphNodes.Where(n => n.Id == parents[0] && n.Kind == VisualGraphNodeKind.Equipment).ToArray()
                : Array.Empty<VisualGraphNode>();
            var rating = ratings.Length == 1 ? ratings[0] : null;
            // A graph rating enters with Project origin, so the Overlay below refuses a
            // preparation capacity for this compressor.
            PreviewValue capacity = rating?.RatedCapacityKw is double ratedCapacity
                ? PreviewValue.Project(ratedCapacity, $"Integration.Graph.Nodes[{rating.Id}].RatedCapacityKw (base capacity)")
                : PreviewValue.Missing("No unambiguous equipment rating linked to the compressor demand point.");
            if (rating is not null && !string.Equals(rating.Model, compressor.Model, StringComparison.OrdinalIgnoreCase))
                Error("GraphEquipmentConflict", id, "The graph rating refers to a different compressor model.");
            // Ambiguity is reported in addition to capacity staying Missing, so the user sees why
            // no rating was taken.
            if (parents.Length > 1 || ratings.Length > 1)
                Error("GraphEquipmentAmbiguous", id, "Multiple graph equipment identities match the compressor demand point.");
            // Only CoolingContribution children of the chosen rating that define RatedCapacityKw
            // are compared, using exact equality.
            if (rating is not null)
                foreach (var contribution in graphNodes.Where(n => n.ParentNodeId == rating.Id && n.BlockType == "CoolingContribution")
                    .Where(n => n.Parameters.TryGetValue("RatedCapacityKw", out double value)))
                    if (contribution.Parameters["RatedCapacityKw"] != rating.RatedCapacityKw)
                        Error("GraphCapacityConflict", id, "Equipment and cooling-contribution base capacities disagree.");
            // The equipment selection's source mode wins over the topology's BehaviorMode. The
            // check below flags it when the two differ.
            string sourceMode = equipment?.BehaviorTableSourceMode ?? compressor.BehaviorMode;
            // Enum.TryParse also accepts numeric strings, so IsDefined is needed to reject numbers
            // outside the enum.
            bool modeValid = Enum.TryParse<CompressorBehaviorTableSourceMode>(sourceMode, true, out var mode)
                && Enum.IsDefined(mode);
            if (!modeValid) Error("BehaviorSourceMode", id, "Select a valid compressor behavior source mode in System Setup and apply the configuration.");
            if (equipment is not null && !string.Equals(sourceMode, compressor.BehaviorMode, StringComparison.OrdinalIgnoreCase))
                Error("BehaviorSelectionConflict", id,
                    "System topology and embedded behavior selection disagree. Apply the corrected System Setup configuration, then Reload from Plan.");
            // Select only by exact behavior identity and source mode. An
            // "unverified/no table" fallback can make an edited model looked
            // like data-backed behavior and is not a project interface.
            var behaviors = (project.EquipmentEnvironment?.BehaviorAssets
                    ?? new System.Collections.Generic.List<ProjectBehaviorAsset>())
                .Where(a => a.CompressorNumber == compressor.Number || a.CompressorNumber is null).ToArray();
            // Assets tied to this compressor number and unnumbered shared assets are both
            // candidates. An invalid mode matches nothing.
            var identityMatches = behaviors.Where(a => modeValid && a.SourceMode == mode
                && a.Identity == identity).ToArray();
            var behaviorMatches = identityMatches.Where(a => a.CompressorNumber == compressor.Number).ToArray();
            // Numbered matches take priority over shared ones. One numbered match plus one shared
            // match selects the numbered one; two shared matches with no numbered one are
            // ambiguous and select nothing.
            var selectedBehaviorChoices = behaviorMatches.Length != 0 ? behaviorMatches : identityMatches;
            if (selectedBehaviorChoices.Length > 1)
                Error("BehaviorAmbiguous", id,
                    "Multiple behavior assets match this compressor's selected identity and source mode.");
            var selectedBehavior = selectedBehaviorChoices.Length == 1 ? selectedBehaviorChoices[0] : null;
            // This error fires only when assets with the selected mode exist but none has this
            // identity. With no assets of that mode at all, only the missing-table finding below
            // appears.
            if (modeValid && identityMatches.Length == 0 && behaviors.Any(a => a.SourceMode == mode))
                Error("BehaviorIdentity", id,
                    "No embedded behavior matches the selected model, refrigerant, lift, voltage and frequency. Apply the corrected System Setup configuration.");
            PreviewBehaviorAsset? asset = null;
            PreviewValue electrical = PreviewValue.Missing("No full-demand electrical input in an embedded behavior table.");
            // An empty or absent table, or no unique selection, leaves both asset and electrical
            // power unresolved.
            if (selectedBehavior?.TableJson is { Length: > 0 } json)
            {
                // The hash is taken over the UTF-8 bytes of the stored string. ToHexString gives
                // uppercase hex, so the comparison ignores case. A mismatch is an error, but the
                // asset is still built with the computed hash.
                string actualSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
                if (!string.Equals(actualSha, selectedBehavior.TableSha256, StringComparison.OrdinalIgnoreCase))
                    Error("BehaviorHash", id, "Embedded behavior bytes do not match their declared SHA-256.");
                asset = new PreviewBehaviorAsset(actualSha, json, selectedBehavior.SourceMode.ToString(), selectedBehavior.Identity.BehaviorKey);
                electrical = TryElectrical(json, id);
            }
            else
                Missing(id + ".Behavior", $"No unique embedded {sourceMode} behavior table was found for this compressor selection. Apply the corrected System Setup configuration, then Reload from Plan.");

            // No project field supplies start and stop order, so only a preparation assumption can
            // resolve them.
            PreviewValue start = PreviewValue.Missing("Start order is not declared by this project contract.");
            PreviewValue stop = PreviewValue.Missing("Stop order is not declared by this project contract.");
            // Equipment assumptions are keyed by stable device id. Each field goes through
            // Overlay, which keeps Project values and validates provenance.
            if (preparation.Equipment.TryGetValue(id, out var values))
            {
                // Project-owned compressor values remain unchanged; absent
                // fields may use an explicit Plant Test estimate. The adapter
                // does not infer rotation order from node or numeric IDs.
                capacity = Overlay(capacity, values.BaseCoolingCapacityKw, id + ".BaseCoolingCapacityKw");
                electrical = Overlay(electrical, values.ElectricalPowerKw, id + ".ElectricalPowerKw");
                start = Overlay(start, values.StartOrder, id + ".StartOrder");
                stop = Overlay(stop, values.StopOrder, id + ".StopOrder");
            }
            // All four values must be present and strictly positive. A missing one is reported
            // with its own Source text as the message.
            foreach ((string label, PreviewValue value) in new[] {
                ("BaseCoolingCapacityKw", capacity), ("ElectricalPowerKw", electrical), ("StartOrder", start), ("StopOrder", stop)
            })
            {
                if (value.Value is not { } number)
                    Missing(id + "." + label, value.Source);
                else if (!double.IsFinite(number) || number <= 0)
                    Error("EquipmentValue", id + "." + label, "Equipment values must be finite and positive.");
            }

            // Embedded per-compressor runtime limits remain native behavior-
            // asset alert IDs. The preview never guesses engine alarm IDs.
            var limits = ImmutableArray.ToImmutableArray(
                (project.EquipmentEnvironment?.RuntimeLimits
                    ?? new System.Collections.Generic.List<ProjectCompressorRuntimeLimit>())
                    .Where(l => l.CompressorNumber == compressor.Number)
                    .Select(l => new PreviewLimit(l.AlertId, l.IsAlarmLimit, l.Value,
                        "native (mapping required)", l.Identity.BehaviorKey)));
            // Native limit values are carried exactly, so only non-finite numbers are rejected.
            if (limits.Any(l => !double.IsFinite(l.Value)))
                Error("RuntimeLimit", id, "A captured native limit is not finite.");
            // The Information note appears only for compressors that have limits.
            if (!limits.IsEmpty)
                Add(PreviewDiagnosticSeverity.Information, "NativeLimitsCaptured", id, "Native limits are retained exactly; interpretation belongs to the engine adapter.");
            // The compressor is added even after errors on it, so the input stays complete and
            // every error stays traceable to its id.
            compressors.Add(new PreviewCompressor(id, compressor.Number, compressor.CircuitNumber, family, compressor.Model, compressor.Refrigerant, identity.BehaviorKey, capacity, electrical, start, stop, asset, limits));
        }
        // An empty list is an error regardless of why topology produced no rows.
        if (compressors.Count == 0) Error("NoCompressors", "Compressors", "The selected draft contains no supported chiller compressor definitions.");
        // Assumptions are a complete set keyed by compressor ID. Identifying
        // non-chiller/auxiliary rows prevents them from changing sequencing,
        // behavior selection or capacity while still preserving evidence.
        foreach (string id in preparation.Equipment.Keys.Where(id => !deviceIds.Contains(id)))
            Error("AssumptionScope", id, "Equipment assumption is not part of the selected chiller.");

        // A custom order may be sparse or contain duplicates. Never normalize
        // such a sequence silently; each compressor must identify its exact order.
        void ValidateOrders(IEnumerable<PreviewValue> values, string field)
        {
            // Only ranks that are present are checked; absent ones were already reported as
            // missing. With 3 compressors, ranks 1, 3, 3 fail as duplicates, 1, 2, 4 fail as out
            // of range, and 1.5 fails as not whole.
            var orders = values.Where(v => v.Value is not null).Select(v => v.Value!.Value).ToArray();
            if (orders.Any(v => v != Math.Truncate(v) || v < 1 || v > compressors.Count)
                || orders.Distinct().Count() != orders.Length)
                Error("EquipmentOrder", field,
                    $"Use each rank from 1 to {compressors.Count} exactly once. Current ranks: {string.Join(", ", orders.Select(v => v.ToString("G", CultureInfo.InvariantCulture)))}. In Inputs, use Compressor start / stop order or Reset order to repair the sequence.");
        }
        // Start and stop orders are validated independently, and each can raise its own error.
        ValidateOrders(compressors.Select(c => c.StartOrder), "StartOrder");
        ValidateOrders(compressors.Select(c => c.StopOrder), "StopOrder");
        // Individually finite capacities can still add up to infinity near double.MaxValue, so the
        // total is checked only when every value is present.
        if (compressors.All(c => c.BaseCoolingCapacityKw.Value is not null) && !double.IsFinite(compressors.Sum(c => c.BaseCoolingCapacityKw.Value!.Value)))
            Error("CapacityTotal", "Compressors", "Total base cooling capacity is not finite.");

        var phases = ImmutableArray.CreateBuilder<PreviewPhase>();
        // When DesignLoadKw is Missing, the lifted nullable arithmetic below makes every phase's
        // kW loads null while the percentages are kept.
        double? designLoad = parameters[PreviewParameter.DesignLoadKw].Value;
        // Phase start times are cumulative. Durations of 600 and 300 seconds give starts at 0 and
        // 600.
        double time = 0;
        foreach (PlantTestPhaseDefinition def in plan.Phases)
        {
            // With a 500 kW design load and a 40% start percentage, the phase start load is 200
            // kW. Any interpolation other than Step maps to Ramp.
            phases.Add(new PreviewPhase(def.Id, def.Name, time, def.DurationSeconds,
                def.LoadStartPercent, def.LoadEndPercent, designLoad * def.LoadStartPercent / 100,
                designLoad * def.LoadEndPercent / 100, def.Interpolation == PlantTestInterpolation.Step ? PreviewInterpolation.Step : PreviewInterpolation.Ramp, def.EnableRequest,
                def.OtherChillersStartPercent, def.OtherChillersEndPercent,
                def.AmbientStartCelsius, def.AmbientEndCelsius,
                def.CondenserEnteringStartCelsius, def.CondenserEnteringEndCelsius, def.Notes));
            time += def.DurationSeconds;
            // Non-zero other-chiller percentages are kept on the phase but flagged, since no
            // allocation model uses them.
            if (def.OtherChillersStartPercent != 0 || def.OtherChillersEndPercent != 0)
                Add(PreviewDiagnosticSeverity.Unsupported, "OtherChillers", def.Id, "Other-chiller percentages are retained, but need an explicit load-allocation model.");
        }

        // Schedule checks run on the finished phases and can see the scan period even if it is
        // still Missing.
        findings.AddRange(PreviewScheduleValidation.Validate(phases.ToImmutable(), preparation.CapacityActions, projectId, parameters[PreviewParameter.ScanSeconds].Value));
        // Each required key still Missing after project and assumption filling yields one Missing
        // finding.
        foreach (PreviewParameter required in RequiredParameters)
            if (parameters[required].Value is null) Missing(required.ToString(), parameters[required].Source);
        // Example: stage-up 20 and stage-down 25 is out of order, and so is 20 with 20. The check
        // is skipped when either value is absent.
        if (StageThresholdsOutOfOrder(
            parameters[PreviewParameter.StageUpRemainingPercent].Value,
            parameters[PreviewParameter.StageDownRemainingPercent].Value))
            Error("StageThresholdOrder", "StageDownRemainingPercent",
                "Remaining demand for stage-down must be below the stage-up threshold.");
        // A startup percentage is required only when at least one compressor of that family
        // exists.
        if (compressors.Any(c => c.Family == PreviewCompressorFamily.TT) && parameters[PreviewParameter.TtStartupPercent].Value is null)
            Missing("TtStartupPercent", "TT startup demand is not configured.");
        if (compressors.Any(c => c.Family == PreviewCompressorFamily.VT) && parameters[PreviewParameter.VtStartupPercent].Value is null)
            Missing("VtStartupPercent", "VT startup demand is not configured.");
        // ValidParameter already requires a value above zero; this adds a whole-number check and
        // the compressor-count bound. For example, 2.5 fails, and so does 4 with three
        // compressors.
        if (parameters[PreviewParameter.InitialCompressors].Value is { } initial
            && (initial > compressors.Count || initial != Math.Truncate(initial)))
            Error("InitialCompressors", "InitialCompressors", "Initial count must be a whole number within the selected chiller.");
        // The tolerance absorbs rounding in the sum. A real difference is recorded only as
        // Information, not as an error.
        if (compressors.Count > 0 && compressors.All(c => c.BaseCoolingCapacityKw.Value is not null)
            && designLoad is { } load && Math.Abs(compressors.Sum(c => c.BaseCoolingCapacityKw.Value!.Value) - load) > 1e-6)
            Add(PreviewDiagnosticSeverity.Information, "DesignVersusBaseCapacity", "DesignLoadKw", "Design thermal load and sum of graph base ratings differ. Both are retained; economizer/derating assumptions must be explicit in the engine adapter.");
        // This note is added to every capture, whatever the other findings.
        Add(PreviewDiagnosticSeverity.Information, "ModelEstimate", "Preview", "Captured project inputs describe an offline estimate, not a run of the complete deployed controller.");

        // A missing system name becomes empty and a missing design revision becomes 0. Without a
        // native PID snapshot, the default implementation label is recorded.
        var previewIdentity = new PreviewIdentity(projectId, project.System?.Name ?? "", projectId, project.SystemDesign?.Revision ?? 0,
            projectFingerprint, plan.Id, planFingerprint,
            "", PreviewContract.ModelVersion, preparation.NativePid?.Implementation ?? "CPID-workspace-v1");
        // A missing fluid name is a Missing finding. A glycol percentage is optional but must lie
        // between 0 and 100 when given.
        var fluid = new PreviewFluid(design?.Fluid?.Name ?? "", design?.Fluid?.GlycolPercent);
        if (string.IsNullOrWhiteSpace(fluid.Name))
            Missing("Fluid.Name", "The project fluid identity is required.");
        if (fluid.GlycolPercent is { } glycol && (!double.IsFinite(glycol) || glycol < 0 || glycol > 100))
            Error("FluidComposition", "Fluid.GlycolPercent", "Glycol percentage must be finite and within 0–100%.");

        // Findings are frozen here, so no diagnostic can be added once the input is assembled.
        var provisional = new PreviewInput(previewIdentity, cooling, fluid, compressors.ToImmutable(), parameters.ToImmutable(), phases.ToImmutable(), preparation, findings.ToImmutable());
        // The fingerprint is computed over this provisional input, and the returned copy differs
        // only in the identity's InputFingerprint.
        return provisional with { Identity = previewIdentity with { InputFingerprint = PreviewFingerprint.ForInput(provisional) } };

        // An assumption must carry a value, a non-blank reason and Assumption origin. Otherwise an
        // error is raised and Missing is returned, so a required key is also reported missing.
        PreviewValue ExactAssumption(PreviewValue? value, string field)
        {
            if (value is null || value.Origin != PreviewValueOrigin.Assumption || value.Value is null || string.IsNullOrWhiteSpace(value.Source))
            {
                Error("AssumptionProvenance", field, "An assumption requires a value and a reason, explicitly marked Assumption.");
                return PreviewValue.Missing("Invalid assumption.");
            }
            return value;
        }

        // No proposal keeps the existing value. A Project value is kept and an override error is
        // raised. Otherwise a valid assumption replaces the Missing value.
        PreviewValue Overlay(PreviewValue existing, PreviewValue? proposed, string field)
        {
            if (proposed is null) return existing;
            if (existing.Origin == PreviewValueOrigin.Project)
            {
                Error("ProjectOverride", field, "A preview assumption cannot replace the saved equipment value.");
                return existing;
            }
            return ExactAssumption(proposed, field);
        }

        // Reads tables.RUNNING.dataPoints and takes ActualPowerKW from the single point whose
        // demand is exactly 100. Zero or several such points, or an absent path, give Missing.
        PreviewValue TryElectrical(string json, string id)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("tables", out var tables)
                    && tables.TryGetProperty("RUNNING", out var mode)
                    && mode.TryGetProperty("dataPoints", out var points))
                {
                    // A demand stored as 99.9999 does not match. GetDouble on a non-number throws
                    // InvalidOperationException, and that exception is caught below.
                    var full = points.EnumerateArray().Where(p => p.TryGetProperty("demand", out var demand) && demand.GetDouble() == 100).ToArray();
                    if (full.Length == 1 && full[0].GetProperty("values").TryGetProperty("ActualPowerKW", out var ePower))
                        return PreviewValue.Project(ePower.GetDouble(), $"EquipmentEnvironment.BehaviorAssets[{id}].RUNNING[100%].ActualPowerKW");
                }
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
            {
                // After a format error, control falls through to the Missing return, so both an
                // error and the missing electrical value are reported.
                Error("BehaviorFormat", id, "Invalid embedded behavior table: " + ex.Message);
            }
            return PreviewValue.Missing("Embedded behavior has no unique 100% demand electrical value; no extrapolation is performed.");
        }
    }

    /// <summary>
    /// These keys must be resolved in every capture. The TT and VT startup percentages are required
    /// separately, only when that family is present, and the remaining enum members are optional.
    /// </summary>
    private static readonly PreviewParameter[] RequiredParameters =
    {
        PreviewParameter.DesignLoadKw, PreviewParameter.TargetCelsius, PreviewParameter.EvaporatorFlowKgPerSecond,
        PreviewParameter.PlannedCapacityIncreaseFeedforwardKw,
        PreviewParameter.EvaporatorFlowSharingExponent, PreviewParameter.FluidDensityKgPerM3,
        PreviewParameter.FluidHeatCapacityKjPerKgK, PreviewParameter.PartLoadFluidTargetCelsius, PreviewParameter.CoolingEnableCelsius,
        PreviewParameter.CoolingDisableCelsius, PreviewParameter.StagingTargetTemperatureCelsius, PreviewParameter.StagingPollSeconds,
        PreviewParameter.StagingActivationTimeSeconds, PreviewParameter.StagingMinOnHoldSeconds, PreviewParameter.StagingMinOffHoldSeconds,
        PreviewParameter.StageUpRemainingPercent, PreviewParameter.StageDownRemainingPercent,
        PreviewParameter.StageUpDesiredOverPercent, PreviewParameter.StageDownDesiredUnderPercent,
        PreviewParameter.InitialCompressors, PreviewParameter.StagingForceCapacityOverrideSeconds,
        PreviewParameter.TransferOverlapSeconds, PreviewParameter.MinimumOnSeconds,
        PreviewParameter.MinimumOffSeconds
    };

    /// <summary>
    /// Temperatures accept any finite value. The listed percentages must lie within 0 to 100, the
    /// listed positive keys must be above 0, and every other key must be at least 0. For example, a
    /// MinimumEvaporatorFlowPercent of 120 is invalid.
    /// </summary>
    private static bool ValidParameter(PreviewParameter key, double value)
        => key is PreviewParameter.TargetCelsius or PreviewParameter.CondenserEnteringCelsius
            or PreviewParameter.AmbientCelsius or PreviewParameter.PartLoadFluidTargetCelsius
                or PreviewParameter.CoolingEnableCelsius or PreviewParameter.CoolingDisableCelsius
            ? true : key is PreviewParameter.MinimumEvaporatorFlowPercent or PreviewParameter.TtStartupPercent
                or PreviewParameter.VtStartupPercent
                or PreviewParameter.StageUpRemainingPercent or PreviewParameter.StageDownRemainingPercent
                or PreviewParameter.StageUpDesiredOverPercent
                ? value >= 0 && value <= 100
                : key is PreviewParameter.DesignLoadKw or PreviewParameter.FluidDensityKgPerM3
                    or PreviewParameter.FluidHeatCapacityKjPerKgK or PreviewParameter.StagingTargetTemperatureCelsius
                    or PreviewParameter.StagingPollSeconds or PreviewParameter.InitialCompressors
                    or PreviewParameter.PlannedCapacityIncreaseFeedforwardKw
                    ? value > 0 : value >= 0;

    /// <summary>
    /// Lifted comparison on nulls already yields false; the explicit null tests make that plain.
    /// Example: up 30 and down 30 returns true.
    /// </summary>
    internal static bool StageThresholdsOutOfOrder(double? up, double? down) => down >= up && up != null && down != null;
}
