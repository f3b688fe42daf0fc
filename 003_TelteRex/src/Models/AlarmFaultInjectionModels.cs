using System.Collections.Generic;

namespace TelteRex.Models;

/// <summary>
/// One writable surface that a fault can target. The panel compiles an
/// authority descriptor into this shape — the scenario studio does not invent
/// points. IsBoolean selects the inverted toggle (the original object-alarm
/// panel's proven affordance) over the number/text input.
/// </summary>
public sealed record AlarmFaultInjectionPoint(
    string Id,
    string DisplayName,
    string Unit,
    bool IsBoolean)
{
    /// <summary>
    /// One authority node's operating surface, rendered on that node's own row
    /// (the transfer's authoritative location / transport / meter point).
    /// </summary>
    public string Details { get; init; } = string.Empty;
}

/// <summary>
/// One enabled alarm-authority node, compiled into the panel's own row. A
/// location whose paths independently own Xfer_Status splits into one target
/// per reporting path — Locked Out on path A and Manual on path B are distinct
/// authoritative facts.
/// </summary>
public sealed record AlarmFaultInjectionTarget(
    string Id,
    string DisplayName,
    AlarmFaultTargetKind Kind,
    IReadOnlyList<AlarmFaultInjectionPoint> Points);

/// <summary>
/// The live injection surface the running simulator publishes: which authority
/// the loaded scenario currently resolves to, and the points a fault may
/// target. ProjectId and PlanSignature identify the carrier — the signature
/// changes whenever a different plan is loaded, so a fault armed against a
/// prior compilation can never be applied to the carrier that replaced it.
/// </summary>
public sealed record AlarmFaultInjectionContext(
    string ProjectId,
    string PlanSignature,
    bool IsActive,
    IReadOnlyList<AlarmFaultInjectionTarget> Targets);
