/*
 * Lets the user edit one module's water-loop pass count and minimum and maximum flow as text,
 * while flows are stored in kg/s. The constructor formats the given limits for display, and the
 * Apply command parses each field, converts it back and hands a new limits record to the caller's
 * callback. A parse failure stops Apply before the callback runs and leaves its message in Error.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// Edits the manufacturer's pass count and flow limits of one module's water loop. Flows show in
/// kg/s, or in US GPM at the module's fluid density; blank fields stay undeclared.
/// </summary>
public sealed partial class AssemblyHydraulicLimitsEditor : ObservableObject
{
    /// <summary>
    /// Cubic metres per second in one US gallon per minute; multiplied by density, it turns GPM
    /// into kg/s.
    /// </summary>
    private const double CubicMetresPerSecondPerUsGpm = 6.30901964e-05;
    private readonly bool _useUsUnits;
    private readonly double _densityKgPerM3;
    private readonly Action<ManufacturerWaterLimits> _apply;

    public AssemblyHydraulicLimitsEditor(string machineName, string loop, ManufacturerWaterLimits limits, bool useUsUnits, double densityKgPerM3, Action<ManufacturerWaterLimits> apply)
    {
        Title = machineName + " · " + loop + " water";
        _useUsUnits = useUsUnits;
        _densityKgPerM3 = densityKgPerM3;
        _apply = apply;
        _passes = limits.Passes?.ToString(CultureInfo.CurrentCulture) ?? "";
        _minimumFlow = Show(limits.MinimumKgPerSecond);
        _maximumFlow = Show(limits.MaximumKgPerSecond);
    }

    public string Title { get; }
    public string FlowUnit => _useUsUnits ? "US GPM" : "kg/s";
    [ObservableProperty] private string _passes;
    [ObservableProperty] private string _minimumFlow;
    [ObservableProperty] private string _maximumFlow;
    [ObservableProperty] private string _error = "";

    [RelayCommand]
    private void Apply()
    {
        try
        {
            // Blank text means undeclared (null). Text that is not a whole number throws, and the
            // catch below shows the message.
            int? passes = string.IsNullOrWhiteSpace(Passes) ? null
                : int.TryParse(Passes, NumberStyles.Integer, CultureInfo.CurrentCulture, out var count) ? count
                : throw new InvalidOperationException("Enter the pass count as a whole number.");
            _apply(new ManufacturerWaterLimits(passes, Read(MinimumFlow, "minimum flow"), Read(MaximumFlow, "maximum flow")));
            Error = "";
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException) { Error = ex.Message; }
    }

    /// <summary>
    /// Dividing kg/s by density gives m³/s, and dividing again by the constant gives GPM: 0.631
    /// kg/s at 1000 kg/m³ shows as 10. Values are rounded to three decimals.
    /// </summary>
    private string Show(double? kgPerSecond) => kgPerSecond is not { } value ? ""
        : (_useUsUnits ? value / _densityKgPerM3 / CubicMetresPerSecondPerUsGpm : value).ToString("0.###", CultureInfo.CurrentCulture);

    private double? Read(string text, string label)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
            throw new InvalidOperationException($"Enter the {label} in {FlowUnit}, or leave it blank.");
        return _useUsUnits ? value * CubicMetresPerSecondPerUsGpm * _densityKgPerM3 : value;
    }
}
