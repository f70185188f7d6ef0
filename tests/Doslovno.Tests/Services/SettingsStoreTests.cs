/*
 * Tests how the settings store writes and reads JSON through the real file system inside a
 * temporary folder. One test saves settings that change a value in every section and loads them
 * back through a new store, then compares the two by equality. The other tests write config files
 * by hand. One checks that an older version is migrated and rewritten, and the other checks that
 * an unreadable file is moved aside and replaced by defaults.
 */
using System.Text.Json.Nodes;
using Doslovno.Core.Settings;
using Doslovno.Core.Text;

namespace Doslovno.Tests.Services;

public sealed class SettingsStoreTests
{
    [Fact]
    public void SaveThenLoad_KeepsEverySetting()
    {
        using var folder = new TempFolder();
        // The "sub" folder does not exist yet, so saving has to create the missing directories.
        var path = Path.Combine(folder.Path, "sub", "config.json");
        var settings = new AppSettings
        {
            General = new() { RunAtStartup = true, MinimizeToTrayOnClose = false, Language = InterfaceLanguage.English, Theme = AppTheme.Light, OnboardingDone = true },
            Hotkeys = new()
            {
                CaptureRegion = new("Alt", "Q"),
                RepeatLastRegion = new("Ctrl", "W", false),
                CaptureFullScreen = new("Ctrl+Alt", "F"),
                CaptureWindowUnderCursor = new("Ctrl+Alt", "U"),
                OpenHistory = new("Ctrl+Alt", "H"),
                TogglePrivateMode = new("Ctrl+Alt", "P"),
                ToggleCaptureExclusion = HotkeyBinding.None,
            },
            Recognition = new() { Russian = false, English = false, EnhanceSmallText = false, AutoInvertDarkThemes = false, DetectBarcodes = false },
            Copy = new() { AfterRecognition = PostRecognitionAction.Ask, Payload = ClipboardPayload.TextAndImage, DefaultTextMode = TextLayoutMode.Continuous, PlaySound = true, ShowToast = false },
            History = new() { Enabled = false, Limit = 5, AutoCleanupDays = 7, PrivateModeByDefault = true },
        };

        // Saving and loading use separate store instances, so only what reached the disk can
        // satisfy the load.
        new SettingsStore(new SystemSettingsFileSystem(path)).Save(settings);
        var load = new SettingsStore(new SystemSettingsFileSystem(path)).Load();

        Assert.Equal(SettingsLoadStatus.Loaded, load.Status);
        Assert.Equal(settings, load.Settings);
    }

    [Fact]
    public void Load_OlderFormat_KeepsValuesAndWritesTheVersionBack()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "config.json");
        // The file has version 0 and sets a single value, which has to survive the migration.
        File.WriteAllText(path, "{\"Version\": 0, \"Copy\": {\"PlaySound\": true}}");

        var load = new SettingsStore(new SystemSettingsFileSystem(path)).Load();

        Assert.Equal(SettingsLoadStatus.Migrated, load.Status);
        Assert.True(load.Settings.Copy.PlaySound);
        // The file is read back from disk to check that the new version was written, not only
        // returned.
        Assert.Equal(1, (int)JsonNode.Parse(File.ReadAllText(path))!["Version"]!);
    }

    [Fact]
    public void Load_UnreadableFile_MovesItAsideAndUsesDefaults()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "config.json");
        // The theme value is not readable, so loading must fail to parse. The store then moves the
        // file, with its content unchanged, to BackupPath and falls back to defaults.
        File.WriteAllText(path, "{\"General\": {\"Theme\": \"Purple\"}}");

        var load = new SettingsStore(new SystemSettingsFileSystem(path)).Load();

        Assert.Equal(SettingsLoadStatus.Quarantined, load.Status);
        Assert.Equal(new AppSettings(), load.Settings);
        Assert.False(File.Exists(path));
        Assert.Equal("{\"General\": {\"Theme\": \"Purple\"}}", File.ReadAllText(load.BackupPath!));
    }
}
