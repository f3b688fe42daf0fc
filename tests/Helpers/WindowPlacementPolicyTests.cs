/*
 * Checks how a saved or missing window placement is fitted to a monitor's work area.
 */
using TelteRex.Helpers;
using TelteRex.Models;

namespace Tests.Helpers;

public class WindowPlacementPolicyTests
{
    [Fact]
    public void A_saved_window_is_kept_inside_the_work_area_and_centred_on_another_monitor()
    {
        var saved = new WindowPlacementSettings { MonitorDeviceName = @"\\.\DISPLAY1", Width = 3000, Height = 700, OffsetX = 500, OffsetY = 900, IsMaximized = true };

        // On the saved monitor the 3000 width shrinks to 1920 with X at 0, and Y 900 drops to 340
        // so the 700-high window ends at 1040.
        var same = WindowPlacementPolicy.Fit(saved, @"\\.\DISPLAY1", 1920, 1040);
        var other = WindowPlacementPolicy.Fit(saved, @"\\.\DISPLAY2", 1280, 720);

        Assert.Equal((1920d, 700d, 0d, 340d, true), (same.Width, same.Height, same.OffsetX, same.OffsetY, same.IsMaximized));
        Assert.Equal((1280d, 700d, 0d, 10d), (other.Width, other.Height, other.OffsetX, other.OffsetY));
        Assert.Equal((960d, 600d), (other.MinWidth, other.MinHeight));
    }

    [Fact]
    public void Without_saved_bounds_the_window_takes_most_of_the_work_area()
    {
        // With nothing saved the window takes 90 % of each side, centred: (2000 − 1800) / 2 = 100
        // and (1000 − 900) / 2 = 50.
        var bounds = WindowPlacementPolicy.Fit(null, @"\\.\DISPLAY1", 2000, 1000);

        Assert.Equal((1800d, 900d, 100d, 50d, false), (bounds.Width, bounds.Height, bounds.OffsetX, bounds.OffsetY, bounds.IsMaximized));
    }
}
