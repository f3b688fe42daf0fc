/*
 * Replay snapshot of output ownership for one target: the write mask requested, plus every claim
 * recorded against it. Each claim has an owner kind, priority, activation order, and its raw,
 * relevant and resolved masks.
 */
using System.Text.Json.Serialization;
using PidLab.Core;

namespace TelteRex.Models;

public sealed class PlantTestReplayOwnershipSnapshot
{
    public string Target { get; set; } = string.Empty;
    public ushort RequestedWriteMask { get; set; }
    public List<PlantTestReplayOwnershipClaim> Claims { get; set; } = [];

    /// <summary>
    /// Written as four uppercase hex digits, so a mask of 10 shows as 0x000A.
    /// </summary>
    [JsonIgnore]
    public string RequestedWriteMaskText => $"0x{RequestedWriteMask:X4}";
}

public sealed class PlantTestReplayOwnershipClaim
{
    public string OwnerId { get; set; } = string.Empty;
    public OutputOwnerKind OwnerKind { get; set; }
    public int Priority { get; set; }
    public ushort WriteMask { get; set; }
    public ushort RelevantWriteMask { get; set; }
    public ushort ResolvedWriteMask { get; set; }
    public bool ExplicitlyActivated { get; set; }
    public long ActivationSequence { get; set; }

    [JsonIgnore]
    public bool IsSuperseded => RelevantWriteMask != 0 && ResolvedWriteMask != RelevantWriteMask;
}
