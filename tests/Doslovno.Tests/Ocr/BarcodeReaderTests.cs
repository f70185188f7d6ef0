/*
 * Tests for BarcodeReader. ZXing's pixel writer draws a code into a BGRA PixelBuffer, and the
 * reader must decode its text and report its format name and bounds. When given the crop's place
 * in a larger image, the reader must shift the bounds accordingly. It must also retry on an
 * inverted image to find light-on-dark codes.
 */
using Doslovno.Core.Geometry;
using Doslovno.Ocr.Barcodes;
using Doslovno.Ocr.Imaging;
using ZXing;
using ZXing.Common;

namespace Doslovno.Tests.Ocr;

public sealed class BarcodeReaderTests
{
    /// <summary>
    /// The writer returns 4 bytes per pixel. Inversion flips every byte except index 3 of each
    /// pixel, the alpha, so the picture stays opaque.
    /// </summary>
    private static PixelBuffer Draw(BarcodeFormat format, string text, int width, int height, bool invert = false)
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = format,
            Options = new EncodingOptions { Width = width, Height = height, Margin = 4 },
        };
        var data = writer.Write(text);
        var pixels = data.Pixels;
        if (invert)
        {
            for (var i = 0; i < pixels.Length; i++)
                if (i % 4 != 3)
                    pixels[i] = (byte)(255 - pixels[i]);
        }
        return new PixelBuffer(data.Width, data.Height, PixelFormatKind.Bgra32, pixels);
    }

    [Theory]
    [InlineData(BarcodeFormat.QR_CODE, "https://example.org/?id=42", "QR_CODE", true)]
    [InlineData(BarcodeFormat.EAN_13, "4006381333931", "EAN_13", false)]
    public void ReadsCodesWrittenIntoTheBuffer(BarcodeFormat format, string text, string name, bool isQr)
    {
        var picture = Draw(format, text, 160, 120);

        var code = Assert.Single(new BarcodeReader().Read(picture));

        Assert.Equal(text, code.Text);
        Assert.Equal(name, code.Format);
        Assert.Equal(isQr, code.IsQrCode);
        Assert.False(code.Bounds.IsEmpty);
        // Clamping the bounds to the picture must leave them unchanged, which shows they lie
        // inside the image.
        Assert.Equal(code.Bounds, code.Bounds.ClampTo(new PixelRect(0, 0, picture.Width, picture.Height)));
    }

    [Fact]
    public void CropReportsFullImageCoordinates()
    {
        var crop = Draw(BarcodeFormat.QR_CODE, "crop", 100, 100);
        var reader = new BarcodeReader();

        var inCrop = Assert.Single(reader.Read(crop)).Bounds;
        // Passing the crop's rectangle within a larger image shifts the found bounds by that
        // rectangle's origin, here 300 and 200.
        var inImage = Assert.Single(reader.Read(crop, new PixelRect(300, 200, 100, 100))).Bounds;

        Assert.Equal(inCrop.Offset(300, 200), inImage);
    }

    [Fact]
    public void DarkInvertedCodeIsFoundOnlyThroughTheInvertedRetry()
    {
        var dark = Draw(BarcodeFormat.QR_CODE, "dark theme", 120, 120, invert: true);

        Assert.Equal("dark theme", Assert.Single(new BarcodeReader().Read(dark)).Text);
        // With AutoInvert off, the same inverted code is not found, so the previous read succeeds
        // only through the inverted retry.
        Assert.Empty(new BarcodeReader { AutoInvert = false }.Read(dark));
    }
}
