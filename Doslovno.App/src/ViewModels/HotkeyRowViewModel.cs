using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Doslovno.App.Services;
using Doslovno.Core.Settings;

namespace Doslovno.App.ViewModels;

/// <summary>
/// Одна строка списка функций окна «Горячие клавиши»: описание, текущее
/// сочетание, признак конфликта — вместо брошенного исключения — и сброс к
/// назначенному по умолчанию сочетанию.
/// </summary>
public sealed partial class HotkeyRowViewModel : ObservableObject
{
    private readonly HotkeyBinding _defaultBinding;
    /// <summary>
    /// The current binding starts equal to the default taken in the constructor.
    /// </summary>
    private HotkeyBinding _binding;

    public HotkeyRowViewModel(string key, string title, HotkeyBinding binding)
    {
        Key = key;
        Title = title;
        _binding = binding;
        // The default is captured once here; Reset always returns to this value, not to anything
        // saved later.
        _defaultBinding = binding;
    }

    /// <summary><see cref="HotkeySettings"/>-ключ этого действия.</summary>
    public string Key { get; }

    public string Title { get; }

    /// <summary>
    /// Идентификатор AutomationProperties.AutomationId: общее пространство
    /// «Settings» окна настроек, затем ключ действия. Точное совпадение
    /// значений — контракт с UIA-скриптом Doslovno-Test-Settings.ps1.
    /// </summary>
    public string FieldAutomationId => $"Settings.Hotkey.{Key}.Field";

    public string ResetAutomationId => $"Settings.Hotkey.{Key}.Reset";

    public string TitleAutomationId => $"Settings.Hotkey.{Key}.Title";

    public string ConflictAutomationId => $"Settings.Hotkey.{Key}.Conflict";

    /// <summary>Текущее сочетание.</summary>
    public HotkeyBinding Binding
    {
        get => _binding;
        set
        {
            // Setting an equal binding raises no notification, so Reset on an unchanged row is
            // silent.
            if (_binding.Equals(value))
            {
                return;
            }

            _binding = value;
            OnPropertyChanged();
            // DisplayText is derived from the binding and has no setter of its own, so it is
            // re-raised here.
            OnPropertyChanged(nameof(DisplayText));
        }
    }

    /// <summary>
    /// An empty binding is shown as a caption instead of its ToString text.
    /// </summary>
    public string DisplayText => _binding.IsEmpty ? "не задана" : _binding.ToString();

    /// <summary>Признак конфликта записи сочетания.</summary>
    [ObservableProperty]
    private bool _hasConflict;

    /// <summary>Текст конфликт-баннера — показывается только с <see cref="HasConflict"/>.</summary>
    [ObservableProperty]
    private string _conflictMessage = string.Empty;

    /// <summary>Вернуть назначенное по умолчанию сочетание этого действия.</summary>
    public void Reset() => Binding = _defaultBinding;
}
