/*
 * Keeps an editable draft of a modular plant, which is a list of embedded machine project JSON
 * snapshots plus water, signal and control wiring between them, and saves and loads it as a
 * .modbusplant file. Most edits build a candidate copy with Capture, run the relevant validators
 * on it, and only then replace _draft, so a rejected edit leaves the draft as it was. Machine JSON
 * is checked by ReadMachine when added, replaced or loaded, and RequireContainer runs the full set
 * of checks before every save and after every open. _saved holds the serialized draft at the last
 * save, open or New, and IsDirty compares against it; _designBeforeApply and
 * _designAppliedFingerprint allow one undo of an applied assembly design.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TelteRex.Models;
namespace TelteRex.Services;

public sealed partial class PlantCompositionService
{
    /// <summary>
    /// Compared by exact, case-sensitive string equality in IsCompositionFile and RequireContainer.
    /// </summary>
    public const string Kind = "modular-plant";
    public const string ProjectExtension = ".modbusplant";
    /// <summary>
    /// Uses the file dialog filter format of alternating description|pattern pairs, with three
    /// entries: both extensions, .modbusplant only, and .quavodor only.
    /// </summary>
    public const string OpenFilter = "QuavoDor plants (*.modbusplant;*.quavodor)|*.modbusplant;*.quavodor|Plant packages (*.modbusplant)|*.modbusplant|Legacy plant packages (*.quavodor)|*.quavodor";
    /// <summary>
    /// Shared by every serialize, copy and load in this class, so embedded JSON written with
    /// comments or trailing commas still reads, and enums round-trip as names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true,WriteIndented=true,ReadCommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true,Converters={new JsonStringEnumConverter()}};
    private static readonly JsonSerializerOptions MetadataOptions = CreateMetadataOptions();
    /// <summary>
    /// Holds the draft captured just before ApplyAssemblyDesign and the design hash right after it;
    /// CanRevertDesign needs both, and RevertAssemblyDesign clears both.
    /// </summary>
    private TelteRex.Models.PlantCompositionProject _designBeforeApply; private string _designAppliedFingerprint;
    /// <summary>
    /// Works on a captured copy: the controls are deep-copied, promoted and validated on that copy,
    /// and it becomes the draft only if validation does not throw.
    /// </summary>
    public void SetModuleControls(AssemblyModuleControlPlan controls){var d=Capture();d.ModuleControls=controls is null?null:Copy(controls);AssemblyControlContractService.PromoteDraft(d);AssemblyControlContractService.ValidateDraft(d);_draft=d;}
    /// <summary>
    /// Drops every control reference to the machine: its module entry, its branches in each loop's
    /// service plan, and each pump enable, command or running-proof signal that it owns.
    /// </summary>
    private void RemoveModuleControls(string id){_draft.ModuleControls?.Modules.RemoveAll(m=>m.MachineId==id);foreach(var loop in new[]{_draft.WaterAssembly?.Evaporator,_draft.WaterAssembly?.Condenser}){var p=loop?.Service;if(p is not null){p.Branches.RemoveAll(b=>b.MachineId==id);if(p.PumpEnableRequest?.MachineId==id)p.PumpEnableRequest=null;if(p.PumpCommandApplied?.MachineId==id)p.PumpCommandApplied=null;if(p.PumpRunningProof?.MachineId==id)p.PumpRunningProof=null;}}}
    public static bool HasPlantExtension(string path) => string.Equals(System.IO.Path.GetExtension(path), ProjectExtension, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The resolver modifier makes PlantMachineSnapshot.ProjectJson serialize as an empty string,
    /// so metadata output omits the embedded machine JSON; the property is found by its camel-case
    /// name, and Single throws if the model has no such property.
    /// </summary>
    private static JsonSerializerOptions CreateMetadataOptions(){DefaultJsonTypeInfoResolver r=new();r.Modifiers.Add(t=>{if(t.Type==typeof(PlantMachineSnapshot))t.Properties.Single(p=>p.Name==Options.PropertyNamingPolicy.ConvertName("ProjectJson")).Get=_=>string.Empty;});return new(Options){TypeInfoResolver=r,WriteIndented=false};}
    /// <summary>
    /// Compact UTF-8 bytes of the project with every machine's ProjectJson blanked by
    /// MetadataOptions.
    /// </summary>
    internal static byte[] CaptureMetadata(TelteRex.Models.PlantCompositionProject project)=>JsonSerializer.SerializeToUtf8Bytes(project,MetadataOptions);
    private TelteRex.Models.PlantCompositionProject _draft=new(); private string _saved=string.Empty;
    public string Path { get; private set; } = string.Empty;
    /// <summary>
    /// Sets the clean baseline to the empty draft, so a fresh service reports IsDirty as false.
    /// </summary>
    public PlantCompositionService() { _saved = Serialize(_draft); }
    /// <summary>
    /// Serializes the whole draft, embedded machine JSON included, on every read, so its cost grows
    /// with the size of the machines.
    /// </summary>
    public bool IsDirty => Serialize(_draft) != _saved;
    /// <summary>
    /// Deep copy through the light metadata form, after which each ProjectJson string is put back
    /// by index; this relies on the round trip keeping the machine count and order unchanged.
    /// </summary>
    public TelteRex.Models.PlantCompositionProject Capture() { var c=JsonSerializer.Deserialize<TelteRex.Models.PlantCompositionProject>(CaptureMetadata(_draft),Options)!; for(int i=0;i<c.Machines.Count;i++)c.Machines[i].ProjectJson=_draft.Machines[i].ProjectJson; return c; }
    public void New() { _draft = new(); Path=string.Empty; _saved = Serialize(_draft); }
    public void Rename(string name)=>_draft.Name=name;
    /// <summary>
    /// Returns true only when the root is an object with a property named projectKind, matched
    /// case-insensitively, whose string value equals Kind exactly; JsonDocument.Parse throws on
    /// malformed JSON rather than returning false.
    /// </summary>
    public static bool IsCompositionFile(string path){using var doc=JsonDocument.Parse(File.ReadAllText(path),new JsonDocumentOptions{CommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true});return doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.EnumerateObject().Any(p=>p.Name.Equals("projectKind",StringComparison.OrdinalIgnoreCase)&&p.Value.ValueKind==JsonValueKind.String&&p.Value.GetString()==Kind);}
    /// <summary>
    /// Rejects, in order: nested compositions, schema majors other than 8, 9 and 10, a design with
    /// no system id, no compressors or no graph nodes, an empty embedded environment, an I/O map
    /// that names a source file but has empty XML, environment errors or LegacyBehaviorDependency
    /// diagnostics, a v10 package with no prepared snapshot, and any snapshot whose schema is not
    /// 1.0 or whose fingerprint does not match.
    /// </summary>
    public static SystemIntegrationProjectPackage ReadMachine(string json){var package=JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(json,Options)??throw new InvalidDataException("The file does not contain a machine project.");if(package.ProjectKind is not null||!Version.TryParse(package.SchemaVersion,out var schema)||schema.Major is not (8 or 9 or 10))throw new InvalidDataException("Add a regular System Setup machine project. Plant compositions and advanced modular projects cannot be nested as machines.");if(string.IsNullOrWhiteSpace(package.System?.Id)||package.PlantTopology?.Compressors is not{Count:>0}||package.Integration?.Graph?.Nodes is not{Count:>0})throw new InvalidDataException("The machine needs a saved System Setup design, equipment and integration graph.");var answers=package.EquipmentEnvironment?.Compressors;if(answers is null||answers.Count==0)throw new InvalidDataException("This machine has no embedded equipment environment. Open and save it in System Setup first, so its compressor selections and I/O travel with it.");var io=package.EquipmentEnvironment!.IoPointConfiguration;if(io is not null&&!string.IsNullOrEmpty(io.SourceFilePath)&&io.XmlContent is {Length:0})throw new InvalidDataException("The machine refers to an external I/O map without embedding it. Load the map and save the machine in System Setup first.");var diagnostics=ProjectPortableEnvironment.Validate(package.EquipmentEnvironment).Where(d=>d.Severity==ProjectDiagnosticSeverity.Error||d.Code=="LegacyBehaviorDependency").ToArray();if(diagnostics.Length>0)throw new InvalidDataException(string.Join(" ",diagnostics.Select(d=>d.Message)));if(schema.Major==10&&package.PreparedSnapshot is null)throw new InvalidDataException("The machine's prepared snapshot is missing. Save it again in System Setup.");var snapshot=package.PreparedSnapshot; if(snapshot is not null&&(snapshot.SchemaVersion!="1.0"||snapshot.ContentSha256!=ProjectPreparedSnapshotService.Fingerprint(package)))throw new InvalidDataException("The machine contents do not match the saved preparation fingerprint.");return package;}
    /// <summary>
    /// Add stores the raw text and sets both hashes to its digest; Replace later changes only
    /// ContentSha256. Duplicate copies an existing snapshot, revision included, under a new
    /// 32-hex-digit id. Both methods return copies, so callers cannot change the draft through
    /// them.
    /// </summary>
    public PlantMachineSnapshot Add(string json,string source){var package=ReadMachine(json);var machine=new PlantMachineSnapshot{Name=package.System.Name,SourceFileName=System.IO.Path.GetFileName(source),ProjectJson=json,ContentSha256=Digest(json),SourceSha256=Digest(json)};_draft.Machines.Add(machine);SynchronizeWaterAssemblyMachines();return Copy(machine);}    public PlantMachineSnapshot Duplicate(string id){var machine=Copy(Find(id));machine.InstanceId=Guid.NewGuid().ToString("N");machine.Name+=" (copy)";_draft.Machines.Add(machine);SynchronizeWaterAssemblyMachines();return Copy(machine);}
    /// <summary>
    /// Cascades the removal to module controls, both loop orders, any signal link with the machine
    /// as source or target, and any water path that touches it through its inlet, through-flow or a
    /// segment, then prunes the loops' hydraulics, tower and design.
    /// </summary>
    public void Remove(string id){_draft.Machines.Remove(Find(id));RemoveModuleControls(id);_draft.WaterAssembly?.Evaporator.MachineOrder.Remove(id);_draft.WaterAssembly?.Condenser.MachineOrder.Remove(id);_draft.SignalLinks.RemoveAll(l=>l.SourceMachineId==id||l.TargetMachineId==id);_draft.WaterPaths.RemoveAll(p=>p.InletTemperature.MachineId==id||p.ThroughFlow.MachineId==id||p.Segments.Any(s=>s.MachineId==id));SynchronizeWaterAssemblyMachines();}
    /// <summary>
    /// Validates the link against a captured copy, so a structurally invalid link never reaches the
    /// draft.
    /// </summary>
    public void AddSignalLink(PlantMachineSignalLink link){var candidate=Capture();candidate.SignalLinks.Add(Copy(link));PlantCompositionSignalLinks.ValidateStructure(candidate);_draft=candidate;}
    /// <summary>
    /// Single throws when no link has the id or when several do.
    /// </summary>
    public void RemoveSignalLink(string id)=>_draft.SignalLinks.Remove(_draft.SignalLinks.Single(l=>l.Id==id));
    public void SetCompressorExecution(string id, List<PlantCompressorExecution> configuration)
    {
        // The setting is applied to a copy of the machine first, so the live snapshot is untouched
        // if the runtime constructor rejects it.
        var probe = Copy(Find(id)); probe.CompressorExecution = Copy(configuration);
        // Building the logic runtime acts as the validation step; it is disposed at once, and the
        // copied list is stored, so the caller's list is not kept by reference.
        using (new PlantMachineLogicRuntime(probe)) Find(id).CompressorExecution = probe.CompressorExecution;
    }
    public void SetWaterPaths(List<PlantWaterPath> paths, Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult> validate)
    {
        var candidate = Capture();
        candidate.WaterPaths = Copy(paths);
        // Checks the paths structurally first; the heavier logic preparation below runs only when
        // the plant has machines.
        PlantWaterPathRuntime.ValidateStructure(candidate);
        if (candidate.Machines.Count > 0)
        {
            using var probe = new PlantCompositionLogicTestService();
            // Prepares the whole candidate with the caller's package validator; any exception it
            // throws stops the assignment below.
            probe.Prepare(candidate, validate);
        }
        _draft = candidate;
    }
    /// <summary>
    /// Stores the trimmed name; blank or whitespace-only names are rejected.
    /// </summary>
    public void RenameMachine(string id,string name){if(string.IsNullOrWhiteSpace(name))throw new InvalidDataException("Enter a machine name.");Find(id).Name=name.Trim();}
    /// <summary>
    /// Validates the new JSON before touching the snapshot; identical text is a no-op, while any
    /// other text bumps Revision by one and recomputes ContentSha256.
    /// </summary>
    public void Replace(string id,string json){ReadMachine(json);var m=Find(id);if(m.ProjectJson==json)return;m.ProjectJson=json;m.ContentSha256=Digest(json);m.Revision++;SynchronizeWaterAssemblyMachines();}
    /// <summary>
    /// Exports must use .quavodor and must not target the open plant file, because .modbusplant is
    /// reserved for assembled plants.
    /// </summary>
    public void Export(string id,string path){if(!string.Equals(System.IO.Path.GetExtension(path),".quavodor",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Export a module as .quavodor. The .modbusplant extension is reserved for assembled plants.");if(SameFile(path,Path))throw new InvalidDataException("Export to a machine file, not the plant project itself.");AtomicWrite(path,Find(id).ProjectJson);}
    /// <summary>
    /// Runs the full container validation on the live draft before writing; Path and the clean
    /// baseline change only after the write succeeds.
    /// </summary>
    public void Save(string path){if(!HasPlantExtension(path))throw new InvalidDataException("Save the assembled plant as .modbusplant. Existing .quavodor plant files can be opened and saved as a new plant package.");RequireContainer(_draft);var json=Serialize(_draft);AtomicWrite(path,json);Path=System.IO.Path.GetFullPath(path);_saved=json;}
    /// <summary>
    /// The baseline is the re-serialized loaded project, not the file text, so formatting
    /// differences in the file do not make a freshly opened plant dirty.
    /// </summary>
    public void Open(string path){var project=JsonSerializer.Deserialize<TelteRex.Models.PlantCompositionProject>(File.ReadAllText(path),Options)??throw new InvalidDataException("The plant project is empty.");RequireContainer(project);_draft=project;Path=System.IO.Path.GetFullPath(path);_saved=Serialize(_draft);}
    /// <summary>
    /// Single throws when no machine, or more than one, has the instance id.
    /// </summary>
    private PlantMachineSnapshot Find(string id)=>_draft.Machines.Single(m=>m.InstanceId==id);
    /// <summary>
    /// Checks the header (kind, schema 1.0 or 1.1, id, machine list), then non-blank, ordinally
    /// unique instance ids with revision at least 1, then each subsystem validator. Each machine's
    /// stored digest must match its JSON before ReadMachine re-validates it, and creating the
    /// application context is the last check.
    /// </summary>
    private static void RequireContainer(TelteRex.Models.PlantCompositionProject project){if(project.ProjectKind!=Kind||project.SchemaVersion is not("1.0" or "1.1")||string.IsNullOrWhiteSpace(project.Id)||project.Machines is null)throw new InvalidDataException("Unsupported or incomplete modular plant project.");if(project.Machines.Any(m=>m is null||string.IsNullOrWhiteSpace(m.InstanceId)||m.Revision<1||string.IsNullOrWhiteSpace(m.Name))||project.Machines.Select(m=>m.InstanceId).Distinct(StringComparer.Ordinal).Count()!=project.Machines.Count)throw new InvalidDataException("Machine instance identities must be present and unique.");ValidateWaterAssembly(project);AssemblyControlContractService.ValidateDraft(project);AssemblyDesignReviewService.ValidateStoredDesign(project);PlantCompositionSignalLinks.ValidateStructure(project);PlantWaterPathRuntime.ValidateStructure(project);foreach(var machine in project.Machines){if(machine.ContentSha256!=Digest(machine.ProjectJson))throw new InvalidDataException(machine.Name+": the embedded machine snapshot is damaged.");ReadMachine(machine.ProjectJson);}PlantApplicationContextService.Create(project);}
    /// <summary>
    /// Both paths are made absolute and compared ignoring case, so plant.modbusplant and
    /// ./PLANT.modbusplant in the same folder count as one file; a blank side gives false.
    /// </summary>
    public static bool SameFile(string a,string b)=>!string.IsNullOrWhiteSpace(a)&&!string.IsNullOrWhiteSpace(b)&&string.Equals(System.IO.Path.GetFullPath(a),System.IO.Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// SHA-256 of the UTF-8 bytes, as 64 upper-case hex characters, compared as a string against
    /// stored hashes.
    /// </summary>
    private static string Digest(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    private static string Serialize<T>(T value)=>JsonSerializer.Serialize(value,Options);
    /// <summary>
    /// Deep copy by JSON round trip, so only members the serializer writes and reads survive.
    /// </summary>
    private static T Copy<T>(T value)=>JsonSerializer.Deserialize<T>(Serialize(value),Options)!;
    /// <summary>
    /// Writes the full content to a uniquely named temp file beside the target, UTF-8 without BOM,
    /// then moves it over the target; the finally block removes the temp file if the write or move
    /// failed.
    /// </summary>
    private static void AtomicWrite(string path,string content){var full=System.IO.Path.GetFullPath(path);var temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,content,new UTF8Encoding(false));File.Move(temp,full,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
    /// <summary>
    /// The expected hash makes the edit fail if the module changed since the caller read it, and
    /// equal limits return early without a revision bump. The JSON is edited as a node tree and
    /// EngineeringSetup is created from defaults when absent. Condenser limits need a water-cooled
    /// module, and all-null limits remove them. Any other loop value writes the evaporator fields,
    /// and Replace re-validates and bumps the revision.
    /// </summary>
    public void SetManufacturerWaterLimits(string machineId,string expectedHash,string loop,ManufacturerWaterLimits limits){var machine=Find(machineId);if(machine.ContentSha256!=expectedHash)throw new InvalidOperationException("The module changed. Review its current hydraulic data before applying.");if(!limits.Valid)throw new InvalidDataException("Enter a positive pass count and finite, ordered flow limits. Minimum may be zero and maximum must be positive.");var package=ReadMachine(machine.ProjectJson);if(ManufacturerWaterLimits.Read((package.SystemDesign??throw new InvalidDataException("Complete the module design first.")).EngineeringSetup,loop)==limits)return;var text=machine.ProjectJson;var root=JsonNode.Parse(text,new JsonNodeOptions{PropertyNameCaseInsensitive=true},new JsonDocumentOptions{CommentHandling=Options.ReadCommentHandling,AllowTrailingCommas=Options.AllowTrailingCommas}).AsObject();var design=root["systemDesign"].AsObject();var setup=design["EngineeringSetup"]?.AsObject();if(setup is null){setup=JsonSerializer.SerializeToNode(EngineeringSetupService.CreateAnswers(package),Options).AsObject();design["EngineeringSetup"]=setup;}if(loop=="Condenser"){if(package.PlantTopology.CondenserType!=PlantCondenserType.WaterCooled)throw new InvalidDataException("Select a water-cooled module for condenser hydraulic data.");if(limits is not null&&limits.Passes is null&&limits.MinimumKgPerSecond is null&&limits.MaximumKgPerSecond is null)setup.Remove("CondenserHydraulics");else setup["CondenserHydraulics"]=JsonSerializer.SerializeToNode(limits,Options);}else{setup["EvaporatorPasses"]=limits.Passes;setup["MinimumWaterFlowKgPerSecond"]=limits.MinimumKgPerSecond;setup["MaximumWaterFlowKgPerSecond"]=limits.MaximumKgPerSecond;}Replace(machineId,root.ToJsonString(Options));}
    /// <summary>
    /// True only while the draft's design hash still equals the hash taken right after apply, so
    /// any later edit that changes the hash disables revert.
    /// </summary>
    public bool CanRevertDesign => _designBeforeApply is not null && _designAppliedFingerprint==ProjectSystemDesignService.Hash(_draft);
    /// <summary>
    /// Works on a captured copy, so reviewing cannot change the draft.
    /// </summary>
    public AssemblyDesignReview ReviewAssemblyDesign(Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult>? validate=null,double? testTargetCelsius=null)=>AssemblyDesignReviewService.Review(Capture(),validate,testTargetCelsius);
    public AssemblyDesignProposal PreviewAssemblyDesign(AssemblyDesignRequest request,Func<SystemIntegrationProjectPackage,ProjectPackageValidationResult> validate)=>AssemblyDesignReviewService.Propose(Capture(),request,validate);
    /// <summary>
    /// The proposal must be built from the current draft hash. The candidate passes container
    /// validation and the caller's validator for each machine, and error-severity messages are
    /// joined with "; ". The pre-apply draft is then captured for a single-step revert.
    /// </summary>
    public void ApplyAssemblyDesign(AssemblyDesignProposal proposal,Func<SystemIntegrationProjectPackage,ProjectPackageValidationResult> validate){if(proposal.BaseFingerprint!=ProjectSystemDesignService.Hash(_draft))throw new InvalidOperationException("The assembly changed after this preview. Calculate a new proposal before applying it.");var candidate=proposal.CaptureCandidate();RequireContainer(candidate);foreach(var machine in candidate.Machines){var result=validate(ReadMachine(machine.ProjectJson));if(!result.Succeeded)throw new InvalidDataException(machine.Name+": "+string.Join("; ",result.Diagnostics.Where(d=>d.Severity==ProjectDiagnosticSeverity.Error).Select(d=>d.Message)));}_designBeforeApply=Capture();_draft=candidate;_designAppliedFingerprint=ProjectSystemDesignService.Hash(_draft);}
    /// <summary>
    /// Copies the stored draft so it can be cleared at once; revert works once and cannot be
    /// repeated.
    /// </summary>
    public void RevertAssemblyDesign(){if(!CanRevertDesign)throw new InvalidOperationException("Revert is available immediately after apply, before another draft edit. It cannot overwrite later edits.");_draft=Copy(_designBeforeApply!);_designBeforeApply=null;_designAppliedFingerprint=null;}
    /// <summary>
    /// After the machine list changes, both water loops drop machines that are gone, with their
    /// hydraulic branches and a shared tower they owned; a loop design that no longer matches the
    /// arrangement or machine set is dropped as in SetWaterAssembly.
    /// </summary>
    private void SynchronizeWaterAssemblyMachines(){if(_draft.WaterAssembly is null)return;var ids=_draft.Machines.Select(m=>m.InstanceId).ToHashSet(StringComparer.Ordinal);foreach(var loop in new[]{_draft.WaterAssembly.Evaporator,_draft.WaterAssembly.Condenser}){if(loop is null)continue;loop.MachineOrder.RemoveAll(id=>!ids.Contains(id));loop.Hydraulics?.Branches.RemoveAll(b=>!ids.Contains(b.MachineId));if(loop.SharedTower is{} tower&&!ids.Contains(tower.OwnerMachineId))loop.SharedTower=null!;if(loop.Design is{} d&&(loop.Arrangement!=d.Arrangement||!loop.MachineOrder.ToHashSet().SetEquals(d.Modules.Select(m=>m.MachineId))))loop.Design=null;}}
    public void SetWaterAssembly(PlantAssemblyWaterPlan plan){var candidate=Capture();candidate.WaterAssembly=Copy(plan);
        // A stored loop design whose arrangement or machine set no longer matches is discarded
        // rather than rejected.
        foreach(var loop in new[]{candidate.WaterAssembly.Evaporator,candidate.WaterAssembly.Condenser})if(loop.Design is{} d&&(loop.Arrangement!=d.Arrangement||!loop.MachineOrder.ToHashSet().SetEquals(d.Modules.Select(m=>m.MachineId))))loop.Design=null;
        AssemblyControlContractService.PromoteDraft(candidate);
        // Validates the water assembly, then the stored design, then the control contract, all on
        // the candidate before it replaces the draft.
        ValidateWaterAssembly(candidate);AssemblyDesignReviewService.ValidateStoredDesign(candidate);AssemblyControlContractService.ValidateDraft(candidate);_draft=candidate;}
    /// <summary>
    /// A missing assembly passes. Each loop must exist, use one of three arrangements, list only
    /// known machines with no repeats, and have a common flow that is either unset or finite and
    /// above zero; for example 0 kg/s throws while unset passes. ReferenceEquals picks out the
    /// condenser loop for the physics check.
    /// </summary>
    private static void ValidateWaterAssembly(TelteRex.Models.PlantCompositionProject project){if(project.WaterAssembly is null)return;var ids=project.Machines.Select(m=>m.InstanceId).ToHashSet(StringComparer.Ordinal);foreach(var loop in new[]{project.WaterAssembly.Evaporator,project.WaterAssembly.Condenser}){if(loop is not null&&loop.Arrangement is ("Independent" or "Series" or "Parallel") &&loop.MachineOrder is not null &&!loop.MachineOrder.Any(id=>!ids.Contains(id)) &&loop.MachineOrder.Distinct(StringComparer.Ordinal).Count()==loop.MachineOrder.Count &&(loop.CommonFlowKgPerSecond is not { } f || double.IsFinite(f) && f>0)){ValidateAssemblyPhysics(loop,ids,ReferenceEquals(loop,project.WaterAssembly.Condenser));continue;}throw new InvalidDataException("Choose independent, series or parallel water, unique machines and a positive common flow (or leave flow unset in a draft).");}
    }

    private static void ValidateAssemblyPhysics(PlantAssemblyWaterLoop loop, HashSet<string> ids,bool condenser)
    {
        // Both helpers reject NaN and infinities as well as out-of-range values.
        static bool Positive(double v) => double.IsFinite(v) && v > 0;
        static bool Nonnegative(double v) => double.IsFinite(v) && v >= 0;
        // Parallel water needs either a pump curve with branch resistances or a service plan.
        if (loop.Arrangement == "Parallel" && loop.Hydraulics is null && loop.Service is null) throw new InvalidDataException("Parallel water requires a pump curve and branch resistances.");
        // Requires a connected arrangement, a pump on a plant machine, positive shutoff and proof
        // flow, non-negative curve and common resistance, and one positive-resistance branch per
        // ordered machine. For example, order A,B with branches A,A passes the count test but
        // fails the set comparison.
        if (loop.Hydraulics is { } hydraulic && (loop.Arrangement == "Independent" || !ids.Contains(hydraulic.PumpMachineId) || string.IsNullOrWhiteSpace(hydraulic.PumpPointId) || !Positive(hydraulic.ShutoffPressureKpa) || !Nonnegative(hydraulic.PumpCurveResistance) || !Nonnegative(hydraulic.CommonResistance) || !Positive(hydraulic.MinimumProofFlowKgPerSecond) || hydraulic.Branches is null || hydraulic.Branches.Any(b=>b is null) || hydraulic.Branches.Count != loop.MachineOrder.Count || !loop.MachineOrder.ToHashSet().SetEquals(hydraulic.Branches.Select(b=>b.MachineId)) || hydraulic.Branches.Any(b=>b is null || !Positive(b.Resistance))))
            throw new InvalidDataException("Pressure flow needs connected water, a pump command, finite positive head and branch resistances, and exactly one branch per machine.");
        // The initial basin temperature only needs to be finite, so zero or negative values pass.
        if (loop.SharedTower is { } tower && (!condenser || loop.Arrangement=="Independent" || !loop.MachineOrder.Contains(tower.OwnerMachineId) || tower.TowerNumber<1 || !Positive(tower.BasinMassKg) || !Positive(tower.ConductanceKwPerKelvin) || !double.IsFinite(tower.InitialTemperatureCelsius)))
            throw new InvalidDataException("Shared tower recirculation needs connected condenser water, an owner in that loop, a tower number, positive basin mass and conductance, and a finite initial temperature.");
    }
    /// <summary>
    /// Throws on an invalid assembly; otherwise returns advisory notes rather than rejecting a
    /// plant that is incomplete.
    /// </summary>
    public static IReadOnlyList<string> ReviewWaterAssembly(TelteRex.Models.PlantCompositionProject project)
    {
        ValidateWaterAssembly(project);
        var notes = new List<string>();
        if (project.WaterAssembly is null) return new[] { "Select the evaporator and condenser arrangements on Water connections." };
        // Parses every machine once up front, so series checks can look up design values by
        // instance id.
        var packages = project.Machines.ToDictionary(m => m.InstanceId, m => ReadMachine(m.ProjectJson));
        // Notes identify machines by their source file name, not their display name.
        string Name(string id) => project.Machines.Single(m => m.InstanceId == id).SourceFileName;
        foreach (var (loopName, loop, condenser) in new[] { ("Evaporator", project.WaterAssembly.Evaporator, false), ("Condenser", project.WaterAssembly.Condenser, true) })
        {
            if (loop.Hydraulics is { } h) notes.Add($"{loopName}: pressure-driven flow; pump shutoff {h.ShutoffPressureKpa:0.###} kPa, {h.Branches.Count} machine resistances. Confirm these engineering inputs for your installation.");
            if (loop.SharedTower is { } t) notes.Add($"{loopName}: recirculates through tower {t.TowerNumber} of {Name(t.OwnerMachineId)}; basin {t.BasinMassKg:0.###} kg, initially {t.InitialTemperatureCelsius:0.###} °C.");
            if (loop.Arrangement == "Parallel") notes.Add(loopName + ": parallel branches share supply and mix their returns by mass flow.");
            else if (loop.Arrangement != "Series") notes.Add(loopName + ": independent machine water boundaries.");
            else
            {
                if (loop.MachineOrder.Count == 0) notes.Add(loopName + ": select at least one machine for this connected water path.");
                // The expected series set is every machine for the evaporator but only
                // water-cooled machines for the condenser, and order is ignored in the comparison.
                if (!project.Machines.Where(m => !condenser || packages[m.InstanceId].PlantTopology.CondenserType==PlantCondenserType.WaterCooled).Select(m => m.InstanceId).ToHashSet().SetEquals(loop.MachineOrder)) notes.Add(loopName + ": review water order; include each applicable machine once.");
                if (loop.Hydraulics is null && !loop.CommonFlowKgPerSecond.HasValue) notes.Add(loopName + ": enter the common series flow in kg/s.");
                else if (loop.Hydraulics is null) notes.Add($"{loopName}: common series flow {loop.CommonFlowKgPerSecond:0.###} kg/s, counted once through every machine.");
                // Carries the previous machine's selected leaving temperature down the series
                // order.
                double? leaving = null;
                foreach (var id in loop.MachineOrder)
                {
                    var basis = packages[id].SystemDesign?.Basis;
                    var entering = condenser ? basis?.CondenserEnteringCelsius : basis?.EvaporatorEnteringCelsius;
                    var selectedLeaving = condenser ? basis?.CondenserLeavingCelsius : basis?.EvaporatorLeavingCelsius;
                    var designFlow = condenser ? basis?.CondenserFlowKgPerSecond : basis?.EvaporatorFlowKgPerSecond;
                    // Flags a gap above 0.1 °C; for example an upstream leaving 7.0 °C against a
                    // downstream entering 12.0 °C adds a note.
                    if (leaving.HasValue && entering.HasValue && Math.Abs(leaving.Value - entering.Value) > 0.1) notes.Add($"{loopName} design review: upstream leaving {leaving.Value:0.##} °C differs from {Name(id)} entering {entering.Value:0.##} °C. Series operation uses the upstream outlet.");
                    // The tolerance is the larger of 0.001 kg/s and 1% of common flow: at 10 kg/s
                    // it is 0.1, so a 10.2 kg/s design is noted, while at 0.05 kg/s the 0.001
                    // floor applies.
                    if (designFlow.HasValue && loop.CommonFlowKgPerSecond.HasValue && Math.Abs(designFlow.Value - loop.CommonFlowKgPerSecond.Value) > Math.Max(0.001, loop.CommonFlowKgPerSecond.Value * .01)) notes.Add($"{loopName} design review: {Name(id)} was designed for {designFlow.Value:0.###} kg/s; selected series flow is {loop.CommonFlowKgPerSecond.Value:0.###} kg/s.");
                    if (!entering.HasValue || !selectedLeaving.HasValue || !designFlow.HasValue) notes.Add(loopName + ": " + Name(id) + " has incomplete saved water design values.");
                    // Set even when null, so a machine without a leaving value skips the
                    // temperature comparison for the next machine.
                    leaving = selectedLeaving;
                }
            }
        }
        return notes;
    }
}
