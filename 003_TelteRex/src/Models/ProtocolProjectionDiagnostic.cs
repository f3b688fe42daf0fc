/*
 * Carries one projection diagnostic, with optional endpoint and entry ids as plain strings.
 */
namespace TelteRex.Models;

public sealed record ProtocolProjectionDiagnostic(
    ProtocolProjectionDiagnosticSeverity Severity,
    string Code,
    string Message,
    string? EndpointId = null,
    string? EntryId = null);
