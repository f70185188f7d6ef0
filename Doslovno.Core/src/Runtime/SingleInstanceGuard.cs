namespace Doslovno.Core.Runtime;

/// <summary>
/// Защита приложения от второго одновременного экземпляра для одного пользователя.
/// Строится вокруг <see cref="System.Threading.Mutex"/> из пространства имен <c>Local\</c>.
/// Повторный запуск сигналит первому экземпляру событием активации. <see cref="Dispose"/>
/// отпускает ядерные объекты.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private System.Threading.Mutex? _mutex;
    private System.Threading.EventWaitHandle? _activationEvent;
    private System.Threading.RegisteredWaitHandle? _registration;
    private bool _disposed;
    private readonly object _gate = new();

    private SingleInstanceGuard(
        InstanceIdentity identity,
        System.Threading.Mutex? mutex,
        bool isPrimary)
    {
        Identity = identity;
        _mutex = mutex;
        IsPrimary = isPrimary;
    }

    /// <summary>Имена ядерных объектов этого экземпляра.</summary>
    public InstanceIdentity Identity { get; }

    /// <summary>
    /// <see langword="true"/> — экземпляр, создавший мьютекс. <see langword="false"/> — второй
    /// для того же пользователя.
    /// </summary>
    public bool IsPrimary { get; }

    /// <summary>
    /// Создает (или открывает существующий) <see cref="System.Threading.Mutex"/> с указанным
    /// <see cref="InstanceIdentity.MutexName"/>. Первым считается тот, кто создал мьютекс;
    /// остальные закрывают свой дескриптор сразу.
    /// </summary>
    public static SingleInstanceGuard TryAcquire(InstanceIdentity identity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.MutexName);

        // The mutex is created unowned. The named object existing at all is the lock, and it lives
        // as long as the primary keeps this handle open.
        var mutex = new System.Threading.Mutex(false, identity.MutexName, out var createdNew);

        if (createdNew)
        {
            return new SingleInstanceGuard(identity, mutex, true);
        }

        // The secondary drops its handle at once, so only the primary keeps the name alive. Once
        // the primary disposes, a new run becomes primary.
        mutex.Dispose();
        return new SingleInstanceGuard(identity, null, false);
    }

    /// <summary>
    /// Сигналит первому экземпляру событием активации. Возвращает <see langword="false"/>, если
    /// событие никто не слушает: оно только что создано этим вызовом.
    /// </summary>
    public static bool TrySignalActivation(InstanceIdentity identity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.ActivationEventName);

        var evt = new System.Threading.EventWaitHandle(
            false,
            System.Threading.EventResetMode.AutoReset,
            identity.ActivationEventName,
            out var createdNew);

        try
        {
            // A new event means no primary has opened it. Disposing our only handle destroys it
            // again, so no stale signal is left behind.
            if (createdNew)
            {
                // Событие только что появилось: его никто не слушает.
                return false;
            }

            // The event is AutoReset, so each Set wakes the waiting registration once.
            evt.Set();
            return true;
        }
        finally
        {
            evt.Dispose();
        }
    }

    /// <summary>
    /// Подписывает первый экземпляр на сигнал активации от второго.
    ///
    /// <para>Обработчик вызывается на потоке пула потоков
    /// (<see cref="System.Threading.ThreadPool.RegisterWaitForSingleObject(System.Threading.WaitHandle, System.Threading.WaitOrTimerCallback, object?, int, bool)"/>).</para>
    /// </summary>
    public void ListenForActivation(Action onActivationRequested)
    {
        ArgumentNullException.ThrowIfNull(onActivationRequested);

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (!IsPrimary)
            {
                throw new InvalidOperationException(
                    "Слушать сигнал активации имеет право только первый экземпляр.");
            }

            if (_registration is not null)
            {
                throw new InvalidOperationException(
                    "Подписка на сигнал активации уже выполнена.");
            }

            // This opens the same named event that TrySignalActivation opens. Whether it already
            // exists does not matter here.
            _activationEvent = new System.Threading.EventWaitHandle(
                false,
                System.Threading.EventResetMode.AutoReset,
                Identity.ActivationEventName,
                out _);

            // The wait repeats until it is unregistered, so every later launch triggers the
            // callback again, on a thread-pool thread.
            _registration = System.Threading.ThreadPool.RegisterWaitForSingleObject(
                _activationEvent,
                (_, _) => onActivationRequested(),
                null,
                Timeout.Infinite,
                executeOnlyOnce: false);
        }
    }

    /// <summary>Снимает защиту. Повторный вызов ничего не делает.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set first, under the lock, so a concurrent ListenForActivation throws
            // instead of registering on a disposed guard.
            _disposed = true;

            // Ожидание снимается до закрытия события; окончания уже запущенного
            // обработчика не ждем.
            _registration?.Unregister(null);
            _registration = null;

            _activationEvent?.Dispose();
            _activationEvent = null;

            // Closing the mutex handle lets the name vanish, so the next launch is treated as
            // primary.
            _mutex?.Dispose();
            _mutex = null;
        }
    }
}
