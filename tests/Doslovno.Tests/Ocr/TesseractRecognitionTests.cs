/*
 * Integration tests running the real recognizer from RecognizerFactory on a small embedded
 * greyscale picture with one Russian and one English line. The picture is decompressed, expanded
 * to BGRA, optionally inverted, and read with models from the system tessdata folder. The first
 * test checks the text, line boxes within 2 pixels, word order, the confidence range, and that
 * Dispose makes the recognizer unavailable. The second shows that a folder without the models
 * leaves the recognizer unavailable and makes reading return an empty result.
 */
using System.IO.Compression;
using Doslovno.Core.Geometry;
using Doslovno.Ocr;
using Doslovno.Ocr.Engines;
using Doslovno.Ocr.Imaging;

namespace Doslovno.Tests.Ocr;

public sealed class TesseractRecognitionTests
{
    /// <summary>The models of Debian's tesseract-ocr-rus and tesseract-ocr-eng.</summary>
    private const string SystemTessdata = "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>
    /// 170×40 grey picture, gzipped: "Привет мир" over "Hello world" in DejaVu Sans 11 px, black on white.
    /// Ink spans x 7–71 on rows 7–16 and x 7–67 on rows 25–32.
    /// </summary>
    private const string WordsPicture =
        "H4sIAAAAAAACA+2WzUtUURiHD1zQvRqCY3NXk8o4KIOmdc2LH5Au1IUKkjHYJtFF/gOVEGRB0KKCxpULR1BxFB1FN0ILvxJBwcWgY4sUHaz8QAkFpV/nng/NVZu416HzcLmL9/298HDuPfACCoVCkQCkprtcLm05EUxX6cuVSKbk2UNjBNCAdyQKYhT4VzBb6i+cxlPDm2IYh1aYPABCJHKR4jN2m/bhR+Yuddj13IxaKh1de744Nt2nwGSdCJPyHZQWRWRKzNhtegzUjlKHQI+XOpi+zK+jN0zT9MT+NO1/vtRcF7lI8Rm7TfeB6jFoM8YvLzvT9/Uj90Tm0vTM37RgmfKUmLHb9A3W075Bo78nN+0zv6dOAfNXTPG2FpYpT4kZ202Ls+jtIE/AHIy7BfOYM3I8jVdNKdRUpviMzRCbZv4nU4VCoVD80006+cR6/oaIaNfd9MxZU77fC9OJfF95jLWD7fhMFtHWLWvkZcMHKxLOLnlhs2mGruvastzvmWk8bQ3dt1k7loWuO69wa0PW6J4PFvmC146cqdzvmenwfeA86Yj13VsVnyo3dcga+clMwzXAniOmcr9npuGqS9OWYC68Hx9B1ghPheuBI0dM5X4vvn4UwSLe79Vb8VgPQdaEadx9gJAzN0rs9/xGjefllPEbhW0yiAGyA1kTphgqCXRqUCgUCgV+A6naDJuQGgAA";

    private static byte[] WordsGray()
    {
        // Base64 decoding followed by gzip decompression yields one byte per pixel, 170×40 of
        // them.
        using var input = new GZipStream(new MemoryStream(Convert.FromBase64String(WordsPicture)), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    private static PixelBuffer AsBgra(byte[] gray, bool invert)
    {
        // Each grey byte is copied into the blue, green and red channels with alpha 255; when
        // invert is set, the grey value is flipped first.
        var bgra = new byte[gray.Length * 4];
        for (var i = 0; i < gray.Length; i++)
        {
            var v = invert ? (byte)(255 - gray[i]) : gray[i];
            bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = v;
            bgra[i * 4 + 3] = 255;
        }
        // The size is fixed at 170×40, so the input must be the array from WordsGray.
        return new PixelBuffer(170, 40, PixelFormatKind.Bgra32, bgra);
    }

    private static async Task<PreprocessingRecognizer> ReadyRecognizer(string tessdata)
    {
        // InitializeAsync must run before reading. With a folder that lacks the models, it leaves
        // the recognizer unavailable, as the second test shows.
        var recognizer = RecognizerFactory.Create(tessdata);
        await recognizer.InitializeAsync(RecognitionLanguages.RussianAndEnglish);
        return recognizer;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ReadsRussianAndEnglishLinesWithBoxesOnTheGivenPicture(bool lightOnDark)
    {
        var picture = AsBgra(WordsGray(), lightOnDark);
        // Light-on-dark shows no line of its own; the recognizer judges it inverted, as dark text (×2).
        Assert.Equal(lightOnDark ? 1 : 2, ImagePreprocessor.RecommendedUpscale(picture));
        var recognizer = await ReadyRecognizer(SystemTessdata);
        // The unavailability reason is used as the assert message, so a missing model is named in
        // the failure output.
        Assert.True(recognizer.Availability == RecognizerAvailability.Available, recognizer.UnavailabilityReason);

        var result = await recognizer.RecognizeAsync(picture, RecognitionOptions.Default);

        Assert.Equal(["Привет мир", "Hello world"], result.Lines.Select(l => l.Text));
        // The right and bottom values are one past the last inked column and row given in the
        // picture's description.
        AssertNear(PixelRect.FromBounds(7, 7, 72, 17), result.Lines[0].Bounds);
        AssertNear(PixelRect.FromBounds(7, 25, 68, 33), result.Lines[1].Bounds);
        // Each line's first word must end left of where its second word starts, so the words are
        // separate boxes in reading order.
        Assert.All(result.Lines, l => Assert.True(l.Words[0].Bounds.Right < l.Words[1].Bounds.Left));
        Assert.All(result.AllWords, w => Assert.InRange(w.Confidence, 0.5, 1.0));

        recognizer.Dispose();
        // After Dispose the recognizer reports Unavailable.
        Assert.Equal(RecognizerAvailability.Unavailable, recognizer.Availability);
    }

    private static void AssertNear(PixelRect expected, PixelRect actual)
    {
        Assert.InRange(actual.Left, expected.Left - 2, expected.Left + 2);
        Assert.InRange(actual.Top, expected.Top - 2, expected.Top + 2);
        Assert.InRange(actual.Right, expected.Right - 2, expected.Right + 2);
        Assert.InRange(actual.Bottom, expected.Bottom - 2, expected.Bottom + 2);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FolderWithoutModelsLeavesItUnavailableAndReadsNothing(bool folderExists)
    {
        // A fresh temporary path. When folderExists is false it is never created, so the two cases
        // cover a missing folder and an empty one.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        if (folderExists)
            Directory.CreateDirectory(folder);
        try
        {
            var recognizer = await ReadyRecognizer(folder);

            Assert.Equal(RecognizerAvailability.Unavailable, recognizer.Availability);
            // The reason must name the missing rus.traineddata file.
            Assert.Contains("rus.traineddata", recognizer.UnavailabilityReason);
            var result = await recognizer.RecognizeAsync(AsBgra(WordsGray(), false), RecognitionOptions.Default);
            Assert.True(result.IsEmpty);
        }
        finally
        {
            // Only a folder that was created is deleted, and it is still empty, so
            // Directory.Delete needs no recursion.
            if (folderExists)
                Directory.Delete(folder);
        }
    }
}
