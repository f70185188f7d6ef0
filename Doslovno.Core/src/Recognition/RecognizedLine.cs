using Doslovno.Core.Geometry;

namespace Doslovno.Core.Recognition;

/// <summary>
/// Одна строка распознанного текста — слова в порядке чтения, слева направо.
/// </summary>
public sealed class RecognizedLine
{
    public RecognizedLine(IReadOnlyList<RecognizedWord> words)
    {
        ArgumentNullException.ThrowIfNull(words);
        Words = words;
    }

    public IReadOnlyList<RecognizedWord> Words { get; }

    /// <summary>Текст строки — слова через пробел.</summary>
    public string Text => string.Join(' ', Words.Select(w => w.Text));

    /// <summary>Бокс строки — объединение боксов слов. У строки без боксов слов пуст.</summary>
    public PixelRect Bounds => Words.Aggregate(PixelRect.Empty, (acc, w) => acc.Union(w.Bounds));

    /// <summary>Средняя уверенность по словам с известной уверенностью; <c>-1</c>, когда ни у одного слова ее нет.</summary>
    public double AverageConfidence
    {
        get
        {
            // Words without confidence are skipped rather than counted as zero. E.g. 0.8, 0.6 and
            // one unknown give 0.7.
            var confident = Words.Where(w => w.HasConfidence).Select(w => w.Confidence).ToList();
            return confident.Count == 0 ? RecognizedWord.UnknownConfidence : confident.Average();
        }
    }

    /// <summary>
    /// A line of all-empty words is empty, which in turn lets RecognitionResult.IsEmpty treat it as
    /// blank.
    /// </summary>
    public bool IsEmpty => Words.Count == 0 || Words.All(w => w.IsEmpty);

    public override string ToString() => Text;
}
