/*
 * Tests for ImagePreprocessor on small Gray8 buffers. They cover the upscale factor chosen from
 * the height of a dark band, Prepare combining inversion with enlargement, Otsu thresholding, and
 * padding.
 */
using Doslovno.Ocr.Imaging;

namespace Doslovno.Tests.Ocr;

public sealed class ImagePreprocessorTests
{
    /// <summary>A 40-wide white grey picture with a black band of the given height (none at 0).</summary>
    private static PixelBuffer Band(int bandHeight)
    {
        // Starting at row 5, bandHeight rows are set to zero; a height of 0 leaves the picture all
        // white.
        var pixels = new byte[40 * 30];
        Array.Fill(pixels, (byte)255);
        Array.Fill(pixels, (byte)0, 40 * 5, 40 * bandHeight);
        return new PixelBuffer(40, 30, PixelFormatKind.Gray8, pixels);
    }

    [Theory]
    [InlineData(5, 3)]
    [InlineData(8, 2)]
    [InlineData(13, 1)]
    [InlineData(0, 1)]
    public void UpscaleFactorFollowsTheLineHeight(int bandHeight, int factor)
    {
        Assert.Equal(factor, ImagePreprocessor.RecommendedUpscale(Band(bandHeight)));
    }

    [Fact]
    public void PrepareJudgesADarkThemeAsItWillBeRead()
    {
        // After Invert the band is white on black. Prepare inverts it back, judges the 5-row line
        // as small text and enlarges 40×30 to 120×90, leaving a white median.
        var prepared = ImagePreprocessor.Prepare(ImagePreprocessor.Invert(Band(5)), enhanceSmallText: true, autoInvert: true);

        Assert.Equal((120, 90), (prepared.Width, prepared.Height));
        Assert.Equal(255, ImagePreprocessor.MedianLuminance(prepared));
    }

    [Fact]
    public void OtsuSplitsTwoLevelsIntoBlackAndWhite()
    {
        // The values cluster at 40–50 and 200–210, so any threshold from 50 to 199 separates them
        // into 0 and 255.
        byte[] pixels = [40, 45, 200, 210, 40, 205, 50, 200];
        var gray = new PixelBuffer(4, 2, PixelFormatKind.Gray8, pixels);

        Assert.InRange(ImagePreprocessor.OtsuThreshold(gray), 50, 199);
        Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 255, 0, 255 }, ImagePreprocessor.BinarizeOtsu(gray).ToArray());
    }

    [Fact]
    public void PadFillsWithTheTopLeftColourAndKeepsThePictureInside()
    {
        var gray = new PixelBuffer(2, 2, PixelFormatKind.Gray8, [200, 10, 20, 30]);

        // Padding 3 on each side of a 2×2 picture gives 8×8, filled with the top-left value 200,
        // with the original pixels starting at offset 3.
        var padded = ImagePreprocessor.Pad(gray, 3);

        Assert.Equal((8, 8), (padded.Width, padded.Height));
        Assert.Equal(200, padded.GetLuminance(0, 0));
        Assert.Equal(200, padded.GetLuminance(7, 7));
        Assert.Equal([200, 10, 20, 30], new[] { padded.GetLuminance(3, 3), padded.GetLuminance(4, 3), padded.GetLuminance(3, 4), padded.GetLuminance(4, 4) });
    }
}
