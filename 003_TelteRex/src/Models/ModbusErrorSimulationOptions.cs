/*
 * Holds fixed catalogs of error-simulation choices, each entry pairing a key string, a display
 * label and an enum value. Exception and action entries also carry a connection applicability,
 * which GetExceptionOptions and GetActionOptions check through AppliesToConnection to offer only
 * what suits a TCP or non-TCP connection. UsesExceptionResponse and UsesTcpReconnect split a
 * chosen action into its two possible effects, so the combined action reports true to both.
 * GetActionDisplayName maps an action back to its label. The lists are built once by static
 * initializers and shared by every caller.
 */
using System.Collections.Generic;
using System.Linq;
using FluentModbus;

namespace TelteRex.Models;

public static class ModbusErrorSimulationOptions
{
    /// <summary>
    /// Where keeps source order, so this order is the order callers see. The last two entries are
    /// Tcp-only, so a non-TCP connection gets the first seven.
    /// </summary>
    public static IReadOnlyList<ModbusErrorSimulationExceptionOption> ExceptionOptions { get; } =
    [
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionServerDeviceFailure", "Server device failure (0x04)", ModbusExceptionCode.ServerDeviceFailure, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionIllegalFunction", "Illegal function (0x01)", ModbusExceptionCode.IllegalFunction, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionIllegalDataAddress", "Illegal data address (0x02)", ModbusExceptionCode.IllegalDataAddress, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionIllegalDataValue", "Illegal data value (0x03)", ModbusExceptionCode.IllegalDataValue, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionAcknowledge", "Acknowledge / long operation (0x05)", ModbusExceptionCode.Acknowledge, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionServerDeviceBusy", "Server device busy (0x06)", ModbusExceptionCode.ServerDeviceBusy, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionMemoryParityError", "Memory parity error (0x08)", ModbusExceptionCode.MemoryParityError, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionGatewayPathUnavailable", "Gateway path unavailable (0x0A)", ModbusExceptionCode.GatewayPathUnavailable, ModbusErrorSimulationConnectionApplicability.Tcp),
        new ModbusErrorSimulationExceptionOption("ErrorSim_ExceptionGatewayTargetFailed", "Gateway target failed to respond (0x0B)", ModbusExceptionCode.GatewayTargetFailedToRespond, ModbusErrorSimulationConnectionApplicability.Tcp)
    ];

    /// <summary>
    /// Scope entries carry no applicability, and no filter method exists for them here, so every
    /// connection sees all three.
    /// </summary>
    public static IReadOnlyList<ModbusErrorSimulationScopeOption> ScopeOptions { get; } =
    [
        new ModbusErrorSimulationScopeOption("ErrorSim_ScopeAllRequests", "All requests", ModbusErrorSimulationScope.AllRequests),
        new ModbusErrorSimulationScopeOption("ErrorSim_ScopeReadsOnly", "Reads only", ModbusErrorSimulationScope.ReadsOnly),
        new ModbusErrorSimulationScopeOption("ErrorSim_ScopeWritesOnly", "Writes only", ModbusErrorSimulationScope.WritesOnly)
    ];

    /// <summary>
    /// Trigger entries are likewise unfiltered and identical for TCP and non-TCP connections.
    /// </summary>
    public static IReadOnlyList<ModbusErrorSimulationTriggerOption> TriggerOptions { get; } =
    [
        new ModbusErrorSimulationTriggerOption("ErrorSim_TriggerNextRequest", "Next request", ModbusErrorSimulationTriggerMode.NextRequest),
        new ModbusErrorSimulationTriggerOption("ErrorSim_TriggerRequestCount", "Request count", ModbusErrorSimulationTriggerMode.RequestCount),
        new ModbusErrorSimulationTriggerOption("ErrorSim_TriggerContinuous", "Continuous", ModbusErrorSimulationTriggerMode.Continuous)
    ];

    /// <summary>
    /// Two entries are Common and two are Tcp, so a non-TCP connection is offered only the
    /// exception response and the delayed normal response.
    /// </summary>
    public static IReadOnlyList<ModbusErrorSimulationActionOption> ActionOptions { get; } =
    [
        new ModbusErrorSimulationActionOption("ErrorSim_ActionExceptionResponse", "Exception response", ModbusErrorSimulationAction.ExceptionResponse, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationActionOption("ErrorSim_ActionDelayedNormalResponse", "Delayed normal response", ModbusErrorSimulationAction.DelayedResponse, ModbusErrorSimulationConnectionApplicability.Common),
        new ModbusErrorSimulationActionOption("ErrorSim_ActionTcpReconnectDrop", "TCP reconnect / drop", ModbusErrorSimulationAction.TcpReconnect, ModbusErrorSimulationConnectionApplicability.Tcp),
        new ModbusErrorSimulationActionOption("ErrorSim_ActionExceptionTcpReconnect", "Exception + TCP reconnect", ModbusErrorSimulationAction.ExceptionAndTcpReconnect, ModbusErrorSimulationConnectionApplicability.Tcp)
    ];

    /// <summary>
    /// The result is lazy: the filter runs again on each enumeration. With isTcpConnection false it
    /// yields seven options, and with true it yields all nine.
    /// </summary>
    public static IEnumerable<ModbusErrorSimulationExceptionOption> GetExceptionOptions(bool isTcpConnection)
    {
        return ExceptionOptions.Where(option => AppliesToConnection(option.Applicability, isTcpConnection));
    }

    public static IEnumerable<ModbusErrorSimulationActionOption> GetActionOptions(bool isTcpConnection)
    {
        return ActionOptions.Where(option => AppliesToConnection(option.Applicability, isTcpConnection));
    }

    /// <summary>
    /// Rtu entries apply only when the connection is not TCP, although none of the lists above use
    /// Rtu. Any value outside the three named cases returns false, which hides that option.
    /// </summary>
    private static bool AppliesToConnection(ModbusErrorSimulationConnectionApplicability applicability, bool isTcpConnection)
    {
        return applicability switch
        {
            ModbusErrorSimulationConnectionApplicability.Common => true,
            ModbusErrorSimulationConnectionApplicability.Tcp => isTcpConnection,
            ModbusErrorSimulationConnectionApplicability.Rtu => !isTcpConnection,
            _ => false
        };
    }

    /// <summary>
    /// ExceptionAndTcpReconnect is true both here and in UsesTcpReconnect. DelayedResponse is false
    /// in both.
    /// </summary>
    public static bool UsesExceptionResponse(ModbusErrorSimulationAction action)
    {
        return action == ModbusErrorSimulationAction.ExceptionResponse
            || action == ModbusErrorSimulationAction.ExceptionAndTcpReconnect;
    }

    public static bool UsesTcpReconnect(ModbusErrorSimulationAction action)
    {
        return action == ModbusErrorSimulationAction.TcpReconnect
            || action == ModbusErrorSimulationAction.ExceptionAndTcpReconnect;
    }

    /// <summary>
    /// Uses the label of the first option whose action matches. An action with no entry falls back
    /// to its enum name, while DelayedResponse yields "Delayed normal response".
    /// </summary>
    public static string GetActionDisplayName(ModbusErrorSimulationAction action)
    {
        return ActionOptions.FirstOrDefault(option => option.Action == action)?.DisplayName ?? action.ToString();
    }
}
