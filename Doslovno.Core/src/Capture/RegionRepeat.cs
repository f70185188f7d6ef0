using Doslovno.Core.Geometry;

namespace Doslovno.Core.Capture;

/// <summary>
/// Состояние повтора области на текущей конфигурации мониторов.
/// </summary>
public sealed record RegionRepeat(
   RepeatStatus Status,
   PixelRect Rect,
   CaptureRegion? Source,
   bool Rescaled,
   bool Clipped,
   string Reason)
{
   /// <summary>Итоговый статус.</summary>
   public RepeatStatus Status { get; init; } = Status;

   /// <summary>Область на ТЕКУЩЕМ мониторе — уже с подгонкой.</summary>
   public PixelRect Rect { get; init; } = Rect;

   /// <summary>Исходная область и её монитор; null — области ещё нет.</summary>
   public CaptureRegion? Source { get; init; } = Source;

   /// <summary>Размер пересчитали — монитор другого масштаба.</summary>
   public bool Rescaled { get; init; } = Rescaled;

   /// <summary>Область ужата — не вмещалась целиком.</summary>
   public bool Clipped { get; init; } = Clipped;

   /// <summary>Причина, для журнала и сообщения.</summary>
   public string Reason { get; init; } = Reason;

   /// <summary>Готово к съёмке.</summary>
   public bool CanRepeat => Status == RepeatStatus.Ready;

   /// <summary>Сводка.</summary>
   public override string ToString()
      => $"{Status}: {Rect}{(Rescaled ? ", пересчитано" : "")}{(Clipped ? ", отсечено" : "")}";
}
