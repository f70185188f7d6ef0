using System.Windows;
using System.Windows.Input;
using Doslovno.App.ViewModels;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Settings;

namespace Doslovno.App.Windows;

/// <summary>
/// Окно «Настройки»: всё состояние и команды — в <see cref="SettingsWindowViewModel"/>; окно только
/// записывает нажатое сочетание в строку горячей клавиши.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(
        AppSettings settings,
        Action<AppSettings> save,
        IAppLogger logger,
        SettingsSection section,
        string version)
    {
        InitializeComponent();

        ViewModel = new SettingsWindowViewModel(settings, save, logger, section, version);
        ViewModel.CloseRequested += Close;
        ViewModel.SectionChanged += () => SectionScroll.ScrollToTop();
        DataContext = ViewModel;
    }

    public SettingsWindowViewModel ViewModel { get; }

    /// <summary>
    /// Поле сочетания: нажатая комбинация становится новым назначением строки, после чего модель
    /// пересчитывает конфликты. Одиночные модификаторы ждут основной клавиши.
    /// </summary>
    private void OnHotkeyFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: HotkeyRowViewModel row })
            return;

        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // A bare Tab still moves focus, so the field can be left from the keyboard.
        if (key == Key.Tab && modifiers == ModifierKeys.None)
            return;

        e.Handled = true;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return;

        row.Binding = new HotkeyBinding(ModifiersText(modifiers), KeyText(key));
        ViewModel.RefreshConflicts();
    }

    /// <summary>Модификаторы в нотации настроек: «Win+Ctrl+Alt+Shift», в этом порядке.</summary>
    private static string ModifiersText(ModifierKeys modifiers)
    {
        var parts = new List<string>(4);
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        return string.Join("+", parts);
    }

    /// <summary>Клавиша в нотации настроек: цифры верхнего ряда — «0»…«9», остальное — имя клавиши («T», «F5»).</summary>
    private static string KeyText(Key key) =>
        key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (key - Key.D0))).ToString() : key.ToString();
}
