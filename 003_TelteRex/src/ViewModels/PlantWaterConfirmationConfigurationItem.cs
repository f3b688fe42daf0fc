/*
 * Holds the editable plant water confirmation settings as an observable view model, with defaults
 * for each point id, delay and flow value. The Mode string drives the computed flags and summary
 * text, so changing it raises notifications for all of them. Turning off the pump-enable or
 * ready-output switch clears the matching point id.
 */
using TelteRex.Helpers;
using TelteRex.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class PlantWaterConfirmationConfigurationItem : ObservableObject
{
    [ObservableProperty]
    private string _enteringTemperaturePointId = "water-loop-io/points/EnteringWaterTemperature";

    [ObservableProperty]
    private string _leavingTemperaturePointId = "water-loop-io/points/LeavingWaterTemperature";

    [ObservableProperty]
    private string _mode = PlantWaterConfirmationModes.Disabled;

    [ObservableProperty]
    private bool _useEnableRequest = true;

    [ObservableProperty]
    private string _enableRequestPointId = "water-loop-io/points/DigitalInput1";

    [ObservableProperty]
    private string _pumpEnablePointId = string.Empty;

    [ObservableProperty]
    private bool _usePumpEnable;

    [ObservableProperty]
    private string _pumpEquipmentDeviceIdsText = string.Empty;

    [ObservableProperty]
    private string _digitalProofOutputPointId = "water-loop-io/points/DigitalInput2";

    [ObservableProperty]
    private string _analogFlowOutputPointId = "water-loop-io/points/AnalogInput1";

    [ObservableProperty]
    private bool _writeReadyOutput = true;

    [ObservableProperty]
    private string _readyOutputPointId = "water-loop-io/points/DigitalInput3";

    [ObservableProperty]
    private double _proofDelaySeconds = 3;

    [ObservableProperty]
    private double _normalFlowKgPerSecond = 60;

    [ObservableProperty]
    private double _analogFullScaleKgPerSecond = 60;

    [ObservableProperty]
    private double _minimumFlowKgPerSecond = 1;

    [ObservableProperty]
    private double _waterHeatCapacityKjPerKgK = 4.186;

    /// <summary>
    /// Any Mode other than Disabled counts as configured, including strings not defined in
    /// PlantWaterConfirmationModes.
    /// </summary>
    public bool IsConfigured => Mode != PlantWaterConfirmationModes.Disabled;

    public bool HasDigitalProof => PlantWaterConfirmationModes.HasDigitalProof(Mode);

    public bool HasAnalogFlow => PlantWaterConfirmationModes.HasAnalogFlow(Mode);

    /// <summary>
    /// Disabled, and any Mode not matched by the three cases, falls through to the no-signals text.
    /// </summary>
    public string Summary => Mode switch
    {
        PlantWaterConfirmationModes.DigitalSwitch => "Publish a delayed digital water switch.",
        PlantWaterConfirmationModes.AnalogFlow => "Publish analog flow and prove it against the minimum flow.",
        PlantWaterConfirmationModes.Combined => "Require both the digital confirmation and valid analog flow.",
        _ => "No Water Confirmation signals are generated."
    };

    public string LocalizedSummary => IntegrationDisplayText.Localize(Summary);

    /// <summary>
    /// These properties have no backing fields. Without these calls, bound views would keep showing
    /// values computed from the previous Mode.
    /// </summary>
    partial void OnModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsConfigured));
        OnPropertyChanged(nameof(HasDigitalProof));
        OnPropertyChanged(nameof(HasAnalogFlow));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(LocalizedSummary));
    }

    partial void OnUsePumpEnableChanged(bool value)
    {
        // The id is cleared only when the switch turns off. Turning it back on does not restore
        // the old id, so it must be entered again.
        if (!value)
            PumpEnablePointId = string.Empty;
    }

    partial void OnWriteReadyOutputChanged(bool value)
    {
        // The same rule applies here: unchecking discards the default or entered id, and
        // re-checking leaves it empty.
        if (!value)
            ReadyOutputPointId = string.Empty;
    }
}
