using System.Text;

namespace Doslovno.Ocr.Quality;

/// <summary>
/// Доля ошибок на уровне символов: расстояние Левенштейна между эталоном и распознанным
/// текстом, делённое на длину эталона. Это международный стандарт оценки OCR.
/// </summary>
public static class CharacterErrorRate
{
    /// <summary>
    /// Коэффициент CER: 0 — полное совпадение, 1 — всё распознано неверно. Может
    /// превышать 1, если распознанный текст длиннее эталона в два и более раза.
    /// </summary>
    /// <param name="expected">Эталонная разметка.</param>
    /// <param name="actual">Результат распознавания.</param>
    public static double Compute(string expected, string actual)
    {
        // Both sides are normalized first, so whitespace differences never count as edits and the
        // length used as the divisor is the normalized one.
        string reference = Normalize(expected);
        string hypothesis = Normalize(actual);

        // An empty reference would divide by zero, so the rate is fixed at 0 for two empty texts
        // and 1 otherwise, whatever the length of the recognized text.
        if (reference.Length == 0)
        {
            // Эталон пуст — любой распознанный текст считается ошибкой.
            return hypothesis.Length == 0 ? 0 : 1;
        }

        int distance = LevenshteinDistance(reference, hypothesis);
        // Example: reference "кот" against "кит" gives distance 1 over length 3, about 0.33.
        // Insertions can push the value above 1.
        return (double)distance / reference.Length;
    }

    /// <summary>Коэффициент CER в процентах (0–100).</summary>
    public static double ComputePercent(string expected, string actual) =>
        Compute(expected, actual) * 100d;

    /// <summary>Расстояние Левенштейна в символах (количество правок вставки, удаления, замены).</summary>
    public static int Distance(string expected, string actual) =>
        LevenshteinDistance(Normalize(expected), Normalize(actual));

    /// <summary>
    /// Нормализует текст перед сравнением: схлопывает любой блок пробельных символов
    /// в один пробел и обрезает края. Распознавание склеивает слова по-разному
    /// (пробел, таб, перенос строки), и это не должно считаться ошибкой.
    /// </summary>
    public static string Normalize(string? text)
    {
        // Null, empty and whitespace-only input all normalize to an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        StringBuilder builder = new(text.Length);
        bool pendingSpace = false;

        foreach (char ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Leading whitespace is dropped, and each run of whitespace adds at most one
                // space, so "  a \t\n b " becomes "a b".
                if (!pendingSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                pendingSpace = true;
                continue;
            }

            builder.Append(ch);
            pendingSpace = false;
        }

        // At most one trailing space can remain, because a run never adds more than one.
        if (builder.Length > 0 && builder[^1] == ' ')
        {
            builder.Length--;
        }

        return builder.ToString();
    }

    private static int LevenshteinDistance(string reference, string hypothesis)
    {
        if (reference.Length == 0)
        {
            return hypothesis.Length;
        }

        if (hypothesis.Length == 0)
        {
            return reference.Length;
        }

        // Две строки памяти вместо полной матрицы: O(n), а не O(n·m).
        if (hypothesis.Length > reference.Length)
        {
            (reference, hypothesis) = (hypothesis, reference);
        }

        int[] previous = new int[hypothesis.Length + 1];
        int[] current = new int[hypothesis.Length + 1];

        for (int j = 0; j <= hypothesis.Length; j++)
        {
            previous[j] = j;
        }

        // Each pass fills the row for one more reference character from the previous row. The swap
        // at the end turns the row just filled into "previous".
        for (int i = 1; i <= reference.Length; i++)
        {
            current[0] = i;

            for (int j = 1; j <= hypothesis.Length; j++)
            {
                int substitution = previous[j - 1] + (reference[i - 1] == hypothesis[j - 1] ? 0 : 1);
                int deletion = previous[j] + 1;
                int insertion = current[j - 1] + 1;
                current[j] = Math.Min(substitution, Math.Min(deletion, insertion));
            }

            (previous, current) = (current, previous);
        }

        // After the last swap, "previous" holds the final row, so its last cell is the full
        // distance.
        return previous[hypothesis.Length];
    }
}
