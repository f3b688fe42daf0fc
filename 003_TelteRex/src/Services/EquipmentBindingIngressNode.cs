/*
 * Moves values between equipment points and system signals on each integration cycle. The ingress
 * node reads each binding's source, converts it to the signal's data type and writes it as a
 * command or publishes it. The source is either a native register decoded on the bound device or
 * the point registry's stored state. The egress node does the reverse: it converts each signal's
 * current state to the point's data type and encodes it into the register when one is bound. It
 * then republishes the point. Both nodes share EquipmentBindingValueConverter and report
 * conversion problems as warnings through a diagnostic callback instead of stopping the cycle.
 */
using System.Globalization;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class EquipmentBindingIngressNode : ISystemIntegrationNode
{
    private readonly IReadOnlyList<CompiledEquipmentBinding> _bindings;
    private readonly SystemPointRegistry _points;
    private readonly SystemSignalRegistry _signals;
    /// <summary>
    /// Receives each cycle's simulation timestamp before any binding is read.
    /// </summary>
    private readonly Action<DateTime> _cycleObserved;
    private readonly Action<EquipmentBindingDiagnostic> _diagnostic;

    public EquipmentBindingIngressNode(IReadOnlyList<CompiledEquipmentBinding> bindings, SystemPointRegistry points, SystemSignalRegistry signals,
        Action<DateTime> cycleObserved, Action<EquipmentBindingDiagnostic> diagnostic)
    {
        _bindings = bindings;
        _points = points;
        _signals = signals;
        _cycleObserved = cycleObserved;
        _diagnostic = diagnostic;
    }

    public string Id => "equipment-bindings-ingress";

    public void Execute(SystemIntegrationCycleContext context)
    {
        // Runs before the loop, so the timestamp is reported even when every binding is skipped.
        _cycleObserved(context.SimulationTimestampUtc);
        foreach (var binding in _bindings)
        {
            // A binding with no readable source is skipped without a diagnostic.
            if (!TryReadSource(context, binding, out var source, out var quality, out var valueSource)) continue;
            if (!EquipmentBindingValueConverter.TryTransform(source, binding.Signal.DataType, binding.Definition.Transform, out var value, out var error))
            {
                Report(binding, "IngressConversionFailed", error);
                continue;
            }

            var writer = EquipmentBindingRuntimeService.WriterId(binding.Definition.Id);
            // Command signals are written under a writer id derived from the binding, and that
            // call's result is discarded. Other signal kinds are published under a fixed writer
            // name, and only those failures are reported.
            if (binding.Signal.Kind == SystemSignalKind.Command)
                _signals.TryWriteCommand(binding.Signal.Id, value, quality, valueSource, writer, context.SimulationTimestampUtc, out _);
            else if (!_signals.TryPublish(binding.Signal.Id, value, quality, valueSource, "system-integration-active-plan", context.SimulationTimestampUtc, true, out var publishError))
                Report(binding, "SystemSignalPublishFailed", publishError ?? "The canonical value could not be published.");
        }
    }

    /// <summary>
    /// Uses the register path only when the binding has both a register target and a non-blank
    /// encoding. Otherwise it falls back to the value already held in the point registry.
    /// </summary>
    private bool TryReadSource(SystemIntegrationCycleContext context, CompiledEquipmentBinding binding, out object source, out SystemPointQuality quality, out SystemPointValueSource valueSource)
    {
        if (binding.RegisterTarget.HasValue && !string.IsNullOrWhiteSpace(binding.RegisterEncoding))
        {
            var target = binding.RegisterTarget.Value;
            // Because && binds tighter than ||, the source is unavailable if the device is absent
            // from the inputs. It is also unavailable if the device's SystemVersion is 0 and no
            // write to this target is staged.
            if (!context.Inputs.Devices.TryGetValue(target.DeviceId, out var device) || device.SystemVersion == 0 && !context.HasStagedWrite(target))
            {
                source = null!;
                quality = SystemPointQuality.Disabled;
                valueSource = SystemPointValueSource.ExternalProtocol;
                return false;
            }

            var decoded = NamedPointRegisterCodec.Decode(context.Read(target), binding.RegisterEncoding, binding.BitIndex, context.TemperatureProfile);
            // Boolean points treat any decoded magnitude above 1e-7 as true. For example, 0.5
            // gives true and 0.00000005 gives false.
            source = binding.EquipmentPoint.DataType == SystemPointDataType.Boolean ? Math.Abs(decoded) > 0.0000001 : decoded;
            quality = SystemPointQuality.Good;
            valueSource = SystemPointValueSource.ExternalProtocol;
            // The decoded value is also published to the point registry under the binding's writer
            // id, so the point mirrors what was read from the register.
            _points.PublishDeviceObservations(binding.EquipmentPoint.DeviceId, new Dictionary<string, SystemPointValueObservation>(StringComparer.Ordinal)
            {
                [binding.EquipmentPoint.LocalPointId] = new(source, quality, valueSource, EquipmentBindingRuntimeService.WriterId(binding.Definition.Id), context.SimulationTimestampUtc)
            });
            return true;
        }

        // A missing state and a null value are both treated as no source.
        if (!_points.TryGetState(binding.EquipmentPoint.Id, out var state) || state.Value is null)
        {
            source = null!;
            quality = SystemPointQuality.Disabled;
            valueSource = SystemPointValueSource.Configuration;
            return false;
        }
        source = state.Value;
        quality = state.Quality;
        valueSource = state.Source;
        return true;
    }

    private void Report(CompiledEquipmentBinding binding, string code, string message)
        => _diagnostic(new EquipmentBindingDiagnostic(EquipmentBindingDiagnosticSeverity.Warning, code, message, binding.Definition.Id));
}

internal sealed class EquipmentBindingEgressNode : ISystemIntegrationNode
{
    private readonly IReadOnlyList<CompiledEquipmentBinding> _bindings;
    private readonly SystemPointRegistry _points;
    private readonly SystemSignalRegistry _signals;
    /// <summary>
    /// Passed as the owner on every register write this node makes.
    /// </summary>
    private readonly OutputOwner _owner;
    private readonly Action<EquipmentBindingDiagnostic> _diagnostic;

    public EquipmentBindingEgressNode(IReadOnlyList<CompiledEquipmentBinding> bindings, SystemPointRegistry points, SystemSignalRegistry signals,
        OutputOwner owner, Action<EquipmentBindingDiagnostic> diagnostic)
    {
        _bindings = bindings;
        _points = points;
        _signals = signals;
        _owner = owner;
        _diagnostic = diagnostic;
    }

    public string Id => "equipment-bindings-egress";

    public void Execute(SystemIntegrationCycleContext context)
    {
        // Holds the register words already encoded during this cycle. Several bindings that share
        // one register then build on each other's output instead of each starting from the
        // pre-cycle value.
        var pending = new Dictionary<RegisterTarget, ushort>();
        foreach (var binding in _bindings)
        {
            if (!_signals.TryGetState(binding.Signal.Id, out var state) || state.Value is null) continue;
            if (!EquipmentBindingValueConverter.TryTransform(state.Value, binding.EquipmentPoint.DataType, binding.Definition.Transform, out var value, out var error))
            {
                Report(binding, "EgressConversionFailed", error);
                continue;
            }

            if (binding.RegisterTarget.HasValue && !string.IsNullOrWhiteSpace(binding.RegisterEncoding))
            {
                if (!EquipmentBindingValueConverter.TryAsDouble(value, out var numeric))
                {
                    Report(binding, "RegisterEncodingFailed", $"Value '{value}' cannot be encoded into the native register for '{binding.EquipmentPoint.Id}'.");
                    continue;
                }
                var target = binding.RegisterTarget.Value;
                // Encoding starts from the word staged earlier in this cycle for the same target,
                // if there is one. Otherwise it starts from the value read from the context.
                var baseValue = pending.TryGetValue(target, out var staged) ? staged : context.Read(target);
                var encoded = NamedPointRegisterCodec.Encode(numeric, binding.RegisterEncoding, binding.BitIndex, baseValue, context.TemperatureProfile);
                // A rejected write that comes with a diagnostic throws and ends this node's cycle.
                // A rejected write with no diagnostic still stages the encoded word and publishes
                // the point.
                if (!context.TryWrite(target, encoded, _owner, out var diagnostic) && diagnostic is not null)
                    throw new InvalidOperationException(diagnostic.Message);
                pending[target] = encoded;
            }

            // Runs for every converted binding, with or without a register. The point is marked as
            // sourced from system integration and keeps the signal's quality.
            _points.PublishDeviceObservations(binding.EquipmentPoint.DeviceId, new Dictionary<string, SystemPointValueObservation>(StringComparer.Ordinal)
            {
                [binding.EquipmentPoint.LocalPointId] = new(value, state.Quality, SystemPointValueSource.SystemIntegration,
                    EquipmentBindingRuntimeService.WriterId(binding.Definition.Id), context.SimulationTimestampUtc)
            });
        }
    }

    private void Report(CompiledEquipmentBinding binding, string code, string message)
        => _diagnostic(new EquipmentBindingDiagnostic(EquipmentBindingDiagnosticSeverity.Warning, code, message, binding.Definition.Id));
}

internal static class EquipmentBindingValueConverter
{
    /// <summary>
    /// Checks boolean targets first, then enumeration or bitfield targets whose transform is the
    /// identity. Every other case goes through the linear value × Scale + Offset.
    /// </summary>
    public static bool TryTransform(object source, SystemPointDataType targetType, EquipmentSignalTransform transform, out object value, out string error)
    {
        try
        {
            if (targetType == SystemPointDataType.Boolean)
            {
                value = source is bool b ? b
                    : Math.Abs(Convert.ToDouble(source, CultureInfo.InvariantCulture)) > 0.0000001;
                error = string.Empty;
                return true;
            }

            // An enumeration or bitfield with a non-identity scale or offset falls through to the
            // linear path, and the default arm turns it into a double.
            if ((targetType == SystemPointDataType.Enumeration || targetType == SystemPointDataType.Bitfield)
                && Math.Abs(transform.Scale - 1.0) < double.Epsilon
                && Math.Abs(transform.Offset) < double.Epsilon)
            {
                // Bitfields become uint. Enumerations keep string and Enum sources as they are and
                // convert anything else to int.
                value = targetType == SystemPointDataType.Bitfield
                    ? Convert.ToUInt32(source, CultureInfo.InvariantCulture)
                    : source is string or Enum ? source : Convert.ToInt32(source, CultureInfo.InvariantCulture);
                error = string.Empty;
                return true;
            }

            // For example, source 200 with Scale 0.1 and Offset 5 gives 25.0. A SignedInteger
            // target turns that into 25L. Math.Round rounds midpoints to even, so 2.5 becomes 2.
            var numeric = Convert.ToDouble(source, CultureInfo.InvariantCulture) * transform.Scale + transform.Offset;
            value = targetType switch
            {
                SystemPointDataType.SignedInteger => Convert.ToInt64(Math.Round(numeric), CultureInfo.InvariantCulture),
                SystemPointDataType.UnsignedInteger => Convert.ToUInt64(Math.Max(0, Math.Round(numeric)), CultureInfo.InvariantCulture),
                _ => numeric
            };
            error = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            // Only format, cast and overflow failures are turned into a false result. Any other
            // exception reaches the caller.
            value = null!;
            error = $"Value '{source}' cannot be transformed to {targetType}: {exception.Message}";
            return false;
        }
    }

    public static bool TryAsDouble(object value, out double result)
    {
        try
        {
            // Booleans map to 1 or 0 so that register encodings always receive a number.
            result = value is bool b ? (b ? 1d : 0d) : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            result = 0d;
            return false;
        }
    }
}
