namespace Doslovno.Core.History;

using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;

/// <summary>Запись истории: что распознали, когда, какой областью экрана и в каком окне.</summary>
/// <param name="Id">Первичный ключ записи.</param>
/// <param name="Text">Распознанный текст.</param>
/// <param name="ThumbnailPath">Полный путь к миниатюре PNG; null, если миниатюры не было.</param>
/// <param name="CapturedAt">Момент распознавания. Часовой пояс сохраняется (<see cref="DateTimeOffset"/>).</param>
/// <param name="Region">Область захвата в координатах виртуального экрана.</param>
/// <param name="MonitorIndex">Индекс монитора; -1 — неизвестно.</param>
/// <param name="Language">Запрошенный язык распознавания.</param>
/// <param name="EngineName">Имя движка, сделавшего распознавание (для диагностики).</param>
/// <param name="IsPinned">Запись закреплена; закреплённые не удаляются автоматической очисткой.</param>
public sealed record HistoryEntry(
    long Id,
    string Text,
    string? ThumbnailPath,
    DateTimeOffset CapturedAt,
    PixelRect Region,
    int MonitorIndex,
    TextLanguage Language,
    string EngineName,
    bool IsPinned = false)
{
    /// <summary>
    /// Текст одной строкой (переносы заменены пробелами, повторные пробелы свёрнуты), усечённый до <paramref name="maxLength"/>
    /// и без хвостового пробела; если текст длиннее — в конце добавляется многоточие.
    /// </summary>
    public string Snippet(int maxLength = 120)
    {
        // A maxLength below 1 throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, 1);

        // Each CR and LF becomes its own space, so "\r\n" first yields two spaces, which the loop
        // below collapses.
        string flattened = Text.Replace('\n', ' ').Replace('\r', ' ').Trim();

        // Сворачиваем подряд идущие пробелы, чтобы текст «фрагмента» выглядел чисто
        while (flattened.Contains("  ", StringComparison.Ordinal))
        {
            // One pass only halves runs of spaces, so the loop repeats until no double space is
            // left.
            flattened = flattened.Replace("  ", " ", StringComparison.Ordinal);
        }

        if (flattened.Length <= maxLength)
        {
            return flattened;
        }

        // The result can be one character longer than maxLength because of the ellipsis. Example:
        // "ab  c\nde" with maxLength 5 flattens to "ab c de", cuts to "ab c " and returns "ab c…".
        return flattened[..maxLength].TrimEnd() + "…";
    }
}
