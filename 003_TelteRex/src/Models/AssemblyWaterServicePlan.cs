using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// The compiled assembly's owned water service. Topology alone is not a model:
/// one endpoint-backed team needs its branches proven, while independent
/// branches or chillers need their own pump/prescribed-flow/source contract.
/// Every condition and output is a pinned role resolved by machine identity;
/// the service never scans a profile or chooses a topical point id.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyWaterServicePlan
{
    public string SchemaVersion { get; set; } = "1.0";
    /// <summary>
    /// Enum members default to their zero value when the JSON omits them, so a missing mode is not
    /// an error.
    /// </summary>
    public AssemblyFlowMode FlowMode { get; set; }
    public AssemblyPumpAuthority PumpAuthority { get; set; }
    public AssemblyPumpStartPolicy StartPolicy { get; set; }
    public List<AssemblyWaterBranchContract> Branches { get; set; } = [];

    /// <summary>
    /// Pump run committed by the running gate (before CHWP's own first-order
    /// ramp, which adds the sanctioned settling window on top).
    /// </summary>
    public double PumpOverrunSeconds { get; set; }

    /// Write-authorized and snapshot-applied run command; the observed flow
    /// trigger never has pump-write authority (null-owned roles orphan).
    public AssemblyScopedPoint? PumpEnableRequest { get; set; }
    /// <summary>
    /// Separate from PumpEnableRequest: the request is what is written, this is what the snapshot
    /// shows as applied.
    /// </summary>
    public AssemblyScopedPoint? PumpCommandApplied { get; set; }
    /// Applied run plus the motor's own current proof (null-owned roles orphan).
    public AssemblyScopedPoint? PumpRunningProof { get; set; }
}

/// <summary>
/// One chilled-water branch. <see cref="PathKind"/> names how its flow PROOF is
/// stated — the observer needs a discriminant it consumes, and the proof comes
/// from elsewhere: a metered flowing path observes its own meter (the module's
/// policy), an unmetered one observes its owning pump's applied command (the
/// applied command is the truthful proof an orifice can give).
/// Valves are ordered toward the module; the final valve owns the physical
/// return-water path when a flow outcome is asserted.
/// Command authority and flow evidence are orthogonal for every branch,
/// whatever its path kind — "flowing" or "metered" names how a module MEASURES,
/// not whether its valves are commanded:
/// - Self-commanded: the harness may press every corroborated valve, including
///   a metered one (the meter proves the press — valve to meter to FCV).
/// - Externally driven: the branch's valves must be pinned roles the named
///   definition DECLARES external — role identity, never topical point-id
///   strings or path kinds. The team's observer proves command authority from
///   the declaration and the settled consequence from the contrary evidence;
///   the harness itself consumes a declared-external role neither by writing
///   it nor by reading an expected-position target out of the aperture law.
///   The lab drivers here set the assembly's own commands / cooling call — the
///   branch's motive force.
/// Mixing the two within one branch is what corrupts proof orientation;
/// submission rejects it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyWaterBranchContract
{
    /// <summary>
    /// Defaults to the enum's zero value if omitted; it selects how flow is proven, not whether
    /// valves are commanded.
    /// </summary>
    public AssemblyWaterPathKind PathKind { get; set; }
    public string MachineId { get; set; } = "";
    public List<AssemblyIsolationValveContract> Valves { get; set; } = [];

    /// Bound independent path-on driver only: null means the contract does not
    /// own a watersource cooling-call role and is driven by any flowing branch.
    /// A following path declares no role here — inheriting a named path's own
    /// command is the whole point of pairing it.
    public string? WaterRequestPointId { get; set; }

    /// <summary>
    /// Bound independent path-on driver, following form. A metered path with
    /// its OWN source timeline commands its own pinned Command_Path<c>i</c>_On
    /// role, and its flowless proof must hold that apart from the OTHER
    /// path's observed sourcing. False is the unbound driver (no cooling-call
    /// role owned at all). The two forms are mutually exclusive, and exactly
    /// one path of a paired, opposed emitter/receiver team may follow.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FollowsSeriesWaterRequest { get; set; }

    /// Independent written apertures. A series branch has no command source.
    public string? WaterPathOpenRequestPointId { get; set; }
    /// <summary>
    /// Null means no prescribed flow is stated for this branch; zero is a distinct, explicit value.
    /// </summary>
    public double? PrescribedFlowKgPerSecond { get; set; }

}

/// <summary>
/// Technical valves may open toward FullyOpen. Safety valves may enter that
/// written range, but FullyOpen is reserved for the same pinned feedback
/// identity extracted from plain commissioned hardware.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class AssemblyIsolationValveContract
{
    /// <summary>
    /// Identifies the valve within its branch; the list order runs toward the module, so reordering
    /// changes which valve owns the return path.
    /// </summary>
    public string Id { get; set; } = "";
    public AssemblyValveCommandKind CommandKind { get; set; }
    /// <summary>
    /// Analog valves are assembly-owned by construction — their 0..1 command
    /// holding register has one pinned writer (the study plan). Recorded here
    /// rather than left as a normative sentence in a JSON description: an
    /// AssemblyOwned role together with extracted-device <see cref="PositionFeedbackPointId"/>
    /// is a substitution the frozen device maps would presume fixes.
    /// </summary>
    public AssemblyValveFeedbackOwner FeedbackOwner { get; set; }
    /// <summary>Analog valves only: the 0..1 command holding register.</summary>
    public string? CommandPointId { get; set; }
    /// <summary>
    /// Analog valves only: the exact source of 0..1 position feedback —
    /// usually an extracted surrogate's published read holding register or a
    /// first-class FeedbackPercent role, never an assumed
    /// FullyOpenThresholdPercent.
    /// </summary>
    public string? PositionFeedbackPointId { get; set; }
    /// Digital valves only: the discrete open proof used as whole-way
    /// evidence for commissioning and FullyOpen.
    public string? OpenProofPointId { get; set; }
    /// <summary>
    /// The two inversion flags are independent, so command polarity and proof polarity can differ
    /// on one valve.
    /// </summary>
    public bool InvertDigitalCommand { get; set; }
    public bool InvertOpenProof { get; set; }
    public double InitialPositionPercent { get; set; }
    /// <summary>
    /// In percent, like InitialPositionPercent, while command and feedback registers are on a 0..1
    /// scale; compare only after converting, e.g. feedback 0.95 is 95, below the default 100.
    /// </summary>
    public double FullyOpenThresholdPercent { get; set; } = 100.0;
    /// <summary>
    /// Both times are in seconds and default to 0 when omitted from the JSON.
    /// </summary>
    public double TravelSeconds { get; set; }
    public double ConfirmationDelaySeconds { get; set; }

    /// <summary>
    /// A pinned comm-dead contract class (SystemPointRole.ValveCommDead) that
    /// freezes this valve's feedback: integration stops at the frozen position
    /// while the command is still written — the failure class a stuck position
    /// feedback cannot distinguish from a closing valve, and whose forward
    /// consequence (a stalled chilled-water branch) no pure staleness rule
    /// reaches, because a frozen half-open position still presents a flowing
    /// liveness proof. Explicit opt-in OWNED BY THE ASSEMBLY'S OWN PLAN
    /// (<see cref="AssemblyPlanFaultInjector"/> binds and writes it): absent an
    /// active binding no contract exists, so no profile's fault inventory ever
    /// moves a compiled valve — the same rule the enable-edge and architected
    /// separation fault classes follow, as opposed to the frozen-wire and
    /// bad-process inventories the unbound evaluator classifies. Omitted from
    /// written plans while null. The contract is capability-gated, so a host
    /// serial train runs no process model and honestly compiles nothing here,
    /// exactly as the feedback-generator loop does.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StuckPointId { get; set; }

    /// <summary>
    /// An assembly-owned status point: 0 = position feedback fresh, 1 = the
    /// feedback wire timed out -> open-with-alarm. Omitted from written plans
    /// while null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FeedbackAvailablePointId { get; set; }
}
