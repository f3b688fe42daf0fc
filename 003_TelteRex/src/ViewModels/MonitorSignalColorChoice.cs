using System.Windows.Media;

namespace TelteRex.ViewModels;

/// <summary>
/// Concrete theme colour selected for one canonical monitor signal.
/// </summary>
public sealed record MonitorSignalColorChoice(
    string Hex,
    Brush Brush);
