/*
 * Builds a VirtualDesktop from the monitors Windows reports. EnumDisplayMonitors calls the
 * callback once per monitor, and each call reads the monitor's bounds, work area, primary flag and
 * device name with GetMonitorInfoW, plus its effective DPI from shcore. Monitors whose information
 * cannot be read are left out, and the indices stay consecutive. VirtualScreenBounds reads the
 * union rectangle from system metrics on its own, with no enumeration.
 */
using System.Runtime.InteropServices;
using Doslovno.Core.Geometry;

namespace Doslovno.App.Capture;

/// <summary>
/// Мониторы Windows в физических пикселях: границы, рабочая область, масштаб и устройство.
/// </summary>
public static class MonitorEnumerator
{
    /// <summary>
    /// Bit in MonitorInfoEx.Flags that marks the primary monitor.
    /// </summary>
    private const uint MonitorInfoFPrimary = 0x00000001;
    /// <summary>
    /// dpiType value that asks GetDpiForMonitor for the effective DPI.
    /// </summary>
    private const int MdtEffectiveDpi = 0;

    /// <summary>
    /// GetSystemMetrics indices for the virtual screen's left, top, width and height.
    /// </summary>
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    /// <summary>Все мониторы в порядке EnumDisplayMonitors; индекс монитора — его место в этом порядке.</summary>
    public static VirtualDesktop Enumerate()
    {
        var monitors = new List<MonitorInfo>();
        EnumDisplayMonitors(nint.Zero, nint.Zero, (handle, _, _, _) =>
        {
            // GetMonitorInfoW reads Size to know which struct it is filling; the extended size
            // makes it also write the Device name.
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            // A monitor whose information cannot be read is skipped; enumeration goes on.
            if (!GetMonitorInfo(handle, ref info)) return true;

            // The index is the list count before the add. If the second of three monitors is
            // skipped, the third still gets index 1.
            monitors.Add(new MonitorInfo(
                monitors.Count,
                info.Monitor.ToPixelRect(),
                info.Work.ToPixelRect(),
                new DpiScale(DpiOf(handle)),
                (info.Flags & MonitorInfoFPrimary) != 0,
                info.Device));
            // Returning true asks Windows to keep enumerating.
            return true;
        }, nint.Zero);

        // The callback runs synchronously inside EnumDisplayMonitors, so the list is complete
        // here.
        return new VirtualDesktop(monitors);
    }

    /// <summary>Границы виртуального рабочего стола по системным метрикам.</summary>
    public static PixelRect VirtualScreenBounds() => new(
        GetSystemMetrics(SmXVirtualScreen),
        GetSystemMetrics(SmYVirtualScreen),
        GetSystemMetrics(SmCxVirtualScreen),
        GetSystemMetrics(SmCyVirtualScreen));

    /// <summary>
    /// Effective DPI of the monitor; 96 when shcore has no GetDpiForMonitor (before Windows 8.1)
    /// or the call fails.
    /// </summary>
    private static int DpiOf(nint monitor)
    {
        try
        {
            // Only the horizontal DPI is used. A non-zero result or a zero dpiX falls back to the
            // base DPI.
            return GetDpiForMonitor(monitor, MdtEffectiveDpi, out var dpiX, out _) == 0 && dpiX > 0
                ? (int)dpiX
                : DpiScale.BaseDpi;
        }
        catch (EntryPointNotFoundException)
        {
            return DpiScale.BaseDpi;
        }
        catch (DllNotFoundException)
        {
            return DpiScale.BaseDpi;
        }
    }

    /// <summary>
    /// Callback shape for EnumDisplayMonitors; only the monitor handle is used.
    /// </summary>
    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;

        /// <summary>
        /// Native rectangles carry edges, not sizes, so they are converted with FromBounds.
        /// </summary>
        public readonly PixelRect ToPixelRect() => PixelRect.FromBounds(Left, Top, Right, Bottom);
    }

    /// <summary>
    /// Sequential Unicode layout matching the extended monitor info; Device is an inline
    /// 32-character string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }
}
