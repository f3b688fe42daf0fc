/*
 * Identifies one capacity controller for a plant test and derives a one-line label and a
 * PreviewCapacityBinding, whose point ids and timeout follow from Id and ScanSeconds.
 */
using PidLab.Core.Preview;

namespace TelteRex.Models;

/// <summary>
/// Plant identity and capacity-equivalent output of one reviewed device controller for a machine design-test run.
/// </summary>
public sealed record PlantTestCapacityControllerIdentity(
    string Id,
    string SystemId,
    string ScopeId,
    string IntegrationProjectId,
    string IntegrationSignature,
    double ScanSeconds,
    string Profile,
    string SettingsFingerprint)
{
    public string Description => $"{this.Id} · {this.Profile} · {this.ScanSeconds:g} s scan";

    /// <summary>
    /// Built anew on every read. The timeout is twice the scan time but never below 2 s, so a 0.5 s
    /// scan gives 2 s and a 3 s scan gives 6 s.
    /// </summary>
    public PreviewCapacityBinding Binding => new(
        PreviewCapacityExecution.InternalController,
        RequestPointId: "capacity-controller/" + this.Id + "/request",
        AcceptedPointId: "capacity-controller/" + this.Id + "/readback",
        OwnerId: "PlantTest",
        AcknowledgementTimeoutSeconds: Math.Max(2.0, this.ScanSeconds * 2.0),
        ReleaseCommand: "ReleaseCapacityAction/v1",
        LossBehavior: "ReleaseAndAbort");
}
