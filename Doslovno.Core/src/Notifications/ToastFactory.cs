using Doslovno.Core.Clipboard;
using Doslovno.Core.Geometry;
using Doslovno.Core.History;
using Doslovno.Core.Recognition;
using Doslovno.Core.Settings;

namespace Doslovno.Core.Notifications;

/// <summary>
/// Сборка моделей тостов из данных каркаса.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description>успех — заголовок «<c>текст скопирован</c>», отрывок, число символов
///     и слов и кнопки «открыть в окне» и, если история включена, «история»;</description></item>
///   <item><description>пустое распознавание — заголовок «<c>текст не найден</c>», без отрывка
///     и счётчиков, с подсказкой и кнопками «выделить снова», «улучшить мелкий текст» и,
///     если картинка доступна, «копировать картинку»;</description></item>
///   <item><description>сорвавшаяся запись в буфер — заголовок «<c>буфер обмена занят</c>»,
///     без отрывка и счётчиков, с подсказкой и одной кнопкой «повторить».</description></item>
/// </list>
/// </remarks>
public static class ToastFactory
{
    /// <summary>Наибольшая длина отрывка в тосте успеха.</summary>
    public const int SnippetMaxLength = 90;

    /// <summary>Заголовок тоста успеха. Нижним регистром — это короткий спокойный отчёт,
    /// а не восклицание.</summary>
    public const string SuccessTitle = "текст скопирован";

    /// <summary>Заголовок тоста успеха, когда текст распознан, но в буфер не записан.</summary>
    public const string RecognizedTitle = "текст распознан";

    /// <summary>Заголовок тоста о пустом результате.</summary>
    public const string NothingRecognizedTitle = "текст не найден";

    /// <summary>Заголовок тоста о сорвавшейся записи. Нижним регистром, без восклицания —
    /// как и остальные заголовки.</summary>
    public const string ClipboardBusyTitle = "буфер обмена занят";

    /// <summary>Подсказка под заголовком пустого результата: общий совет человеческим
    /// языком, не перечень причин.</summary>
    public const string NothingRecognizedHint =
        "Область слишком мелкая. Приблизьте текст или увеличьте область захвата — вместе с соседними строками.";

    /// <summary>Подсказка под заголовком тоста о сорвавшейся записи: что случилось и что
    /// текст не потерян.</summary>
    public const string ClipboardBusyHint =
        "Буфер обмена занят другим приложением. Текст никуда не делся — нажмите «Повторить».";

    /// <summary>Подпись кнопки успеха, открывающей результат в окне.</summary>
    public const string OpenInWindowCaption = "открыть в окне";

    /// <summary>Подпись кнопки успеха, ведущей в историю.</summary>
    public const string HistoryCaption = "история";

    /// <summary>Подпись кнопки, возвращающей к выделению.</summary>
    public const string SelectAgainCaption = "выделить снова";

    /// <summary>Подпись кнопки тоста о пустом результате, запускающей распознавание мелкого текста.</summary>
    public const string EnhanceSmallTextCaption = "улучшить мелкий текст";

    /// <summary>Подпись кнопки тоста о пустом результате, копирующей в буфер захваченную картинку.</summary>
    public const string CopyImageCaption = "копировать картинку";

    /// <summary>Подпись кнопки тоста об отказе, повторяющей запись в буфер.</summary>
    public const string RetryCaption = "повторить";

    /// <summary>Собирает уместный тост по итогу распознавания.</summary>
    /// <param name="result">Итог распознавания.</param>
    /// <param name="copiedText">Текст, записанный в буфер. Пустой либо из одних пробелов
    /// допустим — тогда собирается тост о пустом результате.</param>
    /// <param name="settings">Настройки приложения.</param>
    /// <param name="imageAvailable">Есть ли захваченная картинка, которую можно скопировать.</param>
    public static ToastModel ForRecognition(
        RecognitionResult result,
        string copiedText,
        AppSettings settings,
        bool imageAvailable = true)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(copiedText);
        ArgumentNullException.ThrowIfNull(settings);

        // Both must be non-empty for success: a non-empty result whose copied text is only
        // whitespace still gets the nothing-found toast, since Copied would throw on it.
        return !result.IsEmpty && !string.IsNullOrWhiteSpace(copiedText)
            ? Copied(copiedText, settings)
            : NothingRecognized(imageAvailable);
    }

    /// <summary>Тост успеха: текст записан в буфер обмена.</summary>
    public static ToastModel Copied(string copiedText, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(copiedText);

        // The open-in-window button always comes first; the history button is added after it only
        // when history is enabled.
        var buttons = new List<ToastButton> { new(ToastActionId.OpenInWindow, OpenInWindowCaption) };
        if (settings.History.Enabled)
        {
            buttons.Add(new ToastButton(ToastActionId.History, HistoryCaption));
        }

        return new ToastModel(
            ToastKind.Success,
            title: SuccessTitle,
            snippet: MakeSnippet(copiedText),
            charCount: copiedText.Length,
            wordCount: CountWords(copiedText),
            hint: string.Empty,   // подсказка у успеха не нужна
            buttons: buttons,
            lifetime: null);      // срок по умолчанию
    }

    /// <summary>Тост о пустом результате: распознать нечего.</summary>
    /// <param name="imageAvailable">Есть ли захваченная картинка, которую можно скопировать.</param>
    public static ToastModel NothingRecognized(bool imageAvailable = true)
    {
        // The order here is the order of Buttons; copy-image, when present, is always last.
        var buttons = new List<ToastButton>
        {
            new(ToastActionId.SelectAgain, SelectAgainCaption),
            new(ToastActionId.EnhanceSmallText, EnhanceSmallTextCaption),
        };
        if (imageAvailable)
        {
            buttons.Add(new ToastButton(ToastActionId.CopyImage, CopyImageCaption));
        }

        return new ToastModel(
            ToastKind.Error,
            title: NothingRecognizedTitle,
            snippet: string.Empty,   // отрывка нет — распознавать было нечего
            charCount: 0,
            wordCount: 0,
            hint: NothingRecognizedHint,
            buttons: buttons,
            lifetime: null);         // срок по умолчанию
    }

    /// <summary>Тост о сорвавшейся записи в буфер обмена. Отрывка и счётчиков нет — запись
    /// не состоялась; кнопка одна — «повторить».</summary>
    /// <param name="outcome">Исход записи; успех в этот тост попасть не должен.</param>
    public static ToastModel ClipboardFailed(ClipboardWriteOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Only failed outcomes are accepted, so this toast never reports a write that took place.
        if (outcome.Succeeded)
        {
            throw new ArgumentException(
                "Успешная запись в буфер тоста об отказе не требует.", nameof(outcome));
        }

        // All three kinds pass lifetime null, so each one lives for ToastModel.DefaultLifetime.
        return new ToastModel(
            ToastKind.Warning,
            title: ClipboardBusyTitle,
            snippet: string.Empty,   // запись не состоялась — отрывка нет
            charCount: 0,            // символов в буфере нет
            wordCount: 0,            // и слов тоже
            hint: ClipboardBusyHint,
            buttons: [new ToastButton(ToastActionId.Retry, RetryCaption)],
            lifetime: null);         // срок по умолчанию
    }

    private static string MakeSnippet(string text)
        => new HistoryEntry(0, text, ThumbnailPath: null, CapturedAt: default, Region: PixelRect.Empty,
                MonitorIndex: -1, Language: TextLanguage.Unknown, EngineName: string.Empty)
            .Snippet(SnippetMaxLength);

    private static int CountWords(string text)
        => text.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries).Length;
}
