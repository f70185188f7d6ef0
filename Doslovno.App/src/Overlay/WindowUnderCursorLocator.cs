using System.Runtime.InteropServices;
using Doslovno.Core.Geometry;

namespace Doslovno.App.Overlay;

/// <summary>
/// Находит видимое окно верхнего уровня, под которым лежит курсор.
///
/// <para>Фильтрация: окно видимо, не свёрнуто, не скрыто DWM (cloaked), не принадлежит
/// нашему процессу и не является окном-инструментом (WS_EX_TOOLWINDOW).</para>
/// </summary>
public static class WindowUnderCursorLocator
{
    /// <summary>
    /// Bounds are physical pixels, not WPF device-independent units.
    /// </summary>
    public readonly record struct TopLevelWindow(nint Handle, PixelRect Bounds);

    /// <summary>
    /// Все подходящие окна верхнего уровня с <b>физическими</b> границами кадра,
    /// полученными через <c>DwmGetWindowAttribute(EXTENDED_FRAME_BOUNDS)</c>.
    /// Порядок соответствует порядку перечисления <c>EnumWindows</c>.
    /// </summary>
    public static IReadOnlyList<TopLevelWindow> Enumerate()
    {
        // Windows of this process, including this overlay and the tour, are skipped so the locator
        // never returns the tool itself.
        int ownPid = Environment.ProcessId;
        List<TopLevelWindow> result = new();
        _ = EnumWindows((nint hwnd, nint _) =>
        {
            if (!IsWindowVisible(hwnd) || IsIconic(hwnd))
                return true;
            // The return value is the thread id and is not needed. Only the out process id is
            // compared.
            GetWindowThreadProcessId(hwnd, out int pid);
            if (pid == ownPid)
                return true; // собственное окно Doslovno
            // Окна, скрытые DWM (cloaked), отбрасываются.
            if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            // Окна с WS_EX_TOOLWINDOW не считаются целями.
            long exStyle = GetWindowLongPtr(hwnd, GwlExstyle).ToInt64();
            if ((exStyle & WsExToolwindow) != 0)
                return true;
            // EXTENDED_FRAME_BOUNDS gives the visible frame in physical pixels, without the
            // invisible resize border that GetWindowRect includes. A failed call (non-zero
            // HRESULT) drops the window rather than guessing its bounds.
            if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out Rect frame,
                    Marshal.SizeOf<Rect>()) != 0) // HRESULT
                return true;
            PixelRect bounds = PixelRect.FromBounds(frame.Left, frame.Top, frame.Right, frame.Bottom);
            // Zero-area frames are dropped so that Find cannot match a window with no visible
            // surface.
            if (bounds.IsEmpty)
                return true;
            result.Add(new TopLevelWindow(hwnd, bounds));
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// Первое из перечисленных окон, чьи границы содержат точку; null, если такого нет.
    /// </summary>
    public static TopLevelWindow? Find(int x, int y)
    {
        // EnumWindows reports windows in Z order, top first, so the first hit is the window drawn
        // on top at that point. Windows further down that overlap it are ignored.
        foreach ((nint hwnd, PixelRect bounds) in Enumerate())
            if (bounds.Contains(x, y))
                return new TopLevelWindow(hwnd, bounds);
        return null;
    }

    private const int DwmwaExtendedFrameBounds = 9;
    private const int DwmwaCloaked = 14;
    private const int GwlExstyle = -20;
    private const long WsExToolwindow = 0x00000080;

    // --- Win32 + DWM через P/Invoke. ---

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hwnd); // свёрнуто

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);

    /// <summary>
    /// The W entry point exists only in 64-bit user32. A 32-bit process would need GetWindowLongW
    /// instead.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out Rect value, int size);

    private struct Rect
    {
        /// <summary>
        /// The field order must match the native RECT layout, because the struct is filled by
        /// marshalling.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }
}
