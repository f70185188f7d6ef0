/*
 * Tests for the text layer, each calling a static entry point with fixed input and comparing
 * against an exact expected string or enum. TextPostProcessor cleans raw recognized text in two
 * layout modes. EntityExtractor finds URLs, emails, IP addresses, phones, dates and numbers, along
 * with their offsets into the input. TableBuilder turns word boxes into tab-separated columns.
 * LanguageDetector classifies text by counts of Cyrillic and Latin letters.
 */
using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;
using Doslovno.Core.Text;

namespace Doslovno.Tests.Core;

public class TextPostProcessorTests
{
    [Fact]
    public void Process_AsOnScreen_CleansLinesAndKeepsLayout()
    {
        // The input mixes a doubled space, a trailing space before CRLF, a word split by a hyphen,
        // a zero-width space and four line breaks in a row. The expected output shows the spaces
        // collapsed and trimmed, the word joined, the zero-width character dropped and the blank
        // run reduced to one empty line.
        var raw = "Первая  строка \r\nконтин-\nуираної\u200B\n\n\n\nконец";

        var text = TextPostProcessor.Process(raw, TextLayoutMode.AsOnScreen);

        Assert.Equal("Первая строка\nконтинуираної\n\nконец", text);
    }

    /// <summary>
    /// A hyphen at a line end joins two letter runs only when a lowercase letter follows, even with
    /// spaces around the break, and joins chain across several lines. A capital after the break, a
    /// hyphen after a space and a digit, or a digit after the break all leave the hyphen and
    /// newline in place.
    /// </summary>
    [Theory]
    [InlineData("сло-\nво", "слово")]
    [InlineData("сло- \n  во", "слово")]
    [InlineData("a-\nb-\nc", "abc")]
    [InlineData("Москва-\nРека", "Москва-\nРека")]
    [InlineData("4 -\nкратен", "4 -\nкратен")]
    [InlineData("сло-\n5 штук", "сло-\n5 штук")]
    public void Process_JoinsOnlyWordsSplitByHyphen(string raw, string expected)
    {
        Assert.Equal(expected, TextPostProcessor.Process(raw, TextLayoutMode.AsOnScreen));
    }

    [Fact]
    public void Process_SoftHyphenJoinsEvenBeforeCapitalAndIsRemoved()
    {
        var text = TextPostProcessor.Process("Сло\u00AD\nВо и при\u00ADмер", TextLayoutMode.AsOnScreen);

        Assert.Equal("СлоВо и пример", text);
    }

    /// <summary>
    /// In Continuous mode a single line break becomes a space, while a blank line still separates
    /// paragraphs. Leading and trailing breaks are dropped, and a run of blank lines shrinks to
    /// one.
    /// </summary>
    [Theory]
    [InlineData("первая строка\nвторая  строка\n\nновый абзац", "первая строка вторая строка\n\nновый абзац")]
    [InlineData("\nабзац\n\n\n\nещё\n", "абзац\n\nещё")]
    public void Process_Continuous_JoinsLinesAndKeepsParagraphs(string raw, string expected)
    {
        Assert.Equal(expected, TextPostProcessor.Process(raw, TextLayoutMode.Continuous));
    }

    [Fact]
    public void Process_CollapsesRunsOfBlankLinesToOne()
    {
        // Lines holding only a space or a tab count as blank, so the three lines between "a" and
        // "b" come out as a single blank line.
        Assert.Equal("a\n\nb", TextPostProcessor.Process("a\n \n\t\n\nb", TextLayoutMode.AsOnScreen));
    }

    [Fact]
    public void Process_WithNoOptions_OnlyNormalizesLineEndings()
    {
        // TextCleanupOptions.None turns off every cleanup step except changing CRLF to LF. The
        // hyphen break, double space, zero-width space and trailing blank lines all stay
        // untouched.
        var text = TextPostProcessor.Process("сло-\r\nво  \u200B\n\n\n", TextLayoutMode.AsOnScreen, TextCleanupOptions.None);

        Assert.Equal("сло-\nво  \u200B\n\n\n", text);
    }

    [Fact]
    public void Process_NonBreakingSpacesBecomePlainSpaces()
    {
        // U+00A0 and U+202F each become a plain space, and adjacent ones collapse, so the pair
        // before the currency sign yields one space.
        Assert.Equal("1 000 ₽", TextPostProcessor.Process("1\u00A0000\u202F\u00A0₽", TextLayoutMode.AsOnScreen));
    }

    [Fact]
    public void ToSingleLine_FlattensBreaksAndSpaces()
    {
        // Every run of line breaks, tabs and spaces becomes a single space, and both ends are
        // trimmed.
        Assert.Equal("a b c", TextPostProcessor.ToSingleLine(" a\r\n  b\n\tc "));
    }
}

public class EntityExtractorTests
{
    /// <summary>
    /// Each case holds exactly one entity, and Start and Length must point back at the value in the
    /// original text. Trailing sentence punctuation is left out of URLs and dates, while balanced
    /// parentheses inside a URL stay. A number keeps its group spaces, decimal comma and currency
    /// sign.
    /// </summary>
    [Theory]
    [InlineData("Сайт: https://example.com/path.", EntityKind.Url, "https://example.com/path")]
    [InlineData("(см. https://ru.wikipedia.org/wiki/Foo_(bar))", EntityKind.Url, "https://ru.wikipedia.org/wiki/Foo_(bar)")]
    [InlineData("пишите на ivan.petrov@mail.ru, ответим", EntityKind.Email, "ivan.petrov@mail.ru")]
    [InlineData("сервер 192.168.0.1 недоступен", EntityKind.IpAddress, "192.168.0.1")]
    [InlineData("звоните +7 (912) 345-67-89", EntityKind.Phone, "+7 (912) 345-67-89")]
    [InlineData("срок 29.02.2024, позже", EntityKind.Date, "29.02.2024")]
    [InlineData("Срок — 29.02.2024.", EntityKind.Date, "29.02.2024")]
    [InlineData("срок 2024-02-29", EntityKind.Date, "2024-02-29")]
    [InlineData("итого 1 250 000,50 ₽", EntityKind.Number, "1 250 000,50 ₽")]
    public void Extract_FindsEachKind(string text, EntityKind kind, string value)
    {
        var entity = Assert.Single(EntityExtractor.Extract(text));

        Assert.Equal(kind, entity.Kind);
        Assert.Equal(value, entity.Value);
        Assert.Equal(value, text.Substring(entity.Start, entity.Length));
    }

    /// <summary>
    /// When matches overlap, only one entity survives. A URL wins over the IP address and date
    /// inside it, an email wins over the IP address in its domain, and a phone wins over its digit
    /// groups.
    /// </summary>
    [Theory]
    [InlineData("см. http://10.0.0.1/2024-05-12/42", EntityKind.Url)]
    [InlineData("a@10.0.0.1.ru", EntityKind.Email)]
    [InlineData("+7 912 345 67 89", EntityKind.Phone)]
    public void Extract_OverlapGoesToTheEarlierKind(string text, EntityKind kind)
    {
        Assert.Equal(kind, Assert.Single(EntityExtractor.Extract(text)).Kind);
    }

    /// <summary>
    /// The second argument limits extraction to dates. A day past the end of the month, month 13,
    /// mixed separators and the year 1899 are all rejected.
    /// </summary>
    [Theory]
    [InlineData("31.02.2024")]
    [InlineData("2024-13-01")]
    [InlineData("12.05/2024")]
    [InlineData("01.01.1899")]
    public void Extract_RejectsImpossibleDates(string text)
    {
        Assert.Empty(EntityExtractor.Extract(text, EntityKind.Date));
    }

    [Fact]
    public void Extract_ReturnsEntitiesInTextOrder()
    {
        // Results are ordered by position in the text, not by kind, so the phone, date and www URL
        // come back in the order they appear.
        var entities = EntityExtractor.Extract("звоните 8 912 345 67 89 до 01.06.2025, сайт www.example.ru");

        Assert.Equal([EntityKind.Phone, EntityKind.Date, EntityKind.Url], entities.Select(e => e.Kind));
    }

    [Fact]
    public void ExtractDistinct_KeepsFirstOfEachValue()
    {
        // Duplicates are matched by value and the first occurrence wins, so the second "5" is
        // dropped and the one kept starts at offset 0.
        var entities = EntityExtractor.ExtractDistinct("5 и 7, снова 5");

        Assert.Equal(["5", "7"], entities.Select(e => e.Value));
        Assert.Equal(0, entities[0].Start);
    }
}

public class TableBuilderTests
{
    /// <summary>
    /// Builds a 20-pixel-high box from the given left and right edges with confidence 90, so only
    /// horizontal gaps vary between words.
    /// </summary>
    private static RecognizedWord Word(string text, int left, int right) =>
        new(text, PixelRect.FromBounds(left, 0, right, 20), 90, TextLanguage.Unknown);

    private static RecognizedLine Line(params RecognizedWord[] words) => new(words);

    [Fact]
    public void ToTsv_SplitsColumnsAtWideGaps()
    {
        // The 150- and 120-pixel gaps split columns, while the 5-pixel gap keeps "Красное яблоко"
        // together. The empty line produces no row, and the lone "25" at x 200 falls in the second
        // column, hence its leading tab.
        var result = new RecognitionResult(
        [
            Line(Word("Товар", 0, 50), Word("Цена", 200, 240)),
            Line(Word("Красное", 0, 40), Word("яблоко", 45, 80), Word("10", 200, 220)),
            Line(),
            Line(Word("25", 200, 220)),
        ], "test", TimeSpan.Zero);

        Assert.Equal("Товар\tЦена\nКрасное яблоко\t10\n\t25", TableBuilder.ToTsv(result));
        Assert.Equal(2, TableBuilder.CountColumns(result.Lines));
    }

    [Fact]
    public void ToTsv_NarrowGapsStayInOneColumnAndTabsInWordsBecomeSpaces()
    {
        // A 25-pixel gap is too narrow to start a column. A tab inside a word becomes a space, so
        // it cannot create a false column.
        var lines = new[] { Line(Word("a\tb", 0, 20), Word("c", 45, 60)) };

        Assert.Equal("a b c", TableBuilder.ToTsv(lines));
        Assert.Equal(1, TableBuilder.CountColumns(lines));
    }

    [Fact]
    public void ToTsv_NoWordsGivesEmptyTable()
    {
        // With no words the table is an empty string, and an empty line counts as zero columns.
        Assert.Equal(string.Empty, TableBuilder.ToTsv(RecognitionResult.Empty));
        Assert.Equal(0, TableBuilder.CountColumns([Line()]));
    }
}

public class LanguageDetectorTests
{
    /// <summary>
    /// Only letters count, so digits with punctuation, and null, give Unknown. One Latin word
    /// inside Russian text stays Russian, and the two-and-two tie "аб ab" resolves to Russian.
    /// </summary>
    [Theory]
    [InlineData("Привет, мир", TextLanguage.Russian)]
    [InlineData("Hello, world", TextLanguage.English)]
    [InlineData("Привет world", TextLanguage.Mixed)]
    [InlineData("Это текст про OK", TextLanguage.Russian)]
    [InlineData("аб ab", TextLanguage.Russian)]
    [InlineData("12345 !?", TextLanguage.Unknown)]
    [InlineData(null, TextLanguage.Unknown)]
    public void Detect_ClassifiesByLetterCounts(string? text, TextLanguage expected)
    {
        Assert.Equal(expected, LanguageDetector.Detect(text));
    }

    [Theory]
    [InlineData(95, 5, TextLanguage.Russian)]
    [InlineData(80, 20, TextLanguage.Mixed)]
    public void Detect_DominanceThresholdDecidesMixed(int cyrillic, int latin, TextLanguage expected)
    {
        Assert.Equal(expected, LanguageDetector.Detect(new string('ж', cyrillic) + " " + new string('q', latin)));
    }

    [Fact]
    public void Detect_ResultSumsLettersOverAllWords()
    {
        // Letters are summed over every word of every line. Five Latin and three Cyrillic letters
        // give no dominant script, hence Mixed.
        var result = new RecognitionResult(
        [
            new RecognizedLine([new RecognizedWord("Hello", PixelRect.Empty, 90, TextLanguage.English)]),
            new RecognizedLine([new RecognizedWord("мир", PixelRect.Empty, 90, TextLanguage.Russian)]),
        ], "test", TimeSpan.Zero);

        Assert.Equal(TextLanguage.Mixed, LanguageDetector.Detect(result));
    }
}
