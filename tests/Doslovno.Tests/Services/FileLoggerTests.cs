/*
 * Tests FileLogger against an in-memory log. Start writes a line with the version, and each later
 * call adds exactly one line with a millisecond timestamp. A warning folds its newline into a
 * space and appends the exception type and message. Capture metrics are logged as sizes, counts
 * and timings, without the recognized words.
 */
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;

namespace Doslovno.Tests.Services;

public sealed class FileLoggerTests
{
    [Fact]
    public void Start_WritesVersionThenOneTimestampedLinePerCall_WithoutRecognizedText()
    {
        var log = new MemoryLog();
        var word = new RecognizedWord("секрет", new PixelRect(0, 0, 40, 12), 88, TextLanguage.Russian);
        var result = new RecognitionResult([new RecognizedLine([word])], "tesseract", TimeSpan.FromMilliseconds(42));

        var logger = FileLogger.Start(log, "1.2.3");
        logger.Warning("диск\nзанят", new IOException("нет места"));
        // CaptureMetrics.From summarises the result together with the capture rectangle. The
        // checks expect the size, capture number, engine name, elapsed time, word and character
        // counts, confidence and language.
        logger.Capture(CaptureMetrics.From(result, new PixelRect(5, 5, 300, 200), 1, TextLanguage.Russian));

        Assert.Equal(3, log.Lines.Count);
        Assert.Contains("1.2.3", log.Lines[0]);
        Assert.All(log.Lines, line => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ", line));
        Assert.Contains("WARN", log.Lines[1]);
        Assert.Contains("диск занят [IOException: нет места]", log.Lines[1]);
        foreach (var part in new[] { "300×200", "#1", "tesseract", "42 мс", "слов 1", "символов 6", "уверенность 88", "Russian" })
        {
            Assert.Contains(part, log.Lines[2]);
        }

        // The recognized word itself must not reach the log, only its counts.
        Assert.DoesNotContain("секрет", log.Lines[2]);
    }
}
