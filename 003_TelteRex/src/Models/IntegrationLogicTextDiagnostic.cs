/*
 * Immutable diagnostic pairing a line number with a code and message.
 */
namespace TelteRex.Models;

public sealed record IntegrationLogicTextDiagnostic(
    int Line,
    string Code,
    string Message);
