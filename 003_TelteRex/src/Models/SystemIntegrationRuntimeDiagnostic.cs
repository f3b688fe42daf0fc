using System.Runtime.CompilerServices;

namespace TelteRex.Models;

/// <summary>
/// Diagnostic produced by an integration runtime cycle.
/// </summary>
public sealed record SystemIntegrationRuntimeDiagnostic(DateTime TimestampUtc, string Code, string Message, long? CycleNumber = null);
