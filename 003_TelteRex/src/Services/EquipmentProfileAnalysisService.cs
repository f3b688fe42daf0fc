/*
 * Declares immutable result records for equipment profile checks: a coded diagnostic with a
 * severity, a per-instance outcome with an optional reference and profile, and enrichment counts.
 */
namespace TelteRex.Services;

using System.Collections.Generic;
using TelteRex.Models;

public sealed record EquipmentProfileDiagnostic(
    EquipmentProfileDiagnosticSeverity Severity,
    string Code,
    string Message);

public sealed record EquipmentProfileInstanceAnalysis(
    bool Succeeded,
    EquipmentProfileReference? Reference,
    EquipmentProfileDefinition? Profile,
    IReadOnlyList<EquipmentProfileDiagnostic> Diagnostics);

public sealed record EquipmentProfileEnrichmentResult(
    int DeviceCount,
    int PointRoleCount);
