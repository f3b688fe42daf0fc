/*
 * Holds the editable settings for one economizer slot, whose Type string selects none, a flash
 * tank or a heat exchanger. The constructor builds an inlet valve group and an evaporator-feed
 * valve group, then pairs their first three valves into three numbered liquid lines, so both
 * groups must expose at least three valves. Generated property setters call the partial
 * On...Changed hooks, which keep dependent settings consistent. Disabling analog valve command
 * turns off every feed valve and forces a solenoid. Turning off a published output clears its
 * point id, and turning one on fills a blank id from the first option with a non-blank Id.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using PidLab.Core;

using System.Collections.ObjectModel;

namespace TelteRex.ViewModels;

public sealed partial class PlantEconomizerConfigurationItem : ObservableObject
{
    public PlantEconomizerConfigurationItem()
    {
        InletValveGroup = new PlantValveGroupConfigurationItem("fte-inlet", "Condenser to FTE EXVs");
        EvaporatorFeedValveGroup = new PlantValveGroupConfigurationItem("fte-evaporator-feed", "FTE to Evaporator EXVs");
        // Liquid line n (1 to 3) is built from the valve object at index n-1 of each group.
        // Enabling or re-pointing one of those valves through a group therefore shows through the
        // line as well.
        LiquidLines = new ObservableCollection<PlantFlashTankLiquidLineConfigurationItem>(
            Enumerable.Range(0, 3).Select(index => new PlantFlashTankLiquidLineConfigurationItem(
                index + 1,
                InletValveGroup.Valves[index],
                EvaporatorFeedValveGroup.Valves[index])));
    }

    public required string Slot { get; init; }
    public int CircuitNumber { get; set; } = 1;
    public string DisplayName => $"Economizer {Slot}";
    public PlantValveGroupConfigurationItem InletValveGroup { get; }
    public PlantValveGroupConfigurationItem EvaporatorFeedValveGroup { get; }
    public ObservableCollection<PlantFlashTankLiquidLineConfigurationItem> LiquidLines { get; }
    /// <summary>
    /// Any Type other than the two known names gives "Not installed", while IsInstalled below is
    /// true for every value except "None".
    /// </summary>
    public string ControlLabel => Type switch
    {
        "FlashTank" => "Mass-flow level control",
        "HeatExchanger" => "Interstage superheat control",
        _ => "Not installed"
    };
    public bool IsInstalled => Type != "None";
    public bool IsFlashTank => Type == "FlashTank";
    public bool IsHeatExchanger => Type == "HeatExchanger";
    /// <summary>
    /// These two flags split flash tanks by SupportsAnalogValveCommand. Both are false for every
    /// other Type.
    /// </summary>
    public bool IsFlashSolenoidRequired => IsFlashTank && !SupportsAnalogValveCommand;
    public bool IsFlashSolenoidOptional => IsFlashTank && SupportsAnalogValveCommand;

    [ObservableProperty]
    private string _type = "None";

    /// <summary>
    /// Runs only when Type actually changes. Leaving the economizer uninstalled drops the solenoid,
    /// and its hook then clears the solenoid point id. Switching to an analog flash tank with no
    /// feed valve enabled re-enables valve 0 on the current flash command point. That assignment is
    /// made directly because FlashValveCommandPointId itself has not changed, so its hook would not
    /// fire. The computed properties read Type and are not generated, so their change notifications
    /// are raised by hand at the end.
    /// </summary>
    partial void OnTypeChanged(string value)
    {
        if (!IsInstalled)
        {
            HasSolenoidValve = false;
        }
        else if (IsFlashTank && SupportsAnalogValveCommand
            && EvaporatorFeedValveGroup.Valves.All(item => !item.Enabled))
        {
            EvaporatorFeedValveGroup.Valves[0].Enabled = true;
            EvaporatorFeedValveGroup.Valves[0].CommandPointId = FlashValveCommandPointId;
        }

        // Superheat publishing is reset on every type change, including a switch between two
        // installed types.
        PublishSuperheatOutput = false;
        OnPropertyChanged(nameof(ControlLabel));
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(IsFlashTank));
        OnPropertyChanged(nameof(IsHeatExchanger));
        OnPropertyChanged(nameof(IsFlashSolenoidRequired));
        OnPropertyChanged(nameof(IsFlashSolenoidOptional));
    }

    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private bool _hasSolenoidValve;

    /// <summary>
    /// Turning the solenoid off clears its point. Turning it on keeps a point already chosen, or
    /// else picks the first option with a non-blank Id, falling back to empty when the option list
    /// is empty or all blank.
    /// </summary>
    partial void OnHasSolenoidValveChanged(bool value)
    {
        if (!value)
        {
            FlashSolenoidCommandPointId = string.Empty;

            return;
        }

        if (string.IsNullOrWhiteSpace(FlashSolenoidCommandPointId))
        {
            FlashSolenoidCommandPointId = FlashSolenoidCommandPointOptions.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
        }
    }

    [ObservableProperty]
    private bool _supportsAnalogValveCommand = true;

    /// <summary>
    /// Clearing FlashValveCommandPointId runs its hook, which disables valve 0. The loop then
    /// disables every feed valve, which also covers the case where the id was already empty and no
    /// hook ran. Forcing HasSolenoidValve to true lets its hook pick a solenoid point. Setting this
    /// flag back to true restores neither the valves nor the id.
    /// </summary>
    partial void OnSupportsAnalogValveCommandChanged(bool value)
    {
        if (!value)
        {
            FlashValveCommandPointId = string.Empty;
            foreach (var item in EvaporatorFeedValveGroup.Valves)
            {
                item.Enabled = false;
            }
            HasSolenoidValve = true;
        }
        OnPropertyChanged(nameof(IsFlashSolenoidRequired));
        OnPropertyChanged(nameof(IsFlashSolenoidOptional));
    }

    [ObservableProperty]
    private bool _supportsPressureTemperatureOutputs = true;

    /// <summary>
    /// Only the false case acts. Both publish flags are turned off, and their own hooks then clear
    /// the pressure and temperature point ids.
    /// </summary>
    partial void OnSupportsPressureTemperatureOutputsChanged(bool value)
    {
        if (value)
        {
            return;
        }

        PublishFlashPressureOutput = false;
        PublishFlashTemperatureOutput = false;
    }

    [ObservableProperty]
    private string _flashValveCommandPointId = "water-loop-io/points/AnalogOutput1";

    /// <summary>
    /// Valve 0 of the evaporator feed group mirrors this id. A blank or whitespace value is stored
    /// on the valve and disables it, while any other value enables it.
    /// </summary>
    partial void OnFlashValveCommandPointIdChanged(string value)
    {
        var valve = EvaporatorFeedValveGroup.Valves[0];
        valve.CommandPointId = value;
        valve.Enabled = !string.IsNullOrWhiteSpace(value);
    }

    [ObservableProperty]
    private string _flashVesselModelMode = "EquilibriumTarget";

    [ObservableProperty]
    private double _flashEffectiveLiquidMassSpanKg = 100.0;

    [ObservableProperty]
    private string _flashSolenoidCommandPointId = "water-loop-io/points/DigitalOutput1";

    [ObservableProperty]
    private bool _publishFlashLevelOutput = true;

    [ObservableProperty]
    private string _flashLevelOutputPointId = "water-loop-io/points/AnalogInput1";

    [ObservableProperty]
    private bool _publishFlashPressureOutput;

    /// <summary>
    /// Follows the same pattern as the solenoid hook, applied to the pressure output point and its
    /// option list.
    /// </summary>
    partial void OnPublishFlashPressureOutputChanged(bool value)
    {
        if (!value)
        {
            FlashPressureOutputPointId = string.Empty;

            return;
        }

        if (string.IsNullOrWhiteSpace(FlashPressureOutputPointId))
        {
            FlashPressureOutputPointId = FlashPressureOutputPointOptions.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
        }
    }

    [ObservableProperty]
    private string _flashPressureOutputPointId = "water-loop-io/points/AnalogInput2";

    [ObservableProperty]
    private bool _publishFlashTemperatureOutput;

    /// <summary>
    /// Follows the same pattern for the temperature output point and its option list.
    /// </summary>
    partial void OnPublishFlashTemperatureOutputChanged(bool value)
    {
        if (!value)
        {
            FlashTemperatureOutputPointId = string.Empty;

            return;
        }

        if (string.IsNullOrWhiteSpace(FlashTemperatureOutputPointId))
        {
            FlashTemperatureOutputPointId = FlashTemperatureOutputPointOptions.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
        }
    }

    [ObservableProperty]
    private string _flashTemperatureOutputPointId = "water-loop-io/points/EnteringCondenserWaterTemperature";

    /// <summary>
    /// These option lists start empty, so until they are filled the hooks above fall back to an
    /// empty point id.
    /// </summary>
    public ObservableCollection<PlantSystemPointOption> FlashValveCommandPointOptions { get; } = new();

    public ObservableCollection<PlantSystemPointOption> FlashSolenoidCommandPointOptions { get; } = new();

    public ObservableCollection<PlantSystemPointOption> FlashLevelOutputPointOptions { get; } = new();

    public ObservableCollection<PlantSystemPointOption> FlashPressureOutputPointOptions { get; } = new();

    public ObservableCollection<PlantSystemPointOption> FlashTemperatureOutputPointOptions { get; } = new();

    [ObservableProperty]
    private double _flashDesignMassFlowKgPerSecond = 8.0;

    [ObservableProperty]
    private double _flashNominalLevelPercent = 50.0;

    [ObservableProperty]
    private double _flashMassFlowGainPercent = 35.0;

    [ObservableProperty]
    private double _flashValveGainPercent = 35.0;

    [ObservableProperty]
    private double _flashMinimumLevelPercent = 10.0;

    [ObservableProperty]
    private double _flashMaximumLevelPercent = 90.0;

    [ObservableProperty]
    private double _flashResponseSeconds = 20.0;

    [ObservableProperty]
    private double _flashBasePressurePsig = 45.0;

    [ObservableProperty]
    private double _flashMassFlowPressureGainPsig = 35.0;

    [ObservableProperty]
    private double _flashValvePressureReliefPsig = 25.0;

    [ObservableProperty]
    private double _flashPressureFullScalePsig = 200.0;

    [ObservableProperty]
    private string _flashPointConfigStatus = string.Empty;

    [ObservableProperty]
    private string _liquidLineCapacitySummary = "No compressor capacity route currently selects this FTE.";

    [ObservableProperty]
    private string _stepperCommandPointId = "water-loop-io/points/AnalogOutput1";

    [ObservableProperty]
    private string _solenoidCommandPointId = "water-loop-io/points/DigitalOutput1";

    /// <summary>
    /// Unlike the flash pressure and temperature flags, these publish flags have no hooks, so
    /// turning one off leaves its point id in place. Only PublishSuperheatOutput is reset, and that
    /// happens in the Type hook.
    /// </summary>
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
    private double _heatDesignMassFlowKgPerSecond = 8.0;

    [ObservableProperty]
    private double _baseInterstagePressurePsig = 45.0;

    [ObservableProperty]
    private double _massFlowPressureGainPsig = 35.0;

    [ObservableProperty]
    private double _valvePressureReliefPsig = 25.0;

    [ObservableProperty]
    private double _baseSuperheatKelvin = 14.0;

    [ObservableProperty]
    private double _massFlowSuperheatGainKelvin = 8.0;

    [ObservableProperty]
    private double _valveCoolingGainKelvin = 16.0;

    [ObservableProperty]
    private double _superheatSetpointKelvin = 8.0;

    [ObservableProperty]
    private double _stepperResponseSeconds = 5.0;

    [ObservableProperty]
    private double _capacityGainAtFullOpenPercent = 10.0;

    [ObservableProperty]
    private double _pressureFullScalePsig = 200.0;

    [ObservableProperty]
    private double _superheatFullScaleKelvin = 40.0;
}
