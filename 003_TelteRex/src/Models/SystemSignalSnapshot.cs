/*
 * Immutable records that capture, at one system version and UTC time, the objects, each signal's
 * definition paired with its state, the aliases, and the active producer and command writer for
 * each signal.
 */
using System;
using System.Collections.Generic;

namespace TelteRex.Models;

public sealed record SystemSignalCommandWriter(string WriterId, int Priority);

public sealed record SystemSignalSnapshotEntry(
    SystemSignalDefinition Definition,
    SystemSignalState State);

/// <summary>
/// Record equality compares the list and dictionary members by reference, not by their contents.
/// </summary>
public sealed record SystemSignalSnapshot(
    long SystemVersion,
    DateTime TimestampUtc,
    IReadOnlyList<SystemObjectDefinition> Objects,
    IReadOnlyList<SystemSignalSnapshotEntry> Signals,
    IReadOnlyList<SystemSignalCompatibilityAlias> CompatibilityAliases,
    IReadOnlyDictionary<SystemSignalId, string> ActiveProducers,
    IReadOnlyDictionary<SystemSignalId, SystemSignalCommandWriter> ActiveCommandWriters);
