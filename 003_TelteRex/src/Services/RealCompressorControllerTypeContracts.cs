/*
 * Adapters through which one compressor type supplies its own behavior: the UI adapter answers
 * presentation questions from a context object, and the runtime adapter owns a point catalog,
 * seeds register defaults, publishes registers and reads external ones.
 */
using TelteRex.Models;
using System;

namespace TelteRex.Services;

public interface ICompressorTypeUiAdapter
{
    bool IsVttModel(CompressorUiPresentationContext context);
    bool IsVtxIgvActive(CompressorUiPresentationContext context);
    bool SupportsIgvControl(CompressorUiPresentationContext context);
    bool UsesIfvPosition(CompressorUiPresentationContext context);
    string GetVanePositionLabel(CompressorUiPresentationContext context);
    string GetSecondaryValveLabel(CompressorUiPresentationContext context);
    string GetControlledAssistSummary(CompressorUiPresentationContext context);
    string GetVtCapacityStatusText(CompressorUiPresentationContext context);
    CompressorStatusIndicatorPresentation GetStatusIndicatorPresentation(ushort compressorStatus);
}

public interface ICompressorTypeRuntimeAdapter
{
    CompressorPointCatalog Catalog { get; }
    /// <summary>
    /// Takes the selected model, refrigerant and access level, and hands values back through the
    /// setRegisterCacheValue callback instead of a return value.
    /// </summary>
    void ApplyRegisterDefaults(
        CompressorRegisterRuntime registerRuntime,
        string selectedModel,
        RefrigerantProperties.RefrigerantType selectedRefrigerant,
        int accessLevelValue,
        Action<int, ushort, RuntimePointSource, string> setRegisterCacheValue);
    /// <summary>
    /// Publishing and reading each take a services bundle and a snapshot and return a result
    /// object, so the adapter works on state the caller passes in.
    /// </summary>
    CompressorProtocolPublishResult PublishRegisters(
        CompressorRegisterRuntime registerRuntime,
        CompressorProtocolPublishServices services,
        CompressorProtocolPublishSnapshot snapshot);
    CompressorProtocolReadResult ReadExternalRegisters(
        CompressorProtocolReadServices services,
        CompressorProtocolReadSnapshot snapshot);
}
