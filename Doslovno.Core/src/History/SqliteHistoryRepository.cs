/*
 * Stores recognition history entries in a SQLite file through one connection opened in the
 * constructor and held until Dispose. Every public method takes the same lock, checks that the
 * repository is still open, and uses a fresh command on that shared connection. Each entry is
 * stored with a lower-cased copy of its text, and an FTS5 index over that copy is kept in step by
 * triggers. Search lower-cases the query the same way and turns it into prefix terms. Results from
 * both All and Search come newest first.
 */
using System.Globalization;
using System.Text;
using Doslovno.Core.Geometry;
using Doslovno.Core.Recognition;
using Microsoft.Data.Sqlite;

namespace Doslovno.Core.History;

public sealed class SqliteHistoryRepository : IHistoryRepository {
    
    /// <summary>
    /// Sorts by the UTC instant and then by id, so entries captured at the same tick appear with
    /// the most recently inserted first. The ix_entries_order index uses the same key order.
    /// </summary>
    private const string OrderByNewestFirst = "ORDER BY e.captured_at_ticks DESC, e.id DESC";

    
    /// <summary>
    /// The column order here is what Read relies on: it reads by position 0 to 11, so both must
    /// change together.
    /// </summary>
    private const string SelectColumns =
        "e.id, e.text, e.thumbnail_path, e.captured_at, " +
        "e.region_x, e.region_y, e.region_w, e.region_h, " +
        "e.monitor_index, e.language, e.engine_name, e.is_pinned";

    private readonly SqliteConnection _connection;
    /// <summary>
    /// Guards both the connection and _disposed, so commands never run on the connection from two
    /// threads at once or after it is closed.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;

    public SqliteHistoryRepository(string databasePath) {
        if (string.IsNullOrWhiteSpace(databasePath)) {
            throw new ArgumentException("Путь к файлу истории не задан.", nameof(databasePath));
        }

        // Resolved once, so the path used for the connection and shown in errors does not depend
        // on a later change of the current directory.
        DatabasePath = Path.GetFullPath(databasePath);

        var directory = Path.GetDirectoryName(DatabasePath);
        // A bare root path gives no directory name, and Directory.CreateDirectory would throw on
        // an empty string.
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }

        // With pooling off, closing the connection actually releases the database file instead of
        // keeping it open in a pool.
        var builder = new SqliteConnectionStringBuilder {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };

        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();

        // Sets WAL journaling and NORMAL sync before the schema is created.
        ExecuteScript("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");

        EnsureSchema();
    }

    /// <summary>Полный путь к файлу истории.</summary>
    public string DatabasePath { get; }

    public HistoryEntry Add(HistoryEntry entry) {
        ArgumentNullException.ThrowIfNull(entry);

        lock (_gate) {
            ThrowIfDisposed();

            using var command = _connection.CreateCommand();
            command.CommandText = """
                INSERT INTO entries (text, text_norm, thumbnail_path, captured_at, captured_at_ticks,
                                     region_x, region_y, region_w, region_h,
                                     monitor_index, language, engine_name, is_pinned)
                VALUES ($text, $norm, $thumb, $at, $ticks,
                        $x, $y, $w, $h,
                        $monitor, $lang, $engine, $pinned)
                RETURNING id;
                """;
            command.Parameters.AddWithValue("$text", entry.Text);
            // text_norm is the column the FTS index reads, copied by the insert trigger; it is
            // never returned to callers.
            command.Parameters.AddWithValue("$norm", Normalize(entry.Text));
            command.Parameters.AddWithValue("$thumb", (object?)entry.ThumbnailPath ?? DBNull.Value);
            // The "o" round-trip string keeps the original offset so Read can restore it exactly,
            // while the UTC ticks give one ordering key across different offsets.
            command.Parameters.AddWithValue("$at", entry.CapturedAt.ToString("o", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$ticks", entry.CapturedAt.UtcTicks);
            command.Parameters.AddWithValue("$x", entry.Region.X);
            command.Parameters.AddWithValue("$y", entry.Region.Y);
            command.Parameters.AddWithValue("$w", entry.Region.Width);
            command.Parameters.AddWithValue("$h", entry.Region.Height);
            command.Parameters.AddWithValue("$monitor", entry.MonitorIndex);
            command.Parameters.AddWithValue("$lang", (int)entry.Language);
            command.Parameters.AddWithValue("$engine", entry.EngineName);
            command.Parameters.AddWithValue("$pinned", entry.IsPinned ? 1 : 0);

            // RETURNING id yields the new row id. Any Id already set on the argument is ignored;
            // the caller gets a copy carrying the stored id.
            var id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            return entry with { Id = id };
        }
    }

    public IReadOnlyList<HistoryEntry> All() {
        lock (_gate) {
            ThrowIfDisposed();

            using var command = _connection.CreateCommand();
            command.CommandText = $"SELECT {SelectColumns} FROM entries e {OrderByNewestFirst};";
            return Read(command);
        }
    }

    public void Delete(long id) {
        lock (_gate) {
            ThrowIfDisposed();
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM entries WHERE id = $id;";
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    public void SetPinned(long id, bool pinned) {
        lock (_gate) {
            ThrowIfDisposed();
            using var command = _connection.CreateCommand();
            command.CommandText = "UPDATE entries SET is_pinned = $pinned WHERE id = $id;";
            command.Parameters.AddWithValue("$pinned", pinned ? 1 : 0);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    public void Clear() {
        lock (_gate) {
            ThrowIfDisposed();
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM entries;";
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A blank or whitespace-only query returns the full history rather than nothing.
    /// </summary>
    public IReadOnlyList<HistoryEntry> Search(string query) {
        if (string.IsNullOrWhiteSpace(query)) {
            return All();
        }

        // Example: "Hello, wor-ld" is lower-cased and split on non-letters into the expression
        // "hello"* "wor"* "ld"*. FTS5 requires all of them to match. A query made only of
        // punctuation, such as "!!", yields an empty expression.
        var match = BuildMatchExpression(query);
        if (match.Length == 0) {
            // Запрос вырожден: после очистки не осталось ни одного терма.
            return Array.Empty<HistoryEntry>();
        }

        lock (_gate) {
            ThrowIfDisposed();
            using var command = _connection.CreateCommand();
            // The FTS row id equals entries.id, so the join returns the full stored row for each
            // match.
            command.CommandText = $"""
SELECT {SelectColumns}
FROM entries_fts f
JOIN entries e ON e.id = f.rowid
WHERE entries_fts MATCH $match
{OrderByNewestFirst};
""";
            command.Parameters.AddWithValue("$match", match);
            return Read(command);
        }
    }

    /// <summary>
    /// Safe to call repeatedly; after the first call every other public method throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() {
        lock (_gate) {
            if (_disposed) {
                return;
            }

            _disposed = true;
            _connection.Close();
            _connection.Dispose();
        }
    }

    

    /// <summary>
    /// The FTS table uses external content, so it stores no copy of the text. The triggers must
    /// feed it the old values through the 'delete' command, or the index drifts from the table.
    /// Every UPDATE, including SetPinned, re-indexes the row. The unicode61 tokenizer with
    /// remove_diacritics 2 also folds accents at search time.
    /// </summary>
    private void EnsureSchema() {
        ExecuteScript("""
CREATE TABLE IF NOT EXISTS entries (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    text              TEXT    NOT NULL,
    text_norm         TEXT    NOT NULL,
    thumbnail_path    TEXT        NULL,
    captured_at       TEXT    NOT NULL,
    captured_at_ticks INTEGER NOT NULL,
    region_x          INTEGER NOT NULL,
    region_y          INTEGER NOT NULL,
    region_w          INTEGER NOT NULL,
    region_h          INTEGER NOT NULL,
    monitor_index     INTEGER NOT NULL,
    language          INTEGER NOT NULL,
    engine_name       TEXT    NOT NULL,
    is_pinned         INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IF NOT EXISTS ix_entries_order ON entries (captured_at_ticks DESC, id DESC);

CREATE VIRTUAL TABLE IF NOT EXISTS entries_fts USING fts5 (
    text_norm,
    content='entries',
    content_rowid='id',
    tokenize="unicode61 remove_diacritics 2"
);

CREATE TRIGGER IF NOT EXISTS entries_after_insert AFTER INSERT ON entries BEGIN
    INSERT INTO entries_fts(rowid, text_norm) VALUES (new.id, new.text_norm);
END;

CREATE TRIGGER IF NOT EXISTS entries_after_delete AFTER DELETE ON entries BEGIN
    INSERT INTO entries_fts(entries_fts, rowid, text_norm) VALUES ('delete', old.id, old.text_norm);
END;

CREATE TRIGGER IF NOT EXISTS entries_after_update AFTER UPDATE ON entries BEGIN
    INSERT INTO entries_fts(entries_fts, rowid, text_norm) VALUES ('delete', old.id, old.text_norm);
    INSERT INTO entries_fts(rowid, text_norm) VALUES (new.id, new.text_norm);
END;
""");
    }

    /// <summary>
    /// Takes no lock. It is called only from the constructor, before the instance can be shared.
    /// </summary>
    private void ExecuteScript(string sql) {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads columns by position in SelectColumns order. A NULL thumbnail comes back as null, and
    /// the language integer written by Add is cast back to TextLanguage.
    /// </summary>
    private static List<HistoryEntry> Read(SqliteCommand command) {
        var result = new List<HistoryEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) {
            result.Add(new HistoryEntry(
                Id: reader.GetInt64(0),
                Text: reader.GetString(1),
                ThumbnailPath: reader.IsDBNull(2) ? null : reader.GetString(2),
                CapturedAt: DateTimeOffset.ParseExact(
                    reader.GetString(3), "o", CultureInfo.InvariantCulture),
                Region: new PixelRect(
                    reader.GetInt32(4), reader.GetInt32(5),
                    reader.GetInt32(6), reader.GetInt32(7)),
                MonitorIndex: reader.GetInt32(8),
                Language: (TextLanguage)reader.GetInt32(9),
                EngineName: reader.GetString(10),
                IsPinned: reader.GetInt32(11) != 0));
        }
        return result;
    }

    /// <summary>
    /// Одно на всё хранилище правило нормализации: им приводятся и сохраняемый текст, и поисковый запрос.
    /// </summary>
    private static string Normalize(string value) => value.ToLowerInvariant();

    /// <summary>
    /// Any character that is not a letter or digit ends the current token. Each token becomes one
    /// quoted prefix term, separated by spaces.
    /// </summary>
    private static string BuildMatchExpression(string query) {
        var expression = new StringBuilder();
        var token = new StringBuilder();

        void AppendToken() {
            if (token.Length == 0) {
                return;
            }

            if (expression.Length > 0) {
                expression.Append(' ');
            }

            // Quoting makes the token a plain string for FTS5, so it is never read as an operator
            // or a column filter. The trailing * turns it into a prefix search, so "wor" also
            // matches "world".
            expression.Append('"').Append(token.ToString().Replace("\"", "\"\"", StringComparison.Ordinal)).Append("\"*");
            token.Clear();
        }

        var normalized = Normalize(query);
        for (var i = 0; i < normalized.Length; i++) {
            var ch = normalized[i];
            if (char.IsLetterOrDigit(ch)) {
                token.Append(ch);
            } else {
                AppendToken();
            }
        }

        // Adds the last token, because a query that ends in a letter or digit has no separator
        // after it.
        AppendToken();
        return expression.ToString();
    }

    /// <summary>
    /// Callers invoke this while holding _gate, so the flag cannot change between this check and
    /// the command that follows.
    /// </summary>
    private void ThrowIfDisposed() {
        if (_disposed) {
            throw new ObjectDisposedException(nameof(SqliteHistoryRepository), $"История уже закрыта: {DatabasePath}");
        }
    }
}
