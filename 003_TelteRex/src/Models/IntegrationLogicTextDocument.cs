/*
 * Immutable pairing of a project identifier with its visual integration graph.
 */
namespace TelteRex.Models;

public sealed record IntegrationLogicTextDocument(
    string ProjectId,
    VisualIntegrationGraphDocument Graph);
