using Doslovno.Core.Recognition;
using Doslovno.Core.Geometry;
using Doslovno.Ocr.Imaging;

namespace Doslovno.Ocr.Engines;

/// <summary>
/// Decorator that adds one more thing to <i>any</i> recogniser: turning the picture into
/// grey and making it bigger before it is read, and reading it again when the first pass was
/// not trustworthy.
/// </summary>
public sealed class PreprocessingRecognizer : ITextRecognizer
{
    /// <summary>
    /// Average character confidence <i>below</i> which a pass counts as not having seen anything,
    /// and is worth running again on the enlarged picture.
    /// </summary>
    public const double ConfidenceThreshold = 0.75;

    /// <summary>
    /// Share of the text under <see cref="LineMerger.TextQuality"/> <i>below</i> which a result
    /// with no reported confidence is treated the same as one that read nothing.
    /// </summary>
    public const double QualityThreshold = 0.8;

    /// <summary>
    /// How much more confident the second pass has to be to be kept — the first pass wins a tie.
    /// </summary>
    public const double ConfidenceTolerance = 0.05;

    private readonly ITextRecognizer _inner;

    /// <param name="inner">The recogniser the preprocessed picture is handed to.</param>
    public PreprocessingRecognizer(ITextRecognizer inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>
    /// The name it passes through, so the line still says which engine spoke.
    /// </summary>
    public string Name => _inner.Name;

    /// <inheritdoc />
    public RecognizerAvailability Availability => _inner.Availability;

    /// <inheritdoc />
    public string? UnavailabilityReason => _inner.UnavailabilityReason;

    /// <summary>
    /// Optional sink for the reasoning — which pass was used and why.
    /// </summary>
    public Action<string>? Trace { get; set; }

    /// <summary>
    /// Delegates to the wrapped recogniser, which is what is actually being initialised.
    /// </summary>
    public Task InitializeAsync(RecognitionLanguages languages, CancellationToken cancellationToken = default)
        => _inner.InitializeAsync(languages, cancellationToken);

    /// <summary>
    /// Prepares <paramref name="image"/> first, asks the wrapped recogniser, and hands back the
    /// reading — taken again from an enlarged picture when the first pass was not trustworthy
    /// enough.
    /// </summary>
    public async Task<RecognitionResult> RecognizeAsync(
        PixelBuffer image,
        RecognitionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);

        // EnhanceSmallText off means scale 1, so the picture is only greyed (and maybe inverted)
        // and never retried. A dark theme that is to be inverted is judged as it will be read.
        var scale = options.EnhanceSmallText
            ? ImagePreprocessor.RecommendedUpscale(
                options.AutoInvertDarkThemes && ImagePreprocessor.NeedsInversion(image) ? ImagePreprocessor.Invert(image) : image)
            : 1;
        var prepared = Prepare(image, options, scale);

        var result = await _inner.RecognizeAsync(prepared, options, cancellationToken).ConfigureAwait(false);

        // The caller reads the buffer it passed, so the boxes must say where those words are on
        // <i>that</i> picture, not on the bigger copy that was handed over.
        if (scale != 1)
            result = Downscale(result, scale);

        // Retry only a weak reading of a picture that was not already enlarged.
        if (options.EnhanceSmallText && scale == 1 && IsWeak(result))
        {
            // A retried pass is a whole pass more of work, and a caller that has gone should not
            // have to sit through it to learn so.
            cancellationToken.ThrowIfCancellationRequested();

            // The retry always uses a fixed factor of 2, reached only when RecommendedUpscale
            // returned 1 for this image.
            var enlarged = Prepare(image, options, 2);
            var retry = await _inner.RecognizeAsync(enlarged, options, cancellationToken).ConfigureAwait(false);
            // Boxes from the doubled picture are halved back, e.g. a word at X 101 on the copy
            // lands at 50, since integer division drops the remainder.
            retry = Downscale(retry, 2);

            Trace?.Invoke(
                $"Препроцессинг: повторный проход — первый слабый " +
                $"(уверенность {result.AverageConfidence:0.00}, " +
                $"качество {LineMerger.TextQuality(result.RawText):0.00}), " +
                $"второй — уверенность {retry.AverageConfidence:0.00}, " +
                $"качество {LineMerger.TextQuality(retry.RawText):0.00}, " +
                $"победил {(ChooseRetry(result, retry) ? "повторный" : "первый")}.");

            // ChooseRetry is evaluated twice, once for the trace and once here; it has no side
            // effects, so both calls agree.
            if (ChooseRetry(result, retry))
                result = retry;
        }

        return result;
    }

    /// <summary>
    /// Grey (always), then bigger, then inverted (if that is what the picture asked for).
    /// </summary>
    private static PixelBuffer Prepare(PixelBuffer image, RecognitionOptions options, int scale)
    {
        // Grey first so that upscaling and the inversion test both work on one channel.
        var result = ImagePreprocessor.ToGrayscale(image);
        if (scale > 1)
            result = ImagePreprocessor.Upscale(result, scale);
        // Inversion is judged on the already enlarged grey picture, after scaling.
        if (options.AutoInvertDarkThemes && ImagePreprocessor.NeedsInversion(result))
            result = ImagePreprocessor.Invert(result);
        return result;
    }

    /// <summary>
    /// Rebuilds each word with its box divided by scale; text, confidence and language come through
    /// unchanged, and engine name and elapsed time are carried over from the pass.
    /// </summary>
    private static RecognitionResult Downscale(RecognitionResult result, int scale)
    {
        var lines = new List<RecognizedLine>(result.Lines.Count);
        foreach (var line in result.Lines)
        {
            var words = new List<RecognizedWord>(line.Words.Count);
            foreach (var word in line.Words)
            {
                var b = word.Bounds;
                words.Add(word with
                {
                    Bounds = new PixelRect(b.X / scale, b.Y / scale, b.Width / scale, b.Height / scale),
                });
            }
            lines.Add(new RecognizedLine(words));
        }

        return new RecognitionResult(lines, result.EngineName, result.Elapsed);
    }

    /// <summary>
    /// Whether a pass found nothing trustworthy — no reading at all, or one the engine itself
    /// says read next to nothing.
    /// </summary>
    /// <remarks>
    /// Confidence when the engine reported it, otherwise the quality of what it <i>did</i>
    /// return (<see cref="LineMerger.TextQuality"/>).
    /// </remarks>
    private static bool IsWeak(RecognitionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (result.IsEmpty)
            return true;

        var confidence = result.AverageConfidence;
        // A negative average confidence stands for "not reported", so any value from 0 up counts
        // as reported.
        return confidence >= 0
            ? confidence < ConfidenceThreshold
            // No reported confidence: fall back to what was actually read (see QualityThreshold).
            : LineMerger.TextQuality(result.RawText) < QualityThreshold;
    }

    /// <summary>
    /// Which of two readings of (what should be) the same picture to keep — keeping the first
    /// unless the second is readably ahead of it.
    /// </summary>
    /// <remarks>
    /// Confidence has to win by <see cref="ConfidenceTolerance"/> where both were reported, and
    /// where only one was, that one has to clear <see cref="ConfidenceThreshold"/>. Otherwise the
    /// text quality decides, by the same tolerance, and last the count of meaningful characters.
    /// </remarks>
    private static bool ChooseRetry(RecognitionResult first, RecognitionResult retry)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(retry);

        if (retry.IsEmpty)
            return false;
        if (first.IsEmpty)
            return true;

        var firstConfidence = first.AverageConfidence;
        var retryConfidence = retry.AverageConfidence;
        // With both confidences reported, a difference within the tolerance either way falls
        // through to text quality; e.g. 0.80 against 0.83 does not decide.
        if (firstConfidence >= 0 && retryConfidence >= 0)
        {
            var delta = retryConfidence - firstConfidence;
            if (delta > ConfidenceTolerance) return true;
            if (-delta > ConfidenceTolerance) return false;
        }
        else if (retryConfidence >= ConfidenceThreshold && firstConfidence < 0)
        {
            return true;
        }
        else if (firstConfidence >= ConfidenceThreshold && retryConfidence < 0)
        {
            return false;
        }

        var firstQuality = LineMerger.TextQuality(first.RawText);
        var retryQuality = LineMerger.TextQuality(retry.RawText);

        // Quality differences reuse ConfidenceTolerance as their margin.
        if (retryQuality - firstQuality > ConfidenceTolerance) return true;
        if (firstQuality - retryQuality > ConfidenceTolerance) return false;

        // The retry is kept only when it read more meaningful characters; the first wins a tie.
        return LineMerger.MeaningfulCharCount(retry.RawText) > LineMerger.MeaningfulCharCount(first.RawText);
    }

    /// <summary>
    /// Disposes the wrapped recogniser too, so this wrapper owns it.
    /// </summary>
    public void Dispose()
    {
        (_inner as IDisposable)?.Dispose();
    }
}
