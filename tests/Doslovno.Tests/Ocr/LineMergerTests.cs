/*
 * Tests for LineMerger, which combines two recognition passes by pairing their lines and keeping
 * the better line of each pair. Also tests CharacterErrorRate, which measures edit distance
 * against a reference text.
 */
using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;
using Doslovno.Ocr.Engines;
using Doslovno.Ocr.Quality;

namespace Doslovno.Tests.Ocr;

public sealed class LineMergerTests
{
    /// <summary>
    /// Word i starts 60 pixels right of word i-1, and each word is 50×12 at the given y, so lines
    /// at y 0 and y 2 overlap.
    /// </summary>
    private static RecognizedLine Line(string text, int y, int x = 0) =>
        new(text.Split(' ').Select((w, i) =>
            new RecognizedWord(w, new PixelRect(x + i * 60, y, 50, 12), 0.9, TextLanguage.Unknown)).ToList());

    private static RecognitionResult Result(params RecognizedLine[] lines) => new(lines, "Tesseract", TimeSpan.FromMilliseconds(10));

    [Fact]
    public void MergeKeepsTheBetterOfEachPairAndLinesOnlyOnePassFound()
    {
        var primary = Result(Line("Hel~o w^rld", 0), Line("только первый", 40));
        var secondary = Result(Line("Hello world", 2), Line("only second", 20));

        // The lines at y 0 and y 2 pair up, and the clean text wins. Unpaired lines from either
        // pass are kept, ordered by y (20, then 40), and the two 10 ms elapsed times add up to 20
        // ms.
        var merged = LineMerger.Merge(primary, secondary);

        Assert.Equal(["Hello world", "only second", "только первый"], merged.Lines.Select(l => l.Text));
        Assert.Equal(TimeSpan.FromMilliseconds(20), merged.Elapsed);
    }

    [Theory]
    [InlineData("H~~ ^^", "Hi you", "Hi you")]      // better quality wins
    [InlineData("Hello", "Hello world", "Hello world")] // same quality: more meaningful characters
    [InlineData("Hello", "World", "Hello")]          // full tie keeps the first pass
    public void ChooseBetter(string primary, string candidate, string chosen)
    {
        Assert.Equal(chosen, LineMerger.ChooseBetter(Line(primary, 0), Line(candidate, 0)).Text);
    }

    /// <summary>
    /// Whitespace is normalised before comparing, so spacing differences cost nothing, and an empty
    /// reference against "x" gives 1. The rate can exceed 1 when the output is longer: "ab" against
    /// "abcdef" is 4 edits over 2 characters.
    /// </summary>
    [Theory]
    [InlineData("кот", "кит", 1 / 3.0)]
    [InlineData("a  b\n c", " a b c ", 0)]
    [InlineData("", "x", 1)]
    [InlineData(" ", "", 0)]
    [InlineData("ab", "abcdef", 2)]
    public void CharacterErrorRateIsEditsOverNormalisedReferenceLength(string expected, string actual, double rate)
    {
        Assert.Equal(rate, CharacterErrorRate.Compute(expected, actual), 6);
    }
}
