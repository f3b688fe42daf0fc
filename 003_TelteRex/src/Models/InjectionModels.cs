/*
 * Sealed records carrying injection data: per-event state with its verdict, transport request
 * observations, graph node values, and plant power totals.
 */
using System;

namespace TelteRex.Models;
/// <summary>
/// The three actual-time values default to null when left out at construction.
/// </summary>
public sealed record CoordinatedInjectionEventState(string Id, string Target, string Kind, double Start, double End, string State, string Evidence, InjectionVerdict Verdict, double? ActualStartSeconds = null, double? ActualReleaseSeconds = null, double? ActualObservedSeconds = null);
public sealed record InjectionTransportObservation(DateTime Utc, string Target, string EventId, long RequestNumber, byte Unit, byte Function, ushort Address, ushort CountOrValue, string Disposition, int DelayMilliseconds, double Draw);
public sealed record InjectionGraphObservation(DateTime Utc, string Node, string Target, double Value);
/// <summary>
/// Only the operating, grid and backup inputs may be null.
/// </summary>
public sealed record PlantInjectionPowerTotals(double? OperatingKw, double? GridInputKw, double? BackupInputKw, double ControllerKw, double AdditionalLoadKw);
