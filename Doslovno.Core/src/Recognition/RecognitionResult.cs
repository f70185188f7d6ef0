using Doslovno.Core.Geometry;

namespace Doslovno.Core.Recognition;

/// <summary>
/// Результат распознавания изображения. Порядок строк — порядок чтения, как отдал
/// движок.
/// </summary>
public sealed class RecognitionResult
{
    /// <summary>Пустой результат: без строк и без имени движка.</summary>
    public static readonly RecognitionResult Empty = new([], string.Empty, TimeSpan.Zero);

    public RecognitionResult(
        IReadOnlyList<RecognizedLine> lines,
        string engineName,
        TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(engineName);

        Lines = lines;
        EngineName = engineName;
        Elapsed = elapsed;
    }

    public IReadOnlyList<RecognizedLine> Lines { get; }

    /// <summary>
    /// Имя движка, давшего результат. У <see cref="RecognitionResult.Empty"/> пустое.
    /// </summary>
    public string EngineName { get; }

    /// <summary>
    /// Сколько заняло распознавание.
    /// </summary>
    public TimeSpan Elapsed { get; }

    public IEnumerable<RecognizedWord> AllWords => Lines.SelectMany(l => l.Words);

    /// <summary>
    /// A result whose lines hold only empty words is empty too, not only one without lines.
    /// </summary>
    public bool IsEmpty => Lines.Count == 0 || Lines.All(l => l.IsEmpty);

    /// <summary>Весь текст подряд, строки через перевод строки.</summary>
    public string RawText => string.Join("\n", Lines.Select(l => l.Text));

    /// <summary>
    /// The fold starts from Empty, so no lines gives an empty rect, and each line's own bounds are
    /// unioned in.
    /// </summary>
    public PixelRect Bounds => Lines.Aggregate(PixelRect.Empty, (acc, l) => acc.Union(l.Bounds));

    /// <summary>Средняя уверенность по словам, у которых она есть. <c>-1</c> — ни у одного.</summary>
    public double AverageConfidence
    {
        get
        {
            var confident = AllWords.Where(w => w.HasConfidence).Select(w => w.Confidence).ToList();
            // -1 is a sentinel meaning no word had a confidence. It must not be averaged with real
            // values.
            return confident.Count == 0 ? RecognizedWord.UnknownConfidence : confident.Average();
        }
    }

    public int WordCount => AllWords.Count(w => !w.IsEmpty);

    /// <summary>
    /// This sums word lengths only, so the spaces and newlines that RawText adds are not counted.
    /// </summary>
    public int CharCount => AllWords.Sum(w => w.Text.Length);
}
