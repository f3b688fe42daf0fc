/*
 * A view model holds one compressor heat exchanger's settings: point ids, publish and solenoid
 * flags, and numeric tuning values. Each field marked ObservableProperty becomes a generated
 * property that raises change notifications. Turning the solenoid, pressure or temperature toggle
 * off blanks its point id. Turning one on fills a blank id from its option list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompressorHeatExchangerConfigurationItem : ObservableObject
{
    /// <summary>
    /// All four option lists start empty. The handlers below read the solenoid, pressure and
    /// temperature lists to choose a default point, so those lists must be filled before a toggle
    /// is switched on, or the chosen id stays empty.
    /// </summary>
    public ObservableCollection<PlantSystemPointOption> StepperCommandPointOptions { get; } = new();

    public ObservableCollection<PlantSystemPointOption> SolenoidCommandPointOptions { get; } = new();

    public ObservableCollection<PlantSystemPointOption> PressureOutputPointOptions { get; } = new();

    public ObservableCollection<PlantSystemPointOption> TemperatureOutputPointOptions { get; } = new();

    [ObservableProperty]
    private bool _useCompressorDischargeMeasurements;

    [ObservableProperty]
    private bool _hasSolenoidValve;

    [ObservableProperty]
    private string _stepperCommandPointId = "water-loop-io/points/AnalogOutput1";

    [ObservableProperty]
    private string _solenoidCommandPointId = "water-loop-io/points/DigitalOutput1";

    [ObservableProperty]
    private bool _publishPressureOutput;

    [ObservableProperty]
    private string _pressureOutputPointId = "water-loop-io/points/AnalogInput1";

    [ObservableProperty]
    private bool _publishTemperatureOutput;

    [ObservableProperty]
    private string _temperatureOutputPointId = "water-loop-io/points/EnteringCondenserWaterTemperature";

    [ObservableProperty]
    private bool _publishSuperheatOutput;

    [ObservableProperty]
    private string _superheatOutputPointId = "water-loop-io/points/AnalogInput2";

    [ObservableProperty]
    private double _designMassFlowKgPerSecond = 8d;

    [ObservableProperty]
    private double _baseInterstagePressurePsig = 45d;

    [ObservableProperty]
    private double _massFlowPressureGainPsig = 35d;

    [ObservableProperty]
    private double _valvePressureReliefPsig = 25d;

    [ObservableProperty]
    private double _baseSuperheatKelvin = 14d;

    [ObservableProperty]
    private double _massFlowSuperheatGainKelvin = 8d;

    [ObservableProperty]
    private double _valveCoolingGainKelvin = 16d;

    [ObservableProperty]
    private double _superheatSetpointKelvin = 8d;

    [ObservableProperty]
    private double _stepperResponseSeconds = 5d;

    [ObservableProperty]
    private double _capacityGainAtFullOpenPercent = 10d;

    [ObservableProperty]
    private double _pressureFullScalePsig = 200d;

    [ObservableProperty]
    private double _superheatFullScaleKelvin = 40d;

    /// <summary>
    /// Summary is computed on each read and raises no notification of its own, so the solenoid
    /// handler announces its change.
    /// </summary>
    public string Summary => HasSolenoidValve
        ? "AO stepper + DO solenoid"
        : "AO stepper; no interstage solenoid";

    /// <summary>
    /// The generated hook runs after HasSolenoidValve changes value. Turning it on keeps an
    /// existing id and fills only a blank one, using the first option whose Id is non-blank. For
    /// example, options "" and "DO2" give "DO2", and no options give an empty string.
    /// </summary>
    partial void OnHasSolenoidValveChanged(bool value)
    {
        if (!value)
        {
            SolenoidCommandPointId = string.Empty;
        }
        else if (string.IsNullOrWhiteSpace(SolenoidCommandPointId))
        {
            SolenoidCommandPointId = SolenoidCommandPointOptions.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
        }

        // Summary depends on HasSolenoidValve, so bindings to it refresh only through this call.
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// Turning the flag off returns at once, so the blanked id is never refilled here.
    /// </summary>
    partial void OnPublishPressureOutputChanged(bool value)
    {
        if (!value)
        {
            PressureOutputPointId = string.Empty;
            return;
        }

        if (string.IsNullOrWhiteSpace(PressureOutputPointId))
        {
            PressureOutputPointId = PressureOutputPointOptions.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
        }
    }

    /// <summary>
    /// This handler works the same way as the pressure handler, using the temperature point and its
    /// option list.
    /// </summary>
    partial void OnPublishTemperatureOutputChanged(bool value)
    {
        if (!value)
        {
            TemperatureOutputPointId = string.Empty;
            return;
        }

        if (string.IsNullOrWhiteSpace(TemperatureOutputPointId))
        {
            TemperatureOutputPointId = TemperatureOutputPointOptions.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
        }
    }
}
