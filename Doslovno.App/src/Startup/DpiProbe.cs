using System.Runtime.InteropServices;

namespace Doslovno.App.Startup;

/// <summary>
/// Чтение DPI окна для журнала: по нему видно, в каком масштабе живёт окно на своём мониторе.
/// </summary>
internal static class DpiProbe
{
    /// <summary>DPI, считающийся масштабом 100%.</summary>
    public const uint DefaultDpi = 96;

    /// <summary>Доступен на Windows 10 1607+; на старых системах функции нет.</summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// DPI монитора для окна. Без окна, при нулевом ответе или без функции в системе —
    /// масштаб 100%.
    /// </summary>
    public static uint ForWindow(nint handle)
    {
        // A zero handle means no window yet, so the scale is reported as 100% instead of calling
        // into user32.
        if (handle == nint.Zero)
        {
            return DefaultDpi;
        }

        try
        {
            var perWindow = GetDpiForWindow(handle);
            // GetDpiForWindow returns 0 for an invalid handle; that is treated as 100% as well.
            return perWindow == 0 ? DefaultDpi : perWindow;
        }
        catch (EntryPointNotFoundException)
        {
            return DefaultDpi;
        }
        catch (DllNotFoundException)
        {
            return DefaultDpi;
        }
    }

    /// <summary>Масштаб в процентах: 96 → 100, 144 → 150, 192 → 200.</summary>
    public static int ScalePercent(uint dpi) => (int)Math.Round(dpi * 100.0 / DefaultDpi, MidpointRounding.AwayFromZero);

    /// <summary>Строка для журнала: сырое DPI и процент рядом — чтобы в баг-репорте сразу было ясно масштаб.</summary>
    public static string Describe(uint dpi) => $"DPI текущего монитора: {dpi} (масштаб {ScalePercent(dpi)}%)";
}
