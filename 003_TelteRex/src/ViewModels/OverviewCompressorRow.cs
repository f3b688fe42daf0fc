/*
 * Holds one compressor's overview values as ready-made display strings, refreshed from a nullable
 * sample by Update, where any absent value shows as a dash. Update rewrites every property and
 * then raises one change notification for all of them. IsExpanded is the only property the view
 * sets, and it drives the Chevron glyph. Text comes from application resources and falls back to
 * the resource key.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// One compressor row of the overview: state, protections, expandable limits,
/// cooling, power and speed. Values are exposed as display strings so the
/// XAML binds directly.
/// </summary>
public sealed partial class OverviewCompressorRow : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public OverviewCompressorRow(OverviewCompressorDefinition definition)
    {
        Definition = definition;
    }

    public OverviewCompressorDefinition Definition { get; }

    /// <summary>
    /// The machine label and local circuit are appended only when MachineLabel is non-empty.
    /// </summary>
    public string Identity =>
        $"C{Definition.Number} · {Resource("HomeOverview_Circuit")} {Definition.Circuit}" +
        (Definition.MachineLabel.Length > 0 ? $" · {Definition.MachineLabel} / circuit {Definition.LocalCircuit}" : "");

    /// <summary>
    /// Trim drops the joining space when either the model or the refrigerant is empty.
    /// </summary>
    public string Model => (Definition.Model + " " + Definition.Refrigerant).Trim();

    public double DemandValue { get; private set; }

    public bool HasDemand { get; private set; }

    public string DemandText { get; private set; } = "—";

    public double SpinRpm { get; private set; }

    public string StateText { get; private set; } = "—";

    public bool HasFault { get; private set; }

    public bool IsActive { get; private set; }

    public string ProtectionText { get; private set; } = "—";

    /// <summary>Limits readout, revealed by expanding the row.</summary>
    public IReadOnlyList<OverviewProtectionSample> Limits { get; private set; } = Array.Empty<OverviewProtectionSample>();

    public bool HasLimits => Limits.Count > 0;

    public string Chevron => IsExpanded ? "\uE70E" : "\uE70D";

    /// <summary>Cooling text in the selected display unit.</summary>
    public string CoolingText { get; private set; } = "—";

    public string PowerText { get; private set; } = "—";

    public string SpeedText { get; private set; } = "—";

    public void Update(OverviewCompressorSample? sample, bool animate,
        SystemPointDisplayUnitSystem units)
    {
        // HasDemand separates a missing demand from a real zero. DemandValue is clamped to 0–100,
        // so 120 gives 100, and a missing demand gives 0.
        HasDemand = sample?.Demand is not null;
        DemandValue = Math.Clamp(sample?.Demand ?? 0, 0, 100);
        DemandText = sample?.Demand is double d ? $"{d:N1}%" : "—";

        CoolingText = sample?.CoolingKw is double cKw
            ? $"{SystemPointDisplayFormatter.PowerFromKilowatts(cKw, units):N1} {SystemPointDisplayFormatter.PowerSymbol(units)}"
            : "—";
        PowerText = sample?.PowerKw is double kw ? $"{kw:N1} kW" : "—";
        SpeedText = sample?.Rpm is double rpm ? $"{rpm:N0} rpm" : "—";
        // With animate false, SpinRpm stays 0 and stops the spin, while SpeedText still shows the
        // RPM.
        SpinRpm = animate ? sample?.Rpm ?? 0 : 0;

        StateText = LocalizeState(sample?.State);
        HasFault = sample?.HasFault == true || sample?.State is "FAULT" or "POWER_INTERRUPTING" or "Fault";
        // Any one condition makes the row active. With a null sample, the lifted comparisons are
        // false, so IsActive is false.
        IsActive = sample?.Enabled == true || sample?.Demand > 0.05 || sample?.Rpm >= 0.5 ||
                   sample?.State is "RUNNING" or "STOPPING" or "STARTING" or "NormalOperation" or
                       "MinimumCapacity" or "MaximumCapacity" or "PartialVaneOperations";
        // A fault outranks an alarm. "No fault" is shown only when both flags are known to be
        // false, and otherwise a dash.
        ProtectionText = HasFault ? Resource("Common_Fault") :
            sample?.HasAlarm == true ? Resource("Common_Alarm") :
            sample?.HasAlarm == false && sample?.HasFault == false ? Resource("HomePanel_NoFault") : "—";
        Limits = sample?.Limits ?? Array.Empty<OverviewProtectionSample>();
        // An empty property name refreshes every binding, including computed ones such as
        // HasLimits.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Unmapped states such as "NormalOperation" pass through untranslated, and null gives a dash.
    /// </summary>
    public static string LocalizeState(string? state) => state switch
    {
        "IDLE" => Resource("SimPage_StateIdle"),
        "STARTING" => Resource("SimPage_StateStarting"),
        "RUNNING" => Resource("SimPage_StateRunning"),
        "STOPPING" => Resource("SimPage_StateStopping"),
        "FAULT" => Resource("SimPage_StateFault"),
        "POWER_INTERRUPTING" => Resource("SimPage_StatePowerInt"),
        _ => state ?? "—",
    };

    /// <summary>
    /// Chevron is computed, so it needs its own notification when IsExpanded changes.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(Chevron));

    /// <summary>
    /// A missing or non-string resource falls back to the key itself.
    /// </summary>
    private static string Resource(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;
}
