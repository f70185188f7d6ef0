/*
 * Turns a PixelBuffer into one byte of luminance per pixel, which ZXing then reads row by row,
 * crops or inverts. The public constructor extracts the luminance once. Crop and invert each fill
 * a new array and wrap it through the private constructor, so the source they came from is left
 * unchanged. BarcodeReader also reads Matrix directly to judge whether a picture is dark.
 */
using Doslovno.Ocr.Imaging;
using ZXing;

namespace Doslovno.Ocr.Barcodes;

/// <summary>
/// ZXing.Net luminance source over a <see cref="PixelBuffer"/>: the colour channels are merged
/// into one luminance value ((299R + 587G + 114B) / 1000, BT.601) that the source holds
/// <b>itself</b>.
/// </summary>
/// <remarks>
/// This source never rotates, so callers pass an unrotated reader.
/// </remarks>
public sealed class PixelBufferLuminanceSource : LuminanceSource
{
    private readonly byte[] _luminance;

    public PixelBufferLuminanceSource(PixelBuffer buffer)
        : this(ExtractLuminance(buffer), buffer.Width, buffer.Height)
    {
    }

    private PixelBufferLuminanceSource(byte[] luminance, int width, int height)
        : base(width, height)
    {
        _luminance = luminance;
    }

    /// <summary>
    /// Returns the held array itself, so writing into it changes what getRow and crop return
    /// afterwards.
    /// </summary>
    public override byte[] Matrix => _luminance;

    public override bool CropSupported => true;

    public override bool InversionSupported => true;

    public override byte[] getRow(int y, byte[] row)
    {
        // The unsigned cast turns a negative y into a huge value, so one comparison rejects both
        // ends.
        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y), y, $"Высота {Height}.");

        // A longer row array is reused, and its bytes past Width keep their old values.
        if (row == null || row.Length < Width)
            row = new byte[Width];

        // Rows are packed with no padding, so row y starts at y * Width.
        Buffer.BlockCopy(_luminance, y * Width, row, 0, Width);
        return row;
    }

    public override LuminanceSource crop(int left, int top, int width, int height)
    {
        if (left < 0 || top < 0 || width < 1 || height < 1 || left + width > Width || top + height > Height)
            throw new ArgumentOutOfRangeException(
                nameof(left), $"Обрезка ({left},{top} {width}×{height}) выходит за {Width}×{Height}.");

        var luminance = new byte[width * height];
        for (var y = 0; y < height; y++)
            Buffer.BlockCopy(_luminance, (top + y) * Width + left, luminance, y * width, width);

        return new PixelBufferLuminanceSource(luminance, width, height);
    }

    public override LuminanceSource invert()
    {
        var inverted = new byte[_luminance.Length];
        for (var i = 0; i < _luminance.Length; i++)
            inverted[i] = (byte)(255 - _luminance[i]);

        return new PixelBufferLuminanceSource(inverted, Width, Height);
    }

    private static byte[] ExtractLuminance(PixelBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        var pixels = buffer.Pixels;
        var count = buffer.Width * buffer.Height;
        var luminance = new byte[count];

        if (buffer.Format == PixelFormatKind.Gray8)
        {
            pixels.CopyTo(luminance);
            return luminance;
        }

        var s = 0;
        for (var i = 0; i < count; i++)
        {
            // Non-grey pixels take four bytes each, in B, G, R order, with the fourth byte
            // skipped. Pure red (R 255) gives 299 * 255 / 1000 = 76.
            var b = pixels[s];
            var g = pixels[s + 1];
            var r = pixels[s + 2];
            // BT.601 integer weights.
            luminance[i] = (byte)((299 * r + 587 * g + 114 * b) / 1000);
            s += 4;
        }

        return luminance;
    }
}
