/*
 * Writes a request trace through the internal evidence writer and imports a controller error log
 * beside it. The analysis service must then classify the controller error against nearby requests,
 * or count rejections from several units that fall close together.
 */
using FluentModbus;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The external-controller correlation --validate-modbus-synchronization checks, on its own (the
/// tool itself reaches WPF through ModbusWriteTimingViewModel): a request trace recorded through
/// the program's evidence writer, a controller log imported beside it, analysed as the tool does.
/// </summary>
public sealed class ModbusSynchronizationToolTests : IDisposable
{
    /// <summary>
    /// The controller error is at 9.990 s after the epoch, 10 ms before a clock second.
    /// </summary>
    private static readonly DateTime ErrorUtc = DateTime.UnixEpoch.AddSeconds(10).AddMilliseconds(-10);
    private readonly string _root = Directory.CreateTempSubdirectory("modbus-sync-tool-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Requests of the compressor server at the given milliseconds from ErrorUtc.</summary>
    private string Record(params (double Milliseconds, byte Unit, ModbusExceptionCode Result)[] requests)
    {
        // The evidence writer is internal, so it is created and driven through reflection.
        var writerType = typeof(PlantTestAnalysisService).Assembly.GetType("TelteRex.Services.PlantTestEvidenceWriter")!;
        // The last constructor argument is left null, so there is no capture context.
        using var writer = (IDisposable)Activator.CreateInstance(writerType,
            new PlantTestPlan { Id = "modbus-sync-test" }, "run-modbus-sync", _root, null)!;
        // Sequence numbers start at 1, and every record is a holding-register read of 85 registers
        // from 3899 with the given unit and result.
        var records = requests.Select((item, index) => new ModbusRequestDiagnosticRecord(index + 1, ErrorUtc.AddMilliseconds(item.Milliseconds),
            "compressor", ModbusConnectionType.Tcp, item.Unit, ModbusFunctionCode.ReadHoldingRegisters, 3899, 85, item.Result, 50, 1)).ToArray();
        writerType.GetMethod("WriteModbusRequests")!.Invoke(writer, [new ModbusRequestDiagnosticBatch(records, 0, records.Length), 1.0]);
        // Flushing before returning makes the trace readable before the writer is disposed.
        writerType.GetMethod("Flush")!.Invoke(writer, null);
        return (string)writerType.GetProperty("EvidenceDirectory")!.GetValue(writer)!;
    }

    [Fact]
    public void A_controller_error_counts_a_rejection_inside_the_window_though_an_acceptance_lies_nearer()
    {
        // An acceptance 15 ms before the error and a rejection 25 ms after it.
        var directory = Record((-15, 1, ModbusExceptionCode.OK), (25, 1, ModbusExceptionCode.ServerDeviceFailure));
        var log = Path.Combine(_root, "controller.csv");
        // The error counter goes from 0 to 1 at ErrorUtc, which marks the controller error there.
        File.WriteAllLines(log, ["Date Time,Read Errors-1", $"{ErrorUtc.AddSeconds(-3):O},0", $"{ErrorUtc:O},1"]);
        using var services = ToolServices.Create();
        services.GetRequiredService<ExternalControllerModbusLogService>().Import(directory, log);

        var summary = services.GetRequiredService<PlantTestAnalysisService>().Analyze(directory);

        var correlation = Assert.Single(summary.ExternalControllerCorrelations);
        Assert.Equal("Simulator rejection", correlation.Classification);
        // The rejection is matched at +25 ms even though the acceptance at −15 ms is nearer.
        Assert.Equal(25, correlation.RequestOffsetMilliseconds!.Value, 6);
        // One controller error matched to a rejection fails acceptance.
        Assert.Equal(PlantTestModbusAcceptanceState.Fail, summary.ExternalControllerAcceptance.State);
    }

    [Fact]
    public void Rejections_of_several_units_within_one_second_are_synchronized_across_a_clock_second()
    {
        // Rejections at 9.985 s, 10.015 s and 11.190 s for units 1, 2 and 3.
        var directory = Record((-5, 1, ModbusExceptionCode.ServerDeviceFailure), (25, 2, ModbusExceptionCode.ServerDeviceFailure),
            (1200, 3, ModbusExceptionCode.ServerDeviceFailure));

        var summary = new PlantTestAnalysisService().Analyze(directory);

        // Units 1 and 2 are 30 ms apart across the 10 s boundary, so they count as synchronized.
        // Unit 3 comes 1205 ms after unit 1 and is left out.
        Assert.Equal(2, Assert.Single(summary.Findings, item => item.Code == "CompressorModbusSynchronizedRejections").ObservedValue);
    }
}
