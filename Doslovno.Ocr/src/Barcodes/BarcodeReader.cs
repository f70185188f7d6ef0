using Doslovno.Core.Geometry;
using Doslovno.Core.Text;
using Doslovno.Ocr.Imaging;
using ZXing.Common;

namespace Doslovno.Ocr.Barcodes;

/// <summary>
/// Barcodes and QR codes on a frame.
/// </summary>
/// <remarks>
/// Decoded by <b>ZXing.Net</b> from the luminance of the picture
/// (<see cref="PixelBufferLuminanceSource"/>); a mostly dark picture is decoded again inverted
/// when nothing was found.
/// </remarks>
public sealed class BarcodeReader
{
    /// <summary>
    /// Only these formats are tried, which keeps decoding limited to the listed set.
    /// </summary>
    private static readonly ZXing.BarcodeFormat[] ScreenFormats =
    [
        ZXing.BarcodeFormat.EAN_13,
        ZXing.BarcodeFormat.EAN_8,
        ZXing.BarcodeFormat.CODE_128,
        ZXing.BarcodeFormat.CODE_39,
        ZXing.BarcodeFormat.CODE_93,
        ZXing.BarcodeFormat.ITF,
        ZXing.BarcodeFormat.UPC_A,
        ZXing.BarcodeFormat.UPC_E,
        ZXing.BarcodeFormat.QR_CODE,
    ];

    private readonly ZXing.BarcodeReaderGeneric _reader;

    /// <summary>
    /// Whether a mostly dark picture is decoded again inverted when nothing was found. On by default.
    /// </summary>
    public bool AutoInvert { get; init; } = true;

    public BarcodeReader()
    {
        _reader = new ZXing.BarcodeReaderGeneric
        {
            AutoRotate = false,
            Options = new DecodingOptions
            {
                PossibleFormats = ScreenFormats,
                TryHarder = false,
                TryInverted = false, // inverted runs are explicit (see ReadCore)
            },
        };
    }

    /// <summary>
    /// Every barcode and QR code in the buffer — the whole frame.
    /// </summary>
    public IReadOnlyList<DetectedBarcode> Read(PixelBuffer buffer)
        => ReadCore(buffer, 0, 0);

    /// <summary>
    /// Every barcode and QR code in <paramref name="buffer"/>, a crop taken at
    /// <paramref name="area"/>, reported in full image coordinates.
    /// </summary>
    public IReadOnlyList<DetectedBarcode> Read(PixelBuffer buffer, PixelRect area)
        => ReadCore(buffer, area.X, area.Y);

    private IReadOnlyList<DetectedBarcode> ReadCore(PixelBuffer buffer, int originX, int originY)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        var source = new PixelBufferLuminanceSource(buffer);
        var found = Decode(source, originX, originY);

        // The inverted retry runs only when the first pass found nothing and the luminance mean is
        // dark.
        if (found.Count == 0 && AutoInvert && IsMostlyDark(source.Matrix))
            found = Decode(source.invert(), originX, originY);

        return found;
    }

    private List<DetectedBarcode> Decode(ZXing.LuminanceSource source, int originX, int originY)
    {
        var detected = new List<DetectedBarcode>();

        ZXing.Result[]? results;
        try
        {
            // Any decoder exception except OutOfMemoryException is treated as no codes found.
            results = _reader.DecodeMultiple(source);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return detected; // silence is the contract: not OOM
        }

        if (results is null)
            return detected;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var result in results)
        {
            if (result?.Text is null)
                continue;

            var format = result.BarcodeFormat.ToString();
            // A NUL separates format and text, so one payload under two formats stays as two
            // entries while exact repeats are dropped.
            var key = format + "\0" + result.Text;
            if (!seen.Add(key))
                continue;

            // Bounds are clamped to the decoded source, then shifted by the crop origin into
            // full-image coordinates.
            var bounds = BoundsOf(result, source.Width, source.Height).Offset(originX, originY);
            detected.Add(new DetectedBarcode(result.Text, format, bounds));
        }

        return detected;
    }

    /// <summary>
    /// The bounding box of the result’s reported points; empty when none were, clamped to the
    /// source so a code that rounds to the edge stays inside the picture.
    /// </summary>
    private static PixelRect BoundsOf(ZXing.Result result, int width, int height)
    {
        var points = result.ResultPoints;
        if (points is null || points.Length == 0)
            return PixelRect.Empty;

        float left = float.MaxValue, top = float.MaxValue;
        float right = float.MinValue, bottom = float.MinValue;
        foreach (var point in points)
        {
            if (point is null)
                continue;
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }

        // Every point was null, so no box can be formed.
        if (left > right || top > bottom)
            return PixelRect.Empty;

        var x = Math.Clamp((int)Math.Floor(left), 0, width - 1);
        var y = Math.Clamp((int)Math.Floor(top), 0, height - 1);
        // Right and bottom are at least one past left and top, so a box is never narrower or
        // shorter than one pixel.
        var clampedRight = Math.Clamp((int)Math.Ceiling(right), x + 1, width);
        var clampedBottom = Math.Clamp((int)Math.Ceiling(bottom), y + 1, height);
        return PixelRect.FromBounds(x, y, clampedRight, clampedBottom);
    }

    /// <summary>
    /// Whether the picture is mostly dark — a screenshot of a dark theme: the mean of sampled
    /// luminance is under 128.
    /// </summary>
    private static bool IsMostlyDark(byte[] luminance)
    {
        if (luminance.Length == 0)
            return false;

        // Sample, not sum: a few thousand pixels are plenty to tell dark from light.
        var step = Math.Max(1, luminance.Length / 4096);
        long sum = 0;
        var count = 0;
        for (var i = 0; i < luminance.Length; i += step)
        {
            sum += luminance[i];
            count++;
        }

        // Integer mean, so 127.9 counts as 127 and is dark.
        return sum / count < 128;
    }
}
