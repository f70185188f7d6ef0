using System.Globalization;
using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;

namespace Doslovno.Core.Diagnostics;

/// <summary>
/// Метрики одного распознавания для журнала: размер области, монитор, движок, время,
/// счётчики и уверенность. Самого текста здесь нет.
/// </summary>
public sealed record CaptureMetrics(
    int RegionWidth,
    int RegionHeight,
    int MonitorIndex,
    string EngineName,
    TimeSpan Elapsed,
    int WordCount,
    int CharCount,
    double AverageConfidence,
    TextLanguage Language)
{
    /// <summary>Снимает метрики с результата; текст результата не копируется.</summary>
    public static CaptureMetrics From(RecognitionResult result, PixelRect region, int monitorIndex, TextLanguage language)
    {
        ArgumentNullException.ThrowIfNull(result);
        return new CaptureMetrics(
            region.Width,
            region.Height,
            monitorIndex,
            result.EngineName,
            result.Elapsed,
            result.WordCount,
            result.CharCount,
            result.AverageConfidence,
            language);
    }

    /// <summary>Строка журнала; уверенность -1 значит, что движок её не дал.</summary>
    public override string ToString() =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"область {RegionWidth}×{RegionHeight}, монитор #{MonitorIndex}, движок {EngineName}, " +
            $"{Elapsed.TotalMilliseconds:0} мс, слов {WordCount}, символов {CharCount}, " +
            $"уверенность {AverageConfidence:0.##}, язык {Language}");
}
