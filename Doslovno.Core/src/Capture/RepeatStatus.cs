namespace Doslovno.Core.Capture;

/// <summary>Можно ли повторить последнюю область, и если нет — почему.</summary>
public enum RepeatStatus
{
    /// <summary>Область найдена и готова к съёмке.</summary>
    Ready,

    /// <summary>Области ещё не запоминали.</summary>
    NoRegion,

    /// <summary>Монитора области больше нет.</summary>
    MonitorMissing,

    /// <summary>После подгонки к монитору от области ничего не осталось.</summary>
    EmptyAfterClip,
}
