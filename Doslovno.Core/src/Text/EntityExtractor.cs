/*
 * Finds URLs, e-mail addresses, IPv4 addresses, phone numbers, dates and numbers in free text and
 * returns them as non-overlapping spans ordered by start index. Extract runs one matcher per kind
 * in the order of Priority. A candidate is kept only if it intersects no span accepted so far, so
 * an earlier kind wins a contested range. The URL matcher trims regex hits and the date matcher
 * validates them, while ExtractDistinct and the kind filter both work on the resolved output of
 * Extract.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Doslovno.Core.Text;

public static partial class EntityExtractor
{
    /// <summary>
    /// The order decides which kind keeps a range when matches of two kinds overlap, because the
    /// first kind to claim a range keeps it.
    /// </summary>
    private static readonly EntityKind[] Priority = new EntityKind[]
    {
        EntityKind.Url,
        EntityKind.Email,
        EntityKind.IpAddress,
        EntityKind.Phone,
        EntityKind.Date,
        EntityKind.Number
    };

    /// <summary>
    /// These characters are stripped from the end of a URL match so that punctuation following a
    /// link in a sentence is not absorbed into it.
    /// </summary>
    private static readonly char[] UrlTrailingPunctuation = new char[]
    {
        '.', ',', ';', ':', '!', '?', ')', ']', '»', '"', '\'', '—'
    };

    public static IReadOnlyList<ExtractedEntity> Extract(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<ExtractedEntity>();
        }

        var accepted = new List<ExtractedEntity>();
        foreach (var kind in Priority)
        {
            foreach (var candidate in Match(kind, text!))
            {
                // Under the half-open overlap rule a zero-length candidate would never intersect
                // anything and would always be accepted, so it is skipped here.
                if (candidate.Length <= 0)
                {
                    continue;
                }

                bool intersects = false;
                // A later kind loses its range if it touches any accepted span, even partially.
                foreach (var existing in accepted)
                {
                    if (existing.OverlapsWith(candidate))
                    {
                        intersects = true;
                        break;
                    }
                }

                if (!intersects)
                {
                    accepted.Add(candidate);
                }
            }
        }

        // Spans were collected kind by kind, so this sort restores text order; they are non-empty
        // and non-overlapping, so no two share a start.
        accepted.Sort(static (a, b) => a.Start.CompareTo(b.Start));
        return accepted;
    }

    /// <summary>
    /// Keeps the first occurrence in text order of each (kind, value) pair, and values compare
    /// ordinally, so "10 руб" and "10 РУБ" count as different.
    /// </summary>
    public static IReadOnlyList<ExtractedEntity> ExtractDistinct(string? text)
    {
        var seen = new HashSet<(EntityKind Kind, string Value)>();
        var result = new List<ExtractedEntity>();
        foreach (var entity in Extract(text))
        {
            if (seen.Add((entity.Kind, entity.Value)))
            {
                result.Add(entity);
            }
        }

        return result;
    }

    public static IReadOnlyList<ExtractedEntity> Extract(string? text, EntityKind kind)
    {
        // The filter runs after overlaps are resolved, so a span that lost to a higher-priority
        // kind is not returned even if it matches the requested kind by itself.
        return Extract(text).Where(e => e.Kind == kind).ToList();
    }

    private static IEnumerable<ExtractedEntity> Match(EntityKind kind, string text)
    {
        switch (kind)
        {
            case EntityKind.Url:
                return MatchUrls(text);
            case EntityKind.Email:
                return MatchRegex(EmailRegex(), text, EntityKind.Email);
            case EntityKind.IpAddress:
                return MatchRegex(IpV4Regex(), text, EntityKind.IpAddress);
            case EntityKind.Phone:
                return MatchRegex(PhoneRegex(), text, EntityKind.Phone);
            case EntityKind.Date:
                return MatchDates(text);
            case EntityKind.Number:
                return MatchNumbers(text);
            default:
                return Array.Empty<ExtractedEntity>();
        }
    }

    private static IEnumerable<ExtractedEntity> MatchRegex(Regex regex, string text, EntityKind kind)
    {
        foreach (Match match in regex.Matches(text))
        {
            yield return new ExtractedEntity(kind, match.Value, match.Index, match.Length);
        }
    }

    private static IEnumerable<ExtractedEntity> MatchUrls(string text)
    {
        foreach (Match match in UrlRegex().Matches(text))
        {
            var trimmed = TrimUrlTail(match.Value);
            if (trimmed.Length == 0)
            {
                continue;
            }

            // Only the tail is trimmed, so the match index still marks the start and the trimmed
            // length gives the end.
            yield return new ExtractedEntity(EntityKind.Url, trimmed, match.Index, trimmed.Length);
        }
    }

    private static string TrimUrlTail(string url)
    {
        var end = url.Length;
        while (end > 0)
        {
            char last = url[end - 1];
            if (Array.IndexOf(UrlTrailingPunctuation, last) < 0)
            {
                break;
            }

            if (last == ')'
                && CountChar(url.Substring(0, end), '(') >= CountChar(url.Substring(0, end), ')'))
            {
                break;
            }

            end--;
        }

        return url.Substring(0, end);
    }

    private static int CountChar(string s, char c)
    {
        int count = 0;
        foreach (var ch in s)
        {
            if (ch == c)
            {
                count++;
            }
        }

        return count;
    }

    private static IEnumerable<ExtractedEntity> MatchDates(string text)
    {
        // The backreference forces the same separator in both places, so 01.02/2024 is rejected.
        // The lookarounds stop a match inside a longer run of digits joined by dots or slashes.
        foreach (Match match in DayFirstDateRegex().Matches(text))
        {
            int day = int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
            int month = int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture);
            int year = NormalizeYear(match.Groups["y"].Value);
            if (!IsPlausibleDate(year, month, day))
            {
                continue;
            }

            yield return new ExtractedEntity(EntityKind.Date, match.Value, match.Index, match.Length);
        }

        foreach (Match match in IsoDateRegex().Matches(text))
        {
            int year = int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture);
            int month = int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture);
            int day = int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
            if (!IsPlausibleDate(year, month, day))
            {
                continue;
            }

            yield return new ExtractedEntity(EntityKind.Date, match.Value, match.Index, match.Length);
        }
    }

    private static int NormalizeYear(string raw)
    {
        var parsed = int.Parse(raw, CultureInfo.InvariantCulture);
        if (raw.Length > 2)
        {
            return parsed;
        }

        // Two-digit years pivot at 68: 69 to 99 become 1969 to 1999, and 00 to 68 become 2000 to
        // 2068. For example, 31.12.99 gives 1999 and 05.03.24 gives 2024.
        return parsed > 68 ? 1900 + parsed : 2000 + parsed;
    }

    private static bool IsPlausibleDate(int year, int month, int day)
    {
        // The year and month checks run first because DaysInMonth throws for a month outside 1 to
        // 12. DaysInMonth then applies leap years, so 29.02.2024 passes and 29.02.2023 is
        // rejected.
        if (year < 1900 || year > 2199)
        {
            return false;
        }

        if (month < 1 || month > 12)
        {
            return false;
        }

        if (day < 1)
        {
            return false;
        }

        return day <= DateTime.DaysInMonth(year, month);
    }

    private static IEnumerable<ExtractedEntity> MatchNumbers(string text)
    {
        return MatchRegex(NumberRegex(), text, EntityKind.Number);
    }

    [GeneratedRegex(@"\b(?:https?://|www\.)[^\s<>""'«»]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?)*\.[A-Za-z]{2,}\b")]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1\d{2}|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d{2}|[1-9]?\d)\b")]
    private static partial Regex IpV4Regex();

    /// <summary>
    /// The first branch matches +7 or 8 followed by ten digits grouped 3-3-2-2, with optional
    /// spaces, hyphens or parentheses. The second branch matches a + with a one-to-three-digit
    /// code, an area group, and one to four further groups of two to four digits.
    /// </summary>
    [GeneratedRegex(@"(?<![\d\w])(?:(?:\+7|8)[\s\-]?\(?\d{3}\)?[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}|\+\d{1,3}[\s\-]?\(?\d{2,4}\)?(?:[\s\-]?\d{2,4}){1,4})(?![\d])")]
    private static partial Regex PhoneRegex();

    [GeneratedRegex(@"(?<![\d.\/])(?<d>\d{1,2})(?<sep>[.\/])(?<m>\d{1,2})\k<sep>(?<y>\d{4}|\d{2})(?!\d|[.\/]\d)")]
    private static partial Regex DayFirstDateRegex();

    [GeneratedRegex(@"(?<![\d-])(?<y>\d{4})-(?<m>\d{2})-(?<d>\d{2})(?![\d-])")]
    private static partial Regex IsoDateRegex();

    /// <summary>
    /// The first alternative matches digits grouped in threes by a space or a no-break space, as in
    /// 1 250 000, and the second matches an ungrouped run. Either may carry a decimal part and a
    /// currency sign or code.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.,\w])\d{1,3}(?:[ \u00A0]\d{3})+(?:[.,]\d+)?(?:[ \u00A0]?(?:₽|\$|€|руб\.|руб|р\.|коп\.|RUB|USD|EUR))?(?![\d\w]|[.,]\d)|(?<![\d.,\w])\d+(?:[.,]\d+)?(?:[ \u00A0]?(?:₽|\$|€|руб\.|руб|р\.|коп\.|RUB|USD|EUR))?(?![\d\w]|[.,]\d)", RegexOptions.IgnoreCase)]
    private static partial Regex NumberRegex();
}
