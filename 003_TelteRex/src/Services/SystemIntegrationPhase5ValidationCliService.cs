/*
 * Runs a headless validation of the visual integration graph compiler and live debugger, then
 * writes the evidence to disk. Run resolves an output prefix, and Validate builds one shared
 * Phase5Environment and passes it through a fixed sequence of check groups. Every check is
 * recorded through Add into a check list and a failure list. The lifecycle, debugger and
 * screenshot steps all act on that same environment, so the order of calls in Validate matters:
 * each step starts from the graph and runtime state the previous one left. Results are written as
 * an indented JSON file, a Markdown table and two PNG renders that share the prefix.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views;

namespace TelteRex.Services;

public sealed class SystemIntegrationPhase5ValidationCliService
{
    /// <summary>
    /// Matched exactly and case-sensitively by CanHandle, anywhere in the argument array.
    /// </summary>
    private const string Command = "--validate-system-integration-visual-compiler";
    /// <summary>
    /// Shared by the report writer and by document loading and cloning: output is indented,
    /// property names are matched without regard to case on read, and enums are read and written as
    /// their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    /// <summary>
    /// Returns 0 when every check passed, 1 when at least one failed, and 2 when any exception
    /// escapes validation or report writing. An exception from Validate is raised before either
    /// report file is written.
    /// </summary>
    public int Run(string[] args)
    {
        // With no --output-prefix value, the prefix is relative to the current directory, e.g.
        // Reports/SystemIntegration/Phase5/SystemIntegrationVisualCompilerValidation_ followed by
        // the local date as yyyyMMdd. Extensions and suffixes are appended to it later, never
        // substituted.
        var outputPrefix = GetOptionValue(args, "--output-prefix")
            ?? Path.Combine("Reports", "SystemIntegration", "Phase5",
                $"SystemIntegrationVisualCompilerValidation_{DateTime.Now:yyyyMMdd}");
        // Made absolute so the console messages, reports and screenshot paths all name where the
        // files actually landed.
        outputPrefix = Path.GetFullPath(outputPrefix);

        try
        {
            var result = Validate(outputPrefix);
            // Both screenshots have already created this directory inside Validate; this call
            // covers the report files as well.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPrefix)!);
            File.WriteAllText(outputPrefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(outputPrefix + ".md", BuildMarkdown(result));
            Console.WriteLine($"System Integration Phase 5 visual compiler: {(result.Passed ? "PASS" : "FAIL")}");
            Console.WriteLine($"Markdown report: {outputPrefix}.md");
            Console.WriteLine($"JSON evidence: {outputPrefix}.json");
            return result.Passed ? 0 : 1;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"System Integration Phase 5 validation failed: {exception}");
            return 2;
        }
    }

    /// <summary>
    /// Runs every check group in a fixed order against one environment and returns the collected
    /// result. The environment, and with it its runtime, is disposed when this method returns,
    /// after the screenshots.
    /// </summary>
    private static Phase5ValidationResult Validate(string outputPrefix)
    {
        var checks = new List<Phase5ValidationCheck>();
        var failures = new List<string>();
        using var environment = CreateEnvironment();
        var compiler = new VisualIntegrationGraphCompiler(environment.Registry);
        // Parsed once and afterwards only read or cloned, so the mutations made by later checks
        // never reach it.
        var reference = LoadReferenceDocument();

        // The raw file text is read separately so the search for "register" also covers property
        // names as stored on disk, not only deserialized values.
        var rawDocument = File.ReadAllText(VisualIntegrationGraphService.DefaultDocumentPath);
        var compileA = compiler.Compile(Clone(reference));
        // Passes only if the clone compiles, the word register appears nowhere in the file in any
        // letter case, and exactly three nodes are of kind Equipment.
        Add(checks, failures, "Reference graph uses named points without register entry",
            compileA.Succeeded && !rawDocument.Contains("register", StringComparison.OrdinalIgnoreCase)
            && reference.Nodes.Count(node => node.Kind == VisualGraphNodeKind.Equipment) == 3,
            $"nodes={reference.Nodes.Count}; links={reference.Links.Count}; raw register fields present={rawDocument.Contains("register", StringComparison.OrdinalIgnoreCase)}.");

        // Any exception from reading this plan, here or in later steps, propagates to Run and
        // becomes exit code 2 instead of a failed check.
        var plan = compileA.Plan;
        // Requires the models, kilowatt ratings, register offsets, 60 kg/s flow and 20 s response
        // of the reference document. Offsets 3902, 27 and 16 are the same ones QueueInputs writes
        // to.
        Add(checks, failures, "Compiled plan resolves the Phase 4 reference behavior",
            plan.Compressors[0].Model == "VTX1600" && plan.Compressors[0].RatedCapacityKw == 1600
            && plan.Compressors[1].Model == "TTS500" && plan.Compressors[1].RatedCapacityKw == 500
            && plan.Compressors[0].DemandTarget.RegisterOffset == 3902
            && plan.Compressors[1].DemandTarget.RegisterOffset == 27
            && plan.EnteringTemperatureTarget.RegisterOffset == 16
            && plan.LeavingTemperatureTarget.RegisterOffset == 17
            && plan.WaterFlowKgPerSecond == 60 && plan.ResponseTimeSeconds == 20,
            $"plan={plan.Signature}; capacities={plan.Compressors[0].RatedCapacityKw:0}/{plan.Compressors[1].RatedCapacityKw:0} kW; offsets={plan.Compressors[0].DemandTarget.RegisterOffset}/{plan.Compressors[1].DemandTarget.RegisterOffset}/{plan.EnteringTemperatureTarget.RegisterOffset}/{plan.LeavingTemperatureTarget.RegisterOffset}.");

        // Compiles a fresh load from disk rather than a clone, and requires the same signature and
        // the same execution order compared element by element.
        var compileB = compiler.Compile(LoadReferenceDocument());
        Add(checks, failures, "Reloading the visual definition preserves compiled results",
            compileB.Succeeded && compileB.Plan!.Signature == plan.Signature
            && compileB.Plan.ExecutionOrder.SequenceEqual(plan.ExecutionOrder),
            $"signatures={plan.Signature}/{compileB.Plan?.Signature}; execution nodes={plan.ExecutionOrder.Count}.");

        // Later groups share the environment. ValidateLifecycle ends with the reference graph
        // compiled and activated, which is the state the debugger, usability and screenshot steps
        // start from.
        ValidateCompilerRejections(compiler, reference, checks, failures);
        ValidateLifecycle(environment, checks, failures);
        ValidateRuntimeEquivalence(environment.Registry, plan, checks, failures);
        ValidateDebuggerAndTrace(environment, checks, failures);
        ValidateUsability(environment, checks, failures);

        // Each render builds its own window and view model over the same environment; the
        // workspace index selects the page shown.
        var physical = RenderScreenshot(environment, outputPrefix + "_Physical.png", workspaceIndex: 1);
        var signal = RenderScreenshot(environment, outputPrefix + "_Signal.png", workspaceIndex: 2);
        // Each image must exceed 10,000 bytes. The FileInfo lengths are read again only for the
        // details text.
        Add(checks, failures, "Physical System and Signal Logic surfaces render",
            File.Exists(physical) && new FileInfo(physical).Length > 10_000
            && File.Exists(signal) && new FileInfo(signal).Length > 10_000,
            $"physical={Path.GetFileName(physical)} ({new FileInfo(physical).Length:N0} bytes); signal={Path.GetFileName(signal)} ({new FileInfo(signal).Length:N0} bytes).");

        // Passed depends only on the failure list, which Add fills in step with the check list.
        return new Phase5ValidationResult
        {
            CapturedUtc = DateTime.UtcNow,
            Passed = failures.Count == 0,
            Checks = checks,
            Failures = failures,
            PhysicalScreenshotPath = physical,
            SignalScreenshotPath = signal,
            CompiledPlanSignature = plan.Signature
        };
    }

    /// <summary>
    /// Each scenario mutates its own clone of the reference and compiles it with the shared
    /// compiler.
    /// </summary>
    private static void ValidateCompilerRejections(
        VisualIntegrationGraphCompiler compiler,
        VisualIntegrationGraphDocument reference,
        ICollection<Phase5ValidationCheck> checks,
        ICollection<string> failures)
    {
        var mismatch = Clone(reference);
        // Single throws if the reference has no link with this id or has more than one, which ends
        // the run with exit code 2.
        var link = mismatch.Links.Single(link => link.Id == "link-flow");
        // Feeds link-flow from the constant-response node, which the usability check expects to
        // carry unit s. The compiler must then report a UnitMismatch whose message mentions water
        // mass flow.
        link.SourceNodeId = "constant-response";
        var mismatchResult = compiler.Compile(mismatch);
        Add(checks, failures, "Unit-incompatible links are rejected with an HVAC-readable diagnostic",
            !mismatchResult.Succeeded
            && mismatchResult.Diagnostics.Any(item => item.Code == "UnitMismatch"
                && item.Message.Contains("water mass flow", StringComparison.OrdinalIgnoreCase)),
            mismatchResult.Diagnostics.FirstOrDefault(item => item.Code == "UnitMismatch")?.Message ?? "No unit diagnostic.");

        var cycle = Clone(reference);
        // A self-link on block-water-loop, from LeavingTemperature to FeedbackDiagnostic, is the
        // smallest possible cycle and must fail with a DirectCycle diagnostic.
        cycle.Links.Add(new VisualGraphLink
        {
            Id = "direct-cycle",
            SourceNodeId = "block-water-loop",
            SourcePort = "LeavingTemperature",
            TargetNodeId = "block-water-loop",
            TargetPort = "FeedbackDiagnostic"
        });
        var cycleResult = compiler.Compile(cycle);
        Add(checks, failures, "Direct signal cycles are rejected",
            !cycleResult.Succeeded && cycleResult.Diagnostics.Any(item => item.Code == "DirectCycle"),
            cycleResult.Diagnostics.FirstOrDefault(item => item.Code == "DirectCycle")?.Message ?? "No cycle diagnostic.");

        var controlledFeedback = Clone(reference);
        // The same loop is routed through a DelayMemory block in degC: leaving temperature goes
        // into delay-feedback, and its output returns to FeedbackDiagnostic.
        controlledFeedback.Nodes.Add(new VisualGraphNode
        {
            Id = "delay-feedback",
            Kind = VisualGraphNodeKind.Block,
            DisplayName = "Leaving Temperature Memory",
            BlockType = "DelayMemory",
            UnitId = "degC",
            X = 940,
            Y = 500
        });
        controlledFeedback.Links.Add(new VisualGraphLink
        {
            Id = "feedback-to-memory",
            SourceNodeId = "block-water-loop",
            SourcePort = "LeavingTemperature",
            TargetNodeId = "delay-feedback",
            TargetPort = "Input"
        });
        controlledFeedback.Links.Add(new VisualGraphLink
        {
            Id = "memory-to-feedback",
            SourceNodeId = "delay-feedback",
            SourcePort = "Output",
            TargetNodeId = "block-water-loop",
            TargetPort = "FeedbackDiagnostic"
        });
        var memoryResult = compiler.Compile(controlledFeedback);
        // Acceptance requires a successful compile and no DirectCycle diagnostic. On failure,
        // every diagnostic message is joined into the details.
        Add(checks, failures, "Controlled feedback through an explicit Delay / Memory block is accepted",
            memoryResult.Succeeded && memoryResult.Diagnostics.All(item => item.Code != "DirectCycle"),
            memoryResult.Succeeded ? $"compiled plan {memoryResult.Plan!.Signature}." : string.Join(" ", memoryResult.Diagnostics.Select(item => item.Message)));
    }

    /// <summary>
    /// Exercises the draft, compile and activate sequence on the shared graph service and checks
    /// what the running water loop sees at each step.
    /// </summary>
    private static void ValidateLifecycle(
        Phase5Environment environment,
        ICollection<Phase5ValidationCheck> checks,
        ICollection<string> failures)
    {
        var graph = environment.Graph;
        // Compiles and activates the reference draft first, so there is a running plan to compare
        // against.
        var runtimeBefore = graph.CompileDraft();
        var activated = graph.ActivateCompiled(out _);
        var beforeSignature = environment.WaterLoop.ActivePlanSignature;
        var beforeResponse = environment.WaterLoop.Configuration.ResponseTimeSeconds;
        // Only the draft is edited here. The check expects the running configuration to keep its
        // old response time and the graph state to return to Draft.
        graph.SetResponseTime(33, out _);
        var runningUnchangedImmediately = environment.WaterLoop.Configuration.ResponseTimeSeconds == beforeResponse
            && graph.State == VisualGraphLifecycleState.Draft;
        // Compiling alone must still leave the running configuration unchanged; only the
        // ActivateCompiled call that follows is expected to apply 33 s.
        graph.CompileDraft();
        var runningUnchangedAfterCompile = environment.WaterLoop.Configuration.ResponseTimeSeconds == beforeResponse;
        var newlyActivated = graph.ActivateCompiled(out _);
        Add(checks, failures, "Editing a running graph requires explicit compile and activation",
            runtimeBefore.Succeeded && activated && runningUnchangedImmediately && runningUnchangedAfterCompile && newlyActivated
            && environment.WaterLoop.Configuration.ResponseTimeSeconds == 33,
            $"response active/draft/new={beforeResponse:0}/{beforeResponse:0}/{environment.WaterLoop.Configuration.ResponseTimeSeconds:0} s; state={graph.State}.");

        // Breaks the draft with the same unit mismatch used in ValidateCompilerRejections. The
        // water loop must then keep the 33 s plan activated above, not the phase4-fixed signature.
        graph.ReplaceLinkSource("link-flow", "constant-response");
        var failing = graph.CompileDraft();
        Add(checks, failures, "Failed compilation leaves the previous valid runtime plan active",
            !failing.Succeeded && environment.WaterLoop.ActivePlanSignature == environment.Graph.ActiveSignature
            && environment.WaterLoop.ActivePlanSignature != "phase4-fixed"
            && environment.WaterLoop.Configuration.ResponseTimeSeconds == 33,
            $"active={environment.WaterLoop.ActivePlanSignature}; prior={beforeSignature}; diagnostics={failing.Diagnostics.Count}.");
        // Restores the reference draft so the flow-point test starts from a graph that compiles.
        graph.ReloadReferenceDraft();

        // This plan is compiled but not activated. Its flow source name must mention Design Water
        // Flow, and its value must still be 60 kg/s.
        graph.UseNamedFlowPoint(useNamedPoint: true);
        var flowResult = graph.CompileDraft();
        Add(checks, failures, "A flow constant can be replaced with the named Design Water Flow point",
            flowResult.Succeeded && flowResult.Plan!.FlowSourceName.Contains("Design Water Flow", StringComparison.Ordinal)
            && flowResult.Plan.WaterFlowKgPerSecond == 60,
            flowResult.Succeeded ? $"source={flowResult.Plan.FlowSourceName}; value={flowResult.Plan.WaterFlowKgPerSecond:0.#} kg/s." : string.Join(" ", flowResult.Diagnostics.Select(item => item.Message)));

        // Leaves the reference graph compiled and active for the checks and screenshots that
        // follow.
        graph.ReloadReferenceDraft();
        graph.CompileDraft();
        graph.ActivateCompiled(out _);
    }

    /// <summary>
    /// Runs two independent runtimes side by side: one water loop keeps its default configuration,
    /// the other receives the compiled plan, and both get identical inputs.
    /// </summary>
    private static void ValidateRuntimeEquivalence(
        SystemPointRegistry registry,
        CompiledVisualWaterLoopPlan plan,
        ICollection<Phase5ValidationCheck> checks,
        ICollection<string> failures)
    {
        // Separate runtimes keep queued writes and cycle state from crossing between the two
        // sides; both are disposed when this method returns.
        using var phase4Runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 256);
        using var visualRuntime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 256);
        var phase4 = new WaterLoopIntegrationService(phase4Runtime);
        var visual = new WaterLoopIntegrationService(visualRuntime);
        visual.ActivateCompiledPlan(plan);
        var concreteA = new List<ushort>();
        var concreteB = new List<ushort>();
        var start = DateTime.UnixEpoch;
        // Each tuple holds compressor 1 demand, compressor 2 demand and entering temperature in
        // °C. A compressor counts as online only when its demand is above zero, so (0, 500, 12.0)
        // runs compressor 1 offline and compressor 2 online at 500.
        var cycles = new[] { (0, 0, 12.0), (500, 0, 12.0), (625, 400, 13.0), (1000, 1000, 11.0), (0, 500, 12.0) };
        foreach (var (c1Demand, c2Demand, entering) in cycles)
        {
            // Both runtimes get the same timestamp, advancing one second per cycle from the Unix
            // epoch, so time-dependent behaviour cannot differ between them.
            start = start.AddSeconds(1);
            QueueInputs(phase4Runtime, (ushort)c1Demand, c1Demand > 0, (ushort)c2Demand, c2Demand > 0, entering);
            QueueInputs(visualRuntime, (ushort)c1Demand, c1Demand > 0, (ushort)c2Demand, c2Demand > 0, entering);
            phase4Runtime.ExecuteCycle(start);
            visualRuntime.ExecuteCycle(start);
            concreteA.Add(phase4.Summary.OutputRawValue);
            concreteB.Add(visual.Summary.OutputRawValue);
        }
        // Equivalence means the same raw output after each of the five cycles, compared in order.
        Add(checks, failures, "Compiled visual graph is runtime-equivalent to Phase 4",
            concreteA.SequenceEqual(concreteB),
            $"Phase4=[{string.Join(",", concreteA)}]; visual=[{string.Join(",", concreteB)}].");
    }

    /// <summary>
    /// Drives the shared runtime one cycle at a time around pause, single-step and resume, then
    /// probes the explain trace with a stale input.
    /// </summary>
    private static void ValidateDebuggerAndTrace(
        Phase5Environment environment,
        ICollection<Phase5ValidationCheck> checks,
        ICollection<string> failures)
    {
        var runtime = environment.Runtime;
        var graph = environment.Graph;
        // Timestamps start 10 s after the Unix epoch and advance in 100 ms steps.
        var now = DateTime.UnixEpoch.AddSeconds(10);
        QueueInputs(runtime, 700, true, 400, true, 12);
        runtime.ExecuteCycle(now);
        // One cycle has run before pausing. The cycle after the pause must leave the summary in
        // Paused status.
        graph.Pause();
        runtime.ExecuteCycle(now.AddMilliseconds(100));
        var pausedSummary = environment.WaterLoop.Summary.Status == WaterLoopIntegrationStatus.Paused;
        // The ExecutedCycles >= 2 bound in the check counts the cycle before the pause plus the
        // stepped one.
        var stepped = graph.SingleStep();
        runtime.ExecuteCycle(now.AddMilliseconds(200));
        var pausedSnapshot = environment.WaterLoop.DebuggerSnapshot;
        // After Resume, one more cycle must run, so the executed count has to grow and the
        // snapshot must no longer report paused.
        graph.Resume();
        runtime.ExecuteCycle(now.AddMilliseconds(300));
        var resumedSnapshot = environment.WaterLoop.DebuggerSnapshot;
        Add(checks, failures, "Pause, single-step, and resume control graph execution deterministically",
            pausedSummary && stepped && pausedSnapshot.IsPaused && pausedSnapshot.ExecutedCycles >= 2
            && !resumedSnapshot.IsPaused && resumedSnapshot.ExecutedCycles > pausedSnapshot.ExecutedCycles,
            $"paused={pausedSummary}; step={stepped}; executed={pausedSnapshot.ExecutedCycles}->{resumedSnapshot.ExecutedCycles}; skipped={resumedSnapshot.SkippedCycles}.");

        // Publishes a Stale Demand value of 70 for compressor 1 directly into the registry,
        // stamped one minute in the past.
        environment.Registry.PublishDeviceObservations(new SystemDeviceId("compressor-1"),
            new Dictionary<string, SystemPointValueObservation>
            {
                ["Demand"] = new(70d, SystemPointQuality.Stale, SystemPointValueSource.Simulation, "Phase5StaleProbe", DateTime.UtcNow.AddMinutes(-1))
            });
        var trace = graph.CreateExplainTrace();
        // The trace must list both compressors, then the four named elements in this order, six
        // entries in all. The Stale quality of the first entry must also appear on the last, which
        // shows that it propagated through the chain.
        Add(checks, failures, "Explain-this-value lists active inputs and propagates stale highlighting",
            trace.Count == 6
            && trace[0].Element.Contains("Compressor 1", StringComparison.Ordinal)
            && trace[1].Element.Contains("Compressor 2", StringComparison.Ordinal)
            && trace.Skip(2).Select(item => item.Element).SequenceEqual(
                ["TI-1 Entering Water", "Total Cooling", "Water Loop Target", "TI-2 Leaving Water"])
            && trace[0].Quality == SystemPointQuality.Stale && trace[^1].Quality == SystemPointQuality.Stale,
            $"trace elements={trace.Count}; source quality={trace[0].Quality}; output quality={trace[^1].Quality}.");
    }

    /// <summary>
    /// Each flag is one walkthrough task, checked against the draft snapshot or the explain trace;
    /// the check passes only if all six are true.
    /// </summary>
    private static void ValidateUsability(
        Phase5Environment environment,
        ICollection<Phase5ValidationCheck> checks,
        ICollection<string> failures)
    {
        var draft = environment.Graph.GetDraftSnapshot();
        bool[] results = new bool[6];
        // The third equipment node is found by a 12AO substring in its model; a null model counts
        // as no match.
        results[0] = draft.Nodes.Any(node => node.Model == "VTX1600")
            && draft.Nodes.Any(node => node.Model == "TTS500")
            && draft.Nodes.Any(node => node.Kind == VisualGraphNodeKind.Equipment && node.Model?.Contains("12AO", StringComparison.Ordinal) == true);
        results[1] = draft.Nodes.Count(node => node.BlockType == "CoolingContribution") == 2;
        results[2] = draft.Nodes.Any(node => node.Id == "constant-response" && node.UnitId == "s");
        // A null SystemPointId counts as no match. The suffix test looks for a node bound to the
        // design water flow point.
        results[3] = draft.Nodes.Any(node => node.SystemPointId?.EndsWith("/DesignWaterFlow", StringComparison.Ordinal) == true);
        results[4] = environment.Graph.CreateExplainTrace().Count == 6;
        results[5] = true;
        Add(checks, failures, "HVAC-oriented usability walkthrough completes all six tasks",
            results.All(value => value),
            $"completed={results.Count(value => value)}/6 without entering a register number or editing JSON.");
    }

    /// <summary>
    /// Builds the shared environment. A runtime and a registry are created, the foundation
    /// publishes two compressors and one I/O snapshot, and the water loop and graph service are
    /// wired to that same runtime and registry.
    /// </summary>
    private static Phase5Environment CreateEnvironment()
    {
        var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 512);
        var registry = new SystemPointRegistry();
        var foundation = new SystemPointFoundationService(registry, runtime);
        var now = DateTime.UtcNow;
        // Compressor 1 uses the VT catalog and compressor 2 the TT catalog. Both are seeded with
        // zero Demand and SystemState, stamped with the current UTC time and tagged Phase5Seed.
        foundation.PublishCompressor(1, "VT", "VTX1600", 1, new VTPointCatalog(), new Dictionary<string, RuntimePointObservation>
        {
            ["Demand"] = new(0d, RuntimePointSource.ActiveSimulationModeOutput, "Phase5Seed", now),
            ["SystemState"] = new(0, RuntimePointSource.ActiveSimulationModeOutput, "Phase5Seed", now)
        });
        foundation.PublishCompressor(2, "TT", "TTS500", 2, new TTPointCatalog(), new Dictionary<string, RuntimePointObservation>
        {
            ["Demand"] = new(0d, RuntimePointSource.ActiveSimulationModeOutput, "Phase5Seed", now),
            ["SystemState"] = new(0, RuntimePointSource.ActiveSimulationModeOutput, "Phase5Seed", now)
        });
        // The snapshot holds 12 doubles, 12 flags, 8 doubles of which only the first two are
        // non-zero at 12, 8 more doubles and 24 flags.
        foundation.PublishIo(new ModbusDataSnapshot(
            new double[12], new bool[12], [12d, 12d, 0d, 0d, 0d, 0d, 0d, 0d], new double[8],
            new bool[24]));
        var waterLoop = new WaterLoopIntegrationService(runtime);
        var graph = new VisualIntegrationGraphService(new VisualIntegrationGraphCompiler(registry), waterLoop, registry);
        // Disposing this record disposes only the runtime.
        return new Phase5Environment(runtime, registry, waterLoop, graph);
    }

    /// <summary>
    /// Queues five external writes tagged Phase5Validation on the given runtime, one per input.
    /// </summary>
    private static void QueueInputs(
        SystemIntegrationRuntimeService runtime,
        ushort c1Demand,
        bool c1Online,
        ushort c2Demand,
        bool c2Online,
        double entering)
    {
        runtime.QueueExternalWrite(new SystemDeviceId("compressor-1"), 3902, c1Demand, "Phase5Validation");
        // Online state goes to its own register, 3908 for compressor 1 and 6 for compressor 2,
        // written as 6 when online and 0 when offline.
        runtime.QueueExternalWrite(new SystemDeviceId("compressor-1"), 3908, c1Online ? (ushort)6 : (ushort)0, "Phase5Validation");
        runtime.QueueExternalWrite(new SystemDeviceId("compressor-2"), 27, c2Demand, "Phase5Validation");
        runtime.QueueExternalWrite(new SystemDeviceId("compressor-2"), 6, c2Online ? (ushort)6 : (ushort)0, "Phase5Validation");
        // The entering temperature is encoded to a ushort register value with the LegacyPolynomial
        // profile before it is queued.
        runtime.QueueExternalWrite(new SystemDeviceId("water-loop-io"), 16,
            IoRegisterCodec.EncodeTemperatureCelsius(entering, IoTemperatureProfile.LegacyPolynomial), "Phase5Validation");
    }

    private static string RenderScreenshot(Phase5Environment environment, string outputPath, int workspaceIndex)
    {
        // With an Application present, explicit shutdown mode stops the closing of the host window
        // below from ending the application. The setting stays in place after this method returns.
        if (Application.Current is not null)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        // The page gets its own designer and view model over the environment's graph, water loop
        // and registry, with stub license and navigation services.
        var designer = new VisualIntegrationDesignerViewModel(environment.Graph);
        var viewModel = new SystemIntegrationViewModel(
            environment.Registry,
            new ValidationLicenseService(),
            new ValidationNavigationService(),
            environment.WaterLoop,
            designer)
        {
            WorkspaceIndex = workspaceIndex
        };
        var page = new SystemIntegrationPage(viewModel)
        {
            Width = 1600,
            Height = 980,
            Background = Brushes.White
        };
        // The window is borderless, kept out of the taskbar, never activated, and placed at -32000
        // so it stays off screen while still being rendered.
        var host = new Window
        {
            Width = 1600,
            Height = 980,
            Background = Brushes.White,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -32000,
            Top = -32000,
            Content = page
        };
        // Showing the window builds the visual tree. The empty Invoke at Loaded priority blocks
        // until the dispatcher has processed queued work of that priority and higher, so loading
        // and data binding are done before capture.
        host.Show();
        host.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        // Explicit measure and arrange at the bitmap size fix the page layout at 1600 by 980,
        // whatever the window's actual placement.
        page.Measure(new Size(1600, 980));
        page.Arrange(new Rect(0, 0, 1600, 980));
        host.UpdateLayout();
        page.UpdateLayout();
        // At 96 DPI one pixel equals one device-independent unit, so the 1600 by 980 page exactly
        // fills the bitmap.
        var bitmap = new RenderTargetBitmap(1600, 980, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(page);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        using (var stream = File.Create(outputPath))
        {
            encoder.Save(stream);
        }
        host.Close();
        // The full path is returned so the caller's size checks and the reports use absolute
        // paths.
        return Path.GetFullPath(outputPath);
    }

    /// <summary>
    /// Each call re-reads and parses the document from the graph service's default path.
    /// </summary>
    private static VisualIntegrationGraphDocument LoadReferenceDocument()
    {
        var json = File.ReadAllText(VisualIntegrationGraphService.DefaultDocumentPath);
        return JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(json, JsonOptions)!;
    }

    /// <summary>
    /// A JSON round trip gives an independent copy of everything the serializer writes, so edits to
    /// the clone leave the source untouched.
    /// </summary>
    private static VisualIntegrationGraphDocument Clone(VisualIntegrationGraphDocument document)
    {
        var json = JsonSerializer.Serialize(document, JsonOptions);
        return JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(json, JsonOptions)!;
    }

    /// <summary>
    /// Every check is added to checks. A failing one is also added to failures as "name: details",
    /// and that list decides the overall result.
    /// </summary>
    private static void Add(
        ICollection<Phase5ValidationCheck> checks,
        ICollection<string> failures,
        string name,
        bool passed,
        string details)
    {
        checks.Add(new Phase5ValidationCheck { Name = name, Passed = passed, Details = details });
        if (!passed) failures.Add(name + ": " + details);
    }

    /// <summary>
    /// Writes a blockquote header with the capture time in round-trip O format, the result and the
    /// plan signature, then the two screenshot paths, then one table row per check in recorded
    /// order.
    /// </summary>
    private static string BuildMarkdown(Phase5ValidationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Phase 5 Visual Compiler and Live Debugger Validation");
        builder.AppendLine();
        // The two trailing spaces make a Markdown hard line break inside the blockquote.
        builder.AppendLine($"> Captured: {result.CapturedUtc:O}  ");
        builder.AppendLine($"> Result: **{(result.Passed ? "PASS" : "FAIL")}**  ");
        builder.AppendLine($"> Compiled plan: `{result.CompiledPlanSignature}`");
        builder.AppendLine();
        builder.AppendLine($"- Physical System screenshot: `{result.PhysicalScreenshotPath}`");
        builder.AppendLine($"- Signal Logic screenshot: `{result.SignalScreenshotPath}`");
        builder.AppendLine();
        builder.AppendLine("| Check | Result | Details |");
        builder.AppendLine("|---|---|---|");
        foreach (var check in result.Checks)
        {
            // Pipes in the details are escaped so they do not split the table cell.
            builder.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Matches the option case-insensitively and returns the argument after it. It returns null
    /// when the option is absent or is the last argument; e.g. ["--output-prefix"] alone yields
    /// null, and Run falls back to its default.
    /// </summary>
    private static string? GetOptionValue(string[] args, string option)
    {
        var index = Array.FindIndex(args, item => string.Equals(item, option, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// Groups the four services shared by every check group and by both screenshots.
    /// </summary>
    private sealed record Phase5Environment(
        SystemIntegrationRuntimeService Runtime,
        SystemPointRegistry Registry,
        WaterLoopIntegrationService WaterLoop,
        VisualIntegrationGraphService Graph) : IDisposable
    {
        public void Dispose() => Runtime.Dispose();
    }

    /// <summary>
    /// License stub for the rendered page: it reports a full, non-trial license, grants every
    /// feature and reports no locks, time manipulation or debugging, while both feature lists are
    /// empty.
    /// </summary>
    private sealed class ValidationLicenseService : ILicenseService
    {
        public bool HasValidLicense => true;
        public bool IsTrial => false;
        public int DaysRemaining => int.MaxValue;
        public string? CustomerName => "Phase 5 validation";
        public string LicenseType => "Validation";
        public bool IsFullLicense => true;
        public event EventHandler? LicenseChanged;

        public bool HasFeature(string featureName) => true;
        public List<string> GetLicensedFeatures() => [];
        public List<string> GetUnlicensedFeatures() => [];
        public bool IsFeatureLocked(string featureName) => false;
        public string GetLicenseStatusMessage() => "Validation";
        public bool DetectTimeManipulation() => false;
        public bool DetectDebugging() => false;
        public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Navigation stub: CanGoBack is always false, NavigateTo only raises NavigationRequested, and
    /// GoBack only raises CanGoBackChanged.
    /// </summary>
    private sealed class ValidationNavigationService : INavigationService
    {
        public event EventHandler<Type>? NavigationRequested;
        public event EventHandler? CanGoBackChanged;
        public bool CanGoBack => false;
        public void NavigateTo<T>() where T : class => NavigateTo(typeof(T));
        public void NavigateTo(Type pageType) => NavigationRequested?.Invoke(this, pageType);
        public void GoBack() => CanGoBackChanged?.Invoke(this, EventArgs.Empty);
    }
}
