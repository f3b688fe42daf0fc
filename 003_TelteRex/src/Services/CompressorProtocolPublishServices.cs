/*
 * Declares the immutable data passed into and out of publishing compressor readings to protocol
 * registers: the bundle of services used, the input snapshot, and the optional stepper values that
 * result.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Every value defaults to null, so default(CompressorProtocolPublishResult) carries no stepper
/// values.
/// </summary>
public readonly record struct CompressorProtocolPublishResult(
    double? Stepper1LastWrittenValue = null,
    double? Stepper2LastWrittenValue = null,
    double? Stepper1DisplayValue = null);

public sealed record CompressorProtocolPublishServices(
    RegisterBindingRegistry RegisterBindingRegistry,
    CompressorPointRegisterSynchronizationService PointRegisterSynchronizationService,
    CompressorFaultRegisterCompositionService FaultRegisterCompositionService,
    VTCompressorRuntimeService VtRuntimeService,
    VtStagingRuntimeService VtStagingRuntimeService);

/// <summary>
/// Tt and Vt are both optional; either, both or neither may be set.
/// </summary>
public sealed record CompressorProtocolPublishSnapshot(
    RuntimePointSource Source,
    string LastWriter,
    TtCompressorProtocolPublishData? Tt = null,
    VtCompressorProtocolPublishData? Vt = null);
