/*
 * Turns guided engineering answers into a preview package built from the results of
 * ProjectSystemDesignService.Copy of the source and answers. Preview can first send the package
 * through Remap, which serializes it to JSON, rewrites point id strings that match old I/O
 * channels, installs the incoming point map and moves initial input values through
 * RemapInitialInputs. It then runs the design calculation, writes a set of summary answers and can
 * recalibrate compressor behavior assets, checking each result with ValidateEnvelope. Problems are
 * collected as EngineeringDecision entries instead of being thrown. PointId builds the point
 * identifiers that link channel map entries to references inside the package.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TelteRex.Models;
namespace TelteRex.Services;
/// <summary>
/// Converts guided engineering answers into a reviewable package revision.
/// </summary>
public static class EngineeringSetupService
{
    /// <summary>
    /// Creates editable answers from an existing package or safe defaults.
    /// </summary>
    public static EngineeringSetup CreateAnswers(SystemIntegrationProjectPackage package)
    {
        // When the package already holds a setup, the result of Copy is returned and none of the
        // defaults below apply.
        var existing = package.SystemDesign?.EngineeringSetup;
        if (existing != null) return ProjectSystemDesignService.Copy(existing);
        // Automatic flow is chosen when the basis flow is null or zero; a missing SystemDesign
        // also yields null through ?. and counts as automatic. Ambient falls back to 35 °C when
        // there is no plant test value.
        return new EngineeringSetup
        {
            TemplateName = package.System.Name,
            AutomaticFlow = package.SystemDesign?.Basis.EvaporatorVolumeFlowM3PerSecond is null or 0,
            AmbientCelsius = package.PlantTest?.AmbientCelsius ?? 35
        };
    }

    /// <summary>
    /// Applies an exact proven point map for nonidentical equipment classes.
    /// </summary>
    public static EngineeringSetupPreview Preview(
        SystemIntegrationProjectPackage source,
        ProjectDesignBasis basis,
        EngineeringSetup answers,
        ProjectPointConfiguration? pointMap = null,
        IReadOnlyDictionary<string, string>? overrides = null)
    {
        // The setup is attached to the package before remapping so that Remap's JSON round trip
        // carries it into the package it returns.
        var package = ProjectSystemDesignService.Copy(source);
        var setup = ProjectSystemDesignService.Copy(answers);
        var decisions = new List<EngineeringDecision>();
        var replacedAnswers = new List<EngineeringAnswer>();
        package.SystemDesign ??= new ProjectSystemDesign();
        package.SystemDesign.EngineeringSetup = setup;
        // Remap returns its input package unchanged when it records an IoScope or IoTemplate
        // decision; otherwise it returns a newly deserialized package.
        if (pointMap is not null)
            package = Remap(package, pointMap, overrides, decisions);
        // Re-read because a remapped package holds a different setup object, and the later writes
        // to DesignPoints, Answers and PointMapHash must land on the package that is returned.
        setup = package.SystemDesign.EngineeringSetup;
        var model = ProjectSystemDesignService.Copy(basis);
        // With automatic flow, the entered flow is cleared to zero. Otherwise a flow of zero or
        // less adds a Flow decision, but the design below still runs.
        if (setup.AutomaticFlow) model.EvaporatorVolumeFlowM3PerSecond = 0;
        else if (model.EvaporatorVolumeFlowM3PerSecond <= 0)
            decisions.Add(new("Flow", "Enter a positive known flow, or select Calculate flow from capacity and water ΔT.", "DesignBasisSection"));
        // The `is <= 0` and `is < 0` patterns do not match null, so unspecified values pass here
        // and are caught by the next check. A minimum of zero is accepted, but a maximum must be
        // above zero.
        if (setup.EvaporatorPasses is <= 0 || setup.MinimumWaterFlowKgPerSecond is < 0 || setup.MaximumWaterFlowKgPerSecond is <= 0)
            decisions.Add(new("Hydraulics", "Passes and hydraulic flow limits must be positive when supplied."));
        // Any missing hydraulic value adds a HydraulicReview entry, built with an explicit false
        // where the other decisions rely on the constructor's defaults.
        if (setup.EvaporatorPasses == null || setup.MinimumWaterFlowKgPerSecond == null || setup.MaximumWaterFlowKgPerSecond == null)
            decisions.Add(new("HydraulicReview", "Evaporator pass count or manufacturer flow limits are unspecified. Thermal flow is calculated; hydraulic suitability remains unverified.", "DesignBasisSection", false));
        // A failure of these exception types becomes a Design decision. In that case the model
        // stays as the basis copy, the topology is left as it was, and the summaries below still
        // run.
        try
        {
            // The order matters: plan from the model, calculate against the current topology,
            // apply the result into the plan, then rebuild the model from the plan so that it
            // carries the computed values such as flow.
            var plan = ProjectSystemDesignService.CreateDesignPlan(model);
            var design = PlantTestDesignCalculator.Calculate(plan, package.PlantTopology);
            PlantTestSystemDesign.Apply(plan, design.Topology, false);
            model = ProjectSystemDesignService.FromPlan(plan);
            package.PlantTopology = design.Topology;
            ProjectSystemDesignService.Update(package.SystemDesign, model, "Engineering Setup Assistant");
            // A missing calculated flow counts as zero, which fails any supplied minimum above
            // zero.
            var flow = model.EvaporatorFlowKgPerSecond ?? 0;
            if ((setup.MinimumWaterFlowKgPerSecond is { } minimum && flow < minimum)
                || (setup.MaximumWaterFlowKgPerSecond is { } maximum && flow > maximum))
                decisions.Add(new("FlowEnvelope", "Calculated flow is outside the supplied evaporator hydraulic limits. Pass count does not multiply total GPM."));
            // Mass flow divided by density gives m³/s, and dividing by 6.30901964e-05 m³/s per US
            // gallon per minute gives GPM. For example, 10 kg/s at 1000 kg/m³ gives 0.01 m³/s, or
            // about 158.503 GPM.
            replacedAnswers.Add(new("How is evaporator flow determined?", $"{flow:0.###} kg/s / {flow / model.FluidDensityKgPerM3 / 6.30901964e-05:0.###} US GPM", setup.AutomaticFlow ? "Calculated from capacity, fluid properties and water ΔT" : "Entered flow checked against the heat balance"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { decisions.Add(new("Design", ex.Message)); }
        // These summaries read the calculated topology when the design succeeded, or the unchanged
        // one when it failed.
        var compressors = package.PlantTopology.Compressors;
        replacedAnswers.Add(new("Which compressors and circuit assignments?", string.Join("; ", compressors.Select(c => $"C{c.Number}: {c.Model} / {c.Refrigerant} → circuit {c.CircuitNumber}")), "Equipment template"));
        replacedAnswers.Add(new("Which condenser arrangement?", package.PlantTopology.CondenserType.ToString(), "Equipment template"));
        foreach (var bank in package.PlantTopology.FanBanks)
            replacedAnswers.Add(new($"How is fan bank {bank.Number} connected?", $"Circuit {bank.CircuitNumber}; {bank.FanCount} fans; speed command {bank.SpeedReferencePointId}; response {bank.ResponseSeconds:0.##} s", "Equipment template and I/O function matching"));
        foreach (var confirmation in package.PlantTopology.AggregateConfirmations)
            replacedAnswers.Add(new($"How is {confirmation.DisplayName} confirmed?", $"{confirmation.CommandPointId} → {confirmation.ConfirmationOutputPointId}; delay {confirmation.ConfirmationDelaySeconds:0.##} s", "Equipment template and I/O function matching"));
        foreach (var circuit in package.PlantTopology.Circuits)
        {
            replacedAnswers.Add(new($"Which economizers belong to circuit {circuit.Number}?", string.Join("; ", circuit.Economizers.Select(e => $"Slot {e.Slot}: {e.Type}; {e.ControlStrategy}; solenoid {e.HasSolenoidValve}")), "Equipment template"));
            // Liquid valves for a circuit come from three places: condenser level downstream
            // groups, economizer flash tank feed groups, and the direct liquid groups of
            // compressors assigned to that circuit number.
            var all = circuit.CondenserLevels.SelectMany(l => l.DownstreamValveGroup.Valves)
                .Concat(circuit.Economizers.SelectMany(e => e.FlashTank.EvaporatorFeedValveGroup.Valves))
                .Concat(package.PlantTopology.Compressors.Where(c => c.CircuitNumber == circuit.Number).SelectMany(c => c.DirectLiquidValveGroup.Valves));
            replacedAnswers.Add(new($"Which liquid valves belong to circuit {circuit.Number}?", string.Join("; ", all.Select(v => $"{v.DisplayName}: {v.CommandPointId} → {v.PositionFeedbackPointId}; route {v.RouteDestination}")), "Equipment template; physical valve assignments retained"));
        }
        replacedAnswers.Add(new("Which auxiliaries and refrigerant routes?", $"{package.PlantTopology.FanBanks.Count} fan banks; {package.PlantTopology.AggregateConfirmations.Count} aggregate handshakes; " + string.Join("; ", package.PlantTopology.Circuits.Select(c => $"Circuit {c.Number}: {string.Join(", ", c.Economizers.Select(e => e.Type))}")), "Equipment template; existing valve and level assignments retained"));
        // Only the connection type "Rtu" is shown as a serial port; every other type is shown as
        // TCP address and port.
        replacedAnswers.Add(new("Which communication settings?", string.Join("; ", package.Connections.Select(c => c.ConnectionType == "Rtu" ? $"RTU {c.SerialPortName}" : $"TCP {c.IpAddress}:{c.TcpPort}")), "Equipment template; unit IDs retained"));
        replacedAnswers.Add(new("Which evaporator water temperatures?", $"{model.EvaporatorEnteringCelsius:0.###} / {model.EvaporatorLeavingCelsius:0.###} °C", "Design inputs"));
        replacedAnswers.Add(new("Which pressure calibration assumptions?", $"Ambient {setup.AmbientCelsius:0.##} °C; evaporator approach {setup.EvaporatorApproachKelvin:0.##} K; condenser approach {setup.CondenserApproachKelvin:0.##} K; suction superheat {setup.SuctionSuperheatKelvin:0.##} K", "Editable engineering answers"));
        // Cleared on every preview, so it holds only the points from this run's calibration and
        // stays empty when calibration is skipped or blocked.
        setup.DesignPoints.Clear();
        // Calibration runs only when none of the decisions collected so far has BlocksApply set.
        if (setup.CalibratePressures && !decisions.Any(d => d.BlocksApply))
        {
            var environment = package.EquipmentEnvironment;
            if (environment?.BehaviorAssets is not { Count: > 0 })
                decisions.Add(new("Behavior", "Embed a selected compressor behavior curve before calibrating pressures.", "CompressorsSection"));
            else
            {
                // The originals are captured once, when the stored list is empty. Later previews
                // calibrate from these stored originals rather than from assets that an earlier
                // preview already replaced.
                if (setup.OriginalBehaviorAssets.Count == 0)
                    setup.OriginalBehaviorAssets = ProjectSystemDesignService.Copy(environment.BehaviorAssets);
                foreach (var compressor in compressors)
                {
                    try
                    {
                        // Matches on compressor number and on the enum SourceMode rendered as text
                        // against the compressor's BehaviorMode string. Zero or several matches
                        // both abort this compressor.
                        var originals = setup.OriginalBehaviorAssets
                            .Where(a => a.CompressorNumber == compressor.Number
                                && a.SourceMode.ToString() == compressor.BehaviorMode).ToArray();
                        if (originals.Length != 1)
                            throw new InvalidOperationException("Exactly one original selected behavior asset is required; reload the equipment template after changing compressor identity.");
                        var item = originals[0];
                        if (item.Identity.Model != compressor.Model || item.Identity.Refrigerant != compressor.Refrigerant)
                            throw new InvalidOperationException("The original behavior identity differs from the equipment selection.");
                        // Returns the recalibrated asset and its design point. The asset replaces
                        // the environment entry with the same compressor number and SourceMode;
                        // the original list is left untouched.
                        var (updated, design) = CompressorDesignCalibration.Calculate(item, compressor.Number,
                            compressor.Model, compressor.Refrigerant, model, setup);
                        var target = environment.BehaviorAssets.FindIndex(a => a.CompressorNumber == compressor.Number
                            && a.SourceMode == item.SourceMode);
                        if (target < 0) throw new InvalidOperationException("The selected behavior asset is missing.");
                        environment.BehaviorAssets[target] = updated;
                        setup.DesignPoints.Add(design);
                        // Envelope problems are added as advisory decisions. Exceptions are caught
                        // per compressor, so one failure does not stop calibration of the others.
                        ValidateEnvelope(design, package, decisions);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or JsonException)
                    { decisions.Add(new("Calibration" + compressor.Number, $"Compressor {compressor.Number}: {ex.Message}", "CompressorsSection")); }
                }
            }
        }
        // Turning calibration off restores the stored originals. The `!` relies on an environment
        // existing whenever originals were stored.
        if (!setup.CalibratePressures && setup.OriginalBehaviorAssets.Count > 0)
            package.EquipmentEnvironment!.BehaviorAssets = ProjectSystemDesignService.Copy(setup.OriginalBehaviorAssets);
        // The hash covers the point map XML now on the package, or an empty string when there is
        // none.
        setup.PointMapHash = ProjectSystemDesignService.Hash(package.EquipmentEnvironment?.IoPointConfiguration?.XmlContent ?? "");
        // The fields cleared after this belong to the package as it was before this preparation.
        setup.Answers = replacedAnswers;
        package.ReferenceTest = null; package.ComparisonReference = null; package.PreparedSnapshot = null;
        package.Validation.Passed = false;
        package.Validation.Diagnostics = ["Engineering preparation changed. Validate and activate this draft before running."];
        // The preview shares the same answers list instance that was just stored on the setup.
        return new EngineeringSetupPreview(package, decisions, replacedAnswers);
    }

    /// <summary>
    /// The family is chosen by a case-insensitive "VT" model prefix. Saved non-alarm runtime limits
    /// for this compressor override the family fallbacks by AlertId. Pressures are converted from
    /// kPag to psig by dividing by 6.894757 kPa per psi, so 1000 kPag becomes about 145.04 psig.
    /// </summary>
    private static void ValidateEnvelope(CompressorDesignPoint point, SystemIntegrationProjectPackage package,
        List<EngineeringDecision> decisions)
    {
        var vt = point.Model.StartsWith("VT", StringComparison.OrdinalIgnoreCase);
        var limits = package.EquipmentEnvironment?.RuntimeLimits.Where(l => l.CompressorNumber == point.Number && !l.IsAlarmLimit).ToArray() ?? [];
        // Uses the first saved limit with a matching id, or the fallback when there is none or no
        // environment.
        double Limit(string id, double fallback) => limits.FirstOrDefault(l => l.AlertId == id)?.Value ?? fallback;
        var problems = new List<string>();
        void Above(string label, double value, double limit) { if (value > limit) problems.Add($"{label} {value:0.##} exceeds {limit:0.##}"); }
        void Below(string label, double value, double limit) { if (value < limit) problems.Add($"{label} {value:0.##} is below {limit:0.##}"); }
        Above("discharge temperature °C", point.DischargeTemperatureCelsius, Limit(vt ? "VtTFault1_Bit4" : "FaultWord1_Bit1", vt ? 80 : 121.1));
        Above("discharge pressure psig", point.DischargePressureKpag / 6.894757, Limit(vt ? "VtTFault1_Bit3" : "FaultWord1_Bit3", vt ? 179.8 : 362.6));
        // Suction pressure is the only lower bound among these shared checks. The non-VT fallback
        // of -13.2 psig allows vacuum.
        Below("suction pressure psig", point.SuctionPressureKpag / 6.894757, Limit(vt ? "VtTFault1_Bit2" : "FaultWord1_Bit2", vt ? 27.94 : -13.2));
        Above("suction superheat K", point.SuctionSuperheatKelvin, Limit(vt ? "VtTFault1_Bit5" : "FaultWord1_Bit13", vt ? 25 : 38));
        // VT models check a discharge superheat floor, and the others a pressure ratio ceiling.
        if (vt) Below("DSH K", point.DischargeSuperheatKelvin, Limit("VtTFault3_Bit1", 5.56));
        else Above("pressure ratio", point.PressureRatio, Limit("FaultWord1_Bit7", 9));
        // All problems for one compressor are joined into a single decision keyed by its number.
        if (problems.Count > 0)
            decisions.Add(new("Envelope" + point.Number, $"Compressor {point.Number}: {string.Join("; ", problems)}. Review condenser conditions and the compressor reference curve. Saved fault limits are used where available; otherwise family defaults apply.", "CompressorsSection"));
    }

    /// <summary>
    /// Requires exactly one IoModule device and channel entries in both the current and incoming
    /// maps. The package is then handled as JSON: ids are resolved channel by channel, the matching
    /// string values are rewritten, and the package is deserialized with the new map installed.
    /// </summary>
    static SystemIntegrationProjectPackage Remap(SystemIntegrationProjectPackage source, ProjectPointConfiguration map,
        IReadOnlyDictionary<string, string>? overrides, List<EngineeringDecision> decisions)
    {
        var io = source.Devices.Where(d => d.DeviceKind is "IoModule").ToArray();
        if (io.Length != 1)
        {
            decisions.Add(new("IoScope", "Select a single-module equipment template for this assistant. Multiple I/O module maps require explicit module ownership.", "DesignBasisSection"));
            return source;
        }
        if (source.EquipmentEnvironment is null)
        {
            decisions.Add(new("IoTemplate", "Load an equipment template containing its original I/O map.", "DesignBasisSection"));
            return source;
        }
        var old = PointConfigFunctionService.ReadPointMap(source.EquipmentEnvironment.IoPointConfiguration);
        var incoming = PointConfigFunctionService.ReadPointMap(map);
        if (old.Count == 0 || incoming.Count == 0)
        {
            decisions.Add(new("IoTemplate", "Both the equipment template and imported PointConfig must contain channel definitions.", "DesignBasisSection"));
            return source;
        }
        var node = JsonSerializer.SerializeToNode(source, ProjectSystemDesignService.Options)!;
        // The id is compared in its JSON-quoted form, so "…/AnalogInput1" does not match inside
        // "…/AnalogInput10". Used re-serializes every included property on each call.
        bool Contains(JsonNode node, string value) => node.ToJsonString().Contains(JsonSerializer.Serialize(value), StringComparison.Ordinal);
        bool Used(string id) => node.AsObject().Where(p => p.Key is not ("systemPointIdentities" or "devices" or "connections"))
            .Any(p => p.Value != null && Contains(p.Value, id));
        // Keeps letters and digits in lowercase, so "Leaving Water-Temp" becomes
        // "leavingwatertemp".
        static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        var replacements = new Dictionary<string, string>();
        // Only these five channel types take part; any other entries in the old map are ignored.
        foreach (var channel in old.Where(p => p.Type is "TI" or "AI" or "AO" or "DI" or "DO"))
        {
            var oldPointId = PointId(io[0].StableId, channel.Type, channel.Index);
            // A spare channel has an empty function or "Spare". Spare channels that nothing in the
            // package references are skipped entirely.
            var spare = string.IsNullOrWhiteSpace(channel.RawFunction) || channel.RawFunction.Equals("Spare", StringComparison.OrdinalIgnoreCase);
            if (!spare || Used(oldPointId))
            {
            // Candidates must share the type and normalized function. Spare channels must also
            // keep the same index and raw name.
            var matches = incoming.Where(p => p.Type == channel.Type && Normalize(p.RawFunction) == Normalize(channel.RawFunction)).ToArray();
            if (spare) matches = matches.Where(p => p.Index == channel.Index && p.RawName == channel.RawName).ToArray();
            // Several candidates are narrowed by raw name only when exactly one of them matches
            // it.
            if (matches.Length > 1 && !string.IsNullOrWhiteSpace(channel.RawName))
            {
                var named = matches.Where(p => Normalize(p.RawName ?? "") == Normalize(channel.RawName)).ToArray();
                if (named.Length == 1) matches = named;
            }
            // An override wins over automatic matching, but only if it names an incoming channel
            // of the same type. Without an override, a unique match is used. Zero or several
            // matches are reported only for referenced ids, so unreferenced ones are dropped.
            if (overrides != null && overrides.TryGetValue(oldPointId, out var chosen))
            {
                if (incoming.Any(p => p.Type == channel.Type && PointId(io[0].StableId, p.Type, p.Index) == chosen)) replacements[oldPointId] = chosen;
                else decisions.Add(new("Map:" + oldPointId, "The selected mapping is not a matching channel type in this I/O map: " + chosen, "DesignBasisSection"));
            }
            else if (matches.Length == 1) replacements[oldPointId] = PointId(io[0].StableId, matches[0].Type, matches[0].Index);
            else if (Used(oldPointId)) decisions.Add(new("Map:" + oldPointId, $"{channel.RawFunction} ({oldPointId}): found {matches.Length} matches. Select the correct {channel.Type} channel in Mapping decisions.", "DesignBasisSection"));
            }
        }
        // Flags a replacement whose old id is referenced but whose target is not among the
        // package's system point identities.
        foreach (var unmatched in replacements.Where(p => Used(p.Key) && !source.SystemPointIdentities.Contains(p.Value)))
            decisions.Add(new("Map:" + unmatched.Key, "The selected channel is not available in this equipment template: " + unmatched.Value, "DesignBasisSection"));
        // Flags two or more old ids that resolve to the same new id.
        foreach (var duplicate in replacements.GroupBy(p => p.Value).Where(g => g.Count() > 1))
            decisions.Add(new("DuplicateMap", "Multiple original functions resolve to " + duplicate.Key + ". Resolve their assignments separately.", "DesignBasisSection"));

        // Recursively rewrites string values that exactly equal an old id; property names are
        // untouched. A rewritten value is not examined again, so mappings A→B and B→C still turn A
        // into B, not C.
        void Replace(JsonNode? item)
        {
            if (item is JsonObject obj)
                foreach (var key in obj.Select(p => p.Key).ToArray())
                    if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text) && replacements.TryGetValue(text, out var replacement))
                        obj[key] = replacement;
                    else Replace(obj[key]);
            else if (item is JsonArray array)
                for (var i = 0; i < array.Count; i++)
                    if (array[i] is JsonValue value && value.TryGetValue<string>(out var text) && replacements.TryGetValue(text, out var replacement))
                        array[i] = replacement;
                    else Replace(array[i]);
        }
        // Keys are copied first because Replace assigns through the object. The same three
        // properties excluded from Used keep their original ids.
        foreach (var key in node.AsObject().Select(p => p.Key).Where(k => k is not ("systemPointIdentities" or "devices" or "connections")).ToArray())
            Replace(node[key]);
        // The `!` on the environment relies on the earlier null check, since the rewrite changes
        // only string values.
        var result = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(node, ProjectSystemDesignService.Options)!;
        result.EquipmentEnvironment!.IoPointConfiguration = ProjectSystemDesignService.Copy(map);
        // Runs after deserialization so the copied inputs start from the source values and are
        // then moved to their new positions.
        RemapInitialInputs(source, result, io[0].StableId, old, incoming, replacements);
        return result;
    }

    /// <summary>
    /// Preserves the active template's driving function/value meanings while remapping their complete positions rather than name strings.
    /// </summary>
    static void RemapInitialInputs(SystemIntegrationProjectPackage source, SystemIntegrationProjectPackage result,
        string device, IReadOnlyList<PointConfigMapEntry> old, IReadOnlyList<PointConfigMapEntry> incoming,
        Dictionary<string, string> replacements)
    {
        var originalInputs = source.EquipmentEnvironment?.IoInitialInputs;
        var resultInputs = result.EquipmentEnvironment?.IoInitialInputs;
        // Both the source and the result must have initial inputs; otherwise nothing moves.
        if (originalInputs is null || resultInputs is null) return;
        foreach (var channel in old.Where(p => p.Type is "TI" or "AI" or "DI"))
        {
            if (!replacements.TryGetValue(PointId(device, channel.Type, channel.Index), out var target)) continue;
            // Map indices are 1-based and the input lists are 0-based. For example, AI 3 remapped
            // to AI 7 copies AnalogPercent[2] into AnalogPercent[6]. First always finds an entry,
            // because every replacement target was chosen from the incoming map.
            var targetIndex = incoming.First(p => p.Type == channel.Type && PointId(device, p.Type, p.Index) == target).Index - 1;
            var originalIndex = channel.Index - 1;
            // Indices beyond either list are skipped. Outputs are not carried, since only TI, AI
            // and DI are looped.
            if (channel.Type == "TI" && originalIndex < originalInputs.TemperatureCelsius.Count && targetIndex < resultInputs.TemperatureCelsius.Count)
                resultInputs.TemperatureCelsius[targetIndex] = originalInputs.TemperatureCelsius[originalIndex];
            if (channel.Type == "AI" && originalIndex < originalInputs.AnalogPercent.Count && targetIndex < resultInputs.AnalogPercent.Count)
                resultInputs.AnalogPercent[targetIndex] = originalInputs.AnalogPercent[originalIndex];
            if (channel.Type == "DI" && originalIndex < originalInputs.Digital.Count && targetIndex < resultInputs.Digital.Count)
                resultInputs.Digital[targetIndex] = originalInputs.Digital[originalIndex];
        }
    }
    /// <summary>
    /// TI 1 to 5 get fixed names, and every other channel gets its type name plus its index. For
    /// example, ("dev", "TI", 2) gives "dev/points/LeavingWaterTemperature", and ("dev", "AI", 3)
    /// gives "dev/points/AnalogInput3". A TI index below 1 fails on the array lookup, and an
    /// unknown type throws ArgumentException.
    /// </summary>
    public static string PointId(string device, string type, int index)
    {
        string suffix;
        if (type == "TI" && index <= 5) suffix = (new[]{"EnteringWaterTemperature","LeavingWaterTemperature","EnteringCondenserWaterTemperature","LeavingCondenserWaterTemperature","AmbientTemperature"})[index-1];
        else suffix = type switch { "TI" => "TemperatureInput", "AI" => "AnalogInput", "AO" => "AnalogOutput", "DI" => "DigitalInput", "DO" => "DigitalOutput", _ => throw new ArgumentException("Unsupported channel type: " + type) } + index;
        return device + "/points/" + suffix;
    }
}
