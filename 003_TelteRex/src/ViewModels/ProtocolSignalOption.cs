/*
 * Immutable pair of a signal identifier and its display text.
 */
namespace TelteRex.ViewModels;

public sealed record ProtocolSignalOption(string Id, string Display);
