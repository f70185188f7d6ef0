/*
 * Tests the overlay lifecycle state machine, which runs on an injected clock and teardown
 * callback. It moves from Hidden through Showing, Selecting, Recognizing and Closing back to
 * Hidden. It records each transition and the reason for the last close. Teardown runs once per
 * close, whatever triggered it. The tests also cover repeated calls, a throwing teardown, the idle
 * watchdog, reentry during teardown, and recognition that fails or outlives its cycle.
 */
using Doslovno.Core.Overlay;

namespace Doslovno.Tests.Core;

public class OverlayLifecycleTests
{
    /// <summary>
    /// Mutable clock read through the lambda, so a test moves time forward by changing this field.
    /// </summary>
    private DateTimeOffset _now = new(2026, 1, 1, 9, 0, 0, TimeSpan.Zero);
    private int _teardowns;

    private OverlayLifecycle Create(Action? teardown = null, TimeSpan? idleTimeout = null) =>
        new(() => _now, teardown ?? (() => _teardowns++), idleTimeout);

    [Fact]
    public void ShowSelectRecognize_ClosesWithCompletedReason()
    {
        var overlay = Create();

        Assert.True(overlay.EnsureShown());
        Assert.True(overlay.BeginSelection());
        // The callback runs while the state is Recognizing; returning normally closes the overlay
        // with RecognitionCompleted.
        overlay.RunRecognition(() => Assert.Equal(OverlayState.Recognizing, overlay.State));

        Assert.Equal(OverlayState.Hidden, overlay.State);
        Assert.Equal(OverlayCloseReason.RecognitionCompleted, overlay.LastCloseReason);
        Assert.Equal(1, _teardowns);
        Assert.Equal(
            [OverlayState.Showing, OverlayState.Selecting, OverlayState.Recognizing, OverlayState.Closing, OverlayState.Hidden],
            overlay.Transitions.Select(t => t.To));
    }

    [Fact]
    public void EnsureShown_IsIdempotent()
    {
        var overlay = Create();

        Assert.True(overlay.EnsureShown());
        Assert.False(overlay.EnsureShown());

        Assert.Single(overlay.Transitions);
        Assert.True(overlay.IsVisible);
    }

    [Fact]
    public void EnsureClosed_IsIdempotentAndTearsDownOnce()
    {
        var overlay = Create();
        // Closing an overlay that is already hidden returns false and does not call teardown.
        Assert.False(overlay.EnsureClosed(OverlayCloseReason.ExternalClose));

        overlay.EnsureShown();
        Assert.True(overlay.NotifyEscapePressed());
        // The overlay is already closed by Escape, so the focus loss returns false and teardown
        // stays at one call.
        Assert.False(overlay.NotifyFocusLost());

        Assert.Equal(1, _teardowns);
        Assert.Equal(OverlayCloseReason.EscapePressed, overlay.LastCloseReason);
        Assert.True(overlay.EnsureShown());
        // Showing again starts a new cycle and clears the last close reason.
        Assert.Null(overlay.LastCloseReason);
    }

    [Fact]
    public void TeardownThatThrows_StillClosesAndIsRemembered()
    {
        var failure = new InvalidOperationException("окно уже уничтожено");
        var calls = 0;
        // Only the first teardown throws: the overlay still reaches Hidden and keeps the
        // exception, and a later clean close resets it to null.
        var overlay = Create(() => { if (calls++ == 0) throw failure; });

        overlay.EnsureShown();
        Assert.True(overlay.EnsureClosed(OverlayCloseReason.UserConfirmed));

        Assert.Same(failure, overlay.LastTeardownFailure);
        Assert.Equal(OverlayState.Hidden, overlay.State);
        Assert.True(overlay.EnsureShown());
        Assert.True(overlay.EnsureClosed(OverlayCloseReason.UserConfirmed));
        Assert.Null(overlay.LastTeardownFailure);
    }

    [Fact]
    public void Watchdog_ClosesOnlyAfterIdleTimeout()
    {
        var overlay = Create(idleTimeout: TimeSpan.FromSeconds(10));
        overlay.EnsureShown();

        // Worked timing with a 10 s timeout: 9 s idle is not enough, and NoteActivity restarts the
        // count. A further 9 s still passes, but one more second reaches exactly 10 s and closes.
        // A tick after that returns false.
        _now += TimeSpan.FromSeconds(9);
        Assert.False(overlay.TickWatchdog());
        overlay.NoteActivity();
        _now += TimeSpan.FromSeconds(9);
        Assert.False(overlay.TickWatchdog());
        _now += TimeSpan.FromSeconds(1);
        Assert.True(overlay.TickWatchdog());

        Assert.Equal(OverlayCloseReason.WatchdogTimeout, overlay.LastCloseReason);
        Assert.False(overlay.TickWatchdog());
        Assert.Equal(1, _teardowns);
    }

    [Fact]
    public void ShowFromTeardown_IsRefusedAndNestedCloseIsIgnored()
    {
        Exception? showFailure = null;
        bool? nestedClose = null;
        OverlayLifecycle? overlay = null;
        // Teardown tries to show and close again from inside itself: the show throws
        // InvalidOperationException, the nested close returns false, and the outer close still
        // ends with FocusLost.
        overlay = Create(() =>
        {
            showFailure = Record.Exception(() => overlay!.EnsureShown());
            nestedClose = overlay!.EnsureClosed(OverlayCloseReason.ExternalClose);
        });

        overlay.EnsureShown();
        overlay.NotifyFocusLost();

        Assert.IsType<InvalidOperationException>(showFailure);
        Assert.False(nestedClose);
        Assert.Equal(OverlayState.Hidden, overlay.State);
        Assert.Equal(OverlayCloseReason.FocusLost, overlay.LastCloseReason);
    }

    [Fact]
    public void RunRecognition_ThatThrows_ClosesWithFailedReason()
    {
        var overlay = Create();
        overlay.EnsureShown();

        // The recognition exception is rethrown after the overlay has closed with
        // RecognitionFailed.
        Assert.Throws<TimeoutException>(() => overlay.RunRecognition(() => throw new TimeoutException()));

        Assert.Equal(OverlayCloseReason.RecognitionFailed, overlay.LastCloseReason);
        Assert.Equal(1, _teardowns);
    }

    [Fact]
    public void RunRecognition_OutlivedByItsCycle_LeavesTheNextShownCycleOpen()
    {
        var overlay = Create();
        overlay.EnsureShown();

        // Inside recognition, Escape closes this cycle and a new one is shown; when recognition
        // returns, it must leave the new cycle open.
        overlay.RunRecognition(() =>
        {
            overlay.NotifyEscapePressed();
            overlay.EnsureShown();
        });

        Assert.Equal(OverlayState.Showing, overlay.State);
        Assert.Null(overlay.LastCloseReason);
        Assert.Equal(1, _teardowns);
    }

    [Fact]
    public void BeginSelection_WhenHiddenOrRecognizing_Throws()
    {
        var overlay = Create();
        Assert.Throws<InvalidOperationException>(() => overlay.BeginSelection());

        overlay.EnsureShown();
        // Recognition can start straight from Showing without a selection; once it has begun,
        // selection can no longer start.
        overlay.BeginRecognition();

        Assert.Throws<InvalidOperationException>(() => overlay.BeginSelection());
    }
}
