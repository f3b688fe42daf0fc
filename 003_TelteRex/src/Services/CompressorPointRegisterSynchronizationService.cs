using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Moves one point's value between the catalog definition and its bound holding register, with no
/// state of its own.
/// </summary>
public sealed class CompressorPointRegisterSynchronizationService
{
    public bool TryWritePointToRegister(
        CompressorPointCatalog catalog,
        RegisterBindingRegistry registerBindingRegistry,
        CompressorRegisterRuntime registerRuntime,
        string runtimeId,
        double pointValue,
        bool useStructuredTracking,
        RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput,
        string? lastWriter = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(registerBindingRegistry);
        ArgumentNullException.ThrowIfNull(registerRuntime);

        // Fails without writing when the point is unknown, has no Modbus address, the address is
        // not bound, or the value cannot be converted to a raw register value.
        if (!catalog.TryGetDefinition(runtimeId, out var definition) ||
            definition.ModbusAddress is not { } modbusAddress ||
            !registerBindingRegistry.TryGetRegisterOffset(modbusAddress, out var offset) ||
            !registerBindingRegistry.TryConvertPointValueToRegisterRaw(definition, pointValue, out var rawValue))
        {
            return false;
        }

        // The runtime id is recorded as the writer when no lastWriter is given.
        registerRuntime.SetValue(offset, rawValue, useStructuredTracking, source, lastWriter ?? runtimeId);
        return true;
    }

    public bool TryReadPointFromRegisters(
        CompressorPointCatalog catalog,
        RegisterBindingRegistry registerBindingRegistry,
        CompressorRegisterRuntime registerRuntime,
        CompressorRuntimeContext runtimeContext,
        IReadOnlyDictionary<int, ushort> registers,
        string runtimeId,
        bool useStructuredTracking,
        out double pointValue,
        RuntimePointSource source = RuntimePointSource.ExternalModbusWrite,
        string? lastWriter = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(registerBindingRegistry);
        ArgumentNullException.ThrowIfNull(registerRuntime);
        ArgumentNullException.ThrowIfNull(runtimeContext);
        ArgumentNullException.ThrowIfNull(registers);

        // pointValue is 0 on every false return path.
        pointValue = 0;
        if (!catalog.TryGetDefinition(runtimeId, out var definition) ||
            definition.ModbusAddress is not { } modbusAddress ||
            !registerBindingRegistry.TryGetRegisterOffset(modbusAddress, out var offset) ||
            !registers.TryGetValue(offset, out var rawValue))
        {
            return false;
        }

        // The raw register value is stored before conversion, so the register runtime is updated
        // even when conversion fails and the point in the runtime context is left unchanged.
        registerRuntime.SetValue(offset, rawValue, useStructuredTracking, source, lastWriter ?? runtimeId);
        if (!registerBindingRegistry.TryConvertRegisterRawToPointValue(definition, rawValue, out pointValue))
        {
            return false;
        }

        runtimeContext.UpdatePoint(runtimeId, pointValue, source, lastWriter ?? runtimeId);
        return true;
    }
}
