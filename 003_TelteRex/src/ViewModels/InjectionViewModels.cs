/*
 * Wraps injection settings for binding: an enum option with a localized label, an editable copy of
 * an equipment power profile, and an allow flag for one alarm fault injection point. The power
 * profile view model copies each model field into an observable property at construction, and
 * edits stay there until Build creates a new profile from the current values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// The constraint restricts T to enum types, so Value.ToString() gives the member name.
/// </summary>
public sealed class InjectionEnumOption<T>(T value, string resourceKey) : ObservableObject where T : struct, Enum
{
    public T Value { get; } = value;
    /// <summary>
    /// Looked up on every read rather than cached, with the member name passed as the second
    /// argument. This is why RefreshLanguage only has to raise a notification for bindings to
    /// re-read the label.
    /// </summary>
    public string DisplayName => LocalizationResourceHelper.GetString(resourceKey, Value.ToString());
    public void RefreshLanguage() => OnPropertyChanged(nameof(DisplayName));
}
public sealed partial class EquipmentPowerProfileViewModel(EquipmentPowerProfile p) : ObservableObject
{
    public string TargetId { get; } = p.TargetId;
    [ObservableProperty] private string _supplyGroup = p.SupplyGroup;
    [ObservableProperty] private string _upstreamAdapterId = p.UpstreamAdapterId;
    [ObservableProperty] private BackupSupplyKind _backup = p.Backup;
    [ObservableProperty] private double _holdUpSeconds = p.HoldUpSeconds;
    [ObservableProperty] private double _bootSeconds = p.BootSeconds;
    [ObservableProperty] private double _rechargeSeconds = p.RechargeSeconds;
    [ObservableProperty] private double _controllerPowerKw = p.ControllerPowerKw;
    [ObservableProperty] private double _auxiliaryOperatingPowerKw = p.AuxiliaryOperatingPowerKw;
    [ObservableProperty] private bool _operatingPowerOnBackup = p.OperatingPowerOnBackup;
    [ObservableProperty] private bool _requireRestartAcknowledgement = p.RequireRestartAcknowledgement;
    public EquipmentPowerProfile Build() => new() { TargetId=TargetId, SupplyGroup=SupplyGroup, UpstreamAdapterId=UpstreamAdapterId, Backup=Backup, HoldUpSeconds=HoldUpSeconds, BootSeconds=BootSeconds, RechargeSeconds=RechargeSeconds, ControllerPowerKw=ControllerPowerKw, AuxiliaryOperatingPowerKw=AuxiliaryOperatingPowerKw, OperatingPowerOnBackup=OperatingPowerOnBackup, RequireRestartAcknowledgement=RequireRestartAcknowledgement };
}
public sealed partial class InjectionAlarmAllowanceOption(AlarmFaultInjectionPoint point) : ObservableObject { public AlarmFaultInjectionPoint Point { get; } = point; [ObservableProperty] private bool _isAllowed; }
