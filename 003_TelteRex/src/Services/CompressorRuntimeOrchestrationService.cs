/*
 * Routes each compressor runtime operation to one of two type-specific adapters, picked on every
 * call by the isTtMode flag rather than by any mode stored in the service. The methods add no
 * logic of their own, so switching modes between calls only changes which adapter handles the next
 * request.
 */
using System.Net.Sockets;
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Resolves the active per-type runtime adapter (TT or VT) and forwards
/// catalog enumeration, register-cache default seeding, the publish cycle
/// and the external Modbus read cycle to it.
/// </summary>
public sealed class CompressorRuntimeOrchestrationService
{
    /// <summary>
    /// Both adapters are created with the service and reused for its lifetime, so any state an
    /// adapter keeps survives switches to the other mode and back.
    /// </summary>
    private readonly ICompressorTypeRuntimeAdapter _ttAdapter = new TtCompressorProtocolRuntimeAdapter();
    private readonly ICompressorTypeRuntimeAdapter _vtAdapter = new VtCompressorProtocolRuntimeAdapter();

    public CompressorPointCatalog GetCatalog(bool isTtMode)
    {
        return GetAdapter(isTtMode).Catalog;
    }

    public void ApplyRegisterDefaults(
        bool isTtMode,
        CompressorRegisterRuntime registerRuntime,
        string? selectedModel,
        RefrigerantProperties.RefrigerantType selectedRefrigerant,
        int accessLevelValue,
        Action<int, ushort, RuntimePointSource, string?> setRegisterCacheValue)
    {
        GetAdapter(isTtMode).ApplyRegisterDefaults(
            registerRuntime,
            selectedModel,
            selectedRefrigerant,
            accessLevelValue,
            setRegisterCacheValue);
    }

    public CompressorProtocolPublishResult PublishRegisters(
        bool isTtMode,
        CompressorRegisterRuntime registerRuntime,
        CompressorProtocolPublishServices services,
        CompressorProtocolPublishSnapshot snapshot)
    {
        return GetAdapter(isTtMode).PublishRegisters(registerRuntime, services, snapshot);
    }

    public CompressorProtocolReadResult ReadExternalRegisters(
        bool isTtMode,
        CompressorProtocolReadServices services,
        CompressorProtocolReadSnapshot snapshot)
    {
        return GetAdapter(isTtMode).ReadExternalRegisters(services, snapshot);
    }

    /// <summary>
    /// False always means VT; there is no third adapter to fall back to.
    /// </summary>
    private ICompressorTypeRuntimeAdapter GetAdapter(bool isTtMode)
    {
        return isTtMode ? _ttAdapter : _vtAdapter;
    }
}
