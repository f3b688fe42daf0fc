/*
 * Pairs an optional system object kind with its display label.
 */
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed record ProtocolMapTargetKindOption(SystemObjectKind? Kind, string DisplayName);
