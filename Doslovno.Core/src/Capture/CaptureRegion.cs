using Doslovno.Core.Geometry;

namespace Doslovno.Core.Capture;

/// <summary>
/// Область экрана для съёмки, привязанная к монитору и к его масштабу.
/// </summary>
public sealed record CaptureRegion(
   PixelRect Rect,
   PixelRect MonitorBounds,
   int MonitorIndex,
   string MonitorDeviceId,
   DpiScale Dpi,
   DateTimeOffset CapturedAt)
{
   /// <summary>Выделение, пиксели.</summary>
   public PixelRect Rect { get; init; } = Rect;

   /// <summary>Границы монитора при выделении.</summary>
   public PixelRect MonitorBounds { get; init; } = MonitorBounds;

   /// <summary>Индекс монитора по порядку перечисления.</summary>
   public int MonitorIndex { get; init; } = MonitorIndex;

   /// <summary>Устройство монитора.</summary>
   public string MonitorDeviceId { get; init; } = MonitorDeviceId;

   /// <summary>Масштаб монитора при выделении.</summary>
   public DpiScale Dpi { get; init; } = Dpi;

   /// <summary>Момент съёмки.</summary>
   public DateTimeOffset CapturedAt { get; init; } = CapturedAt;

   /// <summary>Область внутри монитора по данным <see cref="MonitorInfo"/>.</summary>
   public static CaptureRegion OnMonitor(PixelRect rect, MonitorInfo monitor, DateTimeOffset capturedAt)
   {
      // Only monitor is checked; rect is taken as given and is not required to lie inside
      // monitor.Bounds.
      ArgumentNullException.ThrowIfNull(monitor);

      // Bounds, index, device id and DPI are copied at selection time, so the region still
      // describes its original monitor after the layout changes. For example, a rect at (2000,
      // 100) on a monitor whose bounds start at (1920, 0) gives a LocalRect at (80, 100).
      return new CaptureRegion(rect, monitor.Bounds, monitor.Index, monitor.DeviceId, monitor.Dpi, capturedAt);
   }

   /// <summary>Выделение пустое.</summary>
   public bool IsEmpty => Rect.IsEmpty;

   /// <summary>
   /// Выделение в координатах монитора — для захвата конкретного экрана
   /// без прибавления смещения виртуального рабочего стола.
   /// </summary>
   public PixelRect LocalRect => Rect.Offset(-MonitorBounds.Left, -MonitorBounds.Top);

   /// <summary>Сводка.</summary>
   public override string ToString() => $"область {Rect} на мониторе #{MonitorIndex} {Dpi}";
}
