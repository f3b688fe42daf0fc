/*
 * Each test builds the registry, the integration runtime and the graph compilers directly,
 * publishes point values with a Simulation source and reads results back through TryGetState. This
 * lets each compiler or runtime rule be checked without the screens. The aggregate-alarm graph is
 * loaded from its document path with case-insensitive property names and enums read as their
 * names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

/// <summary>
/// Rules the Phase 6 and Phase 7 validation tools check, which cannot run here as they end in a
/// WPF screenshot.
/// </summary>
public class SignalLogicTests
{
    [Fact]
    public void Signed32_registers_decode_without_float_rounding()
    {
        // 123456789 is larger than 2^24 (16777216), so a float cannot hold it exactly. Comparing
        // the decode with the exact double would catch any step that passed through float. The
        // value spans two registers, with little-endian bytes and the low word first.
        var words = RawModbusCodec.Encode(-123456789, RawRegisterValueType.Signed32, RawByteOrder.LittleEndian, RawWordOrder.LowWordFirst);
        Assert.Equal(-123456789d, RawModbusCodec.Decode(words, RawRegisterValueType.Signed32, RawByteOrder.LittleEndian, RawWordOrder.LowWordFirst));
    }

    [Fact]
    public void The_aggregate_alarm_holds_for_its_off_delay_and_stays_off_after_a_reset()
    {
        var registry = new SystemPointRegistry();
        using var runtime = new SystemIntegrationRuntimeService();
        // The service instance is discarded; only the work its constructor does on the registry
        // and runtime is needed.
        _ = new SystemPointFoundationService(registry, runtime);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        var document = JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(File.ReadAllText(VisualIntegrationGraphService.AggregateAlarmDocumentPath), options)!;
        var compiled = new ReusableIntegrationGraphCompiler(registry, new ReusableBlockLibrary(), new ReusableFormulaCompiler()).Compile(document);
        using var signalLogic = new ReusableIntegrationRuntimeService(registry);
        var io = new SystemDeviceId("water-loop-io");
        // Returns false when point DigitalInput5 is missing as well as when it holds anything
        // other than true.
        bool Alarm() => registry.TryGetState(new SystemPointId("water-loop-io/points/DigitalInput5"), out var state) && state.Value is true;

        // DigitalInput3 on and DigitalInput4 off are published before activation, so the alarm is
        // already on when the plan activates.
        registry.PublishDeviceValues(io, new Dictionary<string, object> { ["DigitalInput3"] = true, ["DigitalInput4"] = false }, SystemPointValueSource.Simulation, "Test");
        signalLogic.Activate(compiled.Plan!);
        // Later evaluations are timed from the activation timestamp, so the off-delay is measured
        // in simulated seconds, not wall-clock time.
        var activation = signalLogic.Snapshot.SimulationTimestampUtc!.Value;
        Assert.True(Alarm());
        // With DigitalInput3 cleared, the alarm still holds at 4 s and is off by 6 s, so the
        // document's off-delay is more than 4 s and no more than 6 s.
        registry.PublishDeviceValues(io, new Dictionary<string, object> { ["DigitalInput3"] = false }, SystemPointValueSource.Simulation, "Test");
        signalLogic.Evaluate(activation.AddSeconds(4));
        Assert.True(Alarm());
        signalLogic.Evaluate(activation.AddSeconds(6));
        Assert.False(Alarm());
        // After ResetState, with DigitalInput3 still off, the evaluation at 7 s must not turn the
        // alarm back on.
        signalLogic.ResetState();
        signalLogic.Evaluate(activation.AddSeconds(7));
        Assert.False(Alarm());
    }

    [Fact]
    public void A_formula_that_divides_by_zero_only_when_all_inputs_are_one_compiles()
    {
        // The divisor A − C is zero only when A equals C, so compiling must not reject the
        // formula. With A=3, B=1 and C=2 it gives (3−1)/(3−2) = 2.
        var formula = new ReusableFormulaCompiler().Compile("(A - B) / (A - C)", ["A", "B", "C"]);

        Assert.Equal(2d, formula.Evaluate(new Dictionary<string, double> { ["A"] = 3, ["B"] = 1, ["C"] = 2 }));
    }

    [Fact]
    public void A_raw_operation_typed_in_lower_case_is_still_checked_for_its_codec()
    {
        var registry = new SystemPointRegistry();
        using var runtime = new SystemIntegrationRuntimeService();
        // The node carries a block type in lower case and no codec settings. MissingRawCodec can
        // only be reported if the block type is matched without regard to case.
        var document = new VisualIntegrationGraphDocument { Nodes = [new() { Id = "decode", DisplayName = "Decode", Kind = VisualGraphNodeKind.Block, BlockType = "rawtoengineering" }] };

        var result = new RawIntegrationGraphCompiler(runtime, registry).Compile(document);

        Assert.Contains(result.Diagnostics, item => item.Code == "MissingRawCodec");
    }

    [Fact]
    public void A_deactivated_manual_plan_is_no_longer_active()
    {
        var registry = new SystemPointRegistry();
        using var runtime = new SystemIntegrationRuntimeService();
        _ = new SystemPointFoundationService(registry, runtime);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        var document = JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(File.ReadAllText(VisualIntegrationGraphService.AggregateAlarmDocumentPath), options)!;
        var compiled = new ReusableIntegrationGraphCompiler(registry, new ReusableBlockLibrary(), new ReusableFormulaCompiler()).Compile(document);
        using var signalLogic = new ReusableIntegrationRuntimeService(registry);

        signalLogic.Activate(compiled.Plan!);
        // Activating first means the null result comes from Deactivate clearing a real plan, not
        // from a plan never having been set.
        signalLogic.Deactivate();

        Assert.Null(signalLogic.CaptureActivePlan());
    }

    [Fact]
    public void Lead_lag_uses_the_lag_input_while_the_lead_input_is_invalid()
    {
        var registry = new SystemPointRegistry();
        using var runtime = new SystemIntegrationRuntimeService();
        _ = new SystemPointFoundationService(registry, runtime);
        var document = new VisualIntegrationGraphDocument
        {
            Nodes =
            [
                new() { Id = "lead", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = "Lead", SystemPointId = "water-loop-io/points/EnteringWaterTemperature" },
                new() { Id = "lag", Kind = VisualGraphNodeKind.SystemPoint, DisplayName = "Lag", SystemPointId = "water-loop-io/points/LeavingWaterTemperature" },
                new() { Id = "select", Kind = VisualGraphNodeKind.Block, DisplayName = "Lead / Lag", BlockType = "LeadLag" },
                new() { Id = "out", Kind = VisualGraphNodeKind.Output, DisplayName = "Out", SystemPointId = "water-loop-io/points/AmbientTemperature" }
            ],
            Links =
            [
                new() { Id = "l1", SourceNodeId = "lead", SourcePort = "Value", TargetNodeId = "select", TargetPort = "Lead" },
                new() { Id = "l2", SourceNodeId = "lag", SourcePort = "Value", TargetNodeId = "select", TargetPort = "Lag" },
                new() { Id = "l3", SourceNodeId = "select", SourcePort = "Value", TargetNodeId = "out", TargetPort = "Value" }
            ]
        };
        var compiled = new ReusableIntegrationGraphCompiler(registry, new ReusableBlockLibrary(), new ReusableFormulaCompiler()).Compile(document);
        using var signalLogic = new ReusableIntegrationRuntimeService(registry);
        var io = new SystemDeviceId("water-loop-io");

        // The lead value 12.0 is published with Invalid quality, while the lag value 7.0 is
        // published with no quality argument.
        registry.PublishDeviceValues(io, new Dictionary<string, object> { ["EnteringWaterTemperature"] = 12.0 }, SystemPointValueSource.Simulation, "Test", SystemPointQuality.Invalid);
        registry.PublishDeviceValues(io, new Dictionary<string, object> { ["LeavingWaterTemperature"] = 7.0 }, SystemPointValueSource.Simulation, "Test");
        // No Evaluate call follows, so the output state asserted below comes from activation
        // alone: the lag's 7.0 with Good quality.
        signalLogic.Activate(compiled.Plan!);

        Assert.True(registry.TryGetState(new SystemPointId("water-loop-io/points/AmbientTemperature"), out var state));
        Assert.Equal(SystemPointQuality.Good, state.Quality);
        Assert.Equal(7.0, Convert.ToDouble(state.Value));
    }

    [Fact]
    public void A_single_cycle_publishes_its_committed_snapshot()
    {
        using var runtime = new SystemIntegrationRuntimeService();
        var published = 0;
        runtime.SnapshotPublished += (_, _) => published++;

        // Exactly one cycle must raise SnapshotPublished exactly once, neither skipping the event
        // nor raising it twice.
        runtime.ExecuteCycle(DateTime.UtcNow);

        Assert.Equal(1, published);
    }
}
