/*
 * Tests ClipboardPayloadBuilder, which turns a recognition result, copy settings and an optional
 * captured image into a ClipboardWriteRequest whose kind says what will be written. Text is laid
 * out with the settings' default mode. A requested kind that needs something absent falls back to
 * what exists, or to Nothing.
 */
using Doslovno.Core.Clipboard;
using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;
using Doslovno.Core.Settings;
using Doslovno.Core.Text;

namespace Doslovno.Tests.Services;

public sealed class ClipboardPayloadBuilderTests
{
    private static readonly ClipboardImage Image = new([1, 2, 3], 10, 10);

    private static RecognitionResult TwoLines(string first, string second) => new(
        [
            new RecognizedLine([new RecognizedWord(first, new PixelRect(0, 0, 50, 10), 90, TextLanguage.Russian)]),
            new RecognizedLine([new RecognizedWord(second, new PixelRect(0, 20, 50, 10), 90, TextLanguage.Russian)]),
        ],
        "test",
        TimeSpan.Zero);

    [Theory]
    [InlineData(ClipboardPayload.Text, true, ClipboardPayloadKind.Text)]
    [InlineData(ClipboardPayload.Image, true, ClipboardPayloadKind.Image)]
    [InlineData(ClipboardPayload.Image, false, ClipboardPayloadKind.Nothing)]
    [InlineData(ClipboardPayload.TextAndImage, true, ClipboardPayloadKind.TextAndImage)]
    [InlineData(ClipboardPayload.TextAndImage, false, ClipboardPayloadKind.Text)]
    public void Build_KindFollowsPayloadAndWhatThereIs(ClipboardPayload payload, bool withImage, ClipboardPayloadKind kind)
    {
        var request = ClipboardPayloadBuilder.Build(
            TwoLines("Привет", "мир"), new CopySettings { Payload = payload }, withImage ? Image : null);

        Assert.Equal(kind, request.Kind);
        // Text is empty whenever the request carries no text, and Image is null unless the request
        // carries an image.
        Assert.Equal(request.HasText ? "Привет\nмир" : "", request.Text);
        Assert.Equal(request.HasImage ? Image : null, request.Image);
    }

    [Fact]
    public void Build_UsesTheDefaultTextModeAndPutsNothingForEmptyText()
    {
        var continuous = new CopySettings { DefaultTextMode = TextLayoutMode.Continuous };

        Assert.Equal("Привет мир", ClipboardPayloadBuilder.Build(TwoLines("Привет", "мир"), continuous, null).Text);
        // With default settings, text that is only whitespace yields Nothing even though an image
        // is passed.
        Assert.Equal(ClipboardPayloadKind.Nothing, ClipboardPayloadBuilder.Build(TwoLines(" ", ""), new CopySettings(), Image).Kind);
    }

    [Fact]
    public void BuildSingleLine_JoinsLinesOrPutsNothing()
    {
        // The line break and extra spaces collapse into one space, and whitespace-only input
        // yields Nothing.
        Assert.Equal(new ClipboardWriteRequest(ClipboardPayloadKind.Text, "a b"), ClipboardPayloadBuilder.BuildSingleLine("a\r\n  b"));
        Assert.Equal(ClipboardPayloadKind.Nothing, ClipboardPayloadBuilder.BuildSingleLine(" \n ").Kind);
    }
}
