using Doslovno.Core.Geometry;

namespace Doslovno.Core.Recognition;

/// <summary>Одно распознанное OCR слово: его текст, рамка на экране и уверенность распознавания.</summary>
/// <param name="Text">Текст слова — как его распознал движок, без перенормализации.</param>
/// <param name="Bounds">Рамка слова в пиксельных координатах.</param>
/// <param name="Confidence">Уверенность распознавания в шкале <c>0–100</c>;
/// <c>-1</c> — движок уверенности не указал.</param>
/// <param name="Language">Язык этого слова — как его определил движок, без перенормализации.</param>
public readonly record struct RecognizedWord(
    string Text,
    PixelRect Bounds,
    double Confidence,
    TextLanguage Language
)
{
    /// <summary>Значение <see cref="Confidence"/>, которым обозначается «не знаю».</summary>
    public const double UnknownConfidence = -1;

    /// <summary>Пусто ли слово: текста нет или в нём одни пробелы.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);

    /// <summary>Указал ли движок уверенность этого слова.</summary>
    public bool HasConfidence => Confidence >= 0;

    /// <summary>Текст самого слова.</summary>
    public override string ToString() => Text;
}
