/*
 * Runs a compiled reusable logic graph as a system integration node. Each cycle, Execute gives the
 * engine callbacks that read inputs from commissioning overrides, versioned device register
 * images, the point registry or canonical system signals. Other callbacks write outputs as masked
 * register writes or as signal publications. One lock guards the engine, so execution, pause,
 * resume, single-step, reset and state capture never overlap. Reads that cannot be served return 0
 * with Disabled or Invalid quality and an explanatory message instead of throwing, while rejected
 * masked writes and refused signal publications throw InvalidOperationException.
 */
using System.Globalization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Implements both the per-cycle node contract and the resettable contract by forwarding to one
/// engine under _syncRoot.
/// </summary>
internal sealed class ReusableIntegrationRuntimeNode : ISystemIntegrationNode, IResettableSystemIntegrationNode
{
    /// <summary>
    /// Guards every engine call in this class except the Plan getter, so a control call such as
    /// Pause or ResetState waits until a running Execute cycle has finished.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Built with PlantFaultInjectionBus.Shared and activated exactly once, in the constructor,
    /// with the given plan.
    /// </summary>
    private readonly ReusableGraphExecutionEngine _engine = new(PlantFaultInjectionBus.Shared);
    private readonly SystemPointRegistry _registry;
    private readonly SystemSignalRegistry _systemSignals;
    /// <summary>
    /// Checked first in ReadPoint, so an entry for a point id wins over both the device image and
    /// the registry.
    /// </summary>
    private readonly SignalLogicCommissioningOverrideStore _commissioningOverrides;
    /// <summary>
    /// Identifies this node when staging masked register writes and publishing signals, and is the
    /// owner compared in supersession checks.
    /// </summary>
    private readonly OutputOwner _owner;

    public ReusableIntegrationRuntimeNode(
        CompiledReusableGraphPlan plan,
        SystemPointRegistry registry,
        SystemSignalRegistry systemSignals,
        SignalLogicCommissioningOverrideStore commissioningOverrides,
        OutputOwner owner,
        bool preserveCompatibleState)
    {
        _registry = registry;
        _systemSignals = systemSignals;
        _commissioningOverrides = commissioningOverrides;
        _owner = owner;
        // Activation runs in the constructor, so the engine holds this plan before any Execute or
        // control call reaches it; preserveCompatibleState is forwarded unchanged.
        _engine.Activate(plan, preserveCompatibleState);
    }

    public string Id => "reusable-system-integration-plan";

    public CompiledReusableGraphPlan Plan => _engine.Plan;

    public ReusableGraphRuntimeSnapshot Snapshot
    {
        get { lock (_syncRoot) return _engine.Snapshot; }
    }

    public IReadOnlyDictionary<string, ReusableNodeStateSnapshot> CaptureState()
    {
        lock (_syncRoot) return _engine.CaptureState();
    }

    public void Pause() { lock (_syncRoot) _engine.Pause(); }

    public void Resume() { lock (_syncRoot) _engine.Resume(); }

    public bool SingleStep() { lock (_syncRoot) return _engine.SingleStep(); }

    public void ResetState(DateTime simulationTimestampUtc)
    {
        // The reset takes the same lock as Execute, so it never lands in the middle of a cycle.
        lock (_syncRoot) _engine.ResetState();
    }

    public void Execute(SystemIntegrationCycleContext context)
    {
        lock (_syncRoot)
        {
            // Created fresh for each cycle, so staged words never carry over to the next cycle.
            // Within a cycle, a later write to the same register starts from the word staged here.
            var stagedWords = new Dictionary<RegisterTarget, ushort>();
            // The engine pulls inputs and pushes outputs through these callbacks, all bound to
            // this cycle's context and timestamp; the write callbacks return short text describing
            // where the value went.
            _engine.Execute(
                context.SimulationTimestampUtc,
                input => ReadPoint(context, input),
                input => ReadRaw(context, input),
                ReadSystemSignal,
                (output, value) => WritePoint(context, output, value, stagedWords),
                (output, value) => PublishSystemSignal(output, value, context.SimulationTimestampUtc));
        }
    }

    private ReusablePointReadResult ReadPoint(
        SystemIntegrationCycleContext context,
        CompiledReusablePointInput input)
    {
        // Priority order is commissioning override, then a register-mapped point decoded from the
        // device image, then the point registry.
        if (_commissioningOverrides.TryGet(input.PointId, out var commissioningOverride))
        {
            return ReadCommissioningOverride(input, commissioningOverride);
        }

        // A register target alone is not enough; without an encoding the point falls through to
        // the registry read.
        if (input.RegisterTarget.HasValue && !string.IsNullOrWhiteSpace(input.RegisterEncoding))
        {
            var target = input.RegisterTarget.Value;
            // A missing image and one with SystemVersion 0 are treated alike: the point reads 0
            // with Disabled quality and no raw text instead of being decoded.
            if (!context.Inputs.Devices.TryGetValue(target.DeviceId, out var image) || image.SystemVersion == 0)
            {
                return new ReusablePointReadResult(
                    new ReusableSignalValue(
                        0,
                        Type(input.Definition),
                        input.Definition.EngineeringUnit?.Id ?? "unitless",
                        input.Definition.EngineeringUnit?.Dimension ?? "None",
                        SystemPointQuality.Disabled,
                        input.DisplayName + " is waiting for the first versioned register image."),
                    null);
            }

            // Reads the single target word through the context. The codec decodes it using the
            // encoding, optional bit index and the cycle's temperature profile, and the raw word
            // is kept as display text.
            var raw = context.Read(target);
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    NamedPointRegisterCodec.Decode(
                        raw,
                        input.RegisterEncoding,
                        input.BitIndex,
                        context.TemperatureProfile),
                    Type(input.Definition),
                    input.Definition.EngineeringUnit?.Id ?? "unitless",
                    input.Definition.EngineeringUnit?.Dimension ?? "None",
                    SystemPointQuality.Good,
                    $"Read {input.DisplayName} from immutable device image v{image.SystemVersion}."),
                $"raw {raw}");
        }

        return ReadRegistryPoint(_registry, input);
    }

    internal static ReusablePointReadResult ReadCommissioningOverride(
        CompiledReusablePointInput input,
        SignalLogicCommissioningOverride commissioningOverride)
    {
        // Boolean points are thresholded at 0.5: an override of 0.7 becomes 1 and shows ON, while
        // 0.49 becomes 0 and shows OFF. Other types pass through unchanged and display up to three
        // decimals, so 12.34567 shows as 12.346 and 4 shows as 4.
        var value = input.Definition.DataType == SystemPointDataType.Boolean
            ? commissioningOverride.Value >= 0.5 ? 1d : 0d
            : commissioningOverride.Value;
        var display = input.Definition.DataType == SystemPointDataType.Boolean
            ? value >= 0.5 ? "ON" : "OFF"
            : value.ToString("0.###", CultureInfo.InvariantCulture);
        // Quality is Good for every active override, whatever state the live I/O is in.
        return new ReusablePointReadResult(
            new ReusableSignalValue(
                value,
                Type(input.Definition),
                input.Definition.EngineeringUnit?.Id ?? "unitless",
                input.Definition.EngineeringUnit?.Dimension ?? "None",
                SystemPointQuality.Good,
                $"Commissioning override forces {input.DisplayName} to {display}; Release restores the live I/O value."),
            "override " + display);
    }

    private static ReusablePointReadResult ReadRaw(
        SystemIntegrationCycleContext context,
        CompiledReusableRawInput input)
    {
        // Same waiting rule as the register-mapped path in ReadPoint, keyed by the raw input's
        // device id.
        if (!context.Inputs.Devices.TryGetValue(input.DeviceId, out var image) || image.SystemVersion == 0)
        {
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    0,
                    input.SignalType,
                    input.UnitId,
                    input.Dimension,
                    SystemPointQuality.Disabled,
                    input.DisplayName + " is waiting for the first versioned register image."),
                null);
        }

        // Rejects a span that starts before the image or runs past its end. With a 100-word image,
        // offset 98 and WordCount 4 need words 98 to 101, so the input is reported Invalid.
        if (input.RegisterOffset < 0 || input.RegisterOffset + input.WordCount > image.Count)
        {
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    0,
                    input.SignalType,
                    input.UnitId,
                    input.Dimension,
                    SystemPointQuality.Invalid,
                    input.DisplayName + " is outside the configured device register image."),
                null);
        }

        // Words are read one at a time at consecutive offsets from RegisterOffset, then decoded
        // together according to value type, byte order and word order.
        var words = new ushort[input.WordCount];
        for (var index = 0; index < words.Length; index++)
        {
            words[index] = context.Read(
                new RegisterTarget(input.DeviceId, input.RegisterOffset + index));
        }

        var raw = RawModbusCodec.Decode(words, input.ValueType, input.ByteOrder, input.WordOrder);
        double decoded;
        if (input.BitIndex.HasValue)
        {
            // With a bit index, the decoded number is clamped at zero, converted to an unsigned
            // integer and a single bit is taken. Raw 10 (binary 1010) gives 1 for bit 1 and 0 for
            // bit 2; a negative raw becomes 0, so every bit reads 0.
            decoded = (Convert.ToUInt64(Math.Max(0, raw)) >> input.BitIndex.Value) & 1UL;
        }
        else
        {
            decoded = RawModbusCodec.DecodeEngineering(
                raw,
                input.Codec,
                context.TemperatureProfile);
        }
        // Display lists the source words: a single word shows as raw 17, several as raw [1, 2].
        var display = input.WordCount == 1
            ? $"raw {words[0]}" : "raw [" + string.Join(", ", words) + "]";
        return new ReusablePointReadResult(
            new ReusableSignalValue(
                decoded,
                input.SignalType,
                input.UnitId,
                input.Dimension,
                SystemPointQuality.Good,
                $"Decoded logical role from immutable {input.DeviceId} register image v{image.SystemVersion}."),
            display);
    }

    private string WritePoint(
        SystemIntegrationCycleContext context,
        CompiledReusablePointOutput output,
        ReusableSignalValue value,
        IDictionary<RegisterTarget, ushort> stagedWords)
    {
        // Starts from the word already staged this cycle if there is one, otherwise from the
        // register's current value. For example, if one output staged 5 for a register, a second
        // output to that register is encoded against 5.
        var current = stagedWords.TryGetValue(output.RegisterTarget, out var staged)
            ? staged
            : context.Read(output.RegisterTarget);
        var encoded = NamedPointRegisterCodec.Encode(
            value.Value,
            output.RegisterEncoding,
            output.BitIndex,
            current,
            context.TemperatureProfile);
        // The mask derived from encoding and bit index is used for both the supersession check and
        // the masked write.
        var mask = NamedPointRegisterCodec.WriteMask(output.RegisterEncoding, output.BitIndex);
        // When a stronger owner holds these bits, nothing is written, staged or published to the
        // registry, and the returned text names that owner.
        if (context.IsWriteSuperseded(
            output.RegisterTarget,
            mask,
            _owner,
            out var stronger))
        {
            return "physical write overridden by " + stronger.Id;
        }
        // A refused write that carries a rejection throws with the rejection message, or a generic
        // one when the message is null.
        if (!context.TryWriteMasked(
            output.RegisterTarget,
            encoded,
            mask,
            _owner,
            out var rejection)
            && rejection is not null)
        {
            throw new InvalidOperationException(rejection.Message ?? $"Output {output.DisplayName} could not be staged.");
        }
        // Recorded after the supersession check, so a superseded output leaves the staged word
        // unchanged for later writes. The registry point is then published with the logical value,
        // not the encoded word.
        stagedWords[output.RegisterTarget] = encoded;
        PublishRegistryPoint(_registry, output, value, context.SimulationTimestampUtc);
        return $"raw {encoded}";
    }

    /// <summary>
    /// Boolean and Enumeration map directly; every other data type, including integers and
    /// bitfields, becomes Number.
    /// </summary>
    private static ReusableSignalType Type(SystemPointDefinition definition) =>
        definition.DataType switch
        {
            SystemPointDataType.Boolean => ReusableSignalType.Boolean,
            SystemPointDataType.Enumeration => ReusableSignalType.Enumeration,
            _ => ReusableSignalType.Number
        };

    internal static ReusablePointReadResult ReadRegistryPoint(
        SystemPointRegistry registry,
        CompiledReusablePointInput input)
    {
        // A missing point or one with a null value reads as 0 with Disabled quality.
        if (!registry.TryGetState(input.PointId, out var state) || state.Value is null)
        {
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    0,
                    Type(input.Definition),
                    input.Definition.EngineeringUnit?.Id ?? "unitless",
                    input.Definition.EngineeringUnit?.Dimension ?? "None",
                    SystemPointQuality.Disabled,
                    input.DisplayName + " is unavailable."),
                null);
        }

        try
        {
            var value = input.Definition.DataType == SystemPointDataType.Boolean
                ? (bool)state.Value ? 1 : 0
                : Convert.ToDouble(state.Value, CultureInfo.InvariantCulture);
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    value,
                    Type(input.Definition),
                    input.Definition.EngineeringUnit?.Id ?? "unitless",
                    input.Definition.EngineeringUnit?.Dimension ?? "None",
                    state.Quality,
                    "Read named point " + input.DisplayName + "."),
                null);
        }
        catch
        {
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    0,
                    Type(input.Definition),
                    input.Definition.EngineeringUnit?.Id ?? "unitless",
                    input.Definition.EngineeringUnit?.Dimension ?? "None",
                    SystemPointQuality.Invalid,
                    input.DisplayName + " cannot be converted for reusable logic."),
                null);
        }
    }

    internal static void PublishRegistryPoint(
        SystemPointRegistry registry,
        CompiledReusablePointOutput output,
        ReusableSignalValue value,
        DateTime timestampUtc)
    {
        // Converts the engine's double into the point's storage type. Convert.ToInt32 rounds half
        // to even, so 2.5 becomes 2 and 3.5 becomes 4. Unsigned and bitfield values are clamped at
        // zero first, so -3 becomes 0, and values out of range for the target type throw
        // OverflowException.
        object converted = output.Definition.DataType switch
        {
            SystemPointDataType.Boolean => value.BooleanValue,
            SystemPointDataType.SignedInteger => Convert.ToInt32(value.Value),
            SystemPointDataType.UnsignedInteger or SystemPointDataType.Bitfield
                => Convert.ToUInt32(Math.Max(0, value.Value)),
            SystemPointDataType.Enumeration => Convert.ToInt32(value.Value),
            _ => value.Value
        };
        // Publishes one observation, keyed by the point's local id under its device and tagged as
        // coming from system integration at the cycle timestamp.
        registry.PublishDeviceObservations(
            output.Definition.DeviceId,
            new Dictionary<string, SystemPointValueObservation>
            {
                [output.Definition.LocalPointId] = new(
                    converted,
                    value.Quality,
                    SystemPointValueSource.SystemIntegration,
                    "ReusableIntegrationRuntime",
                    timestampUtc)
            });
    }

    private ReusablePointReadResult ReadSystemSignal(CompiledReusableSystemSignalInput input)
    {
        // A missing store, an unknown signal or a null value reads as 0 with Disabled quality,
        // matching ReadRegistryPoint.
        if (_systemSignals is null || !_systemSignals.TryGetState(input.SignalId, out var state) || state.Value is null)
        {
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    0,
                    Type(input.Definition.DataType),
                    input.Definition.EngineeringUnit.Id,
                    input.Definition.EngineeringUnit.Dimension,
                    SystemPointQuality.Disabled,
                    $"Canonical System Signal {input.SignalId} is unavailable."),
                null);
        }

        try
        {
            // Same conversion and failure rules as ReadRegistryPoint; the message also carries the
            // signal's stored version.
            var value = input.Definition.DataType == SystemPointDataType.Boolean
                ? (bool)state.Value ? 1 : 0
                : Convert.ToDouble(state.Value, CultureInfo.InvariantCulture);
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    value,
                    Type(input.Definition.DataType),
                    input.Definition.EngineeringUnit.Id,
                    input.Definition.EngineeringUnit.Dimension,
                    state.Quality,
                    $"Read canonical System Signal {input.SignalId} at v{state.SystemVersion}."),
                null);
        }
        catch
        {
            return new ReusablePointReadResult(
                new ReusableSignalValue(
                    0,
                    Type(input.Definition.DataType),
                    input.Definition.EngineeringUnit.Id,
                    input.Definition.EngineeringUnit.Dimension,
                    SystemPointQuality.Invalid,
                    $"Canonical System Signal {input.SignalId} cannot be converted for reusable logic."),
                null);
        }
    }

    private string PublishSystemSignal(
        CompiledReusableSystemSignalOutput output,
        ReusableSignalValue value,
        DateTime timestampUtc)
    {
        // Reads degrade to Disabled when the store is missing, but a publication without a store
        // throws.
        if (_systemSignals is null)
        {
            throw new InvalidOperationException($"Canonical System Signal store is unavailable for {output.SignalId}.");
        }

        var converted = ConvertValue(output.Definition.DataType, value);
        // The owner id is passed as the producer with requireProducerClaim set. When TryPublish
        // returns false, this throws with the store's rejection text, or a generic message if that
        // text is null.
        if (!_systemSignals.TryPublish(
                output.SignalId,
                converted,
                value.Quality,
                SystemPointValueSource.SystemIntegration,
                _owner.Id,
                timestampUtc,
                requireProducerClaim: true,
                out var rejection))
        {
            throw new InvalidOperationException(
                rejection ?? $"System Signal {output.SignalId} could not be published.");
        }
        return "canonical store";
    }

    /// <summary>
    /// Same mapping as PublishRegistryPoint, so a signal output and a point output of the same data
    /// type store the same converted value.
    /// </summary>
    private static object ConvertValue(
        SystemPointDataType type,
        ReusableSignalValue value) => type switch
        {
            SystemPointDataType.Boolean => value.BooleanValue,
            SystemPointDataType.SignedInteger => Convert.ToInt32(value.Value),
            SystemPointDataType.UnsignedInteger or SystemPointDataType.Bitfield
                => Convert.ToUInt32(Math.Max(0, value.Value)),
            SystemPointDataType.Enumeration => Convert.ToInt32(value.Value),
            _ => value.Value
        };

    /// <summary>
    /// Overload of Type for the system signal paths, which hold only a data type rather than a
    /// point definition.
    /// </summary>
    private static ReusableSignalType Type(SystemPointDataType type) => type switch
    {
        SystemPointDataType.Boolean => ReusableSignalType.Boolean,
        SystemPointDataType.Enumeration => ReusableSignalType.Enumeration,
        _ => ReusableSignalType.Number
    };
}
