using Doslovno.Core.Geometry;

namespace Doslovno.Core.Capture;

/// <summary>
/// Последняя распознанная область и её повтор на текущей раскладке мониторов.
/// </summary>
public sealed class LastRegionStore
{
    /// <summary>Последняя запомненная область; null — ещё не выделяли.</summary>
    public CaptureRegion? Last { get; private set; }

    public void Remember(CaptureRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);
        Last = region;
    }

    /// <summary>
    /// Находит монитор области (по устройству, иначе по индексу), пересчитывает размер при
    /// сменившемся масштабе и ужимает область до монитора.
    /// </summary>
    public RegionRepeat Resolve(VirtualDesktop desktop)
    {
        ArgumentNullException.ThrowIfNull(desktop);
        var source = Last;
        if (source is null)
        {
            return new RegionRepeat(RepeatStatus.NoRegion, PixelRect.Empty, null, false, false,
                "область ещё не выделяли");
        }

        var monitor = FindMonitor(desktop, source);
        if (monitor is null)
        {
            return new RegionRepeat(RepeatStatus.MonitorMissing, PixelRect.Empty, source, false, false,
                $"монитора #{source.MonitorIndex} {source.MonitorDeviceId} больше нет");
        }

        // The region keeps its place relative to its monitor, so it follows the monitor when the
        // layout moves it.
        var local = source.LocalRect;
        var rescaled = monitor.Dpi.EffectiveDpi != source.Dpi.EffectiveDpi;
        if (rescaled)
        {
            local = new PixelRect(
                monitor.Dpi.ConvertPixels(local.X, source.Dpi),
                monitor.Dpi.ConvertPixels(local.Y, source.Dpi),
                monitor.Dpi.ConvertPixels(local.Width, source.Dpi),
                monitor.Dpi.ConvertPixels(local.Height, source.Dpi));
        }

        var placed = monitor.ToVirtualRect(local);
        var rect = monitor.Clamp(placed);
        if (rect.IsEmpty)
        {
            return new RegionRepeat(RepeatStatus.EmptyAfterClip, PixelRect.Empty, source, rescaled, true,
                $"область {placed} не попадает на монитор {monitor}");
        }

        var clipped = rect != placed;
        var reason = $"монитор {monitor}"
            + (rescaled ? $", масштаб {source.Dpi} → {monitor.Dpi}" : "")
            + (clipped ? ", область ужата до монитора" : "");
        return new RegionRepeat(RepeatStatus.Ready, rect, source, rescaled, clipped, reason);
    }

    private static MonitorInfo? FindMonitor(VirtualDesktop desktop, CaptureRegion source)
    {
        // Device ids survive a reordering of monitors; the index is the fallback when the id is
        // unknown or no longer reported.
        if (!string.IsNullOrEmpty(source.MonitorDeviceId)
            && desktop.Monitors.FirstOrDefault(m => m.DeviceId == source.MonitorDeviceId) is { } byId)
        {
            return byId;
        }

        return desktop.Monitors.FirstOrDefault(m => m.Index == source.MonitorIndex);
    }
}
