/*
 * Holds one Modbus error-injection rule and decides for each incoming request whether that rule
 * hits it. Configure normalizes the rule and sets a countdown. ValidateRequest checks the
 * request's scope, unit and starting address, spends the countdown, turns the rule off when the
 * countdown runs out, and returns the exception code with a hit record. Both methods work on the
 * shared rule and countdown only inside the same lock, so they can be called from different
 * threads.
 */
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class ModbusErrorSimulationRuntime
{
    private readonly object _syncRoot = new();
    private ModbusErrorSimulationRule _rule = ModbusErrorSimulationRule.Disabled;
    /// <summary>
    /// For Continuous rules this is int.MaxValue and never decremented; otherwise it holds how many
    /// more matching requests the rule will hit.
    /// </summary>
    private int _remainingRequests;

    public void Configure(ModbusErrorSimulationRule rule)
    {
        lock (_syncRoot)
        {
            if (!rule.IsEnabled)
            {
                // Disabling also zeroes the countdown, so a later enable starts fresh.
                _rule = ModbusErrorSimulationRule.Disabled;
                _remainingRequests = 0;
                return;
            }

            // Counts below 1 become 1, and the delay is clamped to 0–120 000 ms. NextRequest always
            // fires exactly one time.
            var requestCount = Math.Max(1, rule.RequestCount);
            var delay = Math.Clamp(rule.DelayMilliseconds, 0, 120_000);
            if (rule.TriggerMode == ModbusErrorSimulationTriggerMode.NextRequest)
            {
                requestCount = 1;
            }

            // Stores a copy with the normalized values; for example RequestCount 0 with
            // DelayMilliseconds 200000 becomes 1 and 120000.
            _rule = rule with
            {
                RequestCount = requestCount,
                DelayMilliseconds = delay
            };
            _remainingRequests = rule.TriggerMode == ModbusErrorSimulationTriggerMode.Continuous
                ? int.MaxValue
                : requestCount;
        }
    }

    public ModbusExceptionCode ValidateRequest(
        byte unitIdentifier,
        ModbusFunctionCode functionCode,
        ushort startingAddress,
        ushort countOrValue,
        out ModbusErrorSimulationHit? hit)
    {
        lock (_syncRoot)
        {
            hit = null;
            // Requests that fall outside the rule return OK without using up the countdown.
            if (!_rule.IsEnabled ||
                !MatchesScope(_rule.Scope, functionCode) ||
                !MatchesUnit(_rule.UnitIdentifier, unitIdentifier) ||
                !MatchesAddress(_rule.AddressStart, _rule.AddressEnd, startingAddress))
            {
                return ModbusExceptionCode.OK;
            }

            // A non-continuous rule whose countdown is already zero is switched off here, and the
            // request passes.
            if (_rule.TriggerMode != ModbusErrorSimulationTriggerMode.Continuous && _remainingRequests <= 0)
            {
                _rule = _rule with { IsEnabled = false };
                return ModbusExceptionCode.OK;
            }

            int? remainingAfter = null;
            var autoDisabled = false;
            if (_rule.TriggerMode != ModbusErrorSimulationTriggerMode.Continuous)
            {
                // With a count of 3, the hits leave 2, 1 and then 0. The third hit disables the
                // rule and reports autoDisabled, so later requests return OK at the first check.
                _remainingRequests = Math.Max(0, _remainingRequests - 1);
                remainingAfter = _remainingRequests;
                autoDisabled = _remainingRequests == 0;
                if (autoDisabled)
                {
                    _rule = _rule with { IsEnabled = false };
                }
            }

            // Actions that do not use an exception response return OK. The caller still gets a hit
            // carrying the action and the delay to apply.
            var exceptionCode = ModbusErrorSimulationOptions.UsesExceptionResponse(_rule.Action)
                ? _rule.ExceptionCode
                : ModbusExceptionCode.OK;

            // The delay is only reported in the hit; this method itself never waits.
            hit = new ModbusErrorSimulationHit(
                DateTimeOffset.Now,
                unitIdentifier,
                functionCode,
                startingAddress,
                countOrValue,
                exceptionCode,
                _rule.Action,
                _rule.DelayMilliseconds,
                remainingAfter,
                autoDisabled);
            return exceptionCode;
        }
    }

    private static bool MatchesUnit(byte? configuredUnitIdentifier, byte actualUnitIdentifier)
    {
        // A null configured unit matches every unit identifier.
        return !configuredUnitIdentifier.HasValue || configuredUnitIdentifier.Value == actualUnitIdentifier;
    }

    /// <summary>
    /// Both bounds are inclusive and a null bound is open. With 100–200, addresses 100 and 200
    /// match but 99 and 201 do not. Only the starting address is tested, not how far the request
    /// reaches.
    /// </summary>
    private static bool MatchesAddress(ushort? addressStart, ushort? addressEnd, ushort startingAddress)
    {
        if (addressStart.HasValue && startingAddress < addressStart.Value)
        {
            return false;
        }

        if (addressEnd.HasValue && startingAddress > addressEnd.Value)
        {
            return false;
        }

        return true;
    }

    private static bool MatchesScope(
        ModbusErrorSimulationScope scope,
        ModbusFunctionCode functionCode)
    {
        // Any scope other than ReadsOnly or WritesOnly matches every function code.
        return scope switch
        {
            ModbusErrorSimulationScope.ReadsOnly => IsReadFunction(functionCode),
            ModbusErrorSimulationScope.WritesOnly => IsWriteFunction(functionCode),
            _ => true
        };
    }

    private static bool IsReadFunction(ModbusFunctionCode functionCode)
    {
        // ReadWriteMultipleRegisters appears in both lists, so it matches under ReadsOnly and
        // WritesOnly alike.
        return functionCode is
            ModbusFunctionCode.ReadCoils or
            ModbusFunctionCode.ReadDiscreteInputs or
            ModbusFunctionCode.ReadHoldingRegisters or
            ModbusFunctionCode.ReadInputRegisters or
            ModbusFunctionCode.ReadExceptionStatus or
            ModbusFunctionCode.ReadFileRecord or
            ModbusFunctionCode.ReadWriteMultipleRegisters or
            ModbusFunctionCode.ReadFifoQueue;
    }

    private static bool IsWriteFunction(ModbusFunctionCode functionCode)
    {
        return functionCode is
            ModbusFunctionCode.WriteSingleCoil or
            ModbusFunctionCode.WriteSingleRegister or
            ModbusFunctionCode.WriteMultipleCoils or
            ModbusFunctionCode.WriteMultipleRegisters or
            ModbusFunctionCode.WriteFileRecord or
            ModbusFunctionCode.MaskWriteRegister or
            ModbusFunctionCode.ReadWriteMultipleRegisters;
    }
}
