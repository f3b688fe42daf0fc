/*
 * Pairs a system point with its register target, encoding and optional bit index, and gets its
 * write mask from NamedPointRegisterCodec.
 */
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed record CompiledPlantTestPoint(
    SystemPointId Id,
    string DisplayName,
    RegisterTarget Target,
    string Encoding,
    int? BitIndex)
{
    public ushort WriteMask => NamedPointRegisterCodec.WriteMask(Encoding, BitIndex);
}

internal sealed record CompiledPlantTestClaim(RegisterTarget Target, ushort WriteMask);
