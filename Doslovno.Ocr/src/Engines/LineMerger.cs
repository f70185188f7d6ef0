using Doslovno.Core.Recognition;
using Doslovno.Core.Text;

namespace Doslovno.Ocr.Engines;

/// <summary>
/// Слияние результатов двух проходов распознавания по строкам. Строки сопоставляются
/// по вертикальному перекрытию, из каждой пары в текст идёт лучшая. Строки, не
/// сопоставившиеся ни с одной парой, тоже попадают в результат.
/// </summary>
public static class LineMerger
{
    /// <summary>Минимальная доля перекрытия по вертикали, чтобы считать строки парными.</summary>
    public const double MinVerticalOverlap = 0.5;

    /// <summary>
    /// Разность качества строк, в пределах которой строки считаются равноценными и
    /// выбор решает число осмысленных символов.
    /// </summary>
    public const double QualityTolerance = 0.05;

    /// <summary>
    /// Штраф качества за долю слов-мусора в строке.
    /// </summary>
    private const double JunkWordPenalty = 0.5;

    /// <summary>
    /// Знаки препинания и спецсимволы, которые наряду с буквами и цифрами считаются
    /// осмысленными символами.
    /// </summary>
    private const string AllowedPunctuation = ".,:;!?…-–—()[]{}<>\"'«»„“”/\\+=*&%#@№$€₽_°§";

    /// <summary>
    /// Одиночные буквы, которые законно встречаются в тексте отдельным словом.
    /// Сравнение регистро-независимое.
    /// </summary>
    private const string AllowedSingleLetters = "аибвкосужяёai";

    /// <summary>Одиночные спецсимволы, законные в тексте интерфейса.</summary>
    private const string AllowedSingleSymbols = "-–—+±№§";

    /// <summary>
    /// Собирает результат из двух проходов. Каждая строка первого прохода, нашедшая пару
    /// во втором, заменяется лучшей из пары; строки без пары добавляются как есть. Итог
    /// упорядочен сверху вниз и слева направо.
    /// </summary>
    /// <param name="primary">Первый проход.</param>
    /// <param name="secondary">Второй проход.</param>
    /// <param name="engineName">Имя движка для <see cref="RecognitionResult.EngineName"/>; по умолчанию берётся от первого прохода.</param>
    /// <param name="elapsed">Затраты времени; если не заданы — сумма затрат переданных проходов.</param>
    /// <param name="minVerticalOverlap">Порог вертикального перекрытия пары, по умолчанию — <see cref="MinVerticalOverlap"/>.</param>
    public static RecognitionResult Merge(
        RecognitionResult primary,
        RecognitionResult secondary,
        string? engineName = null,
        TimeSpan? elapsed = null,
        double minVerticalOverlap = MinVerticalOverlap)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(secondary);

        // Secondary lines are claimed at most once. Without the "used" flags, one line could
        // replace several primary lines and also be appended again below.
        IReadOnlyList<RecognizedLine> candidates = secondary.Lines;
        bool[] used = new bool[candidates.Count];
        List<RecognizedLine> merged = new(primary.Lines.Count + candidates.Count);

        foreach (RecognizedLine line in primary.Lines)
        {
            // Empty primary lines are dropped, not kept.
            if (line.IsEmpty)
            {
                continue;
            }

            // Matching is greedy in primary order, so an earlier primary line can take a candidate
            // that a later one overlaps more.
            int match = FindMatch(line, candidates, used, minVerticalOverlap);

            if (match < 0)
            {
                // Строка найдена только первым проходом — остаётся в результате.
                merged.Add(line);
                continue;
            }

            used[match] = true;
            merged.Add(ChooseBetter(line, candidates[match]));
        }

        // Secondary lines that were never claimed are kept, so text found only by the second pass
        // is not lost.
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!used[i] && !candidates[i].IsEmpty)
            {
                merged.Add(candidates[i]);
            }
        }

        // OrderBy is a stable sort, so lines with equal Top and Left keep their merge order.
        List<RecognizedLine> ordered = merged
            .OrderBy(l => l.Bounds.Top)
            .ThenBy(l => l.Bounds.Left)
            .ToList();

        return new RecognitionResult(
            ordered,
            engineName ?? primary.EngineName,
            elapsed ?? primary.Elapsed + secondary.Elapsed);
    }

    /// <summary>
    /// Лучшая из пары — строка с более высоким качеством (<see cref="LineQuality"/>),
    /// если разница больше <see cref="QualityTolerance"/>; при близком качестве — строка
    /// с большим числом осмысленных символов. Равные оценки оставляют первый проход.
    /// </summary>
    public static RecognizedLine ChooseBetter(RecognizedLine primary, RecognizedLine candidate)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(candidate);

        double primaryQuality = LineQuality(primary);
        double candidateQuality = LineQuality(candidate);

        // Example: 0.93 against 0.90 is within 0.05, so the count of meaningful characters
        // decides. 0.96 against 0.90 picks the candidate.
        if (candidateQuality - primaryQuality > QualityTolerance)
        {
            return candidate;
        }

        if (primaryQuality - candidateQuality > QualityTolerance)
        {
            return primary;
        }

        // A tie keeps the primary line.
        return MeaningfulCharCount(candidate.Text) > MeaningfulCharCount(primary.Text)
            ? candidate
            : primary;
    }

    /// <summary>
    /// Доля осмысленных символов строки с учётом штрафа за долю слов-мусора.
    /// </summary>
    public static double LineQuality(RecognizedLine line) =>
        line is null ? 0 : TextQuality(line.Text);

    /// <summary>Доля осмысленных символов в тексте с учётом штрафа за слова-мусор, 0–1.</summary>
    public static double TextQuality(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        int total = 0;
        int meaningful = 0;

        foreach (char ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            total++;
            if (IsMeaningful(ch))
            {
                meaningful++;
            }
        }

        if (total == 0)
        {
            return 0;
        }

        // Junk words scale the score down: 10 of 10 meaningful characters with 1 junk word out of
        // 4 gives 1 · (1 − 0.5 · 0.25) = 0.875.
        string[] words = SplitWords(text);
        int junk = words.Count(IsJunkWord);
        double junkRatio = words.Length == 0 ? 0 : (double)junk / words.Length;

        // With the penalty at 0.5, a line made entirely of junk words still scores up to half its
        // meaningful share.
        return Math.Clamp((double)meaningful / total * (1 - JunkWordPenalty * junkRatio), 0, 1);
    }

    /// <summary>Строка разбивается по пробельным символам (пробелы, переносы, табуляции).</summary>
    private static string[] SplitWords(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Слово-мусор: одиночная буква вне <see cref="AllowedSingleLetters"/>, одиночный
    /// символ (не цифра) вне <see cref="AllowedSingleSymbols"/> или слово, в котором
    /// смешаны кириллица и латиница.
    /// </summary>
    private static bool IsJunkWord(string word)
    {
        if (word.Length == 1)
        {
            char ch = word[0];

            // A single digit is never junk.
            if (char.IsDigit(ch))
            {
                return false;
            }

            if (char.IsLetter(ch))
            {
                // Single letters are compared in lower case against the allowed list, so "А" and
                // "а" are treated alike.
                return !AllowedSingleLetters.Contains(char.ToLowerInvariant(ch));
            }

            return !AllowedSingleSymbols.Contains(ch);
        }

        // Words of two or more characters count as junk only when they mix scripts.
        return HasMixedScript(word);
    }

    /// <summary>
    /// В одном слове есть и русские, и латинские буквы — признак шума распознавания.
    /// </summary>
    private static bool HasMixedScript(string word) =>
        LanguageDetector.CyrillicRatio(word) > 0 && LanguageDetector.LatinRatio(word) > 0;

    /// <summary>Число осмысленных непробельных символов в тексте.</summary>
    public static int MeaningfulCharCount(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        int count = 0;
        foreach (char ch in text)
        {
            if (!char.IsWhiteSpace(ch) && IsMeaningful(ch))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Индекс ещё не занятой непустой строки-кандидата, которая пересекается со строкой
    /// и имеет наибольшее вертикальное перекрытие не ниже порога; -1, если такой нет.
    /// </summary>
    private static int FindMatch(
        RecognizedLine line,
        IReadOnlyList<RecognizedLine> candidates,
        bool[] taken,
        double minVerticalOverlap)
    {
        int bestIndex = -1;
        double bestOverlap = 0;

        for (int i = 0; i < candidates.Count; i++)
        {
            if (taken[i])
            {
                continue;
            }

            RecognizedLine candidate = candidates[i];
            if (candidate.IsEmpty)
            {
                continue;
            }

            // Boxes must actually intersect. A high vertical overlap between lines side by side
            // but apart is not enough.
            if (!line.Bounds.IntersectsWith(candidate.Bounds))
            {
                continue;
            }

            double overlap = line.Bounds.VerticalOverlapRatio(candidate.Bounds);
            // A candidate must strictly beat the best overlap so far, so the first of equally good
            // candidates wins.
            if (overlap < minVerticalOverlap || overlap <= bestOverlap)
            {
                continue;
            }

            bestOverlap = overlap;
            bestIndex = i;
        }

        return bestIndex;
    }

    /// <summary>
    /// Осмысленный символ — буква любого алфавита, цифра или символ из
    /// <see cref="AllowedPunctuation"/>.
    /// </summary>
    private static bool IsMeaningful(char ch) =>
        char.IsLetterOrDigit(ch) || AllowedPunctuation.Contains(ch);
}
