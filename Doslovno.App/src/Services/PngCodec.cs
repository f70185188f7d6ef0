/*
 * Turns a captured PixelBuffer into PNG bytes at 96 DPI for the clipboard, with the buffer's width
 * and height. The pixels are copied into a WPF BitmapSource with the buffer's own stride.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Doslovno.Core.Clipboard;
using Doslovno.Ocr.Imaging;

namespace Doslovno.App.Services;

/// <summary>
/// Кодирование кадра в PNG для буфера обмена. Привязку к WPF-кодировщику держим
/// здесь, а не в <c>Doslovno.Ocr</c>.
/// </summary>
public static class PngCodec
{
    public static ClipboardImage EncodePng(PixelBuffer pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);

        // Any format other than Bgra32 is read as one-byte Gray8, so the stride must fit that
        // layout.
        PixelFormat format = pixels.Format == PixelFormatKind.Bgra32
            ? PixelFormats.Bgra32
            : PixelFormats.Gray8;
        var source = BitmapSource.Create(
            pixels.Width,
            pixels.Height,
            96.0,
            96.0,
            format,
            palette: null,
            pixels: pixels.ToArray(),
            stride: pixels.Stride);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return new ClipboardImage(stream.ToArray(), pixels.Width, pixels.Height);
    }
}
