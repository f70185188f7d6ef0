using Doslovno.Core.Recognition;

namespace Doslovno.Core.Text;

/// <summary>
/// Heuristic detection of the text language by Cyrillic and Latin letter distributions.
/// All operations are pure and deterministic.
/// </summary>
public static class LanguageDetector
{
    /// <summary>
    /// Share of letters in the dominant alphabet that must be reached for the text to be
    /// classified as Russian or English instead of <see cref="TextLanguage.Mixed"/>
    /// (e.g. 0.9 = 90% of letters in one alphabet).
    /// </summary>
    public const double DominanceThreshold = 0.9;

    /// <summary>
    /// Minimum letters of the non-dominant alphabet required to call text mixed;
    /// fewer are treated as noise.
    /// </summary>
    public const int MinMinorityLetters = 3;

    /// <summary>Detects the language by Cyrillic and Latin letter counts.</summary>
    public static TextLanguage Detect(string? text)
    {
        // Null or empty text counts no letters and classifies as Unknown.
        var (cyrillic, latin) = CountLetters(text);
        return Classify(cyrillic, latin);
    }

    /// <summary>Detects the general text language by all letters of the recognition result.</summary>
    public static TextLanguage Detect(RecognitionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        int cyrillic = 0;
        int latin = 0;
        // Letters are summed over all words before classifying, so the whole result gets one
        // verdict rather than a vote per word.
        foreach (var word in result.AllWords)
        {
            var (c, l) = CountLetters(word.Text);
            cyrillic += c;
            latin += l;
        }

        return Classify(cyrillic, latin);
    }

    /// <summary>Share of Cyrillic letters among all letters of the text (0 — no letters).</summary>
    public static double CyrillicRatio(string? text)
    {
        var (cyrillic, latin) = CountLetters(text);
        int total = cyrillic + latin;
        return total == 0 ? 0 : (double)cyrillic / total;
    }

    /// <summary>Share of Latin letters among all letters of the text (0 — no letters).</summary>
    public static double LatinRatio(string? text)
    {
        var (cyrillic, latin) = CountLetters(text);
        int total = cyrillic + latin;
        return total == 0 ? 0 : (double)latin / total;
    }

    /// <summary>Alias of <see cref="Detect(string?)"/> for single words.</summary>
    public static TextLanguage DetectWord(string? word) => Detect(word);

    /// <summary>
    /// Example: 95 Cyrillic and 5 Latin letters gives 0.95 ≥ 0.9, so Russian; 80 and 20 gives
    /// Mixed; 50 and 2 gives Russian because 2 is below the noise limit.
    /// </summary>
    private static TextLanguage Classify(int cyrillic, int latin)
    {
        int total = cyrillic + latin;
        if (total == 0)
        {
            return TextLanguage.Unknown;
        }

        int dominant = Math.Max(cyrillic, latin);
        int minority = Math.Min(cyrillic, latin);
        // A tie goes to Russian.
        TextLanguage dominantLanguage = cyrillic >= latin ? TextLanguage.Russian : TextLanguage.English;

        if (minority < MinMinorityLetters)
        {
            return dominantLanguage;
        }

        return (double)dominant / total >= DominanceThreshold ? dominantLanguage : TextLanguage.Mixed;
    }

    private static (int Cyrillic, int Latin) CountLetters(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return (0, 0);
        }

        int cyrillic = 0;
        int latin = 0;
        foreach (char ch in text!)
        {
            // Digits, spaces and punctuation are skipped; letters of other scripts pass this check
            // but are counted in neither alphabet.
            if (!char.IsLetter(ch))
            {
                continue;
            }

            if (IsCyrillic(ch))
            {
                cyrillic++;
            }
            else if (IsLatin(ch))
            {
                latin++;
            }
        }

        return (cyrillic, latin);
    }

    // Full Cyrillic block: basic + Cyrillic Supplement; Ё/ё (U+0401/U+0451) included.
    private static bool IsCyrillic(char ch) => ch >= '\u0400' && ch <= '\u052F';

    /// <summary>
    /// Besides ASCII this takes Latin-1 Supplement and Latin Extended-A/B, so accented letters such
    /// as é count as Latin.
    /// </summary>
    private static bool IsLatin(char ch) =>
        (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '\u00C0' && ch <= '\u024F');
}
