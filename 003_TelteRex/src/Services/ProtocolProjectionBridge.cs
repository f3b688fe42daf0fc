/*
 * Copies values between protocol register images and the system's signal and equipment-point
 * registries on each integration cycle, in both directions. The ingress node reads each
 * projection's words from its runtime device and decodes them through the raw Modbus codec into an
 * engineering value. It converts that value to the target type and then takes one of three paths:
 * it writes a bound native equipment register and publishes a point observation, it writes a
 * command signal, or it publishes a signal. The egress node takes a constant, the endpoint unit
 * id, a point state or a signal state, divides it, encodes it and writes its words. Failures are
 * reported per projection through the diagnostic callback, and the loop moves on to the next
 * projection.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class ProtocolProjectionIngressNode : ISystemIntegrationNode
{
    private readonly IReadOnlyList<CompiledProtocolProjection> _projections;
    private readonly SystemSignalRegistry _signals;
    private readonly SystemPointRegistry _points;
    private readonly OutputOwner _owner;
    /// <summary>
    /// Receives every failure raised by this node, each wrapped as a warning-level diagnostic by
    /// Report.
    /// </summary>
    private readonly Action<ProtocolProjectionDiagnostic> _diagnostic;
    public ProtocolProjectionIngressNode(IReadOnlyList<CompiledProtocolProjection> projections, SystemSignalRegistry signals, SystemPointRegistry points, OutputOwner owner, Action<ProtocolProjectionDiagnostic> diagnostic)
    { _projections = projections; _signals = signals; _points = points; _owner = owner; _diagnostic = diagnostic; }
    public string Id => "protocol-projections-ingress";
    public void Execute(SystemIntegrationCycleContext context)
    {
        foreach (var projection in _projections)
        {
            // Skips register-only entries, devices missing from the cycle inputs, and images whose
            // SystemVersion is zero, so the words below are read only from a device image that is
            // present.
            if (projection.Entry.ValueSource == ProtocolMapEntryValueSource.RegisterOnly ||
                !context.Inputs.Devices.TryGetValue(projection.RuntimeDeviceId, out var image) || image.SystemVersion == 0) continue;
            try
            {
                var words = new ushort[projection.WordCount];
                // Reads consecutive registers starting at RegisterOffset; for example, a WordCount
                // of 2 at offset 10 reads offsets 10 and 11.
                for (var i = 0; i < words.Length; i++) words[i] = context.Read(new RegisterTarget(projection.RuntimeDeviceId, projection.Entry.RegisterOffset + i));
                var raw = RawModbusCodec.DecodeEngineering(RawModbusCodec.Decode(words, projection.Entry.ValueType, projection.Entry.ByteOrder, projection.Entry.WordOrder), projection.Entry.Codec, context.TemperatureProfile);
                // When conversion fails, nothing is written or published for this projection.
                if (!EquipmentBindingValueConverter.TryTransform(raw, projection.TargetDataType, new(1, 0), out var value, out var error)) { Report(projection, "ProjectionIngressConversionFailed", error!); continue; }
                var writer = ProtocolProjectionRuntimeService.WriterId(projection);
                if (projection.EquipmentPoint is not null)
                {
                    // This check is needed because the point registry may be null even though the
                    // field is readonly; without a registry, equipment-point projections cannot be
                    // served.
                    if (_points is null) { Report(projection, "ProjectionEquipmentCatalogUnavailable", "The equipment point registry is unavailable."); continue; }
                    if (_points.TryGetModbusBinding(projection.EquipmentPoint.Id, out var native))
                    {
                        if (!EquipmentBindingValueConverter.TryAsDouble(value, out var engineering)) { Report(projection, "ProjectionNativeRegisterConversionFailed", $"Value '{value}' cannot be encoded for native equipment point '{projection.EquipmentPoint.Id}'."); continue; }
                        // Turns the binding address into a zero-based offset; for example, 40011
                        // becomes 10, and any address below 40001 goes negative and is rejected on
                        // the next line.
                        var offset = native.RegisterAddress - 40001;
                        // The offset must also fall inside the target device image's Count,
                        // otherwise the write is refused before any register is touched.
                        if (offset < 0 || !context.Inputs.Devices.TryGetValue(projection.EquipmentPoint.DeviceId, out var nativeImage) || offset >= nativeImage.Count) { Report(projection, "ProjectionNativeRegisterUnavailable", $"Native register {native.RegisterAddress} for equipment point '{projection.EquipmentPoint.Id}' is unavailable."); continue; }
                        var target = new RegisterTarget(projection.EquipmentPoint.DeviceId, offset);
                        var current = context.Read(target);
                        // The encoder is given the register's current word and the binding's bit
                        // index together with the engineering value.
                        var encoded = NamedPointRegisterCodec.Encode(engineering, native.Encoding, native.BitIndex, current, context.TemperatureProfile);
                        // A failed write is treated as an error only when a diagnostic comes back;
                        // a false result with a null diagnostic still goes on to publish the
                        // observation.
                        if (!context.TryWrite(target, encoded, _owner, out var nativeDiagnostic) && nativeDiagnostic is not null)
                        {
                            Report(projection, "ProjectionNativeRegisterWriteFailed", nativeDiagnostic.Message);
                            continue;
                        }
                    }
                    // The observation is published whether or not the point has a native Modbus
                    // binding, keyed by the point's local id under the writer id.
                    _points.PublishDeviceObservations(projection.EquipmentPoint.DeviceId, new Dictionary<string, SystemPointValueObservation>(StringComparer.Ordinal)
                    {
                        [projection.EquipmentPoint.LocalPointId] = new(value, SystemPointQuality.Good, SystemPointValueSource.ExternalProtocol, writer, context.SimulationTimestampUtc),
                    });
                }
                else if (projection.Signal?.Kind == SystemSignalKind.Command)
                    _ = _signals.TryWriteCommand(projection.Signal.Id, value, SystemPointQuality.Good, SystemPointValueSource.ExternalProtocol, writer, context.SimulationTimestampUtc, out _);
                else if (projection.Signal is not null && !_signals.TryPublish(projection.Signal.Id, value, SystemPointQuality.Good, SystemPointValueSource.ExternalProtocol, writer, context.SimulationTimestampUtc, requireProducerClaim: true, out var publishError))
                    Report(projection, "ProjectionIngressPublishFailed", publishError ?? "The ingress System Signal could not be published.");
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException) { Report(projection, "ProjectionIngressDecodeFailed", exception.Message); }
        }
    }
    /// <summary>
    /// Each diagnostic names the endpoint and entry, so failures can be traced to one map entry.
    /// </summary>
    private void Report(CompiledProtocolProjection projection, string code, string message) => _diagnostic(new ProtocolProjectionDiagnostic(ProtocolProjectionDiagnosticSeverity.Warning, code, message, projection.Endpoint.Id.Value, projection.Entry.Id));
}

internal sealed class ProtocolProjectionEgressNode : ISystemIntegrationNode
{
    private readonly IReadOnlyList<CompiledProtocolProjection> _projections;
    private readonly SystemSignalRegistry _signals;
    private readonly SystemPointRegistry _points;
    private readonly OutputOwner _owner;
    private readonly Action<ProtocolProjectionDiagnostic> _diagnostic;
    public ProtocolProjectionEgressNode(IReadOnlyList<CompiledProtocolProjection> projections, SystemSignalRegistry signals, SystemPointRegistry points, OutputOwner owner, Action<ProtocolProjectionDiagnostic> diagnostic)
    { _projections = projections; _signals = signals; _points = points; _owner = owner; _diagnostic = diagnostic; }
    public string Id => "protocol-projections-egress";
    public void Execute(SystemIntegrationCycleContext context)
    {
        foreach (var projection in _projections)
        {
            object? value;
            // The value source is chosen in this order: constant, endpoint unit id, equipment
            // point state, then signal state; a missing point, signal or state skips the
            // projection without reporting.
            if (projection.Entry.ValueSource == ProtocolMapEntryValueSource.Constant) value = projection.Entry.ConstantValue;
            else if (projection.Entry.ValueSource == ProtocolMapEntryValueSource.EndpointUnitId) value = projection.Endpoint.UnitId;
            else if (projection.EquipmentPoint is not null) { if (_points is null || !_points.TryGetState(projection.EquipmentPoint.Id, out var point)) continue; value = point.Value; }
            else if (projection.Signal is null || !_signals.TryGetState(projection.Signal.Id, out var state)) continue;
            else value = state.Value;
            // Null values are skipped silently rather than reported.
            if (value is null) continue;
            if (!EquipmentBindingValueConverter.TryAsDouble(value, out var engineeringValue)) { Report(projection, "ProjectionEgressConversionFailed", $"Value '{value}' cannot be encoded for endpoint '{projection.Endpoint.Id}'."); continue; }
            try
            {
                // Divides the engineering value by the projection's divisor before encoding; for
                // example, 500 with a divisor of 10 becomes 50.
                var scaledEngineering = engineeringValue / projection.EgressValueDivisor;
                var raw = RawModbusCodec.Encode(RawModbusCodec.EncodeEngineering(scaledEngineering, projection.Entry.Codec, context.TemperatureProfile), projection.Entry.ValueType, projection.Entry.ByteOrder, projection.Entry.WordOrder);
                // A write that fails with a diagnostic throws and is caught below, so the
                // remaining words are not written, while words already written in this loop stay
                // in place.
                for (var i = 0; i < raw.Length; i++)
                    if (!context.TryWrite(new RegisterTarget(projection.RuntimeDeviceId, projection.Entry.RegisterOffset + i), raw[i], _owner, out var diagnostic) && diagnostic is not null) throw new InvalidOperationException(diagnostic.Message);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException) { Report(projection, "ProjectionEgressEncodeFailed", exception.Message); }
        }
    }
    /// <summary>
    /// Severity is always Warning, as on the ingress side.
    /// </summary>
    private void Report(CompiledProtocolProjection projection, string code, string message) => _diagnostic(new ProtocolProjectionDiagnostic(ProtocolProjectionDiagnosticSeverity.Warning, code, message, projection.Endpoint.Id.Value, projection.Entry.Id));
}
