/*
 * Tests how a virtual desktop built from two monitors computes its union bounds, picks the primary
 * monitor, and finds a monitor by point or by rectangle.
 */
using Doslovno.Core.Geometry;

namespace Doslovno.Tests.Services;

public sealed class VirtualDesktopTests
{
    [Fact]
    public void TwoMonitors_UnionPrimaryAndLookups()
    {
        var left = MonitorInfo.Create(0, new PixelRect(0, 0, 1920, 1080), DpiScale.Scale100, false);
        var right = MonitorInfo.Create(1, new PixelRect(1920, 0, 2560, 1440), DpiScale.Scale150, true);

        var desktop = new VirtualDesktop([left, right]);

        // The union is 1920 + 2560 = 4480 wide and as tall as the taller monitor, 1440.
        Assert.Equal(new PixelRect(0, 0, 4480, 1440), desktop.Bounds);
        Assert.Same(right, desktop.Primary);
        // The point on the shared edge x 1920 belongs to the right monitor, not the left one.
        Assert.Same(right, desktop.FindByPoint(1920, 0));
        // (100,1200) lies inside the union but below the left monitor, so it matches no monitor.
        Assert.Null(desktop.FindByPoint(100, 1200));
        Assert.Same(left, desktop.FindByRect(new PixelRect(100, 100, 50, 50)));
        Assert.Same(right, desktop.FindByRect(new PixelRect(4400, 1400, 200, 200)));
        // A rect overhanging the desktop edge still maps to its monitor, but a rect straddling two
        // monitors maps to none.
        Assert.Null(desktop.FindByRect(new PixelRect(1900, 100, 50, 50)));
        Assert.Null(desktop.FindByRect(new PixelRect(100, 1200, 50, 50)));
    }
}
