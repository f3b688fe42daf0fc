/*
 * Holds a window's monitor device name, size, offset and maximized flag in an immutable record
 * that is set only at initialization.
 */
namespace TelteRex.Models;

/// <summary>
/// Window placement and size settings.
/// </summary>
public sealed record WindowPlacementSettings
{
    public string MonitorDeviceName { get; init; } = string.Empty;

    public double Width { get; init; }

    public double Height { get; init; }

    public double OffsetX { get; init; }

    public double OffsetY { get; init; }

    public bool IsMaximized { get; init; }
}
