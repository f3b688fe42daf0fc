namespace TelteRex.Services;

using System.Collections.Generic;
using TelteRex.Models;

/// <summary>
/// Ordered from least to most severe, so the numeric value rises with severity.
/// </summary>
public enum EquipmentProfileDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

public sealed record EquipmentProfileDiagnostic(
    EquipmentProfileDiagnosticSeverity Severity,
    string Code,
    string Message);

/// <summary>
/// Reference and Profile may be null when resolution fails; Diagnostics then explains why.
/// </summary>
public sealed record EquipmentProfileInstanceAnalysis(
    bool Succeeded,
    EquipmentProfileReference? Reference,
    EquipmentProfileDefinition? Profile,
    IReadOnlyList<EquipmentProfileDiagnostic> Diagnostics);

public sealed record EquipmentProfileEnrichmentResult(
    int DeviceCount,
    int PointRoleCount);
