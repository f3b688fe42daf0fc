/*
 * Pairs a map compatibility state with a message about it.
 */
namespace TelteRex.Models;

public sealed record ProtocolEndpointMapCompatibilityAnalysis(
    ProtocolEndpointMapCompatibilityState State,
    string Message);
