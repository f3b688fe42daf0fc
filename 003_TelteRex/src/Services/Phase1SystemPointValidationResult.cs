/*
 * Plain data holder for the outcome of one phase 1 system point check: connection, device and
 * point counts, a system version, a pass flag and check details.
 */
using TelteRex.ViewModels;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class Phase1SystemPointValidationResult
{
    public DateTime CapturedUtc { get; set; }
    public bool Passed { get; set; }
    public int ConnectionCount { get; set; }
    public int DeviceCount { get; set; }
    public int PointCount { get; set; }
    public int Vtx1600PointCount { get; set; }
    public int Tts500PointCount { get; set; }
    public int IoPointCount { get; set; }
    public long SystemVersion { get; set; }
    /// <summary>
    /// The three lists start empty rather than null, so callers can read or add to them without a
    /// null check.
    /// </summary>
    public List<Phase1SystemPointCheck> Checks { get; set; } = new();
    public List<string> Failures { get; set; } = new();
    public List<Phase1PointInventoryItem> SamplePointInventory { get; set; } = new();
}
