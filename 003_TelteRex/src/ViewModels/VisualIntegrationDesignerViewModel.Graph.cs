/*
 * Wraps a VisualGraphNode for the designer canvas, exposing display text, role labels, brush
 * strings and canvas coordinates. Derived texts are computed from Node, the current display unit
 * system and localization each time they are read. Because they are not stored, the partial change
 * hooks, RefreshLocalization and SetDisplayUnitSystem raise PropertyChanged for them when their
 * inputs change. Canvas position maps between the node's stored coordinates and screen coordinates
 * through fixed display offsets and a vertical layout offset, and setters write the result back
 * into Node. Callers set runtime quality, value and explanation directly.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualGraphNodeItem : ObservableObject
{
    /// <summary>
    /// Holds the enum default until SetDisplayUnitSystem is called, and feeds every text that
    /// passes through FormatKnownEngineeringText.
    /// </summary>
    private SystemPointDisplayUnitSystem _displayUnitSystem;
    /// <summary>
    /// A display-only vertical shift: CanvasTop adds it when read and subtracts it when set, so it
    /// never reaches Node.Y.
    /// </summary>
    private double _layoutOffsetY;

    /// <summary>
    /// These placeholders show until runtime data arrives, and the generated setters call the
    /// OnXChanged hooks at the end of the class.
    /// </summary>
    [ObservableProperty] private string _quality = "Good";
    [ObservableProperty] private string _qualityBrush = "#2E7D32";
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _runtimeValue = "Waiting for runtime";
    [ObservableProperty] private string _runtimeExplanation = string.Empty;
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// The node is mutated in place by the CanvasLeft and CanvasTop setters, so position edits
    /// change the shared graph model.
    /// </summary>
    public required VisualGraphNode Node { get; init; }
    public double DisplayOffsetX { get; init; }
    public double DisplayOffsetY { get; init; }
    public string Id => Node.Id;
    public string DisplayName => Node.DisplayName;
    public string LocalizedDisplayName => IntegrationDisplayText.Localize(
        SystemPointDisplayFormatter.FormatKnownEngineeringText(
            DisplayName,
            _displayUnitSystem));
    public string Kind => SystemPointDisplayFormatter.Humanize(Node.Kind.ToString());
    public string LocalizedKind => IntegrationDisplayText.Localize(Kind);
    /// <summary>
    /// For equipment with a rated capacity, this shows the model, the capacity with at most one
    /// decimal (125.0 becomes "125 kW", 125.46 becomes "125.5 kW") and the refrigerant. Raw nodes
    /// without a binding fall back to the humanized block type. A constant of 2.5 with unit "degC"
    /// gives "2.5 °C", and an unlisted unit leaves only a trailing space.
    /// </summary>
    public string CanonicalDetail => Node.Kind switch
    {
        VisualGraphNodeKind.Equipment when Node.RatedCapacityKw.HasValue =>
            $"{Node.Model} · {Node.RatedCapacityKw:0.#} kW · {Node.Refrigerant}",
        VisualGraphNodeKind.Equipment => Node.Model ?? "Named equipment",
        VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output =>
            Node.SystemPointId ?? "No point selected",
        VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput =>
            Node.RawBinding is null
                ? SystemPointDisplayFormatter.Humanize(Node.BlockType ?? string.Empty)
                : $"{Node.RawBinding.StableDeviceId} · {Node.RawBinding.Table} {Node.RawBinding.Address} · {Node.RawBinding.ValueType}",
        VisualGraphNodeKind.Constant => $"{Node.Value:0.###} {UnitSymbol(Node.UnitId)}",
        _ => SystemPointDisplayFormatter.Humanize(Node.BlockType ?? string.Empty)
    };
    /// <summary>
    /// Detail is raised from SetDisplayUnitSystem because its text depends on _displayUnitSystem.
    /// </summary>
    public string Detail => SystemPointDisplayFormatter.FormatKnownEngineeringText(
        CanonicalDetail,
        _displayUnitSystem);
    /// <summary>
    /// The displayed value is Node.X minus DisplayOffsetX, and the setter reverses this. With
    /// Node.X 300 and an offset of 100, the canvas shows 200, and setting 250 stores 350. A change
    /// under 0.0001 leaves Node.X unchanged and raises no notification.
    /// </summary>
    public double CanvasLeft
    {
        get => Node.X - DisplayOffsetX;
        set
        {
            var storedValue = value + DisplayOffsetX;
            if (Math.Abs(Node.X - storedValue) < .0001)
                return;
            Node.X = storedValue;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// The displayed value is Node.Y minus DisplayOffsetY plus the layout offset. With Node.Y 400,
    /// DisplayOffsetY 100 and a layout offset of 20, the canvas shows 320. Setting 330 stores 330 +
    /// 100 − 20 = 410, so the layout offset is never persisted.
    /// </summary>
    public double CanvasTop
    {
        get => Node.Y - DisplayOffsetY + _layoutOffsetY;
        set
        {
            var storedValue = value + DisplayOffsetY - _layoutOffsetY;
            if (Math.Abs(Node.Y - storedValue) < .0001)
                return;
            Node.Y = storedValue;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Only CanvasTop is raised, because the screen position shifts while Node.Y stays the same.
    /// </summary>
    internal void SetLayoutOffsetY(double value)
    {
        // Shifts under 0.1 are ignored, so tiny layout recalculations raise no notification.
        if (Math.Abs(_layoutOffsetY - value) < .1)
            return;

        _layoutOffsetY = value;
        OnPropertyChanged(nameof(CanvasTop));
    }

    public bool IsEquipment => Node.Kind == VisualGraphNodeKind.Equipment;
    /// <summary>
    /// Also true for any node whose BlockType is one of the four bit or engineering conversion
    /// types, whatever its Kind.
    /// </summary>
    public bool IsRaw => Node.Kind is VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput
        || Node.BlockType is "BitExtract" or "BitCompose" or "RawToEngineering" or "EngineeringToRaw";
    public bool IsFunctionalBlock => Node.Kind == VisualGraphNodeKind.Block;
    /// <summary>
    /// This does not check Kind, but it is only consulted in Block arms, where it picks "TIMER" and
    /// the timer brushes.
    /// </summary>
    public bool IsTimingBlock => Node.BlockType is "OnDelay" or "OffDelay" or "Debounce" or "Hold" or "Pulse";
    /// <summary>
    /// Equipment and any kind not listed fall to "EQUIPMENT".
    /// </summary>
    public string FunctionalRole => Node.Kind switch
    {
        VisualGraphNodeKind.SystemPoint => "INPUT",
        VisualGraphNodeKind.Constant => "SETTING",
        VisualGraphNodeKind.Block => IsTimingBlock ? "TIMER" : "FUNCTION",
        VisualGraphNodeKind.Output => "OUTPUT",
        VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput => "RAW",
        _ => "EQUIPMENT"
    };
    public string LocalizedFunctionalRole => IntegrationDisplayText.Localize(FunctionalRole);
    /// <summary>
    /// The timing-block arm must stay ahead of the plain Block arm; otherwise timers would get the
    /// general block brush.
    /// </summary>
    public string NodeFillBrush => Node.Kind switch
    {
        VisualGraphNodeKind.SystemPoint => "#15283A",
        VisualGraphNodeKind.Constant => "#252A32",
        VisualGraphNodeKind.Block when IsTimingBlock => "#3A2815",
        VisualGraphNodeKind.Block => "#281D3A",
        VisualGraphNodeKind.Output => "#173326",
        VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput => "#3A2415",
        _ => "#18343A"
    };
    public string NodeAccentBrush => Node.Kind switch
    {
        VisualGraphNodeKind.SystemPoint => "#3B9DDD",
        VisualGraphNodeKind.Constant => "#8A949E",
        VisualGraphNodeKind.Block when IsTimingBlock => "#E89A35",
        VisualGraphNodeKind.Block => "#9A62D5",
        VisualGraphNodeKind.Output => "#3DBB73",
        VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput => "#E08A24",
        _ => "#37A8A8"
    };
    public bool IsCollapsed => Node.IsCollapsed;
    public string LocalizedQuality => IntegrationDisplayText.Localize(Quality);
    public string LocalizedRuntimeValue => IntegrationDisplayText.Localize(
        SystemPointDisplayFormatter.FormatKnownEngineeringText(
            RuntimeValue,
            _displayUnitSystem));
    public string LocalizedRuntimeExplanation => IntegrationDisplayText.Localize(
        SystemPointDisplayFormatter.FormatKnownEngineeringText(
            RuntimeExplanation,
            _displayUnitSystem));

    /// <summary>
    /// Forces bindings to re-read each localized property and changes no state. Detail is not
    /// raised here because it is not passed through Localize.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(LocalizedDisplayName));
        OnPropertyChanged(nameof(LocalizedKind));
        OnPropertyChanged(nameof(LocalizedFunctionalRole));
        OnPropertyChanged(nameof(LocalizedQuality));
        OnPropertyChanged(nameof(LocalizedRuntimeValue));
        OnPropertyChanged(nameof(LocalizedRuntimeExplanation));
    }

    /// <summary>
    /// A repeated call with the same system returns early. Only properties that pass through
    /// FormatKnownEngineeringText are raised; LocalizedKind and LocalizedFunctionalRole do not
    /// depend on the unit system.
    /// </summary>
    public void SetDisplayUnitSystem(SystemPointDisplayUnitSystem unitSystem)
    {
        if (_displayUnitSystem == unitSystem)
            return;

        _displayUnitSystem = unitSystem;
        OnPropertyChanged(nameof(LocalizedDisplayName));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(LocalizedRuntimeValue));
        OnPropertyChanged(nameof(LocalizedRuntimeExplanation));
    }

    /// <summary>
    /// A null or unlisted unit id matches the discard arm and yields an empty symbol.
    /// </summary>
    private static string UnitSymbol(string unitId) => unitId switch
    { "kg_s" => "kg/s", "degC" => "°C", "deltaK" => "K", "psig" => "PSIG", "s" => "s", "kW" => "kW", _ => string.Empty };

    /// <summary>
    /// Each localized property is computed from its base field, so every change to the base field
    /// must also raise its localized companion.
    /// </summary>
    partial void OnQualityChanged(string value) => OnPropertyChanged(nameof(LocalizedQuality));

    partial void OnRuntimeValueChanged(string value) => OnPropertyChanged(nameof(LocalizedRuntimeValue));

    partial void OnRuntimeExplanationChanged(string value) => OnPropertyChanged(nameof(LocalizedRuntimeExplanation));
}
