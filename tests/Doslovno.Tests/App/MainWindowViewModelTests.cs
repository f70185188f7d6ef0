/*
 * Tests the main window view model built from a full app composition over a temporary data folder.
 * One test checks which notice appears when the settings file is missing, readable, or broken. The
 * other test feeds a history registry and a last-region store through Refresh. It then checks the
 * recent-entries list and the region text.
 */
using Doslovno.App.Startup;
using Doslovno.App.ViewModels;
using Doslovno.Core.Capture;
using Doslovno.Core.Geometry;
using Doslovno.Core.History;
using Doslovno.Core.Recognition;
using Doslovno.Core.Settings;
using Doslovno.Tests.Services;
using Microsoft.Data.Sqlite;

namespace Doslovno.Tests.App;

public sealed class MainWindowViewModelTests
{
    /// <summary>
    /// Writes config.json only when text is given, so a null config tests start-up with no settings
    /// file; the folder reaches the composition through the --data argument.
    /// </summary>
    private static AppComposition Compose(TempFolder folder, string? config)
    {
        if (config is not null)
        {
            File.WriteAllText(Path.Combine(folder.Path, "config.json"), config);
        }

        return AppComposition.Create(["--data", folder.Path], new MemoryLog());
    }

    /// <summary>
    /// An empty expected notice means no notice at all, so HasSettingsNotice must be false;
    /// truncated JSON is expected to produce a notice that the file was damaged.
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData("{\"General\": {\"Theme\": \"Dark\"}}", "Настройки перенесены")]
    [InlineData("{ \"General\": ", "Файл настроек был повреждён")]
    public void SettingsFileNotice_FollowsHowTheSettingsLoaded(string? config, string notice)
    {
        using var folder = new TempFolder();

        var vm = new MainWindowViewModel(Compose(folder, config));

        Assert.StartsWith(notice, vm.SettingsNoticeText);
        Assert.Equal(notice.Length > 0, vm.HasSettingsNotice);
    }

    [Fact]
    public void Refresh_ShowsTheThreeNewestEntriesAndTheLastRegion()
    {
        using var folder = new TempFolder();
        var now = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var repository = new SqliteHistoryRepository(Path.Combine(folder.Path, "history.db"));
        try
        {
            var history = new HistoryRegistry(repository, () => now);
            // Four entries ten minutes apart, so the three newest are the last three in this list,
            // shown in reverse order.
            foreach (var (text, minutes) in new[] { ("первая", 40), ("вторая", 30), ("третья", 20), ("четвёртая", 10) })
            {
                history.Add(new HistoryEntry(0, text, null, now.AddMinutes(-minutes), new PixelRect(0, 0, 10, 10), 0, TextLanguage.Russian, "tesseract"), new HistorySettings());
            }

            var lastRegion = new LastRegionStore();
            lastRegion.Remember(new CaptureRegion(new PixelRect(100, 50, 640, 480), new PixelRect(0, 0, 1920, 1080), 0, "DISPLAY1", DpiScale.Scale100, now));
            var vm = new MainWindowViewModel(Compose(folder, null));
            Assert.True(vm.HasNoRecentEntries);
            Assert.False(vm.HasLastRegion);

            // Refresh runs twice to show that repeating it does not duplicate the recent entries.
            vm.Refresh(history, lastRegion, now);
            vm.Refresh(history, lastRegion, now);

            Assert.Equal(["четвёртая", "третья", "вторая"], vm.RecentEntries.Select(e => e.Preview));
            Assert.True(vm.HasRecentEntries);
            // The region text shows only the width and height of the remembered rectangle, 640 and
            // 480, not its position.
            Assert.Equal("640 × 480", vm.LastRegionText);
            Assert.True(vm.HasLastRegion);
        }
        finally
        {
            // Clearing the pools after dispose releases the database file before the temp folder
            // is deleted at the end of the method.
            repository.Dispose();
            SqliteConnection.ClearAllPools();
        }
    }
}
