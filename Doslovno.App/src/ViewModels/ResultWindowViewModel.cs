using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Text;
using Doslovno.App.Services;
using Doslovno.Core.Clipboard;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Text;
using Doslovno.Ocr.Barcodes;

namespace Doslovno.App.ViewModels;

/// <summary>
/// Состояние окна результата:
/// превью, обработанный текст, чипы с сущностями, штрихкод и кнопки копирования.
/// </summary>
/// <remarks>
/// Как и <see cref="HistoryWindowViewModel"/>, вью-модель работает без WPF-объектов окна,
/// чтобы её можно было тестировать напрямую.
/// </remarks>
public sealed partial class ResultWindowViewModel : ObservableObject
{
    private readonly PipelineOutcome _outcome;
    private readonly IClipboardWriter _clipboard;
    private readonly ClipboardRetryPolicy _retry;
    private readonly IAppLogger _logger;
    private readonly Func<string?>? _saveFilePicker;

    /// <summary>
    /// True только пока конструктор подставляет начальное значение свойства,
    /// уже построенного в режиме «Как на экране» (<see cref="IsContinuous"/> по
    /// умолчанию False) — иначе это заранее известное, не отвечающее на действие
    /// пользователя перестроение.
    /// </summary>
    private bool _initializing;

    /// <summary>Текст OCR — правится прежде, чем попасть в буфер обмена или в файл.</summary>
    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>
    /// Переключатель «Как на экране» / «Сплошной текст»: переприменяет
    /// конвейер пост‑обработки заново к уже получившемуся
    /// <see cref="RecognitionResult"/> — распознавание не перезапускается;
    /// распознанные правки текста теряются, как предупреждает мок окна.
    /// </summary>
    [ObservableProperty]
    private bool _isContinuous;

    /// <summary>Краткий итог последнего действия в этом окне («Скопировано», «Сохранено» и т.п.).</summary>
    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <param name="saveFilePicker">
    /// Возвращает путь выбранного файла или <c>null</c>, если пользователь отменил
    /// диалог. Внедряется, чтобы вью-модель не зависела от WPF-диалогов.
    /// </param>
    public ResultWindowViewModel(
        PipelineOutcome outcome,
        IClipboardWriter clipboard,
        ClipboardRetryPolicy retry,
        IAppLogger logger,
        IReadOnlyList<DetectedBarcode>? barcodes = null,
        Func<string?>? saveFilePicker = null)
    {
        _outcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _retry = retry ?? throw new ArgumentNullException(nameof(retry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _saveFilePicker = saveFilePicker;

        // The flag is raised before any property is seeded so that a change handler run during
        // construction leaves the processed text untouched; the finally lowers it even if
        // extraction throws.
        _initializing = true;
        try
        {
            // Assigning the backing field skips OnTextChanged, so no MetaText notification fires
            // before the window is bound.
            _text = outcome.ProcessedText;
            // Entities are taken once from the initial processed text; later edits or a layout
            // switch do not refresh the chips.
            Entities = EntityExtractor.ExtractDistinct(outcome.ProcessedText)
                .Select(e => new EntityChip(e.Value, KindCaption(e.Kind)))
                .ToList();
            ColumnCount = TableBuilder.CountColumns(outcome.Recognition.Lines);
            // Only the first detected barcode is shown; a null or empty list leaves both value and
            // caption empty, which turns HasBarcode off.
            var barcode = barcodes?.FirstOrDefault();
            BarcodeValue = barcode?.Text ?? string.Empty;
            BarcodeCaption = barcode is null
                ? string.Empty
                : barcode.IsQrCode ? "найден QR-код" : $"найден код {barcode.Format}";
        }
        finally
        {
            _initializing = false;
        }
    }

    public string WindowTitle => "Дословно · результат";

    public string HeaderMetaText => $"{_outcome.Region.CapturedAt.ToLocalTime():HH:mm} · {_outcome.Region.Rect.Width} × {_outcome.Region.Rect.Height}";

    /// <summary>Предпросмотр области, которую окно показывает над производным текстом.</summary>
    public ClipboardImage Image => _outcome.Image;

    public IReadOnlyList<EntityChip> Entities { get; }

    public bool HasEntities => Entities.Count > 0;

    /// <summary>Сколько колонок получилось при построении табличного вида.</summary>
    public int ColumnCount { get; }

    public bool CanCopyTable => ColumnCount > 1;

    public string BarcodeValue { get; }

    public string BarcodeCaption { get; }

    public bool HasBarcode => BarcodeValue.Length > 0;

    /// <summary>Подпись-язык распознанного текста для нижней полосы окна.</summary>
    public string LanguageText => LanguageDetector.Detect(_outcome.Recognition) switch
    {
        Doslovno.Core.Recognition.TextLanguage.Russian => "Русский",
        Doslovno.Core.Recognition.TextLanguage.English => "Английский",
        Doslovno.Core.Recognition.TextLanguage.Mixed => "Русский + Английский",
        _ => "—",
    };

    /// <summary>Подпись движка распознавания — всегда Tesseract.</summary>
    public string EngineText => "Tesseract";

    /// <summary>Итог в формате плашки окна: длина, слова, язык, движок, время.</summary>
    public string MetaText
    {
        get
        {
            // A null separator splits on any whitespace and drops empty entries, so "a  b\nc"
            // counts 3 words and an empty text counts 0.
            var wordCount = Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            // The cast truncates toward zero, so 12.9 ms is shown as 12 ms.
            var elapsedMilliseconds = (int)_outcome.Recognition.Elapsed.TotalMilliseconds;
            return $"{Text.Length} симв. · {wordCount} сл. · {LanguageText} · {EngineText} · {elapsedMilliseconds} мс";
        }
    }

    [RelayCommand]
    private void CopyAll()
        => Put(new ClipboardWriteRequest(ClipboardPayloadKind.Text, Text), "Текст скопирован");

    [RelayCommand]
    private void CopySingleLine()
        => Put(ClipboardPayloadBuilder.BuildSingleLine(Text), "Скопировано без переносов");

    /// <summary>
    /// CanExecute is read from ColumnCount, which never changes after construction, so the command
    /// state is fixed for the window's lifetime.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyTable))]
    private void CopyTable()
    {
        // The table is rebuilt from the recognition lines, not from Text, so user edits do not
        // reach the TSV.
        var tsv = TableBuilder.ToTsv(_outcome.Recognition);
        Put(new ClipboardWriteRequest(ClipboardPayloadKind.Text, tsv), "Скопировано как таблица");
    }

    [RelayCommand]
    private void CopyImage()
        => Put(new ClipboardWriteRequest(ClipboardPayloadKind.Image, string.Empty, _outcome.Image), "Картинка скопирована");

    [RelayCommand]
    private void CopyEntity(string? value)
        => Put(new ClipboardWriteRequest(ClipboardPayloadKind.Text, value ?? string.Empty), "Значение скопировано");

    [RelayCommand]
    private void CopyAllEntities()
    {
        // Values are joined with a bare line feed; with no entities this puts an empty string on
        // the clipboard.
        var joined = string.Join('\n', Entities.Select(e => e.Value));
        Put(new ClipboardWriteRequest(ClipboardPayloadKind.Text, joined), "Сущности скопированы");
    }

    [RelayCommand]
    private void CopyBarcode()
        => Put(new ClipboardWriteRequest(ClipboardPayloadKind.Text, BarcodeValue), "Код скопирован");

    /// <summary>Сохранить обработанный текст в файл, выбранный пользователем — без проверки имени.</summary>
    [RelayCommand]
    private void Save()
    {
        var path = _saveFilePicker?.Invoke();
        // A null path means the dialog was cancelled or no picker was injected; a blank path is
        // treated the same way and nothing is written.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Имя, введённое пользователем в диалоге сохранения, намеренно не проверяется:
        // это выбор пользователя.
        try
        {
            // Written as UTF-8 without a byte-order mark, and any existing file at the path is
            // overwritten.
            File.WriteAllText(path, Text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            _logger.Info($"Окно результата: текст сохранён, {Text.Length} симв.");
            StatusText = "Сохранено";
        }
        catch (Exception ex)
        {
            _logger.Warning("Окно результата: сохранить не удалось.", ex);
            StatusText = "Сохранить не удалось";
        }
    }

    private void Put(ClipboardWriteRequest request, string successMessage)
    {
        // A Nothing payload is refused before the retry policy runs, so nothing is written to the
        // clipboard.
        if (request.Kind == ClipboardPayloadKind.Nothing)
        {
            StatusText = "Копировать нечего";
            return;
        }

        var outcome = _retry.Execute(_clipboard, request);
        if (outcome.Succeeded)
        {
            StatusText = successMessage;
            return;
        }

        // Only failures are logged; a success changes nothing but the status text.
        _logger.Warning($"Окно результата, буфер обмена: {outcome.FailureReason}");
        StatusText = "Буфер занят — повторите";
    }

    private static string KindCaption(EntityKind kind) => kind switch
    {
        EntityKind.Url => "ссылка",
        EntityKind.Email => "почта",
        EntityKind.Phone => "телефон",
        EntityKind.IpAddress => "IP-адрес",
        EntityKind.Date => "дата",
        EntityKind.Number => "число",
        _ => "значение",
    };

    /// <summary>
    /// MetaText is computed from Text, so it has to be re-raised by hand on every edit.
    /// </summary>
    partial void OnTextChanged(string value) => OnPropertyChanged(nameof(MetaText));

    partial void OnIsContinuousChanged(bool value)
    {
        // Skips the rebuild while the constructor is seeding values, so the processed text it
        // assigned stays in place.
        if (_initializing)
        {
            return;
        }

        var mode = value ? TextLayoutMode.Continuous : TextLayoutMode.AsOnScreen;
        // Reruns post-processing on the stored recognition result, replacing any manual edits in
        // Text.
        Text = TextPostProcessor.Process(_outcome.Recognition, mode);
        StatusText = value ? "Режим: сплошной текст" : "Режим: как на экране";
    }
}
