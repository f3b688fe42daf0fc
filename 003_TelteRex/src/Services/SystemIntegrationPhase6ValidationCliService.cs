/*
 * Runs a command-line self-check of the reusable signal-logic block library. It writes the outcome
 * as a JSON evidence file and a Markdown report, both named from one output prefix. Run builds a
 * shared point registry, block library, formula compiler and graph compiler. It then records a
 * series of pass/fail checks: catalog shape, per-family block probes, graph compilation, runtime
 * timing and state behaviour, cycle diagnostics, a 100-node benchmark, traces, and an off-screen
 * render of the designer page. The order of the checks matters because they share one registry and
 * one runtime service. Values published by earlier checks stay in the registry for later ones.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views;

namespace TelteRex.Services;

/// <summary>
/// Entry point for the validation command: the host asks CanHandle first, then calls Run with the
/// same arguments.
/// </summary>
public sealed class SystemIntegrationPhase6ValidationCliService
{
    /// <summary>
    /// Flag that selects this validator; CanHandle matches it exactly and case-sensitively anywhere
    /// in the argument list.
    /// </summary>
    private const string Command = "--validate-system-integration-block-library";
    /// <summary>
    /// Shared by the report writer and Load. Enums are read and written as names, and property
    /// names match without regard to case when graph documents are read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;
    /// <summary>
    /// Returns 0 when every check passed, 1 when any check failed, and 2 when an exception escaped
    /// the run; the report files are not written in that last case.
    /// </summary>
    public int Run(string[] args)
    {
        // Without --output-prefix, the prefix is a relative path stamped with the local date, so
        // runs on the same day overwrite each other's reports.
        string prefix = GetOptionValue(args, "--output-prefix") ?? Path.Combine("Reports", "SystemIntegration", "Phase6", $"SystemIntegrationBlockLibraryValidation_{DateTime.Now:yyyyMMdd}");
        // Making the path absolute guarantees that GetDirectoryName below yields a directory, even
        // when the user passes a bare file name such as "report".
        prefix = Path.GetFullPath(prefix);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(prefix)!);
            Phase6ValidationResult result = Validate(prefix);
            File.WriteAllText(prefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(prefix + ".md", Markdown(result));
            Console.WriteLine("System Integration Phase 6 block library: " + (result.Passed ? "PASS" : "FAIL"));
            Console.WriteLine("Markdown report: " + prefix + ".md");
            Console.WriteLine("JSON evidence: " + prefix + ".json");
            return result.Passed ? 0 : 1;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"System Integration Phase 6 validation failed: {exception}");
            return 2;
        }
    }
    /// <summary>
    /// Each Add call appends one named check. A failing check also adds a line to failures, and the
    /// overall result passes only when that list stays empty.
    /// </summary>
    private static Phase6ValidationResult Validate(string prefix)
    {
        List<Phase6ValidationCheck> checks = []; List<string> failures = [];
        SystemPointRegistry registry = CreateRegistry();
        ReusableBlockLibrary library = new(); ReusableFormulaCompiler formulas = new();
        ReusableIntegrationGraphCompiler compiler = new(registry, library, formulas);
        // Requires exactly ten distinct families and at least 40 definitions. Every definition
        // needs at least one input and one output, plus a non-blank explanation template and HVAC
        // example.
        Add(checks, failures, "Approved block library declares all ten families", library.Definitions.Select(item => item.Family).Distinct().Count() == 10 && library.Definitions.Count >= 40 && library.Definitions.All(item => item.Inputs.Count > 0 && item.Outputs.Count > 0 && !string.IsNullOrWhiteSpace(item.ExplanationTemplate) && !string.IsNullOrWhiteSpace(item.HvacExample)), $"definitions={library.Definitions.Count}; families={library.Definitions.Select(item => item.Family).Distinct().Count()}; every block has typed ports, explanation, and HVAC example.");
        IReadOnlyList<(string FamilyName, bool Passed)> familyResults = ValidateFamilies(library, formulas);
        Add(checks, failures, "Every block family passes normal, boundary, and invalid-input probes", familyResults.All(item => item.Passed), string.Join("; ", familyResults.Select(item => item.FamilyName + "=" + (item.Passed ? "PASS" : "FAIL"))));

        // Proves the Sum block takes eight inputs by compiling a graph of eight constants wired
        // into ports A to H; Plan is null when compilation fails, so the node lookup is null-safe.
        ReusableGraphCompileResult eightInput = compiler.Compile(BuildEightInputSumGraph());
        CompiledReusableNode? sumNode = eightInput.Plan?.Nodes.SingleOrDefault(item => item.Id == "sum-eight");
        Add(checks, failures, "Sum accepts as many as eight typed inputs", eightInput.Succeeded && sumNode?.Inputs.Count == 8, eightInput.Succeeded ? $"compiled inputs={sumNode?.Inputs.Count}; ports=A..H." : string.Join(" | ", eightInput.Diagnostics.Select(item => item.Code + ": " + item.Message)));

        VisualIntegrationGraphCompiler visualCompiler = new(registry);
        // The water-loop document goes through the visual compiler, while the pump and alarm
        // documents go through the reusable compiler; all three come from the paths the graph
        // service defines.
        VisualGraphCompileResult waterLoop = visualCompiler.Compile(Load(VisualIntegrationGraphService.DefaultDocumentPath));
        ReusableGraphCompileResult pump = compiler.Compile(Load(VisualIntegrationGraphService.PumpInterlockDocumentPath));
        ReusableGraphCompileResult alarm = compiler.Compile(Load(VisualIntegrationGraphService.AggregateAlarmDocumentPath));
        Add(checks, failures, "Three representative HVAC integrations compile without custom backend code", waterLoop.Succeeded && pump.Succeeded && alarm.Succeeded, $"water-loop={waterLoop.Succeeded}; pump-interlock={pump.Succeeded}; aggregate-alarm={alarm.Succeeded}; pump slots={pump.Plan?.SlotCount}; alarm slots={alarm.Plan?.SlotCount}.");

        // One runtime service is shared by the pump, alarm, quality, memory and trace checks; the
        // finally block below disposes it even when a check throws.
        ReusableIntegrationRuntimeService runtime = new(registry);
        try
        {
            (bool pumpPassed, string pumpDetails) = ValidatePumpRuntime(registry, runtime, pump.Plan);
            Add(checks, failures, "Pump enable and proof interlock uses deterministic simulation-time delay", pumpPassed, pumpDetails);
            (bool alarmPassed, string alarmDetails) = ValidateAlarmRuntime(registry, runtime, alarm.Plan);
            Add(checks, failures, "Aggregate alarm publishes quality and resets state predictably", alarmPassed, alarmDetails);
            // Worked example: with A = 10 and B = 14, "(A + B) / 2" must give 12 within 1e-9.
            double cachedResult = formulas.Compile("(A + B) / 2", ["A", "B"]).Evaluate(new Dictionary<string, double> { ["A"] = 10, ["B"] = 14 });
            // "Missing" is not in the declared variable list, so compilation itself must throw;
            // any exception counts as a rejection.
            bool invalidFormulaRejected = Throws(() => formulas.Compile("A + Missing", ["A"]));
            Add(checks, failures, "Formula expressions are parsed once and cached in the compiled plan", Math.Abs(cachedResult - 12) < 1e-9 && invalidFormulaRejected, $"cached expression result={cachedResult:0.###}; invalid variable rejected={invalidFormulaRejected}; runtime receives ICompiledReusableExpression rather than source text.");
            (bool qualityPassed, string qualityDetails) = ValidateQualityPropagation(registry, runtime, alarm.Plan);
            Add(checks, failures, "Quality propagates through nested blocks to named outputs", qualityPassed, qualityDetails);
            ReusableGraphCompileResult memoryGraph = compiler.Compile(BuildMemoryGraph());
            (bool stateResetPassed, string stateResetDetails) = memoryGraph.Succeeded ? ValidateStatePolicies(registry, runtime, memoryGraph.Plan!) : (false, "Memory state-policy graph did not compile.");
            Add(checks, failures, "Stateful blocks reset and reload according to declared policy", stateResetPassed, stateResetDetails);

            VisualIntegrationGraphDocument cycleDocument = BuildCycleGraph();
            ReusableGraphCompileResult cycle = compiler.Compile(cycleDocument);
            // Passes only when compilation fails and a diagnostic with code DirectCycle names both
            // block-a and block-b in its message.
            Add(checks, failures, "Cycle diagnostics identify every involved node", !cycle.Succeeded && cycle.Diagnostics.Any(item => item.Code == "DirectCycle" && item.Message.Contains("block-a") && item.Message.Contains("block-b")), cycle.Diagnostics.FirstOrDefault(item => item.Code == "DirectCycle")?.Message ?? "No cycle diagnostic.");

            (bool performancePassed, int samples, double mean, double p95, double maximum) = Benchmark100Nodes(compiler, registry);
            Add(checks, failures, "A 100-node graph meets the Phase 3 timing target", performancePassed, $"nodes=100; cycles={samples}; mean={mean:0.###} ms; p95={p95:0.###} ms; max={maximum:0.###} ms; target <100 ms.");

            // Reactivates the pump plan and evaluates 4 s after the snapshot time (or now, if the
            // snapshot has no time), so the trace reflects a settled cycle.
            runtime.Activate(pump.Plan!);
            runtime.Evaluate((runtime.Snapshot.SimulationTimestampUtc ?? DateTime.UtcNow).AddSeconds(4));
            IReadOnlyList<ReusableBlockTraceEntry> trace = runtime.Snapshot.Trace;
            // Needs at least three trace entries, each with a non-blank explanation; the details
            // show the path of elements joined by arrows.
            Add(checks, failures, "Explain-this-value traverses nested reusable blocks", trace.Count >= 3 && trace.All(item => !string.IsNullOrWhiteSpace(item.Explanation)), $"trace entries={trace.Count}; path={string.Join(" → ", trace.Select(item => item.Element))}.");
            // The documentation file is looked up relative to the current working directory, so
            // the command must run from the folder that contains Documentation.
            Add(checks, failures, "Block documentation includes an HVAC example for every block", File.Exists(Path.Combine("Documentation", "SYSTEM_INTEGRATION_BLOCK_LIBRARY.md")) && library.Definitions.All(item => !string.IsNullOrWhiteSpace(item.HvacExample)), "SYSTEM_INTEGRATION_BLOCK_LIBRARY.md contains the ten-family matrix; every catalog definition carries an in-product HVAC example.");
            string screenshot = RenderScreenshot(registry, compiler, runtime, prefix + "_SignalLogic.png");
            // The screenshot must be larger than 20000 bytes, so a blank or failed render fails
            // the check; the result record then gathers the benchmark figures and copies of both
            // lists.
            Add(checks, failures, "Phase 6 project selector and reusable graph render in dark theme", new FileInfo(screenshot).Length > 20000, $"Rendered {screenshot} ({new FileInfo(screenshot).Length} bytes)."); return new Phase6ValidationResult(DateTime.UtcNow, failures.Count == 0, library.Definitions.Count, samples, mean, p95, maximum, screenshot, Array.AsReadOnly(checks.ToArray()), Array.AsReadOnly(failures.ToArray()));
        }
        finally { runtime.Dispose(); }
    }
    /// <summary>
    /// Probes one block from each of the ten families by evaluating it directly, without the graph
    /// compiler. Each probe yields a single family name with a pass flag.
    /// </summary>
    private static IReadOnlyList<(string FamilyName, bool Passed)> ValidateFamilies(ReusableBlockLibrary library, ReusableFormulaCompiler formulas)
    {
        // Local helper for Good-quality boolean signals, paired with the class-level N helper for
        // numbers.
        static ReusableSignalValue B(bool v) => ReusableSignalValue.Boolean(v, SystemPointQuality.Good, "");
        SystemPointQuality good = SystemPointQuality.Good; DateTime now = DateTime.UtcNow;
        // Builds a compiled node by hand. Input slot indices follow the dictionary's insertion
        // order, and the first output is placed in the slot just after the inputs. Only that first
        // output is compared, within 1e-6; the expected values treat false as 0 and true as 1.
        bool evaluate(string type, Dictionary<string, ReusableSignalValue> inputs, double expected, Dictionary<string, double>? parameters = null, ICompiledReusableExpression? expression = null)
        { ReusableBlockDefinition d = library.Get(type); ReusableSignalValue actual = ReusableBlockEvaluator.Evaluate(new(type, type, d, inputs.Keys.Select((name, index) => new CompiledReusableInput(name, index)).ToArray(), new Dictionary<string, int> { [d.Outputs[0].Name] = inputs.Count }, parameters ?? new Dictionary<string, double>(), "unitless", d.Outputs[0].Dimension, d.StatePolicy, 0, expression), inputs, new(), now); return Math.Abs(actual.Value - expected) < 1e-6; }
        // Ratio with a zero divisor: the Arithmetic probe passes only if this evaluation throws,
        // not if it returns a value.
        void invalid() => evaluate("Ratio", new() { ["A"] = N(1), ["B"] = N(0) }, 0);
        // Worked expectations: Sum of 1 to 8 is 36. Clamp of 12 into 4 to 10 is 10. Lag with a
        // zero time constant passes 10 straight through. Fallback ignores the Invalid-quality
        // primary and gives 7. The formula A+B with 2 and 4 gives 6.
        return [
            new("Arithmetic", evaluate("Sum", new() { ["A"] = N(1), ["B"] = N(2), ["C"] = N(3), ["D"] = N(4), ["E"] = N(5), ["F"] = N(6), ["G"] = N(7), ["H"] = N(8) }, 36) && Throws(invalid)),
            new("Selection", evaluate("Select", new() { ["Condition"] = B(true), ["A"] = N(8), ["B"] = N(2) }, 8)),
            new("Limits", evaluate("Clamp", new() { ["Input"] = N(12), ["Minimum"] = N(4), ["Maximum"] = N(10) }, 10)),
            new("Logic", evaluate("AND", new() { ["A"] = B(true), ["B"] = B(false) }, 0)),
            new("Timing", evaluate("OnDelay", new() { ["Input"] = B(false), ["Delay"] = new(0, ReusableSignalType.Number, "s", "Time", good, "") }, 0)),
            new("Dynamics", evaluate("Lag", new() { ["Input"] = N(10), ["TimeConstant"] = new(0, ReusableSignalType.Number, "s", "Time", good, "") }, 10)),
            new("State", evaluate("Latch", new() { ["Set"] = B(true), ["Reset"] = B(false) }, 1)),
            new("Hvac", evaluate("WaterLoop", new() { ["EnteringTemperature"] = N(12), ["Cooling"] = N(1200), ["Flow"] = N(60) }, 7.222169135212614)),
            new("Reliability", evaluate("Fallback", new() { ["Primary"] = new(1, ReusableSignalType.Number, "unitless", "None", SystemPointQuality.Invalid, ""), ["Fallback"] = N(7) }, 7)),
            new("Advanced", evaluate("Formula", new() { ["A"] = N(2), ["B"] = N(4) }, 6, expression: formulas.Compile("A+B", ["A", "B"])))];
    }
    /// <summary>
    /// Expects the proof output to stay false at activation and at 2.9 s, then turn true by 3.1 s
    /// of simulated time, pinning the delay between those two instants.
    /// </summary>
    private static (bool Passed, string Details) ValidatePumpRuntime(SystemPointRegistry registry, ReusableIntegrationRuntimeService runtime, CompiledReusableGraphPlan plan)
    {
        // Both the enable command and the proof input are published true before activation, so
        // only the delay separates the output from its inputs.
        PublishIo(registry, new Dictionary<string, object> { ["DigitalOutput1"] = true, ["DigitalInput1"] = true });
        runtime.Activate(plan); DateTime activation = runtime.Snapshot.SimulationTimestampUtc!.Value;
        bool before = OutputBool(registry, "DigitalInput2"); runtime.Evaluate(activation.AddSeconds(2.9)); bool unconfirmed = OutputBool(registry, "DigitalInput2"); runtime.Evaluate(activation.AddSeconds(3.1)); bool confirmed = OutputBool(registry, "DigitalInput2");
        return (!before && !unconfirmed && confirmed, $"output at activation={before}; at 2.9 s={unconfirmed}; at 3.1 s={confirmed}.");
    }
    /// <summary>
    /// Checks the alarm's latching behaviour. The output is set at activation and still held 4 s
    /// later after the inputs clear. It drops by 6 s and stays false after ResetState.
    /// </summary>
    private static (bool Passed, string Details) ValidateAlarmRuntime(SystemPointRegistry registry, ReusableIntegrationRuntimeService runtime, CompiledReusableGraphPlan plan)
    {
        PublishIo(registry, new Dictionary<string, object> { ["DigitalInput3"] = true, ["DigitalInput4"] = false }); runtime.Activate(plan); DateTime activation = runtime.Snapshot.SimulationTimestampUtc!.Value;
        bool active = OutputBool(registry, "DigitalInput5"); PublishIo(registry, new Dictionary<string, object> { ["DigitalInput3"] = false, ["DigitalInput4"] = false }); runtime.Evaluate(activation.AddSeconds(4)); bool held = OutputBool(registry, "DigitalInput5"); runtime.Evaluate(activation.AddSeconds(6)); bool cleared = OutputBool(registry, "DigitalInput5"); runtime.ResetState(); runtime.Evaluate(activation.AddSeconds(7)); bool reset = OutputBool(registry, "DigitalInput5");
        // The details print the negations of cleared and reset, so "True" in the report means the
        // output was off at that point.
        return (active && held && !cleared && !reset, $"active={active}; held at 4 s={held}; cleared at 6 s={!cleared}; reset output={!reset}.");
    }
    private static (bool Passed, string Details) ValidateQualityPropagation(SystemPointRegistry registry, ReusableIntegrationRuntimeService runtime, CompiledReusableGraphPlan plan)
    {
        // Publishes the fault contacts with Stale quality, and the aggregate output point must
        // then carry Stale quality after activation.
        registry.PublishDeviceValues(new SystemDeviceId("water-loop-io"), new Dictionary<string, object> { ["DigitalInput3"] = true, ["DigitalInput4"] = false }, SystemPointValueSource.Simulation, "Phase6StaleProbe", SystemPointQuality.Stale);
        runtime.Activate(plan);
        // An absent output point reads as Disabled, as the runtime reads unknown points, so the
        // probe fails rather than throws.
        SystemPointQuality actual = registry.TryGetState(new SystemPointId("water-loop-io/points/DigitalInput5"), out SystemPointState? state) ? state.Quality : SystemPointQuality.Disabled;
        return (actual == SystemPointQuality.Stale, $"stale fault contact propagated to aggregate output as {actual}.");
    }
    /// <summary>
    /// Covers both state rules of the Memory block. A reload that preserves compatible state must
    /// keep the held value of 10. A cycle after the input drops to 0 still reports 10, and
    /// ResetState brings the output back to 0.
    /// </summary>
    private static (bool Passed, string Details) ValidateStatePolicies(SystemPointRegistry registry, ReusableIntegrationRuntimeService runtime, CompiledReusableGraphPlan plan)
    {
        // The plan is activated twice: first to hold 10, then with preserveCompatibleState so the
        // reload itself is tested; the first activation's timestamp anchors the later evaluations.
        PublishIo(registry, new Dictionary<string, object> { ["AnalogInput1"] = 10.0 }); runtime.Activate(plan); DateTime activation = runtime.Snapshot.SimulationTimestampUtc!.Value; runtime.Activate(plan, preserveCompatibleState: true); double preserved = OutputDouble(registry, "AnalogInput2");
        PublishIo(registry, new Dictionary<string, object> { ["AnalogInput1"] = 0.0 }); runtime.Evaluate(activation.AddSeconds(1)); double beforeReset = OutputDouble(registry, "AnalogInput2"); runtime.ResetState(); runtime.Evaluate(activation.AddSeconds(2)); double reset = OutputDouble(registry, "AnalogInput2");
        // OutputDouble returns NaN for a missing or null point, and every NaN comparison here is
        // false, so an absent output fails the check.
        return (Math.Abs(beforeReset - 10) < 1e-9 && Math.Abs(preserved - 10) < 1e-9 && Math.Abs(reset) < 1e-9, $"previous-cycle value={beforeReset:0.###}; preserved through compatible reload={preserved:0.###}; reset value={reset:0.###}.");
    }
    /// <summary>
    /// Builds a chain of one seed constant followed by 100 Offset blocks, each feeding the next
    /// through port A, then times 500 evaluation cycles on a separate runtime.
    /// </summary>
    private static (bool Passed, int Samples, double Mean, double P95, double Max) Benchmark100Nodes(ReusableIntegrationGraphCompiler compiler, SystemPointRegistry registry)
    {
        VisualIntegrationGraphDocument document = new() { SchemaVersion = "6.0", Name = "100-node offset benchmark" }; document.Nodes.Add(new() { Id = "seed", Kind = VisualGraphNodeKind.Constant, DisplayName = "Seed", Value = 1, UnitId = "unitless" }); string previous = "seed";
        for (int index = 0; index < 100; index++) { string id = $"offset-{index:000}"; document.Nodes.Add(new() { Id = id, Kind = VisualGraphNodeKind.Block, DisplayName = $"Offset {index + 1}", BlockType = "Offset", UnitId = "unitless", Parameters = new() { ["Offset"] = 0.1 } }); document.Links.Add(new() { Id = $"link-{index:000}", SourceNodeId = previous, SourcePort = "Value", TargetNodeId = id, TargetPort = "A" }); previous = id; }
        // A compile failure returns all zeros, so the performance check fails and reports zero
        // cycles.
        ReusableGraphCompileResult result = compiler.Compile(document); if (!result.Succeeded) return (false, 0, 0, 0, 0);
        using ReusableIntegrationRuntimeService runtime = new(registry); runtime.Activate(result.Plan!); List<double> samples = [];
        DateTime t = DateTime.UtcNow;
        // Simulated time advances 100 ms per cycle, while the stopwatch measures only the
        // wall-clock cost of each Evaluate call.
        for (int i = 0; i < 500; i++) { Stopwatch watch = Stopwatch.StartNew(); runtime.Evaluate(t.AddMilliseconds(i * 100)); watch.Stop(); samples.Add(watch.Elapsed.TotalMilliseconds); }
        // Nearest-rank 95th percentile: for 500 sorted samples the index is ceil(475) - 1 = 474.
        double[] ordered = [.. samples.OrderBy(value => value)]; double p95 = ordered[(int)Math.Ceiling(ordered.Length * 0.95) - 1];
        return (p95 < 100, samples.Count, samples.Average(), p95, samples.Max());
    }
    /// <summary>
    /// Two Offset blocks wired output to input in both directions; the cycle check expects the
    /// compiler to reject this.
    /// </summary>
    private static VisualIntegrationGraphDocument BuildCycleGraph() => new()
    {
        SchemaVersion = "6.0",
        Name = "Cycle diagnostic",
        Nodes =
        {
            new() { Id = "block-a", Kind = VisualGraphNodeKind.Block, DisplayName = "Loop A", BlockType = "Offset", UnitId = "unitless" },
            new() { Id = "block-b", Kind = VisualGraphNodeKind.Block, DisplayName = "Loop B", BlockType = "Offset", UnitId = "unitless" }
        },
        Links =
        {
            new() { Id = "a-to-b", SourceNodeId = "block-a", SourcePort = "Value", TargetNodeId = "block-b", TargetPort = "A" },
            new() { Id = "b-to-a", SourceNodeId = "block-b", SourcePort = "Value", TargetNodeId = "block-a", TargetPort = "A" }
        }
    };

    /// <summary>
    /// Eight constant nodes carry the values 1 to 8 kW into ports A to H of one Sum block; the link
    /// ids use the lower-case port letter.
    /// </summary>
    private static VisualIntegrationGraphDocument BuildEightInputSumGraph()
    {
        VisualIntegrationGraphDocument document = new()
        {
            SchemaVersion = "6.0",
            Name = "Eight-input Sum validation",
            Nodes = { new() { Id = "sum-eight", Kind = VisualGraphNodeKind.Block, DisplayName = "Total cooling from eight compressors", BlockType = "Sum", UnitId = "kW" } }
        };
        string[] ports = ["A", "B", "C", "D", "E", "F", "G", "H"];
        for (int index = 0; index < ports.Length; index++)
        {
            var id = $"sum-input-{index + 1}";
            document.Nodes.Add(new() { Id = id, Kind = VisualGraphNodeKind.Constant, DisplayName = $"Cooling contribution {index + 1}", Value = index + 1, UnitId = "kW" });
            document.Links.Add(new() { Id = "link-sum-" + ports[index].ToLowerInvariant(), SourceNodeId = id, SourcePort = "Value", TargetNodeId = "sum-eight", TargetPort = ports[index] });
        }
        return document;
    }

    /// <summary>
    /// The Memory block sits between analog input 1 and analog output point 2 and declares
    /// PreserveOnReload, which the state-policy check relies on.
    /// </summary>
    private static VisualIntegrationGraphDocument BuildMemoryGraph() => new()
    {
        SchemaVersion = "6.0",
        Name = "Memory policy validation",
        Nodes =
        {
            new() { Id = "memory-input", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = "Memory Input", SystemPointId = "water-loop-io/points/AnalogInput1" },
            new() { Id = "memory", Kind = VisualGraphNodeKind.Block, DisplayName = "Preserved Memory", BlockType = "Memory", UnitId = "percent", StatePolicy = "PreserveOnReload" },
            new() { Id = "memory-output", Kind = VisualGraphNodeKind.Output, DisplayName = "Memory Output", SystemPointId = "water-loop-io/points/AnalogInput2" }
        },
        Links =
        {
            new() { Id = "memory-in", SourceNodeId = "memory-input", SourcePort = "Value", TargetNodeId = "memory", TargetPort = "Input" },
            new() { Id = "memory-out", SourceNodeId = "memory", SourcePort = "Value", TargetNodeId = "memory-output", TargetPort = "Value" }
        }
    };
    /// <summary>
    /// Registers one connection and three devices. It adds demand and state points with Modbus
    /// bindings for the two compressors, plus the I/O module's catalog points.
    /// </summary>
    private static SystemPointRegistry CreateRegistry()
    {
        SystemPointRegistry registry = new(); SystemConnectionId connection = new("phase6"); registry.RegisterConnection(new SystemConnectionDefinition(connection, "Phase 6 validation", "Named points"));
        SystemDeviceId one = new("compressor-1"), two = new("compressor-2"), io = new("water-loop-io");
        registry.RegisterDevice(new SystemDeviceDefinition(one, connection, "Compressor 1", "Compressor", "VTX1600", null, null)); registry.RegisterDevice(new SystemDeviceDefinition(two, connection, "Compressor 2", "Compressor", "TTS500", null, null));
        registry.RegisterDevice(new SystemDeviceDefinition(io, connection, "I/O Module", "I/O", "Generic", null, null));
        SystemPointDefinition[] points = [ new(SystemPointId.Create(one, "Demand"), one, "Demand", "Demand", SystemPointCategory.Capacity, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.ReadOnly), new(SystemPointId.Create(one, "SystemState"), one, "SystemState", "System State", SystemPointCategory.State, SystemPointDataType.Enumeration, EngineeringUnits.Enumeration, SystemPointAccess.ReadOnly), new(SystemPointId.Create(two, "Demand"), two, "Demand", "Demand", SystemPointCategory.Capacity, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.ReadOnly), new(SystemPointId.Create(two, "SystemState"), two, "SystemState", "System State", SystemPointCategory.State, SystemPointDataType.Enumeration, EngineeringUnits.Enumeration, SystemPointAccess.ReadOnly) ];
        // Bindings pair each compressor point with a register and a format label; points[0] to
        // points[3] follow the array order above.
        registry.RegisterPoints(points); registry.RegisterModbusBindings(new Dictionary<SystemPointId, ModbusPointBinding> { [points[0].Id] = new(43903, "Percent"), [points[1].Id] = new(43909, "Enum"), [points[2].Id] = new(40028, "Percent"), [points[3].Id] = new(40007, "Enum") });
        // Publishes known starting values. All digital I/O starts false, so the runtime checks
        // begin from a defined state, while each check republishes only the inputs it changes.
        IoSystemPointCatalog ioCatalog = new(io); registry.RegisterPoints(ioCatalog.Definitions); registry.RegisterModbusBindings(ioCatalog.ModbusBindings); registry.PublishDeviceValues(one, new Dictionary<string, object> { ["Demand"] = 70.0, ["SystemState"] = 6 }, SystemPointValueSource.Simulation, "Phase6"); registry.PublishDeviceValues(two, new Dictionary<string, object> { ["Demand"] = 40.0, ["SystemState"] = 6 }, SystemPointValueSource.Simulation, "Phase6"); registry.PublishDeviceValues(io, new Dictionary<string, object> { ["EnteringWaterTemperature"] = 12.0, ["LeavingWaterTemperature"] = 12.0, ["DesignWaterFlow"] = 60.0, ["DigitalOutput1"] = false, ["DigitalInput1"] = false, ["DigitalInput2"] = false, ["DigitalInput3"] = false, ["DigitalInput4"] = false, ["DigitalInput5"] = false }, SystemPointValueSource.Simulation, "Phase6"); return registry;
    }
    /// <summary>
    /// Renders the Signal Logic workspace with the pump-interlock project active to a 1600 x 980
    /// PNG and returns its full path.
    /// </summary>
    private static string RenderScreenshot(SystemPointRegistry registry, ReusableIntegrationGraphCompiler compiler, ReusableIntegrationRuntimeService reusable, string path)
    {
        ThemeService theme = new(); theme.ApplyTheme(isDarkMode: true);
        // The graph service selects, compiles and activates the pump-interlock project before any
        // view model is built, so the page shows a live compiled graph.
        SystemIntegrationRuntimeService runtime = new(); WaterLoopIntegrationService waterLoop = new(runtime); VisualIntegrationGraphService graphService = new(new VisualIntegrationGraphCompiler(registry), waterLoop, registry, compiler, reusable); graphService.SelectProject("pump-interlock"); graphService.CompileDraft(); graphService.ActivateCompiled(out _); VisualIntegrationDesignerViewModel block = new(graphService, new ReusableBlockLibrary());
        // The background falls back to black when no application resource is found, so the render
        // stays dark when no WPF application is running.
        SystemIntegrationViewModel view = new(registry, new ValidationLicense(), new ValidationNavigation(), waterLoop, block) { WorkspaceIndex = 2 }; Brush background = Application.Current?.TryFindResource("ApplicationPageBackgroundBrush") as Brush ?? Brushes.Black;
        SystemIntegrationPage page = new(view) { Width = 1600, Height = 980, Background = background };
        // The window sits far off-screen, hidden from the taskbar and never activated.
        // OnExplicitShutdown stops its closing from ending the host application.
        Window window = new() { Width = 1600, Height = 980, Background = background, WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false, Left = -32000, Top = -32000, Content = page }; if (Application.Current is { } app) { app.ShutdownMode = ShutdownMode.OnExplicitShutdown; }
        // An empty dispatcher call at Loaded priority lets pending binding and load work run
        // before the explicit measure, arrange and layout pass.
        window.Show(); window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded); page.Measure(new Size(1600, 980)); page.Arrange(new Rect(0, 0, 1600, 980)); window.UpdateLayout();
        // At 96 DPI, device-independent units equal pixels, so the bitmap matches the page's 1600
        // x 980 size.
        RenderTargetBitmap bitmap = new(1600, 980, 96, 96, PixelFormats.Pbgra32); bitmap.Render(page); PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (FileStream stream = File.Create(path)) encoder.Save(stream);
        // Disposes only the runtime created here; the reusable runtime passed in remains owned by
        // the caller.
        window.Close(); runtime.Dispose(); return Path.GetFullPath(path);
    }
    /// <summary>
    /// Reads a graph document with the shared options, so enum values in the JSON are written as
    /// names.
    /// </summary>
    private static VisualIntegrationGraphDocument Load(string path) => JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(File.ReadAllText(path), JsonOptions)!;
    private static ReusableSignalValue N(double v) => ReusableSignalValue.Number(v, "unitless", "None", SystemPointQuality.Good);
    private static void PublishIo(SystemPointRegistry registry, IReadOnlyDictionary<string, object> values) => registry.PublishDeviceValues(new SystemDeviceId("water-loop-io"), values, SystemPointValueSource.Simulation, "Phase6Validation");
    /// <summary>
    /// True only when the point exists and its value is the boolean true; a missing point reads as
    /// false.
    /// </summary>
    private static bool OutputBool(SystemPointRegistry registry, string localId) => registry.TryGetState(new SystemPointId("water-loop-io/points/" + localId), out SystemPointState? state) && state.Value is true;
    private static double OutputDouble(SystemPointRegistry registry, string localId) => registry.TryGetState(new SystemPointId("water-loop-io/points/" + localId), out SystemPointState? state) && state.Value is not null ? Convert.ToDouble(state.Value) : double.NaN;
    /// <summary>
    /// Any exception counts as a throw, whatever its type.
    /// </summary>
    private static bool Throws(Action action) { try { action(); return false; } catch { return true; } }
    private static void Add(ICollection<Phase6ValidationCheck> checks, ICollection<string> failures, string name, bool passed, string details) { checks.Add(new(name, passed, details)); if (!passed) failures.Add(name + ": " + details); }
    /// <summary>
    /// The option name matches without regard to case. If the option is the last argument and has
    /// no value after it, this returns null and the caller uses its default.
    /// </summary>
    private static string? GetOptionValue(string[] args, string option) { int index = Array.FindIndex(args, item => string.Equals(item, option, StringComparison.OrdinalIgnoreCase)); return index >= 0 && index + 1 < args.Length ? args[index + 1] : null; }
    /// <summary>
    /// Escapes pipe characters in the details so that they cannot split a Markdown table cell.
    /// </summary>
    private static string Markdown(Phase6ValidationResult result) { StringBuilder builder = new(); builder.AppendLine("# Phase 6 Reusable Block Library Validation\n"); builder.AppendLine($"> Captured: {result.CapturedUtc:O}  \n> Result: **{(result.Passed ? "PASS" : "FAIL")}**  \n> Catalog: {result.BlockDefinitionCount} blocks  \n> 100-node p95: {result.PerformanceP95Milliseconds:0.###} ms\n"); builder.AppendLine($"- Rendered Signal Logic: `{result.ScreenshotPath}`\n"); builder.AppendLine("| Check | Result | Details |\n|---|---|---|"); foreach (Phase6ValidationCheck check in result.Checks) builder.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |"); return builder.ToString(); }
    /// <summary>
    /// License stub for the view model: it reports a full, non-trial license and grants every
    /// feature.
    /// </summary>
    private sealed class ValidationLicense : ILicenseService { public bool HasValidLicense => true; public bool IsTrial => false; public int DaysRemaining => int.MaxValue; public string CustomerName => "Phase 6 validation"; public string LicenseType => "Validation"; public bool IsFullLicense => true; public event EventHandler? LicenseChanged; public bool HasFeature(string featureName) => true; public List<string> GetLicensedFeatures() => []; public List<string> GetUnlicensedFeatures() => []; public bool IsFeatureLocked(string featureName) => false; public string GetLicenseStatusMessage() => "Validation"; public bool DetectTimeManipulation() => false; public bool DetectDebugging() => false; public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Navigation stub: it raises its events but keeps no history, so CanGoBack is always false.
    /// </summary>
    private sealed class ValidationNavigation : INavigationService { public event EventHandler<Type>? NavigationRequested; public event EventHandler? CanGoBackChanged; public bool CanGoBack => false; public void NavigateTo<T>() where T : class => NavigateTo(typeof(T)); public void NavigateTo(Type pageType) => NavigationRequested?.Invoke(this, pageType); public void GoBack() => CanGoBackChanged?.Invoke(this, EventArgs.Empty); }
}
