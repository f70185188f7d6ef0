namespace Doslovno.Core.Overlay;

/// <summary>Жизненный цикл полноэкранного оверлея.</summary>
/// <remarks>
/// Главное здесь — <b>идемпотентность показа и закрытия</b>: повторный показ при уже
/// показанном оверлее не создаёт второй вид, повторное закрытие ничего не делает, а из
/// обработчика закрытия оверлей показать нельзя — чтобы окно не мелькало.
/// </remarks>
/// <param name="clock">Часы; подставные — тестам, <see cref="DateTimeOffset.UtcNow"/> — приложению.</param>
/// <param name="teardown">Действие на закрытии оверлея (скрыть окно, сбросить состояние
/// захвата); <c>null</c> — голый цикл без оболочки. Действие запускается <b>ровно один раз</b>
/// за цикл показ→закрытие: второй запрос на закрытие видит уже закрытое окно и молчит.</param>
/// <param name="idleTimeout">Сторожевой таймаут показанного, но заброшенного оверлея;
/// по умолчанию — минута.</param>
public sealed class OverlayLifecycle
{
    /// <summary>Сторожевой таймаут по умолчанию.</summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(60);

    private readonly Func<DateTimeOffset> _clock;
    private readonly Action? _teardown;
    private readonly TimeSpan _idleTimeout;

    // Все поля изменяются только под замком: сторожевой таймер и захват могут срабатывать
    // на разных потоках, и ни один из них не должен увидеть полузакрытое окно.
    private readonly object _gate = new();
    private readonly List<OverlayTransition> _transitions = [];

    private OverlayState _state;
    private OverlayCloseReason? _lastCloseReason;
    private DateTimeOffset _lastActivity;
    private bool _closing;
    private int _cycle;

    public OverlayLifecycle(
        Func<DateTimeOffset> clock,
        Action? teardown = null,
        TimeSpan? idleTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(clock);
        var threshold = idleTimeout ?? DefaultIdleTimeout;
        if (threshold <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(idleTimeout), threshold, "Порог сторожевого таймера обязан быть положительным.");
        }

        _clock = clock;
        _teardown = teardown;
        _idleTimeout = threshold;
        // Until the first show, the idle clock counts from construction; EnsureShown resets it
        // before the watchdog can act on it.
        _lastActivity = clock();
    }

    /// <summary>Текущая стадия жизни.</summary>
    public OverlayState State { get { lock (_gate) { return _state; } } }

    /// <summary>Виден ли оверлей сейчас (цикл показа начат и ещё не закрыт).</summary>
    public bool IsVisible { get { lock (_gate) { return _state is not OverlayState.Hidden; } } }

    /// <summary>Почему закрылся последний цикл; <c>null</c>, пока оверлей ещё ни разу не закрывался
    /// или после нового показа.</summary>
    public OverlayCloseReason? LastCloseReason { get { lock (_gate) { return _lastCloseReason; } } }

    /// <summary>Исключение из <c>teardown</c>, если последнее закрытие его выбросило, иначе
    /// <c>null</c>. Закрытие при этом всё равно завершается: оверлей переходит в
    /// <see cref="OverlayState.Hidden"/>. Сбрасывается следующим успешным закрытием.
    /// </summary>
    public Exception? LastTeardownFailure { get; private set; }

    /// <summary>Сторожевой таймаут: сколько может простоять показанный оверлей без взаимодействия.</summary>
    public TimeSpan IdleTimeout => _idleTimeout;

    /// <summary>Все переходы цикла по порядку; пустой список — оверлей ещё ни разу не показывался.</summary>
    public IReadOnlyList<OverlayTransition> Transitions { get { lock (_gate) { return [.. _transitions]; } } }

    /// <summary>Сколько времени прошло с последнего взаимодействия (для диагностики и тестов).</summary>
    public TimeSpan IdleFor { get { lock (_gate) { return _clock() - _lastActivity; } } }

    /// <summary>
    /// Идемпотентный показ. Возвращает <c>true</c>, только когда цикл показа начинается прямо
    /// сейчас (тогда оболочка один раз создаёт вид); повторный вызов при уже показанном
    /// оверлее возвращает <c>false</c> и лишь продлевает таймаут. Вызов во время закрытия
    /// (например, из <c>teardown</c>) бросает <see cref="InvalidOperationException"/>.
    /// </summary>
    /// <returns><c>true</c> — цикл показа начался прямо сейчас.</returns>
    public bool EnsureShown()
    {
        lock (_gate)
        {
            // _closing is only true while EnsureClosed runs teardown under the lock, so only a
            // call from inside teardown on this thread (the lock is re-entrant) can get here;
            // other threads wait at the lock.
            if (_closing)
            {
                throw new InvalidOperationException(
                    "Оверлей закрывается: показывать его из обработчика закрытия нельзя — это и есть мигание.");
            }

            // Activity is marked before the visibility check, so a repeated show on a visible
            // overlay still pushes the watchdog deadline back.
            MarkActivity();
            if (_state is not OverlayState.Hidden)
            {
                return false;
            }

            // A new cycle clears the previous close reason, so LastCloseReason is null for as long
            // as the overlay stays visible.
            _lastCloseReason = null;
            _cycle++;
            TransitionTo(OverlayState.Showing, reason: null);
            return true;
        }
    }

    /// <summary>
    /// Идемпотентное закрытие с причиной: на первом вызове цикла выполняет переход в
    /// <see cref="OverlayState.Hidden"/> и один раз вызывает teardown; на остальных —
    /// <c>false</c> без каких-либо действий.
    /// </summary>
    public bool EnsureClosed(OverlayCloseReason reason)
    {
        lock (_gate)
        {
            // Checking _closing makes a nested close from inside teardown return false instead of
            // running teardown a second time.
            if (_closing || _state is OverlayState.Hidden)
            {
                return false;
            }

            // The flag is raised before teardown runs, so EnsureShown, RequireShown and nested
            // closes can see that closing is under way.
            _closing = true;
            try
            {
                TransitionTo(OverlayState.Closing, reason);
                try
                {
                    _teardown?.Invoke();
                    // Cleared only when teardown returns normally; with a null teardown this still
                    // counts as success and clears an older failure.
                    LastTeardownFailure = null;
                }
                catch (Exception failure)
                {
                    // Сбой очистки не должен оставить оверлей в полузакрытом состоянии:
                    // исключение запоминается, а закрытие доводится до конца.
                    LastTeardownFailure = failure;
                }
            }
            finally
            {
                // In finally, so Hidden is reached and _closing is lowered even if TransitionTo to
                // Closing throws; a lifecycle stuck with _closing set would refuse every later
                // show.
                _lastCloseReason = reason;
                // Each completed close therefore records two transitions that carry the reason: to
                // Closing and then to Hidden.
                TransitionTo(OverlayState.Hidden, reason);
                _closing = false;
            }
            return true;
        }
    }

    /// <summary>Esc: закрыть оверлей с причиной <see cref="OverlayCloseReason.EscapePressed"/>.</summary>
    public bool NotifyEscapePressed() => EnsureClosed(OverlayCloseReason.EscapePressed);

    /// <summary>Ушёл фокус: закрыть оверлей с причиной <see cref="OverlayCloseReason.FocusLost"/>.</summary>
    public bool NotifyFocusLost() => EnsureClosed(OverlayCloseReason.FocusLost);

    /// <summary>
    /// Проверка сторожевого таймера. Своего таймера у класса нет: его периодически вызывает
    /// оболочка, а тест сдвигает часы и вызывает <c>TickWatchdog()</c> сразу.
    /// </summary>
    /// <returns><c>true</c> — оверлей закрыт этим вызовом по таймауту.</returns>
    public bool TickWatchdog()
    {
        lock (_gate)
        {
            if (_closing || _state is OverlayState.Hidden)
            {
                return false;
            }

            // The deadline is inclusive: with a 60 s timeout, idle of exactly 60 s closes.
            // EnsureClosed re-enters the same lock on this thread.
            return _clock() - _lastActivity >= _idleTimeout
                && EnsureClosed(OverlayCloseReason.WatchdogTimeout);
        }
    }

    /// <summary>
    /// Отметить взаимодействие пользователя (движение курсора, клик) — сдвигает таймер.
    /// Без видимого оверлея ничего не делает.
    /// </summary>
    public void NoteActivity()
    {
        lock (_gate)
        {
            if (_state is not OverlayState.Hidden)
            {
                MarkActivity();
            }
        }
    }

    /// <summary>
    /// Переход в выделение. Требует показанного оверлея и сдвигает сторожевой таймер;
    /// повторный вход из <see cref="OverlayState.Selecting"/> (перетаскивание курсором — это
    /// многие вызовы подряд) состояния не меняет и возвращает <c>false</c>. Из
    /// <see cref="OverlayState.Recognizing"/> вернуться к выделению нельзя.
    /// </summary>
    public bool BeginSelection()
    {
        lock (_gate)
        {
            RequireShown(nameof(BeginSelection));
            // Checked before MarkActivity, so a refused call does not push the watchdog deadline
            // back.
            if (_state is OverlayState.Recognizing)
            {
                throw new InvalidOperationException(
                    "Распознавание уже идёт: возврат к выделению из него не предусмотрен.");
            }

            MarkActivity();
            if (_state is OverlayState.Selecting)
            {
                return false;
            }

            TransitionTo(OverlayState.Selecting, reason: null);
            return true;
        }
    }

    /// <summary>Перейти к распознаванию. Повторный вход — без изменений, <c>false</c>.</summary>
    public bool BeginRecognition()
    {
        lock (_gate)
        {
            RequireShown(nameof(BeginRecognition));
            MarkActivity();
            if (_state is OverlayState.Recognizing)
            {
                return false;
            }

            TransitionTo(OverlayState.Recognizing, reason: null);
            return true;
        }
    }

    /// <summary>
    /// Прогнать распознавание с гарантированным закрытием оверлея после него — вернулся ли
    /// результат или вылетело исключение. Причина закрытия зависит от того, завершилось ли
    /// распознавание успешно.
    /// </summary>
    public void RunRecognition(Action recognize)
    {
        ArgumentNullException.ThrowIfNull(recognize);
        // Throws if the overlay is hidden or closing; in that case recognize is never called and
        // no close is attempted.
        int cycle;
        lock (_gate)
        {
            BeginRecognition();
            cycle = _cycle;
        }
        var recognized = false;
        try
        {
            recognize();
            // Set only after recognize returns, so any exception leaves it false and the close
            // reason is RecognitionFailed.
            recognized = true;
        }
        finally
        {
            // If the overlay was already closed while recognition ran (Esc, focus loss, watchdog),
            // the earlier close reason stays, and a cycle shown since then is left open.
            lock (_gate)
            {
                if (cycle == _cycle)
                {
                    EnsureClosed(recognized ? OverlayCloseReason.RecognitionCompleted : OverlayCloseReason.RecognitionFailed);
                }
            }
        }
    }

    private void RequireShown(string operation)
    {
        // A call from inside teardown sees the Closing state, not Hidden, so _closing is checked
        // too.
        if (_state is OverlayState.Hidden || _closing)
        {
            throw new InvalidOperationException(
                $"Операция «{operation}» требует показанного оверлея, а текущее состояние — {_state}.");
        }
    }

    private void MarkActivity()
    {
        _lastActivity = _clock();
    }

    private void TransitionTo(OverlayState to, OverlayCloseReason? reason)
    {
        var from = _state;
        _state = to;
        // Each transition is stamped with its own clock read, so the time may differ from the one
        // MarkActivity stored in the same call.
        _transitions.Add(new OverlayTransition(from, to, reason, _clock()));
    }
}

/// <summary>Запись о переходе жизненного цикла оверлея.</summary>
/// <param name="From">Состояние до перехода.</param>
/// <param name="To">Состояние после.</param>
/// <param name="Reason">Причина, если переход — это закрытие; для остальных переходов <c>null</c>.</param>
/// <param name="At">Момент по часам цикла.</param>
public sealed record OverlayTransition(
    OverlayState From,
    OverlayState To,
    OverlayCloseReason? Reason,
    DateTimeOffset At);
