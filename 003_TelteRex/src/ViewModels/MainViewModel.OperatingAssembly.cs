/*
 * Defines view-model types for the operating panel: selector choices, HVAC device status,
 * per-module water route status and endpoint rows. OperatingModuleStatus starts with dash
 * placeholders and a gray brush until Update receives a sample, the module's devices and channels,
 * and a unit system. Update then combines these into one state and a set of formatted readings,
 * and raises a single change notification. State names also serve as localization key suffixes and
 * brush selectors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>One selectable module/device for runtime IO and compressor-control selectors.</summary>
public sealed record PlantModuleChoice(string Id, string Label);

/// <summary>HVAC device state shown by the operating assembly.</summary>
public sealed record OperatingDeviceStatus(
    string Label,
    string State,
    Brush Brush,
    PlantEquipmentTarget? Target)
{
    public string DisplayState => LocalizationResourceHelper.GetString("PlantStage3_" + State, State);
}

/// <summary>Live water route status for one module.</summary>
public sealed class OperatingModuleStatus : ObservableObject
{
    public OperatingModuleStatus(string id, string label)
    {
        Id = id;
        Label = label;
        State = "";
        Brush = Brushes.Gray;
        Water = "—";
        Cooling = "—";
        Power = "—";
        // Empty arrays keep Devices and Channels non-null before the first Update, so consumers
        // can enumerate them without null checks.
        Devices = System.Array.Empty<OperatingDeviceStatus>();
        Channels = System.Array.Empty<AssemblyChannelIndicator>();
    }

    public string Id { get; }
    public string Label { get; }
    public string State { get; private set; }
    public Brush Brush { get; private set; }
    public string Water { get; private set; }
    public string Cooling { get; private set; }
    public string Power { get; private set; }
    public IReadOnlyList<OperatingDeviceStatus> Devices { get; private set; }
    public IReadOnlyList<AssemblyChannelIndicator> Channels { get; private set; }

    internal void Update(
        OverviewModuleSample? sample,
        IReadOnlyList<OperatingDeviceStatus> devices,
        IReadOnlyList<AssemblyChannelIndicator> channels,
        SystemPointDisplayUnitSystem units)
    {
        Devices = devices;
        Channels = channels;
        // State precedence: any Fault wins, then Unavailable (a device, a missing sample or
        // non-Good quality), then Running, Starting, and Idle only when none apply.
        string state = devices.Any(d => d.State == "Fault")
            ? "Fault"
            : devices.Any(d => d.State == "Unavailable") || sample is null || sample.Quality != SystemPointQuality.Good
                ? "Unavailable"
                : devices.Any(d => d.State == "Running")
                    ? "Running"
                    : devices.Any(d => d.State == "Starting")
                        ? "Starting"
                        : "Idle";
        State = LocalizationResourceHelper.GetString("PlantStage3_" + state, state);
        // The brush is chosen from the unlocalized state, because localized text would not match
        // the labels in StateBrush.
        Brush = StateBrush(state);
        // Each end is formatted on its own, so a missing sample shows "— → —" and a sample with
        // only an entering value shows a dash on the leaving side.
        Water = Temperature(sample?.EnteringCelsius) + " → " + Temperature(sample?.LeavingCelsius);
        Cooling = sample?.DeliveredCoolingKw is { } kw
            ? $"{SystemPointDisplayFormatter.PowerFromKilowatts(kw, units):0.##} {SystemPointDisplayFormatter.PowerSymbol(units)}"
            : "—";
        // Unlike Cooling, compressor power is not converted to the selected unit system and always
        // reads in kW, for example 3.456 gives "3.46 kW".
        Power = sample?.CompressorPowerKw is { } p ? $"{p:0.##} kW" : "—";
        // The setters are private and raise nothing themselves, so an empty property name tells
        // bindings that every property may have changed.
        OnPropertyChanged(string.Empty);

        string Temperature(double? value) => value is double c
            ? $"{SystemPointDisplayFormatter.TemperatureFromCelsius(c, units):0.##} {SystemPointDisplayFormatter.TemperatureSymbol(units)}"
            : "—";
    }

    /// <summary>
    /// Any unmatched state, including Idle, falls through to Gray, the same brush the constructor
    /// sets.
    /// </summary>
    internal static Brush StateBrush(string state) => state switch
    {
        "Fault" => Brushes.IndianRed,
        "Running" => Brushes.MediumSeaGreen,
        "Starting" => Brushes.Goldenrod,
        "Unavailable" => Brushes.SlateGray,
        _ => Brushes.Gray
    };
}

public sealed record AssemblyCompressorChoice(string MachineId, string DeviceId, string Label);
public sealed record AssemblyWaterRequest(string MachineId, string PointId, string Label);
public sealed record AssemblyManualInput(string MachineId, string PointId, string Label, string Unit);
public sealed record AssemblyIoDeviceChoice(string Id, string Label);

/// <summary>Resolved endpoint values shown in the operating panel.</summary>
public sealed partial class AssemblyLogicOperatingRow : ObservableObject
{
    public AssemblyLogicOperatingRow(string point)
    {
        Point = point;
        _value = "—";
        _quality = "Disabled";
    }

    public string Point { get; }
    /// <summary>
    /// The generated Value and Quality properties raise change notifications, so the panel updates
    /// when an endpoint resolves. They start as "—" and "Disabled".
    /// </summary>
    [ObservableProperty] private string _value;
    [ObservableProperty] private string _quality;
}
