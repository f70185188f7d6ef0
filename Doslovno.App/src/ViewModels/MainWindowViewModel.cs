using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Doslovno.App.Startup;
using Doslovno.Core.Capture;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.History;
using Doslovno.Core.Settings;

namespace Doslovno.App.ViewModels;

/// <summary>
/// Состояние и команды главного окна: приветствие, последний регион,
/// приватный режим и три последних распознавания. Окно — настоящее,
/// но основное место жизни Дословно по-прежнему трей.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly IAppLogger _logger;

    [ObservableProperty]
    private bool _isPrivateMode;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastRegion))]
    private string _lastRegionText = string.Empty;

    [ObservableProperty]
    private string _captureHotkeyText = string.Empty;

    [ObservableProperty]
    private string _versionText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSettingsNotice))]
    private string _settingsNoticeText = string.Empty;

    public ObservableCollection<RecentEntryViewModel> RecentEntries { get; } = new();

    public MainWindowViewModel(AppComposition composition)
    {
        ArgumentNullException.ThrowIfNull(composition);
        _logger = composition.Logger;

        VersionText = "Дословно " + composition.Version;
        // The initial state comes from settings, and later toggles change only this view model and
        // the callback, not the default.
        IsPrivateMode = composition.Settings.History.PrivateModeByDefault;
        CaptureHotkeyText = composition.Settings.Hotkeys.CaptureRegion.ToDisplayString();
        StatusText = "офлайн · Tesseract · " + composition.Version;
        // Runs last, after every other field is set, so the notice reflects the result of loading
        // the settings.
        ApplySettingsNotice(composition.SettingsLoad);
    }

    /// <summary>Есть ли записи: список окна показывают только тогда.</summary>
    public bool HasRecentEntries => RecentEntries.Count > 0;

    public bool HasNoRecentEntries => RecentEntries.Count == 0;

    /// <summary>Подсказка пустой истории; в приватном режиме — про него.</summary>
    public string RecentEmptyText =>
        IsPrivateMode
            ? "Приватный режим: записи не сохраняются."
            : "Пока пусто — распознанное появится здесь.";

    public bool HasLastRegion => LastRegionText.Length > 0;

    /// <summary>
    /// Обновляет список последних распознаваний и подпись области:
    /// ровно те данные, что лежат в памяти, без чтения файлов.
    /// </summary>
    public void Refresh(HistoryRegistry history, LastRegionStore lastRegion, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(lastRegion);

        // The list is rebuilt from scratch each time, so calling Refresh twice never duplicates
        // rows; at most three entries are shown.
        RecentEntries.Clear();
        foreach (var entry in history.All().Take(3))
        {
            RecentEntries.Add(new RecentEntryViewModel(entry, now));
        }

        // The count-based flags are plain computed properties, and collection changes do not
        // notify them, so they are raised by hand after every rebuild.
        OnPropertyChanged(nameof(HasRecentEntries));
        OnPropertyChanged(nameof(HasNoRecentEntries));
        OnPropertyChanged(nameof(RecentEmptyText));

        // An empty string means no region yet, and HasLastRegion turns false through the
        // notification declared on the field. For example, a 640 by 480 area reads "640 × 480".
        LastRegionText = lastRegion.Last is { } value ? $"{value.Rect.Width} × {value.Rect.Height}" : string.Empty;
    }

    public string Title => "Дословно";

    public bool HasSettingsNotice => !string.IsNullOrEmpty(SettingsNoticeText);

    /// <summary>Снимает область: та же операция, что горячая клавиша.</summary>
    public Action? CaptureRegionAction { get; init; }

    /// <summary>Повторяет последний снятый регион.</summary>
    public Action? RepeatLastAction { get; init; }

    /// <summary>Вызывается с новым состоянием приватного режима для тумблера.</summary>
    public Action<bool>? PrivateModeChanged { get; init; }

    /// <summary>Открывает окно истории.</summary>
    public Action? OpenHistoryAction { get; init; }

    /// <summary>Открывает окно настроек.</summary>
    public Action? OpenSettingsAction { get; init; }

    [RelayCommand]
    private void CaptureRegion()
    {
        _logger.Info("Команда «Распознать область» вызвана из главного окна.");
        CaptureRegionAction?.Invoke();
    }

    [RelayCommand]
    private void RepeatLast()
    {
        _logger.Info("Команда «Повторить последнюю» вызвана из главного окна.");
        RepeatLastAction?.Invoke();
    }

    [RelayCommand]
    private void OpenHistory()
    {
        _logger.Info("Команда «История» вызвана из главного окна.");
        OpenHistoryAction?.Invoke();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        _logger.Info("Команда «Настройки» вызвана из главного окна.");
        OpenSettingsAction?.Invoke();
    }

    [RelayCommand]
    private void TogglePrivateMode()
    {
        // Flipping the generated property raises change notification for IsPrivateMode itself;
        // only the derived hint needs the manual call below.
        IsPrivateMode = !IsPrivateMode;
        // Изменение флага не меняет текст строки, поэтому подсказку
        // пустой истории обновляем отдельно.
        OnPropertyChanged(nameof(RecentEmptyText));
        _logger.Info("Приватный режим: " + (IsPrivateMode ? "включён" : "выключен") + ".");
        // The callback receives the state after the flip, so the handler gets the new value, not
        // the one the user saw before clicking.
        PrivateModeChanged?.Invoke(IsPrivateMode);
    }

    private void ApplySettingsNotice(SettingsLoadResult load)
    {
        // Only Migrated and Quarantined produce a notice; every other status clears the text and
        // hides the banner.
        SettingsNoticeText = load.Status switch
        {
            SettingsLoadStatus.Migrated =>
                "Настройки перенесены с прежней версии.",
            SettingsLoadStatus.Quarantined =>
                "Файл настроек был повреждён. Применены значения по умолчанию, старый файл сохранён рядом.",
            _ => string.Empty,
        };
    }
}

/// <summary>
/// Строка последнего распознавания: сниппет и краткая мета — только
/// то, что лежит в памяти, без файлового доступа при каждой прорисовке.
/// </summary>
public sealed class RecentEntryViewModel
{
    public RecentEntryViewModel(HistoryEntry entry, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Preview = entry.Snippet(48);
        Meta = FormatTime(entry.CapturedAt, now) + " · " + FormatLength(entry.Text.Length);
    }

    public string Preview { get; }

    public string Meta { get; }

    private static string FormatTime(DateTimeOffset captured, DateTimeOffset now)
    {
        // Both instants are converted to local time before comparing dates, so "today" and
        // "yesterday" follow the user's calendar day and not the offset the entry was stored with.
        var local = captured.ToLocalTime();
        var today = now.ToLocalTime().Date;
        if (local.Date == today)
        {
            return local.ToString("HH:mm", CultureInfo.CurrentCulture);
        }

        if (local.Date == today.AddDays(-1))
        {
            return "вчера " + local.ToString("HH:mm", CultureInfo.CurrentCulture);
        }

        // Older entries show only day and month, with no year.
        return local.ToString("dd.MM", CultureInfo.CurrentCulture);
    }

    private static string FormatLength(int length)
    {
        // Group separators follow the current culture; a non-breaking space separator is replaced
        // by an ordinary one, so 12345 can read "12 345 симв.".
        return length.ToString("N0", CultureInfo.CurrentCulture).Replace('\u00A0', ' ') + " симв.";
    }
}

/// <summary>Подтверждённая сущность для чипа действия; значение не пишется в лог.</summary>
public sealed record EntityChip(string Value, string Kind)
{
    /// <summary>
    /// Logs only the kind and the length of the value, so the recognised text itself never reaches
    /// a log through string formatting.
    /// </summary>
    public override string ToString() => $"EntityChip: {Kind}, {Value.Length} симв.";
}
