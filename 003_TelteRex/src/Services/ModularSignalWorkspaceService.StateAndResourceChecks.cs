/*
 * Checks native channel resources, runs the active plant on a wall-clock timer and prepares
 * operation readiness for the modular plant workspace. Resource checks compare each channel with a
 * captured inventory of local ports and endpoints, and do not count endpoints held by this
 * service's own running hosts as conflicts. Run state, native hosts and evidence writes are all
 * guarded by _nativeGate, which timer callbacks also take. AddSharedWaterPumps edits a copy of the
 * draft and commits it only if every step succeeds. ReviewOperation activates and probes a
 * separate service instance, so this instance's runtime and hosts are left as they are.
 */
using System.Linq;
using NCalc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class ModularSignalWorkspaceService
{
    private readonly PlantProgramService _builder = new(new SystemPointRegistry(), new ReusableBlockLibrary());
    private readonly ScopedPlantRuntimeService _runtime = new();
    private TelteRex.Models.ModularSignalProject _draft = new();
    private TelteRex.Models.ProjectSystemIdentity _identity = ModularSignalPackageService.NewIdentity();
    private string _saved = string.Empty;
    private string _activated = string.Empty;
    private DateTime _nextCycle = DateTime.UnixEpoch;
    public string ProjectPath { get; private set; } = string.Empty;
    public string RunError { get; private set; } = "";
    /// <summary>
    /// Lock shared by callers and timer callbacks for the run timer, run identifiers, RunError,
    /// native hosts and evidence events.
    /// </summary>
    private readonly object _nativeGate = new();
    /// <summary>
    /// Channel hosts keyed by channel Id; a running entry means this process already holds that
    /// channel's endpoint.
    /// </summary>
    private readonly Dictionary<string,ModularNativeChannelHost> _nativeHosts = new();

    private string _draftFingerprint = "";

    public ModularSignalWorkspaceService(Func<CommunicationResourceInventory>? resourceInventory = null)
    {
        // Without an injected inventory source, each check captures the live machine inventory.
        _resourceInventory = resourceInventory ?? CommunicationChannelResources.Capture;
    }

    /// <summary>Checks both the saved program and the exact process-local active generation.  Validation never opens hardware.</summary>
    public IReadOnlyList<CommunicationResourceIssue> CheckNativeResources(bool active = false)
    {
        lock (_nativeGate)
        {
            // The active check reads the captured active program and fails when nothing is
            // activated; otherwise the editable draft is checked.
            var program = active ? CaptureActiveProgram() ?? throw new InvalidOperationException("Activate the plant first.") : _draft.Program;
            var inventory = _resourceInventory();
            // With unactivated edits, running hosts belong to an older configuration, so a draft
            // check must not treat their endpoints as already owned.
            var sameConfiguration = !HasUnactivatedChanges;
            return [.. program.Communication.Channels
                .Select(channel =>
                {
                    ModularNativeChannelHost? host;
                    // A channel counts as owned only when a host with the same Id is running and
                    // that host matches the configuration being checked; Check then does not
                    // report this process's own listener as busy.
                    var ownedHere = (active || sameConfiguration) && _nativeHosts.TryGetValue(channel.Id, out host) && host.Running;
                    // Check yields null for a usable channel; those nulls are filtered out below.
                    return CommunicationChannelResources.Check(channel.DisplayName, ModularNativeChannelSettings.FromChannel(channel), inventory, ownedHere);
                })
                .Where(issue => issue is not null)
                .Cast<CommunicationResourceIssue>()];
        }
    }

    public void RequireNativeResources()
    {
        // Always checks the active generation, because that is what a run opens.
        var issues = CheckNativeResources(active: true);
        if (issues.Count == 0) return;
        // Each issue is written to run evidence before the exception, so a refused start leaves a
        // record per channel.
        lock (_nativeGate) foreach (var issue in issues) _runEvidence?.Event(EvidenceSeconds, "Channel resource unavailable", issue.Channel, issue.ToString());
        throw new CommunicationResourceException(issues);
    }

    public bool IsRunning { get { lock (_nativeGate) return _runTimer is not null; } }

    public void StartContinuous()
    {
        Guid epoch;
        Guid generation;
        lock (_nativeGate)
        {
            // A second start while a timer exists does nothing.
            if (_runTimer is not null) return;
            if (ActiveGeneration is not { } activeGeneration) throw new InvalidOperationException("Activate the plant first.");
            generation = activeGeneration;
            // A fresh epoch per start lets callbacks from an earlier timer recognise themselves as
            // stale.
            _runEpoch = epoch = Guid.NewGuid();
            _runGeneration = generation;
            RunError = "";
            _runEvidence?.State(EvidenceSeconds, "Running");
            // A simulated period may be much shorter than a slow coupled controller's real
            // response.  Each tick is authored in simulated seconds, but never more than one
            // wall-clock second at a time; Pause/ResetPeriod decide whether the generation is
            // acknowledged/advanced.  No hidden plant time is lost if a host transport is slow.
            _runTimer = new System.Threading.Timer(_ =>
            {
                lock (_nativeGate)
                {
                    // Ticks from an old start, or after the plant was reactivated with another
                    // generation, return without stepping.
                    if (_runEpoch != epoch || _runGeneration != generation || ActiveGeneration != generation) return;
                    try { Step(generation); }
                    catch (Exception error)
                    {
                        // Any step failure stops the clock and native channels and leaves its
                        // message in RunError for callers to read.
                        RunError = error.Message;
                        _runEvidence?.State(EvidenceSeconds, "Faulted");
                        _runEvidence?.Event(EvidenceSeconds, "Clock fault", "Plant", error.Message);
                        StopClock();
                        StopNativeChannels();
                    }
                }
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    public void AddSharedWaterPumps()
    {
        // All edits go to this copy; a throw anywhere below leaves the current draft unchanged.
        var next=Copy(_draft);
        var program=next.Program;
        // Requires exactly one prescribed-boundary module; SingleOrDefault also throws if more
        // than one exists.
        var boundary=program.Modules.SingleOrDefault(module=>module.TemplateId=="builtin:prescribed-water-boundaries")??throw new InvalidOperationException("Start with a water or chiller project with prescribed water boundaries.");
        // Captured before pumps are added, so only existing modules with a water input get flow
        // proofs.
        var waterModules=program.Modules.Where(module=>module.WaterPorts.Any(port=>port.Direction=="Input")).Select(module=>module.InstanceId).ToArray();
        if(waterModules.Length==0) throw new InvalidOperationException("Connect a water module before adding pumps.");
        // The pump command points come from the single I/O map owned by module-1.
        var commandIo=program.IoInstances.SingleOrDefault(io=>io.OwnerModuleId=="module-1")??throw new InvalidOperationException("This starter action needs one I/O map on module-1. Custom pump definitions can be added separately.");
        foreach(var side in Enum.GetValues<ModuleWaterSide>()){
            // The boundary is looked up again each pass because builder calls replace program with
            // a new graph.
            boundary=program.Modules.Single(module=>module.InstanceId==boundary.InstanceId);
            var flowName=$"{side}MassFlow";
            // Only an untouched constant flow provider in kg_s can be converted; a second run
            // finds a Block node and stops here.
            var node=boundary.Graph.Nodes.SingleOrDefault(node=>node.Id=="boundary/"+flowName&&node.Kind==VisualGraphNodeKind.Constant&&node.UnitId=="kg_s")??throw new InvalidOperationException("Shared pumps require the original prescribed flow providers. Existing flow logic is retained.");
            // Its design flow sizes the pump and the proof threshold, so it must be finite and
            // above zero.
            if(node.Value is not {} flow||!double.IsFinite(flow)||flow<=0)throw new InvalidOperationException("Set a positive design flow on Water paths first.");
            // Gives one pump per water side, for example pump-evaporator.
            var pumpId=$"pump-{side.ToString().ToLowerInvariant()}";
            if(program.Modules.Any(module=>module.InstanceId==pumpId))throw new InvalidOperationException("This pump identity already exists.");
            program.Modules.Add(_builder.CreateInstance(WaterPumpTemplate(flow,5,3),pumpId,$"{side} pump",null));
            // The constant becomes a signal boundary whose value now comes from the new required
            // port wired to the pump's Flow output.
            node.Kind=VisualGraphNodeKind.Block;node.BlockType="SignalBoundary";node.Value=null;
            boundary.Ports.Add(new() {Name=$"{side}PumpFlow",IsAuthored=true,IsRequired=true,NodeId=node.Id,NodePort="Input",SignalType="Number",Dimension="MassFlow"});
            program.Connections.Add(new() {LinkId=$"{pumpId}/flow",SourceModuleId=pumpId,SourcePort="Flow",TargetModuleId=boundary.InstanceId,TargetPort=$"{side}PumpFlow"});
            // The evaporator side uses point index 2 and every other side index 3, for both the DO
            // command and the DI flow switch.
            var commandIndex=side==ModuleWaterSide.Evaporator?2:3;
            // An external-observation command point with no writer gets the test-input writer so
            // it can be driven during simulation.
            var command=program.IoInstances.Single(io=>io.Id==commandIo.Id).Points.Single(point=>point.Type=="DO"&&point.Index==commandIndex);if(command.Role==ProjectIoPointRole.ExternalObservation&&string.IsNullOrEmpty(command.ObservationWriterId))command.ObservationWriterId="test-input";
            program=_builder.BindInputToIoSource(program,pumpId,"Command",new ProjectIoPointReference(commandIo.Id,"DO",commandIndex));
            foreach(var moduleId in waterModules){
                var host=program.Modules.Single(module=>module.InstanceId==moduleId);
                // Pump state might not be the physical seal-in flow switch.  Proof uses
                // only a flow output declared by the same equipment module.
                var output=host.Ports.SingleOrDefault(port=>port.Name==$"{side}Flow"&&port.Direction=="Output");if(output is null)continue;
                var proofId=PlantProgramService.ScopedIdentity(moduleId,"water-proof",side.ToString());
                var proofPort=$"{side}FlowProven";
                // Existing proof nodes or ports are never overwritten; the whole edit is abandoned
                // instead.
                if(host.Graph.Nodes.Any(node=>node.Id==proofId)||host.Ports.Any(port=>port.Name==proofPort))throw new InvalidOperationException("A local proof definition already exists; it will not be replaced.");
                // The proof trips at half the design flow after 2 s; a 10 kg/s design flow gives a
                // 5 kg/s minimum.
                host.Graph.Nodes.Add(new() {Id=proofId,Kind=VisualGraphNodeKind.Block,ModuleId=moduleId,BlockType="WaterFlowProof",DisplayName=$"{side} flow proof",Parameters=new Dictionary<string,double> {["MinimumFlowKgPerSecond"]=flow*.5,["ProofDelaySeconds"]=2}});
                host.Graph.Links.Add(new() {Id=proofId+"/flow",SourceNodeId=output.NodeId,SourcePort=output.NodePort,TargetNodeId=proofId,TargetPort="Flow"});
                host.Ports.Add(new() {Name=proofPort,IsAuthored=true,Direction="Output",NodeId=proofId,NodePort="Proven",SignalType="Boolean",Dimension="Boolean"});
                // Simulation-only binding: a shared point can be a real external switch on a
                // hardware equipment module.  Such a writer also means no source binding exists.
                // Only an unowned card may receive the generic module-owned feedback source.
                var proofHost=program.IoInstances.Where(io=>io.OwnerModuleId==moduleId).ToArray();
                // Feedback is bound only when the module owns exactly one I/O map; zero or several
                // maps leave the proof unbound.
                if(proofHost.Length==1){
                    var point=proofHost[0].Points.SingleOrDefault(point=>point.Type=="DI"&&point.Index==commandIndex);
                    if(point is not null){
                        // A DI that already has an external writer is treated as a real switch and
                        // stops the edit.
                        if(!string.IsNullOrEmpty(point.ObservationWriterId))throw new InvalidOperationException("A flow-switch input already has an external writer. Choose its role explicitly before creating simulated proof.");
                        point.Role=ProjectIoPointRole.ModelFeedback;
                        point.MaxObservationAgeSeconds=null;
                        program=_builder.BindOutputToIoFeedback(program,moduleId,proofPort,new ProjectIoPointReference(proofHost[0].Id,"DI",commandIndex));
                    }
                }
            }
        }
        program.Description="Independent evaporator and condenser water paths with shared open-path pump responses and per-module flow proofs. Inlet temperatures and heat providers remain explicit. No pressure/resistance solution or tower dynamics. Water storage is configured per segment; physical channels are inactive.";
        // The updated program is committed as one edit only after every side has been processed.
        next.Program=program;CommitEdit(next);
    }

    public string DraftFingerprint
    {
        get
        {
            // The hash is recomputed only when _draft refers to a different object than the one
            // last hashed.
            if (!ReferenceEquals(_fingerprintDraft, _draft))
            {
                // SHA-256 over the UTF-8 serialized draft, as uppercase hex.
                _draftFingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Serialize(_draft))));
                _fingerprintDraft = _draft;
            }
            return _draftFingerprint;
        }
    }

    /// <summary>One preflight for the exact saved graph before hardware, controller or evidence resources are opened.</summary>
    public ModularOperationReadiness ReviewOperation()
    {
        // A separate service with a copied draft, so activation, stimuli and sessions below never
        // touch this instance's runtime or hosts.
        var review=new ModularSignalWorkspaceService{_draft=Copy(_draft)};
        // The returned fingerprint ties the review to the exact draft content it checked.
        var fingerprint=review.DraftFingerprint;var p=review._draft.Program;var rows=new List<ModularReadinessRow>();
        var local=false;var controller=false;
        var plant=review.ActivateTest();
        // A failed compile returns at once with one Blocked row per diagnostic and every readiness
        // flag false.
        if(!plant.Succeeded){rows.AddRange(plant.Diagnostics.Select(d=>new ModularReadinessRow("Plant configuration","Blocked",$"{d.Code}: {d.Message}",1)));return new(fingerprint,false,false,false,rows);}
        try{
        rows.Add(new("Plant configuration","Passed",$"{p.Modules.Count} modules · {p.Modules.Sum(m=>m.Equipment.Count)} equipment · {p.WaterConnections.Count} water connections. Required inputs, ownership, signal types and physical paths compile.",0));
        rows.Add(new("I/O and equipment","Checked",$"{p.IoInstances.Count} embedded I/O maps · {p.Modules.Sum(m=>m.CompressorBehaviors.Count)} compressor behaviors. Review configured components and nominal sensor fixtures before controller acceptance.",7));
        try{
            // The local scenario needs at least one compressor snapshot; signal-only projects are
            // reported Unavailable here.
            if(review.CompressorSnapshots(plant.ActiveGeneration!.Value).Count==0)throw new InvalidOperationException("Attach compressor behaviors for the local chiller scenario. Signal-only projects can use Signal test.");
            // Applies a 60% demand on the review runtime only, to prove the stimulus path works.
            review.ApplyLocalChillerStimulus(plant.ActiveGeneration!.Value,true,60,"Local commissioning scenario");local=true;rows.Add(new("Local scenario","Ready","Explicit 60% compressor demand and starter I/O commands can be applied. No network or serial channel is opened.",8));
        }catch(Exception exception)when(IsReadinessError(exception)){rows.Add(new("Local scenario","Unavailable",exception.Message,9));}
        // Activates again so the controller preflight starts from a fresh generation rather than
        // one already stimulated.
        var unified=review.ActivateTest();
        if(!unified.Succeeded)throw new InvalidOperationException("Controller preflight could not prepare the validated plant.");
        var sessions=new List<ModularNativeRegisterSession>();
        try{
            if(p.Communication.Channels.Count==0)throw new InvalidOperationException("Configure native I/O/compressor channels and device assignments before controller operation.");
            var authored=new List<(string DisplayName,ModularNativeChannelSettings Settings)>();
            foreach(var channel in p.Communication.Channels){
                var candidate=ModularNativeChannelSettings.FromChannel(channel);
                // Each channel is compared with all earlier ones, so any overlapping pair is
                // reported by name.
                foreach(var other in authored)if(NativeEndpointsConflict(candidate,other.Settings))throw new InvalidOperationException($"'{channel.DisplayName}' and '{other.DisplayName}' use overlapping listening endpoints. Assign separate TCP endpoints or COM ports.");
                authored.Add((channel.DisplayName,candidate));
            }
            foreach(var channel in p.Communication.Channels){
                var settings=ModularNativeChannelSettings.FromChannel(channel);
                // Register sessions are only constructed against the review runtime; they are
                // disposed in the finally block below.
                sessions.Add(new(review._runtime,unified.ActiveGeneration!.Value,channel.Id,DateTime.UnixEpoch,settings.TemperatureCurve));
                // TCP channels show address:port; RTU channels show COM port, baud and an
                // 8-data-bit frame with parity and stop bits.
                var endpoint=settings.Protocol is ProtocolKind.ModbusTcp? $"{settings.Address}:{settings.Port}" : $"{settings.ComPort} · {settings.Baud}/8/{settings.Parity}/{settings.StopBits}";
                var routes=review.DraftEquipment().Routes.Where(route=>route.ChannelId==channel.Id);
                // Lists each route on this channel as unit → owning module / equipment name or I/O
                // map name with its Id.
                rows.Add(new(channel.DisplayName,"Configured",$"{endpoint}{Environment.NewLine}{string.Join(Environment.NewLine,routes.Select(route=>{var owner=p.Modules.Single(module=>module.InstanceId==route.OwnerModuleId);var target=route.TargetKind==ModularEndpointTargetKind.Equipment?owner.Equipment.Single(component=>component.StableId==route.TargetId).DisplayName:$"{p.IoInstances.Single(io=>io.Id==route.TargetId).DisplayName} [{route.TargetId}]";return $"Unit {route.UnitId} → {owner.DisplayName} / {target}";}))}",17));
            }
            // Run cannot invent an I/O owner hidden in an unmapped point metadata string.
            var routedIo=p.Communication.Assignments.Where(a=>a.TargetKind==ModularEndpointTargetKind.Io).Select(a=>a.TargetId).ToHashSet();
            // An I/O map whose points name a native-io writer must also have a channel assignment,
            // or the run would have no source for it.
            if(p.IoInstances.Any(io=>!routedIo.Contains(io.Id)&&io.Points.Any(point=>point.ObservationWriterId.StartsWith("native-io:",StringComparison.Ordinal))))throw new InvalidOperationException("An I/O map declares native controller ownership but has no channel assignment.");
            controller=true;
            rows.Add(new("External controller","Ready","Device contracts and separate endpoints checked. Validation does not open connections. Run checks local IP/COM availability when opening the channels.",17));
        }catch(Exception exception)when(IsReadinessError(exception)){rows.Add(new("External controller","Unavailable",exception.Message,17));}
        finally{foreach(var session in sessions)session.Dispose();}
        }finally{if(review.ActiveGeneration is {} generation)review.Stop(generation);}
        // Reached only when the plant compiled; local and controller report the two optional
        // scenarios independently.
        return new(fingerprint,true,local,controller,rows);
    }

    /// <summary>
    /// These exception types count as configuration problems and become Unavailable rows; any other
    /// exception propagates out of ReviewOperation.
    /// </summary>
    private static bool IsReadinessError(Exception error)=>error is ArgumentException or InvalidOperationException or FormatException or OverflowException;
    private static bool NativeEndpointsConflict(ModularNativeChannelSettings left,ModularNativeChannelSettings right)
    {
        // Channels of different protocols never share a listening resource.
        if(left.Protocol!=right.Protocol)return false;
        // RTU channels clash on the same COM port name regardless of case, so COM3 and com3
        // conflict.
        if(left.Protocol==ProtocolKind.ModbusRtu)return string.Equals(left.ComPort,right.ComPort,StringComparison.OrdinalIgnoreCase);
        // IPAddress.Parse throws FormatException on a malformed address, which ReviewOperation
        // turns into an Unavailable row.
        var first=IPAddress.Parse(left.Address);var second=IPAddress.Parse(right.Address);
        // Same port and address family, and either the same address or a wildcard on either side;
        // an any-address IPv4 listener conflicts with every IPv4 address on that port, but never
        // with an IPv6 one.
        return left.Port==right.Port&&first.AddressFamily==second.AddressFamily&&(first.Equals(second)||first.Equals(IPAddress.Any)||second.Equals(IPAddress.Any)||first.Equals(IPAddress.IPv6Any)||second.Equals(IPAddress.IPv6Any));
    }
}
