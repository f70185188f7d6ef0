using System.Media;
using Doslovno.App.Capture;
using Doslovno.Core.Capture;
using Doslovno.Core.Clipboard;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Geometry;
using Doslovno.Core.History;
using Doslovno.Core.Notifications;
using Doslovno.Core.Recognition;
using Doslovno.Core.Settings;
using Doslovno.Core.Text;
using Doslovno.Ocr;
using Doslovno.Ocr.Engines;

namespace Doslovno.App.Services;

/// <summary>Итог одного цикла «захват → распознавание → буфер → история».</summary>
/// <param name="Recognition">Сырой результат распознавания — для диагностики и превью.</param>
/// <param name="ProcessedText">Текст после пост-обработки в выбранной стратегии.</param>
/// <param name="Toast">Итоговое уведомление.</param>
/// <param name="Region">Координаты области для предупреждений о мониторе.</param>
public sealed record PipelineOutcome(
    RecognitionResult Recognition,
    string ProcessedText,
    ToastModel Toast,
    CaptureRegion Region,
    ClipboardImage? Image,
    HistoryEntry? HistoryEntry);

/// <summary>
/// Основной конвейер: кадр экрана → предобработка → локальное OCR → буфер по политике →
/// история. Вынесен из code-behind, чтобы один и тот же путь обслуживал горячую клавишу,
/// повтор области и однократное распознавание.
/// </summary>
public sealed class RecognitionPipeline : IDisposable
{
    private readonly IAppLogger _logger;
    private readonly IScreenCapture _capture;
    private readonly IClipboardWriter _clipboardWriter;
    private readonly ClipboardRetryPolicy _retryPolicy;
    private readonly PreprocessingRecognizer _engine;
    private readonly HistoryRegistry _history;
    private readonly Func<AppSettings> _settings;

    /// <summary>
    /// Распознаватель по умолчанию — из фабрики; при необходимости передаётся свой экземпляр
    /// <see cref="PreprocessingRecognizer"/>.
    /// </summary>
    public RecognitionPipeline(
        IAppLogger logger,
        IScreenCapture capture,
        HistoryRegistry history,
        Func<AppSettings> settings,
        IClipboardWriter? clipboardWriter = null,
        ClipboardRetryPolicy? retryPolicy = null,
        PreprocessingRecognizer? engine = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _clipboardWriter = clipboardWriter ?? new WpfClipboardWriter();
        _retryPolicy = retryPolicy ?? new ClipboardRetryPolicy();
        _engine = engine ?? RecognizerFactory.Create(trace: message => logger.Debug(message));
    }

    /// <summary>Последняя область распознавания — для «Повторить последнюю область».</summary>
    public LastRegionStore LastRegion { get; } = new();

    /// <summary>История распознаваний текущего запуска.</summary>
    public HistoryRegistry History => _history;

    /// <summary>
    /// Прогревает распознаватель заранее: холодный запуск OCR занимает ощутимое время,
    /// и прогрев при старте убирает паузу после первого нажатия хоткея.
    /// </summary>
    public Task WarmUpAsync(CancellationToken cancellationToken = default)
        => Task.Run(async () =>
        {
            // Reads the settings when the task runs, not when the method is called, so languages
            // changed in between are still used.
            var languages = ToLanguages(_settings().Recognition);
            await _engine.InitializeAsync(languages, cancellationToken).ConfigureAwait(false);
            _logger.Info($"Распознаватель инициализирован заранее: {_engine.Name}, языки {languages}, " +
                         $"доступность {_engine.Availability}" +
                         (_engine.UnavailabilityReason is { } reason ? $" ({reason})" : "") + ".");
        }, cancellationToken);

    /// <summary>
    /// Распознаёт уже отмеченную область: захват кадра, OCR, запись в буфер по политике
    /// и сохранение в историю.
    /// </summary>
    public async Task<PipelineOutcome> RecognizeRegionAsync(
        PixelRect region,
        MonitorInfo monitor,
        CancellationToken cancellationToken = default)
    {
        var settings = _settings();
        ScreenFrame frame = _capture.CaptureRegion(region);
        // Encoded before OCR so that the same image can be reused by RetryClipboard without
        // capturing the screen again.
        var image = PngCodec.EncodePng(frame.Pixels);
        var options = ToOptions(settings.Recognition);

        RecognitionResult recognition = await _engine.RecognizeAsync(frame.Pixels, options, cancellationToken)
            .ConfigureAwait(false);
        TextLanguage language = LanguageDetector.Detect(recognition);
        var capture = CaptureRegion.OnMonitor(region, monitor, DateTimeOffset.Now);

        // Stored even when nothing is recognized, so RepeatLastRegion can try the same area again.
        LastRegion.Remember(capture);
        _logger.Capture(CaptureMetrics.From(recognition, region, monitor.Index, language));

        var copyAction = settings.Copy.AfterRecognition;
        var writeRequest = ClipboardPayloadBuilder.Build(recognition, settings.Copy, image);
        // Текст считается дважды (здесь и в ClipboardPayloadBuilder.Build).
        var processedText = TextPostProcessor.Process(recognition, settings.Copy.DefaultTextMode);

        ToastModel toast;
        HistoryEntry? historyEntry;
        // An empty result shows a notification only: the clipboard is not touched and nothing is
        // written to history.
        if (recognition.IsEmpty)
        {
            toast = ToastFactory.NothingRecognized(true);
            historyEntry = null;
        }
        else
        {
            if (copyAction == PostRecognitionAction.Copy)
            {
                var writeOutcome = _retryPolicy.Execute(_clipboardWriter, writeRequest);
                toast = writeOutcome.Succeeded
                    ? ToastFactory.ForRecognition(recognition, processedText, settings)
                    : ToastFactory.ClipboardFailed(writeOutcome);
                if (!writeOutcome.Succeeded) _logger.Warning($"Буфер обмена: {writeOutcome.FailureReason}");
                PlayCopiedSound(writeOutcome, settings);
            }
            else
            {
                // With any other setting nothing is written to the clipboard, so a success toast is
                // titled as a recognition and not as a copy.
                var recognized = ToastFactory.ForRecognition(recognition, processedText, settings);
                toast = recognized.Kind == ToastKind.Success
                    ? new ToastModel(recognized.Kind, ToastFactory.RecognizedTitle, recognized.Snippet,
                        recognized.CharCount, recognized.WordCount, recognized.Hint, recognized.Buttons)
                    : recognized;
            }

            historyEntry = StoreHistory(recognition, processedText, capture, language, settings);
        }

        return new PipelineOutcome(recognition, processedText, toast, capture, image, historyEntry);
    }

    /// <summary>
    /// Повторяет распознавание последней области (хоткей RepeatLastRegion).
    /// Возвращает <c>null</c>, если область не задана.
    /// </summary>
    public async Task<PipelineOutcome?> RepeatLastAsync(VirtualDesktop desktop, CancellationToken cancellationToken = default)
    {
        var repeat = LastRegion.Resolve(desktop);
        if (repeat.Status != RepeatStatus.Ready)
        {
            _logger.Info($"Повтор области: {repeat}");
            return null;
        }

        // If the saved rectangle matches no current monitor, the primary monitor is used for the
        // metadata.
        var monitor = desktop.FindByRect(repeat.Rect) ?? desktop.Primary;
        return await RecognizeRegionAsync(repeat.Rect, monitor, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Повторная запись в буфер после ошибки записи — кнопка «Перезаписать буфер»
    /// у уведомления об ошибке. Запрос собирается так же, как в
    /// <see cref="RecognizeRegionAsync"/>, с тем же изображением.
    /// </summary>
    public ClipboardWriteOutcome RetryClipboard(PipelineOutcome outcome)
    {
        var settings = _settings();
        // Uses the current settings, not the ones from the original run, so a Copy setting changed
        // in between changes the payload.
        var writeRequest = ClipboardPayloadBuilder.Build(outcome.Recognition, settings.Copy, outcome.Image);
        var writeOutcome = _retryPolicy.Execute(_clipboardWriter, writeRequest);
        PlayCopiedSound(writeOutcome, settings);
        return writeOutcome;
    }

    /// <summary>Звук «скопировано» (Copy.PlaySound) — только когда запись в буфер удалась.</summary>
    private static void PlayCopiedSound(ClipboardWriteOutcome writeOutcome, AppSettings settings)
    {
        // Zero attempts means there was nothing to write, so nothing was copied.
        if (writeOutcome.Succeeded && writeOutcome.Attempts > 0 && settings.Copy.PlaySound) SystemSounds.Asterisk.Play();
    }

    private HistoryEntry? StoreHistory(
        RecognitionResult recognition,
        string processedText,
        CaptureRegion region,
        TextLanguage language,
        AppSettings settings)
    {
        // A duplicate of the check in RecognizeRegionAsync, so that StoreHistory stays correct
        // when called on its own.
        if (recognition.IsEmpty) return null;

        var entry = new HistoryEntry(
            Id: 0,
            Text: processedText,
            ThumbnailPath: null,
            CapturedAt: region.CapturedAt,
            Region: region.Rect,
            MonitorIndex: region.MonitorIndex,
            Language: language,
            EngineName: recognition.EngineName);

        var (outcome, saved) = _history.Add(entry, settings.History);
        // Any result other than Added returns the saved value as given, which may be null.
        if (outcome != HistoryAddOutcome.Added) _logger.Debug($"История: запись пропущена ({outcome}).");
        return saved;
    }

    private static RecognitionOptions ToOptions(RecognitionSettings settings) => new(
        Languages: ToLanguages(settings),
        EnhanceSmallText: settings.EnhanceSmallText,
        AutoInvertDarkThemes: settings.AutoInvertDarkThemes,
        DetectBarcodes: settings.DetectBarcodes);

    private static RecognitionLanguages ToLanguages(RecognitionSettings settings)
    {
        var languages = RecognitionLanguages.None;
        if (settings.Russian) languages |= RecognitionLanguages.Russian;
        if (settings.English) languages |= RecognitionLanguages.English;
        // With neither language enabled it falls back to both languages rather than None.
        return languages != RecognitionLanguages.None ? languages : RecognitionLanguages.RussianAndEnglish;
    }

    public void Dispose()
    {
        // Both dependencies are owned and disposed here, including a capture passed in from
        // outside; the clipboard writer is not disposed.
        _engine.Dispose();
        _capture.Dispose();
    }
}
