namespace Doslovno.Core.History;

using Doslovno.Core.Settings;

/// <summary>
/// Управляет правилами истории поверх низкоуровневого репозитория: режим приватности, лимит числа записей,
/// авто-очистка по возрасту.
/// </summary>
/// <remarks>Лимит и авто-очистка не применяются к закреплённым записям.</remarks>
public sealed class HistoryRegistry
{
    private readonly IHistoryRepository _repository;
    private readonly Func<DateTimeOffset> _clock;

    public HistoryRegistry(IHistoryRepository repository, Func<DateTimeOffset>? clock = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // The clock is injectable so age cleanup can be driven by a fixed time; by default local
        // time with offset is used.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// Режим приватности: пока включён, ни одна запись не попадает в историю.
    /// </summary>
    public bool PrivateMode { get; set; }

    /// <summary>
    /// Сохраняет <paramref name="entry"/> с учётом правил: в режиме приватности или при выключенной истории запись
    /// не сохраняется и <see cref="HistoryAddOutcome"/> это отражает, иначе применяет лимит и авто-очистку по возрасту
    /// из <paramref name="settings"/>.
    /// </summary>
    public (HistoryAddOutcome Outcome, HistoryEntry? Stored) Add(HistoryEntry entry, HistorySettings settings)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(settings);

        // Private mode is checked before the enabled flag, so it wins when both apply; nothing
        // reaches the repository in either case.
        if (PrivateMode)
        {
            return (HistoryAddOutcome.SkippedPrivateMode, null);
        }

        if (!settings.Enabled)
        {
            return (HistoryAddOutcome.SkippedDisabled, null);
        }

        // Limits run after the insert, so the new entry itself counts toward them and the limit
        // can remove it if it is not the newest.
        HistoryEntry stored = _repository.Add(entry);
        EnforceLimit(settings.Limit);
        EnforceAge(settings.AutoCleanupDays);
        return (HistoryAddOutcome.Added, stored);
    }

    /// <summary>
    /// Удаляет самые старые незакреплённые записи, если общее число записей превышает <paramref name="limit"/>.
    /// <paramref name="limit"/> меньше или равен нулю — лимита нет.
    /// </summary>
    public void EnforceLimit(int limit)
    {
        if (limit <= 0)
        {
            return;
        }

        IReadOnlyList<HistoryEntry> all = _repository.All();
        List<HistoryEntry> unpinned = all
            .Where(e => !e.IsPinned)
            .OrderByDescending(e => e.CapturedAt)
            .ThenByDescending(e => e.Id)
            .ToList();
        // Pinned entries use up the limit but are never deleted. Example: limit 5 with 2 pinned
        // and 10 unpinned keeps the 3 newest unpinned.
        int alreadyPinned = all.Count - unpinned.Count;
        // Clamped at zero: when pinned entries alone exceed the limit, every unpinned entry is
        // removed.
        int maxUnpinned = Math.Max(0, limit - alreadyPinned);
        IEnumerable<HistoryEntry> toRemove = unpinned.Skip(maxUnpinned);

        foreach (HistoryEntry entry in toRemove)
        {
            _repository.Delete(entry.Id);
        }
    }

    /// <summary>
    /// Удаляет незакреплённые записи старше <paramref name="maxAgeDays"/> дней (относительно
    /// <see cref="_clock"/>). <paramref name="maxAgeDays"/> меньше или равен нулю — авто-очистки нет.
    /// </summary>
    public void EnforceAge(int maxAgeDays)
    {
        if (maxAgeDays <= 0)
        {
            return;
        }

        // Entries exactly at the threshold are kept, since the comparison is strict. Example:
        // maxAgeDays 30 removes unpinned entries captured more than 30 days before now.
        DateTimeOffset threshold = _clock() - TimeSpan.FromDays(maxAgeDays);
        IEnumerable<HistoryEntry> toRemove = _repository.All()
            .Where(e => !e.IsPinned && e.CapturedAt < threshold);
        foreach (HistoryEntry entry in toRemove)
        {
            _repository.Delete(entry.Id);
        }
    }

    /// <summary>Все записи, закреплённые вперемешку с прочими.</summary>
    public IReadOnlyList<HistoryEntry> All() => _repository.All();

    /// <summary>
    /// Поиск по тексту; пустой или пробельный <paramref name="query"/> возвращает всё содержимое.
    /// </summary>
    public IReadOnlyList<HistoryEntry> Search(string query)
        => string.IsNullOrWhiteSpace(query) ? _repository.All() : _repository.Search(query);

    /// <summary>Закрепить или снять закрепление записи.</summary>
    public void Pin(long id, bool pinned) => _repository.SetPinned(id, pinned);

    /// <summary>Удалить запись.</summary>
    public void Delete(long id) => _repository.Delete(id);

    /// <summary>Удалить все записи.</summary>
    public void Clear() => _repository.Clear();
}
