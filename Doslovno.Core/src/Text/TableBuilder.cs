using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;

namespace Doslovno.Core.Text;

/// <summary>
/// Converts lines and words from the recognition result into a tab-separated table (TSV).
/// Column boundaries are found automatically as large gaps between words along the X axis.
/// </summary>
public static class TableBuilder
{
    /// <summary>
    /// A gap between two words is treated as a column boundary when it is at least this many
    /// times larger than the line height.
    /// </summary>
    public const double MinGapToHeightRatio = 1.5;

    /// <summary>Lower bound of the column gap threshold in pixels (for lines without height).</summary>
    public const int MinGapPixels = 8;

    /// <summary>
    /// Builds a TSV table from the recognized lines: words in a line past a column boundary
    /// get a TAB before them; column boundaries are detected automatically.
    /// </summary>
    public static string ToTsv(RecognitionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return ToTsv(result.Lines);
    }

    /// <summary>Builds a TSV table from the given lines.</summary>
    public static string ToTsv(IReadOnlyList<RecognizedLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // Empty lines are dropped entirely, so the output has no blank rows.
        var usedLines = lines.Where(l => !l.IsEmpty).ToList();
        if (usedLines.Count == 0)
        {
            return string.Empty;
        }

        // One set of boundaries serves every row, so a column keeps the same index across lines.
        var boundaries = DetectColumnBoundaries(usedLines);

        var text = new System.Text.StringBuilder();
        for (int i = 0; i < usedLines.Count; i++)
        {
            if (i > 0)
            {
                text.Append('\n');
            }

            text.Append(BuildRow(usedLines[i], boundaries));
        }

        return text.ToString();
    }

    /// <summary>
    /// Number of columns that <see cref="ToTsv(IReadOnlyList{RecognizedLine})"/> would produce
    /// for these lines (boundary count + 1); 0 for lines without words.
    /// </summary>
    public static int CountColumns(IReadOnlyList<RecognizedLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // Same filtering as ToTsv, so the count matches the tabs it writes.
        if (lines.All(static l => l.IsEmpty))
        {
            return 0;
        }

        return DetectColumnBoundaries(lines.Where(static l => !l.IsEmpty).ToList()).Count + 1;
    }

    /// <summary>
    /// X coordinates of column boundaries based on the profile of gaps between words across all
    /// lines: gaps are measured as intervals in pixel space (a union across lines), and a
    /// boundary is placed in the middle of each gap that is large enough.
    /// </summary>
    private static List<int> DetectColumnBoundaries(List<RecognizedLine> lines)
    {
        var words = lines.SelectMany(static l => l.Words).Where(static w => !w.IsEmpty && !w.Bounds.IsEmpty).ToList();
        if (words.Count < 2)
        {
            return new List<int>();
        }

        int minGap = ComputeMinGap(words);
        // Word spans from all lines are merged along X; a gap counts only when no word on any line
        // covers it.
        var intervals = words
            .Select(static w => (Left: w.Bounds.Left, Right: w.Bounds.Right))
            .OrderBy(static i => i.Left)
            .ToList();

        var boundaries = new List<int>();
        // Tracks the rightmost edge seen so far, so a long word hides shorter words that start
        // inside it.
        int runningRight = intervals[0].Right;
        for (int i = 1; i < intervals.Count; i++)
        {
            int gapStart = runningRight;
            int gapEnd = intervals[i].Left;
            // Overlapping words give a negative gap, which never reaches minGap.
            int gapSize = gapEnd - gapStart;
            if (gapSize >= minGap)
            {
                // Example: gap from x=100 to x=140 puts the boundary at 120.
                boundaries.Add(gapStart + gapSize / 2);
            }

            if (intervals[i].Right > runningRight)
            {
                runningRight = intervals[i].Right;
            }
        }

        return boundaries;
    }

    /// <summary>
    /// Median word height times 1.5, but never under 8 px; e.g. height 20 gives a threshold of 30
    /// px.
    /// </summary>
    private static int ComputeMinGap(List<RecognizedWord> words)
    {
        var heights = words
            .Select(static w => w.Bounds.Height)
            .Where(static h => h > 0)
            .OrderBy(static h => h)
            .ToList();

        if (heights.Count == 0)
        {
            return MinGapPixels;
        }

        // Upper median for an even count, because of integer division.
        int medianHeight = heights[heights.Count / 2];
        return Math.Max(MinGapPixels, (int)Math.Round(medianHeight * MinGapToHeightRatio));
    }

    private static string BuildRow(RecognizedLine line, List<int> boundaries)
    {
        var columns = new List<string>[boundaries.Count + 1];
        for (int i = 0; i < columns.Length; i++)
        {
            columns[i] = new List<string>();
        }

        foreach (var word in line.Words)
        {
            if (word.IsEmpty)
            {
                continue;
            }

            int columnIndex = ColumnIndexOf(word.Bounds, boundaries);
            columns[columnIndex].Add(Sanitize(word.Text));
        }

        // Every row has the same number of tab-separated cells; empty columns give consecutive
        // tabs.
        return string.Join('\t', columns.Select(static c => string.Join(' ', c)));
    }

    private static int ColumnIndexOf(PixelRect bounds, List<int> boundaries)
    {
        // A word centered exactly on a boundary goes to the right column.
        int center = bounds.CenterX;
        int index = 0;
        while (index < boundaries.Count && center >= boundaries[index])
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Tabs and line breaks inside a word would break the TSV layout, so they become spaces.
    /// </summary>
    private static string Sanitize(string text)
    {
        return text.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }
}
