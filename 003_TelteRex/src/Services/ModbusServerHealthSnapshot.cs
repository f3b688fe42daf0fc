/*
 * Captures a Modbus server's health at one moment and adds a listening check and a helper for the
 * age of the last request.
 */
using System;
using System.Linq;
using FluentModbus;

namespace TelteRex.Services;

public sealed record ModbusServerHealthSnapshot(
    bool IsRunning,
    ModbusConnectionType? ConnectionType,
    DateTime SessionStartedUtc,
    DateTime? LastRequestUtc,
    long RequestCount,
    long RejectedRequestCount)
{
    /// <summary>
    /// A non-null server counts as listening unless it is an RTU server that is not listening. When
    /// a unit is given, it must also be among the server's identifiers.
    /// </summary>
    internal static bool IsListening(ModbusServer? server, byte? unit = null) =>
        server is not null &&
        server is not ModbusRtuServer { IsListening: false } &&
        (unit is null || server.UnitIdentifiers.Contains(unit.Value));

    /// <summary>
    /// Returns NaN when no request was seen. A capture time earlier than the last request gives 0.
    /// </summary>
    public double RequestAgeSeconds(DateTime capturedUtc) =>
        LastRequestUtc is null
            ? double.NaN
            : Math.Max(0, (capturedUtc - LastRequestUtc.Value).TotalSeconds);
}
