/*
 * Restores, refits and saves the main window's size and position per monitor by combining WPF
 * sizing with Win32 calls. On SourceInitialized it picks a monitor, asks WindowPlacementPolicy.Fit
 * for bounds in device-independent units and applies them. Later, state changes, the end of a
 * drag, DPI or display changes and one kind of setting change each queue a single idle-priority
 * Refit. Closing stores the restored bounds and the last maximized state through ISettingsService.
 * The _applying flag brackets the class's own changes, so the StateChanged events they raise queue
 * no further refit.
 */
using TelteRex.Models;
using TelteRex.Services;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TelteRex.Helpers;

/// <summary>
/// Applies and observes the main window's per-monitor bounds without overriding
/// WPF's DPI conversion.
/// </summary>
public sealed class MainWindowPlacement
{
    private readonly System.Windows.Window _window;
    private readonly ISettingsService _settings;
    private HwndSource? _source;
    private nint _handle;
    /// <summary>
    /// _queued merges pending refits, _moving holds them back during a user drag or resize, and
    /// _closed stops them once the window has closed. _lastMaximized remembers the last state that
    /// was not minimized.
    /// </summary>
    private bool _applying, _queued, _moving, _closed, _lastMaximized;

    public MainWindowPlacement(System.Windows.Window window, ISettingsService settings)
    {
        _window = window; _settings = settings;
        window.SourceInitialized += Initialize;
        window.StateChanged += OnStateChanged;
        window.Closing += Save;
        window.Closed += (_, _) =>
        {
            _closed = true;
            _source?.RemoveHook(WindowMessage);
        };
    }

    private void Initialize(object? sender, EventArgs e)
    {
        _handle = new WindowInteropHelper(_window).Handle;
        _source = HwndSource.FromHwnd(_handle);
        _source?.AddHook(WindowMessage);

        var saved = _settings?.MainWindowPlacement;
        var monitor = FindSavedMonitor(saved?.MonitorDeviceName);
        // The monitor choice falls back from the saved device name, to the monitor under the
        // cursor, to the one nearest the window. If the result has no usable work area, nothing is
        // applied.
        if (monitor == IntPtr.Zero && GetCursorPos(out var cursor)) monitor = MonitorFromPoint(cursor, MonitorDefaultToNearest);
        if (!TryGetMonitor(monitor == IntPtr.Zero ? MonitorFromWindow(_handle, MonitorDefaultToNearest) : monitor, out var info)) return;

        _applying = true;
        try
        {
            // Dropping the minimum size to 1 stops earlier minimums from clamping both the
            // temporary work-area move and the fitted size. ApplyBounds then sets the real
            // minimums.
            _window.MinWidth = 1; _window.MinHeight = 1;
            // Set the target display first so WPF selects the target edition of
            // the shared physical dimensions for this monitor's own DPI context.
            SetWindowPos(_handle, IntPtr.Zero, info.Work.Left, info.Work.Top,
                info.Work.Width, info.Work.Height, SwpNoZOrder | SwpNoActivate);

            // DPI is read only after the window sits on the target monitor. At 144 DPI the scale
            // is 1.5, so Fit receives a 2560-pixel-wide work area as about 1706.7 units.
            var scale = DpiScale;
            var bounds = WindowPlacementPolicy.Fit(saved, info.DeviceName,
                info.Work.Width / scale, info.Work.Height / scale);
            ApplyBounds(info, bounds, scale);
            _lastMaximized = bounds.IsMaximized;
            if (bounds.IsMaximized) _window.WindowState = WindowState.Maximized;
        }
        finally { _applying = false; }
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Minimizing leaves _lastMaximized untouched, so a window minimized from maximized is
        // still saved as maximized.
        if (_window.WindowState != WindowState.Minimized)
            _lastMaximized = _window.WindowState == WindowState.Maximized;
        if (!_applying) QueueRefit();
    }

    /// <summary>
    /// The hook never sets handled and always returns zero, so WPF still processes every message
    /// that passes through here.
    /// </summary>
    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmEnterSizeMove) _moving = true;
        if (message == WmExitSizeMove) { _moving = false; QueueRefit(); }
        if (message == WmDpiChanged || message == WmDisplayChange ||
            (message == WmSettingChange && wParam.ToInt64() == 47)) QueueRefit();
        return IntPtr.Zero;
    }

    private void QueueRefit()
    {
        if (_queued || _applying || _closed) return;
        _queued = true;
        // ContextIdle delays the refit until pending layout and input work has run. The flags are
        // checked again at that point, since the window may have closed, started a drag or been
        // minimized in the meantime.
        _ = _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (Action)(() =>
        {
            _queued = false;
            if (!_closed && !_moving && _window.WindowState != WindowState.Minimized) Refit();
        }));
    }

    private void Refit()
    {
        // Measures the current physical rectangle as units relative to the work area, so Fit sees
        // the window exactly where it is and can pull it back onto that monitor.
        var monitor = MonitorFromWindow(_handle, MonitorDefaultToNearest);
        if (!TryGetMonitor(monitor, out var info) || !GetWindowRect(_handle, out var rect)) return;
        var scale = DpiScale;
        var current = new WindowPlacementSettings
        {
            MonitorDeviceName = info.DeviceName,
            Width = rect.Width / scale,
            Height = rect.Height / scale,
            OffsetX = (rect.Left - info.Work.Left) / scale,
            OffsetY = (rect.Top - info.Work.Top) / scale
        };
        var bounds = WindowPlacementPolicy.Fit(current, info.DeviceName,
            info.Work.Width / scale, info.Work.Height / scale);
        _applying = true;
        try
        {
            _window.MinWidth = bounds.MinWidth; _window.MinHeight = bounds.MinHeight;
            // Minimums are updated in every state, but bounds are applied only to a normal window,
            // so a maximized window is never resized here.
            if (_window.WindowState == WindowState.Normal) ApplyBounds(info, bounds, scale);
        }
        finally { _applying = false; }
    }

    private void ApplyBounds(MonitorInfo info, WindowPlacementBounds bounds, double scale)
    {
        // WPF Width and Height take units, while SetWindowPos takes physical pixels measured from
        // the work-area origin. At scale 1.5, an OffsetX of 100 lands 150 pixels right of the work
        // area's left edge.
        _window.MinWidth = bounds.MinWidth; _window.MinHeight = bounds.MinHeight;
        _window.Width = bounds.Width; _window.Height = bounds.Height;
        SetWindowPos(_handle, IntPtr.Zero,
            info.Work.Left + (int)Math.Round(bounds.OffsetX * scale),
            info.Work.Top + (int)Math.Round(bounds.OffsetY * scale),
            (int)Math.Round(bounds.Width * scale),
            (int)Math.Round(bounds.Height * scale),
            SwpNoZOrder | SwpNoActivate);
    }

    private void Save(object? sender, CancelEventArgs e)
    {
        // Nothing is saved if another Closing handler has already cancelled the close, or if no
        // handle exists yet.
        if (e.Cancel || _settings == null || _handle == IntPtr.Zero) return;
        var monitor = MonitorFromWindow(_handle, MonitorDefaultToNearest);
        if (!TryGetMonitor(monitor, out var info)) return;
        // GetWindowPlacement requires Length to hold the structure size before the call.
        var state = new NativePlacement { Length = Marshal.SizeOf<NativePlacement>() };
        if (!GetWindowPlacement(_handle, ref state)) return;
        var scale = DpiScale;
        // GetWindowPlacement returns normal bounds; its maximized rectangle is
        // only the monitor work area.
        var normal = state.Normal;
        // An empty or inverted restored rectangle leaves the previous settings in place.
        if (normal.Width <= 0 || normal.Height <= 0) return;
        _settings.MainWindowPlacement = new WindowPlacementSettings
        {
            MonitorDeviceName = info.DeviceName,
            Width = normal.Width / scale,
            Height = normal.Height / scale,
            OffsetX = (normal.Left - info.Bounds.Left) / scale,
            OffsetY = (normal.Top - info.Bounds.Top) / scale,
            IsMaximized = _lastMaximized
        };
        _settings.SaveSettings();
    }

    /// <summary>
    /// The GetDpiForWindow result is clamped to at least 96, so a zero result gives a scale of 1;
    /// 120 DPI gives 1.25.
    /// </summary>
    private double DpiScale => Math.Max(96u, GetDpiForWindow(_handle)) / 96d;

    private static IntPtr FindSavedMonitor(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return IntPtr.Zero;
        var found = IntPtr.Zero;
        // The callback returns true to keep enumerating every monitor, so when names repeat, the
        // last match wins. Names are compared without regard to case.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr _, ref NativeRect _, IntPtr _) =>
        {
            if (TryGetMonitor(monitor, out var info) && string.Equals(info.DeviceName, name, StringComparison.OrdinalIgnoreCase)) found = monitor;
            return true;
        }, IntPtr.Zero);
        return found;
    }

    private static bool TryGetMonitor(IntPtr monitor, out MonitorInfo info)
    {
        // Size must be set before GetMonitorInfo is called. A zero handle is rejected before the
        // call, and a work area with no width or height counts as failure.
        info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>(), DeviceName = string.Empty };
        return monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info) && info.Work.Width > 0 && info.Work.Height > 0;
    }

        private const int WmDisplayChange = 0x007E;
        private const int WmSettingChange = 0x001A;
        private const int WmDpiChanged = 0x02E0;
        private const int WmEnterSizeMove = 0x0231;
        private const int WmExitSizeMove = 0x0232;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;
        private const uint MonitorDefaultToNearest = 2;

        private delegate bool MonitorCallback(IntPtr monitor, IntPtr dc, ref NativeRect rectangle, IntPtr data);
        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorCallback callback, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out NativeRect rectangle);
        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr window, ref NativePlacement placement);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left, Top, Right, Bottom;
            public readonly int Width => Right - Left;
            public readonly int Height => Bottom - Top;
        }
        /// <summary>
        /// Sequential Unicode layout of the native extended monitor record, with the device name
        /// stored inline as 32 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MonitorInfo
        {
            public int Size;
            public NativeRect Bounds;
            public NativeRect Work;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        }
        /// <summary>
        /// Native placement record; Normal holds the restored rectangle that Save reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePlacement
        {
            public int Length, Flags, ShowCommand;
            public NativePoint Minimum, Maximum;
            public NativeRect Normal;
        }
}
