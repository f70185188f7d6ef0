/*
 * Tests the immutable selection frame used to pick a screen region on a desktop that may start at
 * negative coordinates. Each operation returns a new frame: begin at the cursor, drag, resize by a
 * handle, move, and nudge. During a drag, the handle flips when the pointer crosses the anchor.
 * The tests expect the frame to stay on the desktop and at least minSize on each side. Hit testing
 * maps a point to a handle, the inside, or nothing.
 */
using Doslovno.Core.Geometry;
using Doslovno.Core.Selection;

namespace Doslovno.Tests.Core;

public class SelectionFrameTests
{
    /// <summary>
    /// Rectangles here are x, y, width, height.
    /// </summary>
    private static readonly PixelRect Desktop = new(0, 0, 1920, 1080);

    [Fact]
    public void Begin_StartsMinimalFrameAtCursor()
    {
        var frame = SelectionFrame.Begin(Desktop, 100, 200, minSize: 10);

        Assert.Equal(new PixelRect(100, 200, 10, 10), frame.Rect);
        Assert.Equal(ResizeHandle.BottomRight, frame.ActiveHandle);
    }

    [Fact]
    public void Begin_AtBottomRightCorner_GrowsInwardWithFlippedHandle()
    {
        // A cursor past the desktop is clamped to its far corner, so the 10×10 frame sits up and
        // to the left at 1910, 1070, and the handle becomes TopLeft.
        var frame = SelectionFrame.Begin(Desktop, 5000, 5000, minSize: 10);

        Assert.Equal(new PixelRect(1910, 1070, 10, 10), frame.Rect);
        Assert.Equal(ResizeHandle.TopLeft, frame.ActiveHandle);
    }

    [Fact]
    public void DragTo_ThroughTheAnchor_FlipsTheHandle()
    {
        // The anchor stays at 100,100 for the whole drag. Dragging to 300,250 gives 200×150.
        // Dragging to 50,40 gives 50×60 up and to the left. Dragging to 80,400 gives a frame 20
        // wide and 300 tall with the BottomLeft handle.
        var frame = SelectionFrame.Begin(Desktop, 100, 100).DragTo(300, 250);
        Assert.Equal(new PixelRect(100, 100, 200, 150), frame.Rect);

        frame = frame.DragTo(50, 40);
        Assert.Equal(new PixelRect(50, 40, 50, 60), frame.Rect);
        Assert.Equal(ResizeHandle.TopLeft, frame.ActiveHandle);

        frame = frame.DragTo(80, 400);
        Assert.Equal(new PixelRect(80, 100, 20, 300), frame.Rect);
        Assert.Equal(ResizeHandle.BottomLeft, frame.ActiveHandle);
    }

    [Fact]
    public void DragTo_AfterRelease_DoesNothing()
    {
        var frame = SelectionFrame.Begin(Desktop, 100, 100).DragTo(300, 250).Release();

        // A released frame ignores further drags and returns an equal frame.
        Assert.Equal(frame, frame.DragTo(10, 10));
    }

    [Theory]
    [InlineData(105, 100, false)]
    [InlineData(95, 90, true)]
    public void ResizeTo_NeverGoesBelowMinSize(int x, int expectedLeft, bool flipped)
    {
        // Right handle, minimum 10, left edge at 100, height unchanged by the y of 9999. At x =
        // 105, the width of 5 is raised to 10 from 100. At x = 95, the pointer crosses the left
        // edge, so the frame flips to span 90 to 100.
        var frame = SelectionFrame.Create(Desktop, new PixelRect(100, 100, 50, 50), minSize: 10);

        var resized = frame.ResizeTo(ResizeHandle.Right, x, 9999);

        Assert.Equal(new PixelRect(expectedLeft, 100, 10, 50), resized.Rect);
        Assert.Equal(flipped ? ResizeHandle.Left : ResizeHandle.Right, resized.ActiveHandle);
    }

    [Fact]
    public void ResizeTo_StopsAtTheDesktopEdge()
    {
        var frame = SelectionFrame.Create(Desktop, new PixelRect(100, 100, 50, 50));

        // Edges clamp at 1920 and 1080, giving a width of 1920 − 100 and a height of 1080 − 100.
        Assert.Equal(new PixelRect(100, 100, 1820, 980), frame.ResizeTo(ResizeHandle.BottomRight, 9000, 9000).Rect);
    }

    /// <summary>
    /// The plain step is 1 pixel; with Shift, a direction of −5 moves by 10, so only the sign of
    /// the direction counts.
    /// </summary>
    [Theory]
    [InlineData(1, 0, false, 101, 100)]
    [InlineData(0, -5, true, 100, 90)]
    public void Nudge_MovesBySignTimesStep(int dirX, int dirY, bool shift, int expectedX, int expectedY)
    {
        var frame = SelectionFrame.Create(Desktop, new PixelRect(100, 100, 50, 50));

        Assert.Equal(new PixelRect(expectedX, expectedY, 50, 50), frame.Nudge(dirX, dirY, shift).Rect);
    }

    [Fact]
    public void MoveBy_KeepsSizeAndStaysOnTheDesktop()
    {
        var desktop = new PixelRect(-1920, 0, 3840, 1080);
        var frame = SelectionFrame.Create(desktop, new PixelRect(100, 100, 50, 50));

        // Moves are clamped so the whole 50×50 frame stays inside: MoveTo(3000, -20) gives a left
        // of −1920 + 3840 − 50 = 1870 and a top of 0.
        Assert.Equal(new PixelRect(-1920, 1030, 50, 50), frame.MoveBy(-5000, 5000).Rect);
        Assert.Equal(new PixelRect(1870, 0, 50, 50), frame.MoveTo(3000, -20).Rect);
    }

    /// <summary>
    /// The first case is cut at the desktop edge to 120×80. The second case has a negative size,
    /// which is normalised to 100,200 with a size of 200×100. The third case is a 0×0 rect at x
    /// 1915, which is stretched to 10×10 and shifted to 1910 so it fits.
    /// </summary>
    [Theory]
    [InlineData(1800, 1000, 400, 400, 1800, 1000, 120, 80)]
    [InlineData(300, 300, -200, -100, 100, 200, 200, 100)]
    [InlineData(1915, 500, 0, 0, 1910, 500, 10, 10)]
    public void Create_ClipsToDesktopAndStretchesToMinimum(int x, int y, int w, int h, int ex, int ey, int ew, int eh)
    {
        var frame = SelectionFrame.Create(Desktop, new PixelRect(x, y, w, h), minSize: 10);

        Assert.Equal(new PixelRect(ex, ey, ew, eh), frame.Rect);
    }

    [Fact]
    public void Create_EmptyDesktop_Throws()
    {
        Assert.Throws<ArgumentException>(() => SelectionFrame.Create(PixelRect.Empty, new PixelRect(0, 0, 10, 10)));
    }

    /// <summary>
    /// With a radius of 4, points near the top-left corner, the top edge at 100 or the right edge
    /// at 300 hit those handles. A point inside hits Move, and a point outside hits None.
    /// </summary>
    [Theory]
    [InlineData(102, 97, ResizeHandle.TopLeft)]
    [InlineData(200, 103, ResizeHandle.Top)]
    [InlineData(296, 150, ResizeHandle.Right)]
    [InlineData(150, 150, ResizeHandle.Move)]
    [InlineData(50, 50, ResizeHandle.None)]
    public void HitTest_FindsHandleThenInsideThenNothing(int x, int y, ResizeHandle expected)
    {
        var frame = SelectionFrame.Create(Desktop, new PixelRect(100, 100, 200, 100));

        Assert.Equal(expected, frame.HitTest(x, y, radius: 4));
    }
}
