using Microsoft.Data.Sqlite;

namespace Wamdah.Services;

/// <summary>
/// Single SQLite database holding history, bookmarks, downloads and logins.
/// A single connection guarded by a lock — browser workloads are tiny and bursty, so a pool buys nothing.
/// </summary>
public sealed class Database : IDisposable
{
    private readonly SqliteConnection _conn;
    private readonly object _gate = new();

    private Database(SqliteConnection conn) => _conn = conn;

    public static Database Open()
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = AppPaths.DatabaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = false   // single long-lived connection — no pool needed
        }.ToString());
        conn.Open();

        var db = new Database(conn);
        db.Exec("PRAGMA journal_mode=WAL;");        // readers never block the writer
        db.Exec("PRAGMA synchronous=NORMAL;");      // safe under WAL, far fewer fsyncs
        db.Exec("PRAGMA temp_store=MEMORY;");
        db.Exec("PRAGMA cache_size=-2000;");        // ~2 MB page cache is plenty here
        db.CreateSchema();
        return db;
    }

    /// <summary>
    /// IF NOT EXISTS lets this run on every start without altering existing tables or data. The
    /// list_name default must stay equal to BookmarkService.DefaultList, and UNIQUE(origin,
    /// username) allows one login row per account per origin.
    /// </summary>
    private void CreateSchema() => Exec(@"
CREATE TABLE IF NOT EXISTS history (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    url        TEXT NOT NULL,
    title      TEXT NOT NULL DEFAULT '',
    visited_at INTEGER NOT NULL,
    visit_count INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS ix_history_time ON history(visited_at DESC);
CREATE INDEX IF NOT EXISTS ix_history_url  ON history(url);

CREATE TABLE IF NOT EXISTS bookmarks (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    url       TEXT NOT NULL,
    title     TEXT NOT NULL DEFAULT '',
    list_name TEXT NOT NULL DEFAULT 'Bookmarks bar',
    added_at  INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_bookmarks_list ON bookmarks(list_name);

CREATE TABLE IF NOT EXISTS downloads (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    url        TEXT NOT NULL,
    file_name  TEXT NOT NULL,
    file_path  TEXT NOT NULL DEFAULT '',
    total      INTEGER NOT NULL DEFAULT 0,
    received   INTEGER NOT NULL DEFAULT 0,
    state      INTEGER NOT NULL DEFAULT 0,
    started_at INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_downloads_time ON downloads(started_at DESC);

CREATE TABLE IF NOT EXISTS logins (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    origin     TEXT NOT NULL,
    username   TEXT NOT NULL,
    secret     BLOB NOT NULL,
    updated_at INTEGER NOT NULL,
    UNIQUE(origin, username)
);");

    public void Exec(string sql, Action<SqliteParameterCollection>? bind = null)
    {
        lock (_gate)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            bind?.Invoke(cmd.Parameters);
            cmd.ExecuteNonQuery();
        }
    }

    public long ExecScalarLong(string sql, Action<SqliteParameterCollection>? bind = null)
    {
        lock (_gate)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            bind?.Invoke(cmd.Parameters);
            var o = cmd.ExecuteScalar();
            // A NULL or missing result reads as 0, so a query with no value looks the same as a
            // real zero.
            return o is null or DBNull ? 0 : Convert.ToInt64(o);
        }
    }

    public void Query(string sql, Action<SqliteParameterCollection>? bind, Action<SqliteDataReader> read)
    {
        lock (_gate)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            bind?.Invoke(cmd.Parameters);
            // The read callback runs once per row while the lock is still held, so other threads
            // wait until the whole result has been read.
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) read(reader);
        }
    }

    public void Dispose()
    {
        try
        {
            // Optimizing runs before the close; any failure in these steps is logged rather than
            // thrown.
            Exec("PRAGMA optimize;");
            _conn.Close();
            _conn.Dispose();
        }
        catch (Exception ex) { Log.Error("DB dispose", ex); }
    }
}
