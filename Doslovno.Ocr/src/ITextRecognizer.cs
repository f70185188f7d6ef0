/*
 * Contract for a text recognizer that reports its name and availability, with a reason when
 * unavailable, loads the chosen languages, then recognizes text in a pixel buffer with given
 * options, all cancellable.
 */
using Doslovno.Core.Recognition;
using Doslovno.Ocr.Imaging;

namespace Doslovno.Ocr;

public interface ITextRecognizer
{
    string Name { get; }

    RecognizerAvailability Availability { get; }

    string? UnavailabilityReason { get; }

    Task InitializeAsync(RecognitionLanguages languages, CancellationToken cancellationToken = default);

    Task<RecognitionResult> RecognizeAsync(
        PixelBuffer image,
        RecognitionOptions options,
        CancellationToken cancellationToken = default);
}
