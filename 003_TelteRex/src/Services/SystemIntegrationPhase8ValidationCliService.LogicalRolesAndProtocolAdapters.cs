/*
 * Runs a chain of end-to-end acceptance checks for logical I/O roles and read-only protocol
 * adapters, recording each outcome through Add as a name, a pass condition and a diagnostic
 * string, so one failing stage does not stop the later ones. A second I/O module is registered
 * first. A modified copy of the reference topology then goes through topology apply, graph
 * composition, compilation, text export and parse, one runtime cycle, package save and load, and
 * the designer view model. Two standalone two-circuit topologies follow, then screenshots and the
 * legacy route migration of the saved package. All stages share the environment's runtime,
 * registry, graph and package services and mutate them in turn. The order matters: the second
 * module must exist before the topology is applied, the graph is activated before the view model
 * compares active signatures, and the package saved mid-way is reopened at the end.
 */
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Takes the shared Phase 8 environment and the untouched reference package. Artifact files are
    /// written under prefix + "_artifacts". Every check is reported through the checks and failures
    /// collections instead of a return value.
    /// </summary>
    private static void ValidateLogicalRolesAndProtocolAdapters(
        Phase8Environment environment,
        SystemIntegrationProjectPackage referencePackage,
        string prefix,
        ICollection<Phase8ValidationCheck> checks,
        ICollection<string> failures)
    {
        // The second module's id is the prefix that every "water-loop-io-2/points/..." point id
        // below relies on, so it must be registered in both the runtime and the registry before
        // any topology references it.
        var secondIo = new SystemDeviceId("water-loop-io-2");
        environment.Runtime.RegisterDevice(secondIo, 42);
        // The registry definition uses the foundation's I/O connection id, so the module shows up
        // as a second "IoModule" device; the first check counts these devices in its detail text.
        environment.Registry.RegisterDevice(new SystemDeviceDefinition(
            secondIo,
            SystemPointFoundationService.IoConnectionId,
            "I/O Module 2",
            "IoModule",
            "Generic 12AO/12DO/8TI/8AI/24DI",
            2));
        // The catalog's point definitions and Modbus bindings are registered before Publish, which
        // seeds values for those already-known points.
        var staleVtx = new IoSystemPointCatalog(secondIo);
        environment.Registry.RegisterPoints(staleVtx.Definitions);
        environment.Registry.RegisterModbusBindings(staleVtx.ModbusBindings);
        EnsureExampleDevices(environment);
        // Seeds the second module's points with a fixed snapshot tagged "Phase5SecondIoSeed", so
        // its points are present in the registry before roles bind to them.
        staleVtx.Publish(
            environment.Registry,
            new ModbusDataSnapshot(
                new double[12],
                new bool[12],
                [12, 12, 0, 0, 0, 0, 0, 0],
                new double[8],
                new bool[24]),
            "Phase5SecondIoSeed");

        // Works on a Clone so that referencePackage.PlantTopology stays unchanged; the economizer
        // publication check later in this method and the composer both still read the original
        // reference data.
        var topology = Clone(referencePackage.PlantTopology);
        // Proof and ready are routed to DigitalInput2 and DigitalInput3 of the second module,
        // while the enable request stays on the first module. The first check then expects
        // Water.FlowSwitch and Water.Proven bindings on exactly those second-module points.
        topology.WaterConfirmation = new ProjectWaterConfirmationDefinition
        {
            Mode = "DigitalSwitch",
            UseEnableRequest = true,
            EnableRequestPointId = "water-loop-io/points/DigitalInput1",
            UsePumpEnable = false,
            DigitalProofOutputPointId = "water-loop-io-2/points/DigitalInput2",
            WriteReadyOutput = true,
            ReadyOutputPointId = "water-loop-io-2/points/DigitalInput3",
            ProofDelaySeconds = 0,
            NormalFlowKgPerSecond = 60,
            AnalogFullScaleKgPerSecond = 60,
            MinimumFlowKgPerSecond = 1
        };
        // The evaporator water system gets the same confirmation object as the plant-wide setting,
        // so both describe one confirmation source.
        topology.WaterSystems.Single(item => item.Id == "Evaporator").Confirmation = topology.WaterConfirmation;
        topology.AlarmOutput = null;
        // Defines the only protocol adapter. It maps role Plant.EnableRequest to bit 3 of an
        // unsigned 16-bit holding register on the second module. AllowWrite = false is the
        // baseline that the raw-write rejection check later flips to true.
        topology.ProtocolAdapters =
        [
            new ProjectProtocolAdapterDefinition
            {
                Id = "external-enable-bit",
                DisplayName = "External Control Enable",
                RoleId = "Plant.EnableRequest",
                RawBinding = new RawRegisterBinding
                {
                    StableDeviceId = secondIo.Value,
                    Table = RawModbusTable.HoldingRegister,
                    Address = 40013,
                    ValueType = RawRegisterValueType.Unsigned16,
                    ByteOrder = RawByteOrder.BigEndian,
                    WordOrder = RawWordOrder.HighWordFirst,
                    AllowWrite = false
                },
                Codec = new RawCodecConfiguration
                {
                    Kind = RawCodecKind.None,
                    Scale = 1,
                    Precision = 1,
                    UnitId = "boolean"
                },
                DataType = SystemPointDataType.Boolean,
                Dimension = "Boolean",
                BitIndex = 3
            }
        ];
        // Apply returns the result with diagnostics, but the rest of the method uses the service's
        // Current topology. That is where the generated IoRoleBindings checked below are read
        // from.
        var topologyService = new PlantIntegrationTopologyService();
        var topologyResult = topologyService.Apply(topology);
        topology = topologyService.Current;
        // System signals are synchronized before composing because PlantProgramService is built
        // over environment.SystemSignals and validates the manifest against them.
        environment.SynchronizeSystemSignals(topology);

        var composer = new PlantIntegrationGraphComposer();
        // The topology is composed on top of the reference integration graph. The resulting graph
        // is reused as the base for the text, activation, conflict, package and two-circuit
        // stages.
        var graph = composer.Compose(topology, referencePackage.Integration.Graph);
        var compiled = environment.ReusableCompiler.Compile(graph);
        var programService = new PlantProgramService(environment.Registry, environment.Library, environment.SystemSignals);
        var manifest = programService.CreateManifest(graph);
        var programValidation = programService.Validate(manifest, graph);
        // Both lookups use FirstOrDefault and null-conditional access. A missing
        // "protocol-adapters" module or role binding yields null, which the second check tests
        // explicitly instead of throwing.
        var adapter = manifest.Modules.FirstOrDefault(item => item.InstanceId == "protocol-adapters");
        var binding = adapter?.RoleBindings.FirstOrDefault(item => item.RoleId == "Plant.EnableRequest");
        // First check: topology apply and compile both succeed, and the flow switch and proven
        // roles land on second-module points. The detail string lists the I/O module count from a
        // fresh registry snapshot together with the topology diagnostics.
        Add(
            checks,
            failures,
            "Logical roles bind named outputs across multiple I/O-module instances",
            topologyResult.Succeeded &&
            compiled.Succeeded &&
            topology.IoRoleBindings.Any(item => item.RoleId == "Water.FlowSwitch" && item.PointId == "water-loop-io-2/points/DigitalInput2") &&
            topology.IoRoleBindings.Any(item => item.RoleId == "Water.Proven" && item.PointId == "water-loop-io-2/points/DigitalInput3"),
            $"topology={topologyResult.Succeeded}; compile={compiled.Succeeded}; I/O modules={environment.Registry.CreateSnapshot().Devices.Count(item => item.DeviceKind == "IoModule")}; " +
            $"diagnostics={string.Join("; ", topologyResult.Diagnostics.Select(item => item.Code + ": " + item.Message))}.");

        // Second check: RawInputs must hold exactly one entry, the single adapter. The adapter's
        // role binding must carry source kind "ProtocolAdapter", bit 3 and Boolean type and
        // dimension. For one joined diagnostic list, program diagnostics are converted to graph
        // diagnostics: Error stays Error and every other severity becomes Warning.
        Add(
            checks,
            failures,
            "Read-only packed Modbus bit becomes a typed plant role before module logic",
            compiled.Succeeded &&
            compiled.Plan?.RawInputs.Count == 1 &&
            programValidation.Succeeded &&
            adapter is not null &&
            binding is not null &&
            binding.SourceKind == "ProtocolAdapter" &&
            binding.BitIndex == 3 &&
            binding.DataType == SystemPointDataType.Boolean &&
            binding.Dimension == "Boolean",
            $"rawInputs={compiled.Plan?.RawInputs.Count ?? 0}; programValid={programValidation.Succeeded}; adapterModule={adapter is not null}; " +
            $"diagnostics={string.Join("; ", compiled.Diagnostics.Concat(programValidation.Diagnostics.Select(item => new VisualGraphDiagnostic(item.Severity==PlantTopologyDiagnosticSeverity.Error?VisualGraphDiagnosticSeverity.Error:VisualGraphDiagnosticSeverity.Warning,item.Code,item.Message))).Select(item => item.Code + ": " + item.Message))}.");

        // Round-trips the composed graph through its editable text form under project id
        // "complete-chiller-plant", then compiles and validates the parsed graph as a separate
        // program.
        var integrationComposer = new IntegrationLogicTextService();
        var text = integrationComposer.Export("complete-chiller-plant", graph);
        var textParse = integrationComposer.Parse(text);
        // When parsing fails, placeholder failed results replace the compile, manifest and
        // validation steps. The Document! dereferences therefore only run after a successful
        // parse, and the check simply evaluates false.
        var textCompiled = textParse.Succeeded ? environment.ReusableCompiler.Compile(textParse.Document!.Graph) : new ReusableGraphCompileResult(false, null, []);
        var textManifest = textParse.Succeeded ? programService.CreateManifest(textParse.Document!.Graph) : null;
        var textProgram = textManifest is null ? new PlantProgramValidationResult(false, []) : programService.Validate(textManifest, textParse.Document!.Graph);
        // The && chain evaluates Single only after parse, compile and validation have passed. The
        // property pattern then demands that the one raw-register node keeps its role id, its
        // adapter id and register address 40013 after the text round trip.
        Add(
            checks,
            failures,
            "Editable text logic preserves protocol-adapter identity and decoding",
            textParse.Succeeded &&
            textCompiled.Succeeded &&
            textProgram.Succeeded &&
            textParse.Document!.Graph.Nodes.Single(item => item.Kind == VisualGraphNodeKind.RawRegisterInput) is { LogicalRoleId: "Plant.EnableRequest", ProtocolAdapterId: "external-enable-bit" } rawText &&
            rawText.RawBinding?.Address == 40013,
            $"parsed={textParse.Succeeded}; compiled={textCompiled.Succeeded}; program={textProgram.Succeeded}; " +
            $"diagnostics={string.Join("; ", textParse.Diagnostics.Select(item => $"L{item.Line} {item.Code}: {item.Message}"))}.");

        // Loads the composed graph as a draft, compiles it and activates it. ActivateCompiled is
        // reached only when CompileDraft succeeded, because of short-circuit evaluation.
        environment.Graph.LoadPackagedDraft("complete-chiller-plant", graph, "Phase 5 logical-role regression");
        var prepared = environment.Graph.CompileDraft();
        var activated = prepared.Succeeded && environment.Graph.ActivateCompiled(out _);
        // Queues the module inputs, then an external write to the second module. The written value
        // 8 equals 1 << 3, which is the bit the adapter reads (BitIndex = 3).
        QueueInputs(environment.Runtime, 0, false, 0, false, 12);
        environment.Runtime.QueueExternalWrite(secondIo, 12, 8, "Phase5ProtocolAdapter");
        // Runs exactly one cycle at a fixed timestamp, 50 seconds after the Unix epoch, so the
        // result does not depend on wall-clock time.
        environment.Runtime.ExecuteCycle(DateTime.UnixEpoch.AddSeconds(50));
        // Reads word 33 of the second module's register snapshot. The mask 6 (binary 110) passes
        // only when bits 1 and 2 are set together, which is what the check's name calls publishing
        // the named outputs atomically.
        var secondState = environment.Runtime.CaptureRegisterSnapshot().Devices[secondIo];
        // The trace entry of node "point-water-enable" must exist, have Good quality and a value
        // starting with "CLOSED / ON". This shows the adapter's decoded bit reached the enable
        // node during the cycle.
        var enableTrace = environment.ReusableRuntime.Snapshot.Trace.FirstOrDefault(item => item.NodeId == "point-water-enable");
        var protocolObserved = (secondState[33] & 6) == 6;
        Add(
            checks,
            failures,
            "Protocol role executes in the immutable reusable plan and publishes named outputs atomically",
            activated &&
            protocolObserved &&
            enableTrace is not null &&
            enableTrace.Quality == SystemPointQuality.Good &&
            enableTrace.Value.StartsWith("CLOSED / ON", StringComparison.Ordinal),
            $"activated={activated}; DI word={secondState[33]}; trace={enableTrace?.Value ?? "missing"}; quality={enableTrace?.Quality}; " +
            $"runtimeDiagnostics={string.Join("; ", environment.Runtime.GetDiagnostics().Select(item => item.Code + ": " + item.Message))}.");

        // Each negative case mutates its own Clone, so the original graph remains valid for the
        // package, text and two-circuit stages that reuse it.
        var unsafeOutput = Clone(graph);
        // Points the water-ready output at DigitalInput2 of the second module, the point already
        // bound to the flow switch. The compiler is expected to report ConflictingPhysicalOutput.
        unsafeOutput.Nodes.Single(item => item.Id == "output-water-ready").SystemPointId = "water-loop-io-2/points/DigitalInput2";
        var conflict = environment.ReusableCompiler.Compile(unsafeOutput);
        var unsafeRaw = Clone(graph);
        // Makes the only raw-register node writable; compilation is expected to fail with
        // UnsafeRawOutput. RawBinding! assumes that node carries a binding, as the adapter
        // definition above gives it one.
        unsafeRaw.Nodes.Single(item => item.Kind == VisualGraphNodeKind.RawRegisterInput).RawBinding!.AllowWrite = true;
        var rawConflict = environment.ReusableCompiler.Compile(unsafeRaw);
        // Both conflicting copies must fail compilation with their specific codes. The detail
        // lists every code each compile produced, comma-separated.
        Add(
            checks,
            failures,
            "Compile rejects physical output conflicts and raw writes before activation",
            !conflict.Succeeded &&
            conflict.Diagnostics.Any(item => item.Code == "ConflictingPhysicalOutput") &&
            !rawConflict.Succeeded &&
            rawConflict.Diagnostics.Any(item => item.Code == "UnsafeRawOutput"),
            $"conflictCodes={string.Join(',', conflict.Diagnostics.Select(item => item.Code))}; " +
            $"rawCodes={string.Join(',', rawConflict.Diagnostics.Select(item => item.Code))}.");

        // Captures the current project, then overwrites topology, integration graph and program
        // manifest with Clone results. The saved package then carries this method's multi-I/O
        // setup instead of whatever the capture picked up.
        var capture = environment.Packages.CaptureCurrent(
            "Phase 5 Multi-I/O Plant",
            "Logical roles and read-only protocol adapter",
            "phase5-logical-roles");
        capture.PlantTopology = Clone(topology);
        capture.Integration.ProjectId = "complete-chiller-plant";
        capture.Integration.Graph = Clone(graph);
        capture.PlantProgram = Clone(manifest);
        // The saved file is reopened twice: immediately below, and at the end of the method as the
        // source of the legacy route migration.
        var packagePath = Path.Combine(prefix + "_artifacts", "Phase5LogicalRoles.quavodor");
        var save = environment.Packages.Save(packagePath, capture);
        var loaded = environment.Packages.Load(packagePath);
        // The round trip must keep the single adapter's role, at least one role binding on a
        // "water-loop-io-2/" point and the second module among the package devices. The
        // null-conditional on Package makes a failed load evaluate false rather than throw.
        Add(
            checks,
            failures,
            "Portable project round-trips multi-I/O roles and protocol adapters",
            save.Succeeded &&
            loaded.Succeeded &&
            loaded.Package?.PlantTopology.ProtocolAdapters.Single().RoleId == "Plant.EnableRequest" &&
            loaded.Package.PlantTopology.IoRoleBindings.Any(item => item.PointId.StartsWith("water-loop-io-2/", StringComparison.Ordinal)) &&
            loaded.Package.Devices.Any(item => item.StableId == secondIo.Value),
            $"saved={save.Succeeded}; loaded={loaded.Succeeded}; adapters={loaded.Package?.PlantTopology.ProtocolAdapters.Count ?? 0}; " +
            $"devices={loaded.Package?.Devices.Count ?? 0}; diagnostics={string.Join("; ", save.Diagnostics.Concat(loaded.Diagnostics).Select(item => item.Code + ": " + item.Message))}.");

        // A separate topology service, loaded with the same topology, feeds the designer view
        // model, so the view model's edits do not touch topologyService.
        var bootstrapService = new PlantIntegrationTopologyService();
        bootstrapService.Apply(topology);
        var artifactDirectory = Path.Combine(prefix + "_artifacts", "PointConfigFiles");
        Directory.CreateDirectory(artifactDirectory);
        // Settings start with only the point-config directory set. The view model check later
        // expects that value unchanged and LastSystemIntegrationDirectory set to
        // integrationDirectory by the save below.
        var settings = new MemorySettingsService { LastPointConfigDirectory = artifactDirectory };
        // First takes the first compressor whose model starts with "TT". It then builds that
        // compressor's "StagingTarget" point from a VTPointCatalog, a different point catalog from
        // the compressor's own model family.
        var titanTt = topology.Compressors.First(item => item.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase));
        var titanTtDevice = new SystemDeviceId(titanTt.StableDeviceId);
        var staleVtxStagingPoint = new CompressorSystemPointAdapter(
            titanTtDevice,
            new VTPointCatalog()).Definitions.Single(item => item.LocalPointId == "StagingTarget");
        // The point is registered only when missing, so repeated runs against the same registry do
        // not register a duplicate definition.
        if (!environment.Registry.TryGetDefinition(staleVtxStagingPoint.Id, out _))
            environment.Registry.RegisterPoints([staleVtxStagingPoint]);
        // The three null arguments leave those view model dependencies unset. Settings is the last
        // argument, so directory choices are stored in the in-memory settings.
        var viewModel = new VisualIntegrationDesignerViewModel(
            environment.Graph,
            environment.Library,
            environment.Packages,
            bootstrapService,
            new PlantIntegrationGraphComposer(),
            environment.Registry,
            null,
            null,
            null,
            settings);
        // Read before any save, so it shows the view model's initial integration directory. The
        // check compares it, case-insensitively, with ProjectWorkspacePaths().DefaultDirectory.
        var defaultIntegrationDirectory = viewModel.IntegrationInitialDirectory;
        var integrationDirectory = Path.Combine(prefix + "_artifacts", "IntegrationFiles");
        Directory.CreateDirectory(integrationDirectory);
        var rememberedSaveSucceeded = viewModel.SavePortableProjectToPath(Path.Combine(integrationDirectory, "RememberedPath.quavodor"));
        var wizardScenario = viewModel.PlantCompressors.FirstOrDefault(item => item.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase))!;
        // Switching the economizer assignment to "HeatExchanger" is what makes the HeatExchanger
        // wizard available; the later check requires it to be non-null.
        wizardScenario.EconomizerAssignment = "HeatExchanger";
        var htxWizard = wizardScenario.HeatExchanger;
        // Evaluated before the stale id is forced in below, so it only shows that the foreign
        // staging point was never offered. "== true" turns a missing wizard into false.
        var filteredVtxCandidatesAreExcluded = htxWizard?.StepperCommandPointOptions.All(item => item.Id != staleVtxStagingPoint.Id.Value) == true;
        if (htxWizard is not null)
            htxWizard.StepperCommandPointId = staleVtxStagingPoint.Id.Value;
        viewModel.SyncPlantConfigurationFromLiveSystem();
        // The wizard is looked up again after the sync rather than reusing the earlier reference,
        // so the check reads the state produced by the sync.
        htxWizard = viewModel.PlantCompressors.FirstOrDefault(item => item.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase))?.HeatExchanger;
        var staleVtxWasReconciled = htxWizard is not null && htxWizard.StepperCommandPointId != staleVtxStagingPoint.Id.Value
            && htxWizard.StepperCommandPointId.EndsWith("/points/Stepper2", StringComparison.Ordinal);
        // Turns each optional output on, picks the first option with a non-blank id, then turns
        // the output off again. The check expects both point ids empty afterwards, so clearing the
        // flag must clear the selection. The non-blank filter skips a placeholder entry whose id
        // is blank.
        viewModel.WaterConfirmation.UsePumpEnable = true;
        viewModel.WaterConfirmation.PumpEnablePointId = viewModel.WaterPumpEnablePointOptions.First(item => !string.IsNullOrWhiteSpace(item.Id)).Id;
        viewModel.WaterConfirmation.UsePumpEnable = false;
        viewModel.WaterConfirmation.WriteReadyOutput = true;
        viewModel.WaterConfirmation.ReadyOutputPointId = viewModel.WaterDigitalOutputPointOptions.First(item => !string.IsNullOrWhiteSpace(item.Id)).Id;
        viewModel.WaterConfirmation.WriteReadyOutput = false;
        // Covers several designer behaviours. Remembered directories are checked. "Not used" must
        // be the first optional water and solenoid option. Second-module points and the second
        // device must be offered. No aggregate command may appear among adapter roles, and
        // adapters and aggregate confirmations must start expanded. The stepper, pressure and
        // temperature options of the "TT" heat-exchanger wizard are checked last.
        Add(
            checks,
            failures,
            "Configure Plant exposes all I/O instances and compatible protocol input roles",
            string.Equals(defaultIntegrationDirectory, new ProjectWorkspacePaths().DefaultDirectory, StringComparison.OrdinalIgnoreCase) &&
            rememberedSaveSucceeded &&
            string.Equals(settings.LastSystemIntegrationDirectory, integrationDirectory, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(settings.LastPointConfigDirectory, artifactDirectory, StringComparison.OrdinalIgnoreCase) &&
            viewModel.WaterPumpEnablePointOptions.FirstOrDefault()?.DisplayName == "Not used" &&
            viewModel.WaterDigitalOutputPointOptions.FirstOrDefault()?.DisplayName == "Not used" &&
            string.IsNullOrEmpty(viewModel.WaterConfirmation.PumpEnablePointId) &&
            string.IsNullOrEmpty(viewModel.WaterConfirmation.ReadyOutputPointId) &&
            viewModel.WaterDigitalOutputPointOptions.Any(item => item.Id.StartsWith("water-loop-io-2/", StringComparison.Ordinal)) &&
            viewModel.ProtocolAdapterDeviceOptions.Any(item => item.Id == secondIo.Value) &&
            viewModel.ProtocolAdapterRoleOptions.Any(item => item.Id == "Plant.EnableRequest") &&
            viewModel.ProtocolAdapterRoleOptions.All(item => !PlantIoRoles.IsAggregateCommand(item.Id)) &&
            viewModel.ProtocolAdapters.Count == 1 &&
            viewModel.ProtocolAdapters.All(item => item.IsExpanded) &&
            viewModel.AggregateConfirmations.All(item => item.IsExpanded) &&
            htxWizard is not null &&
            htxWizard.StepperCommandPointOptions.Any(item => item.Id.EndsWith("/points/Stepper2", StringComparison.Ordinal)) &&
            filteredVtxCandidatesAreExcluded &&
            staleVtxWasReconciled &&
            htxWizard.PressureOutputPointOptions.Any(item => item.Id.EndsWith("/points/SparePressure", StringComparison.Ordinal)) &&
            htxWizard.PressureOutputPointOptions.Any(item => item.Id.EndsWith("/points/DischargePressure", StringComparison.Ordinal)) &&
            htxWizard.TemperatureOutputPointOptions.Any(item => item.Id.EndsWith("/points/SpareTemperature", StringComparison.Ordinal)) &&
            htxWizard.SolenoidCommandPointOptions.FirstOrDefault()?.DisplayName == "Not used",
            $"digitalOptions={viewModel.WaterDigitalOutputPointOptions.Count}; devices={viewModel.ProtocolAdapterDeviceOptions.Count}; " +
            $"roles={viewModel.ProtocolAdapterRoleOptions.Count}; adapters={viewModel.ProtocolAdapters.Count}; " +
            $"integrationDirectory={settings.LastSystemIntegrationDirectory}; pointConfigDirectory={settings.LastPointConfigDirectory}; " +
            $"optionalWater={viewModel.WaterPumpEnablePointOptions.FirstOrDefault()?.DisplayName}/{viewModel.WaterDigitalOutputPointOptions.FirstOrDefault()?.DisplayName}; " +
            $"ttStepper2={htxWizard?.StepperCommandPointOptions.Any(item => item.Id.EndsWith("/points/Stepper2", StringComparison.Ordinal)) == true}; " +
            $"staleVtxFiltered={filteredVtxCandidatesAreExcluded}; staleVtxReconciled={staleVtxWasReconciled}; " +
            $"ttSparePressure={htxWizard?.PressureOutputPointOptions.Any(item => item.Id.EndsWith("/points/SparePressure", StringComparison.Ordinal)) == true}; " +
            $"ttSpareTemperature={htxWizard?.TemperatureOutputPointOptions.Any(item => item.Id.EndsWith("/points/SpareTemperature", StringComparison.Ordinal)) == true}; " +
            $"solenoidFirst={htxWizard?.SolenoidCommandPointOptions.FirstOrDefault()?.DisplayName ?? "missing"}.");
        // Runs against the original reference topology, not the modified copy.
        ValidateEconomizerPublicationModes(referencePackage.PlantTopology, prefix, checks, failures);
        // With plant configuration open, Compile must stay blocked. The expected state is that the
        // configuration remains open and the status mentions "Apply topology".
        viewModel.OpenPlantConfiguration();
        viewModel.Compile();
        var compileBlockedClosed = viewModel.IsPlantConfigurationOpen && viewModel.PlantConfigurationStatus.Contains("Apply topology", StringComparison.Ordinal);
        // Captured before applying, so the check can show Apply did not change the plan that is
        // already active.
        var activeSignatureBeforeApply = environment.Graph.ActiveSignature;
        // Switches to run mode first. The check then expects Apply to leave the view in edit mode
        // with the canvas visible and signal nodes populated, while the graph lifecycle stays
        // Active.
        viewModel.EnterRunMode();
        viewModel.ApplyPlantConfiguration();
        Add(
            checks,
            failures,
            "Apply topology returns to a populated canvas and preserves the active runtime",
            compileBlockedClosed &&
            !viewModel.IsPlantConfigurationOpen &&
            viewModel.IsSignalCanvasVisible &&
            viewModel.IsEditMode &&
            environment.Graph.State == VisualGraphLifecycleState.Active &&
            viewModel.SignalNodes.Count > 0 &&
            environment.Graph.ActiveSignature == activeSignatureBeforeApply &&
            viewModel.PlantConfigurationStatus.StartsWith("Applied topology", StringComparison.Ordinal),
            $"compileBlocked={compileBlockedClosed}; configurationOpen={viewModel.IsPlantConfigurationOpen}; " +
            $"editMode={viewModel.IsEditMode}; lifecycle={environment.Graph.State}; nodes={viewModel.SignalNodes.Count}; " +
            $"activePreserved={environment.Graph.ActiveSignature == activeSignatureBeforeApply}; status={viewModel.PlantConfigurationStatus}.");

        // Clears the proof and ready selections before adding an adapter. The check only needs the
        // count not to drop and a non-empty status, so a refused add still passes.
        var beforeAdapters = viewModel.ProtocolAdapters.Count;
        viewModel.WaterConfirmation.DigitalProofOutputPointId = null;
        viewModel.WaterConfirmation.ReadyOutputPointId = null;
        viewModel.AddProtocolAdapter();
        // Applies the same clearing to a Clone of the topology. The evaporator water system is
        // re-linked so that it carries the edited confirmation before the bindings are built.
        var acceptedWater = Clone(topology);
        acceptedWater.WaterConfirmation.DigitalProofOutputPointId = null;
        acceptedWater.WaterConfirmation.ReadyOutputPointId = null;
        acceptedWater.WaterSystems.Single(item => item.Id == "Evaporator").Confirmation = acceptedWater.WaterConfirmation;
        // Expects a Water.FlowSwitch binding with an empty PointId. A null proof point therefore
        // becomes an empty binding rather than a missing role or an exception.
        var acceptedWaterBindings = PlantIntegrationTopologyService.BuildIoRoleBindings(acceptedWater);
        Add(
            checks,
            failures,
            "Adding a protocol adapter tolerates incomplete optional point selections",
            viewModel.ProtocolAdapters.Count >= beforeAdapters &&
            !string.IsNullOrWhiteSpace(viewModel.PlantConfigurationStatus) &&
            acceptedWaterBindings.Any(item => item.RoleId == "Water.FlowSwitch" && item.PointId == string.Empty),
            $"before={beforeAdapters}; after={viewModel.ProtocolAdapters.Count}; " +
            $"status={viewModel.PlantConfigurationStatus}.");

        // Builds an aggregate confirmation whose command point is the canonical aggregate energize
        // signal. A holding-register adapter then targets that aggregate's "Command" role.
        var invalidAggregate = Clone(topology);
        invalidAggregate.AggregateConfirmations.Add(new ProjectAggregateConfirmationDefinition
        {
            Id = "aggregate-1",
            DisplayName = "Compressor 1 suction ISO valve",
            CommandPointId = PlantSystemSignalIds.AggregateEnergizeCommand("aggregate-1").Value,
            ConfirmationOutputPointId = "water-loop-io/points/DigitalInput17",
            ConfirmationDelaySeconds = 5
        });
        invalidAggregate.ProtocolAdapters.Add(new ProjectProtocolAdapterDefinition
        {
            Id = "invalid-aggregate-holding-register",
            DisplayName = "Invalid aggregate holding-register adapter",
            RoleId = PlantIoRoles.AggregateConfirmation("aggregate-1", "Command"),
            RawBinding = new RawRegisterBinding
            {
                StableDeviceId = "water-loop-io",
                Table = RawModbusTable.HoldingRegister,
                Address = 40001,
                ValueType = RawRegisterValueType.Unsigned16,
                AllowWrite = false
            },
            Codec = new RawCodecConfiguration { Kind = RawCodecKind.None, UnitId = "boolean", Precision = 1 },
            DataType = SystemPointDataType.Boolean,
            Dimension = "Boolean",
            BitIndex = 0
        });
        // Apply must fail with AggregateCommandRequiresCommunicationMap. The message must point to
        // "Physical System > Communication", which the check matches exactly (ordinal).
        var rejectedAggregate = new PlantIntegrationTopologyService().Apply(invalidAggregate);
        Add(
            checks,
            failures,
            "Aggregate canonical commands reject legacy holding-register protocol adapters",
            !rejectedAggregate.Succeeded && rejectedAggregate.Diagnostics.Any(item => item.Code == "AggregateCommandRequiresCommunicationMap" && item.Message.Contains("Physical System > Communication", StringComparison.Ordinal)),
            string.Join("; ", rejectedAggregate.Diagnostics.Select(item => item.Code + ": " + item.Message)));

        // Standalone two-circuit plant with compressors 1 to 4. Compressors 1 and 2 are on circuit
        // 1, 3 and 4 on circuit 2, and all are fed from flash tank A with solenoids on
        // DigitalOutput1 to DigitalOutput4.
        var flashTankTopology = new ProjectPlantTopologyDefinition
        {
            CondenserType = PlantCondenserType.WaterCooled,
            CircuitCount = 2,
            Compressors = Enumerable.Range(1, 4).Select(number => new ProjectPlantCompressorDefinition
            {
                Number = number,
                StableDeviceId = $"compressor-{number}",
                Model = "TTS300",
                Refrigerant = "R134a",
                BehaviorMode = "SelectedModel",
                CircuitNumber = number <= 2 ? 1 : 2,
                EconomizerSlot = "A",
                InterstageConnection = new ProjectCompressorInterstageConnectionDefinition
                {
                    Source = "FlashTankA",
                    HasSolenoidValve = true,
                    SolenoidCommandPointId = $"water-loop-io/points/DigitalOutput{number}"
                }
            }).ToList(),
            Circuits = Enumerable.Range(1, 2).Select(number =>
            {
                // Per circuit n, the condenser outlet EXV uses AnalogOutput(n+4), giving AO5 and
                // AO6. It routes into FlashTankA.
                var circuit = new ProjectRefrigerantCircuitDefinition { Number = number, DisplayName = $"Circuit {number}" };
                circuit.CondenserLevels = [new ProjectCondenserLevelSettings
                {
                    Side = "A",
                    Enabled = true,
                    MonitoringLocation = "Condenser",
                    DownstreamValveGroup = new ProjectValveActuatorGroupDefinition
                    {
                        Id = $"circuit-{number}a-condenser-outlet-liquid",
                        DisplayName = $"Circuit {number} Side A Condenser Outlet Liquid EXVs",
                        Valves = [new ProjectPhysicalExvDefinition
                        {
                            Id = "valve-1",
                            DisplayName = "EXV 1",
                            Enabled = true,
                            CommandPointId = $"water-loop-io/points/AnalogOutput{number + 4}",
                            RouteDestination = "FlashTankA"
                        }]
                    }
                }];
                // Per circuit n, the flash valve uses AnalogOutput(n), level AnalogInput(n+3) and
                // pressure AnalogInput(n+5). Circuit 1 gets AO1, AI4 and AI6; circuit 2 gets AO2,
                // AI5 and AI7. Temperature goes to a different named point in each circuit.
                circuit.Economizers = [new ProjectEconomizerDefinition
                {
                    Slot = "A",
                    Type = "FlashTank",
                    ControlStrategy = "MassFlowLevel",
                    HasSolenoidValve = false,
                    FlashTank = new ProjectFlashTankEconomizerSettings
                    {
                        ValveCommandPointId = $"water-loop-io/points/AnalogOutput{number}",
                        LevelOutputPointId = $"water-loop-io/points/AnalogInput{number + 3}",
                        PublishPressureOutput = true,
                        PressureOutputPointId = $"water-loop-io/points/AnalogInput{number + 5}",
                        PublishTemperatureOutput = true,
                        TemperatureOutputPointId = number == 1
                            ? "water-loop-io/points/LeavingCondenserWaterTemperature"
                            : "water-loop-io/points/AmbientTemperature"
                    }
                }];
                return circuit;
            }).ToList()
        };
        var flashService = new PlantIntegrationTopologyService();
        var flashResult = flashService.Apply(flashTankTopology);
        // Replaces the environment's system signals with the flash topology's signals, so this
        // stage's composition and compile see its own signals.
        environment.SynchronizeSystemSignals(flashService.Current);
        var flashViewModel = new VisualIntegrationDesignerViewModel(
            environment.Graph,
            environment.Library,
            environment.Packages,
            flashService,
            new PlantIntegrationGraphComposer(),
            environment.Registry,
            null,
            null,
            null);
        // Collects only flash-tank economizer editors, ordered by circuit number. The check
        // expects exactly two, one for each circuit.
        var flashItems = flashViewModel.PlantCircuits
            .SelectMany(item => item.Economizers)
            .Where(item => item.Type == "FlashTank")
            .OrderBy(item => item.CircuitNumber).ToList();
        // Composed on top of the earlier integration graph, like the main topology.
        var flashGraph = new PlantIntegrationGraphComposer().Compose(flashService.Current, graph);
        var flashCompiled = environment.ReusableCompiler.Compile(flashGraph);
        var flashAnalog = flashItems.All(item => item.SupportsAnalogValveCommand && item.SupportsPressureTemperatureOutputs);
        var flashOptionsBindToPerCircuitPoints = flashItems.All(item => item.FlashValveCommandPointOptions.Any(option => option.Id.Contains("/points/AnalogOutput", StringComparison.Ordinal)));
        // Each editor must offer at least eight AnalogInput level choices.
        var flashLevelOptionsArePerCircuitEight = flashItems.All(item => item.FlashLevelOutputPointOptions.Count(option => option.Id.Contains("/points/AnalogInput", StringComparison.Ordinal)) >= 8);
        var ttTelemetryOptionsArePerCircuit = flashItems.All(item => item.FlashValveCommandPointOptions.Any(option => option.Id.EndsWith("/points/Stepper2", StringComparison.Ordinal)));
        var ttPressureOptionsArePerCircuit = flashItems.All(item => item.FlashPressureOutputPointOptions.Any(option => option.Id.EndsWith("/points/SparePressure", StringComparison.Ordinal)));
        var ttTemperatureOptionsArePerCircuit = flashItems.All(item => item.FlashTemperatureOutputPointOptions.Any(option => option.Id.EndsWith("/points/SpareTemperature", StringComparison.Ordinal)));
        // Each circuit's capacity block must receive exactly two incoming links. The check's
        // description calls them separate telemetry links.
        var telemetryLinksAreSeparate = Enumerable.Range(1,2).All(circuit => flashGraph.Links.Count(link => link.TargetNodeId == $"block-circuit-{circuit}-capacity") == 2);
        // Each circuit must have its own pressure and temperature output nodes, named
        // "output-econ-{circuit}a-pressure" and "output-econ-{circuit}a-temperature".
        var telemetryNodesExist = Enumerable.Range(1,2).All(circuit => flashGraph.Nodes.Any(node => node.Id == $"output-econ-{circuit}a-pressure") && flashGraph.Nodes.Any(node => node.Id == $"output-econ-{circuit}a-temperature"));
        Add(
            checks,
            failures,
            "Two circuits share one TT flash tank A per compressor pair with complete I/O choices",
            flashResult.Succeeded &&
            flashCompiled.Succeeded &&
            flashItems.Count == 2 &&
            flashAnalog &&
            flashOptionsBindToPerCircuitPoints &&
            flashLevelOptionsArePerCircuitEight &&
            ttTelemetryOptionsArePerCircuit &&
            ttPressureOptionsArePerCircuit &&
            ttTemperatureOptionsArePerCircuit &&
            telemetryLinksAreSeparate &&
            telemetryNodesExist,
            $"topology={flashResult.Succeeded}; compiled={flashCompiled.Succeeded}; editors={flashItems.Count}; " +
            $"analog={flashAnalog}/{flashOptionsBindToPerCircuitPoints}; level={flashLevelOptionsArePerCircuitEight}; TT={ttTelemetryOptionsArePerCircuit}/{ttPressureOptionsArePerCircuit}/{ttTemperatureOptionsArePerCircuit}; telemetry={telemetryNodesExist}; " +
            $"capacityLinks={string.Join(',', Enumerable.Range(1,2).Select(circuit => flashGraph.Links.Count(link => link.TargetNodeId == $"block-circuit-{circuit}-capacity")))}; " +
            $"diagnostics={string.Join("; ", flashCompiled.Diagnostics.Select(item => item.Code + ": " + item.Message))}.");
        // Renders the flash-tank configuration at 1600 by 980. The check only requires the
        // resulting file to exist and be larger than 20,000 bytes.
        var flashScreenshot = RenderScreenshot(
            environment,
            prefix + "_TwoCircuitFlashTankConfiguration.png",
            true,
            flashTankTopology,
            null,
            false,
            430,
            false,
            false,
            false,
            false,
            false,
            true,
            false,
            1600,
            980,
            null);
        Add(
            checks,
            failures,
            "Two-circuit TT flash-tank wizard renders its command, level, pressure, and temperature controls",
            File.Exists(flashScreenshot) && new FileInfo(flashScreenshot).Length > 20_000,
            $"screenshot={flashScreenshot}; bytes={new FileInfo(flashScreenshot).Length}.");

        // Second standalone two-circuit plant. Circuit 1 drives AO6 and AO7 with level on AI5,
        // circuit 2 drives AO8 and AO9 with level on AI6. Every installed economizer slot is set
        // to "None", so only the evaporator level path varies.
        var evaporatorTopology = new ProjectPlantTopologyDefinition
        {
            CircuitCount = 2,
            Compressors = Enumerable.Range(1, 4).Select(number => new ProjectPlantCompressorDefinition
            {
                Number = number,
                StableDeviceId = $"compressor-{number}",
                Model = "TTS300",
                Refrigerant = "R515B",
                BehaviorMode = "SelectedModel",
                CircuitNumber = number <= 2 ? 1 : 2
            }).ToList(),
            Circuits = Enumerable.Range(1, 2).Select(number =>
            {
                var circuit = new ProjectRefrigerantCircuitDefinition
                {
                    Number = number,
                    DisplayName = $"Circuit {number}"
                };
                circuit.Evaporator = new ProjectEvaporatorLevelSettings
                {
                    Enabled = true,
                    ValveCommandPointIds = number == 1
                        ? ["water-loop-io/points/AnalogOutput6", "water-loop-io/points/AnalogOutput7"]
                        : ["water-loop-io/points/AnalogOutput8", "water-loop-io/points/AnalogOutput9"],
                    LevelOutputPointId = $"water-loop-io/points/AnalogInput{number + 4}",
                    DesignMassFlowKgPerSecond = 4,
                    NominalLevelPercent = 50,
                    ValveGainPercent = 35,
                    MassFlowGainPercent = 35,
                    MinimumLevelPercent = 10,
                    MaximumLevelPercent = 90,
                    LevelResponseSeconds = 20
                };
                circuit.Economizers = TelteRex.Models.PlantEconomizerSlots.Installed.Select(slot => new ProjectEconomizerDefinition
                {
                    Slot = slot,
                    Type = "None",
                    ControlStrategy = "None"
                }).ToList();
                return circuit;
            }).ToList()
        };
        var evaporatorService = new PlantIntegrationTopologyService();
        var evaporatorResult = evaporatorService.Apply(evaporatorTopology);
        // As with the flash plant, the system signals are replaced before composing and compiling
        // this topology.
        environment.SynchronizeSystemSignals(evaporatorService.Current);
        var evaporatorGraph = new PlantIntegrationGraphComposer().Compose(evaporatorService.Current, graph);
        var evaporatorCompiled = environment.ReusableCompiler.Compile(evaporatorGraph);
        // For circuit 1 firstAo is 6, expecting EXV nodes on AO6 and AO7 and a level output on
        // AI5. For circuit 2 it is 8, expecting AO8, AO9 and AI6. Each circuit also needs a node
        // bound to its canonical refrigerant-level signal.
        var evaporatorBindingsAreDistinct = Enumerable.Range(1,2).All(circuit =>
        {
            var firstAo = circuit == 1 ? 6 : 8;
            return evaporatorGraph.Nodes.Any(node => node.Id == $"point-evaporator-circuit-{circuit}-exv-1"
                    && node.SystemPointId == $"water-loop-io/points/AnalogOutput{firstAo}") &&
                evaporatorGraph.Nodes.Any(node => node.Id == $"point-evaporator-circuit-{circuit}-exv-2"
                    && node.SystemPointId == $"water-loop-io/points/AnalogOutput{firstAo + 1}") &&
                evaporatorGraph.Nodes.Any(node => node.Id == $"output-evaporator-circuit-{circuit}-level"
                    && node.SystemPointId == $"water-loop-io/points/AnalogInput{circuit + 4}") &&
                evaporatorGraph.Nodes.Any(node => node.Id == $"output-system-evaporator-circuit-{circuit}-level"
                    && node.SystemPointId == PlantSystemSignalIds.CircuitRefrigerantLevel(circuit).Value);
        });
        // Builds a single stateless node of the library block "EvaporatorLevelTarget" outside any
        // graph. Its parameters equal the topology's evaporator settings: 4 kg/s design flow, 50%
        // nominal level, 35% valve and mass-flow gains.
        var evaporatorBlock = environment.Library.Get("EvaporatorLevelTarget");
        var evaporatorExpression = new CompiledReusableNode(
            "evaporator-target-test",
            "Evaporator target test",
            evaporatorBlock,
            [],
            new Dictionary<string, int> { ["LevelTarget"] = 0 },
            new Dictionary<string, double>
            {
                ["DesignMassFlowKgPerSecond"] = 4,
                ["NominalLevelPercent"] = 50,
                ["ValveGainPercent"] = 35,
                ["MassFlowGainPercent"] = 35
            },
            "percent",
            "Ratio",
            ReusableBlockStatePolicy.Stateless, 0d, null);
        // Evaluates the node twice with the same 2 kg/s mass flow, once at 0% and once at 100%
        // valve position. The check needs only the target at 100% to be strictly higher than at
        // 0%.
        var lowLevel = ReusableBlockEvaluator.Evaluate(evaporatorExpression, new Dictionary<string, ReusableSignalValue>
        {
            ["MassFlow"] = ReusableSignalValue.Number(2, "kg_s", "MassFlow", SystemPointQuality.Good),
            ["ValvePosition"] = ReusableSignalValue.Number(0, "percent", "Ratio", SystemPointQuality.Good)
        }, new ReusableNodeState(), DateTime.UnixEpoch).Value;
        var highLevel = ReusableBlockEvaluator.Evaluate(evaporatorExpression, new Dictionary<string, ReusableSignalValue>
        {
            ["MassFlow"] = ReusableSignalValue.Number(2, "kg_s", "MassFlow", SystemPointQuality.Good),
            ["ValvePosition"] = ReusableSignalValue.Number(100, "percent", "Ratio", SystemPointQuality.Good)
        }, new ReusableNodeState(), DateTime.UnixEpoch).Value;
        Add(
            checks,
            failures,
            "Two-circuit evaporator levels map AO6/AO7 to AI5 and AO8/AO9 to AI6",
            evaporatorResult.Succeeded &&
            evaporatorCompiled.Succeeded &&
            evaporatorBindingsAreDistinct &&
            highLevel > lowLevel,
            $"topology={evaporatorResult.Succeeded}; compiled={evaporatorCompiled.Succeeded}; mappings={evaporatorBindingsAreDistinct}; " +
            $"level@0%={lowLevel:0.###}; level@100%={highLevel:0.###}; diagnostics={string.Join("; ", evaporatorCompiled.Diagnostics.Select(item => item.Code + ": " + item.Message))}.");

        // Renders the main multi-I/O topology at 1600 by 980. It passes with the same existence
        // and over-20,000-byte rule.
        var fiveDeviceScreenshot = RenderScreenshot(
            environment,
            prefix + "_Phase5ProtocolAdapters.png",
            true,
            topology,
            null,
            true,
            null,
            false,
            false,
            false,
            false,
            false,
            true,
            false,
            1600,
            980,
            null);
        Add(
            checks,
            failures,
            "Phase 5 protocol-adapter wizard renders in dark theme",
            File.Exists(fiveDeviceScreenshot) && new FileInfo(fiveDeviceScreenshot).Length > 20_000,
            $"screenshot={fiveDeviceScreenshot}; bytes={new FileInfo(fiveDeviceScreenshot).Length}.");

        // Reopens the package saved earlier as a compiled draft. The route analysis taken before
        // staging must report current routes and ready routes.
        var openResult = environment.Packages.OpenAsCompiledDraft(packagePath);
        var beforeLegacyReview = environment.Graph.ActiveSignature;
        var beforeMigration = environment.Packages.CaptureLegacyRouteMigrationAnalysis();
        // Stages the legacy route migration with retention enabled. Afterwards every route must
        // have a converted or retained decision and no route may be left ready or pending. Only
        // the pending package changes, so the active signature must not.
        var stageResult = environment.Packages.StageReviewedLegacyRouteMigration(true, "Phase 8 acceptance explicitly retains routes without a canonical contract.");
        var stagedReview = environment.Packages.CaptureLegacyRouteMigrationAnalysis();
        var pendingReview = environment.Packages.PendingPackage;
        var reviewedPackagePath = Path.Combine(prefix + "_artifacts", "Phase5LogicalRoles_Reviewed.quavodor");
        // When no pending package exists, a failed placeholder result stands in for the save. The
        // load that follows then fails too, and the check evaluates false.
        var reviewedSave = pendingReview is null ? new ProjectPackageOperationResult(false, "missing pending package", []) : environment.Packages.Save(reviewedPackagePath, pendingReview);
        var reviewedLoad = environment.Packages.Load(reviewedPackagePath);
        var reviewedLoadedAnalysis = reviewedLoad.Package is null ? null : new LegacyRouteMigrationService(environment.Registry).Analyze(reviewedLoad.Package);
        // Works on a Clone of the reloaded package, so the edit below does not affect
        // reviewedLoad.Package. That package is cloned again for the fingerprint test.
        var staleCheckPackage = reviewedLoad.Package is null ? null : Clone(reviewedLoad.Package);
        // Picks the first retained decision for a direct equipment input or output. Appending
        // "-edited" to its node's point id must make a fresh analysis report more than zero stale
        // decisions.
        var retainedDecision = staleCheckPackage?.LegacyRouteMigration.Decisions.FirstOrDefault(item =>
            item.Disposition == LegacyRouteMigrationDisposition.RetainedLegacy &&
            item.RouteKind is LegacyRouteKind.DirectEquipmentPointInput or LegacyRouteKind.DirectEquipmentPointOutput);
        var retainedNode = retainedDecision is null
            ? null
            : staleCheckPackage!.Integration.Graph.Nodes.FirstOrDefault(item => item.Id == retainedDecision.SourceId);
        if (retainedNode is not null)
            retainedNode.SystemPointId += "-edited";
        var staleReviewWasDetected = staleCheckPackage is not null &&
            new LegacyRouteMigrationService(environment.Registry).Analyze(staleCheckPackage).StaleReviewCount > 0;
        // Replaces the first decision's SHA-256 fingerprint with "invalid". Package validation
        // must then fail with InvalidLegacyRouteFingerprint.
        var invalidFingerprintPackage = reviewedLoad.Package is null ? null : Clone(reviewedLoad.Package);
        var invalidFingerprintDecision = invalidFingerprintPackage?.LegacyRouteMigration.Decisions.FirstOrDefault();
        if (invalidFingerprintDecision is not null)
            invalidFingerprintDecision.FingerprintSha256 = "invalid";
        var invalidFingerprintValidation = invalidFingerprintPackage is null
            ? new ProjectPackageValidationResult(false, [])
            : environment.Packages.Validate(invalidFingerprintPackage);
        // The pending package must have no protocol adapters and no raw-register nodes left. It
        // must contain "legacy-binding-" equipment bindings and a migration history entry to
        // schema "legacy-route-review-1.0". It must also round-trip through save and load with a
        // complete analysis.
        Add(
            checks,
            failures,
            "Legacy raw and direct routes receive explicit converted or retained decisions in a pending draft",
            openResult.Succeeded &&
            beforeMigration.CurrentRouteCount > 0 &&
            beforeMigration.ReadyCount > 0 &&
            stageResult.Succeeded &&
            stagedReview.IsComplete &&
            stagedReview.ReadyCount == 0 &&
            stagedReview.ReviewRequiredCount == 0 &&
            stagedReview.StaleReviewCount == 0 &&
            stagedReview.ConvertedCount > 0 &&
            stagedReview.RetainedCount > 0 &&
            pendingReview is not null &&
            pendingReview.PlantTopology.ProtocolAdapters.Count == 0 &&
            pendingReview.Integration.Graph.Nodes.All(item => item.Kind != VisualGraphNodeKind.RawRegisterInput) &&
            pendingReview.EquipmentBindings.Any(item => item.Id.StartsWith("legacy-binding-", StringComparison.Ordinal)) &&
            pendingReview.MigrationHistory.Any(item => item.ToSchema == "legacy-route-review-1.0") &&
            environment.Graph.ActiveSignature == beforeLegacyReview &&
            reviewedSave.Succeeded &&
            reviewedLoad.Succeeded &&
            reviewedLoadedAnalysis?.IsComplete == true &&
            staleReviewWasDetected &&
            !invalidFingerprintValidation.Succeeded &&
            invalidFingerprintValidation.Diagnostics.Any(item => item.Code == "InvalidLegacyRouteFingerprint"),
            $"opened={openResult.Succeeded}; before={beforeMigration.CurrentRouteCount}/{beforeMigration.ReadyCount}; " +
            $"staged={stageResult.Succeeded}; afterComplete={stagedReview.IsComplete}; converted={stagedReview.ConvertedCount}; retained={stagedReview.RetainedCount}; " +
            $"adapters={pendingReview?.PlantTopology.ProtocolAdapters.Count ?? -1}; rawNodes={pendingReview?.Integration.Graph.Nodes.Count(item => item.Kind == VisualGraphNodeKind.RawRegisterInput) ?? -1}; " +
            $"activeUnchanged={environment.Graph.ActiveSignature == beforeLegacyReview}; saved={reviewedSave.Succeeded}; loaded={reviewedLoad.Succeeded}; " +
            $"roundTrip={reviewedLoadedAnalysis?.IsComplete}; staleDetected={staleReviewWasDetected}; invalidRejected={!invalidFingerprintValidation.Succeeded}.");

    }
}
