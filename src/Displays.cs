using System.Runtime.InteropServices;
using TorreNex.Host.Install;
using TorreNex.Host.Settings;

namespace TorreNex.Host;

/// <summary>
/// The PC's physical displays and the Edge windows on them (Win32). Off Windows there is nothing there:
/// no displays, no windows, and nothing to move.
/// </summary>
public static class Displays
{
    /// <summary>A screen rectangle in pixels, laid out as the Win32 RECT; Right and Bottom are exclusive.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public record struct Rect(int Left, int Top, int Right, int Bottom);

    /// <summary>The connected monitors, as Windows reports them right now.</summary>
    public static IReadOnlyList<DisplayScreen> List()
    {
        if ( !OperatingSystem.IsWindows() )
        {
            return [];
        }

        using var dpi = new PhysicalPixels();
        var kiosk = FindEdgeWindow(KioskLauncher.KioskWindow);
        // The monitor holding most of the kiosk window (the nearest one when it's off every screen); 0 when
        // it isn't open.
        var kioskMonitor = kiosk == 0 ? 0 : MonitorFromWindow(kiosk, MonitorDefaultToNearest);
        var screens = new List<DisplayScreen>();

        MonitorEnumProc each = (monitor, _, _, _) =>
        {
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            // A monitor unplugged mid-enumeration fails here; it's skipped, the others still listed.
            if ( GetMonitorInfo(monitor, ref info) )
            {
                screens.Add(new DisplayScreen(
                    MonitorId(info.Device, out var name),
                    name,
                    DisplayNumber(info.Device),
                    (info.Flags & MonitorInfoPrimary) != 0,
                    monitor == kioskMonitor,
                    info.Monitor,
                    info.Work));
            }
            return true;
        };
        EnumDisplayMonitors(0, 0, each, 0);
        GC.KeepAlive(each);

        // In Windows' own numbering, so the list reads like Display settings.
        return screens.OrderBy(s => s.Number).ToList();
    }

    /// <summary>
    /// The visible top-level Edge app window (class Chrome_WidgetWin_1) whose title is exactly <paramref name="title"/>,
    /// else 0.
    /// </summary>
    public static nint FindEdgeWindow(string title)
    {
        if ( !OperatingSystem.IsWindows() )
        {
            return 0;
        }

        // FindWindowEx matches class and title exactly; walking on past hidden ones skips Edge's own
        // invisible helper windows that may share the title.
        nint hwnd = 0;
        while ( (hwnd = FindWindowEx(0, hwnd, EdgeWindowClass, title)) != 0 )
        {
            if ( IsWindowVisible(hwnd) )
            {
                return hwnd;
            }
        }
        return 0;
    }

    /// <summary>Asks the window to close, as its own close button would (WM_CLOSE). Doesn't wait for it.</summary>
    public static void Close(nint hwnd)
    {
        if ( OperatingSystem.IsWindows() && hwnd != 0 )
        {
            PostMessage(hwnd, WmClose, 0, 0);
        }
    }

    /// <summary>Whether the window's rectangle holds the whole of the screen's bounds.</summary>
    public static bool Covers(nint hwnd, DisplayScreen screen)
    {
        if ( !OperatingSystem.IsWindows() || hwnd == 0 )
        {
            return false;
        }

        using var dpi = new PhysicalPixels();
        if ( !GetWindowRect(hwnd, out var window) )
        {
            return false;
        }
        var b = screen.Bounds;
        return window.Left <= b.Left && window.Top <= b.Top && window.Right >= b.Right && window.Bottom >= b.Bottom;
    }

    /// <summary>Restores the window (out of maximised or minimised) and places it over the screen's work area.</summary>
    public static void MoveOnto(nint hwnd, DisplayScreen screen)
    {
        if ( !OperatingSystem.IsWindows() || hwnd == 0 )
        {
            return;
        }

        using var dpi = new PhysicalPixels();
        // A maximised window would snap back to its old monitor's size, so it's restored first.
        ShowWindow(hwnd, SwRestore);
        var area = screen.WorkArea;
        SetWindowPos(hwnd, 0, area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top, SwpNoZOrder | SwpNoActivate);
    }

    /// <summary>Maximises the window on the monitor it's on.</summary>
    public static void Maximize(nint hwnd)
    {
        if ( OperatingSystem.IsWindows() && hwnd != 0 )
        {
            ShowWindow(hwnd, SwMaximize);
        }
    }

    /// <summary>
    /// The monitor's device interface name (stable for that monitor on its port, whatever the arrangement) and its
    /// name. Falls back to the adapter output name (\\.\DISPLAYn) when Windows reports no monitor behind it.
    /// </summary>
    private static string MonitorId(string device, out string name)
    {
        var monitor = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        // The monitors attached to this adapter output; the active one is the one showing it.
        for ( uint i = 0; EnumDisplayDevices(device, i, ref monitor, EddGetDeviceInterfaceName); i++ )
        {
            if ( (monitor.StateFlags & DisplayDeviceActive) != 0 && monitor.DeviceId.Length > 0 )
            {
                name = monitor.DeviceString.Length > 0 ? monitor.DeviceString : $"Display {DisplayNumber(device)}";
                return monitor.DeviceId;
            }
            monitor.Size = Marshal.SizeOf<DisplayDevice>();
        }
        name = $"Display {DisplayNumber(device)}";
        return device;
    }

    /// <summary>n from \\.\DISPLAYn; 0 when the name isn't of that form.</summary>
    private static int DisplayNumber(string device)
    {
        const string prefix = @"\\.\DISPLAY";
        return device.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(device.AsSpan(prefix.Length), out var n)
            ? n
            : 0;
    }

    /// <summary>
    /// Makes this thread see real pixels while it's alive, so monitor and window rectangles agree across monitors
    /// of different scaling.
    /// </summary>
    private readonly struct PhysicalPixels : IDisposable
    {
        private readonly nint _previous;

        public PhysicalPixels() => _previous = SetThreadDpiAwarenessContext(DpiAwarenessPerMonitorV2);

        // 0 means the switch failed (older Windows), and there's nothing to put back.
        public void Dispose()
        {
            if ( _previous != 0 )
            {
                SetThreadDpiAwarenessContext(_previous);
            }
        }
    }

    private const string EdgeWindowClass = "Chrome_WidgetWin_1";
    private const int WmClose = 0x0010;
    private const int SwMaximize = 3;
    private const int SwRestore = 9;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;
    private const uint MonitorDefaultToNearest = 2;
    private const uint MonitorInfoPrimary = 1;
    private const uint EddGetDeviceInterfaceName = 1;
    private const int DisplayDeviceActive = 1;
    private const nint DpiAwarenessPerMonitorV2 = -4;

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevices(string device, uint index, ref DisplayDevice info, uint flags);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowEx(nint parent, nint after, string className, string title);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
}
