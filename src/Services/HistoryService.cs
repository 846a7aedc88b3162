/*
 * Records visited pages as rows of the history table through the shared Database helper, one row
 * per URL: a revisit raises visit_count and moves visited_at to now. Times are stored as Unix
 * seconds and converted back to DateTimeOffset when rows are read. Searches match the URL or the
 * title anywhere, as bookmarks do; address-bar suggestions favour the most visited pages, then the
 * most recent.
 */
using Microsoft.Data.Sqlite;
using Wamdah.Models;

namespace Wamdah.Services;

/// <summary>Browsing history kept in the SQLite database.</summary>
public sealed class HistoryService
{
    private const string Columns = "SELECT id,url,title,visited_at,visit_count FROM history";
    private readonly Database _db;

    public HistoryService(Database db) => _db = db;

    public void AddVisit(string url, string title)
    {
        // A null title is stored as the URL, as bookmarks store it.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var id = _db.ExecScalarLong("SELECT id FROM history WHERE url=$u LIMIT 1", p => p.AddWithValue("$u", url));
        if (id > 0)
            _db.Exec("UPDATE history SET title=$t, visited_at=$a, visit_count=visit_count+1 WHERE id=$id",
                p => { p.AddWithValue("$t", title ?? url); p.AddWithValue("$a", now); p.AddWithValue("$id", id); });
        else
            _db.Exec("INSERT INTO history (url,title,visited_at) VALUES ($u,$t,$a)",
                p => { p.AddWithValue("$u", url); p.AddWithValue("$t", title ?? url); p.AddWithValue("$a", now); });
    }

    /// <summary>Pages often set their title after the load completes; this keeps the row current.</summary>
    public void UpdateTitle(string url, string title) =>
        _db.Exec("UPDATE history SET title=$t WHERE url=$u",
            p => { p.AddWithValue("$t", title ?? url); p.AddWithValue("$u", url); });

    /// <summary>Entries whose URL or title contains the text, most visited first, then most recent.</summary>
    public List<HistoryEntry> Suggest(string text, int limit) =>
        Read(Columns + " WHERE url LIKE $q OR title LIKE $q ORDER BY visit_count DESC, visited_at DESC LIMIT $n",
            p => { p.AddWithValue("$q", "%" + text.Trim() + "%"); p.AddWithValue("$n", limit); });

    /// <summary>Newest first; a null <paramref name="from"/> means all time.</summary>
    public List<HistoryEntry> Query(string? search, DateTimeOffset? from, int limit)
    {
        // WHERE 1=1 lets each optional filter be appended with AND, as BookmarkService.All does.
        var sql = Columns + " WHERE 1=1";
        if (!string.IsNullOrWhiteSpace(search)) sql += " AND (url LIKE $q OR title LIKE $q)";
        if (from is not null) sql += " AND visited_at >= $f";
        sql += " ORDER BY visited_at DESC LIMIT $n";
        return Read(sql, p =>
        {
            if (!string.IsNullOrWhiteSpace(search)) p.AddWithValue("$q", "%" + search.Trim() + "%");
            if (from is not null) p.AddWithValue("$f", from.Value.ToUnixTimeSeconds());
            p.AddWithValue("$n", limit);
        });
    }

    public void Delete(long id) =>
        _db.Exec("DELETE FROM history WHERE id=$id", p => p.AddWithValue("$id", id));

    /// <summary>Deletes every visit since <paramref name="from"/>; null deletes the whole history.</summary>
    public void DeleteRange(DateTimeOffset? from)
    {
        if (from is null) _db.Exec("DELETE FROM history");
        else _db.Exec("DELETE FROM history WHERE visited_at >= $f", p => p.AddWithValue("$f", from.Value.ToUnixTimeSeconds()));
    }

    private List<HistoryEntry> Read(string sql, Action<SqliteParameterCollection> bind)
    {
        var results = new List<HistoryEntry>();
        _db.Query(sql, bind, r => results.Add(new HistoryEntry { Id = r.GetInt64(0), Url = r.GetString(1), Title = r.GetString(2),
            VisitedAt = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(3)), VisitCount = r.GetInt32(4) }));
        return results;
    }
}
