/*
 * Exposes list views over the five channel collections, plus the counts and summaries shown for
 * the selected group. SelectedIoGroup indexes IoGroups, so that array's order defines the group
 * numbers: 0 digital inputs, 1 analog inputs, 2 temperature inputs, 3 analog outputs, 4 digital
 * outputs. RefreshIoPresentation refreshes the views and raises the computed properties after
 * functions, language or the selected group change.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class IoModuleViewModel
{
    /// <summary>
    /// Assigned by InitializeIoPresentation during construction; null until then despite the
    /// null-forgiving initializer.
    /// </summary>
    public ICollectionView DigitalInputView { get; private set; } = null!;
    public ICollectionView AnalogInputView { get; private set; } = null!;
    public ICollectionView TemperatureInputView { get; private set; } = null!;
    public ICollectionView AnalogOutputView { get; private set; } = null!;
    public ICollectionView DigitalOutputView { get; private set; } = null!;

    /// <summary>
    /// A new array on each access, in the same order as IoGroups.
    /// </summary>
    private ICollectionView[] IoViews => new[]
    {
        DigitalInputView, AnalogInputView, TemperatureInputView, AnalogOutputView, DigitalOutputView
    };

    private IList[] IoGroups => new IList[]
    {
        DigitalInputs, AnalogInputs, TemperatureInputs, AnalogOutputs, DigitalOutputs
    };

    /// <summary>
    /// Returns the assigned function text, or empty for other objects; a blank function counts as
    /// unassigned.
    /// </summary>
    private static string FunctionOf(object channel) => channel switch
    {
        IoAnalogChannel analog => analog.Function,
        IoDigitalChannel digital => digital.Function,
        _ => string.Empty
    };

    private void InitializeIoPresentation()
    {
        ICollectionView Create(IList channels)
        {
            var view = new ListCollectionView(channels);
            return view;
        }

        DigitalInputView = Create(DigitalInputs);
        AnalogInputView = Create(AnalogInputs);
        TemperatureInputView = Create(TemperatureInputs);
        AnalogOutputView = Create(AnalogOutputs);
        DigitalOutputView = Create(DigitalOutputs);

        // The views are refreshed on each language change.
        _localizationService.LanguageChanged += (_, _) => RefreshIoPresentation();
    }

    /// <summary>
    /// The index is clamped into 0..4, so an out-of-range selection such as 7 shows the digital
    /// outputs, and -1 shows the digital inputs.
    /// </summary>
    public int SelectedIoAssignedCount =>
        IoGroups[Math.Clamp(SelectedIoGroup, 0, IoGroups.Length - 1)]
            .Cast<object>().Count(c => !string.IsNullOrWhiteSpace(FunctionOf(c)));

    public int SelectedIoTotalCount =>
        IoGroups[Math.Clamp(SelectedIoGroup, 0, IoGroups.Length - 1)].Count;

    public string IoChannelSummary => FormatText("Workspace_IoCount",
        "{0} assigned / {1} channels", SelectedIoAssignedCount, SelectedIoTotalCount);

    public string IoConnectionSummary => ConnectionType == ModbusConnectionType.Tcp
        ? $"TCP · {IpAddress}:{TcpPort}"
        : $"RTU · {SerialPortName} · {BaudRate}";

    private void RefreshIoPresentation()
    {
        // Guards calls made before the views exist.
        if (DigitalInputView is null) return;
        foreach (var view in IoViews) view.Refresh();
        OnPropertyChanged(nameof(SelectedIoAssignedCount));
        OnPropertyChanged(nameof(SelectedIoTotalCount));
        OnPropertyChanged(nameof(IoChannelSummary));
        OnPropertyChanged(nameof(IoConnectionSummary));
    }

    [RelayCommand]
    private void ToggleDigitalInputs() => IsDigitalInputsExpanded = !IsDigitalInputsExpanded;
    [RelayCommand]
    private void ToggleAnalogInputs() => IsAnalogInputsExpanded = !IsAnalogInputsExpanded;
    [RelayCommand]
    private void ToggleTemperatureInputs() => IsTemperatureInputsExpanded = !IsTemperatureInputsExpanded;
    [RelayCommand]
    private void ToggleAnalogOutputs() => IsAnalogOutputsExpanded = !IsAnalogOutputsExpanded;
    [RelayCommand]
    private void ToggleDigitalOutputs() => IsDigitalOutputsExpanded = !IsDigitalOutputsExpanded;

    /// <summary>
    /// Steps by 0.1; the adjust method coerces the result, so decreasing from 0 stays at 0.
    /// </summary>
    [RelayCommand]
    private void IncreaseAnalogInput(IoAnalogChannel? channel) => AdjustAnalogInput(channel, AnalogInputStep);

    [RelayCommand]
    private void DecreaseAnalogInput(IoAnalogChannel? channel) => AdjustAnalogInput(channel, -AnalogInputStep);

    [RelayCommand]
    private void IncreaseTemperature(IoAnalogChannel? channel) => AdjustTemperature(channel, TemperatureStep);

    [RelayCommand]
    private void DecreaseTemperature(IoAnalogChannel? channel) => AdjustTemperature(channel, -TemperatureStep);
}
