using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Doslovno.Core.Clipboard;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.History;

namespace Doslovno.App.ViewModels;

/// <summary>
/// Состояние окна истории: поиск, список записей, закрепление, удаление, очистка,
/// копирование записи, приватный режим и пустое состояние с кнопкой захвата.
/// </summary>
/// <remarks>
/// Как и остальные вью-модели, работает без WPF-объектов: снаружи внедряется только запись
/// в буфер обмена; очистка истории выполняется сразу, без подтверждения.
/// </remarks>
public sealed partial class HistoryWindowViewModel : ObservableObject
{
    private readonly HistoryRegistry _history;
    private readonly IClipboardWriter _clipboard;
    private readonly ClipboardRetryPolicy _retry;
    private readonly IAppLogger _logger;

    /// <summary>Культура чисел и дат интерфейса: весь интерфейс русский.</summary>
    public static CultureInfo DisplayCulture { get; } = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Новое состояние приватного режима после переключения в окне.</summary>
    public event Action<bool>? PrivateModeChanged;

    /// <summary>Пустое состояние: пользователь нажал «Распознать область».</summary>
    public event Action? CaptureRequested;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isPrivateMode;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public HistoryWindowViewModel(
        HistoryRegistry history,
        IClipboardWriter clipboard,
        IAppLogger logger,
        ClipboardRetryPolicy? retry = null)
    {
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _retry = retry ?? new ClipboardRetryPolicy();

        // The backing field is set directly, so opening the window does not report a change.
        _isPrivateMode = history.PrivateMode;
        Reload();
    }

    public string WindowTitle => "Дословно · история";

    public ObservableCollection<HistoryItemViewModel> Entries { get; } = new();

    public bool HasEntries => Entries.Count > 0;

    /// <summary>Истории нет совсем (поиск пуст): показывается пустое состояние с кнопкой захвата.</summary>
    public bool IsEmptyState => Entries.Count == 0 && string.IsNullOrWhiteSpace(SearchText);

    /// <summary>Поиск ничего не нашёл.</summary>
    public bool HasNoMatches => Entries.Count == 0 && !string.IsNullOrWhiteSpace(SearchText);

    public string EmptyText =>
        IsPrivateMode
            ? "Приватный режим: записи не сохраняются."
            : "История пуста — распознанное появится здесь.";

    public string CountText => "Записей: " + Entries.Count.ToString("N0", DisplayCulture);

    /// <summary>Перечитывает записи по текущему запросу; пустой запрос — вся история.</summary>
    public void Reload()
    {
        Entries.Clear();
        foreach (var entry in _history.Search(SearchText))
        {
            Entries.Add(new HistoryItemViewModel(entry));
        }

        OnPropertyChanged(nameof(HasEntries));
        OnPropertyChanged(nameof(IsEmptyState));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(CountText));
    }

    partial void OnSearchTextChanged(string value) => Reload();

    partial void OnIsPrivateModeChanged(bool value)
    {
        OnPropertyChanged(nameof(EmptyText));
        PrivateModeChanged?.Invoke(value);
    }

    [RelayCommand]
    private void Pin(HistoryItemViewModel? item)
    {
        if (item is null) return;
        _history.Pin(item.Id, !item.IsPinned);
        Reload();
    }

    [RelayCommand]
    private void Delete(HistoryItemViewModel? item)
    {
        if (item is null) return;
        _history.Delete(item.Id);
        _logger.Info("История: запись удалена.");
        Reload();
    }

    [RelayCommand]
    private void Clear()
    {
        _history.Clear();
        _logger.Info("История очищена пользователем.");
        StatusText = "История очищена";
        Reload();
    }

    [RelayCommand]
    private void Copy(HistoryItemViewModel? item)
    {
        if (item is null) return;
        var outcome = _retry.Execute(_clipboard, new ClipboardWriteRequest(ClipboardPayloadKind.Text, item.Text));
        if (outcome.Succeeded)
        {
            StatusText = "Текст скопирован";
            return;
        }

        _logger.Warning($"История, буфер обмена: {outcome.FailureReason}");
        StatusText = "Буфер занят — повторите";
    }

    [RelayCommand]
    private void Capture() => CaptureRequested?.Invoke();
}

/// <summary>Строка списка истории: сниппет, полный текст для копирования и краткая мета.</summary>
public sealed class HistoryItemViewModel
{
    public HistoryItemViewModel(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Id = entry.Id;
        Text = entry.Text;
        IsPinned = entry.IsPinned;
        Preview = entry.Snippet(160);
        Meta = entry.CapturedAt.ToLocalTime().ToString("d MMMM, HH:mm", HistoryWindowViewModel.DisplayCulture)
               + " · " + entry.Text.Length.ToString("N0", HistoryWindowViewModel.DisplayCulture) + " симв."
               + " · " + entry.Region.Width + " × " + entry.Region.Height;
    }

    public long Id { get; }

    public string Text { get; }

    public bool IsPinned { get; }

    public string Preview { get; }

    public string Meta { get; }

    public string PinCaption => IsPinned ? "Открепить" : "Закрепить";

    /// <summary>Only the length is shown, so logging a row never writes its text.</summary>
    public override string ToString() => $"HistoryItem #{Id}, {Text.Length} симв.";
}
