namespace TelteRex.Models;

// Immutable selected-signal project-local trend configuration.
public sealed record ProjectMonitorWorkspace(string View, string Equipment, double Window, bool ShareUnits, ProjectMonitorSignal[] Signals,
    string UpperTitle = "", string LowerTitle = "", string Preset = "response", double Separation = 15, bool ShowAxes = false);
