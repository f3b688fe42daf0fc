using System;
using FluentModbus;
using TelteRex.Helpers;

namespace TelteRex.Models;

/// <summary>
/// Selectable scope option for Error Simulation UI ComboBox.
/// </summary>
public sealed record ModbusErrorSimulationScopeOption(
    string ResourceKey,
    string FallbackDisplayName,
    ModbusErrorSimulationScope Scope)
{
    /// <summary>
    /// Gets the currently preferred UI language display name for this option.
    /// </summary>
    public string DisplayName => LocalizationResourceHelper.GetString(ResourceKey, FallbackDisplayName);
}

/// <summary>
/// Selectable trigger option for Error Simulation UI ComboBox.
/// </summary>
public sealed record ModbusErrorSimulationTriggerOption(
    string ResourceKey,
    string FallbackDisplayName,
    ModbusErrorSimulationTriggerMode TriggerMode)
{
    /// <summary>
    /// Gets the currently preferred UI language display name for this option.
    /// </summary>
    public string DisplayName => LocalizationResourceHelper.GetString(ResourceKey, FallbackDisplayName);
}

/// <summary>
/// Selectable behavior option for Error Simulation UI ComboBox.
/// </summary>
public sealed record ModbusErrorSimulationActionOption(
    string ResourceKey,
    string FallbackDisplayName,
    ModbusErrorSimulationAction Action,
    ModbusErrorSimulationConnectionApplicability Applicability = ModbusErrorSimulationConnectionApplicability.Common)
{
    /// <summary>
    /// Gets the currently preferred UI language display name for this option.
    /// </summary>
    public string DisplayName => LocalizationResourceHelper.GetString(ResourceKey, FallbackDisplayName);
}

/// <summary>
/// Defines a one-shot or repeated Modbus exception injection rule.
/// </summary>
/// <param name="IsEnabled">Whether the rule is active.</param>
/// <param name="ExceptionCode">Modbus exception code to inject.</param>
/// <param name="Scope">Communication scope targeted by the injected error.</param>
/// <param name="TriggerMode">How many matching requests the rule consumes.</param>
/// <param name="RequestCount">Number of matching requests to consume.</param>
/// <param name="UnitIdentifier">Optional target unit identifier.</param>
/// <param name="AddressStart">Optional first target address.</param>
/// <param name="AddressEnd">Optional last target address.</param>
/// <param name="Action">Behavior applied when the rule matches.</param>
/// <param name="DelayMilliseconds">Response delay in milliseconds.</param>
public sealed record ModbusErrorSimulationRule(
    bool IsEnabled,
    ModbusExceptionCode ExceptionCode,
    ModbusErrorSimulationScope Scope,
    ModbusErrorSimulationTriggerMode TriggerMode,
    int RequestCount,
    byte? UnitIdentifier,
    ushort? AddressStart,
    ushort? AddressEnd,
    ModbusErrorSimulationAction Action = ModbusErrorSimulationAction.ExceptionResponse,
    int DelayMilliseconds = 0)
{
    /// <summary>
    /// Gets a disabled default rule.
    /// </summary>
    public static ModbusErrorSimulationRule Disabled { get; } = new(
        false,
        ModbusExceptionCode.ServerDeviceFailure,
        ModbusErrorSimulationScope.AllRequests,
        ModbusErrorSimulationTriggerMode.NextRequest,
        1,
        null,
        null,
        null);
}

/// <summary>
/// Represents a single matched Error Simulation injection.
/// </summary>
public sealed class ModbusErrorSimulationHit : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ModbusErrorSimulationHit"/> class.
    /// </summary>
    public ModbusErrorSimulationHit(
        DateTimeOffset timestamp,
        byte unitIdentifier,
        ModbusFunctionCode functionCode,
        ushort startingAddress,
        ushort countOrValue,
        ModbusExceptionCode exceptionCode,
        ModbusErrorSimulationAction action,
        int delayMilliseconds,
        int? remainingRequests,
        bool isExhausted)
    {
        // Timestamp comes from the caller rather than being read here, so the caller chooses the
        // clock. Every property is get-only, so a hit cannot change after it is raised, even if
        // handlers keep it or read it later.
        Timestamp = timestamp;
        UnitIdentifier = unitIdentifier;
        FunctionCode = functionCode;
        StartingAddress = startingAddress;
        // CountOrValue keeps the raw 16-bit field as it came in. It holds a quantity for reads and
        // multi-writes and the written value for single writes, so FunctionCode decides how it is
        // read.
        CountOrValue = countOrValue;
        // ExceptionCode is not nullable, so every hit carries one even when Action is not
        // ExceptionResponse. Read it together with Action before showing it as the error that was
        // sent.
        ExceptionCode = exceptionCode;
        Action = action;
        // DelayMilliseconds copies the rule's configured value, which defaults to 0. It is not a
        // measured delay, and it may be nonzero even when Action does not use it.
        DelayMilliseconds = delayMilliseconds;
        // RemainingRequests is stored as given, with no check against IsExhausted. Null means the
        // rule has no bound, so there is nothing to count down. A bounded rule that reaches 0 is
        // expected to arrive with IsExhausted set. Listeners should test IsExhausted rather than
        // compare RemainingRequests with 0, because that comparison never matches the unbounded
        // case.
        RemainingRequests = remainingRequests;
        IsExhausted = isExhausted;
    }

    /// <summary>
    /// Gets the hit timestamp.
    /// </summary>
    public DateTimeOffset Timestamp { get; }

    /// <summary>
    /// Gets the request unit identifier.
    /// </summary>
    public byte UnitIdentifier { get; }

    /// <summary>
    /// Gets the matched Modbus function code.
    /// </summary>
    public ModbusFunctionCode FunctionCode { get; }

    /// <summary>
    /// Gets the request starting address.
    /// </summary>
    public ushort StartingAddress { get; }

    /// <summary>
    /// Gets the request quantity or write value.
    /// </summary>
    public ushort CountOrValue { get; }

    /// <summary>
    /// Gets the injected exception code.
    /// </summary>
    public ModbusExceptionCode ExceptionCode { get; }

    /// <summary>
    /// Gets the applied behavior.
    /// </summary>
    public ModbusErrorSimulationAction Action { get; }

    /// <summary>
    /// Gets the configured response delay.
    /// </summary>
    public int DelayMilliseconds { get; }

    /// <summary>
    /// Gets the remaining request count after consuming this hit, when bounded.
    /// </summary>
    public int? RemainingRequests { get; }

    /// <summary>
    /// Gets a value indicating whether the rule is exhausted after this hit.
    /// </summary>
    public bool IsExhausted { get; }
}
