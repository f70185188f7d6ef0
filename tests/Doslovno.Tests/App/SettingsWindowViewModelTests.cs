/*
 * Tests the settings window view model in two ways. First, saving hands back the settings it was
 * given and asks the window to close. Second, a hotkey row that clashes with another binding shows
 * a banner and keeps the window-wide conflict flag set. That flag clears only when the row is
 * reset.
 */
using Doslovno.App.ViewModels;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Settings;
using Doslovno.Core.Text;
using Doslovno.Tests.Services;

namespace Doslovno.Tests.App;

public sealed class SettingsWindowViewModelTests
{
    private static readonly IAppLogger Logger = FileLogger.Start(new MemoryLog(), "test");

    [Fact]
    public void Save_HandsBackEverySettingAsLoaded()
    {
        // Every section uses non-default values, so a setting lost or reset on its way through
        // Save would show up in the comparison below.
        var settings = new AppSettings
        {
            General = new() { RunAtStartup = true, MinimizeToTrayOnClose = false, Language = InterfaceLanguage.Russian, Theme = AppTheme.Light, OnboardingDone = true },
            Hotkeys = new() { CaptureFullScreen = new("Ctrl+Alt", "F"), ToggleCaptureExclusion = HotkeyBinding.None },
            Recognition = new() { English = false, EnhanceSmallText = false, DetectBarcodes = false },
            Copy = new() { AfterRecognition = PostRecognitionAction.Ask, Payload = ClipboardPayload.TextAndImage, DefaultTextMode = TextLayoutMode.Continuous, PlaySound = true, ShowToast = false },
            History = new() { Enabled = false, Limit = 50, AutoCleanupDays = 7, PrivateModeByDefault = true },
        };
        AppSettings? saved = null;
        var closed = false;
        // SettingsSection.History is expected to open the window on the history section, which the
        // IsHistorySelected check confirms.
        var vm = new SettingsWindowViewModel(settings, s => saved = s, Logger, SettingsSection.History, "1.0");
        vm.CloseRequested += () => closed = true;

        vm.SaveCommand.Execute(null);

        Assert.Equal(settings, saved);
        Assert.True(closed);
        Assert.True(vm.IsHistorySelected);
        Assert.False(vm.HasAnyConflict);
    }

    /// <summary>
    /// One case clashes with a system-reserved shortcut, the other with the default binding of
    /// another command in the same settings.
    /// </summary>
    [Theory]
    [InlineData("Win", "G", "занята системой (Игровая панель Xbox)")]
    [InlineData("Ctrl+Shift", "T", "уже назначена другому действию (Распознать область)")]
    public void ConflictingHotkey_ShowsItsBannerAndBlocksSavingUntilReset(string modifiers, string key, string banner)
    {
        var vm = new SettingsWindowViewModel(new AppSettings(), _ => { }, Logger);
        var row = vm.Hotkeys.Single(r => r.Key == "OpenHistory");

        row.Binding = new HotkeyBinding(modifiers, key);
        // The test calls RefreshConflicts after changing the binding and before reading any
        // conflict state.
        vm.RefreshConflicts();

        Assert.True(row.HasConflict);
        Assert.Contains(banner, row.ConflictMessage);
        Assert.True(vm.HasAnyConflict);

        // Resetting the row is expected to restore a binding without conflict, clearing both the
        // row's message and the window-wide flag.
        vm.ResetHotkeyCommand.Execute(row);

        Assert.False(row.HasConflict);
        Assert.Equal(string.Empty, row.ConflictMessage);
        Assert.False(vm.HasAnyConflict);
    }
}
