namespace Doslovno.Core.Overlay;

/// <summary>Состояние оверлея выделения.</summary>
public enum OverlayState
{
    /// <summary>Оверлей скрыт; новый жизненный цикл начинается отсюда.</summary>
    Hidden = 0,
    Showing,
    Selecting,
    Recognizing,
    Closing,
}

/// <summary>Почему оверлей закрылся.</summary>
public enum OverlayCloseReason
{
    EscapePressed,
    FocusLost,
    WatchdogTimeout,
    RecognitionCompleted,
    RecognitionFailed,
    UserConfirmed,
    ExternalClose,
}
