/*
 * Tests that a remembered capture region is resolved against the current monitor layout. The
 * region is stored with the monitor it was taken on, and resolving places it at that monitor's
 * current position. It is rescaled when that monitor's DPI changed and clipped when the monitor
 * shrank. When the region cannot be repeated, the result carries a status and a reason. Each test
 * builds a fresh store, so no state is shared between tests.
 */
using Doslovno.Core.Capture;
using Doslovno.Core.Geometry;

namespace Doslovno.Tests.Services;

public sealed class LastRegionStoreTests
{
    private static readonly MonitorInfo Left = MonitorInfo.Create(0, new PixelRect(0, 0, 1920, 1080), DpiScale.Scale100, true, "A");
    /// <summary>
    /// The right monitor starts at x 1920 with 150% scale, so the remembered region at (2020,100)
    /// lies 100 px right of and 100 px below its top-left corner.
    /// </summary>
    private static readonly MonitorInfo Right = MonitorInfo.Create(1, new PixelRect(1920, 0, 2560, 1440), DpiScale.Scale150, false, "B");

    /// <summary>Remembers a 300×200 region at (100,100) of the right monitor and resolves it on <paramref name="now"/>.</summary>
    private static RegionRepeat Resolve(params MonitorInfo[] now)
    {
        var store = new LastRegionStore();
        store.Remember(CaptureRegion.OnMonitor(new PixelRect(2020, 100, 300, 200), Right, DateTimeOffset.Now));
        return store.Resolve(new VirtualDesktop(now));
    }

    [Fact]
    public void Resolve_NothingRemembered_IsNoRegion()
    {
        var repeat = new LastRegionStore().Resolve(new VirtualDesktop([Left]));

        Assert.Equal(RepeatStatus.NoRegion, repeat.Status);
        Assert.NotEmpty(repeat.Reason);
    }

    [Fact]
    public void Resolve_MonitorMovedAndRenumbered_FollowsItsDeviceId()
    {
        // The right monitor moves to the left of the left one, and the two indexes swap. Matching
        // by device id "B" keeps the 100 px offset: -2560 + 100 = -2460.
        var repeat = Resolve(Left with { Index = 1 }, Right with { Index = 0, Bounds = new PixelRect(-2560, 0, 2560, 1440) });

        Assert.Equal(RepeatStatus.Ready, repeat.Status);
        Assert.Equal(new PixelRect(-2460, 100, 300, 200), repeat.Rect);
        Assert.False(repeat.Rescaled || repeat.Clipped);
    }

    [Fact]
    public void Resolve_DeviceIdNotReported_FallsBackToIndex()
    {
        // With both device ids empty, index 1 still picks the right monitor at its old bounds, so
        // the rect is unchanged.
        var repeat = Resolve(Left with { DeviceId = "" }, Right with { DeviceId = "" });

        Assert.Equal(RepeatStatus.Ready, repeat.Status);
        Assert.Equal(new PixelRect(2020, 100, 300, 200), repeat.Rect);
    }

    [Fact]
    public void Resolve_MonitorDpiChanged_RescalesTheRegion()
    {
        var repeat = Resolve(Left, Right with { Dpi = DpiScale.Scale100 });

        Assert.Equal(RepeatStatus.Ready, repeat.Status);
        Assert.True(repeat.Rescaled);
        // Going from 150% to 100% multiplies by 100/150. The offset becomes 100 → 66.7 → 67, the
        // width 300 → 200, and the height 200 → 133.3 → 133.
        Assert.Equal(new PixelRect(1920 + 67, 67, 200, 133), repeat.Rect);
    }

    [Fact]
    public void Resolve_MonitorShrank_ClipsTheRegion()
    {
        var repeat = Resolve(Left, Right with { Bounds = new PixelRect(1920, 0, 300, 250) });

        Assert.Equal(RepeatStatus.Ready, repeat.Status);
        Assert.True(repeat.Clipped);
        // A 300×250 monitor keeps local x 100..300 and y 100..250, which gives 200×150.
        Assert.Equal(new PixelRect(2020, 100, 200, 150), repeat.Rect);
    }

    [Fact]
    public void Resolve_RegionOutsideItsShrunkMonitor_IsEmptyAfterClip()
    {
        // The 50×50 monitor ends before the region's 100,100 offset, so nothing is left after
        // clipping.
        var repeat = Resolve(Left, Right with { Bounds = new PixelRect(1920, 0, 50, 50) });

        Assert.Equal(RepeatStatus.EmptyAfterClip, repeat.Status);
        Assert.False(repeat.CanRepeat);
    }

    [Fact]
    public void Resolve_MonitorUnplugged_IsMonitorMissing()
    {
        var repeat = Resolve(Left);

        Assert.Equal(RepeatStatus.MonitorMissing, repeat.Status);
        // Only the left monitor remains, so the right monitor (index 1) matches neither by device
        // id nor by index, and the reason names it.
        Assert.Contains("#1", repeat.Reason);
    }
}
