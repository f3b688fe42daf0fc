/*
 * Runs a headless architecture validation and reports it as a result object and a Markdown table.
 * Validate builds a one-circuit plant topology, loads its canonical objects, signals and aliases
 * into a signal registry, and records each outcome through Add into the shared checks and failures
 * lists. It then compares against a two-circuit catalog and round-trips a project model through
 * JSON. It compiles a small temperature graph against the signals alone and exercises protocol
 * bind failures with real loopback sockets and synthesized exceptions. Last, it renders the
 * integration page offscreen to a PNG, which needs a WPF STA thread; Markdown formats the result
 * and GetOptionValue reads one command-line value.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views;

namespace TelteRex.Services;

public sealed partial class SystemArchitectureValidationCliService
{
    /// <summary>
    /// Used for both the serialize and deserialize halves of the round-trip in Validate, so enums
    /// travel as strings and property names match regardless of case on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Applies theme and language first so the page resolves its resources against them. It hosts
    /// the page in a borderless, unactivated window parked far offscreen, waits for the dispatcher,
    /// renders the page to a 1600x900 PNG, closes the window, and returns the absolute path that
    /// Validate checks.
    /// </summary>
    private static string RenderCommunicationScreenshot(string outputPath, SystemIntegrationViewModel viewModel)
    {
        var themeService = new ThemeService();
        themeService.ApplyTheme(true);
        var languageService = new LocalizationService();
        languageService.ApplyLanguage("EN");

        // Falls back to black when there is no current Application or the resource key is not
        // found, so the render never gets a null background.
        var background = Application.Current?.TryFindResource("ApplicationPageBackgroundBrush") as Brush
                         ?? Brushes.Black;

        // The view model is switched to workspace 4 and refreshed before the page is constructed,
        // so the page is built with that workspace already selected.
        viewModel.WorkspaceIndex = 4;
        viewModel.Refresh();
        var content = new SystemIntegrationPage(viewModel)
        {
            Width = 1600,
            Height = 900,
            Background = background
        };

        var window = new Window
        {
            Width = 1600,
            Height = 900,
            Background = background,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -32000,
            Top = -32000,
            Content = content
        };
        window.Show();
        // Invoking an empty delegate at Loaded priority blocks until queued work of higher
        // priority, such as data binding and render passes, has run. Without it the capture could
        // happen before bindings and layout settle.
        window.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        window.UpdateLayout();

        // The bitmap size equals the page size at 96 DPI, so one device-independent unit maps to
        // one pixel. The page content is rendered, not the window chrome.
        var bitmap = new RenderTargetBitmap(1600, 900, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file at the path.
        using (var stream = File.Create(outputPath))
            encoder.Save(stream);
        window.Close();
        return Path.GetFullPath(outputPath);
    }

    /// <summary>
    /// The single argument is both the circuit count and the number of the one compressor and the
    /// circuit it and the fan bank attach to. For example, Topology(2) yields circuits 1 and 2,
    /// compressor 2 on circuit 2, and fan bank 1 on circuit 2. A value of 0 gives an empty circuit
    /// list; a negative value makes Enumerable.Range throw.
    /// </summary>
    private static ProjectPlantTopologyDefinition Topology(int circuitNumber) => new()
    {
        CircuitCount = circuitNumber,
        Compressors = new List<ProjectPlantCompressorDefinition> { new()
        {
            Number = circuitNumber,
            StableDeviceId = $"compressor-{circuitNumber}",
            Model = "VTX1600",
            Refrigerant = "R134a",
            CircuitNumber = circuitNumber,
            EconomizerSlot = "None"
        } },
        Circuits = Enumerable.Range(1, circuitNumber).Select(number => new ProjectRefrigerantCircuitDefinition
        {
            Number = number,
            DisplayName = $"Refrigerant Circuit {number}"
        }).ToList(),
        FanBanks = new List<ProjectFanBankDefinition> { new()
        {
            Number = 1,
            DisplayName = "Condenser Fan Bank 1",
            CircuitNumber = circuitNumber,
            FanCount = 4,
            EquipmentDeviceIds = new List<string> { "fan-controller-1" }
        } },
        WaterConfirmation = new ProjectWaterConfirmationDefinition()
    };

    /// <summary>
    /// Graph of three nodes in a chain: the circuit 1 entering-water system point feeds port A of a
    /// Scale block with a Scale parameter of 1, whose Value feeds the output node bound to circuit
    /// 1 leaving water. Link node ids must match the node Id strings exactly.
    /// </summary>
    private static VisualIntegrationGraphDocument CanonicalTemperatureGraph() => new()
    {
        SchemaVersion = "8.1-system-signals",
        Name = "Canonical temperature bridge",
        Revision = 1,
        Nodes = new List<VisualGraphNode>
        {
            new() { Id = "system-entering-water", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = "Circuit 1 Entering Water Temperature", SystemPointId = PlantSystemSignalIds.CircuitEnteringWaterTemperature(1).Value },
            new() { Id = "identity-scale", Kind = VisualGraphNodeKind.Block, DisplayName = "Semantic identity", BlockType = "Scale", Parameters = new Dictionary<string,double>{["Scale"]=1} },
            new() { Id = "system-leaving-water", Kind = VisualGraphNodeKind.Output, DisplayName = "Circuit 1 Leaving Water Temperature", SystemPointId = PlantSystemSignalIds.CircuitLeavingWaterTemperature(1).Value }
        },
        Links = new List<VisualGraphLink>
        {
            new() { Id = "entering-to-scale", SourceNodeId = "system-entering-water", SourcePort = "Value", TargetNodeId = "identity-scale", TargetPort = "A" },
            new() { Id = "scale-to-leaving", SourceNodeId = "identity-scale", SourcePort = "Value", TargetNodeId = "system-leaving-water", TargetPort = "Value" }
        }
    };

    /// <summary>
    /// Flattens a snapshot into plain string ids for persistence, keeping the snapshot's order. The
    /// round-trip check depends on that order, because it compares the id sequences. A null
    /// LogicalRole becomes an empty string; a null ParentId stays null.
    /// </summary>
    private static ProjectSystemModelDefinition ProjectModel(SystemSignalSnapshot snapshot) => new()
    {
        Objects = snapshot.Objects.Select(item =>
            new ProjectSystemObjectDefinition
            {
                Id = item.Id.Value,
                DisplayName = item.DisplayName,
                Kind = item.Kind,
                ParentId = item.ParentId?.Value,
                Description = item.Description
            }).ToList(),
        Signals = snapshot.Signals.Select(item =>
            new ProjectSystemSignalDefinition
            {
                Id = item.Definition.Id.Value,
                OwnerId = item.Definition.OwnerId.Value,
                LogicalRole = item.Definition.LogicalRole ?? string.Empty,
                DisplayName = item.Definition.DisplayName,
                Kind = item.Definition.Kind,
                Category = item.Definition.Category,
                DataType = item.Definition.DataType,
                UnitId = item.Definition.EngineeringUnit.Id,
                UnitSymbol = item.Definition.EngineeringUnit.Symbol,
                Dimension = item.Definition.EngineeringUnit.Dimension,
                Access = item.Definition.Access,
                ProducerPolicy = item.Definition.ProducerPolicy,
                CommandPolicy = item.Definition.CommandPolicy,
                Description = item.Definition.Description
            }).ToList(),
        CompatibilityAliases = snapshot.CompatibilityAliases.Select(item =>
            new ProjectSystemSignalAliasDefinition
            {
                LegacyPointId = item.LegacyPointId.Value,
                SignalId = item.SignalId.Value,
                Direction = item.Direction,
                Description = item.Description
            }).ToList()
    };

    /// <summary>
    /// Converts a project-level map profile into the runtime profile through a fresh converter
    /// instance on each call.
    /// </summary>
    private static ProtocolMapProfileDefinition RuntimeProfile(ProjectProtocolMapProfileDefinition profile) =>
        new SystemIntegrationProjectPackageService.ProtocolConversions().ToProtocolMapProfile(profile);

    /// <summary>
    /// Runs in sequence on one transport: bind to a port another listener holds, retry after
    /// releasing it, attempt a conflicting replacement while that listener runs, bind over a port
    /// that is bound but not listening, then classify synthetic exceptions. Each later step relies
    /// on the transport state the earlier steps left.
    /// </summary>
    private static void ValidateProtocolBindFailures(
        ICollection<SystemArchitectureValidationCheck> checks,
        ICollection<string> failures)
    {
        CompiledProtocolProjectionPlan Plan(int listenPort)
        {
            var channel = new ProtocolChannelDefinition(
                new ProtocolChannelId("bind-failure-fixture"), "Bind failure fixture",
                ProtocolKind.ModbusTcp, ProtocolChannelMode.Server,
                new Dictionary<string,string>
                {
                    ["listenAddress"] = "127.0.0.1",
                    ["port"] = listenPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            var endpoint = new ProtocolEndpointDefinition(
                new ProtocolEndpointId("bind-failure-endpoint"), channel.Id,
                "Bind failure endpoint", 1, new ProtocolMapProfileId("bind-failure-map"), 0, 0);
            return new CompiledProtocolProjectionPlan(
                Guid.NewGuid().ToString("N"), DateTime.UtcNow,
                new[] { channel }, new[] { endpoint },
                Array.Empty<CompiledProtocolProjection>(),
                Array.Empty<CompiledProtocolProjection>());
        }

        // Using declarations dispose in reverse order, so the transport is disposed before the
        // protocol runtime and the communication service it was given.
        using var communication = new SystemIntegrationRuntimeService();
        using var protocolRuntime = new ProtocolProjectionRuntimeService(communication, new SystemSignalRegistry());
        using var transport = new ProtocolEndpointTransportService(communication, protocolRuntime);

        // Returns null when activation succeeds and the classified failure when the exception
        // carries one. Any other exception is rethrown, so an unexpected error stops the
        // validation instead of being recorded as a failed check.
        ProtocolTransportFailure? Attempt(CompiledProtocolProjectionPlan candidate)
        {
            try
            {
                transport.Activate(candidate);
                return null;
            }
            catch (Exception ex)
            {
                var failure = ProtocolTransportStartException.FindFailure(ex);
                if (failure is null)
                    throw;
                return failure;
            }
        }

        // Port 0 makes the OS choose a free loopback port, and exclusive address use keeps other
        // sockets from sharing it while this listener holds it.
        using var occupying = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0)
        {
            ExclusiveAddressUse = true
        };
        occupying.Start();
        var occupiedPort = ((System.Net.IPEndPoint)occupying.LocalEndpoint).Port;
        var blockedCandidate = Plan(occupiedPort);
        var bindFailure = Attempt(blockedCandidate);
        // Passes for either the in-use or the access-denied kind, with the matching Winsock codes
        // 10048 or 10013. The binding text must name the occupied port, the recovery text must
        // contain all three phrases, and no channel may be left running.
        Add(checks, failures,
            "An occupied TCP listener produces actionable activation guidance",
            bindFailure is { Kind: ProtocolTransportFailureKind.TcpAddressInUse or ProtocolTransportFailureKind.TcpAccessDenied }
            && bindFailure.Binding == "tcp:127.0.0.1:" + occupiedPort
            && bindFailure.SocketErrorCode is 10048 or 10013
            && bindFailure.Recovery.Contains("PLC/client", StringComparison.Ordinal)
            && bindFailure.Recovery.Contains("Automatic (0)", StringComparison.Ordinal)
            && bindFailure.Recovery.Contains("destination", StringComparison.Ordinal)
            && !transport.Snapshot.Channels.Any(item => item.IsRunning),
            bindFailure?.Summary ?? "No bind failure was reported.");

        // Releasing the listener frees the port, and the same plan is retried on it. The client
        // connects only when the retry succeeded, so a failed retry leaves Connected false and
        // fails the check.
        occupying.Stop();
        var retryFailure = Attempt(blockedCandidate);
        using var client = new System.Net.Sockets.TcpClient();
        if (retryFailure is null)
            client.Connect(System.Net.IPAddress.Loopback, occupiedPort);
        Add(checks, failures,
            "Releasing the port allows retry and a normal same-PC client connection",
            retryFailure is null
            && transport.Snapshot.Channels is { Count: 1 } restored && restored[0] is { IsRunning: true }
            && client.Connected
            && ((System.Net.IPEndPoint)client.Client.LocalEndPoint!).Port != occupiedPort,
            retryFailure?.Summary ?? $"Server={occupiedPort}; client local={client.Client.LocalEndPoint}.");

        // A second occupied port is used to request a replacement plan while the first plan runs.
        // The check expects the reported binding to name the new port, the active signature to
        // still be the first plan's, and the original port to still accept a connection.
        using var occupiedReplacement = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0)
        {
            ExclusiveAddressUse = true
        };
        occupiedReplacement.Start();
        var failedReplacement = Attempt(
            Plan(((System.Net.IPEndPoint)occupiedReplacement.LocalEndpoint).Port));
        using var outageProbe = new System.Net.Sockets.TcpClient();
        var originalResponds = false;
        // A refused connection raises SocketException, which leaves originalResponds false instead
        // of aborting the validation.
        try
        {
            outageProbe.Connect(System.Net.IPAddress.Loopback, occupiedPort);
            originalResponds = true;
        }
        catch (System.Net.Sockets.SocketException) { }
        Add(checks, failures,
            "A conflicting replacement preserves the original failure and restores the previous listener",
            failedReplacement?.Binding == "tcp:127.0.0.1:" + ((System.Net.IPEndPoint)occupiedReplacement.LocalEndpoint).Port
            && transport.Snapshot.ActiveSignature == blockedCandidate.Signature
            && originalResponds,
            failedReplacement?.Summary ?? "The replacement unexpectedly started.");
        // Deactivating first means the next attempt starts with no running listener, so any
        // conflict it reports comes from the bound socket alone.
        transport.Deactivate();
        using var sourcePortOwner = new System.Net.Sockets.Socket(
            System.Net.Sockets.AddressFamily.InterNetwork,
            System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp)
        {
            ExclusiveAddressUse = true
        };
        // The socket is bound but never listens, so it only reserves the port locally.
        sourcePortOwner.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        var sourcePortConflict = Attempt(
            Plan(((System.Net.IPEndPoint)sourcePortOwner.LocalEndPoint!).Port));
        Add(checks, failures,
            "A client reserving the server port locally is diagnosed even without a listening server",
            sourcePortConflict is { Kind: ProtocolTransportFailureKind.TcpAddressInUse or ProtocolTransportFailureKind.TcpAccessDenied },
            sourcePortConflict?.Summary ?? "The client source port was unexpectedly shared.");

        // Reuses the first plan's channel to obtain parsed settings. The failures below are built
        // directly from synthetic exceptions, so each classification can be checked without
        // producing that OS condition.
        var tcpChannel = blockedCandidate.Channels[0];
        ProtocolTransportSettingsParser.TryParse(tcpChannel, out var settings, out _);
        var deniedFailure = ProtocolTransportStartException.Create(
            tcpChannel, settings!, new System.Net.Sockets.SocketException(10013));
        var unavailableFailure = ProtocolTransportStartException.Create(
            tcpChannel, settings!, new System.Net.Sockets.SocketException(10049));
        var wrappedSocketFailure = ProtocolTransportStartException.Create(
            tcpChannel, settings!,
            new InvalidOperationException("wrapper", new System.Net.Sockets.SocketException(10048)));
        // Record with-copies switch the channel and settings to Modbus RTU on COM99 and leave the
        // TCP fixture unchanged.
        var serialChannel = tcpChannel with { Protocol = ProtocolKind.ModbusRtu };
        var serialSettings = settings! with { Protocol = ProtocolKind.ModbusRtu, SerialPortName = "COM99" };
        var serialFailure = ProtocolTransportStartException.Create(
            serialChannel, serialSettings, new IOException("Port unavailable"));

        Add(checks, failures,
            "Access denied does not falsely assert that another application owns the port",
            deniedFailure.Failure.Kind == ProtocolTransportFailureKind.TcpAccessDenied &&
            !deniedFailure.Failure.Summary.Contains("already in use", StringComparison.Ordinal) &&
            deniedFailure.Failure.Recovery.Contains("Windows port reservations", StringComparison.Ordinal),
            deniedFailure.Failure.Summary);
        Add(checks, failures,
            "An unavailable local IP gives network-adapter guidance",
            unavailableFailure.Failure.Kind == ProtocolTransportFailureKind.TcpAddressUnavailable &&
            unavailableFailure.Failure.Recovery.Contains("assigned to this PC", StringComparison.Ordinal) &&
            !unavailableFailure.Failure.Recovery.Contains("PLC/client", StringComparison.Ordinal),
            unavailableFailure.Failure.Summary);
        Add(checks, failures,
            "Wrapped socket failures retain their native error code",
            wrappedSocketFailure.Failure.Kind == ProtocolTransportFailureKind.TcpAddressInUse &&
            wrappedSocketFailure.Failure.SocketErrorCode == 10048,
            wrappedSocketFailure.Failure.TechnicalMessage);
        Add(checks, failures,
            "Serial failures give COM-port guidance without TCP advice",
            serialFailure.Failure.Kind == ProtocolTransportFailureKind.Serial &&
            serialFailure.Failure.Binding == "rtu:COM99" &&
            serialFailure.Failure.Recovery.Contains("COM port", StringComparison.Ordinal) &&
            !serialFailure.Failure.Recovery.Contains("TCP", StringComparison.Ordinal),
            serialFailure.Failure.Summary);
        // With the access-denied exception listed first in the aggregate, FindFailure must return
        // that first failure.
        Add(checks, failures,
            "A failed restoration retains the primary bind failure for the recovery UI",
            ProtocolTransportStartException.FindFailure(
                new AggregateException(deniedFailure, unavailableFailure)) == deniedFailure.Failure,
            "Both exception details remain available; recovery identifies the requested channel.");
    }

    /// <summary>
    /// Lets the OS pick a free loopback port, reads it, and stops the listener before returning, so
    /// no socket of this method still holds the port.
    /// </summary>
    private static int GetFreeTcpPort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try { return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Every check is recorded. A failing one is also appended to failures as "name: details", and
    /// Validate derives Passed from whether that list is empty.
    /// </summary>
    private static void Add(
        ICollection<SystemArchitectureValidationCheck> checks,
        ICollection<string> failures,
        string name,
        bool passed,
        string details)
    {
        checks.Add(new SystemArchitectureValidationCheck(name, passed, details));
        if (!passed)
            failures.Add(name + ": " + details);
    }

    /// <summary>
    /// Builds the canonical system catalog from a plant topology with no equipment registered,
    /// round-trips it through the project model, compiles the canonical temperature bridge against
    /// the system signals alone, checks protocol bind failures, then renders the communication
    /// workspace.
    /// </summary>
    private static SystemArchitectureValidationResult Validate(string screenshotPath)
    {
        var checks = new List<SystemArchitectureValidationCheck>();
        var failures = new List<string>();
        // The equipment registry stays empty for the whole run, which is what the first check and
        // the graph compilation rely on.
        var registry = new SystemPointRegistry();
        var signals = new SystemSignalRegistry();
        var one = Topology(1);
        // All three catalog parts come from the same one-circuit topology.
        signals.ReplaceCatalog(PlantSystemSignalCatalogService.BuildObjects(one), PlantSystemSignalCatalogService.BuildSignals(one),
            PlantSystemSignalCatalogService.BuildCompatibilityAliases(one));
        var snapshot = signals.CreateSnapshot();
        bool HasSignal(SystemSignalSnapshot catalog, SystemSignalId id) => catalog.Signals.Any(item => item.Definition.Id == id);
        Add(checks, failures, "The canonical catalog stands without any equipment",
            registry.CreateSnapshot().Devices.Count == 0 && snapshot.Objects.Count > 0
            && HasSignal(snapshot, PlantSystemSignalIds.CircuitEnteringWaterTemperature(1))
            && HasSignal(snapshot, PlantSystemSignalIds.CircuitLeavingWaterTemperature(1)),
            $"{snapshot.Objects.Count} objects, {snapshot.Signals.Count} signals, {snapshot.CompatibilityAliases.Count} aliases; no devices.");

        // The two-circuit signals are built but never loaded into the registry. The check requires
        // circuit 2 to appear there and to be absent from the one-circuit snapshot.
        var two = Topology(2);
        var twoCircuitSignals = PlantSystemSignalCatalogService.BuildSignals(two);
        Add(checks, failures, "A second circuit adds its own canonical signals",
            twoCircuitSignals.Any(item => item.Id == PlantSystemSignalIds.CircuitEnteringWaterTemperature(2))
            && !HasSignal(snapshot, PlantSystemSignalIds.CircuitEnteringWaterTemperature(2)),
            $"one circuit={snapshot.Signals.Count} signals; two circuits={twoCircuitSignals.Count} signals.");

        var model = ProjectModel(snapshot);
        // Serializes and deserializes with the same options. Object and signal ids are compared as
        // ordered sequences, while aliases are compared only by count.
        var reloaded = JsonSerializer.Deserialize<ProjectSystemModelDefinition>(JsonSerializer.Serialize(model, JsonOptions), JsonOptions)!;
        Add(checks, failures, "The project system model round-trips the catalog",
            reloaded.Objects.Select(item => item.Id).SequenceEqual(model.Objects.Select(item => item.Id))
            && reloaded.Signals.Select(item => item.Id).SequenceEqual(model.Signals.Select(item => item.Id))
            && reloaded.CompatibilityAliases.Count == model.CompatibilityAliases.Count,
            $"objects={reloaded.Objects.Count}; signals={reloaded.Signals.Count}; aliases={reloaded.CompatibilityAliases.Count}.");

        // The compiler gets the empty equipment registry and the signal registry, so success shows
        // that the graph's system points resolved from canonical signals alone. On failure the
        // diagnostics are joined into the details.
        var compiled = new ReusableIntegrationGraphCompiler(registry, new ReusableBlockLibrary(), new ReusableFormulaCompiler(), null, signals)
            .Compile(CanonicalTemperatureGraph());
        Add(checks, failures, "Signal Logic binds canonical signals without equipment points",
            compiled.Succeeded,
            compiled.Succeeded ? "Circuit 1 entering water feeds circuit 1 leaving water through a unit scale."
                : string.Join("; ", compiled.Diagnostics.Select(item => item.Code + ": " + item.Message)));

        ValidateProtocolBindFailures(checks, failures);

        // Disposed when Validate returns, after the screenshot has been taken.
        using var runtime = new SystemIntegrationRuntimeService();
        var viewModel = new SystemIntegrationViewModel(registry, new ValidationLicenseService(), new ValidationNavigationService(),
            new WaterLoopIntegrationService(runtime));
        string screenshot = RenderCommunicationScreenshot(screenshotPath, viewModel);
        // The 10,000-byte floor treats a very small PNG as a failed render.
        Add(checks, failures, "The communication workspace renders",
            File.Exists(screenshot) && new FileInfo(screenshot).Length > 10_000,
            $"{Path.GetFileName(screenshot)} ({new FileInfo(screenshot).Length:N0} bytes).");

        // The object and signal counts come from the one-circuit snapshot, not the two-circuit
        // build.
        return new SystemArchitectureValidationResult
        {
            CapturedUtc = DateTime.UtcNow,
            Passed = failures.Count == 0,
            ObjectCount = snapshot.Objects.Count,
            SignalCount = snapshot.Signals.Count,
            CommunicationScreenshotPath = screenshot,
            Checks = checks,
            Failures = failures
        };
    }

    /// <summary>
    /// Writes a heading, a quoted header with an ISO 8601 round-trip timestamp and PASS/FAIL,
    /// summary bullets, and one table row per check in recorded order.
    /// </summary>
    private static string Markdown(SystemArchitectureValidationResult result)
    {
        var document = new StringBuilder();
        document.AppendLine("# System / Equipment / Protocol Architecture Validation");
        document.AppendLine();
        document.AppendLine($"> Captured: {result.CapturedUtc:O}  ");
        document.AppendLine($"> Result: **{(result.Passed ? "PASS" : "FAIL")}**");
        document.AppendLine();
        document.AppendLine($"- Canonical catalog: {result.ObjectCount} objects, {result.SignalCount} signals");
        document.AppendLine("- Acceptance boundary: the semantic core runs without equipment; optional typed bindings inherit native equipment maps; protocol endpoints own separate register images");
        document.AppendLine($"- Communication workspace: `{result.CommunicationScreenshotPath}`");
        document.AppendLine();
        document.AppendLine("| Check | Result | Details |");
        document.AppendLine("|---|---|---|");
        foreach (var check in result.Checks)
        {
            // Pipes in the details are escaped so they do not split the table cell.
            document.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |");
        }
        return document.ToString();
    }

    /// <summary>
    /// Finds the first argument equal to the option, ignoring case, and returns the argument after
    /// it. For example, with ["--out", "a.png"] and "--out" it returns "a.png". It returns null
    /// when the option is absent or is the last argument, and returns the next argument even if
    /// that is another option.
    /// </summary>
    private static string? GetOptionValue(string[] args, string option)
    {
        var index = Array.FindIndex(args, item => string.Equals(item, option, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private sealed partial class ValidationLicenseService : ILicenseService
    {
        /// <summary>
        /// This stub reports a valid, full, non-trial license with no expiry.
        /// </summary>
        public bool HasValidLicense => true;

        public bool IsTrial => false;

        public int DaysRemaining => int.MaxValue;

        public string CustomerName => "Architecture validation";

        public string LicenseType => "Validation";

        public bool IsFullLicense => true;

        /// <summary>
        /// The add and remove accessors discard subscribers, so the event never fires.
        /// </summary>
        public event EventHandler? LicenseChanged { add { } remove { } }

        /// <summary>
        /// Grants every feature name, including an empty one.
        /// </summary>
        public bool HasFeature(string featureName)
        {
            return true;
        }

        /// <summary>
        /// Both feature lists are empty even though HasFeature grants everything, so callers that
        /// enumerate features see none.
        /// </summary>
        public List<string> GetLicensedFeatures()
        {
            return new();
        }

        public List<string> GetUnlicensedFeatures()
        {
            return new();
        }

        public bool IsFeatureLocked(string featureName)
        {
            return false;
        }

        public string GetLicenseStatusMessage()
        {
            return "Validation";
        }

        public bool DetectTimeManipulation()
        {
            return false;
        }

        /// <summary>
        /// Both detectors report nothing, so validation runs are never flagged.
        /// </summary>
        public bool DetectDebugging()
        {
            return false;
        }
    }
}
