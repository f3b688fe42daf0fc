/*
 * Immutable record tying one point input to its slot, with a register target, which may be null,
 * plus an encoding and an optional bit index.
 */
using PidLab.Core;

namespace TelteRex.Models;

public sealed record CompiledReusablePointInput(
    string NodeId,
    string DisplayName,
    SystemPointId PointId,
    SystemPointDefinition Definition,
    int Slot,
    RegisterTarget? RegisterTarget,
    string RegisterEncoding,
    int? BitIndex);
