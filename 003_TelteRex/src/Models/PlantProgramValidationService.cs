/*
 * Result records for program validation: a success flag plus a list of diagnostics, each with a
 * severity, code, message and optional module id.
 */
using PidLab.Core;

namespace TelteRex.Models;

public sealed record PlantProgramValidationResult(bool Succeeded, IReadOnlyList<PlantProgramDiagnostic> Diagnostics);

public sealed record PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity Severity, string Code, string Message, string? ModuleId = null);
