/*
 * Parse outcome bundling a success flag, the produced document and its diagnostics.
 */
namespace TelteRex.Models;

public sealed record IntegrationLogicTextParseResult(
    bool Succeeded,
    IntegrationLogicTextDocument Document,
    IReadOnlyList<IntegrationLogicTextDiagnostic> Diagnostics);
