/*
 * Lets the plant-test and preview editors show and edit engineering values in the chosen unit
 * system while the models keep metric values. The two sizing display items read and write model
 * fields through conversion and call an optional callback after each write. PreviewNumberEditor
 * keeps one field's metric value beside its typed text and converts between them with the scale
 * and offset that PreviewDisplayUnits.For returns. PreviewPhaseEditor shows the phase's Celsius
 * temperatures in display units and raises change notifications again when those temperatures or
 * the unit system change.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// Wraps a circuit sizing model for a grid. Each setter converts the display value back to kW or
/// kJ/kg before storing it, then calls the optional callback so the owner learns of the edit.
/// </summary>
public sealed class PlantTestCircuitSizingDisplayItem(PlantTestCircuitSizing model, SystemPointDisplayUnitSystem units, Action? changed = null)
{
    public int CircuitNumber => model.CircuitNumber;
    public double CoolingDuty
    {
        get => SystemPointDisplayFormatter.PowerFromKilowatts(model.CoolingDutyKw, units);
        set { model.CoolingDutyKw = SystemPointDisplayFormatter.PowerToKilowatts(value, units); changed?.Invoke(); }
    }
    /// <summary>
    /// Fixed factor applied in imperial mode and 1 otherwise. The getter multiplies by it and the
    /// setter divides by it, so a value written and then read back comes out the same.
    /// </summary>
    private double EffectFactor => units == SystemPointDisplayUnitSystem.Imperial ? 0.429922613929492 : 1;
    public double RefrigeratingEffect
    {
        get => model.RefrigeratingEffectKjPerKg * EffectFactor;
        set { model.RefrigeratingEffectKjPerKg = value / EffectFactor; changed?.Invoke(); }
    }
}

/// <summary>
/// Flash-tank counterpart of the circuit item. Only the liquid outlet flow is converted; the vapor
/// mass fraction needs no unit and is passed through as it is.
/// </summary>
public sealed class PlantTestFlashSizingDisplayItem(PlantTestFlashTankSizing model, SystemPointDisplayUnitSystem units, Action? changed = null)
{
    public int CircuitNumber => model.CircuitNumber;
    public string Slot => model.Slot;
    public double LiquidOutlet
    {
        get => SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(model.LiquidOutletKgPerSecond, units);
        set { model.LiquidOutletKgPerSecond = SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(value, units); changed?.Invoke(); }
    }
    public double VaporMassFraction
    {
        get => model.VaporMassFraction;
        set { model.VaporMassFraction = value; changed?.Invoke(); }
    }
}

/// <summary>
/// Editor for one preview number. canonicalValue holds the value in the field's own unit, and text
/// is only its display form. An empty or unparsable text leaves canonicalValue null, so TryValue
/// and Required fail for it.
/// </summary>
public sealed class PreviewNumberEditor : ObservableObject
{
    private readonly string caption;
    private readonly string group;
    private readonly string canonicalUnit;
    private string text;
    private SystemPointDisplayUnitSystem unitSystem;
    private double? canonicalValue;
    private bool isPending;
    private bool hasConstraintError;
    public bool IsPending { get => isPending; internal set => SetProperty(ref isPending, value); }
    /// <summary>
    /// Culture the current text was formatted or typed in. RefreshCulture compares against it to
    /// decide whether the text needs formatting again.
    /// </summary>
    private CultureInfo textCulture = CultureInfo.CurrentCulture;

    public PreviewNumberEditor(string key, string caption, string unit, string group, double? value, bool readOnly, string source)
    {
        Key = key;
        this.caption = caption;
        canonicalUnit = unit;
        this.group = group;
        canonicalValue = value;
        text = FormatValue();
        IsReadOnly = readOnly;
        Source = source;
    }

    public string Key { get; }
    /// <summary>
    /// For a key with a slash such as "X/Capacity", the caption up to and including its last '·' is
    /// kept and the localized name of the last key segment is added. If the caption has no '·',
    /// LastIndexOf gives -1, so the prefix is empty.
    /// </summary>
    public string Caption =>
        Key.Contains('/')
            ? caption[..(caption.LastIndexOf('·') + 1)] + " " + LocalizationResourceHelper.GetString("Preview_Field_" + Key[(Key.LastIndexOf('/') + 1)..], Key[(Key.LastIndexOf('/') + 1)..])
            : LocalizationResourceHelper.GetString("Preview_Field_" + Key, caption);
    private (string UnitLabel, double Scale, double Offset) Display =>
        PreviewDisplayUnits.For(Key, canonicalUnit, unitSystem);
    public string Unit => Display.UnitLabel;
    public string Group => LocalizationResourceHelper.GetString("Preview_Group_" + group.Replace(" ", ""), group);
    public bool IsReadOnly { get; }
    public string Source { get; }
    public string Text
    {
        get => text;
        set
        {
            if (text == value) return;
            textCulture = CultureInfo.CurrentCulture;
            var display = Display;
            // Display input goes back to the field's own unit by undoing the scale and offset. For
            // example, "68" in °F gives (68 - 32) / 1.8 = 20 °C. A value that cannot be parsed, or
            // that is infinite or NaN, clears the stored value.
            canonicalValue = double.TryParse(value, NumberStyles.Float, textCulture, out var parsed) && double.IsFinite(parsed)
                ? (parsed - display.Offset) / display.Scale : null;
            SetProperty(ref text, value);
            OnPropertyChanged(nameof(IsInvalid));
        }
    }

    internal void SetConstraintError(bool invalid) => SetProperty(ref hasConstraintError, invalid, nameof(IsInvalid));

    /// <summary>
    /// Blank text counts as valid here even though it has no value, so an empty field is flagged
    /// only through a constraint error.
    /// </summary>
    public bool IsInvalid => hasConstraintError || (!string.IsNullOrWhiteSpace(Text) && !TryValue(out _));

    public bool TryValue(out double value)
    {
        value = canonicalValue ?? double.NaN;
        return double.IsFinite(value);
    }

    private string FormatValue()
    {
        if (canonicalValue is not { } stored) return "";
        // These units are shown exactly as stored, with no display conversion.
        if (canonicalUnit is "native" or "calls" or "%/call") return stored.ToString("G", CultureInfo.CurrentCulture);
        var display = Display;
        var value = stored * display.Scale + display.Offset;
        var magnitude = Math.Abs(value);
        // Tiny non-zero values use G6 so they do not round to "0". For example, 0.0004 prints as
        // "0.0004", while 12.34567 prints with "0.###" as "12.346".
        var format = magnitude > 0 && magnitude < 0.001 ? "G6" : "0.###";
        return value.ToString(format, CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Writes the text directly instead of going through the Text setter, so the value is not
    /// parsed again and notifications are raised even when the text is unchanged.
    /// </summary>
    public void SetValue(double value) { canonicalValue = value; textCulture = CultureInfo.CurrentCulture; text = FormatValue(); OnPropertyChanged(nameof(Text)); OnPropertyChanged(nameof(IsInvalid)); }
    public void SetUnitSystem(SystemPointDisplayUnitSystem units)
    {
        if (unitSystem == units) return;
        unitSystem = units;
        // Text that is invalid or blank is kept as the user typed it, because there is no value to
        // format again.
        if (TryValue(out _))
        {
            // The canonical engineering value never changes; only its displayed boundary does.
            textCulture = CultureInfo.CurrentCulture;
            text = FormatValue();
        }
        OnPropertyChanged(nameof(Unit)); OnPropertyChanged(nameof(Text)); OnPropertyChanged(nameof(IsInvalid));
    }
    public void RefreshCulture()
    {
        OnPropertyChanged(nameof(Caption)); OnPropertyChanged(nameof(Group));
        // Caption and Group are always raised again, but the number text is formatted again only
        // when the culture has actually changed.
        if (textCulture.Name == CultureInfo.CurrentCulture.Name) return;
        if (TryValue(out _)) text = FormatValue();
        textCulture = CultureInfo.CurrentCulture;
        OnPropertyChanged(nameof(Text)); OnPropertyChanged(nameof(IsInvalid));
    }
    public double Required()
    {
        if (!TryValue(out var value)) throw new ArgumentException(Caption + ": enter a finite number (" + Unit + ").");
        return value;
    }
    /// <summary>
    /// Fills in a default only for an editable field that is still blank, so nothing the user typed
    /// is overwritten.
    /// </summary>
    public void Suggest(double value)
    {
        if (!IsReadOnly && string.IsNullOrWhiteSpace(Text)) SetValue(value);
    }
}

internal static class PreviewDisplayUnits
{
    internal const double LitresPerUsGallon = 3.785411784;
    internal static (string UnitLabel, double Scale, double Offset) For(string key, string canonicalUnit, SystemPointDisplayUnitSystem units)
    {
        // Any system other than Imperial shows the field's own unit with scale 1 and offset 0.
        if (units != SystemPointDisplayUnitSystem.Imperial) return (canonicalUnit, 1, 0);
        var converted = canonicalUnit switch
        {
            "°C" => ("°F", 9.0 / 5.0, 32),
            "K" => ("Δ°F", 9.0 / 5.0, 0),
            "K/min" => ("°F/min", 9.0 / 5.0, 0),
            "%/K" => ("%/°F", 5.0 / 9.0, 0),
            "L" => ("US gal", 1.0 / PreviewDisplayUnits.LitresPerUsGallon, 0),
            "kg/s" => ("lb/s", 2.2046226218488, 0),
            "kg/m³" => ("lb/ft³", 0.062427960576145, 0),
            "kJ/(kg·K)" => ("Btu/lb·°F", 0.238845896627, 0),
            "kW" when key == "DesignLoadKw" || key.EndsWith("/Capacity", StringComparison.Ordinal) => ("TR", 0.2843451360939925, 0),
            _ => (canonicalUnit, 1, 0)
        };
        return (converted.Item1, converted.Item2, converted.Item3);
    }
}

public sealed class PreviewPhaseEditor : PlantTestPhaseItem
{
    private SystemPointDisplayUnitSystem units;
    public PreviewPhaseEditor(PlantTestPhaseDefinition source) : base(source)
    {
        // Listens to its own Celsius property changes so the matching display values and labels
        // are raised again for bindings.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PlantTestPhaseItem.AmbientStartCelsius) or nameof(PlantTestPhaseItem.AmbientEndCelsius) or nameof(PlantTestPhaseItem.CondenserEnteringStartCelsius) or nameof(PlantTestPhaseItem.CondenserEnteringEndCelsius))
                RefreshDisplay();
        };
    }
    /// <summary>
    /// Compares against the current display value so that writing back an unchanged value does not
    /// trigger a conversion round trip. A null value clears the Celsius value.
    /// </summary>
    public double? AmbientStartDisplay { get => Display(AmbientStartCelsius); set { if (value != AmbientStartDisplay) AmbientStartCelsius = Celsius(value); } }
    public double? AmbientEndDisplay { get => Display(AmbientEndCelsius); set { if (value != AmbientEndDisplay) AmbientEndCelsius = Celsius(value); } }
    public double? CondenserStartDisplay { get => Display(CondenserEnteringStartCelsius); set { if (value != CondenserStartDisplay) CondenserEnteringStartCelsius = Celsius(value); } }
    public double? CondenserEndDisplay { get => Display(CondenserEnteringEndCelsius); set { if (value != CondenserEndDisplay) CondenserEnteringEndCelsius = Celsius(value); } }
    public string AmbientLabel => Label("Preview_AmbientCelsius", "Ambient {0}");
    public string CondenserLabel => Label("Preview_CondenserCelsius", "Condenser {0}");
    private string Label(string key, string fallback) =>
        string.Format(CultureInfo.CurrentCulture, LocalizationResourceHelper.GetString(key, fallback), SystemPointDisplayFormatter.TemperatureSymbol(units));
    private double? Display(double? value) => value.HasValue ? SystemPointDisplayFormatter.TemperatureFromCelsius(value.Value, units) : null;
    private double? Celsius(double? value) => value.HasValue ? SystemPointDisplayFormatter.TemperatureToCelsius(value.Value, units) : null;
    /// <summary>
    /// Always raises notifications, even when the unit system has not changed, since the labels and
    /// values depend on it.
    /// </summary>
    public void SetUnitSystem(SystemPointDisplayUnitSystem value) { units = value; RefreshDisplay(); }
    public void RefreshDisplay()
    {
        foreach (var name in new[] { nameof(AmbientStartDisplay), nameof(AmbientEndDisplay), nameof(CondenserStartDisplay), nameof(CondenserEndDisplay), nameof(AmbientLabel), nameof(CondenserLabel) }) OnPropertyChanged(name);
    }
}
