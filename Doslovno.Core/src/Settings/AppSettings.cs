namespace Doslovno.Core.Settings;

using Doslovno.Core.Text;

/// <summary>Все настройки приложения; хранятся в config.json.</summary>
public sealed record AppSettings
{
    public GeneralSettings General { get; init; } = new();

    public HotkeySettings Hotkeys { get; init; } = new();

    public RecognitionSettings Recognition { get; init; } = new();

    public CopySettings Copy { get; init; } = new();

    public HistorySettings History { get; init; } = new();
}

public enum AppTheme
{
    Dark,
    Light,
    System,
}

public enum InterfaceLanguage
{
    Russian,
    English,
    Bulgarian,
}

/// <summary>Что делать с результатом распознавания.</summary>
public enum PostRecognitionAction
{
    Copy,
    ShowResultWindow,
    Ask,
}

/// <summary>Что класть в буфер после распознавания.</summary>
public enum ClipboardPayload
{
    Text,
    Image,
    TextAndImage,
}

/// <summary>
/// A single hotkey slot. <paramref name="Modifiers"/> and <paramref name="Key"/>
/// are display-ready strings (e.g. "Ctrl+Shift" + "T") rather than a packed
/// Win32 modifier bitmask, which keeps this record free of platform-specific
/// VK codes and leaves parsing to the UI layer.
/// </summary>
public readonly record struct HotkeyBinding(string Modifiers, string Key, bool Enabled = true)
{
    /// <summary>An unassigned binding — e.g. <see cref="HotkeySettings.CaptureFullScreen"/> by default.</summary>
    public static readonly HotkeyBinding None = new(Modifiers: string.Empty, Key: string.Empty, Enabled: false);

    /// <summary>
    /// Only Key decides emptiness; a binding with modifiers but a blank key still displays as "—".
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Key);

    /// <summary>
    /// Modifiers and key are joined with a bare '+', e.g. "Ctrl+Shift" and "T" give "Ctrl+Shift+T".
    /// </summary>
    public override string ToString() => IsEmpty ? "—" : string.IsNullOrEmpty(Modifiers) ? Key : $"{Modifiers}+{Key}";

    /// <summary>
    /// Every '+' gets spaces around it, including ones inside Modifiers: "Ctrl+Shift+T" becomes
    /// "Ctrl + Shift + T".
    /// </summary>
    public string ToDisplayString() => IsEmpty ? "—" : ToString().Replace("+", " + ");
}

public sealed record GeneralSettings
{
    public bool RunAtStartup { get; init; }

    /// <summary><c>true</c> = the window's X button minimizes to tray instead of exiting the app.</summary>
    public bool MinimizeToTrayOnClose { get; init; } = true;

    /// <summary>
    /// The interface language defaults to Bulgarian rather than to the system locale.
    /// </summary>
    public InterfaceLanguage Language { get; init; } = InterfaceLanguage.Bulgarian;

    public AppTheme Theme { get; init; } = AppTheme.System;

    /// <summary>First-run 2-screen welcome tour already shown (or deliberately skipped) — never shown again.</summary>
    public bool OnboardingDone { get; init; }
}

public sealed record HotkeySettings
{
    /// <summary>
    /// CaptureRegion, RepeatLastRegion and ToggleCaptureExclusion share "Ctrl+Shift" and differ
    /// only in key, so the defaults do not collide.
    /// </summary>
    public HotkeyBinding CaptureRegion { get; init; } = new("Ctrl+Shift", "T");

    public HotkeyBinding RepeatLastRegion { get; init; } = new("Ctrl+Shift", "R");

    /// <summary>Unassigned by default — a brand-new install can't have a colliding binding yet.</summary>
    public HotkeyBinding CaptureFullScreen { get; init; } = HotkeyBinding.None;

    public HotkeyBinding CaptureWindowUnderCursor { get; init; } = HotkeyBinding.None;

    public HotkeyBinding OpenHistory { get; init; } = HotkeyBinding.None;

    public HotkeyBinding TogglePrivateMode { get; init; } = HotkeyBinding.None;

    public HotkeyBinding ToggleCaptureExclusion { get; init; } = new("Ctrl+Shift", "C");

    /// <summary>
    /// Enumerates every editable slot with its current binding, e.g. for
    /// uniqueness validation in the settings UI.
    /// A new list is built on each call.
    /// </summary>
    public IReadOnlyList<(string AssignedTo, HotkeyBinding Binding)> All =>
    [
        (nameof(CaptureRegion), CaptureRegion),
        (nameof(RepeatLastRegion), RepeatLastRegion),
        (nameof(CaptureFullScreen), CaptureFullScreen),
        (nameof(CaptureWindowUnderCursor), CaptureWindowUnderCursor),
        (nameof(OpenHistory), OpenHistory),
        (nameof(TogglePrivateMode), TogglePrivateMode),
        (nameof(ToggleCaptureExclusion), ToggleCaptureExclusion),
    ];
}

/// <summary>Параметры распознавания; по умолчанию всё включено.</summary>
public sealed record RecognitionSettings
{
    public bool Russian { get; init; } = true;

    public bool English { get; init; } = true;

    public bool EnhanceSmallText { get; init; } = true;

    public bool AutoInvertDarkThemes { get; init; } = true;

    public bool DetectBarcodes { get; init; } = true;
}

public sealed record CopySettings
{
    public PostRecognitionAction AfterRecognition { get; init; } = PostRecognitionAction.Copy;

    public ClipboardPayload Payload { get; init; } = ClipboardPayload.Text;

    public TextLayoutMode DefaultTextMode { get; init; } = TextLayoutMode.AsOnScreen;

    public bool PlaySound { get; init; }

    public bool ShowToast { get; init; } = true;
}

public sealed record HistorySettings
{
    public bool Enabled { get; init; } = true;

    /// <summary>Сколько записей хранить; 0 и меньше — без лимита.</summary>
    public int Limit { get; init; } = 1000;

    /// <summary>Через сколько дней удалять незакреплённые записи; 0 и меньше — никогда.</summary>
    public int AutoCleanupDays { get; init; }

    public bool PrivateModeByDefault { get; init; }
}
