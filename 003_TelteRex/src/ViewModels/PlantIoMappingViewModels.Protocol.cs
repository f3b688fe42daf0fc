/*
 * Holds the editable settings of one protocol input as observable properties generated by the MVVM
 * toolkit, and keeps the aggregate-command flag in step with the role id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class PlantProtocolAdapterConfigurationItem : ObservableObject
{
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private string _displayName = "Protocol input";
    [ObservableProperty] private string _roleId = string.Empty;
    [ObservableProperty] private string _stableDeviceId = string.Empty;
    [ObservableProperty] private int _address = 40001;
    [ObservableProperty] private RawRegisterValueType _valueType;
    [ObservableProperty] private RawByteOrder _byteOrder;
    [ObservableProperty] private RawWordOrder _wordOrder;
    [ObservableProperty] private RawCodecKind _codecKind;
    [ObservableProperty] private double _scale = 1;
    [ObservableProperty] private double _offset;
    [ObservableProperty] private double _precision = 0.01;
    [ObservableProperty] private string _unitId = "unitless";
    [ObservableProperty] private int _bitIndex;

    /// <summary>
    /// Must be given in the object initializer and cannot change afterwards.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Computed from RoleId on every read, so it raises no change notice of its own.
    /// </summary>
    public bool IsAggregateCommandRole => PlantIoRoles.IsAggregateCommand(RoleId);

    partial void OnRoleIdChanged(string value)
    {
        // Called by the generated RoleId setter; without it, bindings would keep showing the old
        // flag.
        OnPropertyChanged(nameof(IsAggregateCommandRole));
    }
}
