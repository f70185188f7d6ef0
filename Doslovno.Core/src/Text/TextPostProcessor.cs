using System.Text;
using Doslovno.Core.Recognition;

namespace Doslovno.Core.Text;

/// <summary>
/// Post-processing of OCR'd (Tesseract) text, index by index — no dictionary, no
/// network, zero dependencies. Each function is isolated and individually
/// verifiable.
///
/// Pipeline order (<see cref="Process"/>): CRLF→LF, NBSP→space, invisible chars,
/// trim ends, join hyphenated, mode-dependent reflow, CollapseSpaces,
/// CollapseBlankLines.
/// </summary>
public static class TextPostProcessor
{
    /// <summary>
    /// Removed after hyphen joining only when RemoveInvisibleCharacters is on, so a soft hyphen at
    /// a line end still counts as a join point.
    /// </summary>
    private const char SoftHyphen = '\u00AD';
    private const char NonBreakingSpace = '\u00A0';
    private const char NarrowNoBreakSpace = '\u202F';

    /// <summary>Zero-width / BOM characters that only create noise.</summary>
    private static readonly char[] InvisibleChars =
    [
        '\u200B', // zero width space
        '\u200C', // zero width non-joiner
        '\u200D', // zero width joiner
        '\u2060', // word joiner
        '\uFEFF', // BOM / zero width no-break space
        '\u200E', // LRM
        '\u200F', // RLM
    ];

    /// <summary>
    /// Full pipeline. <paramref name="options"/> null → <see cref="TextCleanupOptions.Default"/>
    /// (everything on). Any mode but <c>TextLayoutMode.Continuous</c> keeps the lines as they are.
    /// </summary>
    public static string Process(string? text, TextLayoutMode mode, TextCleanupOptions? options = null)
    {
        // Null and empty input both give an empty string before any option is read.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        options ??= TextCleanupOptions.Default;

        // Always runs, whatever the options say, because every later step splits on '\n' alone and
        // a leftover '\r' would stay glued to the line.
        string result = NormalizeLineEndings(text);

        if (options.NormalizeNonBreakingSpaces)
        {
            result = NormalizeSpaces(result);
        }

        if (options.RemoveInvisibleCharacters)
        {
            result = RemoveInvisible(result);
        }

        // Trailing spaces must go before joining, or "сло- " would not end in '-' once TryJoin
        // reads the line.
        if (options.TrimLines)
        {
            result = TrimLineEnds(result);
        }

        if (options.JoinHyphenatedWords)
        {
            result = JoinHyphenated(result);
        }

        // Soft hyphens left over after joining are invisible in nearly all
        // fonts — drop them as part of invisible-character cleanup.
        if (options.RemoveInvisibleCharacters)
        {
            // Runs after JoinHyphenated on purpose, since the soft hyphen is the signal that lets
            // a capitalized continuation be joined.
            result = result.Replace(SoftHyphen.ToString(), string.Empty, StringComparison.Ordinal);
        }

        // Anything that's not explicitly Continuous keeps the lines as they are.
        if (mode == TextLayoutMode.Continuous)
        {
            result = CollapseToContinuous(result);
        }

        // Runs after CollapseToContinuous so that lines fused into one
        // paragraph are covered as well.
        if (options.CollapseSpaces)
        {
            result = CollapseRepeatedSpaces(result);
        }

        if (options.CollapseBlankLines)
        {
            result = CollapseBlankLines(result);
        }

        if (options.TrimLines)
        {
            // Removes only '\n' at the ends, so a paragraph break CollapseToContinuous emits for a
            // leading or trailing blank line does not survive.
            result = result.Trim('\n');
        }

        return result;
    }

    /// <summary>Convenience overload running cleanup on <c>RawText</c>.</summary>
    public static string Process(RecognitionResult result, TextLayoutMode mode, TextCleanupOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        return Process(result.RawText, mode, options);
    }

    public static string NormalizeLineEndings(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // "\r\n" must be replaced before lone '\r', or "a\r\nb" would become "a\n\nb" with a
        // spurious blank line.
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    public static string NormalizeSpaces(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.Replace(NonBreakingSpace, ' ').Replace(NarrowNoBreakSpace, ' ');
    }

    public static string RemoveInvisible(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Fast path: avoid the StringBuilder/allocation entirely when the text
        // has nothing to strip, which is the common case.
        if (text.AsSpan().IndexOfAny(InvisibleChars) < 0)
        {
            return text;
        }

        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (Array.IndexOf(InvisibleChars, c) < 0)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    public static string TrimLineEnds(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Only the end of each line is trimmed, so leading indentation stays for
            // CollapseRepeatedSpaces to preserve.
            lines[i] = lines[i].TrimEnd();
        }

        return string.Join('\n', lines);
    }

    /// <summary>
    /// Joins a word split by a hyphen/soft-hyphen across a line break:
    /// "контин-\nуираної" → "континуираної" only when the hyphen directly
    /// follows a letter, really is at the end of its line, and the next line
    /// continues with a letter — lowercase for a plain hyphen, any case for a
    /// soft hyphen. This protects legitimately hyphenated compounds and lone
    /// dashes that span a break.
    /// </summary>
    public static string JoinHyphenated(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string[] lines = text.Split('\n');
        var joined = new List<string>(lines.Length);

        for (int i = 0; i < lines.Length; i++)
        {
            string current = lines[i];

            // Comparing against the last joined entry, not the previous raw line, lets a word
            // split over three lines ("a-", "b-", "c") fold into one.
            if (joined.Count > 0 && TryJoin(joined[^1], current, out string merged))
            {
                joined[^1] = merged;
                continue;
            }

            joined.Add(current);
        }

        return string.Join('\n', joined);
    }

    private static bool TryJoin(string prev, string next, out string joined)
    {
        joined = string.Empty;
        string prevTrimmed = prev.TrimEnd();
        // Needs at least a letter plus the hyphen; a line that is just "-" never joins.
        if (prevTrimmed.Length < 2)
        {
            return false;
        }

        char last = prevTrimmed[^1];
        bool isSoftHyphen = last == SoftHyphen;
        if (!isSoftHyphen && last != '-')
        {
            return false;
        }

        // Must actually be ending a word — "4 - кратен сигнал" (a lone '-' right
        // after a space) must not be joined, or two unrelated lines get fused
        // into one word.
        if (!char.IsLetter(prevTrimmed[^2]))
        {
            return false;
        }

        string nextTrimmed = next.TrimStart();
        if (nextTrimmed.Length == 0)
        {
            return false;
        }

        // Real syllable-wrap hyphens almost always continue into a lowercase
        // letter. A *soft* hyphen ('\u00AD') is explicit evidence that a word
        // IS being split at that break, so it is joined even when the next
        // word is capitalized.
        char firstNextChar = nextTrimmed[0];
        if (!char.IsLetter(firstNextChar))
        {
            return false;
        }

        if (!isSoftHyphen && !char.IsLower(firstNextChar))
        {
            return false;
        }

        // Only the hyphen is dropped; leading spaces of the next line are removed, so "сло-" + "
        // во" gives "слово".
        joined = prevTrimmed[..^1] + nextTrimmed;
        return true;
    }

    /// <summary>
    /// Continuous mode: a blank line = new paragraph (preserved), a single
    /// line break inside a paragraph collapses to a space. Every blank line
    /// emits a paragraph break; repeated ones are left to
    /// <see cref="CollapseBlankLines"/>.
    /// </summary>
    public static string CollapseToContinuous(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string[] lines = text.Split('\n');
        var sb = new StringBuilder(text.Length);
        // Reset by each blank line so the first line of a new paragraph gets no leading space.
        bool wroteLine = false;

        foreach (string rawLine in lines)
        {
            string trimmed = rawLine.Trim();
            bool isBlank = trimmed.Length == 0;

            if (isBlank)
            {
                // Emit a blank line so paragraphs stay visually separated in
                // the final string.
                sb.Append('\n').Append('\n');
                wroteLine = false;
                continue;
            }

            if (wroteLine)
            {
                sb.Append(' ');
            }

            sb.Append(trimmed);
            wroteLine = true;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Collapses runs of spaces/tabs inside a line to a single space, per line,
    /// preserving the line's own leading indentation untouched.
    /// </summary>
    public static string CollapseRepeatedSpaces(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string[] lines = text.Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            int indentLength = 0;
            // Only spaces count as indentation here; a leading tab falls into the collapsed part
            // and becomes a single space.
            while (indentLength < line.Length && line[indentLength] == ' ')
            {
                indentLength++;
            }

            // An all-space line is left as it is rather than reduced to one space.
            if (indentLength == line.Length)
            {
                lines[i] = line;
                continue;
            }

            string indent = line[..indentLength];
            string rest = line[indentLength..];
            var sb = new StringBuilder(rest.Length);
            bool lastWasSpace = false;

            foreach (char c in rest)
            {
                bool isHorizontalWs = c == ' ' || c == '\t';
                if (isHorizontalWs && lastWasSpace)
                {
                    continue;
                }

                // Tabs are turned into spaces, so "a\t\tb" becomes "a b".
                sb.Append(isHorizontalWs ? ' ' : c);
                lastWasSpace = isHorizontalWs;
            }

            lines[i] = indent + sb;
        }

        return string.Join('\n', lines);
    }

    /// <summary>Max one empty line in a row.</summary>
    public static string CollapseBlankLines(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string[] lines = text.Split('\n');
        var result = new List<string>(lines.Length);
        int consecutiveBlanks = 0;

        foreach (string rawLine in lines)
        {
            // A line of only whitespace counts as blank and is written back as an empty string,
            // not with its spaces.
            bool isBlank = rawLine.Trim().Length == 0;
            if (isBlank)
            {
                consecutiveBlanks++;
                // The first blank of a run is kept and the rest dropped: "a\n\n\n\nb" becomes
                // "a\n\nb".
                if (consecutiveBlanks <= 1)
                {
                    result.Add(string.Empty);
                }

                continue;
            }

            consecutiveBlanks = 0;
            result.Add(rawLine);
        }

        return string.Join('\n', result);
    }

    /// <summary>Single-line convenience for e.g. a tooltip preview.</summary>
    public static string ToSingleLine(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Every line break becomes a space before collapsing, so "a\r\n  b" turns into "a b".
        string flat = NormalizeLineEndings(text).Replace('\n', ' ');
        return CollapseRepeatedSpaces(flat).Trim();
    }
}
