/*
 * Stores bookmarks as rows of the bookmarks table through the shared Database helper, with each
 * row's list name acting as its folder. Every method that changes rows raises Changed afterwards
 * so that views can reload. The read methods build Bookmark objects from the rows, converting
 * stored Unix seconds back to DateTimeOffset.
 */
using Microsoft.Data.Sqlite;
using Wamdah.Models;

namespace Wamdah.Services;

/// <summary>Bookmarks kept in the SQLite database, grouped into named lists.</summary>
public sealed class BookmarkService
{
    public const string DefaultList = "Bookmarks bar";
    private readonly Database _db;

    public BookmarkService(Database db) => _db = db;
    public event EventHandler? Changed;

    public Bookmark Add(string url, string title, string? listName = null)
    {
        // A blank list name falls back to DefaultList, and other names are trimmed; a null title
        // is stored as the URL, so the row and the returned object carry the same text.
        var list = string.IsNullOrWhiteSpace(listName) ? DefaultList : listName.Trim();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var id = _db.ExecScalarLong("INSERT INTO bookmarks (url,title,list_name,added_at) VALUES ($u,$t,$l,$a) RETURNING id",
            p => { p.AddWithValue("$u", url); p.AddWithValue("$t", title ?? url); p.AddWithValue("$l", list); p.AddWithValue("$a", now); });
        Changed?.Invoke(this, EventArgs.Empty);
        // The new Id comes back from the insert itself, so no other row written in between can
        // take its place.
        return new Bookmark { Id = id, Url = url, Title = title ?? url, ListName = list,
            AddedAt = DateTimeOffset.FromUnixTimeSeconds(now) };
    }

    /// <summary>
    /// The table has no unique key on url, so the same URL can be saved more than once; any
    /// matching row counts.
    /// </summary>
    public bool Exists(string url) =>
        _db.ExecScalarLong("SELECT COUNT(*) FROM bookmarks WHERE url=$u", p => p.AddWithValue("$u", url)) > 0;

    public void RemoveByUrl(string url)
    {
        // This removes every row with the URL, across all lists.
        _db.Exec("DELETE FROM bookmarks WHERE url=$u", p => p.AddWithValue("$u", url));
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public void Remove(long id)
    {
        _db.Exec("DELETE FROM bookmarks WHERE id=$id", p => p.AddWithValue("$id", id));
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public void Update(long id, string title, string listName)
    {
        _db.Exec("UPDATE bookmarks SET title=$t, list_name=$l WHERE id=$id",
            p => { p.AddWithValue("$t", title); p.AddWithValue("$l", listName); p.AddWithValue("$id", id); });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public List<string> Lists()
    {
        var lists = new List<string>();
        _db.Query("SELECT DISTINCT list_name FROM bookmarks ORDER BY list_name",
            null, r => lists.Add(r.GetString(0)));
        // The default list is always offered first, even when no bookmark uses it yet; the other
        // lists come back sorted by name.
        if (!lists.Contains(DefaultList)) lists.Insert(0, DefaultList);
        return lists;
    }

    public List<Bookmark> All(string? listName = null, string? search = null)
    {
        var results = new List<Bookmark>();
        // WHERE 1=1 lets each optional filter be appended with AND; a search for " news " is
        // trimmed and bound as "%news%", which matches the text anywhere in the URL or title.
        var sql = "SELECT id,url,title,list_name,added_at FROM bookmarks WHERE 1=1";
        if (!string.IsNullOrWhiteSpace(listName)) sql += " AND list_name=$l";
        if (!string.IsNullOrWhiteSpace(search)) sql += " AND (url LIKE $q OR title LIKE $q)";
        sql += " ORDER BY added_at DESC";
        _db.Query(sql, p => {
            if (!string.IsNullOrWhiteSpace(listName)) p.AddWithValue("$l", listName);
            if (!string.IsNullOrWhiteSpace(search)) p.AddWithValue("$q", "%" + search.Trim() + "%");
        }, r => results.Add(new Bookmark { Id = r.GetInt64(0), Url = r.GetString(1), Title = r.GetString(2),
            ListName = r.GetString(3), AddedAt = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(4)) }));
        return results;
    }
}
