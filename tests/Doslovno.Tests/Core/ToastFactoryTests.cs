/*
 * Tests for ToastFactory, which turns a copy, a recognition outcome or a clipboard failure into a
 * ToastModel. Each model carries a kind, a title, an optional snippet or hint, counters and action
 * buttons. The settings passed in decide which buttons appear, and ForRecognition chooses between
 * the success toast and the nothing-recognized toast.
 */
using Doslovno.Core.Clipboard;
using Doslovno.Core.Geometry;
using Doslovno.Core.Notifications;
using Doslovno.Core.Recognition;
using Doslovno.Core.Settings;

namespace Doslovno.Tests.Core;

public class ToastFactoryTests
{
    private static readonly AppSettings Defaults = new();

    [Fact]
    public void Copied_ShowsSnippetCountsAndButtons()
    {
        // The snippet flattens the newline and the double space into single spaces. The counter
        // uses the raw text length and counts four words.
        var text = "Привет,  мир\nвторая строка";

        var toast = ToastFactory.Copied(text, Defaults);

        Assert.Equal(ToastKind.Success, toast.Kind);
        Assert.Equal(ToastFactory.SuccessTitle, toast.Title);
        Assert.Equal("Привет, мир вторая строка", toast.Snippet);
        Assert.Equal($"{text.Length} симв. · 4 сл.", toast.CounterText);
        Assert.False(toast.HasHint);
        Assert.Equal([ToastActionId.OpenInWindow, ToastActionId.History], toast.Buttons.Select(b => b.Id));
        Assert.Equal(ToastModel.DefaultLifetime, toast.Lifetime);
    }

    [Fact]
    public void Copied_WithHistoryDisabled_HasNoHistoryButton()
    {
        // A record copy with history turned off drops the History button, leaving only
        // OpenInWindow.
        var settings = Defaults with { History = new HistorySettings { Enabled = false } };

        var toast = ToastFactory.Copied("текст", settings);

        Assert.Equal([ToastActionId.OpenInWindow], toast.Buttons.Select(b => b.Id));
    }

    [Fact]
    public void Copied_LongText_SnippetIsCutWithEllipsis()
    {
        // Text longer than SnippetMaxLength is cut to that many characters plus an ellipsis, while
        // CharCount still reports all 200.
        var toast = ToastFactory.Copied(new string('я', 200), Defaults);

        Assert.Equal(new string('я', ToastFactory.SnippetMaxLength) + "…", toast.Snippet);
        Assert.Equal(200, toast.CharCount);
    }

    [Theory]
    [InlineData(true, new[] { ToastActionId.SelectAgain, ToastActionId.EnhanceSmallText, ToastActionId.CopyImage })]
    [InlineData(false, new[] { ToastActionId.SelectAgain, ToastActionId.EnhanceSmallText })]
    public void NothingRecognized_OffersCopyImageOnlyWithAnImage(bool imageAvailable, ToastActionId[] expected)
    {
        // CopyImage is offered only when an image is available, while the other two buttons always
        // appear. The error toast shows a hint instead of a snippet.
        var toast = ToastFactory.NothingRecognized(imageAvailable);

        Assert.Equal(ToastKind.Error, toast.Kind);
        Assert.Equal(ToastFactory.NothingRecognizedTitle, toast.Title);
        Assert.Equal(ToastFactory.NothingRecognizedHint, toast.Hint);
        Assert.False(toast.HasSnippet);
        Assert.Equal(expected, toast.Buttons.Select(b => b.Id));
    }

    [Fact]
    public void ClipboardFailed_OffersRetry()
    {
        // A failed write yields a warning with a character count of zero and exactly one button,
        // Retry.
        var toast = ToastFactory.ClipboardFailed(ClipboardWriteOutcome.Failure(8, "занят"));

        Assert.Equal(ToastKind.Warning, toast.Kind);
        Assert.Equal(ToastFactory.ClipboardBusyTitle, toast.Title);
        Assert.Equal(ToastFactory.ClipboardBusyHint, toast.Hint);
        Assert.Equal(0, toast.CharCount);
        Assert.Equal(new ToastButton(ToastActionId.Retry, ToastFactory.RetryCaption), Assert.Single(toast.Buttons));
    }

    [Fact]
    public void ClipboardFailed_WithSuccess_Throws()
    {
        // Passing a successful outcome is rejected with an ArgumentException.
        Assert.Throws<ArgumentException>(() => ToastFactory.ClipboardFailed(ClipboardWriteOutcome.Success(1)));
    }

    [Theory]
    [InlineData(false, "Привет", ToastKind.Success)]
    [InlineData(false, "  \n", ToastKind.Error)]
    [InlineData(true, "Привет", ToastKind.Error)]
    public void ForRecognition_PicksToastByResultAndCopiedText(bool emptyResult, string copied, ToastKind expected)
    {
        // A success toast needs both a non-empty result and copied text that is not only
        // whitespace; if either fails, the error toast is returned. With imageAvailable false, no
        // CopyImage button appears in any case.
        var result = emptyResult
            ? RecognitionResult.Empty
            : new RecognitionResult(
                [new RecognizedLine([new RecognizedWord("Привет", new PixelRect(0, 0, 50, 20), 90, TextLanguage.Russian)])],
                "test",
                TimeSpan.Zero);

        var toast = ToastFactory.ForRecognition(result, copied, Defaults, imageAvailable: false);

        Assert.Equal(expected, toast.Kind);
        Assert.False(toast.HasButton(ToastActionId.CopyImage));
    }
}
