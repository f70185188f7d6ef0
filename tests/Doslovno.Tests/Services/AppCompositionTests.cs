/*
 * Tests AppComposition.Create with a "--data" argument pointing at a temporary folder. The
 * settings store must use config.json in that folder, and the load status must match the file's
 * state. The first log line must contain the version, and other lines must name the folder with
 * the option and record the outcome.
 */
using Doslovno.App.Startup;
using Doslovno.Core.Settings;

namespace Doslovno.Tests.Services;

public sealed class AppCompositionTests
{
    [Theory]
    [InlineData(null, SettingsLoadStatus.Defaults, "файла нет")]
    [InlineData("{\"Version\": 1, \"General\": {\"Theme\": \"Dark\"}}", SettingsLoadStatus.Loaded, "Настройки загружены")]
    [InlineData("{\"General\": {\"Theme\": \"Dark\"}}", SettingsLoadStatus.Migrated, "перенесён в формат 1")]
    [InlineData("{ \"General\": ", SettingsLoadStatus.Quarantined, "Бэкап битого конфига")]
    public void Create_WithDataFolder_LoadsSettingsFromItAndLogsTheOutcome(string? file, SettingsLoadStatus status, string logged)
    {
        using var folder = new TempFolder();
        var config = Path.Combine(folder.Path, "config.json");
        if (file is not null)
        {
            File.WriteAllText(config, file);
        }

        var log = new MemoryLog();

        var composition = AppComposition.Create(["--data", folder.Path], log);

        Assert.Equal(config, composition.SettingsStore.Path);
        Assert.Equal(status, composition.SettingsLoad.Status);
        Assert.Contains(composition.Version, log.Lines[0]);
        Assert.Contains(log.Lines, line => line.Contains(folder.Path) && line.Contains("--data"));
        Assert.Contains(log.Lines, line => line.Contains(logged));

        // Saving afterwards must create config.json even when none existed or the broken one was
        // set aside.
        composition.SettingsStore.Save(composition.Settings);
        Assert.True(File.Exists(config));
    }
}
