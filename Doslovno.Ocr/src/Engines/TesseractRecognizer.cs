using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;
using Doslovno.Core.Text;
using Doslovno.Ocr.Imaging;
using Tesseract;

namespace Doslovno.Ocr.Engines;

/// <summary>
/// Recognition through Tesseract, using the <c>rus+eng</c> models.
/// </summary>
/// <remarks>
/// <para>
/// By default a <c>--psm 6</c> pass (<see cref="TesseractLayoutMode.SingleBlock"/>) over the
/// whole frame, with English put first in the language string (<see cref="EnglishFirst"/>).
/// </para>
/// <para>
/// Models are loaded from an explicit <c>tessdata</c> directory (next to the executable by
/// default) and <i>only</i> from there.
/// </para>
/// </remarks>
public sealed class TesseractRecognizer : ITextRecognizer, IDisposable
{
    /// <summary>Folder inside the application directory (and in the source tree) holding the models.</summary>
    public const string TessdataFolderName = "tessdata";

    private const string RussianCode = "rus";
    private const string EnglishCode = "eng";

    private TesseractEngine? _engine;
    private bool _disposed;
    private readonly object _gate = new();

    /// <summary>
    /// How Tesseract decides where to look for text in the frame — see
    /// <see cref="TesseractLayoutMode"/>. <see cref="TesseractLayoutMode.SingleBlock"/> by default.
    /// </summary>
    public TesseractLayoutMode Layout { get; init; } = TesseractLayoutMode.SingleBlock;

    /// <summary>
    /// Whether English is put <i>first</i> in the language string handed to Tesseract,
    /// regardless of the order the languages were requested in. True by default. Has no effect
    /// when only one language is requested.
    /// </summary>
    public bool EnglishFirst { get; init; } = true;

    /// <summary>
    /// The models that were actually loaded into <see cref="_engine"/> by the last
    /// <see cref="InitializeAsync"/>.
    /// </summary>
    public IReadOnlyList<string> ReadyLanguages { get; private set; } = [];

    /// <param name="tessdataPath">Directory containing <c>rus.traineddata</c> / <c>eng.traineddata</c>.
    /// When <c>null</c> or blank, <see cref="DefaultTessdataPath"/> is used.</param>
    public TesseractRecognizer(string? tessdataPath = null)
    {
        // Relative paths are resolved against the current directory once, here, so later changes
        // of working directory do not move the models.
        TessdataPath = string.IsNullOrWhiteSpace(tessdataPath)
            ? DefaultTessdataPath
            : Path.GetFullPath(tessdataPath);
    }

    /// <summary>
    /// <c>tessdata</c> next to the executable (host install layout), falling back to the
    /// application directory (VS F5 layout).
    /// </summary>
    public static string DefaultTessdataPath
    {
        get
        {
            // ProcessPath can be null, in which case only the application directory is tried.
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(exeDir))
            {
                var beside = Path.Combine(exeDir, TessdataFolderName);
                if (Directory.Exists(beside))
                    return beside;
            }

            return Path.Combine(AppContext.BaseDirectory, TessdataFolderName);
        }
    }

    public string TessdataPath { get; }

    /// <summary>
    /// Passed to Tesseract verbatim as <c>user_defined_dpi</c>; 0 (the default) means
    /// "not set", leaving that variable untouched so the engine’s own heuristic decides.
    /// </summary>
    public int UserDefinedDpi { get; init; }

    /// <summary>
    /// Tesseract’s own corpus-trained word lists (<c>load_system_dawg</c> /
    /// <c>load_freq_dawg</c>) — opt-in, <b>off by default</b>.
    /// </summary>
    public bool UseLanguageDictionaries { get; init; }

    public string Name => "Tesseract";

    public RecognizerAvailability Availability { get; private set; }

    public string? UnavailabilityReason { get; private set; }

    /// <summary>
    /// File name of the model for a language code.
    /// </summary>
    public static string DataFileName(string languageCode) => languageCode + ".traineddata";

    public Task InitializeAsync(
        RecognitionLanguages languages,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Re-initialising drops the previous engine first, so a failed re-initialisation leaves no
        // engine and Availability marked unavailable.
        lock (_gate)
        {
            DisposeEngine();
            ReadyLanguages = [];

            var codes = CodesFor(languages);
            if (codes.Count == 0)
            {
                MarkUnavailable("Не запрошен ни один язык распознавания. " +
                                $"Модели ожидаются в каталоге {TessdataPath}.");
                return Task.CompletedTask;
            }

            var expected = string.Join(", ", codes.Select(DataFileName));

            if (!Directory.Exists(TessdataPath))
            {
                MarkUnavailable($"Каталог моделей Tesseract не найден: {TessdataPath}. " +
                                $"Положите в него файлы: {expected}.");
                return Task.CompletedTask;
            }

            var missing = codes.Where(code =>
                    !File.Exists(Path.Combine(TessdataPath, DataFileName(code))))
                .Select(DataFileName)
                .ToList();

            if (missing.Count > 0)
            {
                MarkUnavailable($"В каталоге моделей Tesseract {TessdataPath} не хватает файлов: " +
                                $"{string.Join(", ", missing)}.");
                return Task.CompletedTask;
            }

            try
            {
                // Both dictionary switches must be set at engine construction, as init variables,
                // rather than through SetVariable afterwards.
                var initVars = new Dictionary<string, object>
                {
                    ["load_system_dawg"] = UseLanguageDictionaries ? "1" : "0",
                    ["load_freq_dawg"] = UseLanguageDictionaries ? "1" : "0",
                };
                _engine = new TesseractEngine(
                    TessdataPath,
                    LanguageString(codes),
                    EngineMode.Default,
                    Array.Empty<string>(),
                    initVars,
                    false);

                _engine.DefaultPageSegMode = ToPageSegMode(Layout);
                // Zero or negative leaves user_defined_dpi unset.
                if (UserDefinedDpi > 0)
                    _engine.SetVariable("user_defined_dpi", UserDefinedDpi.ToString(CultureInfo.InvariantCulture));

                ReadyLanguages = codes;
                Availability = RecognizerAvailability.Available;
                UnavailabilityReason = null;
            }
            catch (Exception ex)
            {
                // Engine/native library problems are expected environment conditions, not bugs.
                MarkUnavailable($"Не удалось инициализировать Tesseract с моделями из {TessdataPath}: " +
                                $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        return Task.CompletedTask;
    }

    public Task<RecognitionResult> RecognizeAsync(
        PixelBuffer image,
        RecognitionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);

        // A disposed or unavailable recogniser yields an empty result rather than throwing, so
        // callers can keep calling it.
        if (_disposed || Availability != RecognizerAvailability.Available)
            return Task.FromResult(RecognitionResult.Empty);

        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(RecognizeCore(image, cancellationToken));
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        lock (_gate)
        {
            DisposeEngine();
            _disposed = true;
            ReadyLanguages = [];
            Availability = RecognizerAvailability.Unavailable;
            UnavailabilityReason = "Движок Tesseract освобождён.";
        }
    }

    private RecognitionResult RecognizeCore(PixelBuffer image, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var lines = new List<RecognizedLine>();

        // One engine is shared under _gate, so concurrent recognitions run one at a time and
        // cannot overlap a re-initialisation or disposal.
        lock (_gate)
        {
            if (_engine is null)
                return RecognitionResult.Empty;

            // The buffer is handed over as a BMP in memory; EncodeBmp24 defines the layout.
            using var pix = Pix.LoadFromMemory(EncodeBmp24(image));
            using var page = _engine.Process(pix);
            using var iterator = page.GetIterator();

            iterator.Begin();
            do
            {
                // Cancellation is checked once per text line, after Process has already finished
                // the page.
                cancellationToken.ThrowIfCancellationRequested();

                var words = new List<RecognizedWord>();
                // The inner loop walks words until the iterator steps past the current text line;
                // blank words are skipped but still advance.
                do
                {
                    var text = iterator.GetText(PageIteratorLevel.Word)?.Trim();
                    if (string.IsNullOrEmpty(text))
                        continue;

                    // Tesseract gives confidence in 0–100; it is scaled to 0–1 and clamped in case
                    // it falls outside that range.
                    var confidence = iterator.GetConfidence(PageIteratorLevel.Word) / 100.0;
                    // Boxes Tesseract cannot supply become PixelRect.Empty instead of dropping the
                    // word.
                    var bounds = iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var rect)
                        ? new PixelRect(rect.X1, rect.Y1, rect.Width, rect.Height)
                        : PixelRect.Empty;

                    words.Add(new RecognizedWord(
                        text,
                        bounds,
                        Math.Clamp(confidence, 0.0, 1.0),
                        LanguageDetector.DetectWord(text)));
                }
                while (iterator.Next(PageIteratorLevel.TextLine, PageIteratorLevel.Word));

                if (words.Count > 0)
                    lines.Add(new RecognizedLine(words));
            }
            while (iterator.Next(PageIteratorLevel.TextLine));
        }

        stopwatch.Stop();
        return new RecognitionResult(lines, Name, stopwatch.Elapsed);
    }

    private void MarkUnavailable(string reason)
    {
        Availability = RecognizerAvailability.Unavailable;
        UnavailabilityReason = reason;
    }

    private void DisposeEngine()
    {
        _engine?.Dispose();
        _engine = null;
    }

    /// <summary>
    /// <c>"rus+eng"</c> / <c>"eng+rus"</c> — the engine loads every requested language
    /// (see <see cref="EnglishFirst"/>).
    /// </summary>
    private string LanguageString(IReadOnlyList<string> codes)
    {
        // OrderBy is stable, so English moves to the front and the other codes keep their order,
        // e.g. rus,eng becomes eng+rus.
        var ordered = EnglishFirst
            ? codes.OrderBy(c => c == EnglishCode ? 0 : 1).ToList()
            : codes.ToList();
        return string.Join('+', ordered);
    }

    private static PageSegMode ToPageSegMode(TesseractLayoutMode mode) => mode switch
    {
        TesseractLayoutMode.SingleBlock => PageSegMode.SingleBlock,
        TesseractLayoutMode.SingleLine => PageSegMode.SingleLine,
        _ => PageSegMode.Auto,
    };

    private static List<string> CodesFor(RecognitionLanguages languages)
    {
        var codes = new List<string>(2);
        if (languages.HasFlag(RecognitionLanguages.Russian)) codes.Add(RussianCode);
        if (languages.HasFlag(RecognitionLanguages.English)) codes.Add(EnglishCode);
        return codes;
    }

    /// <summary>
    /// Minimal uncompressed 24-bit BMP of the buffer, for Tesseract to load from memory.
    /// </summary>
    private static byte[] EncodeBmp24(PixelBuffer image)
    {
        var width = image.Width;
        var height = image.Height;
        // Each row is padded to a multiple of 4 bytes, e.g. width 5 gives 15 bytes rounded up to
        // 16.
        var rowSize = (width * 3 + 3) & ~3; // rows are 4-byte aligned
        var pixelBytes = rowSize * height;
        var fileSize = 54 + pixelBytes;              // 14 file header + 40 BITMAPINFOHEADER

        var bytes = new byte[fileSize];
        bytes[0] = (byte)'B';
        bytes[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(2), fileSize);
        // bytes[10..14]: offset of pixel data
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(14), 40); // header size
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(18), width);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(22), height); // positive = bottom-up
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(26), 1);  // planes
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(28), 24); // bits per pixel
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(34), pixelBytes);
        // 2835 pixels per metre.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(38), 2835); // 72 dpi
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(42), 2835);

        var source = image.Pixels;
        var bpp = image.BytesPerPixel;
        var isGray = image.Format == PixelFormatKind.Gray8;
        var srcStride = image.Stride;
        for (var y = 0; y < height; y++)
        {
            var dst = 54 + (height - 1 - y) * rowSize; // BMP rows are stored bottom-up
            var src = y * srcStride;
            for (var x = 0; x < width; x++)
            {
                // Source pixels are read with the buffer's own stride and bytes per pixel; the
                // colour path takes the first three bytes as B, G, R.
                var s = src + x * bpp;
                var d = dst + x * 3;
                if (isGray)
                {
                    var v = source[s];
                    bytes[d] = v;
                    bytes[d + 1] = v;
                    bytes[d + 2] = v;
                }
                else
                {
                    bytes[d] = source[s];      // B
                    bytes[d + 1] = source[s + 1]; // G
                    bytes[d + 2] = source[s + 2]; // R
                }
            }
        }

        return bytes;
    }
}
