/*
 * Groups the register binding registry, point-register synchronization service and both VT runtime
 * services into one immutable record.
 */
using TelteRex.Services;

namespace TelteRex.Services;

public sealed record CompressorProtocolReadServices(
    RegisterBindingRegistry RegisterBindingRegistry,
    CompressorPointRegisterSynchronizationService PointRegisterSynchronizationService,
    VTCompressorRuntimeService VtRuntimeService,
    VtStagingRuntimeService VtStagingRuntimeService);
