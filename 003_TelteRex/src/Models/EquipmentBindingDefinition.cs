namespace TelteRex.Models;

/// <summary>
/// Linear transform; the defaults, scale 1 and offset 0, leave a value unchanged. Scale 2 with
/// offset 5 turns 10 into 25 if applied as value times scale plus offset.
/// </summary>
public sealed record EquipmentSignalTransform(double Scale = 1, double Offset = 0);

/// <summary>A first-class, stable mapping between a SystemSignal concept and an existing equipment point.</summary>
public sealed record EquipmentBindingDefinition(
    string Id,
    SystemSignalId SignalId,
    SystemPointId EquipmentPointId,
    EquipmentBindingDirection Direction,
    EquipmentSignalTransform Transform,
    int Priority = 0,
    bool Enabled = true,
    string Description = null);

/// <summary>Structured diagnostic for an equipment binding.</summary>
public sealed record EquipmentBindingDiagnostic(
    EquipmentBindingDiagnosticSeverity Severity,
    string Code,
    string Message,
    string BindingId = null);
