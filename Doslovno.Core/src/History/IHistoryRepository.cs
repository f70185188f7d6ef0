namespace Doslovno.Core.History;

/// <summary>Хранилище записей истории.</summary>
public interface IHistoryRepository : IDisposable
{
    /// <summary>Сохраняет запись и возвращает её с присвоенным Id.</summary>
    HistoryEntry Add(HistoryEntry entry);

    IReadOnlyList<HistoryEntry> All();

    IReadOnlyList<HistoryEntry> Search(string query);

    void SetPinned(long id, bool pinned);

    void Delete(long id);

    void Clear();
}

/// <summary>Чем закончилась попытка сохранить запись в историю.</summary>
public enum HistoryAddOutcome
{
    Added,
    SkippedPrivateMode,
    SkippedDisabled,
}
