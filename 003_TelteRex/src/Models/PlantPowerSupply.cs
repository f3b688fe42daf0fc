/*
 * Records describing equipment power: an init-only profile with defaults, plus a positional
 * per-target supply state snapshot.
 */
namespace TelteRex.Models;

public sealed record EquipmentPowerProfile
{
    public string TargetId { get; init; } = "";
    public string SupplyGroup { get; init; } = "Plant";
    public string UpstreamAdapterId { get; init; } = "";
    public BackupSupplyKind Backup { get; init; } = BackupSupplyKind.None;
    /// <summary>
    /// Timing defaults are hold-up 30, boot 2 and recharge 60 seconds, and can be overridden only
    /// through object initializers.
    /// </summary>
    public double HoldUpSeconds { get; init; } = 30;
    public double BootSeconds { get; init; } = 2;
    public double RechargeSeconds { get; init; } = 60;
    public double ControllerPowerKw { get; init; }
    public double AuxiliaryOperatingPowerKw { get; init; }
    public bool OperatingPowerOnBackup { get; init; }
    /// <summary>
    /// Defaults to true, while OperatingPowerOnBackup defaults to false.
    /// </summary>
    public bool RequireRestartAcknowledgement { get; init; } = true;
}

public sealed record EquipmentSupplyState(string TargetId, bool GridAvailable, bool ControllerPowered, bool Communicating, bool OperatingPowered, bool RestartRequired, double BackupRemainingSeconds, double BootRemainingSeconds, double GridControllerKw, double BackupControllerKw);
