/*
 * Turns hotkey settings into global Windows hotkeys and reports presses as HotkeyAction events.
 * The constructor creates a hidden message-only window that receives WM_HOTKEY. RegisterAll
 * releases any earlier registrations, then parses each enabled binding into modifier flags and a
 * virtual-key code and registers it under a new id. WndProc looks up that id and raises Pressed.
 * RegisterAll can be called again when settings change, and Dispose releases everything and closes
 * the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Settings;

namespace Doslovno.App.Services;

/// <summary>Глобальные горячие клавиши Windows (RegisterHotKey).</summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;              // WM_HOTKEY

    // MOD_NOREPEAT (0x4000) — без него удержание клавиши генерирует серию нажатий.
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    private const uint ModNoRepeat = 0x4000;

    private readonly IAppLogger _logger;
    private readonly HwndSource _source;
    /// <summary>
    /// Holds only the ids that RegisterHotKey accepted, so a WM_HOTKEY for any other id is ignored.
    /// </summary>
    private readonly Dictionary<int, HotkeyAction> _registered = new();
    /// <summary>
    /// Never reset, so ids keep growing across repeated RegisterAll calls and are never reused.
    /// </summary>
    private int _nextId = 1;
    private bool _disposed;

    public HotkeyManager(IAppLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Невидимое message-only окно (HWND_MESSAGE = -3) — цель для WM_HOTKEY.
        var parameters = new HwndSourceParameters("Doslovno.Hotkeys")
        {
            ParentWindow = new IntPtr(-3),        // HWND_MESSAGE
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
    }

    /// <summary>Действия, сработавшие по своим хоткеям.</summary>
    public event Action<HotkeyAction>? Pressed;

    /// <summary>
    /// Регистрирует ВСЕ включённые хоткеи. Возвращает список назначений, которые зарегистрировать не
    /// удалось (сочетание занято, битый формат) — вызывающий код обязан сообщить об этом пользователю.
    /// </summary>
    public IReadOnlyList<(HotkeyAction Action, HotkeyBinding Binding)> RegisterAll(HotkeySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Clears the previous set first, so a repeated call replaces the registrations instead of
        // adding to them.
        UnregisterAll();
        var failed = new List<(HotkeyAction, HotkeyBinding)>();

        foreach (var (name, binding) in settings.All)
        {
            // Empty, disabled or unrecognised settings are skipped silently and do not appear in
            // the failure list.
            if (binding.IsEmpty || !binding.Enabled || !TryMapAction(name, out var action)) continue;
            if (!TryParse(binding, out var modifiers, out var key))
            {
                _logger.Warning($"Хоткей {name}: сочетание «{binding}» не разобрано, пропущено.");
                failed.Add((action, binding));
                continue;
            }

            // The id is used up even when registration fails below; this leaves only a gap in the
            // numbering.
            var id = _nextId++;
            // MOD_NOREPEAT is always added, so holding the keys fires one press.
            if (RegisterHotKey(_source.Handle, id, modifiers | ModNoRepeat, key))
            {
                _registered[id] = action;
            }
            else
            {
                _logger.Warning($"Хоткей {name}: RegisterHotKey отказал для «{binding}» — сочетание занято.");
                failed.Add((action, binding));
            }
        }

        _logger.Info($"Хоткеи: зарегистрировано {_registered.Count}, отказов {failed.Count}.");
        return failed;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For WM_HOTKEY, wParam carries the id passed to RegisterHotKey, which maps it back to the
        // action.
        if (msg == WmHotkey && _registered.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            Pressed?.Invoke(action);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Matches HotkeySettings property names as reported by settings.All; any name not listed here
    /// is not treated as a hotkey.
    /// </summary>
    private static bool TryMapAction(string settingName, out HotkeyAction action)
    {
        switch (settingName)
        {
            case nameof(HotkeySettings.CaptureRegion):
                action = HotkeyAction.CaptureRegion;
                return true;
            case nameof(HotkeySettings.RepeatLastRegion):
                action = HotkeyAction.RepeatLastRegion;
                return true;
            case nameof(HotkeySettings.CaptureFullScreen):
                action = HotkeyAction.CaptureFullScreen;
                return true;
            case nameof(HotkeySettings.CaptureWindowUnderCursor):
                action = HotkeyAction.CaptureWindowUnderCursor;
                return true;
            case nameof(HotkeySettings.OpenHistory):
                action = HotkeyAction.OpenHistory;
                return true;
            case nameof(HotkeySettings.TogglePrivateMode):
                action = HotkeyAction.TogglePrivateMode;
                return true;
            case nameof(HotkeySettings.ToggleCaptureExclusion):
                action = HotkeyAction.ToggleCaptureExclusion;
                return true;
            default:
                action = default;
                return false;
        }
    }

    /// <summary>Разбирает назначение «Ctrl+Alt+T» в VK-код; клавиши — буква, цифра или F1–F24.</summary>
    private static bool TryParse(HotkeyBinding binding, out uint modifiers, out uint key)
    {
        modifiers = 0;
        key = 0;

        // Example: "Ctrl + Shift" gives ModControl | ModShift = 0x0006. Any unknown word rejects
        // the whole binding, and empty Modifiers leaves 0.
        foreach (var part in binding.Modifiers.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToUpperInvariant())
            {
                case "CTRL": case "CONTROL": modifiers |= ModControl; break;
                case "SHIFT": modifiers |= ModShift; break;
                case "ALT": modifiers |= ModAlt; break;
                case "WIN": modifiers |= ModWin; break;
                default: return false;
            }
        }

        var name = binding.Key.Trim().ToUpperInvariant();
        // Example: key "t" becomes "T", so key = 'T' = 0x54.
        if (name.Length == 1 && (char.IsAsciiLetterUpper(name[0]) || char.IsAsciiDigit(name[0])))
        {
            key = name[0];           // VK_A..VK_Z и VK_0..VK_9 совпадают с ASCII
            return true;
        }

        // Example: "F12" gives 12, so key = 0x70 + 11 = 0x7B. "F0", "F25" and "FX" fall through to
        // false.
        if (name.Length is 2 or 3 && name[0] == 'F'
            && int.TryParse(name[1..], out var functionKey) && functionKey is >= 1 and <= 24)
        {
            key = 0x70 + (uint)(functionKey - 1);   // VK_F1 == 0x70
            return true;
        }

        return false;
    }

    private void UnregisterAll()
    {
        foreach (var id in _registered.Keys) UnregisterHotKey(_source.Handle, id);
        _registered.Clear();
    }

    public void Dispose()
    {
        // Guarded so a second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        UnregisterAll();
        // The hook is removed before the window is disposed, so no late message reaches WndProc.
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
