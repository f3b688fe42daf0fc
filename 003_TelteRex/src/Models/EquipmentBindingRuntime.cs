/*
 * Immutable records carry equipment bindings from compilation to runtime: each compiled binding
 * pairs a definition with its signal and equipment point, a plan holds two such lists, and a
 * snapshot reports cycle counts, active bindings and diagnostics.
 */
namespace TelteRex.Models;

/// <summary>
/// RegisterTarget and BitIndex are nullable, so a compiled binding may have neither a register nor
/// a bit position.
/// </summary>
public sealed record CompiledEquipmentBinding(
    EquipmentBindingDefinition Definition,
    SystemSignalDefinition Signal,
    SystemPointDefinition EquipmentPoint,
    RegisterTarget? RegisterTarget,
    string RegisterEncoding,
    int? BitIndex);

/// <summary>
/// Signature and CompiledUtc identify the plan; ToSystem and FromSystem keep bindings in separate
/// lists.
/// </summary>
public sealed record CompiledEquipmentBindingPlan(
    string Signature,
    DateTime CompiledUtc,
    IReadOnlyList<CompiledEquipmentBinding> ToSystem,
    IReadOnlyList<CompiledEquipmentBinding> FromSystem);

public sealed record EquipmentBindingCompileResult(
    bool Succeeded,
    CompiledEquipmentBindingPlan Plan,
    IReadOnlyList<EquipmentBindingDiagnostic> Diagnostics);

public sealed record EquipmentBindingRuntimeLink(
    string BindingId,
    SystemSignalId SignalId,
    SystemPointId EquipmentPointId,
    EquipmentBindingDirection Direction,
    int Priority);

public sealed record EquipmentBindingRuntimeSnapshot(
    string ActiveSignature,
    DateTime? LastCycleTimestampUtc,
    long ExecutedCycles,
    IReadOnlyList<string> ActiveBindingIds,
    IReadOnlyList<EquipmentBindingRuntimeLink> Bindings,
    IReadOnlyList<EquipmentBindingDiagnostic> Diagnostics)
{
    /// <summary>
    /// The property initializer runs once, so every read returns the same instance: empty
    /// signature, no last cycle, zero cycles and empty lists.
    /// </summary>
    public static EquipmentBindingRuntimeSnapshot Empty { get; } = new(
        string.Empty,
        null,
        0,
        Array.Empty<string>(),
        Array.Empty<EquipmentBindingRuntimeLink>(),
        Array.Empty<EquipmentBindingDiagnostic>());
}
