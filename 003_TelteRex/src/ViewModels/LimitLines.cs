/*
 * Supplies threshold lines for charted compressor variables and the geometry to draw them.
 * LimitLineRegistry resolves the limits for a (variable, compressor type) pair. It first asks the
 * TT or VT point catalog for thresholds tied to that chart variable and converts them to
 * LimitLineDef. When the catalog yields nothing, it falls back to a hard-coded table. GetDef,
 * GetHelpText and FindByAlertId address a limit by its position in that resolved list. LimitLine
 * is a bindable view model that turns a line's canvas Y into positions for its label, arrow and
 * shaded danger zone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// One threshold on a chart. For catalog-derived entries, Value is the threshold's default imperial
/// value. IsAlarmLimit picks which limit register the help text reports, and AlertId links the line
/// to an alert entry; both default to absent.
/// </summary>
public sealed record LimitLineDef(
    double Value,
    LimitLineType Type,
    ThresholdDirection Direction,
    string? AlertId = null,
    bool IsAlarmLimit = false,
    bool FaultManagerUsesCelsius = false);

/// <summary>
/// Static, so both catalogs and the fallback table are built once and shared by every caller.
/// </summary>
public static class LimitLineRegistry
{
    /// <summary>
    /// Both catalogs are read by GetLimits, FindByAlertId and the TT help text, so they must be
    /// constructed before the table or any method is used.
    /// </summary>
    private static readonly TTPointCatalog _ttPointCatalog = new();
    private static readonly VTPointCatalog _vtPointCatalog = new();

    /// <summary>
    /// Fallback limits keyed by variable name and compressor type, compared case-sensitively. The
    /// array order fixes the index that GetDef and FindByAlertId use. An entry is used only when
    /// its catalog has no definition for the variable, or the definition yields no thresholds.
    /// ("MotorTemperature", "VT") holds two alarm entries that both have IsAlarmLimit set, so
    /// FindByAlertId tells them apart only by AlertId.
    /// </summary>
    private static readonly Dictionary<(string Variable, string Compressor), LimitLineDef[]> _map = new()
    {
        [("SuctionPressure", "TT")] =
            new[]
            {
                new LimitLineDef(35, LimitLineType.Alarm, ThresholdDirection.Falling, AlertId: "CCAlarm_SuctionPressureLow", IsAlarmLimit: true),
                new LimitLineDef(29, LimitLineType.Fault, ThresholdDirection.Falling, AlertId: "FaultWord1_Bit2"),
            },
        [("DischargePressure", "TT")] =
            new[]
            {
                new LimitLineDef(350, LimitLineType.Alarm, ThresholdDirection.Rising, AlertId: "CCAlarm_DischargePressureHigh", IsAlarmLimit: true),
                new LimitLineDef(362.6, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "FaultWord1_Bit3"),
            },
        [("DischargeTemperature", "TT")] =
            new[]
            {
                new LimitLineDef(250, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "FaultWord1_Bit1", FaultManagerUsesCelsius: true),
            },
        [("BearingTemperature", "TT")] =
            new[]
            {
                new LimitLineDef(170, LimitLineType.Alarm, ThresholdDirection.Rising),
                new LimitLineDef(185, LimitLineType.Fault, ThresholdDirection.Rising),
            },
        [("MotorTemperature", "TT")] =
            new[]
            {
                new LimitLineDef(220, LimitLineType.Alarm, ThresholdDirection.Rising),
                new LimitLineDef(248, LimitLineType.Fault, ThresholdDirection.Rising),
            },
        [("MotorCurrent", "TT")] =
            new[]
            {
                new LimitLineDef(130, LimitLineType.Alarm, ThresholdDirection.Rising, AlertId: "CCAlarm_ThreePhaseOvercurrent", IsAlarmLimit: true),
                new LimitLineDef(150, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "FaultWord1_Bit4"),
            },
        [("InverterTemperature", "TT")] =
            new[]
            {
                new LimitLineDef(149, LimitLineType.Alarm, ThresholdDirection.Rising, AlertId: "CCAlarm_InverterTemperatureHigh", IsAlarmLimit: true, FaultManagerUsesCelsius: true),
                new LimitLineDef(158, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "FaultWord1_Bit0", FaultManagerUsesCelsius: true),
            },
        [("CavityTemperature", "TT")] =
            new[]
            {
                new LimitLineDef(167, LimitLineType.Alarm, ThresholdDirection.Rising, AlertId: "CCAlarm_CavityTemperatureHigh", IsAlarmLimit: true, FaultManagerUsesCelsius: true),
                new LimitLineDef(176, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "FaultWord1_Bit5", FaultManagerUsesCelsius: true),
            },
        [("ActualPowerKW", "TT")] =
            new[]
            {
                new LimitLineDef(60, LimitLineType.Alarm, ThresholdDirection.Rising),
                new LimitLineDef(70, LimitLineType.Fault, ThresholdDirection.Rising),
            },
        [("RequestedPower", "TT")] =
            new[]
            {
                new LimitLineDef(60, LimitLineType.Alarm, ThresholdDirection.Rising),
                new LimitLineDef(70, LimitLineType.Fault, ThresholdDirection.Rising),
            },
        [("Amps", "TT")] =
            new[]
            {
                new LimitLineDef(75, LimitLineType.Alarm, ThresholdDirection.Rising),
                new LimitLineDef(90, LimitLineType.Fault, ThresholdDirection.Rising),
            },
        [("SuctionSuperheat", "TT")] =
            new[]
            {
                new LimitLineDef(38, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "FaultWord1_Bit13"),
            },
        [("SuctionPressure", "VT")] =
            new[]
            {
                new LimitLineDef(27.94, LimitLineType.Fault, ThresholdDirection.Falling, AlertId: "VtTFault1_Bit2"),
            },
        [("DischargePressure", "VT")] =
            new[]
            {
                new LimitLineDef(172.5, LimitLineType.Alarm, ThresholdDirection.Rising, AlertId: "VTWarning1_DischargePressure", IsAlarmLimit: true),
                new LimitLineDef(179.8, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "VtTFault1_Bit3"),
            },
        [("DischargeTemperature", "VT")] =
            new[]
            {
                new LimitLineDef(176, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "VtTFault1_Bit4", FaultManagerUsesCelsius: true),
            },
        [("BearingTemperature", "VT")] =
            new[]
            {
                new LimitLineDef(185, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "VtBearingFault_Bit0", FaultManagerUsesCelsius: true),
            },
        [("MotorTemperature", "VT")] =
            new[]
            {
                new LimitLineDef(210, LimitLineType.Alarm, ThresholdDirection.Rising, AlertId: "VTWarning2_MotorTemp1", IsAlarmLimit: true),
                new LimitLineDef(240, LimitLineType.Alarm, ThresholdDirection.Rising, AlertId: "VTWarning1_WindingTemperature", IsAlarmLimit: true),
            },
        [("MotorCurrent", "VT")] =
            new[]
            {
                new LimitLineDef(215, LimitLineType.Alarm, ThresholdDirection.Rising, AlertId: "VTWarning1_InputCurrent", IsAlarmLimit: true),
                new LimitLineDef(261, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "VtTFault1_Bit1"),
            },
        [("SuctionSuperheat", "VT")] =
            new[]
            {
                new LimitLineDef(25, LimitLineType.Fault, ThresholdDirection.Rising, AlertId: "VtTFault1_Bit5"),
            },
        [("DischargeSuperheat", "VT")] =
            new[]
            {
                new LimitLineDef(5.56, LimitLineType.Fault, ThresholdDirection.Falling, AlertId: "VtTFault3_Bit1"),
            },
        [("ActualPowerKW", "VT")] =
            new[]
            {
                new LimitLineDef(55, LimitLineType.Alarm, ThresholdDirection.Rising),
                new LimitLineDef(65, LimitLineType.Fault, ThresholdDirection.Rising),
            },
        [("RequestedPower", "VT")] =
            new[]
            {
                new LimitLineDef(55, LimitLineType.Alarm, ThresholdDirection.Rising),
                new LimitLineDef(65, LimitLineType.Fault, ThresholdDirection.Rising),
            },
        [("Amps", "VT")] =
            new[]
            {
                new LimitLineDef(65, LimitLineType.Alarm, ThresholdDirection.Rising),
                new LimitLineDef(80, LimitLineType.Fault, ThresholdDirection.Rising),
            },
    };

    /// <summary>
    /// Returns the catalog thresholds when the catalog knows the variable and has at least one;
    /// otherwise it returns the table entry; otherwise it returns an empty array, never null. For
    /// example, an unknown type "XX" makes TryGetCatalog fail, finds no table key and returns an
    /// empty array.
    /// </summary>
    public static IReadOnlyList<LimitLineDef> GetLimits(string variable, string compressorType)
    {
        if (TryGetCatalog(compressorType, out var catalog)
            && catalog.TryGetDefinitionForChartVariable(variable, out _))
        {
            var catalogLimits = GetCatalogLimits(catalog, variable);
            // A catalog definition with no thresholds falls through to the table rather than
            // hiding the table's lines.
            if (catalogLimits.Length > 0)
            {
                return catalogLimits;
            }
        }

        return _map.TryGetValue((variable, compressorType), out var limits)
            ? limits
            : System.Array.Empty<LimitLineDef>();
    }

    /// <summary>
    /// Only the upper bound is checked, so callers must pass a non-negative index. An index equal
    /// to or past the count returns null.
    /// </summary>
    public static LimitLineDef? GetDef(string variable, string compressorType, int index)
    {
        var limits = GetLimits(variable, compressorType);
        return index < limits.Count ? limits[index] : null;
    }

    /// <summary>
    /// Only the exact, case-sensitive "TT" gets the detailed text built from the TT point and alert
    /// catalogs. Every other type, including "tt", gets the generic text.
    /// </summary>
    public static string GetHelpText(string variable, string compressorType, int index)
    {
        var def = GetDef(variable, compressorType, index);
        if (def is null)
        {
            return "No limit metadata available.";
        }

        if (!string.Equals(compressorType, "TT", System.StringComparison.Ordinal))
        {
            return BuildDefaultHelpText(variable, compressorType, def);
        }

        return BuildTtHelpText(variable, def);
    }

    /// <summary>
    /// Reverse lookup that yields a (variable, compressor, index) triple for GetDef and
    /// GetHelpText. It searches the TT catalog, then the VT catalog, then the fallback table, and
    /// the first match wins. A match needs both the same AlertId and the same IsAlarmLimit flag. A
    /// null alertId matches the first entry with no AlertId and that flag.
    /// </summary>
    public static (string Variable, string Compressor, int Index)? FindByAlertId(
        string alertId,
        bool isAlarmLimit)
    {
        foreach (var (variable, compressor, defs) in GetAllCatalogLimitEntries(_ttPointCatalog, "TT"))
        {
            for (var index = 0; index < defs.Length; index++)
            {
                var candidate = defs[index];
                if (candidate.AlertId == alertId && candidate.IsAlarmLimit == isAlarmLimit)
                {
                    return (variable, compressor, index);
                }
            }
        }

        foreach (var (variable, compressor, defs) in GetAllCatalogLimitEntries(_vtPointCatalog, "VT"))
        {
            for (var index = 0; index < defs.Length; index++)
            {
                var candidate = defs[index];
                if (candidate.AlertId == alertId && candidate.IsAlarmLimit == isAlarmLimit)
                {
                    return (variable, compressor, index);
                }
            }
        }

        // Searched last, so a catalog threshold with the same id takes precedence. An index found
        // here points into the table array, which GetLimits returns only while the catalog has
        // nothing for that variable.
        foreach (var (key, defs) in _map)
        {
            for (var index = 0; index < defs.Length; index++)
            {
                var candidate = defs[index];
                if (candidate.AlertId == alertId && candidate.IsAlarmLimit == isAlarmLimit)
                {
                    return (key.Variable, key.Compressor, index);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Matches "TT" or "VT" exactly. For any other value it hands back CompressorPointCatalog.Empty
    /// and false, so callers must check the result before using the catalog.
    /// </summary>
    private static bool TryGetCatalog(string compressorType, out CompressorPointCatalog catalog)
    {
        if (string.Equals(compressorType, "TT", System.StringComparison.Ordinal))
        {
            catalog = _ttPointCatalog;
            return true;
        }

        if (string.Equals(compressorType, "VT", System.StringComparison.Ordinal))
        {
            catalog = _vtPointCatalog;
            return true;
        }

        catalog = CompressorPointCatalog.Empty;
        return false;
    }

    /// <summary>
    /// Flattens the thresholds of every definition mapped to the chart variable, in definition
    /// order and then threshold order. A null Thresholds counts as none. Two definitions with 2 and
    /// 1 thresholds give three entries, at indexes 0 to 2.
    /// </summary>
    private static LimitLineDef[] GetCatalogLimits(CompressorPointCatalog catalog, string variable)
    {
        var definitions = catalog.GetDefinitionsForChartVariable(variable);
        if (definitions.Count == 0)
        {
            return System.Array.Empty<LimitLineDef>();
        }

        return definitions
            .SelectMany(def => def.Thresholds ?? System.Array.Empty<CompressorPointThresholdDefinition>())
            .Select(ConvertThreshold)
            .ToArray();
    }

    /// <summary>
    /// Lazily yields one entry per catalog definition that has thresholds, skipping null or empty
    /// ones.
    /// </summary>
    private static IEnumerable<(string Variable, string Compressor, LimitLineDef[] Defs)> GetAllCatalogLimitEntries(
        CompressorPointCatalog catalog,
        string compressorType)
    {
        foreach (var definition in catalog.GetAllDefinitions())
        {
            var thresholds = definition.Thresholds;
            if (thresholds is null || thresholds.Count == 0)
            {
                continue;
            }

            var variable = definition.ChartVariableName ?? definition.RuntimeId;
            // A definition on a chart variable reuses the combined list for that variable, so its
            // indexes line up with GetLimits. Several definitions sharing a variable yield that
            // same list more than once, which a first-match search tolerates. A definition without
            // a chart variable is keyed by RuntimeId and converts only its own thresholds.
            var defs = definition.ChartVariableName is not null
                ? GetCatalogLimits(catalog, variable)
                : thresholds.Select(ConvertThreshold).ToArray();
            yield return (variable, compressorType, defs);
        }
    }

    /// <summary>
    /// A Fault kind becomes a Fault line and any other kind becomes an Alarm line. IsAlarmLimit is
    /// set only for the Alarm kind, so any other non-fault kind gives an Alarm line with
    /// IsAlarmLimit false.
    /// </summary>
    private static LimitLineDef ConvertThreshold(CompressorPointThresholdDefinition threshold) =>
        new(
            threshold.DefaultImperialValue,
            threshold.Kind == CompressorPointThresholdKind.Fault ? LimitLineType.Fault : LimitLineType.Alarm,
            threshold.Direction,
            threshold.AlertId,
            threshold.Kind == CompressorPointThresholdKind.Alarm,
            threshold.FaultManagerUsesCelsius);

    /// <summary>
    /// Builds the heading and then a point section. The section comes from the TT catalog (display
    /// name, optional Modbus address in parentheses, description), or is a bare "Behavior point"
    /// line when the catalog lacks the variable. If the AlertId resolves in TTAlertCatalog, it adds
    /// the trigger bit and limit register and stops. Otherwise it adds fixed notes for the bearing
    /// and motor temperatures or a generic line. TrimEnd strips the trailing newline left by
    /// AppendLine.
    /// </summary>
    private static string BuildTtHelpText(string variable, LimitLineDef def)
    {
        var sb = new System.Text.StringBuilder();
        var kind = def.Type == LimitLineType.Fault ? "Fault" : "Alarm";

        sb.AppendLine($"{kind} limit");

        if (_ttPointCatalog.TryGetDefinitionForChartVariable(variable, out var definition))
        {
            sb.Append("Point: ").Append(definition.DisplayName);
            if (definition.ModbusAddress is not null)
            {
                sb.Append(" (").Append(definition.ModbusAddress.Value).Append(')');
            }
            sb.AppendLine();

            if (!string.IsNullOrWhiteSpace(definition.Description))
            {
                sb.AppendLine(definition.Description);
            }
        }
        else
        {
            sb.AppendLine($"Behavior point: {variable}");
        }

        if (def.AlertId is not null && TTAlertCatalog.TryGetEntryByAlertId(def.AlertId, out var entry))
        {
            sb.Append("Trigger bit: ").Append(entry.RegisterName).Append(" (")
                .Append(entry.ModbusAddress).Append(") bit ").Append(entry.BitNumber).AppendLine();

            // The register is chosen by IsAlarmLimit, not by Type. The 149 InverterTemperature
            // entry has IsAlarmLimit set, so it reports AlarmLimitRegister.
            var limitRegister = def.IsAlarmLimit ? entry.AlarmLimitRegister : entry.FaultLimitRegister;
            // A null register still gets a line, so the help text always states which register
            // applies.
            if (limitRegister is not null)
            {
                sb.Append(def.IsAlarmLimit ? "Alarm limit register: " : "Fault limit register: ")
                    .Append(limitRegister.Value).AppendLine();
            }
            else
            {
                sb.Append(def.IsAlarmLimit ? "Alarm limit register: " : "Fault limit register: ")
                    .AppendLine("no mapped TT register");
            }

            sb.Append("Alert ID: ").Append(entry.AlertId ?? "n/a");
            return sb.ToString().TrimEnd();
        }

        // Reached when the definition has no AlertId or the id is absent from the alert catalog,
        // as with the TT table entries for these two variables.
        if (string.Equals(variable, "BearingTemperature", System.StringComparison.Ordinal))
        {
            sb.AppendLine("TT bearing temperature is display-only in the current stack.");
            sb.AppendLine("Alarm/Fault limit register: no mapped TT register");
            sb.Append("Related TT fault words: BearingFaults (40098), MotorFaults (40106)");
            return sb.ToString().TrimEnd();
        }

        if (string.Equals(variable, "MotorTemperature", System.StringComparison.Ordinal))
        {
            sb.AppendLine("TT motor temperature is display-only in the current stack.");
            sb.AppendLine("Alarm/Fault limit register: no mapped TT register");
            sb.Append("Closest manual TT mapping: Winding Temperature fault register 41892");
            return sb.ToString().TrimEnd();
        }

        sb.Append("Limit register: no mapped TT register");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Ends with Append rather than AppendLine, so no trim is needed. A null AlertId is shown as a
    /// display-only reference.
    /// </summary>
    private static string BuildDefaultHelpText(string variable, string compressorType, LimitLineDef def)
    {
        var kind = def.Type == LimitLineType.Fault ? "Fault" : "Alarm";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{kind} limit");
        sb.AppendLine($"Behavior point: {variable}");
        sb.AppendLine($"Compressor: {compressorType}");
        sb.Append("Alert ID: ").Append(def.AlertId ?? "display-only reference");
        return sb.ToString();
    }
}

/// <summary>
/// Only CanvasY and Label change after construction and raise notifications. Every other input is
/// init-only, so the derived values that depend on them stay fixed.
/// </summary>
public sealed class LimitLine : ObservableObject
{
    private string _label = "";
    private double _canvasY;

    /// <summary>
    /// Canvas bounds used when the creator gives no plot extent.
    /// </summary>
    private const double DefaultPlotTop = 20;
    private const double DefaultPlotBottom = 280;

    public bool IsFault { get; init; }
    public string ToolTipText { get; init; } = string.Empty;
    public ThresholdDirection Direction { get; init; }
    public int LimitLineIndex { get; init; }
    public int? StartupRegister { get; init; }

    /// <summary>
    /// SetProperty returns false when the value is unchanged, and the dependent notifications are
    /// then skipped. The four derived positions read CanvasY, so they must be raised here or bound
    /// elements keep their old placement.
    /// </summary>
    public double CanvasY
    {
        get => _canvasY;
        set
        {
            if (!SetProperty(ref _canvasY, value))
                return;

            OnPropertyChanged(nameof(LabelTop));
            OnPropertyChanged(nameof(ArrowTop));
            OnPropertyChanged(nameof(DangerZoneTop));
            OnPropertyChanged(nameof(DangerZoneHeight));
        }
    }

    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    public double PlotTop { get; init; } = DefaultPlotTop;
    public double PlotBottom { get; init; } = DefaultPlotBottom;

    /// <summary>
    /// Canvas Y grows downward. A Falling threshold shades from the line down to PlotBottom, and a
    /// Rising one shades from PlotTop down to the line. With top 20, bottom 280 and CanvasY 100,
    /// Rising gives top 20 and height 80, while Falling gives top 100 and height 180.
    /// </summary>
    public double DangerZoneTop =>
        Direction == ThresholdDirection.Falling
            ? CanvasY
            : PlotTop;
    /// <summary>
    /// Max(0, …) gives zero height when the line lies outside the plot on the shaded side, for
    /// example a Rising line with CanvasY 10.
    /// </summary>
    public double DangerZoneHeight =>
        Direction == ThresholdDirection.Falling
            ? System.Math.Max(0, PlotBottom - CanvasY)
            : System.Math.Max(0, CanvasY - PlotTop);
    public Brush DangerBrush { get; init; } = Brushes.Transparent;
    public Brush LineColor { get; init; } = Brushes.Red;
    public double LineThickness => IsFault ? 1.5 : 1.0;

    /// <summary>
    /// Places the label 14 above the line while keeping it inside the plot. CanvasY 25 gives 11,
    /// which is clamped to 20. Math.Clamp throws when its minimum exceeds its maximum, so
    /// PlotBottom − PlotTop must be at least 14.
    /// </summary>
    public double LabelTop => System.Math.Clamp(CanvasY - 14, PlotTop, PlotBottom - 14);
    public double ArrowTop => System.Math.Clamp(CanvasY - 10, PlotTop + 2, PlotBottom - 10);
    /// <summary>
    /// A startup register overrides the direction arrow with a two-way arrow.
    /// </summary>
    public string DirectionArrow => StartupRegister is not null
        ? "↕"
        : Direction == ThresholdDirection.Falling
            ? "▼"
            : "▲";

    /// <summary>
    /// Builds a new collection on every read. Fault lines are solid; alarm lines use a 5-on, 3-off
    /// dash.
    /// </summary>
    public System.Windows.Media.DoubleCollection StrokeDashArray =>
        IsFault
            ? new System.Windows.Media.DoubleCollection()
            : new System.Windows.Media.DoubleCollection { 5, 3 };

    public bool IsOffScreen { get; init; }
    /// <summary>
    /// Lines flagged off-screen are drawn fainter.
    /// </summary>
    public double LineOpacity => IsOffScreen ? 0.5 : 0.88;
}
