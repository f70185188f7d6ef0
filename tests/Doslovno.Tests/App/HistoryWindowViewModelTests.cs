/*
 * Tests the history window view model against a real SQLite-backed history registry in a temporary
 * folder, with a clipboard spy in place of the system clipboard. Each test seeds entries through
 * the registry, builds the view model over it, then drives its commands and properties. It then
 * checks both the view model's list and the registry, so that the two are shown to stay in step.
 * The fixed clock makes entry ages and the newest-first order repeatable.
 */
using Doslovno.App.ViewModels;
using Doslovno.Core.Clipboard;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Geometry;
using Doslovno.Core.History;
using Doslovno.Core.Recognition;
using Doslovno.Core.Settings;
using Doslovno.Tests.Services;
using Microsoft.Data.Sqlite;

namespace Doslovno.Tests.App;

public sealed class HistoryWindowViewModelTests : IDisposable
{
    /// <summary>
    /// Fixed clock handed to the registry; every seeded entry is dated relative to it, so ordering
    /// never depends on wall time.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private readonly TempFolder _folder = new();
    private readonly SqliteHistoryRepository _repository;
    private readonly HistoryRegistry _history;
    private readonly ClipboardSpy _clipboard = new();
    private readonly IAppLogger _logger = FileLogger.Start(new MemoryLog(), "test");

    public HistoryWindowViewModelTests()
    {
        _repository = new SqliteHistoryRepository(Path.Combine(_folder.Path, "history.db"));
        _history = new HistoryRegistry(_repository, () => Now);
    }

    /// <summary>
    /// The repository is disposed and the SQLite pools are cleared before the folder is deleted, so
    /// no pooled connection still holds the database file open at that point.
    /// </summary>
    public void Dispose()
    {
        _repository.Dispose();
        SqliteConnection.ClearAllPools();
        _folder.Dispose();
    }

    /// <summary>
    /// Adds one entry dated minutesAgo before the fixed clock, using default history settings; id 0
    /// is passed in and the registry assigns the real one.
    /// </summary>
    private void Add(string text, int minutesAgo) => _history.Add(
        new HistoryEntry(0, text, null, Now.AddMinutes(-minutesAgo), new PixelRect(0, 0, 200, 30), 0, TextLanguage.Russian, "tesseract"),
        new HistorySettings());

    [Fact]
    public void SearchPinDeleteAndCopy_GoThroughTheRegistry()
    {
        Add("Счёт № 1520 от 3 марта", 30);
        Add("Договор поставки", 20);
        Add("Счёт № 1521 от 4 марта", 10);
        var vm = new HistoryWindowViewModel(_history, _clipboard, _logger);
        Assert.Equal(3, vm.Entries.Count);

        // A lowercase query is expected to find the capitalised entries, newest first, and to
        // leave out the entry that lacks the word.
        vm.SearchText = "счёт";

        Assert.Equal(["Счёт № 1521 от 4 марта", "Счёт № 1520 от 3 марта"], vm.Entries.Select(e => e.Text));

        // After filtering, index 1 is the older matching entry, so the pin and the later copy both
        // act on it.
        vm.PinCommand.Execute(vm.Entries[1]);

        Assert.True(vm.Entries[1].IsPinned);
        Assert.True(_history.All().Single(e => e.Text.Contains("1520")).IsPinned);

        vm.CopyCommand.Execute(vm.Entries[1]);

        Assert.Equal(["Счёт № 1520 от 3 марта"], _clipboard.Texts);

        // Deleting index 0 removes the newer match: the filtered list keeps one item and the
        // registry drops from three entries to two.
        vm.DeleteCommand.Execute(vm.Entries[0]);

        Assert.Equal(["Счёт № 1520 от 3 марта"], vm.Entries.Select(e => e.Text));
        Assert.Equal(2, _history.All().Count);

        // A query that matches nothing sets HasNoMatches but not IsEmptyState, which is expected
        // only when the history itself is empty.
        vm.SearchText = "накладная";

        Assert.True(vm.HasNoMatches);
        Assert.False(vm.IsEmptyState);
    }

    [Fact]
    public void Clear_RemovesEverything()
    {
        Add("запись", 5);
        var vm = new HistoryWindowViewModel(_history, _clipboard, _logger);

        vm.ClearCommand.Execute(null);

        Assert.Empty(_history.All());
        Assert.Empty(vm.Entries);
        Assert.True(vm.IsEmptyState);
    }

    [Fact]
    public void EmptyState_RaisesCaptureAndPrivateModeChanges()
    {
        var vm = new HistoryWindowViewModel(_history, _clipboard, _logger);
        var captures = 0;
        var modes = new List<bool>();
        vm.CaptureRequested += () => captures++;
        vm.PrivateModeChanged += modes.Add;

        vm.CaptureCommand.Execute(null);
        vm.IsPrivateMode = true;

        Assert.True(vm.IsEmptyState);
        Assert.Equal(1, captures);
        Assert.Equal([true], modes);
        Assert.StartsWith("Приватный режим", vm.EmptyText);
    }

    /// <summary>
    /// Records each text written; image writes throw, so any unexpected image payload fails the
    /// test.
    /// </summary>
    private sealed class ClipboardSpy : IClipboardWriter
    {
        public List<string> Texts { get; } = [];

        public void WriteText(string text) => Texts.Add(text);

        public void WriteImage(ClipboardImage image) => throw new NotSupportedException();

        public void WriteTextAndImage(string text, ClipboardImage image) => throw new NotSupportedException();
    }
}
