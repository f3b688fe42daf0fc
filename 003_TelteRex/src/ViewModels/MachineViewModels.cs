using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class AssemblyIoOperatingRow : ObservableObject
{
    /// <summary>
    /// The generator makes a notifying Value property, so live updates refresh the bound row
    /// without rebuilding it.
    /// </summary>
    [ObservableProperty]
    private string _value;

    [ObservableProperty]
    private string _quality;

    [ObservableProperty]
    private string _owner;

    [ObservableProperty]
    private bool _canWrite;

    public AssemblyIoOperatingRow(string id, string name, string unit)
    {
        Id = id;
        Name = name;
        Unit = unit;
        // Placeholders shown until the point is activated; the initial values are written to the
        // backing fields directly, so no change notifications fire during construction.
        _value = "—";
        _quality = "Not activated";
        _owner = "Not activated";
    }

    /// <summary>
    /// Identity and labels are fixed per row; only value, quality, owner and writability change
    /// live.
    /// </summary>
    public string Id { get; }
    public string Name { get; }
    public string Unit { get; }
}

/// <summary>Read-only choice for one component linkage endpoint.</summary>
public sealed record MachineSignalSourceChoice(string MachineId, MachineSignalOutput Output, string Label);

/// <summary>Writable choice for one component linkage endpoint.</summary>
public sealed record MachineSignalTargetChoice(string MachineId, SystemPointDefinition Input, string Label);

/// <summary>Row showing one selected linkage and its live outcome.</summary>
public sealed record MachineSignalLinkRow(string Id, string Source, string Target, string Observation);
