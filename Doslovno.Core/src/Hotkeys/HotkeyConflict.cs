namespace Doslovno.Core.Hotkeys;

using Doslovno.Core.Settings;

/// <summary>
/// Описывает конфликт сочетания клавиш: свой/системный. Если <see cref="Kind"/> равен <see cref="HotkeyConflictKind.None"/>,
/// конфликта нет и остальные поля пустые.
/// </summary>
public readonly record struct HotkeyConflict(HotkeyConflictKind Kind, HotkeyBinding Binding, string ConflictsWith)
{
    /// <summary>«Конфликтов нет» — удобный синглтон.</summary>
    public static readonly HotkeyConflict None = new(HotkeyConflictKind.None, HotkeyBinding.None, string.Empty);

    /// <summary>
    /// True for both System and Internal kinds; None is the only kind that reports no conflict.
    /// </summary>
    public bool HasConflict => Kind != HotkeyConflictKind.None;
}
