namespace Doslovno.Ocr.Engines;

/// <summary>
/// The recogniser every host gets by default.
/// </summary>
public static class RecognizerFactory
{
    /// <summary>
    /// The recogniser a run actually materialises: Tesseract under
    /// <see cref="PreprocessingRecognizer"/>, which prepares the picture and reads it again when
    /// the first pass doesn’t trust itself.
    /// </summary>
    /// <remarks>
    /// <paramref name="trace"/> reaches the preprocessing layer only (which passes were examined
    /// and why — <see cref="PreprocessingRecognizer.Trace"/>).
    /// </remarks>
    public static PreprocessingRecognizer Create(string? tessdataPath = null, Action<string>? trace = null)
        => new PreprocessingRecognizer(new TesseractRecognizer(tessdataPath)) { Trace = trace };
}
