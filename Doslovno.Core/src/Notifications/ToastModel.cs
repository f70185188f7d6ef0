namespace Doslovno.Core.Notifications;

/// <summary>
/// Модель тоста: вид, заголовок, отрывок, счётчики, подсказка, кнопки и срок показа.
/// Как всё это нарисовать — забота оболочки.
/// </summary>
public sealed record ToastModel
{
    /// <summary>Срок показа тоста по умолчанию — 10 секунд.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(10);

    /// <summary>Создаёт модель тоста.</summary>
    /// <param name="kind">Вид тоста.</param>
    /// <param name="title">Заголовок; не может быть пустым.</param>
    /// <param name="snippet">Отрывок текста; пустая строка — отрывка нет.</param>
    /// <param name="charCount">Число символов; не отрицательное.</param>
    /// <param name="wordCount">Число слов; не отрицательное.</param>
    /// <param name="hint">Подсказка; пустая строка — подсказки нет.</param>
    /// <param name="buttons">Кнопки тоста.</param>
    /// <param name="lifetime">Срок показа; <c>null</c> — <see cref="DefaultLifetime"/>.</param>
    public ToastModel(
        ToastKind kind,
        string title,
        string snippet,
        int charCount,
        int wordCount,
        string hint,
        IReadOnlyList<ToastButton> buttons,
        TimeSpan? lifetime = null)
    {
        // Title is the only text that must contain something; snippet and hint may be empty, which
        // HasSnippet and HasHint rely on.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(snippet);
        ArgumentNullException.ThrowIfNull(hint);
        ArgumentNullException.ThrowIfNull(buttons);
        // Only negatives are refused; the counts are not checked against the snippet or against
        // each other, so 0 and 0 with a non-empty snippet is accepted.
        ArgumentOutOfRangeException.ThrowIfNegative(charCount);
        ArgumentOutOfRangeException.ThrowIfNegative(wordCount);

        // The check runs on the effective value, so an explicit TimeSpan.Zero or a negative
        // lifetime throws, while null always passes with 10 seconds.
        var effectiveLifetime = lifetime ?? DefaultLifetime;
        if (effectiveLifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lifetime), effectiveLifetime, "Тост с неположительным временем жизни не увидит никто.");
        }

        Kind = kind;
        Title = title;
        Snippet = snippet;
        CharCount = charCount;
        WordCount = wordCount;
        Hint = hint;
        // The list is stored as given, not copied, so a caller that later changes it also changes
        // Buttons and HasButton.
        Buttons = buttons;
        Lifetime = effectiveLifetime;
    }

    /// <summary>Вид тоста.</summary>
    public ToastKind Kind { get; }

    /// <summary>Заголовок: главная видимая часть тоста («текст скопирован» / «текст не
    /// найден»).</summary>
    public string Title { get; }

    /// <summary>Отрывок скопированного текста; у тостов без результата — пустая строка.</summary>
    public string Snippet { get; }

    /// <summary>Число символов в тексте, записанном в буфер.</summary>
    public int CharCount { get; }

    /// <summary>Число слов в тексте, записанном в буфер.</summary>
    public int WordCount { get; }

    /// <summary>Строка «N симв. · M сл.».</summary>
    public string CounterText => $"{CharCount} симв. · {WordCount} сл.";

    /// <summary>Подсказка под заголовком; у тоста успеха — пустая строка.</summary>
    public string Hint { get; }

    /// <summary>Кнопки тоста по порядку.</summary>
    public IReadOnlyList<ToastButton> Buttons { get; }

    /// <summary>Через сколько он гаснет.</summary>
    public TimeSpan Lifetime { get; }

    /// <summary>Есть ли отрывок, что показать.</summary>
    public bool HasSnippet => Snippet.Length > 0;

    /// <summary>Есть ли у тоста подсказка.</summary>
    public bool HasHint => Hint.Length > 0;

    /// <summary>Есть ли в тосте кнопка с этим действием.</summary>
    public bool HasButton(ToastActionId id)
        => Buttons.Any(b => b.Id == id);

    /// <summary>
    /// Диагностическая строка без самого текста: вид, счётчики, число кнопок и срок показа.
    /// </summary>
    public override string ToString()
        => $"ToastModel: {Kind}, символов {CharCount}, слов {WordCount}, " +
           $"кнопок {Buttons.Count}, живёт {Lifetime.TotalMilliseconds:0} мс";
}
