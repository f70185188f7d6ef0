namespace Doslovno.Core.Hotkeys;

/// <summary>Вид конфликта сочетания клавиш.</summary>
public enum HotkeyConflictKind
{
    /// <summary>Конфликта нет.</summary>
    None = 0,

    /// <summary>Сочетание занято Windows.</summary>
    System,

    /// <summary>Сочетание уже назначено другой команде приложения.</summary>
    Internal,
}
