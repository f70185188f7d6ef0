/*
 * Holds an editable draft of the application settings for the settings dialog. The constructor
 * copies each value from an AppSettings into bindable fields and radio-button flags, and
 * BuildSettings turns them back into a new AppSettings by applying `with` to the original. Hotkey
 * bindings live in a fixed list of row view models. RefreshConflicts runs the conflict detector
 * over that list, marks each row and sets HasAnyConflict, and ResetHotkey calls it after resetting
 * a row. Save passes the built settings to the injected callback, logs, and raises CloseRequested;
 * Cancel only raises CloseRequested, so the draft is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Hotkeys;
using Doslovno.Core.Settings;
using Doslovno.Core.Text;

namespace Doslovno.App.ViewModels;

/// <summary>
/// Состояние диалога настроек. Окно только отображает привязки и собирает черновик
/// обратно в AppSettings.</summary>
public sealed partial class SettingsWindowViewModel : ObservableObject
{
    /// <summary>
    /// Base for BuildSettings: any setting the form does not expose is carried over from this
    /// instance unchanged by the `with` copies.
    /// </summary>
    private readonly AppSettings _original;
    private readonly Action<AppSettings> _save;
    private readonly IAppLogger _logger;
    private SettingsSection _section;

    /// <summary>
    /// Raised by Save after the callback has run, and by Cancel without saving anything.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>Меняется при смене вкладки (панель прокручивается к началу).</summary>
    public event Action? SectionChanged;

    /// <summary>Реквизиты и версия — для вкладки «О программе».</summary>
    public string AppVersion { get; }
    public string AppAuthor { get; } = "ИП Петров П.П.";
    public string AppSite { get; } = "https://vendor.example/doslovno.html";
    public string AppCopyright { get; } = "© 2026 ИП Петров П.П.";

    /// <summary>Строки действий с горячими клавишами.</summary>
    public IReadOnlyList<HotkeyRowViewModel> Hotkeys { get; }

    /// <summary>Выбранная вкладка настроек в левом навигаторе.</summary>
    public SettingsSection Section
    {
        get => _section;
        set
        {
            // SetProperty returns false when the value is unchanged, so reselecting the current
            // tab neither recomputes the flags nor raises SectionChanged.
            if (!SetProperty(ref _section, value)) return;
            UpdateSectionFlags();
            SectionChanged?.Invoke();
        }
    }

    /// <summary>«Общие» — вкладка по умолчанию.</summary>
    [ObservableProperty]
    private bool _isGeneralSelected = true;

    /// <summary>
    /// These flags, together with IsGeneralSelected, mirror Section; UpdateSectionFlags sets
    /// exactly the one that matches the current section to true.
    /// </summary>
    [ObservableProperty] private bool _isHotkeysSelected;
    [ObservableProperty] private bool _isRecognitionSelected;
    [ObservableProperty] private bool _isCopySelected;
    [ObservableProperty] private bool _isHistorySelected;
    [ObservableProperty] private bool _isAboutSelected;

    [ObservableProperty] private bool _runAtStartup;
    [ObservableProperty] private bool _minimizeToTrayOnClose;

    /// <summary>Язык интерфейса (радиокнопки): true — русский.</summary>
    [ObservableProperty] private bool _isLanguageRussian = true;

    /// <summary>
    /// The three theme flags act as one radio group through the OnIs*Changed hooks. When building,
    /// Light wins over System, and if none is set the result is Dark.
    /// </summary>
    [ObservableProperty] private bool _isThemeDark;
    [ObservableProperty] private bool _isThemeLight;
    [ObservableProperty] private bool _isThemeSystem;

    /// <summary>Подпись под переключателем темы.</summary>
    public string ThemeHintText => "системная следует настройке приложений Windows";

    [ObservableProperty] private bool _recognizeRussian;
    [ObservableProperty] private bool _recognizeEnglish;
    [ObservableProperty] private bool _enhanceSmallText;
    [ObservableProperty] private bool _autoInvertDarkThemes;
    [ObservableProperty] private bool _detectBarcodes;

    /// <summary>
    /// Each group is turned back into a single enum value by priority when building. For the
    /// post-recognition action, Ask wins over ResultWindow, and anything else becomes Copy. For the
    /// payload, Both wins over Image, and anything else becomes Text. For the text mode, Continuous
    /// is chosen only if its flag is set.
    /// </summary>
    [ObservableProperty] private bool _isAfterCopy;
    [ObservableProperty] private bool _isAfterResultWindow;
    [ObservableProperty] private bool _isAfterAsk;
    [ObservableProperty] private bool _isPayloadText;
    [ObservableProperty] private bool _isPayloadImage;
    [ObservableProperty] private bool _isPayloadBoth;
    [ObservableProperty] private bool _isModeAsOnScreen;
    [ObservableProperty] private bool _isModeContinuous;
    [ObservableProperty] private bool _playSound;
    [ObservableProperty] private bool _showToast;

    [ObservableProperty] private bool _historyEnabled;
    private int _historyLimit;

    public int HistoryLimit
    {
        get => _historyLimit;
        set
        {
            // Written by hand rather than generated so that HistoryLimitText, which formats this
            // value with HistoryWindowViewModel.DisplayCulture, is notified together with it.
            if (!SetProperty(ref _historyLimit, value)) return;
            OnPropertyChanged(nameof(HistoryLimitText));
        }
    }

    /// <summary>Лимит истории в виде строки для привязки.</summary>
    public string HistoryLimitText => _historyLimit.ToString(HistoryWindowViewModel.DisplayCulture);
    [ObservableProperty] private int _historyAutoCleanupDays;
    [ObservableProperty] private bool _privateModeByDefault;

    /// <summary>true, если среди комбинаций есть конфликт (блокирует «Сохранить»).</summary>
    [ObservableProperty]
    private bool _hasAnyConflict;

    /// <summary>
    /// Only a change to true clears the other two flags. Clearing a flag to false triggers nothing,
    /// so the group can briefly have no selection.
    /// </summary>
    partial void OnIsThemeDarkChanged(bool value) { if (value) { IsThemeLight = false; IsThemeSystem = false; } }
    partial void OnIsThemeLightChanged(bool value) { if (value) { IsThemeDark = false; IsThemeSystem = false; } }
    partial void OnIsThemeSystemChanged(bool value) { if (value) { IsThemeDark = false; IsThemeLight = false; } }

    public SettingsWindowViewModel(
        AppSettings current,
        Action<AppSettings> save,
        IAppLogger logger,
        SettingsSection initialSection = SettingsSection.General,
        string? appVersion = null)
    {
        // All three dependencies are required; null fails construction immediately instead of
        // failing later in BuildSettings, Save or logging.
        _original = current ?? throw new ArgumentNullException(nameof(current));
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Assigned to the field, not the property, so SectionChanged does not fire during
        // construction. The flags are synced at the end of the constructor instead.
        _section = initialSection;
        AppVersion = ResolveAppVersion(appVersion);

        // Backing fields are set directly, so no change notifications or OnIs*Changed hooks run
        // while the draft is being loaded.
        _runAtStartup = current.General.RunAtStartup;
        _minimizeToTrayOnClose = current.General.MinimizeToTrayOnClose;
        _isLanguageRussian = current.General.Language == InterfaceLanguage.Russian;
        // Each flag is true only for its own enum value. If the stored theme matches none of the
        // three, all flags start false, and BuildSettings would then write Dark.
        _isThemeDark = current.General.Theme == AppTheme.Dark;
        _isThemeLight = current.General.Theme == AppTheme.Light;
        _isThemeSystem = current.General.Theme == AppTheme.System;

        _recognizeRussian = current.Recognition.Russian;
        _recognizeEnglish = current.Recognition.English;
        _enhanceSmallText = current.Recognition.EnhanceSmallText;
        _autoInvertDarkThemes = current.Recognition.AutoInvertDarkThemes;
        _detectBarcodes = current.Recognition.DetectBarcodes;

        var after = current.Copy.AfterRecognition;
        _isAfterCopy = after == PostRecognitionAction.Copy;
        _isAfterResultWindow = after == PostRecognitionAction.ShowResultWindow;
        _isAfterAsk = after == PostRecognitionAction.Ask;

        var payload = current.Copy.Payload;
        _isPayloadText = payload == ClipboardPayload.Text;
        _isPayloadImage = payload == ClipboardPayload.Image;
        _isPayloadBoth = payload == ClipboardPayload.TextAndImage;

        var mode = current.Copy.DefaultTextMode;
        _isModeAsOnScreen = mode == TextLayoutMode.AsOnScreen;
        _isModeContinuous = mode == TextLayoutMode.Continuous;

        _playSound = current.Copy.PlaySound;
        _showToast = current.Copy.ShowToast;

        _historyEnabled = current.History.Enabled;
        _historyLimit = current.History.Limit;
        _historyAutoCleanupDays = current.History.AutoCleanupDays;
        _privateModeByDefault = current.History.PrivateModeByDefault;

        // Each row key must match a HotkeySettings property name, because BuildHotkeys looks rows
        // up by nameof. A missing or duplicate key would throw there.
        Hotkeys =
        [
            new("CaptureRegion", "Распознать область", current.Hotkeys.CaptureRegion),
            new("RepeatLastRegion", "Повторить последнюю область", current.Hotkeys.RepeatLastRegion),
            new("CaptureFullScreen", "Весь экран", current.Hotkeys.CaptureFullScreen),
            new("CaptureWindowUnderCursor", "Окно под курсором", current.Hotkeys.CaptureWindowUnderCursor),
            new("OpenHistory", "Открыть историю", current.Hotkeys.OpenHistory),
            new("TogglePrivateMode", "Приватный режим", current.Hotkeys.TogglePrivateMode),
            new("ToggleCaptureExclusion", "Показать окна в захвате", current.Hotkeys.ToggleCaptureExclusion),
        ];

        // Computes the initial conflict labels and HasAnyConflict, so Save can be blocked from the
        // moment the dialog opens.
        RefreshConflicts();
        // Required because IsGeneralSelected starts true. For example, with initialSection =
        // Hotkeys, this call clears IsGeneralSelected and sets IsHotkeysSelected.
        UpdateSectionFlags();
    }

    private void UpdateSectionFlags()
    {
        IsGeneralSelected = _section == SettingsSection.General;
        IsHotkeysSelected = _section == SettingsSection.Hotkeys;
        IsRecognitionSelected = _section == SettingsSection.Recognition;
        IsCopySelected = _section == SettingsSection.Copy;
        IsHistorySelected = _section == SettingsSection.History;
        IsAboutSelected = _section == SettingsSection.About;
    }

    [RelayCommand]
    private void SelectSection(string? name)
    {
        // Parsing ignores case, so "hotkeys" selects Hotkeys. A null or unknown name leaves the
        // current section unchanged.
        if (Enum.TryParse<SettingsSection>(name, ignoreCase: true, out var section))
            Section = section;
    }

    private static string ResolveAppVersion(string? appVersion)
    {
        // A non-blank version passed by the caller takes precedence. Otherwise the informational
        // version of the entry assembly is used, and an empty string is used if there is none.
        if (!string.IsNullOrWhiteSpace(appVersion))
            return appVersion;

        var info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return info ?? string.Empty;
    }

    /// <summary>Пересобирает подписи конфликтов горячих клавиш (вызывается при
    /// любом изменении набора комбинаций).</summary>
    public void RefreshConflicts()
    {
        // The detector runs against the bindings currently in the rows, not the saved ones, so
        // edits that are not yet saved are checked.
        var conflicts = HotkeyConflictDetector.CheckAll(BuildHotkeys());
        foreach (var row in Hotkeys)
        {
            // Matches each row to the detector result assigned to its key with an ordinal
            // comparison. A row with no matching result falls through to clearing its flag and
            // message.
            var found = conflicts.FirstOrDefault(c => string.Equals(c.AssignedTo, row.Key, StringComparison.Ordinal));
            if (found.Conflict.HasConflict)
            {
                row.HasConflict = true;
                // For a system conflict, the text shows the detector's raw ConflictsWith value.
                // For a clash with another action, the text shows that action's row title through
                // TitleOf.
                row.ConflictMessage = found.Conflict.Kind == HotkeyConflictKind.System
                    ? $"Комбинация занята системой ({found.Conflict.ConflictsWith}). Выберите другую или освободите в Windows."
                    : $"Комбинация уже назначена другому действию ({TitleOf(found.Conflict.ConflictsWith)}).";
            }
            else
            {
                row.HasConflict = false;
                row.ConflictMessage = string.Empty;
            }
        }

        // Driven by the number of results the detector returned, not by the row flags set above.
        HasAnyConflict = conflicts.Count > 0;
    }

    /// <summary>Сбрасывает одну комбинацию на дефолт («✕» в строке) и пересчитывает
    /// конфликты.</summary>
    [RelayCommand]
    private void ResetHotkey(HotkeyRowViewModel? row)
    {
        // A null command parameter does nothing. Otherwise conflicts are recomputed after the
        // reset, because the restored default may clash or may clear an earlier clash.
        if (row is null) return;
        row.Reset();
        RefreshConflicts();
    }

    /// <summary>
    /// Falls back to the raw key when no row carries it.
    /// </summary>
    private string TitleOf(string key)
        => Hotkeys.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.Ordinal))?.Title ?? key;

    /// <summary>Собирает комбинации из строк интерфейса.</summary>
    private HotkeySettings BuildHotkeys()
    {
        // Uses an ordinal dictionary, so keys must match the property names exactly in case.
        var byKey = Hotkeys.ToDictionary(r => r.Key, r => r.Binding, StringComparer.Ordinal);
        return new HotkeySettings
        {
            CaptureRegion = byKey[nameof(HotkeySettings.CaptureRegion)],
            RepeatLastRegion = byKey[nameof(HotkeySettings.RepeatLastRegion)],
            CaptureFullScreen = byKey[nameof(HotkeySettings.CaptureFullScreen)],
            CaptureWindowUnderCursor = byKey[nameof(HotkeySettings.CaptureWindowUnderCursor)],
            OpenHistory = byKey[nameof(HotkeySettings.OpenHistory)],
            TogglePrivateMode = byKey[nameof(HotkeySettings.TogglePrivateMode)],
            ToggleCaptureExclusion = byKey[nameof(HotkeySettings.ToggleCaptureExclusion)],
        };
    }

    /// <summary>Итоговые настройки из состояния формы.</summary>
    public AppSettings BuildSettings() => _original with
    {
        General = _original.General with
        {
            RunAtStartup = RunAtStartup,
            MinimizeToTrayOnClose = MinimizeToTrayOnClose,
            Language = IsLanguageRussian ? InterfaceLanguage.Russian : InterfaceLanguage.English,
            Theme = IsThemeLight ? AppTheme.Light : IsThemeSystem ? AppTheme.System : AppTheme.Dark,
        },
        Hotkeys = BuildHotkeys(),
        Recognition = _original.Recognition with
        {
            Russian = RecognizeRussian,
            English = RecognizeEnglish,
            EnhanceSmallText = EnhanceSmallText,
            AutoInvertDarkThemes = AutoInvertDarkThemes,
            DetectBarcodes = DetectBarcodes,
        },
        Copy = _original.Copy with
        {
            AfterRecognition = IsAfterAsk ? PostRecognitionAction.Ask
                : IsAfterResultWindow ? PostRecognitionAction.ShowResultWindow
                : PostRecognitionAction.Copy,
            Payload = IsPayloadBoth ? ClipboardPayload.TextAndImage
                : IsPayloadImage ? ClipboardPayload.Image
                : ClipboardPayload.Text,
            DefaultTextMode = IsModeContinuous ? TextLayoutMode.Continuous : TextLayoutMode.AsOnScreen,
            PlaySound = PlaySound,
            ShowToast = ShowToast,
        },
        History = _original.History with
        {
            Enabled = HistoryEnabled,
            Limit = HistoryLimit,
            AutoCleanupDays = HistoryAutoCleanupDays,
            PrivateModeByDefault = PrivateModeByDefault,
        },
    };

    [RelayCommand]
    private void Save()
    {
        // If the callback throws, nothing is logged and the window is not asked to close.
        _save(BuildSettings());
        _logger.Info("Настройки сохранены пользователем");
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Closes without calling BuildSettings or the save callback, so every edit in the draft is
    /// discarded.
    /// </summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke();
}
