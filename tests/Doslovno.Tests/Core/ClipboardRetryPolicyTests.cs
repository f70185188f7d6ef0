/*
 * Tests the clipboard retry policy using a fake writer that fails a set number of times and a
 * recorder in place of real sleeping. The policy takes an attempt count, a fixed pause and a sleep
 * callback. The tests check the number of attempts and the pauses between them. They also check
 * which writer method each payload kind reaches, and that cancellation escapes at once without any
 * retry.
 */
using Doslovno.Core.Clipboard;

namespace Doslovno.Tests.Core;

public class ClipboardRetryPolicyTests
{
    private static readonly ClipboardImage Image = new([1, 2, 3], 4, 5);

    /// <summary>
    /// Collects the pauses the policy asks for instead of waiting them out, so tests run instantly
    /// and can count them.
    /// </summary>
    private readonly List<TimeSpan> _pauses = [];

    private ClipboardRetryPolicy Policy(int attempts) =>
        new(attempts, TimeSpan.FromMilliseconds(300), _pauses.Add);

    /// <summary>Writer that refuses the first <c>failures</c> calls, as a busy clipboard does.</summary>
    private sealed class FakeWriter(int failures = 0) : IClipboardWriter
    {
        /// <summary>
        /// With a post-decrement, the comparison sees the old value: with failures 2, the first two
        /// calls throw and the third succeeds.
        /// </summary>
        private int _failuresLeft = failures;

        public List<string> Calls { get; } = [];

        public void WriteText(string text) => Record($"text:{text}");

        public void WriteImage(ClipboardImage image) => Record($"image:{image.PixelWidth}x{image.PixelHeight}");

        public void WriteTextAndImage(string text, ClipboardImage image) => Record($"both:{text}:{image.PixelWidth}x{image.PixelHeight}");

        /// <summary>
        /// The call is recorded before the possible failure, so Calls counts every attempt, failed
        /// or not.
        /// </summary>
        private void Record(string call)
        {
            Calls.Add(call);
            if (_failuresLeft-- > 0)
            {
                throw new InvalidOperationException("буфер занят");
            }
        }
    }

    [Fact]
    public void Execute_RetriesUntilTheWriteSucceeds()
    {
        var writer = new FakeWriter(failures: 2);

        var outcome = Policy(5).Execute(writer, new ClipboardWriteRequest(ClipboardPayloadKind.Text, "abc"));

        Assert.True(outcome.Succeeded);
        Assert.Equal(3, outcome.Attempts);
        Assert.True(outcome.Retried);
        Assert.Equal(["text:abc", "text:abc", "text:abc"], writer.Calls);
        // Two failures mean three attempts and two 300 ms pauses, one before each retry.
        Assert.Equal([TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300)], _pauses);
    }

    [Fact]
    public void Execute_FailsAfterTheLastAttemptWithoutAFinalPause()
    {
        var writer = new FakeWriter(failures: 10);

        var outcome = Policy(3).Execute(writer, new ClipboardWriteRequest(ClipboardPayloadKind.Text, "abc"));

        Assert.False(outcome.Succeeded);
        Assert.Equal(3, outcome.Attempts);
        Assert.Equal("InvalidOperationException: буфер занят", outcome.FailureReason);
        Assert.Equal(3, writer.Calls.Count);
        // Three attempts that all fail leave only two pauses, since no pause follows the last
        // failure; FailureReason joins the exception type name and its message.
        Assert.Equal(2, _pauses.Count);
    }

    [Fact]
    public void Execute_Nothing_SkipsTheWriter()
    {
        var writer = new FakeWriter();

        var outcome = Policy(3).Execute(writer, ClipboardWriteRequest.Nothing);

        // Nothing returns one shared outcome instance with zero attempts and never touches the
        // writer.
        Assert.Same(ClipboardWriteOutcome.NothingToWrite, outcome);
        Assert.Equal(0, outcome.Attempts);
        Assert.Empty(writer.Calls);
    }

    [Theory]
    [InlineData(ClipboardPayloadKind.Text, "text:abc")]
    [InlineData(ClipboardPayloadKind.Image, "image:4x5")]
    [InlineData(ClipboardPayloadKind.TextAndImage, "both:abc:4x5")]
    public void Execute_CallsTheWriterMethodForTheKind(ClipboardPayloadKind kind, string expectedCall)
    {
        var writer = new FakeWriter();

        var outcome = Policy(1).Execute(writer, new ClipboardWriteRequest(kind, "abc", Image));

        Assert.True(outcome.Succeeded);
        Assert.Equal(expectedCall, Assert.Single(writer.Calls));
    }

    [Fact]
    public void Execute_CancellationIsNotRetried()
    {
        var calls = 0;

        // This overload takes a plain action; an OperationCanceledException escapes after a single
        // call with no pause.
        Assert.Throws<OperationCanceledException>(() => Policy(5).Execute(() => { calls++; throw new OperationCanceledException(); }));

        Assert.Equal(1, calls);
        Assert.Empty(_pauses);
    }
}
