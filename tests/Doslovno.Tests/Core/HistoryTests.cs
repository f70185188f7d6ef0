/*
 * Tests the history registry and its SQLite repository against a database file in a fresh
 * temporary directory. It uses a fixed clock with a non-zero UTC offset. The tests cover
 * newest-first listing, survival across reopening, word-prefix search, and pinning and deleting.
 * They also cover clearing, size and age limits that spare pinned entries, and storing nothing in
 * private mode or when history is disabled.
 */
using Doslovno.Core.Geometry;
using Doslovno.Core.History;
using Doslovno.Core.Recognition;
using Doslovno.Core.Settings;
using Microsoft.Data.Sqlite;

namespace Doslovno.Tests.Core;

public sealed class HistoryTests : IDisposable
{
    /// <summary>
    /// The three-hour offset lets a test check that a timestamp read back from the database keeps
    /// its offset.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.FromHours(3));

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "doslovno-history-" + Guid.NewGuid().ToString("N"));
    private readonly string _dbPath;
    private readonly SqliteHistoryRepository _repository;
    private readonly HistoryRegistry _registry;

    public HistoryTests()
    {
        _dbPath = Path.Combine(_dir, "history.db");
        _repository = new SqliteHistoryRepository(_dbPath);
        _registry = new HistoryRegistry(_repository, () => Now);
    }

    public void Dispose()
    {
        _repository.Dispose();
        // If deletion fails with an IOException, the pools are cleared and deletion is tried once
        // more, since a pooled connection can still hold the file.
        try
        {
            Directory.Delete(_dir, recursive: true);
        }
        catch (IOException)
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dir, recursive: true);
        }
    }

    /// <summary>
    /// Builds an entry with id 0; the stored copy carries the id that the repository assigns.
    /// </summary>
    private static HistoryEntry Entry(string text, DateTimeOffset at, bool pinned = false) =>
        new(0, text, "/tmp/thumb.png", at, new PixelRect(10, 20, 300, 40), 1, TextLanguage.Russian, "tesseract", pinned);

    /// <summary>
    /// A limit of zero and a cleanup age of zero switch both pruning rules off, so entries seeded
    /// by the helper are never removed during setup.
    /// </summary>
    private static readonly HistorySettings Unlimited = new() { Limit = 0, AutoCleanupDays = 0 };

    /// <summary>
    /// Returns the new id; the null-forgiving Stored! assumes this add was not skipped.
    /// </summary>
    private long Add(string text, DateTimeOffset at, HistorySettings? settings = null) =>
        _registry.Add(Entry(text, at), settings ?? Unlimited).Stored!.Id;

    [Fact]
    public void Add_StoresEntryAndAllReturnsNewestFirst()
    {
        var (outcome, stored) = _registry.Add(Entry("старая запись", Now.AddHours(-1)), new HistorySettings());
        Add("новая запись", Now);

        Assert.Equal(HistoryAddOutcome.Added, outcome);
        Assert.True(stored!.Id > 0);
        var all = _registry.All();
        Assert.Equal(["новая запись", "старая запись"], all.Select(e => e.Text));
        // The entry returned by Add equals the one read back, so every field survives the round
        // trip.
        Assert.Equal(stored, all[1]);
        Assert.Equal(Now.Offset, all[0].CapturedAt.Offset);
    }

    [Fact]
    public void Entries_SurviveReopeningTheFile()
    {
        Add("сохранится", Now);
        // The first repository is closed before a second one opens the same file, which shows the
        // entry was written to disk.
        _repository.Dispose();

        using var reopened = new SqliteHistoryRepository(_dbPath);

        Assert.Equal("сохранится", Assert.Single(reopened.All()).Text);
    }

    /// <summary>
    /// Every query word must be a case-insensitive prefix of a word in the same entry. So "hel,
    /// wor" finds one entry, while "hel мир" needs both words in one entry and finds none. A blank
    /// query returns everything newest first. A query of punctuation only returns nothing.
    /// </summary>
    [Theory]
    [InlineData("wor", "Hello world")]
    [InlineData("ПРИВ", "Привет, мир")]
    [InlineData("hel, wor", "Hello world")]
    [InlineData("hel мир", "")]
    [InlineData("42", "Счёт № 42")]
    [InlineData("  ", "Счёт № 42|Hello world|Привет, мир")]
    [InlineData("!!! ...", "")]
    public void Search_MatchesAllWordPrefixes(string query, string expected)
    {
        Add("Привет, мир", Now.AddMinutes(-2));
        Add("Hello world", Now.AddMinutes(-1));
        Add("Счёт № 42", Now);

        var found = _registry.Search(query).Select(e => e.Text);

        Assert.Equal(expected, string.Join("|", found));
    }

    [Fact]
    public void PinAndDelete_KeepSearchInStep()
    {
        var keep = Add("закреплённый текст", Now);
        var drop = Add("удаляемый текст", Now);

        _registry.Pin(keep, true);
        _registry.Delete(drop);

        // The deleted entry is gone from search results, and the pin set through Pin comes back
        // with the result.
        var found = Assert.Single(_registry.Search("текст"));
        Assert.Equal(keep, found.Id);
        Assert.True(found.IsPinned);
        _registry.Pin(keep, false);
        Assert.False(Assert.Single(_registry.All()).IsPinned);
    }

    [Fact]
    public void Clear_RemovesEverything()
    {
        Add("один", Now);
        Add("два", Now);

        _registry.Clear();

        Assert.Empty(_registry.All());
        Assert.Empty(_registry.Search("од"));
    }

    [Fact]
    public void Limit_RemovesOldestUnpinnedAndKeepsPinned()
    {
        var pinned = Add("закреплена, самая старая", Now.AddDays(-3));
        _registry.Pin(pinned, true);
        Add("старая", Now.AddDays(-2));
        Add("средняя", Now.AddDays(-1));

        // Worked case: four entries, a limit of 2, and the pinned one counts toward it. That
        // leaves one unpinned slot, which goes to the newest entry, so the two older unpinned
        // entries are removed.
        Add("новая", Now, new HistorySettings { Limit = 2 });

        Assert.Equal(["новая", "закреплена, самая старая"], _registry.All().Select(e => e.Text));
    }

    [Fact]
    public void AgeCleanup_RemovesOlderUnpinnedAndKeepsPinned()
    {
        var pinned = Add("закреплена", Now.AddDays(-40));
        _registry.Pin(pinned, true);
        Add("устарела", Now.AddDays(-31));
        Add("ровно на пороге", Now.AddDays(-30));

        // With a 30-day cleanup, the 31-day-old entry goes while the one exactly 30 days old
        // stays, so only entries strictly older than the cutoff are removed; the pinned 40-day
        // entry stays.
        Add("свежая", Now, new HistorySettings { Limit = 0, AutoCleanupDays = 30 });

        Assert.Equal(["свежая", "ровно на пороге", "закреплена"], _registry.All().Select(e => e.Text));
    }

    /// <summary>
    /// Private mode blocks storage even with history enabled; disabled history is checked with
    /// private mode off.
    /// </summary>
    [Theory]
    [InlineData(true, true, HistoryAddOutcome.SkippedPrivateMode)]
    [InlineData(false, false, HistoryAddOutcome.SkippedDisabled)]
    public void Add_InPrivateModeOrWhenDisabled_StoresNothing(bool privateMode, bool enabled, HistoryAddOutcome expected)
    {
        _registry.PrivateMode = privateMode;

        var (outcome, stored) = _registry.Add(Entry("секрет", Now), new HistorySettings { Enabled = enabled });

        Assert.Equal(expected, outcome);
        Assert.Null(stored);
        // Reads the repository directly, so a skipped add cannot be hidden by the registry.
        Assert.Empty(_repository.All());
    }

    [Fact]
    public void Repository_AfterDispose_Throws()
    {
        _repository.Dispose();

        Assert.Throws<ObjectDisposedException>(() => _repository.All());
    }
}
