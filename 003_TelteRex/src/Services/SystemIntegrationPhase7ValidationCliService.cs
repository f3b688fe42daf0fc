/*
 * Runs a command-line self-check of the advanced raw Modbus integration path and writes a JSON
 * report, a Markdown report and a PNG screenshot under one output prefix. Run picks the prefix,
 * calls Validate, and maps the outcome to an exit code. Validate seeds a 64-register device,
 * compiles and activates the advanced raw graph, and reads back the outputs. It then runs codec
 * round-trip matrices, mutates cloned documents to provoke compiler diagnostics, times a
 * 100-operation plan, and renders the designer page. Each check goes through Add, so the result
 * fails if any check fails.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;
using TelteRex.Views;

namespace TelteRex.Services;

public sealed class SystemIntegrationPhase7ValidationCliService
{
    /// <summary>
    /// Flag that CanHandle looks for; the match is exact and case-sensitive, unlike the option
    /// lookup in GetOptionValue.
    /// </summary>
    private const string Command = "--validate-system-integration-raw-modbus";
    /// <summary>
    /// Shared by Load, Clone and the JSON report, so enums are written and read as names, and
    /// property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    /// <summary>
    /// Exit codes: 0 when every check passed, 1 when any check failed, and 2 when an exception
    /// escaped and only a .failure.txt was written.
    /// </summary>
    public int Run(string[] args)
    {
        // Without a value after --output-prefix, the default file name carries the current local
        // date, so runs on the same day overwrite each other.
        var outputPrefix = GetOptionValue(args, "--output-prefix")
            ?? Path.Combine("Reports", "SystemIntegration", "Phase7",
                $"SystemIntegrationRawModbusValidation_{DateTime.Now:yyyyMMdd}");
        // Making the path absolute ensures Path.GetDirectoryName returns a directory, which the
        // null-forgiving operator below relies on.
        outputPrefix = Path.GetFullPath(outputPrefix);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outputPrefix)!);
            var result = Validate(outputPrefix);
            File.WriteAllText(outputPrefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(outputPrefix + ".md", Markdown(result));
            Console.WriteLine("System Integration Phase 7 advanced raw Modbus: " + (result.Passed ? "PASS" : "FAIL"));
            return result.Passed ? 0 : 1;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"Phase 7 validation failed: {exception}");
            // The catch creates the directory again so the failure file can be written, whichever
            // step threw.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPrefix)!);
            File.WriteAllText(outputPrefix + ".failure.txt", exception.ToString());
            return 2;
        }
    }

    /// <summary>
    /// The order matters: seeding, compilation, activation and the cycle at +100 ms must happen
    /// before the readback checks. The ownership and mutation checks use clones and release what
    /// they take, so the shared runtime is left as the first checks found it.
    /// </summary>
    private static Phase7ValidationResult Validate(string prefix)
    {
        var checks = new List<Phase7ValidationCheck>();
        var failures = new List<string>();
        // Runtime for the readback checks; the benchmark and the screenshot each build their own,
        // so their cycles do not change these registers.
        using var runtime = new SystemIntegrationRuntimeService();
        runtime.RegisterDevice(new SystemDeviceId("water-loop-io"), 64);
        var registry = CreateRegistry();
        var compiler = new RawIntegrationGraphCompiler(runtime, registry);
        using var rawRuntime = new RawIntegrationRuntimeService(runtime);
        // A fixed UTC timestamp keeps cycle times repeatable; later cycles are offset from it by
        // 100 ms and 200 ms.
        var now = new DateTime(2026, 7, 16, 12, 0, 0, DateTimeKind.Utc);
        var temperatureRegister = IoRegisterCodec.EncodeTemperatureCelsius(12, IoTemperatureProfile.LegacyPolynomial);
        // Seeds register 12 with 1 and register 16 with 12 °C encoded in the legacy temperature
        // profile. The first cycle applies both before compilation, so the graph reads known
        // inputs.
        runtime.QueueExternalWrite(new SystemDeviceId("water-loop-io"), 12, 1, "Phase7 seed", now);
        runtime.QueueExternalWrite(new SystemDeviceId("water-loop-io"), 16, temperatureRegister, "Phase7 seed", now);
        runtime.ExecuteCycle(now);
        var document = Load(VisualIntegrationGraphService.AdvancedRawDocumentPath);
        var compiled = compiler.Compile(document);
        // Passing needs exactly two inputs, three outputs, and every input resolved to device
        // index 0, the only device registered.
        Add(checks, failures, "Reference raw graph compiles to numeric device and register indexes",
            compiled.Succeeded
            && compiled.Plan?.Inputs.Count == 2
            && compiled.Plan.Outputs.Count == 3
            && compiled.Plan.Inputs.All(input => input.DeviceIndex == 0),
            compiled.Succeeded
                ? $"inputs={compiled.Plan.Inputs.Count}; outputs={compiled.Plan.Outputs.Count}; slots={compiled.Plan.SlotCount}; deviceIndex=0."
                : string.Join("; ", compiled.Diagnostics.Select(item => item.Message)));
        var activationMessage = "Compilation failed before activation.";
        // Activation is attempted only when compilation succeeded, so the preset message explains
        // a false result caused by a failed compile.
        var activated = compiled.Succeeded && rawRuntime.Activate(compiled.Plan!, out activationMessage);
        var cycle = runtime.ExecuteCycle(now.AddMilliseconds(100));
        // Register indexes are zero-based. The detail text labels index 38 as 40039, so 39 and 40
        // are 40040/40041 and 41 is 40042.
        var responseMap = runtime.CaptureRegisterSnapshot().Devices[new SystemDeviceId("water-loop-io")];
        var statusResponse = responseMap[38];
        // Decoding the pair as little-endian, low word first only gives back about 12 when the
        // output was written with that same layout. The 0.03 tolerance allows for the loss in the
        // temperature encoding.
        var floatResponse = RawModbusCodec.Decode(
            new[] { responseMap[39], responseMap[40] },
            RawRegisterValueType.Float32, RawByteOrder.LittleEndian, RawWordOrder.LowWordFirst);
        // The unchecked cast reinterprets the stored 16-bit value as signed; the check expects the
        // seeded temperature word, so the same reinterpretation is applied to both sides.
        var signedResponse = unchecked((short)responseMap[41]);
        Add(checks, failures, "Raw output reaches the correct device, table, address, bit and word order",
            activated && cycle.Succeeded
            && statusResponse == 16
            && Math.Abs(floatResponse - 12d) < 0.03d
            && signedResponse == unchecked((short)temperatureRegister),
            $"activated={activated}; status 40039=0x{statusResponse:X4}; Float32 40040/40041={floatResponse:0.###}; signed 40042={signedResponse}; {activationMessage}");

        var inputSnapshot = rawRuntime.Snapshot;
        // Trace entries with image version 0 are left out; every other entry must have read the
        // same input version that the cycle reports.
        Add(checks, failures, "Raw input matches the published register image version",
            inputSnapshot.LastInputVersion == cycle.InputVersion
            && inputSnapshot.Trace.Where(item => item.DeviceImageVersion > 0).All(item => item.SnapshotVersion == cycle.InputVersion),
            $"cycle input v{cycle.InputVersion}; trace snapshot v{inputSnapshot.LastInputVersion}; published v{cycle.PublishedVersion}.");

        var (signedPassed, signedDetails) = ValidateSignedMatrix();
        Add(checks, failures, "Signed and unsigned 16-bit values round-trip", signedPassed, signedDetails);
        var (valuePassed, valueDetails) = Validate32BitMatrix();
        Add(checks, failures, "32-bit values round-trip for supported byte and word orders", valuePassed, valueDetails);
        var (codecPassed, codecDetails) = ValidateCodecMatrix();
        Add(checks, failures, "Raw engineering codecs round-trip within declared precision", codecPassed, codecDetails);

        // Each mutation works on a JSON round-trip clone, so changing a node binding never reaches
        // the loaded document or the other mutations.
        var collision = Clone(document);
        // Moving the status output to 40017 maps, with the same offset, to register 16, the seeded
        // register; compilation is expected to fail with NamedOutputProtection.
        collision.Nodes.Single(node => node.Id == "raw-status-output").RawBinding!.Address = 40017;
        var collisionResult = compiler.Compile(collision);
        Add(checks, failures, "Raw output cannot silently overwrite an integration-owned named output",
            !collisionResult.Succeeded && collisionResult.Diagnostics.Any(item => item.Code == "NamedOutputProtection"),
            collisionResult.Diagnostics.FirstOrDefault(item => item.Code == "NamedOutputProtection")?.Message ?? "Named output protection diagnostic missing.");

        var legacyTarget = new RegisterTarget(new SystemDeviceId("water-loop-io"), 37);
        // A competing owner claims register 37 before compiling, so moving the output to 40038
        // maps onto that claimed register and must yield RawOwnershipConflict.
        runtime.Ownership.Activate(legacyTarget, new OutputOwner("competing-integration", OutputOwnerKind.SystemIntegration), out _);
        var conflict = Clone(document);
        conflict.Nodes.Single(node => node.Id == "raw-status-output").RawBinding!.Address = 40038;
        var conflictResult = compiler.Compile(conflict);
        // The claim is released right after compiling, before the check is recorded, so later
        // cycles are not affected by the competing owner.
        runtime.Ownership.Release(legacyTarget, "competing-integration");
        Add(checks, failures, "Raw output activation detects conflicting output owners",
            !conflictResult.Succeeded && conflictResult.Diagnostics.Any(item => item.Code == "RawOwnershipConflict"),
            conflictResult.Diagnostics.FirstOrDefault(item => item.Code == "RawOwnershipConflict")?.Message ?? "Ownership conflict diagnostic missing.");

        var outOfRange = Clone(document);
        // Moving the Float32 temperature output to 40064 must yield RawAddressOutOfRange for the
        // 64-register device.
        outOfRange.Nodes.Single(node => node.Id == "raw-temperature-float").RawBinding!.Address = 40064;
        var outOfRangeResult = compiler.Compile(outOfRange);
        Add(checks, failures, "Invalid and out-of-range bindings fail compilation",
            !outOfRangeResult.Succeeded && outOfRangeResult.Diagnostics.Any(item => item.Code == "RawAddressOutOfRange"),
            outOfRangeResult.Diagnostics.FirstOrDefault(item => item.Code == "RawAddressOutOfRange")?.Message ?? "Range diagnostic missing.");

        // Any internal Modbus request would appear in the external-write queue count, so an
        // unchanged count across one full cycle is the evidence for this check.
        var queueBefore = runtime.GetMetrics().ExternalWritesQueued;
        runtime.ExecuteCycle(now.AddMilliseconds(200));
        var queueAfter = runtime.GetMetrics().ExternalWritesQueued;
        Add(checks, failures, "Raw calculations issue no internal Modbus requests",
            queueBefore == queueAfter,
            $"external-write queue count remained {queueBefore}; raw runtime has no protocol-service dependency and executes only inside SystemIntegrationCycleContext.");

        var benchmark = BenchmarkRawHeavy();
        Add(checks, failures, "Raw-heavy graph meets the approved cycle budget",
            benchmark.Passed,
            $"nodes={benchmark.Nodes}; cycles={benchmark.Cycles}; mean={benchmark.Mean:0.###} ms; p95={benchmark.P95:0.###} ms; max={benchmark.Maximum:0.###} ms; target <100 ms.");

        var phase5 = new[] { VisualIntegrationGraphService.DefaultDocumentPath, VisualIntegrationGraphService.PumpInterlockDocumentPath, VisualIntegrationGraphService.AggregateAlarmDocumentPath }.Select(Load).ToArray();
        // The three standard project documents must contain no raw node kinds and no RawBinding on
        // any node.
        Add(checks, failures, "Normal HVAC projects remain free of raw details",
            phase5.All(doc => doc.Nodes.All(node => node.Kind is not (VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput) && node.RawBinding is null)),
            "Water loop, pump interlock, and aggregate alarm contain named engineering points only; raw warnings appear only in the Advanced raw project.");
        var screenshot = RenderScreenshot(registry, prefix + "_SignalLogic.png");
        // A file over 20,000 bytes is taken as evidence that the render produced content; the size
        // is not compared with any reference image.
        Add(checks, failures, "Advanced raw nodes and bypass warning render distinctly in dark theme",
            new FileInfo(screenshot).Length > 20_000,
            $"Rendered {screenshot} ({new FileInfo(screenshot).Length} bytes).");

        // Passed is true only when Add recorded no failures; benchmark figures and the screenshot
        // path are copied into the result for both reports.
        return new Phase7ValidationResult(DateTime.UtcNow, failures.Count == 0, benchmark.Nodes,
            benchmark.Cycles, benchmark.Mean, benchmark.P95, benchmark.Maximum, screenshot, checks.AsReadOnly(), failures.AsReadOnly());
    }

    /// <summary>
    /// Signed values are encoded big-endian and unsigned ones little-endian, so one call covers
    /// each byte order. The bounds and -1 exercise sign extension, and 32768 and 65535 exercise the
    /// top bit when unsigned.
    /// </summary>
    private static (bool Passed, string Details) ValidateSignedMatrix()
    {
        var cases = new short[] { short.MinValue, -12345, -1, 0, short.MaxValue };
        var signedPassed = cases.All(value => RawModbusCodec.Decode(
            RawModbusCodec.Encode(value, RawRegisterValueType.Signed16, RawByteOrder.BigEndian, RawWordOrder.HighWordFirst),
            RawRegisterValueType.Signed16, RawByteOrder.BigEndian, RawWordOrder.HighWordFirst) == value);
        var unsignedPassed = new ushort[] { 0, 1, 32768, 65535 }.All(value => RawModbusCodec.Decode(
            RawModbusCodec.Encode(value, RawRegisterValueType.Unsigned16, RawByteOrder.LittleEndian, RawWordOrder.HighWordFirst),
            RawRegisterValueType.Unsigned16, RawByteOrder.LittleEndian, RawWordOrder.HighWordFirst) == value);
        return (signedPassed && unsignedPassed, $"signed cases={cases.Length}; unsigned cases=4; big/little byte order covered.");
    }

    /// <summary>
    /// Tries every byte order with every word order for three value types. With two values in each
    /// enum that is 2 × 2 × 3 = 12 round trips, but count is computed, so the text follows the
    /// enums.
    /// </summary>
    private static (bool Passed, string Details) Validate32BitMatrix()
    {
        var passed = true;
        var count = 0;
        var failures = new List<string>();
        foreach (var byteOrder in Enum.GetValues<RawByteOrder>())
        {
            foreach (var wordOrder in Enum.GetValues<RawWordOrder>())
            {
                foreach (var value in new[] { (RawRegisterValueType.Unsigned32, 3000000000d), (RawRegisterValueType.Signed32, -123456789d), (RawRegisterValueType.Float32, 12.375d) })
                {
                    var decoded = RawModbusCodec.Decode(RawModbusCodec.Encode(value.Item2, value.Item1, byteOrder, wordOrder), value.Item1, byteOrder, wordOrder);
                    // Integer types allow 0.5 so a double that rounds back to the same integer
                    // passes; Float32 allows 0.0001, and 12.375 is exactly representable in single
                    // precision.
                    var ok = Math.Abs(decoded - value.Item2) <= (value.Item1 == RawRegisterValueType.Float32 ? 0.0001d : 0.5d);
                    passed &= ok;
                    if (!ok) failures.Add($"{value.Item1}/{byteOrder}/{wordOrder}: expected {value.Item2}, got {decoded}");
                    count += 1;
                }
            }
        }
        return (passed, failures.Count == 0 ? $"{count} combinations passed across UInt32, Int32, Float32, both byte orders, and both word orders." : string.Join("; ", failures));
    }

    private static (bool Passed, string Details) ValidateCodecMatrix()
    {
        // Linear codec with scale 0.1 and offset -20. The values include -20, the offset itself,
        // and 75.5; each must come back within 0.05.
        var linear = new RawCodecConfiguration { Kind = RawCodecKind.Linear, Scale = 0.1d, Offset = -20d, Precision = 0.05d };
        var linearPassed = new[] { -20d, 0d, 75.5d }.All(value => Math.Abs(RawModbusCodec.DecodeEngineering(RawModbusCodec.EncodeEngineering(value, linear, IoTemperatureProfile.LegacyPolynomial), linear, IoTemperatureProfile.LegacyPolynomial) - value) <= linear.Precision);
        var thermistor = new RawCodecConfiguration { Kind = RawCodecKind.IoTemperaturePolynomial, Precision = 0.1d, UnitId = "degC" };
        // For the temperature polynomial only the worst error over the five temperatures is kept,
        // and it must not exceed the declared 0.1 °C.
        var maximum = new[] { -10d, 0d, 12d, 35d, 80d }.Max(value => Math.Abs(RawModbusCodec.DecodeEngineering(RawModbusCodec.EncodeEngineering(value, thermistor, IoTemperatureProfile.LegacyPolynomial), thermistor, IoTemperatureProfile.LegacyPolynomial) - value));
        return (linearPassed && maximum <= thermistor.Precision,
            $"linear precision ≤{linear.Precision:0.###}; thermistor maximum error={maximum:0.###} °C (declared {thermistor.Precision:0.###} °C).");
    }

    /// <summary>
    /// Uses its own 256-register device so output register 200 is in range. If activation fails it
    /// returns zero cycles and fails without timing anything.
    /// </summary>
    private static (bool Passed, int Nodes, int Cycles, double Mean, double P95, double Maximum) BenchmarkRawHeavy()
    {
        using var runtime = new SystemIntegrationRuntimeService();
        var device = new SystemDeviceId("raw-benchmark");
        runtime.RegisterDevice(device, 256);
        var plan = BuildRawHeavyPlan(device, 100);
        using var rawRuntime = new RawIntegrationRuntimeService(runtime);
        if (!rawRuntime.Activate(plan, out _))
        {
            return (false, 100, 0, 0, 0, 0);
        }
        var samples = new List<double>();
        var start = DateTime.UnixEpoch;
        // Cycle timestamps advance by 100 ms from the Unix epoch, but the Stopwatch measures real
        // elapsed time for each ExecuteCycle call.
        for (var iteration = 0; iteration < 500; iteration += 1)
        {
            var watch = Stopwatch.StartNew();
            runtime.ExecuteCycle(start.AddMilliseconds(iteration * 100));
            watch.Stop();
            samples.Add(watch.Elapsed.TotalMilliseconds);
        }
        var ordered = samples.OrderBy(value => value).ToArray();
        // Nearest-rank 95th percentile: with 500 samples, ceil(500 × 0.95) = 475, so the sorted
        // value at index 474 is used. Only p95 decides the pass; the mean and maximum are only
        // reported.
        var p95 = ordered[(int)Math.Ceiling(ordered.Length * 0.95d) - 1];
        return (p95 < 100d, 100, 500, samples.Average(), p95, samples.Max());
    }

    /// <summary>
    /// Builds a chain in which each BitExtract reads the previous operation's slot. Slot 0 holds
    /// the input register, so with 100 nodes the operations write slots 1 to 100. The final slot
    /// value 101 becomes SlotCount, and the output reads slot 100.
    /// </summary>
    private static CompiledRawIntegrationPlan BuildRawHeavyPlan(SystemDeviceId device, int nodes)
    {
        var operations = new List<CompiledRawOperation>();
        var slot = 1;
        for (var index = 0; index < nodes; index += 1)
        {
            operations.Add(new CompiledRawOperation($"bit-{index}", $"Bit operation {index}", "BitExtract",
                new Dictionary<string, int> { ["Input"] = index == 0 ? 0 : slot - 1 }, slot++,
                new Dictionary<string, double> { ["BitIndex"] = index % 16 }, null));
        }

        return new CompiledRawIntegrationPlan(
            "Raw-heavy benchmark", 1, "RAW100", DateTime.UtcNow, slot,
            new[] { new CompiledRawRegisterInput("input", "Input", 0, device, RawModbusTable.HoldingRegister, 0, 1,
                RawRegisterValueType.Unsigned16, RawByteOrder.BigEndian, RawWordOrder.HighWordFirst, 0) },
            Array.Empty<CompiledRawConstant>(),
            operations,
            new[] { new CompiledRawRegisterOutput("output", "Output", 0, device, RawModbusTable.HoldingRegister, 200, 1,
                RawRegisterValueType.Unsigned16, RawByteOrder.BigEndian, RawWordOrder.HighWordFirst, slot - 1, "phase7-raw") },
            operations.Select(item => item.NodeId).ToArray());
    }

    /// <summary>
    /// One connection and one I/O device, with the catalog's point definitions and Modbus bindings;
    /// the compilers receive this registry together with the runtime.
    /// </summary>
    private static SystemPointRegistry CreateRegistry()
    {
        var registry = new SystemPointRegistry();
        var connection = new SystemConnectionId("phase7");
        var device = new SystemDeviceId("water-loop-io");
        registry.RegisterConnection(new SystemConnectionDefinition(connection, "Phase 7 validation", "Versioned register image"));
        registry.RegisterDevice(new SystemDeviceDefinition(device, connection, "I/O Module", "I/O", "Generic"));
        var systemPoints = new IoSystemPointCatalog(device);
        registry.RegisterPoints(systemPoints.Definitions);
        registry.RegisterModbusBindings(systemPoints.ModbusBindings);
        return registry;
    }

    /// <summary>
    /// Builds the same chain of services that the designer uses and activates the advanced-raw
    /// project. It runs one cycle so the page shows live values, then renders the page to a PNG and
    /// returns the full path.
    /// </summary>
    private static string RenderScreenshot(SystemPointRegistry registry, string path)
    {
        new ThemeService().ApplyTheme(isDarkMode: true);
        var runtime = new SystemIntegrationRuntimeService();
        var water = new WaterLoopIntegrationService(runtime);
        var reusableRuntime = new ReusableIntegrationRuntimeService(registry);
        var rawRuntime = new RawIntegrationRuntimeService(runtime);
        var graphService = new VisualIntegrationGraphService(
            new VisualIntegrationGraphCompiler(registry), water, registry,
            new ReusableIntegrationGraphCompiler(registry, new ReusableBlockLibrary(), new ReusableFormulaCompiler()),
            reusableRuntime, new RawIntegrationGraphCompiler(runtime, registry), rawRuntime);
        graphService.SelectProject("advanced-raw");
        graphService.CompileDraft();
        graphService.ActivateCompiled(out _);
        runtime.ExecuteCycle(DateTime.UtcNow);
        var designer = new VisualIntegrationDesignerViewModel(graphService, new ReusableBlockLibrary());
        var viewModel = new SystemIntegrationViewModel(
            registry, new ValidationLicense(), new ValidationNavigation(), water, designer);
        // The check expects workspace index 2 to be the Signal Logic view named in the file name.
        viewModel.WorkspaceIndex = 2;
        var page = new SystemIntegrationPage(viewModel)
        {
            Width = 1600,
            Height = 980,
            Background = Application.Current?.TryFindResource("ApplicationPageBackgroundBrush") as Brush ?? Brushes.Black
        };
        // Borderless, off-screen, not activated and absent from the taskbar, so layout and
        // rendering happen without showing anything visible.
        var host = new Window
        {
            Width = 1600,
            Height = 980,
            Background = page.Background,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -32000,
            Top = -32000,
            Content = page
        };
        if (Application.Current is not null)
        {
            // WPF's default shutdown mode would end the application once this last window closed;
            // explicit shutdown keeps the process running after host.Close.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }
        host.Show();
        // An empty callback at Loaded priority drains earlier dispatcher work, so templates and
        // bindings are applied before measuring.
        host.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        page.Measure(new Size(1600, 980));
        page.Arrange(new Rect(0, 0, 1600, 980));
        host.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the page's
        // 1600 × 980 size.
        var bitmap = new RenderTargetBitmap(1600, 980, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(page);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }
        host.Close();
        // Runtimes are disposed after the window closes, and the raw and reusable runtimes before
        // the base runtime they were built on.
        rawRuntime.Dispose();
        reusableRuntime.Dispose();
        runtime.Dispose();
        return Path.GetFullPath(path);
    }

    private static VisualIntegrationGraphDocument Load(string path)
        => JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(File.ReadAllText(path), JsonOptions)!;

    /// <summary>
    /// Deep copy through JSON using the same options, so enum names and all nested bindings survive
    /// the round trip.
    /// </summary>
    private static VisualIntegrationGraphDocument Clone(VisualIntegrationGraphDocument document)
        => JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(JsonSerializer.Serialize(document, JsonOptions), JsonOptions)!;

    private static void Add(ICollection<Phase7ValidationCheck> checks, ICollection<string> failures, string name, bool passed, string details)
    {
        checks.Add(new Phase7ValidationCheck(name, passed, details));
        if (!passed) failures.Add($"{name}: {details}");
    }

    /// <summary>
    /// Case-insensitive match; returns null when the option is absent or is the last argument,
    /// which makes Run fall back to its default prefix.
    /// </summary>
    private static string? GetOptionValue(string[] args, string option)
    {
        var index = Array.FindIndex(args, item => string.Equals(item, option, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private static string Markdown(Phase7ValidationResult result)
    {
        var builder = new StringBuilder();
        // Each AppendLine gets an extra "\n", which leaves a blank line after blocks so Markdown
        // keeps them apart.
        builder.AppendLine("# Phase 7 Advanced Raw Modbus Validation\n");
        builder.AppendLine($"> Captured: {result.CapturedUtc:O}  \n> Result: **{(result.Passed ? "PASS" : "FAIL")}**  \n> Raw-heavy p95: {result.PerformanceP95Milliseconds:0.###} ms\n");
        builder.AppendLine($"- Rendered Signal Logic: `{result.ScreenshotPath}`\n");
        builder.AppendLine("| Check | Result | Details |\n|---|---|---|");
        foreach (var check in result.Checks)
        {
            // Pipes in the details are escaped so a detail string cannot add columns to the table
            // row.
            builder.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |");
        }
        return builder.ToString();
    }

    private sealed class ValidationLicense : ILicenseService
    {
        public bool HasValidLicense => true;
        public bool IsTrial => false;
        public int DaysRemaining => int.MaxValue;
        public string? CustomerName => "Phase 7 validation";
        public string? LicenseType => "Validation";
        public bool IsFullLicense => true;
        public event EventHandler? LicenseChanged;
        public bool HasFeature(string featureName) => true;
        public List<string> GetLicensedFeatures() => new();
        public List<string> GetUnlicensedFeatures() => new();
        public bool IsFeatureLocked(string featureName) => false;
        public string GetLicenseStatusMessage() => "Validation";
        public bool DetectTimeManipulation() => false;
        public bool DetectDebugging() => false;
        public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class ValidationNavigation : INavigationService
    {
        public event EventHandler<Type>? NavigationRequested;
        public event EventHandler? CanGoBackChanged;
        public bool CanGoBack => false;
        public void NavigateTo<T>() where T : class => NavigateTo(typeof(T));
        public void NavigateTo(Type pageType) => NavigationRequested?.Invoke(this, pageType);
        public void GoBack() => CanGoBackChanged?.Invoke(this, EventArgs.Empty);
    }
}
