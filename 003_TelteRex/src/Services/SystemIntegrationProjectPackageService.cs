/*
 * Carries operator start-up state through a project package: it snapshots protocol ingress
 * register values from the projection runtime, replays them after a plan is compiled, builds the
 * fixed I/O initial-input layout from saved scenario inputs, validates these values and trend
 * preferences, and strips references to removed aggregates. Each saved protocol input is tied to
 * its mapping by a SHA-256 fingerprint, so a saved input is replayed only while its mapping is
 * unchanged. A pending flag makes capture return the package draft until restore has run once.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TelteRex.Models;
using PidLab.Core;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// When true, saved protocol inputs from the pending package have not yet been replayed, so
    /// capture returns those saved values instead of live registers; RestoreProtocolInitialInputs
    /// clears it after its pass.
    /// </summary>
    private bool _protocolInitialInputsPending;
    public const string CurrentSchemaVersion = "10.0";
    public const int CurrentBuiltInTemplateRevision = 1;
    public const string ProjectExtension = ".quavodor";
    private readonly SystemPointRegistry _registry; private readonly SystemIntegrationRuntimeService _runtime; private readonly VisualIntegrationGraphService _graph; private readonly VisualIntegrationGraphCompiler _visualCompiler; private readonly ReusableIntegrationGraphCompiler _reusableCompiler; private readonly RawIntegrationGraphCompiler _rawCompiler; private readonly PlantIntegrationTopologyService _topology; private readonly PlantProgramService _plantProgram; private readonly PlantControlQualityMonitorService _controlQualityMonitor; private readonly SystemSignalRegistry _systemSignals; private readonly EquipmentBindingCompiler _equipmentBindingCompiler; private readonly EquipmentBindingRuntimeService _equipmentBindingRuntime; private readonly ProtocolProjectionCompiler _protocolProjectionCompiler; private readonly ProtocolProjectionRuntimeService _protocolProjectionRuntime; private readonly ProtocolEndpointTransportService _protocolEndpointTransport; private readonly ISettingsService _settings; private readonly SimulationSettingsLoader _simulationSettings; private readonly LegacyRouteMigrationService _legacyRouteMigration; private readonly Action<string> _saveStageHook; private readonly PointConfigFunctionService _pointConfigFunctions; private string? _openedPreparationFingerprint;
    private SystemIntegrationProjectPackage? _activatedReferenceProject; private ProjectReferenceTest? _latestReferenceTest; private ProjectReferenceTest? _comparisonReference;
    public Func<ProjectIoInitialInputs?>? IoInitialInputsProvider { get; set; }
    public Func<ProjectTrendPreferences?>? TrendPreferencesProvider { get; set; }
    /// <summary>
    /// Returns each item through CloneValue when it reads the pending draft: while a restore is
    /// pending, or when no plan is active (empty if usePendingDraft is false). Otherwise it emits
    /// one input per ingress projection whose endpoint table image exists and holds the whole
    /// range. For example, offset 10 with WordCount 2 needs at least 12 registers and takes
    /// registers 10 and 11.
    /// </summary>
    private List<ProjectProtocolInitialInput> CaptureProtocolInitialInputs(bool usePendingDraft = true)
    { if (usePendingDraft && _protocolInitialInputsPending) return (PendingPackage?.ProtocolInitialInputs ?? []).Select(CloneValue).ToList(); var plan = _protocolProjectionRuntime?.CaptureActivePlan(); if (plan is null) return usePendingDraft ? (PendingPackage?.ProtocolInitialInputs ?? []).Select(CloneValue).ToList() : []; var images = _protocolProjectionRuntime!.CaptureEndpointImages().ToDictionary(i => (i.EndpointId, i.Table)); return plan.Ingress.Where(p => images.TryGetValue((p.Endpoint.Id, p.Entry.Table), out var image) && p.Entry.RegisterOffset + p.WordCount <= image.Registers.Count).Select(p => new ProjectProtocolInitialInput { EndpointId = p.Endpoint.Id.Value, EntryId = p.Entry.Id, MappingFingerprint = InputFingerprint(p), Words = images[(p.Endpoint.Id, p.Entry.Table)].Registers.Skip(p.Entry.RegisterOffset).Take(p.WordCount).ToList() }).ToList(); }
    /// <summary>
    /// A saved input matches by endpoint id and entry id, then needs the same fingerprint and
    /// exactly WordCount words. If it does not match, or the runtime refuses the queued write, it
    /// is skipped with a warning so loading continues. With no runtime the method returns before
    /// clearing the flag, so capture keeps returning the draft.
    /// </summary>
    private void RestoreProtocolInitialInputs(CompiledProtocolProjectionPlan plan, List<ProjectPackageDiagnostic> diagnostics)
    { if (!_protocolInitialInputsPending || _protocolProjectionRuntime is null) return; foreach (var saved in PendingPackage?.ProtocolInitialInputs ?? []) { var projection = plan.Ingress.FirstOrDefault(p => p.Endpoint.Id.Value == saved.EndpointId && p.Entry.Id == saved.EntryId); if (projection is null || InputFingerprint(projection) != saved.MappingFingerprint || saved.Words.Count != projection.WordCount) diagnostics.Add(new(ProjectDiagnosticSeverity.Warning,"InitialProtocolInputMappingChanged",$"Saved input '{saved.EndpointId}/{saved.EntryId}' was skipped because its mapping changed.")); else if (!_protocolProjectionRuntime.QueueExternalWrite(projection.Endpoint.Id,projection.Entry.Table,projection.Entry.RegisterOffset,saved.Words,"Project initial inputs")) diagnostics.Add(new(ProjectDiagnosticSeverity.Warning,"InitialProtocolInputRestoreFailed",$"Saved input '{saved.EndpointId}/{saved.EntryId}' could not be queued.")); } _protocolInitialInputsPending = false; }
    /// <summary>
    /// Hex-encoding the SHA-256 digest gives the 64-character string that validation requires; a
    /// change to the entry, target id or map profile id makes saved words stale.
    /// </summary>
    private static string InputFingerprint(CompiledProtocolProjection projection) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { projection.Entry, projection.TargetId, projection.Endpoint.MapProfileId },JsonOptions))));
    /// <summary>
    /// Starts from fixed defaults: eight temperatures, eight analog percents and 24 digitals, with
    /// zero-based digitals 1, 2, 3, 5 and 6 on. The first two temperatures default to evaporator
    /// entering plus 10/9, so 12 °C gives about 13.11, or to 55/3 with no system design. Saved
    /// scenario values keyed by water-loop point ids then override slots. The last value saved for
    /// a point wins, and only finite numbers or true/false values are accepted.
    /// </summary>
    private ProjectIoInitialInputs? RestoreLegacyIoInputs(SystemIntegrationProjectPackage package)
    { var ambient=(package.SystemDesign?.Basis.EvaporatorEnteringCelsius+10d/9d)??55d/3d;var restored=new ProjectIoInitialInputs{TemperatureCelsius=[ambient,ambient,29.444444444444443,35,0,0,0,0],AnalogPercent=[0,0,0,0,10,20,0,0],Digital=Enumerable.Range(0,24).Select(i=>i is 1 or 2 or 3 or 5 or 6).ToList()};var saved=package.SavedScenarioInputs.GroupBy(input=>input.SystemPointId).ToDictionary(group=>group.Key,group=>group.Last().Value);string[] temperatureNames={"EnteringWaterTemperature","LeavingWaterTemperature","EnteringCondenserWaterTemperature","LeavingCondenserWaterTemperature"};for(var rtd=0;rtd<restored.TemperatureCelsius.Count;rtd++){var point="water-loop-io/points/"+(rtd<temperatureNames.Length?temperatureNames[rtd]:$"TemperatureInput{rtd+1}");if(saved.TryGetValue(point,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetDouble(out var celsius)&&double.IsFinite(celsius))restored.TemperatureCelsius[rtd]=celsius;else if(rtd<2&&package.SystemDesign?.Basis.EvaporatorEnteringCelsius is{} entering)restored.TemperatureCelsius[rtd]=entering+10d/9d;}for(var analog=0;analog<restored.AnalogPercent.Count;analog++)if(saved.TryGetValue($"water-loop-io/points/AnalogInput{analog+1}",out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetDouble(out var percent)&&double.IsFinite(percent))restored.AnalogPercent[analog]=percent;for(var digital=0;digital<restored.Digital.Count;digital++)if(saved.TryGetValue($"water-loop-io/points/DigitalInput{digital+1}",out var value)&&value.ValueKind is JsonValueKind.True or JsonValueKind.False)restored.Digital[digital]=value.GetBoolean();return restored; }
    /// <summary>
    /// Because this is an iterator, the checks run only as the caller enumerates, and so does
    /// turning a null ProtocolInitialInputs into an empty list. Each group yields at most one
    /// error. Protocol inputs need non-blank ids, a 64-character fingerprint, 1 to 64 words and no
    /// repeated endpoint/entry pair. Without trend preferences it stops here.
    /// </summary>
    private static IEnumerable<ProjectPackageDiagnostic> ValidateOperatorPreferences(SystemIntegrationProjectPackage package)
    { if(package.EquipmentEnvironment?.IoInitialInputs is{} inputs&&(inputs.TemperatureProfile is{} profile&&!Enum.IsDefined(profile)||inputs.TemperatureCelsius is not{Count:8}||inputs.AnalogPercent is not{Count:8}||inputs.Digital is not{Count:24}||inputs.TemperatureCelsius.Any(value=>!double.IsFinite(value))||inputs.AnalogPercent.Any(value=>!double.IsFinite(value))))yield return new(ProjectDiagnosticSeverity.Error,"InvalidInitialIoInputs","Initial I/O values require 8 finite temperatures in Celsius, 8 finite analog inputs, and 24 digital inputs.");
      package.ProtocolInitialInputs??=[]; if(package.ProtocolInitialInputs.Any(input=>input is null||string.IsNullOrWhiteSpace(input.EndpointId)||string.IsNullOrWhiteSpace(input.EntryId)||input.MappingFingerprint?.Length!=64||input.Words is null or {Count:<1 or>64})||package.ProtocolInitialInputs.Where(input=>input is not null).GroupBy(input=>(input.EndpointId,input.EntryId)).Any(group=>group.Count()>1))yield return new(ProjectDiagnosticSeverity.Error,"InvalidInitialProtocolInputs","Saved protocol inputs require unique endpoint/entry identities, a mapping fingerprint, and register values.")
      ;if(package.TrendPreferences is not{} trends)yield break;
      // A null HomeCompressors map is an error. Otherwise keys must be 1 through 8 and windows 10
      // to 3600 seconds; the control monitor, if present, also needs a finite separation.
      if(trends.HomeCompressors is null||
         trends.HomeCompressors.Any(pair=>pair.Key is<1 or>8||pair.Value is null||pair.Value.VisibleSignals is null||pair.Value.VisibleSignals.Any(string.IsNullOrWhiteSpace)||!double.IsFinite(pair.Value.WindowSeconds)||pair.Value.WindowSeconds is<10 or>3600))yield return new(ProjectDiagnosticSeverity.Error,"InvalidHomeTrendPreferences","Home trend preferences require a compressor number, signal IDs, and a 10-second to 1-hour window.")
      ;if(trends.ControlMonitor is{} monitor&&(monitor.Signals is null||monitor.Signals.Any(signal=>signal is null||string.IsNullOrWhiteSpace(signal.Id)||signal.Plot is<1 or>2||!double.IsFinite(signal.Minimum)||!double.IsFinite(signal.Maximum))||!double.IsFinite(monitor.Window)||monitor.Window is<5 or>3600||!double.IsFinite(monitor.Separation)))yield return new(ProjectDiagnosticSeverity.Error,"InvalidControlMonitorPreferences","Control Monitor preferences require signal IDs, plot 1 or 2, finite ranges, and a 5-second to 1-hour window.");}
    /// <summary>
    /// Signals are removed for aggregates that the replacement drops: energize command, energized
    /// confirmation and speed command. The speed command alone is also removed for aggregates that
    /// keep their id but lose compressor cooling. These ids are removed from equipment bindings and
    /// from map-profile entries. Saved protocol inputs for removed entries are dropped on every
    /// endpoint that uses the profile, so none refers to a deleted entry.
    /// </summary>
    private static void RemoveDeletedAggregateReferences(SystemIntegrationProjectPackage candidate,ProjectPlantTopologyDefinition replacement)
    { var retained=replacement.AggregateConfirmations.Select(a=>a.Id).ToHashSet(StringComparer.Ordinal);var deletedSignals=candidate.PlantTopology.AggregateConfirmations.Where(a=>!retained.Contains(a.Id)).SelectMany(a=>new[]{PlantSystemSignalIds.AggregateEnergizeCommand(a.Id).Value,PlantSystemSignalIds.AggregateEnergizedConfirmation(a.Id).Value,PlantSystemSignalIds.AggregateSpeedCommand(a.Id).Value}).ToHashSet(StringComparer.Ordinal);foreach(var aggregate in candidate.PlantTopology.AggregateConfirmations.Where(a=>a.CompressorCooling is not null&&replacement.AggregateConfirmations.Any(r=>r.Id==a.Id&&r.CompressorCooling is null)))deletedSignals.Add(PlantSystemSignalIds.AggregateSpeedCommand(aggregate.Id).Value);if(deletedSignals.Count==0)return;candidate.EquipmentBindings.RemoveAll(b=>deletedSignals.Contains(b.SignalId));foreach(var profile in candidate.Protocol.MapProfiles){var removed=profile.Entries.Where(e=>deletedSignals.Contains(e.SignalId)).Select(e=>e.Id).ToHashSet(StringComparer.Ordinal);var endpoints=candidate.Protocol.Endpoints.Where(e=>e.MapProfileId==profile.Id).Select(e=>e.Id).ToHashSet(StringComparer.Ordinal);candidate.ProtocolInitialInputs.RemoveAll(i=>endpoints.Contains(i.EndpointId)&&removed.Contains(i.EntryId));profile.Entries.RemoveAll(e=>removed.Contains(e.Id));}}
}
