/*
 * Presents one compressor instance to the UI and feeds machine or formula data into it. The unit
 * properties convert stored psig and Celsius values into the selected unit system and back. Two
 * formula paths pass temperatures and discharge values through the aggregate cooling and
 * economizer services, and keep native baselines so the adjustments do not compound from tick to
 * tick. In assembly presentation, ConfigureAssemblyPresentation sets up VT mode and stores a
 * command callback. RefreshAssemblyPresentation then copies live points into backing fields by
 * reflection and rebuilds the fault bits, and SendAssemblyCommand uses the stored callback only
 * outside a refresh. Stepper, fault-flag, limit-marker and tooltip members all branch on IsTtMode
 * and IsMetricUnit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentModbus;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using BrushConverter = System.Windows.Media.BrushConverter;
using Application = System.Windows.Application;

namespace TelteRex.ViewModels;

/// <summary>
/// MVVM ViewModel for individual compressor instance.
/// Contains all compressor state and simulation logic.
/// </summary>
public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    public AggregateCompressorCoolingService? AggregateCooling { get; set; }

    /// <summary>
    /// In TT mode with a cooling service attached, the values go to the service with this
    /// compressor's number and a timestamp from SimulationTimestampProvider, or the current UTC
    /// time when no provider is set; otherwise the same dictionary comes back unchanged.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, double> ApplyAggregateCooling(System.Collections.Generic.IReadOnlyDictionary<string, double> values)
        => IsTtMode && AggregateCooling is not null
            ? AggregateCooling.Apply(CompressorNumber, values, SimulationTimestampProvider?.Invoke() ?? System.DateTime.UtcNow)
            : values;

    /// <summary>
    /// Cooling is applied to fixed baselines rather than to the last cooled value, so repeated
    /// calls do not stack the effect.
    /// </summary>
    private void ApplyFormulaAggregateCooling()
    {
        if (!IsTtMode || AggregateCooling is null)
        {
            return;
        }
        // The ??= captures a baseline only while the field is null; for example, if the inverter
        // reads 40 on the first call and cooling then lowers it to 35, the next call still starts
        // from 40.
        var inverterBaseline = _formulaInverterBaseline ??= InverterTemperature;
        var cavityBaseline = _formulaCavityBaseline ??= CavityTemperature;
        var values = ApplyAggregateCooling(new System.Collections.Generic.Dictionary<string, double>
        {
            ["InverterTemperature"] = inverterBaseline,
            ["CavityTemperature"] = cavityBaseline,
        });
        // Overridden points keep their user value and the cooled result is discarded for them,
        // while the baseline stays as first captured.
        if (!IsInverterTemperatureOverride) InverterTemperature = values["InverterTemperature"];
        if (!IsCavityTemperatureOverride) CavityTemperature = values["CavityTemperature"];
    }

    /// <summary>
    /// Records the discharge pressure and temperature before the economizer adjusts them, so the
    /// next formula pass can start from these native values. The active flag passed on is true only
    /// in STARTING or RUNNING, and with no economizer service the input comes back unchanged.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, double> ApplyEconomizerFrame(
        System.Collections.Generic.IReadOnlyDictionary<string, double> values,
        CompressorState state)
    {
        if (values.TryGetValue("DischargePressure", out var pressure))
        {
            _nativeEconomizerPressure = pressure;
        }
        if (values.TryGetValue("DischargeTemperature", out var temperature))
        {
            _nativeEconomizerTemperature = temperature;
        }
        // The service receives the compressor number so its response is specific to this instance.
        return EconomizerResponse?.Apply(
            CompressorNumber,
            values,
            state is CompressorState.STARTING or CompressorState.RUNNING) ?? values;
    }

    /// <summary>
    /// Without an economizer service nothing changes. Otherwise the current discharge values are
    /// run through ApplyEconomizerFrame and written back where no override holds them.
    /// </summary>
    private void ApplyFormulaEconomizerResponse(CompressorState state)
    {
        if (EconomizerResponse is null) return;
        // The native pressure is re-seeded from the live property only when it was never captured
        // or an override is active, so an override value becomes the new baseline; otherwise the
        // stored native value is reused to avoid adjusting an already adjusted pressure.
        if (_nativeEconomizerPressure is null || IsDischargePressureOverride)
            _nativeEconomizerPressure = DischargePressure;
        if (_nativeEconomizerTemperature is null || IsDischargeThermalPairOverrideActive())
            _nativeEconomizerTemperature = DischargeTemperature;
        // Both native fields were ensured non-null just above, which is what the null-forgiving
        // operators rely on.
        var values = ApplyEconomizerFrame(
            new System.Collections.Generic.Dictionary<string, double>
            {
                ["DischargePressure"] = _nativeEconomizerPressure!.Value,
                ["DischargeTemperature"] = _nativeEconomizerTemperature!.Value,
                ["SuctionPressure"] = SuctionPressure,
            },
            state);
        if (!IsDischargePressureOverride)
        {
            DischargePressure = values["DischargePressure"];
        }
        if (!IsDischargeThermalPairOverrideActive())
        {
            DischargeTemperature = values["DischargeTemperature"];
        }
    }

    public bool IsAssemblyPresentation { get; }

    public string? AssemblyIdentity { get; private set; }
    /// <summary>
    /// This default text stays until the first refresh replaces it.
    /// </summary>
    public string AssemblyQuality { get; private set; } = "Preview values. Controls are ready; Apply sends to the machine.";
    public bool CanCommandAssembly { get; private set; }
    /// <summary>
    /// Holds the ids of points whose readings are shown as a dash; after a refresh the lookup
    /// ignores case.
    /// </summary>
    public IReadOnlySet<string> AssemblyUnavailable { get; private set; } = new HashSet<string>();

    /// <summary>
    /// Configures this instance to present an assembly compressor.
    /// </summary>
    internal void ConfigureAssemblyPresentation(string identity, string model, string refrigerant, Action<double,bool> command)
    {
        if (!IsAssemblyPresentation) throw new InvalidOperationException("Requires an assembly presentation instance.");
        AssemblyIdentity = identity;
        _assemblyCommand = command;
        _isTtMode = false;
        _compressorType = "VT";
        AvailableModels.Clear();
        foreach (var availableModel in _configurationUiService.GetModels(false)) AvailableModels.Add(availableModel);
        if (!AvailableModels.Contains(model)) AvailableModels.Add(model);
        _selectedModel = model;
        if (Enum.TryParse<RefrigerantProperties.RefrigerantType>(refrigerant, true, out var selected)) _selectedRefrigerant = selected;
        InitializeRefrigerants();
        UpdateHeaderText();
        InitializeRuntimePointCatalog();
        _faultManager = new FaultManager(CompressorType, CompressorNumber);
        InitializeCompressorStatusBits();
        InitializeVtTFault1Bits(); InitializeVtTFault2Bits(); InitializeVtTFault3Bits();
        InitializeVtTWarning1Bits(); InitializeVtTWarning2Bits(); InitializeVtTWarning3Bits();
        InitializeVtVfdFault1LowBits(); InitializeVtVfdFault1HighBits(); InitializeVtVfdFault2LowBits(); InitializeVtVfdFault2HighBits();
        InitializeVtVfdWarning1LowBits(); InitializeVtVfdWarning1HighBits(); InitializeVtVfdWarning2LowBits(); InitializeVtVfdWarning2HighBits();
        InitializeVtBearingFaultBits();
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// While _refreshingAssembly is set, SendAssemblyCommand sends nothing, so values copied from
    /// the machine are not echoed back as commands; the finally block clears the flag even when a
    /// conversion throws.
    /// </summary>
    internal void RefreshAssemblyPresentation(IEnumerable<SystemPointSnapshotEntry> points, MachineCompressorSample sample, bool canCommand)
    {
        _refreshingAssembly = true;
        try
        {
            var unsupportedPoints = new List<string>();
            foreach (var point in points)
            {
                // Only the last path segment is used as the id, e.g.
                // "machine/comp1/DischargePressure" becomes "DischargePressure".
                var id = point.Definition.Id.Value.Split('/').Last();
                // A point with bad quality or a null value is listed as unavailable, and its field
                // keeps whatever value it held before.
                if (point.State.Quality != SystemPointQuality.Good || point.State.Value is null)
                {
                    unsupportedPoints.Add(id);
                    continue;
                }
                // A point with no matching presentation field is skipped silently and is not
                // listed as unavailable.
                if (!PresentationFields.TryGetValue(id, out var field)) continue;
                var target = field.FieldType;
                // Only double, int, ushort, bool and enum fields are written; points of any other
                // field type are ignored.
                if (target != typeof(double) && target != typeof(int) && target != typeof(ushort) && target != typeof(bool) && !target.IsEnum) continue;
                // An enum value goes through Convert.ToInt32 and Enum.ToObject, so 3 or "3" gives
                // the member whose value is 3. Other types use ChangeType with the invariant
                // culture, so "1.5" parses with a period; a value that cannot be converted throws
                // out of the method.
                var converted = target.IsEnum
                    ? Enum.ToObject(target, Convert.ToInt32(point.State.Value, CultureInfo.InvariantCulture))
                    : Convert.ChangeType(point.State.Value, target, CultureInfo.InvariantCulture);
                // Reflection writes the field without raising change notifications; the
                // notification at the end of the refresh covers all of them at once.
                field.SetValue(this, converted);
            }
            // A sample with no state name shows as "Unavailable".
            _currentStateName = sample.State ?? "Unavailable";
            // Speed percent is recomputed from the demand speed placed between the surge and choke
            // speed limits.
            _speedPercent = CalculateSpeedPercentFromLimits(SpeedFromDemand, SurgeSpeed, ChokeSpeed);
            // Speed percent is derived from surge and choke speed, so it is also marked
            // unavailable when either of them is missing.
            if (unsupportedPoints.Contains(nameof(ChokeSpeed)) || unsupportedPoints.Contains(nameof(SurgeSpeed)))
                unsupportedPoints.Add(nameof(SpeedPercent));

            // A missing Assembly point is shown as — rather than a plausible local model value.
            AssemblyUnavailable = unsupportedPoints.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The status and fault bit collections are rebuilt from the words just written, in
            // both the TT and VT sets.
            UpdateCompressorStatusBits();
            UpdateFaultWord1Bits(); UpdateBearingFaultsBits(); UpdateMotorFaultsBits(); UpdateSensorFaultsBits(); UpdateCcAlarmsBits(); UpdateSensorAlarmsBits();
            UpdateVtTFault1Bits(); UpdateVtTFault2Bits(); UpdateVtTFault3Bits();
            UpdateVtTWarning1Bits(); UpdateVtTWarning2Bits(); UpdateVtTWarning3Bits();
            UpdateVtVfdFault1LowBits(); UpdateVtVfdFault1HighBits(); UpdateVtVfdFault2LowBits(); UpdateVtVfdFault2HighBits();
            UpdateVtVfdWarning1LowBits(); UpdateVtVfdWarning1HighBits(); UpdateVtVfdWarning2LowBits(); UpdateVtVfdWarning2HighBits();
            UpdateVtBearingFaultBits();
            CanCommandAssembly = canCommand;
            // For example, if ChokeSpeed is missing, the text reads "Unavailable readings are
            // shown as —. ChokeSpeed, SpeedPercent".
            AssemblyQuality = unsupportedPoints.Count == 0 ? "Live machine readings" : "Unavailable readings are shown as —. " + string.Join(", ", unsupportedPoints);
            OnPropertyChanged(string.Empty);
        }
        finally { _refreshingAssembly = false; }
    }

    /// <summary>
    /// Demand and interlock are sent only outside a refresh, only once a callback has been
    /// configured, and only while the last refresh allowed commands.
    /// </summary>
    private void SendAssemblyCommand()
    {
        if (_refreshingAssembly || _assemblyCommand is null) return;
        if (CanCommandAssembly) _assemblyCommand(Demand, Interlock);
    }

    public CompressorEconomizerResponseService? EconomizerResponse { get; set; }

    public IReadOnlyList<CompressorUnitOption> ModbusUnitOptions { get; } =
    [
        new CompressorUnitOption("Imperial", false),
        new CompressorUnitOption("Metric", true)
    ];

    /// <summary>
    /// The numeric codes 0, 1 and 2 are the values written for each source option.
    /// </summary>
    public IReadOnlyList<CompressorSourceOption> VtConnectionSourceOptions { get; } =
    [
        new CompressorSourceOption("Local", 0),
        new CompressorSourceOption("Assembly", 1),
        new CompressorSourceOption("Serial", 2)
    ];

    /// <summary>
    /// The connection source is normalised and then cast, so the register always carries a
    /// normalised source code.
    /// </summary>
    public ushort VtWritePrivilegeRegisterValue => (ushort)NormalizeVtConnectionSource(VtWritePrivilege);

    public double PressureSliderMaximum => IsMetricUnit ? 7000.0 : 1000.0;
    /// <summary>
    /// Slider bounds come from the system point display range looked up by the point's name.
    /// </summary>
    public double SuctionPressureSliderMinimum => GetSystemPointDisplayRange(nameof(SuctionPressure)).Minimum;
    public double SuctionPressureSliderMaximum => GetSystemPointDisplayRange(nameof(SuctionPressure)).Maximum;
    public double DischargePressureSliderMinimum => GetSystemPointDisplayRange(nameof(DischargePressure)).Minimum;
    public double DischargePressureSliderMaximum => GetSystemPointDisplayRange(nameof(DischargePressure)).Maximum;
    public double ActualPowerSliderMinimum => GetSystemPointDisplayRange(nameof(ActualPower)).Minimum;
    public double ActualPowerSliderMaximum => GetSystemPointDisplayRange(nameof(ActualPower)).Maximum;

    public double SuctionPressureDisplay
    {
        // Pressures are stored in psig. In metric the getter multiplies by PSI_TO_KPAG and the
        // setter divides by it, so a value written and read back returns what was stored.
        get => IsMetricUnit ? SuctionPressure * PSI_TO_KPAG : SuctionPressure;
        set => SuctionPressure = IsMetricUnit ? value / PSI_TO_KPAG : value;
    }

    public double DischargePressureDisplay
    {
        get => IsMetricUnit ? DischargePressure * PSI_TO_KPAG : DischargePressure;
        set => DischargePressure = IsMetricUnit ? value / PSI_TO_KPAG : value;
    }

    public double SparePressureDisplay
    {
        get => IsMetricUnit ? SparePressure * PSI_TO_KPAG : SparePressure;
        set => SparePressure = IsMetricUnit ? value / PSI_TO_KPAG : value;
    }





    public string TemperatureUnitLabel => IsMetricUnit ? "C" : "F";
    public string SuperheatUnitLabel => IsMetricUnit ? "K" : "R";
    /// <summary>
    /// Both branches give -40 because -40 is the same temperature in Celsius and Fahrenheit.
    /// </summary>
    public double TemperatureSliderMinimum => IsMetricUnit ? -40.0 : -40.0;
    public double SuctionTempSliderMaximum => IsMetricUnit ? 100.0 : 212.0;
    public double DischargeTempSliderMaximum => IsMetricUnit ? 150.0 : 302.0;
    public double DischargeTemperatureSliderMinimum => GetSystemPointDisplayRange(nameof(DischargeTemperature)).Minimum;
    public double DischargeTemperatureSliderMaximum => GetSystemPointDisplayRange(nameof(DischargeTemperature)).Maximum;
    public double InverterTemperatureSliderMinimum => GetSystemPointDisplayRange(nameof(InverterTemperature)).Minimum;
    public double InverterTemperatureSliderMaximum => GetSystemPointDisplayRange(nameof(InverterTemperature)).Maximum;
    public double CavityTemperatureSliderMinimum => GetSystemPointDisplayRange(nameof(CavityTemperature)).Minimum;
    public double CavityTemperatureSliderMaximum => GetSystemPointDisplayRange(nameof(CavityTemperature)).Maximum;
    /// <summary>
    /// The winding sliders use the "MotorTemperature" display range.
    /// </summary>
    public double WindingTemperatureSliderMinimum => GetSystemPointDisplayRange("MotorTemperature").Minimum;
    public double WindingTemperatureSliderMaximum => GetSystemPointDisplayRange("MotorTemperature").Maximum;
    public double SuctionSuperheatSliderMinimum => GetSystemPointDisplayRange(nameof(SuctionSuperheat)).Minimum;
    public double SuctionSuperheatSliderMaximum => GetSystemPointDisplayRange(nameof(SuctionSuperheat)).Maximum;
    public double DischargeSuperheatSliderMinimum => GetSystemPointDisplayRange(nameof(DischargeSuperheat)).Minimum;
    public double DischargeSuperheatSliderMaximum => GetSystemPointDisplayRange(nameof(DischargeSuperheat)).Maximum;

    public double SuctionTemperatureDisplay
    {
        // Temperatures are stored in Celsius; the imperial display converts through
        // CelsiusToFahrenheit and converts back in the setter.
        get => IsMetricUnit ? SuctionTemperature : CelsiusToFahrenheit(SuctionTemperature);
        set => SuctionTemperature = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public double DischargeTemperatureDisplay
    {
        get => IsMetricUnit ? DischargeTemperature : CelsiusToFahrenheit(DischargeTemperature);
        set => DischargeTemperature = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    /// <summary>
    /// The saturation displays are read-only and have no setter.
    /// </summary>
    public double SuctionSatTemperatureDisplay => IsMetricUnit ? SuctionSatTemperature : CelsiusToFahrenheit(SuctionSatTemperature);

    public double DischargeSatTemperatureDisplay => IsMetricUnit ? DischargeSatTemperature : CelsiusToFahrenheit(DischargeSatTemperature);

    public double SuctionSuperheatDisplay
    {
        // Superheat is a temperature difference, so the imperial value is only scaled by 1.8 with
        // no offset, e.g. 5 K displays as 9 R.
        get => IsMetricUnit ? SuctionSuperheat : (SuctionSuperheat * 1.8);
        set => SuctionSuperheat = IsMetricUnit ? value : (value / 1.8);
    }

    public double DischargeSuperheatDisplay
    {
        get => IsMetricUnit ? DischargeSuperheat : (DischargeSuperheat * 1.8);
        set => DischargeSuperheat = IsMetricUnit ? value : (value / 1.8);
    }

    public double InverterTemperatureDisplay
    {
        get => IsMetricUnit ? InverterTemperature : CelsiusToFahrenheit(InverterTemperature);
        set => InverterTemperature = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public double CavityTemperatureDisplay
    {
        get => IsMetricUnit ? CavityTemperature : CelsiusToFahrenheit(CavityTemperature);
        set => CavityTemperature = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public double WindingTemperature1Display
    {
        get => IsMetricUnit ? WindingTemperature1 : CelsiusToFahrenheit(WindingTemperature1);
        set => WindingTemperature1 = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public double WindingTemperature2Display
    {
        get => IsMetricUnit ? WindingTemperature2 : CelsiusToFahrenheit(WindingTemperature2);
        set => WindingTemperature2 = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public double LiqTemperatureDisplay
    {
        get => IsMetricUnit ? LiqTemperature : CelsiusToFahrenheit(LiqTemperature);
        set => LiqTemperature = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public double SpareTemperatureDisplay
    {
        get => IsMetricUnit ? SpareTemperature : CelsiusToFahrenheit(SpareTemperature);
        set => SpareTemperature = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public double EntryTemperatureDisplay
    {
        get => IsMetricUnit ? EntryTemperature : CelsiusToFahrenheit(EntryTemperature);
        set => EntryTemperature = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public double LeaveTemperatureDisplay
    {
        get => IsMetricUnit ? LeaveTemperature : CelsiusToFahrenheit(LeaveTemperature);
        set => LeaveTemperature = IsMetricUnit ? value : FahrenheitToCelsius(value);
    }

    public ObservableCollection<CompressorLimitSummaryItem> FaultWarningLimitItems { get; } = [];
    public CompressorLimitSummary? FaultWarningLimitSummary { get; private set; }

    public bool HasFaultWarningLimitItems => FaultWarningLimitItems.Count > 0;

    /// <summary>
    /// TT fault words light their flag only in TT mode and VT words only outside it, so a nonzero
    /// word left over from the other mode shows nothing; any set bit makes the word nonzero.
    /// </summary>
    public bool IsFaultWord1Active => IsTtMode && FaultWord1 != 0;
    public bool IsBearingFaultsActive => IsTtMode && BearingFaults != 0;
    public bool IsMotorFaultsActive => IsTtMode && MotorFaults != 0;
    public bool IsSensorFaultsActive => IsTtMode && SensorFaults != 0;
    public bool IsCcAlarmsActive => IsTtMode && CcAlarms != 0;
    public bool IsSensorAlarmsActive => IsTtMode && SensorAlarms != 0;
    public bool IsVtTFault1Active => !IsTtMode && VtTFault1 != 0;
    public bool IsVtTFault2Active => !IsTtMode && VtTFault2 != 0;
    public bool IsVtTFault3Active => !IsTtMode && VtTFault3 != 0;
    public bool IsVtTWarning1Active => !IsTtMode && VtTWarning1 != 0;
    public bool IsVtTWarning2Active => !IsTtMode && VtTWarning2 != 0;
    public bool IsVtTWarning3Active => !IsTtMode && VtTWarning3 != 0;
    public bool IsVtVfdFault1LowActive => !IsTtMode && VtVfdFault1Low != 0;
    public bool IsVtVfdFault1HighActive => !IsTtMode && VtVfdFault1High != 0;
    public bool IsVtVfdFault2LowActive => !IsTtMode && VtVfdFault2Low != 0;
    public bool IsVtVfdFault2HighActive => !IsTtMode && VtVfdFault2High != 0;
    public bool IsVtVfdWarning1LowActive => !IsTtMode && VtVfdWarning1Low != 0;
    public bool IsVtVfdWarning1HighActive => !IsTtMode && VtVfdWarning1High != 0;
    public bool IsVtVfdWarning2LowActive => !IsTtMode && VtVfdWarning2Low != 0;
    public bool IsVtVfdWarning2HighActive => !IsTtMode && VtVfdWarning2High != 0;
    public bool IsVtBearingFaultActive => !IsTtMode && VtBearingFault != 0;

    /// <summary>
    /// Snapshot of this compressor's state, alarm, fault and limit status for the Overview board.
    /// </summary>
    public OverviewCompressorStatus CaptureOverviewStatus() => new(
        CurrentStateName,
        HasAlarm,
        HasActiveFaults || CurrentStateName is "FAULT" or "POWER_INTERRUPTING",
        Volatile.Read(in _overviewLimits),
        IsLiveCardEnabled);

    /// <summary>
    /// Each collection holds the engineering limit markers for one displayed point.
    /// </summary>
    public ObservableCollection<EngineeringLimitMarker> SuctionPressureLimitMarkers { get; } = [];
    public ObservableCollection<EngineeringLimitMarker> DischargePressureLimitMarkers { get; } = [];
    public ObservableCollection<EngineeringLimitMarker> DischargeTemperatureLimitMarkers { get; } = [];
    public ObservableCollection<EngineeringLimitMarker> SuctionSuperheatLimitMarkers { get; } = [];
    public ObservableCollection<EngineeringLimitMarker> DischargeSuperheatLimitMarkers { get; } = [];
    public ObservableCollection<EngineeringLimitMarker> InverterTemperatureLimitMarkers { get; } = [];
    public ObservableCollection<EngineeringLimitMarker> CavityTemperatureLimitMarkers { get; } = [];
    public ObservableCollection<EngineeringLimitMarker> WindingTemperatureLimitMarkers { get; } = [];
    public ObservableCollection<EngineeringLimitMarker> ActualPowerLimitMarkers { get; } = [];

    /// <summary>
    /// Any one of the three conditions enables the card, e.g. zero demand with a demand speed of
    /// 0.5 is enough.
    /// </summary>
    public bool IsLiveCardEnabled => HasExplicitStepper1EnableTarget || Demand > EnabledCardPercentThreshold || SpeedFromDemand >= 0.5;

    #region Tooltips

    /// <summary>
    /// These factories differ only in the value kind they attach, which states the stored unit of
    /// the accessor's result.
    /// </summary>
    private static LimitSummaryPointBinding Temp(string pointKey, string pointName, Func<CompressorSystemData, double> accessor)
        => new(pointKey, pointName, LimitSummaryValueKind.TemperatureCelsius, accessor);

    private static LimitSummaryPointBinding Pressure(string pointKey, string pointName, Func<CompressorSystemData, double> accessor)
        => new(pointKey, pointName, LimitSummaryValueKind.PressurePsig, accessor);

    private static LimitSummaryPointBinding Superheat(string pointKey, string pointName, Func<CompressorSystemData, double> accessor)
        => new(pointKey, pointName, LimitSummaryValueKind.SuperheatKelvin, accessor);

    private static LimitSummaryPointBinding Ratio(string pointKey, string pointName, Func<CompressorSystemData, double> accessor)
        => new(pointKey, pointName, LimitSummaryValueKind.Ratio, accessor);

    private static LimitSummaryPointBinding Current(string pointKey, string pointName, Func<CompressorSystemData, double> accessor)
        => new(pointKey, pointName, LimitSummaryValueKind.CurrentAmps, accessor);

    /// <summary>
    /// Gauge pressures are made absolute before dividing: with suction 30 psig and discharge 150
    /// psig the ratio is (150 + ATMOSPHERIC_PSI) / (30 + ATMOSPHERIC_PSI). A non-positive absolute
    /// suction returns 0 instead of dividing by it.
    /// </summary>
    private static double CalculatePressureRatio(CompressorSystemData data)
    {
        var suctionAbsolute = data.SuctionPressure + ATMOSPHERIC_PSI;
        return suctionAbsolute <= 0 ? 0 : (data.DischargePressure + ATMOSPHERIC_PSI) / suctionAbsolute;
    }

    /// <summary>
    /// An offset of 0 maps to MODBUS_HOLDING_BASE_ADDRESS itself.
    /// </summary>
    private static int ToModbusAddress(int zeroBasedRegisterOffset) => MODBUS_HOLDING_BASE_ADDRESS + zeroBasedRegisterOffset;

    /// <summary>
    /// Catalog entries are added first, so an explicit definition with the same runtime id replaces
    /// that entry; keys are compared ordinally and are case-sensitive.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildRegisterTooltipMap(
        CompressorPointCatalog pointCatalog,
        params (string runtimeId, int? modbusAddress, string displayName)[] registerDefinitions)
    {
        var tips = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var definition in pointCatalog.GetAllDefinitions())
        {
            tips[definition.RuntimeId] = FormatRegisterTooltip(definition.ModbusAddress, definition.DisplayName);
        }

        foreach (var (runtimeId, modbusAddress, displayName) in registerDefinitions)
        {
            tips[runtimeId] = FormatRegisterTooltip(modbusAddress, displayName);
        }

        return new RegisterTooltipDictionary(tips);
    }

    /// <summary>
    /// Address 123 with name "Suction" gives "Register 123: Suction"; a null address gives
    /// "Suction: no assigned compressor register".
    /// </summary>
    private static string FormatRegisterTooltip(int? modbusAddress, string displayName)
    {
        return modbusAddress.HasValue
            ? $"Register {modbusAddress.Value}: {displayName}"
            : $"{displayName}: no assigned compressor register";
    }

    #endregion

    public double Stepper1TargetValue
    {
        // In TT mode this is the stepper 1 target; otherwise it reads and writes the VT staging
        // target.
        get => IsTtMode ? _stepper1Target : StagingTarget;
        set
        {
            // The target is clamped to 0–100, and a change of 0.1 or less is ignored, e.g. moving
            // from 50 to 50.05 does nothing.
            var target = Math.Clamp(value, 0, 100);
            if (IsTtMode)
            {
                if (Math.Abs(_stepper1Target - target) <= 0.1) return;
                _stepper1Target = target;
                // A new TT target records the start time and the current position as the starting
                // point of the move.
                _stepper1StartTime = DateTime.Now;
                _stepper1StartPosition = Stepper1;
            }
            else
            {
                if (Math.Abs(StagingTarget - target) <= 0.1) return;
                StagingTarget = target;
                // In VT mode the staging runtime service begins a new motion from the current
                // staging position.
                _vtStagingMotionState = _vtStagingRuntimeService.BeginMotion(StagingPosition);
            }
            // A target above the card threshold marks an explicit enable, which feeds
            // IsLiveCardEnabled.
            HasExplicitStepper1EnableTarget = target > EnabledCardPercentThreshold;
            OnPropertyChanged(nameof(Stepper1TargetValue));
            OnPropertyChanged(nameof(Stepper1ControlValue));
        }
    }

    public double Stepper1PositionValue => IsTtMode ? Stepper1 : StagingPosition;

    public double Stepper1ControlValue
    {
        get => Stepper1PositionValue;
        set
        {
            // Without explicit local manual authority the control reports the
            // machine-owned actuator position and does not advance locally.
            if (!IsStepper1Override) return;
            // Under override the position is set directly. The start point moves to the new
            // position so any ongoing move restarts from there, and VT staging begins a new motion
            // from it.
            var position = Math.Clamp(value, 0, 100);
            if (IsTtMode)
            {
                if (Math.Abs(Stepper1 - position) <= 0.1) return;
                _stepper1StartTime = DateTime.Now;
                _stepper1StartPosition = position;
                Stepper1 = position;
            }
            else
            {
                if (Math.Abs(StagingPosition - position) <= 0.1) return;
                StagingPosition = position;
                _vtStagingMotionState = _vtStagingRuntimeService.BeginMotion(position);
            }
        }
    }

    public double Stepper2TargetValue
    {
        get => _stepper2Target;
        set
        {
            // Stepper 2 has no VT branch; it follows the same clamping and 0.1 dead band as the TT
            // path of stepper 1.
            var target = Math.Clamp(value, 0, 100);
            if (Math.Abs(_stepper2Target - target) <= 0.1)
            {
                return;
            }

            _stepper2Target = target;
            _stepper2StartTime = DateTime.Now;
            _stepper2StartPosition = Stepper2;
            OnPropertyChanged(nameof(Stepper2TargetValue));
            OnPropertyChanged(nameof(Stepper2ControlValue));
        }
    }

    public double Stepper2PositionValue => Stepper2;

    public double Stepper2ControlValue
    {
        get => Stepper2PositionValue;
        set
        {
            // Same explicit-manual rule as Stepper 1.
            if (!IsStepper2Override) return;
            var position = Math.Clamp(value, 0, 100);
            if (Math.Abs(Stepper2 - position) <= 0.1)
            {
                return;
            }

            // The start point is set to the new position so motion resumes from where the user
            // placed it.
            _stepper2StartTime = DateTime.Now;
            _stepper2StartPosition = position;
            Stepper2 = position;
        }
    }

    /// <summary>
    /// The upper bound depends on the mode: 110 in TT mode and 100 otherwise.
    /// </summary>
    public double IgvPositionMaximum => IsTtMode ? 110 : 100;

    public double DemandFeedback => CalculateTtDemandFeedback();

    #region Mode Conversion

    public string UnitLabel => IsMetricUnit ? "SI" : "IP";
    public string PressureUnit => IsMetricUnit ? "kPag" : "PSIG";
    public string ModbusUnitLabel => IsModbusMetricUnit ? "SI" : "IP";

    #endregion

    public CompressorUiPresentationViewModel Ui { get; }

    /// <summary>
    /// This is true when any one of the fourteen system point overrides is active.
    /// </summary>
    public bool HasAnySystemPointOverrides =>
        IsSuctionPressureOverride || IsDischargePressureOverride || IsSuctionTemperatureOverride || IsDischargeTemperatureOverride
        || IsSparePressureOverride || IsMotorCurrentOverride || IsMotorTemperatureOverride || IsInverterTemperatureOverride
        || IsActualPowerOverride || IsRequestedPowerOverride || IsMainsVoltageOverride || IsSuctionSuperheatOverride
        || IsDischargeSuperheatOverride || IsCavityTemperatureOverride;

    /// <summary>
    /// The fallback text is shown when the settings, the speed section, the formula or its equation
    /// is missing.
    /// </summary>
    public string SpeedFormulaEquation =>
        _simulationSettings?.SpeedCalculation?.Formula?.Equation ?? "(no formula — check SimulationConfig.json)";

    /// <summary>
    /// For a table of 3 points from 1000 RPM at 50 kW to 3000 RPM at 200 kW this gives "3 points  |
    /// 1,000 RPM → 50 kW  …  3,000 RPM → 200 kW". N0 groups digits in the current culture.
    /// </summary>
    public string PowerTableSummary
    {
        get
        {
            var table = _simulationSettings?.PowerCalculation?.LookupTable;
            if (table is null || table.Count == 0)
            {
                return "(no lookup table)";
            }

            var first = table[0];
            var last = table[^1];
            return $"{table.Count} points  |  {first.SpeedRPM:N0} RPM → {first.ActualKW:N0} kW  …  {last.SpeedRPM:N0} RPM → {last.ActualKW:N0} kW";
        }
    }

    /// <summary>
    /// ConfigureAssemblyPresentation clears and refills this collection in place, so existing
    /// bindings stay attached.
    /// </summary>
    public ObservableCollection<string> AvailableModels { get; }
}
