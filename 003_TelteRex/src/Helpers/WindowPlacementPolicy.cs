using System;
using TelteRex.Models;

namespace TelteRex.Helpers;

/// <summary>
/// Main window bounds in device-independent units, offsets measured from the work-area origin.
/// </summary>
public sealed record WindowPlacementBounds(
    double Width,
    double Height,
    double OffsetX,
    double OffsetY,
    double MinWidth,
    double MinHeight,
    bool IsMaximized);

/// <summary>
/// Fits saved main window bounds into one monitor's work area, so the window never opens larger
/// than the monitor or partly off it.
/// </summary>
public static class WindowPlacementPolicy
{
    private const double MinimumWidth = 960, MinimumHeight = 600;
    private const double DefaultShare = 0.9;

    /// <summary>
    /// A saved size is kept on any monitor; a saved offset only on the monitor it was saved on,
    /// otherwise the window is centred. Without a saved size the window takes 90% of the work area.
    /// </summary>
    public static WindowPlacementBounds Fit(WindowPlacementSettings? saved, string deviceName, double workWidth, double workHeight)
    {
        double minWidth = Math.Min(MinimumWidth, workWidth), minHeight = Math.Min(MinimumHeight, workHeight);
        bool hasSize = saved is { Width: > 0, Height: > 0 };
        double width = Math.Clamp(hasSize ? saved!.Width : workWidth * DefaultShare, minWidth, workWidth);
        double height = Math.Clamp(hasSize ? saved!.Height : workHeight * DefaultShare, minHeight, workHeight);
        bool sameMonitor = hasSize && string.Equals(saved!.MonitorDeviceName, deviceName, StringComparison.OrdinalIgnoreCase);
        double offsetX = sameMonitor ? Math.Clamp(saved!.OffsetX, 0, workWidth - width) : (workWidth - width) / 2;
        double offsetY = sameMonitor ? Math.Clamp(saved!.OffsetY, 0, workHeight - height) : (workHeight - height) / 2;
        return new WindowPlacementBounds(width, height, offsetX, offsetY, minWidth, minHeight, saved?.IsMaximized == true);
    }
}
