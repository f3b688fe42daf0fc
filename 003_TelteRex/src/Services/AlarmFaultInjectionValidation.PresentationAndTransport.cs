/*
 * Exercises alarm and fault injection end to end and reports each assertion through the check
 * callback as a description and a pass flag. It first feeds fixture drafts and event states into
 * the process view model, the signal catalog, topology JSON, the tuning run policy and the PDF
 * report. It then drives a live loopback Modbus TCP server whose requests pass through the shared
 * injection bus. Rendered panels, the PDF and transport evidence are written into the given
 * directory. The transport checks depend on their order, because each bus.Update replaces the
 * active policy before the next request.
 */
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FluentModbus;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
private static void ValidateScope7Presentation(Action<string, bool> check, string directory, EquipmentPowerProfile[] profiles)
{
    // Three repetitions ten seconds apart from a two-second start give event starts of 2, 12 and
    // 22 seconds.
    var repeating = new AlarmFaultInjectionDraft
    {
        Id = "repeat",
        TargetName = "Compressor 1",
        StartSeconds = 2,
        Kind = AlarmFaultInjectionKind.CommunicationLoss,
        TransitionInSeconds = 0,
        ReturnSeconds = 0,
        HoldSeconds = 1,
        RecoveryObservationSeconds = 2,
        RepeatCount = 3,
        RepeatIntervalSeconds = 10
    };
    var process = new PlantTestProcessViewModel(() => true, null);
    // Four rows are expected, one design-load phase plus three repetitions, with the last starting
    // at 2 + 2 × 10 = 22.
    process.Update(PlantTestRunnerSnapshot.Empty,
        [new("load", "Design load", 60, 100, 100)],
        [repeating]);
    check("Planned process expands every seeded repetition into a distinct event",
        process.Rows.Count == 4 && process.Rows.Last().Start == 22);
    // The first event has passed and released at 3.2 s, the second is active at elapsed 12.5 s,
    // and the third has not started.
    var events = new CoordinatedInjectionEventState[]
    {
        new("repeat/0", "Compressor 1", "CommunicationLoss", 2, 5, "Completed",
            "Independent response recovered", InjectionVerdict.Passed, 2.1, 3.2, null),
        new("repeat/1", "Compressor 1", "CommunicationLoss", 12, 15, "Active",
            "Waiting for observed response", InjectionVerdict.NotExercised, 12.3, null, null),
        new("repeat/2", "Compressor 1", "CommunicationLoss", 22, 25, "Upcoming",
            "", InjectionVerdict.NotExercised, null, null, null)
    };
    // The planned phase and draft lists are empty, so the rows checked next come from this running
    // snapshot; row 0 is the load phase and row 1 is event repeat/0.
    process.Update(PlantTestRunnerSnapshot.Empty with
    {
        RunId = "scope7-process",
        PlanName = "Fault sequence",
        State = PlantTestRunState.Running,
        ElapsedSeconds = 12.5,
        ProcessPhases = [new("load", "Design load", 60, 100, 100)],
        InjectionEvents = events
    }, [], []);
    check("Actual process retains independent boundaries and criterion verdicts",
        process.Rows[1].State == PlantTestProcessState.Passed
        && process.Rows[1].ActualRelease == 3.2 && process.Rows[2].State == PlantTestProcessState.Active);
    RenderElement(new PlantTestProcessPanel { DataContext = process }, directory,
        "scope7-planned-actual-process-en-dark", 580, 920);

    // Ordinal comparison makes the signal IDs match exactly and case-sensitively.
    var signalIds = PlantTestKeyedSignalCatalog.Build(new ProjectPlantTopologyDefinition())
        .Select(id => id.Value).ToHashSet(StringComparer.Ordinal);
    check("Power flag and grid/backup observations are in canonical Plant Test evidence",
        signalIds.Contains("system/plant/power-interruption")
            && signalIds.Contains("system/plant/grid-input")
            && signalIds.Contains("system/plant/backup-input"));

    var topology = new ProjectPlantTopologyDefinition { PowerProfiles = profiles.ToList() };
    // Serializes and deserializes the topology, then compares the profiles element by element
    // against the originals.
    var loaded = JsonSerializer.Deserialize<ProjectPlantTopologyDefinition>(JsonSerializer.Serialize(topology));
    check("Portable topology round-trip retains finite backup and upstream dependency settings",
        loaded!.PowerProfiles.SequenceEqual(profiles));
    // Copies the first profile with a null upstream adapter; a non-empty result array counts as
    // the rejection.
    var malformed = new[] { profiles[0] with { UpstreamAdapterId = null } };
    check("Malformed null dependency is rejected without crashing",
        PlantInjectionSchedule.ValidateProfiles(malformed).Length > 0);

    // Non-empty injection events mark this summary as a fault run, which both policies must
    // refuse.
    var faultRun = new PlantTestEvidenceRunSummary
    {
        Compatibility = PlantTestEvidenceCompatibility.ReplayCompatible,
        IntegrationPlanSignature = "fixture",
        InjectionEvents = events.ToList()
    };
    check("Intentional fault runs cannot become normal-operation calibration or validation sources",
        !PlantTestTuningRunSetPolicy.EvaluateCalibration(faultRun).Compatible
        && !PlantTestTuningRunSetPolicy.EvaluateValidation(new PlantTestEvidenceRunSummary(), faultRun).Compatible);

    // Seven copies of the first event with distinct IDs and targets are enough to spread injection
    // results over more than one report page.
    var reportEvents = Enumerable.Range(1, 7)
        .Select(i => events[0] with { Id = "report-" + i, Target = "Equipment " + i })
        .ToList();
    var pdf = new PlantTestReportService().SavePdf(new PlantTestPlan { Name = "Injection report pagination fixture" },
        new PlantTestRunResult { EvidenceDirectory = directory, InjectionResults = reportEvents },
        Path.Combine(directory, "scope7-injection-report.pdf"));
    var pdfText = File.ReadAllText(pdf);
    // Splitting into three parts means the injection section heading appears exactly twice in the
    // file text.
    check("Plant Test PDF preserves all event verdicts across dedicated injection pages",
        pdfText.Contains("Equipment 1") && pdfText.Contains("Equipment 7")
        && pdfText.Split("Alarm / Fault Injection", StringSplitOptions.None).Length == 3);
}
/// <summary>
/// Runs one simulation cycle at 80.0 through the Invoke helper, then applies injected power; passes
/// only when output drops to zero in the POWER_INTERRUPTING state.
/// </summary>
private static bool VerifyInjectedCycle(CompressorInstanceViewModel c)
{
    Invoke(c, "RunFormulaSimulationCycle", 80.0); c.ApplyInjectedOperatingPower();
    return c.ActualPower == 0 && c.CurrentStateName == "POWER_INTERRUPTING";
}
private static void ValidateInjectionTransport(Action<string, bool> check, string directory,
    AlarmFaultInjectionDraft definition)
{
    // The bus is shared process-wide, so Update(null) clears any policy left from earlier use
    // before traffic starts.
    var bus = PlantFaultInjectionBus.Shared;
    using LoopbackClients? clients = new();
    using var server = new ModbusTcpServer();
    server.AddUnit(1); server.AddUnit(2);
    // Each unit number is mapped to a target name, so unit 1 is matched as "compressor-1".
    server.RequestInterception = (unit, function, address, count) =>
        bus.Intercept($"compressor-{unit}", unit, function, address, count);
    server.Start(clients, true);
    int transaction = 0;
    bus.Update(null);
    byte[] modbusRequest(byte unit, byte function, ushort valueOrQuantity)
    {
        // Builds a 12-byte request: transaction ID in bytes 0–1, a zero protocol ID, length 6
        // covering unit, function and four data bytes, then unit and function. The register
        // address is left at 0, and the value or quantity goes in bytes 10–11.
        var frame = new byte[12];
        frame[0] = (byte)((++transaction >> 8) & 255); frame[1] = (byte)transaction;
        frame[4] = 0; frame[5] = 6;
        frame[6] = unit; frame[7] = function;
        frame[10] = (byte)((valueOrQuantity >> 8) & 255); frame[11] = (byte)valueOrQuantity;
        return frame;
    }
    // Opens a new connection for each call and reads the 6-byte header, whose byte 5 gives the
    // body length from the unit byte on. A read timeout surfaces as IOException and becomes null,
    // which is how lost replies are detected.
    byte[]? request(byte unit, byte function, ushort valueOrQuantity, int timeout)
    {
        using var tcp = new System.Net.Sockets.TcpClient();
        tcp.Connect(IPAddress.Loopback, clients!.Port);
        var stream = tcp.GetStream(); stream.ReadTimeout = timeout;
        stream.Write(modbusRequest(unit, function, valueOrQuantity));
        try
        {
            var response = new byte[6]; stream.ReadExactly(response, 0, response.Length);
            var body = new byte[response[5]]; stream.ReadExactly(body, 0, body.Length);
            return body;
        }
        catch (IOException)
        {
            return null;
        }
    }
    // A write echo is 6 body bytes; a one-register read is unit, function, byte count and two data
    // bytes, so the last byte holds the low byte 42.
    check("Loopback TCP normal writes and reads retain protocol behavior",
        request(1, 6, 42, 300) is { Length: 6 }
        && request(1, 3, 1, 300) is { } before && before[^1] == 42);
    bus.Update(definition);
    check("Individual unit loss produces a real client timeout", request(1, 3, 1, 300) == null);
    check("Unit loss leaves another unit on the same server reachable",
        request(2, 6, 73, 300) is { Length: 6 } && request(2, 3, 1, 300) is { } other && other[^1] == 73);
    // The write of 99 is dropped, so the read after clearing the policy still shows 42.
    check("Discarded write produces no acknowledgement", request(1, 6, 99, 300) == null);
    bus.Update(null);
    check("Discarded write leaves actual server register unchanged",
        request(1, 3, 1, 300) is { } unchanged && unchanged[^1] == 42);
    // This time the write of 88 is applied but its reply is suppressed, so the later read returns
    // 88.
    bus.Update(definition with { WriteLossMode = InjectionWriteLossMode.ExecuteWithoutAcknowledgement });
    check("Execute-without-acknowledgement writes still time out externally",
        request(1, 6, 88, 300) == null);
    bus.Update(null);
    check("Lost write acknowledgement retains the actual applied register",
        request(1, 3, 1, 300) is { } executed && executed[^1] == 88);
    bus.Update(definition with { Kind = AlarmFaultInjectionKind.CommunicationDisturbance,
        ResponseLossPercent = 0, ResponseDelayMilliseconds = 400 });
    // Sends a delayed read on its own connection without waiting, then checks that unit 2 still
    // answers within 300 ms.
    using (var tcp = new System.Net.Sockets.TcpClient())
    {
        tcp.Connect(IPAddress.Loopback, clients!.Port);
        var stream = tcp.GetStream(); stream.ReadTimeout = 1200;
        stream.Write(modbusRequest(1,3,1));
        var watch = Stopwatch.StartNew();
        check("Delayed unit does not hold the server lock or block its neighbor",
            request(2,3,1,300) != null && watch.ElapsedMilliseconds < 300);
        // The delayed reply must arrive at least 350 ms after the send and carry the 88 written
        // earlier.
        var header=new byte[6];stream.ReadExactly(header,0,6);var body=new byte[header[5]];
        stream.ReadExactly(body,0,body.Length);
        check("Delayed reply reaches the external client after configured delay",
            watch.ElapsedMilliseconds >= 350 && body[^1] == 88);
    }
    bus.Update(definition with { Kind = AlarmFaultInjectionKind.CommunicationDisturbance,
        ResponseLossPercent = 0, ResponseDelayMilliseconds = 0, ResponseExceptionCode = 6 });
    // An exception reply sets the function's high bit, 0x03 becomes 0x83, followed by code 6; unit
    // 2 still answers with plain function 3.
    check("Scoped Modbus exception is visible on the wire",
        request(1,3,1,300) is { } exceptionFrame && exceptionFrame[1] == 0x83 && exceptionFrame[2] == 6
        && request(2,3,1,300)![1] == 3);
    bus.Update(null);
    check("Policy release restores communication without restarting shared listener",
        request(1, 3, 1, 300) is not null && request(2, 3, 1, 300) is not null);
    // Each intercepted request leaves a disposition, and all three injected behaviors must appear
    // among them.
    var transport = bus.TransportEvidence.ToArray();
    check("Evidence distinguishes intended effects from completed writes and sent replies",
        transport.Any(e => e.Disposition == "WriteExecutedReplySuppressed")
        && transport.Any(e => e.Disposition == "DelayedReplySent")
        && transport.Any(e => e.Disposition == "RequestDiscarded"));
    // Writes one serialized evidence record per line in JSON Lines form.
    File.WriteAllLines(Path.Combine(directory, "scope7-loopback-transport.jsonl"),
        transport.Select(e => JsonSerializer.Serialize(e)));
}
}
