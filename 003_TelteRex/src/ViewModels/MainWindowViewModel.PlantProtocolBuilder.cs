/*
 * Declares immutable option records, each pairing an Id with a DisplayName, some with extra
 * fields; as records, options with equal fields compare equal. Only the water confirmation option
 * localizes its text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;
using PidLab.Core;

namespace TelteRex.ViewModels;

/// <summary>
/// A role option also fixes a data type, dimension and default unit id.
/// </summary>
public sealed record PlantProtocolRoleOption(
    string Id,
    string DisplayName,
    SystemPointDataType DataType,
    string Dimension,
    string DefaultUnitId);

public sealed record PlantProtocolDeviceOption(string Id, string DisplayName, string Detail);

public sealed record PlantRefrigerantLevelLocationOption(string Id, string DisplayName);

public sealed record PlantRefrigerantVesselModelModeOption(string Id, string DisplayName);

public sealed record PlantLiquidLineRouteOption(string Id, string DisplayName);

public sealed record PlantInterstageSourceOption(string Id, string DisplayName);

public sealed record PlantMainLiquidPathOption(string Id, string DisplayName);

public sealed record PlantPressureReliefCommandModeOption(string Id, string DisplayName);

public sealed record PlantWaterConfirmationModeOption(string Id, string DisplayName, string Description)
{
    /// <summary>
    /// Recomputed through Localize on every read; nothing is cached.
    /// </summary>
    public string LocalizedDisplayName => IntegrationDisplayText.Localize(DisplayName);
    public string LocalizedDescription => IntegrationDisplayText.Localize(Description);
}
