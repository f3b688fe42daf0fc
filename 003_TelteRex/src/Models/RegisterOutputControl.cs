/*
 * Immutable records for register output ownership: owners, writes received from outside, ownership
 * diagnostics and claim snapshots with their write masks.
 */
namespace TelteRex.Models;

public sealed record OutputOwner(string Id, OutputOwnerKind Kind)
{
    /// <summary>
    /// Taken as the integer value of Kind, so any ranking follows the enum's declared values.
    /// </summary>
    public int Priority => (int)Kind;
}

public sealed record ExternalRegisterWrite(long Sequence, RegisterTarget Target, ushort RawValue, string Writer, DateTime ReceivedUtc);

public sealed record OutputOwnershipDiagnostic(DateTime TimestampUtc, RegisterTarget Target, string Code, string Message);

public sealed record OutputOwnershipClaimSnapshot(
    RegisterTarget Target,
    OutputOwner Owner,
    long ActivationSequence,
    bool ExplicitlyActivated,
    ushort WriteMask,
    ushort RelevantWriteMask,
    ushort ResolvedWriteMask);
