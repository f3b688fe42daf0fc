/*
 * Packages the int-keyed register values with the runtime objects, fault manager and read state as
 * one record for protocol reads.
 */
using TelteRex.Services;

namespace TelteRex.Services;

/// <summary>
/// ExternalWriteOffsets is optional and is null when omitted, so readers must handle its absence.
/// </summary>
public sealed record CompressorProtocolReadSnapshot(
    IReadOnlyDictionary<int, ushort> Registers,
    CompressorRegisterRuntime RegisterRuntime,
    CompressorRuntimeContext RuntimeContext,
    FaultManager FaultManager,
    CompressorProtocolReadState State,
    IReadOnlySet<int>? ExternalWriteOffsets = null);
