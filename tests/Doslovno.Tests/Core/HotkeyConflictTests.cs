/*
 * Tests the hotkey conflict detector, which compares a binding with a list of system-reserved
 * shortcuts and with the other commands' bindings in a HotkeySettings. Check takes the binding and
 * the command it is meant for. CheckAll reports every command involved in a clash. Modifier and
 * key text is matched regardless of case, and disabled bindings of other commands are ignored.
 */
using Doslovno.Core.Hotkeys;
using Doslovno.Core.Settings;

namespace Doslovno.Tests.Core;

public class HotkeyConflictTests
{
    /// <summary>
    /// Default settings; these tests rely on CaptureRegion defaulting to Ctrl+Shift+T and
    /// RepeatLastRegion to Ctrl+Shift+R.
    /// </summary>
    private static readonly HotkeySettings Defaults = new();

    [Fact]
    public void Check_SystemHotkey_IsSystemConflict()
    {
        var conflict = HotkeyConflictDetector.Check(new HotkeyBinding("win+shift", "s"), nameof(HotkeySettings.CaptureRegion), Defaults);

        Assert.Equal(HotkeyConflictKind.System, conflict.Kind);
        Assert.Equal("Ножницы Windows", conflict.ConflictsWith);
        Assert.True(conflict.HasConflict);
    }

    [Fact]
    public void Check_BindingOfAnotherCommand_IsInternalConflict()
    {
        var conflict = HotkeyConflictDetector.Check(new HotkeyBinding("ctrl+shift", "r"), nameof(HotkeySettings.OpenHistory), Defaults);

        Assert.Equal(HotkeyConflictKind.Internal, conflict.Kind);
        Assert.Equal(nameof(HotkeySettings.RepeatLastRegion), conflict.ConflictsWith);
    }

    /// <summary>
    /// Three cases that give HotkeyConflict.None: the command's own default binding, a disabled
    /// system shortcut, and a combination that nothing uses.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift", "T", true, nameof(HotkeySettings.CaptureRegion))]
    [InlineData("Win+Shift", "S", false, nameof(HotkeySettings.CaptureRegion))]
    [InlineData("Ctrl+Alt", "O", true, nameof(HotkeySettings.OpenHistory))]
    public void Check_OwnDisabledEmptyOrFreeBinding_HasNoConflict(string modifiers, string key, bool enabled, string assignedTo)
    {
        var conflict = HotkeyConflictDetector.Check(new HotkeyBinding(modifiers, key, enabled), assignedTo, Defaults);

        Assert.Equal(HotkeyConflict.None, conflict);
    }

    [Fact]
    public void Check_IgnoresDisabledBindingsOfOtherCommands()
    {
        var hotkeys = Defaults with { RepeatLastRegion = new HotkeyBinding("Ctrl+Shift", "R", Enabled: false) };

        var conflict = HotkeyConflictDetector.Check(new HotkeyBinding("Ctrl+Shift", "R"), nameof(HotkeySettings.OpenHistory), hotkeys);

        Assert.False(conflict.HasConflict);
    }

    /// <summary>
    /// When a binding is both system-reserved and held by another command, the system kind is the
    /// one reported.
    /// </summary>
    [Fact]
    public void Check_SystemWinsOverInternal()
    {
        var hotkeys = Defaults with { CaptureRegion = new HotkeyBinding("Win", "G") };

        var conflict = HotkeyConflictDetector.Check(new HotkeyBinding("Win", "G"), nameof(HotkeySettings.OpenHistory), hotkeys);

        Assert.Equal(HotkeyConflictKind.System, conflict.Kind);
    }

    [Fact]
    public void CheckAll_ReportsBothSidesOfAClashAndSystemBindings()
    {
        var hotkeys = Defaults with
        {
            CaptureFullScreen = new HotkeyBinding("Ctrl+Shift", "T"),
            OpenHistory = new HotkeyBinding("Win", "L"),
        };

        var conflicts = HotkeyConflictDetector.CheckAll(hotkeys);

        // Both commands sharing Ctrl+Shift+T are reported, each naming the other, followed by the
        // system clash; the order of this list is part of the expectation.
        Assert.Equal(
            [
                (nameof(HotkeySettings.CaptureRegion), HotkeyConflictKind.Internal, nameof(HotkeySettings.CaptureFullScreen)),
                (nameof(HotkeySettings.CaptureFullScreen), HotkeyConflictKind.Internal, nameof(HotkeySettings.CaptureRegion)),
                (nameof(HotkeySettings.OpenHistory), HotkeyConflictKind.System, "Блокировка компьютера"),
            ],
            conflicts.Select(c => (c.AssignedTo, c.Conflict.Kind, c.Conflict.ConflictsWith)));
        // Default settings hold no conflicts.
        Assert.Empty(HotkeyConflictDetector.CheckAll(Defaults));
    }

    /// <summary>
    /// IsSystemReserved ignores Enabled, since a disabled Win+L still counts, and returns false for
    /// a binding without a key.
    /// </summary>
    [Theory]
    [InlineData("Win", "L", false, true)]
    [InlineData("Ctrl+Shift", "T", true, false)]
    [InlineData("Win", "", true, false)]
    public void IsSystemReserved_LooksOnlyAtTheSystemList(string modifiers, string key, bool enabled, bool expected)
    {
        Assert.Equal(expected, HotkeyConflictDetector.IsSystemReserved(new HotkeyBinding(modifiers, key, enabled)));
    }
}
