/*
 * Tests PreprocessingRecognizer through a stub inner recognizer that records every image it
 * receives and always returns an empty result. This lets the tests see exactly what the wrapper
 * passes on: conversion to grey, inversion of dark pictures, the chosen upscale, and a second
 * enlarged attempt after an empty read.
 */
using Doslovno.Core.Recognition;
using Doslovno.Ocr;
using Doslovno.Ocr.Engines;
using Doslovno.Ocr.Imaging;

namespace Doslovno.Tests.Ocr;

public sealed class PreprocessingRecognizerTests
{
    /// <summary>Reads nothing and keeps every picture it is handed.</summary>
    private sealed class BlindRecognizer : ITextRecognizer
    {
        /// <summary>
        /// Images are kept in call order, so Seen lists each pass the wrapper made.
        /// </summary>
        public List<PixelBuffer> Seen { get; } = [];
        public string Name => "blind";
        public RecognizerAvailability Availability => RecognizerAvailability.Available;
        public string? UnavailabilityReason => null;
        public Task InitializeAsync(RecognitionLanguages languages, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<RecognitionResult> RecognizeAsync(PixelBuffer image, RecognitionOptions options, CancellationToken cancellationToken = default)
        {
            Seen.Add(image);
            return Task.FromResult(RecognitionResult.Empty);
        }
    }

    [Fact]
    public async Task DarkPictureIsInvertedAndAnEmptyReadingIsTriedAgainEnlarged()
    {
        // Black 40×30 with a light stroke on every row: light text on a dark theme.
        var bgra = new byte[40 * 30 * 4];
        // On each row, four pixels starting at x 10 get 230 in all four bytes, making a light
        // vertical stroke.
        for (var y = 0; y < 30; y++)
            Array.Fill(bgra, (byte)230, (y * 40 + 10) * 4, 4 * 4);
        var inner = new BlindRecognizer();

        var result = await new PreprocessingRecognizer(inner).RecognizeAsync(
            new PixelBuffer(40, 30, PixelFormatKind.Bgra32, bgra), RecognitionOptions.Default);

        Assert.True(result.IsEmpty);
        // The first pass keeps 40×30, and because it read nothing a second pass at double size
        // follows. Both images are grey with a white median, which shows the dark background was
        // inverted.
        Assert.Equal([(40, 30), (80, 60)], inner.Seen.Select(p => (p.Width, p.Height)));
        Assert.All(inner.Seen, p => Assert.Equal(PixelFormatKind.Gray8, p.Format));
        Assert.All(inner.Seen, p => Assert.Equal(255, ImagePreprocessor.MedianLuminance(p)));
    }

    [Fact]
    public async Task SmallLightTextOnADarkThemeIsEnlargedOnTheFirstPass()
    {
        // Black 40×30 with a light band 5 rows high: the band, not the background, is the line.
        var bgra = new byte[40 * 30 * 4];
        // Rows 5 to 9 are filled, making a band five rows high.
        Array.Fill(bgra, (byte)230, 40 * 5 * 4, 40 * 5 * 4);
        var inner = new BlindRecognizer();

        await new PreprocessingRecognizer(inner).RecognizeAsync(
            new PixelBuffer(40, 30, PixelFormatKind.Bgra32, bgra), RecognitionOptions.Default);

        // Only one pass is recorded, and it is already enlarged ×3 to 120×90.
        Assert.Equal([(120, 90)], inner.Seen.Select(p => (p.Width, p.Height)));
    }
}
