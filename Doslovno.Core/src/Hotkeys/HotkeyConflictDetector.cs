namespace Doslovno.Core.Hotkeys;

using Doslovno.Core.Settings;

/// <summary>
/// Проверяет назначение хоткеев на два вида конфликтов:
/// (а) с другими своими функциями;
/// (б) с системными хоткеями Windows из статического списка «зарезервировано».
/// </summary>
/// <remarks>
/// Занятость сочетания сторонним приложением здесь не проверяется — только статический список известных системных сочетаний.
/// </remarks>
public static class HotkeyConflictDetector
{
    /// <summary>
    /// Известные системные сочетания Windows (и распространённые расширения ПО вроде Xbox Game Bar, Snipping Tool).
    /// Только строковые нотации в формате <see cref="HotkeyBinding.ToString"/>; сравнение без учёта регистра.
    /// </summary>
    private static readonly Dictionary<string, string> WellKnownSystemHotkeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Win+Shift+S"] = "Ножницы Windows",
        ["Win+PrintScreen"] = "Снимок экрана Windows",
        ["Win+G"] = "Игровая панель Xbox",
        ["Win+H"] = "Голосовой ввод Windows",
        ["Win+L"] = "Блокировка компьютера",
        ["Ctrl+Alt+Delete"] = "Экран безопасности Windows",
        ["Alt+Tab"] = "Переключение окон",
        ["Win+Tab"] = "Представление задач",
    };

    /// <summary>
    /// Проверяет <paramref name="candidate"/> (binding, который хотят назначить команде <paramref name="assignedTo"/>)
    /// на конфликты со всеми остальными полями <paramref name="hotkeys"/> и со списком системных.
    /// Сравнение идёт по нотации <see cref="HotkeyBinding.ToString"/> без учёта регистра («ctrl» и «Ctrl» совпадают).
    /// </summary>
    public static HotkeyConflict Check(HotkeyBinding candidate, string assignedTo, HotkeySettings hotkeys)
    {
        ArgumentNullException.ThrowIfNull(hotkeys);
        ArgumentNullException.ThrowIfNull(assignedTo);

        // An empty or disabled binding is never registered, so it cannot clash with anything.
        if (candidate.IsEmpty || !candidate.Enabled)
        {
            return HotkeyConflict.None;
        }

        // Both dictionary lookup and comparison with other fields rely on this same notation.
        string candidateStr = candidate.ToString();

        // The system list is checked first, so a binding that is both system-reserved and used by
        // another command is reported as System.
        if (WellKnownSystemHotkeys.TryGetValue(candidateStr, out string? systemName))
        {
            return new HotkeyConflict(HotkeyConflictKind.System, candidate, systemName);
        }

        // Only the first clashing command found is reported, even if several share the binding.
        foreach ((string otherAssignedTo, HotkeyBinding other) in hotkeys.All)
        {
            // Skips the command being assigned so that its current value is not counted against
            // itself; names compare case-sensitively.
            if (string.Equals(otherAssignedTo, assignedTo, StringComparison.Ordinal))
            {
                continue;
            }

            // Disabled or empty bindings of other commands are ignored, so two disabled duplicates
            // never count as a conflict.
            if (other.IsEmpty || !other.Enabled)
            {
                continue;
            }

            if (string.Equals(other.ToString(), candidateStr, StringComparison.OrdinalIgnoreCase))
            {
                return new HotkeyConflict(HotkeyConflictKind.Internal, candidate, otherAssignedTo);
            }
        }

        return HotkeyConflict.None;
    }

    /// <summary>
    /// Проверяет все поля <see cref="HotkeySettings"/> на конфликты между собой и системными хоткеями.
    /// Возвращает только конфликты; пустые/чистые binding'и не входят в результат.
    /// </summary>
    public static IReadOnlyList<(string AssignedTo, HotkeyConflict Conflict)> CheckAll(HotkeySettings hotkeys)
    {
        ArgumentNullException.ThrowIfNull(hotkeys);

        // Every binding is checked against all others, so an internal clash appears twice, once
        // under each command name.
        return hotkeys.All
            .Select(x => (x.AssignedTo, Conflict: Check(x.Binding, x.AssignedTo, hotkeys)))
            .Where(x => x.Conflict.HasConflict)
            .ToList();
    }

    /// <summary>
    /// Возвращает true, если <paramref name="binding"/> попадает в список известных системных сочетаний Windows.
    /// Используется в UI, когда есть только binding без сравнения с другими полями.
    /// </summary>
    public static bool IsSystemReserved(HotkeyBinding binding)
    {
        // Unlike Check, a disabled but non-empty binding is still reported as reserved.
        return !binding.IsEmpty && WellKnownSystemHotkeys.ContainsKey(binding.ToString());
    }
}
