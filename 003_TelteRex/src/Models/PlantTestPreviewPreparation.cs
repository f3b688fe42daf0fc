/*
 * Immutable record of accepted preview settings with source identity, schedule fingerprint and
 * acceptance time, stamped with the preview contract version.
 */
using PidLab.Core.Preview;

namespace TelteRex.Models;

public sealed record PlantTestPreviewPreparation
{
    public string SchemaVersion { get; init; } = PreviewContract.Version;
    public PreviewIdentity? Source { get; init; }
    public PreviewPreparation Settings { get; init; } = new();
    public string ScheduleFingerprint { get; init; } = "";
    public DateTime AcceptedUtc { get; init; }
    public string ControllerMatch { get; init; } = "Unverified";
}
