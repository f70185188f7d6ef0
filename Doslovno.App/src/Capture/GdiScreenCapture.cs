/*
 * Copies screen pixels into a 32-bit BGRA buffer through GDI. Both public entry points reduce
 * their request to a rectangle in virtual-desktop coordinates and pass it to Capture. Capture gets
 * a screen device context, a memory context and a compatible bitmap, and blits the area into the
 * bitmap. It then puts back the memory context's old selection, and ReadPixels copies the bits out
 * as a top-down image. Every handle is released in the finally block, so no state survives between
 * calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Doslovno.Core.Geometry;
using Doslovno.Ocr.Imaging;

namespace Doslovno.App.Capture;

/// <summary>
/// Снимок экрана через GDI BitBlt. Тихий и без прав: нет рамки и звука. К rop добавлен
/// флаг CAPTUREBLT, чтобы в кадр попадали и layered-окна.
/// </summary>
public sealed class GdiScreenCapture : IScreenCapture, IDisposable
{
    public const string ImplementationName = "GDI BitBlt";

    /// <summary>
    /// GDI raster-operation flags, ORed into the single rop argument of BitBlt.
    /// </summary>
    private const int SrcCopy = 0x00CC0020;
    private const int CaptureBlt = 0x40000000;
    private const int BiRgb = 0;
    private const int DibRgbColors = 0;

    public string Name => ImplementationName;

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint hgdiobj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height,
                                      nint hdcSrc, int xSrc, int ySrc, int rop);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint hdc, nint hbm, uint start, uint cLines,
                                        [Out] byte[] lpvBits, ref BitmapInfo lpbmi, uint usage);

    public ScreenFrame CaptureVirtualDesktop()
    {
        // Captures the bounds from MonitorEnumerator.Enumerate without clipping them; an empty
        // rectangle is rejected in Capture.
        return Capture(MonitorEnumerator.Enumerate().Bounds);
    }

    public ScreenFrame CaptureRegion(PixelRect region)
    {
        // Only the part of the request that lies on the virtual screen is captured; a region
        // wholly off it fails here instead of reaching GDI.
        var clipped = region.Intersect(MonitorEnumerator.VirtualScreenBounds());
        if (clipped.IsEmpty)
        {
            throw new ArgumentException($"Область {region} не пересекается с виртуальным десктопом — снимать нечего.", nameof(region));
        }
        return Capture(clipped);
    }

    private static ScreenFrame Capture(PixelRect area)
    {
        if (area.IsEmpty)
        {
            throw new ArgumentException($"Пустая область {area}: снимок нулевого размера невозможен.", nameof(area));
        }
        var started = Stopwatch.GetTimestamp();
        // Handles start at zero and each is set as soon as it is acquired, so if any step throws,
        // the finally block frees only what was obtained, newest first.
        nint screenDc = nint.Zero;
        nint memoryDc = nint.Zero;
        nint bitmap = nint.Zero;
        nint previous = nint.Zero;
        try
        {
            screenDc = GetDC(nint.Zero);
            if (screenDc == nint.Zero)
            {
                throw new InvalidOperationException("GetDC вернул нулевой контекст экрана: снимок недоступен.");
            }
            memoryDc = CreateCompatibleDC(screenDc);
            if (memoryDc == nint.Zero)
            {
                throw new InvalidOperationException("CreateCompatibleDC вернул нулевой контекст: снимок недоступен.");
            }
            bitmap = CreateCompatibleBitmap(screenDc, area.Width, area.Height);
            if (bitmap == nint.Zero)
            {
                throw new InvalidOperationException($"CreateCompatibleBitmap отказал на размере {area.Width}×{area.Height}.");
            }
            previous = SelectObject(memoryDc, bitmap);
            // The blit reads from the area's screen position into the bitmap's origin, so the
            // bitmap holds just the requested rectangle.
            if (!BitBlt(memoryDc, 0, 0, area.Width, area.Height, screenDc, area.Left, area.Top, SrcCopy | CaptureBlt))
            {
                throw new InvalidOperationException($"BitBlt отказал на области {area}.");
            }
            // GetDIBits must not read a bitmap that is still selected into a device context, so
            // the old object goes back first; zeroing previous keeps the finally block from
            // selecting it again.
            if (previous != nint.Zero)
            {
                SelectObject(memoryDc, previous);
                previous = nint.Zero;
            }
            var pixels = ReadPixels(screenDc, bitmap, area.Width, area.Height);
            var elapsed = Stopwatch.GetElapsedTime(started);
            return new ScreenFrame(new PixelBuffer(area.Width, area.Height, PixelFormatKind.Bgra32, pixels), area, ImplementationName, elapsed);
        }
        finally
        {
            if (previous != nint.Zero)
            {
                SelectObject(memoryDc, previous);
            }
            if (bitmap != nint.Zero)
            {
                DeleteObject(bitmap);
            }
            if (memoryDc != nint.Zero)
            {
                DeleteDC(memoryDc);
            }
            if (screenDc != nint.Zero)
            {
                ReleaseDC(nint.Zero, screenDc);
            }
        }
    }

    private static byte[] ReadPixels(nint screenDc, nint bitmap, int width, int height)
    {
        // A negative biHeight asks for a top-down image, so row 0 is the top of the area, and
        // 32-bit BiRgb gives four bytes per pixel in blue, green, red, reserved order.
        var info = new BitmapInfo
        {
            bmiHeader = new BitmapInfoHeader
            {
                biSize = Marshal.SizeOf<BitmapInfoHeader>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = BiRgb,
            },
        };
        // Multiplying in long keeps width * height * 4 from overflowing int; a 3840×2160 frame
        // needs 33,177,600 bytes.
        var pixels = new byte[(long)width * height * 4];
        var lines = GetDIBits(screenDc, bitmap, 0, (uint)height, pixels, ref info, DibRgbColors);
        // GetDIBits returns 0 when it copies no scanlines, and that is raised as an exception
        // rather than returned as a blank frame.
        if (lines == 0)
        {
            throw new InvalidOperationException($"GetDIBits не отдал ни одной строки для кадра {width}×{height}.");
        }
        return pixels;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public BitmapInfoHeader bmiHeader;
        /// <summary>
        /// Fills the color-table slot that follows the header in the native BITMAPINFO layout;
        /// 32-bit BiRgb pixels need no color table.
        /// </summary>
        public int bmiColorsPlaceholder;
    }

    public void Dispose()
    {
        // Нет удерживаемых ресурсов: каждый снимок открывает и закрывает свои контексты сам.
    }
}
