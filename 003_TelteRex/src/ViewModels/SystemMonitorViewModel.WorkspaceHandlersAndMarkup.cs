/*
 * Reacts to workspace option changes by redrawing the plot frame and saving, and offers static
 * helpers that HTML-encode text and mark signals as shown and logged on one plot. Separation is
 * clamped first, and its redraw waits until the workspace is ready.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Views;

namespace TelteRex.ViewModels;

public partial class SystemMonitorViewModel : ViewModelBase
{
    partial void OnWorkspaceShareUnitsChanged(bool value)
    {
        RefreshWorkspaceFrame();
        SaveWorkspace();
    }

    partial void OnWorkspaceDrawerOpenChanged(bool value)
    {
        UpperPlot?.RefreshSelection();
        LowerPlot?.RefreshSelection();
    }

    partial void OnWorkspaceShowAxesChanged(bool value)
    {
        if (_workspaceReady) RefreshWorkspaceFrame();
    }

    partial void OnWorkspaceSeparationChanged(double value)
    {
        // A non-finite value such as NaN falls back to 15, and any other value is clamped to
        // 0..60, so 75 becomes 60.
        var clamped = double.IsFinite(value) ? Math.Clamp(value, 0, 60) : 15;
        // Setting the clamped value runs this handler again with a valid value, and that second
        // run does the redraw and save.
        if (value != clamped) { WorkspaceSeparation = clamped; return; }
        if (!_workspaceReady) return;
        RefreshWorkspaceFrame();
        SaveWorkspace();
    }

    private static readonly string[] Palette =
    { "#F4A340", "#4FC3F7", "#81C784", "#E57373", "#CE93D8", "#80DEEA",
      "#FFF176", "#BCAAA4", "#90CAF9", "#F48FB1", "#A5D6A7", "#FF8A65",
      "#80CBC4", "#EF9A9A", "#C5E1A5" };

    private static readonly JsonSerializerOptions ChannelPresetJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    };

}

public partial class SystemMonitorViewModel
{
    /// <summary>
    /// A null input is encoded as an empty string, so the result is never null.
    /// </summary>
    internal static string Markup_Escape(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
    internal static string Esc(string? s) => Markup_Escape(s);

    internal static void Fit(int plot, System.Collections.Generic.IEnumerable<MonitorWorkspaceSignal> signals, int count = 4) => Markup_Fill(plot, signals, count);

    internal static void Markup_Fill(int plot, System.Collections.Generic.IEnumerable<MonitorWorkspaceSignal> signals, int count = 4)
    {
        // Only the first signal for each Id is kept, and at most count signals are changed.
        foreach (var s in signals.DistinctBy(s => s.Id).Take(count))
        { s.Plot = plot; s.IsVisible = true; s.Logging = true; }
    }
}
