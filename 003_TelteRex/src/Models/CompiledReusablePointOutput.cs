/*
 * Immutable record for one point output read from SourceSlot; unlike the input record, its
 * register target cannot be null.
 */
using PidLab.Core;

namespace TelteRex.Models;

public sealed record CompiledReusablePointOutput(
    string NodeId,
    string DisplayName,
    SystemPointId PointId,
    SystemPointDefinition Definition,
    int SourceSlot,
    RegisterTarget RegisterTarget,
    string RegisterEncoding,
    int? BitIndex);
